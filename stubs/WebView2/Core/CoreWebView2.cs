// Stand-in for Microsoft.Web.WebView2.Core (the WebView2 package drives Edge's WebView2 runtime, which
// Linux lacks). A plain renderer with the members the add-in calls: it keeps the page it was given, runs
// no script, raises the navigation events, captures a blank PNG and prints the page's visible text to a
// minimal PDF. PostMessageFromPage lets a caller deliver a web message as the page would.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.Wpf")]

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// CoreWebView2 keeps whatever HTML it is given and posts NavigationStarting, then
    /// NavigationCompleted, to the creating thread's context. It records scripts and outgoing
    /// messages instead of running or delivering them, and PrintToPdfAsync turns the kept HTML into
    /// text lines through VisibleLines and Pdf. CoreWebView2EnvironmentOptions has no members here,
    /// unlike the real class, which has settings such as AdditionalBrowserArguments.
    /// </summary>
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This stub always succeeds and does no runtime lookup, unlike WebView2, which throws
        /// WebView2RuntimeNotFoundException when no runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();
    }

    public enum CoreWebView2PrintOrientation { Portrait, Landscape }

    /// <summary>
    /// Only Png here; the real enum also has Jpeg.
    /// </summary>
    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public class CoreWebView2PrintSettings
    {
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public bool ShouldPrintBackgrounds { get; set; }
        // Inches, as in WebView2; a page is 8.5 x 11 inches.
        public double MarginTop { get; set; } = 0.4;
        public double MarginBottom { get; set; } = 0.4;
        public double MarginLeft { get; set; } = 0.4;
        public double MarginRight { get; set; } = 0.4;
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }
        public string TryGetWebMessageAsString() => _message;
    }

    public class CoreWebView2
    {
        private readonly SynchronizationContext _context;
        private readonly Func<Size> _viewSize;

        internal CoreWebView2(CoreWebView2Environment environment, Func<Size> viewSize)
        {
            Environment = environment;
            _viewSize = viewSize;
            _context = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        /// <summary>The HTML of the page shown (null before the first navigation).</summary>
        public string PageHtml { get; private set; }
        /// <summary>Scripts handed to ExecuteScriptAsync and messages posted to the page, in order.</summary>
        public List<string> ScriptsRun { get; } = new List<string>();
        public List<string> MessagesPosted { get; } = new List<string>();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067 // never raised: no page script or user opens a window here
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>Loads a file: URI; other schemes fail, as there is no network renderer here.</summary>
        public void Navigate(string uri)
        {
            NavigateLater(uri, () =>
            {
                var u = new Uri(uri);
                if (!u.IsFile || !File.Exists(u.LocalPath)) return false;
                PageHtml = File.ReadAllText(u.LocalPath);
                return true;
            });
        }

        public void NavigateToString(string htmlContent)
        {
            NavigateLater("data:text/html;charset=utf-8,", () => { PageHtml = htmlContent; return true; });
        }

        // Navigation events come after the call returns, on the creating thread's context.
        private void NavigateLater(string uri, Func<bool> load)
        {
            _context.Post(_ =>
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                bool ok = !starting.Cancel && load();
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
            }, null);
        }

        /// <summary>
        /// Unlike WebView2, no script runs: the script is only recorded, and the result is always
        /// the JSON text "null".
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (ScriptsRun) ScriptsRun.Add(javaScript);
            return Task.FromResult("null");
        }

        /// <summary>
        /// Nothing reaches a page, unlike WebView2, which delivers the message to the page's
        /// listeners; it is only recorded in MessagesPosted.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (MessagesPosted) MessagesPosted.Add(webMessageAsJson);
        }

        /// <summary>Raises WebMessageReceived as the page's window.chrome.webview.postMessage(message) would.</summary>
        public void PostMessageFromPage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
        }

        /// <summary>
        /// Unlike WebView2, nothing is rendered: imageFormat is ignored and a plain white PNG of
        /// the view's size, at least 1 by 1 pixel, is written.
        /// </summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            Size size = _viewSize();
            using (var bmp = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height)))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.White);
                bmp.Save(imageStream, ImageFormat.Png);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike WebView2, there is no page rendering: only the page's visible text is written, on
        /// Letter-sized pages with margins converted from inches to points (×72), and
        /// ShouldPrintBackgrounds is ignored.
        /// </summary>
        public Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings = null)
        {
            var s = printSettings ?? new CoreWebView2PrintSettings();
            bool landscape = s.Orientation == CoreWebView2PrintOrientation.Landscape;
            try
            {
                File.WriteAllBytes(ResultFilePath, Pdf.Build(VisibleLines(PageHtml), landscape ? 792 : 612, landscape ? 612 : 792,
                    s.MarginLeft * 72, s.MarginRight * 72, s.MarginTop * 72, s.MarginBottom * 72));
                return Task.FromResult(true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return Task.FromResult(false);
            }
        }

        // The text a reader would see: no head, script or style; block ends become line breaks.
        private static List<string> VisibleLines(string html)
        {
            string t = Regex.Replace(html ?? "", @"<!--.*?-->|<(head|script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"<(br|hr|/p|/div|/h[1-6]|/li|/tr|/pre|/blockquote)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            t = WebUtility.HtmlDecode(Regex.Replace(t, @"<[^>]*>", " "));
            return t.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l.Length > 0).ToList();
        }
    }

    // Writes text lines as a PDF 1.4 document in Helvetica, as many Letter pages as they need.
    internal static class Pdf
    {
        public static byte[] Build(List<string> lines, double width, double height, double left, double right, double top, double bottom)
        {
            const double size = 10, lead = 14;
            int maxChars = Math.Max(10, (int)((width - left - right) / (size * 0.5)));
            var wrapped = new List<string>();
            foreach (string line in lines)
                for (int i = 0; i < line.Length; i += maxChars) wrapped.Add(line.Substring(i, Math.Min(maxChars, line.Length - i)));
            int perPage = Math.Max(1, (int)((height - top - bottom) / lead));
            int pages = Math.Max(1, (wrapped.Count + perPage - 1) / perPage);

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            void Obj(string body)
            {
                offsets.Add(pdf.Length);
                pdf.Append(offsets.Count).Append(" 0 obj\n").Append(body).Append("\nendobj\n");
            }
            string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

            Obj("<< /Type /Catalog /Pages 2 0 R >>");
            Obj("<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(p => (4 + 2 * p) + " 0 R")) + "] /Count " + pages + " >>");
            Obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int p = 0; p < pages; p++)
            {
                var text = new StringBuilder("BT /F1 " + N(size) + " Tf " + N(lead) + " TL " + N(left) + " " + N(height - top - size) + " Td");
                foreach (string line in wrapped.Skip(p * perPage).Take(perPage))
                    text.Append(" (").Append(Escape(line)).Append(") Tj T*");
                text.Append(" ET");
                Obj("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(width) + " " + N(height) + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * p) + " 0 R >>");
                Obj("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.GetEncoding(28591).GetBytes(pdf.ToString());
        }

        // Latin-1 only (one byte per character, so string lengths are byte offsets); others become '?'.
        private static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (c == '\\' || c == '(' || c == ')') sb.Append('\\');
                sb.Append(c > 255 || c < 32 ? '?' : c);
            }
            return sb.ToString();
        }
    }
}
