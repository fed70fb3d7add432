using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Result of an MDX query generation, including the query and context.
    /// </summary>
    public class MdxQueryResult
    {
        public string OriginalRequest { get; set; }
        public string GeneratedMdx { get; set; }
        public QueryComponents Components { get; set; }
        public string Explanation { get; set; }
    }

    /// <summary>
    /// Generates MDX queries from natural language requests using EPM metadata.
    /// </summary>
    public class MdxQueryGenerator
    {
        private readonly MetadataService _metadataService;

        // Static mappings for common dimensions
        private readonly Dictionary<string, string> _dimensionMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "year", "Years" }, { "years", "Years" },
            { "period", "Period" }, { "periods", "Period" }, { "month", "Period" }, { "quarter", "Period" },
            { "entity", "Business Unit" }, { "entities", "Business Unit" }, { "business unit", "Business Unit" },
            { "department", "Department" }, { "departments", "Department" },
            { "region", "Region" }, { "regions", "Region" },
            { "product", "Product" }, { "products", "Product" }, { "item", "Product" },
            { "account", "Account" }, { "accounts", "Account" },
            { "scenario", "Scenario" }, { "scenarios", "Scenario" },
            { "version", "Version" }, { "versions", "Version" },
            { "currency", "Currency" },
            { "customer", "Relationship" }, { "customers", "Relationship" },
            { "tracker", "Tracker" }
        };

        public MdxQueryGenerator(MetadataService metadataService)
        {
            _metadataService = metadataService;
            
            // Keep the static map as the base and add dynamic dimension names from metadata
            if (_metadataService != null)
            {
                var meta = _metadataService.GetCachedMetadata();
                if (meta != null)
                {
                    foreach (var dim in meta.Dimensions)
                    {
                        // Static entries win; a metadata dimension is only added under its own
                        // name when no mapping already uses that key.
                        if (!_dimensionMappings.ContainsKey(dim.Name))
                        {
                            _dimensionMappings[dim.Name] = dim.Name;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generate an MDX query from a natural language request.
        /// </summary>
        public MdxQueryResult GenerateFromRequest(string userRequest, string appName, string planType)
        {
            var components = ParseRequest(userRequest);
            string mdx = GenerateMdx(components, planType);

            return new MdxQueryResult
            {
                OriginalRequest = userRequest,
                GeneratedMdx = mdx,
                Components = components,
                Explanation = ExplainQuery(components)
            };
        }

        /// <summary>
        /// Parse a natural language request into query components.
        /// </summary>
        private QueryComponents ParseRequest(string userRequest)
        {
            // Lowercased once so the phrase checks below match regardless of the user's casing.
            string lower = userRequest.ToLower();
            var components = new QueryComponents();

            // Detect row dimensions from static mappings (keep this for high confidence "By X" patterns)
            foreach (var kvp in _dimensionMappings)
            {
                // Matches substrings, so "by years" also hits the "year" key; duplicates are
                // filtered below.
                if (lower.Contains("by " + kvp.Key) || lower.Contains("per " + kvp.Key))
                {
                    string dimName = kvp.Value;
                    if (!components.RowDimensions.Contains(dimName))
                    {
                        components.RowDimensions.Add(dimName);
                    }
                }
            }

            // Detect filters - static common patterns (keep for backup/performance)
            if (lower.Contains("actual")) components.Filters["Scenario"] = "Actual";
            if (lower.Contains("forecast")) components.Filters["Scenario"] = "Forecast";
            // Checks run in order and later ones overwrite, so "actual vs budget" ends as
            // Scenario=Plan.
            if (lower.Contains("budget") || lower.Contains("plan")) components.Filters["Scenario"] = "Plan";
            // Substring test, so words like "database" also set Version=Base.
            if (lower.Contains("base")) components.Filters["Version"] = "Base";
            if (lower.Contains("final")) components.Filters["Version"] = "Final";
            if (lower.Contains("working")) components.Filters["Version"] = "Working";
            
            if (lower.Contains("ytd") || lower.Contains("year to date")) components.Filters["Period"] = "Y-T-D";
            
            // Current Year 
            if (lower.Contains("current year") || lower.Contains("this year"))
            {
                // "Current year" is mapped to the fixed member FY24, not computed from the clock.
                components.Filters["Years"] = "FY24";
            }
            
            // Aggregation
            if (lower.Contains("top") || lower.Contains("highest")) components.Aggregation = "top";
            // Aggregation is recorded for the explanation but not used when building the MDX.
            if (lower.Contains("bottom") || lower.Contains("lowest")) components.Aggregation = "bottom";

            // Dynamic Parsing:
            // 1. Tokenize
            // 2. Greedy match known members
            
            // Simple heuristic tokenizer
            var words = userRequest.Split(new[] { ' ', ',', '?' }, StringSplitOptions.RemoveEmptyEntries);
            
            // Longer phrases are tried first, so "Net Income" resolves as one member before "Net"
            // or "Income" alone.
            for (int i = 0; i < words.Length; i++)
            {
                // Try 3-word phrase (e.g. "Capital Expenditure Plan" - though less likely for planning members, better for real life)
                if (i + 2 < words.Length)
                {
                    string p3 = $"{words[i]} {words[i+1]} {words[i+2]}";
                    // On a match, the later words of the phrase are skipped as well.
                    if (TryResolveMember(p3, components)) { i += 2; continue; }
                }

                // Try 2-word phrase (e.g. "Net Income")
                if (i + 1 < words.Length)
                {
                    string p2 = $"{words[i]} {words[i+1]}";
                    if (TryResolveMember(p2, components)) { i += 1; continue; }
                }
                
                // Try 1-word (e.g. "Moscow" or "Local")
                string p1 = words[i];
                // Stop words are skipped only as single words; they may still form part of a two-
                // or three-word phrase.
                if (!IsStopWord(p1))
                {
                    TryResolveMember(p1, components);
                }
            }

            return components;
        }

        private bool TryResolveMember(string text, QueryComponents components)
        {
            // Without metadata no members can be resolved, so only the keyword rules above apply.
            if (_metadataService == null) return false;

            var match = _metadataService.FindMember(text);
            if (match != null)
            {
                // If this dimension is already targeted for a "By X" (Row), 
                // then this match is an AXIS ROOT (e.g. "Net Income" in "By Period for Net Income")
                if (components.RowDimensions.Contains(match.Dimension))
                {
                    // A member in a dimension already chosen for the axis becomes its starting
                    // point, not a filter.
                    components.AxisRoots[match.Dimension] = match.MemberName;
                    return true;
                }
                else
                {
                    // Otherwise it's a FILTER (e.g. "Moscow" -> Entity=Moscow)
                    components.Filters[match.Dimension] = match.MemberName;
                    return true;
                }
            }
            return false;
        }

        private bool IsStopWord(string word)
        {
            var stops = new HashSet<string>(StringComparer.OrdinalIgnoreCase) 
            { 
                "show", "me", "the", "for", "by", "of", "in", "and", "vs", "versus" 
            };
            return stops.Contains(word);
        }

        /// <summary>
        /// Generate the actual MDX query string.
        /// </summary>
        private string GenerateMdx(QueryComponents components, string planType)
        {
            string select;
            string rowDim = "";
            
            // Determine axis
            if (components.RowDimensions.Count > 0)
            {
                // Only the first detected dimension is placed on the axis; any others are ignored
                // here.
                rowDim = components.RowDimensions[0];
                
                // Check if we have a specific Axis Root for this dimension
                string descendantSource = "Descendants"; // Default: whole dimension
                
                if (components.AxisRoots.ContainsKey(rowDim))
                {
                    string root = components.AxisRoots[rowDim];
                    // Example: root "Net Income" gives "[Net Income].Descendants ON COLUMNS".
                    descendantSource = $"[{root}].Descendants";
                }
                else
                {
                    // Default to dimension root if no specific root found
                    descendantSource = $"[{rowDim}].Descendants";
                }

                // Standard format: SELECT [Dim].Descendants ON COLUMNS
                select = $"SELECT\n  {descendantSource} ON COLUMNS";
            }
            else
            {
                rowDim = "Account";
                select = "SELECT\n  [Account].Descendants ON COLUMNS";
            }

            // The plan type is used directly as the cube name in FROM.
            string fromClause = $"\nFROM [{planType}]";

            // Generate WHERE clause for necessary dimensions
            var whereParts = new List<string>();
            var filters = components.Filters;

            // Get all dimensions from cache
            var allDimNames = _metadataService?.GetCachedMetadata()?.Dimensions.Select(d => d.Name).ToList() 
                         ?? new List<string> { "Years", "Period", "Scenario", "Version", "Entity", "Account", "Product", "Market" };

            foreach (var dimName in allDimNames)
            {
                // The axis dimension must not also appear in the WHERE slicer.
                if (dimName.Equals(rowDim, StringComparison.OrdinalIgnoreCase)) continue;

                if (filters.ContainsKey(dimName))
                {
                    whereParts.Add($"[{dimName}].[{filters[dimName]}]");
                }
                else
                {
                    // SMART FALLBACK: Use "Total..." or equivalent root
                    // Use static preferences then fall back to metadata
                    string defaultMember = null;
                    
                    // Specific overrides
                    if (dimName.Equals("Years", StringComparison.OrdinalIgnoreCase)) defaultMember = "FY24";
                    else if (dimName.Equals("Period", StringComparison.OrdinalIgnoreCase)) defaultMember = "YearTotal";
                    else if (dimName.Equals("Scenario", StringComparison.OrdinalIgnoreCase)) defaultMember = "Actual";
                    else if (dimName.Equals("Version", StringComparison.OrdinalIgnoreCase)) defaultMember = "Base";
                    else if (dimName.Equals("Currency", StringComparison.OrdinalIgnoreCase)) defaultMember = "Local";

                    // If no static default, look up the dimension root in metadata
                    if (defaultMember == null && _metadataService != null)
                    {
                        var meta = _metadataService.GetCachedMetadata();
                        var dim = meta?.Dimensions.FirstOrDefault(d => d.Name.Equals(dimName, StringComparison.OrdinalIgnoreCase));
                        
                        if (dim != null && dim.Members.Count > 0)
                        {
                            // Prefer "Total X" or "All" or matching name
                            var root = dim.Members.FirstOrDefault(m => 
                                m.Name.StartsWith("Total", StringComparison.OrdinalIgnoreCase) || 
                                m.Name.StartsWith("All", StringComparison.OrdinalIgnoreCase) ||
                                m.Name.Equals(dimName, StringComparison.OrdinalIgnoreCase));
                            
                            // Fallback: prefer "No X" level zero if available
                            if (root == null) 
                                root = dim.Members.FirstOrDefault(m => 
                                    m.Name.StartsWith("No ", StringComparison.OrdinalIgnoreCase) ||
                                    m.Name.Equals("None", StringComparison.OrdinalIgnoreCase));
                            
                            if (root == null)
                                root = dim.Members.FirstOrDefault(); // Last resort: first member
                            
                            if (root != null)
                                defaultMember = root.Name;
                        }
                    }

                    // A dimension with no filter and no default is left out of WHERE.
                    if (defaultMember != null)
                    {
                        whereParts.Add($"[{dimName}].[{defaultMember}]");
                    }
                }
            }

            string whereClause = "";
            if (whereParts.Count > 0)
            {
                // Example: "WHERE ([Years].[FY24], [Period].[YearTotal])".
                whereClause = $"\nWHERE ({string.Join(", ", whereParts)})";
            }

            return select + fromClause + whereClause;
        }

        private string ExplainQuery(QueryComponents components)
        {
            var parts = new List<string>();
            
            if (components.RowDimensions.Count > 0)
                parts.Add($"Grouped by: {string.Join(", ", components.RowDimensions)}");
                
            if (components.Filters.Count > 0)
            {
                // Filters show in insertion order, e.g. "Scenario=Plan, Version=Base".
                var filterStr = string.Join(", ", components.Filters.Select(k => $"{k.Key}={k.Value}"));
                parts.Add($"Filtered by: {filterStr}");
            }

            // Aggregation and axis roots are not part of this text.
            return parts.Count > 0 ? string.Join(" | ", parts) : "General data query";
        }
    }

    /// <summary>
    /// Extracted components from a natural language request.
    /// </summary>
    public class QueryComponents
    {
        public List<string> RowDimensions { get; set; } = new List<string>();
        public Dictionary<string, string> Filters { get; set; } = new Dictionary<string, string>();
        public string Aggregation { get; set; }
        // Dimension -> Root/Member to start descendants from (e.g. "Account" -> "Net Income")
        public Dictionary<string, string> AxisRoots { get; set; } = new Dictionary<string, string>();
    }
    
    /// <summary>
    /// Represents file metadata.
    /// </summary>
    public class EpmFileMeta
    {
        public string Name { get; set; }
        public DateTime? LastModifiedTime { get; set; }
    }
}
