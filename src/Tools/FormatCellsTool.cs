/*
 * Applies formatting properties from a JSON argument object to an Excel range. ExecuteAsync parses
 * the arguments on a thread-pool task, then does all Excel object access inside
 * GlobalsHelper.RunOnUIThread, storing the outcome in a captured string that the task returns once
 * that call returns. Each property present in the arguments is applied independently and counted,
 * with ParseHexColor turning hex strings into colors and ApplyBorders mapping border keywords to
 * Excel border settings. Errors inside the callback are reported as text, and the range and
 * worksheet COM references are released in its finally block.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Tools
{
    public class FormatCellsTool : IToolExecutor
    {
        public string Name => "format_cells";
        public string Description => "Formats cells in Excel: bold, italic, font color, background color, borders, number format, alignment, font size. Use for styling requests like 'make headers bold', 'color this red', 'format as currency', 'add borders'.";

        public string Schema => @"{
            ""type"": ""object"",
            ""properties"": {
                ""range"": { ""type"": ""string"", ""description"": ""A1-style range to format (e.g. 'A1:D1', 'B2:B100'). If omitted, formats current selection."" },
                ""bold"": { ""type"": ""boolean"", ""description"": ""Set font bold."" },
                ""italic"": { ""type"": ""boolean"", ""description"": ""Set font italic."" },
                ""font_color"": { ""type"": ""string"", ""description"": ""Font color as hex (e.g. '#FF0000' for red, '#FFFFFF' for white)."" },
                ""background_color"": { ""type"": ""string"", ""description"": ""Cell background/fill color as hex (e.g. '#FFFF00' for yellow, '#10253F' for navy)."" },
                ""font_size"": { ""type"": ""number"", ""description"": ""Font size in points (e.g. 12, 14, 18)."" },
                ""font_name"": { ""type"": ""string"", ""description"": ""Font name (e.g. 'Arial', 'Calibri', 'Segoe UI')."" },
                ""number_format"": { ""type"": ""string"", ""description"": ""Excel number format string (e.g. '#,##0.00', '$#,##0', '0.0%', 'mm/dd/yyyy')."" },
                ""horizontal_alignment"": { ""type"": ""string"", ""description"": ""Horizontal alignment: 'left', 'center', 'right'."" },
                ""borders"": { ""type"": ""string"", ""description"": ""Border style: 'all' (all borders), 'outline' (outside only), 'bottom' (bottom only), 'none' (remove)."" },
                ""wrap_text"": { ""type"": ""boolean"", ""description"": ""Enable text wrapping."" },
                ""merge"": { ""type"": ""boolean"", ""description"": ""Merge the cells in the range."" },
                ""autofit"": { ""type"": ""boolean"", ""description"": ""Auto-fit column widths."" }
            },
            ""required"": []
        }";

        public Task<string> ExecuteAsync(string arguments)
        {
            return Task.Run(() =>
            {
                // Parsing sits outside the callback's try block, so malformed JSON faults the
                // returned task instead of producing an error string.
                JObject args = JObject.Parse(arguments);
                string rangeAddr = args["range"]?.ToString();

                // Written only by the UI callback; the outer lambda returns whatever it holds
                // after RunOnUIThread returns.
                string result = "";
                Core.GlobalsHelper.RunOnUIThread(() =>
                {
                    Application app = null;
                    Worksheet ws = null;
                    Range range = null;

                    try
                    {
                        app = Globals.ThisAddIn.Application;
                        ws = app.ActiveSheet as Worksheet;

                        if (!string.IsNullOrEmpty(rangeAddr))
                        {
                            // A sheet-qualified address such as 'Sheet2!A1:B3' is resolved through
                            // the Application, while a bare address such as 'A1:D1' is resolved
                            // against the active sheet.
                            if (rangeAddr.Contains("!"))
                                range = app.get_Range(rangeAddr);
                            else
                                range = ws.get_Range(rangeAddr);
                        }
                        else
                        {
                            // The cast yields null when the selection is not a cell range, for
                            // example a shape, which leads to the error just below.
                            range = app.Selection as Range;
                        }

                        if (range == null)
                        {
                            result = "Error: No valid range specified or selected.";
                            return;
                        }

                        // Counts properties supplied, not cells changed:
                        // {"bold":true,"font_size":12} on A1:D1 reports 2.
                        int formatsApplied = 0;

                        if (args["bold"] != null) { range.Font.Bold = args["bold"].ToObject<bool>(); formatsApplied++; }
                        if (args["italic"] != null) { range.Font.Italic = args["italic"].ToObject<bool>(); formatsApplied++; }

                        if (args["font_color"] != null)
                        {
                            // ColorTranslator.ToOle produces the BGR-ordered integer that Excel's
                            // Color property expects, so '#FF0000' becomes 255 (0x0000FF).
                            Color fc = ParseHexColor(args["font_color"].ToString());
                            range.Font.Color = System.Drawing.ColorTranslator.ToOle(fc);
                            formatsApplied++;
                        }

                        if (args["background_color"] != null)
                        {
                            Color bg = ParseHexColor(args["background_color"].ToString());
                            range.Interior.Color = System.Drawing.ColorTranslator.ToOle(bg);
                            formatsApplied++;
                        }

                        if (args["font_size"] != null) { range.Font.Size = args["font_size"].ToObject<double>(); formatsApplied++; }
                        if (args["font_name"] != null) { range.Font.Name = args["font_name"].ToString(); formatsApplied++; }
                        if (args["number_format"] != null) { range.NumberFormat = args["number_format"].ToString(); formatsApplied++; }

                        if (args["horizontal_alignment"] != null)
                        {
                            string align = args["horizontal_alignment"].ToString().ToLower();
                            // A value other than left, center or right matches no case and leaves
                            // alignment unchanged; the counter below still increments because it
                            // sits outside the switch.
                            switch (align)
                            {
                                case "left": range.HorizontalAlignment = XlHAlign.xlHAlignLeft; break;
                                case "center": range.HorizontalAlignment = XlHAlign.xlHAlignCenter; break;
                                case "right": range.HorizontalAlignment = XlHAlign.xlHAlignRight; break;
                            }
                            formatsApplied++;
                        }

                        if (args["borders"] != null)
                        {
                            string border = args["borders"].ToString().ToLower();
                            ApplyBorders(range, border);
                            formatsApplied++;
                        }

                        if (args["wrap_text"] != null) { range.WrapText = args["wrap_text"].ToObject<bool>(); formatsApplied++; }
                        // merge true merges the range and merge false unmerges it; either one
                        // counts as a single change.
                        if (args["merge"] != null && args["merge"].ToObject<bool>()) { range.Merge(); formatsApplied++; }
                        else if (args["merge"] != null) { range.UnMerge(); formatsApplied++; }

                        // Unlike merge, autofit false does nothing and is not counted.
                        if (args["autofit"] != null && args["autofit"].ToObject<bool>()) { range.Columns.AutoFit(); formatsApplied++; }

                        // get_Address returns an absolute reference, so a range on A1:D1 is
                        // reported as $A$1:$D$1.
                        result = $"Applied {formatsApplied} formatting change(s) to {range.get_Address(ReferenceStyle: XlReferenceStyle.xlA1)}.";
                    }
                    catch (Exception ex)
                    {
                        result = $"Error formatting cells: {ex.Message}";
                    }
                    finally
                    {
                        // The finally block runs on success, error and the early return above, so
                        // the range and worksheet references obtained in this callback are
                        // released on each of those paths.
                        if (range != null) Marshal.ReleaseComObject(range);
                        if (ws != null) Marshal.ReleaseComObject(ws);
                    }
                });

                return result;
            });
        }

        /// <summary>
        /// Strips any number of leading '#' characters and accepts exactly six hex digits:
        /// '#10253F' gives R=16, G=37, B=63. Any other length returns black; six characters that
        /// are not all hex digits throw a FormatException, which the caller's catch reports as an
        /// error string.
        /// </summary>
        private Color ParseHexColor(string hex)
        {
            hex = hex.TrimStart('#');
            if (hex.Length == 6)
            {
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                return Color.FromArgb(r, g, b);
            }
            return Color.Black;
        }

        /// <summary>
        /// The style arrives already lowercased. 'all' sets every border in the range's Borders
        /// collection, including the inside lines, 'outline' draws only the perimeter in the
        /// automatic color, 'bottom' changes only the bottom edge and leaves the others as they
        /// were, and 'none' clears the line style; any other value changes nothing.
        /// </summary>
        private void ApplyBorders(Range range, string style)
        {
            switch (style)
            {
                case "all":
                    range.Borders.LineStyle = XlLineStyle.xlContinuous;
                    range.Borders.Weight = XlBorderWeight.xlThin;
                    break;
                case "outline":
                    range.BorderAround2(XlLineStyle.xlContinuous, XlBorderWeight.xlThin, XlColorIndex.xlColorIndexAutomatic);
                    break;
                case "bottom":
                    range.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = XlLineStyle.xlContinuous;
                    range.Borders[XlBordersIndex.xlEdgeBottom].Weight = XlBorderWeight.xlThin;
                    break;
                case "none":
                    range.Borders.LineStyle = XlLineStyle.xlLineStyleNone;
                    break;
            }
        }
    }
}
