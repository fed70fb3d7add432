/*
 * Forecasts future values by linear regression and can append them to the active sheet.
 * ExecuteAsync reads the requested range through ReadGridDataTool as TSV and splits it into a grid
 * of strings. It passes that grid and the period count to the embedded Python script through
 * PythonSandbox and parses the JSON the script prints. When writing is enabled, a UI-thread
 * callback finds the last used row or column beyond the source, sizes a target block and checks it
 * through the overwrite protection service. It then writes the block in one assignment, so the
 * caller gets either a status message or the raw forecast JSON.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    public class ForecastTimeSeriesTool : IToolExecutor
    {
        /// <summary>
        /// Used only to test whether the forecast target block is empty before writing.
        /// </summary>
        private readonly IOverwriteProtectionService _overwriteProtection;

        /// <summary>
        /// Without an injected service, a new OverwriteProtectionService is used.
        /// </summary>
        public ForecastTimeSeriesTool(IOverwriteProtectionService overwriteProtection = null)
        {
            _overwriteProtection = overwriteProtection ?? new OverwriteProtectionService();
        }

        public string Name => "forecast_time_series";

        public string Description => "Forecasts future values based on historical data using linear regression. Automatically extends the data in the sheet.";

        public string Schema => @"{
            ""type"": ""object"",
            ""properties"": {
                ""data_range"": { ""type"": ""string"", ""description"": ""Range containing historical data (should be 2 columns for simple series, or a grid)."" },
                ""periods"": { ""type"": ""integer"", ""description"": ""Number of periods to forecast."" },
                ""write_to_sheet"": { ""type"": ""boolean"", ""description"": ""If true (default), writes the forecast directly to the sheet next to the data_range."" }
            },
            ""required"": [""data_range"", ""periods""]
        }";

        /// <summary>
        /// Runs in the sandbox with input_data bound to the serialized values and periods. More
        /// than two columns means one fit per row, otherwise one fit over the last column. Prints
        /// JSON on success, or prints an Error message when data is short.
        /// </summary>
        private const string PythonLogic = @"
import json
import statistics

def forecast(data):
    # input_data: values (2d array), periods (int)
    values = data.get('values', [])
    periods = data.get('periods', 3)

    if not values: print(""Error: Insufficient data""); return

    # Determine Orientation
    num_rows = len(values)
    num_cols = len(values[0]) if num_rows > 0 else 0
    is_horizontal_grid = num_cols > 2

    predictions = []

    if is_horizontal_grid:
        # Row-wise Forecasting
        for row in values:
            series = []
            for cell in row:
                try:
                    s_val = str(cell).replace(',','').replace('$','').replace('%','')
                    if s_val.strip() == '': continue
                    val = float(s_val)
                    series.append(val)
                except:
                    continue 
            
            if len(series) < 2:
                predictions.append([ """" for _ in range(periods)])
                continue

            n = len(series)
            xs = list(range(n))
            ys = series
            
            try:
                mean_x = statistics.mean(xs)
                mean_y = statistics.mean(ys)
                numer = sum([(x - mean_x) * (y - mean_y) for x, y in zip(xs, ys)])
                denom = sum([(x - mean_x) ** 2 for x in xs])
                m = numer / denom if denom != 0 else 0
                b = mean_y - (m * mean_x)
                
                row_preds = []
                for i in range(periods):
                    future_x = n + i
                    pred = m * future_x + b
                    row_preds.append(round(pred, 2))
                predictions.append(row_preds)
            except:
                predictions.append([ ""Error"" for _ in range(periods)])

    else:
        # Vertical Time Series
        ys = []
        for row in values:
            try:
                 val = float(str(row[-1]).replace(',','').replace('$',''))
                 ys.append(val)
            except:
                 continue
        
        n = len(ys)
        if n < 2: print(""Error: Not enough numeric data""); return
        xs = list(range(n))
        mean_x = statistics.mean(xs)
        mean_y = statistics.mean(ys)
        numer = sum([(x - mean_x) * (y - mean_y) for x, y in zip(xs, ys)])
        denom = sum([(x - mean_x) ** 2 for x in xs])
        m = numer / denom if denom != 0 else 0
        b = mean_y - (m * mean_x)
        
        for i in range(periods):
            future_x = n + i
            pred = m * future_x + b
            predictions.append(round(pred, 2))

    result = {
        ""forecast"": predictions, 
        ""method"": ""Linear Regression"", 
        ""orientation"": ""Horizontal"" if is_horizontal_grid else ""Vertical""
    }
    print(json.dumps(result))

if __name__ == '__main__':
    forecast(input_data)
";

        public async Task<string> ExecuteAsync(string arguments)
        {
            // The arguments are read dynamically, so a missing data_range leaves rangeAddr null
            // and the failure surfaces later, inside the read or the sheet lookup.
            dynamic args = JsonConvert.DeserializeObject(arguments);
            string rangeAddr = args.data_range;
            // Defaults to 3 when absent, the same default the script applies.
            int periods = args.periods != null ? (int)args.periods : 3;
            // Writing is opt-out: only an explicit false returns the JSON instead of touching the
            // sheet.
            bool writeToSheet = args.write_to_sheet != null ? (bool)args.write_to_sheet : true;

            var dataTool = new ReadGridDataTool();
            var readArgs = new { address = rangeAddr, read_mode = "values" };
            string dataTsv = await dataTool.ExecuteAsync(JsonConvert.SerializeObject(readArgs));
            // read_grid_data answers with TSV under a "# Data from" line; its rows become the
            // 2-D array the script takes.
            var data = dataTsv.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(l => !l.StartsWith("#")).Select(l => l.Split('\t')).ToArray();

            // Every cell reaches the script as a string, which is why the script strips ',' and
            // '$' (and '%' in grid mode) before float(); for example "1,200" becomes 1200.0.
            var input = new { values = data, periods = periods };

            var sandbox = new PythonSandbox("python");
            string result = await sandbox.RunScriptAsync(PythonLogic, JsonConvert.SerializeObject(input));

            // The script reports short or non-numeric data as a plain "Error..." line rather than
            // JSON, so that text is returned as-is and nothing is written.
            if (result.StartsWith("Error")) return result;

            JObject resObj = JObject.Parse(result);
            var forecastToken = resObj["forecast"];
            // The script sets "Horizontal" when the grid has more than two columns; anything else,
            // including a missing key, takes the vertical placement path.
            var orientation = resObj["orientation"]?.ToString() ?? "Vertical";

            // Optional: Write to Excel automatically
            if (writeToSheet)
            {
                // Each path through the callback below (occupied target, success, or exception)
                // replaces this text.
                string writeResult = "Forecast calculated but not written.";
                // Excel COM objects are touched only inside the UI-thread callback.
                await Task.Run(() => GlobalsHelper.RunOnUIThread(() =>
                {
                    Excel.Workbook wb = null;
                    Excel.Worksheet ws = null;
                    Excel.Range startRange = null;
                    Excel.Range targetRange = null;
                    try
                    {
                        // The address is resolved against whichever sheet is active at write time.
                        wb = Globals.ThisAddIn.Application.ActiveWorkbook;
                        ws = wb.ActiveSheet as Excel.Worksheet;
                        
                        startRange = ws.get_Range(rangeAddr);
                        // The source range's size sets the minimum placement edge and, in
                        // horizontal mode, the number of output rows.
                        int rows = startRange.Rows.Count;
                        int cols = startRange.Columns.Count;

                        // Variables for placement
                        int targetRow, targetCol;
                        int forecastCount = periods;
                        int forecastWidth;

                        // Determine Placement Strategy based on Orientation
                        if (orientation == "Horizontal")
                        {
                            // Row-wise: Find the last used column in the source range's rows
                            Excel.Range lastCell = startRange.EntireRow.Find(
                                "*", 
                                Type.Missing, 
                                Excel.XlFindLookIn.xlValues, 
                                Excel.XlLookAt.xlPart, 
                                Excel.XlSearchOrder.xlByColumns, 
                                Excel.XlSearchDirection.xlPrevious, 
                                false, 
                                Type.Missing, 
                                Type.Missing);
                            
                            // Searching the whole rows backwards by columns yields the rightmost
                            // non-empty cell in those rows; when nothing is found, the range's own
                            // right edge is used.
                            int lastColIdx = lastCell != null ? lastCell.Column : (startRange.Column + cols - 1);
                            // Clamping keeps the output from landing inside the source range.
                            // Example: for B2:F4 (columns 2–6) with a value in H3, lastColIdx is 8
                            // and output starts in column 9. If the last value sits in D,
                            // lastColIdx is clamped to 6 and output starts in column 7.
                            if (lastColIdx < (startRange.Column + cols - 1)) lastColIdx = startRange.Column + cols - 1;

                            // Place forecast starting one column to the right of the last used column
                            targetRow = startRange.Row;
                            targetCol = lastColIdx + 1;
                            
                            // Output has one row per source row, matching the script's one
                            // prediction list per value row, including the blank lists it emits
                            // for rows with fewer than two numbers.
                            forecastCount = rows;     // One output row per data row
                            forecastWidth = periods;  // One output column per forecast period
                        }
                        else
                        {
                            // Vertical Time Series: Find the last used row in the source range's columns
                            Excel.Range lastCell = startRange.EntireColumn.Find(
                                "*", 
                                Type.Missing, 
                                Excel.XlFindLookIn.xlValues, 
                                Excel.XlLookAt.xlPart, 
                                Excel.XlSearchOrder.xlByRows, 
                                Excel.XlSearchDirection.xlPrevious, 
                                false, 
                                Type.Missing, 
                                Type.Missing);

                            // This is the vertical counterpart: the last non-empty row across the
                            // range's whole columns, falling back to the range's bottom edge.
                            int lastRowIdx = lastCell != null ? lastCell.Row : (startRange.Row + rows - 1);
                            // Example: for A1:B10 with a stray value in A12, output starts at row
                            // 13; with nothing below row 10, it starts at row 11.
                            if (lastRowIdx < (startRange.Row + rows - 1)) lastRowIdx = startRange.Row + rows - 1;

                            // Place below the last row
                            targetRow = lastRowIdx + 1;
                            targetCol = startRange.Column;
                            
                            forecastCount = periods;
                            // The vertical forecast is periods rows tall and one column wide.
                            forecastWidth = 1; // Single vertical column
                        }

                        // Construct the target range carefully
                        // (ws.Cells[row, col] as Excel.Range).Resize(rows, cols) returns the RESIZED range, not the Anchor.
                        var anchorCell = ws.Cells[targetRow, targetCol] as Excel.Range;
                        // Resizing from the anchor gives a forecastCount × forecastWidth block
                        // whose top-left cell is the anchor.
                        targetRange = anchorCell.get_Resize(forecastCount, forecastWidth);

                        // Prepare 2D array for writing
                        object[,] outArray = new object[forecastCount, forecastWidth];

                        // The 0-based array is filled only where the JSON has a value; any slot
                        // beyond what the script returned stays null and is written as an empty
                        // cell.
                        if (orientation == "Horizontal")
                        {
                            // forecastToken is indexed by [rowIndex][timeStep]; each row's forecast extends to the right
                            var jArr = (JArray)forecastToken;
                            
                            // Iterate through each data row
                            for (int v = 0; v < forecastCount; v++)
                            {
                                // Get the time-series for this row
                                if (v < jArr.Count)
                                {
                                    // In horizontal mode the script appends a list for every row,
                                    // so each element is an array; its items may be numbers, ""
                                    // for short rows, or "Error".
                                    var seriesArr = (JArray)jArr[v];
                                    // Iterate through time steps (Periods)
                                    for (int t = 0; t < forecastWidth; t++)
                                    {
                                        if (t < seriesArr.Count)
                                        {
                                            // ToObject converts the JSON value into a plain double
                                            // or string, which COM can marshal into a cell.
                                            outArray[v, t] = seriesArr[t].ToObject<object>();
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Vertical: forecastToken is a single list of predictions
                            var flatArr = (JArray)forecastToken;
                            for (int t = 0; t < forecastCount; t++)
                            {
                                if (t < flatArr.Count)
                                {
                                    // The vertical forecast is a flat list of rounded numbers,
                                    // placed down column 0.
                                    outArray[t, 0] = flatArr[t].ToObject<object>();
                                }
                            }
                        }

                        bool forecastTargetEmpty = true;
                        // Any exception from PrepareAccess is treated as an occupied target.
                        try { _overwriteProtection.PrepareAccess(targetRange, false); }
                        catch { forecastTargetEmpty = false; }

                        if (!forecastTargetEmpty)
                        {
                            writeResult = $"Error: Target range {targetRange.Address[Type.Missing, Type.Missing]} is not empty. Execution halted to prevent overwrite.";
                            // Leaving here still runs the finally block, and nothing is written.
                            return;
                        }

                        // The whole block is written in one Value2 assignment rather than cell by
                        // cell.
                        targetRange.Value2 = outArray;

                        writeResult = $"Forecast data written to {targetRange.Address[Type.Missing, Type.Missing]} ({orientation} extension).";

                        // Highlight Range
                        targetRange.Select();
                    }
                    catch (Exception ex)
                    {
                        // Failures such as a bad address or no open workbook are returned as text
                        // instead of being thrown to the caller.
                        writeResult = "Error writing to sheet: " + ex.Message;
                    }
                    finally
                    {
                        // Releases whichever of the four held COM references were obtained before
                        // any failure.
                        if (targetRange != null) Marshal.ReleaseComObject(targetRange);
                        if (startRange != null) Marshal.ReleaseComObject(startRange);
                        if (ws != null) Marshal.ReleaseComObject(ws);
                        if (wb != null) Marshal.ReleaseComObject(wb);
                    }
                }));
                // With writing enabled, the caller receives the status message, not the forecast
                // numbers.
                return writeResult;
            }

            // Only reached when write_to_sheet is false; this is the script's JSON verbatim.
            return result;
        }
    }
}
