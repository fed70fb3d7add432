using System;
using System.Linq;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// The local action log, kept in ToolActivityTracker's activity log.
    /// </summary>
    public class LocalLogService : ILocalLogService
    {
        public void LogAction(string action, string details)
        {
            ToolActivityTracker.LogActivity(action, details);
        }

        /// <summary>
        /// The newest entries, oldest first, one line each: time, user, activity and description.
        /// </summary>
        public string GetRecentLogs(int limit = 50)
        {
            var lines = ToolActivityTracker.GetRecentLogHistory()
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) return "No actions have been logged yet.";

            return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - limit)).Select(line =>
            {
                try
                {
                    var e = JsonConvert.DeserializeObject<ActivityLogEntry>(line);
                    return $"{e.Timestamp} | {e.User} | {e.AppName} | {e.ActivityType}: {e.Description}";
                }
                catch { return line; }
            }));
        }
    }
}
