/*
 * Deletes aged cache files and folders according to a fixed, static list of cleanup policies, and
 * reports on cache size. Each public entry point runs its work on the thread pool through
 * Task.Run, picks policies from that shared list and hands each one to ApplyPolicy. ApplyPolicy
 * either sweeps subdirectories or sweeps files by pattern, sorts the matches by last write time,
 * spares the newest PreserveCount items and removes anything older than the age cutoff. RunAsync
 * and RunForceCleanupAsync collect per-policy results into a CleanupReport, while
 * GetCacheCategoriesAsync and GetCacheSummaryAsync only measure sizes and delete nothing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Captain_EPM_Addin.Core
{
    public class CacheCleanupService
    {
        /// <summary>
        /// Built once, when the class is first used; list order is the order of processing and of
        /// every report. SweepDirectories policies handle only top-level subfolders and never use
        /// SearchPattern, so the two snapshots policies split one folder between them: one takes
        /// the .zip files, the other the extracted folders. The legacy roaming policy has
        /// MaxAgeDays 0, so its cutoff is the current moment and every file under that folder is
        /// taken on each run, while the folders themselves stay.
        /// </summary>
        private static readonly List<CleanupPolicy> Policies = new List<CleanupPolicy>
        {
            new CleanupPolicy {
                // Recursive reaches JSON files in nested report folders; PreserveCount 0 means
                // none is spared once it is past 60 days.
                Name           = "Activity Reports Cache",
                BaseDir        = AppDataPath("Cache", "Reports"),
                SearchPattern  = "*.json",
                Recursive      = true,
                MaxAgeDays     = 60,
                PreserveCount  = 0
            },
            new CleanupPolicy {
                Name           = "Sync Metadata JSON",
                BaseDir        = AppDataPath(),
                SearchPattern  = "metadata_*.json",
                Recursive      = false,
                MaxAgeDays     = 30,
                PreserveCount  = 1
            },
            new CleanupPolicy {
                Name           = "Snapshot ZIPs",
                BaseDir        = AppDataPath("snapshots"),
                SearchPattern  = "*.zip",
                Recursive      = false,
                MaxAgeDays     = 14,
                PreserveCount  = 1
            },
            new CleanupPolicy {
                Name           = "Extracted Snapshot Folders",
                BaseDir        = AppDataPath("snapshots"),
                SearchPattern  = null,
                Recursive      = false,
                MaxAgeDays     = 14,
                PreserveCount  = 1,
                SweepDirectories = true
            },
            new CleanupPolicy {
                Name           = "Agent Context Cache",
                BaseDir        = AppDataPath("agent_context"),
                SearchPattern  = "*.json",
                Recursive      = false,
                MaxAgeDays     = 90,
                PreserveCount  = 0,
                ExcludeFilenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                    "query_history.json", "user_preferences.json", "domain_glossary.json"
                }
            },
            new CleanupPolicy {
                Name               = "Temp Metadata Extracts",
                BaseDir            = Path.GetTempPath(),
                SearchPattern      = null,
                Recursive          = false,
                MaxAgeDays         = 1,
                PreserveCount      = 0,
                SweepDirectories   = true,
                DirectoryPrefix    = "CaptainEPM_Meta_"
            },
            new CleanupPolicy {
                Name           = "Temp ZIP Files",
                BaseDir        = Path.GetTempPath(),
                SearchPattern  = "*.zip",
                Recursive      = false,
                MaxAgeDays     = 1,
                PreserveCount  = 0,
                FilePrefix     = "tmp"
            },
            new CleanupPolicy {
                Name           = "Legacy Roaming Migration",
                BaseDir        = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CaptainEPM"),
                SearchPattern  = "*.*",
                Recursive      = true,
                MaxAgeDays     = 0,
                PreserveCount  = 0
            }
        };

        /// <summary>
        /// Variant with no report: a failure in one policy is discarded and the loop moves on to
        /// the next.
        /// </summary>
        public static async Task RunSilentlyAsync()
        {
            await Task.Run(() =>
            {
                foreach (var policy in Policies)
                {
                    try { ApplyPolicy(policy, dryRun: false, log: null); }
                    catch (Exception) { }
                }
            });
        }

        /// <summary>
        /// Runs the matching policies, or all of them when policyFilter is blank, and returns one
        /// PolicyResult per policy. In a dry run ApplyPolicy still records every candidate, so the
        /// report lists what would be deleted and its size.
        /// </summary>
        public static async Task<CleanupReport> RunAsync(bool dryRun = false, string policyFilter = null)
        {
            var report = new CleanupReport { DryRun = dryRun, StartedAt = DateTime.Now };
            await Task.Run(() =>
            {
                // The filter is a case-insensitive substring match: "temp" selects both Temp
                // policies, and "snapshot" selects the ZIP policy and the folder policy.
                var policies = string.IsNullOrWhiteSpace(policyFilter)
                    ? Policies
                    : Policies.Where(p => p.Name.IndexOf(policyFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

                foreach (var policy in policies)
                {
                    var result = new PolicyResult { PolicyName = policy.Name };
                    // An exception escaping ApplyPolicy, for example from listing a directory, is
                    // recorded on that policy's result, and the remaining policies still run.
                    try { ApplyPolicy(policy, dryRun, result); }
                    catch (Exception ex) { result.Errors.Add("Policy error: " + ex.Message); }
                    report.Results.Add(result);
                }
            });
            // StartedAt and CompletedAt bracket the whole run and give the duration shown by
            // ToSummary.
            report.CompletedAt = DateTime.Now;
            return report;
        }

        /// <summary>
        /// Deletes every matched item of the named policies regardless of age or PreserveCount.
        /// Names must equal a policy Name, ignoring case; unknown names are ignored, and a name
        /// listed twice still runs its policy once because the loop walks Policies.
        /// </summary>
        public static async Task<CleanupReport> RunForceCleanupAsync(IEnumerable<string> policyNames)
        {
            var report = new CleanupReport { DryRun = false, StartedAt = DateTime.Now };
            await Task.Run(() =>
            {
                foreach (var policy in Policies.Where(p => policyNames.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    var result = new PolicyResult { PolicyName = policy.Name };
                    try { ApplyPolicy(policy, dryRun: false, log: result, forceAll: true); }
                    catch (Exception ex) { result.Errors.Add("Policy error: " + ex.Message); }
                    report.Results.Add(result);
                }
            });
            report.CompletedAt = DateTime.Now;
            return report;
        }

        /// <summary>
        /// Returns one size entry per policy in list order, with 0 for a missing base folder. It
        /// counts every item that matches the pattern and prefix, with no age, PreserveCount or
        /// ExcludeFilenames filtering, so it measures current size rather than what a cleanup would
        /// free.
        /// </summary>
        public static async Task<List<(string Name, long Bytes)>> GetCacheCategoriesAsync()
        {
            return await Task.Run(() =>
            {
                var breakdown = new List<(string Name, long Bytes)>();

                foreach (var policy in Policies)
                {
                    if (!Directory.Exists(policy.BaseDir)) { breakdown.Add((policy.Name, 0L)); continue; }
                    long total = 0;

                    if (policy.SweepDirectories)
                    {
                        foreach (var dir in Directory.GetDirectories(policy.BaseDir)
                            .Where(d => policy.DirectoryPrefix == null || Path.GetFileName(d).StartsWith(policy.DirectoryPrefix, StringComparison.OrdinalIgnoreCase)))
                        {
                            total += GetDirectorySize(dir);
                        }
                    }
                    else if (policy.SearchPattern != null)
                    {
                        foreach (var f in Directory.GetFiles(policy.BaseDir, policy.SearchPattern,
                            policy.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                            .Where(f => policy.FilePrefix == null || Path.GetFileName(f).StartsWith(policy.FilePrefix, StringComparison.OrdinalIgnoreCase)))
                        {
                            total += new FileInfo(f).Length;
                        }
                    }

                    breakdown.Add((policy.Name, total));
                }
                return breakdown;
            });
        }

        /// <summary>
        /// Builds a fixed-width text table: the name padded to 35 characters, the item count
        /// right-aligned in 5 and the size in 10. Unlike GetCacheCategoriesAsync, it leaves out
        /// policies whose base folder does not exist, and it counts items the same unfiltered way.
        /// </summary>
        public static async Task<string> GetCacheSummaryAsync()
        {
            return await Task.Run(() =>
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("📦 CaptainEPM Cache Summary");
                sb.AppendLine(new string('─', 50));
                long grandTotal = 0;

                foreach (var policy in Policies)
                {
                    if (!Directory.Exists(policy.BaseDir)) continue;
                    long size = 0; int count = 0;

                    if (policy.SweepDirectories)
                    {
                        foreach (var dir in Directory.GetDirectories(policy.BaseDir)
                            .Where(d => policy.DirectoryPrefix == null || Path.GetFileName(d).StartsWith(policy.DirectoryPrefix, StringComparison.OrdinalIgnoreCase)))
                        {
                            size += GetDirectorySize(dir); count++;
                        }
                    }
                    else if (policy.SearchPattern != null)
                    {
                        foreach (var f in Directory.GetFiles(policy.BaseDir, policy.SearchPattern,
                            policy.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                            .Where(f => policy.FilePrefix == null || Path.GetFileName(f).StartsWith(policy.FilePrefix, StringComparison.OrdinalIgnoreCase)))
                        {
                            size += new FileInfo(f).Length; count++;
                        }
                    }

                    grandTotal += size;
                    sb.AppendLine($"  {policy.Name,-35} {count,5} items   {FormatSize(size),10}");
                }

                sb.AppendLine(new string('─', 50));
                // The empty string padded to 5 keeps the total column aligned with the per-policy
                // rows.
                sb.AppendLine($"  {"TOTAL",-35} {"",5}         {FormatSize(grandTotal),10}");
                return sb.ToString();
            });
        }

        /// <summary>
        /// Shared by all cleanup entry points; log may be null when no result is wanted. forceAll
        /// sets the cutoff to DateTime.MaxValue and disables PreserveCount, so every matched item
        /// is taken.
        /// </summary>
        private static void ApplyPolicy(CleanupPolicy policy, bool dryRun, PolicyResult log, bool forceAll = false)
        {
            if (!Directory.Exists(policy.BaseDir)) return;

            // Example: with MaxAgeDays 14 the cutoff is 14 days before now, so a zip last written
            // 20 days ago is deleted and one written 3 days ago is kept.
            var cutoff = forceAll ? DateTime.MaxValue : DateTime.Now.AddDays(-policy.MaxAgeDays);

            if (policy.SweepDirectories)
            {
                var allDirs = Directory.GetDirectories(policy.BaseDir)
                    .Where(d => policy.DirectoryPrefix == null || Path.GetFileName(d).StartsWith(policy.DirectoryPrefix, StringComparison.OrdinalIgnoreCase))
                    .Select(d => new { Path = d, Modified = Directory.GetLastWriteTime(d) })
                    .OrderByDescending(d => d.Modified)
                    .ToList();
                // Sorted newest first, so skipping PreserveCount removes the newest folders from
                // the candidates. With PreserveCount 1 and three old folders, the newest survives
                // even though it is past the cutoff.
                var candidates = (policy.PreserveCount > 0 && !forceAll) ? allDirs.Skip(policy.PreserveCount) : allDirs;

                foreach (var dir in candidates.Where(d => d.Modified < cutoff))
                {
                    // Size is measured before deletion because the folder is gone afterwards, and
                    // this recorded size is what the report counts as freed.
                    long sizeBytes = GetDirectorySize(dir.Path);
                    if (!dryRun) { try { Directory.Delete(dir.Path, recursive: true); } catch { } }
                    log?.Deleted.Add(new DeletedItem { Path = dir.Path, SizeBytes = sizeBytes, LastModified = dir.Modified });
                }
            }
            else if (policy.SearchPattern != null)
            {
                // Exclusions compare only the file name, without its folder, and match
                // case-insensitively through the set's comparer.
                var allFiles = Directory.GetFiles(policy.BaseDir, policy.SearchPattern,
                        policy.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .Where(f => (policy.FilePrefix == null || Path.GetFileName(f).StartsWith(policy.FilePrefix, StringComparison.OrdinalIgnoreCase))
                             && (policy.ExcludeFilenames == null || !policy.ExcludeFilenames.Contains(Path.GetFileName(f))))
                    .Select(f => new { Path = f, Info = new FileInfo(f) })
                    .OrderByDescending(f => f.Info.LastWriteTime)
                    .ToList();
                var candidates = (policy.PreserveCount > 0 && !forceAll) ? allFiles.Skip(policy.PreserveCount) : allFiles;

                foreach (var f in candidates.Where(f => f.Info.LastWriteTime < cutoff))
                {
                    // dryRun skips only the delete; the item is still logged with its size and
                    // timestamp.
                    if (!dryRun) { try { File.Delete(f.Path); } catch { } }
                    log?.Deleted.Add(new DeletedItem { Path = f.Path, SizeBytes = f.Info.Length, LastModified = f.Info.LastWriteTime });
                }
            }
        }

        /// <summary>
        /// The policy initializers call this, so it runs during type initialization; building the
        /// path is left to AppPathManager.
        /// </summary>
        private static string AppDataPath(params string[] sub)
        {
            return AppPathManager.AppDataPath(sub);
        }

        /// <summary>
        /// Sums every file length below path. A file that cannot be read counts as 0, and a failure
        /// to list the tree makes the whole folder count as 0.
        /// </summary>
        private static long GetDirectorySize(string path)
        {
            try { return Directory.GetFiles(path, "*", SearchOption.AllDirectories).Sum(f => { try { return new FileInfo(f).Length; } catch { return 0L; } }); }
            catch { return 0L; }
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit reaches GB, and shows up to
        /// two decimals with trailing zeros dropped. Example: 1536 becomes 1.5 KB, and 3 TB stays
        /// in GB as 3072 GB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            string[] s = { "B", "KB", "MB", "GB" };
            double len = bytes; int order = 0;
            while (len >= 1024 && order < s.Length - 1) { order++; len /= 1024; }
            return string.Format("{0:0.##} {1}", len, s[order]);
        }
    }
}
