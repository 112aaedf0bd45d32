/*
 * Live-captures another application's window into Img_Preview, lets the user drag a crop rectangle
 * over it, and keeps a resized crop in windowRender.croppedBitmap for generation. Clicking a
 * process entry starts a capture session. Its textures pass through a one-slot queue to a worker
 * thread, become bitmaps and are applied on the UI thread. A 400 ms watchdog falls back to
 * PrintWindow or a screen copy when no frame comes, and a 1 s refresh timer re-snapshots the
 * window whenever frames go stale. captureSessionId tags every asynchronous result, so results
 * that belong to an earlier window are dropped. The same panel also switches between cloud and
 * local modes, probes a local server, picks a reference image and drives a 2 s auto-run timer;
 * doInit must run first, since it supplies windowRender and creates the capture sample.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Utils;
using CaptureSampleCore;
using Composition.WindowsRuntimeHelpers;
using Newtonsoft.Json.Linq;
using SharpDX.Direct3D11;
using FormsDrawing = System.Drawing;
using FormsImaging = System.Drawing.Imaging;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_Windows.xaml 的交互逻辑
    /// </summary>
    public partial class WR_Windows : UserControl, INotifyPropertyChanged
    {
        #region DllImport

        /// <summary>
        /// Native rectangle in screen pixels; sequential layout keeps the four ints in the order
        /// the native calls fill them, so it can be passed by out to GetWindowRect and
        /// DwmGetWindowAttribute.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Asks the target window to paint itself into the given device context, so both snapshot
        /// paths get the window's own content rather than whatever overlaps it on screen.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        /// <summary>
        /// True when the window is minimized; the screen-copy fallback is skipped then, because a
        /// minimized window has no on-screen pixels to copy.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Returns an HRESULT where 0 means success, which is the only value TryGetWindowBounds
        /// accepts before trusting the filled rectangle.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);

        private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr lprcUpdate, IntPtr hrgnUpdate, uint flags);

        /// <summary>
        /// ForceWindowRedraw combines these so the window and all its children are invalidated,
        /// erased and repainted at once instead of whenever the message loop gets to it.
        /// </summary>
        private const uint RDW_INVALIDATE = 0x0001;
        private const uint RDW_ERASE = 0x0004;
        private const uint RDW_ALLCHILDREN = 0x0080;
        private const uint RDW_UPDATENOW = 0x0100;
        #endregion

        #region Properties and Fields
        /// <summary>
        /// Owning render panel, supplied by the first doInit call; until then it is null, and
        /// UpdateCloudApiGenerateButton and refreshCroppedBitmap return early because of that.
        /// </summary>
        private WindowRender windowRender;
        /// <summary>
        /// Credit cost per cloud renderer as returned by GetCloudApiRenderCost; the labels built in
        /// initRendererItems repeat these numbers as text, so a change here must be made there too.
        /// </summary>
        private const int CloudFastRenderCost = 5;
        private const int CloudBananaProRenderCost = 18;
        /// <summary>
        /// Created on the first auto-run enable and reused afterwards; each tick asks windowRender
        /// to generate again.
        /// </summary>
        private DispatcherTimer autoRunTimer;
        private const int AutoRunIntervalSeconds = 2;
        /// <summary>
        /// One-second timer whose tick runs ensureLivePreview and then refreshCroppedBitmap; doInit
        /// and auto-run start it, and the Unloaded handler stops it.
        /// </summary>
        private DispatcherTimer captureRefreshTimer;
        private const int CaptureRefreshIntervalMs = 1000;
        /// <summary>
        /// Used as a 0/1 flag through Interlocked.Exchange so that at most one polling snapshot
        /// from ensureLivePreview runs at a time; its finally block resets it.
        /// </summary>
        private int isPollingFallbackCapture;
        /// <summary>
        /// Window of the latest capture attempt; the watchdog tick reads it when it fires, so
        /// re-arming for another window before the tick retargets the pending fallback.
        /// </summary>
        private IntPtr captureAttemptHwnd = IntPtr.Zero;
        /// <summary>
        /// UTC time of the last frame from the capture session; MinValue means none yet for the
        /// current attempt, which makes ensureLivePreview treat the preview as stale on its next
        /// tick.
        /// </summary>
        private DateTime lastWgcFrameUtc = DateTime.MinValue;
        /// <summary>
        /// Cost of the renderer at index 2, returned for the key "flux2_pro".
        /// </summary>
        private const int CloudFlux2ProRenderCost = 10;
        /// <summary>
        /// Frames older than this count as stale. With the 1000 ms refresh tick, a frame at 0 ms is
        /// still fresh at the 1000 ms tick (1000 &lt; 1500), and polling starts at the 2000 ms
        /// tick.
        /// </summary>
        private const int StaleFrameThresholdMs = 1500;
        /// <summary>
        /// Reads the toggle directly; false while the toggle is not yet created or is unchecked.
        /// </summary>
        public bool IsAutoRunEnabled => TOB_AutoRun?.IsChecked == true;
        private static readonly SolidColorBrush ToggleSelectedBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#025ee5"));
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// 启动参数配置：缩放比例
        /// </summary>
        public string scale_text = "Free";
        /// <summary>
        /// 启动参数配置：短边
        /// </summary>
        public string shortside_text = "960";
        /// <summary>
        /// Chooses cloud or local mode; it changes only through SetAPIMode, which also swaps the
        /// visible rows, and it decides which reference-image toggle IsRefImageEnabled reads.
        /// </summary>
        public bool isCloudAPI = true;
        /// <summary>
        /// doInit does the full one-time setup only while this is true.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Set to true and never read by the code in this file.
        /// </summary>
        private bool isFirstSave = true;
        /// <summary>
        /// The setter raises PropertyChanged, so a binding against this control, its own
        /// DataContext, picks up the whole new collection that initProcessList assigns.
        /// </summary>
        public ObservableCollection<ProcessItem> ProcessList { get => processList; set { processList = value; OnPropertyChanged("ProcessList"); } }
        public ObservableCollection<ProcessItem> processList = new ObservableCollection<ProcessItem>();

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Press position in Img_Preview coordinates; every drag rectangle runs from here to the
        /// current mouse position.
        /// </summary>
        private Point startPoint;        //鼠标拖动截图框开始点
        private RectangleAdorner rectangleAdorner;
        private ProcessItem curProcessItem;
        private DispatcherTimer capTimer;
        /// <summary>
        /// Last value returned by RectangleAdorner.Update during a drag; it is only stored here.
        /// </summary>
        private RectAdornerUpdateData rectAdornerUpdateData;
        /// <summary>
        /// Crop rectangle in source-image coordinates, produced by TransformPreviewToReal. A
        /// zero-size default means no crop, so the frame handlers and refreshCroppedBitmap skip
        /// cropping; PrepareForWindowSwitch resets it.
        /// </summary>
        private Rect lastRect;
        /// <summary>
        /// Becomes true once the user presses on the preview; it decides whether the draw hint is
        /// shown and whether an existing adorner is shown again after capture restarts.
        /// </summary>
        private bool hasDrawnRect = false;
        /// <summary>
        /// Set by the first delivered frame of the current attempt and cleared by
        /// StartCaptureTimeoutCheck; the watchdog and its fallback stand down when it is true.
        /// </summary>
        private bool hasFrameArrived = false;
        private const int CaptureFrameTimeoutMs = 400;
        /// <summary>
        /// Incremented atomically for each StartHwndCapture; every asynchronous callback copies the
        /// value it started with and discards its result if the field has moved on.
        /// </summary>
        private int captureSessionId = 0;
        /// <summary>
        /// Hint text taken from the XAML element the first time it is needed, so SetCapHint(null)
        /// can restore it after error messages have replaced it.
        /// </summary>
        private string defaultCapHintText;
        /// <summary>
        /// 0/1 flag set through Interlocked so that only one screen-copy fallback hides the main
        /// window at a time.
        /// </summary>
        private int isFallbackCapturing = 0;
        /// <summary>
        /// True from PrepareForWindowSwitch until the first frame or fallback image arrives;
        /// ensureLivePreview does not poll during that gap.
        /// </summary>
        private bool isSwitchingCapture = false;

        private BasicSampleApplication thisSample;
        /// <summary>
        /// Hands textures from the capture callback to the worker thread. Texture2D2BitmapSource
        /// disposes anything still queued before adding a new one, so at most one frame waits here;
        /// all access goes through texture2DQueueLock.
        /// </summary>
        private readonly Queue<Texture2D> texture2DQueue = new Queue<Texture2D>();
        private readonly object texture2DQueueLock = new object();
        /// <summary>
        /// Created lazily by Texture2D2BitmapSource; a null or finished thread makes the next frame
        /// start a new one.
        /// </summary>
        private Thread texture2DWorker;
        /// <summary>
        /// Loop condition of the worker. Dispose sets it, and tryStartHwndCapture clears it again
        /// before the next capture.
        /// </summary>
        private bool isTexture2DWorkerExit = false;

        private UserControl parentWindow;
        #endregion

        #region Constructors
        public WR_Windows()
        {
            // With DataContext set to the control itself, XAML bindings such as ProcessList
            // resolve against this class.
            this.InitializeComponent();
            this.DataContext = this;
            // On unload both timers stop and auto-run is switched off, with the run button
            // restyled; the capture session is left as it is, and doInit restarts the refresh
            // timer when the panel is shown again.
            this.Unloaded += (s, e) =>
            {
                autoRunTimer?.Stop();
                captureRefreshTimer?.Stop();

                if (TOB_AutoRun != null)
                {
                    if (TOB_AutoRun.IsChecked == true)
                    {
                        TOB_AutoRun.IsChecked = false;
                        windowRender?.updateBtnRunStyle();
                    }
                }
            };
        }
        #endregion

        #region Initialization
        /// <summary>
        /// The first call stores windowRender, starts the refresh timer, creates the capture sample
        /// and fills the process, size and renderer lists. Later calls ignore the argument and only
        /// reload the process list, restart capture for the remembered window, refresh the cost
        /// text and make sure the refresh timer runs.
        /// </summary>
        public void doInit(WindowRender windowRender)
        {
            if (!isFirstInit)
            {
                initProcessList();
                //重新显示时重新触发一次窗口捕获，以防上次关闭时停止了捕获但没有切换窗口
                tryStartHwndCapture();
                UpdateCloudApiGenerateButton();
                startCaptureRefreshTimer();
                return;
            }
            isFirstInit = false;
            this.windowRender = windowRender;
            startCaptureRefreshTimer();
            // Captures the XAML hint before any SetCapHint call can overwrite it.
            if (defaultCapHintText == null && TB_CapHint != null)
            {
                defaultCapHintText = TB_CapHint.Text;
            }
            // One capture sample is created for the lifetime of the panel, and every window switch
            // stops and restarts capture on this same instance.
            thisSample = new BasicSampleApplication();
            initProcessList();
            initImgSizeItems();
            // Runs after windowRender has been assigned, so the UpdateCloudApiGenerateButton call
            // inside it can reach the render panel.
            initRendererItems();


            return;
        }

        /// <summary>
        /// Rebuilds the renderer list in the current language. Index 0, 1 and 2 must stay in the
        /// order that CB_Renderer_SelectionChanged maps to keys, and the label costs 5, 18 and 10
        /// mirror the cost constants; selectedRenderer is also set directly to match index 0.
        /// </summary>
        private void initRendererItems()
        {
            CB_Renderer.Items.Clear();
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            string fastRender = isEn ? "Fast Render - 5 pts" : "快速渲染 - 5积分";
            string bananaProRender = isEn ? "Banana Pro - 18 pts" : "Banana Pro - 18积分";
            string flux2ProRender = isEn ? "Flux2 Pro - 10 pts" : "Flux2 Pro - 10积分";
            string[] items = { fastRender, bananaProRender, flux2ProRender};
            foreach (var item in items)
            {
                CB_Renderer.Items.Add(item);
            }
            CB_Renderer.SelectedIndex = 0;
            selectedRenderer = "fast";
            UpdateCloudApiGenerateButton();
        }

        /// <summary>
        /// Maps the selected index to a renderer key; any other index, such as -1 after the items
        /// are cleared, keeps the previous key. The generate button's cost text is refreshed either
        /// way.
        /// </summary>
        private void CB_Renderer_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CB_Renderer.SelectedIndex == 0)
            {
                selectedRenderer = "fast";
            }
            else if(CB_Renderer.SelectedIndex == 1)
            {
                selectedRenderer = "banana_pro";
            }
            else if (CB_Renderer.SelectedIndex == 2)
            {
                selectedRenderer = "flux2_pro";
            }
            UpdateCloudApiGenerateButton();
        }

        /// <summary>
        /// Only the first doInit calls this, so the four sizes are added once; index 2 is "960",
        /// which matches the shortside_text default.
        /// </summary>
        private void initImgSizeItems()
        {
            string[] imgSizeItems = { "512", "768", "960", "1024" };
            for (int i = 0; i < imgSizeItems.Length; i++)
            {
                CB_ShortEdgeSize.Items.Add(imgSizeItems[i]);
            }
            CB_ShortEdgeSize.SelectedIndex = 2;
            shortside_text = "960";
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Commits the adorner's rectangle. Widths of 5 preview units or less are ignored, so a
        /// plain click does not make a tiny crop. Otherwise the rectangle is converted to source
        /// coordinates, kept in lastRect, and the current preview is cropped and shown in the crop
        /// preview window. Every frame and fallback image also calls this, so the crop preview
        /// follows the live image.
        /// </summary>
        public void Img_Preview_MouseUp()
        {
            if (rectangleAdorner != null)
            {
                if (rectangleAdorner.rect.Width > 5)
                {
                    Rect realRect = TransformPreviewToReal(rectangleAdorner.AdornedElement, rectangleAdorner.rect);
                    lastRect = realRect;
                    var bs = CropBitmap(Img_Preview.Source as BitmapSource, realRect);
                    windowRender.updateCropPreviewWindow(bs);
                }
            }
        }

        /// <summary>
        /// The items are the strings added by initImgSizeItems; while nothing is selected, the last
        /// size is kept.
        /// </summary>
        private void CB_ShortEdgeSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CB_ShortEdgeSize.SelectedItem != null)
            {
                shortside_text = CB_ShortEdgeSize.SelectedItem.ToString();
            }
        }

        #endregion
        /// <summary>
        /// With IsKeepCapWindow set and no force flag, nothing is released and capture keeps
        /// running. Otherwise capture stops, the worker is told to leave its loop after its current
        /// pass, its reference is dropped, and the watchdog stops; the refresh and auto-run timers
        /// are not touched here.
        /// </summary>
        public void Dispose(bool isForceDispose = false)
        {
            // 面板常驻时不执行释放
            if (Config.get().IsKeepCapWindow && !isForceDispose)
            {
                return;
            }
            StopHwndCapture();
            isTexture2DWorkerExit = true;
            texture2DWorker = null;
            if (capTimer != null && capTimer.IsEnabled)
            {
                capTimer?.Stop();
            }
        }

        /// <summary>
        /// Stops the capture session, disposes queued textures, hides the adorner and cancels the
        /// watchdog. The worker thread, the refresh timer and captureSessionId are left unchanged.
        /// </summary>
        public void StopHwndCapture()
        {
            //只会释放一部分
            thisSample?.StopCapture();
            ClearTexture2DQueue();
            if (rectangleAdorner != null)
            {
                rectangleAdorner.Visibility = Visibility.Hidden;
            }
            if (capTimer != null && capTimer.IsEnabled)
            {
                capTimer?.Stop();
            }
        }

        /// <summary>
        /// Arms a one-shot watchdog for hwnd and resets the per-attempt frame state. The timer and
        /// its Tick handler are created once and reused; the handler reads captureAttemptHwnd and
        /// captureSessionId when it fires, not when it was armed.
        /// </summary>
        private void StartCaptureTimeoutCheck(IntPtr hwnd)
        {
            captureAttemptHwnd = hwnd;
            hasFrameArrived = false;
            lastWgcFrameUtc = DateTime.MinValue;
            if (capTimer == null)
            {
                capTimer = new DispatcherTimer();
                capTimer.Tick += (s, e) =>
                {
                    // Stopping first makes each arming fire at most once.
                    capTimer.Stop();
                    //若本次捕获已收到帧数据,不做任何提示动作
                    if (hasFrameArrived)
                    {
                        return;
                    }
                    bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                    // Session and window are copied before leaving the UI thread, so the result
                    // can be matched against the current attempt when it comes back.
                    int sessionId = captureSessionId;
                    var targetHwnd = captureAttemptHwnd;
                    Task.Run(() =>
                    {
                        // The fallback runs on a pool thread because it may call PrintWindow, wait
                        // 120 ms and block on the dispatcher to hide the main window.
                        var fallback = TryCaptureWindowFallback(targetHwnd);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Drops the result if the user switched windows since the watchdog
                            // fired or if a real frame arrived while the fallback was running.
                            if (sessionId != captureSessionId || hasFrameArrived)
                            {
                                return;
                            }

                            // A fallback image is handled like a frame: the hint is hidden, the
                            // preview is replaced, the switch flag is cleared and the crop preview
                            // is refreshed.
                            if (fallback != null)
                            {
                                SetCapHint(null, false);
                                Img_Preview.Source = fallback;
                                OnWindowCaptureFrameArrived(fallback);
                                Img_Preview_MouseUp();
                                return;
                            }
                            //窗口受系统 DisplayAffinity 保护时明确提示
                            uint affinity;
                            // No image could be taken; a display-affinity exclusion gets its own
                            // message, and every other cause gets the generic
                            // restore-or-choose-another hint.
                            if (WindowEnumHelper.IsCaptureExcludedByDisplayAffinity(targetHwnd, out affinity))
                            {
                                SetCapHint(isEnglish ? "This window is protected by the system and cannot be captured." : "该窗口受系统保护，无法捕获。", true);
                                return;
                            }
                            SetCapHint(isEnglish ? "Failed to capture this window. Try restoring it or choose another window." : "窗口捕获失败，可能被系统限制或处于最小化/休眠状态，请先恢复窗口再试。", true);
                        });
                    });
                };
            }
            
            capTimer.Stop();
            capTimer.Interval = TimeSpan.FromMilliseconds(CaptureFrameTimeoutMs);
            capTimer.Start();
        }
            
        /// <summary>
        /// Rejects invalid, cloaked or display-affinity-protected windows with a hint and leaves
        /// the current capture untouched. Otherwise it clears the preview, shows the switching
        /// hint, resets crop state and starts capture. lastRect is cleared before capture starts,
        /// so the new window's first frames are not cropped with the old rectangle.
        /// </summary>
        private void TBL_ProcessName_Click(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement msender = (FrameworkElement)sender;
            this.curProcessItem = msender.DataContext as ProcessItem;
            if (this.curProcessItem == null)
            {
                return;
            }
            var _ = this.curProcessItem.MainWindowHandle;
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            //候选窗口已消失/已销毁时拦截明确提示,不发起捕获
            if (!WindowEnumHelper.IsWindowValidForCapture(curProcessItem.MainWindowHandle)
                || WindowEnumHelper.IsWindowCloaked(curProcessItem.MainWindowHandle))
            {
                SetCapHint(isEnglish ? "Window not available for capture. Try refreshing the list." : "窗口不可捕获，请刷新列表重试。", true);
                return;
            }
            //不可捕获窗口优先明确提示，不发起会话级捕获
            uint affinity;
            if (WindowEnumHelper.IsCaptureExcludedByDisplayAffinity(curProcessItem.MainWindowHandle, out affinity))
            {
                SetCapHint(isEnglish ? "This window is protected by the system and cannot be captured." : "该窗口受系统保护，无法捕获。", true);
                return;
            }
            // With no source, refreshCroppedBitmap and Img_Preview_MouseUp have nothing to crop
            // until the new window's first image arrives.
            Img_Preview.Source = null;
            // 切换窗口时先显示明确提示，降低白屏时的误判
            SetCapHint(isEnglish ? "Switching window..." : "正在切换窗口...", true);
            PrepareForWindowSwitch();
            if (!hasDrawnRect)
            {
                B_DrawRectHint.Visibility = Visibility.Visible;
            }
            tryStartHwndCapture();
        }

        /// <summary>
        /// Restarts capture for curProcessItem. If the worker was told to exit or its thread has
        /// ended, that state is reset so the next frame starts a fresh worker. Any running session
        /// stops, a drawn adorner is shown again, and capture starts if a window is remembered;
        /// with none, it only stops. Any exception becomes a capture hint instead of propagating.
        /// </summary>
        public void tryStartHwndCapture()
        {
            try
            {
                if (isTexture2DWorkerExit ||(texture2DWorker != null && !texture2DWorker.IsAlive))
                {
                    isTexture2DWorkerExit = false;
                    texture2DWorker = null;
                }
                StopHwndCapture();
                if (rectangleAdorner != null && hasDrawnRect)
                {
                    rectangleAdorner.Visibility = Visibility.Visible;
                }
                if (curProcessItem != null)
                {
                    var _ = this.curProcessItem.MainWindowHandle;
                    if (!hasDrawnRect)
                    {
                        B_DrawRectHint.Visibility = Visibility.Visible;
                    }

                    StartHwndCapture(curProcessItem.MainWindowHandle);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("StartHwndCapture error: " + ex.Message);
                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                SetCapHint(isEnglish ? "Could not capture the given window." : "无法捕获该窗口，请尝试切换或恢复窗口。", true);
            }
            return;
        }

        #region Methods

        /// <summary>
        /// Enumerates process windows on a pool thread, then replaces ProcessList on the UI thread
        /// through BeginInvoke. The collection is swapped whole, not merged, and curProcessItem
        /// keeps pointing at the entry from the earlier list.
        /// </summary>
        private void initProcessList()
        {
            Task.Run(() =>
            {
                List<ProcessItem> dataItems = AIDesktopTools.Utils.ProcessUtils.getMainWindowPrecess();
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.ProcessList = new ObservableCollection<ProcessItem>(dataItems);
                }));
            });
        }

        /// <summary>
        /// Does anything only when CreateItemForWindow returns non-null: it bumps the session, arms
        /// the watchdog, starts capture with a frame callback and nudges the window to repaint. On
        /// null, no session starts and the hint that is showing stays.
        /// </summary>
        private void StartHwndCapture(IntPtr hwnd)
        {
            var path = CaptureHelper.CreateItemForWindow(hwnd);
            if (path != null)
            {
                // Interlocked.Increment publishes the new id to the other threads, and the
                // returned value becomes this session's id in the closures below.
                int sessionId = Interlocked.Increment(ref captureSessionId);
                // 启动捕获超时倒计时，400ms内无帧则尝试兜底截图
                StartCaptureTimeoutCheck(hwnd);
                // Frame callback from the capture sample. A texture from an older session is
                // disposed here and goes no further, because nothing else holds it.
                Action<SharpDX.Direct3D11.Texture2D> au = (SharpDX.Direct3D11.Texture2D texture2D) =>
                {
                    if (sessionId != captureSessionId)
                    {
                        texture2D?.Dispose();
                        return;
                    }

                    // Conversion happens on the worker thread; the resulting bitmap is applied on
                    // the UI thread through a synchronous Dispatcher.Invoke.
                    Texture2D2BitmapSource(texture2D, (System.Windows.Media.Imaging.BitmapSource bitmapSource) =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Checked again because the user may have switched windows while the
                            // texture was being converted.
                            if (sessionId != captureSessionId)
                            {
                                return;
                            }
                            // A delivered frame ends the watchdog and the stale state:
                            // lastWgcFrameUtc holds off polling for the next 1500 ms.
                            hasFrameArrived = true;
                            lastWgcFrameUtc = DateTime.UtcNow;
                            if (capTimer != null && capTimer.IsEnabled)
                            {
                                capTimer.Stop();
                            }
                            SetCapHint(null, false);
                            Img_Preview.Source = bitmapSource;
                            OnWindowCaptureFrameArrived(bitmapSource);
                            Img_Preview_MouseUp();
                            // 不截屏幕的情况下要讲当前图像处理一下赋值给windowrender的神经图
                            if (lastRect.Width > 0)
                            {
                                // Keeps croppedBitmap current for each frame while a crop exists;
                                // a failed crop is only logged, so later frames still update it.
                                try
                                {
                                    windowRender.croppedBitmap = CropBitmap(bitmapSource, lastRect);
                                }
                                catch (Exception cropEx)
                                {
                                    Trace.WriteLine("frame handler CropBitmap error: " + cropEx.Message);
                                }
                            }
                        });
                    });
                };
                thisSample.StartCaptureFromItem(path, au);
                thisSample.capture.chkFreq = 1000;
                // Asks the target to repaint at once, so the new session has fresh content to
                // deliver.
                ForceWindowRedraw(hwnd);
            }
        }


        /// <summary>
        /// Under the lock, every older queued texture is disposed before the new one is queued, so
        /// when frames arrive faster than conversion only the newest survives. The worker is
        /// started here on the first frame or after the previous one ended.
        /// </summary>
        private void Texture2D2BitmapSource(SharpDX.Direct3D11.Texture2D t2D, System.Action<System.Windows.Media.Imaging.BitmapSource> action)
        {
            // 丢弃未处理的旧帧，只保留最新一帧
            lock (texture2DQueueLock)
            {
                while (texture2DQueue.Count > 0)
                {
                    try
                    {
                        texture2DQueue.Dequeue()?.Dispose();
                    }
                    catch
                    {
                    }
                }
                texture2DQueue.Enqueue(t2D);
            }
            //从playground复制过来解决冻结
            if (texture2DWorker != null && !texture2DWorker.IsAlive)
            {
                // A worker whose loop has ended, for example after the exit flag was seen, is
                // dropped so a new one starts below.
                texture2DWorker = null;
            }

            if (texture2DWorker == null)
            {
                texture2DWorker = new Thread(() =>
                {
                    // Polls the queue, sleeping 200 ms when it is empty and 100 ms after each
                    // frame, so at most about ten conversions per second happen, plus the
                    // conversion time.
                    while (!isTexture2DWorkerExit)
                    {
                        Texture2D texture2D = null;
                        lock (texture2DQueueLock)
                        {
                            // Dequeued under the same lock the producer uses to drain and enqueue,
                            // so a texture is never disposed by one side while the other takes it.
                            if (texture2DQueue.Count > 0)
                            {
                                texture2D = texture2DQueue.Dequeue();
                            }
                        }
                        if (texture2D == null)
                        {
                            Thread.Sleep(200);
                            continue;
                        }
                        try
                        {
                            System.Windows.Media.Imaging.BitmapSource bitmapSource = null;
                            var desc = texture2D.Description;
                            // A Bitmap built from width and height alone uses 32 bits per pixel,
                            // which matches the width × 4 bytes copied per row below.
                            var bitmap = new FormsDrawing.Bitmap(desc.Width, desc.Height);
                            var boundsRect = new FormsDrawing.Rectangle(0, 0, desc.Width, desc.Height);
                            FormsImaging.BitmapData mapDest = bitmap.LockBits(boundsRect, FormsImaging.ImageLockMode.WriteOnly, bitmap.PixelFormat);
                            var ptrDest = mapDest.Scan0;
                            using (SharpDX.DXGI.Surface surface2D = texture2D.QueryInterface<SharpDX.DXGI.Surface>())
                            {
                                var map = surface2D.Map(SharpDX.DXGI.MapFlags.Read, out var stream);
                                var ptrSource = map.DataPointer;
                                var nop = (int)(stream.Length / map.Pitch);
                                var nop2 = surface2D.Description;
                                // Copied row by row because the mapped surface pitch and the
                                // bitmap stride can each be wider than width × 4 through padding,
                                // so each pointer advances by its own step. For width 1000, 4000
                                // bytes are copied per row while the source moves by map.Pitch and
                                // the destination by Stride.
                                for (int i = 0; i < desc.Height; i++)
                                {
                                    SharpDX.Utilities.CopyMemory(ptrDest, ptrSource, desc.Width * 4);
                                    ptrSource = IntPtr.Add(ptrSource, map.Pitch);
                                    ptrDest = IntPtr.Add(ptrDest, mapDest.Stride);
                                }
                                // The surface is unmapped and the bitmap unlocked before
                                // conversion; the worker then disposes the stream, the bitmap and
                                // the dequeued texture, which it owns from that point on.
                                surface2D.Unmap();
                                bitmap.UnlockBits(mapDest);
                                bitmapSource = ImageUtils.Bitmap2BitmapSource(bitmap);

                                stream.Dispose();
                                bitmap.Dispose();
                                texture2D.Dispose();
                                action?.Invoke(bitmapSource);

                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed conversion is only logged and its texture disposed; the
                            // loop goes on with the next frame.
                            Trace.WriteLine("Texture2D2BitmapSource error: " + ex.Message);
                            try
                            {
                                texture2D?.Dispose();
                            }
                            catch
                            {
                        
                            }
                        }
                        Thread.Sleep(100);
                    }
                });
                texture2DWorker.Start();
            }
        }

        /// <summary>
        /// Drains and disposes every pending texture; disposal errors are swallowed so one bad
        /// texture does not stop the drain.
        /// </summary>
        private void ClearTexture2DQueue()
        {
            lock (texture2DQueueLock)
            {
                while (texture2DQueue.Count > 0)
                {
                    try
                    {
                        texture2DQueue.Dequeue()?.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Null or empty text restores the default hint taken from the XAML; isVisible false
        /// collapses the block. Does nothing until TB_CapHint exists.
        /// </summary>
        private void SetCapHint(string text, bool isVisible = true)
        {
            if (TB_CapHint == null)
            {
                return;
            }
            if (defaultCapHintText == null)
            {
                defaultCapHintText = TB_CapHint.Text;
            }
            TB_CapHint.Text = string.IsNullOrEmpty(text) ? (defaultCapHintText ?? "") : text;
            TB_CapHint.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Marks a switch in progress, which pauses polling until the first image arrives, then
        /// hides and zeroes the adorner and forgets lastRect. No crop is applied until the user
        /// draws again.
        /// </summary>
        private void PrepareForWindowSwitch()
        {
            isSwitchingCapture = true;
            if (rectangleAdorner != null)
            {
                rectangleAdorner.rect = default(Rect);
                rectangleAdorner.Visibility = Visibility.Hidden;
            }
            hasDrawnRect = false;
            lastRect = default(Rect);
        }

        /// <summary>
        /// Only the first image after a switch does anything here, by clearing isSwitchingCapture;
        /// later calls find it false and return.
        /// </summary>
        private void OnWindowCaptureFrameArrived(System.Windows.Media.Imaging.BitmapSource bitmapSource)
        {
            if (!isSwitchingCapture)
            {
                return;
            }
            isSwitchingCapture = false;
        }

        /// <summary>
        /// Called by the watchdog off the UI thread. Window bounds are clipped to the virtual
        /// screen, and PrintWindow paints into a bitmap of that size. The screen copy is tried only
        /// under the condition below, with the main window hidden meanwhile. Any failure gives
        /// null.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource TryCaptureWindowFallback(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return null;
            }

            RECT bounds;
            if (!TryGetWindowBounds(hwnd, out bounds))
            {
                return null;
            }
            // The virtual screen spans every monitor. For example, bounds from -30 to 800 on a
            // virtual screen that starts at 0 give left 0 and width 800.
            int vLeft = (int)SystemParameters.VirtualScreenLeft;
            int vTop = (int)SystemParameters.VirtualScreenTop;
            int vRight = vLeft + (int)SystemParameters.VirtualScreenWidth;
            int vBottom = vTop + (int)SystemParameters.VirtualScreenHeight;
            int left = Math.Max(bounds.Left, vLeft);
            int top = Math.Max(bounds.Top, vTop);
            int right = Math.Min(bounds.Right, vRight);
            int bottom = Math.Min(bounds.Bottom, vBottom);
            int width = right - left;
            int height = bottom - top;
            // A window that lies entirely off-screen or has no size yields no image.
            if (width <= 0 || height <= 0)
            {
                return null;
            }
            try
            {
                using (var bmp = new FormsDrawing.Bitmap(width, height, FormsImaging.PixelFormat.Format32bppArgb))
                {
                    using (var g = FormsDrawing.Graphics.FromImage(bmp))
                    {
                        IntPtr hdc = g.GetHdc();
                        bool printOk = PrintWindow(hwnd, hdc, 2);
                        g.ReleaseHdc(hdc);
                        // PrintWindow失败才进行屏幕复制兜底，避免与工具窗口重叠导致内容串入
                        if (!printOk && !IsIconic(hwnd))
                        {
                            bool wasHidden = false;
                            Window main = null;
                            try
                            {
                                // Only one screen copy runs at a time; a second concurrent caller
                                // gives up with null.
                                if (Interlocked.Exchange(ref isFallbackCapturing, 1) == 1)
                                {
                                    return null;
                                }
                                // 发生重叠时暂时隐藏我们自己的UI窗口，强制读取截图时的窗口区域画面
                                main = windowRender?.mainWindow;
                                if (main != null)
                                {
                                    wasHidden = Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (main.Visibility == Visibility.Visible)
                                        {
                                            main.Hide();
                                            return true;
                                        }
                                        return false;
                                    });
                                    // The 120 ms pause gives the desktop time to repaint the
                                    // uncovered area before its pixels are copied.
                                    System.Threading.Thread.Sleep(120);
                                }
                                // Copies screen pixels from the clipped top-left corner to the
                                // bitmap origin; CaptureBlt includes layered windows in the copy.
                                g.CopyFromScreen(left, top, 0, 0, new FormsDrawing.Size(width, height), FormsDrawing.CopyPixelOperation.SourceCopy | FormsDrawing.CopyPixelOperation.CaptureBlt);
                                printOk = true;
                            }
                            catch
                            {
                            }
                            finally
                            {
                                // Runs even if the copy threw, so the main window always comes
                                // back and the flag returns to 0.
                                try
                                {
                                    if (wasHidden && main != null)
                                    {
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            if (!main.IsVisible)
                                            {
                                                main.Show();
                                            }
                                        });
                                    }
                                }
                                catch
                                {
                                }
                                Interlocked.Exchange(ref isFallbackCapturing, 0);
                            }
                        }

                        if (!printOk)
                        {
                            return null;
                        }
                        return ImageUtils.Bitmap2BitmapSource(bmp);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Ignores a zero handle and swallows errors, because the repaint is only a nudge toward
        /// fresh content.
        /// </summary>
        private void ForceWindowRedraw(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            try
            {
                RedrawWindow(hwnd, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers the DWM extended frame bounds, which leave out the invisible resize border that
        /// GetWindowRect includes. It falls back to GetWindowRect when the DWM call returns a
        /// nonzero HRESULT or throws, and then returns that call's result.
        /// </summary>
        private bool TryGetWindowBounds(IntPtr hwnd, out RECT rect)
        {
            rect = default(RECT);
            try
            {
                int hr = DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out rect, Marshal.SizeOf(typeof(RECT)));
                if (hr == 0)
                {
                    return true;
                }
            }
            catch
            {
            }
            return GetWindowRect(hwnd, out rect);
        }
        #endregion

        #region Rect Adorner
        /// <summary>
        /// While the left button is held, the rectangle is rebuilt from startPoint to the current
        /// position; Rect normalizes the corners, so dragging up or left also works. The adorner
        /// receives scale_text with each update.
        /// </summary>
        private void Img_Preview_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && rectangleAdorner != null)
            {
                Point endPoint = e.GetPosition(this.Img_Preview);
                rectAdornerUpdateData = rectangleAdorner.Update(new Rect(startPoint, endPoint), scale_text);
            }
        }

        /// <summary>
        /// Each press starts a new rectangle: the hint is hidden, the panel is marked as drawn, any
        /// previous adorner is removed, and a zero-size adorner is placed at the press point with
        /// Img_Preview_MouseUp as its callback.
        /// </summary>
        private void Img_Preview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Image img_preview = (Image)sender;
            B_DrawRectHint.Visibility = Visibility.Hidden;
            hasDrawnRect = true;
            RemoveRectangleAdorner();
            startPoint = e.GetPosition(img_preview);

            rectangleAdorner = new RectangleAdorner(Img_Preview, new Rect(startPoint, startPoint), Brushes.Transparent, new Pen(Brushes.Red, 2), new Action(Img_Preview_MouseUp));
            AdornerLayer layer = AdornerLayer.GetAdornerLayer(Img_Preview);
            layer.Add(rectangleAdorner);
        }

        /// <summary>
        /// The first release after drawing makes the adorner editable and commits the crop;
        /// releases on an already editable adorner do nothing here.
        /// </summary>
        private void Img_Preview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (rectangleAdorner != null && rectangleAdorner.IsEditable == false)
            {
                rectangleAdorner.SetEditable(true);
                Img_Preview_MouseUp();
            }
        }

        /// <summary>
        /// Detaches the adorner when a layer exists and always forgets it, so the next press builds
        /// a fresh one.
        /// </summary>
        private void RemoveRectangleAdorner()
        {
            if (rectangleAdorner != null)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(Img_Preview);
                if (layer != null)
                {
                    layer.Remove(rectangleAdorner);
                }
                rectangleAdorner = null;
            }
        }
        /// <summary>
        /// 渲染坐标转化为图片坐标
        /// </summary>
        /// <param name="element"></param>
        /// <param name="previewRect"></param>
        /// <returns></returns>
        private Rect TransformPreviewToReal(UIElement element, Rect previewRect)
        {
            // Maps a rectangle in rendered preview units to source-image units: each edge is
            // scaled by the DPI factor and divided by the ratio of rendered size to source size. A
            // null or empty source returns the rectangle unchanged.
            if (element is Image img && img.Source != null && img.Source.Width > 0 && img.Source.Height > 0)
            {
                // Example: the image is rendered 480 wide with a 1920 wide source, so scale_x is
                // 0.25; with Config.dpiM11 1.5, a left edge of 100 maps to 100 × 1.5 / 0.25 = 600,
                // and a width of 50 maps to 300.
                double scale_x = element.RenderSize.Width / img.Source.Width;
                double scale_y = element.RenderSize.Height / img.Source.Height;
                // The corners are transformed into this control's space only to build a rectangle;
                // X and Y are then recomputed from previewRect, and only the transformed width and
                // height are scaled.
                GeneralTransform generalTransform = element.TransformToAncestor(this);
                Point tip = generalTransform.Transform(previewRect.TopLeft);
                Point rip = generalTransform.Transform(previewRect.BottomRight);
                
                Rect realCorpReact = new Rect(tip, rip);
                // The DPI values are multipliers, so 96 × m / 96 leaves dpiScaleX equal to
                // Config.dpiM11 and dpiScaleY equal to Config.dpiM22.
                double dpiM11 = 96.0;
                dpiM11 = 96.0 * Config.dpiM11;
                double dpiM22 = 96.0 * Config.dpiM22;
                double dpiScaleX = dpiM11 / 96;
                double dpiScaleY = dpiM22 / 96;
                realCorpReact.X = (previewRect.Left * dpiScaleX) / scale_x;
                realCorpReact.Y = (previewRect.Top * dpiScaleY) / scale_y;
                realCorpReact.Width *= dpiScaleX / scale_x;
                realCorpReact.Height *= dpiScaleY / scale_y;
                Trace.WriteLine($"dpiScaleX:{dpiScaleX}，dpiScaleY:{dpiScaleY}");
                return realCorpReact;
            }
            return previewRect;
        }

        /// <summary>
        /// Crops the source to cropRect and resizes it so its short edge equals shortside_text. The
        /// final size is also pushed to the pro-mode panel when one exists. A null source returns
        /// null.
        /// </summary>
        private BitmapSource CropBitmap(BitmapSource source, Rect cropRect)
        {
            if (source == null) return null;
            //计算给神经网络用的bitmap
            int cropX = Convert.ToInt32(cropRect.X);
            int cropY = Convert.ToInt32(cropRect.Y);
            int cropW = Convert.ToInt32(cropRect.Width);
            int cropH = Convert.ToInt32(cropRect.Height);
            // Clamping keeps the crop inside the image: with a source 1920 wide, an X of 1800 and
            // a width of 300 give a width of 1920 − 1800 = 120.
            cropX = Math.Max(0, Math.Min(cropX, source.PixelWidth));
            cropY = Math.Max(0, Math.Min(cropY, source.PixelHeight));
            cropW = Math.Min(source.PixelWidth - cropX, cropW);
            cropH = Math.Min(source.PixelHeight - cropY, cropH);
            CroppedBitmap croppedBitmap = new CroppedBitmap(source, new Int32Rect(cropX, cropY, cropW, cropH));

            int shortValue = int.Parse(shortside_text);
            double param;
            // In ratio mode the target orientation comes from the ratio, not the crop. With
            // "16:9", a 400×300 crop gives param 960 / 300 = 3.2 and a target of 1280×960. With
            // "1:1", the target is 960×960 whatever the crop shape.
            if (!scale_text.ToLower().Equals("free"))  //如果不自由就比例裁剪防抖，如果自由就默认流向缩放
            {
                // scale_text must be two numbers around a colon; anything else throws here, and
                // the callers that wrap CropBitmap in try only log it.
                string[] w_h = scale_text.Split(':');
                double w = double.Parse(w_h[0]);
                double h = double.Parse(w_h[1]);
                if (w > h)
                {

                    param = shortValue / (double)cropH;
                    cropH = shortValue;
                    cropW = (int)(cropW * param);
                }
                else if (w < h)
                {
                    param = shortValue / (double)cropW;
                    cropW = shortValue;
                    cropH = (int)(cropH * param);
                }
                else
                {
                    cropW = cropH = shortValue;
                }


            }
            else
            {
                //计算裁剪后的图像原始尺寸
                if (cropW > cropH)
                {
                    // In free mode the longer side of the crop is scaled: a 300×500 crop gives
                    // param 960 / 300 = 3.2 and a target of 960×1600, and a square crop becomes
                    // 960×960.
                    param = shortValue / (double)cropH;
                    cropH = shortValue;
                    cropW = (int)(cropW * param);
                }
                else if (cropH > cropW)
                {
                    param = shortValue / (double)cropW;
                    cropW = shortValue;
                    cropH = (int)(cropH * param);
                }
                else
                {
                    cropW = cropH = shortValue;
                }
            }

            // The crop is resized to the computed target, and the same width and height are sent
            // to the pro-mode panel so its size settings match this image.
            croppedBitmap = ImageUtils.ResizeCroppedBitmap(croppedBitmap, cropW, cropH);
            if (this.windowRender.C_WR_MainPanel?.C_WR_SDWebUI_ProMode != null)
            {
                this.windowRender.C_WR_MainPanel.C_WR_SDWebUI_ProMode.setSize(cropW, cropH);
            }
            return croppedBitmap;
        }
        #endregion

        /// <summary>
        /// Subscribes to the message broadcaster each time the control loads; the handler below
        /// does nothing.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            AIDesktopTools.Extends.MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        private void B_CloudAPI_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SetAPIMode(true);
        }

        private void B_LocalAPI_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SetAPIMode(false);
        }

        /// <summary>
        /// Sets isCloudAPI and swaps the toggle styling. Cloud mode shows the renderer row and the
        /// cloud reference-image rows, with the upload area only when its toggle is on. Local mode
        /// shows the address, connect and local reference sections. The cost text is refreshed in
        /// both modes.
        /// </summary>
        private void SetAPIMode(bool cloud)
        {
            isCloudAPI = cloud;
            if (cloud)
            {
                B_CloudAPI.Background = ToggleSelectedBrush;
                TB_CloudAPI.Foreground = Brushes.White;
                B_LocalAPI.Background = Brushes.Transparent;
                TB_LocalAPI.Foreground = (Brush)FindResource("SCB_1");
                G_RendererRow.Visibility = Visibility.Visible;
                G_RefImageToggleRow.Visibility = Visibility.Visible;
                G_RefImageUpload.Visibility = TOB_EnableRefImage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
                G_LocalAddressRow.Visibility = Visibility.Collapsed;
                G_LocalConnectRow.Visibility = Visibility.Collapsed;
                G_LocalRefImageSection.Visibility = Visibility.Collapsed;
            }
            else
            {
                B_LocalAPI.Background = ToggleSelectedBrush;
                TB_LocalAPI.Foreground = Brushes.White;
                B_CloudAPI.Background = Brushes.Transparent;
                TB_CloudAPI.Foreground = (Brush)FindResource("SCB_1");
                G_RendererRow.Visibility = Visibility.Collapsed;
                G_RefImageToggleRow.Visibility = Visibility.Collapsed;
                G_RefImageUpload.Visibility = Visibility.Collapsed;
                G_LocalAddressRow.Visibility = Visibility.Visible;
                G_LocalRefImageSection.Visibility = Visibility.Visible;
                G_LocalConnectRow.Visibility = Visibility.Visible;
            }
            UpdateCloudApiGenerateButton();
        }

        /// <summary>
        /// "banana_pro" gives 18 and "flux2_pro" gives 10; "fast" and any unknown key fall back to
        /// 5.
        /// </summary>
        private int GetCloudApiRenderCost()
        {
            if (selectedRenderer == "banana_pro")
            {
                return CloudBananaProRenderCost;
            }
            if (selectedRenderer == "flux2_pro")
            {
                return CloudFlux2ProRenderCost;
            }
            return CloudFastRenderCost;
        }

        /// <summary>
        /// Does nothing before doInit supplies windowRender; local mode always shows a cost of 0.
        /// </summary>
        private void UpdateCloudApiGenerateButton()
        {
            if (windowRender == null)
            {
                return;
            }
            if (isCloudAPI)
            {
                windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(GetCloudApiRenderCost()));
            }
            else
            {
                //本地api目前没有设置积分
                windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(0));
            }
        }

        /// <summary>
        /// Set while a probe is in flight, so further clicks are ignored until it finishes.
        /// </summary>
        private bool isLocalConnecting;
        public bool isLocalConnected;
        /// <summary>
        /// When already connected, a click only marks the panel disconnected and sends no request.
        /// Otherwise, unless a probe is running or the address is blank, it probes the server and
        /// marks the result.
        /// </summary>
        private void B_ConnectLocal_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isLocalConnected)
            {
                setLocalConnectState(false);
            }
            else
            {
                if (isLocalConnecting)
                {
                    return;
                }
                var addr = localAddress?.Trim();
                if (string.IsNullOrEmpty(addr))
                {
                    return;
                }
                // A trailing slash is added so the stored target always ends with one.
                if (!addr.EndsWith("/"))
                {
                    addr = addr + "/";
                }

                isLocalConnecting = true;
                setLocalConnectingState();
                var targetUrl = addr;
                // Probes on a pool thread with a 30 s timeout. Success needs a 2xx response whose
                // JSON has a "system" object containing at least one of ram_total, ram_used or os.
                // Non-JSON content, a missing object or a network error all count as failure, and
                // the errors are logged.
                Task.Run(async () =>
                {
                    bool success = false;
                    try
                    {
                        using (var client = new HttpClient())
                        {
                            client.Timeout = TimeSpan.FromSeconds(30);
                            var statsUrl = targetUrl.TrimEnd('/') + "/system_stats";
                            var response = await client.GetAsync(statsUrl);
                            if (response.IsSuccessStatusCode)
                            {
                                var content = await response.Content.ReadAsStringAsync();
                                try
                                {
                                    var root = JObject.Parse(content);
                                    success = root["system"] is JObject sys &&
                                        (sys["ram_total"] != null || sys["ram_used"] != null || sys["os"] != null);
                                }
                                catch
                                {
                                    success = false;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Local API connection failed: " + ex.Message);
                        success = false;
                    }
                    // Returns to the UI thread for the button update and clears the in-flight flag
                    // in both outcomes.
                    SysUtils.RunOnMain(() =>
                    {
                        isLocalConnecting = false;
                        if (success)
                        {
                            setLocalConnectState(true);
                        }
                        else
                        {
                            setLocalConnectFailedState();
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Connected shows a gradient background with the connected text; disconnected restores the
        /// outlined button. The text comes from resource keys, which FindResource needs to find or
        /// it throws.
        /// </summary>
        private void setLocalConnectState(bool connected)
        {
            isLocalConnected = connected;
            if (connected)
            {
                B_ConnectLocal.Background = Brushes.Transparent;
                B_ConnectLocal.BorderThickness = new Thickness(0);
                LinearGradientBrush lgb = new LinearGradientBrush();
                lgb.StartPoint = new System.Windows.Point(0, 0.5);
                lgb.EndPoint = new System.Windows.Point(1, 0.5);
                lgb.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#8B5CF6"), 0));
                lgb.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#025ee5"), 1));
                B_ConnectLocal.Background = lgb;
                TB_ConnectLocal.Foreground = Brushes.White;
                TB_ConnectLocal.Text = (string)FindResource("Render_LocalAPIConnected");
            }
            else
            {
                B_ConnectLocal.Background = Brushes.White;
                B_ConnectLocal.BorderThickness = new Thickness(1);
                TB_ConnectLocal.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#025ee5"));
                TB_ConnectLocal.Text = (string)FindResource("Render_StartLocalAPI");
            }
        }

        /// <summary>
        /// Only restyles the button; isLocalConnected keeps its previous value until the probe
        /// finishes.
        /// </summary>
        private void setLocalConnectingState()
        {
            B_ConnectLocal.Background = Brushes.LightGray;
            B_ConnectLocal.BorderThickness = new Thickness(0);
            TB_ConnectLocal.Foreground = Brushes.White;
            TB_ConnectLocal.Text = (string)FindResource("Render_LocalAPIConnecting");
        }

        /// <summary>
        /// Marks the panel disconnected and shows the failure text in error styling.
        /// </summary>
        private void setLocalConnectFailedState()
        {
            isLocalConnected = false;
            B_ConnectLocal.Background = Brushes.White;
            B_ConnectLocal.BorderThickness = new Thickness(1);
            TB_ConnectLocal.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e53e3e"));
            TB_ConnectLocal.Text = (string)FindResource("Render_LocalAPIFailed");
        }

        /// <summary>
        /// Asks windowRender to toggle its window status with a null argument and always reports
        /// true.
        /// </summary>
        public bool handleSaveEvent()
        {
            this.windowRender.toggleColWindowStatus(null);
            return true;
        }

        /// <summary>
        /// Keeps localAddress equal to the textbox after every edit; the connect button reads the
        /// field, not the textbox.
        /// </summary>
        private void TB_LocalAddress_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            localAddress = TB_LocalAddress.Text;
        }

        // 此方法将接收由 MsgBroadcaster.OnMessageReceived 发送的消息。
        private void MsgBroadcaster_MsgReceived(object sender, AIDesktopTools.Extends.MsgBroadcaster.MsgEventArgs e)
        {
        }
        // 选中的渲染器
        public string selectedRenderer = "fast";
        // 本地API地址
        public string localAddress = "http://127.0.0.1:8188/";
        // 参考图路径
        public string refImagePath = "";

        /// <summary>
        /// Both modes share the single refImagePath; only the toggle that is read depends on the
        /// mode.
        /// </summary>
        public bool IsRefImageEnabled => isCloudAPI
            ? TOB_EnableRefImage?.IsChecked == true
            : TOB_LocalEnableRefImage?.IsChecked == true;

        /// <summary>
        /// Shows or hides the cloud upload area to match the toggle; the guard covers a click that
        /// comes before the named element exists.
        /// </summary>
        private void TOB_EnableRefImage_Click(object sender, RoutedEventArgs e)
        {
            if (G_RefImageUpload == null) return;
            G_RefImageUpload.Visibility = TOB_EnableRefImage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Same as the cloud toggle, but for the local upload area.
        /// </summary>
        private void TOB_LocalEnableRefImage_Click(object sender, RoutedEventArgs e)
        {
            if (G_LocalRefImageUpload == null) return;
            G_LocalRefImageUpload.Visibility = TOB_LocalEnableRefImage.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Turning auto-run on disables continuous mode, creates the 2 s timer once, makes sure the
        /// refresh timer runs, starts the timer, refreshes the crop and generates once right away,
        /// so the first result does not wait a tick. Turning it off stops only the auto-run timer.
        /// The run button is restyled in both cases.
        /// </summary>
        private void TOB_AutoRun_Click(object sender, RoutedEventArgs e)
        {
            if (TOB_AutoRun?.IsChecked == true)
            {
                windowRender?.disableContinuousMode();
                if (autoRunTimer == null)
                {
                    autoRunTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromSeconds(AutoRunIntervalSeconds)
                    };
                    autoRunTimer.Tick += (ss, ee) =>
                    {
                        windowRender?.triggerWindowRenderGenerate();
                    };
                }
                startCaptureRefreshTimer();
                autoRunTimer.Start();
                refreshCroppedBitmap();
                windowRender?.triggerWindowRenderGenerate();
            }
            else
            {
                autoRunTimer?.Stop();
            }
            windowRender?.updateBtnRunStyle();
        }

        /// <summary>
        /// Setting IsChecked in code does not raise Click, so the timer has to be stopped here
        /// explicitly.
        /// </summary>
        public void disableAutoRun()
        {
            if (TOB_AutoRun == null || TOB_AutoRun.IsChecked != true)
            {
                return;
            }
            TOB_AutoRun.IsChecked = false;
            autoRunTimer?.Stop();
        }

        /// <summary>
        /// Creates the refresh timer once and starts it only if it is not already running; its
        /// ticks run on the UI thread.
        /// </summary>
        private void startCaptureRefreshTimer()
        {
            if (captureRefreshTimer == null)
            {
                captureRefreshTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(CaptureRefreshIntervalMs)
                };
                captureRefreshTimer.Tick += (s, e) =>
                {
                    ensureLivePreview();
                    refreshCroppedBitmap();
                };
            }
            if (!captureRefreshTimer.IsEnabled)
            {
                captureRefreshTimer.Start();
            }
        }

        /// <summary>
        /// Recomputes croppedBitmap from the current preview and lastRect; if windowRender, the
        /// preview source or a positive crop is missing, the previous croppedBitmap stays. Errors
        /// are only logged.
        /// </summary>
        private void refreshCroppedBitmap()
        {
            if (windowRender == null)
            {
                return;
            }
            if (Img_Preview == null)
            {
                return;
            }
            var bs = Img_Preview.Source as System.Windows.Media.Imaging.BitmapSource;
            if (bs == null)
            {
                return;
            }
            if (lastRect.Width <= 0 || lastRect.Height <= 0)
            {
                return;
            }
            try
            {
                windowRender.croppedBitmap = CropBitmap(bs, lastRect);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("refreshCroppedBitmap error: " + ex.Message);
            }
        }

        /// <summary>
        /// Polling fallback for when live frames stop. It returns early with no window, during a
        /// switch, or when a frame arrived within 1500 ms. Otherwise it nudges a repaint and takes
        /// one PrintWindow snapshot at a time on a pool thread, applied on the UI thread unless the
        /// session changed or a live frame arrived meanwhile.
        /// </summary>
        private void ensureLivePreview()
        {
            if (curProcessItem == null)
            {
                return;
            }
            IntPtr hwnd = curProcessItem.MainWindowHandle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            if (isSwitchingCapture)
            {
                // 切换窗口时暂停轮询，避免把旧窗口截图写进新窗口的神经图
                return;
            }
            var sinceWgcMs = (DateTime.UtcNow - lastWgcFrameUtc).TotalMilliseconds;
            if (sinceWgcMs < StaleFrameThresholdMs)
            {
                return;
            }
            // The repaint is requested before the flag check, so the window is nudged even while
            // an earlier snapshot is still running.
            ForceWindowRedraw(hwnd);
            if (Interlocked.Exchange(ref isPollingFallbackCapture, 1) == 1)
            {
                return;
            }
            // Copied on the UI thread, so a window switch during the snapshot can be detected when
            // the result comes back.
            int sessionId = captureSessionId;
            Task.Run(() =>
            {
                try
                {
                    var snap = TryCaptureWindowSnap(hwnd);
                    if (snap == null)
                    {
                        return;
                    }
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (sessionId != captureSessionId)
                        {
                            return;
                        }
                        // 期间如果收到新帧则放弃本次刷新
                        if ((DateTime.UtcNow - lastWgcFrameUtc).TotalMilliseconds < StaleFrameThresholdMs)
                        {
                            return;
                        }
                        SetCapHint(null, false);
                        Img_Preview.Source = snap;
                        Img_Preview_MouseUp();
                        if (lastRect.Width > 0)
                        {
                            try
                            {
                                windowRender.croppedBitmap = CropBitmap(snap, lastRect);
                            }
                            catch (Exception cropEx)
                            {
                                Trace.WriteLine("ensureLivePreview Crop error: " + cropEx.Message);
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("ensureLivePreview error: " + ex.Message);
                }
                finally
                {
                    // Reset in finally, so a failed or discarded snapshot does not block polling
                    // on later ticks.
                    Interlocked.Exchange(ref isPollingFallbackCapture, 0);
                }
            });
        }

        /// <summary>
        /// Unlike TryCaptureWindowFallback, it uses the full bounds without clipping to the virtual
        /// screen and only calls PrintWindow, so it never hides the main window or copies screen
        /// pixels.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource TryCaptureWindowSnap(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return null;
            }
            RECT bounds;
            if (!TryGetWindowBounds(hwnd, out bounds))
            {
                return null;
            }
            int width = bounds.Right - bounds.Left;
            int height = bounds.Bottom - bounds.Top;
            if (width <= 0 || height <= 0)
            {
                return null;
            }
            try
            {
                using (var bmp = new FormsDrawing.Bitmap(width, height, FormsImaging.PixelFormat.Format32bppArgb))
                {
                    using (var g = FormsDrawing.Graphics.FromImage(bmp))
                    {
                        IntPtr hdc = g.GetHdc();
                        bool printOk = PrintWindow(hwnd, hdc, 2);
                        g.ReleaseHdc(hdc);
                        if (!printOk)
                        {
                            return null;
                        }
                        return ImageUtils.Bitmap2BitmapSource(bmp);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("TryCaptureWindowSnap error: " + ex.Message);
                return null;
            }
        }

        private void Btn_SelectRefImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            selectRefImage(false);
        }

        private void Btn_PasteRefImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            pasteRefImage(false);
        }

        private void Btn_SelectLocalRefImage_Click(object sender, MouseButtonEventArgs e)
        {
            selectRefImage(true);
        }

        private void Btn_PasteLocalRefImage_Click(object sender, MouseButtonEventArgs e)
        {
            pasteRefImage(true);
        }

        /// <summary>
        /// Opens a file dialog filtered to jpg, png, jpeg and webp; only a confirmed choice
        /// replaces refImagePath, and it is then previewed in the chosen section.
        /// </summary>
        private void selectRefImage(bool isLocal)
        {
            FileUtils.OpenFileSelect((isOk, imgPath) =>
            {
                if (isOk)
                {
                    refImagePath = imgPath;
                    showRefImagePreview(isLocal);
                }
            }, "*.jpg;*.png;*.jpeg;*.webp" + "|" + "*.jpg;*.png;*.jpeg;*.webp");
        }

        /// <summary>
        /// Saves a clipboard image as ref_clipboard.png in the cache folder under the app root,
        /// creating the folder first, and uses that as refImagePath; each paste overwrites the same
        /// file. Without an image on the clipboard nothing changes.
        /// </summary>
        private void pasteRefImage(bool isLocal)
        {
            if (Clipboard.ContainsImage())
            {
                var bitMapSource = Clipboard.GetImage();
                string fileLogPath = Path.Combine(SysUtils.GetAppRootPath(), "cache", "ref_clipboard.png");
                FileUtils.CreateDirectory(Path.GetDirectoryName(fileLogPath), false);
                ImageUtils.saveImageFromBitmapImage(bitMapSource, fileLogPath);
                refImagePath = fileLogPath;
                showRefImagePreview(isLocal);
            }
        }

        /// <summary>
        /// Offers a copy effect only when files are being dragged.
        /// </summary>
        private void G_RefImageUpload_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
        }

        private void G_RefImageUpload_Drop(object sender, DragEventArgs e)
        {
            handleRefImageDrop(e, false);
        }

        private void G_LocalRefImageUpload_Drop(object sender, DragEventArgs e)
        {
            handleRefImageDrop(e, true);
        }

        /// <summary>
        /// Only the first dropped file is used; showRefImagePreview then checks that it exists
        /// before loading it.
        /// </summary>
        private void handleRefImageDrop(DragEventArgs e, bool isLocal)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    refImagePath = files[0];
                    showRefImagePreview(isLocal);
                }
            }
        }

        private void Img_ClearRefImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            clearRefImage(false);
        }

        private void Img_ClearLocalRefImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            clearRefImage(true);
        }

        /// <summary>
        /// Empties the shared refImagePath and resets the chosen section to its select state.
        /// </summary>
        private void clearRefImage(bool isLocal)
        {
            refImagePath = "";
            if (isLocal)
            {
                Img_LocalRefImagePreview.Source = null;
                Img_LocalRefImagePreview.Visibility = Visibility.Collapsed;
                Img_ClearLocalRefImage.Visibility = Visibility.Collapsed;
                G_SelectLocalRefImage.Visibility = Visibility.Visible;
            }
            else
            {
                Img_RefImagePreview.Source = null;
                Img_RefImagePreview.Visibility = Visibility.Collapsed;
                Img_ClearRefImage.Visibility = Visibility.Collapsed;
                G_SelectRefImage.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Previews only when the path is non-empty and the file exists; a load failure is logged
        /// and leaves the section unchanged.
        /// </summary>
        private void showRefImagePreview(bool isLocal)
        {
            if (!string.IsNullOrEmpty(refImagePath) && File.Exists(refImagePath))
            {
                try
                {
                    var bitMapSource = ImageUtils.getImageSource(refImagePath);
                    if (isLocal)
                    {
                        Img_LocalRefImagePreview.Source = bitMapSource;
                        Img_LocalRefImagePreview.Visibility = Visibility.Visible;
                        Img_ClearLocalRefImage.Visibility = Visibility.Visible;
                        G_SelectLocalRefImage.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        Img_RefImagePreview.Source = bitMapSource;
                        Img_RefImagePreview.Visibility = Visibility.Visible;
                        Img_ClearRefImage.Visibility = Visibility.Visible;
                        G_SelectRefImage.Visibility = Visibility.Collapsed;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("ShowRefImagePreview error: " + ex.Message);
                }
            }
        }
    }
}
