/*
 * Keeps a per-user activity log as JSON Lines. LogActivity appends one serialized entry per call
 * to a file in the global ToolActivities cache folder, then trims the file to its newest 500
 * lines. GetRecentLogHistory returns the whole file as raw text. One lock serializes appends,
 * trims and reads within the process.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// One log line; the JsonProperty names fix the camelCase keys written to the file.
    /// </summary>
    public class ActivityLogEntry
    {
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty("user")]
        public string User { get; set; }

        [JsonProperty("hostName")]
        public string HostName { get; set; }

        [JsonProperty("appName")]
        public string AppName { get; set; }

        [JsonProperty("activityType")]
        public string ActivityType { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }

    public static class ToolActivityTracker
    {
        private static readonly object _lock = new object();
        private const int MAX_LOG_COUNT = 500;

        public static void LogActivity(string activityType, string description)
        {
            try
            {
                // Save to the user's global activity log file in %LOCALAPPDATA%
                string logFile = Path.Combine(AppPathManager.GetGlobalCacheDir("ToolActivities"), "activity_log.jsonl");

                var entry = new ActivityLogEntry
                {
                    Timestamp = DateTime.UtcNow.ToString("o"),
                    User = CaptainSession.Email ?? System.Environment.UserName,
                    HostName = Ribbon.CurrentSession?.HostName ?? "Unknown_Host",
                    AppName = Ribbon.CurrentAppName ?? "Global",
                    ActivityType = activityType,
                    Description = description
                };

                string json = JsonConvert.SerializeObject(entry) + System.Environment.NewLine;

                lock (_lock)
                {
                    File.AppendAllText(logFile, json);
                    // Trimming right after each append, under the same lock, keeps the file at 500
                    // lines at most. Example: a 501st line makes TrimLog drop the oldest one.
                    TrimLog(logFile);
                }
            }
            catch { }
        }

        public static string GetRecentLogHistory()
        {
            try
            {
                string logFile = Path.Combine(AppPathManager.GetGlobalCacheDir("ToolActivities"), "activity_log.jsonl");
                if (!File.Exists(logFile))
                    return "";

                lock (_lock)
                {
                    return File.ReadAllText(logFile);
                }
            }
            catch
            {
                // Errors and a missing file both return an empty string.
                return "";
            }
        }

        private static void TrimLog(string logFile)
        {
            if (!File.Exists(logFile)) return;
            var lines = File.ReadAllLines(logFile);
            if (lines.Length > MAX_LOG_COUNT)
            {
                var keep = lines.Skip(lines.Length - MAX_LOG_COUNT).ToArray();
                File.WriteAllLines(logFile, keep);
            }
        }
    }
}
