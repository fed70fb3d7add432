/*
 * Runs an EPM data export job, downloads the file it produces, flattens the CSV into
 * dimension-tagged numeric data points and posts them as one JSON dataset to the analytics upload
 * endpoint. RunExportAndLoadAsync drives the whole sequence: it launches and waits on the job
 * through JobService, then lists and downloads the file, reads app dimensions through EpmClient,
 * and passes the bytes to ParseExportFile and the result to UploadToAnalyticsDbAsync.
 * ParseExportFile sorts each header column into account, point-of-view, dimension or value, and
 * emits one DataPointDto per numeric value cell, using ParseCsvLine and IsIgnorable. Launch, job,
 * download and parse failures are thrown, while upload failures come back as "ERROR:"-prefixed
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO.Compression;
using System.IO;

namespace Captain_EPM_Addin.Core
{
    public class AnalyticsService
    { 
        /// <summary>
        /// Launches the export job and polls it until it finishes.
        /// </summary>
        private readonly JobService _jobService;
        /// <summary>
        /// Lists and downloads exported files and supplies app dimensions; its Username is the
        /// fallback creator email.
        /// </summary>
        private readonly EpmClient _epmClient;
        private readonly MetadataService _metadataService;
        
        // Maximum size for a single upload (SQL Server can handle up to 2GB for MAX types, but we'll limit to 240MB for safety)
        private const long MAX_UPLOAD_SIZE_BYTES = 240 * 1024 * 1024; // 240MB
        /// <summary>
        /// Used only in the error text; it must be kept equal by hand to the byte limit above,
        /// which is 251,658,240 bytes.
        /// </summary>
        private const double MAX_UPLOAD_SIZE_MB = 240.0;
        
        /// <summary>
        /// Read again on every access, so a change to AppConfig.ServerUrl applies to the next
        /// upload.
        /// </summary>
        private string ANALYTICS_API_URL => AppConfig.GetAnalyticsUrl();

        /// <summary>
        /// The metadata service may be omitted and is then null.
        /// </summary>
        public AnalyticsService(JobService jobService, EpmClient epmClient, MetadataService metadataService = null)
        {
            _jobService = jobService;
            _epmClient = epmClient;
            _metadataService = metadataService;
        }

        /// <summary>
        /// Returns the dataset id from the analytics server on success. Upload problems return a
        /// string beginning "ERROR: " instead of throwing, so callers must check the prefix as well
        /// as catch exceptions.
        /// </summary>
        public async Task<string> RunExportAndLoadAsync(string appName, string jobName, string datasetName, string description, bool isPublic, List<int> sharedWithGroups = null)
        {
            // 1. Launch Job
            // Run Export Job
            string jobId = await _jobService.LaunchJobAndReturnIdAsync(appName, "EXPORT_DATA", jobName, null, null);
            // An empty id means there is no job to wait on, so the method stops before polling.
            if (string.IsNullOrEmpty(jobId)) throw new Exception("Failed to launch export job.");

            // 3. Wait for completion
            var status = await _jobService.WaitForJobCompletionAsync(appName, jobId);
            // Any non-zero status counts as failure; the message prefers Details, then
            // DescriptiveStatus, then the raw status code.
            if (status != 0)
            {
                // Try to get details
                var details = await _jobService.GetJobDetailsAsync(appName, jobId);
                string msg = details?.Details ?? details?.DescriptiveStatus ?? $"Status Code {status}";
                throw new Exception($"Export job failed: {msg}");
            }

            // 4. Find the exported file for this specific job
            // The export file name matches the Job Name exactly (e.g. "TEST1.csv")
            // We use our dedicated EpmClient to avoid session conflicts
            var foundFiles = await _epmClient.ListFilesAsync(jobName);
            
            // Booleans sort true after false, so descending puts .zip names first, then longer
            // names. For ["TEST1.csv", "TEST1.zip"] this picks "TEST1.zip"; for ["TEST1.csv",
            // "TEST1_b.csv"] it picks "TEST1_b.csv".
            string fileName = foundFiles.OrderByDescending(f => f.EndsWith(".zip")).ThenByDescending(f => f.Length).FirstOrDefault();

            if (string.IsNullOrEmpty(fileName))
            {
                 // When the listing finds nothing, the zip name is guessed and tried anyway.
                 fileName = $"{jobName}.zip";
            }

            byte[] fileBytes = null;
            try 
            {
                fileBytes = await DownloadFileAsync(fileName);
            }
            catch(Exception ex)
            {
                // Fallback: If we targeted .zip but failed (and .zip wasn't in the file list), try .csv
                if (fileName == $"{jobName}.zip" && !foundFiles.Contains(fileName))
                {
                    // The .csv retry happens only when the .zip name was a guess. If the retry
                    // also fails, its exception is swallowed and the error below reports the .csv
                    // name together with the first failure's message.
                    fileName = $"{jobName}.csv";
                    try { fileBytes = await DownloadFileAsync(fileName); } catch { }
                }
                
                if (fileBytes == null) throw new Exception($"Failed to download '{fileName}': {ex.Message}");
            }

            // Catches a download that returns null without throwing.
            if (fileBytes == null) throw new Exception("Could not download exported file.");

            // 5. Parse CSV to JSON list and Detect Dimensions
            // Get actual dimensions from EPM for better grouping
            var appDimensions = await _epmClient.GetDimensionsAsync(appName);

            // The app dimension names are passed in so columns can be matched against real
            // dimension names instead of heuristics.
            var parsedData = ParseExportFile(fileBytes, fileName, appDimensions);

            // Determine final dimensions list: prefer app metadata, fallback to parsed columns
            var dimensions = (appDimensions != null && appDimensions.Count > 0) 
                ? appDimensions 
                : parsedData.DetectedDimensions;

            // An export made only of blank or #missing cells parses to zero points and is rejected
            // here, before anything is uploaded.
            if (parsedData.Data == null || parsedData.Data.Count == 0)
                 throw new Exception("The export job completed, but the resulting file contained no valid data points (it was either empty or contained only #missing values).");

            // 6. Upload to Analytics API (SQL)
            string resultMessage = null;
            try 
            {
                resultMessage = await UploadToAnalyticsDbAsync(datasetName, description, parsedData.Data, dimensions, isPublic, sharedWithGroups);
            }
            catch (Exception ex)
            {
                // Check for size error
                if (ex.Message.Contains("Dataset too large"))
                {
                    // Removes the "Upload failed: " wrapper so the size guidance reads cleanly;
                    // other errors keep it.
                    return "ERROR: " + ex.Message.Replace("Upload failed: ", "");
                }

                return "ERROR: " + ex.Message;
            }

            // 7. Safety Check: Only report success if we actually got a dataset ID
            if (string.IsNullOrEmpty(resultMessage))
            {
                 // An empty result means the server's response held neither datasetId nor
                 // DatasetId.
                 return "ERROR: Could not connect to Analytics Server (Localhost). Sync incomplete.";
            }

            return resultMessage;
        }


        private async Task<byte[]> DownloadFileAsync(string fileName)
        {
            return await _epmClient.DownloadFileAsync(fileName);
        }
        
        /// <summary>
        /// Reads the first .csv or .txt entry of a zip export, or else decodes the bytes as UTF-8.
        /// The first line is the header, and every later line becomes zero or more data points. Any
        /// exception inside is rethrown with a "Failed to parse export file:" prefix, and
        /// RunExportAndLoadAsync lets it propagate.
        /// </summary>
        private ParseResult ParseExportFile(byte[] fileContent, string fileName, List<string> appDimensions)
        {
            var result = new List<DataPointDto>();
            var detectedDims = new List<string>();
            string csvContent = "";
            
            // Helper to normalize header names (strip whitespace/quotes)
            string Normalize(string s) => s.Trim(new char[] { '"' }).Trim().Trim('\uFEFF'); // Remove BOM too

            try 
            {
                if (fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                     using (var outputStream = new MemoryStream(fileContent)) 
                     using (var archive = new ZipArchive(outputStream))
                     {
                         // The match on .csv or .txt is case-sensitive, and only the first such
                         // entry is read; other entries are ignored.
                         var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".csv") || e.Name.EndsWith(".txt"));
                         if (entry == null) throw new Exception("No CSV/TXT found in export zip.");
                         
                         using (var stream = entry.Open())
                         using (var reader = new StreamReader(stream))
                         {
                             csvContent = reader.ReadToEnd();
                         }
                     }
                }
                else
                {
                    csvContent = Encoding.UTF8.GetString(fileContent);
                }

                // Splitting on both CR and LF with RemoveEmptyEntries handles CRLF endings and
                // drops blank lines, so lines[1] is the first non-empty data row.
                var lines = csvContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0) throw new Exception("Empty CSV content.");

                var headers = lines[0].Split(',');
                
                // A value of -1 means the column was not found.
                int accountIdx = -1;
                int povIdx = -1;
                int explicitValueIdx = -1; // Track dedicated Value column
                var dimColMap = new Dictionary<int, string>(); // Index -> DimensionName

                // Basic logic: Find "Account" and "Point-of-View"
                // Everything between is a dimension type if in appDimensions or Title Case.
                bool useAppDimensions = appDimensions != null && appDimensions.Count > 0;

                // A later "Value" or "Amount" header overwrites an earlier one, so the last such
                // column becomes the explicit value column.
                for (int i = 0; i < headers.Length; i++)
                {
                    string header = Normalize(headers[i]);
                    if (header.Equals("Account", StringComparison.OrdinalIgnoreCase)) accountIdx = i;
                    else if (header.Equals("Point-of-View", StringComparison.OrdinalIgnoreCase)) povIdx = i;
                    else if (new[] { "Value", "Amount" }.Contains(header, StringComparer.OrdinalIgnoreCase)) explicitValueIdx = i;
                }

                // Falls back to the first header that contains "Account", such as "Accounts". If
                // none does, it throws and lists the raw headers.
                if (accountIdx == -1) 
                {
                    // Fallback: search units or variations
                    for(int i=0; i<headers.Length; i++)
                    {
                        if (Normalize(headers[i]).IndexOf("Account", StringComparison.OrdinalIgnoreCase) >= 0) { accountIdx = i; break; }
                    }
                    if (accountIdx == -1) throw new Exception($"Could not find 'Account' column in header. Headers: {string.Join(", ", headers)}");
                }

                // Sample first row to help identify dimension columns when metadata is absent
                string[] sampleRow = null;
                // The sample row is used only when there is no app metadata. If it fails to parse,
                // it stays null and the numeric heuristic is skipped.
                if (!useAppDimensions && lines.Length > 1)
                {
                    try { sampleRow = ParseCsvLine(lines[1]).ToArray(); } catch { }
                }

                // With metadata, a column is a dimension only if its name matches an app
                // dimension, ignoring case. Without metadata, known dimension names come first.
                // Next, when an explicit Value column exists, every other column counts as a
                // dimension. Otherwise a column counts as a dimension when its first data cell is
                // non-blank and not numeric.
                for (int i = 0; i < headers.Length; i++)
                {
                    string colName = Normalize(headers[i]);
                    
                    if (i == accountIdx || i == povIdx) continue;

                    bool isDim = false;
                    if (useAppDimensions)
                    {
                        if (appDimensions.FirstOrDefault(d => string.Equals(d, colName, StringComparison.OrdinalIgnoreCase)) != null)
                            isDim = true;
                    }
                    else
                    {
                        // Fallback: Treat common Hyperion dimensions as dimensions even if Value is explicit
                        if (new[] { "Entity", "Scenario", "Year", "Period", "Version", "Currency", "Product", "Region", "View", "Movement", "Data Source" }
                            .Contains(colName, StringComparer.OrdinalIgnoreCase))
                        {
                            isDim = true;
                        }
                        else if (explicitValueIdx != -1)
                        {
                            // With an explicit Value column, no column is left to act as a
                            // period-style value column.
                            if (i != explicitValueIdx) isDim = true;
                        }
                        else if (sampleRow != null && i < sampleRow.Length)
                        {
                            // Heuristic: If not a number, treat as dimension
                            string val = sampleRow[i];
                            // For example, a sample cell of "Jan" makes the column a dimension,
                            // while "1,234.5" parses under NumberStyles.Any and keeps it a value
                            // column. A blank or "#missing" sample also leaves it a value column.
                            if (!IsIgnorable(val) && !decimal.TryParse(val, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out _))
                            {
                                isDim = true;
                            }
                        }
                    }

                    if (isDim) 
                    {
                        // Without metadata the names are title-cased in the current culture, so
                        // "DATA SOURCE" becomes "Data Source". With metadata the header is kept as
                        // it appears in the file.
                        string cleanName = useAppDimensions ? colName : System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(colName.ToLower());
                        dimColMap[i] = cleanName;
                    }
                }

                // Whatever is left after Account, Point-of-View and dimension columns holds
                // values. This includes columns whose sample cell was blank.
                var valueIndices = new List<int>();
                for (int i = 0; i < headers.Length; i++)
                {
                    if (i != accountIdx && i != povIdx && !dimColMap.ContainsKey(i))
                    {
                        valueIndices.Add(i);
                    }
                }

                // EPM files often ignore 'Period' column and use 'Point-of-View'.
                // If we have potential values but no 'Period' column, we will treat the valueIndices as Scenarios (or Metric Columns).
                detectedDims = new List<string> { "Account" };
                if (dimColMap.Any()) detectedDims.AddRange(dimColMap.Values);
                
                // Adds "Period" only when some value column other than the explicit Value column
                // exists, because those headers become period labels below. For example, headers
                // Account, Entity, Jan, Feb give the dimensions Account, Entity and Period.
                if (valueIndices.Any(v => v != explicitValueIdx) && !detectedDims.Contains("Period", StringComparer.OrdinalIgnoreCase)) 
                    detectedDims.Add("Period");

                // --- POV Mapping Preparation ---
                var dynPovAxes = new List<string>();
                // With metadata, the POV axes are the app dimensions, in app order, other than
                // Account and those already mapped to columns. POV parts are later assigned to
                // them by position.
                if (povIdx != -1 && useAppDimensions)
                {
                    dynPovAxes = appDimensions.Where(d => !d.Equals("Account", StringComparison.OrdinalIgnoreCase) && !dimColMap.ContainsValue(d)).ToList();
                }


            for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    var parts = ParseCsvLine(line);
                    // Pads short rows with empty strings so the index lookups below cannot go out
                    // of range; extra fields on long rows are ignored.
                    if (parts.Count < headers.Length) {
                        while (parts.Count < headers.Length) parts.Add("");
                    }

                    string account = parts[accountIdx];
                    
                    var row = new Dictionary<string, string>();
                    row["Account"] = account;

                    foreach (var kvp in dimColMap)
                    {
                        row[kvp.Value] = parts[kvp.Key];
                    }

                    if (povIdx != -1)
                    {
                        string pov = parts[povIdx];
                        // A POV cell such as "FY24, Actual" splits into ["FY24", "Actual"].
                        var povParts = pov.Split(',').Select(s => s.Trim()).ToList();
                        
                        // If we have no metadata, we need to store these somewhere. 
                        if (!useAppDimensions && !dynPovAxes.Any() && povParts.Count > 0)
                        {
                            // Without metadata, the axis names Dim1, Dim2 and so on are generated
                            // once, sized by the first row's POV. The list then persists across
                            // rows, and later rows with more parts fall back to the DimN naming
                            // below.
                            for(int p=0; p<povParts.Count; p++) dynPovAxes.Add($"Dim{p+1}");
                        }

                        // Mapping POV parts to dynPovAxes (excluded)
                        for(int p=0; p < povParts.Count; p++)
                        {
                            string part = povParts[p];
                            string axisName = p < dynPovAxes.Count ? dynPovAxes[p] : $"Dim{p+1}";
                            
                            // A POV part never overwrites Account or a value already taken from a
                            // dimension column.
                            if (!row.ContainsKey(axisName)) 
                                row[axisName] = part;
                        }
                    }

                    // Process Value columns
                    foreach (int valIdx in valueIndices)
                    {
                        string valStr = parts[valIdx];
                        // Blank and "#missing" cells produce no data point.
                        if (IsIgnorable(valStr)) continue;
                        if (explicitValueIdx != -1 && valIdx == explicitValueIdx && string.IsNullOrWhiteSpace(valStr)) continue;
                        
                        // Cells that do not parse as numbers are dropped silently.
                        if (decimal.TryParse(valStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal valDec))
                        {
                            var dp = new DataPointDto();
                            // Each data point gets its own copy of the row's dimensions, because
                            // the Period set below differs per value column.
                            foreach (var kvp in row)
                                dp.Dimensions[kvp.Key] = kvp.Value;
                                
                            // The header of a value column becomes the Period, replacing any
                            // Period from a column or from POV. For example, header "Jan" with
                            // cell "100" yields Period=Jan and Value=100.
                            string headerName = Normalize(headers[valIdx]);
                            // Only override Period if headerName doesn't mean Value
                            if (!new[]{"Value", "Amount"}.Contains(headerName, StringComparer.OrdinalIgnoreCase))
                                 dp.Dimensions["Period"] = headerName;
                            dp.Value = valDec;
                            
                            result.Add(dp);
                        }
                    }
                }

                // Add discovered POV axes to detected dimensions
                if (dynPovAxes.Any())
                {
                    // POV axes are appended after the column dimensions; this check is
                    // case-sensitive.
                    foreach (var axis in dynPovAxes)
                    {
                        if (!detectedDims.Contains(axis)) detectedDims.Add(axis);
                    }
                }

                return new ParseResult
                {
                    Data = result,
                    DetectedDimensions = detectedDims
                };
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to parse export file: {ex.Message}");
            }
        }

        /// <summary>
        /// True for null, blank or "#missing" in any case.
        /// </summary>
        private bool IsIgnorable(string val)
        {
            if (string.IsNullOrWhiteSpace(val)) return true;
            if (val.Equals("#missing", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Each double quote toggles quoted mode and is dropped, and commas inside quotes stay in
        /// the field: a,"b,c",d gives ["a", "b,c", "d"]. A doubled quote toggles twice and leaves
        /// nothing, so "x""y" gives xy. The last field is always added, so "a," gives ["a", ""].
        /// </summary>
        private List<string> ParseCsvLine(string line)
        {
            var parts = new List<string>();
            bool inQuote = false;
            StringBuilder currentField = new StringBuilder();
            
            foreach (char c in line)
            {
                if (c == '"') { inQuote = !inQuote; }
                else if (c == ',' && !inQuote)
                {
                    parts.Add(currentField.ToString());
                    currentField.Clear();
                }
                else
                {
                    currentField.Append(c);
                }
            }
            parts.Add(currentField.ToString());
            return parts;
        }

        private async Task<string> UploadToAnalyticsDbAsync(string name, string desc, List<DataPointDto> data, List<string> dimensions, bool isPublic, List<int> sharedWithGroups)
        {
            // Uses the logged-in session email when present and falls back to the EPM username.
            string creatorEmail = _epmClient.Username;
            if (CaptainSession.IsLoggedIn && !string.IsNullOrEmpty(CaptainSession.Email))
            {
                creatorEmail = CaptainSession.Email;
            }

            // StorageType keeps its "fact" default, and DatasetId and GridJson stay null.
            var payload = new UploadRequest
            {
                DatasetName = name,
                Description = desc,
                CreatorEmail = creatorEmail,
                IsPublic = isPublic,
                Data = data,
                DimensionList = dimensions,
                SharedWithGroups = sharedWithGroups ?? new List<int>(),
                TenantId = Ribbon.CurrentTenantId
            };

            using (var client = new HttpClient())
            {
                // Large datasets can take minutes to post, so the default timeout is raised.
                client.Timeout = TimeSpan.FromMinutes(10); // 10 minute timeout for uploads

                try 
                {
                    // Serialize with camelCase property names
                    var settings = new JsonSerializerSettings
                    {
                        ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
                    };
                    // Property names are sent in camelCase, such as datasetName and dimensionList.
                    string json = JsonConvert.SerializeObject(payload, settings);
                    
                    // Check payload size before sending
                    long payloadSize = Encoding.UTF8.GetByteCount(json);
                    // The size is the UTF-8 byte count of the JSON itself, not the number of
                    // points. A 300 MB payload would report "300.0 MB" against a maximum of "240
                    // MB".
                    double payloadSizeMB = (double)payloadSize / (1024 * 1024);
                    
                    if (payloadSize > MAX_UPLOAD_SIZE_BYTES)
                    {
                        // The text "Dataset too large" is what RunExportAndLoadAsync looks for to
                        // strip the wrapper added in the catch below.
                        throw new Exception(
                            $"Dataset too large to upload.\n\n" +
                            $"Size: {payloadSizeMB:F1} MB\n" +
                            $"Maximum allowed: {MAX_UPLOAD_SIZE_MB:F0} MB\n" +
                            $"Data points: {data.Count:N0}\n\n" +
                            $"Please reduce the export scope by:\n" +
                            $"• Filtering fewer periods\n" +
                            $"• Limiting dimension members\n" +
                            $"• Using a more specific export job");
                    }
                    
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    
                    // Add tenant_id as query parameter so it's always recorded, even without JWT auth
                    string encodedTenantId = System.Net.WebUtility.UrlEncode(Ribbon.CurrentTenantId);
                    // The tenant id is URL-encoded so characters such as '&' cannot break the
                    // query string.
                    string urlWithParams = ANALYTICS_API_URL + "/upload?tenantId=" + encodedTenantId;
                    
                    var request = new HttpRequestMessage(HttpMethod.Post, urlWithParams);
                    request.Content = content;
                    // The header is sent in every case, with an empty value when there is no
                    // license key.
                    if (!string.IsNullOrEmpty(CaptainSession.LicenseKey))
                    {
                        request.Headers.Add("X-License-Key", CaptainSession.LicenseKey);
                    }
                    else
                    {
                        request.Headers.Add("X-License-Key", "");
                    }
                    
                    var response = await client.SendAsync(request);
                    
                    var responseBody = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                    {
                        // The server's response body becomes the error message shown to the user.
                        throw new Exception($"Upload failed: {responseBody}");
                    }
                    
                    // Reads whichever casing of the id is present; if neither is present, the
                    // result is null and the caller reports an error.
                    dynamic result = JsonConvert.DeserializeObject(responseBody);
                    // API likely returns "DatasetId" or "datasetId" depending on its serializer
                    return result.datasetId ?? result.DatasetId;
                }
                catch (Exception ex)
                {
                    // Every failure in this block, including the size check and HTTP errors,
                    // leaves with the "Upload failed: " prefix.
                    throw new Exception($"Upload failed: {ex.Message}");
                }
            }
        }
    }

    // Helper Class for detecting dims
    public class ParseResult
    {
        /// <summary>
        /// One entry per numeric cell that parsed; it is empty when every cell was blank, missing
        /// or non-numeric.
        /// </summary>
        public List<DataPointDto> Data { get; set; }
        /// <summary>
        /// Used as the dimension list only when the app returned no dimensions.
        /// </summary>
        public List<string> DetectedDimensions { get; set; }
    }
    
    // DTOs matching Analytics API
    public class DataPointDto
    {
        /// <summary>
        /// Created empty so the parser can add keys directly; keys are dimension names and values
        /// are member names.
        /// </summary>
        public Dictionary<string, string> Dimensions { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Kept as decimal so the parsed number keeps its exact value.
        /// </summary>
        public decimal Value { get; set; }
    }

    public class UploadRequest
    {
        /// <summary>
        /// Left unset by this upload code; the new id is read from the response.
        /// </summary>
        public string DatasetId { get; set; }
        public string DatasetName { get; set; } = "";
        public string Description { get; set; }
        public string CreatorEmail { get; set; }
        public bool IsPublic { get; set; }
        public List<string> DimensionList { get; set; } = new List<string>();
        public List<DataPointDto> Data { get; set; } = new List<DataPointDto>();
        public List<int> SharedWithGroups { get; set; } = new List<int>();
        /// <summary>
        /// Defaults to "fact", and the upload code does not change it.
        /// </summary>
        public string StorageType { get; set; } = "fact";
        public string TenantId { get; set; }
        public string GridJson { get; set; }
    }
}
