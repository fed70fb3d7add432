/*
 * Shows a dark window with a top bar of date pickers, an Investigate button, three export buttons
 * and a status label, above nested split views. A progress overlay covers the window while
 * loading. On first show and on each Investigate, an InvestigationDataset for the picked days is
 * loaded from PerformanceInvestigatorService, and the feed, timeline and chat are refreshed. Both
 * WebView2 pages share one environment and one message handler. That handler changes the layout,
 * filters the feed, stores the chosen model or forwards a question to the LLM with the
 * conversation so far. The dataset and the chat history are shared by the chat, the PDF report and
 * the sheet export.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Properties;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Main part: layout, loading through PerformanceInvestigatorService, the messages both pages
    /// post, the investigation chat and the report and sheet exports. The timeline (top left), the
    /// event feed (top right) and the chat (bottom) share one split view that either page can
    /// expand or restore.
    /// </summary>
    public partial class PerformanceInvestigatorForm : CaptainForm
    {
        /// <summary>
        /// A fixed persona. SendChatMessageAsync appends the per-question context after a blank
        /// line to form the full system prompt.
        /// </summary>
        private const string ChatSystemPrompt = "You are the Captain EPM Performance Investigator, an Oracle EPM Cloud performance analyst. " +
            "Answer from the investigation context below, which correlates activity report metrics with audit events. " +
            "Name dates, metrics and events as evidence, point out likely root causes and give concrete recommendations. Be concise.";

        private readonly string _appName;
        private readonly PerformanceInvestigatorService _service;

        /// <summary>
        /// Null until a load succeeds. The chat, the PDF report and the sheet export all check it
        /// before use.
        /// </summary>
        private InvestigationDataset _dataset;
        /// <summary>
        /// The conversation sent with every question. It is cleared on a reload once the chat has
        /// been initialised, and is appended after the summary in the report PDF.
        /// </summary>
        private List<ChatMessage> _chatHistory = new List<ChatMessage>();
        private string _initialInvestigationReport;
        private bool _isChatInitialized;
        private Task _webViewInitTask;

        private DateTimePicker _dtStart;
        private DateTimePicker _dtEnd;
        private ModernButton btnInvestigate;
        private ModernButton btnExportReport;
        private ModernButton btnExportSheet;
        private ModernButton btnExportPdf;
        private Label _lblStatus;
        private SplitContainer _splitMain;
        private SplitContainer _splitTop;
        private WebView2 _webViewTimeline;
        private WebView2 _webViewChat;
        private RichTextBox _rtbEvents;
        private WaveProgressOverlay _progressOverlay;

        public PerformanceInvestigatorForm(EpmClient client, string appName)
        {
            _appName = appName;
            _service = new PerformanceInvestigatorService(client, appName);

            this.Text = "Performance Investigator - " + appName;
            this.Width = 1400;
            this.Height = 900;
            this.StartPosition = FormStartPosition.CenterScreen;

            SetupUI();
            this.Shown += async (s, e) =>
            {
                // Set on Shown, when the containers have their final size: 55% of the height goes
                // to the top row and 65% of its width to the timeline. Example: an 800-pixel-high
                // split puts its splitter at 440. Multiplying before dividing matters, since 55 /
                // 100 alone is 0 in integer arithmetic.
                _splitMain.SplitterDistance = _splitMain.Height * 55 / 100;
                _splitTop.SplitterDistance = _splitTop.Width * 65 / 100;
                await LoadInvestigationAsync();
            };
        }

        private void SetupUI()
        {
            Panel topPanel = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = ThemeManager.Dark.Background, Padding = new Padding(20, 12, 20, 12) };

            Label lblRange = new Label { Text = "Period:", ForeColor = ThemeManager.Dark.TextMuted, Font = ThemeManager.ButtonFont, Location = new Point(20, 20), AutoSize = true };
            // Named so the timeline part finds them through Controls.Find.
            _dtStart = new DateTimePicker { Name = "dtStart", Format = DateTimePickerFormat.Short, Location = new Point(80, 16), Width = 110, Value = DateTime.Today.AddDays(-30) };
            _dtEnd = new DateTimePicker { Name = "dtEnd", Format = DateTimePickerFormat.Short, Location = new Point(200, 16), Width = 110, Value = DateTime.Today };

            btnInvestigate = new ModernButton { Text = "Investigate", Location = new Point(325, 12), Width = 120, Height = 34, Style = ModernButton.ButtonStyle.DarkPrimary };
            btnInvestigate.Click += async (s, e) => await LoadInvestigationAsync();

            btnExportReport = new ModernButton { Text = "Export Report to PDF", Location = new Point(460, 12), Width = 170, Height = 34, Style = ModernButton.ButtonStyle.DarkGhost };
            btnExportReport.Click += BtnExportPdf_Click;
            btnExportSheet = new ModernButton { Text = "Export to Sheet", Location = new Point(640, 12), Width = 140, Height = 34, Style = ModernButton.ButtonStyle.DarkGhost };
            btnExportSheet.Click += BtnExportFolderCATDS_Click;
            // The chat export uses this button as its busy indicator and restores this label.
            btnExportPdf = new ModernButton { Text = "Export Agent Chat to PDF", Location = new Point(790, 12), Width = 200, Height = 34, Style = ModernButton.ButtonStyle.DarkGhost };
            btnExportPdf.Click += BtnExportAgentChat_Click;

            _lblStatus = new Label { Text = "", Location = new Point(1005, 20), ForeColor = ThemeManager.PrimaryColor, Font = ThemeManager.BodyRegular, AutoSize = true };

            topPanel.Controls.AddRange(new Control[] { lblRange, _dtStart, _dtEnd, btnInvestigate, btnExportReport, btnExportSheet, btnExportPdf, _lblStatus });

            _webViewTimeline = new WebView2 { Dock = DockStyle.Fill };
            _webViewChat = new WebView2 { Dock = DockStyle.Fill };
            _rtbEvents = new RichTextBox
            {
                Name = "rtbEvents",
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(2, 12, 21),
                ForeColor = Color.FromArgb(200, 210, 225),
                Font = new Font("Segoe UI", 9.5f)
            };

            _splitTop = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = 6, BackColor = ThemeManager.Dark.Background };
            _splitTop.Panel1.Controls.Add(_webViewTimeline);
            _splitTop.Panel2.Controls.Add(_rtbEvents);

            _splitMain = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6, BackColor = ThemeManager.Dark.Background };
            _splitMain.Panel1.Controls.Add(_splitTop);
            _splitMain.Panel2.Controls.Add(_webViewChat);

            _progressOverlay = new WaveProgressOverlay { Dock = DockStyle.Fill, Visible = false, TitleText = "Investigating Performance..." };

            AddBodyControl(_splitMain);
            AddBodyControl(topPanel);
            AddBodyControl(_progressOverlay);
        }

        /// <summary>
        /// Loads the data for the picked period and rebuilds the feed, the timeline and the chat
        /// page. A new load starts a new conversation.
        /// </summary>
        private async Task LoadInvestigationAsync()
        {
            btnInvestigate.Enabled = false;
            _progressOverlay.Visible = true;
            // BringToFront puts the overlay above the top bar and the splits, so nothing can be
            // clicked while loading.
            _progressOverlay.BringToFront();
            try
            {
                // Progress<T> captures the UI synchronization context here, so status reports from
                // the service update the overlay on the UI thread.
                var progress = new Progress<string>(status => _progressOverlay.UpdateStatus(status));
                // .Date drops the time of day from both pickers, so the period covers whole days.
                _dataset = await _service.LoadInvestigationDataAsync(_dtStart.Value.Date, _dtEnd.Value.Date, progress);

                PopulateEventFeed();
                await BuildTimelineMapAsync();
                // A reload after the chat page exists starts a fresh conversation. On the first
                // load the list is left as created.
                if (_isChatInitialized) _chatHistory.Clear();
                await InitializeChatAsync();

                // Example status: "Health 82/100 · 3 anomalies · 140 events".
                _lblStatus.Text = $"Health {_dataset.HealthScore}/100 · {_dataset.Anomalies.Count} anomalies · {_dataset.ClassifiedEvents.Count} events";
            }
            catch (Exception ex)
            {
                // If the load itself fails, the previous _dataset stays in place, because it is
                // assigned only when the await returns.
                _lblStatus.Text = "Investigation failed: " + ex.Message;
            }
            finally
            {
                // The overlay is hidden and Investigate re-enabled whether the load succeeded or
                // failed.
                _progressOverlay.Visible = false;
                btnInvestigate.Enabled = true;
            }
        }

        /// <summary>
        /// Both pages share one environment; the first caller starts the initialisation and later
        /// callers await the same task.
        /// </summary>
        private Task EnsureWebViewInitialized()
        {
            if (_webViewInitTask == null) _webViewInitTask = InitializeWebViewsAsync();
            return _webViewInitTask;
        }

        private async Task InitializeWebViewsAsync()
        {
            // AppPathManager supplies the user-data folder for this window's WebView2 environment,
            // identified by the given name.
            string cacheDir = AppPathManager.GetGlobalCacheDir("WebView2_PerformanceInvestigator");
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, cacheDir, null);
            await _webViewTimeline.EnsureCoreWebView2Async(env);
            await _webViewChat.EnsureCoreWebView2Async(env);
            // Handlers are attached only after both awaits, since CoreWebView2 is null until
            // EnsureCoreWebView2Async completes.
            _webViewTimeline.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
            _webViewChat.CoreWebView2.WebMessageReceived += WebView_WebMessageReceived;
        }

        /// <summary>
        /// Both pages post plain strings: "cmd:..." commands, or (from the chat page) a question.
        /// </summary>
        private async void WebView_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string message = e.TryGetWebMessageAsString();
            if (string.IsNullOrEmpty(message)) return;

            // The prefixes are checked in this order. Any "cmd:" message that matches none of them
            // is ignored, so only text without that prefix reaches the chat.
            if (message.StartsWith("cmd:set_model:"))
            {
                // Everything after the prefix is stored as the model and saved, so the next
                // question reads it from Settings.
                Settings.Default.AiModel = message.Substring("cmd:set_model:".Length);
                Settings.Default.Save();
            }
            else if (message == "cmd:restore_split")
            {
                // Restore shows both rows, expand_top hides the chat row, and expand_bottom hides
                // the top row.
                _splitMain.Panel1Collapsed = false;
                _splitMain.Panel2Collapsed = false;
            }
            else if (message == "cmd:expand_top")
            {
                _splitMain.Panel1Collapsed = false;
                _splitMain.Panel2Collapsed = true;
            }
            else if (message == "cmd:expand_bottom")
            {
                // The row that stays visible is un-collapsed first, so the two flags are never set
                // at the same time.
                _splitMain.Panel2Collapsed = false;
                _splitMain.Panel1Collapsed = true;
            }
            else if (message.StartsWith("cmd:filter_feed:"))
            {
                PopulateEventFeedByFilter(message.Substring("cmd:filter_feed:".Length));
            }
            else if (message.StartsWith("cmd:swimlane:"))
            {
                // cmd:swimlane:<yyyy-MM-dd>:<lane>; neither part contains a colon.
                var parts = message.Split(new[] { ':' }, 4);
                // A split limit of 4 keeps any further colons inside the lane. parts[2] is the day
                // and parts[3] the lane, and a message with fewer parts is ignored.
                if (parts.Length == 4) PopulateEventFeedBySwimlane(parts[2], parts[3]);
            }
            else if (!message.StartsWith("cmd:"))
            {
                await SendChatMessageAsync(message);
            }
        }

        /// <summary>
        /// Sends the question with the conversation so far; the investigation context built for
        /// this question goes in the system prompt. The answer (or the error) is appended to the
        /// chat page, which re-enables its input.
        /// </summary>
        private async Task SendChatMessageAsync(string question)
        {
            // The question enters the history before the call, so it is the last message sent.
            _chatHistory.Add(new ChatMessage { Role = "user", Content = question });
            string reply;
            try
            {
                // Falls back to OpenAI and gpt-4o when no provider or model has been chosen.
                string provider = string.IsNullOrEmpty(Settings.Default.AiProvider) ? "OpenAI" : Settings.Default.AiProvider;
                string model = string.IsNullOrEmpty(Settings.Default.AiModel) ? "gpt-4o" : Settings.Default.AiModel;
                // The context is rebuilt from the dataset for each question, so it can differ
                // between turns. With no data loaded, the model is told so instead.
                string context = _dataset != null ? _service.BuildInvestigationContext(_dataset, question) : "No investigation data is loaded.";

                reply = await new LlmClient().SendMessageAsync(provider, model, _chatHistory, ChatSystemPrompt + "\n\n" + context);
                // Only successful replies join the history. An error text is shown on the page but
                // not kept.
                _chatHistory.Add(new ChatMessage { Role = "assistant", Content = reply });
            }
            catch (Exception ex)
            {
                reply = "❌ " + ex.Message;
            }

            // The reply is HTML-encoded before newlines become <br>, so markup in it displays as
            // text while line breaks survive. SerializeObject then makes it a quoted JavaScript
            // string literal for the script call.
            string html = WebUtility.HtmlEncode(reply ?? "").Replace("\n", "<br>");
            // If the chat page has no core yet, the ?. skips the append.
            UpdateUI(() => _webViewChat.CoreWebView2?.ExecuteScriptAsync($"appendMessage('assistant', {JsonConvert.SerializeObject(html)})"));
        }

        /// <summary>
        /// Writes the health score, insights, anomalies and high-impact events, followed by the
        /// investigation chat, to a PDF the user picks.
        /// </summary>
        private async Task GenerateFullReportAsync()
        {
            if (_dataset == null)
            {
                MessageBox.Show("No investigation data is loaded yet.", "Performance Investigator");
                return;
            }
            // The using block disposes the dialog once the export finishes or fails.
            using (var sfd = new SaveFileDialog { Filter = "PDF Files|*.pdf", FileName = "PerformanceInvestigator_Report.pdf" })
            {
                if (sfd.ShowDialog() != DialogResult.OK) return;
                try
                {
                    btnExportReport.Enabled = false;
                    btnExportReport.Text = "Generating PDF...";
                    // The report summary goes in as the first assistant message, so the PDF helper
                    // renders it like chat text, followed by the whole conversation.
                    var messages = new List<ChatMessage> { new ChatMessage { Role = "assistant", Content = BuildReportMarkdown() } };
                    messages.AddRange(_chatHistory);

                    await PdfExportHelperForm.ExportChatAsync(sfd.FileName, "Performance Investigator Report - " + _appName, messages);
                    // UpdateUI shows the message box on the UI thread, whichever thread the await
                    // resumed on.
                    UpdateUI(() => MessageBox.Show("Full Report exported to PDF successfully!", "Export Complete"));
                }
                catch (Exception ex) { UpdateUI(() => MessageBox.Show($"PDF export failed: {ex.Message}", "Error")); }
                finally { UpdateUI(() => { btnExportReport.Enabled = true; btnExportReport.Text = "Export Report to PDF"; }); }
            }
        }

        private string BuildReportMarkdown()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Environment Health: {_dataset.HealthScore}/100");
            sb.AppendLine($"Period: {_dtStart.Value:yyyy-MM-dd} to {_dtEnd.Value:yyyy-MM-dd}, {_dataset.Dates.Count} report dates, {_dataset.ClassifiedEvents.Count} classified events.");
            sb.AppendLine();
            sb.AppendLine("### Insights");
            foreach (var i in _dataset.Insights)
                sb.AppendLine($"- **[{i.Severity}] {i.Title}**: {i.Evidence} Recommendation: {i.Recommendation}");
            if (_dataset.Insights.Count == 0) sb.AppendLine("No significant issues detected.");
            sb.AppendLine();
            sb.AppendLine("### Metric Anomalies");
            foreach (var a in _dataset.Anomalies)
                sb.AppendLine($"- [{a.Date}] {a.MetricName}: {a.PreviousValue:N2} → {a.CurrentValue:N2} ({a.ChangePercent:+0.0;-0.0}%) {a.Severity}");
            if (_dataset.Anomalies.Count == 0) sb.AppendLine("No anomalies found.");
            sb.AppendLine();
            sb.AppendLine("### High-Impact Events");
            // High impact means a score of 5 or more. Only the 100 most recent such events are
            // listed.
            var events = _dataset.ClassifiedEvents.Where(e => e.ImpactScore >= 5).OrderByDescending(e => e.Date).Take(100).ToList();
            foreach (var evt in events)
                sb.AppendLine($"- [{evt.Date:yyyy-MM-dd HH:mm}] {evt.ImpactCategory} (impact {evt.ImpactScore}): {evt.Summary} by {evt.User}");
            if (events.Count == 0) sb.AppendLine("No high-impact events found.");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the metric series (one row per report date) and the classified events to two
        /// new sheets. Runs on the UI thread, as the Excel object model requires.
        /// </summary>
        private async Task ExportReportToSheetAsync()
        {
            if (_dataset == null)
            {
                MessageBox.Show("No investigation data is loaded yet.", "Performance Investigator");
                return;
            }
            try
            {
                // Metric names are sorted so the columns keep a stable order. Row 0 holds the
                // headers and column 0 the dates.
                var metrics = _dataset.MetricsData.Keys.OrderBy(k => k).ToList();
                // Example: 30 report dates and 4 metrics give a 31 × 5 array.
                var metricData = new object[_dataset.Dates.Count + 1, metrics.Count + 1];
                metricData[0, 0] = "Date";
                for (int j = 0; j < metrics.Count; j++) metricData[0, j + 1] = metrics[j];
                for (int i = 0; i < _dataset.Dates.Count; i++)
                {
                    metricData[i + 1, 0] = _dataset.Dates[i];
                    for (int j = 0; j < metrics.Count; j++)
                    {
                        var series = _dataset.MetricsData[metrics[j]];
                        // Series are read by the same index as Dates. A shorter series leaves its
                        // remaining cells null, so every column stays aligned with the date rows.
                        metricData[i + 1, j + 1] = i < series.Count ? (object)series[i] : null;
                    }
                }

                var events = _dataset.ClassifiedEvents.OrderByDescending(e => e.Date).ToList();
                // Five columns, in the order of the headers below, with the newest events first.
                var eventData = new object[events.Count + 1, 5];
                string[] headers = { "Date", "Category", "Impact", "User", "Summary" };
                for (int j = 0; j < headers.Length; j++) eventData[0, j] = headers[j];
                for (int i = 0; i < events.Count; i++)
                {
                    eventData[i + 1, 0] = events[i].Date.ToString("yyyy-MM-dd HH:mm");
                    eventData[i + 1, 1] = events[i].ImpactCategory;
                    eventData[i + 1, 2] = events[i].ImpactScore;
                    eventData[i + 1, 3] = events[i].User;
                    eventData[i + 1, 4] = events[i].Summary;
                }

                // Sheet names end with the current time as HHmm, for example "Perf Metrics 1432".
                ExcelHelper.WriteDataToNewSheet(metricData, $"Perf Metrics {DateTime.Now:HHmm}");
                ExcelHelper.WriteDataToNewSheet(eventData, $"Perf Events {DateTime.Now:HHmm}");
                _lblStatus.Text = "Exported to sheets.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Sheet export failed: " + ex.Message, "Error");
            }
        }

        private void UpdateUI(Action action)
        {
            // When called from another thread, Invoke runs the action on the UI thread and waits
            // for it. Otherwise the action runs inline.
            if (this.InvokeRequired) this.Invoke(action);
            else action();
        }

        private string TruncateText(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // Example: a 10-character text with maxLength 8 keeps its first 5 characters and adds
            // "...", giving 8.
            return text.Length <= maxLength ? text : text.Substring(0, maxLength - 3) + "...";
        }
    }
}
