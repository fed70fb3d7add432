/*
 * Keeps a per-host local copy of an EPM migration snapshot. SyncAsync downloads it through
 * EpmClient, checks that it is a ZIP, replaces the previous ZIP and extraction, unpacks it and
 * writes a small JSON metadata file. The other public methods only read what SyncAsync left: the
 * extraction folder, the ZIP bytes, and the last sync time and snapshot name. A host's files live
 * in a Snapshots folder from AppPathManager, keyed by a short hash of the host name, and the lock
 * guards only the deletion step.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core
{
    public static class SnapshotManager
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// Turns a host name into a folder key: the MD5 of its UTF-8 bytes as uppercase hex, cut to
        /// 10 characters. The same string always gives the same key, but names that differ only in
        /// case give different folders; null or empty becomes "Local".
        /// </summary>
        private static string GetShortHostName(string hostName)
        {
            if (string.IsNullOrEmpty(hostName)) return "Local";
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(hostName));
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 10);
            }
        }

        private static string GetBasePath(string hostName)
        {
            return AppPathManager.GetEnvironmentDir(GetShortHostName(hostName), "Snapshots");
        }

        private static string GetMetadataFile(string hostName)
        {
            return Path.Combine(GetBasePath(hostName), "sync_metadata.json");
        }

        /// <summary>
        /// Returns the extraction folder. Throws on a null client, a bad download, old files that
        /// cannot be removed, or a failed extraction; the metadata file is written only after
        /// extraction succeeds.
        /// </summary>
        public static async Task<string> SyncAsync(EpmClient client, string snapshotName = "CaptainEPM")
        {
            if (client == null) throw new ArgumentNullException(nameof(client));

            string basePath = GetBasePath(client.HostName);
            string zipPath = Path.Combine(basePath, snapshotName + ".zip");
            string extractPath = Path.Combine(basePath, snapshotName);

            // Download the snapshot first to ensure we have valid data before wiping local files
            byte[] snapshotBytes = await client.DownloadFileAsync(snapshotName);
            
            // Validate snapshot server response
            if (snapshotBytes == null || snapshotBytes.Length < 4)
            {
                // Fewer than four bytes cannot hold the ZIP signature checked next.
                throw new Exception($"Snapshot '{snapshotName}' download returned empty or invalid data. Please verify your connection.");
            }

            // The ZIP file signature is "PK\x03\x04" (0x50 0x4B 0x03 0x04)
            if (snapshotBytes[0] != 0x50 || snapshotBytes[1] != 0x4B || snapshotBytes[2] != 0x03 || snapshotBytes[3] != 0x04)
            {
                // Not a ZIP file; check if it's an HTML error page or text error
                string preview = Encoding.UTF8.GetString(snapshotBytes, 0, Math.Min(snapshotBytes.Length, 150));
                // Only the first 150 bytes are decoded, which is enough to recognize an HTML error
                // page or the server's missing-snapshot message; any other content is quoted in
                // the exception.
                if (preview.Contains("<!DOCTYPE html") || preview.Contains("<html") || preview.Contains("<h1"))
                {
                    throw new Exception($"EPM Cloud session expired or returned an error page instead of a snapshot. Please try logging in to EPM again.");
                }
                else if (preview.Contains("Invalid file : CaptainEPM."))
                {
                    throw new Exception($"Snapshot \"CaptainEPM\" was not found on your EPM App. Please access Migration option and make sure this snapshot exist on your App");    
                }
                else
                {
                    throw new Exception($"Downloaded file is not a valid ZIP snapshot. (Content Preview: {preview})");
                }
            }

            // Clean up old extraction
            try
            {
                // Deletion happens only after the new data has passed validation, so a failed
                // download leaves the previous snapshot in place.
                lock (_lock)
                {
                    if (Directory.Exists(extractPath))
                    {
                        Directory.Delete(extractPath, true);
                    }

                    if (File.Exists(zipPath))
                    {
                        File.Delete(zipPath);
                    }
                }
            }
            catch (IOException ex)
            {
                throw new Exception("Could not clear previous snapshot files. They may be in use by another process. Error: " + ex.Message);
            }

            // The old files are already gone at this point, so a failure in this block leaves at
            // most a partly extracted folder.
            try
            {
                // Save ZIP and extract
                File.WriteAllBytes(zipPath, snapshotBytes);
                SafeExtractToDirectory(zipPath, extractPath);
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to extract metadata snapshot: {ex.Message}. The snapshot might be corrupted.");
            }

            // Save sync metadata
            var meta = new JObject
            {
                ["lastSync"] = DateTime.UtcNow.ToString("o"),
                ["snapshotName"] = snapshotName,
                ["sizeBytes"] = snapshotBytes.Length
            };
            // lastSync is stored as a UTC round-trip string and sizeBytes is the ZIP length;
            // GetLastSyncTime and GetLastSnapshotName read this file back.
            File.WriteAllText(GetMetadataFile(client.HostName), meta.ToString());

            return extractPath;
        }

        /// <summary>
        /// Extracts one entry at a time so that entries resolving outside the destination can be
        /// skipped and long paths handled; existing files are overwritten.
        /// </summary>
        private static void SafeExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName)
        {
            // If directory does not exist, create it
            if (!Directory.Exists(destinationDirectoryName))
            {
                Directory.CreateDirectory(destinationDirectoryName);
            }

            // The trailing separator stops a sibling folder that shares the prefix, such as
            // CaptainEPM2 beside CaptainEPM, from passing the containment check below.
            string destinationRoot = Path.GetFullPath(destinationDirectoryName).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

            using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(sourceArchiveFileName))
            {
                foreach (System.IO.Compression.ZipArchiveEntry entry in archive.Entries)
                {
                    // GetFullPath resolves ".." segments, so an entry named ..\x.txt under
                    // root\CaptainEPM resolves to root\x.txt and is skipped.
                    string destinationPath = Path.Combine(destinationDirectoryName, entry.FullName);

                    // Normalize path to handle forward/backslashes correctly
                    destinationPath = Path.GetFullPath(destinationPath);

                    // Skip entries that would land outside the destination directory
                    if (!destinationPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // An entry with an empty Name is a folder entry, whose FullName ends with a
                    // separator.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // This is a directory
                        if (!Directory.Exists(destinationPath))
                        {
                            try
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                            catch (PathTooLongException)
                            {
                                // Fallback for long paths using extended length syntax
                                if (destinationPath.Length > 248 && !destinationPath.StartsWith(@"\\?\"))
                                {
                                    // The prefix is added only for paths longer than 248
                                    // characters; a shorter path that still throws is left
                                    // uncreated.
                                    Directory.CreateDirectory(@"\\?\" + destinationPath);
                                }
                            }
                        }
                        continue;
                    }

                    // It is a file. Ensure path is extended-length if necessary
                    if (destinationPath.Length >= 250 && !destinationPath.StartsWith(@"\\?\"))
                    {
                        // A file path of 250 characters or more gets the extended-length prefix up
                        // front, and the parent folder below is taken from that prefixed path.
                        destinationPath = @"\\?\" + destinationPath;
                    }

                    string dirName = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(dirName))
                    {
                        try
                        {
                            Directory.CreateDirectory(dirName);
                        }
                        catch (PathTooLongException)
                        {
                            if (dirName.Length >= 248 && !dirName.StartsWith(@"\\?\"))
                            {
                                Directory.CreateDirectory(@"\\?\" + dirName);
                            }
                        }
                    }
                    try
                    {
                        // A file that still raises PathTooLongException is skipped and extraction
                        // continues; other exceptions propagate to SyncAsync.
                        entry.ExtractToFile(destinationPath, true);
                    }
                    catch (PathTooLongException)
                    {
                        // Skip files that are still too long even with extended prefix to avoid aborting extraction
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the folder does not exist, which ObjectAnalyzer treats as not synced.
        /// </summary>
        public static string GetExtractedPath(string hostName, string snapshotName = "CaptainEPM")
        {
            string extractPath = Path.Combine(GetBasePath(hostName), snapshotName);
            if (!Directory.Exists(extractPath)) return null;
            return extractPath;
        }

        public static byte[] GetSnapshotBytes(string hostName, string snapshotName = "CaptainEPM")
        {
            string zipPath = Path.Combine(GetBasePath(hostName), snapshotName + ".zip");
            // Returns the ZIP kept by the last sync, or null when there is none.
            if (File.Exists(zipPath))
                return File.ReadAllBytes(zipPath);
            return null;
        }

        /// <summary>
        /// Any failure to read or parse the metadata yields null, the same as a missing file.
        /// </summary>
        public static DateTime? GetLastSyncTime(string hostName)
        {
            try
            {
                string metaFile = GetMetadataFile(hostName);
                if (File.Exists(metaFile))
                {
                    string content = File.ReadAllText(metaFile);
                    var jObj = JObject.Parse(content);
                    string syncStr = jObj["lastSync"]?.ToString();
                    if (!string.IsNullOrEmpty(syncStr))
                    {
                        DateTime utc = DateTime.Parse(syncStr);
                        // The stored value is UTC; it is returned in local time.
                        return utc.ToLocalTime();
                    }
                }
            }
            catch { }
            return null;
        }

        public static string GetLastSnapshotName(string hostName)
        {
            try
            {
                string metaFile = GetMetadataFile(hostName);
                if (File.Exists(metaFile))
                {
                    string content = File.ReadAllText(metaFile);
                    var jObj = JObject.Parse(content);
                    return jObj["snapshotName"]?.ToString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uses the snapshot name recorded at the last sync, or CaptainEPM when no metadata exists,
        /// and reports whether that snapshot's extraction folder is present.
        /// </summary>
        public static bool IsSynced(string hostName)
        {
            string snapshotName = GetLastSnapshotName(hostName) ?? "CaptainEPM";
            return GetExtractedPath(hostName, snapshotName) != null;
        }
    }
}
