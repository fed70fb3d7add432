/*
 * Writes one formula or value into a start cell on the active sheet and lets Excel's AutoFill copy
 * it across a larger range, adjusting relative references as it goes. Arguments are parsed on a
 * worker thread, and the COM work runs through GlobalsHelper.RunOnUIThread. The
 * overwrite-protection service is consulted on the whole fill range before anything is written.
 * Each COM object obtained is released in the finally block.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    public class SmartFillTool : IToolExecutor
    {
        private readonly IOverwriteProtectionService _overwriteProtection;

        /// <summary>
        /// Omitting the service, as a parameterless construction does, builds a default
        /// OverwriteProtectionService, so every tool instance holds one.
        /// </summary>
        public SmartFillTool(IOverwriteProtectionService overwriteProtection = null)
        {
            _overwriteProtection = overwriteProtection ?? new OverwriteProtectionService();
        }

        public string Name => "smart_fill_down";
        public string Description => "Writes a formula to a cell and fills it down to a target range. Efficient for large columns.";

        public string Schema => @"{
            ""type"": ""object"",
            ""properties"": {
                ""start_cell"": { ""type"": ""string"", ""description"": ""The cell to write the initial formula (e.g. 'C2')."" },
                ""formula"": { ""type"": ""string"", ""description"": ""The formula (starting with =) or value to write."" },
                ""fill_range"": { ""type"": ""string"", ""description"": ""The total range to fill including start_cell (e.g. 'C2:C100')."" }
            },
            ""required"": [""start_cell"", ""formula"", ""fill_range""]
        }";

        public async Task<string> ExecuteAsync(string arguments)
        {
            return await Task.Run(() => 
            {
                dynamic input = JsonConvert.DeserializeObject<dynamic>(arguments);
                string startCell = input.start_cell;
                string formula = input.formula;
                string fillRangeAddr = input.fill_range;

                GlobalsHelper.RunOnUIThread(() => {
                    dynamic wb = null, sheet = null, startRange = null, fillRange = null;
                    try
                    {
                        wb = Globals.ThisAddIn.Application.ActiveWorkbook;
                        if (wb == null)
                        {
                            throw new Exception("No active workbook.");
                        }

                        sheet = wb.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        startRange = sheet.Range[startCell];
                        fillRange = sheet.Range[fillRangeAddr];

                        // This is called before the write, so a throw here leaves the start cell
                        // untouched. Both addresses resolve on the active sheet.
                        _overwriteProtection.PrepareAccess(fillRange, false);

                        // Write formula to start
                        startRange.Formula = formula;

                        // Excel-level fill is significantly faster than individual cell writes
                        // XlAutoFillType.xlFillDefault = 0
                        startRange.AutoFill(fillRange, Microsoft.Office.Interop.Excel.XlAutoFillType.xlFillDefault);
                    }
                    finally
                    {
                        if (fillRange != null) Marshal.ReleaseComObject(fillRange);
                        if (startRange != null) Marshal.ReleaseComObject(startRange);
                        if (sheet != null) Marshal.ReleaseComObject(sheet);
                        if (wb != null) Marshal.ReleaseComObject(wb);
                    }
                });

                // The status only signals that the UI-thread work finished without throwing; it
                // carries no count of filled cells.
                return JsonConvert.SerializeObject(new { status = "Success" });
            });
        }
    }
}
