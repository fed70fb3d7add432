// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2: a WinForms control over the plain CoreWebView2
// of CoreWebView2.cs, forwarding its navigation and web message events with the control as sender.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri _source;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            CoreWebView2 = new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync(), () => ClientSize);
            CoreWebView2.NavigationCompleted += (s, e) => NavigationCompleted?.Invoke(this, e);
            CoreWebView2.WebMessageReceived += (s, e) => WebMessageReceived?.Invoke(this, e);
            if (_source != null) CoreWebView2.Navigate(_source.AbsoluteUri);
        }

        /// <summary>Set before initialisation, the page loads once EnsureCoreWebView2Async has run.</summary>
        public Uri Source
        {
            get => _source;
            set { _source = value; CoreWebView2?.Navigate(value.AbsoluteUri); }
        }

        public void NavigateToString(string htmlContent) => Core.NavigateToString(htmlContent);

        public Task<string> ExecuteScriptAsync(string script) => Core.ExecuteScriptAsync(script);

        private CoreWebView2 Core => CoreWebView2 ?? throw new InvalidOperationException("The CoreWebView2 is not initialized yet.");
    }
}
