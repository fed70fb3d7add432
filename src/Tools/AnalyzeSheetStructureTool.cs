/*
 * Reports, as indented JSON, where a table probably sits on the active Excel sheet: its header
 * row, its first data row and the used-range address. All Excel access runs inside
 * GlobalsHelper.RunOnUIThread on a block of at most scan_rows rows by 26 columns, taken from the
 * top-left of the used range. The header is the scanned row whose filled cells hold the highest
 * share of text.
 */
using System;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.Tools
{
    public class AnalyzeSheetStructureTool : IToolExecutor
    {
        public string Name => "analyze_sheet_structure";
        public string Description => "Analyzes the active sheet to identify Headers, Data blocks, and Label columns automatically.";
        
        public string Schema => @"{
            ""type"": ""object"",
            ""properties"": {
                ""scan_rows"": { ""type"": ""integer"", ""description"": ""Number of top rows to scan (default 20)."" }
            }
        }";

        /// <summary>
        /// The JSON is written to result inside the UI-thread delegate and returned after
        /// RunOnUIThread comes back. An exception there, such as no active workbook, faults the
        /// returned task.
        /// </summary>
        public Task<string> ExecuteAsync(string arguments)
        {
            return Task.Run(() =>
            {
                dynamic args = JsonConvert.DeserializeObject(arguments);
                int scanRows = args?.scan_rows != null ? (int)args.scan_rows : 20;

                string result = "";
                GlobalsHelper.RunOnUIThread(() =>
                {
                    Excel.Workbook wb = null;
                    Excel.Worksheet ws = null;
                    Excel.Range used = null;

                    try 
                    {
                        wb = Globals.ThisAddIn.Application.ActiveWorkbook;
                        if (wb == null) throw new Exception("No active workbook.");
                        
                        ws = wb.ActiveSheet as Excel.Worksheet;
                        used = ws.UsedRange;
                        int rows = Math.Min(used.Rows.Count, scanRows);
                        // Only the first 26 columns of the used range are read, counted from its
                        // own left edge rather than from column A.
                        int cols = Math.Min(used.Columns.Count, 26);

                        // Value2 gives a 1-based array, so the loops index from 1. Numbers and
                        // dates arrive as doubles, so only text cells count as strings.
                        object[,] values = (object[,])used.Resize[rows, cols].Value2;
                        
                        var summary = new System.Collections.Generic.Dictionary<string, string>();
                        
                        // Find header row (simple heuristic: pick row with most strings)
                        int bestHeaderRow = -1;
                        double maxStringDensity = -1;

                        for(int r=1; r<=rows; r++)
                        {
                            int strings = 0;
                            int nonEmpty = 0;
                            for(int c=1; c<=cols; c++)
                            {
                                var val = values[r, c];
                                if(val != null)
                                {
                                    nonEmpty++;
                                    if(val is string) strings++;
                                }
                            }
                            if(nonEmpty > 0)
                            {
                                double density = (double)strings / nonEmpty;
                                // The strict comparison keeps the earliest row on ties, and a row
                                // with a single filled cell never qualifies. Example: 4 text cells
                                // out of 5 filled scores 0.8 and beats a later row scoring 0.75.
                                if(density > maxStringDensity && nonEmpty > 1)
                                {
                                    maxStringDensity = density;
                                    bestHeaderRow = r;
                                }
                            }
                        }

                        if (bestHeaderRow != -1)
                        {
                            // Turns a position inside the used range into a sheet row. If the used
                            // range starts at row 3 and bestHeaderRow is 2, the result is "4:4"
                            // and data_start_row is 5.
                            int sheetHeaderRow = bestHeaderRow + used.Row - 1;
                            summary["headers"] = $"{sheetHeaderRow}:{sheetHeaderRow}";
                            // Data starts after headers
                            summary["data_start_row"] = (sheetHeaderRow + 1).ToString(); 
                        }
                        else
                        {
                            summary["headers"] = "Unknown";
                            summary["data_start_row"] = "1"; 
                        }
                        
                        summary["used_range"] = used.get_Address();
                        
                        result = JsonConvert.SerializeObject(summary, Formatting.Indented);
                    }
                    finally
                    {
                        if(used != null) Marshal.ReleaseComObject(used);
                        if(ws != null) Marshal.ReleaseComObject(ws);
                        if(wb != null) Marshal.ReleaseComObject(wb);
                    }
                });
                return result;
            });
        }
    }
}
