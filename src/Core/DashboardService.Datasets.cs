/*
 * Dataset and dashboard operations for an Excel add-in, each talking to the remote API through a
 * fresh HttpClient with the user email and tenant id passed as URL-encoded query values.
 * Publishing reads an Excel selection in one of two ways: a grid of headers and rows serialized as
 * JSON, or an unpivoted list of data points keyed by dimension columns. Workflow state (status,
 * reviewer, owner, type) lives as bracketed tags inside the description text. ParseWorkflowTags
 * takes the tags apart and BuildDescription puts them back together, and every status or metadata
 * change runs through this round trip before the new description is sent. Member selections such
 * as "Children(X)" are expanded locally against cached hierarchy metadata. Cell history compares
 * the same cell across every same-titled version the user can see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Excel = Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Captain_EPM_Addin.Core.Models;
using Captain_EPM_Addin.UI.Forms;

namespace Captain_EPM_Addin.Core
{
    public partial class DashboardService
    {
        /// <summary>
        /// Returns null in three cases: a non-success response, a missing GridData, or a GridData
        /// that is neither a JObject nor an already-typed DashboardDefinition.
        /// </summary>
        public async Task<DashboardDefinition> GetDashboardDefinitionAsync(string id)
        {
            using (var client = new HttpClient())
            {
                var response = await SendWithLicenseAsync(client, HttpMethod.Get, API_URL + "/dashboard/" + id, null);
                if (!response.IsSuccessStatusCode) return null;

                var json = await response.Content.ReadAsStringAsync();
                var dto = JsonConvert.DeserializeObject<DashboardDto>(json);

                // GridData's runtime type depends on how the DTO was deserialized, so both the raw
                // JObject and the typed object are handled.
                if (dto?.GridData != null)
                {
                    // GridData holds our DashboardDefinition object as JSON, parsed as JObject
                    DashboardDefinition def = null;
                    if (dto.GridData is JObject jObj)
                    {
                        def = jObj.ToObject<DashboardDefinition>();
                    }
                    else if (dto.GridData is DashboardDefinition d)
                    {
                        def = d;
                    }

                    if (def != null)
                    {
                        // Id and DimensionList come from the DTO and overwrite whatever the
                        // embedded definition carried.
                        def.Id = dto.Id; // Ensure we have the Master/Dashboard ID for future updates
                        def.DimensionList = dto.DimensionList; // Pass dims for offline use (Members/Properties)
                        return def;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// When creatorEmail is null or empty, the current session username is used instead; if
        /// both are missing, an empty userEmail is sent.
        /// </summary>
        public async Task DeleteDatasetAsync(string id, string creatorEmail = null) 
        {
            using (var client = new HttpClient())
            {
                var emailToUse = string.IsNullOrEmpty(creatorEmail) ? Ribbon.CurrentSession?.Username : creatorEmail;
                var safeEmail = System.Net.WebUtility.UrlEncode(emailToUse ?? "");
                var safeTenantId = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId);
                var url = API_URL + "/analytics/" + id + $"?userEmail={safeEmail}&tenantId={safeTenantId}";
                var response = await SendWithLicenseAsync(client, HttpMethod.Delete, url, null);
                if (!response.IsSuccessStatusCode)
                {
                    var err = await response.Content.ReadAsStringAsync();
                    // A failed delete throws with the raw response body, so callers see the
                    // server's own message.
                    throw new Exception("Failed to delete dataset: " + err);
                }
            }
        }

        /// <summary>
        /// Returns the member names for one dimension of a stored dataset and throws with the
        /// status code and body on failure.
        /// </summary>
        public async Task<List<string>> GetDimensionMembersFromDatasetAsync(string datasetId, string dimension)
        {
             using (var client = new HttpClient())
             {
                 var safeEmail = System.Net.WebUtility.UrlEncode(Ribbon.CurrentSession?.Username ?? "");
                 var safeTenantId = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId);
                 var response = await SendWithLicenseAsync(client, HttpMethod.Get, API_URL + "/analytics/members/" + datasetId + "/" + dimension + $"?userEmail={safeEmail}&tenantId={safeTenantId}", null);
                 if (!response.IsSuccessStatusCode)
                 {
                     var err = await response.Content.ReadAsStringAsync();
                     throw new Exception($"Failed to fetch members ({response.StatusCode}): {err}");
                 }
                 
                 var json = await response.Content.ReadAsStringAsync();
                 var members = JsonConvert.DeserializeObject<List<string>>(json);
                 // A JSON body of "null" deserializes to null, so callers get an empty list
                 // instead.
                 return members ?? new List<string>();
             }
        }

        /// <summary>
        /// Chooses how to load a dataset based on its StorageType.
        /// </summary>
        public async Task ImportDatasetToExcelAsync(DashboardDto dataset)
        {
            // Only "grid" (any casing) goes to the tabular download; any other StorageType,
            // including null, goes to the dashboard import.
            if (string.Equals(dataset.StorageType, "grid", StringComparison.OrdinalIgnoreCase))
            {
                await DownloadFile_Tabular_Async(dataset);
            }
            else
            {
                await ImportDashboardAsync(dataset);
            }
        }

        /// <summary>
        /// Unlike DeleteDatasetAsync, the email here can be replaced by CaptainSession.Email
        /// whenever a logged-in session has one.
        /// </summary>
        public async Task DeleteDashboardAsync(string id)
        {
            using (var client = new HttpClient())
            {
                var emailToUse = Ribbon.CurrentSession?.Username ?? "";
                if (CaptainSession.IsLoggedIn && !string.IsNullOrEmpty(CaptainSession.Email))
                {
                    emailToUse = CaptainSession.Email;
                }
                var safeEmail = System.Net.WebUtility.UrlEncode(emailToUse);
                var safeTenantId = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId);
                var url = API_URL + "/dashboard/" + id + $"?userEmail={safeEmail}&tenantId={safeTenantId}";
                var response = await SendWithLicenseAsync(client, HttpMethod.Delete, url, null);
                if (!response.IsSuccessStatusCode)
                {
                    var err = await response.Content.ReadAsStringAsync();
                    throw new Exception("Failed to delete dashboard: " + err);
                }
            }
        }

        // --- Client-Side Expansion Logic ---
        // Expands "Children(Parent)" token -> ["Child1", "Child2"] using cached Metadata hierarchy.

        private List<string> ExpandMembers(string dimensionName, List<string> selections, ApplicationMetadata meta)
        {
            // Without metadata no token can be resolved, so plain member names pass through and
            // every "Func(...)" token is dropped.
            if (meta == null) return selections.Where(s => !s.Contains("(")).ToList(); // Logic requires meta

            // The dimension is matched by name ignoring case; an unknown dimension is handled like
            // missing metadata.
            var dim = meta.Dimensions.FirstOrDefault(d => d.Name.Equals(dimensionName, StringComparison.OrdinalIgnoreCase));
            if (dim == null) return selections.Where(s => !s.Contains("(")).ToList();

            // Build fast lookup: Parent -> List<ChildName>
            var parentMap = dim.Members.Where(m => !string.IsNullOrEmpty(m.Parent))
                                       .GroupBy(m => m.Parent, StringComparer.OrdinalIgnoreCase)
                                       .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            
            // Case-insensitive set, so duplicates from overlapping tokens collapse; the returned
            // list follows set order, not selection order.
            var expanded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var sel in selections)
            {
                // Any selection without "(" counts as a literal member name.
                if (!sel.Contains("(")) 
                {
                    expanded.Add(sel);
                    continue;
                }

                // Tokens: "Children(Parent)", "Descendants(Parent)", "ILvl0Descendants(Parent)"
                try 
                {
                    // For example, "Children(Q1)" splits into func "Children" and parent "Q1";
                    // TrimEnd removes every trailing ")".
                    var idx = sel.IndexOf('(');
                    var func = sel.Substring(0, idx).Trim();
                    var parent = sel.Substring(idx + 1).TrimEnd(')').Trim();

                    // A function name that matches none of the three branches adds nothing and
                    // raises no error.
                    if (func.Equals("Children", StringComparison.OrdinalIgnoreCase))
                    {
                        if (parentMap.TryGetValue(parent, out var children))
                        {
                            foreach(var c in children) expanded.Add(c.Name);
                        }
                    }
                    else if (func.Equals("Descendants", StringComparison.OrdinalIgnoreCase))
                    {
                        // The parent itself is left out; each child and everything below it is
                        // added.
                        AddDescendants(parent, parentMap, expanded, false);
                    }
                    else if (func.Equals("ILvl0Descendants", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only members with no children are added, and the parent counts too when
                        // it has none. With Total→{East, West} and East→{NY}, the result is NY and
                        // West.
                        AddDescendants(parent, parentMap, expanded, true, true);
                    }
                }
                catch { /* Invalid syntax, ignore */ }
            }

            // Callers get plain member names only, with no function tokens left.
            return expanded.ToList();
        }

        /// <summary>
        /// Walks parentMap depth first from root. With includeSelf, a node is added unless
        /// level0Only is set and the node has an entry in parentMap, meaning it has children.
        /// </summary>
        private void AddDescendants(string root, Dictionary<string, List<Member>> parentMap, HashSet<string> result, bool level0Only, bool includeSelf = false)
        {
            // The top-level call from "Descendants" passes includeSelf false, so the root is
            // skipped while every node below it is visited with includeSelf true.
            if (includeSelf) 
            {
                // A member with children is not Level 0
                bool isLevel0 = parentMap.ContainsKey(root);
                
                // When level0Only is false, every visited node is added; when it is true, only
                // nodes with no children pass this test.
                if (!level0Only || !isLevel0) 
                {
                    result.Add(root);
                }
            }
            // A root with no entry in parentMap ends the walk here.
            if (parentMap.TryGetValue(root, out var children))
            {
                foreach (var c in children)
                {
                     AddDescendants(c.Name, parentMap, result, level0Only, true); // Children are added themselves on the next step
                }
            }
        }

        /// <summary>
        /// Holds the output of ParseGridToDataPoints: the flattened points plus the ordered list of
        /// dimension names.
        /// </summary>
        private class ParsedDataResult
        {
            public List<DataPointDto> Data { get; set; }
            public List<string> Dimensions { get; set; }
        }

        /// <summary>
        /// Reads the value of a "[Type:...]" tag. An empty description gives "Excel", and a
        /// description with no complete tag gives "EPM". For "[Type:Grid] Sales" it returns "Grid"
        /// and cleanDesc " Sales", keeping the leading space.
        /// </summary>
        private string ParseDataType(string desc, out string cleanDesc)
        {
            if (string.IsNullOrEmpty(desc)) { cleanDesc = ""; return "Excel"; }
            var idx = desc.IndexOf("[Type:");
            if (idx >= 0)
            {
                var end = desc.IndexOf("]", idx);
                if (end > idx)
                {
                    // The offset 6 is the length of "[Type:", so the substring runs up to the
                    // closing bracket.
                    var type = desc.Substring(idx + 6, end - idx - 6);
                    cleanDesc = desc.Substring(0, idx) + desc.Substring(end + 1); // Remove prefix but keep rest
                    return type.Trim();
                }
            }
            cleanDesc = desc;
            // This covers both a missing tag and a "[Type:" with no "]" after it.
            return "EPM";
        }

        /// <summary>
        /// Pulls the Status, Reviewer and Owner tags out of a description and removes them along
        /// with any Type tag. Status defaults to "Draft" and the others to empty. A null or empty
        /// description returns these defaults with cleanDesc unchanged.
        /// </summary>
        public void ParseWorkflowTags(string desc, out string status, out string reviewer, out string owner, out string cleanDesc)
        {
            status = "Draft"; reviewer = ""; owner = ""; 
            cleanDesc = desc;
            if (string.IsNullOrEmpty(desc)) return;

            // The lazy match stops at the first "]", so "[Status:Approved] text" gives "Approved".
            var sMatch = System.Text.RegularExpressions.Regex.Match(desc, @"\[Status:(.*?)\]");
            if (sMatch.Success) { status = sMatch.Groups[1].Value.Trim(); desc = desc.Replace(sMatch.Value, "").Trim(); }

            // The optional "[Group]" prefix keeps the inner "]" from ending the match early:
            // "[Reviewer:[Group]Finance]" gives "[Group]Finance".
            var rMatch = System.Text.RegularExpressions.Regex.Match(desc, @"\[Reviewer:((?:\[Group\])?.*?)\]");
            if (rMatch.Success) { reviewer = rMatch.Groups[1].Value.Trim(); desc = desc.Replace(rMatch.Value, "").Trim(); }

            var oMatch = System.Text.RegularExpressions.Regex.Match(desc, @"\[Owner:((?:\[Group\])?.*?)\]");
            if (oMatch.Success) { owner = oMatch.Groups[1].Value.Trim(); desc = desc.Replace(oMatch.Value, "").Trim(); }

            // The Type tag is removed but not returned; BuildDescription reads it again from the
            // original text.
            var tMatch = System.Text.RegularExpressions.Regex.Match(desc, @"\[Type:(.*?)\]");
            if (tMatch.Success) { desc = desc.Replace(tMatch.Value, "").Trim(); }

            // Each Replace removes every copy of the matched tag text, and each step trims the
            // ends.
            cleanDesc = desc;
        }

        /// <summary>
        /// Rebuilds a description in a fixed order: Status, Reviewer, Owner, the Type tag copied
        /// from originalDescForType, the clean text, then historyLog. An empty reviewer or owner
        /// drops that tag.
        /// </summary>
        private string BuildDescription(string cleanDesc, string status, string reviewer, string owner, string originalDescForType, string historyLog = "")
        {
            var typePrefix = "";
            var m = System.Text.RegularExpressions.Regex.Match(originalDescForType ?? "", @"\[Type:(.*?)\]");
            if (m.Success) typePrefix = m.Value + " ";

            var sb = new StringBuilder();
            // "Draft" is never written out because ParseWorkflowTags returns it as the default
            // when no Status tag exists, so the round trip stays stable.
            if (!string.IsNullOrEmpty(status) && status != "Draft") sb.Append($"[Status:{status}] ");
            if (!string.IsNullOrEmpty(reviewer)) sb.Append($"[Reviewer:{reviewer}] ");
            if (!string.IsNullOrEmpty(owner)) sb.Append($"[Owner:{owner}] ");
            // typePrefix is either empty or the tag plus a trailing space.
            sb.Append(typePrefix);
            
            sb.Append(cleanDesc);
            // historyLog goes at the end of the text, and the next parse keeps it inside
            // cleanDesc, so comment entries build up over successive changes.
            sb.Append(historyLog);
            return sb.ToString();
        }

        /// <summary>
        /// Maps action to a status, records an optional comment and saves the rebuilt description.
        /// For example, "submit" with reviewer "Ann" turns "Budget" into "[Status:Submitted]
        /// [Reviewer:Ann] Budget".
        /// </summary>
        public async Task ChangeStatusAsync(string id, string action, string currentDesc, string newReviewer = null, string comments = null)
        {
            ParseWorkflowTags(currentDesc, out var status, out var reviewer, out var owner, out var cleanDesc);
            
            var newStatus = status;
            var updatedReviewer = reviewer;
            var user = Ribbon.GetCurrentUserIdentity();
            
            string histLog = "";
            // A history entry is written only when there are comments, and the clean text ends up
            // holding it from then on.
            if (!string.IsNullOrEmpty(comments)) histLog = $" ({action} by {user}: {comments})";

            // The match ignores case. Any other action keeps the current status but still saves
            // the description with the history entry.
            switch (action.ToLower())
            {
                case "submit": 
                    newStatus = "Submitted"; 
                    if (!string.IsNullOrEmpty(newReviewer)) updatedReviewer = newReviewer;
                    break;
                case "approve": newStatus = "Approved"; break;
                case "reject": newStatus = "Rejected"; break;
                case "archive": newStatus = "Archived"; break;
            }

            // currentDesc is passed so that its Type tag carries over into the new text.
            var fullDesc = BuildDescription(cleanDesc, newStatus, updatedReviewer, owner, currentDesc, histLog);
            await UpdateDescriptionAsync(id, fullDesc);
        }

        /// <summary>
        /// Replaces owner and reviewer and keeps status. A null or empty new value removes that
        /// tag.
        /// </summary>
        public async Task UpdateMetadataAsync(string id, string currentDesc, string newOwner, string newReviewer)
        {
            ParseWorkflowTags(currentDesc, out var status, out var reviewer, out var owner, out var cleanDesc);
            // The parsed reviewer and owner are discarded in favor of the new values.
            var fullDesc = BuildDescription(cleanDesc, status, newReviewer, newOwner, currentDesc);
            await UpdateDescriptionAsync(id, fullDesc);
        }

        /// <summary>
        /// Sends the whole description as a JSON body in a PUT to the dashboard endpoint and throws
        /// with the response body on failure.
        /// </summary>
        public async Task UpdateDescriptionAsync(string id, string newDescription)
        {
             using (var client = new HttpClient())
             {
                 // Email precedence: _userEmail, then CaptainSession.Email, then the session
                 // username (the identity the workflow tags hold).
                 var emailToUse = !string.IsNullOrEmpty(_userEmail) ? _userEmail : Ribbon.GetCurrentUserIdentity();
                 // As written, CaptainSession.Email is used only when both _userEmail and
                 // GetCurrentUserIdentity() are empty.
                 if (string.IsNullOrEmpty(emailToUse) && CaptainSession.IsLoggedIn && !string.IsNullOrEmpty(CaptainSession.Email)) {
                     emailToUse = CaptainSession.Email;
                 }

                 // The body has a single "description" property, and the description already holds
                 // every workflow tag.
                 var content = new StringContent(JsonConvert.SerializeObject(new { description = newDescription }), Encoding.UTF8, "application/json");
                 var safeEmail = System.Net.WebUtility.UrlEncode(emailToUse ?? "");
                 var safeTenantId = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId);
                 // This request goes through PutAsync directly rather than through
                 // SendWithLicenseAsync.
                 var req = await client.PutAsync(API_URL + "/dashboard/" + id + $"?userEmail={safeEmail}&tenantId={safeTenantId}", content);
                 if (!req.IsSuccessStatusCode) {
                     var err = await req.Content.ReadAsStringAsync();
                     throw new Exception("Failed to update status: " + err);
                 }
             }
        }

        /// <summary>
        /// Uploads the selection as either a "grid" or a "fact" dataset. Failure comes back as an
        /// "ERROR: status - body" string instead of an exception. Success returns the new dataset
        /// id, or "" when the response has none or cannot be parsed.
        /// </summary>
        public async Task<string> PublishDatasetFromExcelAsync(Excel.Range selection, string name, string description, string ownerEmail, string dataType, bool isPublic = false, List<int> sharedWithGroups = null, string datasetId = null)
        {
             // Prefix Type into Description
             var finalDesc = $"[Type:{dataType}] {description}";

             // A null sharedWithGroups becomes an empty list, so the field is always serialized as
             // an array.
             var request = new UploadRequest
             {
                 DatasetId = datasetId,
                 DatasetName = name,
                 Description = finalDesc,
                 CreatorEmail = ownerEmail,
                 IsPublic = isPublic,
                 TenantId = Ribbon.CurrentTenantId,
                 SharedWithGroups = sharedWithGroups ?? new List<int>()
             };

             // Determine Storage Engine
             if (!string.Equals(dataType, "EPM", StringComparison.OrdinalIgnoreCase))
             {
                 // Every dataType other than "EPM" (case-insensitive) keeps the selection as
                 // layout-preserving grid JSON.
                 request.StorageType = "grid";
                 request.GridJson = CaptureSelectionAsGridJson(selection);
                 // Grid data doesn't provide explicit dim/metric lists like fact datasets, so those stay empty
                 request.DimensionList = new List<string>(); 
                 request.Data = new List<DataPointDto>();
             }
             else
             {
                 // EPM selections are unpivoted into dimension/value points, and this throws when
                 // no numeric column exists.
                 var parsed = ParseGridToDataPoints(selection);
                 request.StorageType = "fact";
                 request.DimensionList = parsed.Dimensions;
                 request.Data = parsed.Data;
             }

             using (var client = new HttpClient())
             {
                 client.Timeout = TimeSpan.FromMinutes(5);
                 // The camel-case resolver turns property names such as DatasetName into
                 // datasetName in the JSON body.
                 var settings = new JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() };
                 var content = new StringContent(JsonConvert.SerializeObject(request, settings), Encoding.UTF8, "application/json");
                 var safeTenantId = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId);
                 var reqMsg = new HttpRequestMessage(HttpMethod.Post, API_URL + $"/analytics/upload?tenantId={safeTenantId}");
                 // The license key goes in as a request header; an empty string is sent when none
                 // is available.
                 reqMsg.Headers.Add("X-License-Key", Ribbon.LicenseService.CurrentLicenseKey ?? "");
                 reqMsg.Content = content;
                 
                 var response = await client.SendAsync(reqMsg);
                 var respStr = await response.Content.ReadAsStringAsync();
                 // The body is read before the status check so the error text can include it.
                 if (!response.IsSuccessStatusCode) return $"ERROR: {response.StatusCode} - {respStr}";
                 
                 try {
                     var jObj = Newtonsoft.Json.Linq.JObject.Parse(respStr);
                     // A missing "datasetId" property gives "", the same result as malformed JSON.
                     return jObj["datasetId"]?.ToString() ?? "";
                 } catch {
                     return "";
                 }
             }
        }

        /// <summary>
        /// Serializes a selection into headers and rows. Leading text-only rows count as header
        /// rows, and data rows keep their numbers as numbers. Throws when the range value is not a
        /// 2-D array, which includes a single-cell selection, since that returns a scalar.
        /// </summary>
        private string CaptureSelectionAsGridJson(Excel.Range selection)
        {
            // Value returns object[,] for 2D ranges, with date cells as DateTime.
            var values = selection.get_Value(Type.Missing) as object[,];
            if (values == null) throw new Exception("Empty selection");

            // Excel interop arrays start at 1, so GetLength gives the last index and loops run
            // from 1 to that value.
            int rLen = values.GetLength(0); // 1-based bounds
            int cLen = values.GetLength(1);
            
            // Row 1 is always a header. Further rows are treated as header rows until a row holding numbers is found.
            int headerRowsCount = 1;
            bool dataFound = false;
            
            // Scan for data rows starting from row 2 (index 2)
            for (int r = 2; r <= rLen; r++) 
            {
                // At most rows 2 to 100 are scanned for header detection; the data loop later
                // still covers every row.
                if (r > 100) break; // Safety
                // Check if row 'r' contains numbers. If yes, it's not a header.
                bool rowHasNumbers = false;
                for (int c = 1; c <= cLen; c++)
                {
                    var val = values[r, c];
                    // get_Value returns dates as DateTime, so a date cell marks a data row just as
                    // a number does.
                    if (val is double || val is int || val is float || val is DateTime)
                    {
                        rowHasNumbers = true; 
                        break;
                    }
                }
                
                // The first row holding a number or date ends the header block. With rows 1 and 2
                // all text and row 3 numeric, there are 2 header rows.
                if (rowHasNumbers) 
                {
                    dataFound = true;
                    break; 
                }
                // When no row holds numbers, this count is reset to 1 below.
                headerRowsCount++;
            }

            // Fallback: If no data found (all text?), assume only Row 1 is header
            if (!dataFound) headerRowsCount = 1;
            if (headerRowsCount == 0) headerRowsCount = 1; // Safety

            // 1. Headers - Process all header rows
            var headersList = new List<List<object>>();
            
            for (int r = 1; r <= headerRowsCount; r++)
            {
                var rowVals = new List<object>();
                for(int c=1; c<=cLen; c++) 
                {
                     // Ensure we don't go out of bounds if headerRowsCount somehow > rLen
                     var val = (r <= rLen) ? (values[r, c] ?? "") : "";
                     // Header cells are always stored as strings, with empty cells as "".
                     rowVals.Add(val.ToString());
                }
                headersList.Add(rowVals);
            }

            // 2. Rows (Start from headerRowsCount + 1)
            var rowsList = new List<List<object>>();
            // Data rows begin right after the detected header block.
            for (int r = headerRowsCount + 1; r <= rLen; r++)
            {
                var rowVals = new List<object>();
                bool hasData = false;
                
                for(int c=1; c<=cLen; c++) 
                {
                     var val = values[r, c];
                     
                     // Dates are written with the invariant culture, and a midnight time drops its
                     // " 0:00:00" part, leaving only the date.
                     if (val is DateTime dt)
                     {
                         // EPM expects standard formatted string
                         var s = dt.ToString("M/d/yyyy H:mm:ss", System.Globalization.CultureInfo.InvariantCulture).Replace(" 0:00:00", "");
                         // Any cell that is a date, a double or non-blank text marks the row as
                         // holding data.
                         rowVals.Add(s);
                         hasData = true;
                     }
                     else if (val is double d)
                     {
                         rowVals.Add(d);
                         hasData = true;
                     }
                     else if (val == null)
                     {
                         rowVals.Add("");
                     }
                     else
                     {
                         var s = val.ToString();
                         rowVals.Add(s);
                         if (!string.IsNullOrWhiteSpace(s)) hasData = true;
                     }
                }
                // Rows that are entirely null or whitespace are left out of the payload.
                if (hasData) rowsList.Add(rowVals);
            }

            var payload = new GridDataModel
            {
                Headers = headersList,
                Rows = rowsList
            };

            // GridDataModel's JsonProperty attributes give the lowercase "headers" and "rows"
            // keys.
            return JsonConvert.SerializeObject(payload);
        }

        /// <summary>
        /// Unpivots a selection into data points. Row 1 holds the headers; each column becomes
        /// either a dimension or a measure; each numeric measure cell becomes one point carrying
        /// that row's dimension values.
        /// </summary>
        private ParsedDataResult ParseGridToDataPoints(Excel.Range selection)
        {
            var dataPoints = new List<DataPointDto>();
            var requestDims = new List<string>();
            
            // Value2 returns dates as serial numbers rather than DateTime, so date columns here
            // appear numeric.
            var values = selection.Value2 as object[,];
            if (values == null) throw new Exception("Empty selection");

            int rLen = values.GetLength(0);
            int cLen = values.GetLength(1);

            // 1. Analyze Headers (Row 1)
            var headers = new List<string>();
            for(int c=1; c<=cLen; c++)
            {
                // Blank headers are named "Label" for column 1 and "Column_N" for any other column
                // N.
                var h = values[1, c]?.ToString()?.Trim() ?? "";
                if (string.IsNullOrEmpty(h)) h = (c == 1) ? "Label" : $"Column_{c}";
                headers.Add(h);
            }

            // 2. Identify Dimension Headers (Known list + Heuristics)
            var knownDims = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "Account", "Entity", "Period", "Year", "Years", "Scenario", "Version", "Currency", 
                "Product", "Market", "Region", "Department", "Business Unit", "Tracker", "Relationship", "Cost Center", "Project", "Employee"
            };

            // Only filled when there are data rows; a header-only selection ends with measureCount
            // 0 and throws below.
            var colRoles = new Dictionary<int, string>(); // Index -> "Dim" or "Measure"
            int measureCount = 0;

            // Standard heuristic
            if (rLen > 1)
            {
                // "Value" is checked first, then the known dimension names. So a "Year" column
                // holding numbers stays a dimension.
                for(int c=1; c<=cLen; c++)
                {
                    string h = headers[c-1];
                    
                    // CASE: Explicit Generic Column "Value" -> ALWAYS Measure
                    if (h.Equals("Value", StringComparison.OrdinalIgnoreCase))
                    {
                        colRoles[c] = "Measure";
                        measureCount++;
                        continue;
                    }

                    // requestDims skips duplicate names, but two columns with the same header both
                    // keep the "Dim" role.
                    if (knownDims.Contains(h))
                    {
                         colRoles[c] = "Dim";
                         if (!requestDims.Contains(h)) requestDims.Add(h);
                         continue;
                    }

                    // Check if numeric
                    bool isNum = false;
                    // Only rows 2 to 20 are sampled, and one numeric or decimal-parsable cell
                    // there makes the column a measure.
                    int chk = Math.Min(rLen, 20); 
                    for (int r = 2; r <= chk; r++)
                    {
                        var val = values[r, c];
                        if (val is double || val is int) { isNum = true; break; }
                        // Parsing uses the current culture, so the accepted decimal separators
                        // depend on the machine.
                        if (decimal.TryParse(val?.ToString(), out _)) { isNum = true; break; }
                    }

                    if (isNum)
                    {
                        colRoles[c] = "Measure";
                        measureCount++;
                    }
                    else
                    {
                        colRoles[c] = "Dim";
                        if (!requestDims.Contains(h)) requestDims.Add(h);
                    }
                }
            }
            
            // Throws when no column qualifies as a measure, whether there are no data rows or
            // every column is a dimension.
            if (measureCount == 0)
                throw new Exception("No numeric data found in selection.");

            // Multiple measure columns (e.g. Plan, Actual) need a "Metric" dimension to distinguish them when unpivoting.
            bool multiMeasure = (measureCount > 1);
            if (multiMeasure) 
            {
                requestDims.Add("Metric");
            }

            // Iterate Data Rows (Start from row 2)
            for (int r = 2; r <= rLen; r++)
            {
                // 1. Collect Dimensions (Context) from ALL Dim columns
                // We do this FIRST so they are available for every measure, even if Period/Metric appears earlier.
                var rowDims = new Dictionary<string, string>();
                // When two dimension columns share a header, the later column's value overwrites
                // the earlier one in this dictionary.
                for (int c = 1; c <= cLen; c++) 
                {
                    // Every column index has a role at this point, because the heuristic loop ran
                    // whenever rLen > 1.
                    if (colRoles[c] == "Dim") 
                    {
                        rowDims[headers[c-1]] = values[r, c]?.ToString() ?? "";
                    }
                }

                // 2. Collect Data Values
                for (int c = 1; c <= cLen; c++)
                {
                    // Each measure column gives up to one point per row, so a row with Plan and
                    // Actual yields two points.
                    if (colRoles[c] == "Measure")
                    {
                        // Cells that do not parse as decimals, such as blanks or text, are skipped
                        // and produce no point.
                        if (decimal.TryParse(values[r, c]?.ToString(), out decimal val))
                        {
                            var dp = new DataPointDto();
                            // Apply Context
                            foreach(var kvp in rowDims) dp.Dimensions[kvp.Key] = kvp.Value;
                            
                            // Unpivot: the measure column header becomes the Metric member
                            if (multiMeasure)
                            {
                                // For example, headers Entity, Plan, Actual and the row
                                // East,100,120 give {Entity:East, Metric:Plan}=100 and
                                // {Entity:East, Metric:Actual}=120.
                                dp.Dimensions["Metric"] = headers[c-1];
                            }
                            
                            // Set Value
                            dp.Value = val;

                            // With a single measure, no Metric key is added and the point keeps
                            // only the row's dimensions.
                            dataPoints.Add(dp);
                        }
                    }
                }
            }
            
            // Dimensions lists dimension columns in column order, with "Metric" appended last when
            // there are several measures.
            return new ParsedDataResult { Data = dataPoints, Dimensions = requestDims };
        }

        /// <summary>
        /// Reads one cell from every same-titled dataset version, oldest to newest, and marks where
        /// the value changed. The column is found by header, falling back to fallbackColIndex; the
        /// row is found by its first cell. Returns newest first.
        /// </summary>
        public async Task<List<HistoryItem>> GetCellHistoryAsync(string datasetName, string rowKey, string colKey, int fallbackColIndex = -1)
        {
            var history = new List<HistoryItem>();
            
            // 1. Get all versions of this dataset (FILTERED BY OWNER & ROLES & TENANT)
            var versionsQuery = await GetMyDashboardsAsync();

            // Versions are matched by Title ignoring case and sorted by CreatedAt so changes can
            // be compared in order.
            var versions = versionsQuery
                .Where(d => d.Title.Equals(datasetName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d.CreatedAt)
                .ToList();

            string previousValue = null;

            foreach (var ver in versions)
            {
                // One fetch per version, run one after another, so the time grows with the number
                // of versions.
                var grid = await FetchDashboardGridAsync(ver, null);
                
                // Find Cell Value with Fallback
                string val = "N/A";
                int colIdx = -1;

                // The first header equal to colKey, ignoring case, wins.
                for(int i = 0; i < grid.Headers.Count; i++)
                {
                    if (grid.Headers[i].Equals(colKey, StringComparison.OrdinalIgnoreCase))
                    {
                        colIdx = i;
                        break;
                    }
                }

                // If specific column header not found, try fallback index (Start Col of user selection)
                if (colIdx == -1 && fallbackColIndex >= 0 && fallbackColIndex < grid.Headers.Count)
                {
                     // The fallback is used only when it falls inside this version's header count.
                     colIdx = fallbackColIndex;
                }

                // When no column is found, val stays "N/A"; it also stays "N/A" when no row's
                // first cell matches rowKey.
                if (colIdx >= 0)
                {
                    foreach(var r in grid.Rows)
                    {
                        // Row keys are at index 0
                        if (r.Count > 0 && r[0].ToString().Equals(rowKey, StringComparison.OrdinalIgnoreCase))
                        {
                             // Bounds check for safety
                             if (colIdx < r.Count)
                             {
                                 // A null cell becomes "", which counts as different from "N/A".
                                 val = r[colIdx]?.ToString() ?? "";
                             }
                             break;
                        }
                    }
                }

                // For values 10, 10, 12 the entries read "Initial Value", "No Change", "10 -> 12";
                // only the last has IsChange true.
                bool isChange = (previousValue != null && val != previousValue);
                string change = isChange ? $"{previousValue} -> {val}" : "No Change";
                 // The first version never counts as a change, whatever its value.
                 if (previousValue == null) change = "Initial Value";
                
                history.Add(new HistoryItem {
                    Date = ver.CreatedAt,
                    User = ver.CreatorEmail,
                    Value = val,
                    Change = change,
                    IsChange = isChange
                });

                // Every version is compared with the one just before it, not with the first.
                previousValue = val;
            }

            // Reverse to show newest first
            history.Reverse();
            // Newest first after the reverse above.
            return history;
        }

        /// <summary>
        /// A plain transfer shape bundling title, description, owner, type and a single-header-row
        /// grid.
        /// </summary>
        public class DashboardPayload
        {
            public string Title { get; set; }
            public string Description { get; set; }
            public string OwnerEmail { get; set; }
            public string DataType { get; set; }
            public GridData GridData { get; set; }
        }

        /// <summary>
        /// Uses one header row, and each row's cells line up with the headers by index.
        /// </summary>
        public class GridData
        {
            public List<string> Headers { get; set; } = new List<string>();
            public List<List<object>> Rows { get; set; } = new List<List<object>>();
        }

        /// <summary>
        /// Holds several header rows as lists, matching what CaptureSelectionAsGridJson detects;
        /// JSON keys are lowercase.
        /// </summary>
        private class GridDataModel
        {
            [JsonProperty("headers")]
            public List<List<object>> Headers { get; set; } = new List<List<object>>();
            
            [JsonProperty("rows")]
            public List<List<object>> Rows { get; set; } = new List<List<object>>();
        }

        /// <summary>
        /// Changes status by fetching the latest grid and publishing it again with a description
        /// made of only the status tag and a log line.
        /// </summary>
        public async Task UpdateDatasetStatusAsync(DashboardDto latestVersion, string newStatus, string user)
        {
             // The whole grid is downloaded so it can be uploaded again along with the new
             // description.
             var grid = await FetchDashboardGridAsync(latestVersion, null);

             // Status line is written into the Description, which requires re-publishing the dataset
             var logLine = $"Status changed to {newStatus} by {user} on {DateTime.Now}";
             
             // Only the type is kept from the old description; it is passed as dataType, which
             // the publish writes back as the Type tag.
             var parsedType = ParseDataType(latestVersion.Description ?? "", out _);
             // The earlier description text and its reviewer and owner tags are not carried over.
             var newDesc = $"[Status:{newStatus}] {logLine}";
             
             // The new upload reuses the version's title, which is how GetCellHistoryAsync groups
             // versions.
             await PublishDatasetFromGridAsync(grid, latestVersion.Title, newDesc, latestVersion.OwnerEmail, parsedType);
        }

        /// <summary>
        /// Turns a grid into data points: each header except "Value" becomes a dimension, and the
        /// "Value" column becomes the point's value. Uploads without a dataset id or storage type
        /// and throws on failure.
        /// </summary>
        public async Task PublishDatasetFromGridAsync(GridData grid, string name, string description, string ownerEmail, string dataType)
        {
            // Serialize back to ListFormat
            var flatData = new List<DataPointDto>();
            var dims = new List<string>();
            // The match on "Value" is exact and case-sensitive, so "value" becomes a dimension.
            if (grid.Headers.Count > 0) 
            {
                // Every header but "Value" lands in the dimension list, in header order.
                foreach(var h in grid.Headers) if (h != "Value") dims.Add(h);
            }

            foreach(var row in grid.Rows)
            {
                var dp = new DataPointDto();
                for(int i=0; i<grid.Headers.Count; i++)
                {
                    var key = grid.Headers[i];
                    // A row shorter than the headers gives null for the missing cells, which
                    // become "" dimensions.
                    var val = i < row.Count ? row[i] : null;
                    if (key == "Value") 
                    {
                        // A value that does not parse leaves d at 0, so the point is stored as 0
                        // instead of being skipped.
                        decimal.TryParse(val?.ToString(), out var d);
                        dp.Value = d;
                    }
                    else
                    {
                        dp.Dimensions[key] = val?.ToString() ?? "";
                    }
                }
                flatData.Add(dp);
            }

            // IsPublic is always false here and no sharing groups are set.
            var req = new UploadRequest {
                 DatasetName = name,
                 Description = $"[Type:{dataType}] {description}",
                 CreatorEmail = ownerEmail,
                 IsPublic = false,
                 TenantId = Ribbon.CurrentTenantId,
                 Data = flatData,
                 DimensionList = dims
            };

            using (var client = new HttpClient())
            {
                var settings = new JsonSerializerSettings { ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() };
                var content = new StringContent(JsonConvert.SerializeObject(req, settings), Encoding.UTF8, "application/json");
                var safeTenantId = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId);
                // Unlike PublishDatasetFromExcelAsync, this goes through SendWithLicenseAsync and
                // throws instead of returning an error string.
                var resp = await SendWithLicenseAsync(client, HttpMethod.Post, API_URL + $"/analytics/upload?tenantId={safeTenantId}", content);
                if (!resp.IsSuccessStatusCode) 
                {
                    var err = await resp.Content.ReadAsStringAsync();
                    throw new Exception("Failed to update status: " + err);
                }
            }
        }

        /// <summary>
        /// Returns true only on a success status; a failure response and any exception both give
        /// false.
        /// </summary>
        public async Task<bool> SetDatasetScheduleAsync(string datasetId, bool isScheduled, string cron, string email)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    // The anonymous object serializes with the names isScheduled, cronExpression
                    // and notificationEmail.
                    var req = new { isScheduled, cronExpression = cron, notificationEmail = email };
                    var content = new StringContent(JsonConvert.SerializeObject(req), Encoding.UTF8, "application/json");
                    var safeTenantId = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId);
                    var safeEmail = System.Net.WebUtility.UrlEncode(_userEmail);
                    var url = $"{API_URL}/analytics/dataset/{datasetId}/schedule?tenantId={safeTenantId}&userEmail={safeEmail}";
                    var response = await SendWithLicenseAsync(client, HttpMethod.Post, url, content);
                    // The response body is not read; only the status matters.
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                // Swallows all exceptions, including network and serialization errors, so callers
                // only see false.
                return false;
            }
        }
    }
}
