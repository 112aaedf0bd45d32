/*
 * Runs the image-editing workspace. It keeps a list of tool entries, and each entry names an API
 * and up to three panel controls: a main panel, a top panel and a mid-right panel. Choosing an
 * entry from the combo box, from the function sidebar, or by API name or top-panel name always
 * ends in switchMoreDetailServer. That method loads the panels by type name into three caches, so
 * each control is built once and then reused. The property setters hand every newly shown control
 * to its doInit. doRun, doSaveImage and cancelCurrentTask send work to the current controls, and
 * the full-screen methods collapse rows of MainContent.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Extends;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Windows.Threading;
using static System.Net.Mime.MediaTypeNames;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// More_Detail.xaml 的交互逻辑
    /// </summary>
    public partial class MoreDetail : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Path of the image picked for the current tool. doRun checks it with File.Exists for
        /// every tool not on its exempt list, and showUploadPreview and ApplyEditHistoryItem
        /// overwrite it. An empty value makes File.Exists false, so those tools stop with an error
        /// message.
        /// </summary>
        public string selected_upfile = "";
        public string param_upfile = ""; // 上传到服务器的文件

        // 属性：MoreDetailItems 下拉框数据列表
        public ObservableCollection<MoreDetailServerData> moreDetailItems = new ObservableCollection<MoreDetailServerData>();
        /// <summary>
        /// initMoreDetailServers clears and refills this same instance, so listeners see item
        /// changes through the collection's own notifications. Only replacing the whole collection
        /// goes through this setter's PropertyChanged.
        /// </summary>
        public ObservableCollection<MoreDetailServerData> MoreDetailItems
        {
            get { return moreDetailItems; }
            set
            {
                moreDetailItems = value;
                OnPropertyChanged("MoreDetailItems");
            }
        }

        // 属性：CurrentComponent 当前显示的组件
        private UserControl? currentComponent;
        /// <summary>
        /// Main panel control. The setter ignores a reassignment of the same instance, so
        /// OnComponentChanged, and with it doInit, runs only when a different control is shown.
        /// </summary>
        public UserControl? CurrentComponent
        {
            get { return currentComponent; }
            set
            {
                if (currentComponent != value)
                {
                    currentComponent = value;
                    OnPropertyChanged("CurrentComponent");
                    OnComponentChanged();
                }
            }
        }

        // 属性：CurrentComponentModel 当前操作模式组件
        private UserControl? currentComponentModel;
        /// <summary>
        /// The control that owns the current tool's result. switchMoreDetailServer sets it to the
        /// top panel when the entry has a topComponent, and otherwise to the main panel.
        /// doSaveImage chooses its image source by this control's type. Unlike the neighbouring
        /// properties, it raises no PropertyChanged.
        /// </summary>
        public UserControl? CurrentComponentModel
        {
            get { return currentComponentModel; }
            set
            {
                if (currentComponentModel != value)
                {
                    currentComponentModel = value;
                }
            }
        }

        // 属性：CurrentComponentTop 当前显示的组件
        private UserControl? currentComponentTop;
        /// <summary>
        /// Has the same change guard as CurrentComponent. Moving between entries that share a top
        /// control, such as the two Nano Banana entries that both use MD_NanoBananaPro, therefore
        /// does not run doInit again.
        /// </summary>
        public UserControl? CurrentComponentTop
        {
            get { return currentComponentTop; }
            set
            {
                if (currentComponentTop != value)
                {
                    currentComponentTop = value;
                    OnPropertyChanged("CurrentComponentTop");
                    OnComponentTopChanged();
                }
            }
        }

        // 属性：CurrentComponent 当前显示的组件
        private UserControl? midRightComponent;
        /// <summary>
        /// OnMidRightComponentChanged runs on every change, with no init counter, so a mid-right
        /// control gets doInit even during startup.
        /// </summary>
        public UserControl? MidRightComponent
        {
            get { return midRightComponent; }
            set
            {
                if (midRightComponent != value)
                {
                    midRightComponent = value;
                    OnPropertyChanged("MidRightComponent");
                    OnMidRightComponentChanged();
                }
            }
        }

        // 组件属性
        public MD_Params C_MD_Params { get; set; }
        /// <summary>
        /// Typed references that the load methods fill the first time each control is created. Each
        /// one stays null until its tool has been selected once, which is why cancelCurrentTask and
        /// the resolution getters guard against null.
        /// </summary>
        public MD_MoreDetail C_MD_MoreDetail { get; set; }
        public MD_RemoveBg C_MD_RemoveBg { get; set; }
        public MD_Top_Default C_MD_Top_Default { get; set; }
        public MD_Top_Default_Prompt C_MD_Top_Default_Prompt { get; set; }
        public MD_Top_ReplaceBg C_MD_Top_ReplaceBg { get; set; }
        public MD_RoomFurnRemove C_MD_RoomFurnRemove { get; set; }
        public MD_RemoveWatermark C_MD_RemoveWatermark { get; set; }
        public MD_Top_ReplicateAIRedraw C_MD_Top_ReplicateAIRedraw { get; set; }
        public MD_NanoBananaPro C_MD_NanoBananaPro { get; set; }
        public MD_GptImage2 C_MD_GptImage2 { get; set; }
        public Img2Desc C_Img2Desc { get; set; }
        public MD_MidRight_Default C_MD_MidRight_Default { get; set; }
        public MD_MidRight_Img2Desc C_MD_MidRight_Img2Desc { get; set; }
        public MD_MidRight_NanoBanana C_MD_MidRight_NanoBanana { get; set; }
        public MD_MidRight_GptImage2 C_MD_MidRight_GptImage2 { get; set; }
        public MD_MidRight_ObjReplace C_MD_MidRight_ObjReplace { get; set; }
        public MD_Img2Video C_MD_Img2Video { get; set; }
        public MD_MidRight_Img2Video C_MD_MidRight_Img2Video { get; set; }
        public MD_MidRight_ArchFacadeTransfer C_MD_MidRight_ArchFacadeTransfer { get; set; }
        public MD_Top_ArchFacadeTransfer C_MD_Top_ArchFacadeTransfer { get; set; }
        public MD_Top_InteriorStyleTransfer C_MD_Top_InteriorStyleTransfer { get; set; }
        public MD_Top_Text2Image C_MD_Top_Text2Image { get; set; }
        public MD_MidRight_Text2Image C_MD_MidRight_Text2Image { get; set; }
        public MD_SoftDecoration C_MD_SoftDecoration { get; set; }
        public MD_Img2DXF C_MD_Img2DXF { get; set; }
        public MD_DxfPreview C_MD_DxfPreview { get; set; }
        public MD_Top_LayoutGeneration C_MD_Top_LayoutGeneration { get; set; }
        public MD_MidRight_LayoutGeneration C_MD_MidRight_LayoutGeneration { get; set; }
        public MD_Top_LayoutRender C_MD_Top_LayoutRender { get; set; }
        public MD_MidRight_LayoutRender C_MD_MidRight_LayoutRender { get; set; }
        public MD_Top_AIMultiAngle C_MD_Top_AIMultiAngle { get; set; }

        public string GetNanoBananaResolution()
        {
            // Falls back to "1K" when the Nano Banana mid-right control has never been created, so
            // callers get a value before that tool is first opened.
            return C_MD_MidRight_NanoBanana != null ? C_MD_MidRight_NanoBanana.GetSelectedResolution() : "1K";
        }

        public string GetGptImage2Resolution()
        {
            // The ?. and ?? pair returns the default both when the control is missing and when its
            // getter returns null.
            return C_MD_MidRight_GptImage2?.GetSelectedResolution() ?? "1K";
        }

        public string GetGptImage2Quality()
        {
            // Quality falls back to "medium" in the same two cases.
            return C_MD_MidRight_GptImage2?.GetSelectedQuality() ?? "medium";
        }

        public string GetText2ImageResolution()
        {
            // The default here is "2K", unlike the "1K" used by the other getters.
            return C_MD_MidRight_Text2Image != null ? C_MD_MidRight_Text2Image.GetSelectedResolution() : "2K";
        }

        public string GetObjReplaceResolution()
        {
            // Reads a property instead of calling a method, and defaults to "1K" while the
            // object-replace mid-right control is absent.
            return C_MD_MidRight_ObjReplace != null ? C_MD_MidRight_ObjReplace.SelectedResolution : "1K";
        }

        // 获取当前是否是 Nano Banana / Nano Banana V1 模式
        public bool IsCurrentNanoBananaV1()
        {
            // True only when an entry is selected and its api_name is NanoBananaV1API. With
            // nothing selected it returns false.
            return moreDetailServerData != null && moreDetailServerData.api_name.Equals("NanoBananaV1API");
        }

        // 获取当前 Nano Banana 模式作为 API 可用的值 ("banana1" 或 "banana2")
        public string GetCurrentNanoBananaMode()
        {
            // Example: the NanoBananaProAPI entry gives "banana2", and the NanoBananaV1API entry
            // gives "banana1". With no selection the result is also "banana2".
            return IsCurrentNanoBananaV1() ? "banana1" : "banana2";
        }

        // 通过类名字符串映射到类型
        private Dictionary<string, UserControl> components = new();
        /// <summary>
        /// Three caches keyed by control type name, one for each screen region. A name is added
        /// once, and the same instance is shown again on every later switch, so state held inside a
        /// control, such as a typed prompt, survives tool changes.
        /// </summary>
        private Dictionary<string, UserControl> componentsTop = new();
        private Dictionary<string, UserControl> componentsMidRight = new();

        /// <summary>
        /// The selected entry. The combo box handler and both lookup switches set it before any
        /// panel loads, and it is null until the first selection.
        /// </summary>
        public MoreDetailServerData? moreDetailServerData;
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        // 处理CurrentComponent变化
        private void OnComponentChanged()
        {
            // Returns until init has raised component_init_idx. The default selection made inside
            // init therefore shows panels without initialising them.
            if (component_init_idx == 0)
            {
                return;
            }
            // The first matching concrete type receives this host through doInit. Main-area
            // controls not listed here, MD_DxfPreview and Img2Desc, get no doInit from this
            // method; Img2Desc is initialised once in loadComponent instead.
            if (CurrentComponent is MD_Params p)
            {
                p.doInit(this);
            }
            else if (CurrentComponent is MD_MoreDetail md)
            {
                md.doInit(this);
            }
            else if (CurrentComponent is MD_RemoveBg rb)
            {
                rb.doInit(this);
            }
            else if (CurrentComponent is MD_Top_Default d)
            {
                d.doInit(this);
            }
            else if (CurrentComponent is MD_Top_ReplaceBg t)
            {
                t.doInit(this);
            }
            else if (CurrentComponent is MD_RoomFurnRemove m)
            {
                m.doInit(this);
            }
            else if (CurrentComponent is MD_Img2Video v)
            {
                v.doInit(this);
            }
        }

        private void OnComponentTopChanged()
        {
            // Uses its own counter, component_top_init_idx, which init raises at the same point as
            // the main-panel counter.
            if (component_top_init_idx == 0)
            {
                return;
            }
            // The checks run top to bottom, and the first type that matches gets this host passed
            // to its doInit. A top control of any unlisted type is shown without initialisation.
            if (CurrentComponentTop is MD_Top_Default d)
            {
                d.doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_ReplaceBg t)
            {
                t.doInit(this);
            }
            else if (CurrentComponentTop is MD_RoomFurnRemove m)
            {
                m.doInit(this);
            }
            else if (CurrentComponentTop is MD_RemoveWatermark o)
            {
                o.doInit(this);
            }
            else if (CurrentComponentTop is MD_SoftDecoration s)
            {
                s.doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_ReplicateAIRedraw r)
            {
                r.doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_Default_Prompt p)
            {
                p.doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_ArchFacadeTransfer a)
            {
                a.doInit(this);
            }
            else if (CurrentComponentTop is MD_NanoBananaPro n)
            {
                n.doInit(this);
            }
            else if (CurrentComponentTop is MD_GptImage2 g)
            {
                g.doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_Text2Image t2i)
            {
                t2i.doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_InteriorStyleTransfer i)
            {
                i.doInit(this);
            }
            else if (CurrentComponentTop is MD_Img2DXF img2dxf)
            {
                img2dxf.doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_LayoutGeneration lg)
            {
                lg.doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_LayoutRender lr)
            {
                lr.doInit(this);
            }
            else if (CurrentComponentTop is MD_Top_AIMultiAngle aiMulti)
            {
                aiMulti.doInit(this);
            }
        }

        private void OnMidRightComponentChanged()
        {
            // Unlike the other two dispatchers, this one has no counter gate. MD_MidRight_Default
            // and the other listed types are initialised as soon as they are shown, even before
            // init raises its counters.
            if (MidRightComponent is MD_MidRight_Default d)
            {
                d.doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_Img2Desc i)
            {
                i.doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_NanoBanana n)
            {
                n.doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_GptImage2 gptImg)
            {
                gptImg.doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_Text2Image t2i)
            {
                t2i.doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_Img2Video v)
            {
                v.doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_ArchFacadeTransfer m)
            {
                m.doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_ObjReplace o)
            {
                o.doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_LayoutGeneration l)
            {
                l.doInit(this);
            }
            else if (MidRightComponent is MD_MidRight_LayoutRender lr)
            {
                lr.doInit(this);
            }
        }

        /// <summary>
        /// These fields are static, so their values are shared by every MoreDetail instance.
        /// ApplyEditHistoryItem writes from_selected_upfile alongside the instance field.
        /// </summary>
        public static string from_selected_upfile = "";
        public static string from_result_file = "";

        /// <summary>
        /// Both Btn_OpenParamPanel and Btn_OpenEditHistory flip this same flag. Opening the column
        /// with one button means the next press of either button closes it.
        /// </summary>
        private bool isColWindowOpen = false;
        /// <summary>
        /// Lets doInit subscribe to LanguageChanged and build the tool list only on its first call,
        /// so repeated calls add no duplicate handlers.
        /// </summary>
        private bool isFirstInit = true;
        private bool isDragging = false;
        private bool redrawWorking = false;
        /// <summary>
        /// Public so other code can set it. doRun returns at once while it is true.
        /// </summary>
        public bool isAPIWorking = false;
        /// <summary>
        /// isFullScreen and isTopFullScreen are tracked separately. triggerKeyDown leaves normal
        /// full screen first when both are set.
        /// </summary>
        private bool isFullScreen = false;   // 记录当前是否处于全屏状态
        private bool isShowUploadImagePreview = false;

        private double p1_width;
        private double p1_height;
        private double initLeft_Btn_Move;
        private double initLeft_Img_Result;
        private double ctrlWidth;
        private double ImgWindowDiff;

        private RenderTargetBitmap renderBitmap;

        /// <summary>
        /// doInit sets this before anything else. loadComponent needs it for MD_Params and
        /// Img2Desc, and the full-screen methods call into it, so those paths depend on doInit
        /// having run.
        /// </summary>
        public MainWindow mainWindow;

        /// <summary>
        /// Zero means startup: OnComponentChanged and OnComponentTopChanged do nothing until init
        /// raises these once.
        /// </summary>
        private int component_init_idx;
        private int component_top_init_idx;

        /// <summary>
        /// While true, CB_MoreDetailServer_SelectionChanged ignores events. It is set around
        /// programmatic SelectedIndex changes that either must not switch tools or are followed by
        /// an explicit switch.
        /// </summary>
        private bool isSuppressSelectionChanged = false;

        public MoreDetail()
        {
            InitializeComponent();
            // Setting the DataContext to the control itself lets bindings resolve against its own
            // properties, which the PropertyChanged events keep current.
            this.DataContext = this;
        }

        FunctionListSidebar? functionSidebar;
        MD_EditHistory? editHistoryPanel;

        /// <summary>
        /// Runs each time the module is shown. mainWindow is stored first because init and the
        /// sidebar setup both use it. The sidebar is built only once, but it is put back into the
        /// main window's column on every call and its highlight is synced to the selected entry.
        /// </summary>
        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            if (isFirstInit)
            {
                isFirstInit = false;
                LanguageManager.LanguageChanged += OnLanguageChanged;
                init();
            }

            // 构建并设置功能列表侧边栏（用于 Btn_OpenParamPanel）
            if (functionSidebar == null)
            {
                functionSidebar = new FunctionListSidebar();
                functionSidebar.Setup(
                    LanguageManager.GetString("Edit_FunctionsTitle"),
                    BuildEditFunctionCategories(),
                    key => { SelectEditFunctionByKey(key); });
            }
            mainWindow.SetColWindowContent(functionSidebar);
            SyncFunctionSidebarSelection();
        }

        /// <summary>
        /// Keys are list indices written as strings, so SelectEditFunctionByKey can map a click
        /// back to a combo box index. Only ReplicateImg2VideoAPI goes to the video category.
        /// Example: the 18 entries from initMoreDetailServers give 17 image-edit items, keyed "0"
        /// to "12" and "14" to "17", and one video item keyed "13". An empty category is left out.
        /// </summary>
        private List<FunctionListSidebar.FuncCategory> BuildEditFunctionCategories()
        {
            var toolsCat = new FunctionListSidebar.FuncCategory { Title = LanguageManager.GetString("Edit_Cat_ImageEdit") };
            var videoCat = new FunctionListSidebar.FuncCategory { Title = LanguageManager.GetString("Edit_Cat_Video") };
            for (int idx = 0; idx < MoreDetailItems.Count; idx++)
            {
                var item = new FunctionListSidebar.FuncItem
                {
                    Key = idx.ToString(),
                    Title = MoreDetailItems[idx].title
                };
                if (MoreDetailItems[idx].api_name == "ReplicateImg2VideoAPI")
                    videoCat.Items.Add(item);
                else
                    toolsCat.Items.Add(item);
            }
            var categories = new List<FunctionListSidebar.FuncCategory>();
            if (toolsCat.Items.Count > 0) categories.Add(toolsCat);
            if (videoCat.Items.Count > 0) categories.Add(videoCat);
            return categories;
        }

        private void SelectEditFunctionByKey(string key)
        {
            // Ignores keys that are not integers or that fall outside the combo box range. Setting
            // SelectedIndex raises SelectionChanged, which does the actual switch; if that index
            // is already selected, no event fires and nothing reloads.
            if (CB_MoreDetailServer != null
                && int.TryParse(key, out int idx)
                && idx >= 0 && idx < CB_MoreDetailServer.Items.Count)
            {
                CB_MoreDetailServer.SelectedIndex = idx;
            }
        }

        private void SyncFunctionSidebarSelection()
        {
            // Before any selection it leaves the sidebar as it is. An entry not found in
            // MoreDetailItems clears the highlight by passing null.
            if (functionSidebar == null || moreDetailServerData == null) return;
            int idx = MoreDetailItems.IndexOf(moreDetailServerData);
            functionSidebar.SetSelected(idx >= 0 ? idx.ToString() : null);
        }

        private void init()
        {
            initMoreDetailServers();
            // Index 8 in the list that initMoreDetailServers builds is the NanoBananaV1API entry,
            // so that tool is selected first. The SelectionChanged this raises runs
            // switchMoreDetailServer while both init counters are still zero.
            CB_MoreDetailServer.SelectedIndex = 8;
            ThemeUtils.getBitmapImage("boot_bg2");
            // The counters go up only after the default selection above. So the doInit calls for
            // the first panels happen through the explicit OnComponentChanged and
            // OnComponentTopChanged calls below.
            component_init_idx++;
            component_top_init_idx++;
            // The default entry has no componentName, so after the switch MD_MoreDetail is already
            // CurrentComponent. This call assigns the same instance, and the setter does nothing.
            loadComponent(typeof(MD_MoreDetail).Name);
            OnComponentChanged();
            OnComponentTopChanged();
        }

        private void OnLanguageChanged()
        {
            // Titles are built from LanguageManager strings and APICost values, so the whole list
            // is rebuilt to pick up the new language.
            SysUtils.RunOnMain(() =>
            {
                // 记住当前选中的模型 ID，ItemsSource 会触发 SelectionChanged 将 ComboBox 重置到 0，
                // 抑制事件后重刷列表再还原，避免误触发模型切换链路
                int savedIndex = CB_MoreDetailServer.SelectedIndex;
                isSuppressSelectionChanged = true;
                try
                {
                    initMoreDetailServers();
                    // The saved index is restored only while it is still in range. Because events
                    // are suppressed, moreDetailServerData and the loaded panels stay as they
                    // were.
                    if (savedIndex >= 0 && savedIndex < MoreDetailItems.Count)
                        CB_MoreDetailServer.SelectedIndex = savedIndex;
                }
                finally
                {
                    isSuppressSelectionChanged = false;
                }

                // The sidebar is rebuilt with fresh titles only if it already exists. Otherwise
                // doInit builds it later with the current strings.
                if (functionSidebar != null)
                {
                    functionSidebar.Setup(
                        LanguageManager.GetString("Edit_FunctionsTitle"),
                        BuildEditFunctionCategories(),
                        key => { SelectEditFunctionByKey(key); });
                    SyncFunctionSidebarSelection();
                }
            });
        }

        /// <summary>
        /// Builds each entry from scratch in a fixed order. That order sets the indices used by
        /// init's default selection, by the sidebar keys and by the first-match lookups. doRun
        /// branches on each api_name. componentName, topComponent and midRightComponentName are
        /// optional type names, and a missing one keeps the default or previous control. Titles
        /// with a placeholder get their cost through string.Format.
        /// </summary>
        private void initMoreDetailServers()
        {
            MoreDetailItems.Clear();

            // 图像 Top 工具栏配置
            MoreDetailServerData data = new MoreDetailServerData();
            data.title = string.Format(LanguageManager.GetString("Edit_DetailEnhance"), APICost.ReplicateAPI);
            data.api_name = "ReplicateAPI";
            data.componentName = "MD_MoreDetail";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = LanguageManager.GetString("Edit_RemoveBg");
            data.api_name = "RemoveBgAPI";
            data.componentName = "MD_RemoveBg";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            // Has top and mid-right panels but no componentName, so the main area keeps the
            // MD_MoreDetail control that the switch loads first.
            data.title = LanguageManager.GetString("Edit_ObjReplace");
            data.api_name = "ReplaceBgAPI";
            data.topComponent = "MD_Top_ReplaceBg";
            data.midRightComponentName = "MD_MidRight_ObjReplace";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            // Has only a top panel. The mid-right area keeps whatever control the previous tool
            // showed.
            data.title = string.Format(LanguageManager.GetString("Edit_RoomFurnRemove"), APICost.RoomFurnRemoveAPI);
            data.api_name = "RoomFurnRemoveAPI";
            data.topComponent = "MD_RoomFurnRemove";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = LanguageManager.GetString("Edit_RemoveWatermark");
            data.api_name = "RemoveWatermarkAPI";
            data.topComponent = "MD_RemoveWatermark";
            data.midRightComponentName = "MD_MidRight_Default";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = string.Format(LanguageManager.GetString("Edit_ImageEdit_FluxPro"), APICost.ReplicateAIRedrawAPI);
            data.api_name = "ReplicateAIRedrawAPI";
            data.topComponent = "MD_Top_ReplicateAIRedraw";
            data.midRightComponentName = "MD_MidRight_Default";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = string.Format(LanguageManager.GetString("Edit_AIMultiAngle"), APICost.AIMultiAngleGenAPI);
            data.api_name = "AIMultiAngleGenAPI";
            data.topComponent = "MD_Top_AIMultiAngle";
            data.midRightComponentName = "MD_MidRight_Default";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = string.Format(LanguageManager.GetString("Edit_NanoBananaPro"), APICost.NanoBananaProAPI);
            data.api_name = "NanoBananaProAPI";
            data.topComponent = "MD_NanoBananaPro";
            data.midRightComponentName = "MD_MidRight_NanoBanana";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            // Shares both its top and mid-right controls with the entry above; only api_name
            // differs. switchMoreDetailServer passes that difference to the mid-right control
            // through SetMode.
            data.title = string.Format(LanguageManager.GetString("Edit_NanoBananaV1"), APICost.NanoBananaV1API);
            data.api_name = "NanoBananaV1API";
            data.topComponent = "MD_NanoBananaPro";
            data.midRightComponentName = "MD_MidRight_NanoBanana";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = string.Format(LanguageManager.GetString("Edit_GptImage2"), APICost.GptImage2API);
            data.api_name = "GptImage2API";
            data.topComponent = "MD_GptImage2";
            data.midRightComponentName = "MD_MidRight_GptImage2";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = LanguageManager.GetString("Edit_ReversePrompt");
            data.api_name = "QwenVLImg2PromptAPI";
            data.topComponent = "MD_Top_Default";
            // The main area hosts Img2Desc as a sub-tool. loadComponent initialises it with the
            // main window when it is first created.
            data.componentName = "Img2Desc";
            data.midRightComponentName = "MD_MidRight_Img2Desc";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = string.Format(LanguageManager.GetString("Edit_ArchFacadeTransfer"), APICost.ArchFacadeTransferAPI);
            data.api_name = "ArchFacadeTransferAPI";
            data.topComponent = "MD_Top_ArchFacadeTransfer";
            data.midRightComponentName = "MD_MidRight_ArchFacadeTransfer";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = string.Format(LanguageManager.GetString("Edit_InteriorStyleTransfer"), APICost.InteriorStyleTransferAPI);
            // Shares api_name ArchFacadeTransferAPI with the facade entry above. doRun tells the
            // two apart by the type of CurrentComponentTop, while switchMoreDetailServer(string)
            // always lands on the facade entry because it comes first.
            data.api_name = "ArchFacadeTransferAPI";
            data.topComponent = "MD_Top_InteriorStyleTransfer";
            data.midRightComponentName = "MD_MidRight_ArchFacadeTransfer";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = string.Format(LanguageManager.GetString("Edit_Img2Video"), APICost.Replicate_Img2VideoAPI.getScoreRange());
            // The only api_name that BuildEditFunctionCategories places in the video category.
            data.api_name = "ReplicateImg2VideoAPI";
            data.componentName = "MD_Img2Video";
            data.midRightComponentName = "MD_MidRight_Img2Video";
            data.topComponent = "MD_Top_Default_Prompt";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = string.Format(LanguageManager.GetString("Edit_SoftDecoration"), "18");
            data.api_name = "SolveLiaEditAPI_SoftDecoration";
            data.topComponent = "MD_SoftDecoration";
            data.midRightComponentName = "MD_MidRight_Default";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = LanguageManager.GetString("Edit_Img2DXF");
            data.api_name = "Img2DXF";
            data.topComponent = "MD_Img2DXF";
            // The main area shows MD_DxfPreview. doRun sends this api_name straight to
            // C_MD_Img2DXF.doGen, with no input-file check.
            data.componentName = "MD_DxfPreview";
            data.midRightComponentName = "MD_MidRight_Default";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = LanguageManager.GetString("Edit_LayoutGeneration");
            data.api_name = "LayoutGenerationAPI";
            data.topComponent = "MD_Top_LayoutGeneration";
            data.midRightComponentName = "MD_MidRight_LayoutGeneration";
            MoreDetailItems.Add(data);

            data = new MoreDetailServerData();
            data.title = LanguageManager.GetString("Edit_LayoutRender");
            data.api_name = "LayoutRenderAPI";
            data.topComponent = "MD_Top_LayoutRender";
            data.midRightComponentName = "MD_MidRight_LayoutRender";
            MoreDetailItems.Add(data);
        }

        /// <summary>
        /// Forwards the running state to whichever mid-right control is shown. For mid-right types
        /// not listed, such as MD_MidRight_Img2Desc and MD_MidRight_Img2Video, the call does
        /// nothing.
        /// </summary>
        public void Update_Btn_Run_Status(bool isRunning)
        {
            if (MidRightComponent is MD_MidRight_Default d)
                d.Trigger_Update_Btn_Run_Status(isRunning);
            else if (MidRightComponent is MD_MidRight_NanoBanana n)
                n.Trigger_Update_Btn_Run_Status(isRunning);
            else if (MidRightComponent is MD_MidRight_GptImage2 gptImg)
                gptImg.Trigger_Update_Btn_Run_Status(isRunning);
            else if (MidRightComponent is MD_MidRight_Text2Image t2i)
                t2i.Trigger_Update_Btn_Run_Status(isRunning);
            else if (MidRightComponent is MD_MidRight_ArchFacadeTransfer m)
            {
                m.Trigger_Update_Btn_Run_Status(isRunning);
            }
            else if (MidRightComponent is MD_MidRight_ObjReplace o)
                o.Trigger_Update_Btn_Run_Status(isRunning);
            else if (MidRightComponent is MD_MidRight_LayoutGeneration l)
                l.Trigger_Update_Btn_Run_Status(isRunning);
            else if (MidRightComponent is MD_MidRight_LayoutRender lr)
                lr.Trigger_Update_Btn_Run_Status(isRunning);
        }

        /// <summary>
        /// Each step checks for null because the target controls exist only after their tool has
        /// been selected once. Cancelling stops progress on the main comparison panel, turns the
        /// run button back off, and stops polling or generation on the three controls that offer
        /// it.
        /// </summary>
        public void cancelCurrentTask()
        {
            // 停止进度
            C_MD_MoreDetail?.stopProgress();
            // 恢复 UI 状态
            Update_Btn_Run_Status(false);
            // 取消 API 轮询
            C_MD_Top_LayoutGeneration?.layoutGenAPI?.CancelQuery();
            C_MD_Top_LayoutRender?.layoutRenderAPI?.CancelQuery();
            // 取消 GPT Image 2 生成
            C_MD_GptImage2?.CancelGen();
        }

        public void doRun()
        {
            // A second click during a request starts nothing. Past this point a selected entry is
            // required, because api_name is read without a null check.
            if (isAPIWorking)
            {
                return;
            }

            string api_name = moreDetailServerData.api_name;
            // Img2DXF and both ArchFacadeTransferAPI tools return here, before the file check and
            // before the run button is set to running. This method changes neither for them.
            if (api_name.Equals("Img2DXF"))
            {
                C_MD_Img2DXF.doGen();
                return;
            }
            if (api_name.Equals("ArchFacadeTransferAPI"))
            {
                if (CurrentComponentTop is MD_Top_InteriorStyleTransfer)
                    C_MD_Top_InteriorStyleTransfer.doRun();
                else
                    C_MD_Top_ArchFacadeTransfer.doRun();
                return;
            }

            // Tools set to false below skip the File.Exists check. Every other tool needs
            // selected_upfile to exist, including tools whose doGen takes no file argument.
            bool showMsg = true;
            if (api_name.Equals("NanoBananaV1API") || api_name.Equals("NanoBananaProAPI"))
            {
                showMsg = false;
            }
            if (api_name.Equals("GptImage2API"))
            {
                showMsg = false;
            }
            if (api_name.Equals("RoomFurnRemoveAPI") || api_name.Equals("RemoveWatermarkAPI"))
            {
                showMsg = false;
            }

            if (api_name.Equals("SolveLiaEditAPI_SoftDecoration"))
            {
                showMsg = false;
            }
            if (api_name.Equals("LayoutRenderAPI"))
            {
                showMsg = false;
            }
            if (api_name.Equals("AIMultiAngleGenAPI"))
            {
                showMsg = false;
            }
            // Example: with ReplicateAPI selected and selected_upfile empty, File.Exists("") is
            // false. The error is shown and the run button is left unchanged.
            if (showMsg && !File.Exists(selected_upfile))
            {
                MessageBoxUtils.UCError("请先选择图片文件", this);
                return;
            }
            // Running state is set before dispatch. cancelCurrentTask is the call in this file
            // that sets it back to false.
            Update_Btn_Run_Status(true);

            // 根据参数，计算图片
            if (api_name.Equals("ReplicateAPI"))
            {
                // Only ReplicateAPI, RemoveBgAPI and ReplicateImg2VideoAPI pass selected_upfile.
                // ReplicateAIRedraw receives the api_name instead, and the other tools take no
                // argument.
                C_MD_MoreDetail.doGen(selected_upfile);
            }
            else if (api_name.Equals("RemoveBgAPI"))
            {
                C_MD_RemoveBg.doGen(selected_upfile);
            }
            else if (api_name.Equals("ReplaceBgAPI"))
            {
                C_MD_Top_ReplaceBg.doGen();
            }
            else if (api_name.Equals("RoomFurnRemoveAPI"))
            {
                C_MD_RoomFurnRemove.doGen();
            }
            else if (api_name.Equals("RemoveWatermarkAPI"))
            {
                C_MD_RemoveWatermark.doGen();
            }
            else if (api_name.Equals("SolveLiaEditAPI_SoftDecoration"))
            {
                C_MD_SoftDecoration.doGen();
            }
            else if (api_name.Equals("ReplicateAIRedrawAPI"))
            {
                C_MD_Top_ReplicateAIRedraw.doGen(api_name);
            }
            else if (api_name.Equals("AIMultiAngleGenAPI"))
            {
                C_MD_Top_AIMultiAngle.doGen();
            }
            else if (api_name.Equals("ReplicateImg2VideoAPI"))
            {
                C_MD_Img2Video.doGen(selected_upfile);
            }
            else if (api_name.Equals("NanoBananaProAPI") || api_name.Equals("NanoBananaV1API"))
            {
                C_MD_NanoBananaPro.doGen();
            }
            else if (api_name.Equals("GptImage2API"))
            {
                C_MD_GptImage2.doGen();
            }
            else if (api_name.Equals("NanoBananaText2ImageAPI"))
            {
                C_MD_Top_Text2Image.doGen();
            }
            else if (api_name.Equals("LayoutGenerationAPI"))
            {
                C_MD_Top_LayoutGeneration.doGen();
            }
            else if (api_name.Equals("LayoutRenderAPI"))
            {
                C_MD_Top_LayoutRender.doGen();
            }
        }

        private void Btn_SaveImage_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            doSaveImage();
        }

        /// <summary>
        /// All of the work runs inside SysUtils.RunOnMain. The output path joins Config's
        /// SaveImgPath with a generated file name using a backslash. The image source is chosen by
        /// the type of CurrentComponentModel, except in the RemoveBg branch, which tests
        /// currentComponent.
        /// </summary>
        public void doSaveImage(bool isShowResultTips = true)
        {
            SysUtils.RunOnMain(() =>
            {
                String outFileName = FileUtils.genImageName();
                String outFullPath = Config.get().SaveImgPath + "\\" + outFileName;

                BitmapSource? bmp = null;
                if (CurrentComponentModel is MD_MoreDetail)
                {
                    bmp = C_MD_MoreDetail.getGenImage();
                }
                else if (currentComponent is MD_RemoveBg)
                {
                    bmp = C_MD_RemoveBg.getGenImage();
                }
                else if (CurrentComponentModel is MD_Top_ReplaceBg)
                {
                    bmp = C_MD_Top_ReplaceBg.getGenImage();
                }
                else if (CurrentComponentModel is MD_RoomFurnRemove)
                {
                    bmp = C_MD_RoomFurnRemove.getGenImage();
                }
                else if (CurrentComponentModel is MD_RemoveWatermark)
                {
                    bmp = C_MD_RemoveWatermark.getGenImage();
                }
                else if (CurrentComponentModel is MD_SoftDecoration)
                {
                    bmp = C_MD_SoftDecoration.getGenImage();
                }
                else if (CurrentComponentModel is MD_Top_ReplicateAIRedraw)
                {
                    // The redraw tool's result is read from C_MD_MoreDetail, the main comparison
                    // panel, not from the redraw control.
                    bmp = C_MD_MoreDetail.getGenImage();
                }
                else if (CurrentComponentModel is MD_NanoBananaPro)
                {
                    bmp = C_MD_NanoBananaPro.getGenImage();
                }
                else if (CurrentComponentModel is MD_GptImage2)
                {
                    bmp = C_MD_GptImage2.getGenImage();
                }

                // A null image and a failed write both take the failure branch. With
                // isShowResultTips false, both messages are silenced, but a successful save is
                // still added to the main window's saved-images list.
                if (bmp != null && ImageUtils.saveImageFromBitmapImage(bmp, outFullPath))
                {
                    mainWindow?.M_SaveImages?.AddImageItem(outFullPath);
                    if (isShowResultTips)
                        MessageBoxUtils.UCSuccess("已保存至:" + outFullPath, this);
                }
                else
                {
                    if (isShowResultTips)
                        MessageBoxUtils.UCError("保存失败，请确认已生成", null);
                }
            });
        }

        /// <summary>
        /// The path is stored first, so doRun sees it even when the current main panel has no
        /// preview handler. Only the four listed main panels receive the preview.
        /// </summary>
        public void showUploadPreview(String selected_upfile)
        {
            this.selected_upfile = selected_upfile;
            if (currentComponent is MD_MoreDetail)
            {
                this.C_MD_MoreDetail.handleUploadPreview(selected_upfile);
            }
            else if (currentComponent is MD_RemoveBg)
            {
                this.C_MD_RemoveBg.handleUploadPreview(selected_upfile);
            }
            else if (currentComponent is MD_RoomFurnRemove)
            {
                this.C_MD_RoomFurnRemove.handleUploadPreview(selected_upfile);
            }
            else if (currentComponent is MD_Img2Video)
            {
                this.C_MD_Img2Video.handleUploadPreview(selected_upfile);
            }
        }

        // 处理ms_server选择变化
        private void CB_MoreDetailServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic changes made under isSuppressSelectionChanged stop here. A user
            // selection records the entry and runs the full switch.
            if (isSuppressSelectionChanged) return;
            var cb = ((ComboBox)sender);
            if (cb.SelectedItem is MoreDetailServerData cur)
            {
                moreDetailServerData = cur;
                switchMoreDetailServer(moreDetailServerData);
            }
        }

        /// <summary>
        /// 通过 topComponent 名称匹配并切换工具（供 FunctionListSidebar 导航调用）
        /// </summary>
        public void switchMoreDetailServerByTop(string topComponentName)
        {
            // Returns early for an empty name, or before the combo box exists.
            if (string.IsNullOrEmpty(topComponentName) || CB_MoreDetailServer == null)
                return;

            MoreDetailServerData? found = null;
            int idx = 0;
            // A linear scan that counts the index as it goes; the first entry with a matching
            // topComponent wins. Example: "MD_NanoBananaPro" selects the Pro entry, not V1,
            // because Pro comes earlier in the list.
            foreach (MoreDetailServerData serverData in CB_MoreDetailServer.Items)
            {
                if (!string.IsNullOrEmpty(serverData.topComponent) && serverData.topComponent.Equals(topComponentName))
                {
                    found = serverData;
                    break;
                }
                idx++;
            }
            if (found != null)
            {
                moreDetailServerData = found;
                // The index is set with the handler suppressed, and then the switch is called
                // directly. The switch therefore runs exactly once, even when that index was
                // already selected and no event would fire.
                isSuppressSelectionChanged = true;
                try { CB_MoreDetailServer.SelectedIndex = idx; }
                finally { isSuppressSelectionChanged = false; }
                switchMoreDetailServer(found);
            }
        }

        // 切换服务
        public void switchMoreDetailServer(string server_api_name)
        {
            MoreDetailServerData? found = null;
            int idx = 0;
            foreach (MoreDetailServerData serverData in CB_MoreDetailServer.Items)
            {
                // Matches on api_name, and the first match wins. Unlike the top-name lookup, there
                // is no guard for an empty name or a missing combo box.
                if (serverData.api_name.Equals(server_api_name))
                {
                    found = serverData;
                    break;
                }
                idx++;
            }
            if (found != null)
            {
                moreDetailServerData = found;
                isSuppressSelectionChanged = true;
                try { CB_MoreDetailServer.SelectedIndex = idx; }
                finally { isSuppressSelectionChanged = false; }
                switchMoreDetailServer(found);
            }
        }

        // 切换服务
        public void switchMoreDetailServer(MoreDetailServerData moreDetailServerData)
        {
            // Logs the entry's three key fields before any panel changes.
            Trace.WriteLine($"[MoreDetail] switchMoreDetailServer - api_name={moreDetailServerData.api_name}, topComponent={moreDetailServerData.topComponent}, componentName={moreDetailServerData.componentName}");
            this.moreDetailServerData = moreDetailServerData;

            // Resets the top and main panels to their defaults before loading the entry's own.
            // Both load methods return on an empty name, so an entry without a topComponent or
            // componentName keeps MD_Top_Default or MD_MoreDetail. Example: the RemoveBgAPI entry
            // ends with MD_Top_Default on top and MD_RemoveBg in the main area.
            loadComponentTop(typeof(MD_Top_Default).Name);
            loadComponent(typeof(MD_MoreDetail).Name);
            // Clears the comparison view so the previous tool's result is not left on screen under
            // the new tool.
            C_MD_MoreDetail?.resetCompareImage();

            loadComponent(moreDetailServerData.componentName);
            loadComponentTop(moreDetailServerData.topComponent);
            // Example: the RemoveBgAPI entry makes MD_RemoveBg the model, and NanoBananaProAPI
            // makes MD_NanoBananaPro the model. When neither name is set, the previous model is
            // kept.
            if (!string.IsNullOrEmpty(moreDetailServerData.topComponent))
            {
                CurrentComponentModel = CurrentComponentTop;
            }
            else if (!string.IsNullOrEmpty(moreDetailServerData.componentName))
            {
                CurrentComponentModel = CurrentComponent;
            }
            // The mid-right area is not reset first. An entry with no midRightComponentName
            // (ReplicateAPI, RemoveBgAPI, RoomFurnRemoveAPI) keeps the mid-right control that the
            // previous tool showed.
            loadMidRightComponent(moreDetailServerData.midRightComponentName);

            // 设置 Nano Banana 模式参数
            if (MidRightComponent is MD_MidRight_NanoBanana nbModeCtrl)
            {
                bool isV1 = moreDetailServerData.api_name.Equals("NanoBananaV1API");
                nbModeCtrl.SetMode(isV1);
            }

            // 恢复 Top 区域正常高度和 MidRight 可见性
            if (RD_Top != null)
                RD_Top.Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
            if (CC_MidRight != null)
                CC_MidRight.Visibility = System.Windows.Visibility.Visible;
            if (B_ServerDropdown != null)
                B_ServerDropdown.Visibility = System.Windows.Visibility.Visible;

            SyncFunctionSidebarSelection();

            // 视频模块（Img2Video）保存区固定在 MidRight 底部，此处不需要强制显示/隐藏
            bool isImg2VideoModule = moreDetailServerData.topComponent == "MD_Img2Video";
            // Img2DXF 模块有自己的 MD_MidRight_Default 保存按钮，不依赖 showSaveBtn 机制
            bool isImg2DxfModule = moreDetailServerData.api_name == "Img2DXF";
            // MD_MoreDetail_ShowGoEdit receives false only when one of the two flags above is
            // true, and true for every other entry.
            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(!isImg2VideoModule && !isImg2DxfModule);

            // DXF 模块：将 MidRight 保存按钮替换为「另存为 .dxf」功能
            if (MidRightComponent is MD_MidRight_Default midDefault)
            {
                if (isImg2DxfModule)
                    midDefault.SetDxfSaveMode(() => { C_MD_Img2DXF?.SaveDxfAs(); });
                else
                    midDefault.ResetSaveMode();
            }
        }

        private void hideSaveImgBtn(bool isHide)
        {
            if (MidRightComponent is MD_MidRight_Default d)
            {
                d.triggerHideSaveImgBtn(isHide);
            }
            else if (MidRightComponent is MD_MidRight_NanoBanana n)
            {
                n.triggerHideSaveImgBtn(isHide);
            }
        }

        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            // Swaps the arrow icon while the list is open; CB_DropDownClosed swaps it back.
            Img_MoreDetailServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }
        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            Img_MoreDetailServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        /// <summary>
        /// Collapses MainContent rows 0 and 1 to zero height. exitFullScreen sets them back to a
        /// star row and a fixed 50-unit row.
        /// </summary>
        public void enterFullScreen()
        {
            // 折叠标题和底部状态栏
            var collapsed = new GridLength(0);
            MainContent.RowDefinitions[0].Height = collapsed;
            MainContent.RowDefinitions[1].Height = collapsed;
            // 折叠主窗口顶部/底部
            mainWindow.moduleEnterFullScreen();
            isFullScreen = true;
        }

        /// <summary>
        /// Escape leaves normal full screen before top full screen; other keys are ignored.
        /// </summary>
        public void triggerKeyDown(KeyEventArgs key)
        {
            if (key.Key == Key.Escape)
            {
                if (isFullScreen)
                {
                    exitFullScreen();
                }
                else if (isTopFullScreen)
                {
                    exitTopFullScreen();
                }
            }
        }

        public void exitFullScreen()
        {
            // 恢复标题和底部状态栏
            MainContent.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            MainContent.RowDefinitions[1].Height = new GridLength(50);
            // 恢复主窗口顶部/底部
            mainWindow.moduleExitFullScreen();
            isFullScreen = false;
        }

        public void toggleFullScreen()
        {
            if (isFullScreen)
            {
                exitFullScreen();
            }
            else
            {
                enterFullScreen();
            }
        }

        public void toggleTopFullScreen()
        {
            if (isTopFullScreen)
            {
                exitTopFullScreen();
            }
            else
            {
                enterTopFullScreen();
            }
        }

        /// <summary>
        /// Collapses rows 1 and 2 instead, leaving row 0 to take the space. Both modes touch row 1,
        /// so leaving either mode sets row 1 back to 50 even while the other mode is still active.
        /// </summary>
        public void enterTopFullScreen()
        {
            // 折叠标题和底部状态栏
            var collapsed = new GridLength(0);
            MainContent.RowDefinitions[1].Height = collapsed;
            MainContent.RowDefinitions[2].Height = collapsed;
            // 折叠主窗口顶部/底部
            mainWindow.moduleEnterFullScreen();
            isTopFullScreen = true;
        }

        public void exitTopFullScreen()
        {
            // 恢复标题和底部状态栏
            MainContent.RowDefinitions[1].Height = new GridLength(50);
            MainContent.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star); // 图像预览区恢复自适应
                                                             // 恢复主窗口顶部/底部
            mainWindow.moduleExitFullScreen();
            isTopFullScreen = false;
        }

        /// <summary>
        /// On load, builds or reselects the mid-right control for the selected entry. It falls back
        /// to MD_MidRight_Default when nothing is selected or the entry names no mid-right control,
        /// and passes isInit so a newly created control gets an extra doInit.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 通用组件
            if (moreDetailServerData != null && !string.IsNullOrEmpty(moreDetailServerData.midRightComponentName))
            {
                loadMidRightComponent(moreDetailServerData.midRightComponentName, true);
            }
            else
            {
                loadMidRightComponent(typeof(MD_MidRight_Default).Name, true);
            }
        }

        private bool isTopFullScreen = false;

        private void Btn_OpenParamPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleColWindowStatus();
        }

        /// <summary>
        /// Works only while MD_MoreDetail is the main panel. Loading MD_Params puts it into the
        /// main window's column window instead of CurrentComponent. The shared flag then flips, and
        /// the column opens or closes to match.
        /// </summary>
        private void toggleColWindowStatus()
        {
            if (currentComponent is MD_MoreDetail)
            {
                loadComponent(typeof(MD_Params).Name);
                isColWindowOpen = !isColWindowOpen;
                mainWindow.openParamPanel(isColWindowOpen, true);
            }
            else
            {
                MessageBoxUtils.UCError("暂不支持当前选择的模块");
            }
        }

        private void Btn_OpenEditHistory_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Builds the sidebar the same lazy way doInit does, so this button still works if it
            // does not exist yet. It toggles the same column flag as the params button.
            if (functionSidebar == null)
            {
                functionSidebar = new FunctionListSidebar();
                functionSidebar.Setup(
                    LanguageManager.GetString("Edit_FunctionsTitle"),
                    BuildEditFunctionCategories(),
                    key => { SelectEditFunctionByKey(key); });
            }
            mainWindow.SetColWindowContent(functionSidebar);
            SyncFunctionSidebarSelection();
            isColWindowOpen = !isColWindowOpen;
            mainWindow.openParamPanel(isColWindowOpen, true);
        }

        /// <summary>
        /// 从编辑历史记录应用指定条目到当前界面
        /// </summary>
        public void ApplyEditHistoryItem(EditHistoryItem item)
        {
            if (item == null) return;

            // 恢复原始输入图路径
            if (!string.IsNullOrEmpty(item.InputImagePath) && File.Exists(item.InputImagePath))
            {
                selected_upfile = item.InputImagePath;
                from_selected_upfile = item.InputImagePath;
                showUploadPreview(item.InputImagePath);
            }

            // 切换工具
            if (!string.IsNullOrEmpty(item.ToolApiName))
            {
                // Switching loads the restored tool's panels and resets the comparison view, which
                // is why the comparison is restored only after this call.
                switchMoreDetailServer(item.ToolApiName);
            }

            // 恢复编辑结果对比
            if (C_MD_MoreDetail != null && !string.IsNullOrEmpty(item.OutputImagePath) && File.Exists(item.OutputImagePath))
            {
                // Passes item.InputImagePath as the left image even when the input-file check
                // above did not pass.
                C_MD_MoreDetail.setCompareImages(item.InputImagePath, item.OutputImagePath, C_MD_MoreDetail);
            }

            // 恢复提示词
            if (!string.IsNullOrEmpty(item.Prompt))
            {
                // Prompts are restored only into the four listed top panels; other tools ignore
                // item.Prompt.
                if (CurrentComponentTop is MD_Top_ReplicateAIRedraw cRedraw)
                    cRedraw.TB_Prompt.Text = item.Prompt;
                else if (CurrentComponentTop is MD_Top_Text2Image cText2Image)
                    cText2Image.TB_Prompt.Text = item.Prompt;
                else if (CurrentComponentTop is MD_Top_Default_Prompt cPrompt)
                    cPrompt.TB_Prompt.Text = item.Prompt;
                else if (CurrentComponentTop is MD_NanoBananaPro cNano)
                    cNano.TB_Prompt.Text = item.Prompt;
            }
        }

        /// <summary>
        /// An empty or unknown name leaves the current mid-right control in place. A cached name
        /// reselects that instance and returns before the isInit check. A new control is created,
        /// cached and stored in its typed property, and its setter runs OnMidRightComponentChanged;
        /// isInit then runs that method a second time for the same control.
        /// </summary>
        private void loadMidRightComponent(string componentName, bool isInit = false)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }
            if (componentsMidRight.ContainsKey(componentName))
            {
                MidRightComponent = componentsMidRight[componentName];
                return;
            }
            else
            {
                if (componentName.Equals(typeof(MD_MidRight_Default).Name))
                {
                    componentsMidRight[componentName] = new MD_MidRight_Default();
                    C_MD_MidRight_Default = (MD_MidRight_Default)componentsMidRight[componentName];
                    MidRightComponent = C_MD_MidRight_Default;
                }
                else if (componentName.Equals(typeof(MD_MidRight_Img2Desc).Name))
                {
                    componentsMidRight[componentName] = new MD_MidRight_Img2Desc();
                    C_MD_MidRight_Img2Desc = (MD_MidRight_Img2Desc)componentsMidRight[componentName];
                    MidRightComponent = C_MD_MidRight_Img2Desc;
                }
                else if (componentName.Equals(typeof(MD_MidRight_NanoBanana).Name))
                {
                    componentsMidRight[componentName] = new MD_MidRight_NanoBanana();
                    C_MD_MidRight_NanoBanana = (MD_MidRight_NanoBanana)componentsMidRight[componentName];
                    MidRightComponent = C_MD_MidRight_NanoBanana;
                }
                else if (componentName.Equals(typeof(MD_MidRight_GptImage2).Name))
                {
                    componentsMidRight[componentName] = new MD_MidRight_GptImage2();
                    C_MD_MidRight_GptImage2 = (MD_MidRight_GptImage2)componentsMidRight[componentName];
                    MidRightComponent = C_MD_MidRight_GptImage2;
                }
                else if (componentName.Equals(typeof(MD_MidRight_Img2Video).Name))
                {
                    componentsMidRight[componentName] = new MD_MidRight_Img2Video();
                    C_MD_MidRight_Img2Video = (MD_MidRight_Img2Video)componentsMidRight[componentName];
                    MidRightComponent = C_MD_MidRight_Img2Video;
                }
                else if (componentName.Equals(typeof(MD_MidRight_ArchFacadeTransfer).Name))
                {
                    componentsMidRight[componentName] = new MD_MidRight_ArchFacadeTransfer();
                    C_MD_MidRight_ArchFacadeTransfer = (MD_MidRight_ArchFacadeTransfer)componentsMidRight[componentName];
                    MidRightComponent = C_MD_MidRight_ArchFacadeTransfer;
                }
                else if (componentName.Equals(typeof(MD_MidRight_ObjReplace).Name))
                {
                    componentsMidRight[componentName] = new MD_MidRight_ObjReplace();
                    C_MD_MidRight_ObjReplace = (MD_MidRight_ObjReplace)componentsMidRight[componentName];
                    MidRightComponent = C_MD_MidRight_ObjReplace;
                }
                else if (componentName.Equals(typeof(MD_MidRight_LayoutGeneration).Name))
                {
                    componentsMidRight[componentName] = new MD_MidRight_LayoutGeneration();
                    C_MD_MidRight_LayoutGeneration = (MD_MidRight_LayoutGeneration)componentsMidRight[componentName];
                    MidRightComponent = C_MD_MidRight_LayoutGeneration;
                }
                else if (componentName.Equals(typeof(MD_MidRight_LayoutRender).Name))
                {
                    componentsMidRight[componentName] = new MD_MidRight_LayoutRender();
                    C_MD_MidRight_LayoutRender = (MD_MidRight_LayoutRender)componentsMidRight[componentName];
                    MidRightComponent = C_MD_MidRight_LayoutRender;
                }
            }
            if (isInit)
            {
                OnMidRightComponentChanged();
            }
        }

        /// <summary>
        /// MD_Params never becomes CurrentComponent; whether new or cached, it is placed in the
        /// main window's column window, which needs mainWindow. Every other known type becomes
        /// CurrentComponent and so goes through OnComponentChanged. An unknown name does nothing.
        /// </summary>
        private void loadComponent(string componentName)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }
            if (components.ContainsKey(componentName))
            {
                if (componentName.Equals(typeof(MD_Params).Name))
                {
                    mainWindow.SetColWindowContent(C_MD_Params);
                }
                else
                {
                    CurrentComponent = components[componentName];
                }
            }
            else
            {
                if (componentName.Equals(typeof(MD_Params).Name))
                {
                    components[componentName] = new MD_Params();
                    C_MD_Params = (MD_Params)components[componentName];
                    mainWindow.SetColWindowContent(C_MD_Params);
                }
                else if (componentName.Equals(typeof(MD_MoreDetail).Name))
                {
                    components[componentName] = new MD_MoreDetail();
                    C_MD_MoreDetail = (MD_MoreDetail)components[componentName];
                    CurrentComponent = C_MD_MoreDetail;
                }
                else if (componentName.Equals(typeof(MD_RemoveBg).Name))
                {
                    components[componentName] = new MD_RemoveBg();
                    C_MD_RemoveBg = (MD_RemoveBg)components[componentName];
                    CurrentComponent = C_MD_RemoveBg;
                }
                else if (componentName.Equals(typeof(MD_Img2Video).Name))
                {
                    components[componentName] = new MD_Img2Video();
                    C_MD_Img2Video = (MD_Img2Video)components[componentName];
                    CurrentComponent = C_MD_Img2Video;
                }
                else if (componentName.Equals(typeof(MD_DxfPreview).Name))
                {
                    components[componentName] = new MD_DxfPreview();
                    C_MD_DxfPreview = (MD_DxfPreview)components[componentName];
                    CurrentComponent = C_MD_DxfPreview;
                }
                else if (componentName.Equals(typeof(Img2Desc).Name))
                {
                    // The HostedAsSubTool flag and doInit with the main window are applied once,
                    // when the control is created. Later selections reuse the cached instance
                    // without repeating either.
                    var img2Desc = new Img2Desc { HostedAsSubTool = true };
                    img2Desc.doInit(mainWindow);
                    components[componentName] = img2Desc;
                    C_Img2Desc = img2Desc;
                    CurrentComponent = img2Desc;
                }
            }
        }

        /// <summary>
        /// Uses the same cache-or-create pattern for the top region, and an unknown name leaves the
        /// top panel unchanged. The first creation stores the control in its typed C_ property,
        /// which doRun, doSaveImage and cancelCurrentTask later use.
        /// </summary>
        private void loadComponentTop(string componentName)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }
            if (componentsTop.ContainsKey(componentName))
            {
                CurrentComponentTop = componentsTop[componentName];
            }
            else
            {
                if (componentName.Equals(typeof(MD_Top_Default).Name))
                {
                    componentsTop[componentName] = new MD_Top_Default();
                    C_MD_Top_Default = (MD_Top_Default)componentsTop[componentName];
                    CurrentComponentTop = C_MD_Top_Default;
                }
                else if (componentName.Equals(typeof(MD_Top_ReplaceBg).Name))
                {
                    componentsTop[componentName] = new MD_Top_ReplaceBg();
                    C_MD_Top_ReplaceBg = (MD_Top_ReplaceBg)componentsTop[componentName];
                    CurrentComponentTop = C_MD_Top_ReplaceBg;
                }
                else if (componentName.Equals(typeof(MD_RoomFurnRemove).Name))
                {
                    componentsTop[componentName] = new MD_RoomFurnRemove();
                    C_MD_RoomFurnRemove = (MD_RoomFurnRemove)componentsTop[componentName];
                    CurrentComponentTop = C_MD_RoomFurnRemove;
                }
                else if (componentName.Equals(typeof(MD_RemoveWatermark).Name))
                {
                    componentsTop[componentName] = new MD_RemoveWatermark();
                    C_MD_RemoveWatermark = (MD_RemoveWatermark)componentsTop[componentName];
                    CurrentComponentTop = C_MD_RemoveWatermark;
                }
                else if (componentName.Equals(typeof(MD_SoftDecoration).Name))
                {
                    componentsTop[componentName] = new MD_SoftDecoration();
                    C_MD_SoftDecoration = (MD_SoftDecoration)componentsTop[componentName];
                    CurrentComponentTop = C_MD_SoftDecoration;
                }
                else if (componentName.Equals(typeof(MD_Top_ReplicateAIRedraw).Name))
                {
                    componentsTop[componentName] = new MD_Top_ReplicateAIRedraw();
                    C_MD_Top_ReplicateAIRedraw = (MD_Top_ReplicateAIRedraw)componentsTop[componentName];
                    CurrentComponentTop = C_MD_Top_ReplicateAIRedraw;
                }
                else if (componentName.Equals(typeof(MD_Top_Default_Prompt).Name))
                {
                    componentsTop[componentName] = new MD_Top_Default_Prompt();
                    C_MD_Top_Default_Prompt = (MD_Top_Default_Prompt)componentsTop[componentName];
                    CurrentComponentTop = C_MD_Top_Default_Prompt;
                }
                else if (componentName.Equals(typeof(MD_NanoBananaPro).Name))
                {
                    componentsTop[componentName] = new MD_NanoBananaPro();
                    C_MD_NanoBananaPro = (MD_NanoBananaPro)componentsTop[componentName];
                    CurrentComponentTop = C_MD_NanoBananaPro;
                }
                else if (componentName.Equals(typeof(MD_GptImage2).Name))
                {
                    componentsTop[componentName] = new MD_GptImage2();
                    C_MD_GptImage2 = (MD_GptImage2)componentsTop[componentName];
                    CurrentComponentTop = C_MD_GptImage2;
                }
                else if (componentName.Equals(typeof(MD_Top_ArchFacadeTransfer).Name))
                {
                    componentsTop[componentName] = new MD_Top_ArchFacadeTransfer();
                    C_MD_Top_ArchFacadeTransfer = (MD_Top_ArchFacadeTransfer)componentsTop[componentName];
                    CurrentComponentTop = C_MD_Top_ArchFacadeTransfer;
                }
                else if (componentName.Equals(typeof(MD_Top_InteriorStyleTransfer).Name))
                {
                    componentsTop[componentName] = new MD_Top_InteriorStyleTransfer();
                    C_MD_Top_InteriorStyleTransfer = (MD_Top_InteriorStyleTransfer)componentsTop[componentName];
                    CurrentComponentTop = C_MD_Top_InteriorStyleTransfer;
                }
                else if (componentName.Equals(typeof(MD_Img2DXF).Name))
                {
                    componentsTop[componentName] = new MD_Img2DXF();
                    C_MD_Img2DXF = (MD_Img2DXF)componentsTop[componentName];
                    CurrentComponentTop = C_MD_Img2DXF;
                }
                else if (componentName.Equals(typeof(MD_Top_LayoutGeneration).Name))
                {
                    componentsTop[componentName] = new MD_Top_LayoutGeneration();
                    C_MD_Top_LayoutGeneration = (MD_Top_LayoutGeneration)componentsTop[componentName];
                    CurrentComponentTop = C_MD_Top_LayoutGeneration;
                }
                else if (componentName.Equals(typeof(MD_Top_LayoutRender).Name))
                {
                    componentsTop[componentName] = new MD_Top_LayoutRender();
                    C_MD_Top_LayoutRender = (MD_Top_LayoutRender)componentsTop[componentName];
                    CurrentComponentTop = C_MD_Top_LayoutRender;
                }
                else if (componentName.Equals(typeof(MD_Top_AIMultiAngle).Name))
                {
                    componentsTop[componentName] = new MD_Top_AIMultiAngle();
                    C_MD_Top_AIMultiAngle = (MD_Top_AIMultiAngle)componentsTop[componentName];
                    CurrentComponentTop = C_MD_Top_AIMultiAngle;
                }
            }
        }
    }
}
