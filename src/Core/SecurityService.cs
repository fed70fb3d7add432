/*
 * Reads a user's roles and groups from the client, saves them as per-entity JSON baselines under
 * the host's Security directory, and compares a later read against a baseline to list added and
 * removed entries. It also obtains a snapshot archive, first from a local copy and then from
 * server downloads, turns the acl elements in its Users.xml and group XML files into SecurityAcl
 * rows, and can cache those rows as JSON. It joins ACL rows with a user's groups to list object
 * access, each item carrying a keyword-based risk level. The bulk group methods build JSON
 * payloads, send them through the client, and throw when the response status is not 0. All file
 * paths derive from _client.HostName, so one instance serves one environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Comprehensive Security Intelligence Service.
    /// Handles Role Auditing, Drift Detection, Access Analysis, and Security Snapshot Analysis (Users/Groups/Objects).
    /// </summary>

    public class SecurityService
    {
        /// <summary>
        /// Shared by every method: it supplies HostName for all file paths and performs every
        /// server call.
        /// </summary>
        private readonly EpmClient _client;

        /// <summary>
        /// The client is stored without a check, so a null client fails on first use rather than
        /// here.
        /// </summary>
        public SecurityService(EpmClient client)
        {
            _client = client;
        }

        // PATHS
        private string BaselinePath => Path.Combine(AppPathManager.GetEnvironmentDir(_client.HostName, "Security"), "security_baseline.json");
        /// <summary>
        /// Both paths sit in the same Security directory for the host; the baseline file name
        /// itself is never read or written, and SaveBaseline and LoadBaseline use only its
        /// directory to build per-entity file names.
        /// </summary>
        private string CachedSnapshotPath => Path.Combine(AppPathManager.GetEnvironmentDir(_client.HostName, "Security"), "security_cache.json");

        // PERSISTENCE: CACHING SECURITY ACLs
        public void SaveSecurityCache(List<SecurityAcl> acls)
        {
            // A null list returns before anything is touched, so the previous cache file stays as
            // it was. Exceptions are caught here, so the method returns normally whether or not
            // the file was written.
            try
            {
                if (acls == null) return;
                string dir = Path.GetDirectoryName(CachedSnapshotPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                
                var json = JsonConvert.SerializeObject(acls, Formatting.Indented);
                File.WriteAllText(CachedSnapshotPath, json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns null for a missing file, a blank file, or any read or parse exception, so null
        /// means no usable cache. A file holding an empty JSON array yields an empty list, not
        /// null.
        /// </summary>
        public List<SecurityAcl> LoadSecurityCache()
        {
            try
            {
                if (File.Exists(CachedSnapshotPath))
                {
                    string json = File.ReadAllText(CachedSnapshotPath);
                    if (string.IsNullOrWhiteSpace(json)) return null;
                    return JsonConvert.DeserializeObject<List<SecurityAcl>>(json);
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// File.GetLastWriteTime returns local time, unlike PermissionSnapshot.Timestamp, which is
        /// UTC. Null means no cache file exists.
        /// </summary>
        public DateTime? GetSecurityCacheTimestamp()
        {
            if (File.Exists(CachedSnapshotPath)) return File.GetLastWriteTime(CachedSnapshotPath);
            return null;
        }

        // ==================================================================================================
        // PHASE 1: CORE SECURITY AUDIT & DRIFT
        // ==================================================================================================

        /// <summary>
        /// Fetches Roles and Groups for the given user.
        /// </summary>
        public async Task<PermissionSnapshot> GetEffectivePermissionsAsync(string username)
        {
            // 1. Fetch User Details
            JToken userJson = (await _client.GetUsersAsync()).FirstOrDefault(u =>
                u["userName"]?.ToString().Equals(username, StringComparison.OrdinalIgnoreCase) == true);

            // The userName lookup ignores case and takes the first match. An unknown user throws
            // instead of returning null, so callers must catch this.
            if (userJson == null) throw new Exception($"User '{username}' not found.");

            // Type is always "User" here; the timestamp is UTC.
            var snapshot = new PermissionSnapshot
            {
                EntityName = username,
                Type = "User",
                Timestamp = DateTime.UtcNow
            };

            // Roles
            var roles = userJson["roles"] as JArray;
            // Each array entry is stored as its string form. A missing or non-array "roles" field
            // leaves Roles empty, the same result as a user with no roles.
            if (roles != null) foreach (var r in roles) snapshot.Roles.Add(r.ToString());

            // Groups
            var groups = userJson["groups"] as JArray;
            // Same rule as roles: an absent or non-array "groups" field gives an empty list.
            if (groups != null) foreach (var g in groups) snapshot.Groups.Add(g.ToString());

            return snapshot;
        }

        /// <summary>
        /// The file name comes from EntityName, for example "user1" gives baseline_user1.json, and
        /// a second save for the same name overwrites the first. This method does not create the
        /// directory itself.
        /// </summary>
        public void SaveBaseline(PermissionSnapshot snapshot)
        {
            var json = JObject.FromObject(snapshot).ToString();
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(BaselinePath), $"baseline_{snapshot.EntityName}.json"), json);
        }

        /// <summary>
        /// Returns null when no baseline exists for the name, which CheckDrift turns into an empty
        /// drift list.
        /// </summary>
        public PermissionSnapshot LoadBaseline(string entityName)
        {
            string path = Path.Combine(Path.GetDirectoryName(BaselinePath), $"baseline_{entityName}.json");
            if (!File.Exists(path)) return null;
            return JObject.Parse(File.ReadAllText(path)).ToObject<PermissionSnapshot>();
        }

        /// <summary>
        /// Uses set difference with ordinal, case-sensitive comparison, so duplicates collapse and
        /// "Admin" versus "admin" counts as a change. Example: baseline roles [A, B] and current
        /// [B, C] give Added C and Removed A. Output order is added roles, removed roles, added
        /// groups, removed groups.
        /// </summary>
        public List<SecurityDrift> CheckDrift(PermissionSnapshot baseline, PermissionSnapshot current)
        {
            var drifts = new List<SecurityDrift>();
            // With no baseline there is nothing to compare, so an empty list is returned rather
            // than reporting every current entry as added.
            if (baseline == null) return drifts;

            // Roles
            var addedRoles = current.Roles.Except(baseline.Roles);
            var removedRoles = baseline.Roles.Except(current.Roles);

            foreach (var r in addedRoles) drifts.Add(new SecurityDrift { Type = "Added", Item = r, Category = "Role" });
            foreach (var r in removedRoles) drifts.Add(new SecurityDrift { Type = "Removed", Item = r, Category = "Role" });

            // Groups
            var addedGroups = current.Groups.Except(baseline.Groups);
            var removedGroups = baseline.Groups.Except(current.Groups);

            foreach (var g in addedGroups) drifts.Add(new SecurityDrift { Type = "Added", Item = g, Category = "Group" });
            foreach (var g in removedGroups) drifts.Add(new SecurityDrift { Type = "Removed", Item = g, Category = "Group" });

            return drifts;
        }

        /// <summary>
        /// Produces one item per role and then one per group, in snapshot order; duplicate names in
        /// the snapshot yield duplicate items.
        /// </summary>
        public List<AccessItem> AnalyzeRisk(PermissionSnapshot snapshot)
        {
            var items = new List<AccessItem>();

            foreach (var role in snapshot.Roles)
            {
                items.Add(new AccessItem
                {
                    Name = role,
                    Type = "Role",
                    RiskLevel = CalculateRisk(role),
                    Details = "Direct Assignment"
                });
            }

            foreach (var grp in snapshot.Groups)
            {
                items.Add(new AccessItem
                {
                    Name = grp,
                    Type = "Group",
                    RiskLevel = CalculateRisk(grp),
                    Details = "Membership"
                });
            }
            return items;
        }

        /// <summary>
        /// Matched as substrings of the lowercased name, so "planning_admin" is already covered by
        /// "admin".
        /// </summary>
        private static readonly string[] SensitiveKeywords = new string[]
        {
            "salary", "bonus", "hr", "human resources", "payroll", "compensation", "admin", "security", "planning_admin", "interactive", "pii"
        };

        /// <summary>
        /// High is tested before Medium, so a name such as "Admin Write" is High. Any name matching
        /// neither list is Low.
        /// </summary>
        private string CalculateRisk(string name)
        {
            // Heuristic Risk Analysis
            string lower = name.ToLower();
            if (SensitiveKeywords.Any(k => lower.Contains(k))) return "High";
            if (lower.Contains("write") || lower.Contains("manager") || lower.Contains("power")) return "Medium";
            return "Low";
        }

        // ==================================================================================================
        // PHASE 5.5: SECURITY XML SNAPSHOT PARSING (USERS, GROUPS, OBJECTS)
        // ==================================================================================================

        public async Task<List<SecurityAcl>> DownloadAndAnalyzeSecuritySnapshotAsync()
        {
            // Any exception along the way returns an empty list, the same result as finding no
            // snapshot. This method does not write the cache; SaveSecurityCache is a separate
            // call.
            try
            {
                // A locally stored snapshot under "CaptainEPM" is tried first; server downloads
                // happen only when it is missing or fails the header check.
                byte[] fileContent = SnapshotManager.GetSnapshotBytes(_client.HostName, "CaptainEPM");
                // These four leading bytes are the header check applied to every candidate before
                // it reaches the ZipArchive reader in ExtractAndParseSecurityXml.
                if (fileContent == null || fileContent.Length < 4 || fileContent[0] != 0x50 || fileContent[1] != 0x4B || fileContent[2] != 0x03 || fileContent[3] != 0x04)
                {
                    // Snapshot is named "Security" on the server
                    string folderPythonName = "Security"; 
                    fileContent = await _client.DownloadFileAsync(folderPythonName);

                    // An empty or null "Security" download stops here and does not fall back to
                    // "CaptainEPM".
                    if (fileContent == null || fileContent.Length == 0)
                    {
                        return new List<SecurityAcl>();
                    }

                    // A non-empty "Security" download that fails the header check triggers one
                    // more download, this time of "CaptainEPM".
                    if (fileContent.Length < 4 || fileContent[0] != 0x50 || fileContent[1] != 0x4B || fileContent[2] != 0x03 || fileContent[3] != 0x04)
                    {
                        folderPythonName = "CaptainEPM";
                        fileContent = await _client.DownloadFileAsync(folderPythonName);

                        // If the second download also fails the check, the result is an empty
                        // list.
                        if (fileContent == null || fileContent.Length < 4 || fileContent[0] != 0x50 || fileContent[1] != 0x4B || fileContent[2] != 0x03 || fileContent[3] != 0x04)
                        {
                            return new List<SecurityAcl>();
                        }
                    }
                }

                return ExtractAndParseSecurityXml(fileContent);
            }
            catch (Exception)
            {
                return new List<SecurityAcl>();
            }
        }

        /// <summary>
        /// The first entry whose path ends in Security/Access Permissions/Users.xml anchors
        /// everything. Its parsed rows come first in the result, followed by those from each group
        /// file in archive order.
        /// </summary>
        private List<SecurityAcl> ExtractAndParseSecurityXml(byte[] zipData)
        {
            var results = new List<SecurityAcl>();
            using (var ms = new MemoryStream(zipData))
            using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
            {
                var usersEntry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith("Security/Access Permissions/Users.xml", StringComparison.OrdinalIgnoreCase));
                // Without Users.xml the group files are not read either.
                if (usersEntry == null)
                {
                    return results;
                }

                // Example: "Snap/Security/Access Permissions/Users.xml" gives the prefix
                // "Snap/Security/Access Permissions/Groups". The prefix has no trailing slash, so
                // any entry in that folder whose name starts with "Groups" and ends in .xml is
                // read as well.
                string groupsFolderPrefix = usersEntry.FullName.Substring(0, usersEntry.FullName.Length - "Users.xml".Length) + "Groups";

                using (var stream = usersEntry.Open())
                using (var reader = new StreamReader(stream))
                {
                    string xmlString = reader.ReadToEnd();
                    results.AddRange(ParseSecurityXml(xmlString));
                }

                foreach (var entry in archive.Entries)
                {
                    if (entry.FullName.StartsWith(groupsFolderPrefix, StringComparison.OrdinalIgnoreCase) && entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && !entry.FullName.EndsWith("/", StringComparison.OrdinalIgnoreCase))
                    {
                        using (var stream = entry.Open())
                        using (var reader = new StreamReader(stream))
                        {
                            string xmlString = reader.ReadToEnd();
                            results.AddRange(ParseSecurityXml(xmlString));
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Matching uses local names, so XML namespaces are ignored, and acl elements are taken at
        /// any depth. A document that fails to parse yields an empty list for that file only; the
        /// other files still contribute.
        /// </summary>
        private List<SecurityAcl> ParseSecurityXml(string xmlContent)
        {
            var results = new List<SecurityAcl>();
            try
            {
                var doc = System.Xml.Linq.XDocument.Parse(xmlContent);
                var aclElements = doc.Descendants().Where(e => e.Name.LocalName == "acl");

                foreach (var el in aclElements)
                {
                    // AccessMode is filled from the "flag" element and AccessType from the
                    // "accessMode" element. Downstream, AccessType appears in Details and
                    // AccessMode becomes Relationship. IsUser is true only for "Y" in any case; a
                    // missing value or anything else marks the row as a group.
                    results.Add(new SecurityAcl
                    {
                        UserOrGroupName = GetElementValue(el, "name"),
                        ObjectName = GetElementValue(el, "objectName"),
                        ObjectType = GetElementValue(el, "objectType"),
                        Parent = GetElementValue(el, "parent"),
                        AccessMode = GetElementValue(el, "flag"),
                        AccessType = GetElementValue(el, "accessMode"),
                        IsUser = "Y".Equals(GetElementValue(el, "isUser"), StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            catch (Exception)
            {
            }
            return results;
        }

        /// <summary>
        /// Searches direct children only and takes the first match. Returns null when the child is
        /// absent; Value joins the text of all nested descendants.
        /// </summary>
        private string GetElementValue(System.Xml.Linq.XElement parent, string localName)
        {
            var el = parent.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            return el?.Value;
        }

        public List<SecurityAcl> ParseSecurityCsv(string csvContent)
        {
            var results = new List<SecurityAcl>();
            return results;
        }

        /// <summary>
        /// Splits on commas that fall outside double quotes, and drops the quote characters
        /// themselves. Example: a,"b,c",d gives [a, "b,c", d]. A doubled quote inside a field
        /// toggles twice and adds nothing. An empty line gives one empty field.
        /// </summary>
        private string[] ParseCsvLine(string line)
        {
            var result = new List<string>();
            bool inQuotes = false;
            var current = new System.Text.StringBuilder();

            foreach (char c in line)
            {
                if (c == '\"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                if (c == ',' && !inQuotes)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            result.Add(current.ToString());
            return result.ToArray();
        }

        /// <summary>
        /// Returns direct rules first, then group rules in userGroups order. The same object can
        /// appear several times, once directly and once per granting group. Example: groups G1 and
        /// G2 both granting form X give two items, "Via G1 (...)" and "Via G2 (...)".
        /// </summary>
        public List<AccessItem> GetObjectAccessForUser(string username, List<SecurityAcl> allAcls, List<string> userGroups)
        {
            var items = new List<AccessItem>();

            // 1. Direct Access
            var directRules = allAcls.Where(a => a.IsUser && a.UserOrGroupName.Equals(username, StringComparison.OrdinalIgnoreCase));
            // Direct rules match IsUser rows whose name equals the username, ignoring case.
            foreach (var rule in directRules)
            {
                items.Add(new AccessItem
                {
                    Name = rule.ObjectName,
                    Type = GetFriendlyObjectType(rule.ObjectType), // Mapped Friendly Name
                    ObjectType = rule.ObjectType, // Raw Type for filtering
                    AccessType = rule.AccessType,
                    Relationship = rule.AccessMode,
                    ParentFolder = rule.Parent,
                    RiskLevel = CalculateRisk(rule.ObjectName),
                    Details = $"Direct ({rule.AccessType})"
                });
            }

            // 2. Group Access
            if (userGroups != null)
            {
                // A null userGroups skips this block, so only direct access is returned; a group
                // listed twice yields its rules twice.
                foreach (var grp in userGroups)
                {
                    // Only group rows (IsUser false) are matched, by name and ignoring case.
                    var grpRules = allAcls.Where(a => !a.IsUser && a.UserOrGroupName.Equals(grp, StringComparison.OrdinalIgnoreCase));
                    foreach (var rule in grpRules)
                    {
                        items.Add(new AccessItem
                        {
                            Name = rule.ObjectName,
                            Type = GetFriendlyObjectType(rule.ObjectType),
                            ObjectType = rule.ObjectType,
                            AccessType = rule.AccessType,
                            Relationship = rule.AccessMode,
                            ParentFolder = rule.Parent,
                            RiskLevel = CalculateRisk(rule.ObjectName),
                            Details = $"Via {grp} ({rule.AccessType})"
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Same mapping as the group branch of GetObjectAccessForUser, with a fixed "Group Access"
        /// label in place of the group name.
        /// </summary>
        public List<AccessItem> GetObjectAccessForGroup(string groupName, List<SecurityAcl> allAcls)
        {
            var items = new List<AccessItem>();
            var grpRules = allAcls.Where(a => !a.IsUser && a.UserOrGroupName.Equals(groupName, StringComparison.OrdinalIgnoreCase));
            foreach (var rule in grpRules)
            {
                items.Add(new AccessItem
                {
                    Name = rule.ObjectName,
                    Type = GetFriendlyObjectType(rule.ObjectType),
                    ObjectType = rule.ObjectType,
                    AccessType = rule.AccessType,
                    Relationship = rule.AccessMode,
                    ParentFolder = rule.Parent,
                    RiskLevel = CalculateRisk(rule.ObjectName),
                    Details = $"Group Access ({rule.AccessType})"
                });
            }
            return items;
        }

        // Helper to Map API Types to User-Friendly Names
        private string GetFriendlyObjectType(string objectType)
        {
            // Null or empty types become "Unknown". Exact names are compared first, in uppercase,
            // and substring tests run only after every exact name has failed.
            if (string.IsNullOrEmpty(objectType)) return "Unknown";
            string t = objectType.ToUpper();

            if (t == "SL_FORMFOLDER") return "Form Folder";
            if (t == "SL_FORM") return "Form";
            if (t == "SL_COMPOSITE") return "Composite Form";
            if (t == "SL_REPORTSHARED") return "Shared Report";
            if (t == "SL_REPORTFOLDER") return "Report Folder";
            if (t == "SL_REPORT") return "Report";
            if (t == "SL_CALCFOLDER") return "Rule Folder";
            if (t == "SL_CALCRULE") return "Business Rule";
            if (t == "SL_DIMENSION") return "Dimension";
            if (t == "SL_TASKLIST") return "Tasklist";
            // Example: "SL_NAVFLOW" matches no exact name but contains "NAVFLOW", so it becomes
            // "Navigation Flow".
            if (t.Contains("NAVFLOW") || t.Contains("NAVIGATION")) return "Navigation Flow";
            if (t.Contains("VALIDINTERSECTION") || t.Contains("INVALID")) return "Invalid Intersection";
            // Both words must appear; "SL_CELLSECURITY" maps here, while a type containing
            // "INVALID" has already matched the line before.
            if (t.Contains("CELL") && t.Contains("SECURITY")) return "Cell Level Security";

            // An unmapped type is returned with its original casing, not the uppercased copy.
            return objectType; // Fallback
        }

        // ==================================================================================================
        // PHASE 3: BULK SECURITY WORKFLOWS
        // ==================================================================================================

        public class PermissionSnapshot
        {
            public string EntityName { get; set; }
            public string Type { get; set; }
            public DateTime Timestamp { get; set; }
            /// <summary>
            /// Roles and Groups start as empty lists, so CheckDrift and AnalyzeRisk can enumerate a
            /// newly built snapshot without null checks.
            /// </summary>
            public List<string> Roles { get; set; } = new List<string>();
            public List<string> Groups { get; set; } = new List<string>();
        }

        public class SecurityDrift
        {
            /// <summary>
            /// Type holds "Added" or "Removed" and Category holds "Role" or "Group", as set by
            /// CheckDrift.
            /// </summary>
            public string Type { get; set; }
            public string Item { get; set; }
            public string Category { get; set; }
        }

        public class AccessItem
        {
            public string Name { get; set; }
            /// <summary>
            /// Type holds the display name from GetFriendlyObjectType, while ObjectType keeps the
            /// raw value for filtering.
            /// </summary>
            public string Type { get; set; }
            public string RiskLevel { get; set; }
            public string Details { get; set; }
            public string ObjectType { get; set; }
            public string AccessType { get; set; }
            /// <summary>
            /// Relationship is copied from SecurityAcl.AccessMode, which comes from the XML "flag"
            /// element.
            /// </summary>
            public string Relationship { get; set; }
            public string ParentFolder { get; set; }
        }

        public class SecurityAcl
        {
            public string ObjectName { get; set; }
            public string UserOrGroupName { get; set; }
            public string Parent { get; set; }
            /// <summary>
            /// True only when the acl's isUser element was "Y"; it decides whether a row is matched
            /// as a user or as a group.
            /// </summary>
            public bool IsUser { get; set; }
            public string ObjectType { get; set; }
            public string AccessType { get; set; }
            public string AccessMode { get; set; }
        }

        public class GroupCreationRequest
        {
            /// <summary>
            /// Lowercase names mirror the JSON keys sent in bulk creation. GetGroupListAsync also
            /// returns this shape.
            /// </summary>
            public string groupname { get; set; }
            public string description { get; set; }
            public List<string> userlogin { get; set; }
        }

        public async Task<bool> CreateGroupsInBulkAsync(List<GroupCreationRequest> groups)
        {
            // A null or empty list returns false without calling the server. Otherwise the result
            // is true on status 0 or an exception.
            if (groups == null || groups.Count == 0) return false;

            var root = new JObject();
            var jsonGroups = new JArray();

            foreach (var g in groups)
            {
                var jsonGroup = new JObject
                {
                    ["groupname"] = g.groupname,
                    ["description"] = g.description ?? ""
                };
                // The userlogin key is left out entirely when there are no members, rather than
                // sent as an empty array.
                if (g.userlogin != null && g.userlogin.Count > 0)
                {
                    jsonGroup["userlogin"] = new JArray(g.userlogin);
                }
                jsonGroups.Add(jsonGroup);
            }

            root["groups"] = jsonGroups;
            
            string payloadJson = root.ToString();
            string responseJson = await _client.BulkCreateGroupsAsync(payloadJson);

            var parsed = JObject.Parse(responseJson);
            // A missing status reads as null, which is not 0, so a response without a status also
            // throws. A response that is not JSON fails earlier, in JObject.Parse.
            if (parsed["status"]?.Value<int>() != 0)
            {
                // The server's errormessage is used when present; otherwise a fixed fallback text
                // goes into the exception.
                string errMsg = parsed["error"]?["errormessage"]?.ToString() ?? "Unknown error during bulk create.";
                throw new Exception($"API Error: {errMsg}");
            }

            return true;
        }

        /// <summary>
        /// The payload takes the shape {"groupname": g, "users": [{"userlogin": u}, ...]}; an empty
        /// group name or an empty user list returns false without calling the server.
        /// </summary>
        public async Task<bool> AddUsersToGroupInBulkAsync(string targetGroup, List<string> users)
        {
            if (string.IsNullOrEmpty(targetGroup) || users == null || users.Count == 0) return false;

            var root = new JObject();
            var jsonUsers = new JArray();

            foreach (var u in users)
            {
                var jsonUser = new JObject { ["userlogin"] = u };
                jsonUsers.Add(jsonUser);
            }

            root["groupname"] = targetGroup;
            root["users"] = jsonUsers;

            string payloadJson = root.ToString();
            string responseJson = await _client.BulkAddUsersToGroupAsync(payloadJson);

            var parsed = JObject.Parse(responseJson);
            if (parsed["status"]?.Value<int>() != 0)
            {
                string errMsg = parsed["error"]?["errormessage"]?.ToString() ?? "Unknown error during bulk add users.";
                throw new Exception($"API Error: {errMsg}");
            }

            return true;
        }

        /// <summary>
        /// Builds the same payload shape as AddUsersToGroupInBulkAsync, sent to the bulk remove
        /// call.
        /// </summary>
        public async Task<bool> RemoveUsersFromGroupInBulkAsync(string targetGroup, List<string> users)
        {
            if (string.IsNullOrEmpty(targetGroup) || users == null || users.Count == 0) return false;

            var root = new JObject();
            var jsonUsers = new JArray();

            foreach (var u in users)
            {
                var jsonUser = new JObject { ["userlogin"] = u };
                jsonUsers.Add(jsonUser);
            }

            root["groupname"] = targetGroup;
            root["users"] = jsonUsers;

            string payloadJson = root.ToString();
            string responseJson = await _client.BulkRemoveUsersFromGroupAsync(payloadJson);

            var parsed = JObject.Parse(responseJson);
            if (parsed["status"]?.Value<int>() != 0)
            {
                string errMsg = parsed["error"]?["errormessage"]?.ToString() ?? "Unknown error during bulk remove users.";
                throw new Exception($"API Error: {errMsg}");
            }

            return true;
        }

        /// <summary>
        /// Updates a single group. newDescription is passed through unchanged, including null.
        /// </summary>
        public async Task<bool> UpdateGroupDescriptionInBulkAsync(string targetGroup, string newDescription)
        {
            if (string.IsNullOrEmpty(targetGroup)) return false;

            string responseJson = await _client.UpdateGroupDescriptionAsync(targetGroup, newDescription);

            var parsed = JObject.Parse(responseJson);
            if (parsed["status"]?.Value<int>() != 0)
            {
                string errMsg = parsed["error"]?["errormessage"]?.ToString() ?? "Unknown error during group description update.";
                throw new Exception($"API Error: {errMsg}");
            }

            return true;
        }

        /// <summary>
        /// The payload lists each name as {"groupname": g} under "groups"; the response check
        /// matches the other bulk calls.
        /// </summary>
        public async Task<bool> DeleteGroupsInBulkAsync(List<string> groups)
        {
            if (groups == null || groups.Count == 0) return false;

            var root = new JObject();
            var jsonGroups = new JArray();

            foreach (var g in groups)
            {
                var jsonGroup = new JObject { ["groupname"] = g };
                jsonGroups.Add(jsonGroup);
            }

            root["groups"] = jsonGroups;
            
            string payloadJson = root.ToString();
            string responseJson = await _client.BulkRemoveGroupsAsync(payloadJson);

            var parsed = JObject.Parse(responseJson);
            if (parsed["status"]?.Value<int>() != 0)
            {
                string errMsg = parsed["error"]?["errormessage"]?.ToString() ?? "Unknown error during bulk delete groups.";
                throw new Exception($"API Error: {errMsg}");
            }

            return true;
        }

        public async Task<List<GroupCreationRequest>> GetGroupListAsync()
        {
            // Members are requested so that each returned entry can carry its user logins.
            JArray rawGroups = await _client.GetGroupListAsync(includeMembers: true);
            List<GroupCreationRequest> list = new List<GroupCreationRequest>();

            if (rawGroups != null)
            {
                foreach (var g in rawGroups)
                {
                    // The key spellings are tried in order, and the first one present wins for
                    // both name and description.
                    var req = new GroupCreationRequest
                    {
                        groupname = g["groupname"]?.ToString() ?? g["groupName"]?.ToString() ?? g["Group_Name"]?.ToString(),
                        description = g["description"]?.ToString() ?? g["Description"]?.ToString(),
                        userlogin = new List<string>()
                    };

                    var members = g["members"] as JArray;
                    if (members != null)
                    {
                        foreach (var m in members)
                        {
                            // Member logins are tried under three key spellings; members with none
                            // of them, or an empty value, are skipped.
                            string uLogin = m["userLogin"]?.ToString() ?? m["User_Login"]?.ToString() ?? m["userlogin"]?.ToString();
                            if (!string.IsNullOrEmpty(uLogin))
                            {
                                req.userlogin.Add(uLogin);
                            }
                        }
                    }

                    // Groups without a resolvable name are dropped from the result.
                    if (!string.IsNullOrEmpty(req.groupname))
                    {
                        list.Add(req);
                    }
                }
            }
            return list;
        }

        public async Task<List<string>> GetFormattedUserListAsync()
        {
            // A null response yields an empty list.
            JArray rawUsers = await _client.GetUsersAsync();
            var list = new List<string>();

            if (rawUsers != null)
            {
                foreach (var u in rawUsers)
                {
                    // The login is taken from the first of four key spellings present; users with
                    // none are skipped.
                    string login = u["userName"]?.ToString() ?? u["userlogin"]?.ToString() ?? u["userLogin"]?.ToString() ?? u["login"]?.ToString();
                    if (!string.IsNullOrEmpty(login))
                    {
                        list.Add(login);
                    }
                }
            }
            // Sorted with the default string comparer; duplicate logins are kept.
            return list.OrderBy(x => x).ToList();
        }

        public async Task<Dictionary<string, List<string>>> GetUsersWithGroupsMapAsync()
        {
            JArray rawUsers = await _client.GetUsersAsync();
            // Keys ignore case, so two users whose logins differ only by case share one entry.
            var dict = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            if (rawUsers != null)
            {
                foreach (var u in rawUsers)
                {
                    string login = u["userName"]?.ToString() ?? u["userlogin"]?.ToString() ?? u["userLogin"]?.ToString() ?? u["login"]?.ToString();
                    if (!string.IsNullOrEmpty(login))
                    {
                        var groups = new List<string>();
                        var rawGroups = u["groups"] as JArray;
                        if (rawGroups != null)
                        {
                            foreach (var g in rawGroups)
                            {
                                groups.Add(g.ToString());
                            }
                        }
                        // Indexer assignment means a later user with the same login replaces the
                        // earlier entry's group list.
                        dict[login] = groups;
                    }
                }
            }
            return dict;
        }
    }
}
