/*
 * Turns an Excel selection into a grid of header names and string rows, wraps it with title,
 * description, owner and data type, and posts it as JSON to the dashboard publish endpoint with a
 * license key header. The "Excel" data type copies cells without any checks. Other types go
 * through ParseGrid, and their headers are compared with cached application metadata; on a
 * mismatch the user can cancel. Every success, cancellation and error in PublishSelectionAsync
 * ends in a message box instead of reaching the caller.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net.Http;

namespace Captain_EPM_Addin.Core
{
    public partial class DashboardService
    {
        private string _tenantId;
        private string _userEmail;
        
        /// <summary>
        /// A new request is built for each call, so the license header is attached to this request
        /// only and not to the client's defaults. When there is no current key, the header is still
        /// sent with an empty value.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendWithLicenseAsync(System.Net.Http.HttpClient client, System.Net.Http.HttpMethod method, string url, System.Net.Http.HttpContent content = null)
        {
            var request = new System.Net.Http.HttpRequestMessage(method, url);
            request.Headers.Add("X-License-Key", Ribbon.LicenseService.CurrentLicenseKey ?? "");
            if (content != null) request.Content = content;
            return await client.SendAsync(request);
        }

        /// <summary>
        /// Read through AppConfig on every access, so the publish URL and the connection error text
        /// show the current setting.
        /// </summary>
        private string API_URL => AppConfig.GetApiUrl();

        public DashboardService() { }

        public DashboardService(string tenantId, string userEmail)
        {
            _tenantId = tenantId;
            _userEmail = userEmail;
        }

        // Publishes the selection with title and description
        public async System.Threading.Tasks.Task PublishSelectionAsync(Microsoft.Office.Interop.Excel.Range selection, string title, string description, string ownerEmail, string dataType = "EPM", bool showLink = true)
        {
            try
            {
                // Rejecting single cells also guarantees that Value2 is a two-dimensional array; a
                // single cell's Value2 is a scalar and would break the cast to object[,] further
                // down.
                if (selection == null || selection.Cells.Count < 2) throw new System.Exception("Please select a range of data to publish.");

                // An empty owner, or one equal to the EPM session username, is swapped for the
                // Captain session email when that session is logged in. Otherwise the owner is
                // left as it was, even if it is empty.
                if (string.IsNullOrEmpty(ownerEmail) || ownerEmail == Ribbon.CurrentSession?.Username)
                {
                    if (CaptainSession.IsLoggedIn && !string.IsNullOrEmpty(CaptainSession.Email))
                        ownerEmail = CaptainSession.Email;
                }

                // 1. Metadata Context
                MetadataService metaService = new MetadataService(Ribbon.CurrentSession);
                
                GridData grid = null;

                // The comparison ignores case, so "excel" also skips metadata. Blank headers here
                // become "Column{c}", and whitespace-only headers are kept as they are.
                if (dataType.Equals("Excel", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Simple Grid Parse (No Hydration)
                    grid = new GridData();
                    // Value2 arrays are 1-based, so row 1 holds headers and data starts at row 2.
                    // For example, a 3x2 selection gives 2 headers and 2 data rows.
                    object[,] values = (object[,])selection.Value2;
                    int rows = values.GetLength(0);
                    int cols = values.GetLength(1);

                    // Headers
                    for(int c=1; c<=cols; c++) grid.Headers.Add(values[1, c]?.ToString() ?? $"Column{c}");
                    
                    // Data
                    for(int r=2; r<=rows; r++)
                    {
                        var row = new System.Collections.Generic.List<object>();
                        for(int c=1; c<=cols; c++) row.Add(values[r,c]?.ToString() ?? "");
                        grid.Rows.Add(row);
                    }
                }
                else
                {
                    // If no metadata is cached, validation is skipped and publishing goes ahead.
                    ApplicationMetadata metadata = metaService.GetCachedMetadata(null);
                    grid = ParseGrid(selection);
                    if (metadata != null && !ValidateDimensions(grid, metadata))
                    {
                         // Answering No returns without sending anything. Only the first five
                         // headers are listed in the prompt.
                         if (MessageBox.Show($"Warning: The selected grid implementation does not appear to match the Application Dimensions.\n\nExpected Dimensions: {string.Join(", ", metadata.Dimensions.Select(d => d.Name))}\n\nFound Headers: {string.Join(", ", grid.Headers.Take(5))}...\n\nDo you want to publish anyway?", "Validation Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                            return;
                    }
                }

                var payload = new DashboardPayload
                {
                    Title = title,
                    Description = description,
                    OwnerEmail = ownerEmail,
                    DataType = dataType,
                    GridData = grid
                };

                using (HttpClient client = new HttpClient())
                {
                    var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                    // Both query values are URL-encoded, so characters such as '@' or '&' in the
                    // email cannot break the query string.
                    var safeEmail = System.Net.WebUtility.UrlEncode(ownerEmail);
                    var safeTenant = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId);
                    var url = $"{API_URL}/dashboard/publish?userEmail={safeEmail}&tenantId={safeTenant}";

                    // A transport failure raises HttpRequestException, which the first catch
                    // handles. Error status codes still return a response and are checked below.
                    var response = await SendWithLicenseAsync(client, HttpMethod.Post, url, content);
                    string resultString = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // The body is read dynamically, so the link is accepted under either
                        // "link" or "Link". A body that is not JSON throws here, and the generic
                        // catch reports it as a publish error.
                        var res = JsonConvert.DeserializeObject<dynamic>(resultString);
                        string link = res.link ?? res.Link; // Handle casing
                        if (string.IsNullOrEmpty(link))
                        {
                             MessageBox.Show("Published, but no link was returned.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        else
                        {
                             if (showLink)
                             {
                                 try 
                                 {
                                     // Any exception from the clipboard is swallowed, and the link
                                     // is shown in the message instead.
                                     Clipboard.SetText(link);
                                     MessageBox.Show($"Dashboard Published Successfully!\n\nLink copied to clipboard:\n" + link, "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                 } 
                                 catch 
                                 {
                                     MessageBox.Show($"Dashboard Published Successfully!\n\nLink: " + link + "\n\n(Could not copy to clipboard)", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                 }
                             }
                             else
                             {
                                 MessageBox.Show($"Data Set Saved Successfully!\nLogged as: " + ownerEmail + "\nTenant ID: " + Ribbon.CurrentTenantId, "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
                             }
                        }
                    }
                    else
                    {
                        // The throw is caught by the generic catch below. The user sees the reason
                        // phrase and the server's response body.
                        throw new Exception($"Publish failed: {response.ReasonPhrase}\n{resultString}");
                    }
                }
            }
            catch (HttpRequestException)
            {
                // Only connection-level failures reach this handler; HTTP error statuses arrive
                // through the exception above.
                MessageBox.Show($"Could not connect to the Captain Server at {API_URL}.\n\nPlease ensure the 'LicensingServer' project is running.", "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error Publishing: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Returns true as soon as any single header matches a dimension name, that name with "s"
        /// appended, or a member name or alias. For example, headers "Col1" and "Account" with a
        /// dimension "Accounts" give true through the plural check. If every header starts with
        /// "Col", there are no tokens and the result is false.
        /// </summary>
        private bool ValidateDimensions(GridData grid, ApplicationMetadata metadata)
        {
            // The set ignores case, so "ENTITY" matches "Entity", and duplicate dimension names
            // collapse into one entry.
            var metaDims = new HashSet<string>(metadata.Dimensions.Select(d => d.Name), StringComparer.OrdinalIgnoreCase);
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Headers (skip "ColX")
            grid.Headers.Where(h => !h.StartsWith("Col")).ToList().ForEach(h => tokens.Add(h));

            foreach (var token in tokens)
            {
                if (metaDims.Contains(token)) return true;
                if (metaDims.Contains(token + "s")) return true;
                if (FindDimensionForMemberLocal(token, metadata) != null) return true;
            }

            return false; 
        }

        /// <summary>
        /// Dimensions are scanned in metadata order and the first one with a member whose name or
        /// alias equals the text, ignoring case, is returned. If none matches, null is returned.
        /// </summary>
        private string FindDimensionForMemberLocal(string member, ApplicationMetadata metadata)
        {
            foreach (var d in metadata.Dimensions)
            {
                if (d.Members.Any(m => m.Name.Equals(member, StringComparison.OrdinalIgnoreCase) || (m.Alias != null && m.Alias.Equals(member, StringComparison.OrdinalIgnoreCase))))
                    return d.Name;
            }
            return null; 
        }

        // --- Grid Parsing Logic ---
        private GridData ParseGrid(Microsoft.Office.Interop.Excel.Range selection)
        {
            var grid = new GridData();
            // The `as` cast returns null for a scalar Value2, as with a single cell, and an empty
            // grid is returned.
            var usedRange = selection.Value2 as object[,];
            
            if (usedRange == null) return grid;

            int rows = usedRange.GetLength(0);
            int cols = usedRange.GetLength(1);

            // Headers
            for (int c = 1; c <= cols; c++)
            {
                var val = usedRange[1, c]; 
                // Cast to string safely
                string headerVal = val?.ToString(); 
                
                // If number, convert to string
                if (val != null)
                {
                    if (val is double || val is int) headerVal = val.ToString();
                }
                
                // Blank or whitespace headers become "Col{c}", a form that ValidateDimensions
                // skips. Any real header that starts with "Col", such as "Color", is skipped there
                // too.
                grid.Headers.Add(string.IsNullOrWhiteSpace(headerVal) ? $"Col{c}" : headerVal);
            }

            // Rows
            for (int r = 2; r <= rows; r++)
            {
                var rowData = new List<object>();
                for (int c = 1; c <= cols; c++)
                {
                    var val = usedRange[r, c];
                    // Rows are typed List<object> but hold only strings. Empty cells become "",
                    // and numbers are turned into text by ToString in the current culture.
                    rowData.Add(val?.ToString() ?? "");
                }
                grid.Rows.Add(rowData);
            }
            return grid;
        }
    }
}
