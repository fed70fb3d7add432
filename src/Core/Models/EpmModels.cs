/*
 * Defines plain data holders for jobs, health checks, dashboards and grouped queries, plus a
 * POVState that carries the current point of view with defaults for its core dimensions. POVState
 * accepts loosely named dimension updates, flattens itself to a dimension dictionary for requests,
 * and round-trips through JSON. When the JSON is empty or unreadable, it falls back to a default
 * instance. Most collection properties are initialized, so a new instance has no null lists,
 * though QueryResult.GroupKeys starts null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Captain_EPM_Addin.Core.Models
{
    // --- Jobs ---
    public class JobDefinition
    {
        public string JobId { get; set; }
        public string JobName { get; set; }
        public string JobType { get; set; } // DataSynchronization, etc.
    }

    public class JobStatus
    {
        public string JobName { get; set; }
        public string Status { get; set; } // Complete, Processing, Failed
        public string JobId { get; set; }
        public string Details { get; set; }
        public string DescriptiveStatus { get; set; }
    }

    // --- Health ---
    public class HealthResult
    {
        public bool IsOnline { get; set; }
        public string Message { get; set; }
        public long LatencyMs { get; set; }
        public string AppName { get; set; }
    }

    // --- Dashboards ---
    public class DashboardDefinition
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string DatasetId { get; set; }
        public string DatasetName { get; set; }
        public string ChartType { get; set; } = "bar"; // bar, column, pareto, line, pie, stackedbar
        /// <summary>
        /// The four axis lists hold dimension names, not members. The members chosen for each
        /// dimension go in MemberSelections.
        /// </summary>
        public List<string> POV { get; set; } = new List<string>(); // POV Dimensions in order
        public List<string> Page { get; set; } = new List<string>(); // Page Axis Dimensions (e.g., Scenario, Year)
        public List<string> Rows { get; set; } = new List<string>(); // Row Axis Dimensions (X-Axis)
        public List<string> Columns { get; set; } = new List<string>(); // Column Axis Dimensions (Series)
        /// <summary>
        /// Keyed by dimension name, using the default case-sensitive comparison.
        /// </summary>
        public Dictionary<string, List<string>> MemberSelections { get; set; } = new Dictionary<string, List<string>>(); // Persisted filters per dimension
        public List<int> SharedWithGroups { get; set; } = new List<int>(); // Published visibility
        
        public List<string> DimensionList { get; set; } = new List<string>(); // Full list of all dimensions to inspect
        
        public DashboardDefinition() { }
    }

    public class QueryRequest
    {
        public string DatasetId { get; set; }
        public List<QueryFilter> Filters { get; set; } = new List<QueryFilter>();
        public List<string> GroupBy { get; set; } = new List<string>();
    }

    public class QueryFilter
    {
        public string Dimension { get; set; }
        public string Operator { get; set; } // In, NotIn, Equals, NotEquals
        public string Value { get; set; }
    }

    public class QueryResult
    {
        public Dictionary<string, object> GroupKeys { get; set; } // Dim -> Value
        public decimal SumValue { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// Represents the current POV state for context injection.
    /// Can be serialized for agent state persistence.
    /// </summary>
    public class POVState
    {
        /// <summary>
        /// Years through Entity always start with a value. The four dimensions below start null and
        /// are treated as unset.
        /// </summary>
        public string Years { get; set; } = "FY25";
        public string Period { get; set; } = "YearTotal";
        public string Scenario { get; set; } = "Actual";
        public string Version { get; set; } = "Final";
        public string Currency { get; set; } = "USD";
        public string Entity { get; set; } = "E501";
        public string CostCenter { get; set; } = null;
        public string Region { get; set; } = null;
        public string Product { get; set; } = null;
        public string Account { get; set; } = null;

        public POVState() { }

        /// <summary>
        /// Updates the POV state from a dictionary of dimension -> value pairs.
        /// </summary>
        public void Update(Dictionary<string, string> updates)
        {
            if (updates == null) return;
            foreach (var kvp in updates)
            {
                // Keys are lower-cased before matching, so "Year", "YEARS" and "Cost Center" all
                // reach a field, and unknown keys are ignored.
                var dimKey = kvp.Key.ToLower();
                var val = kvp.Value;
                // Null or empty values are skipped, so Update can never clear a field back to
                // unset.
                if (string.IsNullOrEmpty(val)) continue;

                switch (dimKey)
                {
                    case "years":
                    case "year": Years = val; break;
                    case "period": Period = val; break;
                    case "scenario": Scenario = val; break;
                    case "version": Version = val; break;
                    case "currency": Currency = val; break;
                    case "entity": Entity = val; break;
                    case "costcenter":
                    case "cost center": CostCenter = val; break;
                    case "region": Region = val; break;
                    case "product": Product = val; break;
                    case "account": Account = val; break;
                }
            }
        }

        /// <summary>
        /// Converts POV state to a dictionary for API calls.
        /// </summary>
        public Dictionary<string, string> ToDictionary()
        {
            // The six core entries are always added, even when one of those properties was set to
            // null after construction.
            var dict = new Dictionary<string, string>
            {
                { "Years", Years },
                { "Period", Period },
                { "Scenario", Scenario },
                { "Version", Version },
                { "Currency", Currency },
                { "Entity", Entity }
            };

            // The optional dimensions are added only when non-empty, so a default instance yields
            // exactly six entries.
            if (!string.IsNullOrEmpty(CostCenter)) dict["CostCenter"] = CostCenter;
            if (!string.IsNullOrEmpty(Region)) dict["Region"] = Region;
            if (!string.IsNullOrEmpty(Product)) dict["Product"] = Product;
            if (!string.IsNullOrEmpty(Account)) dict["Account"] = Account;

            return dict;
        }

        /// <summary>
        /// Serializes to JSON for agent state persistence.
        /// </summary>
        public string ToJson()
        {
            // Newtonsoft includes null properties by default, so unset optional dimensions appear
            // as null in the output.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Deserializes from JSON.
        /// </summary>
        public static POVState FromJson(string json)
        {
            if (string.IsNullOrEmpty(json)) return new POVState();

            try
            {
                // Properties missing from the JSON keep their initializer defaults. The literal
                // JSON null deserializes to null, which is replaced by a fresh default instance.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<POVState>(json) ?? new POVState();
            }
            catch
            {
                // Malformed JSON also yields defaults, so a bad saved state is discarded silently
                // rather than reported.
                return new POVState();
            }
        }

        public override string ToString()
        {
            // Lists the values only, without dimension names, including any optional dimensions
            // that are set.
            return string.Join(", ", ToDictionary().Values);
        }
    }
}
