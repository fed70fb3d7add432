using System.Collections.Generic;
using System.Linq;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Represents Claude's response when it may contain tool calls.
    /// </summary>
    public class ClaudeToolResponse
    {
        /// <summary>
        /// Raw content blocks from the response.
        /// </summary>
        public List<ContentBlock> Content { get; set; } = new List<ContentBlock>();

        /// <summary>
        /// The stop reason from Claude: "end_turn", "tool_use", "max_tokens", etc.
        /// </summary>
        public string StopReason { get; set; }

        /// <summary>
        /// Convenience: extracts all text content blocks and joins them.
        /// </summary>
        public string GetText()
        {
            // Tool_use blocks add nothing here; with no text blocks the result is an empty string.
            return string.Join("\n", Content.Where(c => c.Type == "text").Select(c => c.Text));
        }

        /// <summary>
        /// Convenience: returns all tool_use content blocks.
        /// </summary>
        public List<ContentBlock> GetToolCalls()
        {
            // Filters on block type alone, so calls are returned whatever StopReason says; an
            // empty list when there are none.
            return Content.Where(c => c.Type == "tool_use").ToList();
        }

        /// <summary>
        /// Returns true if the response requires tool execution.
        /// </summary>
        public bool HasToolCalls => StopReason == "tool_use" || Content.Any(c => c.Type == "tool_use");
    }
}
