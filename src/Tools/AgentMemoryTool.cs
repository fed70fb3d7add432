/*
 * Exposes a persistent note store to the tool-calling layer: ExecuteAsync parses the JSON
 * arguments, lowercases the action and hands add and remove to AgentMemoryService, while list
 * formats the service's Memories collection itself. Every outcome, including parse failures and
 * service exceptions, comes back as a completed task holding a text message rather than a thrown
 * exception.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Tools
{
    public class AgentMemoryTool : IToolExecutor
    {
        /// <summary>
        /// Created once per tool instance and used by every action, so the positions printed by
        /// list come from the same collection that remove is given an index into.
        /// </summary>
        private readonly AgentMemoryService _memoryService;

        public AgentMemoryTool()
        {
            _memoryService = new AgentMemoryService();
        }

        public string Name => "manage_memory";

        public string Description => "Manage your permanent global semantic memory. Use this to remember crucial user application structures, explicit preferences, rules, or data mappings that must exist across all future conversation threads. Never use this for temp variables.";

        public string Schema => @"{
  ""type"": ""object"",
  ""properties"": {
    ""action"": { ""type"": ""string"", ""enum"": [""add"", ""remove"", ""list""], ""description"": ""Action to perform: add a memory, remove by index, or list all."" },
    ""note"": { ""type"": ""string"", ""description"": ""The explicit statement, rule, or preference to remember permanently. Required for 'add'."" },
    ""index"": { ""type"": ""integer"", ""description"": ""The integer index of the memory to remove. Required for 'remove'."" }
  },
  ""required"": [""action""]
}";

        public Task<string> ExecuteAsync(string argsJson)
        {
            try
            {
                var args = Newtonsoft.Json.Linq.JObject.Parse(argsJson);
                // Lowercasing lets "ADD" or "List" match; a missing action yields null, which
                // matches no branch and ends at the invalid-action message.
                string action = args["action"]?.ToString()?.ToLower();

                if (action == "add")
                {
                    string note = args["note"]?.ToString();
                    return Task.FromResult(_memoryService.AddMemory(note));
                }
                else if (action == "remove")
                {
                    // A missing index becomes -1 and is passed to RemoveMemory as is; a value that
                    // cannot convert to int throws and is reported by the catch below.
                    int idx = args["index"]?.Value<int>() ?? -1;
                    return Task.FromResult(_memoryService.RemoveMemory(idx));
                }
                else if (action == "list")
                {
                    if (_memoryService.Memories.Count == 0)
                    {
                        return Task.FromResult("Memory is completely empty.");
                    }

                    var sb = new StringBuilder();
                    sb.AppendLine("Current Permanent Memories:");
                    for (int i = 0; i < _memoryService.Memories.Count; i++)
                    {
                        // Positions are zero-based, so the third stored note prints as "[2] ...".
                        sb.AppendLine($"[{i}] {_memoryService.Memories[i]}");
                    }
                    return Task.FromResult(sb.ToString());
                }

                return Task.FromResult("Error: Invalid action. Must be 'add', 'remove', or 'list'.");
            }
            catch (Exception ex)
            {
                return Task.FromResult($"Error interacting with permanent memory: {ex.Message}");
            }
        }
    }
}
