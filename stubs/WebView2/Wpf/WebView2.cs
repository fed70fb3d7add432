// Stand-in for Microsoft.Web.WebView2.Wpf.WebView2 (the element AgentChatView.xaml maps from this
// assembly): a WPF element over the plain CoreWebView2 of ../Core, forwarding NavigationCompleted.
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Wpf
{
    /// <summary>
    /// Derives from FrameworkElement here, whereas the library's WPF control is an HwndHost hosting
    /// a native window.
    /// </summary>
    public class WebView2 : FrameworkElement
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            CoreWebView2 = new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync(), () => new System.Drawing.Size((int)ActualWidth, (int)ActualHeight));
            CoreWebView2.NavigationCompleted += (s, e) => NavigationCompleted?.Invoke(this, e);
        }

        public void NavigateToString(string htmlContent) => Core.NavigateToString(htmlContent);

        public Task<string> ExecuteScriptAsync(string javaScript) => Core.ExecuteScriptAsync(javaScript);

        private CoreWebView2 Core => CoreWebView2 ?? throw new InvalidOperationException("The CoreWebView2 is not initialized yet.");
    }
}
