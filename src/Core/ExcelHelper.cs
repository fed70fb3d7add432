using System;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace Captain_EPM_Addin.Core
{
    public static class ExcelHelper
    {
        /// <summary>
        /// Writes the block (first row bold, as a header) to a new sheet after the active one, in a
        /// new workbook when none is open. Names are cut to Excel's 31 characters; on a clash the
        /// base is cut to 28 and " (n)" is added. Safe to call from any thread.
        /// </summary>
        public static void WriteDataToNewSheet(object[,] data, string sheetName)
        {
            GlobalsHelper.RunOnUIThread(() =>
            {
                Excel.Application app = Globals.ThisAddIn.Application;
                Excel.Workbook wb = app.ActiveWorkbook ?? app.Workbooks.Add();
                Excel.Worksheet ws = (Excel.Worksheet)wb.Worksheets.Add(After: wb.ActiveSheet);

                if (sheetName.Length > 31) sheetName = sheetName.Substring(0, 31);
                string name = sheetName;
                int suffix = 1;
                while (wb.Worksheets.Cast<Excel.Worksheet>().Any(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    name = $"{sheetName.Substring(0, Math.Min(sheetName.Length, 28))} ({suffix++})";
                ws.Name = name;

                int rows = data.GetLength(0), cols = data.GetLength(1);
                if (rows > 0 && cols > 0)
                {
                    ws.get_Range(ws.Cells[1, 1], ws.Cells[rows, cols]).Value2 = data;
                    ws.get_Range(ws.Cells[1, 1], ws.Cells[1, cols]).Font.Bold = true;
                    ws.Columns.AutoFit();
                }
                ws.Activate();
            });
        }

        /// <summary>
        /// The selection as a "# Selection: Sheet!Address" line followed by one tab-separated line
        /// per row (tabs and line breaks inside values become spaces), or "No cells selected."
        /// when the selection is not a range or none of its cells holds a value.
        /// </summary>
        public static string GetSelectionAsText()
        {
            string text = null;
            GlobalsHelper.RunOnUIThread(() =>
            {
                var sel = Globals.ThisAddIn.Application.Selection as Excel.Range;
                if (sel == null) { text = "No cells selected."; return; }

                var sb = new StringBuilder();
                sb.AppendLine($"# Selection: {sel.Worksheet.Name}!{sel.Address[Type.Missing, Type.Missing]}");
                object value = sel.Value2;
                var values = value is object[,] all ? all.Cast<object>() : new[] { value };
                if (values.All(v => string.IsNullOrEmpty(v?.ToString()))) { text = "No cells selected."; return; }
                if (value is object[,] grid)
                {
                    for (int r = grid.GetLowerBound(0); r <= grid.GetUpperBound(0); r++)
                        sb.AppendLine(string.Join("\t", Enumerable.Range(grid.GetLowerBound(1), grid.GetLength(1)).Select(c => Cell(grid[r, c]))));
                }
                else sb.AppendLine(Cell(value));
                text = sb.ToString();
            });
            return text;
        }

        private static string Cell(object val)
        {
            if (val is double d) return d.ToString("G");
            return (val?.ToString() ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}
