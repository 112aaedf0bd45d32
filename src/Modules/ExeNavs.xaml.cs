/*
 * Drives the home page's tool-card grid. It shows card definitions from a per-language disk cache
 * first, then from a server fetch, and adds two cards defined locally. It then filters the cards
 * by category tag and keyword into the bound ExeNavItems and ExeNavGroups collections. Card size
 * is recomputed from the control's width, and the first render waits in the pending fields until
 * that width is usable. A click on a card maps its action string to a tab switch and a sub-panel
 * call on the main window, while the home input sends its text to the AI assistant tab. doInit
 * must run first, because it creates the server client that the fetch uses and subscribes to
 * language changes, which reset the fetch state and refetch.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace AIDesktopTools.Modules
{
    /// <summary>
    /// ExeNavs.xaml 的互動邏輯
    /// </summary>
    public partial class ExeNavs : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set once by doInit. The card-click and agent-input handlers call through it to switch
        /// tabs and open sub-panels.
        /// </summary>
        private MainWindow mainWindow;
        /// <summary>
        /// Created in doInit. get_exe_navs calls exe_navs on it, so the fetch depends on doInit
        /// having run first.
        /// </summary>
        private ServerAPI serverAPI;
        /// <summary>
        /// Becomes true only after a successful fetch. From then on get_exe_navs skips the network;
        /// OnLanguageChanged and a language mismatch in the response reset it to false.
        /// </summary>
        private Boolean isNavsInited = false;
        /// <summary>
        /// True while a request is in flight. It stops a second get_exe_navs call (from Loaded and
        /// doInit, for example) from starting an overlapping request.
        /// </summary>
        private Boolean isNavsLoading = false;
        /// <summary>上次渲染的工具卡数据 JSON，数据未变化时不重绘。</summary>
        private string lastRenderedNavsJson;
        /// <summary>
        /// Created lazily by ensureNotificationPanel, so doInit and ShowNotificationPanel share one
        /// instance.
        /// </summary>
        private EN_NotificationPanel notificationPanel;

        /// <summary>
        /// 为true时跳过layout更新（Home从隐藏恢复时用）
        /// </summary>
        private bool isSuppressLayoutUpdate = false;
        /// <summary>已渲染过首屏工具卡</summary>
        private bool hasRenderedNavs;
        /// <summary>
        /// 主页宽度未稳定时暂存的首屏数据，等宽度稳定后再排版。
        /// </summary>
        private JArray pendingInitialNavsData;
        /// <summary>
        /// Holds the JSON string matching pendingInitialNavsData, so that when the deferred render
        /// runs, lastRenderedNavsJson can be set to the same value and an identical later response
        /// is skipped.
        /// </summary>
        private string pendingInitialNavsJson;
        // Nav Search
        private MatLibTagItem curExeNavTagItem;
        /// <summary>
        /// Backing field for ExeNavSearchTopMarginHeight, recomputed by
        /// UpdateExeNavSearchTopMargin.
        /// </summary>
        private double exeNavSearchTopMarginHeight = 0;
        /// <summary>
        /// Created on first use in UserControl_SizeChanged. It runs the trailing relayout after a
        /// burst of resize events.
        /// </summary>
        private DispatcherTimer _resizeRelayoutTimer;
        /// <summary>
        /// Starts at MinValue, so the first resize after rendering always passes the throttle check
        /// and relays out at once.
        /// </summary>
        private DateTime _lastRelayoutAt = DateTime.MinValue;
        /// <summary>
        /// Minimum gap in milliseconds between immediate relayouts during resizing. Closer events
        /// are folded into one timer-driven relayout.
        /// </summary>
        private const int RelayoutThrottleMs = 40;
        #region properties
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The category tags shown above the grid. initExeNavTags rebuilds them, and the setter
        /// raises PropertyChanged so a replaced collection rebinds.
        /// </summary>
        public ObservableCollection<MatLibTagItem> ExeNavTagItems { get { return _exeNavTagItems; } set { _exeNavTagItems = value; OnPropertyChanged(nameof(ExeNavTagItems)); } }
        public ObservableCollection<ExeNavItem> ExeNavItems { get { return exeNavItems; } set { exeNavItems = value; OnPropertyChanged(nameof(ExeNavItems)); } }
        public ObservableCollection<ExeNavCategoryGroup> ExeNavGroups { get { return _exeNavGroups; } set { _exeNavGroups = value; OnPropertyChanged(nameof(ExeNavGroups)); } }

        // 隐藏的卡片（不在界面显示）—按 Action 字符串隐藏，后端切换后 ID 会变
        private static readonly System.Collections.Generic.HashSet<string> hiddenExeNavActions =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ArchFacadeTransfer",
            };

        // 分类映射（按 Action 字符串定义，不依赖 ID）
        private static readonly System.Collections.Generic.HashSet<string> catPopular =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "NanoBananaPro", "DesignAgent", "Trellis-3D" };

        private static readonly System.Collections.Generic.HashSet<string> catInterior =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "LayoutGeneration", "MaoPiAutoRender", "3Ddetailedrender", "SuRender", "RoomFurnRemove", "FurnitureList", "ReplaceBg", "FengGeZhuanHuan" };

        private static readonly System.Collections.Generic.HashSet<string> cat3DGen =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "MultiObjects3D", "Sam-body", "ObjMultiView" };

        private static readonly System.Collections.Generic.HashSet<string> catArch =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "ArchAerialRender", "ArchDetailRender", "WindowRender", "WindowCapRender" };
        /// <summary>
        /// Filtered flat list, rebuilt in place by applyExeNavFilter. The ExeNavItems property
        /// exposes it.
        /// </summary>
        public ObservableCollection<ExeNavItem> exeNavItems = new ObservableCollection<ExeNavItem>();
        /// <summary>
        /// Unfiltered master list of every card from the latest render, including the local cards.
        /// Filtering reads from it and never removes from it.
        /// </summary>
        private readonly List<ExeNavItem> allExeNavItems = new List<ExeNavItem>();
        public ObservableCollection<MatLibTagItem> _exeNavTagItems = new ObservableCollection<MatLibTagItem>();
        /// <summary>
        /// Last keyword read from the search box by applyExeNavFilter.
        /// </summary>
        private string exeNavSearchKeyword = "";
        public ObservableCollection<ExeNavCategoryGroup> _exeNavGroups = new ObservableCollection<ExeNavCategoryGroup>();
        /// <summary>
        /// The size setters return early on an unchanged value, so repeated updateLayout passes
        /// raise no redundant notifications to the bindings.
        /// </summary>
        public double ItemWidth { get { return itemWidth; } set { if (itemWidth == value) return; itemWidth = value; OnPropertyChanged(nameof(ItemWidth)); } }
        public double ItemHeight { get { return itemHeight; } set { if (itemHeight == value) return; itemHeight = value; OnPropertyChanged(nameof(ItemHeight)); } }
        public double WrapWidth { get { return wrapWidth; } set { if (wrapWidth == value) return; wrapWidth = value; OnPropertyChanged(nameof(WrapWidth)); } }

        /// <summary>
        /// Bound as the margin above the search area. Unlike the size setters, it notifies even
        /// when the value is unchanged.
        /// </summary>
        public double ExeNavSearchTopMarginHeight {
            get => exeNavSearchTopMarginHeight;
            set {
                exeNavSearchTopMarginHeight = value;
                OnPropertyChanged(nameof(ExeNavSearchTopMarginHeight));
            }
        }

        //计算得到的item宽度，默认为96
        private double itemWidth { get; set; } = 96;
        //计算得到的item高度，默认为96
        private double itemHeight { get; set; } = 96;
        //计算得到的自动换行块宽度
        private double wrapWidth { get; set; } = 420;
        #endregion
        public ExeNavs()
        {
            InitializeComponent();
            // Binds the XAML to this control's own properties and collections.
            this.DataContext = this;

        }

        /// <summary>
        /// Starts a fetch (which may render the disk cache or park it as pending). It then queues,
        /// at Loaded priority, a second attempt to render pending data and to size the search
        /// margin once layout has produced real sizes.
        /// </summary>
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e) {
        
        
            get_exe_navs();
            this.Dispatcher.BeginInvoke(new Action(() => {
                TryRenderPendingInitialNavs();
                UpdateExeNavSearchTopMargin();
            }), DispatcherPriority.Loaded);
        }
        private Boolean isFirstInit = true;
        /// <summary>
        /// One-time setup guarded by isFirstInit; later calls return immediately. It creates the
        /// server client, shows the notification panel in the main window's column content, builds
        /// the tags and then fetches, so tags exist before the first filter runs.
        /// </summary>
        public void doInit(MainWindow mainWindow)
        {
            if (!isFirstInit) return;
            isFirstInit = false;
            serverAPI = new ServerAPI();
            this.mainWindow = mainWindow;
            ensureNotificationPanel();
            mainWindow.SetColWindowContent(notificationPanel);
            notificationPanel.Init();
            mainWindow.showExpendIcon(true);
            // 订阅语言变化事件
            LanguageManager.LanguageChanged += OnLanguageChanged;
            initExeNavTags();

            get_exe_navs();
        }

        // 按需创建通知面板
        private void ensureNotificationPanel() {
            if (notificationPanel != null) return;
            notificationPanel = new EN_NotificationPanel();
        }

        /// <summary>
        /// Puts the shared notification panel back into the given window's column content, creating
        /// it if needed and re-running Init each time.
        /// </summary>
        public void ShowNotificationPanel(MainWindow mw) {
            ensureNotificationPanel();
            mw.SetColWindowContent(notificationPanel);
            notificationPanel.Init();
            mw.showExpendIcon(true);
        }

        /// <summary>处理语言变化</summary>
        private void OnLanguageChanged() {
            SysUtils.RunOnMain(() => {
                initExeNavTags();
                // 切语言：清缓存 + 重新拉数据，主页工具卡按当前语言展示
                isNavsInited = false;
                pendingInitialNavsData = null;
                pendingInitialNavsJson = null;
                get_exe_navs();
            });
        }
        /// <summary>
        /// 计算一行显示几个item(列数)，宽度比例，需要计算合适的宽度，还有高度
        /// </summary>
        private void updateLayout(int columns = -1) {
            double minWidth = 130;
            double maxWidth = 240;
            double margin = 10;

            int minColumns = 3;

            double containerWidth = ActualWidth;
            // With no width yet, it lays out for the minimum of three columns: container 420 gives
            // (420-30)/3=130, which snaps down to 128 and is raised back to the 130 minimum, with
            // height 156 and wrap width 422.
            if (containerWidth <= 0) {
                containerWidth = minColumns * (minWidth + margin);
            }
            else {
                containerWidth -= SystemParameters.VerticalScrollBarWidth + 2; // 滚动条宽
            }

            double totalMargin;
            double calculatedWidth;

            // 未指定列数时按容器宽度计算
            if (columns < 0) {
                // Ceiling division by the maximum card width plus margin gives enough columns that
                // each card stays at or below 240 before clamping.
                int safeColumns = (int)Math.Ceiling(containerWidth / (maxWidth + margin));
                columns = Math.Max(minColumns, safeColumns);
            }

            totalMargin = columns * margin;
            calculatedWidth = (containerWidth - totalMargin) / columns;

            if (calculatedWidth < minWidth) calculatedWidth = minWidth;
            else if (calculatedWidth > maxWidth) calculatedWidth = maxWidth;

            // Rounds the width down to a multiple of 8 but never below minWidth, so the minimum
            // can yield a width that is not a multiple of 8.
            calculatedWidth = Math.Max(minWidth, Math.Floor(calculatedWidth / 8) * 8);
            double itemHeightPx = Math.Floor(calculatedWidth * 1.2);

            // 含 WrapPanel 水平边距
            double wrapBlockWidth = columns * (calculatedWidth + margin) + 2;

            // Nothing changed, so it skips posting to the UI thread.
            if (itemWidth == calculatedWidth && itemHeight == itemHeightPx && wrapWidth == wrapBlockWidth) {
                return;
            }

            // The three properties are set together on the main thread, because the bound card
            // size and wrap width depend on each other.
            SysUtils.RunOnMain(() => {
                ItemWidth = calculatedWidth;
                ItemHeight = itemHeightPx;
                WrapWidth = wrapBlockWidth;
            });
        }
        /// <summary>
        /// 获取首页导航卡片数据。先用本地缓存秒出，再拉最新覆盖（stale-while-revalidate）。
        /// </summary>
        private void get_exe_navs() {
            // 先 渲染磁盘缓存（下次启动无网也能看到首屏卡）
            if (allExeNavItems.Count == 0 && pendingInitialNavsData == null) {
                // The cache file is chosen by the current language, so after a language switch the
                // other language's file is read.
                string cachedJson = readExeNavsCache();
                if (!string.IsNullOrEmpty(cachedJson)) {
                    try {
                        JArray cachedArr = JArray.Parse(cachedJson);
                        // A malformed cache is only traced. The network fetch below still runs and
                        // replaces it.
                        RenderNavsWhenLayoutReady(cachedArr, cachedJson);
                    }
                    catch (Exception cacheEx) {
                        Trace.WriteLine("[ExeNavs] 解析首页缓存失败: " + cacheEx.Message);
                    }
                }
            }

            if (isNavsInited || isNavsLoading) return;
            isNavsLoading = true;
            // 用当前前台语言发起拉取；若回包前切了语言则丢弃旧数据并按新语言重拉
            string reqLang = currentNavsLang();
            serverAPI.exe_navs(new HttpUtils.ResponseEvent(resp => {
                SysUtils.RunOnMain(() => {
                    isNavsLoading = false;
                    // The language changed while the request was pending. It discards the response
                    // and refetches in the new language; isNavsLoading was already cleared, so the
                    // recursive call is not blocked.
                    if (currentNavsLang() != reqLang) {
                        isNavsInited = false;
                        get_exe_navs();
                        return;
                    }
                    if (!resp.IsError()) {
                        JArray arr = resp.GetArray("msg");
                        string responseJson = arr?.ToString(Newtonsoft.Json.Formatting.None);
                        // 有网可用时才刷新 UI，且仅在数据变化时重绘（避免打断已打开的子面板）
                        if (responseJson != null && responseJson != lastRenderedNavsJson) {
                            RenderNavsWhenLayoutReady(arr, responseJson);
                        }
                        // 主页已恢复显示但此前被 SuppressLayoutUpdate 阻塞，补一次重排
                        if (hasRenderedNavs && ActualWidth > 0 && !isSuppressLayoutUpdate) {
                            updateLayout();
                        }
                        // Runs even when nothing was redrawn. An empty or null JSON is ignored
                        // inside the writer.
                        writeExeNavsCacheAsync(responseJson);
                        isNavsInited = true;
                    } else if (allExeNavItems.Count == 0) {
                        MessageBoxUtils.Error(resp.GetString("msg"));
                    }
                });
            }));
        }

        /// <summary>主页可见（尺寸 &gt; 0）才排版，避免在容器为 0 宽时用错 updateLayout(-1)</summary>
        private bool CanRenderNavsAtStableWidth() {
            // All three must hold: the control is loaded, has a positive width, and is not in a
            // suppressed layout phase.
            return IsLoaded && ActualWidth > 0 && !isSuppressLayoutUpdate;
        }

        /// <summary>
        /// 宽度稳定时立即排版；否则缓存 pending，Loaded 或切回主页时再排，
        /// 避免刚启动时主页宽度未定导致的窄排。
        /// </summary>
        private void RenderNavsWhenLayoutReady(JArray data, string json) {
            if (data == null) return;
            // Deferral applies only before the first render. After hasRenderedNavs is set, new
            // data renders at once, even at zero width.
            if (!hasRenderedNavs && !CanRenderNavsAtStableWidth()) {
                pendingInitialNavsData = data;
                pendingInitialNavsJson = json;
                return;
            }
            pendingInitialNavsData = null;
            pendingInitialNavsJson = null;
            renderExeNavsFromData(data);
            lastRenderedNavsJson = json;
        }

        /// <summary>
        /// Called from Loaded, SizeChanged and SuppressLayoutUpdate(false). It returns true only
        /// when it rendered, and clears the pending fields first so each parked payload is drawn
        /// once.
        /// </summary>
        private bool TryRenderPendingInitialNavs() {
            if (pendingInitialNavsData == null || !CanRenderNavsAtStableWidth()) return false;
            JArray data = pendingInitialNavsData;
            string json = pendingInitialNavsJson;
            pendingInitialNavsData = null;
            pendingInitialNavsJson = null;
            renderExeNavsFromData(data);
            lastRenderedNavsJson = json;
            return true;
        }

        /// <summary>
        /// Rebuilds allExeNavItems from scratch. It then re-applies layout and the current filter,
        /// so tag and keyword selections survive a refresh.
        /// </summary>
        private void renderExeNavsFromData(JArray data) {
            if (data == null) return;
            allExeNavItems.Clear();

            foreach (JObject item in data) {
                ExeNavItem navi = new ExeNavItem();
                navi.Title = item["title"].ToString();
                navi.Thumb = item["thumb"].ToString();
                navi.Desc = item["desc"].ToString();
                // 字符之间插入零宽空格，便于逐字换行
                navi.Desc = string.Join("\u200B", navi.Desc?.ToCharArray() ?? Array.Empty<char>());
                navi.Bg = ColorUtils.getBrush(item["bg"].ToString());
                navi.Action = item["action"].ToString();
                // Title overrides are applied per item during parsing, so they follow the language
                // active at render time.
                applyExeNavRename(navi);
                allExeNavItems.Add(navi);
            }

            // The local cards are added after the server cards, so their duplicate checks see the
            // server's list.
            insertLocalCard_WindowCapRender();
            insertLocalCard_Img2DXF();

            // Layout is computed before the filter refills the bound collections. hasRenderedNavs
            // is set last, which enables the resize relayouts in UserControl_SizeChanged.
            updateLayout();
            applyExeNavFilter();
            hasRenderedNavs = true;
        }

        /// <summary>当前前台语言对应的服务端语言：通用中/英卡片翻译。</summary>
        private static string currentNavsLang() {
            // Only "en-US" maps to "en"; any other language falls back to "zh-cn".
            return LanguageManager.CurrentLanguage == "en-US" ? "en" : "zh-cn";
        }

        private static string getExeNavsCachePath() {
            // One cache file per server language, stored under the application's base directory.
            return AppDomain.CurrentDomain.BaseDirectory + @"\cache\exenavs\exe_navs_" + currentNavsLang() + ".json";
        }

        private static string readExeNavsCache() {
            try {
                string path = getExeNavsCachePath();
                if (File.Exists(path)) {
                    return File.ReadAllText(path, Encoding.UTF8);
                }
            }
            catch (Exception ex) {
                Trace.WriteLine("[ExeNavs] 读首页缓存失败: " + ex.Message);
            }
            return null;
        }

        private static void writeExeNavsCacheAsync(string json) {
            if (string.IsNullOrEmpty(json)) return;
            // The file write runs off the UI thread. Failures are only traced, and the rendered
            // cards do not depend on the write.
            Task.Run(() => {
                try {
                    string path = getExeNavsCachePath();
                    FileUtils.CreateDirectory(path, true);
                    File.WriteAllText(path, json, Encoding.UTF8);
                }
                catch (Exception ex) {
                    Trace.WriteLine("[ExeNavs] 写首页缓存失败: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// 插入本地导航入口: 窗口渲染(WindowCapRender)
        /// </summary>
        private void insertLocalCard_WindowCapRender() {
            // 去重检查
            foreach (var item in allExeNavItems) {
                // Either action name counts as present, because both route to the same
                // window-capture view in triggerExeNavItem. The comparison here is case-sensitive,
                // unlike the category sets.
                if (item.Action == "WindowCapRender" || item.Action == "WindowRender")
                    return; // 已存在，不重复添加
            }

            var localItem = new ExeNavItem();
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            localItem.Title = isEn ? "Window Render" : "窗口渲染";
            localItem.Desc = isEn ? "Capture & render desktop windows" : "捕获并渲染桌面窗口";
            localItem.Bg = ColorUtils.getBrush("#2a2a3e");
            localItem.Action = "WindowCapRender";
            localItem.Thumb = ""; // 留空,不加载网络图片

            // 插入到 NanoBananaPro 之前
            int insertIdx = allExeNavItems.Count; // 默认末尾
            for (int i = 0; i < allExeNavItems.Count; i++) {
                if (allExeNavItems[i].Action == "NanoBananaPro") {
                    insertIdx = i;
                    break;
                }
            }
            allExeNavItems.Insert(insertIdx, localItem);
        }

        /// <summary>
        /// 插入本地导航入口: 图转DXF(Img2DXF)
        /// </summary>
        private void insertLocalCard_Img2DXF() {
            // 去重检查
            foreach (var item in allExeNavItems) {
                if (item.Action == "Img2DXF") return;
            }

            var localItem = new ExeNavItem();
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            localItem.Title = isEn ? "Image to DXF" : "图转DXF";
            localItem.Desc = isEn ? "Convert raster images to DXF vector" : "将位图转换为DXF矢量图";
            localItem.Bg = ColorUtils.getBrush("#2a3e2a");
            localItem.Action = "Img2DXF";
            localItem.Thumb = "";

            allExeNavItems.Add(localItem);
        }

        /// <summary>
        /// 导航卡片点击：触发对应功能
        /// </summary>
        private void G_NavItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Only Grid senders whose DataContext is an ExeNavItem are handled; other senders are
            // ignored.
            if (!TryGetExeNavItem(sender, out ExeNavItem item)) return;
            Trace.WriteLine("[ExeNavs] 点击卡片: Title=" + item.Title + ", Action=" + item.Action);
            triggerExeNavItem(item);
        }




        private void Home_AgentInput_KeyDown(object sender, KeyEventArgs e) {
            // Plain Enter sends and is marked handled. Shift+Enter is left to the text box.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) {
                e.Handled = true;
                homeAgentSend();
            }
        }

        private void Home_AgentSend_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            homeAgentSend();
        }

        private void homeAgentSend() {
            // Empty or whitespace-only input, or no main window yet, sends nothing.
            string text = (TB_HomeAgentInput?.Text ?? "").Trim();
            if (string.IsNullOrEmpty(text) || mainWindow == null) return;

            // The tab switch is queued before the seed-and-send call, with delays, so the
            // assistant tab is activated first. The text was copied to a local, so clearing the
            // box right afterwards does not affect what is sent.
            SysUtils.ExecuteInOrder(
                // 切换到 AI助手 tab
                (() => mainWindow.setNavChecked(NavTitles.T_AIAssist), DelayMs: 80, true),
                // 激活 tab 后播种文本并发送
                (() => mainWindow.M_AIAgentAssist?.SeedAndSend(text), DelayMs: 60, true)
            );

            // 清空输入框
            if (TB_HomeAgentInput != null) TB_HomeAgentInput.Text = "";
        }

        private void Home_AgentAttach_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (mainWindow == null) return;
            // Unlike send, this switches to the assistant even with empty text and only seeds the
            // input without sending.
            string text = (TB_HomeAgentInput?.Text ?? "").Trim();

            // 切换到 AI 助手，然后播种文本到输入框
            SysUtils.ExecuteInOrder(
                (() => mainWindow.setNavChecked(NavTitles.T_AIAssist), DelayMs: 80, true),
                (() => {
                    if (!string.IsNullOrEmpty(text))
                        mainWindow.M_AIAgentAssist?.SeedText(text);
                }, DelayMs: 60, true)
            );

            // 清空首页输入框
            if (TB_HomeAgentInput != null) TB_HomeAgentInput.Text = "";
        }

        /// <summary>
        /// 通用：根据 action 切换到对应 tab 并触发子面板切换
        /// </summary>
        private void triggerExeNavItem(ExeNavItem item) {
            // Each known action selects a main tab and then, after the given delays, opens the
            // matching sub-panel or example. An action matched by no branch does nothing. The
            // comparisons are exact and case-sensitive.
            string act = item.Action;
            // 产品效果图 → AI效果图示例
            if (act.Equals("MaoPiAutoRender")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_WindowRender), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.ShowAICloudRender(true), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.SetCloudExampleSafe(CloudExampleMaps.MaoPiAutoRender), DelayMs: 80, true)
                );
                return;
            }
            // 建筑方案深化 → AI规划分类
            if (act.Equals("ArchPlanDesign")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_WindowRender), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.ShowAICloudRenderArch(true), DelayMs: 50, true)
                );
                return;
            }
            // 建筑立面改造 → 更多细节 → 立面
            if (act.Equals("ArchFacadeTransfer")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("ArchFacadeTransferAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 作图设计 → AI效果图 → 作图设计
            if (act.Equals("EmptyRoomNSoftDesign")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_WindowRender), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.ShowAICloudRender(true), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.SetCloudExampleSafe(CloudExampleMaps.EmptyRoomNSoftDesign), DelayMs: 80, true)
                );
                return;
            }
            // redesign → 更多细节 服务Replicate → AI重绘
            if (act.Equals("ReplicateAIRedraw")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("ReplicateAIRedrawAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 漫游图多风格生成 → 多风格
            if (act.Equals("RoomMultiAngleGen")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("AIMultiAngleGenAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 产品换背景 → 智能抠图换背景
            if (act.Equals("ReplaceBg")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("ReplaceBgAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 改善AI跑图 → 快速放大
            if (act.Equals("MoreDetail")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("ReplicateAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 图生3D → 制作模型
            if (act.Equals("Trellis-3D")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_ThreeDModel), DelayMs: 50, true),
                    (() => mainWindow.M_ThreeDModel.switchThreeDModelServer("FalHunyuanTurboAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 单物体生成 → 制作模型 → 单物体生成
            if (act.Equals("ObjMultiView")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_ThreeDModel), DelayMs: 50, true),
                    (() => mainWindow.M_ThreeDModel.switchThreeDModelServer("ObjMultiViewAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 人体姿势生成 → 制作模型 → 人体姿势生成
            if (act.Equals("Sam-body")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_ThreeDModel), DelayMs: 50, true),
                    (() => mainWindow.M_ThreeDModel.switchThreeDModelServer("FalSamBodyAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 3D渲染 → AI效果图 → 3D渲染
            if (act.Equals("3Ddetailedrender")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_WindowRender), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.ShowAICloudRender(true), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.SetCloudExampleSafe(CloudExampleMaps.Render3DDetailed), DelayMs: 80, true)
                );
                return;
            }
            // 图片反推关键词 → 更多细节 视觉反推
            if (act.Equals("Img2Desc")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("QwenVLImg2PromptAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 家具模型库 → 素材工坊
            if (act.Equals("MatLibs")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MatLibs), DelayMs: 50, true)
                );
                return;
            }
            // 软装渲图 → AI效果图 → 软装渲图
            if (act.Equals("SuRender")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_WindowRender), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.ShowAICloudRender(true), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.SetCloudExampleSafe(CloudExampleMaps.SuRender), DelayMs: 80, true)
                );
                return;
            }
            // 快捷视频生成 → 更多细节 图片视频
            if (act.Equals("Img2Video")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("ReplicateImg2VideoAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 软装智能移除 → 家具移除
            if (act.Equals("RoomFurnRemove")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("RoomFurnRemoveAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 清水印
            if (act.Equals("RemoveWatermark")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("RemoveWatermarkAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 风格转换 → 内部风格转换
            if (act.Equals("FengGeZhuanHuan")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServerByTop("MD_Top_InteriorStyleTransfer"), DelayMs: 50, true)
                );
                return;
            }
            // 窗口渲染：顶部导航跳到 T_WindowRender，默认展示窗口截图区域
            if (act.Equals("WindowCapRender")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_WindowRender), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.ShowWindowCapture(), DelayMs: 80, true)
                );
                return;
            }
            // 兼容旧 action 名：原"窗口渲染"卡片
            if (act.Equals("WindowRender")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_WindowRender), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.ShowWindowCapture(), DelayMs: 80, true)
                );
                return;
            }
            // Nano Banana Pro → 更多细节 → Nano Banana Pro
            if (act.Equals("NanoBananaPro")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("NanoBananaProAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 文生图工具卡：切到窗口渲染 tab
            if (act.Equals("AIText2Image")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_WindowRender), DelayMs: 50, true)
                );
                return;
            }
            // 设计助手：切换到 AI助手 tab
            if (act.Equals("DesignAgent")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_AIAssist), DelayMs: 50, true)
                );
                return;
            }
            // Layout Generation → 更多细节 → 分层布局
            if (act.Equals("LayoutGeneration")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("LayoutGenerationAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 多物体模型 → 制作模型 → 多物体模型
            if (act.Equals("MultiObjects3D")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_ThreeDModel), DelayMs: 50, true),
                    (() => mainWindow.M_ThreeDModel.switchThreeDModelServer("MultiObjectsAPI"), DelayMs: 50, true)
                );
                return;
            }
            // 家具列表识别 → 更多细节 → 家具列表生成
            if (act.Equals("FurnitureList")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("SolveLiaEditAPI_SoftDecoration"), DelayMs: 50, true)
                );
                return;
            }
            // 建筑鸟瞰渲染 → AI效果图 → 建筑渲染（鸟瞰）
            if (act.Equals("ArchAerialRender")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_WindowRender), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.ShowAICloudRenderArch(true), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.SetCloudExampleArchSafe(CloudExampleArchMaps.HighModRender), DelayMs: 80, true)
                );
                return;
            }
            // 建筑细部渲染 → AI效果图 → 建筑渲染（外观精修）
            if (act.Equals("ArchDetailRender")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_WindowRender), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.ShowAICloudRenderArch(true), DelayMs: 50, true),
                    (() => mainWindow.M_WindowRender.SetCloudExampleArchSafe(CloudExampleArchMaps.MatRefine), DelayMs: 80, true)
                );
                return;
            }
            // 图转DXF: 跳到 T_MoreDetail tab, 切换到 Img2DXF 子菜单
            if (act.Equals("Img2DXF")) {
                SysUtils.ExecuteInOrder(
                    (() => mainWindow.setNavChecked(NavTitles.T_MoreDetail), DelayMs: 50, true),
                    (() => mainWindow.M_MoreDetail.switchMoreDetailServer("Img2DXF"), DelayMs: 50, true)
                );
                return;
            }
        }

        private void SV_List_ScrollChanged(object sender, ScrollChangedEventArgs e) {

        }

        /// <summary>
        /// Each resize refreshes the search margin and retries a deferred first render. Card
        /// relayout happens only after cards exist, at a positive width and without suppression.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e) {
            UpdateExeNavSearchTopMargin();
            TryRenderPendingInitialNavs();
            if (!hasRenderedNavs || e.NewSize.Width <= 0 || isSuppressLayoutUpdate) {
                return;
            }

            // Leading edge: at least 40 ms since the last relayout, so it relays out now and
            // cancels any pending trailing run.
            if ((DateTime.Now - _lastRelayoutAt).TotalMilliseconds >= RelayoutThrottleMs) {
                _resizeRelayoutTimer?.Stop();
                _lastRelayoutAt = DateTime.Now;
                updateLayout();
                return;
            }

            if (_resizeRelayoutTimer == null) {
                _resizeRelayoutTimer = new DispatcherTimer {
                    Interval = TimeSpan.FromMilliseconds(RelayoutThrottleMs)
                };
                _resizeRelayoutTimer.Tick += (s, _) => {
                    _resizeRelayoutTimer.Stop();
                    _lastRelayoutAt = DateTime.Now;
                    updateLayout();
                };
            }

            // Trailing edge: restarting the timer moves the relayout to 40 ms after the latest
            // event, so the final size of a drag is always laid out.
            _resizeRelayoutTimer.Stop();
            _resizeRelayoutTimer.Start();
        }

        /// <summary>
        /// 外部控制布局更新的抑制状态。
        /// 当Home从隐藏恢复时，抑制SizeChanged中的updateLayout，
        /// 因为此时listBorder宽度可能已被预先设为目标值，
        /// 再调updateLayout会导致从ActualWidth重算而覆盖预设值。
        /// </summary>
        public void SuppressLayoutUpdate(bool suppress) {
            isSuppressLayoutUpdate = suppress;
            // 解除抑制时主动触发一次布局更新，确保卡片排版正确
            if (!suppress) {
                TryRenderPendingInitialNavs();
                if (hasRenderedNavs) {
                    updateLayout();
                }
            }
        }

        /// <summary>
        /// 导航卡片鼠标进入：高亮边框
        /// </summary>
        private void G_NavItem_MouseEnter(object sender, MouseEventArgs e) {
            if (!TryGetExeNavItem(sender, out ExeNavItem item)) return;
            // Sets the hover border on the bound item, so the change shows through its binding.
            item.BorderColor = ColorUtils.getBrush("#5e9bff");
        }

        /// <summary>
        /// 导航卡片鼠标离开：恢复透明
        /// </summary>
        private void G_NavItem_MouseLeave(object sender, MouseEventArgs e) {
            if (!TryGetExeNavItem(sender, out ExeNavItem item)) return;
            item.BorderColor = System.Windows.Media.Brushes.Transparent;
        }

        private static bool TryGetExeNavItem(object sender, out ExeNavItem item) {
            item = null;

            // Handlers are shared by card templates whose root is a Grid bound to an ExeNavItem;
            // anything else yields false with item null.
            if (!(sender is Grid grid)) return false;

            item = grid.DataContext as ExeNavItem;
            return item != null;
        }


        #region 工具搜索
        // 初始化导航标签
        private void initExeNavTags() {
            // Rebuilds the tags with names in the current language and resets the selection to the
            // first tag, "all". This also resets any tag chosen before a language change.
            ExeNavTagItems.Clear();
            var tagDefs = new[] {
                new { Key = "all",      Name = LanguageManager.GetString("Home_TagAll") },
                new { Key = "arch",     Name = LanguageManager.GetString("Home_TagArch") },
                new { Key = "interior", Name = LanguageManager.GetString("Home_TagInterior") },
                new { Key = "edit",     Name = LanguageManager.GetString("Home_TagEdit") },
                new { Key = "other",    Name = LanguageManager.GetString("Home_TagOther") },
            };
            foreach (var t in tagDefs) {
                MatLibTagItem tagItem = new MatLibTagItem(t.Name);
                tagItem.Tag = t.Key;
                ExeNavTagItems.Add(tagItem);
            }

            if (ExeNavTagItems.Count > 0) {
                curExeNavTagItem = ExeNavTagItems[0];
                curExeNavTagItem.setChecked(ExeNavTagItems, true);
            }

            // The filter is re-applied only when cards exist. Before the first render,
            // renderExeNavsFromData applies it.
            if (allExeNavItems.Count > 0) {
                applyExeNavFilter();
            }
        }
        private void applyExeNavFilter() {
            // Reads the keyword from the box on every call, so each trigger (Enter, search icon,
            // cleared box, tag click, render) filters by the current text.
            exeNavSearchKeyword = TB_ExeNavKeyword?.Text?.Trim() ?? "";
            // With no tag selected, or the current tag unchecked after a toggle, the filter treats
            // it as "all".
            string tagKey = curExeNavTagItem != null && curExeNavTagItem.IsChecked ? curExeNavTagItem.Tag : "all";

            // Hidden actions are dropped here, so they never reach either bound collection. Items
            // with a null action are kept.
            var filtered = allExeNavItems.Where(item => item.Action == null || !hiddenExeNavActions.Contains(item.Action));

            if (!string.IsNullOrWhiteSpace(tagKey) && !tagKey.Equals("all")) {
                // getExeNavCategory never returns "other", so the "other" tag matches the
                // catch-all "edit" cards; edit and other share the same display group.
                string catKey = tagKey.Equals("other") ? "edit" : tagKey;
                filtered = filtered.Where(item => getExeNavCategory(item).Equals(catKey));
            }

            if (!string.IsNullOrWhiteSpace(exeNavSearchKeyword)) {
                string keyword = exeNavSearchKeyword.ToLowerInvariant();
                filtered = filtered.Where(item => exeNavKeywordMatch(item, keyword));
            }

            // The query is materialized once so both the flat list and the groups use the same
            // result.
            var result = filtered.ToList();

            ExeNavItems.Clear();
            foreach (var item in result) {
                ExeNavItems.Add(item);
            }

            // Groups are sorted popular, interior, gen3d, arch, then edit. The category key maps
            // edit to "Home_Cat_Edit" through categoryDisplay's default.
            var groups = result.GroupBy(it => getExeNavCategory(it))
                               .OrderBy(g => categoryOrder(g.Key));
            ExeNavGroups.Clear();
            foreach (var g in groups) {
                var group = new ExeNavCategoryGroup { Title = categoryDisplay(g.Key) };
                // Stable ordering by cardSubOrder keeps the master-list order among cards with
                // equal sub-order and moves FengGeZhuanHuan to the end of its group.
                foreach (var it in g.OrderBy(x => cardSubOrder(x.Action))) group.Items.Add(it);
                ExeNavGroups.Add(group);
            }
        }

        // 前端改名覆盖
        private void applyExeNavRename(ExeNavItem item) {
            if (item == null) return;
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            if (item.Action == "MaoPiAutoRender") {
                item.Title = isEn ? "Room Design" : "房间设计";
            } else if (item.Action == "3Ddetailedrender") {
                item.Title = isEn ? "3D Render" : "3D 渲染";
            }
        }

        // 分类排序；同分类内按子序号
        private static int categoryOrder(string cat) {
            switch (cat) {
                case "popular":  return 0;
                case "interior": return 1;
                case "gen3d":    return 2;
                case "arch":     return 3;
                default:         return 4; // edit / other
            }
        }
        private static int cardSubOrder(string action) {
            // Every other action gets 0, so 100 places this card after the rest of its category.
            if (action == "FengGeZhuanHuan") return 100; // 排在同分类末尾
            return 0;
        }

        /// <summary>
        /// Titles are looked up at filter time, so they follow the language active when
        /// applyExeNavFilter runs.
        /// </summary>
        private string categoryDisplay(string cat) {
            switch (cat) {
                case "popular":  return LanguageManager.GetString("Home_Cat_Popular");
                case "interior": return LanguageManager.GetString("Home_Cat_Interior");
                case "gen3d":    return LanguageManager.GetString("Home_Cat_3DGen");
                case "arch":     return LanguageManager.GetString("Home_Cat_Arch");
                default:         return LanguageManager.GetString("Home_Cat_Edit");
            }
        }

        // 按 action 字符串判断分类 key（后端切换后 ID 会变，不能再用 Id）
        private string getExeNavCategory(ExeNavItem item) {
            // The checks run in order, so an action in more than one set takes the earliest
            // category. A null item or action falls through to "edit".
            string action = item?.Action ?? "";

            // 1. 热门
            if (catPopular.Contains(action))  return "popular";
            // 2. 内景：室内设计
            if (catInterior.Contains(action)) return "interior";
            // 3. 生3D：单物体/多物体/人体姿势 生成
            if (cat3DGen.Contains(action))    return "gen3d";
            // 4. 外景：建筑渲染
            if (catArch.Contains(action))     return "arch";

            return "edit";
        }

        private bool exeNavKeywordMatch(ExeNavItem item, string keyword) {
            string title = item?.Title ?? "";
            var desc = item?.Desc?.Replace("\u200B", "") ?? "";
            return title.ToLowerInvariant().Contains(keyword)
                || desc.ToLowerInvariant().Contains(keyword);
        }

        private void B_ExeNavTagItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (!(sender is Border border)) return;
            curExeNavTagItem = border.DataContext as MatLibTagItem;
            if (curExeNavTagItem == null) return;
            // Clicking the checked tag unchecks it. applyExeNavFilter then falls back to "all".
            curExeNavTagItem.setChecked(ExeNavTagItems, !curExeNavTagItem.IsChecked);
            applyExeNavFilter();

            // 选中非"全部"标签时保持标签行显示
            if (curExeNavTagItem != null && !string.Equals(curExeNavTagItem.Tag, "all", StringComparison.OrdinalIgnoreCase)) {
                G_ExeNavTagItems.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Enter applies the filter. Typing alone does not, except when the box becomes empty.
        /// </summary>
        private void TB_ExeNavKeyword_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                applyExeNavFilter();
            }
        }

        private void TB_ExeNavKeyword_TextChanged(object sender, TextChangedEventArgs e) {
            // Clearing the box restores the unfiltered view right away. Non-empty edits wait for
            // Enter or the search icon.
            if (string.IsNullOrWhiteSpace(TB_ExeNavKeyword.Text)) {
                applyExeNavFilter();
            }
        }

        private void Img_ExeNavSearch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            applyExeNavFilter();
        }

        #endregion

        private void B_ExeNavSearchArea_MouseEnter(object sender, MouseEventArgs e) {
            // 鼠标进入搜索区时显示标签行
            G_ExeNavTagItems.Visibility = Visibility.Visible;
        }

        private void G_ExeNavBottomArea_MouseLeave(object sender, MouseEventArgs e) {
            // The row collapses when "all" is the checked tag or no tag is checked. A checked
            // specific tag keeps it visible.
            bool isAllTagDefault = curExeNavTagItem != null && curExeNavTagItem.IsChecked && string.Equals(curExeNavTagItem.Tag, "all", StringComparison.OrdinalIgnoreCase);
            bool noTagSelected = curExeNavTagItem == null || !curExeNavTagItem.IsChecked;

            if (isAllTagDefault || noTagSelected) {
                G_ExeNavTagItems.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateExeNavSearchTopMargin() {
            if (B_ExeNavSearchArea == null) return;

            var window = Window.GetWindow(this);
            // Skipped until the window and the search area have real heights, so no margin is
            // computed from zero sizes.
            if (window == null || window.ActualHeight <= 0 || B_ExeNavSearchArea.ActualHeight <= 0) return;

            // The bottom-left corner of the search area is converted into window coordinates to
            // measure the space left beneath it.
            var searchPoint = B_ExeNavSearchArea.TranslatePoint(new Point(0, B_ExeNavSearchArea.ActualHeight), window);
            double spaceBelowSearch = window.ActualHeight - searchPoint.Y;
            if (spaceBelowSearch < 0) spaceBelowSearch = 0;

            // The margin is two ninths of the space below. For example, a 900 px window with the
            // search bottom at 450 gives 450 * 2 / 9 = 100.
            ExeNavSearchTopMarginHeight = Math.Max(0, spaceBelowSearch * 2 / 9);
        }
    }
}
