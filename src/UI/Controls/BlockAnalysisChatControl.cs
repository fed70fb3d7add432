/*
 * Hosts an AI chat panel: a model picker strip above a WebView2 page whose script renders messages
 * and posts typed text back to C#. InitializeWithEnvAsync builds the controls, starts filling the
 * model list in the background and loads the inline HTML, wiring page messages to the send path.
 * Typed messages, ForcePrompt and TriggerSilentAnalysis all go through
 * ProcessMessageInternalAsync, which appends to a shared conversation history, sends the whole
 * history with a fixed system prompt, and renders the reply. StageExternalData stores text that is
 * prepended only to the first user turn of the conversation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.Core.Models; 

namespace Captain_EPM_Addin.UI.Controls
{
    public class BlockAnalysisChatControl : UserControl
    {
        private Microsoft.Web.WebView2.WinForms.WebView2 _webView;
        /// <summary>
        /// Created in the constructor, so it exists before initialization and is reused for both
        /// model listing and message sending.
        /// </summary>
        private Captain_EPM_Addin.Core.LlmClient _aiClient;
        private ComboBox _cmbModel;
        private bool _isInitialized = false;
        /// <summary>
        /// The full conversation in order; every send passes the whole list, so earlier turns stay
        /// in context for later replies.
        /// </summary>
        private List<Captain_EPM_Addin.Core.ChatMessage> _chatHistory = new List<Captain_EPM_Addin.Core.ChatMessage>();
        /// <summary>
        /// Replaced on each StageExternalData call and read only while the history is still empty.
        /// </summary>
        private string _stagedData = ""; 

        public BlockAnalysisChatControl()
        {
            this.Dock = DockStyle.Fill;
            _aiClient = new Captain_EPM_Addin.Core.LlmClient();
        }

        public async Task InitializeWithEnvAsync(CoreWebView2Environment sharedEnv)
        {
            // The flag is set before the first await, so a second call made while the first is
            // still awaiting returns at once instead of adding a second set of controls.
            if (_isInitialized) return;
            _isInitialized = true;

            Panel topPanel = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = System.Drawing.Color.FromArgb(2, 6, 23), Padding = new Padding(10) };
            Label lblEngine = new Label { 
                Text = "AI Engine:", 
                ForeColor = System.Drawing.Color.FromArgb(148, 163, 184), 
                AutoSize = true, 
                Location = new System.Drawing.Point(10, 15),
                Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold)
            };
            
            _cmbModel = new ComboBox { 
                Left = 85, 
                Top = 12, 
                Width = 280, 
                DropDownStyle = ComboBoxStyle.DropDownList, 
                BackColor = System.Drawing.Color.FromArgb(15, 23, 42), 
                ForeColor = System.Drawing.Color.White, 
                FlatStyle = FlatStyle.Flat 
            };
            
            topPanel.Controls.Add(lblEngine);
            topPanel.Controls.Add(_cmbModel);

            _webView = new WebView2 { Dock = DockStyle.Fill };
            this.Controls.Add(_webView);
            // The WebView2 is added before the top panel so that, under WinForms docking order,
            // the top panel docks first and the browser fills the remaining space below it.
            this.Controls.Add(topPanel);

            // Not awaited, so the model list loads alongside the browser setup; a message sent
            // before it finishes finds no selection and uses the fallback model.
            _ = LoadModelsAsync();

            try
            {
                // Reading Handle forces both native windows to be created before the browser is
                // attached, which also lets later InvokeRequired checks work before the control is
                // shown.
                _ = this.Handle; _ = _webView.Handle; 
                await _webView.EnsureCoreWebView2Async(sharedEnv);
                
                // The handler is attached before navigation so messages posted by the page's
                // script are not missed.
                _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                _webView.NavigateToString(GetChatHtml());
            }
            catch (Exception ex) { MessageBox.Show("Chat Engine failed to initialize: " + ex.Message, "Renderer Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Any failure while listing models, or an empty or null list, leaves the combo box
        /// unfilled, and sends then fall back to a built-in model name.
        /// </summary>
        private async Task LoadModelsAsync()
        {
            try {
                string provider = Captain_EPM_Addin.Properties.Settings.Default.AiProvider;
                if (string.IsNullOrEmpty(provider)) provider = "Claude"; 

                var models = await _aiClient.GetAvailableModelsAsync(provider);
                if (models != null && models.Count > 0)
                {
                    string savedModel = Captain_EPM_Addin.Properties.Settings.Default.AiModel;
                    var bindingList = new List<object>();
                    int selectedIndex = 0;
                    
                    for (int i = 0; i < models.Count; i++) {
                        var item = models[i];
                        // Each entry keeps the raw model id as its value and a formatted label for
                        // display.
                        string friendlyName = AiModelFormatter.FormatModelDisplayName(item, provider);
                        bindingList.Add(new { Display = friendlyName, Value = item });
                        // Selects the saved model if present, otherwise index 0; for models ["a",
                        // "b"] with "b" saved, selectedIndex becomes 1.
                        if (item == savedModel) selectedIndex = i;
                    }

                    // Update UI on main thread
                    Action updateUi = () => {
                        // DisplayMember and ValueMember name the anonymous object's properties and
                        // are set before DataSource so binding uses them immediately.
                        _cmbModel.DisplayMember = "Display";
                        _cmbModel.ValueMember = "Value";
                        _cmbModel.DataSource = bindingList;
                        if (_cmbModel.Items.Count > 0) _cmbModel.SelectedIndex = selectedIndex;
                    };
                    
                    // Marshals to the UI thread when the continuation resumes on another thread.
                    if (this.InvokeRequired) this.Invoke(updateUi);
                    else updateUi();
                }
            } catch { }
        }

        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try {
                // The page posts a JSON string of the form {text: ...}; a missing text property
                // gives null and the message is ignored.
                dynamic jsonEvent = JsonConvert.DeserializeObject(e.TryGetWebMessageAsString());
                string userText = jsonEvent.text;
                if (!string.IsNullOrEmpty(userText)) {
                    // Serializing the text with JSON produces a valid JavaScript string literal,
                    // so quotes and newlines cannot break the injected call.
                    ExecuteScript($"addUserMessage({JsonConvert.SerializeObject(userText)})");
                    await ProcessMessageInternalAsync(userText, false);
                }
            } catch { }
        }

        private string GetChatHtml()
        {
            // The page script exposes addSysMessage, addUserMessage, addAiMessage and setThinking
            // for ExecuteScript; each escapes & < > before inserting HTML, and AI replies also
            // turn **text** into bold. Enter without Shift submits, while the button is disabled
            // submitChat posts nothing, and the page echoes nothing itself, leaving the C# handler
            // to add the user bubble.
            return @"<!DOCTYPE html>
<html>
<head>
<style>
body { background-color: #020617; color: #f8fafc; font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; margin:0; padding:15px; display: flex; flex-direction: column; height: 100vh; box-sizing: border-box; }
.chat-container { flex: 1; overflow-y: auto; display: flex; flex-direction: column; gap: 15px; padding-bottom: 20px; }
.message { max-width: 85%; padding: 12px 18px; border-radius: 12px; line-height: 1.5; font-size: 14px; position: relative; word-wrap: break-word; }
.msg-user { background-color: #1e293b; color: #f8fafc; align-self: flex-end; border-bottom-right-radius: 2px; }
.msg-ai { background-color: #0f172a; border: 1px solid #2dbfac; color: #f8fafc; align-self: flex-start; border-bottom-left-radius: 2px; }
.msg-sys { text-align: center; color: #94a3b8; font-size: 12px; font-style: italic; width: 100%; margin: 5px 0; }
.sender { font-weight: bold; margin-bottom: 5px; font-size: 11px; color: #94a3b8; text-transform: uppercase; letter-spacing: 0.5px; }
.msg-ai .sender { color: #2dd4bf; }
.input-area { display: flex; gap: 10px; padding-top: 15px; border-top: 1px solid #1e293b; }
.input-box { flex: 1; background-color: #0f172a; border: 1px solid #334155; border-radius: 8px; color: white; padding: 12px; resize: none; font-family: 'Segoe UI'; font-size:14px; }
.input-box:focus { outline: none; border-color: #2dd4bf; }
.btn-send { background-color: #0d9488; color: white; border: none; border-radius: 8px; padding: 0 20px; font-weight: bold; cursor: pointer; transition: background-color 0.2s; letter-spacing: 1px;}
.btn-send:hover { background-color: #14b8a6; }
.btn-send:disabled { background-color: #334155; color: #94a3b8; cursor: not-allowed; }
::-webkit-scrollbar { width: 8px; }
::-webkit-scrollbar-track { background: #020617; }
::-webkit-scrollbar-thumb { background: #334155; border-radius: 4px; }
::-webkit-scrollbar-thumb:hover { background: #475569; }
</style>
<script>
    function escapeHtml(text) {
        return String(text).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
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
</script>
</head>
<body>
    <div id='chat' class='chat-container'>
        <div class='msg-sys'>Block Analysis AI Assistant Ready</div>
    </div>
    <div class='input-area'>
        <textarea id='txtInput' class='input-box' rows='2' placeholder='Type your message...' onkeypress='handleKeyPress(event)'></textarea>
        <button id='btnSend' class='btn-send' onclick='submitChat()'>SEND</button>
    </div>
</body>
</html>";
        }

        /// <summary>
        /// If the history already has entries, the new data is stored but not sent until the
        /// history is empty again.
        /// </summary>
        public void StageExternalData(string title, string data)
        {
            _stagedData = data;
            // Has no visible effect before the browser is ready, because ExecuteScript then does
            // nothing.
            ExecuteScript($"addSysMessage({JsonConvert.SerializeObject("Context Loaded: " + title)})");
        }

        public async Task ForcePrompt(string text)
        {
            ExecuteScript($"addUserMessage({JsonConvert.SerializeObject(text)})");
            await ProcessMessageInternalAsync(text, false);
        }

        /// <summary>
        /// Shows no user bubble, but the text is still added to the history as a user turn, and a
        /// reply is rendered as usual.
        /// </summary>
        public async Task TriggerSilentAnalysis(string text)
        {
            ExecuteScript("setThinking(true)");
            await ProcessMessageInternalAsync(text, true);
        }

        private async Task ProcessMessageInternalAsync(string userText, bool isSilent)
        {
            // A silent call has already set the thinking state itself; the finally block clears it
            // in both cases.
            if (!isSilent) ExecuteScript("setThinking(true)");
            
            try {
                string provider = Captain_EPM_Addin.Properties.Settings.Default.AiProvider;
                if (string.IsNullOrEmpty(provider)) provider = "Claude"; 
                
                string model = "";
                // SelectedValue is read on the UI thread; with no selection it yields null and the
                // fallback below applies.
                if (this.InvokeRequired) this.Invoke((Action)(() => model = _cmbModel.SelectedValue?.ToString()));
                else model = _cmbModel.SelectedValue?.ToString();

                if (string.IsNullOrEmpty(model))
                {
                    // The fallback depends on the provider: one name for "OpenAI", another for
                    // "Gemini", and the default name for every other provider.
                    model = provider == "OpenAI" ? "gpt-4o" : "claude-sonnet-4-5-20250929";
                    if (provider == "Gemini") model = "gemini-1.5-pro";
                }

                // The system prompt is passed separately from the history on each call rather than
                // stored as a message.
                string sys = @"You are a specialized Oracle Essbase Block Analysis diagnostic AI. Focus purely on tuning efficiency, block structure, and calc optimization.
Always base your recommendations on these specific Oracle guidelines:
1. Converting Near-Zeros to Zero: Use @round or @truncate. Example: ""DenseMbr"" = @round(""DenseMbr"", 2); or for Block Mode: ""DenseBlockHeader"" ( @CALCMODE(BLOCK); ""DenseMbr"" = @round(""DenseMbr"", 2); ).
2. Removing Zeros (converting to #missing): Use multiplier logic (e.g. ""DenseMbr"" = ""DenseMbr"" * ""DenseMbr"" / ""DenseMbr"";) or if Block Mode: IF (""DenseMbr"" == 0) ""DenseMbr"" = #Missing; ENDIF.
3. Calc Environment Optimization: ALWAYS recommend encapsulating these block clears inside:
   SET UPDATECALC OFF;
   SET CREATENONMISSINGBLK OFF;
   SET CREATEBLOCKONEQ OFF;
   FIXPARALLEL(NumberThreads, @RELATIVE(""SparseDim"",0))
4. Dense Combinations with Repeated Values: For the 'Top 100 Dense Member Combinations with Repeated Values', ALWAYS recommend a deep data analysis to remove non-relevant data only.";

                string promptToAdd = userText;
                // Context is attached only to the first turn: with staged data "X" and empty
                // history, the sent content is the header, "X", the end marker, a blank line, then
                // the user text; later turns send the text alone.
                if (_chatHistory.Count == 0 && !string.IsNullOrEmpty(_stagedData))
                {
                    promptToAdd = $"[CONTEXT FILE PROVIDED: Block_Analysis.txt]\n--- FILE CONTENT STARTS ---\n{_stagedData}\n--- FILE CONTENT ENDS ---\n\n{userText}";
                }
                
                // The user turn is added before sending; if SendMessageAsync throws, it remains in
                // the history without an assistant reply and the error text appears in the page.
                _chatHistory.Add(new Captain_EPM_Addin.Core.ChatMessage { Role = "user", Content = promptToAdd });

                string aiResponse = await _aiClient.SendMessageAsync(provider, model, _chatHistory, sys);

                _chatHistory.Add(new Captain_EPM_Addin.Core.ChatMessage { Role = "assistant", Content = aiResponse });
                
                // The provider name is shown as the sender label above the reply.
                ExecuteScript($"addAiMessage({JsonConvert.SerializeObject(provider)}, {JsonConvert.SerializeObject(aiResponse)})");
            }
            catch (Exception ex) { ExecuteScript($"addSysMessage({JsonConvert.SerializeObject("Error: " + ex.Message)})"); }
            finally { ExecuteScript("setThinking(false)"); }
        }

        /// <summary>
        /// Does nothing until CoreWebView2 exists; scripts are started without awaiting their
        /// results, and calls from other threads are marshaled to the WebView2's thread.
        /// </summary>
        private void ExecuteScript(string js)
        {
            if (_webView != null && _webView.CoreWebView2 != null) {
                if (_webView.InvokeRequired) {
                    _webView.Invoke((Action)(() => _webView.CoreWebView2.ExecuteScriptAsync(js))); return;
                }
                _webView.CoreWebView2.ExecuteScriptAsync(js);
            }
        }
    }
}
