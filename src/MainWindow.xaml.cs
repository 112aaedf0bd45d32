/*
 * Hosts the application's main frameless window: it swaps feature modules into a content area,
 * manages a parameter sidebar that is either a separate popup kept beside the window or an
 * integrated grid column, and handles window chrome such as dragging, resizing, pinning on top,
 * full screen and closing. Navigation runs through loadModule, which maps display titles to type
 * names, caches one instance per name and assigns CurrentModule. The CurrentModule setter pauses
 * and resumes 3D rendering and calls OnModuleChanged, which runs the new module's doInit. A Win32
 * message hook adjusts hit testing, drops the shadow while resizing and keeps the popup sidebar
 * aligned during moves. On load it also fetches base and user info from the server, starts a
 * one-second timer and checks for a newer app version, while public and static fields expose
 * window geometry and state to other classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using AIDesktopTools.Utils;
using AIDesktopTools.Extends;
using AIDesktopTools.Windows;
using AIDesktopTools.Server;
using AIDesktopTools.Modules;
using AIDesktopTools.DataItems;
using System.Windows.Controls.Primitives;
using System.Runtime.InteropServices;
using System.ComponentModel;
using static AIDesktopTools.Utils.LanguageManager;


namespace AIDesktopTools
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the <see cref="System.ComponentModel.INotifyPropertyChanged.PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">The name of the property that changed.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call makes raising the event a no-op when no binding or handler
            // has subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Backing field for CurrentModule; Window_KeyDown and one branch of OnModuleChanged read
        /// it directly rather than through the property.
        /// </summary>
        private System.Windows.Controls.UserControl currentModule;
        public System.Windows.Controls.UserControl CurrentModule
        {
            get { return currentModule; }
            // Assigning the instance that is already current does nothing, so re-selecting a
            // cached module does not rerun doInit. Otherwise the order is fixed: stop 3D rendering
            // on the outgoing module, store the new one, notify bindings, run doInit through
            // OnModuleChanged, and only then start 3D rendering on the incoming module.
            set
            {
                if (currentModule != value)
                {
                    // The outgoing 3D module is deactivated before the field changes, because
                    // afterwards the old instance is no longer reachable through currentModule.
                    if(currentModule is ThreeDModel ti1)
                    {
                        ti1.DeactivateThreeDModel();
                    }
                    currentModule = value;
                    OnPropertyChanged(nameof(CurrentModule));
                    OnModuleChanged();
                    // Activation happens after OnModuleChanged so the 3D module has already
                    // received its doInit call.
                    if (currentModule is ThreeDModel ti2)
                    {
                        ti2.ActivateThreeDModel();
                    }
                }
            }
        }

        /// <summary>
        /// Module to return to when the user center or settings page is toggled off;
        /// getInstanceName turns it back into a name for loadModule.
        /// </summary>
        private System.Windows.Controls.UserControl lastNavModule;

        /// <summary>
        /// Static record of the user's own pin-on-top choice; BringAppToFront uses it to decide
        /// whether Topmost may be turned off again after a forced raise.
        /// </summary>
        public static bool isTopMost = false;

        public SaveImages M_SaveImages { get; set; }
        public MatLibs M_MatLibs { get; set; }
        public SetCenter M_SetCenter { get; set; }
        public UserCenter M_UserCenter { get; set; }
        public AIAssist M_AIAssist { get; set; }
        public AIAgentAssist M_AIAgentAssist { get; set; }
        public ThreeDModel M_ThreeDModel { get; set; }
        public Img2Desc M_Img2Desc { get; set; }
        public ExeNavs M_ExeNavs { get; set; }
        public MoreDetail M_MoreDetail { get; set; }
        public WindowRender M_WindowRender { get; set; }

        /// <summary>
        /// Set near the end of Window_Closing.
        /// </summary>
        public bool isAppClosing = false;
        /// <summary>
        /// Set by logout before it calls Close, so Window_Closing can skip the CefSharp exit call
        /// while the login window keeps the application running.
        /// </summary>
        public bool isLogout = false;
        /// <summary>
        /// Logical sidebar state. In integrated mode it can stay true while loadModule hides the
        /// column for a module without a sidebar, so the column returns when a sidebar module is
        /// loaded again.
        /// </summary>
        public bool isParamPanelOpen = false;
        public bool isColMainWindow = false;
        /// <summary>
        /// One-shot flag: when true, the next SizeChanged does not overwrite lastHeight and then
        /// resets the flag.
        /// </summary>
        public bool isTriggerWindowSize = false;

        /// <summary>
        /// Stays zero until Window_Loaded increments it; OnModuleChanged returns early while it is
        /// zero, so the module loaded first during startup gets its doInit from the explicit
        /// OnModuleChanged call in Window_Loaded.
        /// </summary>
        private int module_init_idx = 0;
        /// <summary>
        /// Seconds the profile card has been visible without mouse movement; the one-second timer
        /// increments it and showing the card or moving over it resets it to zero.
        /// </summary>
        private int userProfileShowCurCounter = 0;       
        /// <summary>
        /// Static window geometry, updated from LocationChanged, SizeChanged and the end of a
        /// title-bar drag.
        /// </summary>
        public static double curLeft = 0;
        public static double curTop = 0;
        public static double lastHeight = 0;
        public static double curWidth = 0;
        public static double curHeight = 0;

        public bool isSetCenterSelected = false;
        public bool isHomeSelected = false;
        public bool isEnterFullScreen = false;
        public bool isUserCenterSelected = false;
        /// <summary>
        /// Only assignments through NavTitless raise PropertyChanged; writing this auto-property
        /// directly changes the value without notifying bindings.
        /// </summary>
        public DataItems.NavTitles navTitless { get; set; } = new NavTitles();
        public DataItems.NavTitles NavTitless
        {
            get { return navTitless; }
            set
            {
                navTitless = value;
                OnPropertyChanged(nameof(NavTitless));
            }
        }
        public DataItems.UserInfo UserInfos { get; set; } = new UserInfo();


        /// <summary>
        /// Generation model captured when a module was last built; when Config's GenModel differs,
        /// loadModule builds a fresh instance of a cached module instead of reusing it.
        /// </summary>
        private string lastModel = Config.get().GenModel;
        /// <summary>
        /// Default navigation target before the user picks a tab.
        /// </summary>
        private string lastNavModuleName = NavTitles.T_WindowRender;

        /// <summary>
        /// Static copy of Topmost, refreshed by setTopMost.
        /// </summary>
        public static bool Toped = false;

        /// <summary>
        /// Created lazily by tryInitDPIData. WndProc checks it for null, but doUpdateParamPanel
        /// reads it directly, so it has to be initialized first; Window_Loaded and
        /// Window_SizeChanged both do that.
        /// </summary>
        private DataItems.DPIScaleData dpiScaleData = null;
        private DispatcherTimer sysTimer = null;

        /// <summary>
        /// Module cache keyed by type name. The AIAssist and AIAgentAssist keys can both point to
        /// the same AIAgentAssist instance.
        /// </summary>
        private Dictionary<string, System.Windows.Controls.UserControl> modules = new Dictionary<string, System.Windows.Controls.UserControl>();

        public bool isFirstWindowLoaded = true;
        public bool isFirstCloudServiceCall = true;

        /// <summary>
        /// Generation counter for popup realignment. Each close or new realign increments it, so
        /// deferred callbacks from an older RealignParamPanel call see a mismatch and only restore
        /// opacity.
        /// </summary>
        private int paramPanelRealignToken = 0;
        /// <summary>
        /// Sidebar width in device-independent pixels; it is used both as the integrated column
        /// width and as the distance by which the popup panel is placed to the left of the window.
        /// </summary>
        private const double IntegratedSidebarWidth = 360;
        /// <summary>
        /// Replaced in the constructor by the MinWidth set in XAML; the sidebar width is added to
        /// this base when the integrated sidebar is open.
        /// </summary>
        private double defaultMinWindowWidth = 500;
        /// <summary>
        /// Window width without the integrated sidebar, so opening adds exactly the sidebar width
        /// to it and closing returns to it.
        /// </summary>
        private double integratedSidebarCollapsedWindowWidth = 0;
        /// <summary>
        /// Window width, left edge and sidebar state saved by moduleEnterFullScreen and restored by
        /// moduleExitFullScreen.
        /// </summary>
        private double preFullScreenWidth = 0;
        private double preFullScreenLeft = 0;
        private bool preFullScreenSidebarOpen = false;
        /// <summary>
        /// The card hides once the counter exceeds this value, so it stays for about three timer
        /// ticks without mouse movement.
        /// </summary>
        private int userProfileShowTimeout = 2;

        private ConfigData configData = null;

        /// <summary>
        /// Closed and its worker stopped in Window_Closing when set.
        /// </summary>
        public SDWebUIServer sdWebUIServer = null;

        /// <summary>
        /// Set in Window_Loaded rather than in the constructor, so it stays null until the window
        /// has loaded.
        /// </summary>
        public static MainWindow Instance = null;

        #region "API Func"
        private ServerAPI serverAPI = new ServerAPI();
        #endregion

        /// <summary>
        /// Setting DataContext to the window itself lets XAML bind to properties such as
        /// NavTitless, UserInfos and CurrentModule.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            // Read after InitializeComponent so the MinWidth declared in XAML becomes the base
            // minimum width.
            defaultMinWindowWidth = MinWidth;
        }

        /// <summary>
        /// The setting is read from Config on every call, so each method picks up the current mode
        /// rather than a value cached at startup.
        /// </summary>
        public bool IsIntegratedSidebarEnabled()
        {
            return Config.get().UseIntegratedSidebar;
        }

        public ContentControl GetColWindowHost()
        {
            // The two hosts exist side by side; only the one matching the current sidebar mode is
            // meant to hold content.
            return IsIntegratedSidebarEnabled() ? CC_ColWindow_Integrated : CC_ColWindow;
        }

        /// <summary>
        /// Places content in the active host and empties the other one, since a WPF element can
        /// have only one logical parent. The inequality checks avoid reassigning content that is
        /// already in place.
        /// </summary>
        public void SetColWindowContent(object content)
        {
            if (IsIntegratedSidebarEnabled())
            {
                if (CC_ColWindow_Integrated.Content != content)
                {
                    CC_ColWindow_Integrated.Content = content;
                }
                if (CC_ColWindow.Content != null)
                {
                    CC_ColWindow.Content = null;
                }
            }
            else
            {
                if (CC_ColWindow.Content != content)
                {
                    CC_ColWindow.Content = content;
                }
                if (CC_ColWindow_Integrated.Content != null)
                {
                    CC_ColWindow_Integrated.Content = null;
                }
            }
        }

        public object GetColWindowContent()
        {
            ContentControl host = GetColWindowHost();
            return host?.Content;
        }

        /// <summary>
        /// In integrated mode visibility is judged by the column width, using 0.1 as a tolerance
        /// for doubles; in popup mode it uses the host's IsVisible.
        /// </summary>
        public bool IsColWindowVisible()
        {
            if (IsIntegratedSidebarEnabled())
            {
                return Col_IntegratedSidebar != null && Col_IntegratedSidebar.Width.Value > 0.1;
            }
            return CC_ColWindow != null && CC_ColWindow.IsVisible;
        }

        /// <summary>
        /// Moves content from the inactive host into the active one, only when the active host is
        /// empty. The old host is cleared before the assignment so the element is detached before
        /// it is reparented.
        /// </summary>
        private void SyncColWindowHostForMode()
        {
            if (IsIntegratedSidebarEnabled())
            {
                if (CC_ColWindow_Integrated.Content == null && CC_ColWindow.Content != null)
                {
                    object content = CC_ColWindow.Content;
                    CC_ColWindow.Content = null;
                    CC_ColWindow_Integrated.Content = content;
                }
            }
            else
            {
                if (CC_ColWindow.Content == null && CC_ColWindow_Integrated.Content != null)
                {
                    object content = CC_ColWindow_Integrated.Content;
                    CC_ColWindow_Integrated.Content = null;
                    CC_ColWindow.Content = content;
                }
                // In popup mode the integrated column is also forced to zero width.
                SetIntegratedSidebarVisible(false);
            }
        }

        /// <summary>
        /// Collapses the sidebar by setting its column width to zero instead of hiding the border.
        /// The border stays visible at full opacity and only hit testing follows the state, so a
        /// collapsed sidebar takes no input. When either named element is missing it updates only
        /// the resize handle.
        /// </summary>
        private void SetIntegratedSidebarVisible(bool isVisible)
        {
            if (Col_IntegratedSidebar == null || B_IntegratedSidebar == null)
            {
                UpdateSidebarResizeHandleVisibility();
                return;
            }
            Col_IntegratedSidebar.Width = isVisible ? new GridLength(IntegratedSidebarWidth) : new GridLength(0);
            B_IntegratedSidebar.Visibility = Visibility.Visible;
            B_IntegratedSidebar.IsHitTestVisible = isVisible;
            B_IntegratedSidebar.Opacity = 1;
            UpdateSidebarResizeHandleVisibility();
        }

        /// <summary>
        /// Keeps the in-sidebar resize thumb hidden whenever the thumb exists.
        /// </summary>
        private void UpdateSidebarResizeHandleVisibility()
        {
            if (Thumb_IntegratedSidebarResize == null)
            {
                return;
            }
            // 窗口尺寸调节已移至外层调整条，侧栏内拖拽条固定隐藏
            Thumb_IntegratedSidebarResize.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Changes width while keeping the right edge fixed. Example: Left 500 and Width 800 give a
        /// right edge of 1300; a target of 1160 sets Left to 1300 − 1160 = 140. Does nothing unless
        /// the window is in the Normal state.
        /// </summary>
        private void ResizeWindowKeepRight(double targetWidth)
        {
            if (WindowState != WindowState.Normal)
            {
                return;
            }
            double currentRight = Left + this.Width;
            this.Width = targetWidth;
            this.Left = currentRight - targetWidth;
        }

        /// <summary>
        /// Shows the fill element while the sidebar is open and sets the tooltip from the localized
        /// resource key, falling back to built-in English text when the resource is missing or is
        /// not a string.
        /// </summary>
        private void UpdateSidebarToggleIcon()
        {
            if (Btn_SidebarToggle == null)
            {
                return;
            }
            if (B_SidebarToggleFill != null)
            {
                B_SidebarToggleFill.Visibility = isParamPanelOpen
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            string tooltipKey = isParamPanelOpen ? "Main_CollapseSidebar" : "Main_ExpandSidebar";
            object tooltipResource = TryFindResource(tooltipKey);
            Btn_SidebarToggle.ToolTip = tooltipResource as string
                ?? (isParamPanelOpen ? "Collapse Sidebar" : "Expand Sidebar");
        }

        /// <summary>
        /// Sets MinWidth to the base plus the sidebar width when open; with a base of 500 that is
        /// 860 open and 500 closed. MinWidth is written only when it differs by more than 0.1, and
        /// a Normal window that is now too narrow is widened with its right edge kept in place.
        /// </summary>
        private void UpdateWindowMinWidthForSidebar(bool isSidebarOpen, bool resizeIfNeeded = true)
        {
            double targetMinWidth = defaultMinWindowWidth + (isSidebarOpen ? IntegratedSidebarWidth : 0);
            if (Math.Abs(MinWidth - targetMinWidth) > 0.1)
            {
                MinWidth = targetMinWidth;
            }
            if (resizeIfNeeded && WindowState == WindowState.Normal && this.Width < MinWidth)
            {
                ResizeWindowKeepRight(MinWidth);
            }
        }

        /// <summary>
        /// Stores the current width as the collapsed width, but never below the base minimum, and
        /// only in the Normal state.
        /// </summary>
        private void CaptureIntegratedSidebarCollapsedWindowWidth()
        {
            if (WindowState != WindowState.Normal)
            {
                return;
            }
            integratedSidebarCollapsedWindowWidth = Math.Max(defaultMinWindowWidth, this.Width);
        }

        /// <summary>
        /// Opening adds the sidebar width to the captured collapsed width, e.g. 900 becomes 1260.
        /// Closing subtracts it with the base as a floor, e.g. 1260 becomes 900 and 700 becomes
        /// 500. The new collapsed width is remembered in both cases.
        /// </summary>
        private void ResizeWindowForIntegratedSidebarToggle(bool openingSidebar)
        {
            if (WindowState != WindowState.Normal)
            {
                return;
            }
            double targetWidth;
            if (openingSidebar)
            {
                CaptureIntegratedSidebarCollapsedWindowWidth();
                targetWidth = integratedSidebarCollapsedWindowWidth + IntegratedSidebarWidth;
            }
            else
            {
                targetWidth = Math.Max(defaultMinWindowWidth, this.Width - IntegratedSidebarWidth);
                integratedSidebarCollapsedWindowWidth = targetWidth;
            }
            ResizeWindowKeepRight(targetWidth);
        }

        /// <summary>
        /// Pins MainContent's second column to a fixed pixel width and hands back its previous
        /// width through the out parameter. It returns false without changing anything when the
        /// grid has fewer than two columns or the width to use is not positive. The caller must
        /// pass the same originalWidth and result to UnlockMainContentColumnWidth.
        /// </summary>
        private bool TryLockMainContentColumnWidth(out GridLength originalWidth, double preferredWidth = 0)
        {
            originalWidth = new GridLength(1, GridUnitType.Star);
            if (MainContent == null
                || MainContent.ColumnDefinitions == null
                || MainContent.ColumnDefinitions.Count < 2)
            {
                return false;
            }
            ColumnDefinition mainColumn = MainContent.ColumnDefinitions[1];
            originalWidth = mainColumn.Width;
            // A positive preferredWidth takes precedence over the column's current rendered width.
            double currentWidth = preferredWidth > 0 ? preferredWidth : mainColumn.ActualWidth;
            if (currentWidth <= 0)
            {
                return false;
            }
            mainColumn.Width = new GridLength(currentWidth, GridUnitType.Pixel);
            return true;
        }

        /// <summary>
        /// Restores the column width saved by TryLockMainContentColumnWidth, only if the lock
        /// succeeded. When deferred, the restore is queued on the dispatcher at Render priority,
        /// and the closure checks the grid again because it runs later.
        /// </summary>
        private void UnlockMainContentColumnWidth(GridLength originalWidth, bool isLocked, bool deferToRender = true)
        {
            if (!isLocked)
            {
                return;
            }
            Action restore = () =>
            {
                if (MainContent != null
                    && MainContent.ColumnDefinitions != null
                    && MainContent.ColumnDefinitions.Count >= 2)
                {
                    MainContent.ColumnDefinitions[1].Width = originalWidth;
                }
            };
            if (deferToRender)
            {
                Dispatcher.BeginInvoke(restore, DispatcherPriority.Render);
            }
            else
            {
                restore();
            }
        }

        /// <summary>
        /// Caches B_MainContent as a bitmap at scale 1 so it is drawn from the cache while the
        /// sidebar layout changes; EndSidebarLayoutTransition removes the cache.
        /// </summary>
        private void BeginSidebarLayoutTransition()
        {
            if (B_MainContent != null)
            {
                B_MainContent.CacheMode = new BitmapCache()
                {
                    RenderAtScale = 1.0
                };
            }
        }

        /// <summary>
        /// Removes the bitmap cache, by default queued at ApplicationIdle so it runs only after
        /// higher-priority dispatcher work has finished.
        /// </summary>
        private void EndSidebarLayoutTransition(bool deferToRender = true)
        {
            if (B_MainContent == null)
            {
                return;
            }
            Action clear = () =>
            {
                if (B_MainContent != null)
                {
                    B_MainContent.CacheMode = null;
                }
            };
            if (deferToRender)
            {
                Dispatcher.BeginInvoke(clear, DispatcherPriority.ApplicationIdle);
            }
            else
            {
                clear();
            }
        }

        /// <summary>
        /// The window handle exists only from this point, so the message hook is attached here
        /// rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource hs = (HwndSource)HwndSource.FromVisual(this);
            hs.AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Starts a native resize from the bottom-right grip: releasing mouse capture and sending
        /// WM_NCLBUTTONDOWN with HTBOTTOMRIGHT lets Windows run its own resize loop as if the
        /// window border had been grabbed. A maximized window is left alone and any exception is
        /// ignored.
        /// </summary>
        private void ResizeGrip_BR_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                return;
            }
            try
            {
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                ReleaseCapture();
                SendMessage(hwnd, WM_NCLBUTTONDOWN, (IntPtr)HTBOTTOMRIGHT, IntPtr.Zero);
                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Win32 imports used by the resize, hit-test and sidebar-collapse paths.
        /// </summary>
        [DllImport("user32", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern int SetWindowPos(IntPtr hWnd, int hwndInsertAfter, int x, int y, int cx, int cy, int wFlags);

        [DllImport("user32.dll")]
        static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        //flush DWM stall
        [DllImport("dwmapi.dll")]
        private static extern int DwmFlush();

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Win32 message and hit-test codes and SetWindowPos flags.
        /// </summary>
        const int WM_NCLBUTTONDOWN = 0x00A1;
        const int HTBOTTOMRIGHT = 17;
        const int SWP_NOZORDER = 0x0004;
        const int SWP_NOACTIVATE = 0x0010;

        const int WM_NCCALCSIZE = 0x0083;
        const int WM_EXITSIZEMOVE = 0x232;
        /// <summary>
        /// When true, the next WM_NCCALCSIZE with a non-zero wParam is marked handled and the flag
        /// is cleared, so it applies once per setting.
        /// </summary>
        bool _suppressDwmResizeBitBlt;
        /// <summary>
        /// True from the first WM_SIZING until WM_EXITSIZEMOVE; it keeps the shadow from being
        /// removed again on every sizing step.
        /// </summary>
        bool _shadowSuppressedForResize;

        /// <summary>
        /// Debounce timer and flag used by Pause3DForWindowChange to resume the 3D module after
        /// moving or resizing stops.
        /// </summary>
        DispatcherTimer _win3DResumeTimer;
        bool _win3DPausedForMove;

        /// <summary>
        /// Debounce timer, flag and the suspended instance used by PauseAgentForWindowChange, kept
        /// so the same instance can be resumed even if the current module has changed.
        /// </summary>
        DispatcherTimer _winAgentResumeTimer;
        bool _winAgentPausedForMove;
        AIAgentAssist _winAgentPausedModule;

        const int HTCLIENT = 0x01;
        /// <summary>
        /// For both messages lParam points to a RECT holding the proposed window bounds in screen
        /// pixels.
        /// </summary>
        const int WM_MOVING = 0x0216;
        const int WM_SIZING = 0x0214;

        /// <summary>
        /// Sequential layout matches the Win32 RECT so Marshal.PtrToStructure can read it from
        /// lParam.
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
        /// True during a title-bar DragMove; Window_LocationChanged skips panel sync and position
        /// recording while it is set.
        /// </summary>
        private bool isDragging = false;

        /// <summary>
        /// Window message hook. The first branch pair handles the shadow at the start and end of a
        /// resize, independently of the second chain, so a WM_SIZING that removes the shadow also
        /// repositions the popup further down. Messages not marked handled go on to default
        /// processing.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SIZING && !_shadowSuppressedForResize)
            {
                // 缩放开始：移除阴影效果
                _shadowSuppressedForResize = true;
                if (B_WindowShadow != null)
                {
                    // Removing the effect keeps the drop shadow from being re-rendered at each
                    // intermediate size.
                    B_WindowShadow.Effect = null;
                }
            }
            else if (msg == WM_EXITSIZEMOVE && _shadowSuppressedForResize)
            {
                // 缩放停止：恢复阴影，一次性重新光栅化
                _shadowSuppressedForResize = false;
                if (B_WindowShadow != null)
                {
                    // ClearValue drops the local null rather than assigning an effect, so Effect
                    // falls back to whatever lower-precedence value, such as a style, supplies it.
                    B_WindowShadow.ClearValue(UIElement.EffectProperty);
                }
            }
            // Returning zero for a handled WM_NCCALCSIZE when wParam is non-zero replaces the
            // default client-area calculation for that one message.
            if (msg == WM_NCCALCSIZE && wParam != IntPtr.Zero && _suppressDwmResizeBitBlt)
            {
                // 阻止 DWM 对过时位图再做一次 BitBlt
                _suppressDwmResizeBitBlt = false;
                handled = true;
                return IntPtr.Zero;
            }
            // 0x84 is WM_NCHITTEST. lParam packs screen x in the low 16 bits and y in the high 16
            // bits; the short casts keep negative coordinates on monitors left of or above the
            // primary one. Returning HTCLIENT for the two named elements lets WPF receive their
            // clicks instead of Windows treating the spot as non-client area. Only the deepest hit
            // element's own name is compared.
            if (msg == 0x84)
            {
                // 展开按钮与侧栏开关按钮按客户区命中处理
                int lp = unchecked((int)lParam.ToInt64());
                Point pos = PointFromScreen(new Point(unchecked((short)(lp & 0xFFFF)), unchecked((short)(lp >> 16))));
                FrameworkElement hit = InputHitTest(pos) as FrameworkElement;
                if (hit != null && (hit.Name == "Img_Extend_Popup" || hit.Name == "Btn_SidebarToggle"))
                {
                    handled = true;
                    return new IntPtr(HTCLIENT);
                }
            }
            else if (msg == WM_MOVING)
            {
                if (!IsIntegratedSidebarEnabled() && isParamPanelOpen && P_ParamPanel.IsOpen && dpiScaleData != null)
                {
                    RECT rect = Marshal.PtrToStructure<RECT>(lParam);
                    double left = (double)rect.Left / dpiScaleData.dpiX;
                    double top = (double)rect.Top / dpiScaleData.dpiY;
                    double height = (rect.Bottom - rect.Top) / dpiScaleData.dpiY;

                    double botOffset = 15;
                    double topOffset = 6;
                    int paramPanelLeft = (int)(dpiScaleData.dpiX * (left - IntegratedSidebarWidth + botOffset));
                    int paramPanelTop = (int)(dpiScaleData.dpiY * (top + topOffset));
                    P_ParamPanel.Height = height - (topOffset + 5.5);
                    P_ParamPanel.UpdateWindow(paramPanelLeft, paramPanelTop);
                }
            }
            else if (msg == WM_SIZING)
            {
                if (!IsIntegratedSidebarEnabled() && isParamPanelOpen && P_ParamPanel.IsOpen && dpiScaleData != null)
                {
                    RECT rect = Marshal.PtrToStructure<RECT>(lParam);
                    double left = (double)rect.Left / dpiScaleData.dpiX;
                    double top = (double)rect.Top / dpiScaleData.dpiY;
                    double height = (rect.Bottom - rect.Top) / dpiScaleData.dpiY;

                    double botOffset = 15;
                    double topOffset = 6;
                    int paramPanelLeft = (int)(dpiScaleData.dpiX * (left - IntegratedSidebarWidth + botOffset));
                    int paramPanelTop = (int)(dpiScaleData.dpiY * (top + topOffset));
                    P_ParamPanel.Height = height - (topOffset + 5.5);
                    P_ParamPanel.UpdateWindow(paramPanelLeft, paramPanelTop);
                }
            }
            return IntPtr.Zero;
        }
        #region "MainWindow"

        /// <summary>
        /// Marks that the left button went down on the title bar, so the global mouse-up handler
        /// reacts only to drags that started there.
        /// </summary>
        bool tophead_area = false;

        /// <summary>
        /// Title-bar drag: caches the content as a bitmap and stops 3D rendering before DragMove.
        /// If DragMove throws, for example because the button is no longer pressed, the same state
        /// is undone at once; otherwise topheadWindowStopMove undoes it on mouse up.
        /// </summary>
        private void topheadWindowMove(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                tophead_area = true;
                isDragging = true;

                B_MainContent.CacheMode = new BitmapCache()
                {
                    RenderAtScale = 1
                };
                if (CurrentModule is ThreeDModel ti)
                {
                    ti.DeactivateThreeDModel();
                }
                try
                {
                    DragMove();
                }
                catch (Exception)
                {
                    isDragging = false;

                    B_MainContent.CacheMode = null;
                    if (CurrentModule is ThreeDModel ti3)
                    {
                        ti3.ActivateThreeDModel();
                    }
                }
            }
        }

        /// <summary>
        /// Registered through Mouse.AddMouseUpHandler in Window_Loaded. It ends a title-bar drag:
        /// clears the cache, resumes 3D, realigns the popup, records the new position and passes
        /// the window to Config.initWinParam.
        /// </summary>
        private void topheadWindowStopMove(Object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && tophead_area)
            {
                tophead_area = false;
                isDragging = false;

                B_MainContent.CacheMode = null;
                if (CurrentModule is ThreeDModel ti)
                {
                    ti.ActivateThreeDModel();
                }
                updateParamPanel();
                doUpdateExtendIcon();
                curLeft = Left;
                curTop = Top;
                Config.initWinParam(this);
            }
        }

        private void BtnTop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            setTopMost(!Topmost);
        }

        /// <summary>
        /// Keeps Topmost, the static isTopMost and Toped in step and swaps the pin icon to match.
        /// </summary>
        private void setTopMost(bool _isTopMost)
        {
            isTopMost = Topmost = _isTopMost;
            var path = ImageUtils.GetUriFromResource(Topmost ? "toped_2_0955f7.png" : "top_2_b7b7b7.png");
            Toped = Topmost;
            BtnTop.Source = new BitmapImage(path);
        }

        /// <summary>
        /// Restores a minimized window, forces Topmost on so activation raises it above other
        /// windows, then puts Topmost back to its earlier value unless the user pinned the window,
        /// in which case it stays on.
        /// </summary>
        public void BringAppToFront()
        {
            if (WindowState == WindowState.Minimized)
            {
                this.WindowState = WindowState.Normal;
            }

            bool oldTopMost = Topmost;

            // 强制置顶

            Topmost = true;

            // 激活当前窗口

            Activate();

            this.Focus();

            //若是手动设置置顶，则不用修改之前的状态
            Topmost = isTopMost ? true : oldTopMost;
        }

        /// <summary>
        /// Lets the user drag the main window by the popup panel's top strip, but only while the
        /// popup is active and the press is not on an interactive control; the window is raised
        /// first. Exceptions from DragMove are ignored.
        /// </summary>
        private void ParamPanelRoot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            if (!IsParamPanelActive())
            {
                return;
            }

            if (!IsParamPanelDragArea(sender, e))
            {
                return;
            }

            BringAppToFront();
            try
            {
                DragMove();
            }
            catch { /* 忽略竞态 */ }
        }

        /// <summary>
        /// A press counts as a drag only within the top 60 DIPs of the element that raised the
        /// event and only when nothing interactive lies under the pointer.
        /// </summary>
        private bool IsParamPanelDragArea(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is IInputElement root))
            {
                return false;
            }
            Point rootPos = e.GetPosition(root);
            if (rootPos.Y > 60)
            {
                return false;
            }
            return !IsParamPanelDragBlocked(e.OriginalSource as DependencyObject);
        }

        /// <summary>
        /// Walks up the visual tree from the pressed element; the collapse button, any text,
        /// selection, button, scroll or slider control, or any element with a hand cursor blocks
        /// dragging.
        /// </summary>
        private bool IsParamPanelDragBlocked(DependencyObject source)
        {
            while (source != null)
            {
                if (ReferenceEquals(source, Btn_Collapse_Popup)
                    || source is TextBoxBase
                    || source is PasswordBox
                    || source is System.Windows.Controls.Primitives.TextBoxBase
                    || source is ComboBox
                    || source is Selector
                    || source is ButtonBase
                    || source is ToggleButton
                    || source is ScrollBar
                    || source is Slider
                    || source is System.Windows.Controls.Primitives.Thumb)
                {
                    return true;
                }
                if (source is FrameworkElement fe && fe.Cursor == Cursors.Hand)
                {
                    return true;
                }
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        #region "Win Ops"

        private void BtnMin_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Toggles between Maximized and Normal based on the isMax flag kept by this handler rather
        /// than on WindowState.
        /// </summary>
        private void BtnMax_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isMax == true)
            {
                this.WindowState = WindowState.Normal;
                isMax = false;
            }
            else
            {
                this.WindowState = WindowState.Maximized;
                isMax = true;
            }
        }

        private void BtnExitApp_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private bool isMax = false;
        #endregion


        #region "Nav Buttons"

        /// <summary>
        /// Reshapes one tab border into part of a connected tab outline. Type 1 and types 5 and 6
        /// draw the raised top of the selected tab, type 0 closes the tab before it with a
        /// bottom-right curve, types 2 and 4 open the tab after it with a bottom-left curve, and
        /// type 3 shapes the left end piece. Types 2 and 4 do not touch border_rect, so they may be
        /// called without one; every other type needs a Rectangle.
        /// </summary>
        private void nav_update(int type, Border border, Rectangle border_rect = null)
        {
            if (type == 0)
            {
                border.Height = 30;
                border.VerticalAlignment = VerticalAlignment.Top;
                border.Margin = new Thickness(0, 10, 0, 0);
                border.BorderThickness = new Thickness(0, 0, 2, 2);
                border.CornerRadius = new CornerRadius(0, 0, 5, 0);
                border_rect.Visibility = Visibility.Collapsed;
            }
            else if (type == 1)
            {
                border.Height = 10;
                border.Margin = new Thickness(-2, 0, 0, 5);
                border.VerticalAlignment = VerticalAlignment.Top;
                border.BorderThickness = new Thickness(2, 2, 2, 0);
                border.CornerRadius = new CornerRadius(5, 5, 0, 0);
                border_rect.Visibility = Visibility.Collapsed;
            }
            else if (type == 2)
            {
                border.Height = 30;
                border.Margin = new Thickness(-2, 10, 0, 0);
                border.VerticalAlignment = VerticalAlignment.Top;
                border.BorderThickness = new Thickness(2, 0, 0, 2);
                border.CornerRadius = new CornerRadius(0, 0, 0, 5);
            }
            else if (type == 3)
            {
                border_rect.Visibility = Visibility.Collapsed;
                border.Height = 35;
                border.Margin = new Thickness(0, 5, 0, 0);
                border.VerticalAlignment = VerticalAlignment.Top;
                border.BorderThickness = new Thickness(0, 0, 2, 2);
                border.CornerRadius = new CornerRadius(0, 0, 5, 0);
            }
            else if (type == 4)
            {
                border.Height = 30;
                border.Margin = new Thickness(-2, 10, 0, 0);
                border.VerticalAlignment = VerticalAlignment.Top;
                border.BorderThickness = new Thickness(2, 0, 0, 2);
                border.CornerRadius = new CornerRadius(0, 0, 0, 5);
            }
            else if (type == 5 || type == 6)
            {
                border.Height = 10;
                border.VerticalAlignment = VerticalAlignment.Top;
                border.Margin = new Thickness(-2, 0, 0, 00);
                border.BorderThickness = new Thickness(2, 2, 2, 0);
                border.CornerRadius = new CornerRadius(5, 5, 0, 0);
                border_rect.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Passing a null title with isReset set leaves every tab in the flat state and selects
        /// none.
        /// </summary>
        private void resetNavChecked()
        {
            setNavBtnChecked(null, true);
        }

        /// <summary>
        /// First resets the edge pieces and all six tabs to a flat bottom-border look, then, unless
        /// this is the first load or a reset, shapes the selected tab and its neighbours. Titles
        /// are matched by display title or type name. Example: ThreeDModel shapes AIAssist as type
        /// 0, ThreeDModel as type 1 and MoreDetail as type 2. A title with no branch leaves all
        /// tabs flat.
        /// </summary>
        private void setNavBtnChecked(string navTitle, bool isReset = false)
        {
            B_Tab_Left.Height = 30;
            B_Tab_Left.Margin = new Thickness(0, 10, 0, 0);
            B_Tab_Left.BorderThickness = new Thickness(0, 0, 0, 2);
            B_Tab_Left.CornerRadius = new CornerRadius(0, 0, 0, 0);

            Border[] allBorders = {
                B_Tab_WindowRender,
                B_Tab_Img2Desc,
                B_Tab_MoreDetail,
                B_Tab_ThreeDModel,
                B_Tab_AIAssist,
                B_Tab_SaveImages };
            Rectangle[] allRects = {
                R_Tab_WindowRender,
                R_Tab_Img2Desc,
                R_Tab_MoreDetail,
                R_Tab_ThreeDModel,
                R_Tab_AIAssist,
                R_Tab_SaveImages };
            for (int i = 0; i < allBorders.Length; i++)
            {
                Border b = allBorders[i];
                b.Height = 30;
                b.VerticalAlignment = VerticalAlignment.Center;
                b.Margin = new Thickness(0, 0, 0, 0);
                b.BorderThickness = new Thickness(0, 0, 0, 2);
                b.CornerRadius = new CornerRadius(0, 0, 0, 0);
                b.Visibility = Visibility.Visible;
                allRects[i].Visibility = Visibility.Visible;

            }
            B_Tab_Right.Height = 35;
            B_Tab_Right.Margin = new Thickness(0, 5, 0, 0);
            B_Tab_Right.BorderThickness = new Thickness(0, 0, 0, 2);
            B_Tab_Right.CornerRadius = new CornerRadius(0, 0, 0, 0);

            L_Tab_WindowRender.Visibility = Visibility.Visible;
            // On first load or reset it returns here, so only the flat reset above takes effect.
            if (isFirstWindowLoaded || isReset) { return; }
            if (navTitle.Equals(NavTitles.T_WindowRender) || navTitle.Equals(nameof(WindowRender)))
            {
                nav_update(3, B_Tab_Left, L_Tab_WindowRender);
                nav_update(1, B_Tab_WindowRender, R_Tab_WindowRender);
                nav_update(2, B_Tab_AIAssist);
                return;
            }
            if (navTitle.Equals(NavTitles.T_AIAssist)
                || navTitle.Equals(nameof(AIAgentAssist))
                || navTitle.Equals(nameof(AIAssist)))
            {
                nav_update(0, B_Tab_WindowRender, R_Tab_WindowRender);
                nav_update(1, B_Tab_AIAssist, R_Tab_AIAssist);
                nav_update(2, B_Tab_ThreeDModel);
                return;
            }
            if (navTitle.Equals(NavTitles.T_ThreeDModel) || navTitle.Equals(nameof(ThreeDModel)))
            {
                nav_update(0, B_Tab_AIAssist, R_Tab_AIAssist);
                nav_update(1, B_Tab_ThreeDModel, R_Tab_ThreeDModel);
                nav_update(2, B_Tab_MoreDetail);
                return;
            }
            if (navTitle.Equals(NavTitles.T_MoreDetail) || navTitle.Equals(nameof(MoreDetail)))
            {
                nav_update(0, B_Tab_ThreeDModel, R_Tab_ThreeDModel);
                nav_update(1, B_Tab_MoreDetail, R_Tab_MoreDetail);
                nav_update(2, B_Tab_SaveImages);
                return;
            }
            if (navTitle.Equals(NavTitles.T_SaveImages) || navTitle.Equals(nameof(SaveImages)))
            {
                nav_update(0, B_Tab_MoreDetail, R_Tab_MoreDetail);
                nav_update(6, B_Tab_SaveImages, R_Tab_SaveImages);
                nav_update(4, B_Tab_Right);
                return;
            }
            if (navTitle.Equals(NavTitles.T_Img2Desc) || navTitle.Equals(nameof(Img2Desc)))
            {
                nav_update(0, B_Tab_MoreDetail, R_Tab_MoreDetail);
                nav_update(1, B_Tab_Img2Desc, R_Tab_Img2Desc);
                nav_update(2, B_Tab_SaveImages);
                return;
            }
            if (navTitle.Equals(NavTitles.T_MatLibs) || navTitle.Equals(nameof(MatLibs)))
            {
                nav_update(0, B_Tab_SaveImages, R_Tab_SaveImages);
                nav_update(6, B_Tab_MatLibs, R_Tab_MatLibs);
                nav_update(4, B_Tab_Right);
                return;
            }
        }

#endregion

        /// <summary>
        /// The module name comes from the button's Tag when present, otherwise from its Content,
        /// and is remembered for returning from the user or settings pages.
        /// </summary>
        private void NavBtn_Checked(object sender, RoutedEventArgs e)
        {
            Button radioButton = (Button)sender;
            lastNavModuleName = (radioButton.Tag?.ToString() ?? radioButton.Content.ToString())!;
            setNavChecked(lastNavModuleName);
        }

        /// <summary>
        /// Order: clear the top-bar selection, which also restores the navigation row, style the
        /// tabs, load the module, then remember it as the page to return to. The parameter hides
        /// the field of the same name, so calling this method directly does not change the stored
        /// lastNavModuleName.
        /// </summary>
        public void setNavChecked(string lastNavModuleName)
        {
            clearTopBtnStatus();
            setNavBtnChecked(lastNavModuleName);
            loadModule(lastNavModuleName);
            lastNavModule = this.CurrentModule;
        }

        /// <summary>
        /// Computes the DPI scale only once, on the first call that finds it missing.
        /// </summary>
        private void tryInitDPIData()
        {
            if (dpiScaleData == null)
            {
                dpiScaleData = SysUtils.getDefaultDPIScale(this);
            }
        }

        /// <summary>
        /// Startup sequence. DPI data must exist before any popup placement, the first module is
        /// loaded while module_init_idx is still zero, and navigation styling runs while
        /// isFirstWindowLoaded is still true, so tabs stay flat until the user navigates.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Instance = this;
            TB_AppVersion.Text = SysUtils.getAppVersion();
            init_popup();
            SyncColWindowHostForMode();
            showExpendIcon(false);
            UpdateSidebarToggleIcon();
            tryInitDPIData();
            SysUtils.doFitCurrentDevice(this, null);
            Config.initWinParam(this);
            lastHeight = this.Height;
            // The setter calls OnModuleChanged here while the counter is zero, so doInit is
            // skipped; the increment and explicit call that follow run it once.
            loadModule(nameof(ExeNavs));
            lastNavModule = this.CurrentModule;
            module_init_idx = module_init_idx + 1;
            OnModuleChanged();
            // A handler added with Mouse.AddMouseUpHandler receives mouse-up events on this
            // window, which is how a title-bar drag is finished.
            Mouse.AddMouseUpHandler(this, topheadWindowStopMove);
            setNavBtnChecked(lastNavModuleName, false);
            goHome();
            startSysTimer();
            clearCache();
            UiFreezeWatchdog.Start();
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;

            // 语言切换监听
            LanguageManager.LanguageChanged += OnLanguageChanged;
            UpdateLangLabel();

            initUserInfo();
            // chk_update runs after the base-info request whether it succeeded or failed.
            init_base_info(() =>
            {
                chk_update();
            });
            CaptureIntegratedSidebarCollapsedWindowWidth();

            // isFirstWindowLoaded is still true on the first Loaded event, so this block can run
            // only if Loaded fires again.
            if (!isFirstWindowLoaded)
            {
                // 之前是窗口生成模式则显示
                showExpendIcon(CurrentModule.Equals(nameof(WindowRender)));
            }
            isFirstWindowLoaded = false;

            // CefSharp 后台预初始化，避免切换模块时销毁重建导致卡顿
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // 延迟一点，确保窗口已渲染
                    System.Threading.Thread.Sleep(500);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        CefSharpUtils.Init();
                    });
                }
                catch (Exception ce)
                {
                    System.Diagnostics.Trace.WriteLine($"CefSharp 预初始化失败: {ce.Message}");
                }
            });
        }

        private void init_popup()
        {
        }

        /// <summary>
        /// Deletes files under the app's cache folder on a background thread, passing "paste_img"
        /// as the second argument to FileUtils.ClearAllFiles, so startup does not wait for the file
        /// system.
        /// </summary>
        private void clearCache()
        {
            Task.Run(() =>
            {
                FileUtils.ClearAllFiles(@$"{SysUtils.GetAppRootPath()}cache", "paste_img");
            });
        }

        /// <summary>
        /// Static so it can run without a window; it uses its own ServerAPI. On success it copies
        /// the server fields into Config, parses API costs and saves. TutorialUrl is set to a fixed
        /// value rather than read from the response. The optional callback runs on both the success
        /// and failure paths, so callers continue either way.
        /// </summary>
        public static void init_base_info(Action? action = null)
        {
            ServerAPI serverAPI = new ServerAPI();
            serverAPI.get_base_info(resp =>
            {
                if (!resp.IsError(null))
                {
                    Config.get().RechargeOption = resp.GetString("msg.recharge_option");
                    Config.get().AIChatModels = resp.GetString("msg.aichat_models");
                    Config.get().AppUpdateInfo = resp.GetString("msg.update_info");
                    Config.get().ContactEmail = resp.GetString("msg.contact_email");
                    Config.get().TutorialUrl = "https://courses.example/ai-courses";
                    DataItems.APICost.parseAPICost(resp.GetString("msg.api_cost"));
                    Config.save();
                }
                if (action != null)
                {
                    action();
                }
            }, () =>
            {
                if (action != null)
                {
                    action();
                }
            });
        }

        #region Version Update
        /// <summary>
        /// Runs in two passes: without skipRefresh it first refreshes the update info from the
        /// server and re-enters with skipRefresh true, so the comparison uses the newest cached
        /// data. A hidden window returns at once.
        /// </summary>
        public void chk_update(bool forceShow = false, bool skipRefresh = false)
        {
            if (!this.IsVisible)
            {
                return;
            }
            if (!skipRefresh)
            {
                RefreshUpdateInfoFromServer(() =>
                {
                    chk_update(forceShow, true);
                });
                return;
            }

            string raw = "";
            DataItems.AppUpdatePackData appUpdatePack = new DataItems.AppUpdatePackData();
            raw = EnsureAppUpdateInfo();
            bool isParsed = false;
            // Empty or unparsable update info counts as no update data and ends with the
            // version-is-newest broadcast.
            if (!String.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    appUpdatePack.parse(raw);
                    isParsed = true;
                }
                catch
                {
                }
            }
            // A dialog needs both a different version string and a server version that compares
            // higher. Example: current 2.3.1 and server 2.4.0 pass; a server at 2.3.0 only differs
            // and falls through to the broadcast. A version that cannot be normalized on the
            // server side is not treated as newer.
            bool isNotEqualVersion = isParsed && !appUpdatePack.app_version.Equals(SysUtils.getAppVersion());
            if (isNotEqualVersion)
            {
                Version? currentVersion = NormalizeVersion(SysUtils.getAppVersion());
                Version? serverVersion = NormalizeVersion(appUpdatePack.app_version);
                bool isNewerVersion = serverVersion != null && (currentVersion == null || serverVersion > currentVersion);
                if (isNewerVersion)
                {
                    // A version the user chose to skip is ignored unless the caller forces the
                    // dialog or the server marks the update as mandatory.
                    bool isSkipUpdated = !forceShow
                        && !appUpdatePack.is_force
                        && appUpdatePack.app_version == Config.get().SkipUpdateVersion;
                    if (isSkipUpdated)
                    {
                        return;
                    }

                    // The dialog appears when forced, when auto-update is on, when the update is
                    // mandatory, or when more time than chk_freq has passed since lastUpdateCheck.
                    // A newer version that meets none of these returns without broadcasting.
                    if (forceShow
                        || Config.get().IsAutoUpdate
                        || appUpdatePack.is_force
                        || DateTimeUtils.GetNowTimestamp() - Config.get().lastUpdateCheck > appUpdatePack.chk_freq)
                    {
                        UpdateWindow upw = new UpdateWindow(appUpdatePack, "app_update", this);
                        upw.ShowDialog();
                    }
                    return;
                }
            }
            MsgBroadcaster.UpdateAppVersion("newest");
        }
        #endregion

        /// <summary>
        /// Routes broadcast actions: logout, score refresh, or an expired-login notice followed by
        /// logout.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object? sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action.Equals(MsgBroadcastAction.LogoutEvent))
            {
                logout();
            }
            else if (e.Data.Action.Equals(MsgBroadcastAction.UpdateScoreEvent))
            {
                update_score();
            }
            else if (e.Data.Action.Equals(MsgBroadcastAction.AuthExpiredEvent))
            {
                // 登录失效（可能是被其他客户端顶掉）：提示后退出登录返回登录界面
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    if (isLogout) return;
                    MessageBoxUtils.UCInfo("登录已失效（可能是其他设备或 SketchUp 插件登录），请重新登录。");
                    SysUtils.delayRun(1500, () =>
                    {
                        if (!isLogout)
                        {
                            logout();
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Updates the stored score only when the response code is 0, saves Config, refreshes the
        /// bound user info and broadcasts the change.
        /// </summary>
        private void update_score()
        {
            serverAPI.get_score(resp =>
            {
                if (!resp.IsError(res => res.GetInt("code") == 0))
                {
                    int new_score = resp.GetInt("msg.score");
                    DataItems.UserBaseInfo userBaseInfoTemp = Config.get().UserBaseInfo;
                    userBaseInfoTemp.setLevelScore(new_score, new_score);
                    Config.save();
                    UserInfos.SetData(userBaseInfoTemp);
                    MsgBroadcaster.UpdateUserInfoEvent();
                }
            });
        }

        /// <summary>
        /// Guards against overlapping refreshes; a caller that arrives while one is running gets
        /// its callback right away and works with the cached info.
        /// </summary>
        public bool isRefreshingUpdateInfo = false;
        /// <summary>
        /// Overwrites the cached update info only when the server returns a non-empty value. Every
        /// path clears the guard and runs the callback on the main thread.
        /// </summary>
        private void RefreshUpdateInfoFromServer(Action callback)
        {
            if (isRefreshingUpdateInfo)
            {
                SysUtils.RunOnMain(() => callback?.Invoke());
                return;
            }
            isRefreshingUpdateInfo = true;
            serverAPI.get_base_info(resp =>
            {
                if (!resp.IsError(null))
                {
                    string updateInfo = resp.GetString("msg.update_info");
                    if (!string.IsNullOrWhiteSpace(updateInfo))
                    {
                        Config.get().AppUpdateInfo = updateInfo;
                        Config.save();
                    }
                }
                isRefreshingUpdateInfo = false;
                SysUtils.RunOnMain(() => callback?.Invoke());
            }, () =>
            {
                isRefreshingUpdateInfo = false;
                // 刷新失败：仍然走回调，让 chk_update 能用本地缓存继续判断
                SysUtils.RunOnMain(() => callback?.Invoke());
            });
        }

        /// <summary>
        /// Shows the cached avatar and nickname immediately, and asks the server only when the
        /// cached info needs an update or isForce is set. An avatar pointing to an existing local
        /// file is kept; missing nickname or avatar values become "--" before saving.
        /// </summary>
        public void initUserInfo(bool isForce = false)
        {
            DataItems.UserBaseInfo userBaseInfo = Config.get().UserBaseInfo;
            UserInfos.SetAvatar(userBaseInfo.Avatar);
            UserInfos.SetNickName(userBaseInfo.NickName);
            if (userBaseInfo.isNeedUpdate() || isForce)
            {
                serverAPI.get_uinfo(userBaseInfo.Token, resp =>
                {
                    if (userBaseInfo.Avatar == null || !System.IO.File.Exists(userBaseInfo.Avatar))
                    {
                        userBaseInfo.Avatar = resp.GetString("msg.avatar");
                    }
                    userBaseInfo.NickName = resp.GetString("msg.nickname");
                    userBaseInfo.NickName = userBaseInfo.NickName == null ? "--" : userBaseInfo.NickName;
                    userBaseInfo.Avatar = userBaseInfo.Avatar == null ? "--" : userBaseInfo.Avatar;
                    userBaseInfo.SignInfos = resp.GetString("msg.sign_scores");
                    userBaseInfo.ConSignDays = resp.GetInt("msg.con_sign_days");
                    userBaseInfo.setLevelScore(resp.GetInt("msg.score"), resp.GetInt("msg.score"));
                    Config.save();
                    UserInfos.SetData(userBaseInfo);
                    MsgBroadcaster.UpdateUserInfoEvent();
                });
            }
        }

        /// <summary>
        /// Creates the one-second timer and its handler once; later calls only restart the same
        /// timer, so handlers are not added twice.
        /// </summary>
        private void startSysTimer()
        {
            if (sysTimer == null)
            {
                sysTimer = new System.Windows.Threading.DispatcherTimer();
                sysTimer.Interval = TimeSpan.FromSeconds(1);
                sysTimer.Tick += (object? ss, EventArgs ee) =>
                {
                    checkUserProfieCard();
                    MsgBroadcaster.SysTimeEvent();
                };
            }
            sysTimer.Start();
        }

        /// <summary>
        /// With the default timeout of 2, a card left untouched is hidden on the third tick after
        /// it was shown.
        /// </summary>
        private void checkUserProfieCard()
        {
            if (B_UserProfileCard.IsVisible)
            {
                userProfileShowCurCounter++;
                if (userProfileShowCurCounter > userProfileShowTimeout)
                {
                    showUserProfileCard(false);
                }
            }
        }

        /// <summary>
        /// Maps a module instance back to its type name for loadModule. AIAgentAssist is tested
        /// before AIAssist, and any unmatched type yields an empty string, which loadModule
        /// ignores.
        /// </summary>
        private string getInstanceName(System.Windows.Controls.UserControl userControl)
        {
            string instancename = "";
            if (userControl is WindowRender)
            {
                instancename = nameof(WindowRender);
            }
            else if (userControl is SaveImages)
            {
                instancename = nameof(SaveImages);
            }
            else if (userControl is Img2Desc)
            {
                instancename = nameof(Img2Desc);
            }
            else if (userControl is MoreDetail)
            {
                instancename = nameof(MoreDetail);
            }
            else if (userControl is SetCenter)
            {
                instancename = nameof(SetCenter);
            }
            else if (userControl is ThreeDModel)
            {
                instancename = nameof(ThreeDModel);
            }
            else if (userControl is AIAgentAssist)
            {
                instancename = nameof(AIAgentAssist);
            }
            else if (userControl is AIAssist)
            {
                instancename = nameof(AIAssist);
            }
            else if (userControl is MatLibs)
            {
                instancename = nameof(MatLibs);
            }
            else if (userControl is ExeNavs)
            {
                instancename = nameof(ExeNavs);
            }
            return instancename;
        }

        /// <summary>
        /// Resolves the name, adjusts the sidebar for the target module, then reuses a cached
        /// instance or builds a new one. An empty name returns before anything changes.
        /// </summary>
        private void loadModule(string moduleName)
        {
            if (string.IsNullOrEmpty(moduleName))
            {
                return;
            }
            UiFreezeWatchdog.Note(moduleName);
            // Display titles become type names; the AI assistant title maps to AIAgentAssist.
            // Names that are already type names pass through unchanged.
            Dictionary<string, string> nameAlias = new Dictionary<string, string>
            {
                { NavTitles.T_ExeNavs, nameof(ExeNavs) },
                { NavTitles.T_WindowRender, nameof(WindowRender) },
                { NavTitles.T_SaveImages, nameof(SaveImages) },
                { NavTitles.T_Img2Desc, nameof(Img2Desc) },
                { NavTitles.T_MoreDetail, nameof(MoreDetail) },
                { NavTitles.T_ThreeDModel, nameof(ThreeDModel) },
                { NavTitles.T_AIAssist, nameof(AIAgentAssist) },
                { NavTitles.T_SetCenter, nameof(SetCenter) },
                { NavTitles.T_UserCenter, nameof(UserCenter) },
                { NavTitles.T_MatLibs, nameof(MatLibs) }
            };
            if (nameAlias.ContainsKey(moduleName))
            {
                moduleName = nameAlias[moduleName];
            }

            // Modules that support the sidebar; any other name, such as MatLibs, hides or closes
            // it.
            bool isOpenParamPanelModule = moduleName.Equals(nameof(WindowRender))
                || moduleName.Equals(nameof(MoreDetail))
                || moduleName.Equals(nameof(ThreeDModel))
                || moduleName.Equals(nameof(Img2Desc))
                || moduleName.Equals(nameof(AIAgentAssist))
                || moduleName.Equals(nameof(SaveImages))
                || moduleName.Equals(nameof(ExeNavs))
                || moduleName.Equals(nameof(UserCenter))
                || moduleName.Equals(nameof(SetCenter));

            // In integrated mode only the column is hidden or shown and isParamPanelOpen stays
            // true, so the sidebar comes back for the next sidebar module. In popup mode the panel
            // is closed outright without saving a preference.
            if (IsIntegratedSidebarEnabled() && isParamPanelOpen)
            {
                if (!isOpenParamPanelModule)
                {
                    SetIntegratedSidebarVisible(false);
                }
                else
                {
                    SetIntegratedSidebarVisible(true);
                }
            }
            else if (!isOpenParamPanelModule && isParamPanelOpen)
            {
                openParamPanel(false, false);
            }

            if (!isFirstWindowLoaded)
            {
                showExpendIcon(isOpenParamPanelModule);
            }

            // A cached home page is reused whatever the generation model, and its notification
            // panel is shown again.
            if (moduleName.Equals(nameof(ExeNavs)) && modules.ContainsKey(moduleName))
            {
                CurrentModule = modules[moduleName];
                ((ExeNavs)CurrentModule).ShowNotificationPanel(this);
                return;
            }
            else if (modules.ContainsKey(moduleName) && lastModel.Equals(Config.get().GenModel))
            {
                CurrentModule = modules[moduleName];
                if (moduleName.Equals(nameof(WindowRender)))
                {
                    ((WindowRender)CurrentModule).RestoreRenderLeftPanel(this);
                }
                return;
            }
            else
            {
                lastModel = Config.get().GenModel;
                if (moduleName.Equals(nameof(WindowRender)))
                {
                    WindowRender wr = new WindowRender();
                    modules[moduleName] = wr;
                    CurrentModule = wr;
                    M_WindowRender = wr;
                }
                else if (moduleName.Equals(nameof(SetCenter)))
                {
                    SetCenter sc = new SetCenter();
                    modules[moduleName] = sc;
                    CurrentModule = sc;
                    M_SetCenter = sc;
                }
                else if (moduleName.Equals(nameof(UserCenter)))
                {
                    UserCenter uc = new UserCenter();
                    modules[moduleName] = uc;
                    CurrentModule = uc;
                    M_UserCenter = uc;
                }
                else if (moduleName.Equals(nameof(SaveImages)))
                {
                    SaveImages aa = new SaveImages();
                    modules[moduleName] = aa;
                    CurrentModule = aa;
                    M_SaveImages = aa;
                }
                else if (moduleName.Equals(nameof(Img2Desc)))
                {
                    Img2Desc aa = new Img2Desc();
                    modules[moduleName] = aa;
                    CurrentModule = aa;
                    M_Img2Desc = aa;
                }
                else if (moduleName.Equals(nameof(MoreDetail)))
                {
                    MoreDetail md = new MoreDetail();
                    modules[moduleName] = md;
                    CurrentModule = md;
                    M_MoreDetail = md;

                }
                else if (moduleName.Equals(nameof(ThreeDModel)))
                {
                    ThreeDModel aa = new ThreeDModel();
                    modules[moduleName] = aa;
                    CurrentModule = aa;
                    M_ThreeDModel = aa;

                }
                else if (moduleName.Equals(nameof(AIAgentAssist)) || moduleName.Equals(nameof(AIAssist)))
                {
                    // Both assistant names create an AIAgentAssist and store it under the
                    // requested key and under AIAgentAssist, so either name reuses it.
                    AIAgentAssist agent = new AIAgentAssist();
                    modules[moduleName] = agent;
                    modules[nameof(AIAgentAssist)] = agent;
                    lastNavModule = this.CurrentModule;
                    CurrentModule = agent;
                    M_AIAgentAssist = agent;
                }
                else if (moduleName.Equals(nameof(MatLibs)))
                {
                    MatLibs mat = new MatLibs();
                    modules[moduleName] = mat;
                    lastNavModule = this.CurrentModule;
                    CurrentModule = mat;
                    M_MatLibs = mat;


                }
                else if (moduleName.Equals(nameof(ExeNavs)))
                {
                    ExeNavs exeNavs = new ExeNavs();
                    modules[moduleName] = exeNavs;
                    lastNavModule = this.CurrentModule;
                    CurrentModule = exeNavs;
                    M_ExeNavs = exeNavs;
                }
            }

            // Reached only when a new WindowRender was built, because the cached paths return
            // earlier. In integrated mode it opens the sidebar without saving the preference.
            if (!isFirstWindowLoaded && moduleName.Equals(nameof(WindowRender)) && IsIntegratedSidebarEnabled())
            {
                openParamPanel(true, false);
            }
        }

        /// <summary>
        /// Runs the current module's doInit with this window each time the module changes,
        /// including cached modules becoming current again. Nothing runs before Window_Loaded
        /// increments module_init_idx.
        /// </summary>
        private void OnModuleChanged()
        {
            if (module_init_idx == 0)
            {
                return;
            }
            if (CurrentModule is WindowRender)
            {
                ((WindowRender)CurrentModule).doInit(this);
            }
            else if (CurrentModule is SaveImages)
            {
                ((SaveImages)CurrentModule).doInit(this);
            }
            else if (currentModule is Img2Desc)
            {
                ((Img2Desc)CurrentModule).doInit(this);
            }
            else if (CurrentModule is MoreDetail)
            {
                ((MoreDetail)CurrentModule).doInit(this);
            }
            else if (CurrentModule is ThreeDModel)
            {
                ((ThreeDModel)CurrentModule).doInit(this);

            }
            else if (CurrentModule is AIAgentAssist)
            {
                ((AIAgentAssist)CurrentModule).doInit(this);
            }
            else if (CurrentModule is AIAssist)
            {
                ((AIAssist)CurrentModule).doInit(this);

            }
            else if (CurrentModule is SetCenter)
            {
                ((SetCenter)CurrentModule).doInit(this);

            }
            else if (CurrentModule is UserCenter)
            {
                ((UserCenter)CurrentModule).doInit(this);

            }
            else if (CurrentModule is MatLibs)
            {
                ((MatLibs)CurrentModule).doInit(this);

            }
            else if (CurrentModule is ExeNavs)
            {
                ((ExeNavs)CurrentModule).doInit(this);
            }
        }

        /// <summary>
        /// Saves window parameters, stops the local server and its worker, stops rendering and
        /// disposes the cloud service, disposes settings, stops 3D and shuts down the agent, then
        /// unsubscribes and destroys managed windows. On logout CefSharp is not shut down, because
        /// logout has already opened the login window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Config.initWinParam(this);
            if (sdWebUIServer != null)
            {
                sdWebUIServer.CloseServer();
                sdWebUIServer.StopWorker(); // 关键：确保线程在应用退出时彻底终止
            }
            if (M_WindowRender != null)
            {
                M_WindowRender?.StopSDWebUI();
                M_WindowRender?.C_WR_CloudService?.Dispose();
            }
            if (M_SetCenter != null)
            {
                M_SetCenter.Dispose();
            }
            if (M_ThreeDModel != null)
            {
                M_ThreeDModel.StopThreeDModel();
            }
            M_AIAgentAssist?.Shutdown();
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
            WindowManager.DestoryAll();

            isAppClosing = true;
            if (isLogout)
            {
                return;
            }
            CefSharpUtils.Exit(true);
        }

        #region "Param Panel"

        /// <summary>
        /// Dispatches to the integrated or popup implementation by the current mode, then refreshes
        /// the toggle icon.
        /// </summary>
        public void openParamPanel(bool isOpen, bool persistWindowRenderPreference = true)
        {
            if (IsIntegratedSidebarEnabled())
            {
                openIntegratedParamPanel(isOpen, persistWindowRenderPreference);
            }
            else
            {
                openPopupParamPanel(isOpen);
            }
            UpdateSidebarToggleIcon();
        }

        /// <summary>
        /// Popup mode: the minimum width ignores the sidebar because the panel sits outside the
        /// window. Opening makes the content transparent, opens the popup and lets
        /// RealignParamPanel move it into place before fading it in. Closing increments the token
        /// to cancel pending realigns and restores opacity. Main content loses its left rounding
        /// while the panel is attached.
        /// </summary>
        private void openPopupParamPanel(bool isOpen)
        {
            SyncColWindowHostForMode();
            UpdateWindowMinWidthForSidebar(false, true);
            isParamPanelOpen = isOpen;
            P_ParamPanel.Height = this.Height;
            B_MainContent.CornerRadius = isOpen
                ? new CornerRadius(0, 10, 10, 0)
                : new CornerRadius(10);
            SetIntegratedSidebarVisible(false);
            if (isOpen)
            {
                SetParamPanelOpacity(0);
                P_ParamPanel.IsOpen = true;
                RealignParamPanel();
            }
            else
            {
                paramPanelRealignToken++;
                SetParamPanelOpacity(1);
                P_ParamPanel.IsOpen = false;
                updateParamPanel();
            }
            if (!isFirstWindowLoaded)
            {
                showExpendIcon(!isOpen);
            }
        }

        /// <summary>
        /// Integrated mode. The window is resized only when the column's real visibility differs
        /// from the requested state. Opening widens the window by the sidebar width; closing
        /// shrinks it later by the same amount. The WindowRender preference is saved only when the
        /// logical state actually changed.
        /// </summary>
        private void openIntegratedParamPanel(bool isOpen, bool persistWindowRenderPreference)
        {
            SyncColWindowHostForMode();
            bool wasColWindowVisible = IsColWindowVisible();
            bool showCenterContent = false;

            bool wasPanelOpen = isParamPanelOpen;
            isParamPanelOpen = isOpen;
            if (P_ParamPanel.IsOpen)
            {
                paramPanelRealignToken++;
                SetParamPanelOpacity(1);
                P_ParamPanel.IsOpen = false;
            }

            if (wasColWindowVisible != isOpen)
            {
                if (isOpen)
                {
                    SetIntegratedSidebarVisible(true);
                    showCenterContent = true;
                    CaptureIntegratedSidebarCollapsedWindowWidth();
                    if (WindowState == WindowState.Normal)
                    {
                        this.Width = integratedSidebarCollapsedWindowWidth + IntegratedSidebarWidth;
                    }
                }
                else
                {
                    // While collapsing, the home page's layout updates are suspended until the
                    // deferred shrink has run, then resumed with a new measure pass.
                    ExeNavs currentBannerModule = CurrentModule as ExeNavs;
                    if (currentBannerModule != null)
                    {
                        currentBannerModule.SuppressLayoutUpdate(true);
                    }
                    UpdateWindowMinWidthForSidebar(false, false);
                    SetIntegratedSidebarVisible(false);
                    showCenterContent = true;
                    // The shrink is queued at ContextIdle so the collapsed column is laid out
                    // first. Example: 1260 wide becomes 900, with the base minimum as a floor.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (WindowState != WindowState.Normal) return;
                        // 侧栏退场：DWM 停一帧等新帧，避免过时位图拉伸/放大感
                        DwmFlush();
                        double collapsedWidth = Math.Max(defaultMinWindowWidth, this.Width - IntegratedSidebarWidth);
                        integratedSidebarCollapsedWindowWidth = collapsedWidth;
                        this.Width = collapsedWidth;
                        UpdateWindowMinWidthForSidebar(false);
                        ExeNavs deferBannerModule = CurrentModule as ExeNavs;
                        if (deferBannerModule != null)
                        {
                            deferBannerModule.SuppressLayoutUpdate(false);
                            deferBannerModule.InvalidateMeasure();
                        }
                    }), DispatcherPriority.ContextIdle);
                }
            }
            if (wasPanelOpen != isOpen)
            {
                if (persistWindowRenderPreference && CurrentModule is WindowRender)
                {
                    Config.get().IsWindowRenderSidebarExpanded = isOpen;
                    Config.save();
                }
            }
            // On open this raises MinWidth to base plus sidebar, e.g. 860, and widens a narrower
            // window; on close it lowers it to the base.
            UpdateWindowMinWidthForSidebar(isOpen, true);
            // When the visible state already matched, the column is still set to the requested
            // state here.
            if (!showCenterContent)
            {
                SetIntegratedSidebarVisible(isOpen);
            }
            B_MainContent.CornerRadius = new CornerRadius(10);
            if (!isFirstWindowLoaded)
            {
                bool isOpenParamPanelModule = CurrentModule is WindowRender
                    || CurrentModule is AIAgentAssist
                    || CurrentModule is MoreDetail
                    || CurrentModule is ThreeDModel
                    || CurrentModule is Img2Desc
                    || CurrentModule is SaveImages
                    || CurrentModule is ExeNavs;
                showExpendIcon(isOpenParamPanelModule);
            }
        }

        /// <summary>
        /// Positions the popup once it has actually opened, in popup mode and only while the
        /// sidebar is meant to be open.
        /// </summary>
        private void P_ParamPanel_Opened(object sender, EventArgs e)
        {
            if (!IsIntegratedSidebarEnabled() && isParamPanelOpen)
            {
                doUpdateParamPanel();
            }
        }

        /// <summary>
        /// Saves width, left edge and sidebar state, closes the sidebar without saving a
        /// preference, collapses the title and navigation rows and maximizes.
        /// </summary>
        public void moduleEnterFullScreen()
        {
            preFullScreenWidth = this.Width;
            preFullScreenLeft = this.Left;
            preFullScreenSidebarOpen = isParamPanelOpen;

            if (isParamPanelOpen)
            {
                if (IsIntegratedSidebarEnabled())
                {
                    SetIntegratedSidebarVisible(false);
                }
                else
                {
                    paramPanelRealignToken++;
                    SetParamPanelOpacity(1);
                    P_ParamPanel.IsOpen = false;
                    B_MainContent.CornerRadius = new CornerRadius(10);
                }
                isParamPanelOpen = false;
                UpdateSidebarToggleIcon();
            }

            GridLength zeroHeight = new GridLength(0);
            MainContent.RowDefinitions[0].Height = zeroHeight;
            MainContent.RowDefinitions[1].Height = zeroHeight;
            WindowState = WindowState.Maximized;
            isEnterFullScreen = true;
        }

        /// <summary>
        /// Restores the title row to 40 and the navigation row to 60, returns to the Normal state
        /// and then applies the saved width and left edge; the order matters because width and
        /// position are set after leaving Maximized.
        /// </summary>
        public void moduleExitFullScreen()
        {
            MainContent.RowDefinitions[0].Height = new GridLength(40);
            MainContent.RowDefinitions[1].Height = new GridLength(60);
            isEnterFullScreen = false;

            WindowState = WindowState.Normal;

            if (preFullScreenWidth > 0)
            {
                this.Width = preFullScreenWidth;
                this.Left = preFullScreenLeft;
            }

            // The integrated column is reopened directly without resizing, since the saved width
            // already included it; the popup path goes through openParamPanel.
            if (preFullScreenSidebarOpen)
            {
                if (IsIntegratedSidebarEnabled())
                {
                    isParamPanelOpen = true;
                    SetIntegratedSidebarVisible(true);
                    UpdateWindowMinWidthForSidebar(true, false);
                    UpdateSidebarToggleIcon();
                }
                else
                {
                    openParamPanel(true);
                }
            }
        }

        #endregion


        /// <summary>
        /// Forwards key presses only to the four module types that have triggerKeyDown; other
        /// modules get nothing.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (currentModule is MoreDetail)
            {
                ((MoreDetail)currentModule).triggerKeyDown(e);
            }
            else if (currentModule is WindowRender)
            {
                ((WindowRender)currentModule).triggerKeyDown(e);
            }
            else if (currentModule is SaveImages)
            {
                ((SaveImages)currentModule).triggerKeyDown(e);
            }
            else if (currentModule is ThreeDModel)
            {
                ((ThreeDModel)currentModule).triggerKeyDown(e);
            }
        }

        /// <summary>
        /// Debounces 3D rendering during moves and resizes: the first event deactivates the module,
        /// and every event restarts a 180 ms timer, so rendering resumes 180 ms after the last
        /// event. Example: events every 16 ms during a drag keep it paused until the drag stops.
        /// The resume targets whatever 3D module is current when the timer fires.
        /// </summary>
        private void Pause3DForWindowChange()
        {
            ThreeDModel tm = CurrentModule as ThreeDModel;
            if (tm == null)
            {
                return;
            }
            if (!_win3DPausedForMove)
            {
                tm.DeactivateThreeDModel();
                _win3DPausedForMove = true;
            }
            //重复操作只会重新排上一次，不会每次排新
            if (_win3DResumeTimer == null)
            {
                _win3DResumeTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(180)
                };
                _win3DResumeTimer.Tick += (s, _) =>
                {
                    _win3DResumeTimer.Stop();
                    if (_win3DPausedForMove)
                    {
                        _win3DPausedForMove = false;
                        ThreeDModel tm2 = CurrentModule as ThreeDModel;
                        tm2?.ActivateThreeDModel();
                    }
                };
            }
            _win3DResumeTimer.Stop();
            _win3DResumeTimer.Start();
        }

        /// <summary>
        /// Same 180 ms debounce for the agent module. If another agent instance was suspended, it
        /// is resumed before the current one is suspended. Returns true when an agent is current so
        /// the caller can skip panel sync until the timer fires.
        /// </summary>
        private bool PauseAgentForWindowChange()
        {
            AIAgentAssist agent = CurrentModule as AIAgentAssist;
            if (agent == null)
            {
                return false;
            }
            if (!_winAgentPausedForMove || !ReferenceEquals(_winAgentPausedModule, agent))
            {
                _winAgentPausedModule?.SetWindowChangeSuspended(false);
                _winAgentPausedModule = agent;
                agent.SetWindowChangeSuspended(true);
                _winAgentPausedForMove = true;
            }
            if (_winAgentResumeTimer == null)
            {
                _winAgentResumeTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(180)
                };
                _winAgentResumeTimer.Tick += WinAgentResumeTimer_Tick;
            }
            _winAgentResumeTimer.Stop();
            _winAgentResumeTimer.Start();
            return true;
        }

        /// <summary>
        /// Resumes the suspended agent and, if an agent is still current, runs the panel sync that
        /// was skipped during the move.
        /// </summary>
        private void WinAgentResumeTimer_Tick(object? s, EventArgs a)
        {
            _winAgentResumeTimer.Stop();
            if (_winAgentPausedForMove)
            {
                AIAgentAssist paused = _winAgentPausedModule;
                _winAgentPausedForMove = false;
                _winAgentPausedModule = null;
                paused?.SetWindowChangeSuspended(false);

                if (CurrentModule is AIAgentAssist)
                {
                    updateParamPanel();
                    doUpdateExtendIcon();
                }
            }
        }

        /// <summary>
        /// During a title-bar drag neither panel sync nor position tracking happens here;
        /// topheadWindowStopMove does both when the button is released.
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            Pause3DForWindowChange();
            bool suppressParamPanelSync = PauseAgentForWindowChange();

            if (!isDragging)
            {
                if (!suppressParamPanelSync)
                {
                    updateParamPanel();
                    doUpdateExtendIcon();
                }
                curLeft = this.Left;
                curTop = this.Top;
            }
        }

        #region "Top Head Icons"

        private void TB_ColToggle_DoubleClick(object sender, EventArgs e)
        {
        }

        #region

        #region "User Center Operations"
        /// <summary>
        /// The previous selection is read before clearTopBtnStatus resets it. Clicking again
        /// returns to the last navigation module and restyles the tabs; otherwise it opens the user
        /// center, and selecting its icon hides the navigation row.
        /// </summary>
        private void Btn_UserCenter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bool wasUserCenterSelected = isUserCenterSelected;
            clearTopBtnStatus();
            if (wasUserCenterSelected)
            {
                updateUserCenterIcon(false);
                loadModule(getInstanceName(lastNavModule));
                setNavBtnChecked(lastNavModuleName);
            }
            else
            {
                loadModule(nameof(UserCenter));
                updateUserCenterIcon(true);
            }
        }

        /// <summary>
        /// Showing the card resets the idle counter so the timer hides it only after a fresh
        /// timeout.
        /// </summary>
        private void showUserProfileCard(bool isShow)
        {
            if (isShow)
            {
                B_UserProfileCard.Visibility = Visibility.Visible;
                userProfileShowCurCounter = 0;
            }
            else
            {
                B_UserProfileCard.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reuses the user center button's click path instead of duplicating its logic.
        /// </summary>
        private void Img_GotoUserCenter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ElementController.TriggerImageClickEvent(Btn_UserCenter);
        }

        private void Img_ExitLogin_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MessageBoxUtils.Ask("确认退出登录吗?", "提示", IsOK =>
            {
                if (IsOK)
                {
                    logout();
                }
            });
        }

        /// <summary>
        /// Both events are static, so leaving this window subscribed would keep it reachable and
        /// let it react after unloading.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
            LanguageManager.LanguageChanged -= OnLanguageChanged;
        }

        private void OnLanguageChanged()
        {
            NavTitless.RefreshAllTitles();
            UpdateLangLabel();
        }

        /// <summary>
        /// Capturing the mouse makes the matching button-up reach this image, where the capture is
        /// released.
        /// </summary>
        private void Btn_Home_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Mouse.Capture((Image)sender);
            goHome();
        }

        /// <summary>
        /// Clears the top-bar selection, marks the home icon, loads the home module and leaves
        /// every navigation tab unselected.
        /// </summary>
        public void goHome()
        {
            clearTopBtnStatus();
            updateHomeIcon(true);
            loadModule(nameof(ExeNavs));
            resetNavChecked();
        }

        private void Btn_Home_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Mouse.Capture(null);
        }

        #endregion

        #endregion
        #endregion

        /// <summary>
        /// Any current language other than zh-CN switches to zh-CN.
        /// </summary>
        private void Btn_LangSwitch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            LanguageManager.SwitchLanguage(
                LanguageManager.CurrentLanguage == "zh-CN" ? "en-US" : "zh-CN");
            UpdateLangLabel();
        }

        /// <summary>
        /// The label shows the language a click would switch to: EN while Chinese is active.
        /// </summary>
        public void UpdateLangLabel()
        {
            if (TB_LangLabel == null) return;
            TB_LangLabel.Text = LanguageManager.CurrentLanguage == "zh-CN" ? "EN" : "中";
        }

        private void B_UserProfileCard_MouseMove(object sender, MouseEventArgs e)
        {
            userProfileShowCurCounter = 0;
        }

        private void Img_Extend_Popup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            openParamPanel(true);
        }

        /// <summary>
        /// Marking the event handled keeps the press from bubbling to parent drag handlers. In
        /// integrated mode the real column visibility is used because isParamPanelOpen can stay
        /// true while loadModule has hidden the column.
        /// </summary>
        private void Btn_SidebarToggle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            bool isCurrentlyOpen = IsIntegratedSidebarEnabled()
                ? IsColWindowVisible()
                : isParamPanelOpen;
            openParamPanel(!isCurrentlyOpen);
        }

        /// <summary>
        /// Lets the user drag the window by the top strip of the open integrated sidebar.
        /// </summary>
        private void IntegratedSidebarRoot_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsIntegratedSidebarEnabled() || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }
            if (!isParamPanelOpen || !IsColWindowVisible())
            {
                return;
            }

            if (!IsParamPanelDragArea(sender, e))
            {
                return;
            }

            BringAppToFront();
            try
            {
                DragMove();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Widens or narrows the window by the drag distance with base plus sidebar as the floor,
        /// and updates the remembered collapsed width. Example: 1260 with a delta of −500 clamps to
        /// 860, giving a collapsed width of 500.
        /// </summary>
        private void Thumb_IntegratedSidebarResize_DragDelta(object sender, DragDeltaEventArgs e)
        {
            if (!IsIntegratedSidebarEnabled()
                || !isParamPanelOpen
                || !IsColWindowVisible())
            {
                return;
            }
            if (WindowState != WindowState.Normal)
            {
                return;
            }
            double delta = e.HorizontalChange;
            if (Math.Abs(delta) < 0.1)
            {
                return;
            }
            double targetWindowWidth = Math.Max(defaultMinWindowWidth + IntegratedSidebarWidth, this.Width + delta);
            this.Width = targetWindowWidth;
            integratedSidebarCollapsedWindowWidth = Math.Max(defaultMinWindowWidth, targetWindowWidth - IntegratedSidebarWidth);
            e.Handled = true;
        }

        private void Img_Collapse_Popup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            openParamPanel(false);
        }

        private void B_UserProfileCard_MouseLeave(object sender, MouseEventArgs e)
        {
            showUserProfileCard(false);
        }

        /// <summary>
        /// Clears the user center and settings selections, then reuses the home button's click
        /// path.
        /// </summary>
        private void Img_ShowMainWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isUserCenterSelected)
            {
                updateUserCenterIcon(false);
            }
            if (isSetCenterSelected)
            {
                updateSetCenterIcon(false);
            }
            ElementController.TriggerImageClickEvent(Btn_Home);
        }

        private void Btn_UserCenter_MouseEnter(object sender, MouseEventArgs e)
        {
            showUserProfileCard(true);
        }

        private void TBL_Upgrade_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Deselecting the settings and user center icons also shows the navigation row again
        /// through updateNav.
        /// </summary>
        private void clearTopBtnStatus()
        {
            updateSetCenterIcon(false);
            updateHomeIcon(false);
            updateUserCenterIcon(false);
        }

        /// <summary>
        /// The toggle button stays visible while the sidebar is open even for modules that do not
        /// request it. In integrated mode the popup expand image is hidden.
        /// </summary>
        public void showExpendIcon(bool isShow)
        {
            if (IsIntegratedSidebarEnabled())
            {
                Img_Extend_Popup.Visibility = Visibility.Collapsed;
                if (Btn_SidebarToggle != null)
                {
                    bool shouldShow = isShow || isParamPanelOpen;
                    Btn_SidebarToggle.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
                    UpdateSidebarToggleIcon();
                }
                return;
            }
            Img_Extend_Popup.Visibility = isShow ? Visibility.Visible : Visibility.Collapsed;
            if (Btn_SidebarToggle != null)
            {
                bool shouldShow = isShow || isParamPanelOpen;
                Btn_SidebarToggle.Visibility = shouldShow ? Visibility.Visible : Visibility.Collapsed;
                UpdateSidebarToggleIcon();
            }
        }

        #region "Set Center Operations"
        /// <summary>
        /// Same toggle pattern as the user center button: a second click returns to the last
        /// navigation module.
        /// </summary>
        private void Btn_SetCenter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bool wasSetCenterSelected = isSetCenterSelected;
            clearTopBtnStatus();
            if (wasSetCenterSelected)
            {
                updateSetCenterIcon(false);
                loadModule(getInstanceName(lastNavModule));
                setNavBtnChecked(lastNavModuleName);
            }
            else
            {
                loadModule(nameof(SetCenter));
                updateSetCenterIcon(true);
            }
        }

        /// <summary>
        /// Selecting the settings page hides the navigation row; deselecting shows it.
        /// </summary>
        private void updateSetCenterIcon(bool isSelected)
        {
            isSetCenterSelected = isSelected;
            Btn_SetCenter.Source = ThemeUtils.getBitmapImage(isSelected ? "set_selected" : "set_normal");
            updateNav(!isSelected);
        }

        private void updateHomeIcon(bool isSelected)
        {
            isHomeSelected = isSelected;
            Btn_Home.Source = ThemeUtils.getBitmapImage(isSelected ? "home_selected" : "home");
        }

        private void updateUserCenterIcon(bool isSelected)
        {
            isUserCenterSelected = isSelected;
            Btn_UserCenter.Source = ThemeUtils.getBitmapImage(isSelected ? "user_selected" : "user_normal");
            updateNav(!isSelected);
        }
        #endregion
        #endregion

        #region "Top Canvas Mode"
        private void Btn_CanvasMode_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            OpenCanvasWindow();
        }

        /// <summary>
        /// 打开无限画布窗口（模块化导航也可调用）。
        /// </summary>
        public void OpenCanvasWindow()
        {
            if (isParamPanelOpen)
            {
                openParamPanel(false);
            }
            var canvasWindow = new InfiniteCanvasWindow();
            canvasWindow.Closed += (s, args) =>
            {
                this.Show();
                this.Activate();
            };
            canvasWindow.Show();
            this.Hide();
        }
        #endregion

        /// <summary>
        /// Sets the navigation row to 60 when shown and 0 when hidden.
        /// </summary>
        private void updateNav(bool isShowNav)
        {
            GridLength ml = new GridLength(isShowNav ? 60 : 0);
            MainContent.RowDefinitions[1].Height = ml;
        }

        /// <summary>
        /// Pauses 3D and agent work like a move does, records the new size, and consumes the
        /// one-shot isTriggerWindowSize flag. In popup mode the open panel follows the new height.
        /// In integrated mode with the sidebar closed the collapsed width is recaptured, so the
        /// next open adds the sidebar to the current width.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Pause3DForWindowChange();
            PauseAgentForWindowChange();
            tryInitDPIData();
            curWidth = e.NewSize.Width;
            curHeight = e.NewSize.Height;

            if (!isTriggerWindowSize)
            {
                lastHeight = e.NewSize.Height;
            }
            isTriggerWindowSize = false;
            if (!IsIntegratedSidebarEnabled() && isParamPanelOpen && P_ParamPanel.IsOpen)
            {
                P_ParamPanel.Height = this.Height;
                doUpdateParamPanel();
            }
            if (IsIntegratedSidebarEnabled() && !isParamPanelOpen)
            {
                CaptureIntegratedSidebarCollapsedWindowWidth();
            }
            UpdateSidebarResizeHandleVisibility();
        }


        /// <summary>
        /// Places the popup from the window's current position, with the same math as WndProc but a
        /// height 11.5 DIPs shorter than the window. Example at scale 1: Left 800 gives 800 − 360 +
        /// 15 = 455 px and Top 200 gives 206 px.
        /// </summary>
        private void doUpdateParamPanel()
        {
            if (IsIntegratedSidebarEnabled())
            {
                return;
            }
            double botOffset = 15;
            double topOffset = 11.5;


            P_ParamPanel.Height = this.Height - topOffset;
            Point point = new Point(this.Left, this.Top);
            int paramPanelLeft = (int)(dpiScaleData.dpiX * (point.X - IntegratedSidebarWidth + botOffset));
            int paramPanelTop = (int)(dpiScaleData.dpiY * (point.Y + 6));
            P_ParamPanel.UpdateWindow(paramPanelLeft, paramPanelTop);
        }

        /// <summary>
        /// Hides the content and parks the popup far off-screen, positions it at Loaded priority,
        /// then positions it again at ApplicationIdle once layout has settled and fades it in. A
        /// newer token or an inactive panel at either step cancels and only restores opacity.
        /// </summary>
        private void RealignParamPanel()
        {
            if (IsIntegratedSidebarEnabled())
            {
                return;
            }
            if (!IsParamPanelActive())
            {
                SetParamPanelOpacity(1);
                return;
            }
            int token = ++paramPanelRealignToken;
            SetParamPanelOpacity(0);
            MoveParamPanelOffscreen();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (token != paramPanelRealignToken || !IsParamPanelActive())
                {
                    SetParamPanelOpacity(1);
                    return;
                }
                doUpdateParamPanel();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (token != paramPanelRealignToken || !IsParamPanelActive())
                    {
                        SetParamPanelOpacity(1);
                        return;
                    }
                    doUpdateParamPanel();
                    SetParamPanelOpacity(1);
                }), DispatcherPriority.ApplicationIdle);
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Changes only the opacity of the popup's child content, so the popup keeps its position
        /// while invisible.
        /// </summary>
        private void SetParamPanelOpacity(double opacity)
        {
            if (IsIntegratedSidebarEnabled())
            {
                return;
            }
            if (P_ParamPanel?.Child is FrameworkElement content)
            {
                content.Opacity = opacity;
            }
        }

        /// <summary>
        /// Parks the popup at −10000 in both directions so it is out of view until
        /// RealignParamPanel places it.
        /// </summary>
        private void MoveParamPanelOffscreen()
        {
            if (IsIntegratedSidebarEnabled())
            {
                return;
            }
            P_ParamPanel.HorizontalOffset = -10000;
            P_ParamPanel.VerticalOffset = -10000;
        }

        /// <summary>
        /// True only in popup mode when the sidebar is meant to be open and the popup exists and is
        /// open.
        /// </summary>
        private bool IsParamPanelActive()
        {
            return !IsIntegratedSidebarEnabled() && isParamPanelOpen && P_ParamPanel != null && P_ParamPanel.IsOpen;
        }

        private void doUpdateExtendIcon()
        {
        }

        /// <summary>
        /// Integrated mode rounds all corners and matches the column to isParamPanelOpen. Popup
        /// mode squares the left corners while open and repositions an open popup.
        /// </summary>
        private void updateParamPanel()
        {
            if (IsIntegratedSidebarEnabled())
            {
                B_MainContent.CornerRadius = new CornerRadius(10);
                SetIntegratedSidebarVisible(isParamPanelOpen);
                return;
            }
            B_MainContent.CornerRadius = new CornerRadius(0, 10, 10, 0);
            if (isParamPanelOpen)
            {
                B_MainContent.CornerRadius = new CornerRadius(0, 10, 10, 0);

                if (P_ParamPanel.IsOpen)
                {
                    doUpdateParamPanel();
                }
            }
            else
            {
                B_MainContent.CornerRadius = new CornerRadius(10);
            }
        }

        private void TB_ColToggle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Clears the stored token and password, saves Config and opens the login window. isLogout
        /// is set before Close so Window_Closing skips the CefSharp exit.
        /// </summary>
        public void logout()
        {
            Config.get().UserBaseInfo.Token = "";
            Config.get().UserBaseInfo.Password = "";
            Config.save();
            MainStartWindow msw = new MainStartWindow();
            msw.Show();
            isLogout = true;
            this.Close();
        }

        /// <summary>
        /// Offers a single placement that shifts the popup left by its own width, putting it left
        /// of its target.
        /// </summary>
        private System.Windows.Controls.Primitives.CustomPopupPlacement[] PopupPlacementCallback(Size popupSize, Size targetSize, Point offset)
        {
            double x = -popupSize.Width;
            Point point = new Point(x, 0); // Right-alignment.
            return new CustomPopupPlacement[]
            {
                new CustomPopupPlacement(point, PopupPrimaryAxis.Horizontal)
            };
        }

        /// <summary>
        /// Returns the cached update info, or an empty string when it is missing or only
        /// whitespace.
        /// </summary>
        private string EnsureAppUpdateInfo()
        {
            string raw = Config.get().AppUpdateInfo;
            if (!String.IsNullOrWhiteSpace(raw))
            {
                return raw;
            }

            return "";
        }

        private static Version? NormalizeVersion(string rawVersion)
        {
            if (String.IsNullOrWhiteSpace(rawVersion))
            {
                return null;
            }
            string[] parts = rawVersion.Split('.');
            if (parts.Length == 0)
            {
                return null;
            }

            int segmentCount = Math.Min(parts.Length, 3);
            List<int> numbers = new List<int>(segmentCount);
            for (int i = 0; i < segmentCount; i++)
            {
                string segment = parts[i];
                int index = 0;
                while (index < segment.Length && Char.IsDigit(segment[index]))
                {
                    index++;
                }

                if (index == 0)
                {
                    break;
                }

                if (!int.TryParse(segment.Substring(0, index), out int current))
                {
                    return null;
                }
                numbers.Add(current);
            }

            if (numbers.Count == 0)
            {
                return null;
            }

            while (numbers.Count < 3)
            {
                numbers.Add(0);
            }

            try
            {
                return new Version(numbers[0], numbers[1], numbers[2]);
            }
            catch
            {
                return null;
            }
        }
    }
}
