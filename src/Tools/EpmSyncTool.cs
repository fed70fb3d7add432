/*
 * Builds a JSON metadata cache for an EPM application, holding dimensions with their members and
 * forms, and writes it to metadata_{appName}.json in the add-in's data folder. ExecuteAsync picks
 * one of three sources. The first downloads the CaptainEPM snapshot ZIP through the logged-in
 * session, extracts it and ingests it. The second ingests a local snapshot folder by reading
 * dimension CSVs and form XMLs under its 'resource' directory. The third calls the live API for
 * each dimension and for the forms list. Offline and online results go to the same file, so the
 * latest sync of an app replaces the earlier one. Progress and most failures come back as log
 * text, with failures starting with "Error".
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Captain_EPM_Addin.Core;
using Path = System.IO.Path;

namespace Captain_EPM_Addin.Tools
{
    /// <summary>
    /// Tool for manually syncing/refreshing Oracle EPM metadata into the local cache.
    /// </summary>
    public class EpmSyncTool : IToolExecutor
    {
        private readonly Captain_EPM_Addin.Core.EpmClient _client;
        public EpmSyncTool(Captain_EPM_Addin.Core.EpmClient client = null) { _client = client; }

        public string Name => "epm_sync_metadata";
        public string Description => "Downloads and caches Oracle EPM application metadata (Dimensions, Members, Forms). Can sync from live API, local snapshot, or automatically download 'CaptainEPM' snapshot from server.";
        
        public string Schema => @"{
  ""type"": ""object"",
  ""properties"": {
    ""action"": { ""type"": ""string"", ""enum"": [""sync""], ""description"": ""Action to perform. Currently only 'sync' is supported."" },
    ""app_name"": { ""type"": ""string"", ""description"": ""Application Name. If omitted, auto-detects."" },
    ""snapshot_path"": { ""type"": ""string"", ""description"": ""Local path for manual snapshot ingestion. Use 'AUTO' to download 'CaptainEPM' snapshot from server."" },
    ""auto_download"": { ""type"": ""boolean"", ""description"": ""Set to true to automatically download 'CaptainEPM' snapshot from server."" }
  },
  ""required"": [""action""]
}";

        /// <summary>
        /// Routing order: an "AUTO" snapshot_path (any case) or auto_download=true wins, then any
        /// other non-empty snapshot_path, and otherwise the online path. So
        /// {"snapshot_path":"auto","app_name":"X"} runs the automated download and ignores X.
        /// </summary>
        public async System.Threading.Tasks.Task<string> ExecuteAsync(string argsJson)
        {
            var args = JObject.Parse(argsJson);
            string appName = args["app_name"]?.ToString();
            string snapshotPath = args["snapshot_path"]?.ToString();
            bool autoDownload = args["auto_download"]?.Value<bool>() ?? false;

            if (string.Equals(snapshotPath, "AUTO", StringComparison.OrdinalIgnoreCase) || autoDownload)
            {
                return await SyncFromAutomatedSnapshotAsync();
            }

            if (!string.IsNullOrEmpty(snapshotPath))
            {
                return await SyncFromSnapshotAsync(snapshotPath, appName);
            }

            // Only the online and download paths need a session. Ingesting a local folder works
            // without logging in.
            var client = Ribbon.CurrentSession;
            if (client == null) return "Error: Not logged in.";

            // Resolve app name if not provided (online mode)
            if (string.IsNullOrEmpty(appName))
            {
                var apps = await client.GetApplicationsAsync();
                // With several applications the first one returned is used. Ribbon.CurrentAppName
                // is consulted only when the list is empty.
                if (apps.Count > 0) appName = apps[0];
                else 
                {
                    // Fallback to current app name if known
                    appName = Ribbon.CurrentAppName;
                    if (string.IsNullOrEmpty(appName)) return "Error: Could not detect application name.";
                }
            }
            
            return await SyncOnlineAsync(client, appName);
        }

        /// <summary>
        /// The session is needed both to download the snapshot and to supply HostName, which picks
        /// the per-environment Snapshots folder.
        /// </summary>
        private async Task<string> SyncFromAutomatedSnapshotAsync()
        {
            StringBuilder log = new StringBuilder();
            log.AppendLine($"Starting Automated Snapshot Sync...");
            
            var client = Ribbon.CurrentSession;
            if (client == null) return "Error: Not logged in.";

            try
            {
                // 1. Download the snapshot
                string snapshotName = "CaptainEPM";
                log.AppendLine($"Downloading snapshot '{snapshotName}'...");
                
                byte[] zipData = await client.DownloadFileAsync(snapshotName);
                // A null or zero-length download is treated as a missing snapshot, and nothing is
                // written to disk.
                if (zipData == null || zipData.Length == 0)
                {
                    return "Error: Download returned empty file. Ensure 'CaptainEPM' snapshot exists.";
                }
                // Integer division, so 1500 bytes is logged as 1 KB.
                log.AppendLine($"Download complete ({zipData.Length / 1024} KB).");

                // 2. Save and Extract
                string baseDir = AppPathManager.GetEnvironmentDir(client.HostName, "Snapshots");
                // The ZIP (CaptainEPM.zip) and its extraction folder (CaptainEPM) sit side by side
                // in the same folder, and each run overwrites the ZIP.
                string extractPath = Path.Combine(baseDir, snapshotName);  // Use name without suffix for extract dir
                string zipPath = Path.Combine(baseDir, snapshotName + ".zip");
                
                // Ensure dir
                Directory.CreateDirectory(baseDir);

                File.WriteAllBytes(zipPath, zipData);
                log.AppendLine($"Saved ZIP to: {zipPath}");

                // The earlier extraction is removed first because ExtractToDirectory throws on
                // files that already exist. If the delete fails silently, the extraction throws
                // and the outer catch returns the error together with the log.
                if (Directory.Exists(extractPath))
                {
                    try { Directory.Delete(extractPath, true); } catch { }
                }
                Directory.CreateDirectory(extractPath);
                
                log.AppendLine($"Extracting to: {extractPath}");
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractPath);
                log.AppendLine("Extraction complete.");

                // 3. Ingest using existing snapshot logic
                string result = await SyncFromSnapshotAsync(extractPath);
                
                // An "Error:" result from ingestion is returned as is, without the success line.
                if (result.StartsWith("Error")) return result;
                return result + "\n✅ Metadata sync complete! The EPM metadata has been successfully downloaded and cached. You can now query dimensions, members, and forms.";
            }
            catch (Exception ex)
            {
                // The log shows how far the download and extraction got before the failure.
                return $"Error during automated sync: {ex.Message}\nLog:\n{log}";
            }
        }

        /// <summary>
        /// Returns the log on success or an "Error..." string; exceptions are caught rather than
        /// thrown. Without appName, the name is taken from the folder that holds 'resource'.
        /// </summary>
        private async Task<string> SyncFromSnapshotAsync(string snapshotPath, string appName = null)
        {
            StringBuilder log = new StringBuilder();
            log.AppendLine($"Ingesting Metadata from: {snapshotPath}");

            try
            {
                // Throws if snapshotPath does not exist, and the catch below reports that as an
                // ingestion error.
                string resourceDir = FindResourceDirectory(snapshotPath);
                if (resourceDir == null) return $"Error: Could not find 'resource' directory in {snapshotPath}. Snapshot might be empty or invalid structure.";

                if (string.IsNullOrEmpty(appName))
                {
                    var parent = Directory.GetParent(resourceDir);
                    if (parent != null && parent.Name.StartsWith("HP-"))
                    {
                        // Strips the three-character "HP-" prefix, so a parent folder "HP-Plan1"
                        // gives the application name "Plan1".
                        appName = parent.Name.Substring(3);
                    }
                    else
                    {
                        appName = "CaptainEPM_App";
                        // A fallback name makes the cache file metadata_CaptainEPM_App.json,
                        // separate from any file keyed by the real application name.
                        log.AppendLine("Warning: Could not deduce App Name from folder. Using 'CaptainEPM_App'.");
                    }
                }

                log.AppendLine($"Target Application: {appName}");

                var metadata = new JObject
                {
                    ["appName"] = appName,
                    ["syncDate"] = DateTime.Now.ToString("s"),
                    ["source"] = "Offline Snapshot",
                    ["dimensions"] = new JObject(),
                    ["forms"] = new JArray()
                };

                // --- 1. Parse Dimensions ---
                string commonDimsPath = Path.Combine(resourceDir, "Global Artifacts", "Common Dimensions", "Standard Dimensions");
                if (Directory.Exists(commonDimsPath))
                {
                    // Each CSV's file name, without its extension, becomes the key under
                    // "dimensions". Any file that fails is logged and left out.
                    var files = Directory.GetFiles(commonDimsPath, "*.csv");
                    log.AppendLine($"Found {files.Length} dimension files.");

                    foreach (var file in files)
                    {
                        var dimName = Path.GetFileNameWithoutExtension(file);
                        try
                        {
                            var members = ParseDimensionCsv(file);
                            ((JObject)metadata["dimensions"])[dimName] = members;
                        }
                        catch (Exception ex)
                        {
                            log.AppendLine($" Failed to parse {dimName}: {ex.Message}");
                        }
                    }
                    // This counts every CSV found, including those that failed above.
                    log.AppendLine($"Parsed {files.Length} dimensions.");
                }
                else
                {
                    log.AppendLine($"Warning: Dimensions directory not found at {commonDimsPath}");
                }

                // --- 2. Parse Forms ---
                string cubePath = Path.Combine(resourceDir, "Cube");
                if (Directory.Exists(cubePath))
                {
                    // Forms from all cubes go into one flat "forms" array with no cube recorded.
                    // The XML search covers subfolders of each cube's Data Forms.
                    var cubeDirs = Directory.GetDirectories(cubePath);
                    foreach (var cube in cubeDirs)
                    {
                        string dataFormsPath = Path.Combine(cube, "Data Forms");
                        if (Directory.Exists(dataFormsPath))
                        {
                            log.AppendLine($"Scanning Forms in Cube '{Path.GetFileName(cube)}'...");
                            var xmlFiles = Directory.GetFiles(dataFormsPath, "*.xml", SearchOption.AllDirectories);
                            int formCount = 0;
                            
                            foreach (var f in xmlFiles)
                            {
                                try
                                {
                                    var form = ParseFormXml(f);
                                    // Only files whose root element is a form and that parse
                                    // without error are added and counted.
                                    if (form != null)
                                    {
                                        ((JArray)metadata["forms"]).Add(form);
                                        formCount++;
                                    }
                                }
                                catch { }
                            }
                            log.AppendLine($"  Found {formCount} forms.");
                        }
                    }
                }

                // --- 3. Save ---
                // The same file as online sync (the one epm_metadata and the chat's EPM context
                // read), so either source overwrites the other's cache for that app. MetadataService
                // keeps its own format in a file of its own.
                string cachePath = AppPathManager.AppDataPath($"metadata_{appName}.json");
                
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllText(cachePath, metadata.ToString(Newtonsoft.Json.Formatting.Indented));
                
                log.AppendLine($"Metadata saved to: {cachePath}");
                
                // Summary
                var dimsObj = metadata["dimensions"] as JObject;
                // The counts are read back from the saved object, so a dimension that failed to
                // parse is not included.
                int dimCount = dimsObj?.Count ?? 0;
                var formsArr = metadata["forms"] as JArray;
                int formCount2 = formsArr?.Count ?? 0;
                
                log.AppendLine();
                log.AppendLine("✅ Metadata sync complete!");
                log.AppendLine($"   • Application : {appName}");
                log.AppendLine($"   • Dimensions  : {dimCount}");
                log.AppendLine($"   • Forms       : {formCount2}");
                // The time shown is read again here, so it can differ slightly from the syncDate
                // stored in the file.
                log.AppendLine($"   • Sync Date   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                log.AppendLine($"   • Source      : Offline Snapshot");
                log.AppendLine("Metadata is ready — you can now query dimensions, members, and forms.");
                
                return log.ToString();
            }
            catch (Exception ex)
            {
                return $"Error during ingestion: {ex.Message}\nLog:\n{log}";
            }
        }

        /// <summary>
        /// The first line that is not blank and does not start with '#' or '&lt;' is the header
        /// row, and everything after it is data. With no such line the result is an empty array.
        /// Each member becomes {name, parent?, alias?, storage?}, and optional fields appear only
        /// when non-empty. Example: with headers "Account,Parent,Alias: Default" the row
        /// "Sales,Revenue," gives {name:"Sales", parent:"Revenue"}.
        /// </summary>
        private JArray ParseDimensionCsv(string filePath)
        {
            var root = new JArray();
            var lines = File.ReadAllLines(filePath);
            
            string[] headers = null;
            int dataStart = 0;
            
            // Skip comments/metadata at start
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                if (!line.StartsWith("#") && !line.StartsWith("<") && !string.IsNullOrWhiteSpace(line))
                {
                    headers = ParseCsvLine(lines[i]);
                    dataStart = i + 1;
                    break;
                }
            }

            if (headers == null) return new JArray();

            // Identify indices
            // Dimension Name = "Member" or dimension name (first non-relationship column)
            int nameIdx = Array.FindIndex(headers, h => 
                !h.Contains(":") && (h.Equals("Member", StringComparison.OrdinalIgnoreCase) || 
                h.Equals("Account", StringComparison.OrdinalIgnoreCase) ||
                h.Equals("Entity", StringComparison.OrdinalIgnoreCase) ||
                h.Equals("Period", StringComparison.OrdinalIgnoreCase) ||
                h.Equals("Years", StringComparison.OrdinalIgnoreCase) ||
                h.Equals("Scenario", StringComparison.OrdinalIgnoreCase) ||
                h.Equals("Version", StringComparison.OrdinalIgnoreCase) ||
                h.Equals("Currency", StringComparison.OrdinalIgnoreCase) ||
                h.Equals("Department", StringComparison.OrdinalIgnoreCase) ||
                h.Equals("Business Unit", StringComparison.OrdinalIgnoreCase) ||
                h.Equals("Product", StringComparison.OrdinalIgnoreCase) ||
                h.Equals("Region", StringComparison.OrdinalIgnoreCase)));                          
            
            // If no dimension name column found, use first column
            if (nameIdx == -1) nameIdx = 0;
            
            // Parent needs an exact header match (any case). Alias takes the first header starting
            // with "Alias", and storage the first containing "Data Storage".
            int parentIdx = Array.FindIndex(headers, h => h.Equals("Parent", StringComparison.OrdinalIgnoreCase));
            int aliasIdx = Array.FindIndex(headers, h => h.StartsWith("Alias", StringComparison.OrdinalIgnoreCase));
            int storageIdx = Array.FindIndex(headers, h => h.IndexOf("Data Storage", StringComparison.OrdinalIgnoreCase) >= 0);

            for (int i = dataStart; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                
                var cols = ParseCsvLine(lines[i]);
                // A row too short to reach the name column is skipped. Short rows otherwise lose
                // only the fields they lack.
                if (cols.Length <= nameIdx) continue;

                var node = new JObject();
                node["name"] = cols[nameIdx];
                if (parentIdx >= 0 && cols.Length > parentIdx && !string.IsNullOrEmpty(cols[parentIdx]))
                    node["parent"] = cols[parentIdx];
                if (aliasIdx >= 0 && cols.Length > aliasIdx && !string.IsNullOrEmpty(cols[aliasIdx]))
                    node["alias"] = cols[aliasIdx];
                if (storageIdx >= 0 && cols.Length > storageIdx && !string.IsNullOrEmpty(cols[storageIdx]))
                    node["storage"] = cols[storageIdx];

                root.Add(node);
            }

            return root; 
        }

        /// <summary>
        /// A comma split that honours double-quoted values, so "a,\"b,c\",d" gives three fields.
        /// </summary>
        private string[] ParseCsvLine(string line)
        {
            return HierarchyReader.SplitCsvLine(line).Select(s => s.Trim()).ToArray(); 
        }

        /// <summary>
        /// Returns {name, description, rows, columns, pov}, where each axis holds the distinct
        /// dimension names found under it, in document order. The name falls back to the file name.
        /// A root element other than "form", or any load or parse error, returns null, and the
        /// caller skips that file.
        /// </summary>
        private JObject ParseFormXml(string file)
        {
            try
            {
                var doc = XDocument.Load(file);
                var root = doc.Root;
                if (root?.Name.LocalName != "form") return null;

                var form = new JObject();
                form["name"] = root.Attribute("name")?.Value ?? Path.GetFileNameWithoutExtension(file);
                form["description"] = root.Element("description")?.Value;
                
                var rows = new JArray();
                foreach (var dim in root.Descendants("rows").Descendants("dimension").Select(d => d.Attribute("name")?.Value).Where(x => x != null).Distinct())
                    rows.Add(dim);
                form["rows"] = rows;

                var cols = new JArray();
                foreach (var dim in root.Descendants("columns").Descendants("dimension").Select(d => d.Attribute("name")?.Value).Where(x => x != null).Distinct())
                    cols.Add(dim);
                form["columns"] = cols;
                
                var pov = new JArray();
                foreach (var dim in root.Descendants("pov").Descendants("dimension").Select(d => d.Attribute("name")?.Value).Where(x => x != null).Distinct())
                    pov.Add(dim);
                form["pov"] = pov;

                return form;
            }
            catch { return null; }
        }

        /// <summary>
        /// A path ending in "resource" (any case) is returned without checking that it exists.
        /// Otherwise the whole tree is searched and the first match is returned, or null when there
        /// is none.
        /// </summary>
        private string FindResourceDirectory(string path)
        {
            if (path.EndsWith("resource", StringComparison.OrdinalIgnoreCase)) return path;
            var dirs = Directory.GetDirectories(path, "resource", SearchOption.AllDirectories);
            return dirs.FirstOrDefault();
        }

        /// <summary>
        /// Fetches each dimension's members one by one. A failing dimension is logged and skipped.
        /// A null result is left out without the " Done." line. The forms response is parsed from
        /// JSON text into "forms". The file is written even if every fetch failed, and the summary
        /// gives no forms count.
        /// </summary>
        private async Task<string> SyncOnlineAsync(EpmClient client, string appName)
        {
            StringBuilder log = new StringBuilder();
            log.AppendLine($"Starting Online Metadata Sync for '{appName}'...");
            
            // Initial structure
            var metadata = new JObject
            {
                ["appName"] = appName,
                ["syncDate"] = DateTime.Now.ToString("s"),
                ["source"] = "Online API",
                ["dimensions"] = new JObject(),
                ["forms"] = new JArray()
            };

            try
            {
                // 1. Fetch Dimensions
                log.AppendLine("Fetching Dimensions...");
                var dims = await client.GetDimensionsAsync(appName);
                log.AppendLine($"Found {dims.Count} dimensions.");

                foreach (var dim in dims)
                {
                    log.Append($"Fetching members for {dim}...");
                    try
                    {
                        var data = await client.GetDimensionMembersAsync(appName, dim);
                        if (data != null)
                        {
                            metadata["dimensions"][dim] = data;
                            log.AppendLine(" Done.");
                        }
                    }
                    catch (Exception ex)
                    {
                        log.AppendLine($" Failed: {ex.Message}");
                    }
                }

                // 2. Fetch Forms
                log.Append("Fetching Forms list...");
                try 
                {
                    string formsJson = await client.GetFormsAsync(appName);
                    metadata["forms"] = JObject.Parse(formsJson);
                    log.AppendLine(" Done.");
                }
                catch(Exception ex) { log.AppendLine($" Failed: {ex.Message}: {ex.Message}"); }

                // 3. Save - the same location as the snapshot sync
                string cachePath = AppPathManager.AppDataPath($"metadata_{appName}.json");
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                File.WriteAllText(cachePath, metadata.ToString(Newtonsoft.Json.Formatting.Indented));
                
                log.AppendLine($"Metadata saved (Online) to: {cachePath}");

                // Summary
                var dimsObj = metadata["dimensions"] as JObject;
                int dimCount = dimsObj?.Count ?? 0;
                
                log.AppendLine();
                log.AppendLine("✅ Metadata sync complete!");
                log.AppendLine($"   • Application : {appName}");
                log.AppendLine($"   • Dimensions  : {dimCount}");
                log.AppendLine($"   • Sync Date   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                log.AppendLine($"   • Source      : Online API");
                log.AppendLine("Metadata is ready — you can now query dimensions, members, and forms.");

                return log.ToString();
            }
            catch (Exception ex)
            {
                return $"Error during sync: {ex.Message}\nLog:\n{log}";
            }
        }
    }
}
