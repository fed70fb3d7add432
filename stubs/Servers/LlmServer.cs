// Stands in for the LLM providers LlmClient calls (Anthropic Messages with tools and streaming; the
// OpenAI-compatible chat completions of OpenAI, DeepSeek, Grok and Kimi; Google Gemini generateContent and
// streamGenerateContent), their model lists and key checks, and the MCP peer McpProxyClient calls (POST /mcp,
// JSON-RPC tools/call). There is no model here: each answer is computed from the request. A tool offered and
// named in the user's latest text (or whose description fits it) is called with arguments taken from that
// text; tool results are summarised back; ChatService's planning prompt gets a steps plan and
// PlanningAgentService's prompt gets its [[TOOL: args]] codes; an image in the user's latest turn is described
// by its format and size; anything else gets a short analysis of the figures in the prompt. Keys are only
// checked for presence, as each provider rejects a missing one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Servers
{
    /// <summary>
    /// Routes each request by its path, and by the Anthropic headers, to one provider handler. The
    /// handler turns that provider's request shape into a shared Conv: system text, messages of
    /// text, tool and image blocks, and offered tools. It then calls Answer and writes the result
    /// back in that provider's reply or event-stream shape. Answer first summarises tool results at
    /// the end of the conversation, then describes images, and otherwise picks tools with Pick and
    /// fills their arguments with Input. The OpenAI and Gemini paths keep only the text blocks of
    /// that answer, and streamed replies send it in pieces of up to four words. The MCP route
    /// answers JSON-RPC by itself without Answer.
    /// </summary>
    public class LlmServer : StubServer
    {
        private class Tool { public string Name, Description, Code; public JObject Schema; }
        private class Msg { public string Role; public List<JObject> Blocks = new List<JObject>(); public string Text => string.Join("\n", Blocks.Where(b => (string)b["type"] == "text").Select(b => (string)b["text"])); }
        private class Conv { public string System = "", Model; public List<Msg> Msgs = new List<Msg>(); public List<Tool> Tools = new List<Tool>(); public int InTokens; }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string[] ClaudeModels = { "claude-opus-4-6", "claude-sonnet-4-5-20250929", "claude-haiku-4-5-20251001" };
        private static readonly string[] OpenAiModels = { "gpt-4o", "gpt-4o-mini", "o3-mini", "text-embedding-3-small", "whisper-1", "grok-2-latest", "moonshot-v1-auto", "moonshot-v1-32k" };
        private static readonly string[] DeepSeekModels = { "deepseek-chat", "deepseek-reasoner" };
        private static readonly string[] GeminiModels = { "gemini-2.0-flash", "gemini-1.5-pro", "gemini-1.5-flash", "text-embedding-004" };

        protected override async Task Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath, body = req.HttpMethod == "POST" ? ReadBody(ctx) : "";
            if (path == "/mcp") { Mcp(ctx, body); return; }
            if (path.StartsWith("/v1beta/models")) { await Gemini(ctx, path, body); return; }
            bool claude = req.Headers["x-api-key"] != null || req.Headers["anthropic-version"] != null;
            if (path == "/v1/messages" || (claude && path == "/v1/models")) { await Claude(ctx, path, body); return; }
            if (path.EndsWith("/chat/completions") || path.EndsWith("/models")) { await OpenAi(ctx, path, body); return; }
            WriteJson(ctx, 404, new { error = new { message = "Unknown route " + path } });
        }

        // ---- Anthropic ----
        private async Task Claude(HttpListenerContext ctx, string path, string body)
        {
            if (string.IsNullOrEmpty(ctx.Request.Headers["x-api-key"])) { ClaudeError(ctx, 401, "authentication_error", "x-api-key header is required"); return; }
            if (string.IsNullOrEmpty(ctx.Request.Headers["anthropic-version"])) { ClaudeError(ctx, 400, "invalid_request_error", "anthropic-version: header is required"); return; }
            if (path == "/v1/models")
            {
                // Only limit is read here. The real Models API also pages with before_id and
                // after_id, which this stub ignores, so every call starts from the first model.
                // Each model also gets the same fixed created_at rather than its own.
                int limit = int.TryParse(ctx.Request.QueryString["limit"], out int l) ? l : 20;
                var data = ClaudeModels.Take(limit).Select(id => new { type = "model", id, display_name = id, created_at = "2025-01-01T00:00:00Z" }).ToList();
                WriteJson(ctx, 200, new { data, has_more = limit < ClaudeModels.Length, first_id = data.FirstOrDefault()?.id, last_id = data.LastOrDefault()?.id });
                return;
            }
            JObject j;
            try { j = JObject.Parse(body); } catch { ClaudeError(ctx, 400, "invalid_request_error", "There was an error parsing the body of your request"); return; }
            // Unlike the Messages API, which rejects a request without max_tokens with a 400, this
            // stub does not check for it. It also accepts any model string and echoes it back,
            // where Anthropic answers an unknown model with a 404 not_found_error.
            var c = new Conv { System = SystemText(j["system"]), Model = (string)j["model"] };
            foreach (var m in j["messages"] as JArray ?? new JArray())
            {
                var msg = new Msg { Role = (string)m["role"] };
                if (m["content"] is JArray arr) msg.Blocks.AddRange(arr.OfType<JObject>());
                else msg.Blocks.Add(new JObject { ["type"] = "text", ["text"] = (string)m["content"] });
                c.Msgs.Add(msg);
            }
            foreach (var t in j["tools"] as JArray ?? new JArray())
                c.Tools.Add(new Tool { Name = (string)t["name"], Description = (string)t["description"] ?? "", Schema = t["input_schema"] as JObject ?? new JObject() });
            string err = CheckToolPairs(c) ?? CheckImages(c);
            if (err != null) { ClaudeError(ctx, 400, "invalid_request_error", err); return; }
            c.InTokens = Tokens(body);
            var blocks = Answer(c);
            bool tool = blocks.Any(b => (string)b["type"] == "tool_use");
            int outTokens = Tokens(string.Concat(blocks.Select(b => b.ToString(Formatting.None))));
            string stop = tool ? "tool_use" : "end_turn", id = "msg_" + Guid.NewGuid().ToString("N").Substring(0, 24);
            if ((bool?)j["stream"] != true)
            {
                WriteJson(ctx, 200, new JObject { ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = c.Model, ["content"] = new JArray(blocks), ["stop_reason"] = stop, ["stop_sequence"] = null, ["usage"] = new JObject { ["input_tokens"] = c.InTokens, ["output_tokens"] = outTokens } });
                return;
            }
            var events = new List<string> { Sse("message_start", new JObject { ["type"] = "message_start", ["message"] = new JObject { ["id"] = id, ["type"] = "message", ["role"] = "assistant", ["model"] = c.Model, ["content"] = new JArray(), ["stop_reason"] = null, ["usage"] = new JObject { ["input_tokens"] = c.InTokens, ["output_tokens"] = 1 } } }) };
            for (int i = 0; i < blocks.Count; i++)
            {
                var b = blocks[i]; bool isText = (string)b["type"] == "text";
                var start = isText ? new JObject { ["type"] = "text", ["text"] = "" } : new JObject { ["type"] = "tool_use", ["id"] = b["id"], ["name"] = b["name"], ["input"] = new JObject() };
                events.Add(Sse("content_block_start", new JObject { ["type"] = "content_block_start", ["index"] = i, ["content_block"] = start }));
                foreach (var piece in Pieces(isText ? (string)b["text"] : b["input"].ToString(Formatting.None)))
                    events.Add(Sse("content_block_delta", new JObject { ["type"] = "content_block_delta", ["index"] = i, ["delta"] = isText ? new JObject { ["type"] = "text_delta", ["text"] = piece } : new JObject { ["type"] = "input_json_delta", ["partial_json"] = piece } }));
                events.Add(Sse("content_block_stop", new JObject { ["type"] = "content_block_stop", ["index"] = i }));
            }
            events.Add(Sse("message_delta", new JObject { ["type"] = "message_delta", ["delta"] = new JObject { ["stop_reason"] = stop, ["stop_sequence"] = null }, ["usage"] = new JObject { ["output_tokens"] = outTokens } }));
            events.Add(Sse("message_stop", new JObject { ["type"] = "message_stop" }));
            await Stream(ctx, events);
        }

        // The Messages API's own checks on tool blocks: tools must be defined, each tool_use must be answered
        // by a tool_result in the next message, and each tool_result must answer a tool_use of the one before.
        private static string CheckToolPairs(Conv c)
        {
            Func<Msg, string, IEnumerable<string>> ids = (m, type) => m == null ? Enumerable.Empty<string>() : m.Blocks.Where(b => (string)b["type"] == type).Select(b => (string)(type == "tool_use" ? b["id"] : b["tool_use_id"]));
            if (c.Tools.Count == 0 && c.Msgs.Any(m => ids(m, "tool_use").Any() || ids(m, "tool_result").Any())) return "Requests which include `tool_use` or `tool_result` blocks must define tools.";
            for (int i = 0; i < c.Msgs.Count; i++)
            {
                var next = i + 1 < c.Msgs.Count ? c.Msgs[i + 1] : null;
                var open = ids(c.Msgs[i], "tool_use").Except(ids(next, "tool_result")).ToList();
                if (open.Count > 0) return $"messages.{i}: `tool_use` ids were found without `tool_result` blocks immediately after: {string.Join(", ", open)}. Each `tool_use` block must have a corresponding `tool_result` block in the next message.";
                var prev = i > 0 ? c.Msgs[i - 1] : null;
                var stray = ids(c.Msgs[i], "tool_result").Except(ids(prev, "tool_use")).ToList();
                if (stray.Count > 0) return $"messages.{i}.content.0: unexpected `tool_use_id` found in `tool_result` blocks: {stray[0]}. Each `tool_result` block must have a corresponding `tool_use` block in the previous message.";
            }
            return null;
        }

        // The Messages API decodes each base64 image and refuses data that is not of the declared media type.
        private static string CheckImages(Conv c)
        {
            // Picture recognises only PNG and JPEG data. An image block correctly declared as
            // image/gif or image/webp, both accepted by the Messages API, is therefore refused
            // here with the mismatch error.
            foreach (var b in c.Msgs.SelectMany(m => m.Blocks).Where(b => (string)b["type"] == "image"))
                if (Picture(b, out _, out _) != (string)b["source"]?["media_type"]) return $"Image does not match the provided media type {b["source"]?["media_type"]}";
            return null;
        }

        // The media type and pixel size an image block's data holds, read from its PNG or JPEG header; null for other data.
        private static string Picture(JObject block, out int width, out int height)
        {
            width = height = 0;
            byte[] d;
            try { d = Convert.FromBase64String((string)block["source"]?["data"] ?? ""); } catch { return null; }
            if (d.Length > 24 && d[0] == 0x89 && d[1] == 'P') { width = d[18] << 8 | d[19]; height = d[22] << 8 | d[23]; return "image/png"; }
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return null;
            for (int i = 2; i + 9 < d.Length && d[i] == 0xFF; i += 2 + (d[i + 2] << 8 | d[i + 3]))
                if (d[i + 1] >= 0xC0 && d[i + 1] <= 0xC3) { height = d[i + 5] << 8 | d[i + 6]; width = d[i + 7] << 8 | d[i + 8]; break; }
            return "image/jpeg";
        }

        private static void ClaudeError(HttpListenerContext ctx, int status, string type, string message) =>
            WriteJson(ctx, status, new { type = "error", error = new { type, message } });

        // ---- OpenAI-compatible (OpenAI /v1, DeepSeek without /v1, Grok, Kimi) ----
        private async Task OpenAi(HttpListenerContext ctx, string path, string body)
        {
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ") || auth.Substring(7).Trim().Length == 0)
            {
                WriteJson(ctx, 401, new { error = new { message = "You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth (i.e. Authorization: Bearer YOUR_KEY).", type = "invalid_request_error", param = (string)null, code = (string)null } });
                return;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (path.EndsWith("/models"))
            {
                // owned_by is the id's first hyphen-separated part, for example "gpt" for gpt-4o
                // or "grok" for grok-2-latest. It is not the owner the providers report.
                WriteJson(ctx, 200, new { @object = "list", data = (path.StartsWith("/v1") ? OpenAiModels : DeepSeekModels).Select(id => new { id, @object = "model", created = now, owned_by = id.Split('-')[0] }) });
                return;
            }
            JObject j;
            try { j = JObject.Parse(body); } catch { WriteJson(ctx, 400, new { error = new { message = "We could not parse the JSON body of your request.", type = "invalid_request_error" } }); return; }
            var c = new Conv { Model = (string)j["model"], InTokens = Tokens(body) };
            foreach (var m in j["messages"] as JArray ?? new JArray())
            {
                // image_url parts have no "text", so an image in the content array only adds an
                // empty line to the join. It is never described, unlike on the Claude path.
                string text = m["content"] is JArray parts ? string.Join("\n", parts.Select(p => (string)p["text"])) : (string)m["content"];
                if ((string)m["role"] == "system") c.System += text;
                else c.Msgs.Add(new Msg { Role = (string)m["role"] ?? "user", Blocks = { new JObject { ["type"] = "text", ["text"] = text } } });
            }
            // The request's tools and tool_choice are never read, and the model is not checked. So
            // this path only returns text with finish_reason "stop", where OpenAI-compatible APIs
            // can answer with tool_calls.
            string answer = TextOf(Answer(c)), id = "chatcmpl-" + Guid.NewGuid().ToString("N").Substring(0, 20);
            var usage = new { prompt_tokens = c.InTokens, completion_tokens = Tokens(answer), total_tokens = c.InTokens + Tokens(answer) };
            if ((bool?)j["stream"] != true)
            {
                WriteJson(ctx, 200, new { id, @object = "chat.completion", created = now, model = c.Model, choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } }, usage });
                return;
            }
            // stream_options is not read, so no closing usage chunk is sent even when
            // include_usage is asked for, as OpenAI would send one.
            Func<JObject, string, string> chunk = (delta, finish) => "data: " + new JObject { ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = now, ["model"] = c.Model, ["choices"] = new JArray(new JObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish }) }.ToString(Formatting.None) + "\n\n";
            var events = new List<string> { chunk(new JObject { ["role"] = "assistant", ["content"] = "" }, null) };
            events.AddRange(Pieces(answer).Select(p => chunk(new JObject { ["content"] = p }, null)));
            events.Add(chunk(new JObject(), "stop"));
            events.Add("data: [DONE]\n\n");
            await Stream(ctx, events);
        }

        // ---- Gemini ----
        private async Task Gemini(HttpListenerContext ctx, string path, string body)
        {
            string key = ctx.Request.QueryString["key"] ?? ctx.Request.Headers["x-goog-api-key"];
            if (string.IsNullOrEmpty(key))
            {
                WriteJson(ctx, 403, new { error = new { code = 403, message = "Method doesn't allow unregistered callers (callers without established identity). Please use API Key or other form of API consumer identity to call this API.", status = "PERMISSION_DENIED" } });
                return;
            }
            int colon = path.LastIndexOf(':');
            if (colon < 0)
            {
                // Only pageSize is read. No nextPageToken is returned, so a caller paging through
                // models.list gets at most this one page.
                int size = int.TryParse(ctx.Request.QueryString["pageSize"], out int s) ? s : 50;
                WriteJson(ctx, 200, new { models = GeminiModels.Take(size).Select(m => new { name = "models/" + m, displayName = m, supportedGenerationMethods = m.Contains("embedding") ? new[] { "embedContent" } : new[] { "generateContent", "countTokens" } }) });
                return;
            }
            JObject j;
            try { j = JObject.Parse(body); } catch { WriteJson(ctx, 400, new { error = new { code = 400, message = "Invalid JSON payload received.", status = "INVALID_ARGUMENT" } }); return; }
            var c = new Conv { Model = path.Substring("/v1beta/models/".Length, colon - "/v1beta/models/".Length), InTokens = Tokens(body), System = string.Join("\n", (j["systemInstruction"]?["parts"] as JArray ?? new JArray()).Select(p => (string)p["text"])) };
            foreach (var m in j["contents"] as JArray ?? new JArray())
            {
                // Gemini inlineData parts have no "text", so images sent on this path are dropped
                // rather than described. The model taken from the path is not validated either.
                string text = string.Join("\n", (m["parts"] as JArray ?? new JArray()).Select(p => (string)p["text"]));
                // LlmClient folds the system text into the first user turn; take it back out.
                var fold = Regex.Match(text, @"^SYSTEM CONTEXT: (.*?)\n\nUSER REQUEST: (.*)$", RegexOptions.Singleline);
                if (fold.Success && c.Msgs.Count(x => x.Role == "user") == 0) { c.System += fold.Groups[1].Value; text = fold.Groups[2].Value; }
                c.Msgs.Add(new Msg { Role = (string)m["role"] == "model" ? "assistant" : "user", Blocks = { new JObject { ["type"] = "text", ["text"] = text } } });
            }
            string answer = TextOf(Answer(c));
            Func<string, bool, JObject> resp = (text, last) => new JObject
            {
                ["candidates"] = new JArray(new JObject { ["content"] = new JObject { ["parts"] = new JArray(new JObject { ["text"] = text }), ["role"] = "model" }, ["finishReason"] = last ? "STOP" : null, ["index"] = 0 }),
                ["usageMetadata"] = new JObject { ["promptTokenCount"] = c.InTokens, ["candidatesTokenCount"] = Tokens(answer), ["totalTokenCount"] = c.InTokens + Tokens(answer) },
                ["modelVersion"] = c.Model
            };
            if (!path.EndsWith(":streamGenerateContent")) { WriteJson(ctx, 200, resp(answer, true)); return; }
            var pieces = Pieces(answer).ToList();
            var parts = pieces.Select((p, i) => resp(p, i == pieces.Count - 1)).ToList();
            if (ctx.Request.QueryString["alt"] == "sse") await Stream(ctx, parts.Select(p => "data: " + p.ToString(Formatting.None) + "\r\n\r\n").ToList());
            else WriteJson(ctx, 200, new JArray(parts).ToString(Formatting.None));
        }

        // ---- MCP peer (JSON-RPC 2.0 over POST) ----
        private static readonly Dictionary<string, string> McpTools = new Dictionary<string, string>
        {
            ["epm_diagnose"] = "Validates application health", ["epm_self_heal"] = "Diagnoses a missing member or data retrieval error",
            ["epm_analyze_health"] = "Analyzes recent self-healing actions", ["epm_patch_kb"] = "Patches the knowledge base with corrections",
            ["ascii_chart"] = "Generates an ASCII bar chart", ["export_excel"] = "Generates a report table from data"
        };

        private void Mcp(HttpListenerContext ctx, string body)
        {
            JObject j;
            try { j = JObject.Parse(body); } catch { WriteJson(ctx, 200, new { jsonrpc = "2.0", id = (object)null, error = new { code = -32700, message = "Parse error" } }); return; }
            string method = (string)j["method"];
            JToken id = j["id"], result;
            if (id == null) { WriteText(ctx, 202, ""); return; } // a notification (notifications/initialized) gets no answer
            if (method == "initialize") result = new JObject { ["protocolVersion"] = j["params"]?["protocolVersion"] ?? "2025-03-26", ["capabilities"] = new JObject { ["tools"] = new JObject() }, ["serverInfo"] = new JObject { ["name"] = "captain-epm-mcp", ["version"] = "1.0" } };
            else if (method == "tools/list") result = new JObject { ["tools"] = new JArray(McpTools.Select(t => new JObject { ["name"] = t.Key, ["description"] = t.Value, ["inputSchema"] = new JObject { ["type"] = "object" } })) };
            else if (method == "tools/call")
            {
                string name = (string)j["params"]?["name"];
                var args = j["params"]?["arguments"] as JObject ?? new JObject();
                if (name == null || !McpTools.ContainsKey(name)) { WriteJson(ctx, 200, new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JObject { ["code"] = -32602, ["message"] = "Unknown tool: " + name } }); return; }
                result = new JObject { ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = McpCall(name, args) }), ["isError"] = false };
            }
            else { WriteJson(ctx, 200, new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JObject { ["code"] = -32601, ["message"] = "Method not found: " + method } }); return; }
            WriteJson(ctx, 200, new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result });
        }

        private static string McpCall(string name, JObject args)
        {
            var rows = (args["data"] as JArray ?? new JArray()).OfType<JObject>().Select(r => new { label = (string)(r["label"] ?? r.Properties().FirstOrDefault()?.Value), value = (double?)(r["value"] as JValue)?.ToObject<double?>() ?? 0 }).ToList();
            if (name == "ascii_chart")
            {
                double max = rows.Count == 0 ? 1 : Math.Max(1e-9, rows.Max(r => Math.Abs(r.value)));
                int w = rows.Count == 0 ? 0 : rows.Max(r => (r.label ?? "").Length);
                return ((string)args["title"] ?? "Chart") + "\n" + string.Join("\n", rows.Select(r => (r.label ?? "").PadRight(w) + " | " + new string('#', (int)Math.Round(Math.Abs(r.value) / max * 40)) + " " + Num(r.value)));
            }
            if (name == "export_excel")
            {
                var data = (args["data"] as JArray ?? new JArray()).OfType<JObject>().ToList();
                var cols = data.SelectMany(r => r.Properties().Select(p => p.Name)).Distinct().ToList();
                return ((string)args["title"] ?? "Report") + $" ({data.Count} rows, {cols.Count} columns)\n" + string.Join("\t", cols) + "\n" + string.Join("\n", data.Select(r => string.Join("\t", cols.Select(col => (string)r[col]))));
            }
            string app = (string)args["app"] ?? "(no app given)";
            var given = args.Properties().Where(p => p.Name != "app").Select(p => $"{p.Name}={p.Value.ToString(Formatting.None)}").ToList();
            return $"{name} for application {app}: {McpTools[name].ToLower()}" + (given.Count > 0 ? " with " + string.Join(", ", given) : "") + ". Received " + args.Properties().Count() + " argument(s); no issue recorded by this peer.";
        }

        // ---- The answer ----
        private static List<JObject> Answer(Conv c)
        {
            var results = ToolResults(c);
            if (results.Count > 0) return Text(Summary(results, c.System.Contains("Do NOT mention tools")));
            string ask = c.Msgs.LastOrDefault(m => m.Role == "user")?.Text ?? "";
            var images = c.Msgs.LastOrDefault(m => m.Role == "user")?.Blocks.Where(b => (string)b["type"] == "image").ToList() ?? new List<JObject>();
            if (images.Count > 0) return Text(string.Join("\n", images.Select(b => { string type = Picture(b, out int w, out int h); return $"The image you sent is a {w}×{h} pixel {type} picture."; })));
            bool plan = c.System.Contains("\"steps\"") && c.System.Contains("Schema:");
            var tools = c.Tools.Count > 0 ? c.Tools : plan ? PlanTools(c.System) : CodeTools(c.System);
            var picked = Pick(tools, ask);
            if (picked.Count == 0) return Text(Plain(c, ask));
            var calls = picked.Select(t => new { t, input = Input(t, ask, c.System) }).ToList();
            if (c.Tools.Count > 0)
            {
                var blocks = Text($"I'll use {string.Join(" and ", picked.Select(t => t.Name))} for this.");
                blocks.AddRange(calls.Select(x => new JObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N").Substring(0, 24), ["name"] = x.t.Name, ["input"] = x.input }));
                return blocks;
            }
            if (plan) return Text(new JObject { ["steps"] = new JArray(calls.Select(x => new JObject { ["tool"] = x.t.Name, ["args"] = x.input })) }.ToString(Formatting.None));
            return Text(string.Join("\n", calls.Select(x => $"{FirstSentence(x.t.Description)}\n[[{(x.t.Code.StartsWith("MCP ") ? "MCP_CALL" : x.t.Name)}{((string)x.input["code"] is string a && a.Length > 0 ? ": " + a : "")}]]")));
        }

        private static List<JObject> Text(string s) => new List<JObject> { new JObject { ["type"] = "text", ["text"] = s } };
        private static string TextOf(List<JObject> blocks) => string.Join("\n", blocks.Where(b => (string)b["type"] == "text").Select(b => (string)b["text"]));

        // Results at the end of the conversation: Claude tool_result blocks, or the text forms ChatService's
        // legacy planner ("Tool 'x' output: ...") and PlanningAgentService ("TOOL RESULT (X): ...") send.
        private static List<Tuple<string, string, bool>> ToolResults(Conv c)
        {
            var list = new List<Tuple<string, string, bool>>();
            var last = c.Msgs.LastOrDefault();
            if (last == null || last.Role != "user") return list;
            var uses = c.Msgs.SelectMany(m => m.Blocks).Where(b => (string)b["type"] == "tool_use").ToDictionary(b => (string)b["id"], b => (string)b["name"]);
            foreach (var b in last.Blocks.Where(b => (string)b["type"] == "tool_result"))
            {
                var content = b["content"];
                string text = content is JArray arr ? string.Join("\n", arr.Select(x => (string)x["text"])) : (string)content ?? "";
                list.Add(Tuple.Create(uses.TryGetValue((string)b["tool_use_id"], out var n) ? n : "tool", text, (bool?)b["is_error"] == true));
            }
            if (list.Count > 0) return list;
            // Claude joins consecutive user turns with a blank line, so one message may hold several results.
            for (int i = c.Msgs.Count - 1; i >= 0 && c.Msgs[i].Role == "user"; i--)
            {
                var found = Regex.Split(c.Msgs[i].Text ?? "", @"\n\n(?=TOOL RESULT \(|Tool '[^']+' (?:output|error): )").Select(part => Regex.Match(part, @"^(?:Tool '([^']+)' (output|error): |TOOL RESULT \(([A-Z_]+)\): )(.*)$", RegexOptions.Singleline)).ToList();
                if (!found.All(m => m.Success)) break;
                list.InsertRange(0, found.Select(m => Tuple.Create(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[3].Value, m.Groups[4].Value, m.Groups[2].Value == "error" || Regex.IsMatch(m.Groups[4].Value, @"^(Error|Failed|API Error|MCP Call Failed)"))));
            }
            return list;
        }

        private static string Summary(List<Tuple<string, string, bool>> results, bool hideTools)
        {
            var sb = new StringBuilder();
            foreach (var r in results)
            {
                string label = hideTools ? "The result" : $"**{r.Item1}**";
                if (r.Item3) { sb.AppendLine($"{label} reported a problem: {FirstLine(r.Item2)}"); continue; }
                sb.AppendLine($"{label} came back with {Count(Lines(r.Item2).Count, "line")}:");
                foreach (var line in Analyze(r.Item2)) sb.AppendLine("- " + line);
            }
            return sb.ToString().TrimEnd();
        }

        // ChatService's legacy planning prompt lists "- name: description" then "  Schema: {json}".
        private static List<Tool> PlanTools(string system)
        {
            var tools = new List<Tool>();
            foreach (Match m in Regex.Matches(system, @"^- (\w+): (.*?)\r?\n\s*Schema: ", RegexOptions.Multiline))
            {
                string json = Balanced(system, m.Index + m.Length);
                JObject schema = null;
                try { schema = JObject.Parse(json ?? "{}"); } catch { schema = new JObject(); }
                tools.Add(new Tool { Name = m.Groups[1].Value, Description = m.Groups[2].Value, Schema = schema });
            }
            return tools;
        }

        // PlanningAgentService lists codes as "N. [[CODE: "Arg", ...]] - description" and MCP tools as
        // "- `name`: description (args: `{...}`)", called through [[MCP_CALL: "name", "{...}"]] as the prompt asks.
        private static List<Tool> CodeTools(string system)
        {
            var tools = Regex.Matches(system, @"^\d+\. \[\[([A-Z_]+)(?::\s*(.*?))?\]\] - (.*)$", RegexOptions.Multiline).Cast<Match>()
                .Select(m => new Tool { Name = m.Groups[1].Value, Code = m.Groups[2].Value.Trim(), Description = m.Groups[3].Value.Trim() }).ToList();
            foreach (Match m in Regex.Matches(system, @"^- `(\w+)`: (.*?)(?: \(args: `(.*)`\))?\r?$", RegexOptions.Multiline))
                tools.Add(new Tool { Name = m.Groups[1].Value, Description = m.Groups[2].Value, Code = "MCP " + m.Groups[3].Value });
            return tools;
        }

        // ---- Choosing a tool ----
        private static readonly HashSet<string> Stop = new HashSet<string>("the a an and or of to in on for with from into by at is are be this that these those it its as use used using when user users if you your my me i we can please what which how does do show give get set make run new excel value values specific current all any each only not".Split(' '));

        private static List<string> Words(string s) => Regex.Matches((s ?? "").ToLowerInvariant(), "[a-z][a-z0-9]*").Cast<Match>().Select(m => Stem(m.Value)).Where(w => w.Length > 2 && !Stop.Contains(w)).ToList();
        private static bool Like(string a, string b) => a == b || a.Length >= 3 && b.Length >= 3 && (a.StartsWith(b) || b.StartsWith(a));
        private static string Stem(string w) => w.Length > 4 && w.EndsWith("ing") ? w.Substring(0, w.Length - 3) : w.Length > 3 && w.EndsWith("es") && !w.EndsWith("ses") ? w.Substring(0, w.Length - 2) : w.Length > 3 && w.EndsWith("s") && !w.EndsWith("ss") ? w.Substring(0, w.Length - 1) : w;

        // A tool named in the text wins outright (all named ones are called, in the order named); otherwise
        // the words of the text are weighed against each tool's name (3, or 2 when shared), its enum values and
        // description (2 for a word no other tool has, else 1; 2 more for a two-word enum value all there),
        // and phrases its description quotes ('analyze this', 'add borders'); the best tool scoring 2 or more.
        private static List<Tool> Pick(List<Tool> tools, string ask)
        {
            string low = (ask ?? "").ToLowerInvariant();
            var named = tools.Select(t => new { t, at = new[] { t.Name.ToLowerInvariant(), t.Name.ToLowerInvariant().Replace('_', ' ') }.Select(n => Regex.Match(low, @"\b" + Regex.Escape(n) + @"\b")).FirstOrDefault(m => m.Success)?.Index ?? -1 })
                .Where(x => x.at >= 0).OrderBy(x => x.at).Select(x => x.t).ToList();
            if (named.Count > 0) return named;
            var ws = new HashSet<string>(Words(ask));
            // Each tool's words, taken once: counting them per word of every tool took half a second a request.
            var allWords = tools.Select(o => new HashSet<string>(Words(o.Name.Replace('_', ' ') + " " + o.Description + " " + Enums(o.Schema)))).ToList();
            var nameWords = tools.Select(o => new HashSet<string>(Words(o.Name.Replace('_', ' ')))).ToList();
            var scored = tools.Select(t =>
            {
                var weight = new Dictionary<string, int>();
                Action<IEnumerable<string>, Func<string, int>> add = (src, v) => { foreach (var w in src) weight[w] = Math.Max(weight.TryGetValue(w, out int o) ? o : 0, v(w)); };
                Func<string, int> rare = w => allWords.Count(o => o.Contains(w)) > 1 ? 1 : 2;
                add(Words(t.Description), rare);
                add(Words(Enums(t.Schema)), rare);
                add(Words(t.Name.Replace('_', ' ')), w => nameWords.Count(o => o.Contains(w)) > 1 ? 2 : 3);
                int score = ws.Sum(w => weight.TryGetValue(w, out int v) ? v : 0);
                score += Regex.Matches(t.Description, @"'([^' ]+ [^']+)'").Cast<Match>().Count(m => low.Contains(m.Groups[1].Value.ToLowerInvariant())) * 5;
                // A code whose arguments are "Dim"="Mem" pairs or a JSON payload fits a text that holds them.
                if (t.Code != null && (t.Code.Contains("=") && Regex.IsMatch(ask ?? "", @"\w\s*=\s*\w") || t.Code.Contains("Json") && Jsons(ask).Any())) score += 3;
                score += EnumValues(t.Schema).Count(e => e.Contains("_") && Words(e.Replace('_', ' ')).All(ws.Contains)) * 2;
                return new { t, score };
            }).OrderByDescending(x => x.score).ToList();
            // Below 3, a text naming cells goes to the best tool that takes a range (or, for a range, the first
            // that needs one); a plain question ("what is ...") gets no tool.
            var refs = CellRx.Matches(ask ?? "").Cast<Match>().Select(m => m.Value).ToList();
            bool cells = refs.Count > 0, question = Regex.IsMatch(low.Trim(), @"^(what|who|why|explain|tell me about|how does)\b");
            Func<Tool, bool> ranged = t => (t.Schema?["properties"] as JObject)?.Properties().Any(p => Regex.IsMatch(p.Name, "address|range|cell")) == true;
            var best = scored.FirstOrDefault(x => x.score >= 3) ?? (cells ? scored.FirstOrDefault(x => x.score >= 1 && ranged(x.t)) : null) ?? (question ? null : scored.FirstOrDefault(x => x.score >= 1));
            var pick = best?.t ?? (refs.Any(r => Regex.IsMatch(r, "[:! ]")) ? tools.FirstOrDefault(t => ranged(t) && (t.Schema["required"] as JArray ?? new JArray()).Any(r => Regex.IsMatch((string)r, "address|range|cell"))) : null);
            return pick == null ? new List<Tool>() : new List<Tool> { pick };
        }

        private static IEnumerable<string> EnumValues(JObject schema) => (schema?["properties"] as JObject)?.Properties().SelectMany(p => (p.Value["enum"] as JArray)?.Select(e => (string)e) ?? Enumerable.Empty<string>()) ?? Enumerable.Empty<string>();
        private static string Enums(JObject schema) => string.Join(" ", EnumValues(schema)).Replace('_', ' ');

        // ---- Tool input from the text ----
        private static readonly Regex CellRx = new Regex(@"(?<![\w$])(?:(?:'[^']+'|[A-Za-z_]\w*)!)?\$?[A-Z]{1,3}\$?\d+(?::\$?[A-Z]{1,3}\$?\d+)?(?![\w(])|(?<![\w$])[A-Z]{1,3}:[A-Z]{1,3}(?!\w)|\b[Cc]olumns? [A-Z]{1,3}\b(?!\d)");
        private static readonly Dictionary<string, string> Colors = new Dictionary<string, string> { ["red"] = "#FF0000", ["green"] = "#00B050", ["blue"] = "#0070C0", ["yellow"] = "#FFFF00", ["orange"] = "#FFC000", ["black"] = "#000000", ["white"] = "#FFFFFF", ["gray"] = "#808080", ["grey"] = "#808080", ["navy"] = "#10253F" };

        private static JObject Input(Tool t, string ask, string system)
        {
            var jsonObj = Jsons(ask).OfType<JObject>().FirstOrDefault();
            if (t.Code != null) return new JObject { ["code"] = CodeArgs(t, ask, system, jsonObj) };
            var props = t.Schema?["properties"] as JObject ?? new JObject();
            var required = new HashSet<string>((t.Schema?["required"] as JArray ?? new JArray()).Select(x => (string)x));
            var input = new JObject();
            if (jsonObj != null) foreach (var p in jsonObj.Properties()) if (props.Count == 0 || props[p.Name] != null) input[p.Name] = p.Value;
            var cells = new Queue<string>(CellRx.Matches(Regex.Replace(ask, @"(?<![\w])=\S+", " ")).Cast<Match>().Select(m => m.Value.Contains(" ") ? m.Value.Split(' ')[1] + ":" + m.Value.Split(' ')[1] : m.Value));
            var numbers = new Queue<string>(Regex.Matches(CellRx.Replace(ask, " "), @"(?<![\w.#$])-?\d+(?:\.\d+)?(?!\w)").Cast<Match>().Select(m => m.Value));
            var quoted = new Queue<string>(Quoted(ask));
            int numericProps = props.Properties().Count(p => (string)p.Value["type"] == "integer" || (string)p.Value["type"] == "number");
            foreach (var p in props.Properties())
            {
                if (input[p.Name] != null) continue;
                string name = p.Name.ToLowerInvariant(), type = (string)p.Value["type"], desc = ((string)p.Value["description"] ?? "").ToLowerInvariant();
                bool req = required.Contains(p.Name) || Regex.Matches(desc, @"required for '(\w+)'").Cast<Match>().Any(m => input.Properties().Any(x => (string)x.Value == m.Groups[1].Value));
                JToken v = null;
                if (p.Value["enum"] is JArray en)
                {
                    var ws = Words(ask);
                    v = en.Select(e => (string)e).Select(e => new { e, s = Words(e.Replace('_', ' ')).Sum(w => ws.Contains(w) ? 2 : ws.Any(x => Like(x, w)) ? 1 : 0) + (ask.IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 0) })
                        .Where(x => x.s > 0 || req).OrderByDescending(x => x.s).Select(x => x.e).FirstOrDefault();
                }
                else if (type == "boolean")
                {
                    string phrase = name.Replace('_', ' ');
                    bool on = Regex.IsMatch(ask, @"\b(" + Regex.Escape(phrase) + "|" + name.Replace("_", "") + (name.Split('_')[0].Length > 3 ? "|" + name.Split('_')[0] : "") + ")", RegexOptions.IgnoreCase);
                    if (on || req) v = on;
                }
                else if (type == "integer" || type == "number")
                {
                    string n = name.Split('_').Select(part => Regex.Match(ask, @"(-?\d+(?:\.\d+)?)\s+(?:\w+\s+)?" + Stem(part) + @"|\b" + Stem(part) + @"\w*\s*(?:of|=|:|to|is)?\s*(-?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase)).Where(m => m.Success).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).FirstOrDefault();
                    if (n == null && (req || numericProps == 1) && numbers.Count > 0) n = numbers.Dequeue();
                    if (n != null) v = type == "integer" ? (JToken)(long)double.Parse(n, Inv) : double.Parse(n, Inv);
                }
                else if (type == "array") v = Jsons(ask).OfType<JArray>().FirstOrDefault() ?? (req ? new JArray { new JArray(numbers.Count > 0 ? numbers.ToArray() : new[] { Quoted(ask).FirstOrDefault() ?? ask }) } : null);
                else if (type == "object") v = jsonObj ?? (req ? new JObject() : null);
                else v = StringArg(name, desc, req, ask, cells, quoted);
                if (v != null && !(v is JValue jv && jv.Value == null)) input[p.Name] = v;
            }
            return input;
        }

        private static string StringArg(string name, string desc, bool req, string ask, Queue<string> cells, Queue<string> quoted)
        {
            if (name.StartsWith("start") && cells.Count > 0 && cells.Peek().Contains(":")) return Regex.Replace(cells.Peek(), ":.*", "");
            if (Regex.IsMatch(name, "address|range|cell")) return cells.Count > 0 ? cells.Dequeue() : req ? (SheetName(ask) is string sh ? sh + "!" : "") + "A:Z" : null;
            if (name.StartsWith("new")) return Group(ask, @"\b(?:to|as|into)\s+(""[^""]+""|'[^']+'|[\w.-]+)");
            if (name.Contains("sheet") || desc.Contains("name of the sheet")) return SheetName(ask);
            if (name.Contains("color"))
            {
                bool back = Regex.IsMatch(ask, @"\b(background|fill|highlight|shade)", RegexOptions.IgnoreCase);
                if (name.Contains("background") != back) return null;
                return Group(ask, @"(#[0-9A-Fa-f]{6})\b") ?? Colors.Where(k => Regex.IsMatch(ask, @"\b" + k.Key + @"\b", RegexOptions.IgnoreCase)).Select(k => k.Value).FirstOrDefault();
            }
            if (name == "formula") return Group(ask, @"(=\S+)");
            if (name == "code") return Group(ask, @"(?s)```(?:\w+)?\n(.*?)```") ?? (Group(ask, @"([\d.]+(?:\s*[-+*/%]\s*[\d.(][\d.()]*)+)") is string e ? "print(" + e + ")" : req ? "print(input_data)" : null);
            if (name == "script") return Group(ask, @"(?s)```(?:\w+)?\n(.*?)```") ?? Group(ask, @"(?s)(\bSELECT\b.*)$");
            foreach (var part in name.Split('_').Reverse().Where(x => x.Length > 2 && x != "name" || name == "name"))
            {
                string after = Group(ask, @"\b" + Regex.Escape(part) + @"\w*\s+(?:(?:named|called|is|of|=|:)\s+)?(""[^""]+""|'[^']+'|[\w.&%#-]+)");
                if (after != null && !Stop.Contains(after.ToLowerInvariant()) && after.Any(ch => char.IsUpper(ch) || char.IsDigit(ch))) return after;
            }
            if (!req) return null;
            if (quoted.Count > 0) return quoted.Dequeue();
            return Group(ask, @":\s*(.+)$") ?? ask.Trim();
        }

        private static string SheetName(string ask) =>
            Group(ask, @"\bsheets?\s+(?:(?:named|called)\s+)?(""[^""]+""|'[^']+'|\w+)") is string s && !Stop.Contains(s.ToLowerInvariant()) && s.ToLowerInvariant() != "named" ? s
            : Group(ask, @"(?:'([^']+)'|\b([A-Za-z_]\w*))!") ?? Group(ask, @"\b(Sheet\d+)\b");

        // PlanningAgentService arguments: "Dim"="Mem" pairs, a JSON payload, or quoted positional values.
        private static string CodeArgs(Tool t, string ask, string system, JObject json)
        {
            if (t.Code.StartsWith("MCP "))
            {
                JObject args = json;
                if (args == null)
                {
                    args = new JObject();
                    JObject example = null;
                    try { example = JObject.Parse(Regex.Replace(t.Code.Substring(4), @",\s*\.\.\.", "").Replace("[...]", "[]")); } catch { }
                    foreach (var p in example?.Properties() ?? Enumerable.Empty<JProperty>())
                        args[p.Name] = p.Value is JArray items ? (JToken)Points(ask, items.FirstOrDefault() as JObject)
                            : StringArg(p.Name, "", false, ask, new Queue<string>(), new Queue<string>()) ?? (p.Name == "app" ? AppFrom(ask) : (string)p.Value == "..." ? Quoted(ask).FirstOrDefault() ?? Clip(FirstLine(ask), 60) : p.Value);
                }
                return $"\"{t.Name}\", \"{args.ToString(Formatting.None)}\"";
            }
            var slots = Regex.Matches(t.Code, "\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            if (slots.Count == 0) return "";
            if (t.Code.Contains("="))
            {
                var pairs = Regex.Matches(ask, @"""?(\w+)""?\s*=\s*""?([\w.-]+)""?").Cast<Match>().Select(m => $"\"{m.Groups[1].Value}\"=\"{m.Groups[2].Value}\"").ToList();
                if (pairs.Count == 0)
                {
                    var pov = Balanced(system, Math.Max(0, system.IndexOf("<current_pov>") + 13)) ?? "{}";
                    try { pairs = JObject.Parse(pov).Properties().Select(p => new { p.Name, v = Group(ask, @"\b" + p.Name + @"\s+(?:to\s+|=\s*|is\s+)?([\w.-]+)") }).Where(x => x.v != null).Select(x => $"\"{x.Name}\"=\"{x.v}\"").ToList(); } catch { }
                }
                return string.Join(", ", pairs);
            }
            if (slots.Count == 1 && slots[0].Contains("Json")) return json?.ToString(Formatting.None) ?? "";
            var quoted = new Queue<string>(Quoted(ask));
            var caps = Regex.Matches(ask, @"(?<=\s)[A-Z][\w]*\d*\b|\b\w*\d\w*\b").Cast<Match>().Select(m => m.Value).Where(w => !Stop.Contains(w.ToLowerInvariant()) && !Words(t.Name.Replace('_', ' ') + " " + t.Description).Contains(Stem(w.ToLowerInvariant()))).Distinct().ToList();
            var vals = new List<string>();
            var dims = Regex.Matches(Balanced(system, Math.Max(0, system.IndexOf("<current_pov>") + 13)) ?? "", @"""(\w+)""\s*:").Cast<Match>().Select(m => m.Groups[1].Value.ToLowerInvariant()).ToList();
            foreach (var slot in slots)
            {
                var parts = Regex.Matches(slot, "[A-Z][a-z]*").Cast<Match>().Select(m => m.Value.ToLowerInvariant()).ToList();
                string v = quoted.Count > 0 ? quoted.Dequeue()
                    : parts.Select(pt => Group(ask, @"\b" + pt + @"\w*\s+(?:(?:named|called|is|of)\s+)?([\w.-]+)")).FirstOrDefault(x => x != null && !Stop.Contains(x.ToLowerInvariant()) && x.Any(ch => char.IsUpper(ch) || char.IsDigit(ch)))
                    ?? caps.FirstOrDefault(w => parts.Any(pt => w.ToLowerInvariant().StartsWith(pt)) || parts.Contains("dim") && dims.Contains(w.ToLowerInvariant())) ?? caps.FirstOrDefault(w => !vals.Contains(w));
                if (v == null) break;
                vals.Add(v); caps.Remove(v);
            }
            return string.Join(", ", vals.Select(v => "\"" + v + "\""));
        }

        private static string AppFrom(string ask) => Group(ask, @"\b(?:app|application)\s+(\w+)") ?? "Planning";

        // "Jan 10, Feb 20" in the text as items shaped like the example item ({ "label": "X", "value": 10 }).
        private static JArray Points(string ask, JObject shape)
        {
            string labelKey = shape?.Properties().FirstOrDefault(p => p.Value.Type == JTokenType.String)?.Name ?? "label", valueKey = shape?.Properties().FirstOrDefault(p => p.Value.Type != JTokenType.String)?.Name ?? "value";
            return new JArray(Regex.Matches(ask, @"([A-Za-z][\w]*)\s*[:=]?\s*(-?\d+(?:\.\d+)?)(?![\w.])").Cast<Match>().Select(m => new JObject { [labelKey] = m.Groups[1].Value, [valueKey] = double.Parse(m.Groups[2].Value, Inv) }));
        }

        // ---- Answers from the prompt itself ----
        private static string Plain(Conv c, string ask)
        {
            string identity = Group(c.System, @"You are ([^.\n]+)") ?? "an assistant";
            string trimmed = ask.Trim();
            if (trimmed.Length < 40 && Regex.IsMatch(trimmed, @"^(hi|hello|hey|thanks|thank you|good (morning|afternoon|evening)|bye|ok|okay)\b", RegexOptions.IgnoreCase))
            {
                var names = c.Tools.Select(t => t.Name.Replace('_', ' ')).Take(6).ToList();
                return (trimmed.StartsWith("thank", StringComparison.OrdinalIgnoreCase) ? "You're welcome" : char.ToUpper(trimmed[0]) + trimmed.Substring(1).TrimEnd('!', '.', '?')) + $"! I'm {identity}." + (names.Count > 0 ? $" I can {string.Join(", ", names)} and more — tell me what to look at." : " What would you like to look at?");
            }
            if (Regex.IsMatch(ask, @"\bGenerate\b.*\bcode\b", RegexOptions.IgnoreCase | RegexOptions.Singleline)) return Code(c, ask);
            // Data after a "...Data:" / "FILE CONTENT STARTS" line is what is to be analysed; a short question
            // is answered from everything the conversation gave.
            var cut = Regex.Match(ask, @"^(?:.*\b(?:data|content|log|json|starts)\b.*:|--- FILE CONTENT STARTS ---)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            string data = cut.Success ? ask.Substring(cut.Index + cut.Length) : ask;
            int end = data.IndexOf("--- FILE CONTENT ENDS ---");
            if (end >= 0) data = data.Substring(0, end);
            string question = cut.Success && data.Length > 0 ? ask.Replace(data, "") : ask;
            // Short JSON or a small table is the data itself; other short text is answered from the whole conversation.
            bool given = Balanced(data.Trim(), 0) == data.Trim() || Lines(data).Count == 2 && "\t|,".Any(sep => Lines(data).All(l => l.Contains(sep)));
            if (data.Trim().Length < 200 && Lines(data).Count < 3 && !given) data = string.Join("\n", c.Msgs.Where(m => m.Role == "user").Select(m => m.Text)) + "\n" + c.System;
            var points = Analyze(data, out string focus);
            var qw = Words(question).Distinct().ToList();
            string quote = qw.Count == 0 ? null : Lines(data).Where(l => l.Trim().Length > 10 && !question.Contains(l.Trim())).Select(l => new { l, s = Words(l).Distinct().Count(qw.Contains) }).Where(x => x.s > 0).OrderByDescending(x => x.s).Select(x => x.l.Trim()).FirstOrDefault();
            if (quote != null) points.Add($"Most relevant to the question: \"{(quote.Length > 160 ? quote.Substring(0, 160) + "…" : quote)}\"");
            string topic = question.Trim().Length == 0 || "[{".Contains(question.Trim()[0]) || !cut.Success && Lines(question).Count > 2 ? "the data provided" : FirstLine(question.Trim());
            if (c.System.Contains("HTML"))
            {
                if (c.System.Contains("Suggested Action")) points.Add("Suggested Action: " + (focus != null ? "start with " + focus : "review the source entries") + ", then re-run the process.");
                return $"<p>Summary of {WebUtility.HtmlEncode(topic.Length > 80 ? topic.Substring(0, 80) + "…" : topic)}</p><ul>" + string.Concat(points.Select(p => "<li>" + WebUtility.HtmlEncode(p) + "</li>")) + "</ul>";
            }
            return $"## Summary\nRegarding \"{(topic.Length > 100 ? topic.Substring(0, 100) + "…" : topic)}\":\n" + string.Join("\n", points.Select(p => "- " + p));
        }

        // A rule script for "Generate ... code" requests (RuleService): the members the request names that the
        // prompt's context also knows are fixed, and the sparse dimensions it names (or all) are aggregated.
        private static string Code(Conv c, string ask)
        {
            string request = Group(ask, @"User Request:\s*(.+)") ?? FirstLine(ask);
            string plan = Group(ask, @"Target Plan Type:\s*(\S+)") ?? "Plan1";
            var dims = (Group(c.System, @"Dimensions:\s*(.+)") ?? "").Split(',').Select(d => d.Trim()).Where(d => d.Length > 0).ToList();
            var members = Regex.Matches(request, @"[&]?\b[A-Z][\w]*\b").Cast<Match>().Select(m => m.Value).Where(w => !dims.Contains(w) && (w.StartsWith("&") || Regex.IsMatch(c.System, @"\b" + Regex.Escape(w) + @"\b")) && !Stop.Contains(w.ToLowerInvariant())).Distinct().ToList();
            var agg = dims.Where(d => request.IndexOf(d, StringComparison.OrdinalIgnoreCase) >= 0 && d != "Account" && d != "Period").ToList();
            if (agg.Count == 0) agg = dims.Where(d => !new[] { "Account", "Period", "Years", "Scenario", "Version", "Currency" }.Contains(d)).ToList();
            string fix = members.Count > 0 ? string.Join(", ", members.Select(m => m.StartsWith("&") ? m : "\"" + m + "\"")) : "@RELATIVE(\"Entity\", 0)";
            string calc = $"SET UPDATECALC OFF;\nFIX({fix})\n   AGG({string.Join(", ", (agg.Count > 0 ? agg : new List<string> { "Entity" }).Select(d => "\"" + d + "\""))});\nENDFIX;";
            if (Regex.IsMatch(ask, @"Rule Type:\s*Groovy", RegexOptions.IgnoreCase))
                return $"```groovy\n// {request}\nCube cube = operation.application.getCube(\"{plan}\")\ncube.executeCalcScript(\"\"\"\n{calc}\n\"\"\")\n```";
            return $"```essbase\n/* {request} */\n{calc}\n```";
        }

        // Counts and figures found in a text: JSON records, a table (tabs, commas or pipes), or label/number lines.
        private static List<string> Analyze(string text) => Analyze(text, out _);

        // focus: the item an answer should start with (the record, row or figure with the largest value, or the first error).
        private static List<string> Analyze(string text, out string focus)
        {
            focus = null;
            var points = new List<string>();
            var lines = Lines(text);
            JToken json = null;
            try { json = JToken.Parse(text.Trim()); } catch { }
            if (json is JArray arr)
            {
                var objs = arr.OfType<JObject>().ToList();
                points.Add($"{Count(arr.Count, "record")}" + (objs.Count > 0 ? $" with fields {string.Join(", ", objs[0].Properties().Select(p => p.Name).Take(8))}" : "") + ".");
                foreach (var f in objs.SelectMany(o => o.Properties().Select(p => p.Name)).Distinct().Take(6))
                {
                    var vals = objs.Select(o => o[f]).Where(v => v is JValue).Select(v => v.ToString()).ToList();
                    var nums = vals.Select(ParseNum).Where(n => n.HasValue).Select(n => n.Value).ToList();
                    if (nums.Count > 0 && nums.Count == vals.Count) points.Add($"{f}: total {Num(nums.Sum())}, largest {Num(nums.Max())}.");
                    else if (vals.Count > 0) { var top = vals.GroupBy(v => v).OrderByDescending(g => g.Count()).First(); points.Add($"{f}: {Count(vals.Distinct().Count(), "distinct value")}" + (top.Count() > 1 ? $", most frequent \"{top.Key}\" ({top.Count()}×)." : $" ({string.Join(", ", vals.Distinct().Take(4))}).")); }
                }
                var lead = objs.Select(o => new { o, n = o.Properties().Select(p => ParseNum(p.Value.ToString())).Where(n => n.HasValue).Select(n => n.Value).DefaultIfEmpty(0).Max() }).OrderByDescending(x => x.n).FirstOrDefault();
                if (lead != null) focus = string.Join(" / ", lead.o.Properties().Where(p => p.Value.Type == JTokenType.String).Select(p => (string)p.Value).Take(3)) + $" ({Num(lead.n)})";
                return points;
            }
            if (json is JObject obj)
            {
                points.Add($"An object with {Count(obj.Count, "field")}.");
                points.AddRange(obj.Properties().Take(8).Select(p => p.Value is JArray a ? $"{p.Name}: {Count(a.Count, "item")}" : p.Value is JObject o ? $"{p.Name}: {Count(o.Count, "field")}" : $"{p.Name}: {p.Value}"));
                return points;
            }
            // A table: most lines split into the same number (2 or more) of fields on one separator.
            char sep = new[] { '\t', '|', ',' }.FirstOrDefault(s => lines.Count >= 2 && lines.GroupBy(l => l.Split(s).Length).OrderByDescending(g => g.Count()).First() is var g && g.Key > 1 && g.Count() * 10 >= lines.Count * 6);
            if (sep != '\0')
            {
                var rows = lines.Where(l => l.Split(sep).Length > 1).Select(l => l.Split(sep).Select(x => x.Trim()).ToArray()).ToList();
                bool header = rows[0].Any(x => x.Length > 0 && ParseNum(x) == null);
                var body = header ? rows.Skip(1).ToList() : rows;
                int cols = rows.Max(r => r.Length);
                points.Add($"{Count(body.Count, "row")} × {Count(cols, "column")}" + (header ? $"; headers {string.Join(", ", rows[0].Where(x => x.Length > 0).Take(8))}" : "") + ".");
                for (int ci = 0; ci < cols && points.Count < 7; ci++)
                {
                    var nums = body.Where(r => r.Length > ci).Select(r => ParseNum(r[ci])).Where(n => n.HasValue).Select(n => n.Value).ToList();
                    if (nums.Count == 0) continue;
                    string label = header && rows[0].Length > ci && rows[0][ci].Length > 0 ? rows[0][ci] : "Column " + (ci + 1);
                    points.Add($"{label}: total {Num(nums.Sum())}, average {Num(nums.Average())}, min {Num(nums.Min())}, max {Num(nums.Max())} ({Count(nums.Count, "value")}).");
                    if (focus == null) focus = body.Where(r => r.Length > ci && ParseNum(r[ci]).HasValue).OrderByDescending(r => ParseNum(r[ci])).Select(r => $"{r[0]} ({label} {r[ci]})").First();
                }
                return points;
            }
            var figures = lines.Select(l => Regex.Match(l, @"^\s*[-*•]?\s*([A-Za-z][^:=\d\n]{1,50}?)\s*[:=]\s*(-?[\d,]*\d(?:\.\d+)?)\s*(%|ms|s|MB|GB|KB)?")).Where(m => m.Success)
                .Select(m => new { label = m.Groups[1].Value.Trim(), value = ParseNum(m.Groups[2].Value) ?? 0, unit = m.Groups[3].Value }).ToList();
            var allNums = Regex.Matches(string.Join("\n", lines.Where(l => !Regex.IsMatch(l, @"^\s*\d+\.\s"))), @"(?<![\w.:-])-?\d{1,3}(?:,\d{3})+(?:\.\d+)?(?![\w:-])|(?<![\w.:-])-?\d+(?:\.\d+)?(?![\w:-])").Cast<Match>().Select(m => ParseNum(m.Value)).Where(n => n.HasValue).Select(n => n.Value).ToList();
            points.Add($"{Count(lines.Count, "line")} holding {Count(allNums.Count, "figure")}" + (allNums.Count > 1 ? $", ranging from {Num(allNums.Min())} to {Num(allNums.Max())}" : "") + ".");
            foreach (var f in figures.OrderByDescending(f => Math.Abs(f.value)).Take(4)) points.Add($"{f.label}: {Num(f.value)}{f.unit}.");
            var issues = lines.Where(l => Regex.IsMatch(l, @"\b(error|fail(ed|ure)?|exception|warning|kickout|rejected)\b", RegexOptions.IgnoreCase)).ToList();
            focus = issues.Count > 0 ? $"\"{Clip(issues[0].Trim(), 100)}\"" : figures.OrderByDescending(f => Math.Abs(f.value)).Select(f => f.label).FirstOrDefault();
            if (issues.Count > 0) points.Add($"{Count(issues.Count, "line")} {(issues.Count == 1 ? "mentions" : "mention")} errors or warnings; the first: \"{Clip(issues[0].Trim(), 140)}\".");
            return points;
        }

        // ---- Small helpers ----
        private static List<string> Lines(string s) => (s ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        private static string FirstLine(string s) => Lines(s).FirstOrDefault() ?? "";
        private static string FirstSentence(string s) => Regex.Match(s ?? "", @"^.*?(?:[.!?](?=\s+[A-Z]|\s*$)|$)").Value.Trim();
        private static string Clip(string s, int n) => s.Length > n ? s.Substring(0, n) + "…" : s;
        private static string Count(int n, string what) => n + " " + what + (n == 1 ? "" : "s");
        private static string Num(double d) => d == Math.Round(d) ? d.ToString("#,0", Inv) : d.ToString("#,0.##", Inv);
        private static double? ParseNum(string s) => double.TryParse((s ?? "").Replace(",", "").Replace("$", "").Trim(), NumberStyles.Float, Inv, out double d) ? d : (double?)null;
        /// <summary>
        /// This estimates a quarter of the character count, rounded up and at least 1, rather than
        /// using the providers' tokenizers. For example, an 18-character body gives (18 + 3) / 4 =
        /// 5 tokens, so usage figures differ from real ones.
        /// </summary>
        private static int Tokens(string s) => Math.Max(1, ((s ?? "").Length + 3) / 4);
        private static string Group(string s, string pattern) { var m = Regex.Match(s ?? "", pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline); return m.Success ? m.Groups.Cast<Group>().Skip(1).FirstOrDefault(g => g.Success)?.Value.Trim().Trim('"', '\'') : null; }
        private static List<string> Quoted(string s) => Regex.Matches(s ?? "", @"""([^""\n]+)""|(?<!\w)'([^'\n]+)'(?!\w)|“([^”]+)”").Cast<Match>().Select(m => m.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value).ToList();
        private static string SystemText(JToken system) => system is JArray a ? string.Join("\n", a.Select(b => (string)b["text"])) : (string)system ?? "";

        // JSON objects and arrays written inside a text, in order.
        private static List<JToken> Jsons(string s)
        {
            var found = new List<JToken>();
            for (int i = 0; i < (s ?? "").Length; i++)
            {
                if (s[i] != '{' && s[i] != '[') continue;
                string part = Balanced(s, i);
                if (part == null) continue;
                try { found.Add(JToken.Parse(part)); i += part.Length - 1; } catch { }
            }
            return found;
        }

        private static string Balanced(string s, int start)
        {
            while (start < s.Length && char.IsWhiteSpace(s[start])) start++;
            if (start >= s.Length || (s[start] != '{' && s[start] != '[')) return null;
            int depth = 0; bool str = false;
            for (int i = start; i < s.Length; i++)
            {
                char ch = s[i];
                if (str) { if (ch == '\\') i++; else if (ch == '"') str = false; continue; }
                if (ch == '"') str = true;
                else if (ch == '{' || ch == '[') depth++;
                else if ((ch == '}' || ch == ']') && --depth == 0) return s.Substring(start, i - start + 1);
            }
            return null;
        }

        private static IEnumerable<string> Pieces(string s)
        {
            var parts = Regex.Matches(s ?? "", @"\S+\s*|\s+").Cast<Match>().Select(m => m.Value).ToList();
            for (int i = 0; i < parts.Count; i += 4) yield return string.Concat(parts.Skip(i).Take(4));
        }

        private static string Sse(string evt, JObject data) => $"event: {evt}\ndata: {data.ToString(Formatting.None)}\n\n";

        private static async Task Stream(HttpListenerContext ctx, List<string> events)
        {
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/event-stream; charset=utf-8";
            ctx.Response.SendChunked = true;
            foreach (var e in events)
            {
                var bytes = Encoding.UTF8.GetBytes(e);
                await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                await ctx.Response.OutputStream.FlushAsync();
            }
            ctx.Response.OutputStream.Close();
        }
    }
}
