/*
 * Writes a JSON block of values or formulas into the active sheet, starting at a given cell.
 * ExecuteAsync parses the arguments into a loose dictionary and converts data into a rectangular
 * object[,]. On the UI thread it then resizes the start cell to that shape and lets the
 * overwrite-protection service examine the target. Finally it assigns the whole array in one
 * Value2 write. The response is a small JSON object carrying the status string.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    /// <summary>
    /// Arguments for writing grid data.
    /// <param name="start_cell">Top-left cell reference.</param>
    /// <param name="data">2D array of values/formulas (JSON).</param>
    /// </summary>
    public class WriteArguments
    {
        /// <summary>
        /// Top-left cell reference.
        /// </summary>
        public string start_cell { get; set; }
        /// <summary>
        /// 2D array of values/formulas (JSON).
        /// </summary>
        public object[][] data { get; set; } // JSON usually comes as arrays/objects
        
        /// <summary>
        /// If true, resize columns to fit content after writing.
        /// </summary>
        public bool auto_fit { get; set; }
        /// <summary>
        /// If true, allow overwriting existing data.
        /// </summary>
        public bool force_overwrite { get; set; }
    }

    /// <summary>
    /// Tool for writing data to the Excel grid.
    /// </summary>
    public class WriteGridDataTool : IToolExecutor
    {
        /// <summary>
        /// Set once in the constructor. When no service is given, a default
        /// OverwriteProtectionService is created, so the field is never null.
        /// </summary>
        private readonly Core.IOverwriteProtectionService _overwriteProtection;

        public WriteGridDataTool(Core.IOverwriteProtectionService overwriteProtection = null)
        {
            _overwriteProtection = overwriteProtection ?? new Core.OverwriteProtectionService();
        }

        public string Name => "write_grid_data";
        public string Description => "Writes values or formulas to the Excel grid.";
        public string Schema => @"{
            ""type"": ""object"",
            ""properties"": {
                ""start_cell"": { ""type"": ""string"", ""description"": ""The top-left cell to start writing (e.g., 'B2').""},
                ""data"": { ""type"": ""array"", ""items"": { ""type"": ""array"", ""items"": { ""type"": ""string"" } } },
                ""auto_fit"": { ""type"": ""boolean""},
                ""force_overwrite"": { ""type"": ""boolean"", ""description"": ""Set to true to overwrite existing data.""}
            },
            ""required"": [""start_cell"", ""data""]
        }";

        public Task<string> ExecuteAsync(string arguments)
        {
            return Task.Run(() =>
            {
                // A loose dictionary keeps nested arrays as JArray tokens, which the shape
                // handling below inspects. start_cell and data are indexed directly, so a missing
                // one throws KeyNotFoundException.
                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(arguments);
                string startCell = dict["start_cell"].ToString();
                // Booleans arrive as bool, whose ToString gives "True" or "False", and bool.Parse
                // accepts either. An absent key means false.
                bool autoFit = dict.ContainsKey("auto_fit") && bool.Parse(dict["auto_fit"].ToString());
                
                // 0. Extract force_overwrite
                bool forceOverwrite = dict.ContainsKey("force_overwrite") && bool.Parse(dict["force_overwrite"].ToString());

                // More robust deserialization for multi-dimensional arrays from JSON
                var dataToken = dict["data"];
                object[,] finalData = null;

                // An empty array, or data that is not an array, leaves finalData null and leads to
                // the error return below.
                if (dataToken is JArray jagArray && jagArray.Count > 0)
                {
                    if (jagArray[0] is JArray)
                    {
                        // Proper 2D array: [ [r1c1, r1c2], [r2c1, r2c2] ]
                        int rows = jagArray.Count;
                        // The first row fixes the column count. Shorter rows leave trailing slots
                        // null and longer rows are cut: [[1,2,3],[4]] becomes 2 by 3, with row two
                        // as 4, null, null.
                        int cols = ((JArray)jagArray[0]).Count;
                        finalData = new object[rows, cols];
                        for (int r = 0; r < rows; r++)
                        {
                            JArray rowArr = (JArray)jagArray[r];
                            for (int c = 0; c < cols; c++)
                            {
                                if (c < rowArr.Count)
                                    finalData[r, c] = rowArr[c].ToObject<object>();
                            }
                        }
                    }
                    else
                    {
                        // Handle single row JSON array: [1, 2] -> {r1c1, r1c2}
                        int rows = 1;
                        // A flat array is treated as one row: [1, 2] becomes a 1 by 2 block.
                        int cols = jagArray.Count;
                        finalData = new object[rows, cols];
                        for (int c = 0; c < cols; c++)
                        {
                            finalData[0, c] = jagArray[c].ToObject<object>();
                        }
                    }
                }

                if (finalData == null) return "Error: No data provided.";

                // Nothing changes result after this line, so the response reports Success whenever
                // the UI delegate returns without an exception.
                string result = "Success";
                GlobalsHelper.RunOnUIThread(() =>
                {
                    Workbook workbook = null; Worksheet worksheet = null; Range topLeft = null; Range target = null;
                    try
                    {
                        workbook = (Workbook)Globals.ThisAddIn.Application.ActiveWorkbook;
                        if (workbook == null) throw new Exception("No active workbook.");

                        // start_cell is always resolved on the active sheet.
                        worksheet = (Worksheet)workbook.ActiveSheet;
                        topLeft = worksheet.get_Range(startCell);
                        
                        
                        int rows = finalData.GetLength(0);
                        int cols = finalData.GetLength(1);
                        
                        // Resize grows the start cell to the data's shape: B2 with a 2 by 3 block
                        // targets B2:D3. PrepareAccess then receives exactly this block before any
                        // value is assigned.
                        target = topLeft.get_Resize(rows, cols);
                        
                        // 1. Prepare the access
                        _overwriteProtection.PrepareAccess(target, forceOverwrite);

                        // 2. Perform the write
                        target.Value2 = finalData;

                        // AutoFit runs after the write, so the column widths reflect the new
                        // values.
                        if (autoFit)
                        {
                            target.Columns.AutoFit();
                        }
                    }
                    finally
                    {
                        // COM references are released in the reverse order of acquisition, whether
                        // or not the try completed.
                        if (target != null) Marshal.ReleaseComObject(target);
                        if (topLeft != null) Marshal.ReleaseComObject(topLeft);
                        if (worksheet != null) Marshal.ReleaseComObject(worksheet);
                        if (workbook != null) Marshal.ReleaseComObject(workbook);
                    }
                });
                
                var response = new
                {
                    status = result
                };
                return JsonConvert.SerializeObject(response);
            });
        }
    }
}
