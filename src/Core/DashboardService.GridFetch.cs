/*
 * Builds a header-plus-rows GridData for a dashboard from the backend API. For dashboards whose
 * DataType is Excel, it first tries to use a grid stored on the dashboard record. If that yields
 * nothing, it posts an analytics query grouped by dimensions taken from the dashboard, its full
 * definition or a fixed default list. The returned items, each holding group keys and a summed
 * value, are pivoted into one column per time value, or laid out flat when no time-like key
 * exists. The result is then post-processed to drop a cube-name column and rename "Dim"
 * placeholder headers, and the passed dashboard's DimensionList is edited in place along the way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Captain_EPM_Addin.Core.Models;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.Core
{
    public partial class DashboardService
    {
        /// <summary>
        /// Besides returning the grid, this mutates dashboard.DimensionList: it creates it when
        /// null, strips cube-name entries and may replace placeholder names. A null drillFilters is
        /// sent as an empty list, and a failed analytics query surfaces as an exception.
        /// </summary>
        public async Task<GridData> FetchDashboardGridAsync(DashboardDto dashboard, List<object> drillFilters = null)
        {
            // The one client is shared by the cache request and the query request, and is disposed
            // when the method returns.
            using (HttpClient client = new HttpClient())
            {
                // Email precedence works out as _userEmail first, then CaptainSession.Email when
                // logged in and non-empty, then the ribbon session username, then an empty string.
                string email = string.IsNullOrEmpty(_userEmail) ? (Ribbon.CurrentSession?.Username ?? "") : _userEmail;

                if (string.IsNullOrEmpty(_userEmail) && CaptainSession.IsLoggedIn && !string.IsNullOrEmpty(CaptainSession.Email))
                    email = CaptainSession.Email;

                email = WebUtility.UrlEncode(email);

                // An explicitly set _tenantId wins over the ribbon's current tenant.
                string tenantId = WebUtility.UrlEncode(!string.IsNullOrEmpty(_tenantId) ? _tenantId : Ribbon.CurrentTenantId);

                // Excel dashboards may already carry a ready grid; any miss or error here falls
                // through to the analytics query below.
                if (string.Equals(dashboard.DataType, "Excel", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var directResp = await SendWithLicenseAsync(client, HttpMethod.Get,
                            $"{API_URL}/dashboard/{dashboard.Id}?userEmail={email}&tenantId={tenantId}");

                        if (directResp.IsSuccessStatusCode)
                        {
                            string directJson = await directResp.Content.ReadAsStringAsync();
                            var directDash = JsonConvert.DeserializeObject<DashboardDto>(directJson);

                            // The cast gives null when GridData is not a JSON object, which skips
                            // straight to the query path.
                            JObject gridJ = directDash?.GridData as JObject;
                            if (gridJ != null)
                            {
                                // Both PascalCase and camelCase key names are accepted, for
                                // headers as well as rows.
                                var headers = gridJ["Headers"]?.ToObject<List<string>>()
                                           ?? gridJ["headers"]?.ToObject<List<string>>();
                                var rows = gridJ["Rows"]?.ToObject<List<List<object>>>()
                                        ?? gridJ["rows"]?.ToObject<List<List<object>>>();

                                // Headers and rows must both be present; a grid with only one of
                                // them is ignored rather than returned half-built.
                                if (headers != null && rows != null)
                                    return new GridData { Headers = headers, Rows = rows };
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are only written to debug output so the query path still runs.
                        Debug.WriteLine($"[FetchDashboardGridAsync] Direct cache fetch failed: {ex.Message}");
                    }
                }

                // Group-by columns come from the dashboard's own list if it has entries, otherwise
                // from the fetched definition, otherwise from the nine defaults below.
                List<string> groupBy = new List<string>();

                if (dashboard.DimensionList != null && dashboard.DimensionList.Count > 0)
                {
                    // Blank entries are dropped and the rest trimmed; duplicates are kept as they
                    // are.
                    groupBy = dashboard.DimensionList
                        .Where(d => !string.IsNullOrWhiteSpace(d))
                        .Select(d => d.Trim())
                        .ToList();
                }

                else
                {
                    DashboardDefinition fullDef = null;
                    try
                    {
                        // An extra request made only when the dashboard itself has no dimensions;
                        // any exception is swallowed and leaves groupBy empty.
                        fullDef = await GetDashboardDefinitionAsync(dashboard.Id);
                        if (fullDef?.DimensionList != null && fullDef.DimensionList.Any())
                        {
                            groupBy = fullDef.DimensionList
                                .Where(d => !string.IsNullOrWhiteSpace(d))
                                .Select(d => d.Trim())
                                .ToList();
                        }
                    }
                    catch { }

                    // The defaults apply only in this branch, so a dashboard list made entirely of
                    // blank entries gives an empty groupBy.
                    if (groupBy.Count == 0)
                    {
                        groupBy = new List<string>
                        {
                            "Account", "Entity", "Period", "Scenario",
                            "Version", "Year", "Product", "Region", "Currency"
                        };
                    }
                }

                // For non-Excel dashboards Period is appended when absent, e.g.
                // ["Account","Entity"] becomes ["Account","Entity","Period"], giving the pivot
                // below a time key to find.
                if (!string.Equals(dashboard.DataType, "Excel", StringComparison.OrdinalIgnoreCase) && !groupBy.Contains("Period", StringComparer.OrdinalIgnoreCase))
                    groupBy.Add("Period");

                // Serialized with the property names AppId, GroupBy and DrillFilters as the
                // request body.
                var payload = new
                {
                    AppId = dashboard.Id,
                    GroupBy = groupBy,
                    DrillFilters = drillFilters ?? new List<object>()
                };

                var content = new StringContent(
                    JsonConvert.SerializeObject(payload),
                    Encoding.UTF8,
                    "application/json"
                );

                string url = $"{API_URL}/analytics/query?userEmail={email}&tenantId={tenantId}";
                HttpResponseMessage response = await SendWithLicenseAsync(client, HttpMethod.Post, url, content);

                // The response body is read and put into the exception message so the caller sees
                // the server's error text.
                if (!response.IsSuccessStatusCode)
                {
                    string errorBody = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Failed to load dataset: {errorBody}");
                }

                string json = await response.Content.ReadAsStringAsync();
                // Parsed dynamically; each item is read for GroupKeys or groupKeys and for
                // sumValue or SumValue.
                dynamic apiData = JsonConvert.DeserializeObject(json);

                GridData grid = new GridData();

                // With no items the grid is returned without any rows added.
                if (apiData != null && apiData.Count > 0)
                {
                    // The column layout is decided from the first item's keys only.
                    JObject firstKeys = apiData[0].GroupKeys ?? apiData[0].groupKeys;

                    if (firstKeys != null)
                    {
                        string timeField = null;

                        // The first key, in property order, whose name contains Period, Time or
                        // Month in any case becomes the time field; "FiscalPeriod" or "TimeKey"
                        // would both match.
                        foreach (var prop in firstKeys.Properties())
                        {
                            var nameLower = prop.Name;
                            if (nameLower.IndexOf("Period", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                nameLower.IndexOf("Time", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                nameLower.IndexOf("Month", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                timeField = prop.Name;
                                break;
                            }
                        }

                        // When no time-like key exists, a key named exactly Metric is pivoted into
                        // columns instead.
                        if (string.IsNullOrEmpty(timeField))
                        {
                            foreach (var prop in firstKeys.Properties())
                            {
                                if (prop.Name.Equals("Metric", StringComparison.OrdinalIgnoreCase))
                                {
                                    timeField = prop.Name;
                                    break;
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(timeField))
                        {
                            // timePeriods collects distinct column values, rowKeys maps each
                            // composite key to its non-time values, dataMap maps composite key
                            // then time value to the sum, and allDynamicKeys keeps non-time key
                            // names in first-seen order across all items.
                            HashSet<string> timePeriods = new HashSet<string>();
                            Dictionary<string, Dictionary<string, string>> rowKeys =
                                new Dictionary<string, Dictionary<string, string>>();
                            var dataMap = new Dictionary<string, Dictionary<string, object>>();
                            var allDynamicKeys = new List<string>();

                            foreach (var item in apiData)
                            {
                                JObject gk = item.GroupKeys ?? item.groupKeys;
                                string timeValue = "";
                                StringBuilder rowKeyBuilder = new StringBuilder();
                                Dictionary<string, string> keyDict = new Dictionary<string, string>();

                                foreach (var prop in gk.Properties())
                                {
                                    string v = prop.Value.ToString();
                                    if (prop.Name.Equals(timeField, StringComparison.OrdinalIgnoreCase))
                                    {
                                        timeValue = v;
                                    }
                                    else
                                    {
                                        // The composite key is "Name:value|" per non-time key in
                                        // property order; {Account:Sales, Entity:US, Period:Jan}
                                        // gives "Account:Sales|Entity:US|" with timeValue "Jan".
                                        rowKeyBuilder.Append($"{prop.Name}:{v}|");
                                        keyDict[prop.Name] = v;
                                        if (!allDynamicKeys.Contains(prop.Name))
                                        {
                                            allDynamicKeys.Add(prop.Name);
                                        }
                                    }
                                }

                                // An empty time value is not added as a column, so a sum stored
                                // under "" never appears in the output.
                                if (!string.IsNullOrEmpty(timeValue))
                                {
                                    timePeriods.Add(timeValue);
                                }

                                string rowKey = rowKeyBuilder.ToString();
                                // Only the first item's key values are kept for a given composite
                                // key.
                                if (!rowKeys.ContainsKey(rowKey))
                                {
                                    rowKeys[rowKey] = keyDict;
                                }

                                if (!dataMap.ContainsKey(rowKey))
                                {
                                    dataMap[rowKey] = new Dictionary<string, object>();
                                }
                                // A later item with the same composite key and time value
                                // overwrites the earlier sum, and a missing sum is stored as 0.
                                dataMap[rowKey][timeValue] = item.sumValue ?? item.SumValue ?? 0;
                            }

                            List<string> sortedPeriods = timePeriods.ToList();
                            // The period columns follow whatever order the list has after
                            // SortMembers, which is given the time field's name.
                            SortMembers(timeField, sortedPeriods, null);

                            // Headers are the non-time key names followed by one column per
                            // period, e.g. [Account, Entity, Jan, Feb].
                            foreach (var dim in allDynamicKeys)
                            {
                                grid.Headers.Add(dim);
                            }
                            foreach (var p in sortedPeriods)
                            {
                                grid.Headers.Add(p);
                            }

                            foreach (var rk in rowKeys.Keys)
                            {
                                var rowData = new List<object>();

                                foreach (var dim in allDynamicKeys)
                                {
                                    // Absent dimensions or periods become empty strings so each
                                    // row stays the same width as the headers.
                                    rowData.Add(rowKeys[rk].ContainsKey(dim) ? rowKeys[rk][dim] : "");
                                }

                                foreach (var p in sortedPeriods)
                                {
                                    rowData.Add(dataMap[rk].ContainsKey(p) ? dataMap[rk][p] : "");
                                }

                                grid.Rows.Add(rowData);
                            }
                        }
                        else
                        {
                            // In the flat layout each key of the first item becomes a header,
                            // followed by a final "Value" column.
                            foreach (var prop in firstKeys.Properties())
                            {
                                grid.Headers.Add(prop.Name);
                            }
                            grid.Headers.Add("Value");

                            foreach (var item in apiData)
                            {
                                List<object> row = new List<object>();
                                JObject gk = item.GroupKeys ?? item.groupKeys;

                                // Cells are looked up by header name case-insensitively, so keys
                                // present only in later items are dropped and missing ones become
                                // "".
                                foreach (var hinner in grid.Headers)
                                {
                                    if (hinner == "Value")
                                    {
                                        row.Add(item.sumValue ?? item.SumValue ?? 0);
                                    }
                                    else
                                    {
                                        JToken jt = gk.GetValue(hinner, StringComparison.OrdinalIgnoreCase);
                                        row.Add(jt != null ? jt.ToString() : "");
                                    }
                                }
                                grid.Rows.Add(row);
                            }
                        }
                    }
                }

                // Only the first header matching "Data Load Cube Name" after trimming is removed,
                // together with the cell at the same index in each row.
                int cubeIdx = grid.Headers.FindIndex(h =>
                    string.Equals(h?.ToString().Trim(), "Data Load Cube Name", StringComparison.OrdinalIgnoreCase));
                if (cubeIdx >= 0)
                {
                    grid.Headers.RemoveAt(cubeIdx);
                    foreach (var row in grid.Rows)
                    {
                        // The length check skips rows too short to have a cell at that index.
                        if (row.Count > cubeIdx)
                            row.RemoveAt(cubeIdx);
                    }
                }

                // Normalized in place, so the caller's dashboard object reflects these edits.
                if (dashboard.DimensionList == null) dashboard.DimensionList = new List<string>();
                dashboard.DimensionList.RemoveAll(d => string.Equals(d?.Trim(), "Data Load Cube Name", StringComparison.OrdinalIgnoreCase));

                // Placeholder handling runs when the list is empty or when any list entry or
                // header starts with "Dim" in any case.
                bool hasPlaceholders = dashboard.DimensionList.Count == 0 ||
                    dashboard.DimensionList.Any(d => d?.StartsWith("Dim", StringComparison.OrdinalIgnoreCase) == true)
                    || grid.Headers.Any(h => h?.ToString().StartsWith("Dim", StringComparison.OrdinalIgnoreCase) == true);

                if (hasPlaceholders)
                {
                    MetadataService mdSvc = new MetadataService();

                    Dictionary<string, string> dim = new Dictionary<string, string>();
                    // Each "Dim" header is resolved by looking up the first row's cell in that
                    // column; an empty cell or an "Unknown" result leaves that header as it is.
                    for (int end = 0; end < grid.Headers.Count; end++)
                    {
                        string dimList = grid.Headers[end]?.ToString().Trim() ?? "";

                        if (dimList.StartsWith("Dim", StringComparison.OrdinalIgnoreCase))
                        {
                            var firstRow = grid.Rows.FirstOrDefault();
                            string sampleMember = firstRow?.ElementAtOrDefault(end)?.ToString() ?? "";

                            if (!string.IsNullOrEmpty(sampleMember))
                            {
                                string actualDimension = mdSvc.FindDimensionForMember(sampleMember);
                                if (actualDimension != "Unknown")
                                {
                                    // Recorded by trimmed placeholder name so the same rename can
                                    // be applied to the dashboard's list below.
                                    dim[dimList] = actualDimension;

                                    grid.Headers[end] = actualDimension;
                                }
                            }
                        }
                    }

                    // List entries whose trimmed text matches a resolved placeholder are replaced,
                    // e.g. "Dim1" becomes the dimension found for its sample member.
                    for (int grp = 0; grp < dashboard.DimensionList.Count; grp++)
                    {
                        string hex = dashboard.DimensionList[grp]?.Trim() ?? "";
                        if (dim.ContainsKey(hex))
                        {
                            dashboard.DimensionList[grp] = dim[hex];
                        }
                    }

                    // An empty list is rebuilt from Account, when that header exists, followed by
                    // each resolved dimension not already present in any case.
                    if (dashboard.DimensionList.Count == 0)
                    {
                        if (grid.Headers.Any(h => string.Equals(h?.ToString().Trim(), "Account", StringComparison.OrdinalIgnoreCase)))
                            dashboard.DimensionList.Add("Account");

                        foreach (var val in dim.Values)
                        {
                            if (!dashboard.DimensionList.Contains(val, StringComparer.OrdinalIgnoreCase))
                                dashboard.DimensionList.Add(val);
                        }
                    }
                }
                else if (dashboard.DimensionList.Count > 0)
                {
                    List<string> colDims = dashboard.DimensionList
                        .Where(d => !string.Equals(d, "Account", StringComparison.OrdinalIgnoreCase) &&
                                    !string.Equals(d, "Period", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    int colIndex = 0;

                    for (int hIdx = 0; hIdx < grid.Headers.Count; hIdx++)
                    {
                        string currentHead = grid.Headers[hIdx]?.ToString().Trim() ?? "";

                        if (currentHead.StartsWith("Dim", StringComparison.OrdinalIgnoreCase) && colIndex < colDims.Count)
                        {
                            grid.Headers[hIdx] = colDims[colIndex];
                            colIndex++;
                        }
                    }
                }

                // The grid may have no headers or rows when the query returned no items.
                return grid;
            }
        }
    }
}
