/*
 * Carries out one workbook change per call on the UI thread: adding, deleting or renaming a sheet,
 * or inserting or deleting a whole row or column. ExecuteAsync reads action, target_name, new_name
 * and index from the JSON and resolves the target worksheet. A switch on the lowercased action
 * then performs the change and sets a one-line result. Exceptions raised inside the delegate are
 * caught and returned as "Error: " text, and the result string is read only after the awaited Task
 * completes.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.Tools
{
    public class WorkbookStructureTool : IToolExecutor
    {
        public string Name => "workbook_structure";

        public string Description =>
            "Manipulate the workbook structure: create/delete/rename sheets, insert/delete rows or columns.";

        public string Schema => @"{
  ""type"": ""object"",
  ""properties"": {
    ""action"": { ""type"": ""string"", ""enum"": [""create_sheet"", ""delete_sheet"", ""rename_sheet"", ""insert_row"", ""delete_row"", ""insert_column"", ""delete_column""], ""description"": ""The action to perform."" },
    ""target_name"": { ""type"": ""string"", ""description"": ""Name of the sheet to act on. If omitted, uses active sheet."" },
    ""new_name"": { ""type"": ""string"", ""description"": ""New name for rename_sheet action."" },
    ""index"": { ""type"": ""integer"", ""description"": ""Row or Column number for insert/delete operations."" }
  },
  ""required"": [""action""]
}";

        public async Task<string> ExecuteAsync(string argsJson)
        {
            JObject args = JObject.Parse(argsJson);
            // Lowercasing makes the action match regardless of case. A missing action stays null
            // and reaches the default branch as "Unknown action: ".
            string action = args["action"]?.ToString().ToLower();
            string targetName = args["target_name"]?.ToString();
            string newName = args["new_name"]?.ToString();
            // index defaults to 1, so a row or column action without it works on the first row or
            // column. A non-integer value makes ToObject throw here, outside the try below, so it
            // is not turned into an Error message.
            int index = args["index"]?.ToObject<int>() ?? 1;

            string result = "";

            await Task.Run(() =>
            {
                GlobalsHelper.RunOnUIThread(() =>
                {
                    try
                    {
                        var app = Globals.ThisAddIn.Application;
                        var workbook = (Workbook)app.ActiveWorkbook;
                        Worksheet ws = null;

                        // Resolve Worksheet
                        if (!string.IsNullOrEmpty(targetName))
                        {
                            try
                            {
                                // Sheets also contains chart sheets, for which the as cast gives
                                // null. An unknown name throws and is swallowed, also leaving ws
                                // null; this is what lets create_sheet go ahead with a name that
                                // does not exist yet.
                                ws = workbook.Sheets[targetName] as Worksheet;
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            ws = workbook.ActiveSheet as Worksheet;
                        }

                        switch (action)
                        {
                            case "create_sheet":
                                // The name comes from new_name first and target_name second; with
                                // neither, Excel's default name stays. An invalid or duplicate
                                // name throws and is reported as an error after the sheet has
                                // already been added.
                                var newSheet = workbook.Sheets.Add() as Worksheet;
                                if (!string.IsNullOrEmpty(newName))
                                    newSheet.Name = newName;
                                else if (!string.IsNullOrEmpty(targetName))
                                    newSheet.Name = targetName; // If creating explicit named sheet
                                result = $"Created new sheet: {newSheet.Name}";
                                break;

                            case "delete_sheet":
                                if (ws != null)
                                {
                                    // Turning alerts off suppresses Excel's confirmation prompt
                                    // for the delete. The finally turns them back on even if
                                    // Delete throws.
                                    app.DisplayAlerts = false;
                                    try
                                    {
                                        ws.Delete();
                                    }
                                    finally
                                    {
                                        app.DisplayAlerts = true;
                                    }
                                    result = $"Deleted sheet.";
                                }
                                else
                                {
                                    result = "Sheet not found.";
                                }

                                break;

                            case "rename_sheet":
                                if (ws != null && !string.IsNullOrEmpty(newName))
                                {
                                    ws.Name = newName;
                                    result = $"Renamed sheet to {newName}";
                                }
                                else
                                {
                                    result = "Sheet or new name missing.";
                                }

                                break;

                            // Insert shifts the row at index and everything below it down by one:
                            // index 3 puts a blank row at 3 and the old row 3 becomes row 4.
                            // delete_row does the reverse, pulling later rows up.
                            case "insert_row":
                                // Rows and Columns are 1-based, so an index of 0 or one outside
                                // the sheet throws and comes back through the catch as an Error
                                // message. When ws is null, these four cases leave result as the
                                // empty string.
                                if (ws != null)
                                {
                                    ((Range)ws.Rows[index]).Insert();
                                    result = $"Inserted row at {index}";
                                }

                                break;

                            case "delete_row":
                                if (ws != null)
                                {
                                    ((Range)ws.Rows[index]).Delete();
                                    result = $"Deleted row at {index}";
                                }

                                break;

                            // Inserting at column 2 pushes the old column B to C. delete_column
                            // below pulls later columns left.
                            case "insert_column":
                                if (ws != null)
                                {
                                    ((Range)ws.Columns[index]).Insert();
                                    result = $"Inserted column at {index}";
                                }

                                break;

                            case "delete_column":
                                if (ws != null)
                                {
                                    ((Range)ws.Columns[index]).Delete();
                                    result = $"Deleted column at {index}";
                                }

                                break;

                            default:
                                result = $"Unknown action: {action}";
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        result = $"Error: {ex.Message}";
                    }
                });
            });

            return result;
        }
    }
}
