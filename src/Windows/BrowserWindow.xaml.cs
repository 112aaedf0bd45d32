/*
 * Opens a topmost window showing a web page in a CefSharp Chromium browser created once the window
 * loads, sets the window title to the page title when frames finish loading, and writes the page's
 * console messages to trace output.
 */
using AIDesktopTools.Utils;
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Diagnostics;
using System.Windows;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// BrowserWindow.xaml 的交互逻辑
    /// </summary>
    public partial class BrowserWindow : Window
    {
        private ChromiumWebBrowser browser = null;

        private string web_url = "";

        public BrowserWindow(string web_url)
        {
            InitializeComponent();
            // Kept until Window_Loaded, when the browser is created and pointed at it.
            this.web_url = web_url;
            this.DataContext = this;
            this.Title = "加载中...";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Topmost = true;
            init();
        }

        private void init()
        {
            try
            {
                // Called before the browser is created; any exception during setup is caught and
                // ignored, leaving no browser in CC_Browser.
                CefSharpUtils.Init(this);
                browser = new ChromiumWebBrowser();
                browser.FrameLoadEnd += Browser_FrameLoadEnd;
                browser.ConsoleMessage += Browser_ConsoleMessage;
                browser.Load(web_url);
                CC_Browser.Content = browser;
            }
            catch (Exception)
            {
            }
        }

        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // CefSharp raises FrameLoadEnd off the UI thread and once per frame, so the title is
            // set through RunOnMain and may update several times.
            SysUtils.RunOnMain(() =>
            {
                this.Title = browser.Title;
            });
        }

        private void Browser_ConsoleMessage(object sender, CefSharp.ConsoleMessageEventArgs e)
        {
            // 这里是 JS 中通过 console.log 打印的消息
            Trace.WriteLine("[浏览器控制台]:" + e.Message);
        }
    }
}
