using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// One turn of a chat, saved as JSON in the chat history files. A turn carries either plain
    /// Content or, on the Claude tool path, a list of ContentBlocks.
    /// </summary>
    public class ChatMessage
    {
        public string Role { get; set; }
        public string Content { get; set; }
        public List<ContentBlock> ContentBlocks { get; set; }

        /// <summary>
        /// The text to show: Content, else the text blocks joined by new lines, else null (a turn
        /// holding only tool calls or tool results has nothing to show).
        /// </summary>
        [JsonIgnore]
        public string DisplayText
        {
            get
            {
                if (!string.IsNullOrEmpty(Content)) return Content;
                var text = string.Join("\n", (ContentBlocks ?? new List<ContentBlock>())
                    .Where(b => b.Type == "text" && !string.IsNullOrEmpty(b.Text)).Select(b => b.Text));
                return text.Length > 0 ? text : null;
            }
        }
    }

    /// <summary>
    /// A Claude content block: "text" (Text), "image" (ImageBase64, ImageMediaType), "tool_use"
    /// (Id, Name, Input) or "tool_result" (ToolUseId, ResultContent, IsError).
    /// </summary>
    public class ContentBlock
    {
        public string Type { get; set; }
        public string Text { get; set; }
        public string ImageBase64 { get; set; }
        public string ImageMediaType { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public JObject Input { get; set; }
        public string ToolUseId { get; set; }
        public string ResultContent { get; set; }
        public bool? IsError { get; set; }
    }
}
