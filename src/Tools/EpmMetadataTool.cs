/*
 * Answers metadata questions about an EPM application, mixing a local JSON cache with live calls
 * on Ribbon.CurrentSession. ExecuteAsync first settles the application name, then loads
 * metadata_{appName}.json from the app data path if it exists, and picks a branch by action. Cube
 * and substitution-variable listings need a session, while dimension listing and member lookup try
 * the cache first and fall back to the session. Results pass through
 * AppPathManager.ProtectPayload, and errors inside the action branches become message strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Tools
{
    public class EpmMetadataTool : IToolExecutor
    {
        public string Name => "epm_metadata";
        public string Description => "Retrieve metadata like substitution variables, dimensions, or member details from Oracle EPM.";
        public string Schema => @"{
  ""type"": ""object"",
  ""properties"": {
    ""action"": { ""type"": ""string"", ""enum"": [""list_cubes"", ""list_vars"", ""list_dims"", ""get_member""], ""description"": ""Action: list cubes (plan types), substitution variables, dimensions, or get member details."" },
    ""dimension"": { ""type"": ""string"", ""description"": ""Dimension name (required for 'get_member')."" },
    ""member"": { ""type"": ""string"", ""description"": ""Member name (required for 'get_member'). Use '*' to list all members."" },
    ""app_name"": { ""type"": ""string"", ""description"": ""Application Name. If omitted, auto-detects."" }
  },
  ""required"": [""action""]
}";

        private readonly Captain_EPM_Addin.Core.EpmClient _client;

        /// <summary>
        /// The client is optional and not used for calls; online calls use Ribbon.CurrentSession.
        /// </summary>
        public EpmMetadataTool(Captain_EPM_Addin.Core.EpmClient client = null)
        {
            _client = client;
        }

        public async Task<string> ExecuteAsync(string argsJson)
        {
            var args = JObject.Parse(argsJson);
            string action = args["action"]?.ToString().ToLower();
            string dim = args["dimension"]?.ToString();
            string member = args["member"]?.ToString();
            string appName = args["app_name"]?.ToString();

            if (string.IsNullOrEmpty(appName))
            {
                // Name resolution order is the app_name argument, then the ribbon's current
                // application, then a search of the cache folder.
                appName = Ribbon.CurrentAppName;
                if (string.IsNullOrEmpty(appName))
                {
                    var taskAppCacheDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaptainEPM");
                    if (Directory.Exists(taskAppCacheDir))
                    {
                        // Searches every subfolder of the CaptainEPM folder under local app data.
                        // Only the first path returned is used, so with several cached
                        // applications the choice depends on the order GetFiles yields.
                        var anyCache = Directory.GetFiles(taskAppCacheDir, "metadata_cache.json", SearchOption.AllDirectories);
                        if (anyCache.Length > 0)
                        {
                            var dirInfo = new DirectoryInfo(anyCache[0]);
                            // DirectoryInfo on the file path makes Parent the file's folder and
                            // Parent.Parent the one above it; for
                            // CaptainEPM\Demo\cache\metadata_cache.json the name becomes "Demo".
                            appName = dirInfo.Parent.Parent.Name;
                        }
                    }
                }
            }

            // Try to load metadata from cache first
            JObject metadata = null;
            // When no name was found the cache is skipped and metadata stays null, leaving only
            // the online paths.
            if (!string.IsNullOrEmpty(appName))
            {
                // The file epm_sync_metadata writes.
                string cachePath = AppPathManager.AppDataPath($"metadata_{appName}.json");
                if (File.Exists(cachePath))
                {
                    // A file that fails to read or parse is ignored, so a corrupt cache behaves
                    // like a missing one and the branches fall back to the session.
                    try { metadata = JObject.Parse(File.ReadAllText(cachePath)); } catch { }
                }
            }

            // The session check is taken once here, while each branch reads Ribbon.CurrentSession
            // again when it makes its call.
            bool hasSession = Ribbon.CurrentSession != null;

            try
            {
                if (action == "list_cubes")
                {
                    if (hasSession)
                    {
                        var client = Ribbon.CurrentSession;
                        var cubes = await client.GetCubesAsync(appName);
                        // The cache is not consulted for cubes, and the names are joined with
                        // commas into one line.
                        return AppPathManager.ProtectPayload($"Cubes in {appName} (Online): {string.Join(", ", cubes)}", "Metadata_Cubes", "txt", 15000);
                    }
                    return "Error: Online session required to list cubes.";
                }
                else if (action == "list_vars")
                {
                    if (hasSession)
                    {
                        var client = Ribbon.CurrentSession;
                        string json = await client.GetSubstitutionVariablesAsync(appName);
                        var obj = JObject.Parse(json);
                        // Each element of the reply's items array becomes a line like "- Period =
                        // Jan (Plan1)". A reply without an items array yields the no-variables
                        // message.
                        var items = obj["items"] as JArray;
                        if (items != null)
                        {
                            var sb = new System.Text.StringBuilder();
                            sb.AppendLine($"Substitution Variables for {appName}:");
                            foreach (var item in items)
                            {
                                string name = item["name"]?.ToString();
                                string val = item["value"]?.ToString();
                                string pt = item["planType"]?.ToString();
                                sb.AppendLine($"- {name} = {val} ({pt})");
                            }
                            return AppPathManager.ProtectPayload(sb.ToString(), "Metadata_Vars", "txt", 15000);
                        }
                        return "No variables found.";
                    }
                    return "Error: Online session required for substitution variables.";
                }
                else if (action == "list_dims")
                {
                    if (metadata != null)
                    {
                        // The cache keeps dimensions as an object keyed by dimension name, so the
                        // property names are the dimension list. A cache without that object falls
                        // through to the online call.
                        var dims = metadata["dimensions"] as JObject;
                        if (dims != null)
                        {
                            var dimList = dims.Properties().Select(p => p.Name).ToList();
                            return AppPathManager.ProtectPayload($"Dimensions in {appName} (Cached): {string.Join(", ", dimList)}", "Metadata_Dims", "txt", 15000);
                        }
                    }
                    
                    if (hasSession)
                    {
                        var client = Ribbon.CurrentSession;
                        // Fallback: fetch dimensions online
                        var dimsList = await client.GetDimensionsAsync(appName);
                        return AppPathManager.ProtectPayload($"Dimensions in {appName} (Online): {string.Join(", ", dimsList)}", "Metadata_Dims", "txt", 15000);
                    }
                    return "Error: Metadata not found in cache and not logged in.";
                }
                else if (action == "get_member")
                {
                    if (string.IsNullOrEmpty(dim)) return "Error: 'dimension' is required.";
                    
                    if (metadata != null)
                    {
                        var dims = metadata["dimensions"] as JObject;
                        if (dims != null)
                        {
                            // The dimension is matched ignoring case and is used only when its
                            // value is an array of member objects; otherwise the lookup falls
                            // through to the online path.
                            var targetDim = dims.Properties().FirstOrDefault(p => p.Name.Equals(dim, StringComparison.OrdinalIgnoreCase));
                            if (targetDim != null && targetDim.Value is JArray members)
                            {
                                if (string.IsNullOrEmpty(member) || member == "*")
                                {
                                    // Members with no name are skipped and at most 100 names are
                                    // returned, so a dimension of 5,000 members shows its first
                                    // 100 in cache order.
                                    var memberNames = members.Select(m => m["name"]?.ToString()).Where(n => !string.IsNullOrEmpty(n)).Take(100);
                                    return AppPathManager.ProtectPayload($"Members in {targetDim.Name} (Cached, showing first 100): {string.Join(", ", memberNames)}", "Metadata_Members", "txt", 15000);
                                }
                                else
                                {
                                    // The comparison with true turns a missing name, which makes
                                    // the chain null, into no match instead of an exception.
                                    var targetMember = members.FirstOrDefault(m => m["name"]?.ToString().Equals(member, StringComparison.OrdinalIgnoreCase) == true);
                                    if (targetMember != null)
                                    {
                                        return AppPathManager.ProtectPayload($"Member Details (Cached):\n{targetMember.ToString(Newtonsoft.Json.Formatting.Indented)}", "Metadata_Member_Details", "json", 15000);
                                    }
                                    // A miss in a cached dimension returns here without trying the
                                    // session.
                                    return $"Member '{member}' not found in cached dimension '{dim}'.";
                                }
                            }
                        }
                    }

                    if (hasSession)
                    {
                        // Fallback to online single member fetch
                        if (string.IsNullOrEmpty(member)) return "Error: 'member' is required for online lookup.";
                        // Reached when the cache lacks the dimension. The member value, including
                        // "*", goes to GetMemberAsync unchanged, and a null result is reported as
                        // not found.
                        var memberObj = await Ribbon.CurrentSession.GetMemberAsync(appName, dim, member);
                        if (memberObj != null)
                        {
                            return AppPathManager.ProtectPayload($"Member Details (Online):\n{memberObj.ToString(Newtonsoft.Json.Formatting.Indented)}", "Metadata_Member_Details", "json", 15000);
                        }
                        return $"Member '{member}' not found in dimension '{dim}'.";
                    }

                    return "Error: Metadata not found in cache and not logged in.";
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the branches, such as a failed call or an unparsable variables
                // reply, come back as text. Argument parsing and name detection above sit outside
                // this handler.
                return $"Error executing metadata action '{action}': {ex.Message}";
            }
            // Reached for any other action value, including null when the key was absent.
            return $"Error: Unknown action '{action}'. Use list_vars, list_dims, or get_member.";
        }
    }
}
