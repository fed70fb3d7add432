/*
 * Maps a free-text user query to a UserIntent. It tries a fixed table of case-insensitive regexes
 * first, then falls back to a rule based on length and keywords. No model call is made here.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Captain_EPM_Addin.Core.Intelligence
{
    public class IntentService
    {
        private readonly LlmClient _llmClient;
        /// <summary>
        /// The patterns are tried in the dictionary's enumeration order and the first match wins,
        /// so "hi, show revenue data" is classed as Greeting, not Retrieval. The table is static
        /// and shared by every instance.
        /// </summary>
        private static readonly Dictionary<Regex, UserIntent> _patterns = new Dictionary<Regex, UserIntent>
        {
            { new Regex(@"\b(hello|hi|hey|greetings)\b", RegexOptions.IgnoreCase), UserIntent.Greeting },
            { new Regex(@"\b(show|get|pull|fetch|retrieve|what is)\s+.*(data|number|value|revenue|income|expense|cost)", RegexOptions.IgnoreCase), UserIntent.Retrieval },
            { new Regex(@"\b(list|show|what)\s+.*(dimension|member|alias|hierarchy|tree)", RegexOptions.IgnoreCase), UserIntent.Metadata },
            { new Regex(@"\b(why|explain|analyze|reason)\b", RegexOptions.IgnoreCase), UserIntent.Explanation },
            { new Regex(@"\b(open|go to|nav|navigate)\b", RegexOptions.IgnoreCase), UserIntent.Navigation },
            { new Regex(@"\b(change|switch|set)\s+.*(year|period|scenario|version|entity)", RegexOptions.IgnoreCase), UserIntent.POV_Update },
            { new Regex(@"\b(look at|focus on)\b", RegexOptions.IgnoreCase), UserIntent.POV_Update }
        };

        public IntentService(LlmClient llmClient)
        {
            _llmClient = llmClient;
        }

        /// <summary>
        /// A null query throws from Regex.IsMatch. When no regex matches, a query containing "?" or
        /// longer than 10 characters becomes Retrieval, unless it mentions context or pov. For
        /// example, "set pov now" (11 characters) becomes POV_Update, while "ok thanks" (9
        /// characters, no "?") becomes Unknown.
        /// </summary>
        public async Task<UserIntent> ClassifyAsync(string query)
        {
            // 1. Try Local Patterns First
            foreach (var pair in _patterns)
            {
                if (pair.Key.IsMatch(query)) return pair.Value;
            }

            // Simple Fallback logic
            if (query.Contains("?") || query.Length > 10)
            {
                if (query.ToLower().Contains("context") || query.ToLower().Contains("pov"))
                    return UserIntent.POV_Update;
                return UserIntent.Retrieval;
            }

            return UserIntent.Unknown;
        }
    }
}
