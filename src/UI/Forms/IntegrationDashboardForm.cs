/*
 * Shows a diagnostic dashboard for data-load processes by hosting an HTML page in WebView2 inside
 * a WinForms window. On load, it fetches and parses process logs through IntegrationProcessService
 * and shows progress in a thin bar and the window title. It then posts the records to the page in
 * chunks. The page sends JSON messages back, and these are handled on the thread pool: one shows a
 * process's rejected-rows file, one builds a kickout table with a model-written summary from
 * downloaded .out/.err/.log files, and one exports kickouts to a new Excel worksheet. The ready
 * flag and the pending-logs field pass the fetched logs between the load handler and the
 * navigation-completed handler, whichever of the two finishes last. Downloaded files are cached
 * per host in environment directories and reused on later requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Captain_EPM_Addin.Core;
using System.IO;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Window that owns one WebView2 control and one IntegrationProcessService built on the
    /// EpmClient passed to the constructor.
    /// </summary>
    public class IntegrationDashboardForm : Form
    {
        private Microsoft.Web.WebView2.WinForms.WebView2 webView;
        private EpmClient _client;
        private IntegrationProcessService _service;
        /// <summary>
        /// Set to true by the first NavigationCompleted of the page; the load handler reads it to
        /// decide whether it can post the logs now or must leave them for that event.
        /// </summary>
        private bool _isWebViewReady = false;
        /// <summary>
        /// Holds logs fetched before the page finished navigating; the NavigationCompleted handler
        /// sends them and clears the field, so they are posted once.
        /// </summary>
        private List<IntegrationProcessModel> _pendingLogsObject = null;

        public IntegrationDashboardForm(EpmClient client)
        {
            _client = client;
            // The service shares the form's client, so dashboard fetches and later file downloads
            // use the same host and session.
            _service = new IntegrationProcessService(_client);
            InitializeComponent();
        }

        /// <summary>
        /// Builds the layout in code and hooks Load, so the asynchronous loading starts only when
        /// the form is first shown.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Data Load Diagnostic - Captain EPM";
            this.Size = new System.Drawing.Size(1200, 800);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = System.Drawing.Color.FromArgb(2, 12, 21);
            this.Icon = System.Drawing.SystemIcons.Application;

            webView = new Microsoft.Web.WebView2.WinForms.WebView2();
            webView.Dock = DockStyle.Fill;
            this.Controls.Add(webView);
            this.Load += IntegrationDashboardForm_Load;
        }

        /// <summary>
        /// Async void because it is an event handler; any exception that reaches the outer catch
        /// becomes a message box. Steps run in a fixed order: create the browser core, navigate to
        /// the page, fetch logs with progress, then hand the logs to the page or park them.
        /// </summary>
        private async void IntegrationDashboardForm_Load(object sender, EventArgs e)
        {
            try
            {
                // The core must exist before Source is set, and the message and navigation
                // handlers are attached inside this call, so NavigationCompleted for the first
                // page load cannot fire unobserved.
                await InitializeWebViewAsync();
                // The page is looked up under UI\Html beside the running assembly's base
                // directory, not under the current working directory.
                string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UI", "Html", "IntegrationDashboard.html");
                if (File.Exists(htmlPath))
                {
                    webView.Source = new Uri(htmlPath);
                }
                else
                {
                    MessageBox.Show($"Could not find HTML template at {htmlPath}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // With no page, nothing could display the data, so the fetch is skipped
                    // entirely.
                    return;
                }

                // The bar is added after the WebView and brought to the front, so it lies over the
                // top 4 pixels of the docked browser instead of being laid out beside it.
                ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Top, Height = 4, Style = ProgressBarStyle.Continuous, Maximum = 100 };
                this.Controls.Add(progressBar);
                progressBar.BringToFront();

                // Progress<T> posts each report to the context captured here, the UI thread; the
                // handler still checks the form state, because reports can arrive after the user
                // has closed the window.
                var progressHandler = new Progress<(int current, int total, string message)>(p =>
                {
                    if (!this.IsDisposed && this.IsHandleCreated)
                    {
                        try {
                            // The empty catch covers the case where the handle is destroyed
                            // between the IsHandleCreated check and BeginInvoke.
                            this.BeginInvoke(new MethodInvoker(() =>
                            {
                                this.Text = "Data Load Diagnostic - " + p.message;
                                // A report with total 0 only updates the title. Maximum is set
                                // before Value so that, for example, current 150 of total 300 is
                                // accepted even when the old Maximum was 100.
                                if (p.total > 0) {
                                    progressBar.Maximum = p.total;
                                    progressBar.Value = p.current;
                                }
                            }));
                        } catch { }
                    }
                });

                // Passes the progress handler and the value 60 to the service and waits for the
                // full parsed list before anything is sent to the page.
                var allLogs = await _service.FetchAndParseLogsAsync(progressHandler, 60);
                
                if (!this.IsDisposed && this.IsHandleCreated)
                {
                    try {
                        // Removing the bar is queued after any progress updates already queued, so
                        // a late report cannot touch it after removal in the normal order.
                        this.BeginInvoke(new MethodInvoker(() => {
                            this.Text = "Data Load Diagnostic";
                            this.Controls.Remove(progressBar);
                        }));
                    } catch { }
                }

                // If navigation has already completed, the logs go straight to the page; otherwise
                // they wait in _pendingLogsObject for the NavigationCompleted handler. For
                // example, a page that loads in 1 s while the fetch takes 10 s takes the first
                // path.
                if (_isWebViewReady)
                {
                    SendJsonInChunksAsync(allLogs);
                }
                else
                {
                    _pendingLogsObject = allLogs;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load dashboard: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Creates a WebView2 environment whose user data folder is a global cache directory named
        /// for this dashboard, so its browser profile is separate from other WebView2 windows in
        /// the add-in.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            var webView2Environment = await CoreWebView2Environment.CreateAsync(null, AppPathManager.GetGlobalCacheDir("WebView2_Integration"), null);
            await webView.EnsureCoreWebView2Async(webView2Environment);
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Developer tools stay enabled while the default right-click menu is turned off.
            webView.CoreWebView2.Settings.AreDevToolsEnabled = true;
            webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            // Runs after every navigation, but pending logs exist only once, because the field is
            // cleared right after sending.
            webView.CoreWebView2.NavigationCompleted += (s, e) => {
                _isWebViewReady = true;
                if (_pendingLogsObject != null) {
                    SendJsonInChunksAsync(_pendingLogsObject);
                    _pendingLogsObject = null;
                }
            };
        }

        /// <summary>
        /// Posts the list in slices of 200 records followed by an "done" message. For example, 450
        /// records become messages of 200, 200 and 50 records, then "done"; an empty list sends
        /// only "done".
        /// </summary>
        private async Task SendJsonInChunksAsync(List<IntegrationProcessModel> logs)
        {
            int chunkSize = 200;
            for (int i = 0; i < logs.Count; i += chunkSize)
            {
                // Skip/Take rescans from the start of the list for each slice, which is linear in
                // the slice offset.
                var chunk = logs.Skip(i).Take(chunkSize).ToList();
                var message = new { action = "chunk", data = chunk };
                webView.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(message));
                await Task.Delay(50); // Small delay to prevent IPC freezing
            }
            var doneMessage = new { action = "done" };
            webView.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(doneMessage));
        }

        /// <summary>
        /// Runs on the UI thread. TryGetWebMessageAsString throws when the page posts a non-string
        /// value, and the catch drops that message. The real handling is moved to the thread pool
        /// so downloads and model calls don't block the window.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string message = e.TryGetWebMessageAsString();
                // The task is not observed here, so HandleWebMessageAsync must catch its own
                // errors, which its outer try does.
                Task.Run(async () => await HandleWebMessageAsync(message));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Handles three page actions keyed by "action": show_rejected, show_log_intelligence and
        /// export_kickouts. Every value must be a string, so a kickout list has to arrive as a
        /// string holding JSON. Any exception, including malformed JSON, ends the handler silently.
        /// </summary>
        private async Task HandleWebMessageAsync(string message)
        {
            try
            {
                // Deserializing into string values makes a message with a nested object or array
                // throw, and the outer catch then drops it.
                var dict = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(message);
                if (dict != null && dict.TryGetValue("action", out string action))
                {
                    if (action == "show_rejected")
                    {
                        if (dict.TryGetValue("processId", out string processId))
                        {
                            // Rejected-row files are cached per host in the "DataLoadsCheck"
                            // environment directory under the name processId.err.
                            string dir = AppPathManager.GetEnvironmentDir(_client.HostName, "DataLoadsCheck");
                            string localPath = Path.Combine(dir, processId + ".err");
                            // A processId that resolves outside the cache directory (for example
                            // "..\x") ends the request with no message.
                            if (!IsInsideDirectory(dir, localPath)) return;
                            
                            bool success = false;
                            string invalidBody = null;
                            try {
                                if (!File.Exists(localPath)) {
                                    // Only the first 100 bytes are decoded for the check, which is
                                    // enough to spot the server's short JSON error reply without
                                    // decoding a large file twice.
                                    byte[] data = await _client.DownloadFileAsync("outbox/logs/" + processId + ".err");
                                    string preview = System.Text.Encoding.UTF8.GetString(data.Take(100).ToArray());
                                    // The server's JSON "Invalid file" reply is kept in memory only,
                                    // so it is never cached as the process's .err.
                                    if (preview.TrimStart().StartsWith("{") && preview.Contains("Invalid file")) invalidBody = System.Text.Encoding.UTF8.GetString(data);
                                    else File.WriteAllBytes(localPath, data);
                                }
                                // Success means either the server's error reply held in memory or
                                // a real file on disk, whether it was just written or already
                                // cached.
                                success = invalidBody != null || File.Exists(localPath);
                            } catch {}

                            // The form may have been closed during the download, and BeginInvoke
                            // on a disposed form would throw.
                            if (this.IsDisposed) return;
                            
                            this.BeginInvoke(new MethodInvoker(() =>
                            {
                                if (success) {
                                    string contents = invalidBody ?? File.ReadAllText(localPath);
                                    // The same error-reply test applies to both sources, so the
                                    // user gets an informational message instead of raw JSON.
                                    if (contents.Trim().StartsWith("{") && contents.Contains("Invalid file")) {
                                        MessageBox.Show($"The EPM Server did not produce an 'outbox/logs/{processId}.err' file.\nUsually, this means there were no physical rejected rows logged for this step, or the log was purged.", "Rejected Rows Log Not Found", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    } else {
                                        // A 5000-character file shows its first 3000 characters
                                        // plus the notice; the cached file on disk keeps the full
                                        // text.
                                        if (contents.Length > 3000) contents = contents.Substring(0, 3000) + "\n\n...[TRUNCATED. Check your local AppData for the full file]...";
                                        MessageBox.Show(contents, $"Rejected Rows (outbox/logs/{processId}.err)", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    }
                                } else {
                                    // Reached when the download threw or wrote nothing, for
                                    // example when the server call failed.
                                    MessageBox.Show($"Could not download outbox/logs/{processId}.err.\nThe file may no longer exist on the server.", "Log not found", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                }
                            }));
                        }
                    }
                    else if (action == "show_log_intelligence")
                    {
                        if (dict.TryGetValue("processId", out string processId))
                        {
                            // Missing or empty page fields fall back to "Unknown" and
                            // processId.log, so the candidate names below can always be built.
                            string targetApp = "Unknown", ruleName = "Unknown", logFileName = processId + ".log";
                            if (dict.TryGetValue("targetApp", out string t) && !string.IsNullOrEmpty(t)) targetApp = t;
                            if (dict.TryGetValue("ruleName", out string r) && !string.IsNullOrEmpty(r)) ruleName = r;
                            if (dict.TryGetValue("logFileName", out string lf) && !string.IsNullOrEmpty(lf)) logFileName = lf;

                            // Replace removes every ".log" occurrence, not just a trailing one:
                            // "Load_42.log" becomes "Load_42".
                            string baseFileName = logFileName.Replace(".log", "");

                            string dir = AppPathManager.GetEnvironmentDir(_client.HostName, "DataLoadsCheck");
                            string localPathOut = Path.Combine(dir, processId + ".out");
                            string localPathErr = Path.Combine(dir, processId + ".err");
                            // Both local targets must resolve inside the cache directory, or the
                            // request ends with no reply to the page.
                            if (!IsInsideDirectory(dir, localPathOut) || !IsInsideDirectory(dir, localPathErr)) return;
                            
                            bool successOut = false, successErr = false;

                            // Candidates are tried in order, and the first usable download wins,
                            // so the name the page reported is preferred over the name built from
                            // the process id alone.
                            string[] possibleOutFiles = { 
                                "outbox/logs/" + baseFileName + ".out",
                                "outbox/" + baseFileName + ".out",
                                "outbox/logs/" + targetApp + "_" + processId + ".out", 
                                "outbox/logs/" + ruleName + "_" + processId + ".out",
                                "outbox/logs/" + processId + ".out"
                            };
                            string[] possibleErrFiles = { 
                                "outbox/logs/" + baseFileName + ".err",
                                "outbox/" + baseFileName + ".err",
                                "outbox/logs/" + targetApp + "_" + processId + ".err", 
                                "outbox/logs/" + ruleName + "_" + processId + ".err",
                                "outbox/logs/" + processId + ".err"
                            };

                            // Returns true at once if the target is already cached. Otherwise it
                            // tries each path in turn and skips null, empty or "Invalid file"
                            // replies and any exception. It writes the first usable payload to
                            // targetPath and returns false when all candidates fail.
                            Func<string[], string, Task<bool>> TryDownloadSafelyAsync = async (cloudPaths, targetPath) => {
                                if (File.Exists(targetPath)) return true;
                                foreach (var p in cloudPaths) {
                                    try {
                                        byte[] data = await _client.DownloadFileAsync(p);
                                        if (data != null && data.Length > 0) {
                                            string preview = System.Text.Encoding.UTF8.GetString(data.Take(100).ToArray());
                                            if (preview.TrimStart().StartsWith("{") && preview.Contains("Invalid file")) continue;
                                            File.WriteAllBytes(targetPath, data);
                                            return true;
                                        }
                                    } catch { }
                                }
                                return false;
                            };

                            // The .out and .err lookups run one after the other, and each one may
                            // make up to five server requests.
                            successOut = await TryDownloadSafelyAsync(possibleOutFiles, localPathOut);
                            successErr = await TryDownloadSafelyAsync(possibleErrFiles, localPathErr);

                            List<KickoutModel> kickouts = new List<KickoutModel>();
                            string aiSummaryHtml = "<ul><li>No kickout entries could be parsed from the logs.</li></ul>";

                            // The process log is cached in a separate "DataLogsCheck" directory.
                            // At this point logSuccess only says whether an earlier request
                            // already cached it.
                            string logDir = AppPathManager.GetEnvironmentDir(_client.HostName, "DataLogsCheck");
                            string localLogPath = Path.Combine(logDir, processId + ".log");
                            if (!IsInsideDirectory(logDir, localLogPath)) return;
                            bool logSuccess = File.Exists(localLogPath);

                            // With neither kickout file available, the process log is the only
                            // evidence, so it is downloaded if needed and sent to the model for
                            // root-cause analysis.
                            if (!successOut && !successErr)
                            {
                                // NO OUT OR ERR AT ALL. FORCE DOWNLOADING LOG!
                                if (!logSuccess)
                                {
                                    // Log candidates include an aif/logs location besides the
                                    // outbox paths used for .out and .err.
                                    string[] logPaths = { "outbox/logs/" + baseFileName + ".log", "outbox/" + baseFileName + ".log", "aif/logs/" + baseFileName + ".log", "outbox/logs/" + processId + ".log" };
                                    logSuccess = await TryDownloadSafelyAsync(logPaths, localLogPath);
                                }

                                if (logSuccess) {
                                    string logTextForAi = File.ReadAllText(localLogPath);
                                    // Keeps only the tail. For example, a 30,000-character log
                                    // sends characters 5,000 to the end, where the failure usually
                                    // appears last.
                                    if (logTextForAi.Length > 25000) logTextForAi = logTextForAi.Substring(logTextForAi.Length - 25000);
                                    
                                    try {
                                        var llmClient = new LlmClient();
                                        string sysPrompt = "You are an expert EPM Integration Analyst. The standard errors files (.out/.err) were not produced, so analyze this process execution log to find the root cause of the failure and provide recommendations to fix it. Provide a very concise, direct Issue Summary block in HTML format. Use a short introductory sentence and then bullet points (<ul><li>). Point out the 'root cause' and offer a strict 'Suggested Action'. Do NOT wrap the HTML in markdown blocks like ```html. Output ONLY valid HTML without any inline CSS styling or colors.";
                                        aiSummaryHtml = await llmClient.SendMessageAsync("Claude", "claude-sonnet-4-5-20250929", logTextForAi, sysPrompt);
                                        // The prompt forbids code fences, but any ``` or ```html
                                        // the model still returns is stripped so the page gets
                                        // bare HTML.
                                        aiSummaryHtml = aiSummaryHtml.Replace("```html", "").Replace("```", "").Trim();
                                    }
                                    catch (Exception ex)
                                    {
                                        // Model failures become a one-item HTML list, so the page
                                        // still renders a summary block.
                                        aiSummaryHtml = $"<ul><li>Error analyzing fallback log with AI: {ex.Message}</li></ul>";
                                    }
                                } else {
                                    aiSummaryHtml = "<ul><li>Could not find .out, .err, or .log file to analyze the failure.</li></ul>";
                                }
                            }
                            else if (successOut || successErr)
                            {
                                string combinedContent = "";
                                if (successOut) combinedContent += File.ReadAllText(localPathOut) + "\n";
                                if (successErr) combinedContent += File.ReadAllText(localPathErr) + "\n";

                                // Parsing is skipped when the combined files are one JSON error
                                // reply; kickouts then stay empty and the default summary text is
                                // kept.
                                if (!(combinedContent.Trim().StartsWith("{") && combinedContent.Contains("Invalid file"))) 
                                {
                                    // A set is used, so identical trimmed lines from .out, .err
                                    // and any cached .log are counted once. Two rejections with
                                    // exactly the same text count as one record.
                                    HashSet<string> allLines = new HashSet<string>();
                                    var kickoutDict = new Dictionary<string, KickoutModel>();

                                    if (successOut) foreach(var line in File.ReadAllLines(localPathOut)) allLines.Add(line.Trim());
                                    if (successErr) foreach(var line in File.ReadAllLines(localPathErr)) allLines.Add(line.Trim());
                                    if (logSuccess) foreach(var line in File.ReadAllLines(localLogPath)) allLines.Add(line.Trim());
                            
                                    // Skip parsing when any line holds the "Invalid file" JSON error; kickouts then stay empty.
                                    bool isInvalidFile = allLines.Any(l => l.StartsWith("{") && l.Contains("Invalid file"));
                                    
                                    if (!isInvalidFile)
                                    {
                                        foreach (var line in allLines)
                                        {
                                            // Blank lines come from the trimming and from the
                                            // newline separators and carry no member.
                                            if (string.IsNullOrWhiteSpace(line)) continue;

                                            string memberName = null;
                                            
                                            // The first pattern takes the member from "The member
                                            // X does not exist". The second, written as a verbatim
                                            // string, takes the member from a message that wraps
                                            // it in doubled quote pairs before "not found".
                                            var matchHsDim = System.Text.RegularExpressions.Regex.Match(line, @"The member (.*?) does not exist");
                                            var matchFdmDim = System.Text.RegularExpressions.Regex.Match(line, @"Member """"(.*?)"""" not found");
                                            
                                            if (matchHsDim.Success) memberName = matchHsDim.Groups[1].Value;
                                            else if (matchFdmDim.Success) memberName = matchFdmDim.Groups[1].Value;
                                            else if (line.StartsWith(@"""Data record""")) {
                                                // A quoted CSV "Data record" line is split on ","
                                                // and its third field is used as the member. For
                                                // example "Data record","E1","ACC100",... gives
                                                // ACC100.
                                                var parts = line.Split(new[] { "\",\"" }, StringSplitOptions.None);
                                                if (parts.Length >= 3) {
                                                    memberName = parts[2].Replace("\"", "").Trim();
                                                    // Long values are cut to 62 characters plus "...",
                                                    // 65 in all, so the table column stays readable.
                                                    if (memberName.Length > 65) memberName = memberName.Substring(0, 62) + "...";
                                                }
                                            }
                                            else if (line.StartsWith("[TC]") || line.StartsWith("[NN]") || line.StartsWith("ERROR_")) {
                                                // Lines with these prefixes have no member pattern,
                                                // so the whole line, shortened the same way, becomes
                                                // the grouping key.
                                                memberName = line.Length > 65 ? line.Substring(0, 62) + "..." : line;
                                            }

                                            if (!string.IsNullOrEmpty(memberName))
                                            {
                                                // Amounts default to 1, so for lines without a
                                                // parsable amount TotalAmount equals RecordCount.
                                                double amt = 1.0;
                                                if (line.StartsWith(@"""Data record""")) {
                                                    // The amount is read from the last tab-separated
                                                    // field of a "Data record" line. For example, a
                                                    // final field "1250.50" in quotes adds 1250.5 to
                                                    // that member's total.
                                                    var parts = line.Split('\t');
                                                    if(parts.Length > 1 && double.TryParse(parts[parts.Length - 1].Replace("\"", "").Trim(), out double parsedAmt)) {
                                                        amt = parsedAmt;
                                                    }
                                                }

                                                // Members are grouped by exact name, case-sensitive,
                                                // and Dimension stays "Unknown" because no parsed
                                                // line supplies it.
                                                if (!kickoutDict.ContainsKey(memberName))
                                                {
                                                    kickoutDict[memberName] = new KickoutModel { Dimension = "Unknown", MemberName = memberName, RecordCount = 0, TotalAmount = 0 };
                                                }
                                                kickoutDict[memberName].RecordCount++;
                                                kickoutDict[memberName].TotalAmount += amt;
                                            }
                                        }
                                    }

                                    // Sorted by record count, highest first, so the most frequent
                                    // rejections lead both the model input and the page table.
                                    kickouts = kickoutDict.Values.OrderByDescending(k => k.RecordCount).ToList();

                                    // Only the grouped kickouts are sent to the model, not the raw
                                    // file text.
                                    if (kickouts.Count > 0)
                                    {
                                        try
                                        {
                                            var llmClient = new LlmClient();
                                            string kickoutJson = JsonConvert.SerializeObject(kickouts);
                                            string sysPrompt = "You are an expert EPM Integration Analyst. You are given a JSON array of Data Management kickout errors. Analyze them and provide a very concise, direct Issue Summary block in HTML format. Use a short introductory sentence and then bullet points (<ul><li>). Point out the 'Impacted Entity' or members and offer a strict 'Suggested Action'. Do NOT wrap the HTML in markdown blocks like ```html. Output ONLY valid HTML without any inline CSS styling or colors.";
                                            
                                            aiSummaryHtml = await llmClient.SendMessageAsync("Claude", "claude-sonnet-4-5-20250929", kickoutJson, sysPrompt);
                                            aiSummaryHtml = aiSummaryHtml.Replace("```html", "").Replace("```", "").Trim();
                                        }
                                        catch (Exception ex)
                                        {
                                            aiSummaryHtml = $"<ul><li>Error analyzing with AI: {ex.Message}</li></ul>";
                                        }
                                    }
                                    else 
                                    {
                                        // Files were found but held no recognizable kickouts, so
                                        // the method falls back to the process log, as in the
                                        // no-files branch.
                                        if (!logSuccess)
                                        {
                                            string[] logPaths = { "outbox/logs/" + baseFileName + ".log", "outbox/" + baseFileName + ".log", "aif/logs/" + baseFileName + ".log", "outbox/logs/" + processId + ".log" };
                                            logSuccess = await TryDownloadSafelyAsync(logPaths, localLogPath);
                                        }

                                        if (logSuccess) {
                                            string logTextForAi = File.ReadAllText(localLogPath);
                                            if (logTextForAi.Length > 25000) logTextForAi = logTextForAi.Substring(logTextForAi.Length - 25000);
                                            
                                            try {
                                                var llmClient = new LlmClient();
                                                string sysPrompt = "You are an expert EPM Integration Analyst. There are no data kickouts in the out/err files. Analyze this process execution log to find the root cause of the failure and provide recommendations to fix it. Provide a very concise, direct Issue Summary block in HTML format. Use a short introductory sentence and then bullet points (<ul><li>). Point out the 'root cause' and offer a strict 'Suggested Action'. Do NOT wrap the HTML in markdown blocks like ```html. Output ONLY valid HTML without any inline CSS styling or colors.";
                                                aiSummaryHtml = await llmClient.SendMessageAsync("Claude", "claude-sonnet-4-5-20250929", logTextForAi, sysPrompt);
                                                aiSummaryHtml = aiSummaryHtml.Replace("```html", "").Replace("```", "").Trim();
                                            }
                                            catch (Exception ex)
                                            {
                                                aiSummaryHtml = $"<ul><li>Error analyzing fallback log with AI: {ex.Message}</li></ul>";
                                            }
                                        } else {
                                            aiSummaryHtml = "<ul><li>No kickout entries found, and could not download the .log file for fallback analysis.</li></ul>";
                                        }
                                    }
                                }
                            }

                            // Checked again because the downloads and model calls above can take
                            // long enough for the window to be closed.
                            if (this.IsDisposed) return;
                            
                            // Kickouts and processId are serialized as JSON, which is also a valid
                            // JavaScript array and string literal for direct embedding in the
                            // script.
                            string kickoutsJsonString = JsonConvert.SerializeObject(kickouts);
                            string processIdJsString = JsonConvert.SerializeObject(processId);
                            // The HTML summary is base64-encoded so quotes, newlines or
                            // backslashes in it cannot break the script literal. On the page,
                            // atob, escape and decodeURIComponent turn the bytes back into UTF-8
                            // text.
                            string base64Summary = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(aiSummaryHtml));
                            this.BeginInvoke(new MethodInvoker(() =>
                            {
                                // The script calls the page's renderLogIntelligence inside a try,
                                // so a rendering error is logged to the page console instead of
                                // surfacing here.
                                string evalCmd = $@"
                                    try {{
                                        var summaryHtml = decodeURIComponent(escape(window.atob('{base64Summary}')));
                                        var jsonParsed = {kickoutsJsonString};
                                        renderLogIntelligence({processIdJsString}, jsonParsed, summaryHtml);
                                    }} catch (e) {{
                                        console.error('Error rendering Log Intel:', e);
                                    }}
                                ";
                                // ExecuteScriptAsync must be called on the UI thread, so it runs
                                // inside BeginInvoke; its returned task is not awaited.
                                webView.CoreWebView2.ExecuteScriptAsync(evalCmd);
                            }));
                        }
                    }
                    else if (action == "export_kickouts")
                    {
                        // Export needs both processId and kickouts; kickouts must be a string
                        // holding a JSON array.
                        if (dict.TryGetValue("processId", out string procId) && dict.TryGetValue("kickouts", out string kJson))
                        {
                            var kList = JsonConvert.DeserializeObject<List<KickoutModel>>(kJson);
                            // An empty or null list creates no worksheet.
                            if (kList != null && kList.Count > 0)
                            {
                                this.BeginInvoke(new MethodInvoker(() =>
                                {
                                    try
                                    {
                                        // Excel interop is driven from the UI thread through
                                        // BeginInvoke, using the add-in's application object.
                                        Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.Application;
                                        // When no workbook is open, a new one is created to hold
                                        // the sheet.
                                        Microsoft.Office.Interop.Excel.Workbook wb = app.ActiveWorkbook ?? app.Workbooks.Add();
                                        Microsoft.Office.Interop.Excel.Worksheet newSheet = (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets.Add(After: wb.ActiveSheet);
                                        
                                        string sheetName = "Job " + procId + " - Kickouts";
                                        // Excel sheet names are limited to 31 characters, so long
                                        // process ids are cut at that length.
                                        if (sheetName.Length > 31) sheetName = sheetName.Substring(0, 31);
                                        int suffix = 1;
                                        string baseName = sheetName;
                                        bool exists = true;
                                        // Rescans every sheet after each rename until the name is
                                        // unused. For example, with "Job 42 - Kickouts" taken, it
                                        // tries "Job 42 - Kickouts (1)", then "(2)", and so on.
                                        while (exists) {
                                            exists = false;
                                            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in wb.Worksheets) {
                                                if (ws.Name.Equals(sheetName, StringComparison.OrdinalIgnoreCase)) {
                                                    exists = true;
                                                    sheetName = $"{baseName.Substring(0, Math.Min(baseName.Length, 28))} ({suffix})";
                                                    suffix++;
                                                    break;
                                                }
                                            }
                                        }
                                        newSheet.Name = sheetName;

                                        // Row 1 holds fixed headers; data starts in row 2.
                                        newSheet.Cells[1, 1] = "Dimension";
                                        newSheet.Cells[1, 2] = "Member Name";
                                        newSheet.Cells[1, 3] = "# of records";
                                        newSheet.Cells[1, 4] = "# Total Amount";

                                        var headerRange = newSheet.get_Range("A1", "D1");
                                        headerRange.Font.Bold = true;
                                        headerRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightGray);

                                        // Rows are built in a 2-D array and written to the range
                                        // in one Value2 assignment, avoiding one interop call per
                                        // cell.
                                        object[,] dataArray = new object[kList.Count, 4];
                                        for (int i = 0; i < kList.Count; i++)
                                        {
                                            dataArray[i, 0] = kList[i].Dimension;
                                            dataArray[i, 1] = kList[i].MemberName;
                                            dataArray[i, 2] = kList[i].RecordCount;
                                            dataArray[i, 3] = kList[i].TotalAmount;
                                        }
                                        
                                        Microsoft.Office.Interop.Excel.Range startCell = (Microsoft.Office.Interop.Excel.Range)newSheet.Cells[2, 1];
                                        // The end row is count + 1 because of the header. For
                                        // example, 10 kickouts fill A2 to D11.
                                        Microsoft.Office.Interop.Excel.Range endCell = (Microsoft.Office.Interop.Excel.Range)newSheet.Cells[kList.Count + 1, 4];
                                        newSheet.get_Range(startCell, endCell).Value2 = dataArray;

                                        newSheet.Columns.AutoFit();
                                        // The new sheet is activated, so the user lands on the
                                        // exported table.
                                        newSheet.Activate();
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("Failed to export kickouts: " + ex.Message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    }
                                }));
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Resolves both paths to absolute form and checks that the target starts with the base
        /// directory, compared without regard to case. For example, base C:\cache\DataLoadsCheck
        /// with path C:\cache\DataLoadsCheck\..\x.err resolves to C:\cache\x.err and returns false.
        /// An empty base means the current directory.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator keeps a sibling such as C:\cache\DataLoadsCheck2 from
            // matching the prefix C:\cache\DataLoadsCheck.
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString())) fullBase += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// One grouped kickout row. The form fills it when parsing log lines, sends it to the page and
    /// the model as JSON, and reads it back from the page for the Excel export.
    /// </summary>
    public class KickoutModel
    {
        public string Dimension { get; set; }
        public string MemberName { get; set; }
        public int RecordCount { get; set; }
        public double TotalAmount { get; set; }
    }
}
