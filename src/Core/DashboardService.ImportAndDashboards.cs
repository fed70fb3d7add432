using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Office.Interop.Excel;
using CredentialManagement;
using Captain_EPM_Addin.Core.Models;
using Excel = Microsoft.Office.Interop.Excel;
using System.Text.RegularExpressions;

namespace Captain_EPM_Addin.Core
{
    public partial class DashboardService
    {
        // =================================================================
        // DASHBOARD FILTERING LOGIC
        // =================================================================

        public async Task ImportDashboardWithFiltersAsync(DrillState state)
        {
             if (state == null) return;

             // 1. Convert DrillState to Query
             var dto = state.ToDashboardDto();
             var filters = state.ToQueryFilters();

             // 2. Fetch Data (Helper wraps the HTTP call)
             var grid = await FetchDashboardGridAsync(dto, filters);
             
             // An empty grid returns before any sheet is created, so no blank sheet is left
             // behind.
             if (grid.Rows.Count == 0)
             {
                 System.Windows.Forms.MessageBox.Show("No data returned for the current drill selection.\nTry zooming out or resetting the view.", "No Data", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                 return;
             }

             // 3. Write Grid to Excel
             WriteGridToExcel(grid, dto.Id, dto.Title, dto.DataType ?? "EPM", dto.DimensionList);

             // 4. Force Drill State (Override with the complex context we just fetched)
             Excel.Worksheet sheet = Globals.ThisAddIn.Application.ActiveSheet as Excel.Worksheet;
             if (sheet != null)
             {
                 // The freshly imported sheet carries only the dataset id, name and type.
                 // Overwriting it here keeps the full drill context, so later drill actions start
                 // from this selection and not from an empty state.
                 DrillStateManager.WriteState(sheet, state);
             }
        }

        /// <summary>
        /// Imports a dashboard's grid data into a new worksheet.
        /// </summary>
        public async Task ImportDashboardAsync(DashboardDto dashboard)
        {
            // 1. Fetch Data
            var grid = await FetchDashboardGridAsync(dashboard, null);
                
            // 2. Write Grid and show
            if(grid.Rows.Count > 0) 
            {
                 try
                 {
                     // Auto-resolve DataType if missing (legacy/fallback support)
                     if (string.IsNullOrEmpty(dashboard.DataType)) 
                     {
                         dashboard.DataType = ParseDataType(dashboard.Description, out _);
                     }
                     WriteGridToExcel(grid, dashboard.Id.ToString(), dashboard.Title, dashboard.DataType ?? "EPM", dashboard.DimensionList);
                 }
                 catch (System.Runtime.InteropServices.COMException ex)
                 {
                     // Error 0x800AC472 often indicates Excel is in Edit mode
                     System.Windows.Forms.MessageBox.Show("Dataset cannot be imported because one cell is being edited.\nDetails: " + ex.Message, 
                                                        "Excel Busy: Edit Mode", 
                                                        System.Windows.Forms.MessageBoxButtons.OK, 
                                                        System.Windows.Forms.MessageBoxIcon.Warning);
                 }
            }
            else
            {
                 System.Windows.Forms.MessageBox.Show("Dataset is empty.");
            }
        }

        /// <summary>
        /// Builds chart and grid data for a dashboard definition and returns it as JSON.
        /// </summary>
        public async Task<string> GetDataForDashboard(
            Captain_EPM_Addin.Core.Models.DashboardDefinition def,
            Dictionary<string, string> pageOverrides = null)
        {
            // One client per call, released on exit, including the early error returns.
            using (var client = new HttpClient())
            {
                    // 0. Defensive Check
                    if (string.IsNullOrEmpty(def.DatasetId))
                        return JsonConvert.SerializeObject(new { error = "No source dataset selected." });

                    // CLEANUP: Strip Artifacts from Axes
                    Func<string, string> cleanName = (s) => {
                        if (string.IsNullOrEmpty(s)) return s;
                        // The text from the first " [" onward is removed only when it is not at
                        // position 0. For example, "Period [Time]" becomes "Period", but "[X]" is
                        // only trimmed.
                        int bracketIndex = s.IndexOf(" [");
                        return (bracketIndex > 0) ? s.Substring(0, bracketIndex).Trim() : s.Trim();
                    };

                    var cleanRows = def.Rows.Select(cleanName).ToList();
                    var cleanCols = def.Columns.Select(cleanName).ToList();

                    // 1. Discover Visible Pages
                    var cleanPageNames = def.Page.Select(cleanName).ToList();
                    // Names are compared without case here and in every later set, so "period" and
                    // "Period" count as the same dimension.
                    var cleanPov = new HashSet<string>(def.POV.Select(cleanName), StringComparer.OrdinalIgnoreCase);

                    var visiblePages = new HashSet<string>(cleanPageNames, StringComparer.OrdinalIgnoreCase);

                    System.Console.WriteLine($"[Dashboard Debug] Config Page: {string.Join(", ", visiblePages)}");
                    System.Console.WriteLine($"[Dashboard Debug] Config POV: {string.Join(", ", cleanPov)}");

                    // 2. Validate Selection: If a page is in POV (Hidden) AND Page (Visible),
                    // it means it was selected into a VISIBLE axis in Design Mode. 
                    // We must REMOVE it from POV so it shows up as a proper dropdown (filter).
                    // Logic: Page fields are ALWAYS visible filters, regardless of whether they were in POV or Page axis.
                    cleanPov.ExceptWith(cleanPageNames);
                    
                    System.Console.WriteLine($"[Dashboard Debug] Final POV (Visible Hidden): {string.Join(", ", cleanPov)}");

                    // A dimension in either group gets a single "=" filter. For example, Page
                    // {Period} and POV {Entity, Period} give the final set {Period, Entity}, so
                    // both are pinned to one member.
                    var finalPovNames = new HashSet<string>(cleanPageNames, StringComparer.OrdinalIgnoreCase);
                    foreach (var item in cleanPov) finalPovNames.Add(item);

                    // 3. Construct Group By (Rows + Cols Only)
                    var selectedDims = new List<string>(cleanRows);
                    selectedDims.AddRange(cleanCols);

                    var metadataService = new MetadataService(Ribbon.CurrentSession);
                    var meta = metadataService.GetCachedMetadata(); // Use cached for speed

                    var filters = new List<QueryFilter>();
                    var pageOptions = new Dictionary<string, List<string>>(); // Outgoing Dropdown Options
                    var currentSelections = new Dictionary<string, string>(); // Active Values

                    // Expand Range-Based Selections (Member/IDescendants) to Explicit Member Lists
                    foreach (var kv in def.MemberSelections)
                    {
                        string dimName = kv.Key;
                        var memberNames = ExpandMembers(dimName, kv.Value, meta);

                        if (memberNames.Count == 0) continue; // Skip empty selections

                        if (finalPovNames.Contains(dimName))
                        {
                            // PAGE / PAGES-default / HIDDEN Pages (Promoted)
                            
                            // SORT: Ensure dropdown options are sorted (Jan-Dec)
                            SortMembers(dimName, memberNames, meta);

                            // 1. Enumerate options
                            pageOptions[dimName] = memberNames;
                            
                            // 2. Determine Active Member (Priority: API Override -> Visible Sorted First)
                            string activeMember = null;
                            
                            // Check for explicit API override (from Pagination Buttons!)
                            if (pageOverrides != null && pageOverrides.ContainsKey(dimName))
                            {
                                activeMember = pageOverrides[dimName];
                            }

                            // Fallback Check
                            if (string.IsNullOrEmpty(activeMember) || !memberNames.Contains(activeMember, StringComparer.OrdinalIgnoreCase))
                            {
                                // Fallback: Skip starting "Undefined_" members in dropdown if possible
                                // Pages are always sorted (since they are filters). We pick the first VISIBLE one.
                                activeMember = memberNames.FirstOrDefault(m => !m.StartsWith("Undefined_", StringComparison.OrdinalIgnoreCase)) ?? memberNames[0];
                            }
                            
                            currentSelections[dimName] = activeMember;

                            // ALWAYS use "=" for Pages/Context, even if user selected multiple
                            // This ensures the Row/Col dimensions still break out correctly in the query GroupBy
                            filters.Add(new QueryFilter { Dimension = dimName, Operator = "=", Value = activeMember });
                        }
                        else
                        {
                            // SERIES / CATEGORIES
                            
                            if (memberNames.Count > 0)
                            {
                                // This text is only a label for the UI, such as "3 items". The
                                // filter below still carries the full comma-joined list.
                                currentSelections[dimName] = memberNames.Count == 1 ? memberNames[0] : $"{memberNames.Count} items";
                            }

                            filters.Add(new QueryFilter {
                                Dimension = dimName,
                                Operator = "IN",
                                Value = string.Join(",", memberNames)
                            });
                        }
                    }

                    // 5. Send Request
                var request = new QueryRequest {
                    DatasetId = def.DatasetId,
                    GroupBy = selectedDims,
                    Filters = filters 
                };
                var jsonContent = new StringContent(JsonConvert.SerializeObject(request), System.Text.Encoding.UTF8, "application/json");
                
                string email = Ribbon.CurrentSession?.Username ?? "";
                if (CaptainSession.IsLoggedIn && !string.IsNullOrEmpty(CaptainSession.Email)) 
                    email = CaptainSession.Email;
                    
                // An empty email is still sent as an empty userEmail parameter. A logged-in
                // CaptainSession email takes precedence over the ribbon username.
                string url = API_URL + "/analytics/query?userEmail=" + System.Net.WebUtility.UrlEncode(email) + "&tenantId=" + System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId);
                HttpResponseMessage qResp = await SendWithLicenseAsync(client, HttpMethod.Post, url, jsonContent);
                
                // Failures come back as JSON with an error field instead of an exception, so
                // callers must check for "error".
                if(!qResp.IsSuccessStatusCode) 
                    return JsonConvert.SerializeObject(new { error = "Query failed: " + qResp.ReasonPhrase });

                // A body of "null" would deserialize to null and fail at results.Count.
                var results = JsonConvert.DeserializeObject<List<QueryResult>>(await qResp.Content.ReadAsStringAsync());
                
                // 6. Transform to Chart.js
                // Helper to Resolve Member Names to DISPLAY NAMES (Aliases)
                Func<string, string, string> GetLabel = (dim, memberName) => 
                {
                    // Any lookup that fails returns the raw member name, so labels are never empty
                    // because of missing metadata.
                    if (meta == null) return memberName; // Cannot resolve without metadata
                    
                    var _dim = meta.Dimensions.FirstOrDefault(x => x.Name.Equals(dim, StringComparison.OrdinalIgnoreCase));
                    if (_dim == null) return memberName;
                    
                    var _mem = _dim.Members.FirstOrDefault(x => x.Name.Equals(memberName, StringComparison.OrdinalIgnoreCase));
                    if (_mem == null || string.IsNullOrEmpty(_mem.Alias)) return memberName;
                    return _mem.Alias;
                };

                // A query with no axes, or no results, still returns the page options and
                // selections. This lets the user switch pages to a member that has data.
                if (results.Count == 0 || (cleanCols.Count == 0 && cleanRows.Count == 0))
                {
                    return JsonConvert.SerializeObject(new { 
                        title = "No Data Available", 
                        pages = pageOptions, 
                        activePages = currentSelections,
                        resolvedPages = new Dictionary<string, string>(currentSelections) // MatchesActive as initial resolved
                    });
                }

                // Columns and Rows are both candidates for "List" dimensions.
                // We take the first Column as Axis/Categories, and first Row as Series (usually).
                var colDim = cleanCols.Count > 0 ? cleanCols[0] : null;
                var rowDim = cleanRows.Count > 0 ? cleanRows[0] : null;

                // If no columns, we might still have rows (pivoted naturally)
                // If neither, we show totals.

                // Chart.js usually needs a fixed set of X-axis labels. 
                // If we have columns, those are our X-axis targets.
                
                var axisLabels = new List<string>();
                if (colDim != null)
                {
                    // The keys stay as raw member names because they are used to match results and
                    // to look up seriesDataMap. Aliases are applied only when the output is
                    // produced.
                    axisLabels = results.Select(r => GetGroupKey(r, colDim)).Distinct().ToList();
                    // SORT: Fix chronological order for data values
                    SortMembers(colDim, axisLabels, meta);
                }
                else
                {
                        // If no columns, just a single "Total" column.
                        axisLabels.Add("Total"); 
                }

                // JUST-IN-TIME RESOLUTION
                var resolvedAxisLabels = colDim != null 
                    ? axisLabels.Select(l => GetLabel(colDim, l)).ToList() 
                    : axisLabels;

                // --- GENERIC MULTI-DIMENSIONAL RESPONSE ---
                var response = new { 
                    labels = resolvedAxisLabels,
                    datasets = new List<object>()
                };

                // Logic:
                // If Rows exist -> Iterate Rows to create Series. 
                // (If Cols exist, they are the X-Axis labels).
                // If NO Rows exist -> Create Single Series "Total" vs Cols (or Total).

                var seriesDataMap = new Dictionary<string, Dictionary<string, decimal>>();
                var seriesNames = new List<string>();
                
                if (rowDim != null)
                {
                    // ROW DIMENSION EXISTS -> Split by Row
                    seriesNames = results.Select(r => GetGroupKey(r, rowDim)).Distinct().ToList();
                    SortMembers(rowDim, seriesNames, meta);
                    
                    foreach(var series in seriesNames)
                    {
                        seriesDataMap[series] = new Dictionary<string, decimal>();
                        foreach(var axis in axisLabels)
                        {
                            // This scans the results once per cell, which is series times labels
                            // times results. If several results share a key, only the first is
                            // used.
                            var match = results.FirstOrDefault(r => 
                                (colDim == null || GetGroupKey(r, colDim) == axis) && 
                                GetGroupKey(r, rowDim) == series
                            );
                            // A missing row and column pair becomes 0, so every series has a value
                            // for every axis label. The dataset loop and the grid loop depend on
                            // this and index the map without a check.
                            seriesDataMap[series][axis] = match?.SumValue ?? 0;
                        }
                    }
                }
                else
                {
                    // NO ROW DIMENSION -> Single Series "Total"
                    seriesNames.Add("Total");
                    seriesDataMap["Total"] = new Dictionary<string, decimal>();
                    var values = new List<decimal>();
                    
                    foreach(var axis in axisLabels)
                    {
                        var match = results.FirstOrDefault(r => colDim == null || GetGroupKey(r, colDim) == axis);
                        var val = match?.SumValue ?? 0;
                        seriesDataMap["Total"][axis] = val;
                        values.Add(val);
                    }
                    
                    // The no-row branch adds its dataset here. The row branch adds its datasets
                    // after all series are filled.
                    response.datasets.Add(new { label = "Total", data = values, backgroundColor = "#4e79a7" });
                }

                // Add Rows Datasets
                if (rowDim != null)
                {
                    var colors = new[] { "#4e79a7", "#f28e2c", "#e15759", "#76b7b2", "#59a14f", "#edc948", "#b07aa1" };
                    int colorIdx = 0;
                    
                    foreach(var series in seriesNames)
                    {
                        var dataPoints = new List<decimal>();
                        foreach(var axis in axisLabels)
                        {
                            dataPoints.Add(seriesDataMap[series][axis]);
                        }

                        response.datasets.Add(new { 
                            label = GetLabel(rowDim, series), 
                            data = dataPoints, 
                            backgroundColor = colors[colorIdx % colors.Length], 
                            borderColor = colors[colorIdx % colors.Length],
                            borderWidth = 1
                        });
                        colorIdx++;
                    }
                }

                // ALSO BUILD GRID DATA
                var grid = new GridData();
                
                // Headers: [RowLabelColumn (or Series)] + [Column Labels]
                // If we have Rows, the first column is the Row Dimension Name (e.g. "Account")
                // If we have NO Rows, the first column is "Series"
                var rowHeader = rowDim != null ? rowDim : "Series"; 
                grid.Headers.Add(rowHeader);
                foreach(var axis in resolvedAxisLabels) grid.Headers.Add(axis);

                // Rows: [Series Name] + [Values for each Axis Label]
                foreach(var series in seriesNames)
                {
                    var row = new List<object>();
                    row.Add(rowDim != null ? GetLabel(rowDim, series) : series);
                    
                    foreach(var axis in axisLabels)
                    {
                        var val = seriesDataMap[series][axis];
                        // Values are written as formatted text, such as 1234.5 becoming "1,234.50"
                        // with current-culture separators. The Excel cells receive strings, not
                        // numbers.
                        row.Add(val.ToString("N2")); // Format numbers cleanly
                    }
                    grid.Rows.Add(row);
                }

                // Snapshot of the active selections
                var resolvedMap = new Dictionary<string, string>(currentSelections);
                
                // Remove Promoted Pages from Static POV Options
                // Promoted Pages (exist in pageOptions AND cleanPov) should NOT be offered as static options
                // because they are already handled by their dedicated dropdown.
                foreach(var p in cleanPov)
                {
                    if (pageOptions.ContainsKey(p))
                    {
                        pageOptions.Remove(p);
                    }
                }
                
                return JsonConvert.SerializeObject(new { 
                    title = def.Title,
                    description = def.Description, 
                    chartData = response,
                    type = !string.IsNullOrEmpty(def.ChartType) ? def.ChartType : "bar", 
                    pages = pageOptions,
                    activePages = currentSelections,
                    resolvedPages = resolvedMap,
                    gridData = grid // Matrix Data
                });
            }
        }

        private void SortMembers(string dimName, List<string> members, ApplicationMetadata meta)
        {
            // 1. Try to get Metadata Order (Authoritative for defaults)
            if (meta != null)
            {
                var dim = meta.Dimensions.FirstOrDefault(d => d.Name.Equals(dimName, StringComparison.OrdinalIgnoreCase));
                if (dim != null)
                {
                    // Create a lookup of Name -> Index
                    // We use a case-insensitive comparer for finding the member name
                    var indexMap = dim.Members
                                      .Select((m, i) => new { Name = m.Name, Index = i })
                                      .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                                      .ToDictionary(g => g.Key, g => g.First().Index, StringComparer.OrdinalIgnoreCase);

                    // Members found in the metadata keep their metadata order. Unknown members go
                    // after them in alphabetical order, ignoring case. For example, with metadata
                    // order [Q1, Q2] and members [Zeta, Q2, Alpha, Q1], the result is Q1, Q2,
                    // Alpha, Zeta.
                    members.Sort((a, b) => 
                    {
                        bool aInMeta = indexMap.TryGetValue(a, out int idxA);
                        bool bInMeta = indexMap.TryGetValue(b, out int idxB);

                        if (aInMeta && bInMeta) return idxA.CompareTo(idxB);
                        if (aInMeta) return -1; // Known members come first
                        if (bInMeta) return 1;
                        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); // Fallback
                    });
                    return;
                }
            }

            // 2. Fallback for Time Dimensions (Heuristic)
            // If dimension is named "Period", "Month" or "Time", force Natural MMM order
            if (dimName.IndexOf("Period", StringComparison.OrdinalIgnoreCase) >= 0 || 
                dimName.IndexOf("Month", StringComparison.OrdinalIgnoreCase) >= 0 ||
                dimName.IndexOf("Time", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var months = new List<string> { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
                
                members.Sort((a, b) => 
                {
                    // Check if both are month names
                    int iA = months.FindIndex(m => a.StartsWith(m, StringComparison.OrdinalIgnoreCase));
                    int iB = months.FindIndex(m => b.StartsWith(m, StringComparison.OrdinalIgnoreCase));

                    if (iA >= 0 && iB >= 0) return iA.CompareTo(iB);
                    
                    // Numeric handling for mixed "Apr-23", "Jan-23" or "Week 1", "Week 2"
                    var numA = Regex.Match(a, @"\d+");
                    var numB = Regex.Match(b, @"\d+");
                    if (numA.Success && numB.Success) 
                    {
                         // If text prefix is same, sort by number
                         var txtA = a.Substring(0, numA.Index).Trim();
                         var txtB = b.Substring(0, numB.Index).Trim();
                         if (String.Equals(txtA, txtB, StringComparison.OrdinalIgnoreCase))
                            return int.Parse(numA.Value).CompareTo(int.Parse(numB.Value));
                    }

                    return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); // Default Alphabetical
                });
            }
            else
            {
                members.Sort(); // Default Alpha
            }
        }

        private string GetGroupKey(QueryResult r, string dim)
        {
            // A missing key or a null value gives "". Those results all fall into one "" group
            // instead of throwing.
            if(r.GroupKeys == null) return "";
            // Case-insensitive key lookup
            foreach(var k in r.GroupKeys.Keys)
            {
                if(string.Equals(k, dim, StringComparison.OrdinalIgnoreCase))
                    return r.GroupKeys[k]?.ToString() ?? "";
            }
            return "";
        }

        private void ApplySmartViewFormatting(Excel.Worksheet sheet, List<string> headers, int headerRow, int dataRowCount, int headerRowCount = 1, List<string> knownDimensions = null)
        {
            // With no headers or no rows there is nothing to style, lock or protect.
            if (headers == null || headers.Count == 0 || dataRowCount == 0) return;

            int colCount = headers.Count;
            int firstDataRow = headerRow + headerRowCount;
            int lastDataRow = firstDataRow + dataRowCount - 1;

            var valueCols = new List<int>();
            var dimCols = new List<int>();

            // If any header is "Value", only that column is editable, even when knownDimensions
            // are given.
            bool hasValueHeader = headers.Any(h =>
                string.Equals(h, "Value", StringComparison.OrdinalIgnoreCase));

            for (int i = 1; i <= colCount; i++)
            {
                string h = headers[i - 1] ?? "";
                bool isValueCol;

                if (hasValueHeader)
                {
                    // Dashboard/aggregated format — "Value" is the sole data column
                    isValueCol = string.Equals(h, "Value", StringComparison.OrdinalIgnoreCase);
                }
                else if (knownDimensions != null && knownDimensions.Count > 0)
                {
                    // Pivot-style: columns that are neither known dimensions nor Account hold values
                    isValueCol = !knownDimensions.Contains(h, StringComparer.OrdinalIgnoreCase)
                              && !string.Equals(h, "Account", StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // Fallback: numeric check on the first data row
                    var cell = (Excel.Range)sheet.Cells[firstDataRow, i];
                    // COM returns numbers as double, so this tests only the first data row. Values
                    // written as formatted text count as dimension columns.
                    isValueCol = cell.Value2 is double || cell.Value2 is int || cell.Value2 is long;
                }

                if (isValueCol)
                    valueCols.Add(i);
                else
                    dimCols.Add(i);
            }

            int darkNavyOle = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(16, 37, 63));
            int dimGrayOle = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(208, 224, 227));
            int whiteOle = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);

            // Style header row(s) — dark navy background, white bold text, locked
            Excel.Range headerRange = (Excel.Range)sheet.get_Range(
                sheet.Cells[headerRow, 1], sheet.Cells[headerRow + headerRowCount - 1, colCount]);
            headerRange.Interior.Color = darkNavyOle;
            headerRange.Font.Color = whiteOle;
            headerRange.Font.Bold = true;
            headerRange.Locked = true;

            // Style data area — default: all locked for dimension/label columns
            Excel.Range dataRange = (Excel.Range)sheet.get_Range(
                sheet.Cells[firstDataRow, 1], sheet.Cells[lastDataRow, colCount]);
            // Every data cell is locked first, and only value columns are unlocked after, so
            // columns not classified stay protected.
            dataRange.Locked = true;

            // Dimension columns — gray background, locked
            foreach (int col in dimCols)
            {
                Excel.Range colRange = (Excel.Range)sheet.get_Range(
                    sheet.Cells[firstDataRow, col], sheet.Cells[lastDataRow, col]);
                colRange.Interior.Color = dimGrayOle;
                colRange.Locked = true;
            }

            // Value columns — unlocked (editable, no fill)
            foreach (int col in valueCols)
            {
                Excel.Range colRange = (Excel.Range)sheet.get_Range(
                    sheet.Cells[firstDataRow, col], sheet.Cells[lastDataRow, col]);
                // Removing the fill marks value cells as editable, set apart from the gray
                // dimension cells.
                colRange.Interior.ColorIndex = Excel.XlColorIndex.xlColorIndexNone;
                colRange.Locked = false;
            }

            // Store value-column positions as a worksheet custom property
            string valueColsStr = string.Join(",", valueCols);
            // This stores the editable column indexes, 1-based and comma-joined, for example
            // "2,3,4". Any existing property is overwritten. Failures are ignored, so formatting
            // does not depend on it.
            try
            {
                bool found = false;
                foreach (Excel.CustomProperty cp in sheet.CustomProperties)
                {
                    if (cp.Name == "CaptainValueCols")
                    {
                        cp.Value = valueColsStr;
                        found = true;
                        break;
                    }
                }
                if (!found)
                    sheet.CustomProperties.Add("CaptainValueCols", valueColsStr);
            }
            catch { }

            // Protect the sheet so locked cells are enforced; filtering stays allowed.
            try
            {
                // The third argument protects contents, and the fifteenth, AllowFiltering, keeps
                // filtering available. Protection errors are ignored.
                sheet.Protect(
                    Type.Missing, Type.Missing, true,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    true, Type.Missing);
            }
            catch { }
        }

        private void WriteGridToExcel(GridData grid, string datasetId, string name, string type, List<string> dimensions = null)
        {
            Excel.Worksheet sheet = Globals.ThisAddIn.Application.ActiveWorkbook.Sheets.Add() as Excel.Worksheet;
            // The name uses only the time to the second, so two imports in the same second would
            // try to reuse a sheet name, which Excel rejects.
            sheet.Name = "Imported_" + DateTime.Now.ToString("HHmmss");
            
            // INITIALIZE DRILL STATE
            // Note: dimensions list helps Excel know which columns map to which dimensions
            if (!string.IsNullOrEmpty(datasetId))
            {
                 var state = new DrillState { 
                     DatasetId = datasetId, 
                     DatasetName = name, 
                     DatasetType = type,
                     DimensionList = dimensions ?? new List<string>()
                 };
                 DrillStateManager.WriteState(sheet, state);
            }

            // The flag is set during the writes and cleared in finally, so a failed write never
            // leaves it set.
            ThisAddIn.IsImporting = true;
            try
            {
                int currentRow = 1;
                
                // HEADERS
                for (int i = 0; i < grid.Headers.Count; i++)
                {
                    sheet.Cells[currentRow, i + 1] = grid.Headers[i];
                }
                
                // DATA
                if (grid.Rows.Count > 0)
                {
                    // Writing one block is a single COM call instead of one call per cell. Each
                    // row must have at least Headers.Count entries, or indexing throws.
                    object[,] dataBlock = new object[grid.Rows.Count, grid.Headers.Count];
                    for (int r = 0; r < grid.Rows.Count; r++)
                    {
                        for (int col = 0; col < grid.Headers.Count; col++)
                        {
                            dataBlock[r, col] = grid.Rows[r][col];
                        }
                    }
                    
                    // The data starts one row below the header row.
                    Excel.Range target = sheet.Range[sheet.Cells[currentRow + 1, 1], sheet.Cells[currentRow + grid.Rows.Count, grid.Headers.Count]];
                    target.Value2 = dataBlock;
                }

                // Final Polish
                sheet.Columns.AutoFit();

                // Apply Smart View formatting (colors, locking, protection)
                ApplySmartViewFormatting(sheet, grid.Headers, currentRow, grid.Rows.Count, 1, dimensions);
            }
            finally
            {
                // The ribbon is refreshed after every import, even a failed one, so its state
                // matches the flag.
                ThisAddIn.IsImporting = false;
                // Force Ribbon Update
                Ribbon.InvalidateRibbon();
            }
        }

        public async Task PublishDashboardAsync(DashboardDefinition def, bool isPublic)
        {
            using (var client = new HttpClient())
            {
                var payload = new {
                    id = def.Id,
                    title = def.Title,
                    description = def.Description,
                    createdBy = Ribbon.GetCurrentUserIdentity(),
                    isPublic = isPublic,
                    sharedGroups = def.SharedWithGroups,
                    configuration = def
                };

                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                
                var response = await SendWithLicenseAsync(client, HttpMethod.Post, API_URL + "/dashboard/publish", content);
                // The server's response body is put into the exception message.
                if (!response.IsSuccessStatusCode)
                {
                     string err = await response.Content.ReadAsStringAsync();
                     throw new Exception("Failed to publish dashboard: " + err);
                }
            }
        }
        
        public async Task<List<DashboardDto>> GetAvailableDashboardsAsync()
        {
             using (var client = new HttpClient())
             {
                 try {
                    string url = API_URL + "/dashboard/list";
                    HttpResponseMessage response = await SendWithLicenseAsync(client, HttpMethod.Get, url, null);
                    // Network, HTTP or parse failures all return an empty list, so callers cannot
                    // tell an error from having no dashboards.
                    if(!response.IsSuccessStatusCode) return new List<DashboardDto>();
                    
                    string json = await response.Content.ReadAsStringAsync();
                    return JsonConvert.DeserializeObject<List<DashboardDto>>(json) ?? new List<DashboardDto>();
                 } catch { return new List<DashboardDto>(); }
             }
        }
    }
}
