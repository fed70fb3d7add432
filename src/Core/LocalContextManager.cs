/*
 * Keeps the agent's local state in a per-host directory. The query history is loaded once at
 * construction, held in memory and rewritten as a whole file on every save. Separate
 * per-application files hold POV state and cached metadata text. FindSimilarQuery scores stored
 * successful queries against new text by shared words. File errors are swallowed throughout, so
 * callers get defaults such as an empty list, a new POVState or null instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Captain_EPM_Addin.Core.Models;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Manages local context storage for the AI agent.
    /// Stores query history, successful translations, POV state and metadata cache locally.
    /// Privacy-first: No data is sent to n8n or cloud services.
    /// </summary>
    public class LocalContextManager
    {
        private readonly string _contextDir;
        private readonly string _queryHistoryPath;
        private readonly string _userPreferencesPath;
        private readonly string _domainGlossaryPath;
        
        /// <summary>
        /// This field is never null after the constructor, because every load path assigns at least
        /// an empty list.
        /// </summary>
        private List<QueryPattern> _queryHistory;
        private const int MAX_HISTORY_SIZE = 1000;
        private const double SIMILARITY_THRESHOLD = 0.7; // 70% similarity to consider a match

        public LocalContextManager(string hostName)
        {
            _contextDir = AppPathManager.GetEnvironmentDir(hostName, "AgentContext");
            Directory.CreateDirectory(_contextDir);

            _queryHistoryPath = Path.Combine(_contextDir, "query_history.json");
            _userPreferencesPath = Path.Combine(_contextDir, "user_preferences.json");
            _domainGlossaryPath = Path.Combine(_contextDir, "domain_glossary.json");

            LoadQueryHistory();
        }

        private void LoadQueryHistory()
        {
            if (File.Exists(_queryHistoryPath))
            {
                try
                {
                    string json = File.ReadAllText(_queryHistoryPath);
                    // A file holding the JSON literal null, or one that cannot be read or parsed,
                    // starts an empty history, and the next save overwrites that file.
                    _queryHistory = JsonConvert.DeserializeObject<List<QueryPattern>>(json) ?? new List<QueryPattern>();
                }
                catch
                {
                    _queryHistory = new List<QueryPattern>();
                }
            }
            else
            {
                _queryHistory = new List<QueryPattern>();
            }
        }

        private void SaveQueryHistory()
        {
            try
            {
                // Keep only recent history
                if (_queryHistory.Count > MAX_HISTORY_SIZE)
                {
                    // Trimming happens only once the list exceeds 1000 entries. It keeps the
                    // newest 1000 by Timestamp and leaves the in-memory list ordered newest first.
                    // If the write below fails, the new pattern stays in memory but is not written
                    // to disk.
                    _queryHistory = _queryHistory
                        .OrderByDescending(q => q.Timestamp)
                        .Take(MAX_HISTORY_SIZE)
                        .ToList();
                }

                string json = JsonConvert.SerializeObject(_queryHistory, Formatting.Indented);
                File.WriteAllText(_queryHistoryPath, json);
            }
            catch (Exception)
            {
                // Fail silently - context management shouldn't break the app
            }
        }

        public void SaveQueryPattern(QueryPattern pattern)
        {
            _queryHistory.Add(pattern);
            SaveQueryHistory();
        }

        /// <summary>
        /// Among scores at or above the threshold the highest wins; ties keep list order because
        /// OrderByDescending is stable. The returned GridDefinition is the stored object itself.
        /// </summary>
        public LearnedQueryMatch FindSimilarQuery(string userQuery)
        {
            if (_queryHistory.Count == 0)
                return null;

            // Only look at successful queries
            var successfulQueries = _queryHistory.Where(q => q.WasSuccessful).ToList();
            if (successfulQueries.Count == 0)
                return null;

            // Find most similar query using simple text similarity
            var match = successfulQueries
                .Select(q => new { Pattern = q, Similarity = CalculateSimilarity(userQuery, q.UserQuery) })
                .Where(m => m.Similarity >= SIMILARITY_THRESHOLD)
                .OrderByDescending(m => m.Similarity)
                .FirstOrDefault();

            if (match == null)
                return null;

            return new LearnedQueryMatch
            {
                GridDefinition = match.Pattern.GridDefinition,
                Similarity = match.Similarity,
                OriginalQuery = match.Pattern.UserQuery
            };
        }

        /// <summary>
        /// Example: 'Show Q1 revenue by product' and 'Show Q2 revenue by product' tokenize to
        /// {show, q1, revenue, product} and {show, q2, revenue, product}. That gives 3 shared
        /// tokens over the larger size 4, or 0.75, which clears 0.7, so the second query reuses the
        /// first one's grid. Scores range from 0 to 1.
        /// </summary>
        private double CalculateSimilarity(string query1, string query2)
        {
            // Simple token-based similarity using Jaccard index
            var tokens1 = TokenizeQuery(query1);
            var tokens2 = TokenizeQuery(query2);

            // A query made only of stop words, such as 'by the', has no tokens and scores 0.
            if (tokens1.Count == 0 || tokens2.Count == 0)
                return 0;

            int intersection = tokens1.Intersect(tokens2).Count();
            int union = Math.Max(tokens1.Count, tokens2.Count); // Using Max instead of Union for simplicity

            return (double)intersection / union;
        }

        private HashSet<string> TokenizeQuery(string query)
        {
            // Simple tokenization - remove common words and keep meaningful terms
            var stopWords = new HashSet<string> { "the", "a", "an", "by", "for", "in", "on", "at", "to", "of", "and", "or" };
            
            // Lowercasing uses the current culture, and only the listed characters split words, so
            // 'q1-2024' or 'revenue;' stays one token. A repeated word counts once.
            return query.ToLower()
                .Split(new[] { ' ', ',', '.', '!', '?' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(token => !stopWords.Contains(token))
                .ToHashSet();
        }

        /// <summary>
        /// Results come newest first; a count of zero or less returns an empty list.
        /// </summary>
        public List<QueryPattern> GetRecentSuccessfulQueries(int count = 10)
        {
            return _queryHistory
                .Where(q => q.WasSuccessful)
                .OrderByDescending(q => q.Timestamp)
                .Take(count)
                .ToList();
        }

        /// <summary>
        /// The history file is rewritten as an empty list rather than deleted, and per-application
        /// POV and metadata files are left in place.
        /// </summary>
        public void ClearAllData()
        {
            _queryHistory.Clear();
            SaveQueryHistory();
            
            if (File.Exists(_userPreferencesPath))
                File.Delete(_userPreferencesPath);
            
            if (File.Exists(_domainGlossaryPath))
                File.Delete(_domainGlossaryPath);
        }

        /// <summary>
        /// OldestQuery and NewestQuery are null when the history is empty.
        /// </summary>
        public ContextStatistics GetStatistics()
        {
            return new ContextStatistics
            {
                TotalQueries = _queryHistory.Count,
                SuccessfulQueries = _queryHistory.Count(q => q.WasSuccessful),
                FailedQueries = _queryHistory.Count(q => !q.WasSuccessful),
                OldestQuery = _queryHistory.OrderBy(q => q.Timestamp).FirstOrDefault()?.Timestamp,
                NewestQuery = _queryHistory.OrderByDescending(q => q.Timestamp).FirstOrDefault()?.Timestamp
            };
        }

        // === PERSISTENCE v1.0.0 ===

        public void SavePOV(string appName, POVState pov)
        {
            // pov.ToJson sets the stored format, and POVState.FromJson in LoadPOV must be able to
            // read it back.
            if (pov == null || string.IsNullOrEmpty(appName)) return;
            try
            {
                string path = Path.Combine(_contextDir, "pov_" + CleanFileName(appName) + ".json");
                File.WriteAllText(path, pov.ToJson());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// An empty name, a missing file and any read or parse error all yield a new POVState, so
        /// callers cannot tell a saved state from none.
        /// </summary>
        public POVState LoadPOV(string appName)
        {
            if (string.IsNullOrEmpty(appName)) return new POVState();
            try
            {
                string path = Path.Combine(_contextDir, "pov_" + CleanFileName(appName) + ".json");
                if (File.Exists(path))
                {
                    return POVState.FromJson(File.ReadAllText(path));
                }
            }
            catch { }
            return new POVState();
        }

        public void SaveMetadataCache(string appName, string metadataJson)
        {
            if (string.IsNullOrEmpty(appName) || string.IsNullOrEmpty(metadataJson)) return;
            try
            {
                string path = Path.Combine(_contextDir, "meta_" + CleanFileName(appName) + ".json");
                File.WriteAllText(path, metadataJson);
            }
            catch { }
        }

        /// <summary>
        /// Returns null for an empty name, a missing file or a read error. Otherwise it returns the
        /// text exactly as SaveMetadataCache wrote it.
        /// </summary>
        public string LoadMetadataCache(string appName)
        {
            if (string.IsNullOrEmpty(appName)) return null;
            try
            {
                string path = Path.Combine(_contextDir, "meta_" + CleanFileName(appName) + ".json");
                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Each character invalid in file names on the current platform becomes '_'. For example,
        /// 'Plan/1' gives 'Plan_1', so both names map to the same file.
        /// </summary>
        private string CleanFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name;
        }
    }

    /// <summary>
    /// Stored as-is in query_history.json, so renaming a property leaves entries saved earlier
    /// without that value when they are loaded.
    /// </summary>
    public class QueryPattern
    {
        public DateTime Timestamp { get; set; }
        public string UserQuery { get; set; }
        public GridDefinition GridDefinition { get; set; }
        public bool WasSuccessful { get; set; }
        public string UserFeedback { get; set; }
    }

    public class LearnedQueryMatch
    {
        public GridDefinition GridDefinition { get; set; }
        public double Similarity { get; set; }
        public string OriginalQuery { get; set; }
    }

    public class ContextStatistics
    {
        public int TotalQueries { get; set; }
        public int SuccessfulQueries { get; set; }
        public int FailedQueries { get; set; }
        public DateTime? OldestQuery { get; set; }
        public DateTime? NewestQuery { get; set; }
    }
}
