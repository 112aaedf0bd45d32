// Stand-in for CefSharp.Wpf (browser engine; not served by any registry): a plain control that lets the code run.
// No page is rendered and no script runs: Load/LoadHtml record the page and raise FrameLoadEnd for the main frame.
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    /// <summary>
    /// Unlike CefSharp's ChromiumWebBrowser, which renders pages with Chromium and has a public
    /// Address property, this stub is a ContentControl showing only a text notice, and Address is
    /// internal.
    /// </summary>
    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(ChromiumWebBrowser), new PropertyMetadata(null));
        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        internal string Address { get; private set; }
        bool disposed;
        internal string Html { get; private set; }
        readonly TextBlock info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
#pragma warning disable CS0067 // raised by page scripts, which cannot run without an engine
        public event EventHandler<JavascriptMessageReceivedEventArgs> JavascriptMessageReceived;
#pragma warning restore CS0067

        public ChromiumWebBrowser() { Content = info; }

        public void Load(string url) => Navigate(url, null);

        /// <summary>
        /// Load and LoadHtml end here: nothing is fetched or run, Title comes from the HTML's title
        /// tag or else the URL, and FrameLoadEnd fires at once for a main frame, where CefSharp
        /// fires it after each frame really finishes loading.
        /// </summary>
        internal void Navigate(string url, string html)
        {
            if (disposed) return;
            Address = url;
            Html = html;
            Dispatcher.Invoke(() =>
            {
                var m = html == null ? Match.Empty : Regex.Match(html, @"<title>([^<]*)</title>", RegexOptions.IgnoreCase);
                Title = m.Success ? m.Groups[1].Value.Trim() : url;
                info.Text = "No browser engine in this build; the page is not shown.\n" + url;
            });
            // CEF raises these on its own threads, not the UI thread.
            Task.Run(() =>
            {
                ConsoleMessage?.Invoke(this, new ConsoleMessageEventArgs("No browser engine: " + url + " loaded without rendering or scripts"));
                FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(new StandInFrame(true)));
            });
        }

        public void Dispose()
        {
            disposed = true;
            ConsoleMessage = null;
            FrameLoadEnd = null;
        }

        sealed class StandInFrame : IFrame
        {
            public StandInFrame(bool isMain) { IsMain = isMain; }
            public bool IsMain { get; }
        }
    }

    /// <summary>Settings for Cef.Initialize.</summary>
    public class CefSettings : CefSettingsBase { }
}

namespace CefSharp
{
    public interface IWebBrowser : IDisposable
    {
        void Load(string url);
    }
    public interface IBrowser { }
    public interface IFrame { bool IsMain { get; } }
    public interface IContextMenuParams { }
    public interface IRunContextMenuCallback { }
    public interface IMenuModel { bool Clear(); }
    public enum CefMenuCommand { NotFound = -1 }
    [Flags] public enum CefEventFlags { None = 0 }
    public enum CefReturnValue { Cancel = 0, Continue = 1, ContinueAsync = 2 }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IRequest
    {
        string Url { get; set; }
        string Method { get; set; }
    }
    public interface ICallback : IDisposable
    {
        void Continue();
        void Cancel();
    }
    public interface IResourceHandler { }
    public interface ISchemeHandlerFactory
    {
        IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public ConsoleMessageEventArgs(string message) { Message = message; }
        public string Message { get; }
    }
    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame) { Frame = frame; }
        public IFrame Frame { get; }
    }
    public class JavascriptMessageReceivedEventArgs : EventArgs
    {
        public JavascriptMessageReceivedEventArgs(object message) { Message = message; }
        public object Message { get; }
    }
    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }
}
