/*
 * Fetches the current user's dashboards from the API and turns each returned JSON item into a
 * DashboardDto. GetMyDashboardsAsync chooses the user email and tenant id, sends a GET through
 * SendWithLicenseAsync, then reads each item dynamically, accepting camelCase or PascalCase
 * property names. Workflow tags and data type are both parsed from the same raw description, which
 * is kept whole on the DTO. Failures return an empty list; unexpected errors also show a message
 * box.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core
{
    public partial class DashboardService
    {
        public async Task<List<DashboardDto>> GetMyDashboardsAsync()
        {
            using (var client = new HttpClient())
            {
                try
                {
                    // The user is taken in this order: _userEmail if set, then
                    // CaptainSession.Email when logged in and non-empty, then
                    // Ribbon.CurrentSession's Username, then "". With no _userEmail and a
                    // logged-in session email, the line below overrides this value.
                    string currentUser = string.IsNullOrEmpty(_userEmail) ? (Ribbon.CurrentSession?.Username ?? "") : _userEmail;
                    if (string.IsNullOrEmpty(_userEmail) && CaptainSession.IsLoggedIn && !string.IsNullOrEmpty(CaptainSession.Email))
                    {
                        currentUser = CaptainSession.Email;
                    }
                    // Both values go into a query string, so they are URL-encoded; a "+" in an
                    // email would otherwise be read as a space.
                    string editedBy = System.Net.WebUtility.UrlEncode(currentUser);
                    // The tenant falls back to Ribbon.CurrentTenantId only when _tenantId is null
                    // or empty.
                    string tenantId = System.Net.WebUtility.UrlEncode(!string.IsNullOrEmpty(_tenantId) ? _tenantId : Ribbon.CurrentTenantId);
                    
                    var response = await SendWithLicenseAsync(client, HttpMethod.Get, $"{API_URL}/dashboard/list?userEmail={editedBy}&tenantId={tenantId}", null);

                    // A non-success status gives the same empty list as a user with no dashboards,
                    // so callers cannot tell the two apart.
                    if (!response.IsSuccessStatusCode)
                    {
                         return new List<DashboardDto>();
                    }

                    string json = await response.Content.ReadAsStringAsync();
                    
                    // The result is untyped; the loop below expects an array, and anything else
                    // throws into the general catch.
                    dynamic result = JsonConvert.DeserializeObject(json);
                    var dashboards = new List<DashboardDto>();

                    foreach (var item in result)
                    {
                        // Null entries in the array are skipped rather than producing empty DTOs.
                        if (item == null) continue;
                        
                        // Extract Dimension List if available
                        List<string> dims = new List<string>();
                        // A dimension list that cannot convert to strings is ignored and leaves
                        // dims empty instead of failing the whole list.
                        try 
                        {
                            if (item.dimensionList != null) dims = item.dimensionList.ToObject<List<string>>();
                            else if (item.DimensionList != null) dims = item.DimensionList.ToObject<List<string>>();
                        }
                        catch {}

                        string rawDescription = Convert.ToString(item.description ?? item.Description);
                        
                        // Parse workflow from description
                        string status, reviewer, extractedOwner, cleanDescription;
                        // Both parsers read the same raw description. Status, reviewer and owner
                        // come from the workflow tags; the raw description is stored, so a later
                        // save (properties, status change) parses the tags again and keeps them.
                        ParseWorkflowTags(rawDescription, out status, out reviewer, out extractedOwner, out cleanDescription);
                        
                        // Extract data type if embedded
                        string descriptionWithoutDataType;
                        // The data type is parsed from the raw description, not from
                        // cleanDescription, so it is found whether or not workflow tags surround
                        // it.
                        string dataType = ParseDataType(rawDescription, out descriptionWithoutDataType);
                        
                        // Owner prefers the owner tag from the description and only then the
                        // creator fields, while CreatorEmail always comes from the creator fields.
                        // Missing values fall back to "(Untitled)", DateTime.MinValue, false,
                        // "fact" or "".
                        dashboards.Add(new DashboardDto
                        {
                            Id = Convert.ToString(item.id ?? item.Id),
                            Title = Convert.ToString(item.title ?? item.Title ?? item.name ?? item.Name) ?? "(Untitled)",
                            CreatedAt = item.createdAt ?? item.CreatedAt ?? System.DateTime.MinValue,
                            Status = status,
                            Reviewer = reviewer,
                            Owner = !string.IsNullOrEmpty(extractedOwner) ? extractedOwner : (Convert.ToString(item.creatorEmail ?? item.CreatorEmail ?? item.createdBy ?? item.CreatedBy) ?? ""),
                            CreatorEmail = Convert.ToString(item.creatorEmail ?? item.CreatorEmail ?? item.createdBy ?? item.CreatedBy) ?? "",
                            IsPublic = item.isPublic ?? item.IsPublic ?? false,
                            DataType = dataType,
                            Description = rawDescription,
                            DimensionList = dims,
                            DatasetId = Convert.ToString(item.datasetId ?? item.DatasetId),
                            DatasetName = Convert.ToString(item.datasetName ?? item.DatasetName),
                            StorageType = Convert.ToString(item.storageType ?? item.StorageType) ?? "fact",
                            GridData = null, // List doesn't need full grid data usually
                            IsScheduled = item.isScheduled ?? item.IsScheduled ?? false,
                            ScheduleCron = Convert.ToString(item.scheduleCron ?? item.ScheduleCron) ?? "",
                            ScheduleWebhookUrl = Convert.ToString(item.scheduleWebhookUrl ?? item.ScheduleWebhookUrl) ?? "",
                            NotificationEmail = Convert.ToString(item.notificationEmail ?? item.NotificationEmail) ?? ""
                        });
                    }
                    return dashboards;
                }
                catch (HttpRequestException)
                {
                    // Network errors return an empty list without telling the user.
                    return new List<DashboardDto>();
                }
                catch (Exception ex)
                {
                    // Any other error, such as unexpected JSON, is shown to the user before an
                    // empty list is returned.
                    System.Windows.Forms.MessageBox.Show("GetMyDashboardsAsync Error: " + ex.Message);
                    return new List<DashboardDto>();
                }
            }
        }
    }
}
