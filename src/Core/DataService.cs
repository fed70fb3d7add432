using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Service for EPM Data operations (Export Data Slice, MDX to Data Grid).
    /// </summary>
    public class DataService
    {
        private readonly EpmClient _client;
        private readonly MetadataService _metadata;

        public DataService(EpmClient client, MetadataService metadata = null)
        {
            _client = client;
            _metadata = metadata;
        }

        /// <summary>
        /// Gets the first/default plan type for the given application.
        /// </summary>
        public async Task<string> GetFirstPlanTypeAsync(string appName)
        {
            try
            {
                // Any failure here (network, parse, missing items) is swallowed so the metadata
                // fallback below can still run.
                string plansJson = await _client.GetAsync($"/HyperionPlanning/rest/v3/applications/{appName}/plantypes");
                var plansData = JObject.Parse(plansJson);
                var items = plansData["items"];
                if (items != null && items.HasValues)
                {
                    // Takes the first plan type the service lists; returns null, not the fallback,
                    // when that item has no name.
                    return items[0]["name"]?.ToString();
                }
            }
            catch { }

            // Fallback to metadata
            if (_metadata != null)
            {
                var meta = _metadata.GetCachedMetadata();
                if (meta != null && meta.Dimensions.Count > 0)
                {
                    // "Plan Types" are usually associated with Accounts in Oracle EPM
                    foreach (var dim in meta.Dimensions)
                    {
                        // First pass returns the first dimension's leading plan type that is not
                        // "Common/All", in dimension order.
                        if (dim.PlanTypes.Count > 0)
                        {
                            string pt = dim.PlanTypes[0];
                            // Core cubes have Plan1/Plan2.
                            // HWP cubes might have 'Common/All' or similar some places.
                            if (!pt.Equals("Common/All", StringComparison.OrdinalIgnoreCase))
                            {
                                return pt;
                            }
                        }
                    }
                    
                    // If we only saw Common/All, try to return the next best one
                    foreach (var dim in meta.Dimensions)
                    {
                        // Second pass only looks at dimensions with two or more plan types, since
                        // a single entry was already rejected as "Common/All" above.
                        if (dim.PlanTypes.Count > 1)
                            return dim.PlanTypes.FirstOrDefault(p => !p.Equals("Common/All", StringComparison.OrdinalIgnoreCase));
                    }
                }
            }

            // Reached when the request failed and metadata is absent or held only "Common/All"
            // entries.
            return "Plan1"; // Default plan type when none could be determined
        }

        /// <summary>
        /// Exports a data slice (grid) from EPM.
        /// </summary>
        public async Task<string> ExportDataSliceAsync(string appName, string planType, JObject sliceDefinition)
        {
            // Deep copy to avoid modifying the original object which might be used elsewhere
            // Also transform the structure to match API expectations (Segments instead of Values)

            var gridDef = TransformGridDefinition(sliceDefinition);
            
            // Ensure proper handling of empty/suppressed rows or columns if not specified
            if (gridDef["suppressMissingBlocks"] == null) gridDef["suppressMissingBlocks"] = true;
            // Suppression defaults are set only when absent; TransformGridDefinition copies
            // nothing but columns, rows and pov, so these are always absent here.
            if (gridDef["suppressMissingRows"] == null) gridDef["suppressMissingRows"] = true;

            var payload = new JObject
            {
                ["exportPlanningData"] = false,
                ["gridDefinition"] = gridDef
            };

            // The slice response body is read before the status check so the error text can carry
            // the server's reply.
            var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            
            var response = await _client.PostAsync($"/HyperionPlanning/rest/v3/applications/{appName}/plantypes/{planType}/exportdataslice", content);
            string json = await response.Content.ReadAsStringAsync();
            
            if (!response.IsSuccessStatusCode)
            {
                // Throw exception on error - only successful data should be returned
                throw new Exception($"Data Retrieval Failed ({response.StatusCode}): {json}");
            }

            // DEBUG: Include raw response for diagnostics
            string debugInfo = "--- DEBUG: RAW EPM RESPONSE ---\n" + (json.Length > 1000 ? json.Substring(0, 1000) + "..." : json) + "\n-----------------------------\n\n";
            // The raw reply is cut to its first 1000 characters plus "..." so a large export does
            // not swamp the output.
            return debugInfo + FormatDataGrid(json);
        }

        /// <summary>
        /// Executes an MDX query against EPM using the Data Slice endpoint.
        /// </summary>
        public async Task<string> ExecuteMdxAsync(string appName, string planType, string mdxQuery)
        {
            // The Data Slice endpoint supports MDX queries via the "mdxQuery" property
            // Ref: https://docs.oracle.com/en/cloud/saas/enterprise-performance-management-common/prest/get_applications_applicationname_plantypes_plantype_exportdataslice.html
            
            var payload = new JObject
            {
                ["exportPlanningData"] = false,
                ["mdxQuery"] = mdxQuery
            };

            var content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
            
            var response = await _client.PostAsync($"/HyperionPlanning/rest/v3/applications/{appName}/plantypes/{planType}/exportdataslice", content);
            string json = await response.Content.ReadAsStringAsync();
            
            if (!response.IsSuccessStatusCode)
            {
                // Try to extract a meaningful error message from the response body
                string detail = null;
                // A non-JSON error body makes Parse throw; detail then stays null and the
                // status-code message is used instead.
                try
                {
                    var errorObj = JObject.Parse(json);
                    // Prefers "details", then "message", then the whole body, so detail is never
                    // null once parsing succeeds.
                    detail = errorObj["details"]?.ToString() ?? errorObj["message"]?.ToString() ?? json;
                }
                catch { }

                if (detail != null)
                {
                    throw new Exception($"MDX Execution Failed: {detail}");
                }
                throw new Exception($"MDX Execution Failed ({response.StatusCode}): {json}");
            }

            return FormatDataGrid(json);
        }

        /// <summary>
        /// Formats the JSON response from exportdataslice into a pipe-delimited table.
        /// </summary>
        private string FormatDataGrid(string jsonResponse)
        {
            try 
            {
                // Formatting never throws; every problem comes back as a readable message string.
                if (string.IsNullOrWhiteSpace(jsonResponse)) return "No data returned (Empty response).";

                var root = JObject.Parse(jsonResponse);
                var rows = root["rows"];
                
                if (rows == null) return "No data returned ('rows' property missing)."; 
                
                var sb = new StringBuilder();
                
                foreach (var row in rows)
                {
                    // Rows may be plain arrays, objects with headers and data, or anything else,
                    // and each gets its own rendering.
                    if (row is JArray rowArray)
                    {
                        // Case 1: Row is a direct array of values
                        sb.AppendLine("| " + string.Join(" | ", rowArray) + " |");
                    }
                    else if (row is JObject rowObj)
                    {
                        // Case 2: Row is an object, check for nested 'headers' and 'data'
                        var headers = rowObj["headers"] as JArray;
                        var data = rowObj["data"] as JArray;
                        
                        var values = new List<string>();
                        // Header cells come before data cells so each line reads as member names
                        // followed by values.
                        if (headers != null) values.AddRange(headers.Select(t => t.ToString()));
                        if (data != null) values.AddRange(data.Select(t => t.ToString()));
                        
                        if (values.Count > 0)
                        {
                            sb.AppendLine("| " + string.Join(" | ", values) + " |");
                        }
                        else
                        {
                            // An object with neither headers nor data is written as compact JSON
                            // so its content is not lost.
                            sb.AppendLine(rowObj.ToString(Formatting.None));
                        }
                    }
                    else 
                    {
                        sb.AppendLine(row.ToString(Formatting.None));
                    }
                }
                
                // A present but empty rows array gives this message rather than an empty string.
                if (sb.Length == 0) return "No rows found in data.";

                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "Error parsing data: " + ex.Message;
            }
        }

        /// <summary>
        /// Converts ChatAgent's internal grid definition format to EPM API format.
        /// Internal: columns: ["Jan", "Feb"], rows: ["Net Income"], pov: ["Budget"]
        /// EPM API: columns/rows: [{dimensions: ["Account"], members: [["Jan", "Feb"]]}], pov: {dimensions: ["Version"], members: [["Budget"]]}
        /// </summary>
        private JObject TransformGridDefinition(JObject input)
        {
            // Only columns, rows and pov are carried over; every other key of the input is
            // dropped.
            var result = new JObject();

            // Transform columns
            if (input["columns"] != null)
            {
                result["columns"] = ConvertToGridSegments(input["columns"]);
            }

            // Transform rows
            if (input["rows"] != null)
            {
                result["rows"] = ConvertToGridSegments(input["rows"]);
            }

            // Transform POV
            if (input["pov"] != null)
            {
                result["pov"] = ConvertPovToGridFormat(input["pov"]);
            }

            return result;
        }

        /// <summary>
        /// Converts flat member list to dimension-grouped segments.
        /// Input: ["Net Income", "Budget", "2024"]
        /// Output: [{dimensions: ["Account"], members: [["Net Income"]]}, {dimensions: ["Scenario"], members: [["Budget"]]}, ...]
        /// </summary>
        private JArray ConvertToGridSegments(JToken input)
        {
            var segments = new JArray();
            var flatList = input as JArray;
            
            // A non-array or empty input yields an empty segment array.
            if (flatList != null && flatList.Count > 0)
            {
                // Group members by dimension using metadata
                var dimGroups = new Dictionary<string, List<string>>();
                var unmatchedMembers = new List<string>();

                foreach (var member in flatList)
                {
                    string memberName = member.ToString();
                    string dimension = null;

                    // Use metadata service to look up dimension
                    if (_metadata != null)
                    {
                        dimension = _metadata.FindDimensionForMember(memberName);
                        // The metadata lookup reports a miss as "Unknown", which is treated the
                        // same as no dimension.
                        if (dimension == "Unknown") dimension = null;
                    }

                    if (!string.IsNullOrEmpty(dimension))
                    {
                        if (!dimGroups.ContainsKey(dimension))
                            dimGroups[dimension] = new List<string>();
                        // Dictionary enumeration order follows first appearance here, so segments
                        // follow the order each dimension was first seen.
                        dimGroups[dimension].Add(memberName);
                    }
                    else
                    {
                        unmatchedMembers.Add(memberName);
                    }
                }

                // Create segment for each dimension group
                foreach (var kvp in dimGroups)
                {
                    var segment = new JObject();
                    segment["dimensions"] = new JArray { kvp.Key };
                    segment["members"] = new JArray { new JArray(kvp.Value.ToArray()) };
                    segments.Add(segment);
                }

                // If no member's dimension could be identified, add them all as a single segment
                // This allows the EPM API to guess based on shared attributes (e.g. "Jan", "Feb")
                if (segments.Count == 0 && unmatchedMembers.Count > 0)
                {
                    // Unmatched members are sent without a dimension only when nothing matched; if
                    // any member matched, the unmatched ones are dropped.
                    var segment = new JObject();
                    segment["members"] = new JArray { new JArray(unmatchedMembers.ToArray()) };
                    segments.Add(segment);
                }
            }

            return segments;
        }

        /// <summary>
        /// Converts flat POV member list to dimension-grouped POV format.
        /// Input: ["Budget", "2024", "Actual", "BaseData"]
        /// Output: {dimensions: ["Version", "Years", "Scenario", "Versions"], members: [["Budget"], ["2024"], ["Actual"], ["BaseData"]]}
        /// </summary>
        private JObject ConvertPovToGridFormat(JToken input)
        {
            var result = new JObject();
            var dims = new JArray();
            var members = new JArray();
            
            var flatPov = input as JArray;
            if (flatPov != null)
            {
                foreach (var member in flatPov)
                {
                    string memberName = member.ToString();
                    
                    // Use metadata service to look up dimension
                    if (_metadata != null)
                    {
                        var dim = _metadata.FindDimensionForMember(memberName);
                        // With metadata, unresolved POV members are skipped; without it every
                        // member is kept without a dimension.
                        if (dim != "Unknown")
                        {
                            // dims and members grow together only in this branch, keeping each
                            // dimension paired with its member by index.
                            dims.Add(dim);
                            members.Add(new JArray { memberName });
                        }
                    }
                    else
                    {
                        // No metadata - just add the member without dimension
                        members.Add(new JArray { memberName });
                    }
                }
            }

            if (dims.Count > 0)
            {
                // "dimensions" is left out when nothing resolved, and "members" is always written,
                // even if empty.
                result["dimensions"] = dims;
            }
            result["members"] = members;

            return result;
        }
    }
}
