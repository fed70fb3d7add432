/*
 * Data shapes for cache cleanup: CleanupPolicy describes what to sweep, and each run yields a
 * CleanupReport holding one PolicyResult per policy, whose DeletedItem entries carry the sizes
 * behind the freed-byte totals and the text summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Captain_EPM_Addin.Core
{
    public class CleanupPolicy
    {
        public string  Name               { get; set; }
        public string  BaseDir            { get; set; }
        public string  SearchPattern      { get; set; }
        public bool    Recursive          { get; set; }
        /// <summary>
        /// Age threshold in days; 0 makes every existing item eligible.
        /// </summary>
        public int     MaxAgeDays         { get; set; }
        /// <summary>
        /// Number of newest items spared from age-based deletion; forced cleanup ignores it.
        /// </summary>
        public int     PreserveCount      { get; set; }
        /// <summary>
        /// When true, only top-level subfolders are handled and SearchPattern is not used.
        /// </summary>
        public bool    SweepDirectories   { get; set; }
        public string  DirectoryPrefix    { get; set; }
        public string  FilePrefix         { get; set; }
        public HashSet<string> ExcludeFilenames { get; set; }
    }

    public class CleanupReport
    {
        public bool   DryRun      { get; set; }
        public DateTime StartedAt     { get; set; }
        public DateTime CompletedAt   { get; set; }
        public List<PolicyResult> Results { get; set; } = new List<PolicyResult>();
        /// <summary>
        /// Sums the bytes freed by each policy; in a dry run this is the space a real run would
        /// release.
        /// </summary>
        public long TotalFreedBytes => Results.Sum(r => r.FreedBytes);

        public string ToSummary()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(DryRun ? "🔍 Dry Run — no files were actually deleted" : "🗑️ Cleanup Complete");
            sb.AppendLine(new string('─', 50));
            foreach (var r in Results)
            {
                // A policy with nothing listed shows the empty box even if it recorded errors,
                // which appear on indented lines below it.
                string icon = r.Deleted.Count > 0 ? "✅" : "⬜";
                sb.AppendLine($"  {icon} {r.PolicyName,-35} {r.Deleted.Count,4} deleted   {FormatSize(r.FreedBytes),10}");
                foreach (var e in r.Errors) sb.AppendLine($"      ⚠️  {e}");
            }
            sb.AppendLine(new string('─', 50));
            sb.AppendLine($"  Total space freed: {FormatSize(TotalFreedBytes)}");
            sb.AppendLine($"  Duration: {(CompletedAt - StartedAt).TotalSeconds:0.0}s");
            return sb.ToString();
        }
        private static string FormatSize(long bytes)
        {
            string[] s = { "B", "KB", "MB", "GB" };
            double len = bytes; int order = 0;
            while (len >= 1024 && order < s.Length - 1) { order++; len /= 1024; }
            return string.Format("{0:0.##} {1}", len, s[order]);
        }
    }

    public class PolicyResult
    {
        public string PolicyName { get; set; }
        public List<DeletedItem> Deleted { get; set; } = new List<DeletedItem>();
        public List<string> Errors { get; set; } = new List<string>();
        /// <summary>
        /// Derived from the logged item sizes, not by measuring disk space afterwards.
        /// </summary>
        public long FreedBytes => Deleted.Sum(d => d.SizeBytes);
    }

    public class DeletedItem
    {
        public string   Path         { get; set; }
        public long     SizeBytes    { get; set; }
        public DateTime LastModified { get; set; }
    }
}
