/*
 * Builds a performance investigation for one EPM application by merging activity-report metric
 * series, filtered audit log entries and outbox data-management logs into one dataset. From that
 * dataset it derives anomalies, a timeline, rule-based insights and a health score.
 * LoadInvestigationDataAsync runs a fixed pipeline: metrics, audit entries, outbox logs,
 * classification, anomaly detection, timeline, insights, then score. The order matters because
 * each step reads dataset fields that earlier steps fill. The finished dataset is kept in one
 * cached field for GetCachedDataset. BuildInvestigationContext turns a loaded dataset into plain
 * text for a prompt, narrowing its sections to dates named in the user's query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core.Models;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// Core analytics engine for the Performance Investigator.
    /// Correlates EPM activity reports with audit logs to identify performance bottlenecks,
    /// anomalies, and provide actionable recommendations.
    /// </summary>
    public class PerformanceInvestigatorService
    {
        /// <summary>
        /// Supplies the local dashboard data: a list of report date strings plus one value series
        /// per metric name. The series are meant to line up index-for-index with the dates.
        /// </summary>
        private readonly ActivityReportService _activityService;
        private readonly AuditService _auditService;
        private readonly EpmClient _client;
        /// <summary>
        /// Passed to the activity service and used again to choose the local cache folder for
        /// downloaded data-management logs.
        /// </summary>
        private readonly string _appName;
        /// <summary>
        /// Holds the last dataset that LoadInvestigationDataAsync completed. It is null until the
        /// first load finishes, replaced by each later load, and handed back unchanged by
        /// GetCachedDataset.
        /// </summary>
        private InvestigationDataset _cachedDataset;

        public PerformanceInvestigatorService(EpmClient client, string appName)
        {
            _client = client;
            _appName = appName;
            // Both helper services wrap the same client, so audit and report calls go to the same
            // server session; only the activity service is scoped to the application name.
            _activityService = new ActivityReportService(client, appName);
            _auditService = new AuditService(client);
        }

        /// <summary>
        /// Loads and correlates all available data sources into a unified investigation dataset.
        /// </summary>
        public async Task<InvestigationDataset> LoadInvestigationDataAsync(DateTime? start = null, DateTime? end = null, IProgress<string> progress = null)
        {
            var dataset = new InvestigationDataset();

            // 1. Load activity report metrics
            progress?.Report("Loading activity reports...");
            // When this returns null, Dates and MetricsData are never assigned here. Later steps
            // check those two fields for null before reading them.
            var activityData = await _activityService.GetLocalDashboardDataAsync(progress);
            if (activityData != null)
            {
                dataset.Dates = activityData.Dates;
                dataset.MetricsData = activityData.MetricsData;
            }

            // 2. Load audit logs with proper timeframe
            progress?.Report("Fetching audit records...");
            try
            {
                // Lookback window in days for the audit query. With a start date it is the days
                // since start plus 2, clamped to 1..180: a start 10.4 days ago gives (int)10.4 + 2
                // = 12. Without a start, the first report date sets it instead (plus 1, clamped to
                // 7..180). The default of 30 stays when there is no start and either fewer than
                // two report dates or an unparseable first date.
                int days = 30;
                if (start.HasValue)
                {
                    days = Math.Min(180, Math.Max(1, (int)(DateTime.Now - start.Value).TotalDays + 2));
                }
                else if (dataset.Dates != null && dataset.Dates.Count > 1)
                {
                    // Dates holds strings, so the first one is parsed with the current culture. If
                    // parsing fails, the 30-day default is kept.
                    if (DateTime.TryParse(dataset.Dates.First(), out DateTime firstReportDate))
                    {
                        days = Math.Min(180, Math.Max(7, (int)(DateTime.Now - firstReportDate).TotalDays + 1));
                    }
                }

                var rawEntries = await _auditService.GetRecentAuditLogsAsync(days);
                // The day-count fetch is coarse, so entries are filtered again. First, only when
                // both start and end are given, by calendar date inclusive at both ends. Then an
                // entry is kept only if its activity, category or details mention business rules,
                // dimension or application administration, or documents/folders, as
                // case-insensitive substrings. ClassifyAuditEvents repeats these keyword tests and
                // only ever receives entries that passed this filter.
                dataset.AuditEntries = (rawEntries ?? new List<AuditLogEntry>()).Where(e =>
                {
                    if (start.HasValue && end.HasValue)
                    {
                        if (e.Time.Date < start.Value.Date || e.Time.Date > end.Value.Date)
                            return false;
                    }

                    string activity = (e.Activity ?? "").ToLower();
                    string category = (e.Category ?? "").ToLower();
                    string details = (e.Details ?? "").ToLower();
                    bool isBusinessRule = activity.Contains("business rule") || category.Contains("business rule") || details.Contains("business rule") || activity.Contains("rule execution");
                    bool isDimensionAdmin = category.Contains("dimension administration") || activity.Contains("dimension administration") || details.Contains("dimension administration");
                    bool isAppAdmin = category.Contains("application administration") || activity.Contains("application administration") || details.Contains("application administration");
                    bool isDocFolder = category.Contains("document") || category.Contains("folder") || activity.Contains("document") || activity.Contains("folder") || details.Contains("document") || details.Contains("folder");
                    return isBusinessRule || isDimensionAdmin || isAppAdmin || isDocFolder;
                }).ToList();
                progress?.Report($"Loaded {dataset.AuditEntries.Count} audit records.");
            }
            catch (Exception auditEx)
            {
                // Any failure while fetching or filtering audit logs leaves an empty list. The
                // remaining steps then work from the activity metrics and the outbox logs alone.
                dataset.AuditEntries = new List<AuditLogEntry>();
                progress?.Report($"Audit data unavailable — analysis will use activity reports only.");
            }

            // 2.1 Fetch and parse data management logs (outbox/logs)
            var dataLoadLogs = new List<ClassifiedAuditEvent>();
            try
            {
                // Outbox logs arrive already classified, so they skip ClassifyAuditEvents and are
                // merged after it. On failure the empty list declared above is used.
                dataLoadLogs = await FetchDataManagementLogsAsync(start, end, progress);
            }
            catch (Exception) { } // safe fallback

            // 3. Classify and categorize audit events
            progress?.Report("Classifying audit events...");
            // Classified audit entries and outbox events are combined and re-sorted newest first.
            // Every later consumer therefore sees one list and cannot tell the two sources apart,
            // except through OriginalEntry, which only audit-derived events set.
            dataset.ClassifiedEvents = ClassifyAuditEvents(dataset.AuditEntries);
            dataset.ClassifiedEvents.AddRange(dataLoadLogs);
            dataset.ClassifiedEvents = dataset.ClassifiedEvents.OrderByDescending(e => e.Date).ToList();

            // 4. Detect anomalies in metrics
            progress?.Report("Detecting anomalies...");
            // Depends only on dates and metric series. It must run before the timeline and the
            // insights, which both read dataset.Anomalies.
            dataset.Anomalies = DetectAnomalies(dataset.Dates, dataset.MetricsData);

            // 5. Build unified timeline
            progress?.Report("Building unified timeline...");
            dataset.Timeline = BuildUnifiedTimeline(dataset);

            // 6. Generate analytics insights
            progress?.Report("Generating analytics insights...");
            // Insights must exist before scoring, because CalculateHealthScore reads
            // dataset.Insights for its GROWTH, CAPACITY and FRAGMENTATION penalties.
            dataset.Insights = GenerateInsights(dataset);
            dataset.HealthScore = CalculateHealthScore(dataset);

            // Reached only after every step has run. An exception from classification onward
            // propagates to the caller and leaves the previously cached dataset in place.
            _cachedDataset = dataset;
            progress?.Report("Investigation data ready.");
            return dataset;
        }

        /// <summary>
        /// Builds the investigation context string for LLM prompts.
        /// Focuses on the most relevant data based on user query intent.
        /// </summary>
        public string BuildInvestigationContext(InvestigationDataset dataset, string userQuery)
        {
            // Sections are appended in a fixed order: scope, anomalies, audit events, metric
            // values, timeline. A section is skipped when its source is empty. Anomalies,
            // ClassifiedEvents and Timeline are read without null checks, so the dataset must have
            // them set, as LoadInvestigationDataAsync does.
            var sb = new StringBuilder();
            sb.AppendLine("=== ORACLE EPM PERFORMANCE INVESTIGATION CONTEXT ===");
            sb.AppendLine();

            // Basic report metadata
            if (dataset.MetricsData != null && dataset.MetricsData.Count > 0)
            {
                sb.AppendLine($"Data scope: {dataset.Dates?.Count ?? 0} report dates, {dataset.MetricsData.Count} tracked metrics, {dataset.AuditEntries?.Count ?? 0} audit entries.");
                // The 40 keys are taken in dictionary enumeration order, and only then sorted. The
                // line therefore shows an alphabetised sample of 40 keys, not the alphabetically
                // first 40.
                sb.AppendLine($"Tracked metrics: {string.Join(", ", dataset.MetricsData.Keys.Take(40).OrderBy(k => k))}");
                if (dataset.MetricsData.Count > 40)
                    sb.AppendLine($"  ... and {dataset.MetricsData.Count - 40} more.");
                sb.AppendLine();
            }

            // Extract any specific date references from the user query
            var targetDates = ExtractDatesFromQuery(userQuery);

            // 1. Key anomalies
            if (dataset.Anomalies.Count > 0)
            {
                // targetDates holds the dates found in the user's query. When it is empty, every
                // section below falls back to its unscoped form.
                sb.AppendLine("── DETECTED METRIC ANOMALIES ──");
                // With query dates, only anomalies whose date string parses and lies within 3
                // calendar days of some query date are kept. If nothing matches, all anomalies are
                // used, so the section never comes out empty. DetectAnomalies sorts by absolute
                // change, so the 20 printed are the largest in the chosen set.
                var relevantAnomalies = targetDates.Count > 0
                    ? dataset.Anomalies.Where(a => targetDates.Any(td => IsDateNear(a.Date, td, 3))).ToList()
                    : dataset.Anomalies;

                if (relevantAnomalies.Count == 0)
                    relevantAnomalies = dataset.Anomalies;

                foreach (var a in relevantAnomalies.Take(20))
                {
                    // The two-section format puts an explicit sign on both sides: 12.345 prints as
                    // "+12.3" and -4.06 as "-4.1". Zero falls in the first section and prints as
                    // "+0.0".
                    sb.AppendLine($"  [{a.Date}] {a.MetricName}: {a.PreviousValue:N2} → {a.CurrentValue:N2} ({a.ChangePercent:+0.0;-0.0}%) — {a.Severity}");
                }
                sb.AppendLine();
            }

            // 2. Audit events — include a broader subset
            if (dataset.ClassifiedEvents.Count > 0)
            {
                sb.AppendLine("── AUDIT EVENTS (CLASSIFIED) ──");
                // With query dates, every event within 3 days of any of them is included, with no
                // count cap. Otherwise the 50 newest are used. An empty scoped result falls back
                // to the 30 newest events.
                var relevantEvents = targetDates.Count > 0
                    ? dataset.ClassifiedEvents.Where(e => targetDates.Any(td => IsDateNear(e.Date, td, 3))).ToList()
                    : dataset.ClassifiedEvents.OrderByDescending(e => e.Date).Take(50).ToList();

                if (relevantEvents.Count == 0)
                    relevantEvents = dataset.ClassifiedEvents.OrderByDescending(e => e.Date).Take(30).ToList();

                // Group by category for cleaner context
                var grouped = relevantEvents.GroupBy(e => e.ImpactCategory).OrderByDescending(g => g.Key);
                // Groups are ordered by category name in reverse alphabetical order, not by
                // impact, e.g. SECURITY_CHANGE before RULE_EXECUTION before METADATA_CHANGE. The
                // header count covers the whole group, but only its 15 newest events are listed.
                foreach (var group in grouped)
                {
                    sb.AppendLine($"  ▶ {group.Key} ({group.Count()} events):");
                    foreach (var evt in group.OrderByDescending(e => e.Date).Take(15))
                    {
                        sb.AppendLine($"    [{evt.Date:yyyy-MM-dd HH:mm}] {evt.User}: {evt.Summary}");
                    }
                }
                sb.AppendLine();
            }

            // 3. Trend data snapshot — show all metrics with recent values and trend direction
            if (dataset.Dates != null && dataset.Dates.Count > 0)
            {
                // Two modes. Query dates produce a window of values around each date for every
                // metric. Without query dates, each metric gets a single first-to-last summary
                // line.
                if (targetDates.Count > 0)
                {
                    sb.AppendLine("── METRIC VALUES AROUND TARGET DATE ──");

                    // Group metrics into logical categories for cleaner context
                    var sizeMetrics = dataset.MetricsData.Where(m => m.Key.StartsWith("Size:")).OrderBy(m => m.Key);
                    var essbaseMaxMetrics = dataset.MetricsData.Where(m => m.Key.StartsWith("Max Essbase")).OrderBy(m => m.Key);
                    var perCubeMetrics = dataset.MetricsData.Where(m => !m.Key.StartsWith("Size:") && !m.Key.StartsWith("Max Essbase") && m.Key.Contains(":")).OrderBy(m => m.Key);
                    var otherMetrics = dataset.MetricsData.Where(m => !m.Key.StartsWith("Size:") && !m.Key.StartsWith("Max Essbase") && !m.Key.Contains(":")).OrderBy(m => m.Key);

                    AppendMetricGroup("Storage & Sizes", sizeMetrics);
                    AppendMetricGroup("Essbase Aggregated Maximums (across cubes)", essbaseMaxMetrics);
                    AppendMetricGroup("Per-Cube Statistics", perCubeMetrics);
                    AppendMetricGroup("Other Metrics", otherMetrics);
                    sb.AppendLine();

                    // Local function that captures sb, targetDates and dataset. C# allows it to be
                    // declared after the four calls above it. Groups with no metrics print no
                    // header.
                    void AppendMetricGroup(string groupTitle, IEnumerable<KeyValuePair<string, List<double>>> metrics)
                    {
                        var metricsList = metrics.ToList();
                        if (metricsList.Count == 0) return;
                        sb.AppendLine($"  ▶ {groupTitle}:");
                        foreach (var kvp in metricsList)
                        {
                            var series = kvp.Value;
                            if (series == null || series.Count == 0) continue;
                            // Show values around each target date
                            foreach (var td in targetDates)
                            {
                                // Returns -1 only when no date string parses. No distance limit
                                // applies, so a query date months away from the data still selects
                                // the nearest report index.
                                int nearIdx = FindNearestDateIndex(dataset.Dates, td);
                                if (nearIdx >= 0)
                                {
                                    // The window reaches up to 3 points on each side of the
                                    // nearest index. Example: nearIdx 5 with 10 dates and a
                                    // 7-point series gives ws = 2 and we = min(6, 8) = 6, so
                                    // indices 2..6 are printed. The arrow marks the point nearest
                                    // the target.
                                    int ws = Math.Max(0, nearIdx - 3);
                                    // The upper bound is clipped by the shorter of this series and
                                    // the date list, since their lengths may differ.
                                    int we = Math.Min(Math.Min(series.Count, dataset.Dates.Count) - 1, nearIdx + 3);
                                    sb.Append($"    {kvp.Key}: ");
                                    for (int i = ws; i <= we; i++)
                                    {
                                        string marker = (i == nearIdx) ? "►" : " ";
                                        sb.Append($"{marker}[{dataset.Dates[i]}]={series[i]:N2} ");
                                    }
                                    sb.AppendLine();
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Series with fewer than two points print nothing here, even though they count
                    // in the scope line.
                    sb.AppendLine("── ALL TRACKED METRICS (FIRST → LAST VALUE, TREND) ──");
                    // Show all metrics with trend direction
                    foreach (var kvp in dataset.MetricsData.OrderBy(m => m.Key))
                    {
                        var series = kvp.Value;
                        if (series == null || series.Count < 2) continue;
                        double first = series.First();
                        double last = series.Last();
                        // Series that start and end at zero are skipped. When only the first value
                        // is zero, a positive last value reads as +100% and a zero or negative one
                        // as 0%, which shows "→".
                        if (first == 0 && last == 0) continue;
                        double changePct = first != 0 ? ((last - first) / Math.Abs(first)) * 100 : (last > 0 ? 100 : 0);
                        // Changes within ±5% count as flat: 100 → 104 is +4.0% and gets "→", while
                        // 100 → 106 gets "↑".
                        string direction = changePct > 5 ? "↑" : changePct < -5 ? "↓" : "→";
                        sb.AppendLine($"  {kvp.Key}: {first:N2} → {last:N2} ({changePct:+0.0;-0.0}%) {direction}");
                    }
                    sb.AppendLine();
                }
            }

            // 4. Unified timeline (recent events that matter)
            if (dataset.Timeline.Count > 0)
            {
                sb.AppendLine("── UNIFIED TIMELINE (RECENT HIGH-IMPACT EVENTS) ──");
                // The cut-off of 5 keeps Warning (6) and Critical (9) anomalies and audit events
                // scored 5 or more. Info anomalies (3) and low-impact events drop out. The 25
                // newest survivors are printed.
                foreach (var entry in dataset.Timeline.Where(t => t.ImpactScore >= 5).OrderByDescending(t => t.Timestamp).Take(25))
                {
                    sb.AppendLine($"  [{entry.Timestamp:yyyy-MM-dd HH:mm}] (Impact:{entry.ImpactScore}/10) {entry.EventType}: {entry.Description}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets the cached dataset from the last load, or null.
        /// </summary>
        public InvestigationDataset GetCachedDataset() => _cachedDataset;

        // ──── Insight Engine ────

        /// <summary>
        /// Generates pre-computed analytical insights from the investigation data.
        /// These find patterns the LLM would miss (fragmentation, quantified growth, attribution gaps).
        /// </summary>
        public List<AnalyticsInsight> GenerateInsights(InvestigationDataset dataset)
        {
            // Eight independent detectors append insights to this list. Before returning, insights
            // that share the first 50 characters of their title collapse to the one with the
            // highest priority, and the result is sorted by priority descending. Anomalies and
            // ClassifiedEvents are read without null checks.
            var insights = new List<AnalyticsInsight>();
            if (dataset.Dates == null || dataset.Dates.Count < 2 || dataset.MetricsData == null)
                return insights;

            // 1. Detect consistent growth trends per metric
            foreach (var kvp in dataset.MetricsData)
            {
                var series = kvp.Value;
                // Needs at least 4 points. A series that is all zero is skipped, since it has no
                // growth to measure.
                if (series == null || series.Count < 4) continue;
                if (series.All(v => v == 0)) continue;

                // Check last N points for steady increase pattern
                int windowSize = Math.Min(series.Count, 7);
                // Only the last up to 7 points are judged, so older history does not dilute a
                // recent trend.
                var recent = series.Skip(series.Count - windowSize).ToList();
                double first = recent.First();
                double last = recent.Last();
                // A zero or negative starting value would make the percentage undefined or flip
                // its sign, so such windows are skipped.
                if (first <= 0) continue;

                double overallGrowth = ((last - first) / Math.Abs(first)) * 100;

                // Count consecutive increases
                int consecutiveUp = 0;
                // Counts every step where a value exceeds its predecessor, wherever it falls in
                // the window; the rises need not be adjacent.
                for (int i = 1; i < recent.Count; i++)
                {
                    if (recent[i] > recent[i - 1]) consecutiveUp++;
                }

                // Flag as trend if mostly increasing AND significant growth
                if (consecutiveUp >= (recent.Count - 1) * 0.6 && overallGrowth > 15)
                {
                    // The test requires rises on at least 60% of the steps and more than 15%
                    // overall growth. Worked case: window 100,104,103,110,115,120,125 has 5 of 6
                    // rises (≥ 3.6) and exactly +25%. It qualifies, but 25 is not above 25, so it
                    // is Info with priority 4 and the "Monitor" advice.
                    string severity = overallGrowth > 50 ? "Critical" : overallGrowth > 25 ? "Warning" : "Info";
                    insights.Add(new AnalyticsInsight
                    {
                        Category = "GROWTH",
                        Severity = severity,
                        Title = $"{kvp.Key} is growing steadily ({overallGrowth:+0.0}% over last {windowSize} reports)",
                        Evidence = $"{first:N2} → {last:N2} with {consecutiveUp}/{recent.Count - 1} consecutive increases",
                        Recommendation = overallGrowth > 25 ? "Review what is driving this growth. Check for uncontrolled data loads, member additions, or calc script output." : "Monitor this trend. Growth is moderate but sustained.",
                        Priority = severity == "Critical" ? 9 : severity == "Warning" ? 7 : 4
                    });
                }
            }

            // 2. Capacity forecasting (at current growth rate, when do we hit limits)
            foreach (var kvp in dataset.MetricsData.Where(m => m.Key.StartsWith("Size:")))
            {
                var series = kvp.Value;
                // Only keys with the size prefix are forecast. Growth per period averages over the
                // whole series from first to last point, not over the 7-point window used above.
                if (series == null || series.Count < 3) continue;
                double first = series.First();
                double last = series.Last();
                if (first <= 0 || last <= first) continue;

                double growthPerPeriod = (last - first) / (series.Count - 1);
                if (growthPerPeriod <= 0) continue;

                // The limit is compared directly with series values, so those values must be in
                // the same unit. The title counts each report period as a week.
                double capacity = 150.0; // 150 GB storage limit
                double current = last;
                if (current < 1) continue;

                // Worked case: first 40, last 100 over 11 points gives 6 per period, and (150 -
                // 100) / 6 = 8.3 periods. That is not below 8, so the insight is Warning with
                // priority 8, titled "~8 weeks". A series already at or above 150 gives zero or
                // negative periods and no insight.
                double periodsLeft = (capacity - current) / growthPerPeriod;
                if (periodsLeft > 0 && periodsLeft < 52)
                {
                    string severity = periodsLeft < 8 ? "Critical" : periodsLeft < 26 ? "Warning" : "Info";
                    insights.Add(new AnalyticsInsight
                    {
                        Category = "CAPACITY",
                        Severity = severity,
                        Title = $"{kvp.Key}: at current growth, 150 GB limit reached in ~{periodsLeft:N0} weeks",
                        Evidence = $"Growing at {growthPerPeriod:N2} GB per report period. Current: {current:N2} GB",
                        Recommendation = "Review data retention policies, archive old snapshots, and consider cleaning up LCM exports.",
                        Priority = severity == "Critical" ? 10 : severity == "Warning" ? 8 : 5
                    });
                }
            }

            // 3. Anomaly-to-event correlation
            foreach (var anomaly in dataset.Anomalies.Where(a => a.Severity == "Critical" || a.Severity == "Warning"))
            {
                DateTime anomalyDate;
                // Only Warning and Critical anomalies whose date parses are tried. An anomaly date
                // usually has no time and parses to midnight, so the ±2-day window is measured
                // from midnight against event timestamps.
                if (!DateTime.TryParse(anomaly.Date, out anomalyDate)) continue;

                // Find events within ±2 days of the anomaly
                var relatedEvents = dataset.ClassifiedEvents
                    .Where(e => Math.Abs((e.Date - anomalyDate).TotalDays) <= 2 && e.ImpactScore >= 5)
                    .OrderByDescending(e => e.ImpactScore)
                    .Take(3)
                    .ToList();

                if (relatedEvents.Count > 0)
                {
                    // The highest-scoring nearby event, scored 5 or more, is named as the likely
                    // cause and picks the recommendation text. Up to three events appear in the
                    // evidence. An anomaly with no qualifying event yields nothing.
                    var primaryEvent = relatedEvents.First();
                    string eventSummary = string.Join("; ", relatedEvents.Select(e => $"{e.ImpactCategory}: {e.Summary}"));
                    insights.Add(new AnalyticsInsight
                    {
                        Category = "CORRELATION",
                        Severity = anomaly.Severity,
                        Title = $"{anomaly.MetricName} spike ({anomaly.ChangePercent:+0.0}%) likely caused by: {primaryEvent.ImpactCategory}",
                        Evidence = $"[{anomaly.Date}] Metric: {anomaly.PreviousValue:N2} → {anomaly.CurrentValue:N2}. Nearby events: {eventSummary}",
                        Recommendation = primaryEvent.ImpactCategory == "DATA_LOAD" ? "Review the data load volume and consider incremental loads instead of full refreshes." :
                                        primaryEvent.ImpactCategory == "METADATA_CHANGE" ? "Metadata changes trigger cube restructures. Schedule during maintenance windows." :
                                        primaryEvent.ImpactCategory == "DATABASE_REFRESH" ? "Database refresh detected. Verify it was planned and check post-refresh block counts." :
                                        $"Review the {primaryEvent.ImpactCategory} event and its impact on system resources.",
                        Priority = anomaly.Severity == "Critical" ? 9 : 6
                    });
                }
            }

            // 4. Block-to-page-file density analysis (fragmentation detection)
            var blockMetrics = dataset.MetricsData.Where(m => m.Key.Contains(": Number of Existing Blocks")).ToList();
            var pageMetrics = dataset.MetricsData.Where(m => m.Key.Contains(": Page File Size")).ToList();

            foreach (var blockKvp in blockMetrics)
            {
                // The cube name is the text before the first colon. The page-size metric is paired
                // by the same prefix. When no page metric matches, FirstOrDefault returns a
                // default pair whose Value is null, and the null check below skips the cube.
                string cubeName = blockKvp.Key.Split(':')[0].Trim();
                var pageKvp = pageMetrics.FirstOrDefault(p => p.Key.StartsWith(cubeName + ":"));
                if (pageKvp.Value == null || blockKvp.Value.Count == 0 || pageKvp.Value.Count == 0) continue;

                double lastBlocks = blockKvp.Value.Last();
                double lastPage = pageKvp.Value.Last();
                if (lastBlocks <= 0 || lastPage <= 0) continue;

                // If blocks dropped but page file didn't, possible fragmentation
                if (blockKvp.Value.Count >= 3 && pageKvp.Value.Count >= 2)
                {
                    double prevBlocks = blockKvp.Value[blockKvp.Value.Count - 2];
                    double prevPage = pageKvp.Value[pageKvp.Value.Count - 2];
                    // Compares only the last two points. Example: blocks 5,000 → 4,200 while page
                    // size stays at 800 MB → 800 MB gives a Warning. Any drop in page size,
                    // however small, suppresses it.
                    if (prevBlocks > lastBlocks && lastPage >= prevPage)
                    {
                        insights.Add(new AnalyticsInsight
                        {
                            Category = "FRAGMENTATION",
                            Severity = "Warning",
                            Title = $"{cubeName}: possible fragmentation — blocks decreased but page files didn't",
                            Evidence = $"Blocks: {prevBlocks:N0} → {lastBlocks:N0}, Pages: {prevPage:N2} MB → {lastPage:N2} MB",
                            Recommendation = "Consider running a dense restructure or export/import to reclaim page file space.",
                            Priority = 7
                        });
                    }
                }
            }

            // 5. User growth correlation with performance
            var userMetric = dataset.MetricsData.FirstOrDefault(m =>
                m.Key.Contains("Unique Users") || m.Key.Contains("Active Users"));
            // Each of these picks the first matching key in dictionary enumeration order. If
            // several keys match, which one is used depends on that order.
            var loadTimeMetric = dataset.MetricsData.FirstOrDefault(m =>
                m.Key.Contains("Essbase Request Duration") || m.Key.Contains("Avg Calc Time"));

            if (userMetric.Value != null && loadTimeMetric.Value != null && userMetric.Value.Count >= 3)
            {
                double firstUsers = userMetric.Value.First();
                double lastUsers = userMetric.Value.Last();
                double firstLoad = loadTimeMetric.Value.First();
                double lastLoad = loadTimeMetric.Value.Last();

                if (firstUsers > 0 && firstLoad > 0)
                {
                    // Growth is measured from first to last point of each whole series. Example:
                    // users 50 → 65 (+30%) and duration 2.0 → 3.2 (+60%) pass both 20% tests.
                    // Since 60 > 50, the result is Critical with priority 8. The title says calc
                    // time whichever of the two duration keys matched.
                    double userGrowth = ((lastUsers - firstUsers) / Math.Abs(firstUsers)) * 100;
                    double loadGrowth = ((lastLoad - firstLoad) / Math.Abs(firstLoad)) * 100;

                    if (userGrowth > 20 && loadGrowth > 20)
                    {
                        insights.Add(new AnalyticsInsight
                        {
                            Category = "USER_LOAD",
                            Severity = loadGrowth > 50 ? "Critical" : "Warning",
                            Title = $"User growth ({userGrowth:+0.0}%) correlating with calc time increase ({loadGrowth:+0.0}%)",
                            Evidence = $"Users: {firstUsers:N0} → {lastUsers:N0}. Calc time: {firstLoad:N2}s → {lastLoad:N2}s",
                            Recommendation = "Consider optimizing calc scripts, increasing concurrent thread limits, or staggering user sessions.",
                            Priority = loadGrowth > 50 ? 8 : 6
                        });
                    }
                }
            }

            // 6. Backup vs data growth disproportion
            var backupMetric = dataset.MetricsData.FirstOrDefault(m => m.Key.Contains("Size: Backup") || m.Key.Contains("LCM Snapshots"));
            var dataStorageMetric = dataset.MetricsData.FirstOrDefault(m => m.Key.Contains("Size: Customer Data") || m.Key.Contains("Size: Essbase Data"));

            if (backupMetric.Value != null && dataStorageMetric.Value != null && backupMetric.Value.Count >= 3)
            {
                double firstBackup = backupMetric.Value.First();
                double lastBackup = backupMetric.Value.Last();
                double firstData = dataStorageMetric.Value.First();
                double lastData = dataStorageMetric.Value.Last();

                if (firstBackup > 0 && firstData > 0)
                {
                    double backupGrowth = ((lastBackup - firstBackup) / Math.Abs(firstBackup)) * 100;
                    double dataGrowth = ((lastData - firstData) / Math.Abs(firstData)) * 100;

                    // Backup growth must exceed 1.5 times data growth and also 15%. Example:
                    // backup 10 → 14 (+40%) against data 20 → 24 (+20%) passes, since 40 > 30, and
                    // is Info because it is not above 50. If data shrinks, dataGrowth is negative
                    // and any backup growth over 15% qualifies.
                    if (backupGrowth > dataGrowth * 1.5 && backupGrowth > 15)
                    {
                        insights.Add(new AnalyticsInsight
                        {
                            Category = "BACKUP",
                            Severity = backupGrowth > 50 ? "Warning" : "Info",
                            Title = $"Backup size growing faster than actual data ({backupGrowth:+0.0}% vs {dataGrowth:+0.0}%)",
                            Evidence = $"Backup: {firstBackup:N2} → {lastBackup:N2} GB. Data: {firstData:N2} → {lastData:N2} GB",
                            Recommendation = "Clean up old LCM snapshots and maintenance artifacts. Consider reducing snapshot retention.",
                            Priority = 5
                        });
                    }
                }
            }

            // 7. Unusual activity pattern (metric reversal / acceleration change)
            foreach (var kvp in dataset.MetricsData)
            {
                var series = kvp.Value;
                if (series == null || series.Count < 6) continue;

                // Split into first half and second half
                int mid = series.Count / 2;
                // mid = Count / 2, so with an odd count the extra point goes to the second half: 7
                // points split 3 and 4.
                var firstHalf = series.Take(mid).ToList();
                var secondHalf = series.Skip(mid).ToList();

                double avgFirst = firstHalf.Average();
                double avgSecond = secondHalf.Average();
                if (avgFirst <= 0) continue;

                // Check if first half is relatively stable (CV < 10%)
                double stdFirst = CalculateStdDev(firstHalf, avgFirst);
                double cvFirst = avgFirst != 0 ? (stdFirst / Math.Abs(avgFirst)) * 100 : 0;

                // Check for acceleration change
                double secondHalfChange = ((avgSecond - avgFirst) / Math.Abs(avgFirst)) * 100;

                if (cvFirst < 10 && Math.Abs(secondHalfChange) > 20)
                {
                    insights.Add(new AnalyticsInsight
                    {
                        Category = "TREND",
                        Severity = Math.Abs(secondHalfChange) > 40 ? "Warning" : "Info",
                        Title = $"{kvp.Key}: trend reversal detected — was stable, now {(secondHalfChange > 0 ? "increasing" : "decreasing")} ({secondHalfChange:+0.0}%)",
                        Evidence = $"1st half avg: {avgFirst:N2} (CV {cvFirst:N1}%), 2nd half avg: {avgSecond:N2}",
                        Recommendation = secondHalfChange > 0 ? "Investigate what changed recently that is driving this new growth pattern." :
                                        "Verify this decrease is expected and not data loss.",
                        Priority = Math.Abs(secondHalfChange) > 40 ? 7 : 4
                    });
                }
            }

            // 8. Consolidation frequency analysis
            var consolEvents = dataset.ClassifiedEvents
                .Where(e => e.ImpactCategory == "CONSOLIDATION" || e.ImpactCategory == "DATABASE_REFRESH")
                .OrderBy(e => e.Date)
                .ToList();

            // Needs at least 3 consolidation or refresh events overall and at least 3 in the 14
            // days before now. The result therefore changes with the time the analysis runs. An
            // anomaly counts only if its parsed date is at or up to 2 days after an event. A
            // same-day anomaly parsed as midnight misses an event logged later that day.
            if (consolEvents.Count >= 3)
            {
                var recentConsols = consolEvents.Where(e => e.Date > DateTime.Now.AddDays(-14)).ToList();
                if (recentConsols.Count >= 3)
                {
                    // Check if anomalies followed consolidations
                    var consolAnomalies = dataset.Anomalies
                        .Where(a =>
                        {
                            DateTime ad;
                            return DateTime.TryParse(a.Date, out ad) &&
                                   recentConsols.Any(c => ad >= c.Date && (ad - c.Date).TotalDays <= 2);
                        })
                        .ToList();

                    if (consolAnomalies.Count > 0)
                    {
                        insights.Add(new AnalyticsInsight
                        {
                            Category = "CONSOLIDATION",
                            Severity = "Warning",
                            Title = $"{recentConsols.Count} consolidation/refresh events in 14 days with {consolAnomalies.Count} subsequent anomalies",
                            Evidence = $"Events: {string.Join(", ", recentConsols.Take(3).Select(e => $"[{e.Date:MMM dd}] {e.Summary}"))}. Affected metrics: {string.Join(", ", consolAnomalies.Select(a => a.MetricName).Distinct().Take(3))}",
                            Recommendation = "Frequent consolidations can cause performance degradation. Consider batch processing and scheduling during off-peak hours.",
                            Priority = 7
                        });
                    }
                }
            }

            // Deduplicate insights (same title within similar categories)
            return insights
                .GroupBy(i => i.Title.Length > 50 ? i.Title.Substring(0, 50) : i.Title)
                .Select(g => g.OrderByDescending(i => i.Priority).First())
                .OrderByDescending(i => i.Priority)
                .ToList();
        }

        /// <summary>
        /// Calculates a 0-100 health score based on anomalies, trends, and capacity.
        /// </summary>
        public int CalculateHealthScore(InvestigationDataset dataset)
        {
            // Starts at 100 and subtracts four capped penalties: anomalies up to 40,
            // growth/capacity insights up to 25, fragmentation up to 15 and errors up to 20.
            // Example: 3 Critical and 4 Warning anomalies cost 24 + 12 = 36. One Critical CAPACITY
            // insight plus one Info GROWTH insight cost 10 + 2 = 12, leaving 52 with no other
            // penalties.
            int score = 100;

            // Deduct for critical anomalies
            int criticalAnomalies = dataset.Anomalies.Count(a => a.Severity == "Critical");
            int warningAnomalies = dataset.Anomalies.Count(a => a.Severity == "Warning");
            score -= Math.Min(40, criticalAnomalies * 8 + warningAnomalies * 3);

            // Deduct for negative insights
            var negativeInsights = dataset.Insights?.Where(i => i.Category == "GROWTH" || i.Category == "CAPACITY").ToList();
            if (negativeInsights != null)
            {
                int insightPenalty = negativeInsights.Sum(i => i.Severity == "Critical" ? 10 : i.Severity == "Warning" ? 5 : 2);
                score -= Math.Min(25, insightPenalty);
            }

            // Deduct for fragmentation
            var fragInsights = dataset.Insights?.Where(i => i.Category == "FRAGMENTATION").ToList();
            if (fragInsights != null && fragInsights.Count > 0)
                score -= Math.Min(15, fragInsights.Count * 5);

            // Deduct for error metrics
            if (dataset.MetricsData != null)
            {
                // Look for error metrics with significant values
                var errorMetric = dataset.MetricsData.FirstOrDefault(m => m.Key.Contains("Error"));
                // Uses the first key containing "Error" (case-sensitive) in enumeration order. A
                // null Key means nothing matched. The mean includes the last value itself.
                if (errorMetric.Key != null && errorMetric.Value != null && errorMetric.Value.Count >= 2)
                {
                    double lastErrors = errorMetric.Value.Last();
                    double avgErrors = errorMetric.Value.Average();
                    if (avgErrors > 0 && lastErrors > avgErrors * 1.5)
                    {
                        // Example: values 2, 2, 2, 6 give a mean of 3. Since 6 > 4.5, the
                        // deduction is (6 / 3 - 1) × 20 = 20, exactly at the cap. With a mean of 4
                        // and a last value of 7, it is (1.75 - 1) × 20 = 15.
                        score -= Math.Min(20, (int)((lastErrors / avgErrors - 1) * 20));
                    }
                }
            }

            // Clamps to 0..100. The capped penalties sum to at most 100, so the lower bound is the
            // one that can matter.
            return Math.Max(0, Math.Min(100, score));
        }

        /// <summary>
        /// Sample standard deviation with an n - 1 denominator, around a mean the caller has
        /// already computed. One or no values give 0 instead of dividing by zero.
        /// </summary>
        private double CalculateStdDev(List<double> values, double mean)
        {
            if (values.Count <= 1) return 0;
            double sumSquaredDiffs = values.Sum(v => (v - mean) * (v - mean));
            return Math.Sqrt(sumSquaredDiffs / (values.Count - 1));
        }

        // ──── Internal Methods ────

        /// <summary>
        /// Statistical anomaly detection using rolling average deviation.
        /// </summary>
        private List<MetricAnomaly> DetectAnomalies(List<string> dates, Dictionary<string, List<double>> metricsData)
        {
            // For every metric and every point after the first, the change is measured against the
            // previous point and against the mean of up to 3 preceding points. The larger in
            // magnitude is compared with thresholds chosen by the metric name. Fewer than two
            // dates, or no metrics, give an empty list.
            var anomalies = new List<MetricAnomaly>();
            if (dates == null || dates.Count < 2 || metricsData == null) return anomalies;

            foreach (var kvp in metricsData)
            {
                string metricName = kvp.Key;
                var values = kvp.Value;
                if (values == null || values.Count < 2) continue;

                for (int i = 1; i < values.Count; i++)
                {
                    double previous = values[i - 1];
                    double current = values[i];

                    // Skip zero-to-zero transitions
                    if (previous == 0 && current == 0) continue;

                    // A previous value of zero makes a plain percentage undefined: 0 → 5 is
                    // reported as +100%, and 0 → -5 as 0%.
                    double changePercent = previous != 0
                        ? ((current - previous) / Math.Abs(previous)) * 100.0
                        : (current > 0 ? 100 : 0);

                    // Calculate rolling average of previous 3 points (if available)
                    double rollingAvg = previous;
                    // The rolling window grows to three points: index 1 uses only the previous
                    // point, index 2 uses two, and index 3 onward uses three.
                    if (i >= 3)
                    {
                        rollingAvg = (values[i - 3] + values[i - 2] + values[i - 1]) / 3.0;
                    }
                    else if (i >= 2)
                    {
                        rollingAvg = (values[i - 2] + values[i - 1]) / 2.0;
                    }
                    // A zero rolling average gives no rolling signal, so the point-to-point change
                    // decides alone.
                    double rollingChange = rollingAvg != 0
                        ? ((current - rollingAvg) / Math.Abs(rollingAvg)) * 100.0
                        : 0;

                    // Use the larger of the two deviation measures to catch both step-change and accelerating trends
                    double effectiveChange = Math.Abs(rollingChange) > Math.Abs(changePercent) ? rollingChange : changePercent;

                    // Classify severity based on metric type and change magnitude
                    bool isAnomaly = false;
                    string severity = "Info";

                    // Size/file metrics should not change dramatically
                    if (metricName.Contains("Size") || metricName.Contains("Block") || metricName.Contains("Page File"))
                    {
                        // Name tests run in order and are case-sensitive, and the first match
                        // picks the thresholds. "Number of Existing Blocks" contains "Block", so
                        // it gets 15%/30% rather than the count thresholds of 20%/40%.
                        if (Math.Abs(effectiveChange) >= 30) { isAnomaly = true; severity = "Critical"; }
                        else if (Math.Abs(effectiveChange) >= 15) { isAnomaly = true; severity = "Warning"; }
                    }
                    // Count-based metrics (users, errors, sessions)
                    else if (metricName.Contains("Number of") || metricName.Contains("Count"))
                    {
                        if (Math.Abs(effectiveChange) >= 40) { isAnomaly = true; severity = "Critical"; }
                        else if (Math.Abs(effectiveChange) >= 20) { isAnomaly = true; severity = "Warning"; }
                    }
                    // General metrics use a higher threshold
                    else
                    {
                        if (Math.Abs(effectiveChange) >= 50) { isAnomaly = true; severity = "Critical"; }
                        else if (Math.Abs(effectiveChange) >= 25) { isAnomaly = true; severity = "Warning"; }
                    }

                    // Each anomaly takes its date from the same index in dates. Points past the
                    // end of the date list produce no anomaly.
                    if (isAnomaly && i < dates.Count)
                    {
                        anomalies.Add(new MetricAnomaly
                        {
                            Date = dates[i],
                            MetricName = metricName,
                            PreviousValue = previous,
                            CurrentValue = current,
                            ChangePercent = effectiveChange,
                            Severity = severity
                        });
                    }
                }
            }

            // Return sorted by absolute change descending
            return anomalies.OrderByDescending(a => Math.Abs(a.ChangePercent)).ToList();
        }

        /// <summary>
        /// Classifies raw audit log entries into structured, categorized events with impact scoring.
        /// </summary>
        private List<ClassifiedAuditEvent> ClassifyAuditEvents(List<AuditLogEntry> entries)
        {
            // Each entry produces exactly one event, and the first rule that matches decides its
            // category. Scores run from 9 for database refresh down to 1 for data edits and other
            // activity. Only events scored 5 or more feed correlation insights and the context
            // timeline.
            var classified = new List<ClassifiedAuditEvent>();
            if (entries == null) return classified;

            foreach (var entry in entries)
            {
                var evt = new ClassifiedAuditEvent
                {
                    Date = entry.Time,
                    User = entry.UserName ?? entry.UserFullName ?? "Unknown",
                    OriginalEntry = entry
                };

                string lowerActivity = (entry.Activity ?? "").ToLower();
                string lowerCategory = (entry.Category ?? "").ToLower();
                string lowerDetails = (entry.Details ?? "").ToLower();
                string lowerArtifact = (entry.ArtifactName ?? "").ToLower();

                // Classification rules (ordered by specificity — most specific first)
                if (lowerCategory.Contains("dimension administration") || lowerActivity.Contains("dimension administration") || lowerDetails.Contains("dimension administration"))
                {
                    // Rule order matters. An entry that mentions both dimension administration and
                    // a business rule becomes METADATA_CHANGE. One that mentions a business rule
                    // and a restructure becomes DATABASE_REFRESH, because that rule is checked
                    // first.
                    evt.ImpactCategory = "METADATA_CHANGE";
                    evt.ImpactScore = 8;
                    evt.Summary = $"Dimension Administration by {evt.User}";
                }
                else if (lowerCategory.Contains("application administration") || lowerActivity.Contains("application administration") || lowerDetails.Contains("application administration"))
                {
                    evt.ImpactCategory = "APP_ADMIN";
                    evt.ImpactScore = 7;
                    evt.Summary = $"Application Administration by {evt.User}";
                }
                else if (lowerActivity.Contains("refresh database") || lowerActivity.Contains("cube refresh") || lowerActivity.Contains("restructure") || lowerDetails.Contains("cube_refresh"))
                {
                    evt.ImpactCategory = "DATABASE_REFRESH";
                    evt.ImpactScore = 9;
                    evt.Summary = $"Database Refresh/Restructure by {evt.User}";
                }
                else if (lowerActivity.Contains("business rule") || lowerCategory.Contains("business rule") || lowerDetails.Contains("business rule") || lowerActivity.Contains("rule execution"))
                {
                    evt.ImpactCategory = "RULE_EXECUTION";
                    evt.ImpactScore = 6;
                    evt.Summary = $"Business Rule: {entry.ArtifactName ?? entry.Details}";
                }
                else if (lowerCategory.Contains("document") || lowerCategory.Contains("folder") || lowerActivity.Contains("document") || lowerActivity.Contains("folder") || lowerDetails.Contains("document") || lowerDetails.Contains("folder"))
                {
                    evt.ImpactCategory = "DOCUMENTS_FOLDERS";
                    evt.ImpactScore = 5;
                    evt.Summary = $"Document/Folder: {entry.Activity} {entry.Details}";
                }
                else if (lowerActivity.Contains("import data") || lowerActivity.Contains("data load") || lowerActivity.Contains("data import") || lowerDetails.Contains("import_data") || lowerActivity.Contains("load data"))
                {
                    evt.ImpactCategory = "DATA_LOAD";
                    evt.ImpactScore = 7;
                    evt.Summary = $"Data Import: {entry.ArtifactName ?? entry.Details}";
                }
                else if (lowerActivity.Contains("export data") || lowerDetails.Contains("export_data"))
                {
                    evt.ImpactCategory = "DATA_EXPORT";
                    evt.ImpactScore = 3;
                    evt.Summary = $"Data Export: {entry.ArtifactName ?? entry.Details}";
                }
                else if (lowerActivity.Contains("consolidat") || lowerActivity.Contains("translat"))
                {
                    evt.ImpactCategory = "CONSOLIDATION";
                    evt.ImpactScore = 7;
                    evt.Summary = $"Consolidation/Translation: {entry.Details}";
                }
                else if (lowerCategory == "security" || lowerActivity.Contains("security") || lowerActivity.Contains("role") || lowerActivity.Contains("permission"))
                {
                    // Category is compared for exact equality here and in the form, audit-options
                    // and data rules below. Activity text is still matched by substring.
                    evt.ImpactCategory = "SECURITY_CHANGE";
                    evt.ImpactScore = 4;
                    evt.Summary = $"Security: {entry.Activity} {entry.Details}";
                }
                else if (lowerCategory == "form" || lowerArtifact.Contains("form"))
                {
                    evt.ImpactCategory = "FORM_CHANGE";
                    evt.ImpactScore = 2;
                    evt.Summary = $"Form: {entry.Activity} — {entry.ArtifactName}";
                }
                else if (lowerCategory == "audit options")
                {
                    evt.ImpactCategory = "CONFIG_CHANGE";
                    evt.ImpactScore = 3;
                    evt.Summary = $"Audit Config: {entry.Activity}";
                }
                else if (lowerCategory == "data")
                {
                    evt.ImpactCategory = "DATA_EDIT";
                    evt.ImpactScore = 1;
                    evt.Summary = $"Data Edit: {entry.Details}";
                    // Old and new values are appended only when a property name is present, e.g.
                    // "Data Edit: x [10 → 12]".
                    if (!string.IsNullOrEmpty(entry.PropertyName))
                        evt.Summary += $" [{entry.OldValue} → {entry.NewValue}]";
                }
                else
                {
                    evt.ImpactCategory = "OTHER";
                    evt.ImpactScore = 1;
                    // Trimming spaces and colons removes the separator when activity or details
                    // are empty. A null activity with details "x" becomes "x" rather than ": x",
                    // and both empty give "".
                    evt.Summary = $"{entry.Activity}: {entry.Details}".Trim(' ', ':');
                }

                classified.Add(evt);
            }

            return classified;
        }

        /// <summary>
        /// Merges anomalies and audit events into a single unified, chronologically sorted timeline.
        /// </summary>
        private List<TimelineEntry> BuildUnifiedTimeline(InvestigationDataset dataset)
        {
            // Anomalies whose date string does not parse are left out. Audit and outbox events are
            // copied with their own scores; outbox events are labelled AuditLog too. The final
            // list is sorted newest first.
            var timeline = new List<TimelineEntry>();

            // Add anomalies to timeline
            foreach (var anomaly in dataset.Anomalies)
            {
                if (DateTime.TryParse(anomaly.Date, out DateTime aDate))
                {
                    timeline.Add(new TimelineEntry
                    {
                        Timestamp = aDate,
                        EventType = "METRIC_ANOMALY",
                        Description = $"{anomaly.MetricName}: {anomaly.PreviousValue:N2} → {anomaly.CurrentValue:N2} ({anomaly.ChangePercent:+0.0;-0.0}%)",
                        ImpactScore = anomaly.Severity == "Critical" ? 9 : anomaly.Severity == "Warning" ? 6 : 3,
                        Source = "ActivityReport"
                    });
                }
            }

            // Add classified audit events to timeline
            foreach (var evt in dataset.ClassifiedEvents)
            {
                timeline.Add(new TimelineEntry
                {
                    Timestamp = evt.Date,
                    EventType = evt.ImpactCategory,
                    Description = evt.Summary,
                    ImpactScore = evt.ImpactScore,
                    Source = "AuditLog",
                    User = evt.User
                });
            }

            return timeline.OrderByDescending(t => t.Timestamp).ToList();
        }

        /// <summary>
        /// Extracts date references from a user query string for scoped context.
        /// </summary>
        private List<DateTime> ExtractDatesFromQuery(string query)
        {
            var dates = new List<DateTime>();
            if (string.IsNullOrEmpty(query)) return dates;

            // Four patterns: numeric with slashes, ISO, month-name first and day first. Each
            // pattern scans the whole query independently, and duplicate dates are removed at the
            // end by value. A month name may be followed by more letters, so "March 5, 2024"
            // matches in full.
            var patterns = new[]
            {
                @"(\d{1,2})/(\d{1,2})(?:/(\d{2,4}))?",
                @"(\d{4})-(\d{2})-(\d{2})",
                @"(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)\w*\s+(\d{1,2})(?:,?\s*(\d{4}))?",
                @"(\d{1,2})\s+(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)\w*(?:\s+(\d{4}))?"
            };

            foreach (var pattern in patterns)
            {
                var matches = Regex.Matches(query, pattern, RegexOptions.IgnoreCase);
                foreach (Match m in matches)
                {
                    string dateStr = m.Value.Trim();
                    // Parse with the current culture; fill in the current year if none was given
                    if (DateTime.TryParse(dateStr, out DateTime dt))
                    {
                        // A parse that yields year 1 is moved to the current year. Month and day
                        // are kept.
                        if (dt.Year == 1) // No year specified
                            dt = new DateTime(DateTime.Now.Year, dt.Month, dt.Day);
                        dates.Add(dt);
                    }
                    else
                    {
                        // dd/MM or dd/MM/yy
                        var parts = m.Value.Split('/');
                        if (parts.Length >= 2 && int.TryParse(parts[0], out int day) && int.TryParse(parts[1], out int month))
                        {
                            int year = DateTime.Now.Year;
                            if (parts.Length > 2 && int.TryParse(parts[2], out int yr))
                                year = yr < 100 ? 2000 + yr : yr;
                            try { dates.Add(new DateTime(year, month, day)); } catch { }
                        }
                    }
                }
            }

            return dates.Distinct().ToList();
        }

        /// <summary>
        /// Checks if a date string representation is within N days of a target date.
        /// </summary>
        private bool IsDateNear(string dateStr, DateTime target, int daysTolerance)
        {
            // A date string that does not parse is never near. The comparison uses whole calendar
            // days, so a tolerance of 3 accepts up to 3 days before or after, inclusive.
            if (!DateTime.TryParse(dateStr, out DateTime parsed)) return false;
            return Math.Abs((parsed.Date - target.Date).TotalDays) <= daysTolerance;
        }

        /// <summary>
        /// Checks if a DateTime is within N days of a target date.
        /// </summary>
        private bool IsDateNear(DateTime date, DateTime target, int daysTolerance)
        {
            return Math.Abs((date.Date - target.Date).TotalDays) <= daysTolerance;
        }

        /// <summary>
        /// Finds the index of the date closest to the target in a list of date strings.
        /// </summary>
        private int FindNearestDateIndex(List<string> dates, DateTime target)
        {
            // Returns -1 for an empty list or when no entry parses. The strict < keeps the earlier
            // index when two dates are equally close.
            int bestIdx = -1;
            double bestDiff = double.MaxValue;

            for (int i = 0; i < dates.Count; i++)
            {
                if (DateTime.TryParse(dates[i], out DateTime parsed))
                {
                    double diff = Math.Abs((parsed.Date - target.Date).TotalDays);
                    if (diff < bestDiff)
                    {
                        bestDiff = diff;
                        bestIdx = i;
                    }
                }
            }

            return bestIdx;
        }
        private async Task<List<ClassifiedAuditEvent>> FetchDataManagementLogsAsync(DateTime? start, DateTime? end, IProgress<string> progress)
        {
            // Errors at any level are swallowed. A failure while listing returns the empty list; a
            // failure on one file skips only that file, and the others are still processed.
            var logs = new List<ClassifiedAuditEvent>();
            try
            {
                progress?.Report("Checking outbox for Data Load logs...");
                var files = await _client.ListFilesWithMetadataV2Async("outbox/logs/");
                // Only names ending in ".log", in any case, are kept. Files with no modified time
                // pass both date filters whenever start or end is given.
                var targetFiles = files.Where(f => f.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)).ToList();

                if (start.HasValue)
                {
                    targetFiles = targetFiles.Where(f => !f.LastModifiedTime.HasValue || f.LastModifiedTime.Value.Date >= start.Value.Date).ToList();
                }
                if (end.HasValue)
                {
                    targetFiles = targetFiles.Where(f => !f.LastModifiedTime.HasValue || f.LastModifiedTime.Value.Date <= end.Value.Date).ToList();
                }

                if (targetFiles.Count == 0)
                {
                    progress?.Report("No data load logs found in timeframe.");
                    return logs;
                }

                progress?.Report($"Found {targetFiles.Count} data load logs. Extracting metrics...");
                string cacheDir = AppPathManager.GetAppDir(_client.HostName, _appName, "DataLogs");

                int processed = 0;
                foreach (var f in targetFiles)
                {
                    processed++;
                    string cleanName = System.IO.Path.GetFileName(f.Name);
                    string localPath = System.IO.Path.Combine(cacheDir, cleanName);
                    progress?.Report($"Parsing data load {processed}/{targetFiles.Count} ({cleanName})...");

                    try
                    {
                        if (!System.IO.File.Exists(localPath))
                        {
                            // The local cache is keyed by file name alone. A file already cached
                            // is parsed from disk and never downloaded again, even if the server
                            // copy has changed.
                            var bytes = await _client.DownloadFileAsync(f.Name);
                            System.IO.File.WriteAllBytes(localPath, bytes);
                        }

                        if (System.IO.File.Exists(localPath))
                        {
                            string content = System.IO.File.ReadAllText(localPath);
                            // The log's own timestamp is preferred. Otherwise the file's modified
                            // time is used, and the current time when that is missing too.
                            var evt = ParseDataManagementLog(content, cleanName, f.LastModifiedTime ?? DateTime.Now);
                            if (evt != null)
                                logs.Add(evt);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return logs;
        }

        private ClassifiedAuditEvent ParseDataManagementLog(string logContent, string fileName, DateTime fallbackDate)
        {
            // Each pattern takes its first match only. "(.+)" runs to the end of the line and can
            // capture a trailing carriage return, which Trim removes below.
            var matchLoc = Regex.Match(logContent, @"\[AIF\]:\s*Location\s*:\s*(.+)");
            var matchType = Regex.Match(logContent, @"\[AIF\]:\s*Process Type\s*:\s*(.+)");
            var matchStatus = Regex.Match(logContent, @"\[AIF\]:\s*Status\s*:\s*(.+)");
            // Accepts "Rows Loaded", "Records Extracted" and the other two combinations on a
            // single [AIF] line, capturing the digits that follow the colon.
            var matchRows = Regex.Match(logContent, @"\[AIF\].*?(?:Rows|Records)\s*(?:Loaded|Extracted)\s*:\s*(\d+)");
            var matchUser = Regex.Match(logContent, @"\[AIF\]:\s*Executed By\s*:\s*(.+)");

            DateTime logDate = fallbackDate;
            // In multiline mode, ^ matches at every line start, so the first line that begins with
            // a full yyyy-MM-dd HH:mm:ss timestamp dates the event.
            var matchTime = Regex.Match(logContent, @"^(\d{4}-\d{2}-\d{2}\s\d{2}:\d{2}:\d{2})", RegexOptions.Multiline);
            if (matchTime.Success && DateTime.TryParse(matchTime.Groups[1].Value, out DateTime parsedTime))
            {
                logDate = parsedTime;
            }

            // A log counts as data management only if it has at least one of location, process
            // type or status. Rows or user alone are not enough, and such files yield null and are
            // skipped.
            if (!matchLoc.Success && !matchType.Success && !matchStatus.Success)
                return null;

            string location = matchLoc.Success ? matchLoc.Groups[1].Value.Trim() : "Unknown Location";
            string type = matchType.Success ? matchType.Groups[1].Value.Trim() : "DATA_LOAD";
            string status = matchStatus.Success ? matchStatus.Groups[1].Value.Trim() : "COMPLETED";
            string rows = matchRows.Success ? matchRows.Groups[1].Value.Trim() : "unknown";
            string executedBy = matchUser.Success ? matchUser.Groups[1].Value.Trim() : "System";

            // The base score of 5 sits exactly on the ≥ 5 cut-off used by correlation and the
            // context timeline, so every parsed log can appear there.
            int score = 5;
            string category = "DATA_LOAD";

            if (type.IndexOf("METADATA", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                category = "METADATA_CHANGE";
                score = 8;
            }
            else if (rows != "unknown" && int.TryParse(rows, out int rowCount))
            {
                // Example: 250,000 rows give a score of 6 and 2,000,000 give 8. A count too large
                // for int fails TryParse and keeps 5. A metadata process type scores 8 whatever
                // the row count.
                if (rowCount > 100000) score = 6;
                if (rowCount > 1000000) score = 8;
            }

            // OriginalEntry is left unset, since these events come from log files rather than
            // audit entries.
            return new ClassifiedAuditEvent
            {
                Date = logDate,
                User = executedBy,
                ImpactCategory = category,
                ImpactScore = score,
                Summary = $"Data Management: {type} on '{location}' ({status}). Rows: {rows}. Log: {fileName}."
            };
        }

    }
}
