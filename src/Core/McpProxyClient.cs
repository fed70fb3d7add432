using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Calls tools of the MCP server whose endpoint the CAPTAIN_MCP_URL setting gives, with JSON-RPC
    /// over HTTP: "initialize" once, then "tools/call" for each call.
    /// </summary>
    public class McpProxyClient
    {
        public static McpProxyClient Instance { get; } = new McpProxyClient();

        private readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        private string _sessionId;
        private bool _initialized;
        private int _nextId;

        private McpProxyClient() { }

        /// <summary>
        /// Returns the text parts of the tool's result joined by new lines, prefixed "Error: " when
        /// the tool reports an error. Throws when no endpoint is set or the server answers with a
        /// JSON-RPC error.
        /// </summary>
        public async Task<string> CallToolAsync(string toolName, JObject arguments)
        {
            string endpoint = Environment.GetEnvironmentVariable("CAPTAIN_MCP_URL");
            if (string.IsNullOrEmpty(endpoint)) throw new Exception("No MCP server is configured (set CAPTAIN_MCP_URL).");

            if (!_initialized)
            {
                await SendAsync(endpoint, "initialize", new JObject
                {
                    ["protocolVersion"] = "2025-03-26",
                    ["capabilities"] = new JObject(),
                    ["clientInfo"] = new JObject { ["name"] = "Captain EPM", ["version"] = "1.0" }
                });
                await SendAsync(endpoint, "notifications/initialized", null);
                _initialized = true;
            }

            var result = await SendAsync(endpoint, "tools/call", new JObject { ["name"] = toolName, ["arguments"] = arguments ?? new JObject() });
            string text = string.Join("\n", (result?["content"] as JArray ?? new JArray())
                .Where(c => c["type"]?.ToString() == "text").Select(c => c["text"]?.ToString()));
            return result?["isError"]?.Value<bool>() == true ? "Error: " + text : text;
        }

        /// <summary>
        /// A request without params is a notification: it has no id and its answer is not read.
        /// The answer may be plain JSON or an event stream, whose last data line holds the reply.
        /// </summary>
        private async Task<JToken> SendAsync(string endpoint, string method, JObject parameters)
        {
            var message = new JObject { ["jsonrpc"] = "2.0", ["method"] = method };
            if (parameters != null) { message["id"] = ++_nextId; message["params"] = parameters; }

            var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(message.ToString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("Accept", "application/json, text/event-stream");
            if (_sessionId != null) request.Headers.Add("Mcp-Session-Id", _sessionId);

            using (var response = await _client.SendAsync(request))
            {
                string body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) throw new Exception($"MCP server error ({(int)response.StatusCode}): {body}");
                if (response.Headers.TryGetValues("Mcp-Session-Id", out var ids)) _sessionId = ids.First();
                if (parameters == null) return null;

                if (response.Content.Headers.ContentType?.MediaType == "text/event-stream")
                    body = body.Split('\n').Where(l => l.StartsWith("data:")).Select(l => l.Substring(5).Trim()).LastOrDefault() ?? "";
                var reply = JObject.Parse(body);
                if (reply["error"] != null) throw new Exception(reply["error"]["message"]?.ToString() ?? reply["error"].ToString());
                return reply["result"];
            }
        }
    }
}
