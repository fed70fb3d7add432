/*
 * Hosts a chat transcript in a WebView2 browser control and wires the surrounding WPF controls to
 * the AgentChatViewModel found in DataContext. The browser loads an inline HTML shell whose script
 * draws messages as sanitized Markdown with Mermaid diagrams. C# sends the whole history as JSON
 * through renderMessages whenever ChatHistory changes, but only after the first
 * NavigationCompleted has set the ready flag. Context-menu handlers read a session id from the
 * clicked MenuItem's Tag and ask the view model to rename, tag or delete that session. The
 * remaining handlers show token usage from the static CaptainSession, send on Enter, and turn
 * pasted clipboard images into base64 JPEG attachments.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.UI.Controls.Wpf
{
    public partial class AgentChatView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set by the NavigationCompleted handler. Until then every script call into the page is
        /// skipped, because renderMessages and scrollToBottom do not exist before the shell HTML
        /// has loaded.
        /// </summary>
        private bool _isWebViewReady = false;

        public AgentChatView()
        {
            InitializeComponent();
            // The method is async void and is not awaited, so the constructor returns before the
            // browser is ready. Exceptions inside it are handled only by its own catch.
            InitializeWebViewAsync();
        }

        private async void InitializeWebViewAsync()
        {
            try
            {
                // Force WebView2 to write runtime data to a guaranteed writable location instead of the Excel AppData Virtualization
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.GetTempPath(), null);
                // Must finish before CoreWebView2 is used, since that property is null until
                // initialization completes and the event subscriptions below need it.
                await ChatWebView.EnsureCoreWebView2Async(env);
                
                // Security rule: Intercept navigation to open external git/search links in default browser
                ChatWebView.CoreWebView2.NavigationStarting += (sender, args) =>
                {
                    if (args.Uri != null && (args.Uri.StartsWith("http://") || args.Uri.StartsWith("https://")))
                    {
                        args.Cancel = true;
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = args.Uri, UseShellExecute = true });
                    }
                };

                // Intercept target="_blank" links explicitly
                ChatWebView.CoreWebView2.NewWindowRequested += (sender, args) =>
                {
                    // Uses the same test as navigation. Setting Handled stops WebView2 from
                    // opening its own popup window, so the link opens only in the default browser.
                    if (args.Uri != null && (args.Uri.StartsWith("http://") || args.Uri.StartsWith("https://")))
                    {
                        args.Handled = true;
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = args.Uri, UseShellExecute = true });
                    }
                };

                // Load the base chat shell html
                ChatWebView.NavigateToString(GetChatHtmlShell());
                // The event is raised asynchronously, so subscribing after NavigateToString still
                // catches that load. The handler runs for every completed navigation, not only the
                // first, and re-renders the history each time.
                ChatWebView.NavigationCompleted += (s, e) => 
                {
                    _isWebViewReady = true;
                    // Initialize with any existing history
                    if (this.DataContext is AgentChatViewModel vm && vm.ChatHistory.Count > 0)
                    {
                        // History that arrived before the page was ready is drawn here, because
                        // UpdateWebViewMessages ignored it until the flag was set.
                        UpdateWebViewMessages(vm.ChatHistory);
                    }
                };
            }
            catch (Exception)
            {
                // If WebView2 Runtime is missing, it will throw here.
            }
        }

        /// <summary>
        /// Returns the whole page as a C# verbatim string, so every double quote inside is written
        /// twice. The page fetches marked, DOMPurify and Mermaid from jsDelivr when it loads.
        /// renderMessages empties and rebuilds the container on each call. It maps Sender "You" and
        /// "System" to their own CSS classes and every other sender to the Captain style. It then
        /// swaps code.language-mermaid blocks for .mermaid divs before rendering them.
        /// </summary>
        private string GetChatHtmlShell()
        {
            return @"<!DOCTYPE html>
<html>
<head>
<meta charset=""UTF-8"">
<style>
  body { background-color: #0A1628; color: #F8FAFC; font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; margin: 0; padding: 15px; }
  .message { margin-bottom: 12px; padding: 12px 16px; border-radius: 8px; line-height: 1.5; font-size: 13px; word-wrap: break-word; box-shadow: 0 4px 6px rgba(0,0,0,0.2); }
  .sender { font-weight: 600; font-size: 11px; margin-bottom: 6px; color: #94A3B8; text-transform: uppercase; letter-spacing: 0.5px; }
  .msg-You { background-color: #0F172A; margin-left: 20%; border: 1px solid rgba(94,234,212,0.2); }
  .msg-Captain { background-color: #1E293B; margin-right: 15%; border: 1px solid rgba(13,148,136,0.2); }
  .msg-System { background-color: #0F172A; border: 1px dashed #0D9488; }
  
  /* Markdown styling */
  table { border-collapse: collapse; width: 100%; margin: 10px 0; border-radius: 6px; overflow: hidden; }
  th, td { border: 1px solid #1E293B; padding: 8px 12px; text-align: left; }
  th { background-color: #0F172A; font-weight: 600; color: #5EEAD4; }
  tr:nth-child(even) { background-color: #0B1121; }
  pre { background-color: #0F172A; padding: 12px; border-radius: 6px; overflow-x: auto; border: 1px solid #1E293B; }
  code { font-family: 'Consolas', 'Courier New', monospace; background-color: #0F172A; padding: 2px 4px; border-radius: 4px; font-size: 12.5px; color: #5EEAD4; }
  pre code { color: #E2E8F0; background-color: transparent; padding: 0; }
  p { margin-top: 0; margin-bottom: 8px; }
  p:last-child { margin-bottom: 0; }
  
  /* Scrollbar */
  ::-webkit-scrollbar { width: 8px; height: 8px; }
  ::-webkit-scrollbar-track { background: #0A1628; }
  ::-webkit-scrollbar-thumb { background: #1E293B; border-radius: 4px; }
  ::-webkit-scrollbar-thumb:hover { background: #0D9488; }
</style>
<script src=""https://cdn.jsdelivr.net/npm/marked/marked.min.js""></script>
<script src=""https://cdn.jsdelivr.net/npm/dompurify/dist/purify.min.js""></script>
<script type=""module"">
  import mermaid from 'https://cdn.jsdelivr.net/npm/mermaid@10/dist/mermaid.esm.min.mjs';
  mermaid.initialize({ startOnLoad: false, theme: 'dark' });
  window.mermaid = mermaid;
</script>
<script>
  window.scrollToBottom = function() {
    window.scrollTo({ top: document.body.scrollHeight, behavior: 'smooth' });
  };

  window.renderMessages = async function(jsonStr) {
      const messages = JSON.parse(jsonStr);
      const container = document.getElementById('chat-container');
      container.innerHTML = '';
      
      for (const msg of messages) {
          const div = document.createElement('div');
          
          let senderClass = 'msg-Captain';
          if (msg.Sender === 'You') senderClass = 'msg-You';
          else if (msg.Sender === 'System') senderClass = 'msg-System';

          div.className = `message ${senderClass}`;
          
          let parsedHtml = marked.parse(msg.Message);
          parsedHtml = DOMPurify.sanitize(parsedHtml);
          
          div.innerHTML = `<div class='sender'>${msg.Sender}</div><div class='markdown-body'>${parsedHtml}</div>`;
          container.appendChild(div);
      }
      
      // Convert standard markdown mermaid code blocks into divs for Mermaid
      document.querySelectorAll('code.language-mermaid').forEach((el) => {
          const pre = el.parentElement;
          const div = document.createElement('div');
          div.className = 'mermaid';
          div.textContent = el.textContent;
          pre.replaceWith(div);
      });
      
      // Render mermaid graphs
      try {
          if (window.mermaid) {
             await window.mermaid.run({ querySelector: '.mermaid' });
          }
      } catch (e) { console.error('Mermaid error', e); }

      window.scrollToBottom();
  };
</script>
</head>
<body>
  <div id=""chat-container""></div>
</body>
</html>";
        }

        /// <summary>
        /// Sends the complete list every time rather than only the changes, so the page always
        /// mirrors the collection. Items are read through dynamic, so each one must expose Sender
        /// and Message members or the Select fails at run time.
        /// </summary>
        private void UpdateWebViewMessages(IEnumerable messages)
        {
            if (!_isWebViewReady || ChatWebView.CoreWebView2 == null) return;
            
            var payload = messages.Cast<dynamic>().Select(m => new { Sender = m.Sender, Message = m.Message }).ToList();
            // Example: one message from You saying hi serializes to
            // [{"Sender":"You","Message":"hi"}]. The next step wraps that again as a single JS
            // string literal, and the page's JSON.parse rebuilds the array from it.
            string json = JsonConvert.SerializeObject(payload);
            
            // Serialize again to pass the stringified JSON into the JS function safely
            string script = $"window.renderMessages({JsonConvert.SerializeObject(json)});";
            // The returned task is not awaited, so this method returns before the page has
            // rendered.
            ChatWebView.ExecuteScriptAsync(script);
        }

        #region Session Context Menu Handlers

        /// <summary>
        /// If the sender is not a MenuItem, its Tag is not a string, or DataContext is not the view
        /// model, the click does nothing. The two handlers below follow the same pattern.
        /// </summary>
        private void RenameSession_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.Tag is string sessionId)
            {
                if (this.DataContext is AgentChatViewModel vm)
                {
                    string newName = ShowInputDialog("Rename Session", "Enter new name for the session:");
                    // A cancelled dialog returns null and whitespace is rejected, so a session is
                    // never renamed to a blank name.
                    if (!string.IsNullOrWhiteSpace(newName))
                    {
                        vm.RenameSession(sessionId, newName);
                    }
                }
            }
        }

        private void AddTag_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.Tag is string sessionId)
            {
                if (this.DataContext is AgentChatViewModel vm)
                {
                    string tag = ShowInputDialog("Add Tag", "Enter tag:");
                    if (!string.IsNullOrWhiteSpace(tag))
                    {
                        // Tags are stored lower-cased and trimmed, so " Sales " is saved as
                        // "sales".
                        vm.AddTagToSession(sessionId, tag.ToLower().Trim());
                    }
                }
            }
        }

        private void DeleteSession_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.Tag is string sessionId)
            {
                if (this.DataContext is AgentChatViewModel vm)
                {
                    var result = MessageBox.Show("Are you sure you want to delete this session?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    // The session is deleted only if the user answers Yes; No or closing the box
                    // leaves it in place.
                    if (result == MessageBoxResult.Yes)
                    {
                        vm.DeleteSession(sessionId);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a modal prompt in code and blocks until it closes. It returns the typed text only
        /// when OK, or Enter through IsDefault, sets DialogResult to true. Closing the window any
        /// other way returns null, which callers treat as a cancel.
        /// </summary>
        public static string ShowInputDialog(string title, string promptText)
        {
            Window inputWindow = new Window
            {
                Title = title,
                Width = 350,
                Height = 150,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(15) };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = promptText, Margin = new Thickness(0, 0, 0, 10) });
            
            System.Windows.Controls.TextBox inputTextBox = new System.Windows.Controls.TextBox { Width = 300, Padding = new Thickness(4) };
            panel.Children.Add(inputTextBox);
            
            System.Windows.Controls.Button okButton = new System.Windows.Controls.Button { Content = "OK", Width = 80, Margin = new Thickness(0, 15, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, IsDefault = true, Padding = new Thickness(4) };
            // Setting DialogResult on a window opened with ShowDialog also closes that window.
            okButton.Click += (s, ev) => { inputWindow.DialogResult = true; };
            panel.Children.Add(okButton);

            inputWindow.Content = panel;
            inputTextBox.Focus();

            bool? result = inputWindow.ShowDialog();
            return result == true ? inputTextBox.Text : null;
        }

        #endregion

        #region Token Usage Display

        /// <summary>
        /// The view-model subscriptions depend on DataContext already being set when Loaded fires.
        /// If it is set later, neither scroll requests nor ChatHistory changes reach the browser.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribe to ViewModel's scroll and message events
            if (this.DataContext is AgentChatViewModel vm)
            {
                vm.ScrollToBottomRequested += () => 
                {
                    // Scroll requests made before the page is ready are dropped, not queued.
                    if (_isWebViewReady && ChatWebView.CoreWebView2 != null)
                    {
                        ChatWebView.ExecuteScriptAsync("window.scrollToBottom();");
                    }
                };
                
                // Listen to collection changed events to rebuild the HTML view
                if (vm.ChatHistory != null)
                {
                    // Any add, remove or reset sends the entire history again, so the page is
                    // rebuilt from scratch on each change.
                    vm.ChatHistory.CollectionChanged += (s, ev) => UpdateWebViewMessages(vm.ChatHistory);
                }
            }

            UpdateTokenDisplay();
            Captain_EPM_Addin.Core.CaptainSession.OnTokenUsed += OnTokenUsed;
            InputBox.Focus();
        }

        /// <summary>
        /// BeginInvoke returns at once and runs UpdateTokenDisplay later on the control's
        /// dispatcher thread, which owns the text blocks and bar it changes.
        /// </summary>
        private void OnTokenUsed()
        {
            // Update on UI thread
            this.Dispatcher.BeginInvoke(new Action(() => UpdateTokenDisplay()));
        }

        /// <summary>
        /// Reads the usage count, percent and reset date from CaptainSession, then sets the text,
        /// colours and bar width. The label and the bar use the same thresholds: 90 and above, 70
        /// up to 90, and below 70. Only the low-usage colour differs between the two. An exception
        /// stops the update at that point, so fields set before it keep their new values.
        /// </summary>
        private void UpdateTokenDisplay()
        {
            try
            {
                long used = Captain_EPM_Addin.Core.CaptainSession.SessionTokenUsage;
                
                // Format the token count nicely
                TxtTokenCount.Text = FormatTokenCount(used);
                
                double percent = Captain_EPM_Addin.Core.CaptainSession.TokenUsagePercent;
                // The 0.# format keeps at most one decimal place, so 72.46 shows as 72.5% and 80
                // shows as 80%.
                TxtUsagePercent.Text = $"{percent:0.#}%";
                
                // Color based on usage level
                if (percent >= 90)
                {
                    TxtUsagePercent.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(239, 68, 68)); // Red
                }
                else if (percent >= 70)
                {
                    TxtUsagePercent.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(245, 158, 11)); // Amber
                }
                else
                {
                    TxtUsagePercent.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(148, 163, 184)); // Gray
                }
                
                // Update usage bar width
                double containerWidth = (UsageBar.Parent as System.Windows.FrameworkElement)?.ActualWidth ?? 150;
                // ActualWidth is 0 before layout, and a parent that is not a FrameworkElement
                // gives null. Both cases fall back to a width of 150.
                if (containerWidth <= 0) containerWidth = 150;
                // Percent is capped at 100 so the bar never grows wider than its container. For
                // example, 45% of a 200-wide parent gives a bar width of 90.
                double barWidth = Math.Min(percent, 100) / 100.0;
                UsageBar.Width = containerWidth * barWidth;
                
                // Color the usage bar
                if (percent >= 90)
                {
                    UsageBar.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(239, 68, 68));
                }
                else if (percent >= 70)
                {
                    UsageBar.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(245, 158, 11));
                }
                else
                {
                    UsageBar.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(94, 234, 212));
                }
                
                // Update reset date
                System.DateTime resetDate = Captain_EPM_Addin.Core.CaptainSession.TokenResetDate;
                // MMM d shows the abbreviated month name and the day in the current culture.
                TxtResetDate.Text = $"Resets {resetDate:MMM d}";
            }
            catch
            {
                // Silently fail - displays will just not update
            }
        }

        /// <summary>
        /// Example: 1,240,000 gives "1.2M tokens", 1,500 gives "1.5K tokens" and 999 gives "999
        /// tokens". The N0 grouping format applies only to counts below 1000.
        /// </summary>
        private string FormatTokenCount(long tokens)
        {
            if (tokens >= 1000000)
                return $"{tokens / 1000000.0:0.#}M tokens";
            if (tokens >= 1000)
                return $"{tokens / 1000.0:0.#}K tokens";
            return $"{tokens:N0} tokens";
        }

        private void InputBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter sends the message and Shift+Enter inserts a newline. Both paths mark the key
            // handled, so the TextBox adds nothing of its own.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // Shift+Enter -> new line
                if (System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
                {
                    var textBox = sender as System.Windows.Controls.TextBox;
                    if (textBox != null)
                    {
                        // Insert newline at cursor position
                        int caretPos = textBox.CaretIndex;
                        textBox.Text = textBox.Text.Insert(caretPos, "\n");
                        // The caret is placed explicitly just after the inserted newline, since
                        // the whole Text was replaced.
                        textBox.CaretIndex = caretPos + 1;
                    }
                    e.Handled = true;
                    return;
                }

                // Plain Enter -> Send message
                if (this.DataContext is AgentChatViewModel vm && vm.SendCommand.CanExecute(null))
                {
                    vm.SendCommand.Execute(null);
                }
                // Enter is handled even when SendCommand cannot execute, so in that case it adds
                // no line break.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs in the preview phase, so an image paste is caught before the TextBox handles Ctrl+V
        /// itself. If the clipboard holds no image, the normal text paste goes ahead.
        /// </summary>
        private void InputBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.V && System.Windows.Input.Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (System.Windows.Clipboard.ContainsImage())
                {
                    try
                    {
                        var imageSource = System.Windows.Clipboard.GetImage();
                        if (imageSource != null)
                        {
                            using (var ms = new System.IO.MemoryStream())
                            {
                                var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(imageSource));
                                encoder.QualityLevel = 85;
                                encoder.Save(ms);
                                
                                // Each paste overwrites AttachedImageBase64, so only the latest
                                // pasted image is kept.
                                string base64String = Convert.ToBase64String(ms.ToArray());
                                var vm = this.DataContext as AgentChatViewModel;
                                if (vm != null)
                                {
                                    vm.AttachedImageBase64 = base64String;
                                }
                            }
                            // Handled is set only after a successful encode, even if there is no
                            // view model. If anything throws, the key passes on to the TextBox's
                            // own paste.
                            e.Handled = true;
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore clipboard failures
                    }
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Simple display model for chat messages with color coding.
    /// </summary>
    public class ChatMessageDisplay
    {
        public string Sender { get; set; }
        public string Message { get; set; }
        public string BackgroundColor { get; set; }
        public bool IsStatus { get; set; }
    }
}
