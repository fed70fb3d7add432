/*
 * Pulls data load logs from the server outbox, keeps a copy of each in a per-host local cache, and
 * turns each log into an IntegrationProcessModel by regex scraping. FetchAndParseLogsAsync lists
 * the outbox, downloads only logs not already cached (up to 20 at once), and parses each cached
 * copy. It then parses any other cached logs still inside the lookback window, so logs no longer
 * listed on the server are still included. ParseDataManagementLog is the one parser for both
 * passes; it returns null only for logs with neither a rule name nor a location, and those are
 * dropped. Results come back newest first by StartTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Captain_EPM_Addin.Core
{
    public class IntegrationProcessService
    {
        /// <summary>
        /// Supplies the outbox listing, the file downloads and the host name that selects the cache
        /// folder.
        /// </summary>
        private EpmClient _client;

        public IntegrationProcessService(EpmClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Progress is reported as (processed, total, message), with total 0 while listing and when
        /// the server has nothing. Exceptions from listing or resolving the cache folder reach the
        /// caller. A failure on a single file is swallowed, and that file is simply absent from the
        /// result.
        /// </summary>
        public async Task<List<IntegrationProcessModel>> FetchAndParseLogsAsync(IProgress<(int Processed, int Total, string Status)> progress = null, int lookbackDays = 60)
        {
            // Parallel tasks append to this list, so each add takes a lock on it.
            var results = new List<IntegrationProcessModel>();
            try
            {
                progress?.Report((0, 0, "Checking Data Management outbox for logs..."));
                // List files from outbox/logs/ and filter by date
                var files = await _client.ListFilesWithMetadataV2Async("outbox/logs/");
                // The cutoff is local midnight lookbackDays before today, and comparisons use
                // dates only. For example, 60 keeps files modified on that day or later.
                var cutoffDate = DateTime.Now.Date.AddDays(-lookbackDays);
                // Files with no modified time are kept because their age cannot be checked.
                var targetFiles = files.Where(f => 
                    f.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase) && 
                    (!f.LastModifiedTime.HasValue || f.LastModifiedTime.Value.Date >= cutoffDate)
                ).ToList();

                string host = _client.HostName;
                // The downloads land in this folder, and the cache pass below rescans the same
                // folder.
                string cacheDir = AppPathManager.GetEnvironmentDir(host, "DataLogsCheck");

                // An empty server list still falls through to the cache scan below.
                if (targetFiles.Count == 0)
                {
                    progress?.Report((0, 0, "No new data load logs found on server. Checking local historical cache..."));
                }
                else
                {
                    progress?.Report((0, targetFiles.Count, $"Found {targetFiles.Count} logs within the last {lookbackDays} days."));
                    int processed = 0;

                    var tasks = new List<Task>();
                    // Caps concurrent downloads and parses at 20. Each task waits before doing any
                    // work and releases in finally, so a throwing task still frees its slot.
                    var semaphore = new SemaphoreSlim(20);

                    foreach (var f in targetFiles)
                    {
                        tasks.Add(Task.Run(async () =>
                        {
                            await semaphore.WaitAsync();
                            try
                            {
                                // Only the file-name part is kept, so cached copies sit flat in
                                // cacheDir. Equal names under different server paths map to one
                                // local file.
                                string cleanName = Path.GetFileName(f.Name);
                                string localPath = Path.Combine(cacheDir, cleanName);

                                // A cached file is not downloaded again, even if the server copy
                                // has changed since.
                                if (!File.Exists(localPath))
                                {
                                    var content = await _client.DownloadFileAsync(f.Name);
                                    File.WriteAllBytes(localPath, content);
                                    // Stamping the server time onto the local file lets the cache
                                    // pass apply the same date cutoff to it; otherwise that pass
                                    // would see the download time.
                                    if (f.LastModifiedTime.HasValue) File.SetLastWriteTime(localPath, f.LastModifiedTime.Value);
                                }

                                if (File.Exists(localPath))
                                {
                                    string logText = File.ReadAllText(localPath);
                                    // With no server time, now is the fallback, which the parser
                                    // replaces when the log has line timestamps.
                                    var model = ParseDataManagementLog(logText, cleanName, f.LastModifiedTime ?? DateTime.Now);
                                    if (model != null)
                                    {
                                        lock (results) { results.Add(model); }
                                    }
                                }

                                int currentProc = Interlocked.Increment(ref processed);
                                // This reports about every 1 percent. With 250 files the step is
                                // 2, so reports come at 2, 4, … 250. With 50 files, 50/100 is 0,
                                // so the step becomes 1.
                                int reportStep = Math.Max(1, targetFiles.Count / 100);
                                if (currentProc % reportStep == 0 || currentProc == targetFiles.Count)
                                {
                                    progress?.Report((currentProc, targetFiles.Count, $"Parsing log files {currentProc}/{targetFiles.Count}..."));
                                }
                            }
                            catch (Exception) { }
                            finally { semaphore.Release(); }
                        }));
                    }

                    // Every task has finished before the cache scan, so results is no longer
                    // written concurrently when that scan reads it.
                    await Task.WhenAll(tasks);
                }

                // Check if app has previously cached historical downloaded data load logs inside DataLogsCheck folder
                if (Directory.Exists(cacheDir))
                {
                    // This second pass picks up logs cached by earlier runs that the server
                    // listing no longer returned or that fell outside it.
                    var cachedFiles = Directory.GetFiles(cacheDir, "*.log");
                    foreach (var localFile in cachedFiles)
                    {
                        try 
                        { 
                            FileInfo fi = new FileInfo(localFile);
                            // Uses the local file time, which for files downloaded above is the
                            // server's modified time.
                            if (fi.LastWriteTime.Date >= cutoffDate)
                            {
                                string fName = Path.GetFileName(localFile);
                                // Files already parsed in the first pass are matched by name,
                                // ignoring case, and skipped. A log that parsed to null is not in
                                // results, so it is parsed again here with the same outcome.
                                if (!results.Any(r => r.FileName.Equals(fName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    string logText = File.ReadAllText(localFile);
                                    var model = ParseDataManagementLog(logText, fName, fi.LastWriteTime);
                                    // A second cutoff on the log's own start time drops a recently
                                    // written file that holds an older run.
                                    if (model != null && model.StartTime.Date >= cutoffDate)
                                    {
                                        lock (results) { results.Add(model); }
                                    }
                                }
                            }
                        } catch (Exception) { }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Newest run first.
            return results.OrderByDescending(r => r.StartTime).ToList();
        }

        /// <summary>
        /// Each field comes from its own regex over the raw text, taking the first match unless
        /// noted, and unmatched fields keep the model defaults. fallbackDate seeds both StartTime
        /// and EndTime for logs with no usable timestamps.
        /// </summary>
        private IntegrationProcessModel ParseDataManagementLog(string logContent, string fileName, DateTime fallbackDate)
        {
            int ParseInt(string val)
            {
                // Commas are stripped, so "1,234" gives 1234. Non-numeric text or a value beyond
                // int gives 0.
                return int.TryParse(val.Replace(",", ""), out int v) ? v : 0;
            }

            // Sums the numbers captured in group 1 but skips a match whose full text equals the
            // last counted match and starts within 500 characters of it. For example, "Rows
            // Loaded: 100" at index 200 and again at index 450 count once, giving 100; the same
            // text at index 900 would count again.
            int SumMatches(MatchCollection matches)
            {
                int sum = 0;
                // Far enough back that the first match is never treated as a repeat.
                int lastIndex = -10000;
                string lastVal = null;
                foreach (Match m in matches)
                {
                    // Distance is measured from the last counted match, not from the last skipped
                    // one.
                    if (m.Value == lastVal && Math.Abs(m.Index - lastIndex) < 500)
                    {
                        continue;
                    }
                    sum += ParseInt(m.Groups[1].Value);
                    lastIndex = m.Index;
                    lastVal = m.Value;
                }
                return sum;
            }

            var model = new IntegrationProcessModel
            {
                FileName = fileName,
                StartTime = fallbackDate,
                EndTime = fallbackDate
            };

            // 1. Extract target Location
            var locMatch = Regex.Match(logContent, @"\[AIF\]:\s*Location\s*:\s*(.+)");
            // The capture runs to the end of the line, and Trim removes a trailing \r from CRLF
            // logs.
            if (locMatch.Success) model.Location = locMatch.Groups[1].Value.Trim();

            // 2. Extract taskName / jobName
            var jobMatch = Regex.Match(logContent, @"(?i)(?:\[AIF\]:\s*Rule Name\s*:\s*|jobName\s*=\s*)([^,\]\r\n]+)");
            if (jobMatch.Success)
            {
                string jobName = jobMatch.Groups[1].Value.Trim();
                // Text from the first "(" onward is dropped, so "Load_Actuals (12)" becomes
                // "Load_Actuals". The capture already stops at a comma or "]", which suits
                // "jobName=X," forms.
                if (jobName.Contains("(")) jobName = jobName.Substring(0, jobName.IndexOf("(")).Trim();
                model.RuleName = jobName;
            }

            // 3. Extract Period
            var periodMatch = Regex.Match(logContent, @"(?i)\[AIF\]:\s*(?:Period Name|STARTPERIOD)\s*[:=]\s*(.+)");
            // Accepts both the "Period Name:" form and the "STARTPERIOD=" form; the same
            // parenthesis trimming follows.
            if (periodMatch.Success)
            {
                string period = periodMatch.Groups[1].Value.Trim();
                if (period.Contains("(")) period = period.Substring(0, period.IndexOf("(")).Trim();
                model.Period = period;
            }

            // 4. Extract Category
            var catMatch = Regex.Match(logContent, @"\[AIF\]:\s*Category Name\s*:\s*(.+)");
            if (catMatch.Success)
            {
                string cat = catMatch.Groups[1].Value.Trim();
                if (cat.Contains("(")) cat = cat.Substring(0, cat.IndexOf("(")).Trim();
                model.Category = cat;
            }

            // 5. Calculate execution duration from timestamps at start/end of log sequence
            var timestampRegex = new Regex(@"^(\d{4}-\d{2}-\d{2}\s\d{2}:\d{2}:\d{2})", RegexOptions.Multiline);
            // Multiline makes ^ match at every line start, so only timestamps that begin a line
            // count. The first of these gives the start time and the last gives the end time.
            var tsMatches = timestampRegex.Matches(logContent);
            if (tsMatches.Count > 0)
            {
                if (DateTime.TryParse(tsMatches[0].Groups[1].Value, out DateTime sTime))
                {
                    model.StartTime = sTime;
                }
                if (DateTime.TryParse(tsMatches[tsMatches.Count - 1].Groups[1].Value, out DateTime eTime))
                {
                    model.EndTime = eTime;
                    // hh shows only the hours component, so days in a span are dropped. For
                    // example, 09:00:00 to 09:42:10 gives "00:42:10". If the first timestamp
                    // failed to parse, the span starts from fallbackDate.
                    model.DurationString = (eTime - model.StartTime).ToString(@"hh\:mm\:ss");
                }
            }

            // This is reached when no line starts with a timestamp or the last one does not parse.
            if (string.IsNullOrEmpty(model.DurationString))
            {
                model.DurationString = "00:00:00";
            }

            // 6. Extract Process ID
            var pidMatch = Regex.Match(logContent, @"(?i)(?:FDMEE Process|Process ID)\s*[:\-]\s*([\d,]+)");
            if (pidMatch.Success)
            {
                // Commas in the id are removed, so "12,345" becomes "12345".
                model.ProcessId = pidMatch.Groups[1].Value.Replace(",", "");
            }
            if (string.IsNullOrEmpty(model.ProcessId))
            {
                // Replace is case-sensitive, so a ".LOG" name keeps its extension in the id.
                model.ProcessId = fileName.Replace(".log", "");
            }

            // 7. Extract User Name
            var userMatch = Regex.Match(logContent, @"(?:u'USERNAME'|'USERNAME')\s*:\s*(?:u'|')([^']+)'");
            // Matches a Python-dict-style entry such as 'USERNAME': 'value', with or without the u
            // prefixes.
            if (userMatch.Success)
            {
                model.SubmittedBy = userMatch.Groups[1].Value.Trim();
            }
            else
            {
                // The fallback takes the first labelled line that contains neither excluded phrase
                // and whose value is not the excluded literal. When no line qualifies, SubmittedBy
                // stays null.
                var altMatches = Regex.Matches(logContent, @"(?m)^.*?(?:Executed By|Process By|User Name|User)\s*[:\-]\s*([^\r\n]+)");
                foreach (Match m in altMatches)
                {
                    string val = m.Groups[1].Value.Trim();
                    if (!m.Value.Contains("admin user") && !m.Value.Contains("Overrode") && val != "OLU")
                    {
                        model.SubmittedBy = val;
                        break;
                    }
                }
            }

            // 8. Extract Source and Target Applications
            var srcMatch = Regex.Match(logContent, @"(?i)Source System\s*[:\-]\s*([^\r\n]+)");
            // The model defaults for source and target stay when these labels are absent.
            if (srcMatch.Success) model.SourceApp = srcMatch.Groups[1].Value.Trim();

            var tgtMatch = Regex.Match(logContent, @"(?i)Target Application\s*[:\-]\s*([^\r\n]+)");
            if (tgtMatch.Success) model.TargetApp = tgtMatch.Groups[1].Value.Trim();

            // 9. Status: success unless a failure marker is found
            model.Status = "SUCCESS";
            // Any one of the three markers sets FAILED; a log with no failure marker stays
            // SUCCESS.
            if (Regex.IsMatch(logContent, @"(?i)\[AIF\]:\s*Status\s*:\s*(FAILED|ERROR)") || 
                Regex.IsMatch(logContent, @"(?i)ERROR\s+\[AIF\]:") ||
                Regex.IsMatch(logContent, @"(?i)failed\s+with\s+error"))
                model.Status = "FAILED";

            // 10. Regex parsing for loaded rows
            var loadMatches = Regex.Matches(logContent, @"(?i)(?:Rows Loaded|Data Extracted)[^\d]*(\d+(?:,\d+)*)");
            // [^\d]* lets the number follow any non-digit text, line breaks included, so it can
            // come from a later line. Each count stays 0 when no label matches.
            if (loadMatches.Count > 0) { model.RowsLoaded = SumMatches(loadMatches); }
            var rejMatches = Regex.Matches(logContent, @"(?i)(?:Rows Rejected|Rejected Rows)[^\d]*(\d+(?:,\d+)*)");
            if (rejMatches.Count > 0) { model.RowsRejected = SumMatches(rejMatches); }
            var mapMatches = Regex.Matches(logContent, @"(?i)(?:Mapped Records|Records Mapped|Mapped Rows)[^\d]*(\d+(?:,\d+)*)");
            if (mapMatches.Count > 0) { model.MappedRecords = SumMatches(mapMatches); }

            // 11. Calculate individual phase timings (Import, Export, Transform)
            DateTime? extractStartTime = null;
            DateTime? importStartTime = null;
            // Without Multiline, ^ anchors at the start of each split line.
            var timestampRegex2 = new Regex(@"^(\d{4}-\d{2}-\d{2}\s\d{2}:\d{2}:\d{2})");
            // Splitting on '\n' leaves a '\r' at line ends, which neither Contains nor the
            // leading-timestamp match is affected by.
            var lines = logContent.Split('\n');
            foreach (var line in lines)
            {
                // Only the first marker line that also starts with a parseable timestamp sets each
                // time. Marker lines without one are passed over and later lines are tried.
                if (!extractStartTime.HasValue && (line.Contains("Map Data for Period") || line.Contains("AftImport.py")))
                {
                    var m = timestampRegex2.Match(line);
                    if (m.Success && DateTime.TryParse(m.Groups[1].Value, out DateTime t))
                    {
                        extractStartTime = t;
                    }
                }
                if (!importStartTime.HasValue && (line.Contains("Load Data into Target") || line.Contains("FileDataExport.py") || line.Contains("BefLoad.py")))
                {
                    var m = timestampRegex2.Match(line);
                    if (m.Success && DateTime.TryParse(m.Groups[1].Value, out DateTime t))
                    {
                        importStartTime = t;
                    }
                }
            }

            // Example: start 10:00:00, extract marker 10:01:30, load marker 10:04:00 and end
            // 10:05:00 give import 00:01:30, transform 00:02:30 and export 00:01:00.
            if (extractStartTime.HasValue && model.StartTime > DateTime.MinValue)
            {
                model.ImportTiming = (extractStartTime.Value - model.StartTime).ToString(@"hh\:mm\:ss");
            }
            if (importStartTime.HasValue && extractStartTime.HasValue)
            {
                model.TransformTiming = (importStartTime.Value - extractStartTime.Value).ToString(@"hh\:mm\:ss");
            }
            if (model.EndTime > DateTime.MinValue && importStartTime.HasValue)
            {
                model.ExportTiming = (model.EndTime - importStartTime.Value).ToString(@"hh\:mm\:ss");
            }

            // The "N/A" default serves as the not-set check. Without an extract marker, the whole
            // duration stands in for the import time.
            if (model.ImportTiming == "N/A" && model.EndTime > DateTime.MinValue)
            {
                model.ImportTiming = model.DurationString;
            }

            // The "rows successfully validated" wording is used only when no primary label
            // matched.
            var validMatches = Regex.Matches(logContent, @"(?i)(?:Valid Rows|Valid Data|Rows Valid|Valid Records)[^\d]*(\d+(?:,\d+)*)");
            if (validMatches.Count > 0) { model.ValidRows = SumMatches(validMatches); }
            else
            {
                var altValidMatches = Regex.Matches(logContent, @"(?i)rows successfully validated[^\d]*(\d+(?:,\d+)*)");
                if (altValidMatches.Count > 0) { model.ValidRows = SumMatches(altValidMatches); }
            }

            var invalidMatches = Regex.Matches(logContent, @"(?i)(?:Invalid Rows|Rows Invalid|Invalid Records|Validation Errors)[^\d]*(\d+(?:,\d+)*)");
            if (invalidMatches.Count > 0) { model.InvalidRows = SumMatches(invalidMatches); }

            var ignoredMatches = Regex.Matches(logContent, @"(?i)(?:Ignored Rows|Rows Ignored|Ignored Records)[^\d]*(\d+(?:,\d+)*)");
            if (ignoredMatches.Count > 0) { model.IgnoredRows = SumMatches(ignoredMatches); }

            var expMatches = Regex.Matches(logContent, @"(?i)(?:Records Exported|Rows Exported|Data Exported)[^\d]*(\d+(?:,\d+)*)");
            if (expMatches.Count > 0) { model.RecordsExported = SumMatches(expMatches); }
            else
            {
                // In this wording the count comes before the phrase.
                var altExpMatches = Regex.Matches(logContent, @"(?i)(\d+(?:,\d+)*)\s*were accepted for loading");
                if (altExpMatches.Count > 0) { model.RecordsExported = SumMatches(altExpMatches); }
            }

            var expRejMatches = Regex.Matches(logContent, @"(?i)(\d+(?:,\d+)*)\s*were rejected");
            if (expRejMatches.Count > 0) { model.ExportRejected = SumMatches(expRejMatches); }

            // 12. Calculate individual phase timings
            var importStepMatch = Regex.Match(logContent, @"(?m)(\d{4}-\d{2}-\d{2}\s\d{2}:\d{2}:\d{2}).*?(?:-------START IMPORT STEP-------|ImportTextData - Start|Extracting Data)");
            // A timestamp anywhere on a line counts when the same line carries a step marker,
            // since .*? does not cross a line break.
            var validateStepMatch = Regex.Match(logContent, @"(?m)(\d{4}-\d{2}-\d{2}\s\d{2}:\d{2}:\d{2}).*?(?:-------START VALIDATE STEP-------|Validate Data Mappings for|Number of Valid Data Rows)");
            var exportStepMatch = Regex.Match(logContent, @"(?m)(\d{4}-\d{2}-\d{2}\s\d{2}:\d{2}:\d{2}).*?(?:-------START EXPORT STEP-------|EssbaseService.exportData - START|EssbaseService.loadData - START)");

            DateTime? importStepTime = importStepMatch.Success && DateTime.TryParse(importStepMatch.Groups[1].Value, out DateTime ist) ? ist : (DateTime?)null;
            DateTime? validateStepTime = validateStepMatch.Success && DateTime.TryParse(validateStepMatch.Groups[1].Value, out DateTime vst) ? vst : (DateTime?)null;
            DateTime? exportStepTime = exportStepMatch.Success && DateTime.TryParse(exportStepMatch.Groups[1].Value, out DateTime est) ? est : (DateTime?)null;

            // EndTime holds at least fallbackDate, so DateTime.Now applies only when that value is
            // MinValue.
            DateTime effectiveEnd = model.EndTime > DateTime.MinValue ? model.EndTime : DateTime.Now;

            // These step timings overwrite any from section 11 and use a different format:
            // minutes, seconds and a literal s, with hours not shown. For example, import 10:00:00
            // and validate 10:02:05 give "02:05s". Each phase ends at the next step found, else at
            // effectiveEnd.
            if (importStepTime.HasValue)
            {
                DateTime end = validateStepTime ?? exportStepTime ?? effectiveEnd;
                model.ImportTiming = (end - importStepTime.Value).ToString(@"mm\:ss\s");
            }
            if (validateStepTime.HasValue)
            {
                DateTime end = exportStepTime ?? effectiveEnd;
                model.TransformTiming = (end - validateStepTime.Value).ToString(@"mm\:ss\s");
            }
            if (exportStepTime.HasValue)
            {
                model.ExportTiming = (effectiveEnd - exportStepTime.Value).ToString(@"mm\:ss\s");
            }

            // A log with neither a rule name nor a location yields null, and both passes in
            // FetchAndParseLogsAsync skip it.
            if (string.IsNullOrEmpty(model.RuleName) && string.IsNullOrEmpty(model.Location)) return null;

            // The rule name falls back to the location, which the check above guarantees is
            // non-null here.
            model.RuleName = model.RuleName ?? model.Location;
            model.Location = model.Location ?? "Unknown";

            return model;
        }
    }

    /// <summary>
    /// Holds one parsed run. The timing strings keep "N/A" until a phase time is computed, and the
    /// counts stay 0 when the log has no matching label.
    /// </summary>
    public class IntegrationProcessModel
    {
        /// <summary>
        /// The id found in the log, or else the file name without ".log".
        /// </summary>
        public string ProcessId { get; set; }
        public string FileName { get; set; }
        public string RuleName { get; set; }
        public string Status { get; set; }
        public string Period { get; set; }
        public string Category { get; set; }
        public string Location { get; set; }
        public string SubmittedBy { get; set; }
        /// <summary>
        /// Taken from the first and last line-start timestamps; otherwise the server or file time
        /// passed in.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Uses hh:mm:ss format, or "00:00:00" when the log has no timestamps.
        /// </summary>
        public string DurationString { get; set; }
        public int RowsLoaded { get; set; }
        public int RowsRejected { get; set; }
        public int MappedRecords { get; set; }
        public int ValidRows { get; set; }
        public int InvalidRows { get; set; }
        public int IgnoredRows { get; set; }
        public int RecordsExported { get; set; }
        public int ExportRejected { get; set; }
        public string SourceApp { get; set; } = "File / Blank";
        /// <summary>
        /// Holds either hh:mm:ss or minutes:seconds followed by s, depending on which markers
        /// matched.
        /// </summary>
        public string ImportTiming { get; set; } = "N/A";
        public string TransformTiming { get; set; } = "N/A";
        public string TargetApp { get; set; } = "EPM Target";
        public string ExportTiming { get; set; } = "N/A";
    }
}
