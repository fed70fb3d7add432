/*
 * Builds an Excel chart from a worksheet range on the UI thread and reports the outcome as a plain
 * sentence. ExecuteAsync reads the JSON arguments first. Inside one UI-thread delegate it then
 * resolves the source range, picks or creates the destination sheet, adds a chart shape, binds the
 * data, and applies plot orientation and title. The outcome leaves the delegate through the
 * captured result string, which is read only after the awaited Task completes. Failures inside the
 * delegate become an "Error creating chart" message rather than an exception.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    public class ChartGenerationTool : IToolExecutor
    {
        public string Name => "create_chart";

        public string Description =>
            "Create a chart (graph) in Excel based on the selected data or the active region.";

        /// <summary>
        /// JSON Schema describing the arguments. Only chart_type is required, and ExecuteAsync
        /// still falls back to ColumnClustered when it is absent.
        /// </summary>
        public string Schema => @"{
  ""type"": ""object"",
  ""properties"": {
    ""chart_type"": { ""type"": ""string"", ""enum"": [""ColumnClustered"", ""Line"", ""Pie"", ""BarClustered"", ""Area"", ""Scatter""], ""description"": ""The chart type to create."" },
    ""title"": { ""type"": ""string"", ""description"": ""Title of the chart."" },
    ""data_range"": { ""type"": ""string"", ""description"": ""A1-style reference (e.g. 'A1:B10'). If omitted, uses active cell region."" },
    ""plot_by"": { ""type"": ""string"", ""enum"": [""rows"", ""columns""], ""description"": ""Whether to plot by rows or columns."" },
    ""destination_sheet"": { ""type"": ""string"", ""description"": ""Name of the sheet to place the chart on. Created if it does not exist.""}
  },
  ""required"": [""chart_type""]
}";

        public async Task<string> ExecuteAsync(string argsJson)
        {
            JObject args = JObject.Parse(argsJson);

            // A missing key yields null through the ?. operator. Only chart_type gets a default;
            // the others stay null and select the fallback branches below.
            string chartTypeStr = args["chart_type"]?.ToString() ?? "ColumnClustered";
            string title = args["title"]?.ToString();
            string rangeAddr = args["data_range"]?.ToString();
            string plotByStr = args["plot_by"]?.ToString();
            string destSheetName = args["destination_sheet"]?.ToString();

            string result = "";

            // result is filled inside the UI-thread delegate, so returning it after this await
            // relies on RunOnUIThread having executed the delegate before it returns.
            await Task.Run(() =>
            {
                GlobalsHelper.RunOnUIThread(() =>
                {
                    try
                    {
                        var app = Globals.ThisAddIn.Application;
                        // The as cast yields null when the active sheet is not a worksheet, for
                        // example a chart sheet. The activeSheet.Range call below then throws and
                        // is swallowed, which leaves dataRangeObj null.
                        Worksheet activeSheet = app.ActiveSheet as Worksheet;
                        Range dataRangeObj = null;

                        // 1. Determine Data Source
                        // If range explicitly contains "!" or sheet is specified, respect it
                        if (!string.IsNullOrEmpty(rangeAddr) && rangeAddr.Contains("!"))
                        {
                            try
                            {
                                // Application.Range resolves a sheet-qualified address such as
                                // 'Data!A1:B10' against the sheet it names rather than the active
                                // one.
                                dataRangeObj = app.Range[rangeAddr];
                            }
                            catch
                            { /* ignore */
                            }
                        }
                        else if (!string.IsNullOrEmpty(rangeAddr))
                        {
                            // Relative to active sheet
                            try
                            {
                                dataRangeObj = activeSheet.Range[rangeAddr];
                            }
                            catch
                            { /* ignore */
                            }
                        }
                        else
                        {
                            // Use selection or current region
                            try
                            {
                                // CurrentRegion expands from the active cell to the surrounding
                                // block bounded by empty rows and columns, so one selected cell
                                // inside the table is enough.
                                dataRangeObj = app.ActiveCell.CurrentRegion;
                            }
                            catch
                            { /* ignore */
                            }
                        }

                        // All three lookups swallow their exceptions. A bad address, an unusable
                        // active sheet or no active cell all end here with the same message.
                        if (dataRangeObj == null)
                            throw new Exception(
                                "Could not identify data range. Please select a cell within the data table.");

                        // 2. Determine Destination Sheet
                        Worksheet destSheet = activeSheet;
                        if (!string.IsNullOrEmpty(destSheetName))
                        {
                            // Check if exists
                            bool exists = false;
                            foreach (Worksheet ws in app.Worksheets)
                            {
                                // Matching ignores case, so 'summary' reuses an existing 'Summary'
                                // sheet instead of adding a new one.
                                if (ws.Name.Equals(destSheetName, StringComparison.OrdinalIgnoreCase))
                                {
                                    destSheet = ws;
                                    exists = true;
                                    break;
                                }
                            }

                            if (!exists)
                            {
                                destSheet = (Worksheet)app.Worksheets.Add();
                                try
                                {
                                    // If Excel rejects the name, the new sheet keeps its default
                                    // name. The success message reports destSheet.Name, so it
                                    // shows whichever name the sheet actually has.
                                    destSheet.Name = destSheetName;
                                }
                                catch
                                {
                                } // Naming conflict or invalid char
                            }

                            // activeSheet still holds the sheet that was active at the start, so
                            // the position check below compares against that sheet, not the one
                            // activated here.
                            destSheet.Activate(); // Switch view to where chart is being made
                        }

                        // 3. Create Chart
                        // XlChartType enum from string
                        XlChartType type = XlChartType.xlColumnClustered;
                        // The schema value is prefixed with "xl" and matched ignoring case, so
                        // "Line" becomes xlLine. A name that matches no enum member keeps
                        // xlColumnClustered.
                        if (Enum.TryParse("xl" + chartTypeStr, true, out XlChartType parsedType))
                            type = parsedType;

                        // Add chart shape
                        Shapes shapes = destSheet.Shapes;

                        // Calculate position: Just to the right of data or A1 if different sheet
                        double left = 50, top = 50;
                        // Positions are in points. On the originally active sheet the chart sits
                        // 10 points right of the range, top-aligned with it: data at Left 0 with
                        // Width 200 gives left 210. On any other sheet the chart goes to 50,50.
                        if (destSheet == activeSheet)
                        {
                            left = (double)dataRangeObj.Left + (double)dataRangeObj.Width + 10;
                            top = (double)dataRangeObj.Top;
                        }

                        // 450 by 300 are the chart's width and height in points.
                        Microsoft.Office.Interop.Excel.Chart chart =
                            shapes.AddChart(type, left, top, 450, 300).Chart;

                        chart.SetSourceData(dataRangeObj);

                        // Without plot_by, the rule below switches to rows when the column count
                        // is at least the row count minus 2. For example, 4 columns by 5 rows
                        // gives 4 >= 3 and plots by rows. 2 columns by 10 rows gives 2 >= 8, which
                        // is false, so Excel's own orientation stays.
                        if (!string.IsNullOrEmpty(plotByStr))
                        {
                            // The value is lowercased first, so "Rows" also matches. Any other
                            // value leaves the orientation Excel chose in SetSourceData.
                            if (plotByStr.ToLower() == "rows")
                                chart.PlotBy = XlRowCol.xlRows;
                            else if (plotByStr.ToLower() == "columns") chart.PlotBy = XlRowCol.xlColumns;
                        }
                        else
                        {
                            // Wide data is plotted by rows; otherwise Excel's default applies
                            if (dataRangeObj.Columns.Count >= dataRangeObj.Rows.Count - 2)
                                chart.PlotBy = XlRowCol.xlRows;
                        }

                        // ChartTitle is only usable once HasTitle is true, which is why the flag
                        // is set before the text.
                        if (!string.IsNullOrEmpty(title))
                        {
                            chart.HasTitle = true;
                            chart.ChartTitle.Text = title;
                        }

                        // The message echoes the requested chart_type string, not the parsed enum.
                        // get_Address with no arguments gives an absolute reference such as
                        // $A$1:$B$10, here prefixed with the source sheet name.
                        result =
                            $"Success. Created {chartTypeStr} chart titled '{title ?? "Untitled"}' on sheet '{destSheet.Name}'. Data Source: {dataRangeObj.Worksheet.Name}!{dataRangeObj.get_Address()}.";
                    }
                    catch (Exception ex)
                    {
                        // Failures are reported in the returned text, so callers see them in the
                        // string rather than as a faulted Task.
                        result = $"Error creating chart: {ex.Message}";
                    }
                });
            });

            return result;
        }
    }
}
