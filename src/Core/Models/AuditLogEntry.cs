/*
 * Holds one audit record with identity, change, context and timing fields. Helpers render the
 * record as a log line or a short summary and classify its status text. The classifiers read only
 * StatusCode, by case-insensitive substring.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Captain_EPM_Addin.Core.Models
{
    public class AuditLogEntry
    {
        public DateTime Time { get; set; }
        public string UserName { get; set; } // Often the user DN
        public string UserFullName { get; set; } // Display Name
        public string PropertyName { get; set; } // Property/Area that was changed
        public string OldValue { get; set; } // Previous value
        public string NewValue { get; set; } // New value
        public string UserIp { get; set; }
        public string Activity { get; set; } // e.g., "Restructured", "Export"
        public string Category { get; set; } // e.g., "Security", "Content"
        public string Details { get; set; }
        public string ArtifactName { get; set; } // e.g., "MyApp", "MyReport"
        public string StatusCode { get; set; } // e.g., "Success", "Failure"
        
        // New properties from Admin API AuditInfo
        public string SessionId { get; set; }
        public string ClientType { get; set; }
        public long? DurationMs { get; set; }
        /// <summary>
        /// Keys compare ignoring case, so "Host" and "host" address the same entry.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> ExtendedProperties { get; set; } = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        
        // Context fields
        public string ApplicationName { get; set; }
        public string PlanType { get; set; }
        public string SourceReport { get; set; }

        public AuditLogEntry()
        {
            // Only these fields start non-null. UserFullName, PropertyName, OldValue, NewValue,
            // Category, SessionId, ClientType and the context fields stay null until they are set.
            Time = DateTime.MinValue;
            UserName = string.Empty;
            UserIp = string.Empty;
            Activity = string.Empty;
            Details = string.Empty;
            ArtifactName = string.Empty;
            StatusCode = string.Empty;
        }

        public AuditLogEntry(DateTime time, string userName, string activity, string status = "Success")
        {
            Time = time;
            UserName = userName ?? string.Empty;
            Activity = activity ?? string.Empty;
            // The status is kept as given, so an explicit null leaves StatusCode null, and
            // IsSuccess then reports true.
            StatusCode = status;
            UserIp = string.Empty;
            Details = string.Empty;
            ArtifactName = string.Empty;
        }

        public override string ToString()
        {
            // Time is printed on a 24-hour clock to the second, followed by the user, the activity
            // and the status in parentheses.
            return string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}: {2} ({3})", Time, UserName, Activity, StatusCode);
        }

        /// <summary>
        /// Returns a formatted summary for display in conversation
        /// </summary>
        public string ToSummary()
        {
            string summary = Activity ?? "";
            if (!string.IsNullOrEmpty(ArtifactName))
            {
                summary += $" - {ArtifactName}";
            }
            // Details is added only when it has between 1 and 50 characters. For example, Activity
            // "Export", ArtifactName "MyApp" and Details "ok" yield "Export - MyApp (ok)".
            if (!string.IsNullOrEmpty(Details) && Details.Length <= 50)
            {
                summary += $" ({Details})";
            }
            return summary;
        }

        /// <summary>
        /// Checks if this entry represents a failed operation
        /// </summary>
        public bool IsFailed()
        {
            if (string.IsNullOrEmpty(StatusCode)) return false;
            string status = StatusCode.ToLower();
            // This check and IsSuccess are independent substring tests, so a status such as
            // "Completed with errors" counts as both failed and successful. A caller that needs a
            // single answer has to choose which check wins.
            return status.Contains("fail") || status.Contains("error") || 
                   status.Contains("denied") || status.Contains("reject");
        }

        /// <summary>
        /// Checks if this entry represents a successful operation
        /// </summary>
        public bool IsSuccess()
        {
            // An empty or null status reads as success here, but IsFailed reports false for it.
            if (string.IsNullOrEmpty(StatusCode)) return true; // Default to success
            string status = StatusCode.ToLower();
            return status.Contains("success") || status.Contains("ok") || 
                   status.Contains("complete");
        }
    }
}
