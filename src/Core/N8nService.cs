/*
 * Talks to two HTTP backends for a chat assistant: a REST API that stores chat sessions and their
 * messages, and webhook endpoints that run an AI agent and schedule jobs. Requests and replies are
 * JSON, handled with Newtonsoft.Json. TriggerAgentAsync takes its history as a parameter, and
 * GetMessagesAsync returns items of that same type. All calls share one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.Core
{
    public class N8nService
    {
        // Adjust these to your actual VPS IP or Domain
        private const string N8N_BASE_URL = "https://203.0.113.10:5678/webhook";
        private const string LICENSING_BASE_URL = "https://203.0.113.10:5005/api";
        /// <summary>
        /// Static, so every N8nService instance and every call reuse this one client, and any
        /// setting changed on it affects all of them.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();

        // --- Session Management ---

        public async Task<List<ChatSession>> GetSessionsAsync(int tenantId, int userId)
        {
            string url = $"{LICENSING_BASE_URL}/chat/sessions?tenantId={tenantId}&userId={userId}";
            // GetStringAsync throws on a non-success status, and nothing here catches it, so the
            // error reaches the caller.
            var json = await _client.GetStringAsync(url);
            return JsonConvert.DeserializeObject<List<ChatSession>>(json);
        }

        public async Task<ChatSession> CreateSessionAsync(int tenantId, int userId, string title)
        {
            var content = new StringContent(JsonConvert.SerializeObject(new { tenantId, userId, title }), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync($"{LICENSING_BASE_URL}/chat/sessions", content);
            // Throws before the body is read if the API rejects the request, so a null or error
            // body is never deserialized as a session.
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<ChatSession>(json);
        }

        public async Task<List<ChatMessageEntity>> GetMessagesAsync(Guid sessionId)
        {
            string url = $"{LICENSING_BASE_URL}/chat/sessions/{sessionId}/messages";
            // Any failure, whether network, status or malformed JSON, yields an empty list, so
            // callers cannot tell an empty session from a failed load.
            try
            {
                var json = await _client.GetStringAsync(url);
                return JsonConvert.DeserializeObject<List<ChatMessageEntity>>(json);
            }
            catch (Exception) { return new List<ChatMessageEntity>(); }
        }

        public async Task SaveMessageAsync(Guid sessionId, string role, string content, string metadata = null)
        {
            var payload = new { role, content, metadata };
            var dataContent = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            // The response status is not checked, so a rejected save goes unnoticed unless the
            // request itself throws.
            await _client.PostAsync($"{LICENSING_BASE_URL}/chat/sessions/{sessionId}/messages", dataContent);
        }

        // --- AI Analyst Triggers ---

        public async Task<string> TriggerAgentAsync(string query, int tenantId, int userId, string sessionId, List<ChatMessageEntity> history)
        {
            // Here sessionId is sent as a string, while the session API calls take a Guid.
            var payload = new
            {
                action = "chat",
                query = query,
                tenantId = tenantId,
                userId = userId,
                sessionId = sessionId,
                history = history
            };

            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            var response = await _client.PostAsync($"{N8N_BASE_URL}/ai-analyst-v2", content);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadAsStringAsync();

                try
                {
                    dynamic parsed = JsonConvert.DeserializeObject(result);
                    // Takes the reply's "result" field first, then "output", and falls back to the
                    // whole body. For example, {"output":"Hi"} gives "Hi". A non-JSON body makes
                    // parsing throw, and the catch returns it unchanged.
                    string answer = parsed.result?.ToString() ?? parsed.output?.ToString() ?? result;
                    return answer;
                }
                catch
                {
                    return result;
                }
            }

            // A failed call returns this text instead of throwing, so callers receive it as if it
            // were the answer.
            return "Error calling N8n: " + response.ReasonPhrase;
        }

        public async Task ScheduleJobAsync(int tenantId, int userId, string jobType, string schedule, string description)
        {
            var payload = new
            {
                tenantId,
                userId,
                jobType,
                schedule,
                description
            };

            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            // As in SaveMessageAsync, the response status is ignored.
            await _client.PostAsync($"{N8N_BASE_URL}/schedule-job", content);
        }
    }
}
