/*
 * Runs a three-step cube diagnostic from one window. Step 1 has the service export level-0 data to
 * a timestamped zip. Step 2 has it analyze that zip into a report. Step 3 downloads the report,
 * shows it in the left WebView2 pane, and hands up to 20,000 characters of it to the chat control
 * on the right with a fixed prompt. Step 2 needs the zip name left by a successful step 1, and
 * step 3 needs the report name set by step 2; the full pipeline runs them in order and stops at
 * the first failure. While jobs run, a console-style page in the left pane collects progress lines
 * from any thread. On load, the form initializes both WebView2 instances and fills the cube list
 * from the plan types endpoint.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    public class BlockAnalysisForm : CaptainForm
    {
        private string _appName;
        /// <summary>
        /// Performs the export, analysis, polling and download calls; it is built from the same
        /// client that OnLoad uses to read the cube list.
        /// </summary>
        private EssbaseBlockAnalysisService _service;
        private EpmClient _client;

        private ComboBox _cmbCubeName;
        private ModernButton _btnExport;
        private ModernButton _btnAnalyze;
        private ModernButton _btnRunFull;
        private Label _lblStatus;

        private SplitContainer _splitMain;
        private WebView2 _webView;
        private BlockAnalysisChatControl _chatControl;
        private WaveProgressOverlay _progressOverlay;
        /// <summary>
        /// Cycles loading messages while the full pipeline runs; StartLoadingSequence creates it
        /// and StopLoadingSequence stops and disposes it.
        /// </summary>
        private System.Windows.Forms.Timer _usecaseTimer;

        /// <summary>
        /// Set when step 1 starts and cleared if step 1 fails; a non-empty value is what lets
        /// ToggleButtons enable Analyze and lets step 2 run.
        /// </summary>
        private string _exportZipName;
        /// <summary>
        /// Set at the start of step 2 and read by step 3, which runs only when this is non-empty.
        /// </summary>
        private string _reportHtmlName;

        public BlockAnalysisForm(EpmClient client, string appName)
        {
            _client = client;
            _appName = appName;
            _service = new EssbaseBlockAnalysisService(client);

            this.Text = "Block Analysis Diagnostics & AI Insights";
            this.Width = 1300;
            this.Height = 800;
            this.StartPosition = FormStartPosition.CenterScreen;

            SetupUI();
        }

        private void SetupUI()
        {
            Panel topPanel = new Panel { Dock = DockStyle.Top, Height = 140, BackColor = ThemeManager.Dark.Background, Padding = new Padding(20) };

            Label lblCube = new Label
            {
                Text = "Target BSO Cube Name:",
                ForeColor = ThemeManager.Dark.TextMuted,
                Font = ThemeManager.ButtonFont,
                Location = new Point(20, 20),
                AutoSize = true
            };

            _cmbCubeName = new ComboBox
            {
                Location = new Point(20, 45),
                Width = 200,
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = ThemeManager.Dark.SurfaceLight,
                ForeColor = ThemeManager.Dark.TextPrimary,
                Font = ThemeManager.BodyRegular,
                FlatStyle = FlatStyle.Flat
            };
            // The list is always empty here, so a placeholder fills it until OnLoad swaps in cube
            // names; setting SelectedIndex to 0 on the next line needs at least one item.
            if (_cmbCubeName.Items.Count == 0) _cmbCubeName.Items.Add("Loading...");
            _cmbCubeName.SelectedIndex = 0;

            // Buttons share one row at y=90: Export at x=20, Analyze at 20+170+10=200, Run Full at
            // 200+170+10=380 (350 wide, ending at 730); the status label sits further right at
            // x=970.
            int startX = 20;
            int startY = 90;
            int btnWidth = 170;
            int gap = 10;

            _btnExport = new ModernButton
            {
                Text = "1 - Export Lvl0 Data",
                Location = new Point(startX, startY),
                Width = btnWidth,
                Height = 34,
                Style = ModernButton.ButtonStyle.DarkPrimary
            };
            // The returned bool is ignored here; success shows up through ToggleButtons enabling
            // Analyze once the zip name is set.
            _btnExport.Click += async (s, e) => await RunStep1ExportAsync();

            // Starts disabled because no export zip exists yet.
            _btnAnalyze = new ModernButton
            {
                Text = "2 - Analyze Data",
                Location = new Point(startX + btnWidth + gap, startY),
                Width = btnWidth,
                Height = 34,
                Style = ModernButton.ButtonStyle.DarkPrimary,
                Enabled = false
            };
            // Download runs only when analysis reports success, so the manual path is Export, then
            // Analyze.
            _btnAnalyze.Click += async (s, e) => { if (await RunStep2AnalyzeAsync()) await RunStep3DownloadAsync(); };

            _btnRunFull = new ModernButton
            {
                Text = "Run Full Analysis (Automated Pipeline)",
                Location = new Point(startX + btnWidth + gap + btnWidth + gap, startY),
                Width = 350,
                Height = 34,
                Style = ModernButton.ButtonStyle.DarkGhost
            };
            _btnRunFull.Click += async (s, e) => await RunFullPipelineAsync();

            _lblStatus = new Label
            {
                Text = "Status: Ready",
                Location = new Point(970, startY + 8),
                ForeColor = ThemeManager.PrimaryColor,
                Font = ThemeManager.BodyRegular,
                AutoSize = true
            };

            topPanel.Controls.Add(lblCube);
            topPanel.Controls.Add(_cmbCubeName);
            topPanel.Controls.Add(_btnExport);
            topPanel.Controls.Add(_btnAnalyze);
            topPanel.Controls.Add(_btnRunFull);
            topPanel.Controls.Add(_lblStatus);

            // The left pane gets the report/console WebView and the right pane the chat; the
            // splitter starts 650 px from the left.
            _splitMain = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterDistance = 650,
                SplitterWidth = 8,
                BackColor = ThemeManager.Dark.Background,
                Padding = new Padding(10, 0, 10, 10)
            };

            _webView = new WebView2 { Dock = DockStyle.Fill };
            _chatControl = new BlockAnalysisChatControl { Dock = DockStyle.Fill };

            _splitMain.Panel1.Controls.Add(_webView);
            _splitMain.Panel2.Controls.Add(_chatControl);

            // Hidden until StartLoadingSequence shows it and brings it to the front; only the full
            // pipeline uses it.
            _progressOverlay = new WaveProgressOverlay
            {
                Dock = DockStyle.Fill,
                Visible = false,
                TitleText = "Generating Block Diagnostics..."
            };

            AddBodyControl(_splitMain);
            AddBodyControl(topPanel);
            AddBodyControl(_progressOverlay);
        }

        /// <summary>
        /// Creates one WebView2 environment, with its user data folder in a cache directory, and
        /// initializes the report view and the chat control's view on it concurrently. Until this
        /// finishes, CoreWebView2 is null, and every navigation or script call in this class is
        /// skipped by its null check.
        /// </summary>
        private async Task InitializeWebViewAsync()
        {
            try
            {
                // Force handle creation on UI thread
                IntPtr h1 = this.Handle;
                // EnsureCoreWebView2Async attaches the browser to the control's window, so both
                // handles must exist first.
                IntPtr h2 = _webView.Handle;

                string cacheDir = AppPathManager.GetGlobalCacheDir("WebView2_BlockAnalysisTemp");
                // A null browser folder and null options select the installed runtime and default
                // settings; only the user data folder is set.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, cacheDir, null);

                // Initialize both WebView2 controls in parallel on the shared environment
                Task initTask1 = _webView.EnsureCoreWebView2Async(env);
                Task initTask2 = _chatControl.InitializeWithEnvAsync(env);

                // WhenAll rethrows if either initialization fails, which lands in the catch and
                // shows an error box.
                await Task.WhenAll(initTask1, initTask2);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Main Engine failed to initialize: " + ex.Message, "Renderer Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows the message on the overlay only while it is visible (during the full pipeline),
        /// marshalling to the UI thread when needed, and always appends it to the console page.
        /// </summary>
        private void Log(string message)
        {
            if (_progressOverlay != null && _progressOverlay.Visible)
            {
                if (_progressOverlay.InvokeRequired)
                    _progressOverlay.Invoke(new Action(() => _progressOverlay.UpdateStatus(message)));
                else
                    _progressOverlay.UpdateStatus(message);
            }
            AppendConsoleLog(message, false);
        }

        /// <summary>
        /// Appends the message as a new "&gt; " line to the logArea element of the page built by
        /// RenderConsoleLog; the message sits in a JS template literal and its newlines become
        /// &lt;br/&gt;. When the current page has no logArea, such as a rendered report, the script
        /// does nothing.
        /// </summary>
        private void AppendConsoleLog(string message, bool isComplete)
        {
            string js = $@"
                var log = document.getElementById('logArea');
                if(log) {{ log.innerHTML += '<br/>&gt; ' + `{message}`.replace(/\n/g, '<br/>'); }}
            ";

            // Completion also stops the spinner animation and replaces the ring with a check mark,
            // marking the step as done on screen.
            if (isComplete)
            {
                js += @"
                var spinner = document.getElementById('spinner');
                if(spinner) { 
                    spinner.style.animation = 'none'; 
                    spinner.style.border = 'none';
                    spinner.style.borderBottomColor = 'transparent';
                    spinner.innerHTML = '✅';
                    spinner.style.fontSize = '20px';
                    spinner.style.lineHeight = '24px';
                }
                ";
            }

            // Skipped while CoreWebView2 is still null; the script task is started and not
            // awaited.
            if (_webView != null && _webView.CoreWebView2 != null)
            {
                if (_webView.InvokeRequired)
                    _webView.Invoke(new Action(() => { if (_webView.CoreWebView2 != null) _webView.CoreWebView2.ExecuteScriptAsync(js); }));
                else
                    _webView.CoreWebView2.ExecuteScriptAsync(js);
            }
        }

        private void SetStatus(string text, Color color)
        {
            // Calls from a worker thread re-enter this method on the UI thread and then return, so
            // the label is only touched on its own thread.
            if (_lblStatus.InvokeRequired)
            {
                _lblStatus.Invoke(new Action(() => SetStatus(text, color)));
                return;
            }
            _lblStatus.Text = "Status: " + text;
            _lblStatus.ForeColor = color;
        }

        /// <summary>
        /// Disabling turns off every input while a step runs. Enabling restores Analyze only when
        /// an export zip name exists: after a failed step 1 the name is null, so Analyze stays off.
        /// </summary>
        private void ToggleButtons(bool enabled)
        {
            _cmbCubeName.Enabled = enabled;
            _btnExport.Enabled = enabled;
            if (enabled) _btnAnalyze.Enabled = !string.IsNullOrEmpty(_exportZipName);
            else _btnAnalyze.Enabled = false;
            _btnRunFull.Enabled = enabled;
        }

        /// <summary>
        /// Shows the overlay and logs rotating use-case messages. The first message is logged at
        /// once as index 0; each 5-second tick then advances the index modulo 6, giving 1, 2, 3, 4,
        /// 5, 0, and so on.
        /// </summary>
        private void StartLoadingSequence()
        {
            _progressOverlay.Visible = true;
            _progressOverlay.BringToFront();

            string[] loadingMessages = new string[] {
                "Use Case: Analyzing dense/sparse configurations...",
                "Use Case: Scanning block size fragmentation...",
                "Use Case: Calculating dynamic calc performance overhead...",
                "Use Case: Finding zero-level block anomalies...",
                "Use Case: Comparing metadata bounds...",
                "Use Case: Tuning database cache ratios..."
            };

            int msgIdx = 0;
            // A WinForms timer raises Tick on the UI thread, so Log runs there without invoking.
            _usecaseTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            _usecaseTimer.Tick += (s, e) => {
                msgIdx = (msgIdx + 1) % loadingMessages.Length;
                Log(loadingMessages[msgIdx]);
            };

            Log(loadingMessages[0]);
            _usecaseTimer.Start();
        }

        /// <summary>
        /// Stops and disposes the current timer, then hides the overlay, marshalling to the UI
        /// thread if called from elsewhere.
        /// </summary>
        private void StopLoadingSequence()
        {
            if (_usecaseTimer != null)
            {
                _usecaseTimer.Stop();
                _usecaseTimer.Dispose();
            }
            if (_progressOverlay.InvokeRequired)
                _progressOverlay.Invoke(new Action(() => _progressOverlay.Visible = false));
            else
                _progressOverlay.Visible = false;
        }

        private async Task<bool> RunStep1ExportAsync()
        {
            // Only an empty selection is rejected; any non-empty item text, placeholders included,
            // is passed on as the cube name.
            string cube = _cmbCubeName.SelectedItem?.ToString().Trim() ?? "";
            if (string.IsNullOrEmpty(cube)) { MessageBox.Show("Target Cube Name required."); return false; }

            ToggleButtons(false);
            try
            {
                // The name has the pattern cube_export_yyyyMMdd_HHmm.zip, for example
                // Plan1_export_<day>_1405.zip for a run at 14:05. It is stored before the trigger
                // so step 2 can ask for the same file.
                _exportZipName = $"{cube}_export_{DateTime.Now:yyyyMMdd_HHmm}.zip";
                SetStatus("Exporting Cube...", ThemeManager.PrimaryColor);
                RenderConsoleLog("Export Data Pipeline", "Exporting Level-0 data for cube: " + cube + "...");

                string exportJobId = await _service.TriggerCubeExportAsync(_appName, cube, _exportZipName);
                // Returns once the export job has ended; any exception from the trigger or the
                // poll goes to the catch.
                await _service.PollExportJobAsync(exportJobId);

                AppendConsoleLog("Export Data Pipeline Complete.", true);
                SetStatus("Export Done", ThemeManager.SuccessColor);
                ToggleButtons(true);
                return true;
            }
            catch (Exception)
            {
                // Clearing the name keeps Analyze disabled after ToggleButtons(true) and makes
                // step 2 refuse to run.
                _exportZipName = null;
                SetStatus("Export Failed", ThemeManager.DangerColor);
                ToggleButtons(true);
                return false;
            }
        }

        private async Task<bool> RunStep2AnalyzeAsync()
        {
            if (string.IsNullOrEmpty(_exportZipName)) { MessageBox.Show("Please complete Step 1 first."); return false; }

            ToggleButtons(false);
            try
            {
                string cube = _cmbCubeName.SelectedItem?.ToString().Trim() ?? "";
                // Uses the same minute-resolution timestamp as the zip name, so two analyses of
                // one cube started in the same minute get the same report name.
                _reportHtmlName = $"{cube}_block_analysis_{DateTime.Now:yyyyMMdd_HHmm}.html";

                SetStatus("Generating Analysis...", ThemeManager.PrimaryColor);
                RenderConsoleLog("Block Diagnostics Engine", "Scanning export data and building block density metrics...");

                // The service is given only the zip name and report name; the cube is encoded in
                // both names.
                string analyzeJobId = await _service.TriggerBlockAnalysisAsync(_exportZipName, _reportHtmlName);
                await _service.PollAnalysisJobAsync(analyzeJobId);

                AppendConsoleLog("Block Diagnostics Scan Complete.", true);
                SetStatus("Analysis Done", ThemeManager.SuccessColor);
                ToggleButtons(true);
                return true;
            }
            catch (Exception)
            {
                SetStatus("Analysis Failed", ThemeManager.DangerColor);
                ToggleButtons(true);
                return false;
            }
        }

        private async Task<bool> RunStep3DownloadAsync()
        {
            if (string.IsNullOrEmpty(_reportHtmlName)) { MessageBox.Show("Please complete Step 2 first."); return false; }

            ToggleButtons(false);
            try
            {
                SetStatus("Downloading Report...", ThemeManager.PrimaryColor);
                RenderConsoleLog("Fetching Diagnostics", "Downloading block analysis report to local engine (Streaming Mode)...");

                // The service returns a local file path, which ExtractMetricsFromFileAsync turns
                // into the left-pane view and the chat context.
                string localPath = await _service.DownloadReportAsync(_reportHtmlName);

                SetStatus("Processing Data...", ThemeManager.PrimaryColor);
                await ExtractMetricsFromFileAsync(localPath);

                // Log telemetry
                ToolActivityTracker.LogActivity("Essbase Block Analysis", "Executed full Block Analysis diagnostic pipeline and downloaded report.");

                SetStatus("Rendering Complete", ThemeManager.SuccessColor);
                ToggleButtons(true);
                return true;
            }
            catch (Exception)
            {
                SetStatus("Download Failed", ThemeManager.DangerColor);
                ToggleButtons(true);
                return false;
            }
        }

        /// <summary>
        /// Each step toggles the buttons itself, and the overlay stays up across all three. It is
        /// hidden on the first failing step or after step 3, whose result is not checked.
        /// </summary>
        private async Task RunFullPipelineAsync()
        {
            StartLoadingSequence();
            if (!await RunStep1ExportAsync()) { StopLoadingSequence(); return; }
            if (!await RunStep2AnalyzeAsync()) { StopLoadingSequence(); return; }
            await RunStep3DownloadAsync();
            StopLoadingSequence();
        }

        /// <summary>
        /// Unzips one entry if the file is a zip, then shows HTML as is or wraps plain text in an
        /// escaped &lt;pre&gt; page. It navigates the left pane there, stages up to 20,000
        /// characters for the chat and sends a fixed prompt. A missing path or file returns without
        /// doing anything.
        /// </summary>
        private async Task ExtractMetricsFromFileAsync(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;

            bool isZip = false;
            using (FileStream fsZip = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // 0x50 0x4B are the "PK" signature that starts a zip file; the length check
                // guarantees both bytes can be read.
                if (fsZip.Length > 2 && fsZip.ReadByte() == 0x50 && fsZip.ReadByte() == 0x4B)
                    isZip = true;
            }

            if (isZip)
            {
                // Each call extracts into its own GUID-named folder, so repeated runs do not
                // overwrite each other.
                string tempExtractDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempExtractDir);

                using (var archive = new ZipArchive(File.OpenRead(filePath), ZipArchiveMode.Read))
                {
                    // Entry choice falls back in order: the first .txt or .csv, then the first
                    // non-empty entry that is not .xml, then any non-empty entry. If none match,
                    // filePath stays the zip itself.
                    var entry = archive.Entries.FirstOrDefault(e => e.Name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || e.Name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                        entry = archive.Entries.FirstOrDefault(e => e.Length > 0 && !e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                        entry = archive.Entries.FirstOrDefault(e => e.Length > 0);

                    if (entry != null)
                    {
                        // Only the entry's file name is used, so any folder path inside the
                        // archive is dropped and the file lands directly in the temp folder.
                        var newPath = Path.Combine(tempExtractDir, entry.Name);
                        using (var src = entry.Open())
                        using (var dest = File.Create(newPath))
                        {
                            await src.CopyToAsync(dest);
                        }
                        // From here on, the probe, the render and the chat context all read the
                        // extracted file.
                        filePath = newPath;
                    }
                }
            }

            string tempHtmlFile = Path.Combine(Path.GetTempPath(), "block_analysis_rendered_" + Guid.NewGuid().ToString("N") + ".html");

            bool looksLikeHtml = false;
            // Only the first 2,000 characters are probed; an "<html" or "<body" tag there, in any
            // case, marks the file as HTML.
            using (StreamReader probeReader = new StreamReader(filePath, Encoding.UTF8))
            {
                char[] probeBuffer = new char[2000];
                int probeChars = await probeReader.ReadAsync(probeBuffer, 0, 2000);
                string header = new string(probeBuffer, 0, probeChars);
                if (header.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    header.IndexOf("<body", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    looksLikeHtml = true;
                }
            }

            if (looksLikeHtml)
            {
                // HTML reports are shown directly, so the generated temp file name goes unused.
                tempHtmlFile = filePath;
            }
            else
            {
                using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8))
                using (StreamWriter writer = new StreamWriter(tempHtmlFile, false, Encoding.UTF8))
                {
                    await writer.WriteLineAsync("<html><body style='background-color:#020617; color:#f8fafc; font-family:Consolas, monospace; padding:20px;'>");
                    await writer.WriteLineAsync("<h2 style='color:#2dd4bf;'>Oracle Essbase Block Diagnostic</h2>");
                    await writer.WriteLineAsync("<pre style='background:#0f172a; padding:15px; border-radius:8px; border:1px solid #334155; overflow-x:auto;'>");

                    // Text is copied in 81,920-character chunks so a large report is never held in
                    // memory whole.
                    char[] buffer = new char[81920];
                    int charsReadLoop;
                    long totalCharsRendered = 0;
                    while ((charsReadLoop = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        string chunk = new string(buffer, 0, charsReadLoop);
                        // "&" is escaped before "<" and ">" so the entities added for them are not
                        // escaped a second time; null characters are dropped.
                        string escapedChunk = chunk.Replace("\0", "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                        await writer.WriteAsync(escapedChunk);
                        totalCharsRendered += escapedChunk.Length;

                        // The limit is checked after each chunk is written, so output can pass
                        // 500,000 by up to one chunk. For example, six plain chunks reach 491,520,
                        // the seventh brings it to 573,440, and then the truncation note with the
                        // file path is written.
                        if (totalCharsRendered > 500000)
                        {
                            await writer.WriteLineAsync($"\n\n<span style='color:#ef4444; font-weight:bold;'>[... REPORT TRUNCATED EXCEEDS UI RENDER LIMIT ...]\nFull analysis log saved at: {filePath}</span>");
                            break;
                        }
                    }

                    // Zero means the file had no characters, or only nulls.
                    if (totalCharsRendered == 0)
                    {
                        await writer.WriteLineAsync($"\n<span style='color:#ef4444; font-weight:bold;'>[The diagnostic payload was completely empty. Oracle's job likely produced a 0-byte output.]</span>");
                    }

                    await writer.WriteLineAsync("</pre></body></html>");
                }
            }

            string fileUri = new Uri(tempHtmlFile).AbsoluteUri;
            if (_webView.InvokeRequired)
                _webView.Invoke(new Action(() => { if (_webView.CoreWebView2 != null) _webView.CoreWebView2.Navigate(fileUri); }));
            else
                if (_webView.CoreWebView2 != null) _webView.CoreWebView2.Navigate(fileUri);

            string contextText = "";
            // Reopens the file from the start for the chat context. Nulls become spaces here
            // rather than being removed, and a note is appended when the stream still has data
            // after the first read.
            using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8))
            {
                char[] buffer = new char[20000];
                int read = await reader.ReadAsync(buffer, 0, buffer.Length);
                string chunk = new string(buffer, 0, read);
                contextText = chunk.Replace("\0", " ");
                if (!reader.EndOfStream)
                    contextText += "\n...[TRUNCATED FOR AI CONTEXT: Showing first 20k chars]";
            }

            // The report text is staged first, so the silent prompt that follows can refer to it.
            _chatControl.StageExternalData("Essbase Block Analysis Report", contextText);
            string silentPrompt = "I have provided the raw Oracle Essbase Block Analysis text containing sparse member combinations, block size data, and repeating value metrics (#Mi means Missing data, other numbers are data block sizes or repeating value counts).\n\nPlease analyze the block density, fragmentation, and repeating values pattern to provide 3 actionable tuning optimization recommendations for this BSO cube.";
            await _chatControl.TriggerSilentAnalysis(silentPrompt);
        }

        /// <summary>
        /// Replaces the left pane with a page holding the title, a spinning ring and a logArea div
        /// that AppendConsoleLog writes into. The page is not loaded while CoreWebView2 is still
        /// null.
        /// </summary>
        private void RenderConsoleLog(string title, string statusText)
        {
            string html = @"<html>
<body style='background-color:#020617; color:#2dd4bf; font-family:Consolas, monospace; padding:30px; line-height: 1.6; margin:0;'>
    <h2 style='color:#f8fafc; border-bottom: 1px solid #1e293b; padding-bottom: 15px;'>" + title + @"</h2>
    <div style='display:flex; align-items:center; margin-top:25px;'>
        <div id='spinner' style='width:24px; height:24px; border:3px solid #2dd4bf; border-bottom-color:transparent; border-radius:50%; display:inline-block; margin-right:15px; animation: rotation 1s linear infinite;'></div>
        <span style='font-size:15px;'>" + statusText + @"</span>
    </div>
    <div id='logArea' style='margin-top:20px; color:#475569; font-size:13px;'>[Polling Job Status...]</div>
    <style> @keyframes rotation { 0% { transform: rotate(0deg); } 100% { transform: rotate(360deg); } } </style>
</body>
</html>";
            if (_webView.InvokeRequired)
                _webView.Invoke(new Action(() => { if (_webView.CoreWebView2 != null) _webView.NavigateToString(html); }));
            else
                if (_webView.CoreWebView2 != null) _webView.NavigateToString(html);
        }

        /// <summary>
        /// Starts WebView initialization without awaiting it, then loads the plan types for the
        /// application. Only entries whose cubeType is 0 go into the list, and "No BSO Cubes" is
        /// shown when none match. If the response has no items, the "Loading..." placeholder stays.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e); InitializeWebViewAsync();
            try
            {
                if (_client == null || string.IsNullOrEmpty(_appName)) return;
                string url = $"/HyperionPlanning/rest/v3/applications/{_appName}/plantypes";
                string resp = await _client.GetAsync(url);
                JObject json = JObject.Parse(resp);
                var items = json["items"] as JArray;
                if (items != null && items.Count > 0)
                {
                    // Invoke runs the update on the combo's UI thread and blocks until it is done.
                    _cmbCubeName.Invoke(new MethodInvoker(() =>
                    {
                        _cmbCubeName.Items.Clear();
                        foreach (var item in items)
                        {
                            string cube = item["cubeName"]?.ToString();
                            // A missing cubeType gives null, which is not 0, so that entry is
                            // skipped.
                            int? cubeType = item["cubeType"]?.ToObject<int>();
                            if (!string.IsNullOrEmpty(cube) && cubeType == 0) _cmbCubeName.Items.Add(cube);
                        }
                        if (_cmbCubeName.Items.Count > 0) _cmbCubeName.SelectedIndex = 0;
                        else _cmbCubeName.Items.Add("No BSO Cubes");
                    }));
                }
            }
            catch (Exception)
            {
                // Any failure in the request or parsing replaces the list with a single "Error
                // loading" item, invoking only when the handle exists and the call is off the UI
                // thread.
                Action updateAction = new Action(() => {
                    try { _cmbCubeName.Items.Clear(); _cmbCubeName.Items.Add("Error loading"); } catch { }
                });
                if (_cmbCubeName.IsHandleCreated && _cmbCubeName.InvokeRequired)
                    _cmbCubeName.Invoke(new MethodInvoker(() => updateAction()));
                else updateAction();
            }
        }
    }
}
