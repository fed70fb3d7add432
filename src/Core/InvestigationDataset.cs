/*
 * Plain data holders for an investigation result. The dataset groups dates, per-key value lists,
 * raw and classified audit entries, anomalies, timeline entries and insights. None of these types
 * has behaviour; every collection starts empty, so callers can add without null checks.
 */
using System;
using System.Collections.Generic;
using Captain_EPM_Addin.Core.Models;

namespace Captain_EPM_Addin.Core
{
    public class InvestigationDataset
    {
        public List<string> Dates { get; set; } = new List<string>();
        public Dictionary<string, List<double>> MetricsData { get; set; } = new Dictionary<string, List<double>>();
        public List<AuditLogEntry> AuditEntries { get; set; } = new List<AuditLogEntry>();
        public List<ClassifiedAuditEvent> ClassifiedEvents { get; set; } = new List<ClassifiedAuditEvent>();
        public List<MetricAnomaly> Anomalies { get; set; } = new List<MetricAnomaly>();
        public List<TimelineEntry> Timeline { get; set; } = new List<TimelineEntry>();
        public List<AnalyticsInsight> Insights { get; set; } = new List<AnalyticsInsight>();
        /// <summary>
        /// Starts at 100 until something sets it.
        /// </summary>
        public int HealthScore { get; set; } = 100;
    }

    public class ClassifiedAuditEvent
    {
        public DateTime Date { get; set; }
        public string User { get; set; }
        public string ImpactCategory { get; set; }
        public int ImpactScore { get; set; }
        public string Summary { get; set; }
        /// <summary>
        /// Links the classified event back to its AuditLogEntry, alongside the derived category,
        /// score and summary.
        /// </summary>
        public AuditLogEntry OriginalEntry { get; set; }
    }

    public class MetricAnomaly
    {
        /// <summary>
        /// A string, like the entries of Dates, unlike the DateTime fields of the event and
        /// timeline types.
        /// </summary>
        public string Date { get; set; }
        public string MetricName { get; set; }
        public double PreviousValue { get; set; }
        public double CurrentValue { get; set; }
        public double ChangePercent { get; set; }
        public string Severity { get; set; }
    }

    public class TimelineEntry
    {
        public DateTime Timestamp { get; set; }
        public string EventType { get; set; }
        public string Description { get; set; }
        public int ImpactScore { get; set; }
        public string Source { get; set; }
        public string User { get; set; }
    }

    public class AnalyticsInsight
    {
        public string Category { get; set; }
        public string Severity { get; set; }
        public string Title { get; set; }
        public string Evidence { get; set; }
        public string Recommendation { get; set; }
        public int Priority { get; set; }
    }
}
