/*
 * Drives an Essbase block analysis through the EPM REST interface: it starts a level-0 cube
 * export, waits for that job, starts the block analysis diagnostic on the exported file, waits
 * again, then downloads the report to a temp file. Each start method parses the job-status link
 * out of the response, and the matching poll method takes that link. Every call creates its own
 * HttpClient that carries the connected client's authorization header. Errors from the server or
 * the job surface as exceptions that include the response text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Captain_EPM_Addin.Core {
    public class EssbaseBlockAnalysisService {
        private readonly EpmClient _epmClient;
        private readonly string _baseUrl;

        public EssbaseBlockAnalysisService(EpmClient client) {
            _epmClient = client;
            // The connected client's base URL (scheme, host and port), without a trailing slash.
            _baseUrl = client.BaseUrl;
        }

        /// <summary>
        /// Each request gets a new client with a ten-minute timeout; if GetAuthHeader returns null,
        /// requests are sent without an Authorization header.
        /// </summary>
        private HttpClient CreateClient() {
            var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            client.BaseAddress = new Uri(_baseUrl);
            var authHeader = _epmClient.GetAuthHeader();
            if (authHeader != null) {
                client.DefaultRequestHeaders.Authorization = authHeader;
            }
            return client;
        }

        /// <summary>
        /// Returns the job-status URL for the started export; pass it to PollExportJobAsync before
        /// using the exported file.
        /// </summary>
        public async Task<string> TriggerCubeExportAsync(string appName, string cubeName, string fileName) {
            using (var client = CreateClient()) {
                string url = _baseUrl + "/interop/rest/v2/essbase/export";
                
                // The export level is sent as the string "0" inside an options object, next to the
                // application, cube and target file name.
                var exportSettings = new {
                    application = appName,
                    cube = cubeName,
                    fileName = fileName,
                    options = new {
                        exportLevel = "0"
                    }
                };

                var content = new StringContent(JsonConvert.SerializeObject(exportSettings), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(url, content);
                string body = await response.Content.ReadAsStringAsync();
                // Any non-2xx reply throws with the status code and raw body included.
                if (!response.IsSuccessStatusCode) {
                    throw new Exception($"Export failed ({response.StatusCode}): {body}");
                }
                return ExtractJobUrlFromLinks(body);
            }
        }

        /// <summary>
        /// Polls every five seconds until the job reports a status; the HTTP status of each poll
        /// reply is not checked, and only the JSON body decides the outcome.
        /// </summary>
        public async Task<bool> PollExportJobAsync(string jobUrl) {
            using (var client = CreateClient()) {
                while (true) {
                    string body = await (await client.GetAsync(jobUrl)).Content.ReadAsStringAsync();
                    var json = Newtonsoft.Json.Linq.JObject.Parse(body);
                    // A missing status becomes -1, so it counts as still running, like any other
                    // negative value.
                    int status = json["status"] != null ? (int)json["status"] : -1;

                    if (status == 0) {
                        string details = json["details"]?.ToString() ?? "";
                        string descStatus = json["descriptiveStatus"]?.ToString() ?? "";
                        // A finished job still fails if its details or descriptive status contain
                        // "error" in any case.
                        if (details.ToLower().Contains("error") || descStatus.ToLower().Contains("error")) {
                            throw new Exception("Export job reported success but contains logged errors: " + details + " - " + descStatus);
                        }
                        return true; // Success
                    } else if (status > 0) {
                        // A positive status means the job failed, and the full response body is
                        // put into the exception.
                        throw new Exception($"Job failed with status {status}: {body}");
                    }
                    
                    await Task.Delay(5000);
                }
            }
        }

        public async Task<string> TriggerBlockAnalysisAsync(string exportDataFile, string reportFile) {
            using (var client = CreateClient()) {
                // Unlike the export call, this one uses the diagnostic services path and sends
                // only the export data file and the name for the detailed report file.
                string url = _baseUrl + "/interop/rest/diag/v1/services/essbaseblockanalysisreport";
                
                var reportSettings = new {
                    exportDataFile = exportDataFile,
                    detailedReportFile = reportFile
                };

                var content = new StringContent(JsonConvert.SerializeObject(reportSettings), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(url, content);
                string body = await response.Content.ReadAsStringAsync();
                // Any non-2xx reply throws; a 202 Accepted reply goes on to have its job link
                // extracted.
                if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.Accepted) {
                    throw new Exception($"Analysis failed ({response.StatusCode}): {body}");
                }
                return ExtractJobUrlFromLinks(body);
            }
        }

        /// <summary>
        /// Follows the same status rules as PollExportJobAsync: 0 with no "error" text is success,
        /// a positive value throws, anything else waits five seconds and asks again.
        /// </summary>
        public async Task<bool> PollAnalysisJobAsync(string jobUrl) {
            using (var client = CreateClient()) {
                while (true) {
                    string body = await (await client.GetAsync(jobUrl)).Content.ReadAsStringAsync();
                    var json = Newtonsoft.Json.Linq.JObject.Parse(body);
                    int status = json["status"] != null ? (int)json["status"] : -1;

                    if (status == 0) {
                        string details = json["details"]?.ToString() ?? "";
                        string descStatus = json["descriptiveStatus"]?.ToString() ?? "";
                        if (details.ToLower().Contains("error") || descStatus.ToLower().Contains("error")) {
                            throw new Exception("Diagnostic analysis reported success but contains logged errors: " + details + " - " + descStatus);
                        }
                        return true; // Success
                    } else if (status > 0) {
                        throw new Exception($"Job failed with status {status}: {body}");
                    }
                    
                    await Task.Delay(5000);
                }
            }
        }

        public async Task<string> DownloadReportAsync(string fileName) {
            using (var client = CreateClient()) {
                // The file name is escaped as a path segment, e.g. "block report.txt" becomes
                // "block%20report.txt".
                string encodedName = Uri.EscapeDataString(fileName);
                string url = _baseUrl + "/interop/rest/11.1.2.3.600/applicationsnapshots/" + encodedName + "/contents";
                // Reads only the headers first, so the body is streamed straight to disk instead
                // of being buffered in memory.
                using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
                    if (!response.IsSuccessStatusCode) {
                        string errorBody = await response.Content.ReadAsStringAsync();
                        throw new Exception($"Failed to download report ({response.StatusCode}): {errorBody}");
                    }

                    // A random 32-hex-digit name keeps concurrent downloads from colliding; the
                    // file is not deleted here, so whoever calls this method owns it.
                    string tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "block_analysis_raw_" + Guid.NewGuid().ToString("N") + ".txt");
                    using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        await response.Content.CopyToAsync(fs);
                    }
                    return tempFile;
                }
            }
        }

        /// <summary>
        /// Takes the href of the first link whose rel mentions the job status and has a non-empty
        /// href.
        /// </summary>
        private string ExtractJobUrlFromLinks(string jsonResponse) {
            var json = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);
            var links = json["links"] as Newtonsoft.Json.Linq.JArray;
            if (links != null) {
                foreach (var link in links) {
                    string rel = link["rel"]?.ToString();
                    // Apostrophes and spaces are removed and the text is lower-cased before
                    // matching, so "Job Status" and "jobstatus" both match.
                    if (rel != null && rel.Replace("'", "").Replace(" ", "").ToLower().Contains("jobstatus")) {
                        string href = link["href"]?.ToString();
                        if (!string.IsNullOrEmpty(href)) return href;
                    }
                }
            }
            // A reply with no links array, or with no matching link, throws and includes the whole
            // response.
            throw new Exception("Could not extract Job URL from response: " + jsonResponse);
        }
    }
}
