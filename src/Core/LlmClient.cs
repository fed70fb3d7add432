/*
 * Sends chat requests to several hosted language-model services over one shared HttpClient. It can
 * return a whole reply or stream it, and it can also check API keys and list usable model names.
 * Each public chat method loads the provider's stored key, picks a request builder by provider
 * name, and converts the shared ChatMessage history into that service's JSON shape. The shapes are
 * an OpenAI-style messages array (also used for DeepSeek, Grok and Kimi), Gemini contents with the
 * system text prefixed, or Claude messages merged by BuildClaudeMessages. Network failures and
 * timeouts are rewrapped as plain exceptions with user-facing text, and a rough token count is
 * added to CaptainSession after each chat call. Model lists come first from a JSON cache in the
 * user's application-data folder, then from the live API, then from built-in defaults.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Holds no per-call state apart from the HttpClient, so one instance can serve every provider;
    /// callers pick the service by passing its name string to each method.
    /// </summary>
    public class LlmClient
    {
        /// <summary>
        /// Reused by every request so connections can be pooled; each request passes through
        /// BaseUrlHandler before it leaves the process.
        /// </summary>
        private HttpClient _client;

        /// <summary>
        /// Runs once, before the type is first used, and sets the process-wide ServicePointManager
        /// protocols so HTTPS handshakes negotiate TLS 1.2 or 1.3; the send methods assign the same
        /// value again, which restores it if other code in the process changed this global in the
        /// meantime.
        /// </summary>
        static LlmClient()
        {
            // Enable TLS 1.2 and TLS 1.3 for all AI provider connections
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
        }

        public LlmClient()
        {
            _client = new HttpClient(new BaseUrlHandler());
            // A request running longer than three minutes is cancelled, which surfaces as
            // TaskCanceledException; the chat methods turn that into the "Request timed out"
            // message.
            _client.Timeout = TimeSpan.FromMinutes(3);
        }

        /// <summary>
        /// When CAPTAIN_LLM_URL is set (for example a stand-in on this machine), every provider request goes
        /// to that scheme and host instead, keeping its path and query.
        /// </summary>
        private class BaseUrlHandler : HttpClientHandler
        {
            /// <summary>
            /// Reads the variable on every request, so a change while running takes effect on the
            /// next call. The trailing slash is trimmed because PathAndQuery starts with "/": a
            /// value of BASE + "/" with the path "/v1/messages" gives BASE + "/v1/messages". The
            /// query string, including Gemini's key parameter, is carried over unchanged.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
            {
                string baseUrl = Environment.GetEnvironmentVariable("CAPTAIN_LLM_URL");
                if (!string.IsNullOrEmpty(baseUrl)) request.RequestUri = new Uri(baseUrl.TrimEnd('/') + request.RequestUri.PathAndQuery);
                return base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>
        /// Wraps one user message as a one-item history and delegates, so the key check, provider
        /// routing, error mapping and token counting all happen in the history overload.
        /// </summary>
        public async Task<string> SendMessageAsync(string provider, string modelName, string userMessage, string systemContext = null)
        {
            var history = new List<ChatMessage>
            {
                new ChatMessage { Role = "user", Content = userMessage }
            };
            return await SendMessageAsync(provider, modelName, history, systemContext).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the assistant text of one non-streaming reply, or null when the response JSON
        /// lacks the expected text path. The key and model checks throw before the try block, so
        /// those failures add nothing to the token counter.
        /// </summary>
        public async Task<string> SendMessageAsync(string provider, string modelName, List<ChatMessage> history, string systemContext = null)
        {
            // Ensure TLS 1.2/1.3 is active for the actual API call
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

            // The key is looked up with the same provider string that the switch below matches.
            // Switch matching on strings is ordinal and case-sensitive, so "openai" would pass
            // this lookup only if stored that way and would still fall to the default case.
            string key = Captain_EPM_Addin.Core.SecurityHelper.LoadApiKey(provider);
            if (string.IsNullOrEmpty(key))
            {
                throw new Exception($"API Key for {provider} is missing. Please go to Settings.");
            }

            if (string.IsNullOrEmpty(modelName))
            {
                throw new Exception("Model Selection Error: The application sent an empty model name. Please restart the chat.");
            }

            try
            {
                // DeepSeek, Grok and Kimi share the OpenAI chat-completions request and response
                // shape and differ only in base URL. Each base URL has no trailing slash because
                // CallOpenAI appends "/chat/completions" itself.
                switch (provider)
                {
                    case "OpenAI":
                        return await CallOpenAI(key, modelName, history, systemContext, "https://api.openai.com/v1").ConfigureAwait(false);
                    case "DeepSeek":
                        return await CallOpenAI(key, modelName, history, systemContext, "https://api.deepseek.com").ConfigureAwait(false);
                    case "Grok":
                        return await CallOpenAI(key, modelName, history, systemContext, "https://api.x.ai/v1").ConfigureAwait(false);
                    case "Kimi":
                        return await CallOpenAI(key, modelName, history, systemContext, "https://api.moonshot.cn/v1").ConfigureAwait(false);
                    case "Gemini":
                        return await CallGemini(key, modelName, history, systemContext).ConfigureAwait(false);
                    case "Claude":
                        return await CallClaude(key, modelName, history, systemContext).ConfigureAwait(false);
                    default:
                        // This plain Exception matches neither catch below, so it reaches the
                        // caller unchanged; the finally block still runs and counts tokens.
                        throw new Exception("Unknown Provider selected.");
                }
            }
            catch (HttpRequestException netEx)
            {
                // Only the message text of the HttpRequestException is kept in the new exception;
                // the original is not attached as an inner exception.
                throw new Exception($"Network Error: {netEx.Message}\nCheck your internet connection.");
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its Timeout expiry as TaskCanceledException, so this branch
                // covers the three-minute limit set in the constructor.
                throw new Exception("Request timed out. The AI model took too long to respond.");
            }
            finally
            {
                // Estimate tokens roughly (4 chars per token) for transparency
                long estimatedTokens = 0;
                // Runs after success and after every failure inside the try, so failed attempts
                // are counted too, and the reply text is never counted. Integer division is
                // applied per item, so remainders are lost: a 1,000-character system text adds
                // 250, but three 3-character messages add 0, not 2.
                if (!string.IsNullOrEmpty(systemContext)) estimatedTokens += (systemContext.Length / 4);
                foreach (var msg in history)
                {
                    // A null Content counts as zero even though the request builders fall back to
                    // DisplayText in that case.
                    estimatedTokens += (msg.Content?.Length ?? 0) / 4;
                }
                Captain_EPM_Addin.Core.CaptainSession.IncrementTokens(estimatedTokens);
            }
        }

        /// <summary>
        /// Streaming variant: sends a single user message, invokes onChunkReceived for each text fragment as it arrives.
        /// </summary>
        public async Task StreamMessageAsync(string provider, string modelName, string userMessage, string systemContext, Action<string> onChunkReceived)
        {
            var history = new List<ChatMessage>
            {
                new ChatMessage { Role = "user", Content = userMessage }
            };
            // Streaming counterpart of the single-message overload; text reaches the caller only
            // through onChunkReceived.
            await StreamMessageAsync(provider, modelName, history, systemContext, onChunkReceived).ConfigureAwait(false);
        }

        /// <summary>
        /// Streaming variant: sends full conversation history, invokes onChunkReceived for each text fragment.
        /// </summary>
        public async Task StreamMessageAsync(string provider, string modelName, List<ChatMessage> history, string systemContext, Action<string> onChunkReceived)
        {
            // Uses the same validation, provider routing, error mapping and token estimate as
            // SendMessageAsync, but returns no text. The task completes when the provider closes
            // the stream or, for OpenAI-style services, when the "[DONE]" marker arrives.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

            string key = Captain_EPM_Addin.Core.SecurityHelper.LoadApiKey(provider);
            if (string.IsNullOrEmpty(key))
                throw new Exception($"API Key for {provider} is missing. Please go to Settings.");
            if (string.IsNullOrEmpty(modelName))
                throw new Exception("Model Selection Error: The application sent an empty model name. Please restart the chat.");

            try
            {
                switch (provider)
                {
                    case "OpenAI":
                        await CallOpenAIStream(key, modelName, history, systemContext, "https://api.openai.com/v1", onChunkReceived).ConfigureAwait(false);
                        break;
                    case "DeepSeek":
                        await CallOpenAIStream(key, modelName, history, systemContext, "https://api.deepseek.com", onChunkReceived).ConfigureAwait(false);
                        break;
                    case "Grok":
                        await CallOpenAIStream(key, modelName, history, systemContext, "https://api.x.ai/v1", onChunkReceived).ConfigureAwait(false);
                        break;
                    case "Kimi":
                        await CallOpenAIStream(key, modelName, history, systemContext, "https://api.moonshot.cn/v1", onChunkReceived).ConfigureAwait(false);
                        break;
                    case "Gemini":
                        await CallGeminiStream(key, modelName, history, systemContext, onChunkReceived).ConfigureAwait(false);
                        break;
                    case "Claude":
                        await CallClaudeStream(key, modelName, history, systemContext, onChunkReceived).ConfigureAwait(false);
                        break;
                    default:
                        // Like the non-streaming switch, an unknown name escapes both catches
                        // unchanged while the finally block still records the estimate.
                        throw new Exception("Unknown Provider selected.");
                }
            }
            catch (HttpRequestException netEx)
            {
                throw new Exception($"Network Error: {netEx.Message}\nCheck your internet connection.");
            }
            catch (TaskCanceledException)
            {
                throw new Exception("Request timed out. The AI model took too long to respond.");
            }
            finally
            {
                long estimatedTokens = 0;
                if (!string.IsNullOrEmpty(systemContext)) estimatedTokens += (systemContext.Length / 4);
                foreach (var msg in history)
                    estimatedTokens += (msg.Content?.Length ?? 0) / 4;
                Captain_EPM_Addin.Core.CaptainSession.IncrementTokens(estimatedTokens);
            }
        }

        /// <summary>
        /// Posts to the OpenAI-style chat-completions endpoint with stream set to true and reads
        /// the server-sent-event reply line by line, forwarding each text delta.
        /// </summary>
        private async Task CallOpenAIStream(string key, string model, List<ChatMessage> history, string systemContext, string baseUrl, Action<string> onChunk)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/chat/completions");
            request.Headers.Add("Authorization", $"Bearer {key}");

            var payload = new JObject { ["model"] = model, ["stream"] = true };
            var messages = new JArray();
            // The systemContext argument is the only source of the "system" role; it always comes
            // first in the array.
            if (!string.IsNullOrEmpty(systemContext))
                messages.Add(new JObject { ["role"] = "system", ["content"] = systemContext });
            foreach (var msg in history)
            {
                // History items marked "system" are resent as "user"; other roles pass through
                // unchanged, and a null Content falls back to DisplayText.
                string role = msg.Role == "system" ? "user" : msg.Role;
                messages.Add(new JObject { ["role"] = role, ["content"] = msg.Content ?? msg.DisplayText });
            }
            payload["messages"] = messages;
            request.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");

            // ResponseHeadersRead lets SendAsync return as soon as headers arrive, so the body can
            // be consumed while the server is still writing it. The using blocks dispose the
            // reader, stream and response when the loop ends or throws.
            using (var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var reader = new System.IO.StreamReader(stream))
            {
                if (!response.IsSuccessStatusCode)
                {
                    var err = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Tries to surface the provider's error.message. If one is found, the thrown
                    // text starts with "OpenAI", so the filter lets it escape. A parse failure or
                    // a missing message is swallowed, and the next line throws with the status
                    // code and raw body instead.
                    try { var ej = JObject.Parse(err); var m = ej["error"]?["message"]?.ToString(); if (!string.IsNullOrEmpty(m)) throw new Exception($"OpenAI Error: {m}"); } catch (Exception ex) when (!ex.Message.StartsWith("OpenAI")) { }
                    throw new Exception($"OpenAI Error ({response.StatusCode}): {err}");
                }

                // Event lines have the form "data: {json}"; blank lines and other SSE fields are
                // skipped, and Substring(6) removes the six-character "data: " prefix.
                while (!reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data: ")) continue;
                    var data = line.Substring(6);
                    // The OpenAI-style end marker stops reading even if the connection stays open.
                    if (data == "[DONE]") break;
                    // An event that isn't valid JSON is ignored so one bad line does not end the
                    // stream; this catch also swallows any exception thrown by onChunk. Because of
                    // ConfigureAwait(false), onChunk may run on a thread-pool thread rather than
                    // the caller's context.
                    try
                    {
                        var chunk = JObject.Parse(data);
                        // Events without choices[0].delta.content, such as a role-only opening
                        // delta or a final event, produce no callback.
                        var delta = chunk["choices"]?[0]?["delta"]?["content"]?.ToString();
                        if (!string.IsNullOrEmpty(delta)) onChunk(delta);
                    }
                    catch { }
                }
            }
        }

        private async Task CallGeminiStream(string key, string model, List<ChatMessage> history, string systemContext, Action<string> onChunk)
        {
            // alt=sse makes streamGenerateContent answer as server-sent events that the same
            // "data: " parsing below can read; the key travels as a query parameter, not a header.
            string url = $"https://generativelanguage.googleapis.com/v1beta/models/{model}:streamGenerateContent?alt=sse&key={key}";
            var payload = new JObject();
            var contents = new JArray();
            bool firstMessage = true;
            foreach (var msg in history)
            {
                string content = msg.Content ?? msg.DisplayText;
                // Only "assistant" becomes Gemini's "model"; "user", "system" and any other role
                // are sent as "user".
                string role = msg.Role == "assistant" ? "model" : "user";
                // The system text is prefixed once, to the first user-role entry. For the history
                // [assistant "Hi", user "Q"], the prefix lands on "Q". If the history has no
                // user-role entry, systemContext is not sent at all.
                if (firstMessage && role == "user" && !string.IsNullOrEmpty(systemContext))
                {
                    content = $"SYSTEM CONTEXT: {systemContext}\n\nUSER REQUEST: {content}";
                    firstMessage = false;
                }
                contents.Add(new JObject { ["role"] = role, ["parts"] = new JArray(new JObject { ["text"] = content }) });
            }
            payload["contents"] = contents;

            var httpReq = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, url);
            httpReq.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");

            using (var request = httpReq)
            using (var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var reader = new System.IO.StreamReader(stream))
            {
                if (!response.IsSuccessStatusCode)
                {
                    var err = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new Exception($"Gemini Error: {err}");
                }

                // No end marker is checked here, so reading continues until the server closes the
                // stream; only the first part of the first candidate in each event is forwarded.
                while (!reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data: ")) continue;
                    var data = line.Substring(6);
                    try
                    {
                        var chunk = JObject.Parse(data);
                        var text = chunk["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString();
                        if (!string.IsNullOrEmpty(text)) onChunk(text);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Streams a Claude reply with a fixed max_tokens of 4096; the system text goes in the
        /// top-level "system" field rather than in the messages array.
        /// </summary>
        private async Task CallClaudeStream(string key, string model, List<ChatMessage> history, string systemContext, Action<string> onChunk)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
            request.Headers.Add("x-api-key", key);
            request.Headers.Add("anthropic-version", "2023-06-01");

            var payload = new JObject { ["model"] = model, ["max_tokens"] = 4096, ["stream"] = true };
            if (!string.IsNullOrEmpty(systemContext))
                payload["system"] = systemContext;
            // BuildClaudeMessages normalises roles, merges adjacent same-role entries and ensures
            // the first message is from the user.
            payload["messages"] = BuildClaudeMessages(history);
            request.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");

            using (var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var reader = new System.IO.StreamReader(stream))
            {
                if (!response.IsSuccessStatusCode)
                {
                    var err = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new Exception($"Claude Error ({response.StatusCode}): {err}");
                }

                while (!reader.EndOfStream)
                {
                    var line = await reader.ReadLineAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data: ")) continue;
                    var data = line.Substring(6);
                    try
                    {
                        var evt = JObject.Parse(data);
                        // Only content_block_delta events carry text; all other event types are
                        // parsed and skipped, and the loop ends when the server closes the stream.
                        if (evt["type"]?.ToString() == "content_block_delta")
                        {
                            var text = evt["delta"]?["text"]?.ToString();
                            if (!string.IsNullOrEmpty(text)) onChunk(text);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Makes one non-streaming Claude call that may include tool definitions and returns the
        /// stop reason with the text and tool_use blocks. Each tool_use Id is what
        /// BuildClaudeMessages later sends back as a tool_result's tool_use_id. Unlike
        /// SendMessageAsync, an empty modelName is not checked, and network errors are not
        /// rewrapped.
        /// </summary>
        public async Task<ClaudeToolResponse> SendWithToolsAsync(string modelName, List<ChatMessage> history, string systemContext, List<ClaudeToolDefinition> tools, int maxTokens = 4096)
        {
            string key = Captain_EPM_Addin.Core.SecurityHelper.LoadApiKey("Claude");
            if (string.IsNullOrEmpty(key))
                throw new Exception("Claude API Key is missing. Please go to Settings.");
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

            var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, "https://api.anthropic.com/v1/messages");
            request.Headers.Add("x-api-key", key);
            request.Headers.Add("anthropic-version", "2023-06-01");

            var payload = new JObject { ["model"] = modelName, ["max_tokens"] = maxTokens };
            if (!string.IsNullOrEmpty(systemContext))
                payload["system"] = systemContext;

            // Tools are omitted when the list is null or empty. Each InputSchema must be a JSON
            // object string; JObject.Parse throws on anything else before the request is sent.
            if (tools != null && tools.Count > 0)
            {
                var toolsArr = new JArray();
                foreach (var t in tools)
                {
                    toolsArr.Add(new JObject
                    {
                        ["name"] = t.Name,
                        ["description"] = t.Description,
                        ["input_schema"] = JObject.Parse(t.InputSchema)
                    });
                }
                payload["tools"] = toolsArr;
            }

            var messages = BuildClaudeMessages(history);
            payload["messages"] = messages;

            request.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            // Without ResponseHeadersRead, the whole body is buffered before the status is
            // checked.
            var response = await _client.SendAsync(request).ConfigureAwait(false);
            string respBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                string errMsg = "";
                // Prefers the API's error.message; if the body isn't JSON or lacks that field, the
                // raw body is shown.
                try { errMsg = JObject.Parse(respBody)["error"]?["message"]?.ToString() ?? respBody; } catch { errMsg = respBody; }
                throw new Exception($"Claude Error ({response.StatusCode}): {errMsg}");
            }

            var json = JObject.Parse(respBody);
            var result = new ClaudeToolResponse { StopReason = json["stop_reason"]?.ToString(), Content = new List<ContentBlock>() };

            // Only text and tool_use blocks are copied; other block types in the response are
            // dropped. Input is kept as a JObject and is null when the API's input is not an
            // object.
            foreach (var item in json["content"])
            {
                string type = item["type"]?.ToString();
                if (type == "text")
                     result.Content.Add(new ContentBlock { Type = "text", Text = item["text"]?.ToString() });
                else if (type == "tool_use")
                     result.Content.Add(new ContentBlock { Type = "tool_use", Id = item["id"]?.ToString(), Name = item["name"]?.ToString(), Input = item["input"] as JObject });
            }

            // Counts the token usage reported by the API instead of the chars/4 estimate used by
            // the chat methods; a missing usage field counts as 0.
            long inputTokens = json["usage"]?["input_tokens"]?.ToObject<long>() ?? 0;
            long outputTokens = json["usage"]?["output_tokens"]?.ToObject<long>() ?? 0;
            Core.CaptainSession.IncrementTokens(inputTokens + outputTokens);

            return result;
        }

        /// <summary>
        /// Converts history into the Claude messages array under three rules: roles are only user
        /// or assistant, adjacent entries of the same role are joined, and the first message is
        /// from the user. For example, [system "S", user "Q", assistant "A"] gives user "S\n\nQ"
        /// followed by assistant "A".
        /// </summary>
        private JArray BuildClaudeMessages(List<ChatMessage> history)
        {
            var messages = new JArray();
            // Role of the last message appended to the array; it changes only when a new message
            // is added, not when content is merged into an existing one.
            string lastRole = null;

            foreach (var msg in history)
            {
                // Entries with neither text nor blocks are skipped entirely, so they cannot break
                // a merge or produce empty content.
                if (string.IsNullOrEmpty(msg.Content) && (msg.ContentBlocks == null || msg.ContentBlocks.Count == 0)) continue;

                string roleToUse = msg.Role;
                if (roleToUse == "system") roleToUse = "user";
                // Any role other than user or assistant is also sent as user, so those entries
                // merge with neighbouring user entries.
                if (roleToUse != "user" && roleToUse != "assistant") roleToUse = "user";

                // When an entry has blocks, its Content string is ignored and only the blocks are
                // sent.
                if (msg.ContentBlocks != null && msg.ContentBlocks.Count > 0)
                {
                    var content = new JArray();
                    foreach (var block in msg.ContentBlocks)
                    {
                        if (block.Type == "tool_use")
                        {
                            // A tool_use block without Input is sent with an empty object.
                            content.Add(new JObject
                            {
                                ["type"] = "tool_use",
                                ["id"] = block.Id,
                                ["name"] = block.Name,
                                ["input"] = block.Input ?? new JObject()
                            });
                        }
                        else if (block.Type == "tool_result")
                        {
                            // A null ResultContent is sent as "" and a null IsError as false.
                            content.Add(new JObject
                            {
                                ["type"] = "tool_result",
                                ["tool_use_id"] = block.ToolUseId,
                                ["content"] = block.ResultContent ?? "",
                                ["is_error"] = block.IsError ?? false
                            });
                        }
                        else if (block.Type == "text")
                        {
                            // Empty text blocks are dropped.
                            if (!string.IsNullOrEmpty(block.Text))
                                content.Add(new JObject { ["type"] = "text", ["text"] = block.Text });
                        }
                        else if (block.Type == "image" && !string.IsNullOrEmpty(block.ImageBase64))
                        {
                            // Images are sent inline as base64 with media type "image/jpeg" unless
                            // another is given. Image blocks without data, and blocks of any other
                            // type, are dropped.
                            content.Add(new JObject
                            {
                                ["type"] = "image",
                                ["source"] = new JObject
                                {
                                    ["type"] = "base64",
                                    ["media_type"] = block.ImageMediaType ?? "image/jpeg",
                                    ["data"] = block.ImageBase64
                                }
                            });
                        }
                    }

                    // If every block was dropped, the entry adds nothing and lastRole stays as it
                    // was.
                    if (content.Count > 0)
                    {
                        if (roleToUse == lastRole && messages.Count > 0)
                        {
                            // A same-role entry is appended into the previous message rather than
                            // starting a new one.
                            var lastMsg = messages.Last as JObject;
                            // Plain string content becomes a text block first, so the new blocks
                            // (an image, a tool result) are appended rather than dropped.
                            if (lastMsg?["content"] is JValue text) lastMsg["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = text });
                            // After the conversion above, the previous content is always an array,
                            // so the new blocks are appended after the existing text.
                            if (lastMsg != null && lastMsg["content"] is JArray lastContent)
                            {
                                foreach (var item in content) lastContent.Add(item);
                            }
                        }
                        else
                        {
                            // Starts a new message whose content is the block array.
                            messages.Add(new JObject { ["role"] = roleToUse, ["content"] = content });
                            lastRole = roleToUse;
                        }
                    }
                }
                else
                {
                    if (roleToUse == lastRole && messages.Count > 0)
                    {
                        var lastMsg = messages.Last as JObject;
                        var contentToken = lastMsg?["content"];
                        // If the previous same-role message already holds blocks, the text is
                        // added as one more text block.
                        if (contentToken is JArray contentArr)
                        {
                            contentArr.Add(new JObject { ["type"] = "text", ["text"] = msg.Content });
                        }
                        else
                        {
                            // If the previous content is a plain string, the texts are joined with
                            // a blank line: "A" then "B" gives "A\n\nB".
                            string existing = contentToken?.ToString() ?? "";
                            lastMsg["content"] = existing + "\n\n" + msg.Content;
                        }
                    }
                    else
                    {
                        // Starts a new message with plain string content.
                        messages.Add(new JObject { ["role"] = roleToUse, ["content"] = msg.Content });
                        lastRole = roleToUse;
                    }
                }
            }

            // Claude API requires the first message to come from the user
            if (messages.Count > 0)
            {
                // Runs after merging, so it sees the final first message. If that message is from
                // the assistant, a fixed placeholder user message is inserted ahead of it. An
                // empty history returns an empty array.
                var first = messages[0] as JObject;
                string firstRole = first?["role"]?.ToString();
                if (firstRole != "user")
                {
                    messages.Insert(0, new JObject { ["role"] = "user", ["content"] = "(context from previous session)" });
                }
            }

            return messages;
        }

        /// <summary>
        /// Non-streaming OpenAI-style call, built the same way as CallOpenAIStream but without the
        /// stream flag; returns the first choice's message text.
        /// </summary>
        private async Task<string> CallOpenAI(string key, string model, List<ChatMessage> history, string systemContext, string baseUrl)
        {
            var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, $"{baseUrl}/chat/completions");
            request.Headers.Add("Authorization", $"Bearer {key}");

            var payload = new JObject();
            payload["model"] = model;
            var messages = new JArray();

            if (!string.IsNullOrEmpty(systemContext))
            {
                messages.Add(new JObject { ["role"] = "system", ["content"] = systemContext });
            }

            foreach(var msg in history)
            {
                // OpenAI uses role 'system' for instructions. If we use system for history, map it to 'user' or 'assistant'
                string role = msg.Role == "system" ? "user" : msg.Role; 
                // A null Content falls back to DisplayText; a "system" history entry becomes
                // "user", so only systemContext takes the system role.
                messages.Add(new JObject { ["role"] = role, ["content"] = msg.Content ?? msg.DisplayText });
            }

            payload["messages"] = messages;

            request.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            var response = await _client.SendAsync(request).ConfigureAwait(false);
            
            string respBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Capture structured error
                try { 
                    var errJson = JObject.Parse(respBody); 
                    var msg = errJson["error"]?["message"]?.ToString();
                    // Uses the same filter pattern as the streaming call: an exception whose text
                    // starts with "OpenAI" escapes, and parse failures fall through to the
                    // raw-body exception below.
                    if (!string.IsNullOrEmpty(msg)) throw new Exception($"OpenAI Error: {msg}"); 
                } catch (Exception ex) when (!ex.Message.StartsWith("OpenAI")) { }
                
                throw new Exception($"OpenAI Error ({response.StatusCode}): {respBody}"); 
            }

            var json = JObject.Parse(respBody);
            // Returns null, not an error, when the response has no choices or no message content.
            return json["choices"]?[0]?["message"]?["content"]?.ToString();
        }

        /// <summary>
        /// Non-streaming Gemini call; builds the same contents array as CallGeminiStream, including
        /// the one-time system prefix, and posts it to generateContent.
        /// </summary>
        private async Task<string> CallGemini(string key, string model, List<ChatMessage> history, string systemContext)
        {
            string url = $"https://generativelanguage.googleapis.com/v1beta/models/{model}:generateContent?key={key}";

            var payload = new JObject();
            var contents = new JArray();

            bool firstMessage = true;
            foreach (var msg in history)
            {
                string content = msg.Content ?? msg.DisplayText;
                string role = msg.Role == "assistant" ? "model" : "user";

                // Gemini doesn't really have "system", we either put system instructions in config or prefix to the first message.
                if (firstMessage && role == "user" && !string.IsNullOrEmpty(systemContext))
                {
                    content = $"SYSTEM CONTEXT: {systemContext}\n\nUSER REQUEST: {content}";
                    firstMessage = false;
                }

                var parts = new JArray(new JObject { ["text"] = content });
                contents.Add(new JObject { ["role"] = role, ["parts"] = parts });
            }

            payload["contents"] = contents;

            var requestPayload = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            // The key is in the URL query, so no headers are added; BaseUrlHandler still rewrites
            // the host when configured.
            var response = await _client.PostAsync(url, requestPayload).ConfigureAwait(false);
            string respBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                 // The filter passes only exceptions starting with "Gemini"; malformed error
                 // bodies fall through to the raw-body message.
                 try { var errJson = JObject.Parse(respBody); var msg = errJson["error"]?["message"]?.ToString(); if (!string.IsNullOrEmpty(msg)) throw new Exception($"Gemini Error: {msg}"); } catch (Exception ex) when (!ex.Message.StartsWith("Gemini")) { }
                 throw new Exception($"Gemini Error: {respBody}");
            }

            var json = JObject.Parse(respBody);
            // Only the first part of the first candidate is returned; null if the reply has none.
            return json["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString();
        }

        /// <summary>
        /// Non-streaming Claude call with a fixed max_tokens of 4096, using the same message
        /// building as the streaming and tool calls.
        /// </summary>
        private async Task<string> CallClaude(string key, string model, List<ChatMessage> history, string systemContext)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
            request.Headers.Add("x-api-key", key);
            request.Headers.Add("anthropic-version", "2023-06-01");

            var payload = new JObject();
            payload["model"] = model;
            payload["max_tokens"] = 4096;
            if (!string.IsNullOrEmpty(systemContext))
            {
                payload["system"] = systemContext;
            }

            payload["messages"] = BuildClaudeMessages(history);

            request.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            var response = await _client.SendAsync(request).ConfigureAwait(false);
            
            string respBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                string errMsg = "";
                try { errMsg = JObject.Parse(respBody)["error"]?["message"]?.ToString() ?? respBody; } catch { errMsg = respBody; }
                throw new Exception($"Claude Error ({response.StatusCode}): {errMsg}");
            }

            var json = JObject.Parse(respBody);
            // Returns only the text of the first content block, so a reply whose first block isn't
            // text yields null.
            return json["content"]?[0]?["text"]?.ToString(); 
        }
        // === Model Discovery & API Key Validation ===

        public async Task<ApiKeyValidationResult> ValidateApiKeyAsync(string provider, string apiKey)
        {
            // Checks the key passed in, not the stored one, and rejects an empty key without a
            // network call.
            if (string.IsNullOrEmpty(apiKey))
                return new ApiKeyValidationResult { IsValid = false, Message = "Key is empty" };

            try
            {
                // Each provider is probed with a cheap model-list GET. The catch turns any
                // exception, including a timeout, into a "Connection error" result, so this method
                // reports network failures instead of throwing.
                switch (provider)
                {
                    case "Claude":
                        // Validate by pinging the Anthropic API with a lightweight models list request
                        var claudeReq = new HttpRequestMessage(HttpMethod.Get, "https://api.anthropic.com/v1/models?limit=1");
                        claudeReq.Headers.Add("x-api-key", apiKey);
                        claudeReq.Headers.Add("anthropic-version", "2023-06-01");
                        var claudeResp = await _client.SendAsync(claudeReq).ConfigureAwait(false);
                        if (claudeResp.IsSuccessStatusCode)
                            return new ApiKeyValidationResult { IsValid = true, Message = "Key is valid (Anthropic)" };
                        // Claude treats 401 and 403 as a bad key; any other failure status, such
                        // as 429 or 500, is reported as unexpected and still marks the key as not
                        // valid.
                        if (claudeResp.StatusCode == System.Net.HttpStatusCode.Unauthorized || claudeResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            return new ApiKeyValidationResult { IsValid = false, Message = "Invalid key — authentication failed" };
                        return new ApiKeyValidationResult { IsValid = false, Message = $"Unexpected response: {claudeResp.StatusCode}" };

                    case "OpenAI":
                        return await ValidateOpenAICompatible(apiKey, "https://api.openai.com/v1", "OpenAI");

                    case "DeepSeek":
                        return await ValidateOpenAICompatible(apiKey, "https://api.deepseek.com", "DeepSeek");

                    case "Grok":
                        return await ValidateOpenAICompatible(apiKey, "https://api.x.ai/v1", "Grok");

                    case "Kimi":
                        return await ValidateOpenAICompatible(apiKey, "https://api.moonshot.cn/v1", "Kimi");

                    case "Gemini":
                        // pageSize=1 keeps the response small; the key goes in the query string.
                        string geminiUrl = $"https://generativelanguage.googleapis.com/v1beta/models?key={apiKey}&pageSize=1";
                        var geminiResp = await _client.GetAsync(geminiUrl).ConfigureAwait(false);
                        if (geminiResp.IsSuccessStatusCode)
                            return new ApiKeyValidationResult { IsValid = true, Message = "Key is valid (Google AI)" };
                        // For Gemini, 400 and 403 are treated as a bad key, while 401 falls
                        // through to "Unexpected response".
                        if (geminiResp.StatusCode == System.Net.HttpStatusCode.BadRequest || geminiResp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                            return new ApiKeyValidationResult { IsValid = false, Message = "Invalid key — authentication failed" };
                        return new ApiKeyValidationResult { IsValid = false, Message = $"Unexpected response: {geminiResp.StatusCode}" };

                    default:
                        return new ApiKeyValidationResult { IsValid = false, Message = "Unknown provider" };
                }
            }
            catch (Exception ex)
            {
                return new ApiKeyValidationResult { IsValid = false, Message = $"Connection error: {ex.Message}" };
            }
        }

        /// <summary>
        /// Shared by the four OpenAI-style providers. Only 401 counts as a bad key here; 403 is
        /// reported as unexpected, and exceptions become a "Connection error" result.
        /// </summary>
        private async Task<ApiKeyValidationResult> ValidateOpenAICompatible(string apiKey, string baseUrl, string providerName)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/models");
                request.Headers.Add("Authorization", $"Bearer {apiKey}");
                var response = await _client.SendAsync(request).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                    return new ApiKeyValidationResult { IsValid = true, Message = $"Key is valid ({providerName})" };
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    return new ApiKeyValidationResult { IsValid = false, Message = "Invalid key — authentication failed" };
                return new ApiKeyValidationResult { IsValid = false, Message = $"Unexpected response: {response.StatusCode}" };
            }
            catch (Exception ex)
            {
                return new ApiKeyValidationResult { IsValid = false, Message = $"Connection error: {ex.Message}" };
            }
        }

        public async Task<List<string>> GetAvailableModelsAsync(string provider)
        {
            // 1. Try to load from cache first for instant startup
            var cachedModels = LoadCachedModels(provider);
            // A non-empty cached list is returned without contacting the provider or loading the
            // key. A missing or empty entry falls through to the live fetch, which is also the
            // only way the cache is refreshed.
            if (cachedModels != null && cachedModels.Count > 0)
            {
                return cachedModels;
            }

            // 2. If cache is empty, we must fetch
            return await FetchModelsFromApiAsync(provider);
        }

        public async Task<List<string>> FetchModelsFromApiAsync(string provider)
        {
            // Without a stored key, the built-in defaults are returned and nothing is cached.
            var apiKey = SecurityHelper.LoadApiKey(provider);
            if (!string.IsNullOrEmpty(apiKey))
            {
                try 
                {
                    List<string> liveModels = null;
                    // Only the OpenAI call applies the prefix filter. An unknown provider leaves
                    // liveModels null and ends with an empty default list.
                    if (provider == "Claude") liveModels = await ListClaudeModels(apiKey);
                    else if (provider == "Gemini") liveModels = await ListGeminiModels(apiKey);
                    else if (provider == "OpenAI") liveModels = await ListOpenAIModels(apiKey, "https://api.openai.com/v1", true);
                    else if (provider == "DeepSeek") liveModels = await ListOpenAIModels(apiKey, "https://api.deepseek.com", false);
                    else if (provider == "Grok") liveModels = await ListOpenAIModels(apiKey, "https://api.x.ai/v1", false);
                    else if (provider == "Kimi") liveModels = await ListOpenAIModels(apiKey, "https://api.moonshot.cn/v1", false);

                    if (liveModels != null && liveModels.Count > 0)
                    {
                        var defaults = GetDefaultModels(provider);
                        // Missing defaults are inserted at index 0 one at a time, so they end up
                        // in reverse order. For DeepSeek, if the live list has neither default, it
                        // starts "deepseek-chat", "deepseek-reasoner".
                        foreach (var d in defaults) { if (!liveModels.Contains(d)) liveModels.Insert(0, d); }

                        // Only a successful, non-empty live list is cached; defaults are never
                        // written, so the next call tries the network again.
                        SaveModelsToCache(provider, liveModels);
                        return liveModels;
                    }
                }
                catch { }
            }

            // Reached with no key, with an empty or null live list, or after any exception while
            // listing or parsing. ListGeminiModels has no catch of its own, so its failures end
            // here too.
            return GetDefaultModels(provider);
        }

        /// <summary>
        /// Returns a new list on each call, so inserting into or changing the result does not
        /// affect later calls; an unknown provider gets an empty list.
        /// </summary>
        private List<string> GetDefaultModels(string provider)
        {
             switch (provider)
            {
                case "Claude": return GetClaudeModels();
                case "OpenAI": return GetOpenAIModels();
                case "Gemini": return GetGeminiModels();
                case "DeepSeek": return new List<string> { "deepseek-reasoner", "deepseek-chat" };
                case "Grok": return new List<string> { "grok-2-latest", "grok-beta" };
                case "Kimi": return new List<string> { "moonshot-v1-auto", "moonshot-v1-32k" };
                default: return new List<string>();
            }
        }

        /// <summary>
        /// Claude fallback list, returned when no live list is available and merged into live
        /// results when missing from them.
        /// </summary>
        private List<string> GetClaudeModels()
        {
            return new List<string>
            {
                "claude-sonnet-4-5-20250929",
                "claude-haiku-4-5-20251001",
                "claude-opus-4-6"
            };
        }

        /// <summary>
        /// OpenAI fallback list; each entry also falls within the prefixes that ListOpenAIModels
        /// allows.
        /// </summary>
        private List<string> GetOpenAIModels()
        {
            return new List<string>
            {
                "gpt-4o",
                "gpt-4o-mini",
                "gpt-4-turbo",
                "gpt-4",
                "gpt-3.5-turbo"
            };
        }

        /// <summary>
        /// Gemini fallback list, used in the same way as the other defaults.
        /// </summary>
        private List<string> GetGeminiModels()
        {
            return new List<string>
            {
                "gemini-2.5-pro-preview-05-06",
                "gemini-2.5-flash-preview-05-20",
                "gemini-2.0-flash",
                "gemini-1.5-pro",
                "gemini-1.5-flash",
                "gemini-1.5-pro-latest",
                "gemini-1.5-flash-latest"
            };
        }

        /// <summary>
        /// Requests up to 50 models in one call, keeps ids starting with "claude-", and returns
        /// null rather than an empty list on any failure, so the caller falls back to defaults.
        /// </summary>
        private async Task<List<string>> ListClaudeModels(string apiKey)
        {
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Get, "https://api.anthropic.com/v1/models?limit=50");
                req.Headers.Add("x-api-key", apiKey);
                req.Headers.Add("anthropic-version", "2023-06-01");
                var res = await _client.SendAsync(req).ConfigureAwait(false);
                
                if (!res.IsSuccessStatusCode) return null;

                var json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                var list = new List<string>();
                var parsed = JObject.Parse(json);
                if (parsed["data"] is JArray arr) {
                    foreach(var item in arr) {
                        string id = item["id"]?.ToString();
                        if (!string.IsNullOrEmpty(id) && id.StartsWith("claude-")) list.Add(id);
                    }
                }
                // Sort so newest/best models appear first
                list.Sort((a, b) => GetClaudeModelPriority(a).CompareTo(GetClaudeModelPriority(b)));
                return list.Count > 0 ? list : null;
            } catch { return null; }
        }

        /// <summary>
        /// The first matching check wins, so order matters: "opus-4" is tested before "sonnet-4",
        /// and "3-opus" ranks at 45, above "3-5-sonnet" at 50, although it is tested later.
        /// Unmatched ids get 100. List.Sort is not stable, so ids with equal priority can come out
        /// in any order.
        /// </summary>
        private int GetClaudeModelPriority(string id)
        {
            // Lower number = higher priority (appears first)
            if (id.Contains("opus-4")) return 5;
            if (id.Contains("sonnet-4")) return 10;
            if (id.Contains("haiku-4")) return 20;
            if (id.Contains("3-5-sonnet")) return 50;
            if (id.Contains("3-5-haiku")) return 55;
            if (id.Contains("3-opus")) return 45;
            if (id.Contains("3-sonnet")) return 60;
            if (id.Contains("3-haiku")) return 65;
            return 100;
        }

        /// <summary>
        /// Has no try block; HTTP or JSON errors propagate to the catch in FetchModelsFromApiAsync.
        /// </summary>
        private async Task<List<string>> ListGeminiModels(string apiKey)
        {
            string url = $"https://generativelanguage.googleapis.com/v1beta/models?key={apiKey}";
            var res = await _client.GetAsync(url).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return null;
            
            string json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
            var list = new List<string>();
            
            var parsed = JObject.Parse(json);
            if (parsed["models"] != null)
            {
                foreach (var item in parsed["models"])
                {
                    string name = item["name"]?.ToString();
                    var methods = item["supportedGenerationMethods"]?.ToObject<string[]>();
                    // A model is kept only if its supportedGenerationMethods includes
                    // generateContent and it has a name.
                    if (methods != null && System.Linq.Enumerable.Any(methods, method => method == "generateContent") && !string.IsNullOrEmpty(name))
                    {
                        // Strips the "models/" prefix, so "models/gemini-x" becomes "gemini-x",
                        // the form placed in request URLs.
                        string cleanName = name.Replace("models/", "");
                        if (cleanName.StartsWith("gemini-") && !cleanName.Contains("embedding") && !cleanName.Contains("aqa") && !cleanName.Contains("imagen") && !cleanName.Contains("learnlm") && !cleanName.Contains("bisheng"))
                        {
                            list.Add(cleanName);
                        }
                    }
                }
            }
            
            // Orders ids containing "2.5" first, then "2.0", then ids containing "pro", then plain
            // ordinal order. For example, "gemini-2.0-flash" sorts before "gemini-1.5-pro", and
            // "gemini-1.5-pro" before "gemini-1.5-flash".
            list.Sort((a, b) =>
            {
                bool a25 = a.Contains("2.5"), b25 = b.Contains("2.5");
                if (a25 && !b25) return -1;
                if (!a25 && b25) return 1;
                bool a20 = a.Contains("2.0"), b20 = b.Contains("2.0");
                if (a20 && !b20) return -1;
                if (!a20 && b20) return 1;
                bool aPro = a.Contains("pro"), bPro = b.Contains("pro");
                if (aPro && !bPro) return -1;
                if (!aPro && bPro) return 1;
                return string.Compare(a, b, StringComparison.Ordinal);
            });
            
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// Shared by all OpenAI-style providers. A response without a "data" array throws inside
        /// the try and yields null, as do a failure status and an empty result.
        /// </summary>
        private async Task<List<string>> ListOpenAIModels(string apiKey, string baseUrl, bool applyFilter)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/models");
                request.Headers.Add("Authorization", $"Bearer {apiKey}");
                var res = await _client.SendAsync(request).ConfigureAwait(false);
                
                if (!res.IsSuccessStatusCode) return null;

                string json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                var list = new List<string>();
                var parsed = JObject.Parse(json);

                // With applyFilter set, an id must start with one of these; "o1" and "o3" admit
                // any id beginning with those characters.
                string[] allowedPrefixes = new string[] { "gpt-4o", "gpt-4-turbo", "gpt-4", "gpt-3.5-turbo" ,"o1", "o3" };

                foreach (var item in parsed["data"])
                {
                    string id = item["id"]?.ToString();
                    // These substring exclusions apply to every OpenAI-style provider, whether or
                    // not applyFilter is set.
                    if (id != null && 
                        !id.Contains("instruct") &&
                        !id.Contains("dall-e") && 
                        !id.Contains("whisper") && 
                        !id.Contains("tts") && 
                        !id.Contains("embedding") &&
                        !id.Contains("moderation") &&
                        !id.Contains("babbage") &&
                        !id.Contains("davinci") &&
                        !id.Contains("realtime") && 
                        !id.Contains("audio") &&
                        !id.Contains("search") &&
                        !id.Contains("similarity") &&
                        !id.Contains("code-") &&
                        !id.Contains("text-"))
                    {
                        bool passesFilter = !applyFilter || System.Linq.Enumerable.Any(allowedPrefixes, p => id.StartsWith(p));
                        
                        if (passesFilter)
                        {
                            // Skip dated snapshots (e.g. -2024-08-06) when their alias is already listed
                            string cleanId = System.Text.RegularExpressions.Regex.Replace(id, @"-\d{4}-\d{2}-\d{2}$", "");
                            // The regex removes a trailing "-dddd-dd-dd". A dated id is skipped
                            // only if its undated alias was already added, so the result depends
                            // on response order; if the dated id comes first, both are kept.
                            if (cleanId != id && list.Contains(cleanId)) continue; 

                            list.Add(id);
                        }
                    }
                }
                
                // Sorts by priority tier, then by reverse ordinal order within a tier; for
                // example, "o1-mini" comes before "o1" because ordinal order puts the shorter
                // prefix first and the comparison is reversed.
                list.Sort((a, b) => {
                    int pA = GetOpenAiPriority(a);
                    int pB = GetOpenAiPriority(b);
                    if (pA != pB) return pA.CompareTo(pB);
                    // Fallback reverse alphabetical usually puts newer dates/models first within same tier
                    return string.Compare(b, a, StringComparison.Ordinal);
                });
                
                return list.Count > 0 ? list : null;
            } catch { return null; }
        }

        /// <summary>
        /// The first match wins. Exact "gpt-4o" gets 1, "gpt-4o-mini…" is tested before the general
        /// "gpt-4o" prefix, and "gpt-4-turbo" before "gpt-4". Ids matching none of these get 100
        /// and are ordered only by the reverse-ordinal fallback.
        /// </summary>
        private int GetOpenAiPriority(string id)
        {
            if (id == "gpt-4o") return 1;
            if (id.StartsWith("gpt-4o-mini")) return 2;
            if (id.StartsWith("gpt-4o")) return 3;
            if (id.StartsWith("gpt-4-turbo")) return 10;
            if (id.StartsWith("gpt-4")) return 15;
            if (id.StartsWith("o1")) return 20;
            if (id.StartsWith("o3")) return 21;
            if (id.StartsWith("gpt-3.5")) return 50;
            return 100;
        }

        // === CACHING MECHANISM ===
        
        private static string GetModelCachePath()
        {
            // One file per user profile, shared by all providers, each under its own top-level
            // key; CreateDirectory does nothing when the folder exists, so every load and save can
            // call it.
            string appData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CaptainEPM");
            System.IO.Directory.CreateDirectory(appData);
            return System.IO.Path.Combine(appData, "model_cache.json");
        }

        /// <summary>
        /// Returns null when the file is absent, unreadable or not valid JSON, or when the provider
        /// has no entry; the caller treats null and an empty list alike.
        /// </summary>
        private List<string> LoadCachedModels(string provider)
        {
            try {
                string path = GetModelCachePath();
                if (System.IO.File.Exists(path))
                {
                    var cacheStr = System.IO.File.ReadAllText(path);
                    var cache = JObject.Parse(cacheStr);
                    // The expected layout is { provider: { "models": [...], "lastUpdated": "..." }
                    // }; lastUpdated is never read here.
                    var models = cache[provider]?["models"]?.ToObject<List<string>>();
                    
                    // The cache has no expiry; it is only refreshed by fetching the models again.
                    return models;
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Read-modify-write that keeps other providers' entries and replaces only this provider's
        /// entry. If the existing file fails to parse, the exception skips the write, so nothing is
        /// saved until the file parses again. Errors are swallowed.
        /// </summary>
        private void SaveModelsToCache(string provider, List<string> models)
        {
            try {
                string path = GetModelCachePath();
                JObject cache = new JObject();
                if (System.IO.File.Exists(path)) cache = JObject.Parse(System.IO.File.ReadAllText(path));

                // lastUpdated is stored in round-trip ("o") UTC format.
                cache[provider] = new JObject
                {
                    ["models"] = new JArray(models),
                    ["lastUpdated"] = DateTime.UtcNow.ToString("o")
                };
                System.IO.File.WriteAllText(path, cache.ToString());
            } catch { }
        }
    }
}
