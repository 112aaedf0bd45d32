/*
 * Shows a 3D model in a maximized, owned window that hosts a CefSharp browser. ShowModel checks
 * that some model source exists, builds the window on the UI thread and raises the static opened
 * and closed events around it. When the window loads, the viewer HTML goes into the browser. Once
 * the main frame finishes loading, the model is pushed in by script, either as a multi-object JSON
 * set or as a single local or remote model. Escape or the close button closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CefSharp;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// 3D预览全屏窗口
    /// </summary>
    public partial class ThreeDModelFullWindow : Window
    {
        /// <summary>
        /// Constructor arguments are kept until the browser is ready; they are read on Loaded and
        /// again when the main frame finishes loading.
        /// </summary>
        private readonly string viewerHtml;
        private readonly string remoteUrl;
        private readonly string localFile;
        private readonly string multiObjectsJson;

        /// <summary>
        /// 全屏模式打开事件
        /// </summary>
        public static event Action OnFullScreenOpened;

        /// <summary>
        /// 全屏模式关闭事件
        /// </summary>
        public static event Action OnFullScreenClosed;

        private ThreeDModelFullWindow(string html, string remoteUrl, string localFile, string multiObjectsJson = null)
        {
            InitializeComponent();

            viewerHtml = html;
            this.remoteUrl = remoteUrl;
            this.localFile = localFile;
            this.multiObjectsJson = multiObjectsJson;

            // Browser work waits for Loaded so the window and its FullBrowser control exist before
            // CefSharp is initialised.
            Loaded += ThreeDModelFullWindow_Loaded;
            KeyDown += ThreeDModelFullWindow_KeyDown;
        }

        private void ThreeDModelFullWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        private void ThreeDModelFullWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                CefSharpUtils.Init(this);

                // Subscribed before LoadHtml so the end of the first load is not missed; the HTML
                // is served under the given base address.
                FullBrowser.FrameLoadEnd += FullBrowser_FrameLoadEnd;
                FullBrowser.LoadHtml(viewerHtml, "local://app/viewer/");
            }
            catch (Exception ex)
            {
                // Closing here still goes through the Closed handler attached in ShowModel, so
                // OnFullScreenClosed is raised even when loading fails.
                MessageBoxUtils.Error($"全屏模式加载失败: {ex.Message}");
                Close();
            }
        }

        private void FullBrowser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Sub-frames such as iframes also raise this event, so only the main frame's
            // completion triggers model loading.
            if (!e.Frame.IsMain)
            {
                return;
            }

            // CefSharp raises FrameLoadEnd off the UI thread, so the script calls and message
            // boxes run through the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(multiObjectsJson))
                    {
                        string fallbackArg = ThreeJsHelper.GetModelFallbackArgument(localFile, remoteUrl);
                        // The JSON is spliced in unquoted as a JavaScript literal, and the
                        // single-model fallback argument built from localFile and remoteUrl is
                        // passed as the second parameter.
                        FullBrowser.ExecuteScriptAsync($"load_multi_objects({multiObjectsJson},{fallbackArg})");
                    }
                    else if (!ThreeJsHelper.TryLoadModel(FullBrowser, localFile, remoteUrl, includeExportArgument: true))
                    {
                        MessageBoxUtils.Error("当前没有可预览的模型");
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.Error($"加载模型失败: {ex.Message}");
                }
            });
        }

        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 显示模型函数
        /// </summary>
        public static void ShowModel(Window owner, string html, string remoteUrl, string localFile,
            string multiObjectsJson = null)
        {
            // A model source counts if there is multi-object JSON or a remote URL. Only when both
            // are empty must localFile name an existing file: for example, null JSON, an empty URL
            // and a missing path show the error and open nothing.
            if (string.IsNullOrEmpty(multiObjectsJson) && string.IsNullOrEmpty(remoteUrl))
            {
                if (string.IsNullOrEmpty(localFile) || !System.IO.File.Exists(localFile))
                {
                    MessageBoxUtils.Error("当前没有可预览的模型");
                    return;
                }
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                var fullWindow = new ThreeDModelFullWindow(html, remoteUrl, localFile, multiObjectsJson)
                {
                    Owner = owner,
                    WindowState = WindowState.Maximized
                };
                // Closed fires however the window ends, including Escape, the close button or a
                // load failure, so every opened window reports its close.
                fullWindow.Closed += (s, e) =>
                {
                    OnFullScreenClosed?.Invoke();
                };
                fullWindow.Show();
                // Raised after Show returns, still inside the dispatcher call.
                OnFullScreenOpened?.Invoke();
            });
        }
    }
}
