/*
 * Reads the current Excel selection on the UI thread and returns it as text. The text is a "#
 * Selection:" header with sheet, address and size, followed by one line per row of tab-separated
 * values. A single cell is written directly, and a larger block is walked through its Value2
 * array. A selection that is not a range yields an error line instead.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    public class GetSelectionTool : IToolExecutor
    {
        public string Name => "get_selection";
        public string Description => "Gets the current user selection in Excel — returns the selected range address, sheet name, and data as compact TSV. Use this when the user says 'this data', 'selected cells', 'analyze this', or refers to data without specifying a range.";
        public string Schema => @"{
            ""type"": ""object"",
            ""properties"": {},
            ""required"": []
        }";

        public Task<string> ExecuteAsync(string arguments)
        {
            // The work runs inside a UI-thread callback, with the result passed out through the
            // captured tsvResult.
            return Task.Run(() =>
            {
                string tsvResult = null;
                GlobalsHelper.RunOnUIThread(() =>
                {
                    Excel.Range sel = null;
                    Excel.Worksheet sheet = null;
                    try
                    {
                        // Selecting a chart or shape makes the cast null, which is reported as no
                        // selection.
                        sel = Globals.ThisAddIn.Application.Selection as Excel.Range;
                        if (sel == null)
                        {
                            tsvResult = "Error: No range is selected.";
                            return;
                        }

                        sheet = sel.Worksheet;
                        string sheetName = sheet.Name;
                        // Address with both arguments omitted yields Excel's default absolute A1
                        // form, e.g. $A$1:$C$4.
                        string address = sel.Address[Type.Missing, Type.Missing];
                        int rowCount = sel.Rows.Count;
                        int colCount = sel.Columns.Count;

                        // Build header
                        var sb = new StringBuilder();
                        sb.AppendLine($"# Selection: {sheetName}!{address} ({rowCount}r x {colCount}c)");

                        // Extract values as TSV
                        if (Convert.ToInt64(sel.Cells.CountLarge) == 1)
                        {
                            // Single cell
                            sb.AppendLine(sel.Value2?.ToString() ?? "");
                        }
                        else
                        {
                            // For several cells Value2 is a 2-D array; any other result is
                            // reported as an empty selection.
                            var data = sel.Value2 as object[,];
                            if (data == null)
                            {
                                sb.AppendLine("Empty selection");
                            }
                            else
                            {
                                // Excel's Value2 arrays are 1-based, so both loops run from 1 to
                                // the length.
                                int rows = data.GetLength(0);
                                int cols = data.GetLength(1);
                                for (int r = 1; r <= rows; r++)
                                {
                                    for (int c = 1; c <= cols; c++)
                                    {
                                        // Tabs go only between columns, so a three-column row has
                                        // exactly two tabs.
                                        if (c > 1) sb.Append('\t');
                                        object val = data[r, c];
                                        if (val == null)
                                            sb.Append("");
                                        else if (val is double d)
                                            sb.Append(d.ToString("G"));
                                        else
                                        {
                                            // Embedded tabs and line breaks become spaces so that
                                            // each sheet row stays one TSV line with its column
                                            // positions intact.
                                            string s = val.ToString();
                                            // Sanitize embedded tabs/newlines in string values
                                            if (s.IndexOfAny(new[] { '\t', '\n', '\r' }) >= 0)
                                                s = s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
                                            sb.Append(s);
                                        }
                                    }
                                    sb.AppendLine();
                                }
                            }
                        }

                        tsvResult = sb.ToString();
                    }
                    finally
                    {
                        // Releases the selection and the worksheet obtained from it, including
                        // after an early return or an exception.
                        if (sheet != null) Marshal.ReleaseComObject(sheet);
                        if (sel != null) Marshal.ReleaseComObject(sel);
                    }
                });
                return tsvResult;
            });
        }
    }
}
