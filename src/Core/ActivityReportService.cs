/*
 * Keeps a local folder of activity report JSON files in step with the server and turns them into
 * chart series or a spreadsheet grid. Both public methods first call SyncLocalReportsAsync, which
 * downloads reports from the last 60 days that are not cached yet and deletes cached files whose
 * names carry an older date. They then read every cached file in name order. ParseActivityReport
 * walks each file's sarTables, choosing a value column per table, and fills runtime metrics,
 * per-cube statistics, application stats and summary fields. ParseDouble and ParseDateFromFilename
 * turn text cells and session folder names into numbers and times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core
{
    /// <summary>
    /// One instance serves one application on one host; the cache folder is fixed at construction
    /// and shared by the sync, dashboard and export calls.
    /// </summary>
    public class ActivityReportService
    {
        private readonly EpmClient _epmClient;
        private readonly string _appName;
        /// <summary>
        /// Folder holding one JSON file per cached session, named after the session's folder on the
        /// server; obtained from AppPathManager for this host and application.
        /// </summary>
        private readonly string _cacheBaseDir;

        public ActivityReportService(EpmClient epmClient, string appName)
        {
            _epmClient = epmClient;
            _appName = appName;
            _cacheBaseDir = AppPathManager.GetAppDir(_epmClient.HostName, _appName, "ActivityReports");
        }

        /// <summary>
        /// Returns null when there are no cached files, when no file parses, or when any other step
        /// fails. A failed server sync is logged and the cached reports are used. Callers cannot
        /// tell the null cases apart.
        /// </summary>
        public async Task<LocalPerformanceDashboardDto> GetLocalDashboardDataAsync(IProgress<string> progress = null)
        {
            try
            {
                try { await SyncLocalReportsAsync(progress); }
                catch (Exception syncEx)
                {
                    // A failed sync leaves the cache as it was, so cached reports are still charted.
                    System.Diagnostics.Debug.WriteLine($"[ARChart Sync Error]: {syncEx.Message}");
                }

                // Listed after the sync, so both new downloads and files deleted by its cleanup
                // are reflected.
                var localFiles = Directory.GetFiles(_cacheBaseDir, "*.json");
                if (localFiles.Length == 0)
                {
                    // An empty cache gives null, the same as a parse or sync failure.
                    progress?.Report("No local reports found.");
                    return null;
                }

                // Ordering by path puts reports in file name order; for names in the yyyy-MM-dd
                // HH_mm_ss session format this is also time order. That order becomes the order of
                // Dates and of every series.
                var sortedFiles = localFiles.OrderBy(f => f).ToArray();
                var reports = new List<PerformanceReportDto>();
                int processed = 0;

                foreach (var file in sortedFiles)
                {
                    processed++;
                    // The total shown counts all files found, including any that later fail to
                    // parse.
                    progress?.Report($"Parsing report {processed}/{localFiles.Length}...");
                    try
                    {
                        string jsonContent = File.ReadAllText(file);
                        var fileName = Path.GetFileName(file);

                        var report = ParseActivityReport(fileName, jsonContent);
                        if (report != null)
                        {
                            // ParseActivityReport already falls back to the current time, so this
                            // check catches only dates that are unset or more than a year ahead.
                            // The file name is tried again, and the current time is the last
                            // resort.
                            if (report.ReportDate == DateTime.MinValue || report.ReportDate > DateTime.UtcNow.AddYears(1))
                            {
                                var bestDate = ParseDateFromFilename(fileName);
                                report.ReportDate = bestDate ?? DateTime.UtcNow;
                            }
                            reports.Add(report);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be read or is not valid JSON is skipped rather than
                        // failing the whole dashboard.
                        System.Diagnostics.Debug.WriteLine($"[ARChart Error] {file}: {ex.Message}");
                    }
                }

                // No file produced a report, so there is nothing to chart.
                if (reports.Count == 0) return null;

                // Returns whatever was synced (limited to 60 days in SyncLocalReportsAsync)
                var result = new LocalPerformanceDashboardDto
                {
                    Dates = reports.Select(r => r.ReportDate.ToString("yyyy-MM-dd")).ToList()
                };

                // --- METRICS LOGIC BLOCK ---
                // Runtime metric names plus "Cube: Metric" names from the cube statistics
                foreach (var mName in reports.SelectMany(r => r.RuntimeMetrics).Select(m => m.Name)
                    .Union(reports.SelectMany(r => r.CubeStatistics).Select(c => c.CubeName + ": " + c.Name))
                    .Distinct().OrderBy(x => x).ToList())
                {
                    // One value per report, in the same order as Dates, so series and labels stay
                    // aligned; a report lacking the metric contributes 0.
                    var data = new List<double>();
                    foreach (var r in reports)
                    {
                        double val = 0;
                        // Names with ': ' may be cube entries built above or prefixed runtime
                        // names such as Size: or Operational:. The split is at the first ': ',
                        // e.g. CubeA: Block Count gives cube CubeA and metric Block Count; if no
                        // cube entry matches, the full name is looked up among runtime metrics
                        // instead.
                        if (mName.Contains(": "))
                        {
                            var parts = mName.Split(new[] { ": " }, 2, StringSplitOptions.None);
                            var cm = r.CubeStatistics.FirstOrDefault(c => c.CubeName == parts[0] && c.Name == parts[1]);
                            val = cm?.Value ?? r.RuntimeMetrics.FirstOrDefault(rm => rm.Name == mName)?.Value ?? 0;
                        }
                        else
                        {
                            // Plain names are looked up only among runtime metrics.
                            val = r.RuntimeMetrics.FirstOrDefault(rm => rm.Name == mName)?.Value ?? 0;
                        }
                        data.Add(val);
                    }
                    // Keys are unique because the names were made distinct; a name seen in only
                    // some reports still gets a full-length list.
                    result.MetricsData[mName] = data;
                }

                // --- ADD CUBE STATISTICS LOGIC BLOCK ---
                // Extract consolidated statistics for each cube type without the block-level redundancy
                foreach (var cmName in reports.SelectMany(r => r.CubeStatistics).Select(cm => cm.Name).Distinct().ToList())
                {
                    // Only the dictionary key is normalized; matching below still uses the raw
                    // name. If both spellings occur, they write the same key, and the one
                    // processed later replaces the other.
                    string normalized = cmName;
                    // Normalize the Essbase analysis tool's typo regarding Page File Size
                    if (normalized.Equals("Page File Sizes in MB")) normalized = "Page File Size in MB";

                    var data = new List<double>();
                    foreach (var r in reports)
                    {
                        // Collect all values for this metric name across all cube types (BSO/ASO) and take the maximum
                        var validValues = r.CubeStatistics.Where(cs => cs.Name == cmName).Select(cs => cs.Value);
                        // Takes the largest value of this metric across all cubes in the report,
                        // e.g. CubeA 120 and CubeB 340 give 340; a report with no such entry adds
                        // 0 so the list stays aligned with Dates.
                        data.Add(validValues.Any() ? validValues.Max() : 0);
                    }
                    // The Max Essbase prefix keeps these keys apart from the per-cube keys built
                    // in the block above.
                    result.MetricsData["Max Essbase " + normalized] = data;
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any unexpected failure, such as the cache folder not existing when it is listed,
                // also yields null.
                System.Diagnostics.Debug.WriteLine($"[ARChart Master Error]: {ex.Message}");
                return null;
            }
        }
        /// <summary>
        /// Builds a grid with one row per metric and one column per cached report, then writes it
        /// to a new sheet. Unlike the dashboard, a failed sync is not caught here, so it aborts the
        /// export. Failures are reported through progress and rethrown to the caller.
        /// </summary>
        public async Task ExportPerformanceToSheetAsync(IProgress<string> progress = null)
        {
            try
            {
                // 1. Sync from server
                await SyncLocalReportsAsync(progress);

                var localFiles = Directory.GetFiles(_cacheBaseDir, "*.json");
                if (localFiles.Length == 0)
                {
                    // Nothing is written to a sheet in this case, and the method returns without
                    // an error.
                    progress?.Report("No recent activity reports found.");
                    return;
                }

                progress?.Report($"Parsing {localFiles.Length} reports...");

                var reports = new List<PerformanceReportDto>();
                // Uses the same name order as the dashboard, so columns run in session order when
                // names follow the session format.
                var sortedFiles = localFiles.OrderBy(f => f).ToArray();

                int processed = 0;
                foreach (var file in sortedFiles)
                {
                    processed++;
                    progress?.Report($"Parsing report {processed}/{localFiles.Length}...");
                    try
                    {
                        string jsonContent = File.ReadAllText(file);
                        var report = ParseActivityReport(Path.GetFileName(file), jsonContent);
                        // Report dates are used as parsed here, without the dashboard's second
                        // check for unset or far-future values.
                        if (report != null) reports.Add(report);
                    }
                    catch (Exception parseEx)
                    {
                        System.Diagnostics.Debug.WriteLine($"[Export Parse Error] {file}: {parseEx.Message}");
                    }
                }

                if (reports.Count == 0)
                {
                    // Every file failed to parse, so the export stops before building any rows.
                    progress?.Report("No data was found in the reports.");
                    return;
                }

                progress?.Report($"Processing {reports.Count} reports for export...");

                // 2. Discover All Unique Metric Names across ALL reports
                var runtimeMetricNames = new List<string> {
                    "Active Users", "Total Requests", "Error Count", "Maintenance (min)",
                    "Avg Calc Time (sec)", "Max Calc Time (sec)", "Avg Restructure (sec)"
                };

                // Sorted list of every runtime metric name found in any report; the Size,
                // Operational and other sections below each take a filtered view of it.
                var otherRuntimeMetrics = reports.SelectMany(r => r.RuntimeMetrics)
                                                 .Select(m => m.Name)
                                                 .Distinct()
                                                 .OrderBy(x => x)
                                                 .ToList();

                // 3. Construct the Data Grid (Rows = Metrics, Columns = Times)
                var exportRows = new List<object[]>();

                // Header Row (Atomic columns)
                var headerRow = new List<object> { "Category / Metric" };
                // Header cells are DateTime values, and formatting them is left to the sheet
                // writer.
                foreach (var r in reports) headerRow.Add(r.ReportDate);
                exportRows.Add(headerRow.ToArray());

                // General metrics
                exportRows.Add(new object[] { "--- GENERAL METRICS ---" });
                // Rows come in a fixed order, and each label maps to one summary field set in
                // ParseActivityReport; a field holds 0 when no metric matched it.
                foreach (var metricName in runtimeMetricNames)
                {
                    var row = new List<object> { metricName };
                    foreach (var r in reports)
                    {
                        if (metricName == "Active Users") row.Add(r.SummaryUserCount);
                        else if (metricName == "Total Requests") row.Add(r.SummaryTotalRequests);
                        else if (metricName == "Error Count") row.Add(r.SummaryErrorCount);
                        else if (metricName == "Maintenance (min)") row.Add(r.SummaryMaintenanceMinutes);
                        else if (metricName == "Avg Calc Time (sec)") row.Add(r.SummaryAvgCalcSeconds);
                        else if (metricName == "Max Calc Time (sec)") row.Add(r.SummaryMaxCalcSeconds);
                        else if (metricName == "Avg Restructure (sec)") row.Add(r.SummaryAvgRestructureSeconds);
                        else row.Add(0);
                    }
                    exportRows.Add(row.ToArray());
                }

                // Cube Statistics (grouped by CubeName)
                var distinctCubes = reports.SelectMany(r => r.CubeStatistics).Select(c => c.CubeName).Distinct().OrderBy(c => c).ToList();
                // Cubes and their metrics are sorted by name. Each cube gets a header row followed
                // by only the metric names that appeared for that cube in some report.
                foreach (var cube in distinctCubes)
                {
                    exportRows.Add(new object[] { $"--- ESSBASE CUBE: {cube} ---" });
                    var metricsForCube = reports.SelectMany(r => r.CubeStatistics).Where(c => c.CubeName == cube).Select(c => c.Name).Distinct().OrderBy(m => m).ToList();
                    
                    foreach (var m in metricsForCube)
                    {
                        var row = new List<object> { m };
                        foreach (var r in reports) 
                        {
                            // A report without this cube and metric pair gets 0.
                            double val = r.CubeStatistics.FirstOrDefault(c => c.CubeName == cube && c.Name == m)?.Value ?? 0;
                            row.Add(val);
                        }
                        exportRows.Add(row.ToArray());
                    }
                }

                // Application Size
                var appSizeMetrics = otherRuntimeMetrics.Where(m => m.StartsWith("Size: ")).ToList();
                // This section is written only when a Size: metric exists. The prefix is removed
                // from the row label, e.g. Size: Data becomes Data.
                if (appSizeMetrics.Count > 0)
                {
                    exportRows.Add(new object[] { "--- APPLICATION SIZE ---" });
                    foreach (var m in appSizeMetrics)
                    {
                        var row = new List<object> { m.Replace("Size: ", "") };
                        foreach (var r in reports) row.Add(r.RuntimeMetrics.FirstOrDefault(rm => rm.Name == m)?.Value ?? 0.0);
                        exportRows.Add(row.ToArray());
                    }
                }

                // Operational Metrics
                var opMetrics = otherRuntimeMetrics.Where(m => m.StartsWith("Operational: ")).ToList();
                // Follows the same pattern as the size section, for Operational: metrics.
                if (opMetrics.Count > 0)
                {
                    exportRows.Add(new object[] { "--- OPERATIONAL METRICS ---" });
                    foreach (var m in opMetrics)
                    {
                        var row = new List<object> { m.Replace("Operational: ", "") };
                        foreach (var r in reports) row.Add(r.RuntimeMetrics.FirstOrDefault(rm => rm.Name == m)?.Value ?? 0.0);
                        exportRows.Add(row.ToArray());
                    }
                }

                // Other Runtime Metrics
                exportRows.Add(new object[] { "--- OTHER RUNTIME METRICS ---" });
                foreach (var metricName in otherRuntimeMetrics)
                {
                    // Metrics are skipped by substring match, so any other metric whose name
                    // contains Requests, Errors or Maintenance is left out of this section. The
                    // added Essbase Request Duration (Avg) metric does appear here.
                    if (metricName.Contains("Unique Users") || metricName.Contains("Maintenance") || metricName.Contains("Requests") ||
                        metricName.Contains("Errors") || metricName.StartsWith("Size: ") || metricName.StartsWith("Operational: "))
                        continue;

                    var row = new List<object> { metricName };
                    foreach (var r in reports) row.Add(r.RuntimeMetrics.FirstOrDefault(rm => rm.Name == metricName)?.Value ?? 0.0);
                    exportRows.Add(row.ToArray());
                }

                // 4. Write to Excel
                progress?.Report("Writing data to Excel sheet...");

                int maxRows = exportRows.Count;
                // The grid is as wide as the header row: one label column plus one column per
                // report.
                int maxCols = reports.Count + 1;

                var singleDim = new object[maxRows, maxCols];
                for (int row = 0; row < maxRows; row++)
                {
                    for (int col = 0; col < maxCols; col++)
                    {
                        // Section header rows hold a single cell, so the rest of their row becomes
                        // an empty string. Null cells are also written as empty strings, which
                        // gives a full rectangular array.
                        if (col < exportRows[row].Length && exportRows[row][col] != null)
                        {
                            singleDim[row, col] = exportRows[row][col];
                        }
                        else
                        {
                            singleDim[row, col] = "";
                        }
                    }
                }

                try
                {
                    // The sheet name carries the local time to the second, e.g.
                    // Performance_Report_142305.
                    ExcelHelper.WriteDataToNewSheet(singleDim, $"Performance_Report_{DateTime.Now:HHmmss}");
                    progress?.Report("Export Complete!");
                }
                catch (Exception writeEx)
                {
                    progress?.Report($"Excel Write Failed: {writeEx.Message}");
                    // The exception goes on to the outer catch, which reports a second message and
                    // rethrows again.
                    throw;
                }
            }
            catch (Exception ex)
            {
                progress?.Report($"Export Failed: {ex.Message}");
                throw;
            }
        }
        /// <summary>
        /// Downloads each server report from the last 60 days that has no cached file yet, then
        /// deletes cached files dated more than 60 days ago. A listing failure propagates to the
        /// caller, while individual download and delete failures are only logged or ignored.
        /// </summary>
        private async Task SyncLocalReportsAsync(IProgress<string> progress)
        {
            progress?.Report("Checking for new reports...");
            // Each item is a JSON object whose name property holds the report's server path.
            var remoteFiles = await _epmClient.ListActivityReportsAsync();

            // Cleanup ghosts
            string ghostFile = Path.Combine(_cacheBaseDir, "activityreport.json");
            // A cache file with this bare name carries no date, so it would be charted under the
            // current time; it is removed before anything else.
            if (File.Exists(ghostFile)) try { File.Delete(ghostFile); } catch { }

            var filesToDownload = new List<string>();
            foreach (var item in remoteFiles)
            {
                string remoteName = item["name"]?.ToString();
                // Only report files are considered; any other entries in the listing are ignored.
                if (string.IsNullOrEmpty(remoteName) || !remoteName.EndsWith("activityreport.json")) continue;

                var remoteDate = ParseDateFromFilename(remoteName);
                // The date comes from the path's segments, normally the session folder. Reports
                // with no date, and those 60 days old or more, are not downloaded.
                if (!remoteDate.HasValue || remoteDate.Value <= DateTime.UtcNow.AddDays(-60)) continue;

                // The cache name is the path's second-to-last segment, e.g.
                // a/SESSION/activityreport.json is stored as SESSION.json. A path without a slash
                // has no such segment and gets a random report_ name.
                string sessionAlias = remoteName.Split('/').Reverse().Skip(1).FirstOrDefault() ?? $"report_{Guid.NewGuid().ToString().Substring(0, 8)}";
                string localPath = Path.Combine(_cacheBaseDir, sessionAlias + ".json");

                // A cached file is never refreshed; it is kept as it is even if the server copy
                // changes.
                if (!File.Exists(localPath)) filesToDownload.Add(remoteName);
            }

            if (filesToDownload.Count > 0)
            {
                int downloaded = 0;
                foreach (var remoteName in filesToDownload)
                {
                    downloaded++;
                    progress?.Report($"Downloading new report {downloaded}/{filesToDownload.Count}...");
                    try
                    {
                        var content = await _epmClient.DownloadActivityReportAsync(remoteName);
                        // The name is derived again from the same path, which gives the same file
                        // as the existence check for paths that have a folder segment.
                        string sessionAlias = remoteName.Split('/').Reverse().Skip(1).FirstOrDefault() ?? $"report_{Guid.NewGuid().ToString().Substring(0, 8)}";
                        File.WriteAllBytes(Path.Combine(_cacheBaseDir, sessionAlias + ".json"), content);
                    }
                    catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Cache Download Error] {remoteName}: {ex.Message}"); }
                }
                // The count includes downloads that failed and were only logged.
                progress?.Report($"Successfully synced {downloaded} new reports.");
            }
            else
            {
                progress?.Report("Cache is up to date.");
            }

            // Cleanup local JSONs older than 60 days
            var allLocalFiles = Directory.GetFiles(_cacheBaseDir, "*.json");
            foreach (var f in allLocalFiles)
            {
                // Cache names are session folder names, which ParseDateFromFilename reads through
                // its extension-less fallback. Files whose names do not parse are never deleted
                // here.
                var date = ParseDateFromFilename(Path.GetFileName(f));
                if (date.HasValue && date.Value < DateTime.UtcNow.AddDays(-60))
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }

        /// <summary>
        /// Turns one report's JSON into a PerformanceReportDto. Each entry in sarTables is
        /// dispatched on its title, and most branches read the row label from the first cell and a
        /// value from the column chosen by GetValueColumnIndex. Invalid JSON throws from
        /// JObject.Parse, and the callers' per-file catch handles it.
        /// </summary>
        private PerformanceReportDto ParseActivityReport(string fileName, string jsonContent)
        {
            var root = JObject.Parse(jsonContent);

            // The date starts from the file name, with the current time as fallback. The lists
            // start empty, so callers can enumerate them even for a report with no tables.
            var dto = new PerformanceReportDto
            {
                TenantId = "Local",
                ApplicationName = _appName,
                ReportFileName = fileName,
                ReportDate = ParseDateFromFilename(fileName) ?? DateTime.UtcNow,
                RuntimeMetrics = new List<MetricDto>(),
                CubeStatistics = new List<CubeMetricDto>(),
                ApplicationStats = new List<AppStatDto>()
            };

            var sarTables = root["sarTables"] as JArray;
            // A report without sarTables yields empty lists and zero summaries.
            if (sarTables == null) return dto;

            foreach (var table in sarTables)
            {
                string title = table["title"]?.ToString();
                var rows = table["tableRows"] as JArray;
                if (rows == null) continue;

                if (title == "Number of Users")
                {
                    foreach (var row in rows)
                    {
                        var tableData = row["tableData"] as JArray;
                        if (tableData == null || tableData.Count <= 0) continue;

                        string metricName = tableData[0]?["string"]?.ToString();
                        var headers = table["tableHeader"] as JArray;
                        // Unlike the other branches, there is no fallback column here. Without a
                        // Today header, or when the row is too short to reach it, the row is
                        // skipped.
                        int todayIndex = -1;
                        if (headers != null)
                            for (int i = 0; i < headers.Count; i++) if (headers[i].ToString().Equals("Today", StringComparison.OrdinalIgnoreCase)) { todayIndex = i; break; }

                        if (todayIndex != -1 && todayIndex < tableData.Count)
                            dto.RuntimeMetrics.Add(new MetricDto { Name = metricName, Value = ParseDouble(tableData[todayIndex]["string"]) });
                    }
                }
                else if (title == "Operational Metrics")
                {
                    // Rows too short to reach the value column are skipped. The label gets the
                    // Operational: prefix, which the export uses to group these metrics.
                    int valIdx = GetValueColumnIndex(table); // STRICT COLUMN MAPPING
                    foreach (var row in rows)
                    {
                        var tableData = row["tableData"] as JArray;
                        if (tableData != null && tableData.Count > valIdx)
                            dto.RuntimeMetrics.Add(new MetricDto { Name = "Operational: " + tableData[0]?["string"], Value = ParseDouble(tableData[valIdx]["string"]) });
                    }
                }
                else if (title == "Application Size")
                {
                    int sizeIdx = GetValueColumnIndex(table); // STRICT COLUMN MAPPING
                    foreach (var row in rows)
                    {
                        var tableData = row["tableData"] as JArray;
                        if (tableData != null && tableData.Count > sizeIdx)
                            dto.RuntimeMetrics.Add(new MetricDto { Name = "Size: " + tableData[0]?["string"], Value = ParseDouble(tableData[sizeIdx]["string"]) });
                    }
                }
                else if (title == "Essbase BSO Cube Statistics")
                {
                    // BSO and ASO tables share one layout, with cubes as columns; only the type
                    // tag differs.
                    ParseCubeStatsDetailed(table, "BSO", dto.CubeStatistics);
                }
                else if (title == "Essbase ASO Cube Statistics")
                {
                    ParseCubeStatsDetailed(table, "ASO", dto.CubeStatistics);
                }
                else if (title == "Application Artifacts" || title == "Smart View Versions in Use" || title == "Microsoft Excel Versions in Use") {
                    // These three tables go to ApplicationStats, with the table title as the
                    // category, and not to RuntimeMetrics.
                    ParseAppStatsDetailed(table, dto.ApplicationStats);
                }
                else if (title.Contains("Data Load") || title.Contains("Query Time"))
                {
                    // The title becomes part of each metric name, e.g. row X of a table titled T
                    // gives T: X, so rows from different tables stay apart.
                    int durationIdx = GetValueColumnIndex(table); // STRICT COLUMN MAPPING
                    foreach (var row in rows)
                    {
                        var tableData = row["tableData"] as JArray;
                        if (tableData != null && tableData.Count > durationIdx)
                            dto.RuntimeMetrics.Add(new MetricDto { Name = title + ": " + tableData[0]?["string"], Value = ParseDouble(tableData[durationIdx]["string"]) });
                    }
                }
                else
                {
                    // Column mapping is resolved per table
                    int valIdx = GetValueColumnIndex(table);

                    foreach (var row in rows)
                    {
                        var tableData = row["tableData"] as JArray;
                        if (tableData != null && tableData.Count > valIdx)
                        {
                            string metricName = tableData[0]?["string"]?.ToString();
                            // From any other table, only rows whose label contains one of these
                            // words are kept, and they keep their bare label. Equal labels in two
                            // tables therefore give two entries with the same name, and lookups by
                            // name later take the first.
                            if (metricName != null &&
                               (metricName.Contains("Duration") || metricName.Contains("Count") ||
                                metricName.Contains("Time") || metricName.Contains("Ratio") ||
                                metricName.Contains("Size") || metricName.Contains("Blocks")))
                            {
                                dto.RuntimeMetrics.Add(new MetricDto { Name = metricName, Value = ParseDouble(tableData[valIdx]["string"]) });
                            }
                        }
                    }
                }
            }

            // Categorize for performance dashboard
            foreach (var metric in dto.RuntimeMetrics.ToList())
            {
                // Runs on a copy of the list because the average calc case appends a metric, and
                // changing a list while iterating it with foreach throws. Checks run on the
                // lowercased name in this order, so the first matching word decides the field.
                // When several metrics feed one field, the last one wins. Casts to int drop the
                // fraction, e.g. 12.9 becomes 12.
                var lowerName = metric.Name?.ToLower() ?? "";
                // The unique users value also becomes an Active Users entry in ApplicationStats
                // under the SmartView category.
                if (lowerName.Contains("unique users")) { dto.SummaryUserCount = (int)metric.Value; dto.ApplicationStats.Add(new AppStatDto { Category = "SmartView", Name = "Active Users", Value = metric.Value }); }
                else if (lowerName.Contains("requests")) dto.SummaryTotalRequests = (int)metric.Value;
                else if (lowerName.Contains("errors")) dto.SummaryErrorCount = (int)metric.Value;
                else if (lowerName.Contains("maintenance")) dto.SummaryMaintenanceMinutes = metric.Value;
                else if (lowerName.Contains("avg") && lowerName.Contains("calc")) { dto.SummaryAvgCalcSeconds = metric.Value; dto.RuntimeMetrics.Add(new MetricDto { Name = "Essbase Request Duration (Avg)", Value = metric.Value }); }
                else if (lowerName.Contains("max") && lowerName.Contains("calc")) dto.SummaryMaxCalcSeconds = metric.Value;
                else if (lowerName.Contains("restructure")) dto.SummaryAvgRestructureSeconds = metric.Value;
            }

            return dto;
        }

        /// <summary>
        /// Cube statistics tables have metric names in the first column and one column per cube,
        /// named by the header. Each cube column and row pair becomes one entry, e.g. headers
        /// Metric, CubeA and CubeB with three rows give six entries.
        /// </summary>
        private void ParseCubeStatsDetailed(JToken table, string type, List<CubeMetricDto> list)
        {
            var headerRow = table["tableHeader"] as JArray;
            var rows = table["tableRows"] as JArray;

            if (headerRow == null || rows == null) return;

            // Iterate through columns starting from the second column (index 1) to capture each Cube instance
            for (int col = 1; col < headerRow.Count; col++)
            {
                // Header text is trimmed, so a cube name with stray spaces still matches across
                // reports; a blank header skips its whole column.
                string cubeName = headerRow[col].ToString().Trim();

                // Protection against null/empty headers shifting the JSON structure
                if (string.IsNullOrEmpty(cubeName)) continue;

                // Iterate across metric rows
                foreach (var row in rows)
                {
                    var items = row["tableData"] as JArray;
                    // A row too short to reach this column is skipped for this cube only.
                    if (items != null && items.Count > col)
                    {
                        string name = items[0]?["string"]?.ToString();
                        double val = ParseDouble(items[col]["string"]);

                        // Atomically map the metric to its specific cube
                        list.Add(new CubeMetricDto { CubeName = cubeName, CubeType = type, Name = name, Value = val });
                    }
                }
            }
        }

        /// <summary>
        /// The table title is the category, so entries from the three application tables stay
        /// apart.
        /// </summary>
        private void ParseAppStatsDetailed(JToken table, List<AppStatDto> list)
        {
            string title = table["title"]?.ToString();
            var rows = table["tableRows"] as JArray;
            if (rows == null) return;

            int valIdx = GetValueColumnIndex(table);

            foreach (var row in rows)
            {
                var items = row["tableData"] as JArray;
                if (items != null && items.Count > valIdx)
                {
                    list.Add(new AppStatDto { Category = title, Name = items[0]?["string"]?.ToString(), Value = ParseDouble(items[valIdx]["string"]) });
                }
            }
        }

        /// <summary>
        /// Returns the first header that matches Today, ignoring case. With no header array or no
        /// Today header, it returns column 1, the first column after the label.
        /// </summary>
        private int GetValueColumnIndex(JToken table)
        {
            var headers = table["tableHeader"] as JArray;
            if (headers != null)
            {
                for (int i = 0; i < headers.Count; i++)
                {
                    if (headers[i].ToString().Equals("Today", StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return 1; // Fallback if no header is found
        }

        /// <summary>
        /// Numeric JSON tokens are used as they are; text is cleaned and its separators resolved
        /// before an invariant-culture parse. Anything that still does not parse gives 0, so a bad
        /// cell reads as zero rather than raising an error.
        /// </summary>
        private double ParseDouble(JToken token)
        {
            if (token == null) return 0.0;
            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) return token.Value<double>();

            string rawStr = token.ToString();
            // Expect plain strings like "136", "16,637"
            // Remove anything that isn't a digit, minus sign, dot or comma
            string cleaned = new string(rawStr.Where(c => char.IsDigit(c) || c == '.' || c == ',' || c == '-').ToArray());

            // Text with no digits, or just a dash, counts as 0.
            if (string.IsNullOrEmpty(cleaned) || cleaned == "-") return 0.0;

            // Get last separator (decimal separator sits last in the string)
            int lastDot = cleaned.LastIndexOf('.');
            int lastComma = cleaned.LastIndexOf(',');

            // Case A: Both exist
            if (lastDot > -1 && lastComma > -1)
            {
                // If comma is LAST (e.g. 16.568,00), it's a European decimal format
                if (lastComma > lastDot)
                {
                    // For example, 16.568,00 becomes 16568,00 and then 16568.00.
                    cleaned = cleaned.Replace(".", "");
                    cleaned = cleaned.Replace(",", ".");
                }
                // If dot is LAST (e.g. 16,568.00), it's a US thousands/decimal format
                else
                {
                    // For example, 16,568.00 becomes 16568.00.
                    cleaned = cleaned.Replace(",", "");
                }
            }
            // Case B: Only comma exists (e.g. 16,637)
            else if (lastComma > -1)
            {
                // Standard .NET or Excel interpretation: if it has exactly 3 digits after comma -> Thousands
                if ((cleaned.Length - lastComma - 1) == 3)
                {
                    // Exactly three digits follow the last comma: 16,637 gives 16637, and
                    // 1,234,567 gives 1234567.
                    cleaned = cleaned.Replace(",", ""); // US format interpretation
                }
                else
                {
                    // Otherwise every comma becomes a dot: 12,5 gives 12.5.
                    cleaned = cleaned.Replace(",", "."); // European decimal format
                }
            }
            // Case C: Only dot exists (e.g. 16.568)
            else if (lastDot > -1)
            {
                // A single dot stays a decimal point, so 16.568 parses as 16.568. Several dots are
                // all removed, so 1.234.567 gives 1234567.
                if (cleaned.IndexOf('.') != lastDot) // Multiple dots
                {
                    cleaned = cleaned.Replace(".", ""); // Interpret all as thousands separator
                }
            }

            // Strict parse using Invariant Culture so Excel/Windows regional formats don't break it
            if (double.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsedDouble))
            {
                return parsedDouble;
            }
            return 0.0;
        }

        /// <summary>
        /// Tries each path segment in turn and returns the first date found, after turning
        /// backslashes into slashes and stripping quotes and whitespace. The exact session pattern
        /// yyyy-MM-dd HH_mm_ss is tried first, then a general invariant parse with underscores read
        /// as colons. Any exception gives null.
        /// </summary>
        private DateTime? ParseDateFromFilename(string filename)
        {
            if (string.IsNullOrEmpty(filename)) return null;
            try
            {
                // Normalize path separators to forward slash
                filename = filename.Replace("\\", "/");
                
                // Split path and iterate segments
                string[] segments = filename.Split('/');
                foreach (var segment in segments)
                {
                    // Clean up segment from quotes and whitespace
                    string cleanSegment = segment.Trim().Replace("\"", "").Replace("'", "");
                    
                    // 1. Try session format: "2026-06-21 09_23_42"
                    if (DateTime.TryParseExact(cleanSegment, "yyyy-MM-dd HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
                    {
                        return parsedDate;
                    }

                    // 2. Transform underscore time format if present: "09_23_42" -> "09:23:42"
                    if (DateTime.TryParse(cleanSegment.Replace("_", ":"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime timeDate))
                    {
                        return timeDate;
                    }
                }

                // 3. Fallback: filename itself
                DateTime fallbackDate;
                // The extension is stripped, so a cache name such as SESSION.json is matched
                // against the session pattern by its SESSION part alone.
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(filename), "yyyy-MM-dd HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out fallbackDate))
                {
                    return fallbackDate;
                }
            }
            catch { }
            return null;
        }
    }
}
