/*
 * Builds a per-application metadata cache and answers lookups against it. RefreshMetadataAsync
 * first runs an export job through JobService, downloads the resulting ZIP and parses its
 * substitution variables and dimension CSVs. If that throws and a snapshot is synced for the host,
 * it parses the snapshot ZIP instead. Both refresh paths serialize an ApplicationMetadata to a
 * JSON file whose location GetCachePath derives from the client's host name and the application
 * name. GetCachedMetadata reads that file back, and the lookup and prompt methods work only from
 * it, so they return "Unknown", null or an empty string until a refresh has written the cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Captain_EPM_Addin.Core.Models;

namespace Captain_EPM_Addin.Core
{
    public class MetadataService
    {
        private readonly EpmClient _client;
        /// <summary>
        /// Created only when a client is supplied to the constructor, so the job-based refresh
        /// needs a client.
        /// </summary>
        private readonly JobService _jobService;

        public EpmClient Client => _client;

        /// <summary>
        /// Resolves the cache file location. The host falls back to "Local" when there is no
        /// client, and a null or empty app name falls back to the ribbon's current app, then to
        /// "DefaultApp". Callers that pass no app name, such as GetCachedContext, therefore read
        /// the cache of whichever app is current.
        /// </summary>
        public string GetCachePath(string appName)
        {
            var host = _client?.HostName ?? "Local";
            if (string.IsNullOrEmpty(appName))
            {
                appName = Ribbon.CurrentAppName ?? "DefaultApp";
            }
            return Path.Combine(AppPathManager.GetAppDir(host, appName, "Metadata"), "metadata_cache.json");
        }

        /// <summary>
        /// The client is optional; without it, GetCachePath uses the "Local" host and no JobService
        /// is created.
        /// </summary>
        public MetadataService(EpmClient client = null)
        {
            _client = client;
            if (client != null)
            {
                _jobService = new JobService(client);
            }
        }


        /// <summary>
        /// Try to refresh metadata via EPM job first, then fall back to snapshot.
        /// </summary>
        public async Task<string> RefreshMetadataAsync(string appName)
        {
            // Any exception from the job path, including a missing job, a failed download or an
            // empty ZIP, leads to the snapshot fallback check.
            try
            {
                return await RefreshMetadataViaJobAsync(appName);
            }
            catch (Exception jobEx)
            {
                // Fall back to snapshot if job approach fails
                if (SnapshotManager.IsSynced(_client?.HostName ?? "Local"))
                {
                    return RefreshMetadataFromSnapshot(appName);
                }
                // Only the job error's message is carried into the new exception.
                throw new Exception($"Failed to refresh metadata: {jobEx.Message}");
            }
        }

        /// <summary>
        /// Fallback: Parse metadata from a previously synced snapshot.
        /// </summary>
        private string RefreshMetadataFromSnapshot(string appName)
        {
            // Reads the snapshot stored under the host and the "CaptainEPM" key. A null array, or
            // one shorter than 100 bytes, is treated as no snapshot.
            byte[] zipBytes = SnapshotManager.GetSnapshotBytes(_client?.HostName ?? "Local", "CaptainEPM");
            if (zipBytes == null || zipBytes.Length < 100)
                throw new Exception("Snapshot not available. Please sync metadata first.");

            // LastUpdated records the time of this parse, not the time the snapshot was taken.
            var metadata = new ApplicationMetadata { AppName = appName, LastUpdated = DateTime.Now };
            StringBuilder report = new StringBuilder();
            report.AppendLine("Metadata Sync Report (from Snapshot):");

            using (var ms = new MemoryStream(zipBytes))
            using (var archive = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Read))
            {
                // Parse substitution variables from txt files
                foreach (var entry in archive.Entries)
                {
                    // Separators are normalised to '/' so the path tests below match whichever
                    // separator the archive used.
                    string name = entry.FullName.Replace("\\", "/");
                    // Any .txt entry whose path contains "SubstVar", in any case, is read as
                    // name=value lines.
                    if (name.IndexOf("SubstVar", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                    {
                        // If an entry fails to read, it is skipped silently, and any variables
                        // already taken from it stay in place.
                        try
                        {
                            using (var tr = new StreamReader(entry.Open()))
                            {
                                foreach (var line in tr.ReadToEnd().Split('\n'))
                                {
                                    // Splitting at the first '=' only keeps later '=' signs in the
                                    // value, so "A=b=c" gives key "A" and value "b=c". Lines
                                    // without '=' or with a blank name are skipped, and a repeated
                                    // name keeps the last value seen across all such files.
                                    var parts = line.Trim().Split(new[] { '=' }, 2);
                                    if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]))
                                        metadata.SubstitutionVariables[parts[0].Trim()] = parts[1].Trim();
                                }
                            }
                        }
                        catch { }
                    }
                }
                report.AppendLine($"- Substitution Variables: {metadata.SubstitutionVariables.Count} found");

                // Parse dimension files
                foreach (var entry in archive.Entries)
                {
                    string name = entry.FullName.Replace("\\", "/");
                    // Only .csv entries are dimension candidates. Paths containing "Calculation
                    // Manager" or "Rule" (case-sensitive) and "access_log" (any case) are
                    // excluded.
                    if (!name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.Contains("Calculation Manager") || name.Contains("Rule")) continue;
                    if (name.IndexOf("access_log", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                    try
                    {
                        using (var tr = new StreamReader(entry.Open()))
                        {
                            string content = tr.ReadToEnd();
                            string[] lines = content.Split('\n');
                            // A file with no line after the header yields no dimension. The
                            // continue inside the using still disposes the reader.
                            if (lines.Length < 2) continue;

                            string fileName = Path.GetFileNameWithoutExtension(entry.Name);
                            // File names starting with "System" in any case, or containing
                            // lower-case "import", are skipped. Any other file name becomes the
                            // dimension name.
                            if (fileName.StartsWith("System", StringComparison.OrdinalIgnoreCase) || fileName.Contains("import")) continue;

                            var dim = new Dimension { Name = fileName };
                            // Headers are unquoted, trimmed and lower-cased, so the column lookups
                            // below compare against lower-case names only.
                            var headers = lines[0].Split(',').Select(h => h.Trim('"').Trim().ToLower()).ToList();
                            int nameIdx = headers.FindIndex(h => h == "member" || h == "name" || h == "member name" || h == "member_name");
                            // When no recognised name column exists, the first column is taken as
                            // the member name.
                            if (nameIdx == -1) nameIdx = 0;
                            // The first header containing "alias" wins, so with several alias
                            // columns only the leftmost is read.
                            int aliasIdx = headers.FindIndex(h => h.Contains("alias"));
                            int parentIdx = headers.FindIndex(h => h == "parent" || h == "parent name");
                            int storageIdx = headers.FindIndex(h => h == "data storage");
                            int twoPassIdx = headers.FindIndex(h => h == "two pass calculation");
                            int dataTypeIdx = headers.FindIndex(h => h == "data type");
                            int formulaIdx = headers.FindIndex(h => h == "formula");

                            int count = 0;
                            // At most 500 members are read per file. Blank lines are skipped and
                            // do not count toward the cap.
                            for (int i = 1; i < lines.Length && count < 500; i++)
                            {
                                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                                var fields = lines[i].Split(',');
                                // Rows too short to reach the name column are dropped. Optional
                                // columns stay null when a row is shorter than their index.
                                if (fields.Length > nameIdx)
                                {
                                    var m = new Member { Name = fields[nameIdx].Trim('"') };
                                    if (aliasIdx > -1 && fields.Length > aliasIdx) m.Alias = fields[aliasIdx].Trim('"');
                                    if (parentIdx > -1 && fields.Length > parentIdx) m.Parent = fields[parentIdx].Trim('"');
                                    if (storageIdx > -1 && fields.Length > storageIdx) m.DataStorage = fields[storageIdx].Trim('"');
                                    if (twoPassIdx > -1 && fields.Length > twoPassIdx)
                                    {
                                        string tp = fields[twoPassIdx].Trim('"');
                                        // Two-pass is true for "true" or "yes" in any case, or for
                                        // "1". Any other value, or a missing column, leaves it
                                        // false.
                                        m.TwoPassCalculation = tp.Equals("true", StringComparison.OrdinalIgnoreCase) || tp.Equals("yes", StringComparison.OrdinalIgnoreCase) || tp == "1";
                                    }
                                    if (dataTypeIdx > -1 && fields.Length > dataTypeIdx) m.DataType = fields[dataTypeIdx].Trim('"');
                                    if (formulaIdx > -1 && fields.Length > formulaIdx) m.Formula = fields[formulaIdx].Trim('"');
                                    dim.Members.Add(m);
                                    count++;
                                }
                            }
                            // Only files that produced at least one member become dimensions and
                            // appear in the report.
                            if (count > 0) 
                            {
                                metadata.Dimensions.Add(dim);
                                report.AppendLine($"- {fileName}: {count} members");
                            }
                        }
                    }
                    catch { }
                }
            }

            string json = JsonConvert.SerializeObject(metadata, Formatting.Indented);
            // The cache file is overwritten in full, so a refresh replaces earlier metadata rather
            // than merging with it.
            File.WriteAllText(GetCachePath(metadata.AppName), json);
            report.AppendLine($"\nTotal: {metadata.Dimensions.Count} dimensions cached.");
            return report.ToString();
        }

        /// <summary>
        /// Refresh metadata by running an EPM "Export All Dims" job and downloading the ZIP result.
        /// </summary>
        public async Task<string> RefreshMetadataViaJobAsync(string appName)
        {
            byte[] zipBytes;
            var metadata = new ApplicationMetadata { AppName = appName, LastUpdated = DateTime.Now };
            // Step 1: Find the export job definition
            string jobName = "Export_AllDims";
            // Lists the app's job definitions and looks for "Export_AllDims" by case-insensitive
            // name, so the launch can use that definition's own job type.
            var jobs = await _jobService.GetJobDefinitionsAsync(appName);
            
            var exportJob = jobs.FirstOrDefault(j => j.JobName.Equals(jobName, StringComparison.OrdinalIgnoreCase));
            string jobId = "";
            bool jobFound = false;

            if (exportJob != null)
            {
                // Found it in the rule list
                jobId = await _jobService.LaunchJobAndReturnIdAsync(appName, exportJob.JobType, jobName);
                jobFound = true;
            }
            else
            {
                // Try common types blindly if not found in list
                try { 
                    // When the definition is not listed, the launch is tried with type
                    // "EXPORT_METADATA" and then with "RULES". An exception from either attempt is
                    // swallowed, and only the flag decides what happens next.
                    jobId = await _jobService.LaunchJobAndReturnIdAsync(appName, "EXPORT_METADATA", jobName); 
                    jobFound = true;
                } catch { }
                
                if (!jobFound) {
                    try { 
                        jobId = await _jobService.LaunchJobAndReturnIdAsync(appName, "RULES", jobName); 
                        jobFound = true;
                    } catch { }
                }
            }

            // jobFound is set only after a launch call returns, so reaching the throw means every
            // attempt failed.
            if (!jobFound)
            {
                throw new Exception($"Job '{jobName}' not found. Please ensure it exists in EPM.");
            }
            
            // Step 2: Wait for job to complete (any state = complete)
            await _jobService.WaitForJobCompletionAsync(appName, jobId);
            
            // Step 3: Download the ZIP result
            string zipFileName = "Export_AllDims.zip";
            try
            {
                // The ZIP is first requested at the root. Any exception there causes one retry
                // under "outbox/", and a failure of that retry propagates to RefreshMetadataAsync,
                // which then tries the snapshot.
                zipBytes = await _client.DownloadFileAsync(zipFileName);
            }
            catch
            {
                // If root doesn't have it, try 'outbox/'
                zipBytes = await _client.DownloadFileAsync("outbox/" + zipFileName);
            }
            
            // A null or zero-length download aborts before anything is written to disk.
            if (zipBytes == null || zipBytes.Length == 0)
            {
                throw new Exception("Downloaded metadata ZIP is empty.");
            }
            
            // Step 4: Extract to temp folder
            string tempZip = Path.GetTempFileName() + ".zip";
            File.WriteAllBytes(tempZip, zipBytes);
            
            // A GUID-named folder under the temp directory gives each refresh its own extraction
            // folder.
            string tempExtract = Path.Combine(Path.GetTempPath(), "CaptainEPM_Meta_" + Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempExtract);

            StringBuilder report = new StringBuilder();
            report.AppendLine("Metadata Sync Report:");

            // The finally block removes the temp ZIP and the extraction folder whether parsing
            // succeeds or throws. The cache is written only after it, so an exception escaping the
            // parse leaves the previous cache file unchanged.
            try
            {
                System.IO.Compression.ZipFile.ExtractToDirectory(tempZip, tempExtract);

                // 1. Parse Substitution Variables (Specific file usually "Variables.xml")
                string varFile = Directory.GetFiles(tempExtract, "Variables.xml", SearchOption.AllDirectories).FirstOrDefault();
                // Only the first Variables.xml found anywhere in the extracted tree is read.
                if (varFile != null) 
                {
                    try {
                        string xml = File.ReadAllText(varFile);
                        var doc = XDocument.Parse(xml);
                        // Matching on LocalName finds variable elements whatever XML namespace
                        // they use. Each variable needs a name attribute, and its value is the
                        // text of its first descendant value element, or an empty string when
                        // there is none.
                        var vars = doc.Descendants().Where(x => x.Name.LocalName == "variable");
                        foreach (var v in vars)
                        {
                            string vName = v.Attribute("name")?.Value;
                            string vValue = v.Descendants().FirstOrDefault(x => x.Name.LocalName == "value")?.Value;
                            if (!string.IsNullOrEmpty(vName)) 
                                metadata.SubstitutionVariables[vName] = vValue ?? "";
                        }
                        // The report line is added only when the XML parses; a parse error skips
                        // the variables without failing the refresh.
                        report.AppendLine($"- Substitution Variables: {metadata.SubstitutionVariables.Count} found");
                    } catch { }
                }
                
                // 2. Parse Dimensions (CSV files)
                var csvFiles = Directory.GetFiles(tempExtract, "*.*", SearchOption.AllDirectories);
                // Every extracted file except Variables.xml is parsed as CSV, whatever its
                // extension.
                foreach (var file in csvFiles)
                {
                     if (file.EndsWith("Variables.xml", StringComparison.OrdinalIgnoreCase)) continue;
                     
                     string dimName = Path.GetFileNameWithoutExtension(file);
                     // Applies the same "System" and "import" exclusions as the snapshot path.
                     if (dimName.StartsWith("System", StringComparison.OrdinalIgnoreCase) ||
                         dimName.Contains("import")) continue; // Skip system dims
                     
                     // Parse "ExportedMetadata_<DimName>.csv"
                     if (dimName.Contains("ExportedMetadata"))
                     {
                         // Prefixed names are cut to the part after the prefix:
                         // "ExportedMetadata_Account" splits into "" and "Account", giving
                         // "Account".
                         var parts = dimName.Split(new[] { "ExportedMetadata_" }, StringSplitOptions.None);
                         if (parts.Length > 1) dimName = parts[1];
                     }

                     Dimension dim = new Dimension { Name = dimName };
                     
                     // Read CSV
                     var lines = File.ReadAllLines(file);
                     // An empty file skips header parsing, but the dimension is still added below
                     // with no members and no plan types.
                     if (lines.Length > 0) 
                     {
                         var headers = lines[0].Split(',').Select(h => h.Trim('"').Trim().ToLower()).ToList();
                         int nameIdx = headers.FindIndex(h => h == "member" || h == "name" || h == "member name" || h == "member_name");
                         if (nameIdx == -1) nameIdx = 0;

                         int aliasIdx = headers.FindIndex(h => h.Contains("alias"));
                         int parentIdx = headers.FindIndex(h => h == "parent" || h == "parent name");
                         int storageIdx = headers.FindIndex(h => h == "data storage");
                         int twoPassIdx = headers.FindIndex(h => h == "two pass calculation");
                         int dataTypeIdx = headers.FindIndex(h => h == "data type");
                         int formulaIdx = headers.FindIndex(h => h == "formula");

                         // Extract Cubes/PlanTypes
                         var cubes = headers.Where(h => h.StartsWith("plan type (") && h.EndsWith(")"));
                         // A header such as "Plan Type (Plan1)" becomes the plan type "plan1".
                         // Because headers were lower-cased, plan type names are stored in lower
                         // case, and each name is kept only once.
                         foreach(var c in cubes) 
                         {
                             string cubeName = c.Replace("plan type (", "").Replace(")", "").Trim();
                             if(!dim.PlanTypes.Contains(cubeName)) dim.PlanTypes.Add(cubeName);
                         }

                         int count = 0;
                         for (int i = 1; i < lines.Length; i++)
                         {
                             if (string.IsNullOrWhiteSpace(lines[i])) continue;
                             // Quick split for CSV
                             var fields = lines[i].Split(',');
                             if(fields.Length > nameIdx) {
                                 var m = new Member { Name = fields[nameIdx].Trim('"') };
                                 if(aliasIdx > -1 && fields.Length > aliasIdx) m.Alias = fields[aliasIdx].Trim('"');
                                 if(parentIdx > -1 && fields.Length > parentIdx) m.Parent = fields[parentIdx].Trim('"');
                                 if(storageIdx > -1 && fields.Length > storageIdx) m.DataStorage = fields[storageIdx].Trim('"');
                                 if(twoPassIdx > -1 && fields.Length > twoPassIdx) {
                                     string tp = fields[twoPassIdx].Trim('"');
                                     m.TwoPassCalculation = tp.Equals("true", StringComparison.OrdinalIgnoreCase) || tp.Equals("yes", StringComparison.OrdinalIgnoreCase) || tp == "1";
                                 }
                                 if(dataTypeIdx > -1 && fields.Length > dataTypeIdx) m.DataType = fields[dataTypeIdx].Trim('"');
                                 if(formulaIdx > -1 && fields.Length > formulaIdx) m.Formula = fields[formulaIdx].Trim('"');
                                 dim.Members.Add(m);
                                 count++;
                                 // The check runs after the add, so up to 501 members are kept per
                                 // file here.
                                 if (count > 500) break; 
                             }
                         }
                         // A dimension with no plan type columns is tagged "Common/All", and that
                         // tag then appears in the report and in the prompt's cube tag.
                         if(dim.PlanTypes.Count == 0) dim.PlanTypes.Add("Common/All");
                         report.AppendLine($"- {dimName}: {count} members (Cubes: {string.Join(",", dim.PlanTypes)})");
                     }
                     // Every file that passes the filters is added, even one with zero members.
                     metadata.Dimensions.Add(dim);
                }
            }
            finally
            {
                if (File.Exists(tempZip)) File.Delete(tempZip); 
                if (Directory.Exists(tempExtract)) Directory.Delete(tempExtract, true);
            }

            string json = JsonConvert.SerializeObject(metadata, Formatting.Indented);
            File.WriteAllText(GetCachePath(metadata.AppName), json);

            return report.ToString();
        }

        /// <summary>
        /// Generates a system prompt that includes the cached application context.
        /// </summary>
        public string GetCachedContext()
        {
            // Uses the cache of the current app because no app name is passed. An empty string
            // means there is no readable cache.
            var meta = GetCachedMetadata();
            if (meta == null) return "";
            return GenerateContextPrompt(meta);
        }

        public ApplicationMetadata GetCachedMetadata(string appName = null)
        {
            // A missing file and an unreadable or malformed file both yield null, so callers
            // cannot tell them apart.
            if (!File.Exists(GetCachePath(appName))) return null;
            try
            {
                string json = File.ReadAllText(GetCachePath(appName));
                return JsonConvert.DeserializeObject<ApplicationMetadata>(json);
            }
            catch { return null; }
        }
        
        public string FindDimensionForMember(string memberName)
        {
             var meta = GetCachedMetadata();
             if (meta == null) return "Unknown";
             
             // Dimensions are scanned in cached order, and the first one holding an exact,
             // case-insensitive match on name or alias wins. The same name in a later dimension is
             // never reported.
             foreach(var dim in meta.Dimensions)
             {
                 // Simple exact match
                 if(dim.Members.Exists(m => m.Name.Equals(memberName, StringComparison.OrdinalIgnoreCase) || 
                                           (m.Alias != null && m.Alias.Equals(memberName, StringComparison.OrdinalIgnoreCase))))
                 {
                     return dim.Name;
                 }
             }
             return "Unknown";
        }

        public MemberSearchResult FindMember(string searchText)
        {
            var meta = GetCachedMetadata();
            if (meta == null) return null;

            // Each dimension is tried with all three strategies before the next one, so a partial
            // match in an earlier dimension beats an exact match in a later one.
            foreach (var dim in meta.Dimensions)
            {
                // 1. Exact Match (Name or Alias)
                var match = dim.Members.FirstOrDefault(m => 
                    m.Name.Equals(searchText, StringComparison.OrdinalIgnoreCase) || 
                    (m.Alias != null && m.Alias.Equals(searchText, StringComparison.OrdinalIgnoreCase)));
                
                if (match != null) return new MemberSearchResult 
                { 
                    MemberName = match.Name, 
                    Dimension = dim.Name, 
                    Alias = match.Alias 
                };

                // 2. Partial Match
                var partialMatch = dim.Members.FirstOrDefault(m => 
                    m.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (m.Alias != null && m.Alias.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0));
                
                // A partial match means the search text appears anywhere in the name or alias,
                // ignoring case.
                if (partialMatch != null) return new MemberSearchResult 
                { 
                    MemberName = partialMatch.Name, 
                    Dimension = dim.Name,
                    Alias = partialMatch.Alias 
                };

                // 3. Token Match
                var searchTokens = searchText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Token matching runs only for multi-word input. "Net Income" matches a member
                // whose name plus alias contains both "Net" and "Income" in any order, such as the
                // name "Income_Net", which the partial test above misses.
                if (searchTokens.Length > 1)
                {
                    var tokenMatch = dim.Members.FirstOrDefault(m => 
                    {
                        string mName = m.Name;
                        string mAlias = m.Alias ?? "";
                        string combined = mName + " " + mAlias;
                        return searchTokens.All(token => combined.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
                    });

                    if (tokenMatch != null) return new MemberSearchResult 
                    { 
                        MemberName = tokenMatch.Name, 
                        Dimension = dim.Name,
                        Alias = tokenMatch.Alias 
                    };
                }
            }

            // Returns null when nothing matched in any dimension or no cache exists.
            return null;
        }

        /// <summary>
        /// Formats the metadata as text: a header with the app name and the sync time, then for
        /// each dimension its cube tag and every cached member as "Name (Alias) [Parent: P]", for
        /// example "Jan (January) [Parent: Q1]". An empty alias or parent is omitted.
        /// </summary>
        private string GenerateContextPrompt(ApplicationMetadata metadata)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"*** EPM APPLICATION CONTEXT ({metadata.AppName}) ***");
            sb.AppendLine($"Last Sync (Job): {metadata.LastUpdated}");
            sb.AppendLine();

            foreach (var dim in metadata.Dimensions)
            {
                // Snapshot-parsed dimensions never get plan types, so they print with no cube tag.
                string cubeTag = dim.PlanTypes.Count > 0 ? $" [Cubes: {string.Join(", ", dim.PlanTypes)}]" : "";
                sb.AppendLine($"DIMENSION: {dim.Name}{cubeTag}");
                var memberList = dim.Members.Select(m => 
                {
                    string display = m.Name;
                    if (!string.IsNullOrEmpty(m.Alias))
                        display += $" ({m.Alias})";
                    if (!string.IsNullOrEmpty(m.Parent))
                        display += $" [Parent: {m.Parent}]";
                    return display;
                });
                sb.AppendLine($"  Members: {string.Join(", ", memberList)}");
                sb.AppendLine();
            }
            
            return sb.ToString();
        }
    }
}
