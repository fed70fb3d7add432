/*
 * Collects audit-style log entries from a remote planning service and turns them into
 * AuditLogEntry lists sorted newest first. The main path starts an export job over REST, polls its
 * status, downloads the resulting file with retries, unzips it if needed and parses the CSV. If
 * any step of that path throws, it falls back to a per-user last-login report. Security reports
 * follow a similar start, poll and download path but may return CSV inline, and activity reports
 * are read from dated files under an apr folder. The application name used in job and session URLs
 * is looked up once and cached in instance state, so later calls reuse it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Captain_EPM_Addin.Core.Models;

namespace Captain_EPM_Addin.Core
{
    public class AuditService
    {
        /// <summary>
        /// Carries every HTTP request and file transfer. Its GetAsync result is parsed here as JSON
        /// text, while PostAsync returns a response object so the status code can be checked.
        /// </summary>
        private readonly EpmClient _client;
        /// <summary>
        /// Stays empty until EnsureAppNameAsync fills it. After that it holds the first
        /// application's name for the lifetime of this instance and is embedded in every job and
        /// session URL.
        /// </summary>
        private string _appName = "";
        
        /// <summary>
        /// Job states are read from the "status" field. A value of 0 ends polling as success and
        /// any value of 1 or more ends it as failure. Any other value keeps polling, including the
        /// -100 used when the field is missing.
        /// </summary>
        private const int JOB_STATUS_SUCCESS = 0;
        private const int JOB_STATUS_RUNNING = -1;
        private const int JOB_STATUS_ERROR = 1;
        /// <summary>
        /// With a 3 s interval and a 180 s budget, a job is polled at most 60 times (180000 /
        /// 3000), and the first poll happens after 3 s.
        /// </summary>
        private const int JOB_POLL_INTERVAL_MS = 3000;
        private const int JOB_TIMEOUT_MS = 180000;
        
        /// <summary>
        /// Each download round tries two paths and then waits 5 s, so the 120 s budget allows 24
        /// rounds before the timeout exception.
        /// </summary>
        private const int DOWNLOAD_RETRY_INTERVAL_MS = 5000;
        private const int DOWNLOAD_TIMEOUT_MS = 120000;
        
        public AuditService(EpmClient client)
        {
            _client = client;
        }
        
        /// <summary>
        /// Get audit logs - now uses the Job-based Export Audit instead of per-user API
        /// </summary>
        public async Task<List<AuditLogEntry>> GetRecentAuditLogsAsync(int days = 7)
        {
            // Returns the same result as GenerateAndFetchAuditReportAsync, including its fallback
            // to the login report when the export path fails.
            return await GenerateAndFetchAuditReportAsync(days);
        }

        /// <summary>
        /// Generate and fetch audit report using the proper Job API with Export Audit
        /// </summary>
        public async Task<List<AuditLogEntry>> GenerateAndFetchAuditReportAsync(int days)
        {
            var logs = new List<AuditLogEntry>();
            
            try
            {
                // This call must run before the job URL is built, because the URL embeds _appName.
                await EnsureAppNameAsync();
                
                // One timestamp feeds both the job name and the export file name, so the later
                // download looks for exactly the file the job was asked to write.
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var exportFileName = $"AuditExport_{timestamp}.zip";
                
                // The requested day count is rounded up to the next fixed window the job accepts.
                // For example, 10 days becomes "30", 0 or a negative count becomes "1", and
                // anything over 180 becomes "All".
                string ndays = "All";
                if (days <= 1) ndays = "1";
                else if (days <= 2) ndays = "2";
                else if (days <= 7) ndays = "7";
                else if (days <= 30) ndays = "30";
                else if (days <= 60) ndays = "60";
                else if (days <= 180) ndays = "180";
                
                var jobParams = new JObject
                {
                    ["ndays"] = ndays,
                    ["fileName"] = exportFileName
                };
                
                var jobJson = new JObject
                {
                    ["jobType"] = "Export Audit",
                    ["jobName"] = $"ExportAudit_{timestamp}",
                    ["parameters"] = jobParams
                };
                
                var jobContent = new StringContent(jobJson.ToString(), Encoding.UTF8, "application/json");
                // The job is posted to the application's jobs collection, and
                // WaitForJobCompletionAsync later uses the same URL as the base for status
                // polling.
                var jobUrl = $"/HyperionPlanning/rest/v3/applications/{_appName}/jobs";
                
                var response = await _client.PostAsync(jobUrl, jobContent);
                var result = await response.Content.ReadAsStringAsync();
                
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Failed to start audit export job. HTTP {(int)response.StatusCode}: {result}");
                
                var jobResult = JObject.Parse(result);
                var jobId = jobResult["jobId"]?.ToString();
                
                // A reply without a job ID is accepted only when its status is 0, taken to mean
                // the export finished at once. A missing status reads as -100 and throws, which
                // sends control to the fallback below.
                if (string.IsNullOrEmpty(jobId))
                {
                    var status = jobResult["status"];
                    int statusInt = status != null ? status.Value<int>() : -100;
                    if (statusInt != JOB_STATUS_SUCCESS)
                        throw new Exception($"No job ID returned. Response: {result}");
                }
                else
                {
                    // Waits until the job reports status 0. It throws on a failure status, or
                    // after the poll budget runs out.
                    await WaitForJobCompletionAsync(jobUrl, jobId);
                }
                
                // The file is fetched with retries because it may not be available immediately.
                // The bytes may be a ZIP or plain CSV, and ParseAuditZipFileAsync handles both.
                var fileBytes = await DownloadFileWithRetryAsync(exportFileName);
                logs = await ParseAuditZipFileAsync(fileBytes);
                
            }
            catch (Exception ex)
            {
                // Every exception in the export path lands here and is replaced by the login
                // report instead of being propagated. This includes HTTP errors, JSON parse
                // errors, job failure, timeouts and CSV parse errors.
                System.Diagnostics.Debug.WriteLine($"Export Audit job failed: {ex.Message}");
                return await GetUserLoginAuditAsync(days);
            }
            
            // Results are sorted newest first by Time. The fallback above returns its own list,
            // which GetUserLoginAuditAsync has already sorted the same way.
            return logs.OrderByDescending(x => x.Time).ToList();
        }

        /// <summary>
        /// Get active sessions data
        /// </summary>
        public async Task<List<AuditLogEntry>> GetActiveSessionsAsync()
        {
            var logs = new List<AuditLogEntry>();

            try
            {
                await EnsureAppNameAsync();
                var sessionsUrl = $"/HyperionPlanning/rest/v3/applications/{_appName}/sessions";

                var response = await _client.GetAsync(sessionsUrl);

                // A body that is not JSON makes Parse throw and is rethrown below. A missing
                // "items" array yields an empty list instead of an error.
                var json = JObject.Parse(response);
                var items = json["items"] as JArray ?? new JArray();
                
                foreach (var item in items)
                {
                    var loginTimeStr = item["loginTime"]?.ToString();
                    var time = DateTime.Now;
                    // When loginTime is absent, the entry keeps the current time. When it is
                    // present but unparseable, TryParse sets time to DateTime.MinValue, so that
                    // session sorts last.
                    if (!string.IsNullOrEmpty(loginTimeStr)) DateTime.TryParse(loginTimeStr, out time);

                    logs.Add(new AuditLogEntry
                    {
                        Time = time,
                        UserName = item["username"]?.ToString() ?? item["user"]?.ToString() ?? "Unknown",
                        Activity = "Active Session",
                        Details = $"Client: {item["clientType"]?.ToString() ?? "Unknown"}, Session ID: {item["sessionId"]?.ToString() ?? "N/A"}",
                        StatusCode = "Active",
                        UserIp = item["ipAddress"]?.ToString() ?? item["clientAddress"]?.ToString() 
                    });
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to fetch active sessions: {ex.Message}");
                // Unlike the audit export path, failures here are logged and then rethrown to the
                // caller.
                throw; 
            }

            return logs.OrderByDescending(x => x.Time).ToList();
        }

        /// <summary>
        /// Get user login report - Fallback
        /// </summary>
        public async Task<List<AuditLogEntry>> GetUserLoginAuditAsync(int days)
        {
            var logs = new List<AuditLogEntry>();
            try
            {
                // The report maps user names to an optional last-login time. A null value becomes
                // an "Inactive" entry below.
                var users = await _client.GetUserLoginReportAsync(days);

                foreach (var kvp in users)
                {
                    if (kvp.Value.HasValue)
                    {
                        logs.Add(new AuditLogEntry
                        {
                            Time = kvp.Value.Value,
                            UserName = kvp.Key,
                            Activity = "Last Login",
                            Details = "User authentication successful",
                            StatusCode = "Success"
                        });
                    }
                    else
                    {
                        // DateTime.MinValue places inactive users after every user with a login
                        // once the list is sorted newest first.
                        logs.Add(new AuditLogEntry
                        {
                            Time = DateTime.MinValue,
                            UserName = kvp.Key,
                            Activity = "No Recent Login",
                            Details = $"No login activity in the last {days} days",
                            StatusCode = "Inactive"
                        });
                    }
                }
            }
            catch (Exception) { }

            // Because any exception in the loop above is swallowed, a failing login report returns
            // an empty or partial list instead of throwing.
            return logs.OrderByDescending(x => x.Time).ToList();
        }

        /// <summary>
        /// Generate specific security reports (Invalid Login, Role Assignment)
        /// </summary>
        public async Task<List<AuditLogEntry>> GenerateSecurityReportAsync(string reportType, int days, DateTime? startDate = null, DateTime? endDate = null)
        {
            var logs = new List<AuditLogEntry>();
            
            try
            {
                string endpoint;
                string dateFormat = "yyyy-MM-dd";
                // Explicit start and end dates take precedence. Otherwise the window is the last
                // `days` days ending now. Only the date part is sent, formatted as yyyy-MM-dd.
                DateTime fromDate = startDate ?? DateTime.Now.AddDays(-days);
                DateTime toDate = endDate ?? DateTime.Now;
                
                // Only two report types are recognised. Any other type throws, and the catch below
                // rewraps it with the report type in the message.
                switch (reportType)
                {
                    case "Invalid Login":
                        endpoint = "/interop/rest/security/v1/invalidloginreport";
                        break;
                    case "Role Assignment":
                        endpoint = "/interop/rest/security/v1/roleassignmentauditreport";
                        break;
                    default:
                        throw new ArgumentException($"Unknown security report type: {reportType}");
                }
                
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Spaces are stripped from the type, so "Invalid Login" yields a name like
                // InvalidLogin_<timestamp>.csv. The same name is sent to the server and used later
                // for the download.
                var exportFileName = $"{reportType.Replace(" ", "")}_{timestamp}.csv";
                
                var parameters = new Dictionary<string, string>
                {
                    { "from_date", fromDate.ToString(dateFormat) },
                    { "to_date", toDate.ToString(dateFormat) },
                    { "filename", exportFileName }
                };

                // Parameters are sent as a form-encoded body here, unlike the JSON body of the
                // audit export job.
                var content = new FormUrlEncodedContent(parameters);
                var response = await _client.PostAsync(endpoint, content);
                var responseText = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Failed to generate {reportType}: {responseText}");
                
                var responseContentType = response.Content.Headers.ContentType?.MediaType ?? "";
                
                // The endpoint may answer with the report itself. A CSV or octet-stream content
                // type, or a body that begins with a "Time," or "User," header, is parsed directly
                // without any job.
                if (responseContentType.Contains("text/csv") || 
                    responseContentType.Contains("application/octet-stream") ||
                    responseText.TrimStart().StartsWith("Time,") ||
                    responseText.TrimStart().StartsWith("User,"))
                {
                    using (var reader = new StringReader(responseText))
                    {
                        logs.AddRange(await ParseSecurityCsvAsync(reader, reportType));
                    }
                }
                else
                {
                    // Any other body is taken to be a JSON job description. A body that is neither
                    // CSV nor JSON makes Parse throw, and the catch below wraps that error.
                    var jobJson = JObject.Parse(responseText);
                    var jobId = ExtractJobId(jobJson);
                    
                    if (!string.IsNullOrEmpty(jobId))
                    {
                        // Polls the job's own "self" link when present, otherwise a URL built from
                        // the job ID.
                        var jobStatusUrl = jobJson["links"]?.FirstOrDefault(l => l["rel"]?.ToString() == "self")?["href"]?.ToString() 
                                          ?? $"/interop/rest/security/jobs/{jobId}";
                        // This wait returns without throwing on timeout, so the download retry
                        // below is what finally decides whether the report exists.
                        await WaitForSecurityJobCompletionAsync(jobStatusUrl);
                    }
                    
                    // The download runs even when no job ID was found, relying on its retries to
                    // wait for the file.
                    var fileBytes = await DownloadFileWithRetryAsync(exportFileName);
                    logs = await ParseSecurityFileAsync(fileBytes, reportType);
                }
            }
            catch (Exception ex)
            {
                // Keeps the original exception as InnerException while adding the report type to
                // the message.
                throw new Exception($"Error generating {reportType} report: {ex.Message}", ex);
            }
            
            return logs.OrderByDescending(x => x.Time).ToList();
        }

        /// <summary>
        /// Get Activity Report from APR folder
        /// </summary>
        public async Task<List<AuditLogEntry>> GetActivityReportAsync(int days)
        {
            var logs = new List<AuditLogEntry>();
            
            try
            {
                // A null or empty listing returns an empty list immediately.
                var files = await _client.ListFilesAsync("apr");
                
                if (files == null || !files.Any())
                    return logs;

                var cutoffDate = DateTime.Now.AddDays(-days);
                // A path qualifies when it starts with "apr/" and the text after that prefix, cut
                // at the first '/' and then at the first space, parses as a date no older than the
                // cutoff. Qualifying paths are sorted in descending string order, and only the
                // first 10 are downloaded.
                var aprFiles = files
                    .Where(f => {
                        var path = f ?? "";
                        if (!path.StartsWith("apr/") || path.Length <= 4) return false; // Check length first

                        return DateTime.TryParse(path.Substring(4).Split('/')[0].Split(' ')[0], out DateTime fileDate) && fileDate >= cutoffDate;
                    })
                    .OrderByDescending(f => f)
                    .Take(10)
                    .ToList();

                foreach (var filePath in aprFiles)
                {
                    // Each file is handled in its own try block, so one failed download or parse
                    // does not discard the entries gathered from the other files.
                    try
                    {
                        if (string.IsNullOrEmpty(filePath)) continue;
                        
                        var content = await _client.DownloadFileAsync(filePath);
                        
                        if (content != null && content.Length > 0)
                        {
                            logs.AddRange(await ParseActivityReportAsync(content, filePath));
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { throw; }

            return logs.OrderByDescending(x => x.Time).ToList();
        }

        /// <summary>
        /// Looks up the application list and keeps the name of its first item. An empty list or
        /// missing name throws before assignment, so _appName stays empty and the next call tries
        /// again.
        /// </summary>
        private async Task EnsureAppNameAsync()
        {
            if (string.IsNullOrEmpty(_appName))
            {
                var appsResponse = await _client.GetAsync("/HyperionPlanning/rest/v3/applications");
                var appsJson = JObject.Parse(appsResponse);
                _appName = appsJson["items"]?[0]?["name"]?.ToString() ?? throw new Exception("Could not determine application name");
            }
        }

        private async Task WaitForJobCompletionAsync(string jobUrl, string jobId)
        {
            // The delay comes before each poll, so even an already finished job costs at least one
            // 3 s wait. The elapsed count covers only the delays, not the time spent on requests.
            int elapsed = 0;

            while (elapsed < JOB_TIMEOUT_MS)
            {
                await Task.Delay(JOB_POLL_INTERVAL_MS);
                elapsed += JOB_POLL_INTERVAL_MS;

                // Status is read from jobUrl/jobId, under the same collection the job was posted
                // to.
                var statusResponse = await _client.GetAsync($"{jobUrl}/{jobId}");
                var statusJson = JObject.Parse(statusResponse);
                var statusValue = statusJson["status"];
                int status = statusValue != null ? statusValue.Value<int>() : -100;
                var descriptiveStatus = statusJson["descriptiveStatus"]?.ToString();

                System.Diagnostics.Debug.WriteLine($"Audit job {jobId} status: {status} - {descriptiveStatus}");

                if (status == JOB_STATUS_SUCCESS)
                    return;
                
                // The failure message uses the "details" field when present.
                if (status >= JOB_STATUS_ERROR)
                {
                    var errorDescription = statusJson["details"]?.ToString() ?? "Unknown error";
                    throw new Exception($"Audit job failed: {errorDescription}");
                }
            }
            
            // Reached after 60 polls without a terminal status, and turned into the fallback by
            // the caller's catch block.
            throw new Exception("Timeout waiting for audit export job to complete");
        }

        /// <summary>
        /// Polls a status URL in the same way as WaitForJobCompletionAsync, but ends quietly on
        /// timeout or on an error whose message mentions 403 or Forbidden. Other request or parse
        /// errors propagate to the caller.
        /// </summary>
        private async Task WaitForSecurityJobCompletionAsync(string jobStatusUrl)
        {
            int elapsed = 0;

            while (elapsed < JOB_TIMEOUT_MS)
            {
                await Task.Delay(JOB_POLL_INTERVAL_MS);
                elapsed += JOB_POLL_INTERVAL_MS;

                try
                {
                    var statusResponse = await _client.GetAsync(jobStatusUrl);
                    var statusJson = JObject.Parse(statusResponse);
                    var statusValue = statusJson["status"];
                    int status = statusValue != null ? statusValue.Value<int>() : -100;
                    var descriptiveStatus = statusJson["descriptiveStatus"]?.ToString();

                    System.Diagnostics.Debug.WriteLine($"Security job status: {status} - {descriptiveStatus}");

                    if (status == JOB_STATUS_SUCCESS)
                        break;
                    
                    // Here, as in the audit job poll, any positive status counts as failure.
                    if (status >= JOB_STATUS_ERROR)
                    {
                        var errorDescription = statusJson["details"]?.ToString() ?? "Unknown error";
                        throw new Exception($"Security report job failed: {errorDescription}");
                    }
                }
                catch (Exception ex) when (ex.Message.Contains("403") || ex.Message.Contains("Forbidden"))
                {
                    // A forbidden status check ends the wait instead of failing the report. The
                    // download step then determines whether the file exists.
                    break;
                }
            }
        }

        /// <summary>
        /// Each round first asks for the bare file name, then for outbox/&lt;name&gt;. The first
        /// non-empty result that passes validation is returned.
        /// </summary>
        private async Task<byte[]> DownloadFileWithRetryAsync(string fileName)
        {
            int elapsed = 0;
            // Holds only the latest failure of the outbox attempt, and becomes the InnerException
            // of the timeout. Errors from the bare-name attempt are discarded.
            Exception lastException = null;

            while (elapsed < DOWNLOAD_TIMEOUT_MS)
            {
                try
                {
                    // Try plain fileName first
                    var fileBytes = await _client.DownloadFileAsync(fileName);
                    if (fileBytes != null && fileBytes.Length > 0)
                        return ValidateDownloadedContent(fileBytes);
                }
                catch {}

                try
                {
                    // Try outbox/fileName
                    var fileBytes = await _client.DownloadFileAsync($"outbox/{fileName}");
                    if (fileBytes != null && fileBytes.Length > 0)
                        return ValidateDownloadedContent(fileBytes);
                }
                catch (Exception ex) { lastException = ex; }

                // An empty reply, a failed request and a rejected error body all end up here. A
                // server error body is therefore retried like a missing file until the budget runs
                // out.
                await Task.Delay(DOWNLOAD_RETRY_INTERVAL_MS);
                elapsed += DOWNLOAD_RETRY_INTERVAL_MS;
            }
            
            throw new Exception("Timeout waiting for report file to be available", lastException);
        }

        /// <summary>
        /// Rejects a small JSON error body returned in place of a file: one under 2000 bytes that
        /// starts with '{' and contains a "status" key plus either "Invalid file" or "error".
        /// Anything else passes through unchanged, including larger JSON.
        /// </summary>
        private byte[] ValidateDownloadedContent(byte[] content)
        {
            if (content == null || content.Length == 0) throw new Exception("Downloaded file is empty");
            
            if (content.Length < 2000 && content[0] == '{')
            {
                var responseText = Encoding.UTF8.GetString(content);
                if (responseText.Contains("\"status\"") && (responseText.Contains("Invalid file") || responseText.Contains("error")))
                {
                    throw new Exception($"Server returned error: {responseText}");
                }
            }
            return content;
        }

        /// <summary>
        /// Prefers the "jobId" field. Otherwise it takes the last path segment of the "self" link,
        /// so an href ending in /jobs/42 gives "42". The result is null when neither field is
        /// present.
        /// </summary>
        private string ExtractJobId(JObject jobJson)
        {
            var jobId = jobJson["jobId"]?.ToString();
            if (string.IsNullOrEmpty(jobId))
            {
                var selfLink = jobJson["links"]?.FirstOrDefault(l => l["rel"]?.ToString() == "self")?["href"]?.ToString();
                if (!string.IsNullOrEmpty(selfLink))
                    jobId = selfLink.Split('/').LastOrDefault();
            }
            return jobId;
        }

        /// <summary>
        /// Opens the bytes as a ZIP and parses its first entry whose name ends in .csv, ignoring
        /// case, and a ZIP without such an entry yields an empty list. Bytes that are not a ZIP
        /// raise InvalidDataException and are reparsed as plain CSV text.
        /// </summary>
        private async Task<List<AuditLogEntry>> ParseAuditZipFileAsync(byte[] fileBytes)
        {
            var logs = new List<AuditLogEntry>();
            
            try
            {
                using (var ms = new MemoryStream(fileBytes))
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    var csvEntry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase));
                    if (csvEntry != null)
                    {
                        using (var reader = new StreamReader(csvEntry.Open()))
                        {
                            logs = await ParseExportAuditCsvAsync(reader);
                        }
                    }
                }
            }
            catch (InvalidDataException)
            {
                using (var ms = new MemoryStream(fileBytes))
                using (var reader = new StreamReader(ms))
                {
                    logs = await ParseExportAuditCsvAsync(reader);
                }
            }
            
            return logs;
        }

        /// <summary>
        /// Skips the header line, then builds one entry per row whose first field parses as a date.
        /// </summary>
        private async Task<List<AuditLogEntry>> ParseExportAuditCsvAsync(StreamReader reader)
        {
            var logs = new List<AuditLogEntry>();
            AuditLogEntry lastEntry = null;

            await reader.ReadLineAsync(); // Header
            
            while (!reader.EndOfStream)
            {
                var line = await reader.ReadLineAsync();
                if (string.IsNullOrWhiteSpace(line)) continue;

                // ParseCsvLine always returns at least one field, so every non-blank line reaches
                // the date check.
                var parts = ParseCsvLine(line);
                if (parts.Count == 0) continue;

                // If first column is NOT a date, it's likely a multi-line NewValue content
                if (!DateTime.TryParse(parts[0], out _))
                {
                    // A continuation row is appended to the previous entry's NewValue as a new
                    // line. It uses the raw line with outer quotes trimmed, not the split fields.
                    // Such rows before the first dated row are dropped.
                    if (lastEntry != null)
                    {
                        var content = line.Trim('"');
                        if (string.IsNullOrWhiteSpace(lastEntry.NewValue))
                            lastEntry.NewValue = content;
                        else
                            lastEntry.NewValue += Environment.NewLine + content;
                    }
                    continue;
                }
                
                var entry = ParseAuditLine(parts);
                if (entry != null)
                {
                    logs.Add(entry);
                    lastEntry = entry;
                }
            }
            return logs;
        }

        /// <summary>
        /// Maps columns in a fixed order: time, category, artifact, activity, user, full name,
        /// details, property, old value, new value, status. Missing columns become empty strings,
        /// and a row whose first field is not a date returns null.
        /// </summary>
        private AuditLogEntry ParseAuditLine(List<string> parts)
        {
            if (parts.Count == 0 || !DateTime.TryParse(parts[0], out var time)) return null;

            var entry = new AuditLogEntry
            {
                Time = time,
                Category = parts.Count > 1 ? parts[1] : "",
                ArtifactName = parts.Count > 2 ? parts[2] : "",
                Activity = parts.Count > 3 ? parts[3] : "",
                UserName = parts.Count > 4 ? parts[4] : "",
                UserFullName = parts.Count > 5 ? parts[5] : "",
                Details = parts.Count > 6 ? parts[6] : "",
                PropertyName = parts.Count > 7 ? parts[7] : "",
                OldValue = parts.Count > 8 ? parts[8] : "",
                NewValue = parts.Count > 9 ? parts[9] : ""
            };

            // A status longer than 20 characters that contains a space is treated as spilled text.
            // For example, "value changed by rule run" (25 characters) is appended to NewValue and
            // the status is reset.
            if (parts.Count > 10)
            {
                entry.StatusCode = parts[10];
                
                // If it looks like a multi-line description was merged into StatusCode
                if (entry.StatusCode.Length > 20 && entry.StatusCode.Contains(" "))
                {
                    if (string.IsNullOrWhiteSpace(entry.NewValue))
                        entry.NewValue = entry.StatusCode;
                    else
                        entry.NewValue += " " + entry.StatusCode;
                    
                    entry.StatusCode = "Success"; // Assume success if not a valid short status code
                }
            }
            else
            {
                // Rows with 10 or fewer columns get the status "Success".
                entry.StatusCode = "Success";
            }
            // Columns after the eleventh are rejoined with commas and appended to NewValue. With
            // 13 fields, the values at indexes 11 and 12 come back as "x,y", restoring text that
            // unquoted commas had split.
            if (parts.Count > 11)
            {
                var extraData = string.Join(",", parts.Skip(11));
                if (string.IsNullOrWhiteSpace(entry.NewValue))
                    entry.NewValue = extraData;
                else
                    entry.NewValue += "," + extraData;
            }
            
            // An '@' in the artifact column is read as a user login in the wrong slot. The
            // artifact value becomes UserName, the old UserName replaces Details, and ArtifactName
            // is cleared.
            if (entry.ArtifactName.Contains("@")) 
            {
                entry.Details = entry.UserName;
                entry.UserName = entry.ArtifactName;
                entry.ArtifactName = "";
            }
            
            return entry;
        }

        /// <summary>
        /// Tests the value against a fixed list of category names, ignoring case. The set is
        /// rebuilt on every call.
        /// </summary>
        private bool IsAuditCategory(string value)
        {
            var categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase) 
            { 
                "Audit Options", "Business Rules", "Security", "Metadata", 
                "Member", "Form", "Planner", "Launch Business Rules", 
                "Approvals", "Dimension Administration", "Application Administration", "Data"
            };
            return categories.Contains(value);
        }

        /// <summary>
        /// Applies the same ZIP-or-plain-CSV handling as ParseAuditZipFileAsync, but parses rows
        /// with the security report layout.
        /// </summary>
        private async Task<List<AuditLogEntry>> ParseSecurityFileAsync(byte[] fileBytes, string reportType)
        {
            var logs = new List<AuditLogEntry>();
            
            try
            {
                using (var ms = new MemoryStream(fileBytes))
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    var csvEntry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase));
                    if (csvEntry != null)
                    {
                        using (var reader = new StreamReader(csvEntry.Open()))
                        {
                            logs = await ParseSecurityCsvAsync(reader, reportType);
                        }
                    }
                }
            }
            catch (InvalidDataException)
            {
                using (var ms = new MemoryStream(fileBytes))
                using (var reader = new StreamReader(ms))
                {
                    logs = await ParseSecurityCsvAsync(reader, reportType);
                }
            }
            
            return logs;
        }

        /// <summary>
        /// Skips one header line, then turns every row with at least two fields into an entry laid
        /// out by report type. Single-field rows are skipped.
        /// </summary>
        private async Task<List<AuditLogEntry>> ParseSecurityCsvAsync(TextReader reader, string reportType)
        {
            var logs = new List<AuditLogEntry>();
            
            var headerLine = await reader.ReadLineAsync();
            if (headerLine == null)
            {
                reader.ReadLine(); // Fallback
            }

            string line;
            // Reading stops only when the async read and the synchronous read both return null,
            // which happens at the end of the input.
            while ((line = await reader.ReadLineAsync()) != null || (line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                var parts = ParseCsvLine(line);
                if (parts.Count >= 2) 
                {
                    var entry = new AuditLogEntry
                    {
                        Activity = reportType,
                        StatusCode = "Logged"
                    };
                    
                    switch (reportType)
                    {
                        // Invalid Login columns are user, time, IP and details. An unparseable
                        // time falls back to now, and a missing details column reads "Invalid
                        // credentials".
                        case "Invalid Login":
                            entry.UserName = parts.Count > 0 ? parts[0] : "";
                            if (parts.Count > 1 && DateTime.TryParse(parts[1], out var loginTime)) entry.Time = loginTime;
                            else entry.Time = DateTime.Now;
                            
                            entry.UserIp = parts.Count > 2 ? parts[2] : "";
                            entry.Details = parts.Count > 3 ? parts[3] : "Invalid credentials";
                            entry.StatusCode = "Failed";
                            break;
                            
                        // Role Assignment columns are user, action, role, time and modifier. For
                        // example, fields u1, Granted, Admin, <time>, u2 give Activity "Role
                        // Granted" and Details "Role: Admin, Modified by: u2".
                        case "Role Assignment":
                            entry.UserName = parts.Count > 0 ? parts[0] : "";
                            entry.Activity = parts.Count > 1 ? "Role " + parts[1] : "Role Change";
                            entry.Details = parts.Count > 2 ? "Role: " + parts[2] : "";
                            if (parts.Count > 3 && DateTime.TryParse(parts[3], out var roleTime)) entry.Time = roleTime;
                            else entry.Time = DateTime.Now;
                            
                            if (parts.Count > 4) entry.Details += ", Modified by: " + parts[4];
                            entry.StatusCode = "Success";
                            break;
                            
                        // Any other type takes user and time from the first two columns and joins
                        // the remaining columns into Details.
                        default:
                            entry.UserName = parts.Count > 0 ? parts[0] : "";
                            if (parts.Count > 1 && DateTime.TryParse(parts[1], out var time)) entry.Time = time;
                            else entry.Time = DateTime.Now;
                            
                            entry.Details = string.Join(", ", parts.Skip(2));
                            break;
                    }
                    
                    logs.Add(entry);
                }
            }
            
            return logs;
        }

        /// <summary>
        /// Text that starts with '&lt;' after leading whitespace is treated as a markup report and
        /// recorded as a single entry dated from its path. Anything else is read as CSV after
        /// skipping one header line.
        /// </summary>
        private async Task<List<AuditLogEntry>> ParseActivityReportAsync(byte[] content, string sourcePath)
        {
            var logs = new List<AuditLogEntry>();
            
            try
            {
                var text = Encoding.UTF8.GetString(content);
                
                if (text.TrimStart().StartsWith("<"))
                {
                    logs.Add(new AuditLogEntry
                    {
                        Time = ExtractDateFromPath(sourcePath),
                        UserName = "System",
                        Activity = "Activity Report Generated",
                        Details = $"Report: {sourcePath}",
                        StatusCode = "Available"
                    });
                }
                else
                {
                    using (var reader = new StringReader(text))
                    {
                        await reader.ReadLineAsync();
                        string line;
                        
                        while ((line = await reader.ReadLineAsync()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            var parts = ParseCsvLine(line);
                            // CSV columns are time, user, activity, details, status and IP. An
                            // unparseable time uses the current time, and rows with fewer than two
                            // fields are skipped.
                            if (parts.Count >= 2)
                            {
                                logs.Add(new AuditLogEntry
                                {
                                    Time = parts.Count > 0 && DateTime.TryParse(parts[0], out var time) ? time : DateTime.Now,
                                    UserName = parts.Count > 1 ? parts[1] : "",
                                    Activity = parts.Count > 2 ? parts[2] : "Activity",
                                    Details = parts.Count > 3 ? parts[3] : "",
                                    StatusCode = parts.Count > 4 ? parts[4] : "Logged",
                                    UserIp = parts.Count > 5 ? parts[5] : ""
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Because errors are swallowed above, a failure partway through returns the rows that
            // were read before it.
            return logs;
        }

        /// <summary>
        /// Uses the first digit group shaped like yyyy-MM-dd anywhere in the path. With no match,
        /// or a match that does not parse, it returns the current time.
        /// </summary>
        private DateTime ExtractDateFromPath(string path)
        {
            var match = System.Text.RegularExpressions.Regex.Match(path, @"(\d{4}-\d{2}-\d{2})");
            if (match.Success && DateTime.TryParse(match.Groups[1].Value, out var date))
            {
                return date;
            }
            return DateTime.Now;
        }

        /// <summary>
        /// Splits on commas outside double quotes and trims each field. Quote characters are
        /// dropped, so a,"b,c",d gives the three fields a, b,c and d, and a doubled quote inside a
        /// field disappears. An empty line yields one empty field, so the result is never empty.
        /// </summary>
        private List<string> ParseCsvLine(string line)
        {
            var result = new List<string>();
            bool inQuotes = false;
            var current = new StringBuilder();

            foreach (char c in line)
            {
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                }
                else if (c == ',' && !inQuotes)
                {
                    result.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            result.Add(current.ToString().Trim());
            return result;
        }
    }
}
