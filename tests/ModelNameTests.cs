/*
 * Checks that FormatModelDisplayName turns a dated Claude model id into its spaced product name
 * and passes an id under an unknown provider through unchanged.
 */
using Captain_EPM_Addin.Core.Models;
using Xunit;

namespace Captain_EPM_Addin.Tests
{
    public class ModelNameTests
    {
        [Fact]
        public void ClaudeModelIdsReadAsProductNames()
        {
            Assert.Equal("Claude Opus 4.5", AiModelFormatter.FormatModelDisplayName("claude-opus-4-5-20251101", "Claude"));
            Assert.Equal("gpt-x", AiModelFormatter.FormatModelDisplayName("gpt-x", "Unknown"));
        }
    }
}
