/*
 * Runs a chat agent that answers questions about an EPM application by letting a language model
 * call tools. Each message is classified first; for retrieval or POV changes, word groups from the
 * message are looked up in the semantic member index to give the model metadata hints. The model
 * is then called up to five times with a prompt holding intent, POV and tool list, and any [[NAME:
 * args]] codes in its reply are run and fed back. History, POV and application name persist on the
 * instance, and the POV is saved after each message.
 */
using Captain_EPM_Addin.Core.Intelligence;
using Captain_EPM_Addin.Core.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Captain_EPM_Addin.Core
{
    public class PlanningAgentService
    {
        private readonly EpmClient _epmClient;
        private readonly LlmClient _llmClient;
        private readonly LocalContextManager _contextManager;
        private readonly MetadataService _metadataService;
        
        private readonly IntentService _intentService;
        private readonly SemanticSearchService _semanticService;
        private readonly SmartRetrieveService _smartService;
        
        // State
        private POVState _currentPov;
        /// <summary>
        /// Whole conversation, including assistant replies and tool results, sent with every model
        /// call; nothing in this class clears it.
        /// </summary>
        private List<ChatMessage> _chatHistory;
        
        /// <summary>
        /// Empty until the first ProcessMessageAsync; CONNECT can replace it later, and each tool
        /// call and the final POV save use whatever value it holds at that moment.
        /// </summary>
        private string _appName; 

        /// <summary>
        /// Raised with short progress texts before each slow step, so one message can raise it many
        /// times: once per model call and once per tool run.
        /// </summary>
        public event Action<string> OnThinking;

        /// <summary>
        /// Matches tool codes such as "[[GET_DATA]]" or "[[GET_MEMBERS: "Entity", "E1"]]". Group 1
        /// is the upper-case tool name and group 2 the optional text after the colon up to the
        /// first "]]", so JSON arrays inside an MCP payload stay in the arguments.
        /// </summary>
        private static readonly Regex ToolPattern = new Regex(
            @"\[\[([A-Z_]+)(?::\s*((?:[^\]]|\](?!\]))+))?\]\]", 
            RegexOptions.Compiled);

        public PlanningAgentService(EpmClient epmClient, LlmClient llmClient, LocalContextManager contextManager)
        {
            _epmClient = epmClient;
            _llmClient = llmClient;
            _contextManager = contextManager;
            
            // The same MetadataService instance is handed to SemanticSearchService, and
            // SyncMetadataTool refreshes this instance before calling BuildIndex.
            _metadataService = new MetadataService(_epmClient);
            
            _intentService = new IntentService(_llmClient);
            _semanticService = new SemanticSearchService(_metadataService);
            _smartService = new SmartRetrieveService(_epmClient);
            
            _chatHistory = new List<ChatMessage>();
        }

        /// <summary>
        /// Handles one user message end to end and returns the model's final text; the app name and
        /// POV must be set up before BuildSystemContext reads _currentPov.
        /// </summary>
        public async Task<string> ProcessMessageAsync(string userMessage, string provider, string model)
        {
            // Init Context
            if (string.IsNullOrEmpty(_appName))
            {
                // Fallback name used when listing applications fails or returns nothing; any
                // exception from the lookup is swallowed so the chat still goes on.
                _appName = "Planning"; 
                try { 
                     var apps = await _epmClient.GetApplicationsAsync();
                     if (apps.Count > 0) _appName = apps[0];
                } catch {}
                
                // The POV is loaded only on this first call; if CONNECT later picks another
                // application, the POV already in memory is kept and is saved under the new name
                // at the end.
                _currentPov = _contextManager.LoadPOV(_appName);
            }

            // 1. Classify Intent
            OnThinking?.Invoke("Understanding intent...");
            // The intent decides whether the metadata search below runs and is written into the
            // system prompt on every step.
            UserIntent intent = await _intentService.ClassifyAsync(userMessage);
            
            // 2. Pre-Search (If needed)
            // If valid retrieval or if user mentions new terms, try semantic search
            string semanticContext = "";
            if (intent == UserIntent.Retrieval || intent == UserIntent.POV_Update)
            {
                OnThinking?.Invoke("Checking metadata...");
                // Splits only on space, comma and question mark, so other punctuation stays
                // attached to words; e.g. "Show Q1 2025 sales?" gives Show, Q1, 2025, sales.
                var words = userMessage.Split(new[] { ' ', ',', '?' }, StringSplitOptions.RemoveEmptyEntries);
                var foundMembers = new HashSet<string>();
                
                // Greedy N-Grams (4 down to 1 word)
                // Check combinations first to find "Q1 2025", "FY 2025", etc.
                for (int n = 4; n >= 1; n--)
                {
                     // Longer windows are searched first: for the words above that is the
                     // four-word phrase, then both three-word phrases, then "Show Q1", "Q1 2025",
                     // "2025 sales", then single words; a hit on a long phrase does not stop its
                     // words being searched again alone.
                     for (int i = 0; i <= words.Length - n; i++)
                     {
                         var phrase = string.Join(" ", words.Skip(i).Take(n));
                         // Phrases under three characters are skipped, so a lone "Q1" never
                         // reaches the search while "Q1 2025" does.
                         if (phrase.Length < 3) continue;

                         // Up to five candidates are requested, but only results[0] is used as the
                         // top match.
                         var results = _semanticService.Search(phrase, 5);
                         if (results.Count > 0)
                         {
                             // If we found a very strong match (score > 0.85), accept it
                             var top = results[0];
                             // Only scores above 0.85 become hints; weaker matches are dropped
                             // without notice.
                             if (top.Score > 0.85)
                             {
                                 string line = $"Found Member '{top.Name}' (Dim: {top.Dimension}) matching '{phrase}'";
                                 if (!semanticContext.Contains(line))
                                 {
                                      foundMembers.Add(top.Name);
                                      semanticContext += $"- Query text '{phrase}' refers to Member '{top.Name}' in Dimension '{top.Dimension}'.\n";
                                 }
                             }
                         }
                     }
                }

                // The header is added only when at least one hint was found, so otherwise the
                // prompt's hint slot stays empty.
                if (!string.IsNullOrEmpty(semanticContext))
                    semanticContext = "METADATA HINTS:\n" + semanticContext;
            }

            // Add user message to history
            _chatHistory.Add(new ChatMessage { Role = "user", Content = userMessage });

            // Loop for 5 steps max (ReAct Loop)
            int maxSteps = 5;
            // Stays empty if all five model replies contain tool codes, and that empty string is
            // then what the caller receives.
            string finalResponse = "";
            
            // Each pass is one model call; a reply with no tool code ends the loop, otherwise
            // every code found is run and the next pass sees the results.
            for (int i = 0; i < maxSteps; i++)
            {
                // 1. Build System Prompt with Intent & POV
                string systemContext = BuildSystemContext(intent, semanticContext);
                
                OnThinking?.Invoke(i == 0 ? "Reasoning..." : "Executing...");

                // 2. Call LLM
                string response = await _llmClient.SendMessageAsync(
                    provider, model, 
                    _chatHistory, 
                    systemContext);

                // 3. Check for Tools
                var matches = ToolPattern.Matches(response);
                // Only a [[NAME]] match counts as a tool request; any reply without one is treated
                // as the final answer.
                if (matches.Count == 0)
                {
                    // No tool? Final response.
                    finalResponse = response;
                    _chatHistory.Add(new ChatMessage { Role = "assistant", Content = finalResponse });
                    break;
                }
                else
                {
                    // Tool found? Execute and continue loop
                     _chatHistory.Add(new ChatMessage { Role = "assistant", Content = response });
                    
                    // Codes run one after another in reply order, so an UPDATE_POV placed before
                    // GET_DATA in the same reply already affects that GET_DATA.
                    foreach (Match m in matches)
                    {
                        string toolName = m.Groups[1].Value;
                        // Group 2 is absent for codes without a colon, such as [[GET_DATA]], so
                        // the arguments become an empty string rather than null.
                        string toolArgs = m.Groups[2].Success ? m.Groups[2].Value : "";
                        
                        OnThinking?.Invoke($"Running {toolName}...");
                        string toolResult = await ExecuteToolAsync(toolName, toolArgs);
                        
                        // Results go back as user-role messages prefixed "TOOL RESULT (NAME):",
                        // which the next model call sees right after the assistant reply that
                        // asked for them.
                        _chatHistory.Add(new ChatMessage { 
                            Role = "user", 
                            Content = $"TOOL RESULT ({toolName}): {toolResult}" 
                        });
                    }
                    // Loop continues...
                }
            }
            
            // Runs after the loop whether or not a final answer was reached, so POV changes made
            // by tools persist; an exception from the intent or model calls propagates and skips
            // this save.
            _contextManager.SavePOV(_appName, _currentPov); // Save state

            return finalResponse;
        }

        /// <summary>
        /// Rebuilt on every step, so POV changes made by UPDATE_POV or GET_MEMBERS show up in the
        /// next call. In this interpolated verbatim string, doubled quotes print one quote and
        /// doubled braces print literal braces, so the MCP examples read as real JSON; a listed
        /// code runs only if ExecuteToolAsync has a matching case.
        /// </summary>
        private string BuildSystemContext(UserIntent intent, string extraContext)
        {
            return $@"You are an Expert Oracle EPM Assistant.
Current Intent Detected: {intent}

<current_pov>
{_currentPov.ToJson()}
</current_pov>

<tools>
You have access to the following tools. Invoke them by outputting the tool code EXACTLY as shown.
1. [[CONNECT]] - Verify connection and get application details. Use this if 'appName' is unknown.
2. [[GET_MEMBERS: ""Dim"", ""Name""]] - Search for a member to verify existence or get details (e.g., children).
3. [[UPDATE_POV: ""Dim""=""Mem"", ""Dim2""=""Mem2""]] - Update the Point of View if the user specifies a new context (e.g. ""look at 2024"").
4. [[GET_DATA]] - Fetch data based on the Current POV. Ensure POV is complete before calling this.
5. [[GET_VARIANCE]] - Fetch Actual vs Budget comparison for current POV. Use when user asks for ""Variance"", ""Comparison"" or ""Performance"".
6. [[GET_TREND]] - Fetch 12-month trend for current Account/Year. Use when user asks for ""Trend"" or ""History"".
8. [[GET_APP_SUMMARY]] - Retrieves the summary and basic details of the connected application.
9. [[GET_PLAN_TYPES]] - Retrieves the available plan types or cubes within the application.
10. [[GET_DIMENSIONS: ""PlanType""]] - Retrieves list of dimensions for a specific plan type.
11. [[GET_DIMENSION_DETAILS: ""PlanType"", ""Dimension""]] - Retrieves detailed configuration and hierarchy of members for a specific dimension.
12. [[EXPORT_DATA: ""PayloadJson""]] - Initiates a data export job using the provided JSON payload.

<mcp_tools>
You have access to advanced self-healing, visualization, and diagnostic tools via the MCP protocol.
Call them using: [[MCP_CALL: ""tool_name"", ""{{some_json_string}}""]]
Available tools include:
- `epm_diagnose`: Validates application health (args: `{{ ""app"": ""appName"" }}`)
- `epm_self_heal`: Automatically diagnoses and fixes a missing member or data retrieval error (args: `{{ ""app"": ""appName"", ""failedMember"": ""Name"", ""dimension"": ""Dim"" }}`)
- `epm_analyze_health`: Analyzes recent self-healing actions (args: `{{ ""app"": ""appName"" }}`)
- `epm_patch_kb`: Patches the knowledge base with corrections (args: `{{ ""app"": ""appName"", ""patchType"": ""..."", ... }}`)
- `ascii_chart`: Generates ASCII bar/line charts for the UI (args: `{{ ""title"": ""..."", ""data"": [{{ ""label"": ""X"", ""value"": 10 }}] }}`)
- `export_excel`: Generates a fully formatted Excel report for download (args: `{{ ""title"": ""..."", ""data"": [...] }}`)
</mcp_tools>
</tools>

<instructions>
- Intent is '{intent}'. Focus on fulfilling this specific goal.
- If 'Retrieval', ensure POV is precise before GET_DATA.
- If 'POV_Update', confirm the change to the user.
- If 'Greeting', be brief.
{extraContext}
- Respond in natural language mixed with tool codes.
</instructions>";
        }

        /// <summary>
        /// Runs one tool code and returns text for the model in every case; errors become messages
        /// instead of exceptions, so one failing tool does not end the chat loop.
        /// </summary>
        private async Task<string> ExecuteToolAsync(string toolName, string args)
        {
            try
            {
                switch(toolName)
                {
                    case "CONNECT":
                        return await ConnectTool();
                    case "GET_MEMBERS":
                        // Needs at least two parsed values; e.g. "Entity", "E1" gives Entity and
                        // E1, and extra values are ignored.
                        var parts = ParseArgs(args);
                        if (parts.Count >= 2) return await GetMembersTool(parts[0], parts[1]);
                        return "Error: Invalid arguments for GET_MEMBERS. Expected Dimension, Member.";
                    case "GET_DATA":
                        return await GetDataTool();
                    case "UPDATE_POV":
                        // Dim=Member pairs are applied to the POV, and the reply echoes the POV's
                        // string form so the model sees the result.
                        var dict = ParseArgsDict(args);
                        _currentPov.Update(dict);
                        return $"POV Updated: {_currentPov}";
                    case "GET_VARIANCE":
                         return await _smartService.GetVarianceAnalysis(_appName, _currentPov);
                    case "GET_TREND":
                         return await _smartService.GetTrendAnalysis(_appName, _currentPov);
                    // Handled here although the system prompt does not list it.
                    case "SYNC_METADATA":
                        return await SyncMetadataTool();
                    case "GET_APP_SUMMARY":
                        // These API tools catch their own errors and prefix "Failed: ", so the
                        // outer catch only sees failures outside such blocks.
                        try { return await _epmClient.GetApplicationSummaryAsync(_appName); }
                        catch(Exception ex) { return "Failed: " + ex.Message; }
                    case "GET_PLAN_TYPES":
                        try { return await _epmClient.GetPlanTypesAsync(_appName); }
                        catch(Exception ex) { return "Failed: " + ex.Message; }
                    case "GET_DIMENSIONS":
                        try { 
                            var dimArgs = ParseArgs(args);
                            if (dimArgs.Count >= 1) return await _epmClient.GetDimensionsForPlanTypeAsync(_appName, dimArgs[0]);
                            return "Error: Expected PlanType argument.";
                        }
                        catch(Exception ex) { return "Failed: " + ex.Message; }
                    case "GET_DIMENSION_DETAILS":
                        try { 
                            var dimDetailArgs = ParseArgs(args);
                            if (dimDetailArgs.Count >= 2) return await _epmClient.GetDimensionDetailsAsync(_appName, dimDetailArgs[0], dimDetailArgs[1]);
                            return "Error: Expected PlanType and Dimension arguments.";
                        }
                        catch(Exception ex) { return "Failed: " + ex.Message; }
                    case "EXPORT_DATA":
                        try { 
                            // The raw argument text, not a parsed value, is passed on as the
                            // payload, so commas and quotes inside the JSON reach the export
                            // unchanged.
                            if (!string.IsNullOrEmpty(args))
                                return await _epmClient.ExportDataAsync(_appName, args);
                            return "Error: Expected PayloadJson argument.";
                        }
                        catch(Exception ex) { return "Failed: " + ex.Message; }
                    case "MCP_CALL":
                        try {
                            // Pattern: [[MCP_CALL: "tool_name", "{"key": "value"}"]]
                            var mcpArgs = ParseArgs(args);
                            if (mcpArgs.Count >= 2) {
                                string mcpTool = mcpArgs[0];
                                OnThinking?.Invoke($"Executing MCP Tool: {mcpTool}...");
                                
                                // The 2nd argument onwards is taken as the JSON payload string,
                                // with its opening quote when it is quoted
                                int payloadAt = args.IndexOf(mcpArgs[1]);
                                // Example: args "ascii_chart", "{"title": "X"}" parse to
                                // ascii_chart and "{"; IndexOf finds that brace, the quote before
                                // it is included, the cut is "{"title": "X"}" with outer quotes,
                                // and stripping them leaves {"title": "X"}.
                                if (payloadAt > 0 && args[payloadAt - 1] == '"') payloadAt--;
                                string jsonPayload = args.Substring(payloadAt);
                                // remove quotes if wrapped
                                if (jsonPayload.StartsWith("\"") && jsonPayload.EndsWith("\"")) {
                                    jsonPayload = jsonPayload.Substring(1, jsonPayload.Length - 2);
                                }
                                
                                // A blank payload becomes an empty JSON object; text that is not a
                                // JSON object throws and is returned as "MCP Call Failed: ...".
                                var jsonObj = string.IsNullOrWhiteSpace(jsonPayload) ? new Newtonsoft.Json.Linq.JObject() : Newtonsoft.Json.Linq.JObject.Parse(jsonPayload);
                                return await McpProxyClient.Instance.CallToolAsync(mcpTool, jsonObj);
                            }
                            return "Error: MCP_CALL requires tool name and JSON arguments.";
                        } catch (Exception ex) {
                            return $"MCP Call Failed: {ex.Message}";
                        }
                    default:
                        return $"Error: Unknown tool '{toolName}'";
                }
            }
            catch(Exception ex) { return $"Error executing {toolName}: {ex.Message}"; }
        }

        /// <summary>
        /// The index is rebuilt only after RefreshMetadataAsync completes; if the refresh throws,
        /// BuildIndex is skipped.
        /// </summary>
        private async Task<string> SyncMetadataTool()
        {
            try
            {
                var report = await _metadataService.RefreshMetadataAsync(_appName);
                _semanticService.BuildIndex();
                return $"Metadata Synced Successfully.\nDetails: {report}";
            }
            catch(Exception ex) { return $"Metadata Sync Failed: {ex.Message}"; }
        }

        /// <summary>
        /// Picks the first application listed and overwrites _appName, so later tool calls target
        /// it; an empty list leaves _appName unchanged.
        /// </summary>
        private async Task<string> ConnectTool()
        {
            try
            {
                List<string> apps = await _epmClient.GetApplicationsAsync();
                if (apps.Count == 0) return "No applications found. User may not be logged in to EPM.";
                
                _appName = apps[0]; // Auto-select first app
                string connectedApp = _appName;
                
                // Fetch dimensions context
                var dims = await _epmClient.GetDimensionsAsync(_appName);
                return $"Connected to application '{connectedApp}'. Available dimensions: {string.Join(", ", dims)}";
            }
            catch(Exception ex) { return "Failed to connect: " + ex.Message; }
        }

        /// <summary>
        /// On any non-null result, the POV is set to the dimension and member text as the model
        /// wrote them, not to a name read from the result; the result goes back as single-line
        /// JSON.
        /// </summary>
        private async Task<string> GetMembersTool(string dimension, string memberName)
        {
             try {
                var members = await _epmClient.GetMemberAsync(_appName, dimension, memberName); // Simple exactish match
                if (members != null)
                {
                     // Update POV with the found member
                     var newPov = new Dictionary<string, string> { { dimension, memberName } };
                     _currentPov.Update(newPov);
                     return $"Member Found: {members.ToString(Newtonsoft.Json.Formatting.None)}";
                }
                return "Member not found.";
             }
             catch (Exception ex) { return "API Error: " + ex.Message; }
        }

        /// <summary>
        /// Returns a text line embedding the current POV's string form.
        /// </summary>
        private async Task<string> GetDataTool()
        {
            try
            {
                var query = new
                {
                    Pov = new { _currentPov.Years, _currentPov.Scenario, _currentPov.Version, _currentPov.Currency, _currentPov.Entity },
                    Columns = new[] { _currentPov.Period },
                    Rows = new[] { _currentPov.Account ?? "NetIncome" },
                    SuppressMissing = true
                };
                
                // Simulated result
                return $"Data retrieval simulated for POV: {_currentPov}. Value: 10,500"; 
            }
            catch (Exception ex) { return "Error fetching data: " + ex.Message; }
        }

        /// <summary>
        /// Each value is a double-quoted run, with quotes removed and spaces or commas kept, or a
        /// run with no comma or space; e.g. "Plan1", Entity gives Plan1 and Entity, and empty input
        /// gives an empty list.
        /// </summary>
        private List<string> ParseArgs(string args)
        {
            // Very basic CSV parser
            var list = new List<string>();
            var matches = Regex.Matches(args, @"(?:""([^""]*)""|([^, ]+))");
            foreach(Match m in matches) list.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            return list;
        }

        /// <summary>
        /// Splits on every comma, then on "="; only pieces with exactly one "=" are kept, trimmed
        /// of spaces and quotes. E.g. "Year"="FY25", "Scenario"="Actual" gives Year to FY25 and
        /// Scenario to Actual; a repeated dimension keeps its last value.
        /// </summary>
        private Dictionary<string, string> ParseArgsDict(string args)
        {
             var dict = new Dictionary<string,string>();
             var parts = args.Split(',');
             foreach(var p in parts)
             {
                 var kv = p.Split('=');
                 if (kv.Length == 2) dict[kv[0].Trim().Trim('"')] = kv[1].Trim().Trim('"');
             }
             return dict;
        }
    }
}
