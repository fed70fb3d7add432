/*
 * Fills the form's event RichTextBox and builds the chat web page from the loaded performance
 * dataset. The two feed methods find the "rtbEvents" control by name, clear it and append
 * colour-coded entries. One narrows the entries to a date and a category; the other shows at most
 * 100 high-impact entries, optionally for one day. InitializeChatAsync waits for the WebView,
 * builds an HTML summary of health, insights, events and anomalies, stores that summary, checks
 * the saved AI model against the provider's list, and then loads the page from BuildChatHtml. The
 * page sends questions and commands back to the host only through postMessage strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json.Linq;
using Captain_EPM_Addin.Properties;
using Captain_EPM_Addin.Core;
using Captain_EPM_Addin.UI.Controls;

namespace Captain_EPM_Addin.UI.Forms
{
    /// <summary>
    /// Dedicated Performance Investigator form with Activity Report integration.
    /// Supports expand mode for split-view.
    /// </summary>
    public partial class PerformanceInvestigatorForm : CaptainForm
    {
        /// <summary>
        /// Renders the entries for one date and one category. dateStr must match the "yyyy-MM-dd"
        /// text used for anomaly dates and for formatted event dates. Only "Anomalies", "Business
        /// Rules" and "Data/Metadata Loads" can produce rows; any other category ends with an empty
        /// list and the "No ... events found." line.
        /// </summary>
        private void PopulateEventFeedBySwimlane(string dateStr, string category)
        {
            // The search covers the whole control tree (searchAllChildren is true), so the box is
            // found wherever the layout nests it. A missing control or a null dataset leaves the
            // view untouched.
            var rtb = this.Controls.Find("rtbEvents", true).FirstOrDefault() as RichTextBox;
            if (rtb == null || _dataset == null) return;

            rtb.Clear();
            // Each piece of text takes the SelectionColor and SelectionFont set immediately before
            // its AppendText call, which is how every segment below gets its own style.
            rtb.SelectionColor = Color.FromArgb(25, 197, 163);
            rtb.SelectionFont = new Font(rtb.Font, FontStyle.Bold);
            rtb.AppendText($"=== {category} on {dateStr} ===\n\n");

            if (category == "Anomalies")
            {
                // Anomaly dates are strings, so this is an exact text match; a date stored in any
                // format other than dateStr's never matches.
                var anomalies = _dataset.Anomalies.Where(a => a.Date == dateStr).ToList();
                foreach (var a in anomalies)
                {
                    // Only "Critical" gets red and the red icon; every other severity, including
                    // unknown values, gets amber.
                    var color = a.Severity == "Critical" ? Color.FromArgb(255, 107, 107) : Color.FromArgb(255, 179, 71);
                    var icon = a.Severity == "Critical" ? "🔴" : "🟡";

                    rtb.SelectionColor = Color.FromArgb(100, 120, 150);
                    rtb.AppendText($"{a.Date}  ");
                    rtb.SelectionColor = color;
                    rtb.AppendText($"{icon} [{a.MetricName}]\n");
                    rtb.SelectionColor = Color.FromArgb(200, 210, 225);
                    // With PreviousValue 1200, CurrentValue 1500 and ChangePercent 25, this prints
                    // "  1,200.00 → 1,500.00 (+25.0%)". The two-section custom format forces an
                    // explicit sign on both positive and negative values. N2 uses the current
                    // culture's separators.
                    rtb.AppendText($"  {a.PreviousValue:N2} → {a.CurrentValue:N2} ({a.ChangePercent:+0.0;-0.0}%)\n\n");
                }
                if (anomalies.Count == 0) rtb.AppendText("No anomalies found.\n");
            }
            else
            {
                // Event dates are DateTime values, so they are formatted to "yyyy-MM-dd" for the
                // comparison. The query is lazy and only runs at ToList below, after the category
                // filter has been added to it.
                IEnumerable<ClassifiedAuditEvent> events = _dataset.ClassifiedEvents.Where(e => e.Date.ToString("yyyy-MM-dd") == dateStr);
                
                // "Business Rules" keeps RULE_EXECUTION, and "Data/Metadata Loads" keeps both
                // DATA_LOAD and METADATA_CHANGE. The last branch filters out everything, so an
                // unrecognised category shows the empty message rather than every event of the
                // day.
                if (category == "Business Rules")
                    events = events.Where(e => e.ImpactCategory == "RULE_EXECUTION");
                else if (category == "Data/Metadata Loads")
                    events = events.Where(e => e.ImpactCategory == "DATA_LOAD" || e.ImpactCategory == "METADATA_CHANGE");
                else
                    events = events.Where(e => false);

                // Newest first within the day. Unlike PopulateEventFeed, this list has no count
                // cap and no ImpactScore or OriginalEntry filter.
                var classified = events.OrderByDescending(e => e.Date).ToList();

                foreach (var evt in classified)
                {
                    // Score bands are 8 and above red, 6 up to 8 amber, and below 6 teal; a score
                    // of 7 gets amber and 🟡. The icon ternary on the next line repeats these
                    // thresholds and has to change with them.
                    var color = evt.ImpactScore >= 8 ? Color.FromArgb(255, 107, 107)
                              : evt.ImpactScore >= 6 ? Color.FromArgb(255, 179, 71)
                              : Color.FromArgb(94, 234, 212);
                    var icon = evt.ImpactScore >= 8 ? "🔴" : evt.ImpactScore >= 6 ? "🟡" : "🟢";

                    rtb.SelectionColor = Color.FromArgb(100, 120, 150);
                    // Only the time of day is shown because every row here falls on the same date.
                    rtb.AppendText($"{evt.Date:HH:mm}  ");
                    rtb.SelectionColor = color;
                    rtb.AppendText($"{icon} [{evt.ImpactCategory}]\n");
                    rtb.SelectionColor = Color.FromArgb(200, 210, 225);
                    rtb.AppendText($"  {evt.Summary}\n");
                    rtb.SelectionColor = Color.FromArgb(80, 100, 130);
                    rtb.AppendText($"  by {evt.User}\n\n");
                }
                // The category is lower-cased into the message, so "Business Rules" gives "No
                // business rules events found."
                if (classified.Count == 0) rtb.AppendText($"No {category.ToLower()} events found.\n");
            }
        }

        /// <summary>
        /// Shows the general feed: events scoring 4 or more whose OriginalEntry is null, newest
        /// first and capped at 100. When targetDate is given, the list is limited to that day and
        /// gets a heading. Without a date, no heading is written and the list starts at the top of
        /// the box.
        /// </summary>
        private void PopulateEventFeed(DateTime? targetDate = null)
        {
            var rtb = this.Controls.Find("rtbEvents", true).FirstOrDefault() as RichTextBox;
            if (rtb == null || _dataset == null) return;

            // Clearing happens before the optional heading, so each call replaces the previous
            // feed instead of adding to it.
            rtb.Clear();

            // Filter to high-impact events only
            var events = _dataset.ClassifiedEvents.Where(e => e.ImpactScore >= 4 && e.OriginalEntry == null);

            if (targetDate.HasValue)
            {
                // Both sides are reduced to .Date, so an event at any time on the target day
                // matches regardless of targetDate's own time part.
                events = events.Where(e => e.Date.Date == targetDate.Value.Date);
                rtb.SelectionColor = Color.FromArgb(25, 197, 163);
                rtb.SelectionFont = new Font(rtb.Font, FontStyle.Bold);
                rtb.AppendText($"=== Filtered to {targetDate.Value:MMM dd, yyyy} ===\n\n");
            }

            // Taking after ordering keeps the 100 most recent matches and drops older ones without
            // notice; 250 matches show only the latest 100.
            var classified = events.OrderByDescending(e => e.Date).Take(100).ToList();

            foreach (var evt in classified)
            {
                // These are the same bands as the per-category feed. Because of the filter above,
                // the teal band here only holds scores from 4 up to 6.
                Color color;
                string icon;
                if (evt.ImpactScore >= 8) { color = Color.FromArgb(255, 107, 107); icon = "🔴"; }
                else if (evt.ImpactScore >= 6) { color = Color.FromArgb(255, 179, 71); icon = "🟡"; }
                else { color = Color.FromArgb(94, 234, 212); icon = "🟢"; }

                rtb.SelectionColor = Color.FromArgb(100, 120, 150);
                // Month and day are included because an unfiltered feed can span many days.
                rtb.AppendText($"{evt.Date:MMM dd HH:mm}  ");
                rtb.SelectionColor = color;
                rtb.AppendText($"{icon} [{evt.ImpactCategory}]\n");
                rtb.SelectionColor = Color.FromArgb(200, 210, 225);
                rtb.AppendText($"  {evt.Summary}\n");
                rtb.SelectionColor = Color.FromArgb(80, 100, 130);
                rtb.AppendText($"  by {evt.User}\n\n");
            }

            if (classified.Count == 0)
            {
                // The empty-state text uses the grey of the timestamp column.
                rtb.SelectionColor = Color.FromArgb(100, 120, 150);
                rtb.AppendText("No high-impact data load logs found.\nData Management file system may act differently or contain no files for this time range.");
            }
        }
        /// <summary>
        /// Builds and shows the chat page, awaiting EnsureWebViewInitialized before anything else
        /// so the control is ready when the page is loaded at the end. With no dataset, the page
        /// shows only its static welcome block. If the model lookup throws, the exception
        /// propagates and _isChatInitialized stays false.
        /// </summary>
        private async Task InitializeChatAsync()
        {
            await EnsureWebViewInitialized();

            string welcomeHint = "";
            if (_dataset != null)
            {
                // Health bands are 80 and above green, 50 to 79 amber, and below 50 red; a score
                // of 65 shows 🟡.
                var healthEmoji = _dataset.HealthScore >= 80 ? "🟢" : _dataset.HealthScore >= 50 ? "🟡" : "🔴";
                var sb = new System.Text.StringBuilder();
                // This HTML is later placed in a JavaScript string and inserted with innerHTML, so
                // the tags written here render as markup.
                sb.Append($"<strong>{healthEmoji} Environment Health: {_dataset.HealthScore}/100</strong><br><br>");

                if (_dataset.Insights.Count > 0)
                {
                    sb.Append("<strong>Top Findings:</strong><br>");
                    // Only the first five insights in the list's existing order are shown; this
                    // code does no ranking.
                    foreach (var insight in _dataset.Insights.Take(5))
                    {
                        var icon = insight.Severity == "Critical" ? "🔴" : insight.Severity == "Warning" ? "🟡" : "🟢";
                        // Dataset text is HTML-encoded so that titles, evidence and
                        // recommendations appear as plain text inside the markup built here.
                        sb.Append($"{icon} <strong>{WebUtility.HtmlEncode(insight.Title)}</strong><br>");
                        sb.Append($"&nbsp;&nbsp;{WebUtility.HtmlEncode(insight.Evidence)}<br>");
                        sb.Append($"&nbsp;&nbsp;➡️ {WebUtility.HtmlEncode(insight.Recommendation)}<br><br>");
                    }

                    // With 8 insights, 5 are listed and this line reads "...and 3 more insights."
                    if (_dataset.Insights.Count > 5)
                        sb.Append($"<em>...and {_dataset.Insights.Count - 5} more insights. Ask me for details.</em><br>");
                }
                else
                {
                    sb.Append("✅ No significant issues detected. Your environment looks healthy.<br>");
                }

                var anomalyCount = _dataset.Anomalies.Count;
                // In this count, high impact means a score of 5 or more, which is a different
                // threshold from the feed's 4.
                var highImpactCount = _dataset.ClassifiedEvents.Count(e => e.ImpactScore >= 5);
                sb.Append($"<br><em>{anomalyCount} metric anomalies, {highImpactCount} high-impact audit events tracked. Ask me about any date or trend.</em><br>");

                // ── Append categorized event details ──
                sb.Append("<br><strong>Event Details by Incident Type:</strong><br>");

                // Category 1: CRITICAL incidents (impact 8+)
                var criticalEvents = _dataset.ClassifiedEvents
                    .Where(e => e.ImpactScore >= 8)
                    .OrderByDescending(e => e.Date)
                    .Take(3)
                    .ToList();

                // Each band takes its three most recent events: critical is 8 and above, notable
                // is from 6 up to 8, and minor is exactly 5. Events scoring below 5 count toward
                // no band here.
                var notableEvents = _dataset.ClassifiedEvents
                    .Where(e => e.ImpactScore >= 6 && e.ImpactScore < 8)
                    .OrderByDescending(e => e.Date)
                    .Take(3)
                    .ToList();

                var minorEvents = _dataset.ClassifiedEvents
                    .Where(e => e.ImpactScore == 5)
                    .OrderByDescending(e => e.Date)
                    .Take(3)
                    .ToList();

                // A band with no events is left out entirely, heading included.
                if (criticalEvents.Count > 0)
                {
                    sb.Append("<br>🔴 <strong>Critical Events (Impact 8+):</strong><br>");
                    foreach (var evt in criticalEvents)
                    {
                        // Only month and day are shown, so events from the same day in different
                        // years would look alike.
                        sb.Append($"&nbsp;&nbsp;[{evt.Date:MMM dd}] {WebUtility.HtmlEncode(evt.Summary)}<br>");
                    }
                }

                if (notableEvents.Count > 0)
                {
                    sb.Append("<br>🟡 <strong>Notable Events (Impact 6-7):</strong><br>");
                    foreach (var evt in notableEvents)
                    {
                        sb.Append($"&nbsp;&nbsp;[{evt.Date:MMM dd}] {WebUtility.HtmlEncode(evt.Summary)}<br>");
                    }
                }

                if (minorEvents.Count > 0)
                {
                    sb.Append("<br>🟢 <strong>Minor Events (Impact 5):</strong><br>");
                    foreach (var evt in minorEvents)
                    {
                        sb.Append($"&nbsp;&nbsp;[{evt.Date:MMM dd}] {WebUtility.HtmlEncode(evt.Summary)}<br>");
                    }
                }

                // ── Append anomaly details ──
                var criticalAnomalies = _dataset.Anomalies
                    .Where(a => a.Severity == "Critical")
                    .OrderByDescending(a => a.ChangePercent)
                    .Take(3)
                    .ToList();

                // Like the critical list, this one is ranked by ChangePercent descending, so the
                // largest increases come first and large drops sort last. Severities other than
                // "Critical" and "Warning" appear in neither list.
                var warningAnomalies = _dataset.Anomalies
                    .Where(a => a.Severity == "Warning")
                    .OrderByDescending(a => a.ChangePercent)
                    .Take(3)
                    .ToList();

                if (criticalAnomalies.Count > 0)
                {
                    sb.Append("<br>🔴 <strong>Critical Anomalies:</strong><br>");
                    foreach (var a in criticalAnomalies)
                    {
                        // Date and metric name are encoded like the other dataset text; the
                        // percentage is a formatted number and needs no encoding.
                        sb.Append($"&nbsp;&nbsp;[{WebUtility.HtmlEncode(a.Date)}] {WebUtility.HtmlEncode(a.MetricName)}: {a.ChangePercent:+0.0}%<br>");
                    }
                }

                if (warningAnomalies.Count > 0)
                {
                    sb.Append("<br>🟡 <strong>Warning Anomalies:</strong><br>");
                    foreach (var a in warningAnomalies)
                    {
                        sb.Append($"&nbsp;&nbsp;[{WebUtility.HtmlEncode(a.Date)}] {WebUtility.HtmlEncode(a.MetricName)}: {a.ChangePercent:+0.0}%<br>");
                    }
                }

                welcomeHint = sb.ToString();
                // The summary is kept in _initialInvestigationReport as well as shown. The field
                // is only written when a dataset exists, so without one it keeps any value it
                // already had.
                _initialInvestigationReport = welcomeHint;
            }

            // Fetch available models
            var selectedProvider = string.IsNullOrEmpty(Settings.Default.AiProvider) ? "OpenAI" : Settings.Default.AiProvider;
            // An empty AiProvider setting falls back to "OpenAI" before the provider's model list
            // is requested.
            var llmClientBtn = new LlmClient();
            var availableModels = await llmClientBtn.GetAvailableModelsAsync(selectedProvider);

            var selectedModel = Settings.Default.AiModel;
            if (availableModels.Count > 0)
            {
                // The saved model is kept when the list contains it under a case-insensitive
                // match. Otherwise the first listed model replaces it and is saved. An empty list
                // leaves the setting unchanged, and the dropdown then has no options.
                if (string.IsNullOrEmpty(selectedModel) || !availableModels.Contains(selectedModel, StringComparer.OrdinalIgnoreCase))
                {
                    selectedModel = availableModels[0];
                    Settings.Default.AiModel = selectedModel;
                    Settings.Default.Save();
                }
            }

            // BuildChatHtml reads Settings.Default.AiModel again, so the choice saved above is the
            // one marked as selected.
            var htmlContent = BuildChatHtml(welcomeHint, availableModels);
            // Loading a new page replaces the whole document, including any earlier chat messages.
            _webViewChat.NavigateToString(htmlContent);
            _isChatInitialized = true;
        }
        /// <summary>
        /// Returns a complete HTML page with styles and script. welcomeMessage is embedded as a
        /// JavaScript string literal, and availableModels become the options of the model dropdown.
        /// </summary>
        private string BuildChatHtml(string welcomeMessage, List<string> availableModels)
        {
            // The text goes inside a single-quoted JavaScript literal within a script block.
            // Backslashes are doubled first so the backslashes added by the later replacements are
            // not doubled again. Quotes and line breaks are escaped so the literal stays whole on
            // one line. "</" becomes "<\/" so text containing "</script>" cannot close the script
            // element. For example, "it's" becomes "it\'s". Null gives an empty literal, which the
            // script treats as false and skips.
            var escapedWelcome = (welcomeMessage ?? "")
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("</", "<\\/");
            // When no model is saved, the target is "gpt-4o". If that model is not in the list, no
            // option is marked selected and the browser shows the first one.
            var currentModel = Settings.Default.AiModel ?? "gpt-4o";

            var sb = new System.Text.StringBuilder();
            foreach (var m in availableModels)
            {
                // The comparison is case-insensitive to match the check in InitializeChatAsync, so
                // a saved model differing only in case is still selected.
                var selected = m.Equals(currentModel, StringComparison.OrdinalIgnoreCase) ? "selected" : "";
                // The encoded name is used for both the value attribute and the label. The
                // encoding also covers the single quote that delimits the attribute.
                var encodedModel = WebUtility.HtmlEncode(m);
                sb.Append($"<option value='{encodedModel}' {selected}>{encodedModel}</option>");
            }

            // In this verbatim interpolated string, CSS and JavaScript braces are doubled as {{ }}
            // and quotes as "", so only {sb} and {escapedWelcome} are substituted. The script
            // posts typed questions as plain text, and control actions as "cmd:set_model:<value>",
            // "cmd:restore_split" and "cmd:expand_bottom". sendMessage disables the button and
            // adds a typing line. Only appendMessage removes that line and re-enables the button,
            // so input stays locked until appendMessage runs again. Message content is inserted
            // with innerHTML.
            return $@"
<!DOCTYPE html>
<html>
<head>
    <style>
        * {{ margin: 0; padding: 0; box-sizing: border-box; }}
        body {{ 
            background: #020C15; 
            color: #E2E8F0; 
            font-family: 'Segoe UI', sans-serif; 
            display: flex;
            flex-direction: column;
            height: 100vh;
            overflow: hidden;
            padding: 12px 16px;
        }}
        .header {{
            display: flex;
            align-items: center;
            gap: 8px;
            margin-bottom: 10px;
            flex-shrink: 0;
        }}
        .header h3 {{
            font-size: 14px;
            color: #5EEAD4;
            font-weight: 600;
        }}
        .header .tag {{
            background: rgba(25,197,163,0.12);
            color: #19C5A3;
            font-size: 10px;
            padding: 2px 8px;
            border-radius: 8px;
        }}
        #chat-container {{
            flex: 1;
            overflow-y: auto;
            padding-right: 6px;
            margin-bottom: 10px;
        }}
        #chat-container::-webkit-scrollbar {{ width: 4px; }}
        #chat-container::-webkit-scrollbar-track {{ background: transparent; }}
        #chat-container::-webkit-scrollbar-thumb {{ background: rgba(25,197,163,0.3); border-radius: 2px; }}
        .message {{
            margin-bottom: 12px;
            max-width: 92%;
            padding: 10px 14px;
            border-radius: 12px;
            line-height: 1.55;
            font-size: 13px;
        }}
        .user {{
            background: #1E293B;
            margin-left: auto;
            border-bottom-right-radius: 2px;
            border-right: 3px solid #64748B;
        }}
        .assistant {{
            background: #0F172A;
            border-bottom-left-radius: 2px;
            border-left: 3px solid #19C5A3;
        }}
        .welcome {{
            background: linear-gradient(135deg, rgba(25,197,163,0.08), rgba(94,234,212,0.04));
            border: 1px solid rgba(25,197,163,0.15);
            border-radius: 12px;
            padding: 14px 18px;
            margin-bottom: 12px;
            font-size: 12.5px;
            color: rgba(255,255,255,0.7);
        }}
        .welcome strong {{ color: #5EEAD4; }}
        .input-row {{
            display: flex;
            background: #1E293B;
            border-radius: 10px;
            padding: 6px 8px;
            border: 1px solid rgba(25,197,163,0.15);
            flex-shrink: 0;
        }}
        .input-row:focus-within {{ border-color: rgba(25,197,163,0.4); }}
        #user-input {{
            flex: 1;
            background: transparent;
            border: none;
            color: white;
            padding: 8px;
            outline: none;
            font-family: inherit;
            font-size: 13px;
        }}
        #user-input::placeholder {{ color: rgba(255,255,255,0.25); }}
        #send-btn {{
            background: #19C5A3;
            color: #020C15;
            border: none;
            border-radius: 6px;
            padding: 6px 16px;
            cursor: pointer;
            font-weight: 600;
            font-size: 12px;
            transition: background 0.15s;
        }}
        #send-btn:hover {{ background: #5EEAD4; }}
        #send-btn:disabled {{ background: #334155; color: #64748B; cursor: default; }}
        h3 {{ color: #19C5A3; margin-top: 0; }}
        strong {{ color: #5EEAD4; }}
        code {{ background: #0F172A; padding: 2px 5px; border-radius: 4px; color: #FCD34D; font-size: 12px; }}
        ul {{ padding-left: 18px; }}
        li {{ margin-bottom: 4px; }}
        .typing {{ color: rgba(255,255,255,0.35); font-style: italic; font-size: 12px; padding: 8px 14px; }}
    </style>
</head>
<body>
    <div class='header' style='display: flex; justify-content: space-between; align-items: center; width: 100%;'>
        <div style='display: flex; align-items: center; gap: 8px;'>
            <h3 style='margin: 0;'>🔍 Performance Investigator AI</h3>
            <select id='ai-model' class='tag' style='background: rgba(25,197,163,0.12); color: #19C5A3; border: 1px solid rgba(25,197,163,0.3); outline: none; padding: 2px 4px; border-radius: 4px; font-family: inherit; font-size: 10px; cursor: pointer;'>
                {sb}
            </select>
        </div>
        <div>
            <button id='btnRestoreChat' style='background: transparent; color: #5EEAD4; border: 1px solid rgba(94,234,212,0.3); border-radius: 4px; padding: 4px 8px; font-size: 11px; cursor: pointer; transition: background 0.2s;'>Split View</button>
            <button id='btnExpandChat' style='background: rgba(25,197,163,0.15); color: #19C5A3; border: 1px solid rgba(25,197,163,0.3); border-radius: 4px; padding: 4px 8px; font-size: 11px; cursor: pointer; margin-left: 5px; transition: background 0.2s;'>Expand Chat</button>
        </div>
    </div>
    <div id='chat-container'>
        <div class='welcome'>
            <strong>What happened to my EPM performance?</strong><br/><br/>
            Ask me about specific dates, metrics, or trends. I cross-reference your <strong>Activity Reports</strong> (DB sizes, Essbase stats) 
            with <strong>Audit Records</strong> (metadata changes, business rules, data loads) to identify root causes.<br/><br/>
            💡 Try: <em>""What caused the increase on Feb 20?""</em> or <em>""Why did the database grow last week?""</em>
        </div>
    </div>
    <div class='input-row'>
        <input type='text' id='user-input' placeholder='Ask about performance changes, e.g. ""What happened on 20/02?""' autocomplete='off'>
        <button id='send-btn'>Investigate</button>
    </div>
    <script>
        const container = document.getElementById('chat-container');
        const input = document.getElementById('user-input');
        const btn = document.getElementById('send-btn');

        // Show welcome message if provided
        const welcome = '{escapedWelcome}';
        if (welcome) {{
            appendMessage('assistant', welcome);
        }}

        function sendMessage() {{
            const text = input.value.trim();
            if (!text) return;
            appendMessage('user', text);
            input.value = '';
            btn.disabled = true;
            btn.textContent = 'Analyzing...';
            // Show typing indicator
            const typing = document.createElement('div');
            typing.className = 'typing';
            typing.id = 'typing';
            typing.textContent = '🔍 Analyzing activity reports and audit records...';
            container.appendChild(typing);
            container.scrollTop = container.scrollHeight;
            // Send to C# host
            window.chrome.webview.postMessage(text);
        }}

        btn.onclick = sendMessage;
        input.onkeydown = (e) => {{ if (e.key === 'Enter') sendMessage(); }};

        function appendMessage(role, content) {{
            // Remove typing indicator
            const typing = document.getElementById('typing');
            if (typing) typing.remove();
            
            const div = document.createElement('div');
            div.className = 'message ' + role;
            div.innerHTML = content;
            container.appendChild(div);
            container.scrollTop = container.scrollHeight;
            
            // Re-enable input
            btn.disabled = false;
            btn.textContent = 'Investigate';
        }}

        const aiModelDropdown = document.getElementById('ai-model');
        if (aiModelDropdown) {{
            aiModelDropdown.addEventListener('change', function() {{
                if (window.chrome && window.chrome.webview) {{
                    window.chrome.webview.postMessage('cmd:set_model:' + this.value);
                }}
            }});
        }}

        const btnRestoreChat = document.getElementById('btnRestoreChat');
        const btnExpandChat = document.getElementById('btnExpandChat');
        if (btnRestoreChat) btnRestoreChat.onclick = () => {{ if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage('cmd:restore_split'); }};
        if (btnExpandChat) btnExpandChat.onclick = () => {{ if (window.chrome && window.chrome.webview) window.chrome.webview.postMessage('cmd:expand_bottom'); }};
    </script>
</body>
</html>";
        }
    }
}
