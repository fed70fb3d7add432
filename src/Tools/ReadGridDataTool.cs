/*
 * Reads an Excel range on the UI thread and returns it as compact tab-separated text. ExecuteAsync
 * splits an optional sheet prefix off the address, resolves the sheet and clips the request to the
 * sheet's used range. It then writes either a full grid or a cell-by-cell listing, depending on
 * how full the block is. FormatValue keeps each value on one line without tabs, and
 * GetExcelColumnName turns column numbers into letters for the listing. The text built in the
 * UI-thread delegate is passed through AppPathManager.ProtectPayload before being returned.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    /// <summary>
    /// Arguments for reading grid data.
    /// </summary>
    public class Arguments
    {
        /// <summary>
        /// A1-style range, optionally with a sheet name ("Sheet1!A1:D10").
        /// </summary>
        public string address { get; set; }
    }

    /// <summary>
    /// Tool for reading data from the Excel grid.
    /// </summary>
    public class ReadGridDataTool : IToolExecutor
    {
        public string Name => "read_grid_data";

        public string Description => "Reads data from the Excel grid as compact TSV (tab-separated values). Returns cell values from a specified range. Use 'Sheet1!A1:D10' to specify a sheet, or just 'A1:D10' for the active sheet. Use 'A:A' for entire columns.";

        public string Schema => @"{
            ""type"": ""object"",
            ""properties"": {
                ""address"": { ""type"": ""string"", ""description"": ""The A1-style range to read (e.g., 'Sheet1!A1:D10').""},
                ""read_mode"": { ""type"": ""string"", ""enum"": [""values"", ""formulas"", ""display_text""], ""description"": ""Type of data to extract.""}
            },
            ""required"": [""address""]
        }";

        public Task<string> ExecuteAsync(string arguments)
        {
            return Task.Run(() =>
            {
                // 1. Deserialize args
                var args = JsonConvert.DeserializeObject<Arguments>(arguments);
                // Set inside the UI-thread delegate. On an early return it holds the short status
                // text assigned there.
                string tsvResult = null;

                GlobalsHelper.RunOnUIThread(() =>
                {
                    Workbook workbook = null;
                    Range range = null;
                    Worksheet sheetObj = null;

                    try
                    {
                        workbook = (Workbook)Globals.ThisAddIn.Application.ActiveWorkbook;
                        if (workbook == null) throw new Exception("No active workbook.");

                        // Parse Sheet Name from Address (e.g., "Sheet1!A1:B2")
                        string sheetName = null;
                        string rangeRef = args.address;

                        // Only the first two pieces of the split are used: 'Sheet1!A1:B2' gives
                        // sheet Sheet1 and reference A1:B2.
                        if (args.address.Contains("!"))
                        {
                            var parts = args.address.Split('!');
                            // Every single quote is removed, so 'My Sheet' becomes My Sheet, the
                            // plain name the Worksheets lookup matches.
                            sheetName = parts[0].Replace("'", ""); // Remove wrapping quotes if present
                            rangeRef = parts[1];
                        }

                        // Get explicit sheet or fallback to active
                        Worksheet targetSheet;
                        if (sheetName != null)
                        {
                            try
                            {
                                // Indexing Worksheets by an unknown name throws, and the catch
                                // turns that into a readable "not found" message.
                                targetSheet = (Worksheet)workbook.Worksheets[sheetName];
                            }
                            catch
                            {
                                throw new Exception($"Sheet '{sheetName}' not found.");
                            }
                        }
                        else
                        {
                            targetSheet = (Worksheet)workbook.ActiveSheet;
                        }

                        // Mark for cleanup
                        sheetObj = targetSheet;

                        Range requestedRange = targetSheet.get_Range(rangeRef);
                        Range usedRange = targetSheet.UsedRange;

                        // Intersecting with UsedRange clips requests such as A:A to the part of
                        // the sheet Excel tracks as used, so a whole-column read does not return
                        // every empty row. The trailing Type.Missing arguments fill the optional
                        // range slots of the interop call.
                        Range intersection = Globals.ThisAddIn.Application.Intersect(
                            requestedRange, usedRange,
                             Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                             Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                        // Intersect gives null when the request lies wholly outside the used
                        // range, for example Z100 on a sheet whose data ends at D20.
                        if (intersection == null)
                        {
                            tsvResult = "Range is empty.";
                            return;
                        }

                        range = intersection;

                        // A single cell's Value2 is a scalar rather than an array, so it is
                        // returned bare, without a header line.
                        if (range.Cells.Count == 1)
                        {
                            tsvResult = range.Value2?.ToString() ?? "";
                            return;
                        }

                        // For a multi-cell range Value2 is a 1-based object[,], which is why the
                        // loops below run from 1 up to each length inclusive.
                        object[,] values = range.Value2 as object[,];
                        if (values == null)
                        {
                            tsvResult = "Empty.";
                            return;
                        }

                        // 4. Optimized Formatter
                        int rows = values.GetLength(0);
                        int cols = values.GetLength(1);
                        int totalSlots = rows * cols;
                        int nonEmpty = 0;
                        for (int r = 1; r <= rows; r++)
                            for (int c = 1; c <= cols; c++)
                                if (values[r, c] != null && !string.IsNullOrEmpty(values[r, c].ToString()))
                                    nonEmpty++;

                        // Fewer than 30% non-empty cells selects the listing form. A 10 by 10
                        // block with 20 values gives 0.2 and is listed cell by cell, while 40
                        // values gives 0.4 and is printed as a grid. Cells holding an empty string
                        // count as empty.
                        bool isSparse = totalSlots > 0 && (double)nonEmpty / totalSlots < 0.3;

                        var sb = new StringBuilder();

                        if (isSparse)
                        {
                            sb.AppendLine($"# Sparse data from {range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing)} ({rows}r x {cols}c, {nonEmpty} values)");
                            sb.AppendLine("Cell\tValue");
                            // Row and Column give the sheet position of the block's top-left cell,
                            // so array index r,c maps to sheet row firstRow + r - 1 and column
                            // firstCol + c - 1. With the block starting at C5, values[1,1] is
                            // labelled C5.
                            int firstRow = range.Row;
                            int firstCol = range.Column;
                            for (int r = 1; r <= rows; r++)
                            {
                                for (int c = 1; c <= cols; c++)
                                {
                                    var val = values[r, c];
                                    if (val != null && !string.IsNullOrEmpty(val.ToString()))
                                    {
                                        string colLetter = GetExcelColumnName(firstCol + c - 1);
                                        sb.Append(colLetter);
                                        sb.Append(firstRow + r - 1);
                                        sb.Append('\t');
                                        sb.AppendLine(FormatValue(val));
                                    }
                                }
                            }
                        }
                        else
                        {
                            sb.AppendLine($"# Data from {range.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing)} ({rows}r x {cols}c)");
                            for (int r = 1; r <= rows; r++)
                            {
                                for (int c = 1; c <= cols; c++)
                                {
                                    // The grid keeps every slot and writes empty cells as empty
                                    // fields, so columns stay aligned from row to row.
                                    if (c > 1) sb.Append('\t');
                                    sb.Append(FormatValue(values[r, c]));
                                }
                                sb.AppendLine();
                            }
                        }

                        tsvResult = sb.ToString();
                    }
                    finally
                    {
                        // Runs on every path out of the try, including the early returns. It
                        // releases the intersected range, the sheet and the workbook references.
                        if (range != null) Marshal.ReleaseComObject(range);
                        if (sheetObj != null) Marshal.ReleaseComObject(sheetObj);
                        if (workbook != null) Marshal.ReleaseComObject(workbook);
                    }
                });

                // Every outcome, including the short status strings, goes through
                // AppPathManager.ProtectPayload rather than being returned directly.
                return AppPathManager.ProtectPayload(tsvResult, "GridExport", "tsv", 15000);
            });
        }

        /// <summary>
        /// Doubles are what Value2 uses for numbers and dates, and they are written with the
        /// general format. Other values have tabs and line breaks replaced by spaces, so one cell
        /// cannot split a row or add a column in the TSV.
        /// </summary>
        private static string FormatValue(object val)
        {
            if (val == null) return "";
            if (val is double d) return d.ToString("G"); 
            
            string s = val.ToString();
            if (s.IndexOfAny(new[] { '\t', '\n', '\r' }) >= 0)
                s = s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
            return s;
        }

        /// <summary>
        /// Converts a 1-based column number to letters, building from the last letter. 28 gives
        /// remainder 1 → B, then (28 - 1) / 26 = 1 gives A, so "AB". 26 gives Z and then 0, ending
        /// the loop. Zero or a negative number returns an empty string.
        /// </summary>
        private static string GetExcelColumnName(int columnNumber)
        {
            string columnName = "";
            while (columnNumber > 0)
            {
                int current = (columnNumber - 1) % 26;
                columnName = Convert.ToChar('A' + current) + columnName;
                columnNumber = (columnNumber - current) / 26;
            }
            return columnName;
        }
    }
}
