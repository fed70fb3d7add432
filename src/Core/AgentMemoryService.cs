using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// The agent's permanent notes, kept in AgentMemory\memories.json and shared by every chat.
    /// Each instance loads the file when built and rewrites it on every change.
    /// </summary>
    public class AgentMemoryService
    {
        private readonly string _filePath;

        public List<string> Memories { get; set; }

        public AgentMemoryService()
        {
            _filePath = Path.Combine(AppPathManager.GetGlobalCacheDir("AgentMemory"), "memories.json");
            try
            {
                Memories = File.Exists(_filePath)
                    ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(_filePath)) ?? new List<string>()
                    : new List<string>();
            }
            catch
            {
                // An unreadable file counts as empty; the next change overwrites it.
                Memories = new List<string>();
            }
        }

        public string AddMemory(string note)
        {
            if (string.IsNullOrWhiteSpace(note)) return "Error: 'note' is required to add a memory.";
            Memories.Add(note.Trim());
            Save();
            return $"Memory saved at index {Memories.Count - 1}: {note.Trim()}";
        }

        public string RemoveMemory(int index)
        {
            if (index < 0 || index >= Memories.Count) return $"Error: No memory at index {index}.";
            string note = Memories[index];
            Memories.RemoveAt(index);
            Save();
            return $"Memory removed: {note}";
        }

        /// <summary>
        /// The block added to the system prompt; empty when there are no memories.
        /// </summary>
        public string GetMemoryContextBlock()
        {
            if (Memories.Count == 0) return "";
            var sb = new StringBuilder();
            sb.AppendLine("PERMANENT MEMORY (facts and preferences the user asked you to keep; follow them):");
            foreach (var note in Memories) sb.AppendLine("- " + note);
            return sb.ToString();
        }

        private void Save()
        {
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(Memories, Formatting.Indented));
        }
    }
}
