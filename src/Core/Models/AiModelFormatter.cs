/*
 * Turns a model identifier into a display label by routing on the provider string to one of three
 * formatters. Each formatter strips a trailing date or version suffix, maps known identifiers to
 * fixed labels, and otherwise rewrites prefixes and hyphens. Providers outside the switch come
 * back unchanged, as do null or empty identifiers. The formatters are pure string transforms with
 * no shared state.
 */
using System;
using System.Text.RegularExpressions;

namespace Captain_EPM_Addin.Core.Models
{
    public static class AiModelFormatter
    {
        /// <summary>
        /// Formats an AI model API ID into a human-readable display name.
        /// E.g., "claude-opus-4-5-20251101" -> "Claude Opus 4.5"
        /// </summary>
        public static string FormatModelDisplayName(string modelId, string provider)
        {
            if (string.IsNullOrEmpty(modelId)) return modelId;
            
            // The provider match is case-sensitive, so a provider name in different casing falls
            // to the default and the raw id is returned.
            switch (provider)
            {
                case "Claude":
                    return FormatClaudeModelName(modelId);
                case "OpenAI":
                case "DeepSeek":
                case "Grok":
                case "Kimi":
                    return FormatOpenAiModelName(modelId);
                case "Gemini":
                    return FormatGeminiModelName(modelId);
                default:
                    return modelId;
            }
        }
        
        private static string FormatClaudeModelName(string id)
        {
            // Step 1: Remove date suffix "-20250929" at end
            string clean = Regex.Replace(id, @"-\d{8}$", "");
            
            // Step 2: Check for Claude 4 models (tier-major-minor pattern)
            if (clean.StartsWith("claude-opus-4"))
            {
                string version = ExtractClaudeVersion(clean, "opus");
                return $"Claude Opus {version}";
            }
            if (clean.StartsWith("claude-sonnet-4"))
            {
                string version = ExtractClaudeVersion(clean, "sonnet");
                return $"Claude Sonnet {version}";
            }
            if (clean.StartsWith("claude-haiku-4"))
            {
                string version = ExtractClaudeVersion(clean, "haiku");
                return $"Claude Haiku {version}";
            }
            
            // Step 3: Check for Claude 3.5 models (alias-style)
            if (clean.StartsWith("claude-3-5-sonnet"))
                return "Claude 3.5 Sonnet";
            if (clean.StartsWith("claude-3-5-haiku"))
                return "Claude 3.5 Haiku";
            
            // Step 4: Check for Claude 3 models
            if (clean.StartsWith("claude-3-opus"))
                return "Claude 3 Opus";
            if (clean.StartsWith("claude-3-sonnet"))
                return "Claude 3 Sonnet";
            if (clean.StartsWith("claude-3-haiku"))
                return "Claude 3 Haiku";
            
            // Fallback: Remove date, replace hyphens with spaces
            string fallback = Regex.Replace(clean, @"-(\d{8})", ""); // Remove embedded dates
            // Fallback for ids that match none of the prefixes above: "claude-instant-1" becomes
            // "Claude instant 1", and the remaining words keep their lower case.
            fallback = fallback.Replace("claude-", "Claude ").Replace("-", " ");
            return fallback;
        }
        
        /// <summary>
        /// Tries tier-major-minor first, then tier-major. "claude-sonnet-4-5" gives "4.5", while
        /// "claude-opus-4" with its eight-digit suffix already removed gives "4". An empty result
        /// leaves a trailing space in the caller's label.
        /// </summary>
        private static string ExtractClaudeVersion(string clean, string tier)
        {
            // Pattern: claude-{tier}-{major}-{minor} or claude-{tier}-{major}
            var match = Regex.Match(clean, $@"{tier}-(\d+)-(\d+)");
            if (match.Success)
            {
                return $"{match.Groups[1].Value}.{match.Groups[2].Value}";
            }
            
            match = Regex.Match(clean, $@"{tier}-(\d+)");
            if (match.Success)
            {
                return match.Groups[1].Value;
            }
            
            return ""; // No version found
        }
        
        /// <summary>
        /// Shared by several providers, so fixed labels for more than one vendor's ids live here.
        /// Matching is exact and happens after a trailing four-two-two digit stamp is stripped, so
        /// any other suffix falls through to the prefix replacements.
        /// </summary>
        private static string FormatOpenAiModelName(string id)
        {
            // Remove date stamps like "-2024-05-13"
            string clean = Regex.Replace(id, @"-\d{4}-\d{2}-\d{2}$", "");
            
            // Known mappings
            if (clean == "gpt-4o") return "GPT-4o";
            if (clean == "gpt-4o-mini") return "GPT-4o Mini";
            if (clean == "gpt-4-turbo") return "GPT-4 Turbo";
            if (clean == "gpt-4") return "GPT-4";
            if (clean == "gpt-3.5-turbo") return "GPT-3.5 Turbo";
            
            // o1 models
            if (clean == "o1") return "o1";
            if (clean == "o1-mini") return "o1 Mini";
            if (clean == "o1-preview") return "o1 Preview";
            if (clean == "o3-mini") return "o3 Mini";
            
            // DeepSeek
            if (clean == "deepseek-reasoner") return "DeepSeek Reasoner";
            if (clean == "deepseek-chat") return "DeepSeek Chat";
            
            // Fallback: prefix replacements
            clean = clean.Replace("gpt-", "GPT-");
            clean = clean.Replace("grok-", "Grok ");
            clean = clean.Replace("moonshot-", "Moonshot ");
            
            return clean;
        }
        
        /// <summary>
        /// The three suffix removals run in order: first "-preview" and everything after it, then
        /// "-latest", then a trailing numeric build of three or more digits.
        /// </summary>
        private static string FormatGeminiModelName(string id)
        {
            // Remove preview, latest and numeric version suffixes
            string name = Regex.Replace(Regex.Replace(Regex.Replace(id, @"-preview.*$", ""), @"-latest$", ""), @"-\d{3,}$", "");
            
            // Example: "gemini-1.5-flash-latest" loses "-latest", then becomes "Gemini 1.5-flash",
            // and finally "Gemini 1.5 Flash". In the same way, "gemini-1.5-pro-001" becomes
            // "Gemini 1.5 Pro".
            return name.Replace("gemini-", "Gemini ")
                       .Replace("-pro", " Pro")
                       .Replace("-flash", " Flash")
                       .Replace("-exp", " (Experimental)")
                       .Replace("-8b", " 8B");
        }
    }
}
