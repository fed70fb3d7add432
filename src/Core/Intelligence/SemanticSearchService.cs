/*
 * Builds an in-memory list of every member of every dimension from the cached metadata and scores
 * those members against a text query, using case-insensitive exact and substring matching. Search
 * builds the index on first use, so callers need not call BuildIndex first. Every search reuses
 * and rescores the same index entries.
 */
using Captain_EPM_Addin.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Captain_EPM_Addin.Core.Intelligence
{
    /// <summary>
    /// Fuzzy Search Engine for Dimension Members.
    /// </summary>
    public class SemanticSearchService
    {
        private readonly MetadataService _metadataService;
        /// <summary>
        /// Null until BuildIndex finds metadata. If it stays empty, Search tries to rebuild it on
        /// each call.
        /// </summary>
        private List<SemanticResult> _cachedIndex;

        public SemanticSearchService(MetadataService metadataService)
        {
            _metadataService = metadataService;
        }

        public void BuildIndex()
        {
            var metadata = _metadataService.GetCachedMetadata(null);
            // Without metadata, the existing index, if any, is kept as it is.
            if (metadata == null) return;

            _cachedIndex = new List<SemanticResult>();
            foreach (var dim in metadata.Dimensions)
            {
                foreach (var mem in dim.Members)
                {
                    // Alias is stored as empty rather than null, so Search can lower-case it
                    // without a null check.
                    _cachedIndex.Add(new SemanticResult { 
                        Name = mem.Name, 
                        Dimension = dim.Name, 
                        Alias = mem.Alias ?? "", 
                        Score = 0 
                    });
                }
            }
        }

        public List<SemanticResult> Search(string query, int limit = 5)
        {
            if (_cachedIndex == null || _cachedIndex.Count == 0) BuildIndex();
            if (_cachedIndex == null || _cachedIndex.Count == 0) return new List<SemanticResult>();

            var q = query.ToLower();
            var results = new List<SemanticResult>();

            // Simple Logic: Exact > Contains
            foreach (var item in _cachedIndex)
            {
                double score = 0;
                var name = item.Name.ToLower();
                var alias = item.Alias.ToLower();

                // An exact match on name or alias scores 1.0 and a substring match scores 0.9. An
                // empty query is a substring of everything, so with one every entry scores at
                // least 0.9.
                if (name == q || alias == q) score = 1.0;
                else if (name.Contains(q) || alias.Contains(q)) score = 0.9;
                else score = 0;

                if (score > 0)
                {
                    // The score is written onto the index entry itself, so the returned items are
                    // the shared index objects and carry the score from the latest search.
                    item.Score = score;
                    results.Add(item);
                }
            }

            // Ties go to the shorter name: for the query "sal", "Sales" and "Sales_Adj" both score
            // 0.9, and "Sales" comes first.
            return results.OrderByDescending(x => x.Score).ThenBy(x => x.Name.Length).Take(limit).ToList();
        }
    }
}
