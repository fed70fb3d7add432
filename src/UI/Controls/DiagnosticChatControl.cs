/*
 * Hosts a diagnostic chat panel: a header with a model dropdown and an export button above a
 * WebView2 page that shows the recent tool activity log as a table beside a chat pane. The
 * constructor starts an async setup that builds the header, fills the dropdown from LlmClient,
 * creates the WebView2 environment, wires the page's message channel and loads HTML built from
 * ToolActivityTracker's JSONL history. Text typed in the page is posted back as JSON and sent to
 * the model along with the whole running conversation and a system prompt that embeds the current
 * log. The reply is pushed back into the page through script calls. Export Logs writes the same
 * parsed log entries into a new Excel workbook.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Core.Models;

namespace Captain_EPM_Addin.UI.Controls
{
    public class DiagnosticChatControl : UserControl
    {
        private WebView2 _webView;
        /// <summary>
        /// Shared by LoadModelsAsync, which asks it for model names, and ProcessMessageAsync, which
        /// sends each chat turn through it.
        /// </summary>
        private LlmClient _aiClient;
        /// <summary>
        /// Running conversation of user and assistant turns. It is never trimmed, and the full list
        /// is sent on every request, so the model sees all earlier turns of this control's
        /// lifetime.
        /// </summary>
        private List<ChatMessage> _chatHistory = new List<ChatMessage>();
        
        // Header Control
        private ComboBox _cmbModel;
        
        public DiagnosticChatControl()
        {
            this.Dock = DockStyle.Fill;
            _aiClient = new LlmClient();
            
            // The method is async void and is not awaited, so the constructor returns before the
            // WebView2 is ready. Until then CoreWebView2 is null and ExecuteScript calls do
            // nothing.
            InitializeUIAsync();
        }

        private async void InitializeUIAsync()
        {
            // Header Panel for Dropdowns and Export
            Panel pnlHeader = new Panel
            {
                Dock = DockStyle.Top,
                Height = 48,
                BackColor = Color.FromArgb(2, 6, 23),
                Padding = new Padding(10)
            };
            
            Label lblModel = new Label { Text = "Diagnostic Engine:", ForeColor = Color.FromArgb(148, 163, 184), AutoSize = true, Location = new Point(10, 15), Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            _cmbModel = new ComboBox { Left = 145, Top = 12, Width = 260, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            
            Button btnExport = new Button
            {
                Text = "Export Logs", Left = 415, Top = 11, Width = 100, Height = 25,
                BackColor = Color.FromArgb(15, 118, 110), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 8, FontStyle.Bold), Cursor = Cursors.Hand
            };
            btnExport.FlatAppearance.BorderSize = 0;
            btnExport.Click += BtnExport_Click;
            
            pnlHeader.Controls.Add(lblModel);
            pnlHeader.Controls.Add(_cmbModel);
            pnlHeader.Controls.Add(btnExport);

            _webView = new WebView2 { Dock = DockStyle.Fill };
            // The Fill control is added before the Top panel. WinForms lays out docking in reverse
            // order of the collection, so the header claims the top strip and the WebView2 takes
            // the space that remains.
            this.Controls.Add(_webView);
            this.Controls.Add(pnlHeader);

            // Not awaited, so the dropdown fills in parallel with the WebView2 startup below.
            LoadModelsAsync();
            
            // Creates the WebView2 environment with its user data folder under the add-in's cache
            // directory for this control, and leaves the browser executable to the default lookup.
            var env = await CoreWebView2Environment.CreateAsync(null, AppPathManager.GetGlobalCacheDir("WebView2_DiagChat"));
            await _webView.EnsureCoreWebView2Async(env);
            // Subscribed before navigation, so any message the page posts after loading reaches
            // the handler.
            _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            // The page content is built once at this point. Log entries recorded later show up in
            // the table only if the control is created again, although the chat prompt reads the
            // log afresh on every message.
            _webView.NavigateToString(GetChatHtml());
        }

        private async Task LoadModelsAsync()
        {
            try
            {
                string provider = Properties.Settings.Default.AiProvider;
                // An unset provider falls back to "Claude". ProcessMessageAsync applies the same
                // fallback, so both use the same provider.
                if (string.IsNullOrEmpty(provider)) provider = "Claude";

                var models = await _aiClient.GetAvailableModelsAsync(provider);
                // An empty or null model list leaves the dropdown empty. ProcessMessageAsync then
                // picks a hard-coded default model.
                if (models != null && models.Count > 0)
                {
                    string savedModel = Properties.Settings.Default.AiModel;
                    var bindingList = new List<dynamic>();
                    int selectedIndex = 0;
                    
                    for (int i = 0; i < models.Count; i++)
                    {
                        string friendly = AiModelFormatter.FormatModelDisplayName(models[i], provider);
                        bindingList.Add(new { Display = friendly, Value = models[i] });
                        // Preselects the model saved in settings, defaulting to the first entry.
                        // For example, with models [a, b, c] and saved model b, selectedIndex ends
                        // as 1. If the saved model is absent, it stays 0.
                        if (models[i] == savedModel) selectedIndex = i;
                    }

                    Action updateUI = () =>
                    {
                        _cmbModel.DisplayMember = "Display";
                        _cmbModel.ValueMember = "Value";
                        _cmbModel.DataSource = bindingList;
                        if (_cmbModel.Items.Count > 0) _cmbModel.SelectedIndex = selectedIndex;
                    };

                    // After the await this code may resume off the UI thread, so the binding is
                    // marshalled through Invoke before the combo box is touched.
                    if (this.InvokeRequired) this.Invoke(updateUI);
                    else updateUI();
                }
            }
            catch { }
        }

        private void BtnExport_Click(object sender, EventArgs e)
        {
            try
            {
                string jsonl = ToolActivityTracker.GetRecentLogHistory();
                var entries = new List<ActivityLogEntry>();
                
                // Splits on every line-ending style and drops blank lines, so each remaining line
                // is read as one JSON ActivityLogEntry.
                string[] lines = jsonl.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string line in lines)
                {
                    // A line that fails to parse is skipped on its own, so one bad record does not
                    // block the export.
                    try { entries.Add(JsonConvert.DeserializeObject<ActivityLogEntry>(line)); } catch { }
                }
                // Reverses file order, so the last line of the log becomes row 2 of the sheet. The
                // HTML table uses the same order.
                entries.Reverse();

                if (entries.Count == 0)
                {
                    MessageBox.Show("No logs available to export.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Finds the add-in's static Globals.ThisAddIn property through reflection and uses
                // it late-bound through dynamic. If the type or property cannot be found, the
                // value is null and the export stops with the message below.
                dynamic xlApp = Type.GetType("Captain_EPM_Addin.Globals")?.GetProperty("ThisAddIn")?.GetValue(null);
                if (xlApp == null) throw new Exception("Excel context not found.");

                dynamic workbook = xlApp.Application.Workbooks.Add();
                // Excel collections are 1-based, so index 1 is the first sheet of the new
                // workbook.
                dynamic worksheet = workbook.Worksheets[1];
                worksheet.Name = "Diagnostic Activity Logs";

                worksheet.Cells[1, 1] = "Timestamp";
                worksheet.Cells[1, 2] = "Activity Type";
                worksheet.Cells[1, 3] = "App Name";
                worksheet.Cells[1, 4] = "Host Name";

                dynamic headerRange = worksheet.Range["A1:D1"];
                headerRange.Font.Bold = true;
                // Excel's Color property expects an OLE color value, so the System.Drawing colors
                // are converted with ToOle.
                headerRange.Interior.Color = System.Drawing.ColorTranslator.ToOle(Color.FromArgb(2, 6, 23));
                headerRange.Font.Color = System.Drawing.ColorTranslator.ToOle(Color.White);

                int row = 2;
                foreach (var entry in entries)
                {
                    // Timestamps are written exactly as stored. Unlike the HTML table, no
                    // local-time conversion is done here.
                    worksheet.Cells[row, 1] = entry.Timestamp;
                    worksheet.Cells[row, 2] = entry.ActivityType;
                    worksheet.Cells[row, 3] = entry.AppName;
                    worksheet.Cells[row, 4] = entry.HostName;
                    row++;
                }
                worksheet.Columns.AutoFit();
                // Leaves Excel's screen updating switched on after the sheet has been filled.
                xlApp.Application.ScreenUpdating = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Receives the JSON that the page's submitChat posts, shaped as { text: ... }. As an async
        /// void handler it must catch everything itself. An unparsable message or one without text
        /// is ignored quietly.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                dynamic msg = JsonConvert.DeserializeObject(e.TryGetWebMessageAsString());
                string text = msg.text;
                
                if (!string.IsNullOrEmpty(text))
                {
                    await ProcessMessageAsync(text);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the full page as one string. The left panel holds the log table, a draggable
        /// divider sits in the middle, and the chat pane is on the right. The script defines
        /// addUserMessage, addAiMessage, addSysMessage and setThinking, which ProcessMessageAsync
        /// calls through ExecuteScript.
        /// </summary>
        private string GetChatHtml()
        {
            string jsonl = ToolActivityTracker.GetRecentLogHistory();
            var entries = new List<ActivityLogEntry>();
            
            string[] lines = jsonl.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                try { entries.Add(JsonConvert.DeserializeObject<ActivityLogEntry>(line)); } catch { }
            }
            // Reversed so the table lists entries in the same order as the Excel export.
            entries.Reverse();

            string tableRows = "";
            foreach(var entry in entries)
            {
                string formattedDate = entry.Timestamp;
                // A timestamp that parses is shown in local time as MM/dd/yy HH:mm:ss. One that
                // does not parse is shown as stored.
                if (DateTime.TryParse(entry.Timestamp, out DateTime parsedDate))
                {
                    formattedDate = parsedDate.ToLocalTime().ToString("MM/dd/yy HH:mm:ss");
                }

                // Every log field is HTML-encoded before it goes into the markup, so characters
                // such as < or & in a log value are shown as text instead of being read as tags.
                tableRows += $"<tr><td>{WebUtility.HtmlEncode(formattedDate)}</td><td>{WebUtility.HtmlEncode(entry.ActivityType)}</td><td>{WebUtility.HtmlEncode(entry.AppName)} / {WebUtility.HtmlEncode(entry.HostName)}</td></tr>";
            }

            // The page's divider sets the left panel's width only while the pointer is between 10%
            // and 90% of the body width. The CSS min-width and max-width rules also apply to that
            // panel.
            return @"<!DOCTYPE html>
<html>
<head>
<style>
body { background-color: #020617; color: #f8fafc; font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; margin:0; padding:15px; display: flex; flex-direction: row; height: 100vh; box-sizing: border-box; overflow: hidden; }
.left-panel { flex: 0 0 45%; max-width: 80%; min-width: 20%; display:flex; flex-direction: column; overflow: hidden; padding-right: 15px; }
.resizer { width: 4px; background-color: #1e293b; cursor: col-resize; z-index: 100; transition: background-color 0.2s; margin-right: 15px; }
.resizer:hover, .resizer:active { background-color: #19C5A3; }
.right-panel { flex: 1; display:flex; flex-direction: column; min-width: 20%; overflow: hidden; }
.table-container { flex: 1; overflow-y: auto; overflow-x: auto; }
table { width: 100%; border-collapse: collapse; font-size: 13px; text-align: left; }
th, td { border-bottom: 1px solid #1e293b; padding: 10px; }
th { color: #94a3b8; font-weight: normal; position: sticky; top: 0; background-color: #020617; z-index: 10; }
td { color: #f8fafc; word-wrap: break-word; }
tr:hover { background-color: #0f172a; }
.panel-title { color: #19C5A3; font-weight: bold; margin-bottom: 15px; text-transform: uppercase; letter-spacing: 1px; font-size: 14px; flex-shrink: 0; }
.chat-container { flex: 1; overflow-y: auto; display: flex; flex-direction: column; gap: 15px; padding-bottom: 20px; }
.message { max-width: 85%; padding: 12px 18px; border-radius: 12px; line-height: 1.5; font-size: 14px; position: relative; word-wrap: break-word; }
.msg-user { background-color: #1e293b; color: #f8fafc; align-self: flex-end; border-bottom-right-radius: 2px; }
.msg-ai { background-color: #0f172a; border: 1px solid #19C5A3; color: #f8fafc; align-self: flex-start; border-bottom-left-radius: 2px; }
.msg-sys { text-align: center; color: #94a3b8; font-size: 12px; font-style: italic; width: 100%; margin: 5px 0; }
.sender { font-weight: bold; margin-bottom: 5px; font-size: 11px; color: #94a3b8; text-transform: uppercase; letter-spacing: 0.5px; }
.msg-ai .sender { color: #19C5A3; }
.input-area { display: flex; gap: 10px; padding-top: 15px; border-top: 1px solid #1e293b; flex-shrink: 0; }
.input-box { flex: 1; background-color: #0f172a; border: 1px solid #334155; border-radius: 8px; color: white; padding: 12px; resize: none; font-family: 'Segoe UI'; font-size:14px; }
.input-box:focus { outline: none; border-color: #19C5A3; }
.btn-send { background-color: #0f766e; color: white; border: none; border-radius: 8px; padding: 0 20px; font-weight: bold; cursor: pointer; transition: background-color 0.2s; letter-spacing: 1px;}
.btn-send:hover { background-color: #0d9488; }
.btn-send:disabled { background-color: #334155; color: #94a3b8; cursor: not-allowed; }
::-webkit-scrollbar { width: 8px; height: 8px; }
::-webkit-scrollbar-track { background: #020617; }
::-webkit-scrollbar-thumb { background: #334155; border-radius: 4px; }
::-webkit-scrollbar-thumb:hover { background: #475569; }
</style>
<script>
    function escapeHtml(s) {
        return String(s).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/'/g, '&#39;').replace(/\x22/g, '&quot;');
    }
    function addSysMessage(text) {
        msgHTML = `<div class='msg-sys'>${escapeHtml(text).replace(/\n/g, '<br>')}</div>`;
        document.getElementById('chat').innerHTML += msgHTML;
        scrollToBottom();
    }
    function addUserMessage(text) {
        msgHTML = `<div class='message msg-user'><div class='sender'>You</div>${escapeHtml(text).replace(/\n/g, '<br>')}</div>`;
        document.getElementById('chat').innerHTML += msgHTML;
        scrollToBottom();
    }
    function addAiMessage(provider, text) {
        let formatted = escapeHtml(text).replace(/\*\*(.*?)\*\*/g, '<b>$1</b>');
        formatted = formatted.replace(/\n/g, '<br>');
        msgHTML = `<div class='message msg-ai'><div class='sender'>${escapeHtml(provider)}</div>${formatted}</div>`;
        document.getElementById('chat').innerHTML += msgHTML;
        scrollToBottom();
    }
    function scrollToBottom() {
        var chat = document.getElementById('chat');
        chat.scrollTop = chat.scrollHeight;
    }
    function submitChat() {
        var input = document.getElementById('txtInput');
        var btn = document.getElementById('btnSend');
        var text = input.value.trim();
        if(text && !btn.disabled) {
            window.chrome.webview.postMessage(JSON.stringify({ text: text }));
            input.value = '';
        }
    }
    function setThinking(isThinking) {
        var input = document.getElementById('txtInput');
        var btn = document.getElementById('btnSend');
        if(isThinking) {
            btn.innerText = 'WAIT...';
            btn.disabled = true;
            input.disabled = true;
        } else {
            btn.innerText = 'SEND';
            btn.disabled = false;
            input.disabled = false;
            input.focus();
        }
    }
    function handleKeyPress(e) {
        if(e.key === 'Enter' && !e.shiftKey) {
            e.preventDefault();
            submitChat();
        }
    }
    document.addEventListener('DOMContentLoaded', () => {
        const resizer = document.getElementById('resizer');
        const leftPanel = document.getElementById('leftPanel');
        let isResizing = false;

        resizer.addEventListener('mousedown', (e) => {
            isResizing = true;
            document.body.style.cursor = 'col-resize';
            e.preventDefault();
        });

        document.addEventListener('mousemove', (e) => {
            if (!isResizing) return;
            const containerWidth = document.body.clientWidth;
            let newWidthPercent = (e.clientX / containerWidth) * 100;
            if (newWidthPercent > 10 && newWidthPercent < 90) {
                leftPanel.style.flex = `0 0 ${newWidthPercent}%`;
            }
        });

        document.addEventListener('mouseup', () => {
            if (isResizing) {
               isResizing = false;
               document.body.style.cursor = 'default';
            }
        });
    });
</script>
</head>
<body>
    <div class='left-panel' id='leftPanel'>
        <div class='panel-title'>Captain's Log History</div>
        <div class='table-container'>
            <table>
                <thead>
                    <tr>
                        <th style='width: 30%;'>Timestamp</th>
                        <th style='width: 35%;'>Activity Type</th>
                        <th style='width: 35%;'>App / Env</th>
                    </tr>
                </thead>
                <tbody>
                    " + tableRows + @"
                </tbody>
            </table>
        </div>
    </div>
    <div class='resizer' id='resizer'></div>
    <div class='right-panel' id='rightPanel'>
        <div id='chat' class='chat-container'>
            <div class='msg-sys'>Captain's Log active. I have your full tool history available. Ask me anything to begin diagnosing your application.</div>
        </div>
        <div class='input-area'>
            <textarea id='txtInput' class='input-box' rows='2' placeholder='Type your message...' onkeypress='handleKeyPress(event)'></textarea>
            <button id='btnSend' class='btn-send' onclick='submitChat()'>SEND</button>
        </div>
    </div>
</body>
</html>";
        }

        /// <summary>
        /// Handles one chat turn from start to finish. It echoes the user's text, locks the input,
        /// sends the conversation, then shows the reply or the error, and always unlocks the input
        /// in the finally block.
        /// </summary>
        private async Task ProcessMessageAsync(string userText)
        {
            // SerializeObject turns the text into a quoted JSON string literal with quotes,
            // backslashes and newlines escaped, so it can be passed as a JavaScript argument.
            ExecuteScript($"addUserMessage({JsonConvert.SerializeObject(userText)})");
            ExecuteScript("setThinking(true)");

            // The log is read again for every message, so the prompt reflects activity recorded
            // since the page was built.
            string historyJsonl = ToolActivityTracker.GetRecentLogHistory();

            string systemPrompt = @"You are the Captain's Log AI Agent.
You have access to a historical JSONL log of every tool execution the user has run across their EPM environments.

===== RECENT TOOL ACTIVITY LOG =====
" + historyJsonl + @"
====================================

CORE DIRECTIVES:
1. Analyze the user's execution history to find logically related tools they have run.
2. When discussing next steps, propose exact diagnostic workflows (e.g., 'I see you just exported the security. Since you are tracking high privileges, your next step should be running the App Scan against object limits.').
3. Keep responses highly actionable, short, and focused on Captain EPM workflows.
4. Be confident and authoritative in your diagnostic capabilities.";

            // The user turn is added before the request. If the call throws, this turn stays in
            // the history without a reply and is sent again with the next message.
            _chatHistory.Add(new ChatMessage { Role = "user", Content = userText });

            try
            {
                string selectedModel = "";
                if (_cmbModel.InvokeRequired)
                {
                    // The combo box may only be read on the UI thread. When this code runs
                    // elsewhere, the read is done through Invoke and its result returned.
                    selectedModel = (string)_cmbModel.Invoke(new Func<string>(() => _cmbModel.SelectedValue?.ToString()));
                }
                else
                {
                    selectedModel = _cmbModel.SelectedValue?.ToString();
                }

                string provider = Properties.Settings.Default.AiProvider;
                if (string.IsNullOrEmpty(provider)) provider = "Claude";

                if (string.IsNullOrEmpty(selectedModel))
                    selectedModel = provider == "OpenAI" ? "gpt-4o" : "claude-3-5-sonnet-20241022";

                string responseText = await _aiClient.SendMessageAsync(
                    provider, selectedModel, _chatHistory, systemPrompt);

                _chatHistory.Add(new ChatMessage { Role = "assistant", Content = responseText });

                // The provider name becomes the sender label on the reply bubble. The page escapes
                // the text and turns **bold** markers into bold tags.
                ExecuteScript($"addAiMessage({JsonConvert.SerializeObject(provider)}, {JsonConvert.SerializeObject(responseText)})");
            }
            catch (Exception ex)
            {
                // The error appears as a centered system line in the chat and is not added to
                // _chatHistory.
                ExecuteScript($"addSysMessage({JsonConvert.SerializeObject("Error: " + ex.Message)})");
            }
            finally
            {
                ExecuteScript("setThinking(false)");
            }
        }

        /// <summary>
        /// Every call into the page goes through this method. It moves to the UI thread when needed
        /// and starts the script without waiting for it to finish. It does nothing while
        /// CoreWebView2 is still null.
        /// </summary>
        private void ExecuteScript(string script)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => _webView.CoreWebView2?.ExecuteScriptAsync(script)));
            }
            else
            {
                _webView.CoreWebView2?.ExecuteScriptAsync(script);
            }
        }
    }
}
