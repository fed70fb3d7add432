/*
 * Runs the add-in's chat agent: it keeps one conversation as a list of messages, saves it as a
 * JSON file per session under the local application data folder, and answers each request by
 * calling a language model that may invoke registered spreadsheet and EPM tools.
 * ProcessUserRequestAsync appends the user message, saves and trims the history, then takes the
 * native tool loop when the provider is "Claude" and the plan-then-summarise path otherwise. Both
 * paths append their tool exchanges and final reply to the same history before saving. The session
 * methods read and write files named chat_history_{id}.json, accept both an object form with
 * metadata and an older bare message array, and copy metadata changes into the in-memory session
 * root so later saves keep them. Progress text goes out through OnStatusChanged and is cleared
 * with null when either path returns its reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Captain_EPM_Addin.Tools;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Holds one active session at a time in the fields below; the agent loop and every session
    /// method read or replace _conversationHistory and _currentSessionRoot directly, with no
    /// locking.
    /// </summary>
    public class ChatService
    {
        private readonly LlmClient _llmClient;
        private readonly ToolRegistry _toolRegistry;
        private readonly IOverwriteProtectionService _overwriteService;
        /// <summary>
        /// _provider and _modelName are read on every request, so UpdateConfiguration takes effect
        /// from the next ProcessUserRequestAsync call.
        /// </summary>
        private string _modelName;
        private string _provider;
        /// <summary>
        /// The live message list; SaveHistory stores this same list object as the root's Messages,
        /// and TrimHistory and session loads replace it rather than editing it.
        /// </summary>
        private List<ChatMessage> _conversationHistory;
        private string _currentSessionId;
        /// <summary>
        /// Name, tags and timestamp of the active session; SaveHistory serialises this object, so
        /// any change made to the active session's file elsewhere must also be applied here or the
        /// next save writes the old values back.
        /// </summary>
        private ChatSessionRoot _currentSessionRoot;
        /// <summary>
        /// Holds every chat_history_*.json file; GetEpmContextAsync builds the same path and reads
        /// metadata files from it.
        /// </summary>
        private string _sessionDirectory;

        /// <summary>
        /// TrimHistory leaves a history of 40 messages or fewer as it is.
        /// </summary>
        private const int MAX_HISTORY_MESSAGES = 40;
        /// <summary>
        /// Counts model requests per user message in the native loop, not individual tool calls,
        /// since one response may ask for several tools.
        /// </summary>
        private const int MAX_TOOL_ITERATIONS = 10; // Safety limit for agent loop

        /// <summary>
        /// Sends progress text such as "Thinking..." or "Running {tool}..."; null is sent once a
        /// reply has been produced, so listeners can treat null as idle.
        /// </summary>
        public event Action<string> OnStatusChanged;

        /// <summary>
        /// Only the provider and model change; the tools, session and history stay as they are.
        /// </summary>
        public void UpdateConfiguration(string provider, string modelName)
        {
            _provider = provider;
            _modelName = modelName;
        }

        /// <summary>
        /// The session folder is created before LoadMostRecentSession lists it, because
        /// Directory.GetFiles there runs outside any try block and would throw on a missing folder.
        /// </summary>
        public ChatService(string provider = "Claude", string modelName = "claude-sonnet-4-5-20250929")
        {
            _llmClient = new LlmClient();
            _toolRegistry = new ToolRegistry();
            _overwriteService = new OverwriteProtectionService();
            _provider = provider;
            _modelName = modelName;

            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _sessionDirectory = Path.Combine(appData, "CaptainEPM");
            Directory.CreateDirectory(_sessionDirectory);

            // Either reopens the newest saved session or creates and saves an empty one.
            LoadMostRecentSession();

            // Register Agent Tools
            _toolRegistry.RegisterTool(new GetSelectionTool());
            _toolRegistry.RegisterTool(new ReadGridDataTool());
            // WriteGridDataTool, SmartFillTool and ForecastTimeSeriesTool all receive the same
            // _overwriteService instance.
            _toolRegistry.RegisterTool(new WriteGridDataTool(_overwriteService));
            _toolRegistry.RegisterTool(new WorkbookStructureTool());
            _toolRegistry.RegisterTool(new ChartGenerationTool());
            _toolRegistry.RegisterTool(new PythonExecuteTool());
            _toolRegistry.RegisterTool(new EpmFormTool());
            _toolRegistry.RegisterTool(new EpmDataTool());
            // Ribbon.CurrentSession is read once here, when these two tools are built.
            _toolRegistry.RegisterTool(new EpmMetadataTool(Ribbon.CurrentSession));
            _toolRegistry.RegisterTool(new EpmSyncTool(Ribbon.CurrentSession));
            _toolRegistry.RegisterTool(new AnalyzeSheetStructureTool());
            _toolRegistry.RegisterTool(new SmartFillTool(_overwriteService));
            _toolRegistry.RegisterTool(new SemanticFormatTool());
            _toolRegistry.RegisterTool(new ReconcileDatasetsTool());
            _toolRegistry.RegisterTool(new ForecastTimeSeriesTool(_overwriteService));
            _toolRegistry.RegisterTool(new FormatCellsTool());
            _toolRegistry.RegisterTool(new AuditLogViewerTool(new LocalLogService()));
            _toolRegistry.RegisterTool(new CacheCleanupTool());
            _toolRegistry.RegisterTool(new AgentMemoryTool());
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller that modifies it changes what is sent to
        /// the model and saved.
        /// </summary>
        public List<ChatMessage> GetHistory()
        {
            return _conversationHistory;
        }

        public string GetCurrentSessionId()
        {
            return _currentSessionId;
        }

        /// <summary>
        /// Keeps at most one grid-context message: the first message whose text starts with the
        /// marker gets its text replaced; otherwise a user message and a fixed assistant
        /// acknowledgement are appended as a pair.
        /// </summary>
        public void InjectSystemContext(string context)
        {
            // Nothing is stored when no history list has been set yet.
            if (_conversationHistory == null) return;

            // Replace or add the grid context.
            // If a message already had grid context, we update it.
            var existing = _conversationHistory.FirstOrDefault(m => m.Content != null && m.Content.StartsWith("[BACKGROUND GRID CONTEXT]"));
            if (existing != null)
            {
                // An earlier grid context has its text replaced in place, so its assistant
                // acknowledgement is not added again.
                existing.Content = "[BACKGROUND GRID CONTEXT]\nProvide analysis exclusively based on this extracted data snapshot when requested by the user:\n" + context + "\n[END CONTEXT]";
            }
            else
            {
                _conversationHistory.Add(new ChatMessage { Role = "user", Content = "[BACKGROUND GRID CONTEXT]\nProvide analysis exclusively based on this extracted data snapshot when requested by the user:\n" + context + "\n[END CONTEXT]" });
                _conversationHistory.Add(new ChatMessage { Role = "assistant", Content = "I have received and loaded the context data snapshot into memory. How can I help you analyze it?" });
            }

            // Saved at once, so the context is in the session file before the next request.
            SaveHistory();
        }
        
        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens, which become part of the file name; the
        /// empty session is written immediately, so it appears in GetRecentSessions.
        /// </summary>
        public void StartNewSession()
        {
            _currentSessionId = Guid.NewGuid().ToString("N");
            _conversationHistory = new List<ChatMessage>();
            
            _currentSessionRoot = new ChatSessionRoot
            {
                Id = _currentSessionId,
                Name = "New Conversation",
                LastUpdated = DateTime.Now
            };
            
            SaveHistory();
        }

        /// <summary>
        /// Empty ids and ids with no file are ignored and the current session stays active;
        /// LoadHistory may then replace _currentSessionId with the Id stored inside the file.
        /// </summary>
        public void SwitchSession(string sessionId)
        {
            if (string.IsNullOrEmpty(sessionId)) return;
            var path = GetHistoryPath(sessionId);
            if (File.Exists(path))
            {
                _currentSessionId = sessionId;
                LoadHistory(path);
            }
        }
        
        /// <summary>
        /// Object-form files supply their own metadata; bare-array files are described from their
        /// file name, last write time and first user message. Any file that fails to read or parse
        /// is skipped by the empty catch.
        /// </summary>
        public List<SessionInfo> GetRecentSessions(int limit = 20)
        {
            var result = new List<SessionInfo>();
            var files = Directory.GetFiles(_sessionDirectory, "chat_history_*.json");
            foreach (var file in files)
            {
                try
                {
                    string json = File.ReadAllText(file);
                    
                    // Trim leading spaces/newlines to detect {} vs []
                    if (json.TrimStart().StartsWith("{"))
                    {
                        // A missing tag list becomes an empty one, so callers need no null check
                        // on Tags.
                        var root = JsonConvert.DeserializeObject<ChatSessionRoot>(json);
                        if (root != null)
                        {
                            result.Add(new SessionInfo
                            {
                                Id = root.Id,
                                Name = root.Name,
                                LastUpdated = root.LastUpdated,
                                Tags = root.Tags ?? new List<string>()
                            });
                            continue;
                        }
                    }
                    
                    // Fallback for old plain list files
                    string name = Path.GetFileNameWithoutExtension(file).Replace("chat_history_", "");
                    // For bare-array files the sort key is the file's last write time.
                    DateTime time = File.GetLastWriteTime(file);
                    string summary = "New Conversation";
                    
                    var history = JsonConvert.DeserializeObject<List<ChatMessage>>(json);
                    if (history != null && history.Count > 0)
                    {
                        var firstUserMsg = history.FirstOrDefault(m => m.Role == "user");
                        if (firstUserMsg != null)
                        {
                            var content = firstUserMsg.Content ?? "";
                            // Example: a 45-character first message becomes its first 30
                            // characters plus "...", 33 in total; a message of 30 characters or
                            // fewer is kept whole.
                            summary = content.Length > 30 ? content.Substring(0, 30) + "..." : content;
                        }
                    }
                    
                    result.Add(new SessionInfo { Id = name, Name = summary, LastUpdated = time });
                }
                catch { }
            }
            // Sorted newest first before the limit is applied, so limit 1 yields the most recently
            // updated session.
            return result.OrderByDescending(s => s.LastUpdated).Take(limit).ToList();
        }
        
        private void LoadMostRecentSession()
        {
            // Only the newest session is used, but every session file is still read and parsed to
            // find it.
            var sessions = GetRecentSessions(1);
            if (sessions.Count > 0)
            {
                SwitchSession(sessions[0].Id);
            }
            else
            {
                StartNewSession();
            }
        }
        
        /// <summary>
        /// File name pattern used by every session method; GetRecentSessions searches with the
        /// matching wildcard.
        /// </summary>
        private string GetHistoryPath(string sessionId)
        {
            return Path.Combine(_sessionDirectory, $"chat_history_{sessionId}.json");
        }
        
        /// <summary>
        /// Sets _conversationHistory, _currentSessionRoot and _currentSessionId together; any read
        /// or parse failure abandons the file and starts a new session instead.
        /// </summary>
        private void LoadHistory(string path)
        {
            try
            {
                string json = File.ReadAllText(path);
                
                if (json.TrimStart().StartsWith("{"))
                {
                    _currentSessionRoot = JsonConvert.DeserializeObject<ChatSessionRoot>(json) ?? new ChatSessionRoot();
                    // The id comes from inside the file, not from its name, and SaveHistory builds
                    // its path from this id, so the two have to agree for saves to reach the same
                    // file.
                    _currentSessionId = _currentSessionRoot.Id;
                    _conversationHistory = _currentSessionRoot.Messages ?? new List<ChatMessage>();
                }
                else
                {
                    // Legacy compatibility
                    _conversationHistory = JsonConvert.DeserializeObject<List<ChatMessage>>(json) ?? new List<ChatMessage>();
                    // A bare-array file is wrapped in a root only in memory; the file keeps its
                    // array form until the next SaveHistory writes the object form.
                    string name = Path.GetFileNameWithoutExtension(path).Replace("chat_history_", "");
                    
                    string summary = "New Conversation";
                    var firstUserMsg = _conversationHistory.FirstOrDefault(m => m.Role == "user");
                    if (firstUserMsg != null)
                    {
                        var content = firstUserMsg.Content ?? "";
                        summary = content.Length > 30 ? content.Substring(0, 30) + "..." : content;
                    }
                    
                    _currentSessionRoot = new ChatSessionRoot
                    {
                        Id = name,
                        Name = summary,
                        LastUpdated = File.GetLastWriteTime(path),
                        Messages = _conversationHistory
                    };
                    _currentSessionId = name;
                }
            }
            catch 
            { 
                // A fresh session with a new id becomes active; the unreadable file is left on
                // disk.
                StartNewSession(); 
            }
        }

        /// <summary>
        /// Writes the whole active session, indented, over its file; every exception is swallowed,
        /// so a failed write leaves the previous file content in place.
        /// </summary>
        private void SaveHistory()
        {
            try
            {
                // StartNewSession sets an id before its own nested save, so that nested call does
                // not take this branch again.
                if (string.IsNullOrEmpty(_currentSessionId))
                {
                    StartNewSession();
                }
                
                // Update summary/root name if default
                if (_currentSessionRoot.Name == "New Conversation" || string.IsNullOrEmpty(_currentSessionRoot.Name))
                {
                    // A name is derived only while it is the default or empty, so a renamed
                    // session keeps its name; the source is the first user-role message with text,
                    // which can also be an injected grid-context message.
                    if (_conversationHistory.Count > 0)
                    {
                        var firstUserMsg = _conversationHistory.FirstOrDefault(m => m.Role == "user");
                        if (firstUserMsg != null && !string.IsNullOrEmpty(firstUserMsg.Content))
                        {
                            var content = firstUserMsg.Content;
                            _currentSessionRoot.Name = content.Length > 30 ? content.Substring(0, 30) + "..." : content;
                        }
                    }
                }
                
                // Messages points at the live list, so the root always serialises the current
                // history.
                _currentSessionRoot.Messages = _conversationHistory;
                // Each save moves LastUpdated forward, and that value orders GetRecentSessions.
                _currentSessionRoot.LastUpdated = DateTime.Now;
                
                var path = GetHistoryPath(_currentSessionId);
                // Properties whose value is null are left out of the JSON.
                var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                string json = JsonConvert.SerializeObject(_currentSessionRoot, Formatting.Indented, settings);
                File.WriteAllText(path, json);
            }
            catch 
            {
                // Fail silently for focus
            }
        }

        /// <summary>
        /// Edits the file directly so any session can be renamed, then copies the name into
        /// _currentSessionRoot when it is the active one; without that, the next SaveHistory would
        /// write the old name back.
        /// </summary>
        public void RenameSession(string sessionId, string newName)
        {
            var path = GetHistoryPath(sessionId);
            if (!File.Exists(path)) return;
            try
            {
                string json = File.ReadAllText(path);
                ChatSessionRoot root = null;
                if (json.TrimStart().StartsWith("{"))
                {
                    root = JsonConvert.DeserializeObject<ChatSessionRoot>(json);
                }
                else
                {
                    // A bare-array file is converted here: the rewritten file is in object form,
                    // with Id, Messages and the new name set and Tags as an empty list.
                    root = new ChatSessionRoot
                    {
                        Id = sessionId,
                        Messages = JsonConvert.DeserializeObject<List<ChatMessage>>(json)
                    };
                }
                
                if (root != null)
                {
                    root.Name = newName;
                    var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                    File.WriteAllText(path, JsonConvert.SerializeObject(root, Formatting.Indented, settings));
                    
                    if (_currentSessionId == sessionId)
                    {
                        _currentSessionRoot.Name = newName;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A tag already present is not added twice, but the file is still rewritten; the active
        /// session's root receives the same change so later saves keep it.
        /// </summary>
        public void AddTagToSession(string sessionId, string tag)
        {
            var path = GetHistoryPath(sessionId);
            if (!File.Exists(path)) return;
            try
            {
                string json = File.ReadAllText(path);
                ChatSessionRoot root = null;
                if (json.TrimStart().StartsWith("{"))
                {
                    root = JsonConvert.DeserializeObject<ChatSessionRoot>(json);
                }
                else
                {
                    root = new ChatSessionRoot
                    {
                        Id = sessionId,
                        Messages = JsonConvert.DeserializeObject<List<ChatMessage>>(json)
                    };
                }
                
                if (root != null)
                {
                    if (root.Tags == null) root.Tags = new List<string>();
                    // Comparison is exact and case-sensitive, so "Q1" and "q1" count as different
                    // tags.
                    if (!root.Tags.Contains(tag))
                    {
                        root.Tags.Add(tag);
                    }
                    
                    var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                    File.WriteAllText(path, JsonConvert.SerializeObject(root, Formatting.Indented, settings));
                    
                    if (_currentSessionId == sessionId)
                    {
                        if (_currentSessionRoot.Tags == null) _currentSessionRoot.Tags = new List<string>();
                        if (!_currentSessionRoot.Tags.Contains(tag))
                        {
                            _currentSessionRoot.Tags.Add(tag);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only object-form files can carry tags, so bare-array files are left untouched; the file
        /// is rewritten only when the tag was present.
        /// </summary>
        public void RemoveTagFromSession(string sessionId, string tag)
        {
            var path = GetHistoryPath(sessionId);
            if (!File.Exists(path)) return;
            try
            {
                string json = File.ReadAllText(path);
                if (json.TrimStart().StartsWith("{"))
                {
                    var root = JsonConvert.DeserializeObject<ChatSessionRoot>(json);
                    if (root != null && root.Tags != null && root.Tags.Contains(tag))
                    {
                        root.Tags.Remove(tag);
                        
                        var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                        File.WriteAllText(path, JsonConvert.SerializeObject(root, Formatting.Indented, settings));
                        
                        if (_currentSessionId == sessionId)
                        {
                            _currentSessionRoot.Tags?.Remove(tag);
                        }
                    }
                }
            }
            catch { }
        }
        
        /// <summary>
        /// A failed delete is ignored, but deleting the active session still switches to a new
        /// empty one, which is saved at once.
        /// </summary>
        public void DeleteSession(string sessionId)
        {
             var path = GetHistoryPath(sessionId);
             if (File.Exists(path)) 
             {
                 try { File.Delete(path); } catch { }
             }
             if (_currentSessionId == sessionId) StartNewSession();
        }

        /// <summary>
        /// Listing entry returned by GetRecentSessions; it carries no messages.
        /// </summary>
        public class SessionInfo
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public DateTime LastUpdated { get; set; }
            public List<string> Tags { get; set; } = new List<string>();
        }

        /// <summary>
        /// Object-form layout of a session file; Tags and Messages start as empty lists on a newly
        /// constructed root, and a file lacking those properties keeps these defaults.
        /// </summary>
        public class ChatSessionRoot
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public DateTime LastUpdated { get; set; }
            public List<string> Tags { get; set; } = new List<string>();
            public List<ChatMessage> Messages { get; set; } = new List<ChatMessage>();
        }

        /// <summary>
        /// Main entry point: processes a user request through the AI agent loop.
        /// Now uses Claude's NATIVE tool_use for reliable tool execution.
        /// </summary>
        public async Task<string> ProcessUserRequestAsync(string userMessage, string imageBase64 = null, string imageMediaType = null)
        {
            // Any exception in the request, from either path or from the model calls, becomes an
            // "Error: ..." assistant message that is saved and returned as the reply instead of
            // being thrown.
            try
            {
                // Build the user message with optional image
                var userMsg = new ChatMessage { Role = "user" };
                // With an image the message is built from content blocks, image first and text
                // second; empty text becomes "Analyze this image." and a missing media type
                // becomes "image/jpeg". Without an image only Content is set.
                if (!string.IsNullOrEmpty(imageBase64))
                {
                    // Multimodal message: text + image
                    userMsg.ContentBlocks = new List<ContentBlock>
                    {
                        new ContentBlock { Type = "image", ImageBase64 = imageBase64, ImageMediaType = imageMediaType ?? "image/jpeg" },
                        new ContentBlock { Type = "text", Text = string.IsNullOrEmpty(userMessage) ? "Analyze this image." : userMessage }
                    };
                }
                else
                {
                    userMsg.Content = userMessage;
                }
                _conversationHistory.Add(userMsg);
                // Saved before trimming, so the file briefly holds the untrimmed list; the next
                // save writes the trimmed one.
                SaveHistory();

                // Trim history
                TrimHistory();

                // Use native tool use for Claude
                if (_provider == "Claude")
                {
                    // The provider check is exact and case-sensitive; only "Claude" takes this
                    // path, and RequiresTools inside it checks the plain userMessage string, not
                    // the built message.
                    return await ProcessWithNativeToolsAsync(userMessage);
                }
                else
                {
                    // Fallback for non-Claude providers: use legacy planning approach
                    return await ProcessWithLegacyPlannerAsync(userMessage);
                }
            }
            catch (Exception ex)
            {
                string errorMsg = "Error: " + ex.Message;
                _conversationHistory.Add(new ChatMessage { Role = "assistant", Content = errorMsg });
                SaveHistory();
                return errorMsg;
            }
        }

        /// <summary>
        /// Process user request using Claude's native tool_use API.
        /// This is the primary path — Claude knows exactly what it "wants" to do.
        /// </summary>
        private async Task<string> ProcessWithNativeToolsAsync(string userMessage)
        {
            // Build system prompt with EPM context
            string systemPrompt = await BuildSystemPromptAsync();

            // Build tool definitions for Claude's API
            var toolDefs = BuildToolDefinitions();

            // Each pass sends the whole history, so the model sees the tool results of earlier
            // passes; the loop ends at the first response without tool calls or after
            // MAX_TOOL_ITERATIONS requests.
            int iterations = 0;
            while (iterations < MAX_TOOL_ITERATIONS)
            {
                iterations++;

                // Status example: the first pass shows "Thinking...", the third shows "Executing
                // tools (3)...".
                if (iterations == 1)
                {
                    OnStatusChanged?.Invoke("Thinking...");
                }
                else
                {
                    OnStatusChanged?.Invoke($"Executing tools ({iterations})...");
                }

                // Send to Claude with tool definitions
                var response = await _llmClient.SendWithToolsAsync(
                    _modelName,
                    _conversationHistory,
                    systemPrompt,
                    // Tools also go with a short message when the history holds tool blocks,
                    // which the API accepts only alongside tool definitions.
                    RequiresTools(userMessage) || _conversationHistory.Any(m => m.ContentBlocks?.Any(b => b.Type == "tool_use") == true) ? toolDefs : null,
                    4096
                );

                // If no tool calls, we have a final text response
                if (!response.HasToolCalls)
                {
                    // The text reply is stored as a plain Content message, which ends the exchange
                    // for this request.
                    string finalText = response.GetText();
                    _conversationHistory.Add(new ChatMessage { Role = "assistant", Content = finalText });
                    SaveHistory();
                    OnStatusChanged?.Invoke(null);
                    return finalText;
                }

                // Claude wants to use tools — save the full response (including tool_use blocks)
                _conversationHistory.Add(new ChatMessage
                {
                    Role = "assistant",
                    ContentBlocks = response.Content
                });

                // Execute each tool call and collect results
                var toolResults = new List<ContentBlock>();
                // Every requested tool gets exactly one tool_result block carrying the call's Id,
                // including unknown tools and failures, which are flagged IsError instead of
                // stopping the loop.
                foreach (var toolCall in response.GetToolCalls())
                {
                    OnStatusChanged?.Invoke($"Running {toolCall.Name}...");

                    string result;
                    bool isError = false;
                    var tool = _toolRegistry.GetTool(toolCall.Name);

                    if (tool != null)
                    {
                        try
                        {
                            // The call's input object is passed on as JSON text; a missing input
                            // becomes an empty object.
                            string argsJson = toolCall.Input?.ToString() ?? "{}";
                            result = await tool.ExecuteAsync(argsJson);
                            // Truncate extremely long tool outputs to prevent context overflow
                            if (result.Length > 15000)
                            {
                                // Example: a 20000-character result keeps its first 15000
                                // characters plus a note reading "Result was 20000 chars", since
                                // the interpolation reads the length before the reassignment.
                                result = result.Substring(0, 15000) + $"\n\n[TRUNCATED - Result was {result.Length} chars. Showing first 15000.]";
                            }
                        }
                        catch (Exception ex)
                        {
                            result = $"Error executing {toolCall.Name}: {ex.Message}";
                            isError = true;
                        }
                    }
                    else
                    {
                        // The message names every registered tool so that the model can pick a
                        // valid one on its next pass.
                        result = $"Tool '{toolCall.Name}' not found. Available tools: {string.Join(", ", _toolRegistry.GetAllTools().Select(t => t.Name))}";
                        isError = true;
                    }

                    toolResults.Add(new ContentBlock
                    {
                        Type = "tool_result",
                        ToolUseId = toolCall.Id,
                        ResultContent = result,
                        IsError = isError
                    });
                }

                // Add tool results as a user message (Claude's API requires this)
                _conversationHistory.Add(new ChatMessage
                {
                    Role = "user",
                    ContentBlocks = toolResults
                });

                // Saved after every pass, so completed tool exchanges stay on disk even if a later
                // request fails.
                SaveHistory();
                // Loop continues — Claude will see results and decide next steps
            }

            // Safety: max iterations reached
            string safetyMsg = "I've reached the maximum number of tool calls for this request. Here's what I've done so far — please let me know if you'd like me to continue.";
            // Reached only after MAX_TOOL_ITERATIONS passes that all asked for tools; the last
            // tool results stay in the history ahead of this message.
            _conversationHistory.Add(new ChatMessage { Role = "assistant", Content = safetyMsg });
            SaveHistory();
            OnStatusChanged?.Invoke(null);
            return safetyMsg;
        }

        /// <summary>
        /// Legacy planner for non-Claude providers (OpenAI, Ollama, NVIDIA).
        /// Uses the old ##CLASSIFY / ##PLAN JSON approach.
        /// </summary>
        private async Task<string> ProcessWithLegacyPlannerAsync(string userMessage)
        {
            // Quick heuristic classification (no extra API call)
            string intent = ClassifyIntentHeuristic(userMessage);

            // CHAT makes a single model request with a prompt that says no tools are available and
            // returns that reply directly.
            if (intent == "CHAT")
            {
                OnStatusChanged?.Invoke("Thinking...");
                string chatPrompt = BuildChatOnlyPrompt();
                string chatResponse = await _llmClient.SendMessageAsync(_provider, _modelName, _conversationHistory, chatPrompt);
                _conversationHistory.Add(new ChatMessage { Role = "assistant", Content = chatResponse });
                SaveHistory();
                OnStatusChanged?.Invoke(null);
                return chatResponse;
            }

            // TOOL path — build planning prompt
            OnStatusChanged?.Invoke("Planning...");
            // The planning prompt lists every tool with its schema and asks for a {"steps":[...]}
            // reply, the shape ParsePlan reads.
            string planningPrompt = await BuildLegacyPlanningPromptAsync();
            string aiResponse = await _llmClient.SendMessageAsync(_provider, _modelName, _conversationHistory, planningPrompt);

            var plan = ParsePlan(aiResponse);
            // A reply without parsable steps is taken as the answer itself, which covers the
            // prompt's instruction to answer plain conversation in text.
            if (plan == null || plan.Count == 0)
            {
                _conversationHistory.Add(new ChatMessage { Role = "assistant", Content = aiResponse });
                SaveHistory();
                OnStatusChanged?.Invoke(null);
                return aiResponse;
            }

            var results = new StringBuilder();
            // Steps run in order; a step naming an unregistered tool is skipped without any
            // message. Each output or error is appended as a system-role message so the summary
            // request can see it.
            foreach (JObject step in plan)
            {
                string toolName = step["tool"]?.ToString();
                var args = step["args"] as JObject;
                var tool = _toolRegistry.GetTool(toolName);
                if (tool != null)
                {
                    try
                    {
                        OnStatusChanged?.Invoke($"Running {toolName}...");
                        // A missing args object is sent as "{}"; outputs on this path are passed
                        // on without truncation.
                        string result = await tool.ExecuteAsync(args?.ToString() ?? "{}");
                        results.AppendLine($"[{toolName}]: {result}");
                        _conversationHistory.Add(new ChatMessage { Role = "system", Content = $"Tool '{toolName}' output: {result}" });
                    }
                    catch (Exception ex)
                    {
                        results.AppendLine($"[{toolName}] Error: {ex.Message}");
                        _conversationHistory.Add(new ChatMessage { Role = "system", Content = $"Tool '{toolName}' error: {ex.Message}" });
                    }
                }
            }

            OnStatusChanged?.Invoke("Summarizing...");
            string summaryPrompt = "Review the tool outputs in the conversation and explain the results to the user naturally. Do NOT mention tools or steps. Output ONLY natural language.";
            // Third model request: the history now includes the system-role tool messages, and
            // only this summary is returned to the caller.
            string finalResponse = await _llmClient.SendMessageAsync(_provider, _modelName, _conversationHistory, summaryPrompt);
            _conversationHistory.Add(new ChatMessage { Role = "assistant", Content = finalResponse });
            SaveHistory();
            OnStatusChanged?.Invoke(null);
            return finalResponse;
        }

        /// <summary>
        /// Fast heuristic intent classification — no extra API call needed
        /// </summary>
        private string ClassifyIntentHeuristic(string message)
        {
            // Null becomes an empty string, which matches no keyword and, being under 20
            // characters, is classified CHAT.
            string lower = (message ?? "").ToLower().Trim();
            
            // Strong TOOL signals
            string[] toolKeywords = new[] {
                "analyze", "chart", "graph", "plot", "forecast", "predict",
                "read", "write", "fill", "format", "bold", "color", "highlight",
                "sum ", "average", "count", "total", "calculate",
                "create sheet", "delete sheet", "rename sheet",
                "insert row", "insert column", "delete row", "delete column",
                "column a", "column b", "column c", "column d",
                "row ", "cell ", "range", "a1", "b1", "c1",
                "sheet1", "sheet2", "the data", "this data", "the spreadsheet",
                "the sheet", "this sheet", "selected", "selection",
                "sort", "filter", "merge", "split",
                "python", "script", "code", "run ",
                "epm", "mdx", "oracle", "planning", "dimension",
                "member", "sync", "retrieve", "export", "import",
                "reconcile", "compare", "variance", "trend",
                "smart fill", "autofill",
            };
            
            // Tool keywords are checked first and matched as plain substrings, so "explain this
            // chart" is TOOL through "chart", and a word such as "spread" matches "read"; keywords
            // with a trailing space, like "sum " and "row ", need a space after them.
            foreach (var keyword in toolKeywords)
            {
                if (lower.Contains(keyword))
                    return "TOOL";
            }

            // Strong CHAT signals
            string[] chatKeywords = new[] {
                "hello", "hi ", "hey", "good morning", "good afternoon",
                "thanks", "thank you", "how are you", "what are you",
                "who are you", "what can you", "explain", "what is",
                "what are", "how does", "why ", "help me understand",
                "tell me about"
            };
            
            // Example: "hey there" matches "hey" and gives CHAT; a bare "hi" misses "hi " but
            // still gives CHAT below because it is shorter than 20 characters.
            foreach (var keyword in chatKeywords)
            {
                if (lower.StartsWith(keyword) || lower.Contains(keyword))
                    return "CHAT";
            }

            // Short messages default to CHAT
            if (lower.Length < 20) return "CHAT";

            // Default to TOOL for everything else — Captain is primarily an Excel tool
            return "TOOL";
        }

        /// <summary>
        /// Determines if a message likely requires tool use (skips tool defs for pure chat)
        /// </summary>
        private bool RequiresTools(string message)
        {
            // The whole message must equal one of the listed words after lowercasing and trimming,
            // so "Hi" skips tool definitions while "hi!" or "hi there" still sends them.
            string lower = (message ?? "").ToLower().Trim();
            // Very short greetings or simple questions don't need tools
            return !new[] { "hello", "hi", "hey", "thanks", "thank you", "bye", "ok", "okay" }
                .Contains(lower);
        }

        /// <summary>
        /// System prompt for Claude's native tool_use — much simpler since Claude handles tool routing
        /// </summary>
        private async Task<string> BuildSystemPromptAsync()
        {
            // Fixed behaviour rules come first, then the agent memory block and the EPM context,
            // each added after a blank line only when non-empty; the prompt is built once per user
            // request, before the loop, not once per pass.
            var sb = new StringBuilder();
            sb.AppendLine("You are Captain EPM, an expert financial modeling AI assistant embedded in Microsoft Excel.");
            sb.AppendLine("You help users analyze spreadsheet data, create charts, write formulas, run calculations, and interact with Oracle EPM Cloud.");
            sb.AppendLine();
            sb.AppendLine("## Behavior Guidelines");
            sb.AppendLine("- When the user asks about data, ALWAYS use tools to read the actual spreadsheet first. Never guess about what data is present.");
            sb.AppendLine("- For calculations (sums, averages, percentages), use tools or Python to ensure accuracy. Do not calculate in your head.");
            sb.AppendLine("- When writing data, place it adjacent to existing data unless told otherwise.");
            sb.AppendLine("- Do NOT create charts unless explicitly asked for a chart or visualization.");
            sb.AppendLine("- If the user says 'analyze this', 'look at this', 'the data', etc., read the active sheet or current selection first.");
            sb.AppendLine("- Be concise in responses. Report findings directly.");
            sb.AppendLine("- If a tool fails, explain the error simply and suggest an alternative approach.");
            AgentMemoryService memSvc = new AgentMemoryService();
            string memory = memSvc.GetMemoryContextBlock();
            if (!string.IsNullOrEmpty(memory)) { sb.AppendLine(); sb.AppendLine(memory); }
            string epmContext = await GetEpmContextAsync();
            if (!string.IsNullOrEmpty(epmContext))
            {
                sb.AppendLine();
                sb.AppendLine(epmContext);
            }
            return sb.ToString();
        }

        /// <summary>
        /// System prompt for chat-only (no tools) — when classifier says CHAT
        /// </summary>
        private string BuildChatOnlyPrompt()
        {
            // Used only by the CHAT branch of the legacy path.
            return "You are Captain EPM, an expert financial modeling AI assistant in Excel.\nAnswer questions about Finance, Oracle EPM, Excel, or general topics.\nYou don't have tool access in this mode — answer from your knowledge.\nBe concise and helpful.";
        }

        /// <summary>
        /// Legacy planning prompt for non-Claude providers (uses ##PLAN JSON)
        /// </summary>
        private async Task<string> BuildLegacyPlanningPromptAsync()
        {
            // Every registered tool is listed with its description and raw schema; the JSON shape
            // requested below is the one ParsePlan expects.
            var sb = new StringBuilder();
            sb.AppendLine("You are Captain EPM, an AI agent with access to tools to manipulate Excel.");
            sb.AppendLine("Available tools:");
            sb.AppendLine();

            foreach (var tool in _toolRegistry.GetAllTools())
            {
                sb.AppendLine($"- {tool.Name}: {tool.Description}");
                sb.AppendLine($"  Schema: {tool.Schema}");
            }

            sb.AppendLine();
            sb.AppendLine("Output PURE JSON: { \"steps\": [ { \"tool\": \"name\", \"args\": {...} } ] }");
            sb.AppendLine("No markdown. No explanation. Only JSON.");
            sb.AppendLine("If the request is just conversation, respond in plain text (no JSON).");
            AgentMemoryService memSvc = new AgentMemoryService();
            string memory = memSvc.GetMemoryContextBlock();
            if (!string.IsNullOrEmpty(memory)) { sb.AppendLine(); sb.AppendLine(memory); }
            string epmContext = await GetEpmContextAsync();
            if (!string.IsNullOrEmpty(epmContext))
            {
                sb.AppendLine();
                sb.AppendLine(epmContext);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts registered tools into Claude API tool definition format
        /// </summary>
        private List<ClaudeToolDefinition> BuildToolDefinitions()
        {
            // Each schema is normalised into an object schema: a missing "type" becomes "object"
            // and missing "properties" an empty object, while text that is not valid JSON is
            // replaced by an empty object schema keeping the text under "raw". Example:
            // {"properties":{"range":{}}} gains "type":"object".
            var defs = new List<ClaudeToolDefinition>();
            foreach (var tool in _toolRegistry.GetAllTools())
            {
                // Claude API requires input_schema to be a proper JSON Schema object
                string schemaJson = tool.Schema;
                
                // Ensure it has the type and properties entries
                try
                {
                    var parsed = JObject.Parse(schemaJson);
                    if (parsed["type"] == null)
                        parsed["type"] = "object";
                    if (parsed["properties"] == null)
                        parsed["properties"] = new JObject();
                    
                    schemaJson = parsed.ToString();
                }
                catch
                {
                    schemaJson = JsonConvert.SerializeObject(new { type = "object", properties = new { }, raw = tool.Schema });
                }

                defs.Add(new ClaudeToolDefinition
                {
                    Name = tool.Name,
                    Description = tool.Description,
                    InputSchema = schemaJson
                });
            }
            return defs;
        }

        /// <summary>
        /// Returns "" when no application is selected or on any failure, so the prompt is built
        /// without an EPM section instead of the request failing.
        /// </summary>
        private async Task<string> GetEpmContextAsync()
        {
            try
            {
                string appName = Ribbon.CurrentAppName;
                if (string.IsNullOrEmpty(appName)) return "";
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("## Oracle EPM Intelligence & Architecture Context");
                sb.AppendLine($"Application Name: {appName}");
                
                if (Ribbon.CurrentSession != null)
                {
                    // Awaited on every prompt build while a session exists.
                    var cubes = await Ribbon.CurrentSession.GetCubesAsync(appName);
                    if (cubes.Count > 0)
                        sb.AppendLine($"Available Cubes (Plan types): {string.Join(", ", cubes)}");
                }
                
                // Same folder as the session files; the path itself is written into the prompt.
                string baseCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptainEPM");
                sb.AppendLine($"System Path (Snapshot Data, Grid Structures, Extracted Logs): {baseCacheDir}");
                sb.AppendLine("IMPORTANT: Advanced grid structures based on plantypes dimensionality and raw metadata detail objects are stored locally in the app snapshot folder. You can use your filesystem tools to inspect them if needed.");

                // Include the metadata sync date and dimension names if available
                string metaPath = Path.Combine(baseCacheDir, $"metadata_{appName}.json");
                // The metadata file is optional; when present, its "syncDate" value and the
                // property names under "dimensions" are listed, and a file that fails to parse
                // empties the whole context through the catch.
                if (File.Exists(metaPath))
                {
                    var root = JObject.Parse(File.ReadAllText(metaPath));
                    sb.AppendLine($"App Metadata Last Sync: {root["syncDate"]}");
                    
                    var dims = root["dimensions"] as JObject;
                    if (dims != null)
                    {
                        sb.Append("Dimensions: ");
                        sb.AppendLine(string.Join(", ", dims.Properties().Select(p => p.Name)));
                    }
                }

                return sb.ToString();
            }
            catch { return ""; }
        }
        
        /// <summary>
        /// Runs once per user request, before any model call, and replaces the list instead of
        /// editing it.
        /// </summary>
        private void TrimHistory()
        {
            if (_conversationHistory.Count <= MAX_HISTORY_MESSAGES) return;
            
            var trimmed = new List<ChatMessage>();
            // Keep first 2 messages (initial context/greeting), less a tool call whose result
            // is cut off, and below, less a tool result whose call is cut off.
            var start = _conversationHistory.Take(2).TakeWhile(m => m.ContentBlocks?.Any(b => b.Type == "tool_use") != true).ToList();
            trimmed.AddRange(start);
            
            // Add placeholder
            int removedCount = _conversationHistory.Count - MAX_HISTORY_MESSAGES;
            trimmed.Add(new ChatMessage { Role = "system", Content = $"[{removedCount} earlier messages omitted for brevity]" });
            
            // Keep last ones
            var end = _conversationHistory.Skip(_conversationHistory.Count - 37).SkipWhile(m => m.ContentBlocks?.Any(b => b.Type == "tool_result") == true).ToList();
            // The trimmed list only replaces the one in memory; the next save writes it to the
            // file in this shape.
            trimmed.AddRange(end);
            
            _conversationHistory = trimmed;
        }

        private List<JObject> ParsePlan(string response)
        {
            try
            {
                // Takes the span from the first '{' to the last '}', so text or code fences around
                // the JSON are ignored; from "Plan: {"steps":[...]} ok" only the braced part is
                // parsed. Step entries that are not objects are dropped, and missing braces, bad
                // JSON or an empty step list all give null.
                int start = response.IndexOf('{');
                int end = response.LastIndexOf('}');
                if (start < 0 || end <= start) return null;
                
                string json = response.Substring(start, end - start + 1);
                var obj = JObject.Parse(json);
                var steps = obj["steps"] as JArray;
                
                if (steps == null || steps.Count == 0) return null;
                return steps.Select(s => s as JObject).Where(s => s != null).ToList();
            }
            catch
            {
                return null;
            }
        }
    }
}
