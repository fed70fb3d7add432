namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Defines a tool that Claude can call during a conversation.
    /// Maps directly to the Anthropic API tool schema.
    /// </summary>
    public class ClaudeToolDefinition
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Held as a string, so callers supply the schema already serialized.
        /// </summary>
        public string InputSchema { get; set; }
    }
}
