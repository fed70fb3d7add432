/*
 * Data shape for one application's performance report: identifying fields, summary figures, and
 * three lists of name/value rows for runtime metrics, per-cube statistics and categorized
 * application statistics. The three list properties have no initializer, so they stay null until
 * something assigns them.
 */
using System;
using System.Collections.Generic;

namespace Captain_EPM_Addin.Core
{
    public class PerformanceReportDto
    {
        public string TenantId { get; set; }
        public string ApplicationName { get; set; }
        public string ReportFileName { get; set; }
        public DateTime ReportDate { get; set; }
        public double SummaryMaintenanceMinutes { get; set; }
        public double SummaryAvgCalcSeconds { get; set; }
        public double SummaryMaxCalcSeconds { get; set; }
        public double SummaryAvgRestructureSeconds { get; set; }
        public int SummaryUserCount { get; set; }
        public int SummaryTotalRequests { get; set; }
        public int SummaryErrorCount { get; set; }

        public List<MetricDto> RuntimeMetrics { get; set; }
        public List<CubeMetricDto> CubeStatistics { get; set; }
        public List<AppStatDto> ApplicationStats { get; set; }
    }

    public class MetricDto
    {
        public string Name { get; set; }
        public double Value { get; set; }
    }

    /// <summary>
    /// Same name/value pair as MetricDto, plus the cube it belongs to and that cube's type.
    /// </summary>
    public class CubeMetricDto
    {
        public string CubeName { get; set; }
        public string CubeType { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
    }

    /// <summary>
    /// Name/value row grouped under a Category label.
    /// </summary>
    public class AppStatDto
    {
        public string Category { get; set; }
        public string Name { get; set; }
        public double Value { get; set; }
    }
}
