/*
 * Downloads a tabular dataset's grid from the analytics API and writes it onto the active Excel
 * worksheet. DashboardDto carries the dataset's Id, its DimensionList and its scheduling fields.
 * DownloadFile_Tabular_Async uses the Id to build the request URL and the DimensionList to rename
 * placeholder header cells. The JSON response is deserialised into GridDataModel, the "Data Load
 * Cube Name" column is stripped, and headers are written cell by cell while data rows go in as one
 * block. Formatting and drill metadata follow. ThisAddIn.IsImporting is held true for the whole
 * sheet write and cleared in a finally block, after which the ribbon is refreshed.
 */
using System;
using System.Security.Cryptography;
using System.Net.Http;             
using System.Net.WebSockets;       
using System.Threading.Tasks;      
using System.Windows.Forms;        
using System.Drawing;              
using System.Collections.Generic;
using System.Linq;        
using System.Deployment.Application;
using Captain_EPM_Addin.UI;
using System.ComponentModel;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;
using System.DirectoryServices.AccountManagement;
using System.Net; 
using System.Security.Principal;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;  
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;                                  


namespace Captain_EPM_Addin.Core
{  
    //for all datasets
    public class DashboardDto
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string OwnerEmail { get; set; }
        public string CreatorEmail { get; set; }
        public string Status { get; set; }
        public string Reviewer { get; set; }
        public string Owner { get; set; }
        public DateTime CreatedAt { get; set; }
        public bool IsPublic { get; set; }

        public string DatasetId { get; set; }
        public string DatasetName { get; set; }
        public string DataType { get; set; }   
        public object GridData { get; set; }
        /// <summary>
        /// Starts as an empty list, so a DTO built without setting it still takes the no-rename
        /// path in the download.
        /// </summary>
        public List<string> DimensionList { get; set; } = new List<string>();

        /// <summary>
        /// Defaults to "fact" and the schedule strings default to "" rather than null when no value
        /// is assigned.
        /// </summary>
        public string StorageType { get; set; } = "fact";
        public string ScheduleCron { get; set; } = "";
        public string ScheduleWebhookUrl { get; set; } = "";
        public string NotificationEmail { get; set; } = "";
        public bool IsScheduled { get; set; }
    }

    public partial class DashboardService
    {
        /// <summary>
        /// Throws on a non-success HTTP status. It returns without touching the sheet when the grid
        /// has neither headers nor rows. Otherwise it replaces the active sheet's contents. A
        /// COMException raised while writing is shown to the user instead of being rethrown.
        /// </summary>
        public async Task DownloadFile_Tabular_Async(DashboardDto dataset)
        {
            using (HttpClient client = new HttpClient())
            {
                // Prefers the Captain session email when logged in with a non-empty email, then
                // the ribbon session username, then "". The result is URL-encoded so it is safe
                // inside the query string.
                string userEmail = WebUtility.UrlEncode(
                    CaptainSession.IsLoggedIn && !string.IsNullOrEmpty(CaptainSession.Email)
                        ? CaptainSession.Email
                        : (Ribbon.CurrentSession?.Username ?? ""));
                string tenantId = WebUtility.UrlEncode(Ribbon.CurrentTenantId);

                // ✅ ANALYTICS GRID ENDPOINT:
                string url = $"{API_URL}/analytics/grid/{dataset.Id}?userEmail={userEmail}&tenantId={tenantId}";

               HttpResponseMessage response = await SendWithLicenseAsync(client, HttpMethod.Get, url, null);
                
                if (!response.IsSuccessStatusCode)
                {
                    // The response body is included in the exception message so the server's error
                    // text reaches the caller.
                    string errorMsg = await response.Content.ReadAsStringAsync();
                    throw new Exception($"Failed to load grid data: {response.StatusCode} - {errorMsg}");
                }

                string jsonData = await response.Content.ReadAsStringAsync();

                // Use the GridDataModel helper class
                GridDataModel gridData = JsonConvert.DeserializeObject<GridDataModel>(jsonData);

                // This check runs before IsImporting is set, so an empty dataset leaves the flag
                // and the worksheet unchanged.
                if (gridData == null || (gridData.Headers.Count == 0 && gridData.Rows.Count == 0))
                { 
                    MessageBox.Show($"Dataset is empty."); 
                    return;
                }

                ThisAddIn.IsImporting = true;

                try
                {
                    Excel.Worksheet ws = (Excel.Worksheet)Globals.ThisAddIn.Application.ActiveSheet;
                    // A sheet an earlier import protected (no password) is unprotected first;
                    // the formatting below protects it again.
                    ws.Unprotect();
                    // Clears values and formats of the entire sheet, so data from a previous
                    // import cannot remain beside a smaller grid.
                    ws.Cells.Clear();
                    
                    // ✅ Remove "Data Load Cube Name" column from both Headers and Rows
                    int columnToRemoveIndex = -1;
                    
                    if (gridData.Headers.Count > 0)
                    {
                        // Find "Data Load Cube Name" column index from first header row
                        var firstHeaderRow = gridData.Headers[0];
                        for (int i = 0; i < firstHeaderRow.Count; i++)
                        {
                            // The column is located only in the first header row, matched
                            // case-insensitively. That index is then applied to every header row
                            // and data row.
                            if (string.Equals(firstHeaderRow[i]?.ToString(), "Data Load Cube Name", StringComparison.OrdinalIgnoreCase))
                            {
                                columnToRemoveIndex = i;
                                break;
                            }
                        }
                        
                        // Remove from entire Headers list
                        if (columnToRemoveIndex >= 0)
                        {
                            foreach (var headerRow in gridData.Headers)
                            {
                                if (headerRow.Count > columnToRemoveIndex)
                                {
                                    // Rows too short to hold the index are skipped. For example,
                                    // with index 1, ["Account","Data Load Cube Name","Jan"]
                                    // becomes ["Account","Jan"].
                                    headerRow.RemoveAt(columnToRemoveIndex);
                                }
                            }
                        }

                        // ✅ RENAME "Dim1", "Dim2" headers using dataset.DimensionList
                        if (dataset.DimensionList != null && dataset.DimensionList.Count > 0)
                        {
                            // Filter to only dimensions (exclude Account and Period if they are included in this list)
                            var realDimensions = dataset.DimensionList
                                .Where(d => !string.Equals(d, "Account", StringComparison.OrdinalIgnoreCase) && 
                                            !string.Equals(d, "Period", StringComparison.OrdinalIgnoreCase))
                                .ToList();

                            // Renaming runs after the column removal, so positions refer to the
                            // trimmed header. For example, DimensionList [Account, Entity,
                            // Product] with last header [Account, Dim1, Dim2, Jan] gives [Account,
                            // Entity, Product, Jan].
                            int dimIndex = 0;
                            // Access the LAST row of headers specifically
                            var lastHeaderRow = gridData.Headers.LastOrDefault();

                            if (lastHeaderRow != null)
                            {
                                for (int i = 0; i < lastHeaderRow.Count; i++)
                                {
                                    string currentHeader = lastHeaderRow[i]?.ToString() ?? "";

                                    // If we find "Dim0"..."Dim12", swap it for the real name
                                    if (currentHeader.StartsWith("Dim", StringComparison.OrdinalIgnoreCase) && dimIndex < realDimensions.Count)
                                    {
                                        // Replacement follows the order in which "Dim"-prefixed
                                        // cells appear, not the number after "Dim". Once
                                        // realDimensions runs out, any remaining such cells keep
                                        // their text.
                                        lastHeaderRow[i] = realDimensions[dimIndex];
                                        dimIndex++;
                                    }
                                }
                            }
                        }
                    }
                    
                    if (columnToRemoveIndex >= 0)
                    {
                        foreach (var row in gridData.Rows)
                        {
                            if (row.Count > columnToRemoveIndex)
                            {
                                // Data rows get the same removal as headers so that columns stay
                                // aligned under their titles.
                                row.RemoveAt(columnToRemoveIndex);
                            }
                        }
                    }
                    
                    // 1. Write Data
                    int currentRow = 1;
                    for (int r = 0; r < gridData.Headers.Count; r++)
                    {
                        for (int c = 0; c < gridData.Headers[r].Count; c++)
                        {
                            // Header rows start at row 1, column A. They are written as strings
                            // one cell at a time, and null cells become empty text.
                            ws.Cells[currentRow + r, c + 1] = gridData.Headers[r][c]?.ToString() ?? "";
                        }
                    }

                    if (gridData.Headers.Count > 0 && gridData.Headers[0].Count > 0)
                    {
                        // The bold range spans all header rows and is as wide as the first header
                        // row. For example, 2 header rows of 4 cells give A1:D2.
                        Excel.Range headerRange = ws.get_Range(
                            ws.Cells[currentRow, 1], 
                            ws.Cells[currentRow + gridData.Headers.Count - 1, gridData.Headers[0].Count]
                        );
                        headerRange.Font.Bold = true;
                    }

                    // Data begins directly under the last header row; with 2 header rows it starts
                    // at row 3.
                    int dataStartRow = currentRow + gridData.Headers.Count;
                    if (gridData.Rows.Count > 0 && gridData.Rows[0].Count > 0)
                    {
                        int rowCount = gridData.Rows.Count;
                        // The block width comes from the first data row. Shorter rows are padded
                        // with "" and cells beyond this width in longer rows are not written.
                        int colCount = gridData.Rows[0].Count;
                        object[,] dataArray = new object[rowCount, colCount];

                        for (int r = 0; r < rowCount; r++)
                        {
                            for (int c = 0; c < colCount; c++)
                            {
                                object val = c < gridData.Rows[r].Count ? gridData.Rows[r][c] : "";
                                dataArray[r, c] = val;
                            }
                        }
                        
                        Excel.Range dataRange = ws.get_Range(
                            ws.Cells[dataStartRow, 1], 
                            ws.Cells[dataStartRow + rowCount - 1, colCount]
                        );
                        // Assigning the whole 2D array in one Value2 call writes the block in a
                        // single interop call. For example, 3 rows of 4 columns starting at row 3
                        // fill A3:D5.
                        dataRange.Value2 = dataArray;
                    }
                    
                    // Runs after both headers and data are on the sheet, so widths account for
                    // every written cell.
                    ws.Columns.AutoFit();
                    
                    // ✅ Apply formatting using LIST
                    var lastHeaderObj = gridData.Headers.LastOrDefault();
                    // Formatting receives the last header row, meaning the one that was renamed.
                    // This list is null when there are no header rows.
                    List<string> headers = lastHeaderObj?.Select(h => h?.ToString() ?? "").ToList();
                    ApplySmartViewFormatting(
                        ws, 
                        headers, 
                        currentRow, 
                        gridData.Rows.Count, 
                        gridData.Headers.Count, 
                        dataset.DimensionList 
                    );

                    try
                    {
                        // DatasetName is taken from Title, not DatasetName. The empty
                        // DimensionList records that this sheet has no drill dimensions.
                        DrillState state = new DrillState
                        {
                            DatasetId = dataset.Id,
                            DatasetName = dataset.Title,
                            DatasetType = "Excel",
                            // IMPORTANT: Tabular datasets don't have drill dimensions in the same way
                            DimensionList = new List<string>() 
                        };
                        DrillStateManager.WriteState(ws, state);
                    }
                    catch (Exception ex)
                    {
                        // A failure here is only logged, so the imported data stays on the sheet.
                        Console.WriteLine($"Failed to set worksheet metadata: {ex.Message}");
                    }
                }
                catch (System.Runtime.InteropServices.COMException comEx)
                {
                    // Every COMException from the sheet operations in the try block lands here,
                    // not only edit-mode failures. Other exception types still propagate after the
                    // finally block runs.
                    MessageBox.Show(
                        $"Dataset cannot be imported because one cell is being edited.\n" +
                        $"Details: {comEx.Message}", 
                        "Excel Busy: Edit Mode", 
                        MessageBoxButtons.OK, 
                        MessageBoxIcon.Exclamation);
                }
                finally
                {
                    // Resetting the flag in finally means it is cleared even when the write fails.
                    // The ribbon invalidation then lets controls re-read the state.
                    ThisAddIn.IsImporting = false;
                    Ribbon.InvalidateRibbon(); 
                }
            }
        }
    }
}
