/*
 * Renders a chat history to a PDF file. It builds a styled HTML page and prints it with an
 * off-screen WebView2 control. ExportChatAsync is the entry point: it shows a hidden form hosting
 * the control, initializes WebView2 with a per-user data folder, loads the page from
 * BuildPrintableHtml, waits for navigation to finish, then prints. BuildPrintableHtml filters the
 * messages and wraps each in a role-styled block. Message text passes through
 * ConvertMarkdownToHtml, a regex-based converter for a small subset of Markdown. A false print
 * result is turned into an exception.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Captain_EPM_Addin.Core;

namespace Captain_EPM_Addin.UI.Forms
{
    public class PdfExportHelperForm : Form
    {
        private WebView2 _webView;

        /// <summary>
        /// Private, so the form is only created inside ExportChatAsync. It is borderless, kept out
        /// of the taskbar and placed far off screen, so it can be shown, giving the WebView2
        /// control a real window, without being seen.
        /// </summary>
        private PdfExportHelperForm()
        {
            this.Size = new Size(1000, 800);
            this.ShowInTaskbar = false;
            this.FormBorderStyle = FormBorderStyle.None;
            // Manual is needed for the Location below to take effect; the other start positions
            // let Windows choose where the window goes.
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(-20000, -20000); // Ensure it doesn't distract the stakeholder

            _webView = new WebView2
            {
                Dock = DockStyle.Fill
            };
            this.Controls.Add(_webView);
        }

        public static async Task ExportChatAsync(string filePath, string reportTitle, List<ChatMessage> chatHistory)
        {
            // WebView2 is bound to the thread that created it. When the caller has no
            // synchronization context, installing a WindowsFormsSynchronizationContext makes each
            // await below resume through it rather than on an arbitrary thread-pool thread.
            if (System.Threading.SynchronizationContext.Current == null)
            {
                System.Threading.SynchronizationContext.SetSynchronizationContext(new System.Windows.Forms.WindowsFormsSynchronizationContext());
            }

            // The using block disposes the form, and the WebView2 control with it, whether the
            // export succeeds or throws.
            using (var form = new PdfExportHelperForm())
            {
                // Showing the form creates the window the WebView2 control renders into.
                form.Show();

                // Use local user profile for WebView2 user data to avoid permissions issues when running from a UNC/network path
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                    "CaptainEPM");

                // A null browser folder selects the installed WebView2 runtime, and null options
                // keep the default environment settings.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder, null);
                await form._webView.EnsureCoreWebView2Async(env);

                string htmlContent = BuildPrintableHtml(reportTitle, chatHistory);
                
                var tcs = new TaskCompletionSource<bool>();
                // Subscribed before NavigateToString, so completion cannot fire before anyone
                // listens. The handler completes the task whether or not navigation succeeded.
                // TrySetResult ignores any later NavigationCompleted event instead of throwing.
                form._webView.NavigationCompleted += (s, e) => 
                {
                    tcs.TrySetResult(true);
                };
                
                form._webView.NavigateToString(htmlContent);
                await tcs.Task;

                // Give it a little time to render CSS/DOM
                await Task.Delay(500);

                var printSettings = form._webView.CoreWebView2.Environment.CreatePrintSettings();
                printSettings.Orientation = Microsoft.Web.WebView2.Core.CoreWebView2PrintOrientation.Portrait;
                // Backgrounds must be printed explicitly; otherwise the dark body and message
                // colors from the stylesheet would be missing from the PDF.
                printSettings.ShouldPrintBackgrounds = true;
                printSettings.MarginBottom = 0;
                printSettings.MarginLeft = 0;
                printSettings.MarginRight = 0;
                printSettings.MarginTop = 0;

                // PrintToPdfAsync writes straight to filePath and reports the outcome as a bool.
                // The check below turns a false result into an exception, so callers see one
                // failure path.
                bool success = await form._webView.CoreWebView2.PrintToPdfAsync(filePath, printSettings);
                
                if (!success)
                {
                    throw new Exception("WebView2 failed to generate the PDF document.");
                }
            }
        }

        /// <summary>
        /// Builds a whole HTML document: a fixed stylesheet, a header with the encoded title and
        /// the export time, and one container per kept message. The label above each bubble shows
        /// "You" or the assistant name.
        /// </summary>
        private static string BuildPrintableHtml(string title, List<ChatMessage> chatHistory)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head>");
            sb.AppendLine("<meta charset=\"utf-8\">");
            sb.AppendLine("<style>");
            sb.AppendLine(@"
                @page { margin: 15mm; }
                body {
                    background-color: #020C15;
                    color: #E2E8F0;
                    font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
                    margin: 0;
                    padding: 0;
                    height: auto;
                    overflow: visible;
                }
                .header {
                    text-align: center;
                    margin-bottom: 20px;
                    padding-bottom: 10px;
                    border-bottom: 1px solid rgba(25, 197, 163, 0.3);
                }
                .header h1 {
                    color: #19C5A3;
                    margin: 0;
                    font-size: 24px;
                }
                .header p {
                    color: #94A3B8;
                    margin: 5px 0 0 0;
                    font-size: 12px;
                }
                .message-container {
                    display: box; 
                    margin-bottom: 20px;
                }
                .message {
                    padding: 12px 16px;
                    border-radius: 12px;
                    line-height: 1.5;
                    font-size: 14px;
                    page-break-inside: avoid;
                }
                .user {
                    background-color: #1E293B;
                    text-align: right;
                    border-bottom-right-radius: 2px;
                    border-right: 3px solid #64748B;
                }
                .assistant {
                    background-color: #0F172A;
                    border-bottom-left-radius: 2px;
                    border-left: 3px solid #19C5A3;
                }
                h3 { color: #19C5A3; margin-top: 0; }
                h2 { color: #5EEAD4; margin-top: 0; }
                strong { color: #5EEAD4; }
                code { background: #0F172A; padding: 2px 4px; border-radius: 4px; color: #FCD34D; }
                ul, ol { padding-left: 20px; margin-top: 5px; margin-bottom: 10px; }
                li { margin-bottom: 5px; }
            ");
            sb.AppendLine("</style></head><body>");

            sb.AppendLine("<div class='header'>");
            sb.AppendLine("<h1>Captain EPM</h1>");
            // Only the title is encoded here. The timestamp is local time in yyyy-MM-dd HH:mm
            // form.
            sb.AppendLine($"<p>{System.Net.WebUtility.HtmlEncode(title)} • {DateTime.Now:yyyy-MM-dd HH:mm}</p>");
            sb.AppendLine("</div>");

            foreach (var msg in chatHistory)
            {
                // System messages never appear in the export.
                if (msg.Role == "system") continue;
                
                // Skip auto-generated context blocks from export
                if (msg.Role == "user" && msg.Content != null && msg.Content.StartsWith("[INVESTIGATION CONTEXT")) continue;
                if (msg.Role == "user" && msg.Content != null && msg.Content.StartsWith("Please analyze my current dashboard metrics")) continue;
                
                // DisplayText is preferred over Content. If both are null the message still gets
                // an empty bubble, because the converter returns "" for empty input.
                string text = ConvertMarkdownToHtml(msg.DisplayText ?? msg.Content ?? "");
                // Any role other than "user" is drawn with the assistant style and label.
                string roleClass = msg.Role == "user" ? "user" : "assistant";
                string roleLabel = msg.Role == "user" ? "You" : "Captain EPM AI";

                sb.AppendLine("<div class='message-container'>");
                // The label line is aligned like its bubble: right for the user, left for
                // everything else.
                sb.AppendLine($"<div style='font-size:11px;color:#94A3B8;margin-bottom:3px;{(msg.Role == "user" ? "text-align:right;" : "text-align:left;")}'>{roleLabel}</div>");
                sb.AppendLine($"<div class='message {roleClass}'>");
                sb.AppendLine(text);
                sb.AppendLine("</div>");
                sb.AppendLine("</div>");
            }

            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Each step below works on the output of the one before, so their order decides the
        /// result.
        /// </summary>
        private static string ConvertMarkdownToHtml(string markdown)
        {
            if (string.IsNullOrEmpty(markdown)) return "";

            // Encoding first makes any angle brackets in the chat show as text, while tags added
            // by later steps stay live. The encoder leaves #, *, - and backticks alone, so the
            // Markdown patterns still match.
            string html = System.Net.WebUtility.HtmlEncode(markdown);

            // Handle headers
            html = System.Text.RegularExpressions.Regex.Replace(html, @"^###\s*(.*?)(?=\r?\n|$)", "<h3>$1</h3>", System.Text.RegularExpressions.RegexOptions.Multiline);
            // "###" is replaced before "##" and "#". If "#" ran first, "### Title" would match it
            // and give a heading containing "## Title".
            html = System.Text.RegularExpressions.Regex.Replace(html, @"^##\s*(.*?)(?=\r?\n|$)", "<h2>$1</h2>", System.Text.RegularExpressions.RegexOptions.Multiline);
            // A single "#" also becomes an h2. The space after the marks is optional, so a line
            // such as "#tag" becomes a heading as well.
            html = System.Text.RegularExpressions.Regex.Replace(html, @"^#\s*(.*?)(?=\r?\n|$)", "<h2>$1</h2>", System.Text.RegularExpressions.RegexOptions.Multiline);

            // Bold text
            html = System.Text.RegularExpressions.Regex.Replace(html, @"\*\*(.*?)\*\*", "<strong>$1</strong>");
            
            // Inline code block
            html = System.Text.RegularExpressions.Regex.Replace(html, @"`(.*?)`", "<code>$1</code>");

            // Basic list support
            html = System.Text.RegularExpressions.Regex.Replace(html, @"^[\-\*]\s+(.*)$", "<li>$1</li>", System.Text.RegularExpressions.RegexOptions.Multiline);
            // The bold and inline-code patterns are lazy and, without Singleline, stay within one
            // line: "`a` and `b`" yields two code spans. Bold runs before the list step, so a line
            // opening with "**x**" already starts with "<strong>" and is not taken as a "*"
            // bullet.
            if (html.Contains("<li>"))
            {
                // Singleline lets the repeated group run across the newlines between items, so
                // adjacent items share one list: "<li>a</li>\n<li>b</li>\n" becomes
                // "<ul><li>a</li>\n<li>b</li>\n</ul>".
                html = System.Text.RegularExpressions.Regex.Replace(html, @"(<li>.*?</li>\r?\n?)+", m => $"<ul>{m.Value}</ul>", System.Text.RegularExpressions.RegexOptions.Singleline);
            }

            // Newlines to <br>. First collapse double newlines
            html = html.Replace("\r\n", "\n").Replace("\n\n", "<br><br>");
            // Traced: "a\r\n\r\nb" becomes "a<br><br>b". The replacements below then drop breaks
            // that touch lists and headings, which already start on their own line, e.g.
            // "<h3>T</h3><br>x" becomes "<h3>T</h3>x".
            html = html.Replace("\n", "<br>");

            // Cleanup generated HTML block and wayward breaks
            html = html.Replace("</ul><br>", "</ul>")
                       .Replace("</h3><br>", "</h3>")
                       .Replace("</h2><br>", "</h2>")
                       .Replace("<br><ul>", "<ul>")
                       .Replace("<li><br>", "<li>")
                       .Replace("<br></li>", "</li>");

            return html;
        }
    }
}
