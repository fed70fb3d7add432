/*
 * Applies one of a few fixed fill, font and border styles to a range on the active sheet of
 * Excel's active workbook. ExecuteAsync parses the arguments on a worker thread and then hands the
 * COM work to GlobalsHelper.RunOnUIThread. There the range is resolved, colored by the style name
 * and given thin continuous borders, and each COM object obtained is released in a finally block.
 * A success status is serialized only after RunOnUIThread returns without throwing.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    public class SemanticFormatTool : IToolExecutor
    {
        public string Name => "semantic_format";
        public string Description => "Applies professional formatting based on semantic meaning (e.g. Header, Warning, Good).";

        public string Schema => @"{
            ""type"": ""object"",
            ""properties"": {
                ""range"": { ""type"": ""string"", ""description"": ""Target range (e.g. 'A1:D1')."" },
                ""style"": { ""type"": ""string"", ""enum"": [""header"", ""warning"", ""success"", ""neutral"", ""input""], ""description"": ""The semantic style to apply."" }
            },
            ""required"": [""range"", ""style""]
        }";

        public async Task<string> ExecuteAsync(string arguments)
        {
            return await Task.Run(() => 
            {
                dynamic input = JsonConvert.DeserializeObject<dynamic>(arguments);
                string rangeAddr = input.range;
                // The style_tag property wins when present. A request with neither property leaves
                // style null, and the ToLower call below then throws.
                string style = input.style_tag ?? input.style; // Handle variations

                GlobalsHelper.RunOnUIThread(() => {
                    dynamic wb = null, sheet = null, range = null;
                    try
                    {
                        wb = Globals.ThisAddIn.Application.ActiveWorkbook;
                        if (wb == null)
                        {
                            throw new Exception("No active workbook.");
                        }

                        sheet = wb.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        // The address resolves against the active sheet, so an unqualified 'A1:D1'
                        // targets whichever sheet is active when this UI-thread work runs.
                        range = sheet.Range[rangeAddr];

                        // Semantic Color Mapping (COM Ole format)
                        int White = ColorTranslator.ToOle(Color.White);
                        int Black = ColorTranslator.ToOle(Color.Black);
                        int DarkSlate = ColorTranslator.ToOle(Color.FromArgb(51, 63, 80));

                        // Warning
                        int ErrorRed = ColorTranslator.ToOle(Color.FromArgb(255, 199, 206));
                        int ErrorText = ColorTranslator.ToOle(Color.FromArgb(156, 0, 6));

                        // Success
                        int Green = ColorTranslator.ToOle(Color.FromArgb(198, 239, 206));
                        int GreenText = ColorTranslator.ToOle(Color.FromArgb(0, 97, 0));

                        // Input
                        int YellowInput = ColorTranslator.ToOle(Color.FromArgb(255, 255, 204));

                        // Matching ignores case, and any unlisted name falls through to the
                        // neutral branch. Only header and neutral set Bold, so warning, success
                        // and input keep whatever bold state the cells already had.
                        switch (style.ToLower())
                        {
                            case "header":
                                range.Interior.Color = DarkSlate;
                                range.Font.Color = White;
                                range.Font.Bold = true;
                                break;
                            case "warning":
                                range.Interior.Color = ErrorRed;
                                range.Font.Color = ErrorText;
                                break;
                            case "success":
                                range.Interior.Color = Green;
                                range.Font.Color = GreenText;
                                break;
                            case "input":
                                range.Interior.Color = YellowInput;
                                range.Font.Color = ColorTranslator.ToOle(Color.Blue);
                                break;
                            case "neutral":
                            default:
                                // Reset or default
                                range.Interior.ColorIndex = 0; // No Fill
                                range.Font.Color = Black;
                                range.Font.Bold = false;
                                break;
                        }

                        // Apply basic borders for structural clarity
                        range.Borders.LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
                        range.Borders.Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
                    }
                    finally
                    {
                        // COM-specific cleanup
                        if (range != null) Marshal.ReleaseComObject(range);
                        if (sheet != null) Marshal.ReleaseComObject(sheet);
                        if (wb != null) Marshal.ReleaseComObject(wb);
                    }
                });

                return JsonConvert.SerializeObject(new { status = "Success" });
            });
        }
    }
}
