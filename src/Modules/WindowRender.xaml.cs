/*
 * Runs the render page: it takes a captured window image or a prompt, sends a generate request to
 * one of several backends, shows progress, and displays, compares, saves and copies the result.
 * SDWebUI jobs go through submitQueue and two background threads. One thread hands queued captures
 * to submitPreview, and the other steps curSubmitQueueData through request, progress and final
 * fetch. The local ComfyUI, cloud window-render and text-to-image paths are chains of callbacks,
 * and DispatcherTimers poll their asynchronous tasks every 2 seconds. Results reach the screen
 * through SetPreviewImage or handleShowImage, which also feed the compare slider, while the left
 * parameter column swaps between a function list and a detail view hosting panels that
 * loadComponent creates once and caches. doInit must run before most features, because mainWindow
 * and the component wiring come from it.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Window = System.Windows.Window;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Brushes = System.Windows.Media.Brushes;
using ThreadState = System.Threading.ThreadState;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// WindowRender.xaml 的交互逻辑
    /// </summary>
    public partial class WindowRender : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        // 显示相关
        private System.Windows.Controls.UserControl currentComponent;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by the bindable property setters below so that XAML bindings on this control,
        /// whose DataContext is the control itself, refresh their values.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// The panel currently active in the parameter column. loadComponent sets it, and
        /// OnComponentChanged reads its runtime type to choose which doInit to call. The equality
        /// check suppresses a change notification when the same cached panel is loaded again.
        /// </summary>
        public System.Windows.Controls.UserControl CurrentComponent
        {
            get { return currentComponent; }
            set
            {
                if (currentComponent != value)
                {
                    currentComponent = value;
                    OnPropertyChanged(nameof(CurrentComponent));
                }
            }
        }

        /// <summary>
        /// Backing list for the CB_PreConfigs template dropdown. updatePreConfigs clears and
        /// refills it with the NOT_USE entry first, so index 0 always means no template.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<PreConfigData> PreConfigItems
        {
            get { return preConfigItems; }
            set
            {
                preConfigItems = value;
                OnPropertyChanged(nameof(PreConfigItems));
            }
        }

        /// <summary>
        /// Latest capture shown in the capture preview pane; it starts as the boot_bg theme image.
        /// When croppedBitmap is null and hasCropImage is set, the local and cloud window-render
        /// paths also use it as their source image.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource CropImagePreview
        {
            get { return cropImagePreview; }
            set
            {
                cropImagePreview = value;
                OnPropertyChanged(nameof(CropImagePreview));
            }
        }

        //param_panel
        public AIDesktopTools.Modules.Components.WR_MainPanel C_WR_MainPanel { get; set; }

        /// <summary>
        /// Like C_WR_MainPanel above, each of these references is assigned by loadComponent the
        /// first time its panel is created and stays null until then, so callers null-check them
        /// before use.
        /// </summary>
        public AIDesktopTools.Modules.Components.WR_APISD3 C_WR_APISD3 { get; set; }

        public AIDesktopTools.Modules.Components.WR_Windows C_WR_Windows { get; set; }

        public AIDesktopTools.Modules.Components.WR_CloudService C_WR_CloudService { get; set; }
        public AIDesktopTools.Modules.Components.WR_CloudService_Arch C_WR_CloudService_Arch { get; set; }

        public AIDesktopTools.Modules.Components.WR_AILocalRender_Selector C_WR_AILocalRender_Selector { get; set; }

        public BootSDWebUI C_BootSDWebUI { get; set; }

        /// <summary>
        /// Backing value for PreviewWidth, taken from the control's width on load and on every
        /// SizeChanged.
        /// </summary>
        double previewWidth { get; set; }
        public double PreviewWidth
        {
            get { return previewWidth; }
            set
            {
                if (previewWidth != value)
                {
                    previewWidth = value;
                    OnPropertyChanged(nameof(PreviewWidth));
                }
            }
        }

        // 云渲染生成的图片集合
        public System.Collections.ObjectModel.ObservableCollection<string> CloudGenImages
        {
            get
            {
                return cloudGenImages;
            }
            set
            {
                if (cloudGenImages != value)
                {
                    cloudGenImages = value;
                    OnPropertyChanged(nameof(CloudGenImages));
                }
            }
        }

        /// <summary>
        /// Any add, remove or reset in the cloud image collection makes the preview area
        /// re-evaluate what it shows.
        /// </summary>
        private void CloudGenImages_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCloudCarouselState();
        }

        /// <summary>
        /// Decides between the carousel and the large preview while the cloud layout is active, and
        /// picks the image the large preview shows.
        /// </summary>
        private void UpdateCloudCarouselState()
        {
            // Both controls must exist; until they do there is nothing to update.
            if (C_CloudImages == null || B_ImgPreviewArea == null)
            {
                return;
            }

            int count = CloudGenImages?.Count ?? 0;
            // Outside the cloud layout this method changes nothing;
            // switchImgPreviewLayout("cloud") sets isCloudLayoutActive first.
            if (!isCloudLayoutActive)
            {
                return;
            }

            // With no cloud images, auto-play stops, the large preview replaces the carousel, and
            // the placeholder image is loaded.
            if (count <= 0)
            {
                C_CloudImages.AutoRun = false;
                if (C_CloudImages.Visibility == System.Windows.Visibility.Visible)
                {
                    C_CloudImages.Visibility = System.Windows.Visibility.Collapsed;
                    B_ImgPreviewArea.Visibility = System.Windows.Visibility.Visible;
                }
                TrySetDefaultPreviewImage();
            }
            else
            {
                // With images present the carousel still stays collapsed, and the large preview is
                // offered the newest path, e.g. the third one after three adds.
                C_CloudImages.AutoRun = false;
                C_CloudImages.Visibility = System.Windows.Visibility.Collapsed;
                B_ImgPreviewArea.Visibility = System.Windows.Visibility.Visible;
                string lastImg = CloudGenImages.LastOrDefault();
                if (!string.IsNullOrEmpty(lastImg) && Img_CapImgPreview != null)
                {
                    // The newest image replaces only an empty preview or the placeholder, which is
                    // recognised by reference equality with defaultPlaceholderImage, so a result
                    // already on screen is not overwritten.
                    if (Img_CapImgPreview.Source == null || Img_CapImgPreview.Source == defaultPlaceholderImage)
                    {
                        Img_CapImgPreview.Source = ImageUtils.getImageSource(lastImg);
                    }
                }
            }
        }

        /// <summary>
        /// Left side of the compare slider; it holds a frozen clone made by SetCompareBeforeImage,
        /// not the caller's bitmap.
        /// </summary>
        public ImageSource CompareBeforeImage
        {
            get { return compareBeforeImage; }
            set
            {
                if (compareBeforeImage != value)
                {
                    compareBeforeImage = value;
                    OnPropertyChanged(nameof(CompareBeforeImage));
                }
            }
        }

        /// <summary>
        /// Right side of the compare slider. SetPreviewImage sets it to a frozen clone of each new
        /// result, and capture updates and HideAllPreviewWindow reset it to null.
        /// </summary>
        public ImageSource CompareAfterImage
        {
            get { return compareAfterImage; }
            set
            {
                if (compareAfterImage != value)
                {
                    compareAfterImage = value;
                    OnPropertyChanged(nameof(CompareAfterImage));
                }
            }
        }

        private bool show_runmode_context = true;
        /// <summary>
        /// Path of the selected template entry, or NOT_USE for index 0; written by
        /// CB_PreConfigs_SelectionChanged.
        /// </summary>
        private string preConfigFile = "";
        /// <summary>
        /// File behind the shown result. doSaveImage and B_CopyImg act only when this file exists;
        /// it changes when SetPreviewImage receives a path or when a result is written to the
        /// render cache.
        /// </summary>
        public string previewImgPath = "";
        /// <summary>
        /// Filled from the prompt boxes in UserControl_Loaded. SubmitText2ImageTask treats a prompt
        /// equal to defaultPosPrompt as untouched.
        /// </summary>
        public string defaultPosPrompt = "", defaultNegPrompt = "";
        /// <summary>
        /// State shared between RunSDWebUI on the UI thread and the SDWebUI polling thread. Its
        /// action moves from txt2Img to get_progress to query_txt2Img, and ResetAction returns it
        /// to idle.
        /// </summary>
        private SubmitQueueData curSubmitQueueData = new SubmitQueueData();
        /// <summary>
        /// Serialises the two Ensure*WorkerThread methods, so two callers cannot both create and
        /// start a replacement thread.
        /// </summary>
        private readonly object workerLock = new object();
        

        //显示相关
        private Dictionary<string, System.Windows.Controls.UserControl> components = new Dictionary<string, System.Windows.Controls.UserControl>();
        /// <summary>
        /// Keyed like components. loadComponent stores the same panel in both dictionaries and
        /// reads the panel to show in the left column from this one.
        /// </summary>
        private Dictionary<string, System.Windows.Controls.UserControl> components_cc = new Dictionary<string, System.Windows.Controls.UserControl>();
        /// <summary>
        /// Last panel created by loadComponent. RestoreRenderLeftPanel shows it again outside
        /// text-to-image mode. Reusing a cached panel does not update it.
        /// </summary>
        public System.Windows.Controls.UserControl LastCCModule;
        public System.Collections.ObjectModel.ObservableCollection<PreConfigData> preConfigItems = new System.Collections.ObjectModel.ObservableCollection<PreConfigData>();
        /// <summary>
        /// True while continuous mode is on. doRun and updateCapImgPewview then queue captures
        /// instead of submitting them, and the submit timer keeps capturing every 2 seconds.
        /// </summary>
        public bool auto_render = false;
        private System.Windows.Media.Imaging.BitmapSource cropImagePreview { get; set;} = ThemeUtils.getBitmapImage("boot_bg");
        public bool isParamOpened = false;
        /// <summary>
        /// Limits doInit's model, component and thread setup to its first call; later calls only
        /// refresh mainWindow.
        /// </summary>
        private bool isFirstInit = true;
        private int preConfigIndex = 0;
        //预览大图
        private bool isPreviewFullScreen = false;
        /// <summary>
        /// True while the standalone PreviewSingleWindow is shown and the main window is hidden;
        /// Escape flips it through handlePreviewDBClickEvent.
        /// </summary>
        private bool isOnlyPreview = false;
        /// <summary>
        /// Path of the capture to submit next. updateCapImgPewview points it at Config's
        /// CropTmpImgFilePath, the local ComfyUI path overwrites it with the resized file, and the
        /// submission paths set it to null after handing it off.
        /// </summary>
        private string cropImageFile = "";
        private string renderFileName = "";
        /// <summary>
        /// The worker loops read these exit flags on every pass: once set, the current sleep
        /// finishes and the loop ends. The Ensure methods clear them before restarting a thread.
        /// </summary>
        private bool isSubmitWorkerExit = false;
        private bool isSDWebUIQueryWorkerExit = false;
        private int progress_max = 100;
        private bool isShowRunModeMenu = false;
        private bool isPreconfigEventCalled = false;
        /// <summary>
        /// Chooses which generate button update_Btn_Run_Status changes: TBL_CloudDoGen while a
        /// cloud service layout is selected, TBL_Run_Content otherwise. Only switchOpLayout sets
        /// it.
        /// </summary>
        private bool isSelectedCloudService = false;
        /// <summary>
        /// True while the cloud preview layout is active; gates UpdateCloudCarouselState and the
        /// restore logic after leaving full screen.
        /// </summary>
        private bool isCloudLayoutActive = false;
        private bool isShowCapWindowPreview = false;
        /// <summary>
        /// True while the compare slider replaces Img_CapImgPreview; DisableCompareMode clears it.
        /// </summary>
        private bool isCompareMode = false;
        private ImageSource compareBeforeImage;
        private ImageSource compareAfterImage;
        /// <summary>
        /// Holds the exact placeholder instance put in the preview, so other code can tell the
        /// placeholder from a real result by reference.
        /// </summary>
        private ImageSource defaultPlaceholderImage; //通用宣传图: boot_bg2
        /// <summary>
        /// FIFO of image paths waiting for submitPreview. enqueueNew fills it, and the submit
        /// worker thread drains it one path at a time, only while submitQueueWorking is false.
        /// </summary>
        private Queue<string> submitQueue = new Queue<string>();
        private System.Collections.ObjectModel.ObservableCollection<string> cloudGenImages { get; set; } = new System.Collections.ObjectModel.ObservableCollection<string>();
        private Thread submitWorkerThread;
        private Thread sdWebUIQueryWorkerThread;
        /// <summary>
        /// Name of the cloud panel that G_CloudModeSet reopens. ShowAICloudRender and
        /// ShowAICloudRenderArch switch it between the interior and the architecture panel.
        /// </summary>
        public string curSelectedCloudService = "WR_CloudService";
        private AIDesktopTools.Windows.PreviewSingleWindow previewSingleWindow;
        /// <summary>
        /// Latest capture. The auto-render timer reads it when the parameter panel is closed, and
        /// the local and cloud window-render paths try it first as their source image.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource croppedBitmap;
        public MainWindow mainWindow;
        public SDWebUIAPI sdWebUIAPI = null;
        DataItems.SDWebUIAPIData curRunningSDWebUIData = null;
        public SD3API sd3API = null;
        public SDWebUIServer sdWebUIServer = null;
        private ComfyUILocalAPI comfyUILocalAPI = null;
        /// <summary>
        /// Re-entry guard: SubmitLocalComfyUITask ignores clicks while a local job runs, and every
        /// exit path of that job's callback chain clears it.
        /// </summary>
        private bool isLocalComfyUIGenerating = false;
        private WinLocalWindowRenderAPI winLocalWindowRenderAPI = null;
        /// <summary>
        /// Re-entry guard for the cloud window-render task; cleared on submit failure and by every
        /// end state of its query loop.
        /// </summary>
        private bool isCloudWindowRenderGenerating = false;
        /// <summary>
        /// Zero until doInit finishes its first pass. OnComponentChanged does nothing while it is
        /// zero, so panels created before that are initialised only when doInit calls
        /// OnComponentChanged itself.
        /// </summary>
        private int component_init_idx = 0;
        /// <summary>
        /// A single DispatcherTimer reused for every job's progress bar; startProgressTimer creates
        /// it once and restarts it for each job.
        /// </summary>
        private DispatcherTimer progressTimer;
        /// <summary>
        /// Tick counter for the linear progress mode: one unit per second, displayed only while
        /// below 95.
        /// </summary>
        private int progress = 0;
        /// <summary>
        /// Step-based progress mode: sim_progress_step is the total number of steps,
        /// sim_progress_step_cur the finished count, and sim_progress_sim_cur the extra fraction
        /// the timer adds between steps.
        /// </summary>
        public int sim_progress_step = 0, sim_progress_step_cur = 0;
        /// <summary>
        /// Selects the progress mode in the timer tick: 1 for the linear 0 to 95 ramp, 0 for the
        /// step-based calculation.
        /// </summary>
        public int sim_progress_action = 1;
        public double sim_progress_sim_cur = 0;
        /// <summary>
        /// Last value computed in step mode, after clamping.
        /// </summary>
        public double curProgress = 0;
        /// <summary>
        /// Set each time startProgressTimer runs. The tick handler force-resets the job once
        /// GLOBAL_TIMEOUT_SECONDS have passed since this time.
        /// </summary>
        private DateTime taskStartTime = DateTime.MinValue;
        private DispatcherTimer sdWebUITimer;
        private DispatcherTimer previewDoubleTimer;
        private DispatcherTimer submitTimer;
        private int SDWebUITxt2Img_CurDataId;
        /// <summary>
        /// GenModel read from Config in doInit and in every submitPreview; doSaveImage and
        /// updatePreConfigs branch on it.
        /// </summary>
        private string curGenModel;
        private DispatcherTimer submitQueueTimer;
        /// <summary>
        /// Busy flag shared by the UI thread and the submit worker. It is set before a queued item
        /// is dispatched or a manual run starts. It is cleared when submitPreview fails, when the
        /// SD3 callback returns, when the SDWebUI chain finishes, and by StopSDWebUI.
        /// </summary>
        private bool submitQueueWorking = false;

        //左侧参数列
        private AIDesktopTools.Modules.Components.WR_RenderHistory renderHistoryPanel;
        /// <summary>
        /// renderFuncSidebar lists the render functions. renderDetailView sits on top of it inside
        /// renderLeftRoot, with a back header and renderPanelHost for the active panel.
        /// EnsureRenderLeftRoot builds all of these once.
        /// </summary>
        private AIDesktopTools.Modules.Components.FunctionListSidebar renderFuncSidebar;
        private System.Windows.Controls.Grid renderLeftRoot;
        private System.Windows.Controls.ContentControl renderPanelHost;
        private System.Windows.Controls.Grid renderDetailView;
        private System.Windows.Controls.TextBlock renderDetailTitle;
        /// <summary>
        /// List of text-to-image model entries shown in the detail view; built once by
        /// EnsureText2ImagePortsPanel.
        /// </summary>
        private AIDesktopTools.Modules.Components.FunctionListSidebar renderText2ImagePorts;

        //模型选择
        private const string ModelTypeWan = "wan";
        /// <summary>
        /// Current mode key. banana, zimage, wan and bananapro are the text-to-image modes, and
        /// toolset, arch_toolset and windowcap select the other modes. Button routing, detail
        /// titles and cost labels all branch on this string.
        /// </summary>
        private string selectedModelType = "wan";
        /// <summary>
        /// Re-entry guard: checking RB_Model_WindowCap inside ShowWindowCapture fires its Checked
        /// handler, which calls ShowWindowCapture again, and that nested call must return at once.
        /// </summary>
        private bool isShowingWindowCapture = false;
        private bool isShowModelSelectorMenu = false;
        /// <summary>
        /// True while the pointer is over the menu border; the auto-hide tick leaves the menu open
        /// while it is set.
        /// </summary>
        private bool isMouseInModelSelectorMenu = false;
        private DispatcherTimer modelSelectorAutoHideTimer;

        //默认提示词
        private const string DefaultZImagePrompt = "Miniature hyperrealistic HongKong planet, landmarks wrap the sphere. 3D white \"HongKong\" text on central park with shadows. Top-down view, golden-hour light, soft clouds, emerald greenery. Swirling sky backdrop. Vibrant greens, warm tones. Photorealistic.";
        /// <summary>
        /// Loaded into TB_PosText by RB_Model_BananaPro_Checked.
        /// </summary>
        private const string DefaultBananaProPrompt = "Ultra-realistic 3D render of a cute, miniature [BRAND NAME] storefront building. Designed using the brand's signature style and color palette. Features a clean, modern exterior with large glass windows and a glowing 3D [DesignToolbox] logo sign on the front. Includes subtle branded props inside the store. Background matches the brand's identity — clean, relevant, and atmospheric. Slight isometric angle, warm lighting, soft shadows, and centered composition.";
         
        //func
        private bool hasCropImage = false, isColWindowOpen = false, lastIsColWindowOpen = false;
        /// <summary>
        /// Builds the XAML tree, sets language-dependent labels and the generate button for the
        /// default wan mode (2 points), shows the text-to-image generate button, and subscribes to
        /// cloud image changes. mainWindow is still null here, so anything that needs it waits for
        /// doInit.
        /// </summary>
        public WindowRender()
        {
            InitializeComponent(); 
            // Bindings in the XAML resolve against this control's own properties.
            this.DataContext = this;

            // 初始化模型选择按钮文本
            updateModelSelectorLanguage();

            // 初始化文生图按钮提示文本
            updateText2ImageBtnTips();

            // 初始化云渲染按钮文本
            updateCloudGenBtnTips(GetGenerateButtonText(2));
            
            // 初始化文生图布局: 若默认选中文/图生图, 显示生图按钮
            ApplyText2ImageLayoutIfNeeded();
             
            CloudGenImages.CollectionChanged += CloudGenImages_CollectionChanged;
        }
        /// <summary>
        /// Puts the localized text-to-image prefix before each radio button label, e.g. en-US gives
        /// "Text2Image: Wan-image". Buttons not yet created are skipped.
        /// </summary>
        private void updateModelSelectorLanguage()
        {
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            string textPrefix = isEnglish ? "Text2Image:" : "文生图:";
            
            // 更新单选按钮的文本
            if (RB_Model_Banana != null)
            {
                RB_Model_Banana.Content = textPrefix + " nano banana1.0";
            }
            if (RB_Model_Zimage != null)
            {
                RB_Model_Zimage.Content = textPrefix + " Z-image-turbo";
            }
            if (RB_Model_Wan != null)
            {
                RB_Model_Wan.Content = textPrefix + " Wan-image";
            }
            if (RB_Model_BananaPro != null)
            {
                RB_Model_BananaPro.Content = textPrefix + " Banana Pro";
            }
        }
        // 工作线程方法
        private Thread CreateSubmitWorkerThread()
        {
            // Builds, without starting, a background thread that drains submitQueue. Each pass
            // takes one path only while no submission is in flight, and sets submitQueueWorking
            // first so the next pass will not take another. It runs submitPreview synchronously on
            // the UI thread through Dispatcher.Invoke. The loop sleeps 100 ms while items wait and
            // 500 ms when the queue is empty. Exceptions are traced and the loop continues until
            // isSubmitWorkerExit is set.
            return new Thread(() =>
            {
                while (!isSubmitWorkerExit)
                {
                    try
                    {
                        if (submitQueue.Count > 0)
                        {
                            if (!submitQueueWorking)
                            {
                                submitQueueWorking = true;
                                string fn = submitQueue.Dequeue();
                                Application.Current.Dispatcher.Invoke(() => {
                                    // 提交渲染任务
                                    submitPreview(fn);
                                });
                                
                            }
                        }
                        Thread.Sleep(submitQueue.Count == 0 ? 500 : 100);
                        Trace.WriteLine("队列....");
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                    }
                }
            })
            { IsBackground = true };
        }
        //SD-Web-UI线程队列
        private Thread CreateSDWebUIQueryWorkerThread()
        {
            // Background thread that advances curSubmitQueueData for SDWebUI jobs. is_req_return
            // allows one outstanding request at a time: each branch clears it before calling the
            // API and the callback sets it again. The stages are: txt2Img, whose first result is
            // shown as a preview; get_progress, polled until progress reaches 1; and
            // query_txt2Img, which fetches the final image once the server reports ready, saves it
            // to the render cache and resets to idle.
            return new Thread(() =>
            {
                float last_progress = 0;
                bool is_req_return = true;
                while (!isSDWebUIQueryWorkerExit)
                {
                    try
                    {
                        if (curSubmitQueueData.IsModel("SDWebUI"))
                        {
                            if (is_req_return && !curSubmitQueueData.IsIdle())
                            {
                                if (curSubmitQueueData.IsAction("txt2Img"))
                                {
                                    is_req_return = false;
                                    //处理提交了txt2Img的action
                                    sdWebUIAPI.txt2Img(curSubmitQueueData.GetData<DataItems.SDWebUIAPIData>(), (sddata) =>
                                    {
                                        curSubmitQueueData.SetAction("get_progress");
                                        DataItems.ModelMsgData modelMsgData = sddata.getModelMsgData();
                                        handleShowImage(modelMsgData);
                                        is_req_return = true;
                                    });
                                }
                                else if (curSubmitQueueData.IsAction("get_progress"))
                                {
                                    is_req_return = false;
                                    sdWebUIAPI.get_progress((sddata) =>
                                    {
                                        if (sddata.IsError())
                                        {
                                            is_req_return = true;
                                            return;
                                        }
                                        JSONParser jsonParser = new JSONParser(sddata.data);
                                        float current_progress = jsonParser.GetFloat("progress");
                                        // A reading lower than the previous one counts as
                                        // completion. For example, readings 0.40 then 0.05 turn
                                        // the second into 1, which shows 100% and moves the job to
                                        // query_txt2Img.
                                        if (current_progress < last_progress) current_progress = 1;
                                        last_progress = current_progress;
                                        // Example: 0.376 becomes the text "38%" and a bar value of
                                        // 37.6.
                                        string current_progress_str = (current_progress * 100).ToString("0") + "%";
                                        if (current_progress >= 1 || current_progress >= 1.0f)
                                        {
                                            curSubmitQueueData.SetAction("query_txt2Img");
                                        }
                                        SetStatus(current_progress_str, current_progress * 100);
                                        is_req_return = true;
                                    },curSubmitQueueData.GetCurDataId().ToString());
                                }
                                else if (curSubmitQueueData.IsAction("query_txt2Img"))
                                {
                                    is_req_return = false;
                                    DataItems.SDWebUIAPIData sddata = curSubmitQueueData.GetData<DataItems.SDWebUIAPIData>();
                                    sddata.data_id = curSubmitQueueData.GetCurDataId();
                                    sdWebUIAPI.query_txt2Img(sddata.data_id, (sddata2) =>
                                    {
                                        // Any reply other than "ready" only releases the gate, so
                                        // the next pass queries again.
                                        if (sddata2.data.Equals("ready"))
                                        {
                                            //请求
                                            sdWebUIAPI.txt2Img(sddata, (sddata3) =>
                                            {
                                                if (sddata.IsError())
                                                {
                                                    is_req_return = true;
                                                    return;
                                                }
                                                DataItems.ModelMsgData modelMsgData = sddata3.getModelMsgData();
                                                handleShowImage(modelMsgData, true);
                                                // Finishing clears the busy flag so the submit
                                                // worker can take the next queued capture, and
                                                // last_progress is reset for the next job.
                                                submitQueueWorking = false;
                                                last_progress = 0;
                                                cropImageFile = null;
                                                curSubmitQueueData.ResetAction();
                                                is_req_return = true;
                                            });
                                        }
                                        else
                                        {
                                            is_req_return = true;
                                        }
                                    });
                                }
                            }
                        }
                        // 空闲状态不需要频繁检测, 降低CPU占用
                        Thread.Sleep(curSubmitQueueData.IsIdle() ? 1000 : 500);
                    }
                    catch(Exception ex)
                    {
                        Trace.WriteLine(ex.Message ?? "");
                    }
                }
            })
            { IsBackground = true };
        }

        /// <summary>
        /// A Thread cannot be started again once it has stopped, so a missing or stopped thread is
        /// replaced with a new one. Only an unstarted thread is started; a running one is left
        /// alone. Clearing the exit flag first keeps a running thread that has not yet read the
        /// flag alive.
        /// </summary>
        private void EnsureSubmitWorkerThread()
        {
            lock (workerLock)
            {
                isSubmitWorkerExit = false;

                if (submitWorkerThread == null || submitWorkerThread.ThreadState.HasFlag(ThreadState.Stopped))
                {
                    submitWorkerThread = CreateSubmitWorkerThread();
                }

                if (!submitWorkerThread.IsAlive && submitWorkerThread.ThreadState.HasFlag(ThreadState.Unstarted))
                {
                    submitWorkerThread.Start();
                }
            }
        }

        /// <summary>
        /// Same rules as EnsureSubmitWorkerThread, applied to the SDWebUI polling thread.
        /// </summary>
        private void EnsureSDWebUIQueryWorkerThread()
        {
            lock (workerLock)
            {
                isSDWebUIQueryWorkerExit = false;

                if (sdWebUIQueryWorkerThread == null || sdWebUIQueryWorkerThread.ThreadState.HasFlag(ThreadState.Stopped))
                {
                    sdWebUIQueryWorkerThread = CreateSDWebUIQueryWorkerThread();
                }

                if (!sdWebUIQueryWorkerThread.IsAlive && sdWebUIQueryWorkerThread.ThreadState.HasFlag(ThreadState.Unstarted))
                {
                    sdWebUIQueryWorkerThread.Start();
                }
            }
        }

        /// <summary>
        /// Stores the owning window on every call but runs the setup only once. For the SDWebUI
        /// model it creates the main panel and the API client. Incrementing component_init_idx
        /// before OnComponentChanged lets that call run the current panel's doInit, which the
        /// loadComponent call skipped while the counter was zero. Worker threads are created here
        /// and started only on demand; the template list is filled last.
        /// </summary>
        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            
            // 只在第一次初始化时执行耗时操作, 避免每次切换标签都重复加载
            if (!isFirstInit) 
            {
                return; // 已经初始化过, 直接返回
            }
            
            curGenModel = Config.get().GenModel;
            if (curGenModel.Equals("SDWebUI"))
            {
                sdWebUIServer = mainWindow.sdWebUIServer;
                loadComponent(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name);
                sdWebUIAPI = new SDWebUIAPI(mainWindow);
            }
            component_init_idx++;
            OnComponentChanged();

            // 创建工作线程(按需启动)
            submitWorkerThread = CreateSubmitWorkerThread();
            sdWebUIQueryWorkerThread = CreateSDWebUIQueryWorkerThread();

            isFirstInit = false;
            updatePreConfigs();
        }
         
        //显示裁剪窗口
        public void updateCropPreviewWindow(System.Windows.Media.Imaging.BitmapSource bitmapImage)
        {
            // Receives each new capture; null is ignored. The first capture forces the capture
            // preview pane open unless it is already showing, and later captures only refresh the
            // bitmap. Each capture also becomes the compare slider's before image.
            if (bitmapImage == null) return;
            if (!hasCropImage && !isShowCapWindowPreview)
            {
                toggleCapPreviewWindow(true, true);
            }
            CropImagePreview = bitmapImage;
            hasCropImage = true;
            if (isShowCapWindowPreview)
            {
                B_CapWindowPreview.Visibility = System.Windows.Visibility.Visible;
            }
            SetCompareBeforeImage(bitmapImage);
        }
        /*
         * 自动渲染相关
         */
        public void startSubmitTimer()
        {
            // Starts continuous rendering. It ensures the worker thread, creates a 2 second timer
            // once and starts it if idle. Each tick while auto_render is set feeds a capture into
            // updateCapImgPewview, which drops it while a submission is in flight. The first tick
            // after auto_render turns false stops the timer.
            EnsureSubmitWorkerThread();
            if (submitTimer == null)
            {
                submitTimer = new System.Windows.Threading.DispatcherTimer();
                submitTimer.Interval = TimeSpan.FromSeconds(2);
                submitTimer.Tick += (object ss, EventArgs ee) =>
                {
                    if (auto_render == false)
                    {
                        submitTimer.Stop();
                    }
                    else
                    {
                        //设置参数面板弹出时，使用当前预览图提交渲染
                        if (mainWindow.isParamPanelOpen)
                        {
                            // With the parameter panel open, the image in the preview control is
                            // resubmitted; otherwise the latest capture is used.
                            updateCapImgPewview(Img_CapImgPreview);
                        }
                        else
                        {
                            updateCapImgPewview(croppedBitmap);
                        }
                    }
                };
            }
            if (!submitTimer.IsEnabled) submitTimer.Start();
        }

        public bool IsSubmitQueueWorking()
        {
            return submitQueueWorking;
        }

        //提交预览图
        public void submitPreview(string imgFile = "")
        {
            // Runs one submission on the UI thread, started by a button or by the submit worker.
            // It sets the standalone preview window's generating icon, resets the bar, refreshes
            // curGenModel from Config, and lets a selected API-SD3 template action replace the
            // configured model. An unsupported model or a false runner result clears
            // submitQueueWorking so the queue can continue; on success the runner's completion
            // path clears it.
            EnsureSubmitWorkerThread();
            if (previewSingleWindow!=null&&previewSingleWindow.IsVisible)
            {
                previewSingleWindow.updateDoGenIcon(true);
            }
            // 重置进度条
            PB_Status.Progress = 0;
            string genModel = Config.get().GenModel;
            curGenModel = genModel;
            replaceGenModelIfEnable(ref genModel);
            bool isSubmitSuccess = false;
            if (genModel.Equals("SDWebUI"))
            {
                isSubmitSuccess = RunSDWebUI();
            }
            else if (genModel.Equals("API-SD3"))
            {
                isSubmitSuccess = RunSD3API();
            }
            else
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? $"Model {genModel} not supported yet" : $"暂不支持{genModel}模型", this);
            }
            if (!isSubmitSuccess)
            {
                submitQueueWorking = false;
            }
        }
        //关闭sd-webui
        public void StopSDWebUI()
        {
            // Stops both timers, tells both worker threads to exit after their current sleep,
            // releases the busy flag, and asks the server to interrupt. When the interrupt
            // returns, the preview falls back to the default capture layout.
            sdWebUITimer?.Stop();
            submitTimer?.Stop();
            isSubmitWorkerExit = true;
            isSDWebUIQueryWorkerExit = true;
            submitQueueWorking = false;
            sdWebUIAPI?.interrupt((sddata)=>{
                Trace.WriteLine(sddata.data);
                HideAllPreviewWindow(G_DefCapLayout);
            });
        }
        private bool RunSDWebUI()
        {
            // Reads the main panel's config dictionary, which must contain the param_mode and
            // module keys. Easy mode is rejected, and a module label that starts with either
            // connect prompt is treated as not connected. On success the request is staged in
            // curSubmitQueueData with action txt2Img before the polling thread is ensured, so its
            // first pass finds work. A true result means the job was staged, not that it finished.
            System.Collections.Generic.Dictionary<string, string> config = C_WR_MainPanel.getConfig();
            if (config["param_mode"] == "easy")
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Easy mode interface to be completed" : "简易模式接口待完善", this);
                return false;
            }
            if (config["module"].StartsWith("请先连接") || config["module"].StartsWith("Please connect"))
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Please connect backend first" : "先连接后台", this);
                return false;
            }
            
            // 提交后先隐藏之前的结果,显示进度条
            HideAllPreviewWindow(new FrameworkElement[] { G_Processing , Img_CapImgPreview});

            DataItems.SDWebUIAPIData sddata = sdWebUIAPI.buildTxt2ImgData(config, true);
            //设置当前提交队列数据
            curSubmitQueueData.SetModel("SDWebUI");
            curSubmitQueueData.SetData(sddata);
            curSubmitQueueData.SetAction("txt2Img");
            curSubmitQueueData.SetCurDataID(sddata.data_id);
            EnsureSDWebUIQueryWorkerThread();
            return true;
        }

        private bool RunSD3API()
        {
            // The client is created on first use and kept. A form that fails to build returns
            // false with the busy flag cleared. Otherwise the request is sent and true returns at
            // once, and the callback restores the button and the flag however the request ends.
            if (sd3API == null)
            {
                sd3API = new SD3API();
            }
            JObject jsonData = new JObject();
            if (!C_WR_APISD3.buildRequestForm(ref jsonData))
            {
                submitQueueWorking = false;
                return false;
            }
            update_Btn_Run_Status(true);

            sd3API.gen_sd3(jsonData,(DataItems.ResponseData resp) =>
            {
                // 无论成功失败，都重置按钮状态
                update_Btn_Run_Status(false);
                submitQueueWorking = false; // 重置提交状态

                // The predicate passed to IsError treats a response that contains an errors path
                // as a failure.
                if (!resp.IsError((respData)=>
                {
                    // 服务器返回 "errors" 字段时视为错误
                    return respData.IsPathExists("errors");
                }))
                {
                    // 成功场景：隐藏加载框，显示结果图
                    HideAllPreviewWindow(new FrameworkElement[] { Img_CapImgPreview, G_Processing});
                    
                    // 将图片字节转为BitmapImage并显示
                    System.Windows.Media.Imaging.BitmapImage bitmapImage = ImageUtils.BytesToBitmapImage(resp.RawDataBin);
                    // The raw bytes become the preview and are written to the render cache; that
                    // cache path becomes previewImgPath, so save and copy act on this result.
                    SetPreviewImage(bitmapImage);
                    previewImgPath = APIBase.saveRenderCache(Img_CapImgPreview);
                }
                else
                {
                    // 提取错误信息
                    string errorMsg = resp.GetString("message");
                    if (errorMsg == null || errorMsg.Length == 0)
                    {
                        // Without a message field, the errors array is shown as JSON text.
                        errorMsg = resp.GetArray("errors").ToString();
                    }
                    MessageBoxUtils.Error(errorMsg);
                }
            });
            return true;
        }
        
        /// <summary>
        /// Displays an SDWebUI result whose Msg must be a MemoryStream; a null message does
        /// nothing. Only the final call passes save2Cache, so intermediate results are shown
        /// without becoming previewImgPath. An open standalone preview window gets the same image
        /// and its generating icon cleared.
        /// </summary>
        private void handleShowImage(DataItems.ModelMsgData modelMsgData, bool save2Cache = false)
        {
            if (modelMsgData != null)
            {
                HideAllPreviewWindow(new FrameworkElement[] { Img_CapImgPreview, G_Processing });
                System.Windows.Media.Imaging.BitmapImage bitmapImage = ImageUtils.MemoryStreamToBitmapImage((System.IO.MemoryStream)modelMsgData.Msg);
                SetPreviewImage(bitmapImage);
                if (save2Cache)
                {
                    previewImgPath = APIBase.saveRenderCache(Img_CapImgPreview);
                }
            
                if (previewSingleWindow!=null&&previewSingleWindow.IsVisible)
                {
                    previewSingleWindow.SetPreviewImage(Img_CapImgPreview);
                    previewSingleWindow.updateDoGenIcon(false);
                }
            }
        }

        //更新进度条状态
        private void SetStatus(string status, double progress = 0)
        {
            // Only the numeric value reaches the bar; the status text is not displayed.
            PB_Status.Progress = progress;
        }

        /// <summary>
        /// Shows the chosen cloud service type as "Mode Settings(Title)" in English, or the Chinese
        /// equivalent.
        /// </summary>
        public void SetCloudServiceTypeTips(CloudServiceTypeItem item)
        {
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            string modeSettingText = isEnglish ? "Mode Settings" : "模式设置";
            TBL_CloudServiceTypeTips.Text = $"{modeSettingText}({item.Title})";
        }

        /// <summary>
        /// Copies the current result file to a destination and does nothing unless previewImgPath
        /// exists. The target is the path picked in a save dialog when enableSaveDialog is set,
        /// else the explicit filename, else SaveImgPath plus a FileUtils.genImageName name with the
        /// source extension (.png when it has none). Cancelling the dialog aborts. After a
        /// successful copy the file joins the saved images list and the matching panels export
        /// their render settings for it.
        /// </summary>
        public void doSaveImage(bool isShowTips = true, string filename = null, bool enableSaveDialog = false)
        {
            if (string.IsNullOrEmpty(previewImgPath) || !System.IO.File.Exists(previewImgPath))
            {
                if (isShowTips)
                {
                    MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" 
                        ? "Please generate an image first before downloading" 
                        : "请先生成图片后再下载",
                        this);
                }
                return; 
            }
            string ext = System.IO.Path.GetExtension(previewImgPath);
            if (string.IsNullOrEmpty(ext)) ext = ".png";
            renderFileName = FileUtils.genImageName(ext, "", "");
            string targetPath = filename;
            if (enableSaveDialog)
            {
                string extWithDot = ext.StartsWith(".") ? ext : "." + ext;
                string selectedPath = null;
                bool userConfirmed = false;
                string filterText = LanguageManager.CurrentLanguage == "en-US"
                    ? $"Image(*{extWithDot})"
                    : $"图片(*{extWithDot})";
                // userConfirmed and selectedPath are read right after SaveFileSelect returns, so
                // the callback must already have run for the dialog result to count.
                FileUtils.SaveFileSelect((bool isOk, string path) =>
                {
                    userConfirmed = isOk;
                    selectedPath = path;
                }, $"{filterText}|*{extWithDot}", renderFileName);
                if (!userConfirmed || string.IsNullOrEmpty(selectedPath))
                {
                    return;
                }
                targetPath = selectedPath;
            }
            if (string.IsNullOrEmpty(targetPath))
            {
                targetPath = System.IO.Path.Combine(Config.get().SaveImgPath, renderFileName);
            }
            //确保存在
            FileUtils.CreateDirectory(targetPath, true);
            if (FileUtils.copyFile(previewImgPath, targetPath, true))
            {
                mainWindow?.M_SaveImages?.AddImageItem(targetPath);
                //保存图片后，额外导出生图数据
                if (curGenModel.Equals("SDWebUI"))
                {
                    C_WR_MainPanel.exportRenderConfig(targetPath);
                }
                else if (curGenModel.Equals("API-SD3"))
                {
                    var assist = mainWindow?.M_WindowRender?.C_WR_APISD3;
                    assist?.exportRenderConfig(targetPath);
                }

                // Cloud panel exports are checked separately from the model branch above, so both
                // can run for a single save.
                if (CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService)
                {
                    C_WR_CloudService?.exportRenderConfig(targetPath);
                }
                else if (CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService_Arch)
                {
                    C_WR_CloudService_Arch?.exportRenderConfig(targetPath);
                }

                //提示保存成功
                if (isShowTips)
                {
                    MessageBoxUtils.UCSuccess((LanguageManager.CurrentLanguage == "en-US" ? "Saved to: " : "已保存至:") + targetPath, this);
                }
            }
        }

        //保存预览图片
        private void Btn_SaveImg_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 文/图生图模式下不需要连接SDWebUI
            if (!IsText2ImageMode() && isNeedOpenConnectPanel())
            {
                return;
            }
            doSaveImage(true, null, false);
        }

        //渲染
        private void Btn_GenCloudImg_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 文/图生图模式下, 提交文生图任务
            if (selectedModelType.Equals("banana") || selectedModelType.Equals("zimage") || selectedModelType.Equals(ModelTypeWan) || selectedModelType.Equals("bananapro"))
            {
                // Text-to-image modes come first and bypass every connection check.
                SubmitText2ImageTask();
                return;
            }

            // 云端API模式: 走云端窗口渲染
            if (C_WR_Windows != null && C_WR_Windows.isCloudAPI
                && !(CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService)
                && !(CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService_Arch))
            {
                // Cloud API mode takes priority over the local server. Both paths are skipped
                // while a cloud service panel is current, so that panel's doGen handles the click.
                SubmitCloudWindowRenderTask();
                return;
            }

            // 已连接本地服务: 走ComfyUI本地渲染
            if (C_WR_Windows != null && !C_WR_Windows.isCloudAPI
                && C_WR_Windows.isLocalConnected
                && !(CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService)
                && !(CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService_Arch))
            {
                SubmitLocalComfyUITask();
                return;
            }

            // The connection check here acts only on the component names listed in
            // isNeedOpenConnectPanel(string). Otherwise the active cloud panel generates, and any
            // other state reports an unknown module.
            if (isNeedOpenConnectPanel(typeof(AIDesktopTools.Modules.Components.WR_CloudService).Name))
            {
                return;
            }
            else if (CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService)
            {
                C_WR_CloudService.doGen(null);
                return;
            }
            else if (CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService_Arch)
            {
                C_WR_CloudService_Arch.doGen(null);
                return;
            }
            MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Unknown module" : "未知模块");
        }

        private void SubmitLocalComfyUITask()
        {
            // Runs one local render: pick a source bitmap, shrink and save it, choose a workflow
            // file, upload the capture and the optional reference image, patch the workflow JSON,
            // queue it, poll history, then download and show the first output. Once
            // isLocalComfyUIGenerating is set, each failure branch stops the progress timer,
            // clears the flag, restores the button and shows an error.
            if (isLocalComfyUIGenerating)
            {
                return;
            }

            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";

            //截取的图片(优先内存里的BitmapSource, 避免依赖磁盘文件)
            System.Windows.Media.Imaging.BitmapSource sourceBitmap = croppedBitmap;
            // Source priority: croppedBitmap, then CropImagePreview when a capture exists, then
            // the file at cropImageFile.
            if (sourceBitmap == null && hasCropImage)
            {
                sourceBitmap = CropImagePreview;
            }
            if (sourceBitmap == null && !string.IsNullOrEmpty(cropImageFile) && System.IO.File.Exists(cropImageFile))
            {
                try
                {
                    // OnLoad reads the whole file during EndInit so the file is not held open, and
                    // Freeze makes the bitmap read-only and usable across threads. A load failure
                    // is swallowed and ends in the capture error below.
                    System.Windows.Media.Imaging.BitmapImage bi2 = new System.Windows.Media.Imaging.BitmapImage();
                    bi2.BeginInit();
                    bi2.UriSource = new Uri(cropImageFile, UriKind.Absolute);
                    bi2.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bi2.EndInit();
                    bi2.Freeze();
                    sourceBitmap = bi2;
                }
                catch { }
            }
            if (sourceBitmap == null)
            {
                MessageBoxUtils.Error(isEnglish ? "Please capture a window first" : "请先截取窗口");
                return;
            }

            //先按设置等比缩小图片(长边不超过设定值, 减少上传/推理数据量), 保存为webp
            int shortSide = 960;
            // shortSide defaults to 960. Unparsable text makes TryParse write 0, and the next line
            // turns that back into 960. The value caps the longer edge.
            if (C_WR_Windows != null && !string.IsNullOrEmpty(C_WR_Windows.shortside_text))
            {
                int.TryParse(C_WR_Windows.shortside_text, out shortSide);
                if (shortSide <= 0) shortSide = 960;
            }
            int origW = sourceBitmap.PixelWidth;
            int origH = sourceBitmap.PixelHeight;
            // Example: 1920x1080 with 960 gives scale 0.5 and a 960x540 image; 800x600 gives 1.2,
            // clamped to 1, so small images are never enlarged.
            double scale = (origW >= origH) ? (double)shortSide / origW : (double)shortSide / origH;
            if (scale > 1) scale = 1;
            // The resized file sits next to CropTmpImgFilePath under a fixed name, so each run
            // overwrites the previous one.
            string resizedPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Config.get().CropTmpImgFilePath), "screenshot_local.webp");
            try
            {
                var scaleTransform = new System.Windows.Media.ScaleTransform(scale, scale);
                var transformed = new System.Windows.Media.Imaging.TransformedBitmap(sourceBitmap, scaleTransform);
                var frame = System.Windows.Media.Imaging.BitmapFrame.Create(transformed);

                // WPF无内置WebP编码器: 先编码为PNG字节, 再用System.Drawing按WebP保存
                using (System.IO.MemoryStream msPng = new System.IO.MemoryStream())
                {
                    var pngEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    pngEncoder.Frames.Add(frame);
                    pngEncoder.Save(msPng);
                    msPng.Position = 0;

                    using (Bitmap bmp = new Bitmap(msPng))
                    {
                        // The WebP encoder is looked up among the installed System.Drawing
                        // encoders by MIME type, and quality 85 is passed when one is found.
                        System.Drawing.Imaging.ImageCodecInfo webpCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.MimeType == "image/webp");
                        if (webpCodec != null)
                        {
                            EncoderParameters encParams = new EncoderParameters(1);
                            encParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                            bmp.Save(resizedPath, webpCodec, encParams);
                        }
                        else
                        {
                            // 编码器可用性取决于系统, 不可用时回退PNG
                            resizedPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Config.get().CropTmpImgFilePath), "screenshot_local.png");
                            bmp.Save(resizedPath, ImageFormat.Png);
                        }
                    }
                }
                cropImageFile = resizedPath;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Resize/WebP save error: " + ex.Message);
                //兜底: 直接保存原始图
                string fallbackPath = Config.get().CropTmpImgFilePath;
                ImageUtils.saveImageFromImageControl(new Image { Source = sourceBitmap }, fallbackPath);
                cropImageFile = fallbackPath;
            }

            // The reference image counts only when it is enabled, set and present on disk. It also
            // decides which workflow file and which node ids are used below.
            bool hasRefImage = C_WR_Windows != null 
                && C_WR_Windows.IsRefImageEnabled 
                && !string.IsNullOrEmpty(C_WR_Windows.refImagePath) 
                && System.IO.File.Exists(C_WR_Windows.refImagePath);

            string localRefImagePath = hasRefImage ? C_WR_Windows.refImagePath : null;
            //工作流路径
            string workflowPath = System.IO.Path.Combine(Environment.CurrentDirectory, "localrender", 
                                hasRefImage ? "designtoolbox_w_ref.json" : "designtoolbox_wo_ref_fast.json");
            if (!System.IO.File.Exists(workflowPath))
            {
                MessageBoxUtils.Error(isEnglish ? "Workflow file not found" : "工作流文件不存在");
                return;
            }

            //构建ComfyUI API
            string baseUrl = C_WR_Windows.localAddress?.Trim() ?? "http://127.0.0.1:8188/";
            if (comfyUILocalAPI == null)
            {
                comfyUILocalAPI = new ComfyUILocalAPI(baseUrl);
            }
            else
            {
                comfyUILocalAPI.SetBaseUrl(baseUrl);
            }

            //标记生成中
            isLocalComfyUIGenerating = true;
            update_Btn_Run_Status(true, isEnglish ? "Generating..." : "生成中...");
            // Key 1 selects the linear progress mode in startProgressTimer.
            startProgressTimer(new Dictionary<int, object> { { 1, 1 } });
            
            //上传本地图到ComfyUI
            comfyUILocalAPI.UploadImage(cropImageFile, (ResponseData uploadResp) =>
            {
                if (uploadResp.IsError())
                {
                    stopSimGening();
                    isLocalComfyUIGenerating = false;
                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                    MessageBoxUtils.Error(isEnglish ? "Upload failed: " + uploadResp.GetErrorInfo() : "上传图片失败: " + uploadResp.GetErrorInfo());
                    return;
                }

                // The workflow's image inputs must reference the name the server returns for the
                // upload, not the local path.
                string uploadedFileName = uploadResp.GetString("name");
                if (string.IsNullOrEmpty(uploadedFileName))
                {
                    stopSimGening();
                    isLocalComfyUIGenerating = false;
                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                    MessageBoxUtils.Error(isEnglish ? "Upload returned empty filename" : "上传返回的文件名为空");
                    return;
                }
                //提交工作流的函数
                Action<string> submitWorkflow = (refUploadedName) =>
                {
                    try
                    {
                        string workflowJson = File.ReadAllText(workflowPath);
                        JObject workflow = JObject.Parse(workflowJson);

                        //76输入图片
                        if (workflow["76"]?["inputs"] != null)
                        {
                            workflow["76"]["inputs"]["image"] = uploadedFileName;
                        }

                        //正向提示词
                        string posText = TB_PosText?.Text;
                        string posPromptNode = hasRefImage ? "92:74" : "75:74";
                        if (!string.IsNullOrEmpty(posText))
                        {
                            if (workflow[posPromptNode]?["inputs"] != null)
                            {
                                workflow[posPromptNode]["inputs"]["text"] = posText;
                            }
                        }

                        //每次生成一个新的随机噪声种子, 确保多次渲染产出不同图片(同一图片+提示词会得到完全相同结果)
                        long noiseSeed = GenerateNoiseSeed();
                        // TrySetWorkflowNoiseSeed tries a fixed node first and then any node with
                        // a noise_seed input; if none is found, only a trace line is written.
                        if (!TrySetWorkflowNoiseSeed(workflow, noiseSeed))
                        {
                            Trace.WriteLine("ComfyUI workflow missing noise_seed field");
                        }

                        //按设定尺寸选择生成图的百万像素: 0.5/0.6/0.9/1
                        string megaPixelsNode = hasRefImage ? "92:80" : "75:80";
                        if (workflow[megaPixelsNode]?["inputs"] != null)
                        {
                            double megaPixelsValue;
                            // Example: shortSide 700 falls in the second band and gives 0.6; 1280
                            // is above 960 and gives 1.0.
                            if (shortSide <= 512) megaPixelsValue = 0.5;
                            else if (shortSide <= 768) megaPixelsValue = 0.6;
                            else if (shortSide <= 960) megaPixelsValue = 0.9;
                            else megaPixelsValue = 1.0;
                            workflow[megaPixelsNode]["inputs"]["megapixels"] = megaPixelsValue;
                        }

                        //参考图: 设置已上传的文件名
                        if (!string.IsNullOrEmpty(refUploadedName))
                        {
                            if (workflow["81"]?["inputs"] != null)
                            {
                                workflow["81"]["inputs"]["image"] = refUploadedName;
                            }
                        }

                        //含参考图工作流: 参考图缩放按长边最大960计算百万像素
                        if (!string.IsNullOrEmpty(refUploadedName))
                        {
                            if (workflow["92:85"]?["inputs"] != null && !string.IsNullOrEmpty(localRefImagePath))
                            {
                                // Example: a 4000x3000 reference with limit 960 becomes 960x720,
                                // about 0.69 megapixels. A result of 0 from an unreadable file
                                // leaves the node unchanged.
                                double refMegaPixels = CalcMegapixelsByMaxLongEdge(localRefImagePath, 960);
                                if (refMegaPixels > 0)
                                {
                                    workflow["92:85"]["inputs"]["megapixels"] = refMegaPixels;
                                }
                            }
                        }

                        // The workflow is sent as compact JSON without indentation.
                        string workflowStr = workflow.ToString(Newtonsoft.Json.Formatting.None);
                        comfyUILocalAPI.QueuePrompt(workflowStr, (ResponseData promptResp) =>
                        {
                            if (promptResp.IsError())
                            {
                                stopSimGening();
                                isLocalComfyUIGenerating = false;
                                update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                MessageBoxUtils.Error(isEnglish ? "Submit failed: " + promptResp.GetErrorInfo() : "提交任务失败: " + promptResp.GetErrorInfo());
                                return;
                            }

                            string promptId = promptResp.GetString("prompt_id");
                            if (string.IsNullOrEmpty(promptId))
                            {
                                stopSimGening();
                                isLocalComfyUIGenerating = false;
                                update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                MessageBoxUtils.Error(isEnglish ? "No prompt_id returned" : "未返回 prompt_id");
                                return;
                            }

                            //本机显存有限, 最多轮询120次
                            comfyUILocalAPI.PollHistory(promptId, 120, (ResponseData historyResp) =>
                            {
                                if (historyResp.IsError())
                                {
                                    stopSimGening();
                                    isLocalComfyUIGenerating = false;
                                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                    MessageBoxUtils.Error(isEnglish ? "Generation failed: " + historyResp.GetErrorInfo() : "生成失败: " + historyResp.GetErrorInfo());
                                    return;
                                }

                                try
                                {
                                    //根据是否使用参考图工作流取对应保存节点的输出
                                    string saveNodeId = hasRefImage ? "94" : "9";
                                    // Each workflow saves from a different node. If the expected
                                    // node has no output, the other is tried once: the reference
                                    // workflow checks 94 and then 9, the other checks 9 and then
                                    // 94.
                                    JObject outputs = historyResp.GetJObject("outputs." + saveNodeId);
                                    if (outputs == null && saveNodeId != "9") outputs = historyResp.GetJObject("outputs.9");
                                    if (outputs == null && saveNodeId != "94") outputs = historyResp.GetJObject("outputs.94");
                                    if (outputs == null)
                                    {
                                        stopSimGening();
                                        isLocalComfyUIGenerating = false;
                                        update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                        MessageBoxUtils.Error(isEnglish ? "No output images found" : "未找到输出图片");
                                        return;
                                    }
                                    JArray images = outputs["images"] as JArray;
                                    if (images == null || images.Count == 0)
                                    {
                                        stopSimGening();
                                        isLocalComfyUIGenerating = false;
                                        update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                        MessageBoxUtils.Error(isEnglish ? "No output images found" : "未找到输出图片");
                                        return;
                                    }

                                    // Only the first image is used; a missing subfolder or type
                                    // defaults to an empty string and "output".
                                    JObject firstImage = images[0] as JObject;
                                    string outputFilename = firstImage?["filename"]?.ToString() ?? "";
                                    string outputSubfolder = firstImage?["subfolder"]?.ToString() ?? "";
                                    string outputType = firstImage?["type"]?.ToString() ?? "output";

                                    string downloadDir = System.IO.Path.Combine(SysUtils.GetAppRootPath(), "cache", "images");
                                    FileUtils.CreateDirectory(downloadDir, false);
                                    // The download goes into the app's cache/images folder, named
                                    // comfyui_ plus ComUtils.GenRandNumString(16) with a .png
                                    // extension.
                                    string savePath = System.IO.Path.Combine(downloadDir, "comfyui_" + ComUtils.GenRandNumString(16) + ".png");

                                    comfyUILocalAPI.DownloadImage(outputFilename, outputSubfolder, outputType, savePath, (ResponseData downloadResp) =>
                                    {
                                        // The job state is released before the download result is
                                        // checked, so a failed download still re-enables the
                                        // button.
                                        stopSimGening();
                                        isLocalComfyUIGenerating = false;
                                        update_Btn_Run_Status(false, GetGenerateButtonText(0));

                                        if (downloadResp.IsError())
                                        {
                                            MessageBoxUtils.Error(isEnglish ? "Download failed: " + downloadResp.GetErrorInfo() : "下载图片失败: " + downloadResp.GetErrorInfo());
                                            return;
                                        }

                                        //复制图片到保存目录, 便于后续在历史记录中找到
                                        string historyPath = System.IO.Path.Combine(Config.get().SaveImgPath,
                                            $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{ComUtils.GenRandNumString(6)}.png");
                                        // The copy in SaveImgPath is named from the current time
                                        // to the millisecond plus GenRandNumString(6). If copying
                                        // fails, the cache file is shown and listed instead.
                                        try
                                        {
                                            FileUtils.CreateDirectory(historyPath, true);
                                            System.IO.File.Copy(savePath, historyPath, true);
                                        }
                                        catch (Exception copyEx)
                                        {
                                            Trace.WriteLine("Copy to history failed: " + copyEx.Message);
                                            historyPath = savePath;
                                        }

                                        SetPreviewImageFromPath(historyPath);
                                        mainWindow?.M_SaveImages?.AddImageItem(historyPath);
                                    });
                                }
                                catch (Exception ex)
                                {
                                    stopSimGening();
                                    isLocalComfyUIGenerating = false;
                                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                    Trace.WriteLine("ComfyUI output parse error: " + ex.Message);
                                    MessageBoxUtils.Error(isEnglish ? "Parse output error: " + ex.Message : "解析输出失败: " + ex.Message);
                                }
                            });
                        });
                    }
                    catch (Exception ex)
                    {
                        stopSimGening();
                        isLocalComfyUIGenerating = false;
                        update_Btn_Run_Status(false, GetGenerateButtonText(0));
                        Trace.WriteLine("ComfyUI workflow error: " + ex.Message);
                        MessageBoxUtils.Error(isEnglish ? "Workflow error: " + ex.Message : "工作流错误: " + ex.Message);
                    }
                };

                // With a reference image, the second upload must finish first and its server name
                // is passed to submitWorkflow. A failed reference upload ends the job.
                if (!string.IsNullOrEmpty(localRefImagePath))
                {
                    //先上传参考图, 再提交含参考图的工作流
                    comfyUILocalAPI.UploadImage(localRefImagePath, (ResponseData refResp) =>
                    {
                        string uploadedRefName = null;
                        if (!refResp.IsError())
                        {
                            uploadedRefName = refResp.GetString("name");
                        }
                        if (string.IsNullOrEmpty(uploadedRefName))
                        {
                            stopSimGening();
                            isLocalComfyUIGenerating = false;
                            update_Btn_Run_Status(false, GetGenerateButtonText(0));
                            MessageBoxUtils.Error(isEnglish ? "Reference image upload failed" : "参考图上传失败");
                            return;
                        }
                        submitWorkflow(uploadedRefName);
                    });
                }
                else
                {
                    submitWorkflow(null);
                }
            });
        }

        private void SubmitCloudWindowRenderTask()
        {
            // Sends the capture and prompt to the cloud window-render service and polls the
            // resulting task. It shares the source selection and resizing of the local path but
            // writes a separate screenshot_cloud file, requires a non-empty prompt, and passes the
            // scaled size along. isCloudWindowRenderGenerating blocks reentry until the query loop
            // or an error clears it.
            if (isCloudWindowRenderGenerating) return;

            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            System.Windows.Media.Imaging.BitmapSource sourceBitmap = croppedBitmap;
            if (sourceBitmap == null && hasCropImage) sourceBitmap = CropImagePreview;
            if (sourceBitmap == null && !string.IsNullOrEmpty(cropImageFile) && System.IO.File.Exists(cropImageFile))
            {
                try
                {
                    System.Windows.Media.Imaging.BitmapImage bi2 = new System.Windows.Media.Imaging.BitmapImage();
                    bi2.BeginInit();
                    bi2.UriSource = new Uri(cropImageFile, UriKind.Absolute);
                    bi2.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bi2.EndInit();
                    bi2.Freeze();
                    sourceBitmap = bi2;
                }
                catch { }
            }
            if (sourceBitmap == null)
            {
                MessageBoxUtils.Error(isEnglish ? "Please capture a window first" : "请先截取窗口");
                return;
            }

            string prompt = ((System.Windows.Controls.TextBox)TB_PosText)?.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(prompt))
            {
                MessageBoxUtils.Error(isEnglish ? "Please enter a prompt" : "请输入提示词");
                return;
            }

            int shortSide = 960;
            if (C_WR_Windows != null && !string.IsNullOrEmpty(C_WR_Windows.shortside_text))
            {
                int.TryParse(C_WR_Windows.shortside_text, out shortSide);
                if (shortSide <= 0) shortSide = 960;
            }

            int origW = sourceBitmap.PixelWidth;
            int origH = sourceBitmap.PixelHeight;
            double scale = (origW >= origH) ? (double)shortSide / origW : (double)shortSide / origH;
            if (scale > 1) scale = 1;
            // longEdge holds the scaled width and targetH the scaled height, e.g. 1080x1920 with
            // 960 gives 540 and 960.
            int longEdge = (int)(origW * scale);
            int targetH = (int)(origH * scale);

            string resizedPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Config.get().CropTmpImgFilePath), "screenshot_cloud.webp");
            try
            {
                var scaleTransform = new System.Windows.Media.ScaleTransform(scale, scale);
                var transformed = new System.Windows.Media.Imaging.TransformedBitmap(sourceBitmap, scaleTransform);
                var frame = System.Windows.Media.Imaging.BitmapFrame.Create(transformed);
                using (System.IO.MemoryStream msPng = new System.IO.MemoryStream())
                {
                    var pngEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    pngEncoder.Frames.Add(frame);
                    pngEncoder.Save(msPng);
                    msPng.Position = 0;
                    using (Bitmap bmp = new Bitmap(msPng))
                    {
                        System.Drawing.Imaging.ImageCodecInfo webpCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.MimeType == "image/webp");
                        if (webpCodec != null)
                        {
                            EncoderParameters encParams = new EncoderParameters(1);
                            encParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                            bmp.Save(resizedPath, webpCodec, encParams);
                        }
                        else
                        {
                            resizedPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Config.get().CropTmpImgFilePath), "screenshot_cloud.png");
                            bmp.Save(resizedPath, ImageFormat.Png);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Cloud render resize error: " + ex.Message);
                string fallbackPath = Config.get().CropTmpImgFilePath;
                ImageUtils.saveImageFromImageControl(new Image { Source = sourceBitmap }, fallbackPath);
                resizedPath = fallbackPath;
            }

            // The renderer choice sets the endpoint and the points shown on the button: fast or
            // any unknown value gives su-render-fast at 5, banana_pro gives su-render-pro at 18,
            // and flux2_pro gives su-render-flux2-pro at 10.
            string sunRenderEndpoint = "su-render-fast";
            int cost = 5;
            string selectedRenderer = C_WR_Windows?.selectedRenderer ?? "fast";
            if (selectedRenderer == "banana_pro")
            {
                sunRenderEndpoint = "su-render-pro";
                cost = 18;
            }
            else if (selectedRenderer == "flux2_pro")
            {
                sunRenderEndpoint = "su-render-flux2-pro";
                cost = 10;
            }

            string refPath = null;
            if (C_WR_Windows != null && C_WR_Windows.IsRefImageEnabled && !string.IsNullOrEmpty(C_WR_Windows.refImagePath) && System.IO.File.Exists(C_WR_Windows.refImagePath))
            {
                refPath = C_WR_Windows.refImagePath;
            }

            if (winLocalWindowRenderAPI == null)
            {
                winLocalWindowRenderAPI = new WinLocalWindowRenderAPI();
            }

            isCloudWindowRenderGenerating = true;
            update_Btn_Run_Status(true, isEnglish ? "Uploading..." : "上传中...");
            startProgressTimer(new Dictionary<int, object> { { 1, 1 } });

            winLocalWindowRenderAPI.Render(resizedPath, prompt, sunRenderEndpoint, longEdge, targetH, (ResponseData resp) =>
            {
                // Moves to the UI thread before touching controls. A task id from msg.id, or else
                // msg.request_id, starts the 2 second query loop; without one the job is released.
                SysUtils.RunOnMain(() =>
                {
                    if (IsRespErrorSafe(resp, out var sub_err_info))
                    {
                        stopSimGening();
                        isCloudWindowRenderGenerating = false;
                        update_Btn_Run_Status(false, GetGenerateButtonText(cost));
                        MessageBoxUtils.Error(isEnglish ? "Cloud render submit failed: " + sub_err_info : "云端渲染提交失败：" + sub_err_info);
                        return;
                    }
                    
                    string taskId = resp.GetString("msg.id");
                    if (string.IsNullOrEmpty(taskId)) taskId = resp.GetString("msg.request_id");
                    Trace.WriteLine("Cloud window render taskId: " + taskId);
                    
                    if (!string.IsNullOrEmpty(taskId))
                    {
                        update_Btn_Run_Status(true, isEnglish ? "Generating..." : "生成中...");
                        StartCloudWindowRenderQueryLoop(taskId, cost);
                    }
                    else
                    {
                        stopSimGening();
                        isCloudWindowRenderGenerating = false;
                        update_Btn_Run_Status(false, GetGenerateButtonText(cost));
                        MessageBoxUtils.Error(isEnglish ? "Task submit failed: no task ID received" : "任务提交失败：未获取到任务ID");
                    }
                });
            }, refPath);
        }

        public void toggleColWindowStatus(Action<bool> action = null)
        {
            // Flips the parameter column. A selected API-SD3 action template loads its own panel.
            // Otherwise the main panel is reloaded unless the current panel is one of the
            // standalone ones. The new open state is the inverse of the column's current
            // visibility; it goes to openParamPanel and then to the optional callback.
            bool _flag = true;
            PreConfigData curSelectedData = (PreConfigData)CB_PreConfigs.SelectedItem;
            if (curSelectedData != null)
            {
                if (curSelectedData.type == "action" && curSelectedData.title.Equals("API-SD3"))
                {
                    loadComponent(typeof(AIDesktopTools.Modules.Components.WR_APISD3).Name);
                    _flag = false;
                }
            }
            //开关参数面板时，始终都加载回主面板,除非是API-SD3或其他独立组件
            if (!(CurrentComponent is AIDesktopTools.Modules.Components.WR_Windows) && !(CurrentComponent is BootSDWebUI) && _flag && !(CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService) && !(CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService_Arch)
                && !(CurrentComponent is AIDesktopTools.Modules.Components.WR_AILocalRender_Selector)) 
            {
                loadComponent(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name);  
            }
            //更新当前状态
            isColWindowOpen = !mainWindow.IsColWindowVisible();
            if (!isColWindowOpen && mainWindow.GetColWindowContent() is AIDesktopTools.Modules.Components.WR_MainPanel)
            {
                bool isKeepCapPreview = Config.get().IsKeepCapWindow;
            }
            //更新面板状态及高度
            mainWindow.openParamPanel(isColWindowOpen, true);
            if (action != null)
                action(isColWindowOpen);
        }
        /*
         * 检查是否需要打开服务器连接面板
         * return 打开后，不需要执行接下来的操作
         */
        private bool isNeedOpenConnectPanel()
        {
            // With no SDWebUI server, or one that is not connected, this loads the connection
            // panel, toggles the column and returns true so the caller stops.
            if (mainWindow.sdWebUIServer == null || mainWindow.sdWebUIServer.isConnected == false)
            {
                loadComponent(typeof(BootSDWebUI).Name);
                toggleColWindowStatus();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Hides all four operation panels and resets the generate button, then shows the set for
        /// action: 0 or 4 show the cloud service panels with the generate button, 1 the SDWebUI
        /// panel, 2 the cloud render selector. Other values leave everything hidden.
        /// isSelectedCloudService is reset before the button update, so that update always targets
        /// TBL_Run_Content.
        /// </summary>
        public void switchOpLayout(int action)
        {
            //隐藏所有操作面板
            G_GenCloudImg.Visibility = System.Windows.Visibility.Collapsed;
            G_ShowAICloudRender_Selector.Visibility = System.Windows.Visibility.Collapsed;
            G_AIOpPanel.Visibility = System.Windows.Visibility.Collapsed;
            G_SDWebUIOpPanel.Visibility = System.Windows.Visibility.Collapsed;
            isSelectedCloudService = false;
            update_Btn_Run_Status(false, "");
            if (action == 0 || action == 4)//云厂商选择面板、建筑云厂商选择面板
            {
                G_AIOpPanel.Visibility = System.Windows.Visibility.Visible;
                G_GenCloudImg.Visibility = System.Windows.Visibility.Visible;
                isSelectedCloudService = true;
            }
            else if (action == 1)
            {
                G_SDWebUIOpPanel.Visibility = System.Windows.Visibility.Visible;
            }
            else if (action == 2)
            {
                //显示云渲染服务选择面板
                G_AIOpPanel.Visibility = System.Windows.Visibility.Visible;
                G_ShowAICloudRender_Selector.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /*
         * 检查组件是加载SDWebUI的组件，是，则检查是否已经连接后台
         * return 未连接后台返回true，否则返回false
         */
        public bool isNeedOpenConnectPanel(string componentName)
        {
            // Only the window panel, the main panel and the two SDWebUI mode panels need the
            // server. For those, a missing connection opens the connection panel and returns true;
            // any other name, including the cloud panels, returns false.
            if (componentName.Equals(typeof(AIDesktopTools.Modules.Components.WR_Windows).Name)
                || componentName.Equals(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name)
                || componentName.Equals(typeof(AIDesktopTools.Modules.Components.WR_SDWebUI_EasyMode).Name)
                || componentName.Equals(typeof(AIDesktopTools.Modules.Components.WR_SDWebUI_ProMode).Name)
                )
            {
                if (!chkServerConnect())
                { 
                    loadComponent(typeof(BootSDWebUI).Name);
                    toggleColWindowStatus();
                    return true;
                }
            }
            return false;//不需要处理是否打开连接后台
        }
        //提交预览图到渲染
        private void enqueueNew()
        {
            // Restarts the submit worker if it was told to exit. With the API-SD3 action selected,
            // the API panel's upload file is queued; otherwise the pending capture is queued and
            // cropImageFile is cleared until the next capture sets it.
            if (isSubmitWorkerExit)
            {
                EnsureSubmitWorkerThread();
            }
            if (isEnableExtModel("API-SD3"))
            {
                submitQueue.Enqueue(C_WR_APISD3.getUploadFile());
            }
            else
            {
                submitQueue.Enqueue(cropImageFile);
                cropImageFile = null;
            }
        }
        /// <summary>
        /// Wraps a bitmap in a temporary Image control so the overload below can save it.
        /// </summary>
        public void updateCapImgPewview(System.Windows.Media.Imaging.BitmapSource bitmapSource)
        {
            System.Windows.Controls.Image image = new Image();
            image.Source = bitmapSource;
            updateCapImgPewview(image);
        }
        /// <summary>
        /// Ignored while a submission is in flight. A non-empty image is written to the fixed
        /// CropTmpImgFilePath, overwriting the previous capture. It becomes the compare before
        /// image, and the old compare result is cleared. Auto mode queues it; manual mode only
        /// shows the preview area.
        /// </summary>
        public void updateCapImgPewview(System.Windows.Controls.Image image)
        {
            if (submitQueueWorking) return;
            //是否已经改变过窗口，生成了预览图
            if (image.Source != null)
            {
                cropImageFile = Config.get().CropTmpImgFilePath;
                ImageUtils.saveImageFromImageControl(image, cropImageFile);
                SetCompareBeforeImageFromPath(cropImageFile);
                CompareAfterImage = null;
                DisableCompareMode();
            }
            //是否自动开始生成
            if (auto_render)
            {
                enqueueNew();
            }
            else
            {
                HideAllPreviewWindow(Img_CapImgPreview);
            }
        }

        /// <summary>
        /// Updates whichever generate button is active: TBL_Run_Content when no cloud service
        /// layout is selected, TBL_CloudDoGen otherwise. A non-empty status replaces the default
        /// text, and running disables the button. Example: (false, "") on the cloud button shows
        /// "Generate" in English.
        /// </summary>
        public void update_Btn_Run_Status(bool isRunning, string status="")
        {
            if (!isSelectedCloudService)
            {
                //云渲染服务弹窗未选择状态，界面按钮
                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                if (isRunning)
                {
                    TBL_Run_Content.IsEnabled = false;
                    TBL_Run_Content.Text = status.Length > 0 ? status : (isEnglish ? "Generating..." : "生成中...");
                }
                else
                {
                    TBL_Run_Content.IsEnabled = true;
                    TBL_Run_Content.Text = status.Length > 0 ? status : (isEnglish ? "Generate" : "生成");
                }
                return;
            }
            //更新云渲染服务选择面板按钮状态
            if (isRunning)
            {
                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                TBL_CloudDoGen.Text = status.Length > 0 ? status : (isEnglish ? "Generating..." : "生成中...");
            }
            else
            {
                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                TBL_CloudDoGen.Text = status.Length > 0 ? status : (isEnglish ? "Generate" : "点我生图");
            }
            TBL_CloudDoGen.IsEnabled = !isRunning;
        }

        /// <summary>
        /// Reads four bytes from a cryptographic random generator as an unsigned 32-bit integer, so
        /// the seed lies between 0 and 4294967295 and is never negative as a long.
        /// </summary>
        private static long GenerateNoiseSeed()
        {
            byte[] buffer = new byte[4];
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            return BitConverter.ToUInt32(buffer, 0);
        }

        /// <summary>
        /// Returns the megapixels an image would have after shrinking its longer edge to
        /// maxLongEdge, never enlarging. Example: 4000x3000 with 960 gives scale 0.24, 960x720,
        /// 0.6912; 800x600 keeps scale 1 and gives 0.48. A non-positive limit means no scaling.
        /// Unreadable files and zero sizes return 0.
        /// </summary>
        private static double CalcMegapixelsByMaxLongEdge(string imagePath, int maxLongEdge)
        {
            try
            {
                System.Windows.Media.Imaging.BitmapImage bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(imagePath, UriKind.Absolute);
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                int w = bi.PixelWidth;
                int h = bi.PixelHeight;
                if (w <= 0 || h <= 0)
                {
                    return 0;
                }
                int longEdge = Math.Max(w, h);
                double scale = maxLongEdge > 0 ? Math.Min(1.0, (double)maxLongEdge / longEdge) : 1.0;
                double outW = w * scale;
                double outH = h * scale;
                return outW * outH / 1000000.0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Writes the seed into node 75:73 when it has inputs. Otherwise it writes into the first
        /// node in document order whose inputs contain noise_seed. It changes at most one node and
        /// reports whether it wrote one.
        /// </summary>
        private static bool TrySetWorkflowNoiseSeed(JObject workflow, long seed)
        {
            if (workflow?["75:73"]?["inputs"] != null)
            {
                workflow["75:73"]["inputs"]["noise_seed"] = seed;
                return true;
            }
            foreach (JProperty prop in workflow.Properties())
            {
                JObject node = prop.Value?["inputs"] as JObject;
                if (node?["noise_seed"] != null)
                {
                    node["noise_seed"] = seed;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collapses the preview image, the default layout and the processing overlay, leaves
        /// compare mode and drops the last compare result. It then shows only the listed elements,
        /// matched by Name, so only these three controls have any effect. Showing the preview image
        /// also loads the placeholder when it has no source.
        /// </summary>
        private void HideAllPreviewWindow(FrameworkElement[] buts = null)
        {
            //图片预览
            Img_CapImgPreview.Visibility = System.Windows.Visibility.Collapsed;
            //默认宣传窗口
            G_DefCapLayout.Visibility = System.Windows.Visibility.Collapsed;
            //渲染中
            G_Processing.Visibility = System.Windows.Visibility.Collapsed;
            DisableCompareMode();
            CompareAfterImage = null;  //切换模型/重置后清空上一次生成的对比结果
            if (buts == null) return;
            foreach (FrameworkElement but in buts)
            {
                string butName = but.Name;
                if (butName.Equals("Img_CapImgPreview"))
                {
                    Img_CapImgPreview.Visibility = System.Windows.Visibility.Visible;
                    EnsurePreviewImageVisible();
                }
                else if (butName.Equals("G_DefCapLayout"))
                {
                    G_DefCapLayout.Visibility = System.Windows.Visibility.Visible;
                }
                else if (butName.Equals("G_Processing"))
                {
                    G_Processing.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }
    
        private void G_CapScr_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Requires the server connection, then opens the main panel in the column and switches
            // it to window capture.
            if(isNeedOpenConnectPanel(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name))
            {
                return;
            }
            loadComponent(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name);
            toggleColWindowStatus();
            C_WR_MainPanel.switchWindows();
        }

        // 打开/显示窗口截取模式(复用同一渲染面板);
        // 幂等: 重复调用不会重复切换布局
        public void ShowWindowCapture()
        {
            // Switches to local window render: sets the mode and label, checks the radio button,
            // loads the main panel, opens the column if it is hidden and switches the panel to
            // window capture. The flag makes the nested call from the radio button's Checked
            // handler return immediately.
            if (isShowingWindowCapture)
            {
                return;
            }
            isShowingWindowCapture = true;

            // 选中"窗口截取渲染"模型;正在加载时避免触发其Checked链中的循环
            selectedModelType = "windowcap";
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            updateModelSelectorLabel(isEnglish ? "Local Window Render" : "本地窗口渲染", false);
            if (RB_Model_WindowCap != null && RB_Model_WindowCap.IsChecked != true)
            {
                RB_Model_WindowCap.IsChecked = true;
            }

            // 复用渲染面板: 加载主面板 + 弹出参数列
            isParamOpened = true;
            loadComponent(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name);
            if (!mainWindow.IsColWindowVisible())
            {
                toggleColWindowStatus();
            }

            //切换到窗口截取模式
            if (C_WR_MainPanel != null)
            {
                C_WR_MainPanel.switchWindows();
            }
            isShowingWindowCapture = false;
        }


        private void G_CloudModeSet_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reopens the last chosen cloud panel in the column.
            e.Handled = true;
            if (isNeedOpenConnectPanel(typeof(AIDesktopTools.Modules.Components.WR_CloudService).Name) || isNeedOpenConnectPanel(typeof(AIDesktopTools.Modules.Components.WR_CloudService_Arch).Name))
            {
                return;
            }
            loadComponent(curSelectedCloudService);
            toggleColWindowStatus();           
        }

        private void HideAllPreviewWindow(FrameworkElement but=null)
        {
            // Convenience overload for showing a single element.
            HideAllPreviewWindow(new FrameworkElement[] { but });
        }

        //主面板下的子组件的显示管理
        public void loadComponent(string componentName)
        {
            // Shows a parameter panel by type name. Each panel is created once and cached; a later
            // load reuses it and returns before LastCCModule and OnComponentChanged, so a panel's
            // doInit runs only when it is created. A new panel is stored in both dictionaries,
            // assigned to its typed property and shown. An unknown name changes nothing visible.
            if (string.IsNullOrEmpty(componentName)) return;
            if (components.ContainsKey(componentName))
            {
                CurrentComponent = components[componentName];
                ShowRenderLeft(components_cc[componentName]);
                return;
            }

            if (componentName.Equals(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name))
            {
                AIDesktopTools.Modules.Components.WR_MainPanel page = new AIDesktopTools.Modules.Components.WR_MainPanel();
                components[componentName] = page;
                C_WR_MainPanel = page;
                CurrentComponent = page;
                ShowRenderLeft(CurrentComponent);
                LastCCModule = CurrentComponent;
                components_cc[componentName] = LastCCModule;
            }
            else if (componentName.Equals(typeof(AIDesktopTools.Modules.Components.WR_APISD3).Name))
            {
                AIDesktopTools.Modules.Components.WR_APISD3 page = new AIDesktopTools.Modules.Components.WR_APISD3();
                components[componentName] = page;
                C_WR_APISD3 = page;
                CurrentComponent = page;
                ShowRenderLeft(CurrentComponent);
                LastCCModule = CurrentComponent;
                components_cc[componentName] = LastCCModule;
            }
            else if (componentName.Equals(typeof(AIDesktopTools.Modules.Components.WR_Windows).Name))
            {
                AIDesktopTools.Modules.Components.WR_Windows page = new AIDesktopTools.Modules.Components.WR_Windows();
                components[componentName] = page;
                C_WR_Windows = page;
                CurrentComponent = page;
                ShowRenderLeft(CurrentComponent);
                LastCCModule = CurrentComponent;
                components_cc[componentName] = LastCCModule;
            }
            else if (componentName.Equals(typeof(BootSDWebUI).Name))
            {
                BootSDWebUI page = new BootSDWebUI();
                components[componentName] = page;
                C_BootSDWebUI = page;
                CurrentComponent = page;
                ShowRenderLeft(CurrentComponent);  //连接服务器面板保留在参数列里
                LastCCModule = CurrentComponent;
                components_cc[componentName] = LastCCModule;
            }
            else if(componentName.Equals(typeof(AIDesktopTools.Modules.Components.WR_CloudService).Name))
            {
                AIDesktopTools.Modules.Components.WR_CloudService page = new AIDesktopTools.Modules.Components.WR_CloudService();
                components[componentName] = page;
                C_WR_CloudService = page;
                CurrentComponent = page;
                ShowRenderLeft(CurrentComponent);
                LastCCModule = CurrentComponent;
                components_cc[componentName] = LastCCModule;
            }
            else if (componentName.Equals(typeof(AIDesktopTools.Modules.Components.WR_CloudService_Arch).Name))
            {
                AIDesktopTools.Modules.Components.WR_CloudService_Arch page = new AIDesktopTools.Modules.Components.WR_CloudService_Arch();
                components[componentName] = page;
                C_WR_CloudService_Arch = page;
                CurrentComponent = page;
                ShowRenderLeft(CurrentComponent);
                LastCCModule = CurrentComponent;
                components_cc[componentName] = LastCCModule;
            }
            else if (componentName.Equals(typeof(AIDesktopTools.Modules.Components.WR_AILocalRender_Selector).Name))
            {
                AIDesktopTools.Modules.Components.WR_AILocalRender_Selector page = new AIDesktopTools.Modules.Components.WR_AILocalRender_Selector();
                components[componentName] = page;
                C_WR_AILocalRender_Selector = page;
                CurrentComponent = page;
                ShowRenderLeft(CurrentComponent);
                LastCCModule = CurrentComponent;
                components_cc[componentName] = LastCCModule;
            }
            OnComponentChanged();
        }

        /// <summary>
        /// Calls doInit on the current panel with this control, except BootSDWebUI, which gets the
        /// main window. It does nothing until doInit has incremented component_init_idx.
        /// </summary>
        private void OnComponentChanged()
        {
            if (component_init_idx == 0) return;
            if (CurrentComponent is AIDesktopTools.Modules.Components.WR_MainPanel page1)
            {
                page1.doInit(this);
            }
            else if (CurrentComponent is AIDesktopTools.Modules.Components.WR_APISD3 page_3)
            {
                page_3.doInit(this);
            }
            else if (CurrentComponent is AIDesktopTools.Modules.Components.WR_Windows page2)
            {
                page2.doInit(this);
            }
            else if (CurrentComponent is BootSDWebUI page3)
            {
                page3.doInit(mainWindow);
            }
            else if (CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService cs)
            {
                cs.doInit(this);
            }
            else if (CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService_Arch csa)
            {
                csa.doInit(this);
            }
            else if (CurrentComponent is AIDesktopTools.Modules.Components.WR_AILocalRender_Selector wrMode)
            {
                wrMode.doInit(this);
            }
        }

        /// <summary>
        /// True when the selected template entry is an action named action (API-SD3 by default);
        /// the title output is discarded.
        /// </summary>
        public bool isEnableExtModel(string action = null)
        {
            string title = "";
            return replaceGenModelIfEnable(ref title, action);
        }

        /// <summary>
        /// When the selected template entry has type action and a title equal to the requested
        /// action (API-SD3 by default), this writes that title into title and returns true;
        /// otherwise title is untouched. submitPreview relies on it to replace the configured model
        /// with API-SD3.
        /// </summary>
        public bool replaceGenModelIfEnable(ref string title, string action = null)
        {
            string[] actions;
            if (!string.IsNullOrEmpty(action))
            {
                actions = new string[1] { action };
            }
            else
            {
                actions = new string[1] { "API-SD3" };
            }
            foreach (string act in actions)
            {
                PreConfigData curSelectedData = (PreConfigData)CB_PreConfigs.SelectedItem;
                if (curSelectedData != null && curSelectedData.type.Equals("action") && curSelectedData.title.Equals(act))
                {
                    title = curSelectedData.title;
                    return true;
                }
            }
            return false;
        }

        //运行按钮
        private void Btn_Run_Content_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            doRun();
        }

        /// <summary>
        /// Entry point used from outside, with the same routing as the generate button's first
        /// three branches. When none of them applies it does nothing, with no connection prompt and
        /// no error.
        /// </summary>
        public void triggerWindowRenderGenerate()
        {
            //文/图生图模式下, 提交文生图任务
            if (IsText2ImageMode())
            {
                SubmitText2ImageTask();
                return;
            }
            //云端API模式走云端渲染; 已连接本地服务走ComfyUI本地渲染
            if (C_WR_Windows != null && C_WR_Windows.isCloudAPI
                && !(CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService)
                && !(CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService_Arch))
            {
                SubmitCloudWindowRenderTask();
                return;
            }
            if (C_WR_Windows != null && !C_WR_Windows.isCloudAPI
                && C_WR_Windows.isLocalConnected
                && !(CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService)
                && !(CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService_Arch))
            {
                SubmitLocalComfyUITask();
                return;
            }
        }

        /// <summary>
        /// Run button action. Text-to-image modes submit directly. Otherwise a missing SDWebUI
        /// connection opens the connection panel, unless API-SD3 is selected. Auto mode and a busy
        /// manual run both queue the capture; an idle manual run marks itself busy and submits the
        /// pending capture at once.
        /// </summary>
        public void doRun()
        {
            //文/图生图模式下, 提交文生图任务
            if (IsText2ImageMode())
            {
                SubmitText2ImageTask();
                return;
            }
            if (!isEnableExtModel()&& isNeedOpenConnectPanel())
            {
                return;
            }
            //是否自动开始生成
            if (auto_render)
            {
               enqueueNew();
            }
            else
            {
                if (submitQueueWorking)
                {
                    enqueueNew();
                }
                else
                {
                    submitQueueWorking = true;
                    submitPreview(cropImageFile);
                    cropImageFile = null;
                }
            }
        }

        //切换自动/手动渲染模式的勾选状态
        private void switchRunModeIcon(string runModeName)
        {
            // Checks only the box whose Name matches runModeName and unchecks the other, e.g.
            // CB_RunModeAuto.Name leaves Manual unchecked.
            bool isOpenedRunMode = runModeName.Equals(CB_RunModeManual.Name);
            CB_RunModeManual.IsChecked = isOpenedRunMode;
            bool isOpenedAutoMode = runModeName.Equals(CB_RunModeAuto.Name);
            CB_RunModeAuto.IsChecked = isOpenedAutoMode;
        }
      
        //更新运行按钮样式
        public void updateBtnRunStyle()
        {
            // Priority order: the window panel's own auto-run shows an orange AutoRun state;
            // otherwise auto_render shows the red Rendering state; otherwise the idle Run style.
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            if (this.C_WR_Windows != null && this.C_WR_Windows.IsAutoRunEnabled)
            {
                SolidColorBrush solid = ThemeUtils.getSolidColorBrush("SCB_Orange");
                TBL_Run_Content.Background = solid;
                TBL_Run_Content.Foreground = Brushes.White;
                TBL_Run_Content.Text = isEnglish ? "AutoRun" : "自动运行";
                B_RunBorderBg.Background = solid;
            }
            else
            {
                if (auto_render)
                {
                    TBL_Run_Content.Background = System.Windows.Media.Brushes.Red;
                    TBL_Run_Content.Foreground = Brushes.White;
                    TBL_Run_Content.Text = isEnglish ? "Rendering" : "渲染中";
                }
                else
                {
                    TBL_Run_Content.Background = ThemeUtils.getSolidColorBrush("SCB_17");
                    TBL_Run_Content.Foreground = Brushes.White;
                    TBL_Run_Content.Text = isEnglish ? "Run" : "运行";
                }
                B_RunBorderBg.Background = ThemeUtils.getSolidColorBrush(auto_render ? "SCB_Red" : "SCB_17");
            }
        }

        /// <summary>
        /// Swaps the template dropdown arrow to its open icon; CB_DropDownClosed swaps it back.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            //调整下拉箭头图标
            Img_PreConfigs_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void toggleRunModeMenu()
        {
            isShowRunModeMenu = !isShowRunModeMenu;
            B_RunModeMenu.Visibility = isShowRunModeMenu ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Manual mode stops the submit timer at once instead of waiting for its next tick.
        /// </summary>
        private void CB_RunModeManual_Checked(object sender, RoutedEventArgs e)
        {
            switchRunModeIcon(CB_RunModeManual.Name);
            //更新当前自动/手动状态
            auto_render = false;
            submitTimer?.Stop();
            updateBtnRunStyle();
        }

        private void CB_RunModeAuto_Checked(object sender, RoutedEventArgs e)
        {
            //优先使用 C_WR_Windows, 回退到主面板中的 C_WR_Windows
            var windowsComp = this.C_WR_Windows ?? this.C_WR_MainPanel?.C_WR_Windows;
            if (windowsComp != null)
            {
                windowsComp.disableAutoRun();  //互相排斥
            }

            // Auto mode starts the 2 second capture timer and the submit worker.
            switchRunModeIcon(CB_RunModeAuto.Name);
            //更新当前自动/手动状态
            auto_render = true;
            startSubmitTimer();
            updateBtnRunStyle();
        }

        /// <summary>
        /// Does nothing outside auto mode. Checking the manual box raises its Checked handler,
        /// which also refreshes the run button style.
        /// </summary>
        public void disableContinuousMode()
        {
            if (!auto_render)
            {
                return;
            }
            auto_render = false;
            if (submitTimer != null)
            {
                submitTimer.Stop();
            }
            if (CB_RunModeManual != null)
            {
                CB_RunModeManual.IsChecked = true;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs when the control is loaded. Checking Manual starts in manual mode, the template
            // popup opens upward, and the prompt boxes' initial texts become the defaults that
            // SubmitText2ImageTask compares against.
            CB_RunModeManual.IsChecked = true;
            Popup popup = ElementController.FindChild<Popup>(CB_PreConfigs);
            if (popup != null)
            {
                popup.Placement = PlacementMode.Top;
            }

            PreviewWidth = this.ActualWidth;
            defaultNegPrompt = TB_NegText.Text;
            defaultPosPrompt = TB_PosText.Text;
            //绑定PreviewMouseDown事件
            this.PreviewMouseDown += UserControl_PreviewMouseDown;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops the timers and flags both worker threads to exit. As background threads they
            // would not keep the process alive in any case.
            if (submitTimer != null)
            {
                submitTimer.Stop();
            }
            if (sdWebUITimer != null)
            {
                sdWebUITimer.Stop();
            }

            isSubmitWorkerExit = true;
            isSDWebUIQueryWorkerExit = true;
        }
        // 点击外部区域时关闭模型选择菜单
        private void UserControl_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Closes the model menu on clicks outside both the selector and the menu's rectangle.
            // The menu is tested by the click position relative to B_ModelSelectorMenu, so a point
            // such as (-3, 10) lies outside and closes it.
            if (P_ModelSelectorMenu != null && P_ModelSelectorMenu.IsOpen)
            {
                DependencyObject source = e.OriginalSource as DependencyObject;
                // 如果点击的是模型选择器本身,不关闭
                if (IsDescendantOf(source, G_ModelSelector))
                {
                    return;
                }
                // 点击在弹出菜单内部,不关闭
                if (B_ModelSelectorMenu != null && B_ModelSelectorMenu.IsVisible)
                {
                    Point clickPoint = e.GetPosition(B_ModelSelectorMenu);
                    if (clickPoint.X >= 0 && clickPoint.Y >= 0 && 
                        clickPoint.X <= B_ModelSelectorMenu.ActualWidth && 
                        clickPoint.Y <= B_ModelSelectorMenu.ActualHeight)
                    {
                        return;
                    }
                }

                hideModelSelectorMenu();
            }
        }
        /// <summary>
        /// 检查元素是否是指定父元素的后代
        /// </summary>
        private bool IsDescendantOf(DependencyObject element, DependencyObject parent)
        {
            // Walks the visual parents upward from element. It returns true when parent is reached
            // and false at the root or for null input; an element counts as its own descendant.
            if (element == null || parent == null) return false;

            DependencyObject current = element;
            while (current != null)
            {
                if (current == parent) return true;
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        private void Img_PreConfigs_Arrow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CB_PreConfigs.IsDropDownOpen = !CB_PreConfigs.IsDropDownOpen;

        }

        private bool chkServerConnect()
        {
            // Same test as isNeedOpenConnectPanel(), without opening anything.
            if (mainWindow.sdWebUIServer != null && mainWindow.sdWebUIServer.isConnected)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private void G_ShowPreConfigs_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the main parameter panel after the server check.
            if (isNeedOpenConnectPanel(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name)) return;
            loadComponent(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name);
            toggleColWindowStatus();
        }

        //截取窗口预览
        private void B_ShowPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleCapPreviewWindow();
        }
        private void B_DownloadImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Download button: same as saving, but always through a save dialog.
            doSaveImage(true, null, true);
        }

        private void B_CopyImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Requires an existing result file, but copies the pixels of Img_CapImgPreview to the
            // clipboard after converting them to a Bitmap and back to a BitmapSource. Exceptions
            // are shown, not thrown.
            if (string.IsNullOrEmpty(previewImgPath) || !System.IO.File.Exists(previewImgPath))
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" 
                    ? "Please generate an image first before copying" 
                    : "请先生成图片后再复制",
                    this);
                return;
            }

            try
            {
                Bitmap bitmap = ImageUtils.ImageControlSourceToBitmap(Img_CapImgPreview);
                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                if (SysUtils.TrySetImageToClipboard(ImageUtils.Bitmap2BitmapSource(bitmap)))
                {
                    MessageBoxUtils.UCSuccess(isEnglish ? "Image copied to clipboard" : "图像已复制到剪贴板", this);
                }
                else
                {
                    MessageBoxUtils.UCError(isEnglish ? "Failed to copy image, please retry" : "复制图片失败，请重试", this);
                }
            }
            catch (Exception ex)
            {
                string prefix = LanguageManager.CurrentLanguage == "en-US" ? "Failed to copy image: " : "复制图片失败: ";
                MessageBoxUtils.UCError(prefix + ex.Message, this);
            }
        }


        private void B_ComparePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ToggleCompareMode();
        }
        private void G_AILocalRender_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //加载组件
            isParamOpened = true;
            loadComponent(typeof(AIDesktopTools.Modules.Components.WR_AILocalRender_Selector).Name);
            toggleColWindowStatus();
        }

        private void B_FullScreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Toggles full screen based on the main window's flag.
            if (mainWindow.isEnterFullScreen == false)
            {
                enterFullScreen();
            }
            else
            {
                exitFullScreen();
            }
        }

        //进入全屏状态
        public void enterFullScreen()
        {
            // Rows 1 and 2 of MainContent collapse to zero height, leaving the preview. The column
            // is marked closed and mouse-wheel zoom is enabled.
            MainContent.RowDefinitions[1].Height = new GridLength(0);
            MainContent.RowDefinitions[2].Height = new GridLength(0);
            isColWindowOpen = false;
            mainWindow.moduleEnterFullScreen();
            Img_CapImgPreview.IsWheelZoomEnabled = true;
        }

        //退出全屏状态
        public void exitFullScreen()
        {
            // Restores the fixed row heights of 210 and 40, resets zoom at once and disables wheel
            // zoom.
            MainContent.RowDefinitions[1].Height = new GridLength(210);
            MainContent.RowDefinitions[2].Height = new GridLength(40);
            mainWindow.moduleExitFullScreen();
            Img_CapImgPreview.ResetZoom();
            Img_CapImgPreview.IsWheelZoomEnabled = false;
            
            // 布局完成后再次重置缩放
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Img_CapImgPreview.ResetZoom();
            }), DispatcherPriority.Loaded);

            // 退出全屏时恢复云端预览布局
            RestoreCloudPreviewLayoutAfterFullScreen();
            // 参数面板未打开时重新打开
            if(!isColWindowOpen)
            {
                // The column reopens because enterFullScreen marked it closed; in text-to-image
                // mode its content is the text-to-image panel.
                if (IsText2ImageMode())
                {
                    ShowText2ImageDetail();
                }
                isColWindowOpen = true;
                mainWindow.openParamPanel(isColWindowOpen, true);
            }
        }


        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PreviewWidth = e.NewSize.Width;
        }

        #region Model Selector Popup
        private void G_ModelSelector_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleModelSelectorMenu();
            e.Handled = true;
        }

        // 鼠标进入模型选择器
        private void G_ModelSelector_MouseEnter(object sender, MouseEventArgs e)
        {
            // While the menu is open, hovering over the selector pauses auto-hide, and leaving it
            // restarts the 2 second countdown.
            if (P_ModelSelectorMenu != null && P_ModelSelectorMenu.IsOpen)
            {
                stopModelSelectorAutoHideTimer();
            }
        }

        // 鼠标离开模型选择器
        private void G_ModelSelector_MouseLeave(object sender, MouseEventArgs e)
        {
            if (P_ModelSelectorMenu != null && P_ModelSelectorMenu.IsOpen)
            {
                startModelSelectorAutoHideTimer();
            }
        }

        /// <summary>
        /// Flips the menu. Closing it also cancels any pending auto-hide.
        /// </summary>
        private void toggleModelSelectorMenu()
        {
            isShowModelSelectorMenu = !isShowModelSelectorMenu;
            if (P_ModelSelectorMenu != null)
            {
                P_ModelSelectorMenu.IsOpen = isShowModelSelectorMenu;
            }
            
            if (!isShowModelSelectorMenu)
            {
                stopModelSelectorAutoHideTimer();
            }
        }

        private void B_ModelSelectorMenu_MouseEnter(object sender, MouseEventArgs e)
        {
            isMouseInModelSelectorMenu = true;
            stopModelSelectorAutoHideTimer();
        }

        private void B_ModelSelectorMenu_MouseLeave(object sender, MouseEventArgs e)
        {
            isMouseInModelSelectorMenu = false;
            startModelSelectorAutoHideTimer();
        }

        /// <summary>
        /// Replaces any previous countdown with a new 2 second timer. Each tick hides the menu
        /// unless the pointer is inside it, and hiding stops the timer.
        /// </summary>
        private void startModelSelectorAutoHideTimer()
        {
            stopModelSelectorAutoHideTimer();
            modelSelectorAutoHideTimer = new System.Windows.Threading.DispatcherTimer();
            modelSelectorAutoHideTimer.Interval = TimeSpan.FromSeconds(2);
            modelSelectorAutoHideTimer.Tick += (s, e) =>
            {
                if (!isMouseInModelSelectorMenu)
                {
                    hideModelSelectorMenu();
                }
            };
            modelSelectorAutoHideTimer.Start();
        }

        private void stopModelSelectorAutoHideTimer()
        {
            if (modelSelectorAutoHideTimer != null)
            {
                modelSelectorAutoHideTimer.Stop();
                modelSelectorAutoHideTimer = null;
            }
        }

        private void hideModelSelectorMenu()
        {
            stopModelSelectorAutoHideTimer();
            isShowModelSelectorMenu = false;
            if (P_ModelSelectorMenu != null)
            {
                P_ModelSelectorMenu.IsOpen = false;
            }
        }

        private void P_ModelSelectorMenu_Closed(object sender, EventArgs e)
        {
            // Keeps the flags in step however the popup closes, so the next toggle opens it
            // instead of closing an already closed menu.
            isShowModelSelectorMenu = false;
            isMouseInModelSelectorMenu = false;
            stopModelSelectorAutoHideTimer();
        }

        // 定位Popup,向上弹出: 左对齐, 上方间距5像素
        private CustomPopupPlacement[] ModelSelectorPopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            // Example: a 200-pixel-tall popup gets offset (0, -205), which puts its bottom edge 5
            // pixels above the target's top-left corner.
            double popupHeight = popupSize.Height;
            double left = 0;
            double top = -popupHeight - 5;
            return new[] { new CustomPopupPlacement(new Point(left, top), PopupPrimaryAxis.Vertical) };
        }

        private void RB_Model_Toolset_Checked(object sender, RoutedEventArgs e)
        {
            // Interior toolset mode: shows the interior cloud panel, selects the detailed 3D
            // example and resets its prompt to the template default. If the panel is not loaded
            // yet, a one-shot Loaded handler that first removes itself does the reset later.
            selectedModelType = "toolset";
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            updateModelSelectorLabel(isEnglish ? "Interior Design Toolset" : "室内设计工具集", false);
            ShowAICloudRender(true);
            SetCloudExampleSafe(CloudExampleMaps.Render3DDetailed);
            updateText2ImageBtnTips();

            // 室内设计工具集模式必须使用默认模板
            if (C_WR_CloudService != null)
            {
                if (C_WR_CloudService.IsLoaded)
                {
                    C_WR_CloudService.ResetPromptToDefaultForCurrentExample(true);
                }
                else
                {
                    RoutedEventHandler handler = null;
                    handler = (s, args) =>
                    {
                        C_WR_CloudService.Loaded -= handler;
                        C_WR_CloudService.ResetPromptToDefaultForCurrentExample(true);
                    };
                    C_WR_CloudService.Loaded += handler;
                }
            }
        }

        private void RB_Model_ArchToolset_Checked(object sender, RoutedEventArgs e)
        {
            // Architecture toolset mode: shows the architecture cloud panel with layout 4 and
            // refreshes the button label.
            selectedModelType = "arch_toolset";
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            updateModelSelectorLabel(isEnglish ? "Architecture Design Toolset" : "建筑设计工具集", false);
            ShowAICloudRenderArch(true);
            updateText2ImageBtnTips();
        }

        private void RB_Model_Banana_Checked(object sender, RoutedEventArgs e)
        {
            selectedModelType = "zimage";
            updateModelSelectorLabel("Z-image-turbo", true);
            EnsureText2ImagePromptInputEnabled();
            closeParamPanelForTextToImage();  //文/图生图: 左侧转为文生图面板
            updateText2ImageBtnTips();
        }

        private void RB_Model_Zimage_Checked(object sender, RoutedEventArgs e)
        {
            // Text-to-image modes enable both prompt boxes, switch the column to the text-to-image
            // panel and update the button cost; this one also replaces the prompt with
            // DefaultZImagePrompt.
            selectedModelType = "zimage";
            updateModelSelectorLabel("Z-image-turbo", true);
            EnsureText2ImagePromptInputEnabled();
            closeParamPanelForTextToImage();
            updateText2ImageBtnTips();
            if (TB_PosText != null)
            {
                TB_PosText.Text = DefaultZImagePrompt;
            }
        }

        private void RB_Model_Wan_Checked(object sender, RoutedEventArgs e)
        {
            // Same steps as the zimage handler, including the same default prompt, but with the
            // wan key and a 2-point button.
            selectedModelType = ModelTypeWan;
            updateModelSelectorLabel("Wan-image", true);
            EnsureText2ImagePromptInputEnabled();
            closeParamPanelForTextToImage();
            updateText2ImageBtnTips();
            if (TB_PosText != null)
            {
                TB_PosText.Text = DefaultZImagePrompt;
            }
        }

        private void RB_Model_BananaPro_Checked(object sender, RoutedEventArgs e)
        {
            // Same steps with the bananapro key, an 18-point button and DefaultBananaProPrompt.
            selectedModelType = "bananapro";
            updateModelSelectorLabel("Banana Pro", true);
            EnsureText2ImagePromptInputEnabled();
            closeParamPanelForTextToImage();
            updateText2ImageBtnTips();
            if (TB_PosText != null)
            {
                TB_PosText.Text = DefaultBananaProPrompt;
            }
        }
        private void RB_Model_WindowCap_Checked(object sender, RoutedEventArgs e)
        {
            // Window capture mode is handled by ShowWindowCapture, which is guarded against the
            // nested call this handler receives.
            ShowWindowCapture();
            updateText2ImageBtnTips();
        }
        //保证文/图生图输入框可用,防止被其他模式禁用
        private void EnsureText2ImagePromptInputEnabled()
        {
            if (TB_PosText != null)
            {
                TB_PosText.IsEnabled = true;
            }
            if (TB_NegText != null)
            {
                TB_NegText.IsEnabled = true;
            }
        }

        // 文/图生图模式: 切换到默认预览布局, 参数列显示文生图面板
        private void closeParamPanelForTextToImage()
        {
            // Needs the main window. Puts the preview in the default layout, shows the
            // text-to-image panel and opens the column if it is hidden.
            if (mainWindow == null) return;
            switchImgPreviewLayout("default"); //切换布局
            ShowText2ImageDetail();
            if (!mainWindow.IsColWindowVisible())
            {
                isColWindowOpen = true;
                mainWindow.openParamPanel(isColWindowOpen, true);
            }
        }

        // 按需加载渲染历史组件, 确保只有一个实例
        private void ensureRenderHistoryPanel()
        {
            if (renderHistoryPanel != null) return;
            renderHistoryPanel = new AIDesktopTools.Modules.Components.WR_RenderHistory();
        }

        // 文生图模型列表面板: 按需创建
        private void EnsureText2ImagePortsPanel()
        {
            // Builds once a one-category list with the zimage, wan and bananapro keys; clicks go
            // to SelectText2ImagePort.
            if (renderText2ImagePorts != null) return;

            renderText2ImagePorts = new AIDesktopTools.Modules.Components.FunctionListSidebar();
            var portsCat = new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncCategory { Title = null };
            portsCat.Items.Add(new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncItem { Key = "zimage", Title = LanguageManager.GetString("Render_Text2ImageZimage") });
            portsCat.Items.Add(new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncItem { Key = ModelTypeWan, Title = LanguageManager.GetString("Render_Text2ImageWan") });
            portsCat.Items.Add(new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncItem { Key = "bananapro", Title = LanguageManager.GetString("Render_Text2ImageBananaPro") });

            renderText2ImagePorts.Setup(null, new System.Collections.Generic.List<AIDesktopTools.Modules.Components.FunctionListSidebar.FuncCategory> { portsCat }, SelectText2ImagePort);
        }

        // 参数列显示文生图详情面板; 左侧容器统一为 renderLeftRoot
        private void ShowText2ImageDetail()
        {
            // Places the shared left root in the column and hosts the model list in its detail
            // view. It highlights the entry for the current mode (wan for any other mode) and
            // hides the function list.
            if (mainWindow == null) return;
            EnsureRenderLeftRoot();
            EnsureText2ImagePortsPanel();
            mainWindow.SetColWindowContent(renderLeftRoot);
            renderPanelHost.Content = renderText2ImagePorts;

            if (renderDetailTitle != null) renderDetailTitle.Text = GetRenderDetailTitle();
            renderText2ImagePorts.SetSelected(Text2ImageKeyForType(selectedModelType));

            // 显示详情面板, 隐藏函数列表
            if (renderFuncSidebar != null) renderFuncSidebar.Visibility = Visibility.Collapsed;
            if (renderDetailView != null) renderDetailView.Visibility = Visibility.Visible;
        }

        // 点击模型: 若已经是当前模式则直接进入, 否则通过单选按钮来驱动
        private void SelectText2ImagePort(string key)
        {
            // Unknown keys are ignored. Checking the radio button runs its handler, which shows
            // the detail panel; an already checked button raises no Checked event, so the panel is
            // shown directly.
            System.Windows.Controls.RadioButton rb = null;
            switch (key)
            {
                case "zimage": rb = RB_Model_Zimage; break;
                case ModelTypeWan: rb = RB_Model_Wan; break;
                case "bananapro": rb = RB_Model_BananaPro; break;
            }
            if (rb == null) return;
            if (rb.IsChecked == true)
            {
                // 已是当前模式直接进入, Checked事件不会重复触发
                ShowText2ImageDetail();
            }
            else
            {
                rb.IsChecked = true;  //触发选择事件并进入
            }
        }

        /// <summary>
        /// Maps a mode to a list key. Only zimage and bananapro map to themselves; everything else,
        /// including banana and the toolset modes, becomes wan.
        /// </summary>
        private string Text2ImageKeyForType(string t)
        {
            switch (t)
            {
                case "zimage": return "zimage";
                case "bananapro": return "bananapro";
                default: return ModelTypeWan;
            }
        }

        /// <summary>
        /// Collapses the four text-to-image modes into the single text2image function key; any
        /// other mode is its own key.
        /// </summary>
        private string FuncListKeyForType(string t)
        {
            if (t == "banana" || t == "zimage" || t == ModelTypeWan || t == "bananapro")
            {
                return "text2image";
            }
            return t;
        }

        // 构建参数列根容器: 函数列表 + 详情视图(返回按钮、标题、内容)
        private void EnsureRenderLeftRoot()
        {
            // Builds the left column once. renderLeftRoot lays the detail view over the function
            // sidebar. The detail view has an auto-height header (centred title, back link on the
            // left), an auto-height 100x3 divider and a star row hosting the active panel. The
            // back link returns to the function list.
            if (renderLeftRoot != null) return;

            renderFuncSidebar = new AIDesktopTools.Modules.Components.FunctionListSidebar();
            renderFuncSidebar.Setup(LanguageManager.GetString("Render_FunctionsTitle"), BuildRenderFunctionCategories(), key => SelectRenderFunctionByKey(key));

            System.Windows.Shapes.Path backArrow = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M9,2 L3,8 L9,14"),
                StrokeThickness = 2,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            backArrow.Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(89, 89, 89));
            TextBlock backText = new TextBlock
            {
                Text = LanguageManager.GetString("Render_Back"),
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            backText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(89, 89, 89));
            StackPanel backContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            backContent.Children.Add(backArrow);
            backContent.Children.Add(backText);
            Border backButton = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(20, 16, 0, 0),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = backContent
            };
            backButton.MouseLeftButtonDown += (s, args) => ShowRenderFunctionList();

            renderDetailTitle = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0),
                FontSize = 14,
                FontWeight = FontWeights.Bold
            };
            renderDetailTitle.SetResourceReference(TextBlock.ForegroundProperty, "SCB_9");
            Grid header = new Grid();
            header.Children.Add(renderDetailTitle);
            header.Children.Add(backButton);

            Grid divider = new Grid
            {
                Width = 100,
                Height = 3,
                Margin = new Thickness(0, 3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            divider.SetResourceReference(Panel.BackgroundProperty, "SCB_11");

            renderPanelHost = new ContentControl();
            renderDetailView = new Grid { Visibility = Visibility.Collapsed };
            renderDetailView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            renderDetailView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            renderDetailView.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(header, 0);
            Grid.SetRow(divider, 1);
            Grid.SetRow(renderPanelHost, 2);
            renderDetailView.Children.Add(header);
            renderDetailView.Children.Add(divider);
            renderDetailView.Children.Add(renderPanelHost);

            renderLeftRoot = new Grid();
            renderLeftRoot.Children.Add(renderFuncSidebar);
            renderLeftRoot.Children.Add(renderDetailView);
        }

        // 在参数列显示指定面板; 为空时显示函数列表
        private void ShowRenderLeft(UIElement panel)
        {
            // Needs the main window. Installs the shared root as column content and shows panel in
            // the detail view under the title for the current mode; a null panel shows the
            // function list instead.
            if (mainWindow == null) return;
            EnsureRenderLeftRoot();
            mainWindow.SetColWindowContent(renderLeftRoot);
            if (panel == null)
            {
                ShowRenderFunctionList();
                return;
            }
            renderPanelHost.Content = panel;
            if (renderDetailTitle != null) renderDetailTitle.Text = GetRenderDetailTitle();
            renderFuncSidebar.Visibility = Visibility.Collapsed;
            renderDetailView.Visibility = Visibility.Visible;
        }

        private void ShowRenderFunctionList()
        {
            // Hides the detail view and highlights the function entry for the current mode in the
            // sidebar.
            EnsureRenderLeftRoot();
            if (renderDetailView != null) renderDetailView.Visibility = Visibility.Collapsed;
            if (renderFuncSidebar != null)
            {
                renderFuncSidebar.Visibility = Visibility.Visible;
                renderFuncSidebar.SetSelected(FuncListKeyForType(selectedModelType));
            }
        }

        private string GetRenderDetailTitle()
        {
            // windowcap, the four text-to-image modes and all remaining modes, such as the
            // toolsets, each get their own localized title.
            switch (selectedModelType)
            {
                case "windowcap":
                    return LanguageManager.GetString("Render_WindowCapRender");
                case "banana":
                case "zimage":
                case ModelTypeWan:
                case "bananapro":
                    return LanguageManager.GetString("Render_Cat_Text2Image");
                default:
                    return LanguageManager.GetString("Render_DesignToolset");
            }
        }

        private List<AIDesktopTools.Modules.Components.FunctionListSidebar.FuncCategory> BuildRenderFunctionCategories()
        {
            // Three categories: toolset and arch_toolset, text2image, and windowcap. These keys
            // are what SelectRenderFunctionByKey receives.
            var toolsetCat = new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncCategory { Title = LanguageManager.GetString("Render_Cat_Toolset") };
            toolsetCat.Items.Add(new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncItem { Key = "toolset", Title = LanguageManager.GetString("Render_InteriorToolset") });
            toolsetCat.Items.Add(new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncItem { Key = "arch_toolset", Title = LanguageManager.GetString("Render_ArchToolset") });

            var text2ImageCat = new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncCategory { Title = LanguageManager.GetString("Render_Cat_Text2Image") };
            text2ImageCat.Items.Add(new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncItem { Key = "text2image", Title = LanguageManager.GetString("Render_Cat_Text2Image") });

            var localCat = new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncCategory { Title = LanguageManager.GetString("Render_Cat_Local") };
            localCat.Items.Add(new AIDesktopTools.Modules.Components.FunctionListSidebar.FuncItem { Key = "windowcap", Title = LanguageManager.GetString("Render_WindowCapRender") });

            return new List<AIDesktopTools.Modules.Components.FunctionListSidebar.FuncCategory> { toolsetCat, text2ImageCat, localCat };
        }

        private void SelectRenderFunctionByKey(string key)
        {
            // text2image goes through the current model's radio button and then the detail view.
            // Other keys check their radio button; if it was already checked, no Checked event
            // fires, so the detail view is shown here. Unknown keys do nothing.
            if (key == "text2image")
            {
                SelectText2ImagePort(Text2ImageKeyForType(selectedModelType));
                ShowText2ImageDetail();
                return;
            }
            System.Windows.Controls.RadioButton rb = null;
            switch (key)
            {
                case "toolset": rb = RB_Model_Toolset; break;
                case "arch_toolset": rb = RB_Model_ArchToolset; break;
                case "windowcap": rb = RB_Model_WindowCap; break;
            }
            if (rb == null) return;
            bool wasChecked = rb.IsChecked == true;
            rb.IsChecked = true;
            // 已选中时Checked事件不会再触发, 直接切换到详情视图
            bool isDetailKey = key == "toolset" || key == "arch_toolset" || key == "windowcap";
            if (wasChecked && isDetailKey && renderDetailView != null && renderFuncSidebar != null)
            {
                if (renderDetailTitle != null) renderDetailTitle.Text = GetRenderDetailTitle();
                renderFuncSidebar.Visibility = Visibility.Collapsed;
                renderDetailView.Visibility = Visibility.Visible;
            }
        }

        public void RestoreRenderLeftPanel(MainWindow mw)
        {
            // Adopts mw only when no window is set yet, then shows the text-to-image panel or the
            // last created panel.
            if (mainWindow == null)
            {
                mainWindow = mw;
            }
            if (IsText2ImageMode())
            {
                ShowText2ImageDetail();
                return;
            }
            ShowRenderLeft(LastCCModule);
        }

        internal void ApplyRenderHistoryItem(DataItems.RenderHistoryItem item)
        {
            // Restores a history entry: a non-blank prompt replaces the prompt box, and an
            // existing output file becomes the preview and previewImgPath.
            if (item == null) return;
            if (!string.IsNullOrWhiteSpace(item.Prompt) && TB_PosText != null)
            {
                TB_PosText.Text = item.Prompt;
            }
            if (!string.IsNullOrEmpty(item.OutputImagePath) && System.IO.File.Exists(item.OutputImagePath))
            {
                SetPreviewImageFromPath(item.OutputImagePath);
            }
        }

        // 文生图宽高比, "auto"按1:1处理
        private string GetTextPromptAspectRatio()
        {
            // Reads the Tag of the selected aspect item and returns it as is, e.g. 3:4; no
            // selection, no Tag, or auto give 1:1.
            string ratio = "1:1";
            if (CB_TextPromptAspect != null)
            {
                ComboBoxItem item = CB_TextPromptAspect.SelectedItem as ComboBoxItem;
                if (item != null && item.Tag != null)
                {
                    ratio = item.Tag.ToString();
                    if (ratio == "auto")
                    {
                        ratio = "1:1";
                    }
                }
            }
            return ratio;
        }

        private void updateModelSelectorLabel(string displayName, bool useTextPrefix = true)
        {
            // Writes the label with or without the localized text-to-image prefix and always
            // closes the model menu, e.g. ("Banana Pro", true) in Chinese gives 文生图: Banana Pro.
            if (TBL_SelectedModel != null)
            {
                string textPrefix = LanguageManager.CurrentLanguage == "en-US" ? "Text2Image:" : "文生图:";
                TBL_SelectedModel.Text = useTextPrefix ? textPrefix + " " + displayName : displayName;
            }
            hideModelSelectorMenu();
        }

        // 是否为文/图生图模式
        public bool IsText2ImageMode()
        {
            // True only for the banana, zimage, wan and bananapro keys.
            return selectedModelType.Equals("banana") || selectedModelType.Equals("zimage") || selectedModelType.Equals(ModelTypeWan) || selectedModelType.Equals("bananapro");
        }

        //查询当前模型类型
        public string GetSelectedModelType()
        {
            return selectedModelType;
        }

        // 切换到室内设计工具集
        public void SwitchToToolsetMode()
        {
            // Sets the mode and an unprefixed label. The radio button is checked only when it is
            // not already checked. Its Checked handler calls ShowAICloudRender, which calls this
            // method again, and by then the button is checked, so the chain stops.
            selectedModelType = "toolset";
            if (TBL_SelectedModel != null)
            {
                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                TBL_SelectedModel.Text = isEnglish ? "Interior Design Toolset" : "室内设计工具集"; 
            }
            if (RB_Model_Toolset != null && RB_Model_Toolset.IsChecked != true)
            {
                RB_Model_Toolset.IsChecked = true;
            }
            SetCloudExampleSafe(CloudExampleMaps.Render3DDetailed);
            UpdateText2ImagePromptEditorVisibility();
        }
        // 切换到建筑设计工具集
        public void SwitchToArchToolsetMode()
        {
            // Architecture counterpart of SwitchToToolsetMode with the same guard against re-entry
            // through the radio button.
            selectedModelType = "arch_toolset";
            if (TBL_SelectedModel != null)
            {
                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                TBL_SelectedModel.Text = isEnglish ? "Architecture Design Toolset" : "建筑设计工具集"; 
            }
            if (RB_Model_ArchToolset != null && RB_Model_ArchToolset.IsChecked != true)
            {
                RB_Model_ArchToolset.IsChecked = true;
            }
            UpdateText2ImagePromptEditorVisibility();
        }
        // 文/图生图模式下始终显示输入框, 无需操作
        private void UpdateText2ImagePromptEditorVisibility()
        {
        }

        // 按钮全屏编辑提示词
        private void Btn_PromptFullScreen_Click(object sender, MouseButtonEventArgs e)
        {
            // Edits the prompt in a modal 800x600 window owned by this control's window, with
            // DefaultZImagePrompt as the dialog's second argument. Only an OK result writes the
            // text back.
            AIDesktopTools.Modules.Dialogs.Text2ImagePromptWindow window = 
                new AIDesktopTools.Modules.Dialogs.Text2ImagePromptWindow(TB_PosText?.Text ?? string.Empty, DefaultZImagePrompt);
            window.Owner = Window.GetWindow(this);
            window.WindowState = WindowState.Normal;
            window.Width = 800;
            window.Height = 600;

            if (window.ShowDialog() == true && TB_PosText != null)
            {
                TB_PosText.Text = window.PromptText;
            }
        }

        // 设置云示例(确保CloudService组件已完全加载)
        public void SetCloudExampleSafe(string exampleName)
        {
            // Resets the interior panel to the detailed 3D default and checks the named example.
            // When the panel is not loaded yet, both steps wait for a self-removing Loaded
            // handler. Does nothing if the panel was never created.
            if (C_WR_CloudService == null) return;

            // 如果组件已加载,直接设置
            if (C_WR_CloudService.IsLoaded)
            {
                C_WR_CloudService.ResetToDefaultRender3DDetailed(false);
                C_WR_CloudService.setCloudExampleChecked(exampleName);
                return;
            }

            // 组件未加载,等待Loaded事件
            RoutedEventHandler handler = null;
            handler = (s, e) =>
            {
                C_WR_CloudService.Loaded -= handler;
                C_WR_CloudService.ResetToDefaultRender3DDetailed(false);
                C_WR_CloudService.setCloudExampleChecked(exampleName);
            };
            C_WR_CloudService.Loaded += handler;
        }

        public void SetCloudExampleArchSafe(string exampleName)
        {
            // Architecture counterpart: selects the named example now, or on the panel's first
            // Loaded event.
            if (C_WR_CloudService_Arch == null) return;

            // 如果组件已加载,直接设置
            if (C_WR_CloudService_Arch.IsLoaded)
            {
                C_WR_CloudService_Arch.SelectCloudExample(exampleName);
                return;
            }

            // 组件未加载,等待Loaded事件
            RoutedEventHandler handler = null;
            handler = (s, e) =>
            {
                C_WR_CloudService_Arch.Loaded -= handler;
                C_WR_CloudService_Arch.SelectCloudExample(exampleName);
            };
            C_WR_CloudService_Arch.Loaded += handler;
        }

        private void G_ShowAICloudRender_Selector_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowAICloudRender(true);
        }

        /// <summary>
        /// Shows or hides the interior cloud panel. Before doInit, with mainWindow null, showing
        /// only loads the panel, sets layout 0 and the example. Otherwise showing also switches to
        /// toolset mode and opens the column if it is hidden; isColWindowOpen ends true in both
        /// branches. Hiding acts only while a cloud panel is current: it loads the main panel and
        /// closes the column if visible.
        /// </summary>
        public void ShowAICloudRender(bool isShow)
        {
            // mainWindow可能为null(未初始化时)
            if (mainWindow == null) {
                if (isShow) {
                    curSelectedCloudService = "WR_CloudService";
                    loadComponent(curSelectedCloudService);
                    switchOpLayout(0);
                    SetCloudExampleSafe(CloudExampleMaps.Render3DDetailed); // 确保在"3D渲染-详细"时能正确显示提示词
                }
                return;
            }
            if (isShow)
            {
                SwitchToToolsetMode();
                isParamOpened = true;
                curSelectedCloudService = "WR_CloudService";
                loadComponent(curSelectedCloudService);
                switchOpLayout(0); // 确保进入室内设计渲染界面切换到正确布局
                SetCloudExampleSafe(CloudExampleMaps.Render3DDetailed); // 确保在"3D渲染-详细"时能正确显示提示词
                if (!mainWindow.IsColWindowVisible())
                {
                    isColWindowOpen = true;
                    mainWindow.openParamPanel(isColWindowOpen, true);
                }
                else
                {
                    isColWindowOpen = true;
                }
            }
            else
            {
                if (CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService ||
                    CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService_Arch)
                {
                    // 先关闭参数面板
                    isParamOpened = false;
                    isColWindowOpen = false;
                    // 切换到主面板
                    loadComponent(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name);
                    if (mainWindow.IsColWindowVisible())
                    {
                        mainWindow.openParamPanel(false, true);
                    }
                }
            }
        }

        /// <summary>
        /// Architecture counterpart using layout 4; hiding acts only while the architecture panel
        /// is current.
        /// </summary>
        public void ShowAICloudRenderArch(bool isShow)
        {
            // mainWindow可能为null(未初始化时)
            if (mainWindow == null) {
                if (isShow) {
                    curSelectedCloudService = "WR_CloudService_Arch";
                    loadComponent(curSelectedCloudService);
                    switchOpLayout(4); // 4表示建筑云渲染服务选择面板
                }
                return;
            }
            if (isShow)
            {
                SwitchToArchToolsetMode();
                isParamOpened = true;
                curSelectedCloudService = "WR_CloudService_Arch";
                loadComponent(curSelectedCloudService);
                switchOpLayout(4); // 4表示建筑云渲染服务选择面板
                if (!mainWindow.IsColWindowVisible())
                {
                    isColWindowOpen = true;
                    mainWindow.openParamPanel(isColWindowOpen, true);
                }
                else
                {
                    isColWindowOpen = true;
                }
            }
            else
            {
                if (CurrentComponent is AIDesktopTools.Modules.Components.WR_CloudService_Arch)
                {
                     // 先关闭参数面板
                    isParamOpened = false;
                    isColWindowOpen = false;
                    // 切换到主面板
                    loadComponent(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name);
                    if (mainWindow.IsColWindowVisible())
                    {
                        mainWindow.openParamPanel(false, true);
                    }
                }
            }
        }

        private void Img_HideCapPreviewWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //隐藏窗口预览
            toggleCapPreviewWindow();
        }

        /// <summary>
        /// Missing files are ignored; otherwise the loaded image and its path become the current
        /// result.
        /// </summary>
        public void SetPreviewImageFromPath(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !System.IO.File.Exists(imagePath))
            {
                return;
            }

            ImageSource imageSource = ImageUtils.getImageSource(imagePath);
            SetPreviewImage(imageSource, imagePath);
        }

        /// <summary>
        /// Null is ignored. The new image leaves compare mode and becomes the compare after image;
        /// previewImgPath changes only when a path is given.
        /// </summary>
        public void SetPreviewImage(ImageSource imageSource, string imagePath = null)
        {
            if (imageSource == null) return;

            DisableCompareMode();
            Img_CapImgPreview.Source = imageSource;
            if (!string.IsNullOrEmpty(imagePath))
            {
                previewImgPath = imagePath;
            }
            SetCompareAfterImage(imageSource);
        }

        /// <summary>
        /// With isForce the pane takes isShow; without it, the pane flips. Showing inverts the
        /// current icon's colours, and hiding restores the eye resource.
        /// </summary>
        private void toggleCapPreviewWindow(bool isShow = true, bool isForce =false)
        {
            if (isForce)
            {
                isShowCapWindowPreview = isShow;
            }
            else
            {
                isShowCapWindowPreview = !isShowCapWindowPreview;
            }
            B_CapWindowPreview.Visibility = isShowCapWindowPreview ? Visibility.Visible : Visibility.Collapsed;

            if (isShowCapWindowPreview)
            {
                BitmapSource sourceBitmap = Img_ShowPreview.Source as BitmapSource;
                if (sourceBitmap != null)
                {
                    Img_ShowPreview.Source = InvertBitmap(sourceBitmap);
                }
            }
            else
            {
                Img_ShowPreview.Source = this.FindResource("eye") as ImageSource;
            }
        }

        /// <summary>
        /// Converts to 32-bit BGRA and replaces each of B, G and R with 255 minus its value,
        /// leaving alpha unchanged; e.g. (10, 20, 30, 255) becomes (245, 235, 225, 255). Stride is
        /// width times 4 bytes, e.g. 24 bytes per row for a 6-pixel-wide image.
        /// </summary>
        private static BitmapSource InvertBitmap(BitmapSource source)
        {
            FormatConvertedBitmap converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int stride = converted.PixelWidth * 4;
            byte[] pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);

            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = (byte)(255 - pixels[i]);         // B
                pixels[i + 1] = (byte)(255 - pixels[i + 1]); // G
                pixels[i + 2] = (byte)(255 - pixels[i + 2]); // R
            }

            return BitmapSource.Create(
                converted.PixelWidth,
                converted.PixelHeight,
                converted.DpiX,
                converted.DpiY,
                PixelFormats.Bgra32,
                null,
                pixels,
                stride);
        }

        /// <summary>
        /// Entering compare mode needs a before image, found by EnsureCompareBeforeImage, and a
        /// result; if either is missing a hint is shown. The slider starts at 50 and replaces the
        /// preview image. A second call leaves compare mode.
        /// </summary>
        private void ToggleCompareMode()
        {
            if (CS_PreviewCompare == null || Img_CapImgPreview == null) return;

            if (!isCompareMode)
            {
                if (!EnsureCompareBeforeImage())
                {
                    MessageBoxUtils.UCInfo(LanguageManager.CurrentLanguage == "en-US" ? "No original image, please capture the screen first" : "暂无原始图片，请先拾取画面", this);
                    return;
                }

                if (CompareAfterImage == null)
                {
                    MessageBoxUtils.UCInfo(LanguageManager.CurrentLanguage == "en-US" ? "No result yet, please generate an image first" : "暂无生成结果，请先生成图片", this);
                    return;
                }

                isCompareMode = true;
                CS_PreviewCompare.Value = 50;
                CS_PreviewCompare.Visibility = Visibility.Visible;
                Img_CapImgPreview.Visibility = Visibility.Collapsed;
                return;
            }

            DisableCompareMode();
        }

        /// <summary>
        /// Fills a missing before image from the capture file, or else the API-SD3 upload file, and
        /// then from CropImagePreview if still empty. Returns whether a before image exists
        /// afterwards.
        /// </summary>
        private bool EnsureCompareBeforeImage()
        {
            if (CompareBeforeImage != null)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(cropImageFile) && System.IO.File.Exists(cropImageFile))
            {
                SetCompareBeforeImageFromPath(cropImageFile);
            }
            else if (C_WR_APISD3 != null)
            {
                string uploadFile = C_WR_APISD3.getUploadFile();
                if (!string.IsNullOrEmpty(uploadFile) && System.IO.File.Exists(uploadFile))
                {
                    SetCompareBeforeImageFromPath(uploadFile);
                }
            }

            if (CompareBeforeImage == null && CropImagePreview != null)
            {
                SetCompareBeforeImage(CropImagePreview);
            }

            return CompareBeforeImage != null;
        }

        /// <summary>
        /// Without the slider or the image control only the flag is cleared. Otherwise the preview
        /// comes back and gets the placeholder if it is empty.
        /// </summary>
        private void DisableCompareMode()
        {
            if (CS_PreviewCompare == null || Img_CapImgPreview == null)
            {
                isCompareMode = false;
                return;
            }

            CS_PreviewCompare.Visibility = Visibility.Collapsed;
            Img_CapImgPreview.Visibility = Visibility.Visible;
            EnsurePreviewImageVisible();
            isCompareMode = false;
        }

        public void SetCompareBeforeImageFromPath(string imagePath)
        {
            // Missing files and images that do not load as a BitmapSource leave the current before
            // image unchanged.
            if (string.IsNullOrEmpty(imagePath) || !System.IO.File.Exists(imagePath)) return;

            BitmapSource bitmap = ImageUtils.getImageSource(imagePath) as BitmapSource;
            if (bitmap != null)
            {
                SetCompareBeforeImage(bitmap);
            }
        }

        /// <summary>
        /// Stores a frozen clone; null is ignored, so an earlier before image is kept.
        /// </summary>
        public void SetCompareBeforeImage(BitmapSource bitmapSource)
        {
            if (bitmapSource == null) return;

            CompareBeforeImage = CloneImageSource(bitmapSource);
        }

        /// <summary>
        /// Stores a frozen clone of the new result; null clears it. In compare mode the slider
        /// stays visible only while both sides exist; otherwise compare mode ends.
        /// </summary>
        private void SetCompareAfterImage(ImageSource source)
        {
            CompareAfterImage = CloneImageSource(source);
            if (isCompareMode)
            {
                if (HasCompareImages())
                {
                    CS_PreviewCompare.Visibility = Visibility.Visible;
                    Img_CapImgPreview.Visibility = Visibility.Collapsed;
                }
                else
                {
                    DisableCompareMode();
                }
            }
        }

        private bool HasCompareImages()
        {
            return CompareBeforeImage != null && CompareAfterImage != null;
        }

        /// <summary>
        /// Bitmaps are cloned and frozen, other freezables get a frozen snapshot of their current
        /// values, and anything else is returned as is. A frozen copy cannot change, so later
        /// changes to the preview source leave the compare images as they were.
        /// </summary>
        private ImageSource CloneImageSource(ImageSource source)
        {
            if (source == null) return null;

            if (source is BitmapSource bitmapSource)
            {
                BitmapSource clone = bitmapSource.Clone();
                if (clone.CanFreeze) clone.Freeze();
                return clone;
            }
            else if (source is Freezable freezable)
            {
                Freezable clone = freezable.CloneCurrentValue();
                if (clone.CanFreeze) clone.Freeze();
                return clone as ImageSource;
            }

            return source;
        }

        private void Img_ToggleRunModeMenu_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            toggleRunModeMenu();
        }

        private void Img_CapImgPreview_DoubleClick(object sender, EventArgs e)
        {
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            //调整下拉箭头图标
            Img_PreConfigs_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        public void updatePreConfigs()
        {
            // Rebuilds the template list. Entry 0 is the localized no-template item with path
            // NOT_USE, followed by one entry per .json file, titled with its file name. The files
            // are scanned from the SDWebUI custom config folder when the model is SDWebUI. The
            // selection is reset to index 0 at the end.
            string dataPath = "";
            if (curGenModel.Equals("SDWebUI"))
            {
                dataPath = Config.get().SDWebUICustomConfigPath;
            }
            List<string> files = FileUtils.ScanFiles(dataPath, ".json");
            PreConfigItems.Clear();
            PreConfigData pcData = new PreConfigData();
            pcData.title = LanguageManager.CurrentLanguage == "en-US" ? "Don't use saved template" : "不使用保存模板";
            pcData.path = "NOT_USE";
            PreConfigItems.Add(pcData);
            //添加保存的模板
            foreach (string file in files)
            {
                pcData = new PreConfigData();
                pcData.title = System.IO.Path.GetFileName(file);
                pcData.path = file;
                PreConfigItems.Add(pcData);
            }
            CB_PreConfigs.SelectedIndex = 0;
        }

        private void CB_PreConfigs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 clears the main panel's loaded template data without switching panels. A
            // later entry, unless it is the API-SD3 action, needs a server connection; it then
            // loads the main panel, opens the column and applies the template file.
            PreConfigData pcData = (PreConfigData)((ComboBox)sender).SelectedItem;
            if (pcData != null)
            {
                preConfigFile = pcData.path;
                preConfigIndex = CB_PreConfigs.SelectedIndex;
                if (preConfigIndex > 0)//设置参数模式
                {
                    if (pcData.type.Equals("action") && pcData.title.Equals("API-SD3"))
                    {
                        return;
                    }
                    //检查
                    if (isNeedOpenConnectPanel()) return;
                    //加载界面: 模板中的模块必须在参数列加载后才能生效
                    loadComponent(typeof(AIDesktopTools.Modules.Components.WR_MainPanel).Name);
                    mainWindow.openParamPanel(true, true);
                    updateParamPanel(preConfigFile);
                }
                else
                {
                    if (C_WR_MainPanel != null)
                    {
                        C_WR_MainPanel.curConfigdata = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
                    }
                    //不切换组件
                }
            }
        }

        private void updateParamPanel(string configFile)
        {
            // A template the main panel rejects is deleted from disk and the list is rebuilt,
            // which returns the selection to no-template.
            if (mainWindow.sdWebUIServer == null || mainWindow.sdWebUIServer.isConnected == false)
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Please connect backend first" : "请先连接后台", this);
                return;
            }
            if (curGenModel.Equals("SDWebUI"))
            {
                if (C_WR_MainPanel != null && !C_WR_MainPanel.update_params(configFile))
                {
                    //移除无效模板文件
                    FileUtils.delFile(configFile);
                    updatePreConfigs();
                    MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Invalid template detected, auto-removed, please retry" : "检测到无效模板，已自动移除，请重试", this);
                }
            }
        }

        /// <summary>
        /// true opens a new standalone preview window with the current image, hides the main window
        /// and closes the column. false closes that window and shows the main window again.
        /// </summary>
        private void handlePreviewDBClickEvent(bool isOnlyPreview)
        {
            this.isOnlyPreview = isOnlyPreview;
            
            if (isOnlyPreview)
            {
                //创建全屏窗口
                previewSingleWindow = new AIDesktopTools.Windows.PreviewSingleWindow();
                previewSingleWindow.setMainWindow(mainWindow);
                //加载当前预览图片
                previewSingleWindow.SetPreviewImage(Img_CapImgPreview);
                previewSingleWindow.Show();
                //主窗口隐藏
                mainWindow.Hide();
                isColWindowOpen = false;
                mainWindow.openParamPanel(isColWindowOpen, true);
            }
            else
            {
                //关闭全屏窗口
                previewSingleWindow.Close();
                //恢复主窗口
                mainWindow.Show();
            }
        }

        public void triggerKeyDown(KeyEventArgs key)
        {
            // Escape leaves full screen when it is active; otherwise it toggles the standalone
            // preview window.
            if (key.Key == Key.Escape)
            {
                if (mainWindow.isEnterFullScreen)
                {
                    exitFullScreen();
                }
                else
                {
                    handlePreviewDBClickEvent(!isOnlyPreview);
                }
            }
        }

        public void updateCloudGenBtnTips(string tips)
        {
            TBL_CloudDoGen.Text = tips;
        }

        // 生成按钮文本: 积分大于0时显示消耗积分
        public static string GetGenerateButtonText(int points = 0)
        {
            // Example: 18 in English gives "Generate - 18 pts"; 0 or a negative value gives the
            // plain label.
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            if (points > 0)
            {
                if (!isEnglish)
                {
                    return $"点我生图-{points}积分";
                }
                else
                {
                    return $"Generate - {points} pts";
                }
            }
            else
            {
                if (!isEnglish)
                {
                    return "点我生图";
                }
                else
                {
                    return "Generate";
                }
            }
        }

        public static string GetGenerateButtonText(double points)
        {
            // Truncates toward zero, e.g. 2.9 becomes 2.
            return GetGenerateButtonText((int)points);
        }

        public static string GetGenerateButtonText(string points)
        {
            // Non-numeric text falls back to the plain label.
            if (int.TryParse(points, out int value))
            {
                return GetGenerateButtonText(value);
            }
            return GetGenerateButtonText(0);
        }

        // 根据当前模型更新生成按钮提示
        private void updateText2ImageBtnTips()
        {
            // Each text-to-image mode shows its point cost and re-applies the text-to-image
            // layout: banana from APICost.NanoBananaV1API, zimage 1, wan 2, bananapro 18. Other
            // modes show the plain label.
            if (TBL_CloudDoGen == null) return;

            if (selectedModelType.Equals("banana"))
            {
                updateCloudGenBtnTips(GetGenerateButtonText(APICost.NanoBananaV1API));
                ApplyText2ImageLayoutIfNeeded();
            }
            else if (selectedModelType.Equals("zimage"))
            {
                // Z-Image 定价1分
                updateCloudGenBtnTips(GetGenerateButtonText(1));
                ApplyText2ImageLayoutIfNeeded();
            }
            else if (selectedModelType.Equals(ModelTypeWan))
            {
                // Wan-image 定价2分
                updateCloudGenBtnTips(GetGenerateButtonText(2));
                ApplyText2ImageLayoutIfNeeded();
            }
            else if (selectedModelType.Equals("bananapro"))
            {
                // Banana Pro定价18分
                updateCloudGenBtnTips(GetGenerateButtonText(18));
                ApplyText2ImageLayoutIfNeeded();
            }
            else if (selectedModelType.Equals("toolset"))
            {
                // 室内设计工具集模式由CloudService组件管理按钮
                updateCloudGenBtnTips(GetGenerateButtonText(0));
            }
            else
            {
                // 未选择模型时使用默认文本
                updateCloudGenBtnTips(GetGenerateButtonText(0));
            }
        }

        // 文/图生图模式下显示生图按钮, 隐藏云渲染选择按钮
        private void ApplyText2ImageLayoutIfNeeded()
        {
            // In a text-to-image mode this shows the generate button and hides the cloud selector;
            // other modes leave both unchanged.
            if (G_GenCloudImg != null && G_ShowAICloudRender_Selector != null)
            {
                if (selectedModelType.Equals("banana") || selectedModelType.Equals("zimage") || selectedModelType.Equals(ModelTypeWan) || selectedModelType.Equals("bananapro"))
                {
                    G_GenCloudImg.Visibility = Visibility.Visible;
                    G_ShowAICloudRender_Selector.Visibility = Visibility.Collapsed;
                }
            }
        }

        #region 文生图提交 / Banana-Pro API

        /// <summary>
        /// Created on the first submission and reused for later submissions, polling and downloads.
        /// </summary>
        private Text2ImageAPI text2ImageAPI = null;

        // Banana Pro查询控制变量
        private int bananaProQueryCount = 0;
        /// <summary>
        /// Checked before each query, so the 121st tick, about 242 seconds at 2 seconds per tick,
        /// ends in a timeout.
        /// </summary>
        private const int BANANA_PRO_MAX_QUERY = 120;  // 最大连续查询次数约4分钟
        private DispatcherTimer bananaProQueryTimer = null;
        private string bananaProCurrentTaskId = null;
        private bool bananaProQueryCompleted = false;

        // Cloud Window Render 查询控制变量
        private int cloudWRQueryCount = 0;
        private const int CLOUD_WR_MAX_QUERY = 120;
        private DispatcherTimer cloudWRQueryTimer = null;
        private string cloudWRCurrentTaskId = null;
        private bool cloudWRQueryCompleted = false;
        /// <summary>
        /// Points shown on the button when the job ends; StartCloudWindowRenderQueryLoop sets it
        /// from the chosen renderer.
        /// </summary>
        private int cloudWRCost = 5;

        /// <summary>
        /// Submits the prompt to the endpoint for the current mode. zimage and wan replace an empty
        /// or untouched prompt with DefaultZImagePrompt, and the other modes refuse it. banana,
        /// zimage and wan return their result through one callback, while bananapro returns a task
        /// id that is polled. Each branch shows progress, restores the button when done, and
        /// catches exceptions thrown while sending.
        /// </summary>
        private void SubmitText2ImageTask()
        {
            if (text2ImageAPI == null)
            {
                text2ImageAPI = new Server.Text2ImageAPI();
            }

            string posPrompt = TB_PosText?.Text ?? "";
            string negPrompt = TB_NegText?.Text ?? "";

            // This null check stops the submission with an error; the reads above already tolerate
            // null.
            if (TB_PosText == null)
            {
                MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Prompt input not initialized, please retry later" : "提示词输入框未初始化，请稍后重试");
                return;
            }

            // Z-Image / Wan: 提示词为空或等于默认值时, 自动填充默认提示词
            if (selectedModelType.Equals("zimage") || selectedModelType.Equals(ModelTypeWan))
            {
                if (string.IsNullOrWhiteSpace(posPrompt) || posPrompt.Equals(defaultPosPrompt) )
                {
                    posPrompt = DefaultZImagePrompt;
                    TB_PosText.Text = posPrompt;
                }
            }
            else
            {
                // Banana / BananaPro: 提示词为空或等于默认文本时拦截提交
                if (string.IsNullOrWhiteSpace(posPrompt) || posPrompt.Equals(defaultPosPrompt))
                {
                    MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Please enter positive prompt first" : "请先填写正向提示词");
                    return;
                }
            }

            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";

            if (selectedModelType.Equals("banana"))
            {
                update_Btn_Run_Status(true, isEnglish ? "Generating..." : "生成中...");
                startProgressTimer(new Dictionary<int, object>() { { 1, 1 } });
                try
                {
                    text2ImageAPI.Banana1Text2Image(posPrompt, negPrompt, (resp) =>
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            stopSimGening();
                            update_Btn_Run_Status(false, GetGenerateButtonText(APICost.NanoBananaV1API));
                            if (IsRespErrorSafe(resp, out var err2))
                            {
                                MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "banana1.0 submit failed: " + err2 : "banana1.0 提交失败：" + err2);
                            }
                        });
                    });
                }
                catch (Exception ex)
                {
                    //http请求可能会抛出异常
                    stopSimGening();
                    update_Btn_Run_Status(false, GetGenerateButtonText(APICost.NanoBananaV1API));
                    MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Submit failed: " + ex.Message : "提交失败: " + ex.Message);
                }
            }
            else if (selectedModelType.Equals("zimage") || selectedModelType.Equals(ModelTypeWan))
            {
                //调用 Z-Image-Turbo / Wan-image 接口(同步响应,响应中取图片url)
                update_Btn_Run_Status(true, isEnglish ? "Generating..." : "生成中...");
                startProgressTimer(new Dictionary<int, object>() { { 1, 1 } });
                try
                {
                    if (selectedModelType.Equals(ModelTypeWan))
                    {
                        string wanAspectRatio = GetTextPromptAspectRatio();
                        text2ImageAPI.WanImage(posPrompt, 1024, 1024, 1, wanAspectRatio, (resp) =>
                        {
                            SysUtils.RunOnMain(() =>
                            {
                                stopSimGening();
                                update_Btn_Run_Status(false, GetGenerateButtonText(2));
                                if (IsRespErrorSafe(resp, out var wanErr))
                                {
                                    MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Wan-image submit failed: " + wanErr : "Wan-image 提交失败：" + wanErr);
                                }
                                else
                                {
                                    TryHandleZImageOutput(resp);
                                }
                            });
                        });
                    }
                    else
                    {
                        string zimageAspectRatio = GetTextPromptAspectRatio();
                        text2ImageAPI.ZImageTurbo(posPrompt, negPrompt, 1024, 1024, 1, zimageAspectRatio, (resp) =>
                        {
                            SysUtils.RunOnMain(() =>
                            {
                                stopSimGening();
                                update_Btn_Run_Status(false, GetGenerateButtonText(0));
                                if (IsRespErrorSafe(resp, out var zerr))
                                {
                                    MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "z-image submit failed: " + zerr : "z-image 提交失败：" + zerr);
                                }
                                else
                                {
                                    TryHandleZImageOutput(resp);
                                }
                            });
                        });
                    }
                }
                catch (Exception ex)
                {
                    stopSimGening();
                    update_Btn_Run_Status(false, GetGenerateButtonText(0));
                    MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Submit failed: " + ex.Message : "提交失败: " + ex.Message);
                }
            }
            else if (selectedModelType.Equals("bananapro"))
            {
                //调用 Banana Pro 接口 - 提交异步任务后循环查询任务状态
                update_Btn_Run_Status(true, isEnglish ? "Generating..." : "生成中...");
                startProgressTimer(new Dictionary<int, object>() { { 1, 1 } });
                try
                {
                    string bananaAspectRatio = GetTextPromptAspectRatio();
                    // Requested at 2K with the chosen aspect ratio; success here only means the
                    // task was accepted.
                    text2ImageAPI.BananaProText2Image(posPrompt, "2K", bananaAspectRatio, (resp) =>
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            if (IsRespErrorSafe(resp, out var err3))
                            {
                                stopSimGening();
                                update_Btn_Run_Status(false, GetGenerateButtonText(18));
                                MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Banana Pro submit failed: " + err3 : "Banana Pro 提交失败：" + err3);
                                return;
                            }
                            //提取任务ID
                            Trace.WriteLine("BananaPro 提交成功，响应: " + resp.RawData);

                            string taskId = resp.GetString("msg.id");
                            if (string.IsNullOrEmpty(taskId)) taskId = resp.GetString("msg.request_id");
                            Trace.WriteLine("BananaPro taskId: " + taskId);
                            if (!string.IsNullOrEmpty(taskId))
                            {
                                StartBananaProQueryLoop(taskId);
                            }
                            else
                            {
                                stopSimGening();
                                update_Btn_Run_Status(false, GetGenerateButtonText(18));
                                MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Task submit failed: no task ID received" : "任务提交失败：未获取到任务ID");
                            }
                        });
                    });
                }
                catch (Exception ex)
                {
                    stopSimGening();
                    update_Btn_Run_Status(false, GetGenerateButtonText(18));
                    MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Submit failed: " + ex.Message : "提交失败: " + ex.Message);
                }
            }
        }

        // Banana Pro任务查询: 每2秒查询一次, 完成后显示图片
        private void StartBananaProQueryLoop(string taskId)
        {
            // Resets the counters for a new task and starts the 2 second timer again. The timer
            // and its Tick handler are created once, so repeated starts never stack handlers, and
            // a running timer is stopped first so the interval starts over.
            bananaProQueryCount = 0;
            bananaProCurrentTaskId = taskId;
            bananaProQueryCompleted = false;
            Trace.WriteLine("BananaPro 开始轮询: taskId=" + taskId);

            if (bananaProQueryTimer == null)
            {
                // 每2秒查询一次
                bananaProQueryTimer = new DispatcherTimer();
                bananaProQueryTimer.Interval = TimeSpan.FromMilliseconds(2000);
                bananaProQueryTimer.Tick += BananaProQueryTimer_Tick;
            }
            else if (bananaProQueryTimer.IsEnabled)
            {
                bananaProQueryTimer.Stop();
            }
            bananaProQueryTimer.Start();
        }

        private void BananaProQueryTimer_Tick(object sender, EventArgs e)
        {
            BananaProExecuteQuery();
        }

        private void BananaProExecuteQuery()
        {
            // One polling step per tick. Completion, more than BANANA_PRO_MAX_QUERY ticks, or a
            // cleared task id end polling. Ticks do not wait for the previous reply, so replies
            // arriving after bananaProQueryCompleted is set are ignored. Network errors are only
            // traced and the next tick retries. succeeded or COMPLETED downloads the image,
            // failed, FAILED or canceled shows msg.error, and any other status waits.
            if (bananaProQueryCompleted)
            {
                StopBananaProQuery();
                return;
            }
            bananaProQueryCount++;
            Trace.WriteLine($"BananaPro Query #{bananaProQueryCount}: taskId={bananaProCurrentTaskId}");

            if (bananaProQueryCount > BANANA_PRO_MAX_QUERY)
            {
                bananaProQueryCompleted = true;
                StopBananaProQuery();
                stopSimGening();
                update_Btn_Run_Status(false, GetGenerateButtonText(18));
                MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Task query timeout, please retry later" : "任务查询超时，请稍后重试");
                return;
            }

            if (string.IsNullOrEmpty(bananaProCurrentTaskId))
            {
                bananaProQueryCompleted = true;
                StopBananaProQuery();
                stopSimGening();
                update_Btn_Run_Status(false, GetGenerateButtonText(18));
                return;
            }

            text2ImageAPI.QueryBananaPro(bananaProCurrentTaskId, (resp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    if (bananaProQueryCompleted) return;

                    // 处理HTTP请求失败
                    if (resp.IsError(null))
                    {
                        Trace.WriteLine("BananaPro Query 网络错误: " + resp.GetErrorInfo());
                        return;
                    }

                    Trace.WriteLine("BananaPro Query 响应: " + resp.RawData);

                    string queryStatus = resp.GetString("msg.status");
                    Trace.WriteLine("BananaPro Query 状态: " + queryStatus);

                    if (queryStatus == "succeeded" || queryStatus == "COMPLETED")
                    {
                        bananaProQueryCompleted = true;
                        StopBananaProQuery();
                        stopSimGening();
                        update_Btn_Run_Status(false, GetGenerateButtonText(18));

                        // 任务完成,获取图片URL并显示
                        string imageUrl = ExtractBananaProOutput(resp);
                        if (!string.IsNullOrEmpty(imageUrl))
                        {
                            DownloadAndShowBananaProImage(imageUrl);
                        }
                        else
                        {
                            MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Generation complete, but image URL not received" : "生成完成，但未获取到图片URL");
                        }
                    }
                    else if (queryStatus == "failed" || queryStatus == "FAILED" || queryStatus == "canceled")
                    {
                        bananaProQueryCompleted = true;
                        StopBananaProQuery();
                        stopSimGening();
                        update_Btn_Run_Status(false, GetGenerateButtonText(18));
                        string failError = resp.GetString("msg.error");
                        bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                        string unknownError = isEnglish ? "Unknown error" : "未知错误";
                        MessageBoxUtils.Error(isEnglish ? "Image generation failed: " + (string.IsNullOrEmpty(failError) ? unknownError : failError) : "图片生成失败: " + (string.IsNullOrEmpty(failError) ? unknownError : failError));
                    }
                });
            });
        }

        private void StopBananaProQuery()
        {
            // Stops the timer and clears the task id; the counters stay until the next start.
            if (bananaProQueryTimer != null && bananaProQueryTimer.IsEnabled)
            {
                bananaProQueryTimer.Stop();
            }
            bananaProCurrentTaskId = null;
        }

        // 提取Banana Pro任务输出图片URL
        private string ExtractBananaProOutput(DataItems.ResponseData resp)
        {
            // Tries msg.output, msg.fal_output, msg.output_img_url, the first entry of
            // msg.all_images and then msg.oss_url, returning the first non-empty one or an empty
            // string.
            string imageUrl = resp.GetString("msg.output");
            if (!string.IsNullOrEmpty(imageUrl))
            {
                Trace.WriteLine("BananaPro: 从 msg.output 获取到图片: " + imageUrl);
                return imageUrl;
            }
            imageUrl = resp.GetString("msg.fal_output");
            if (!string.IsNullOrEmpty(imageUrl))
            {
                Trace.WriteLine("BananaPro: 从 msg.fal_output 获取到图片: " + imageUrl);
                return imageUrl;
            }
            imageUrl = resp.GetString("msg.output_img_url");
            if (!string.IsNullOrEmpty(imageUrl))
            {
                Trace.WriteLine("BananaPro: 从 msg.output_img_url 获取到图片: " + imageUrl);
                return imageUrl;
            }
            if (resp.IsPathExists("msg.all_images"))
            {
                JArray allImages = resp.GetArray("msg.all_images");
                if (allImages != null && allImages.Count > 0)
                {
                    imageUrl = allImages[0].ToString();
                    Trace.WriteLine("BananaPro: 从 msg.all_images 获取到图片: " + imageUrl);
                    return imageUrl;
                }
            }
            imageUrl = resp.GetString("msg.oss_url");
            if (!string.IsNullOrEmpty(imageUrl))
            {
                Trace.WriteLine("BananaPro: 从 msg.oss_url 获取到图片: " + imageUrl);
                return imageUrl;
            }
            Trace.WriteLine("BananaPro: 未能提取到图片URL，响应: " + resp.RawData);
            return "";
        }

        // 下载并显示Banana Pro生成的图片
        private void DownloadAndShowBananaProImage(string imageUrl)
        {
            // Downloads into cache/images under a random name, then copies the file to SaveImgPath
            // under a time-based name; if the copy fails, the cache file is used. The result is
            // shown and added to saved images, and the history record is written on a thread-pool
            // task so the UI thread does not wait.
            string appDir = SysUtils.GetAppRootPath();
            string imgDownDir = System.IO.Path.Combine(appDir, "cache", "images");
            FileUtils.CreateDirectory(imgDownDir, false);
            string localFilePath = System.IO.Path.Combine(imgDownDir, ComUtils.GenRandNumString(16) + ".jpg");

            text2ImageAPI.DownloadImg(imageUrl, localFilePath, (HttpUtils.ResponseEvent)((downloadResp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    if (downloadResp.IsError(null))
                    {
                        MessageBoxUtils.Error(downloadResp.GetErrorInfo(), null);
                        return;
                    }

                    string savedPath = System.IO.Path.Combine(
                        Config.get().SaveImgPath,
                        $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{ComUtils.GenRandNumString(6)}.jpg");
                    try
                    {
                        FileUtils.CreateDirectory(savedPath, true);
                        System.IO.File.Copy(localFilePath, savedPath, true);
                    }
                    catch (Exception copyEx)
                    {
                        Trace.WriteLine("copy to history failed: " + copyEx.Message);
                        savedPath = localFilePath;
                    }

                    SetPreviewImageFromPath(savedPath);
                    mainWindow?.M_SaveImages?.AddImageItem(savedPath);

                    string prompt = TB_PosText?.Text ?? "";
                    _ = System.Threading.Tasks.Task.Run(() => RenderHistoryStore.AddHistory(savedPath, prompt, "Banana Pro"));
                });
            }));
        }

        #endregion

        #region Cloud Window Render (本地窗口渲染 - 云端API模式)

        private void StartCloudWindowRenderQueryLoop(string taskId, int cost)
        {
            // Same timer pattern as StartBananaProQueryLoop; it also stores the cost so every end
            // state restores the right button text.
            cloudWRQueryCount = 0;
            cloudWRCurrentTaskId = taskId;
            cloudWRQueryCompleted = false;
            cloudWRCost = cost;
            Trace.WriteLine("Cloud WR polling start: taskId=" + taskId);

            if (cloudWRQueryTimer == null)
            {
                cloudWRQueryTimer = new DispatcherTimer();
                cloudWRQueryTimer.Interval = TimeSpan.FromMilliseconds(2000);
                cloudWRQueryTimer.Tick += CloudWRQueryTimer_Tick;
            }
            else if (cloudWRQueryTimer.IsEnabled)
            {
                cloudWRQueryTimer.Stop();
            }
            cloudWRQueryTimer.Start();
        }

        private void CloudWRQueryTimer_Tick(object sender, EventArgs e)
        {
            CloudWRExecuteQuery();
        }

        private void CloudWRExecuteQuery()
        {
            // Follows BananaProExecuteQuery and also releases isCloudWindowRenderGenerating in
            // every end state. The image URL is looked up in msg.output, then msg.oss_url, then
            // msg.fal_output.
            if (cloudWRQueryCompleted)
            {
                StopCloudWRQuery();
                return;
            }
            cloudWRQueryCount++;
            Trace.WriteLine($"Cloud WR Query #{cloudWRQueryCount}: taskId={cloudWRCurrentTaskId}");

            if (cloudWRQueryCount > CLOUD_WR_MAX_QUERY)
            {
                cloudWRQueryCompleted = true;
                StopCloudWRQuery();
                stopSimGening();
                isCloudWindowRenderGenerating = false;
                update_Btn_Run_Status(false, GetGenerateButtonText(cloudWRCost));
                MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Task query timeout, please retry later" : "任务查询超时，请稍后重试");
                return;
            }

            if (string.IsNullOrEmpty(cloudWRCurrentTaskId))
            {
                cloudWRQueryCompleted = true;
                StopCloudWRQuery();
                stopSimGening();
                isCloudWindowRenderGenerating = false;
                update_Btn_Run_Status(false, GetGenerateButtonText(cloudWRCost));
                return;
            }

            winLocalWindowRenderAPI.Query(cloudWRCurrentTaskId, (resp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    if (cloudWRQueryCompleted) return;

                    if (resp.IsError(null))
                    {
                        Trace.WriteLine("Cloud WR Query network error: " + resp.GetErrorInfo());
                        return;
                    }

                    Trace.WriteLine("Cloud WR Query response: " + resp.RawData);
                    string queryStatus = resp.GetString("msg.status");
                    Trace.WriteLine("Cloud WR Query status: " + queryStatus);

                    if (queryStatus == "succeeded" || queryStatus == "COMPLETED")
                    {
                        cloudWRQueryCompleted = true;
                        StopCloudWRQuery();
                        stopSimGening();
                        isCloudWindowRenderGenerating = false;
                        update_Btn_Run_Status(false, GetGenerateButtonText(cloudWRCost));

                        string imageUrl = resp.GetString("msg.output");
                        if (string.IsNullOrEmpty(imageUrl)) imageUrl = resp.GetString("msg.oss_url");
                        if (string.IsNullOrEmpty(imageUrl)) imageUrl = resp.GetString("msg.fal_output");

                        if (!string.IsNullOrEmpty(imageUrl))
                        {
                            DownloadAndShowCloudWRImage(imageUrl);
                        }
                        else
                        {
                            MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Generation complete, but image URL not received" : "生成完成，但未获取到图片URL");
                        }
                    }
                    else if (queryStatus == "failed" || queryStatus == "FAILED" || queryStatus == "canceled")
                    {
                        cloudWRQueryCompleted = true;
                        StopCloudWRQuery();
                        stopSimGening();
                        isCloudWindowRenderGenerating = false;
                        update_Btn_Run_Status(false, GetGenerateButtonText(cloudWRCost));
                        string failError = resp.GetString("msg.error");
                        bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                        string unknownError = isEnglish ? "Unknown error" : "未知错误";
                        MessageBoxUtils.Error(isEnglish ? "Render failed: " + (string.IsNullOrEmpty(failError) ? unknownError : failError) : "渲染失败: " + (string.IsNullOrEmpty(failError) ? unknownError : failError));
                    }
                });
            });
        }

        private void StopCloudWRQuery()
        {
            // Stops the timer and clears the task id so any later tick ends the loop.
            if (cloudWRQueryTimer != null && cloudWRQueryTimer.IsEnabled)
            {
                cloudWRQueryTimer.Stop();
            }
            cloudWRCurrentTaskId = null;
        }

        private void DownloadAndShowCloudWRImage(string imageUrl)
        {
            // Same download, copy and show flow as the other paths, with a cloud_wr_ prefix in the
            // cache; no history record is written.
            string appDir = SysUtils.GetAppRootPath();
            string imgDownDir = System.IO.Path.Combine(appDir, "cache", "images");
            FileUtils.CreateDirectory(imgDownDir, false);
            string localFilePath = System.IO.Path.Combine(imgDownDir, "cloud_wr_" + ComUtils.GenRandNumString(16) + ".jpg");

            winLocalWindowRenderAPI.DownloadImg(imageUrl, localFilePath, (HttpUtils.ResponseEvent)((downloadResp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    if (downloadResp.IsError(null))
                    {
                        MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Download failed: " + downloadResp.GetErrorInfo() : "下载图片失败: " + downloadResp.GetErrorInfo());
                        return;
                    }

                    string savedPath = System.IO.Path.Combine(
                        Config.get().SaveImgPath,
                        $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{ComUtils.GenRandNumString(6)}.jpg");
                    try
                    {
                        FileUtils.CreateDirectory(savedPath, true);
                        System.IO.File.Copy(localFilePath, savedPath, true);
                    }
                    catch (Exception copyEx)
                    {
                        Trace.WriteLine("Cloud WR copy to history failed: " + copyEx.Message);
                        savedPath = localFilePath;
                    }

                    SetPreviewImageFromPath(savedPath);
                    mainWindow?.M_SaveImages?.AddImageItem(savedPath);
                });
            }));
        }

        #endregion

        //提取接口返回的文件地址。
        //接口可能是url列表、也可能是单url字段。
        private string ExtractOutputUrl(DataItems.ResponseData resp)
        {
            // Null gives an empty string. msg.output is tried first, taking the first element if
            // it reads as an array or the plain string otherwise. Only if that yields nothing is
            // the top-level output tried the same way. Example: msg.output of ["a.jpg","b.jpg"]
            // gives a.jpg.
            if (resp == null) return "";

            string url = "";
            if (resp.IsPathExists("msg.output"))
            {
                var output = resp.GetArray("msg.output");
                url = (output != null && output.Count > 0) ? output[0].ToString() : resp.GetString("msg.output");
            }
            if (string.IsNullOrWhiteSpace(url) && resp.IsPathExists("output"))
            {
                var output = resp.GetArray("output");
                url = (output != null && output.Count > 0) ? output[0].ToString() : resp.GetString("output");
            }
            return url;
        }

        //提交完成后: 取响应中的图片url下载到cache/images -> 主预览显示 + 入历史记录
        private void TryHandleZImageOutput(DataItems.ResponseData resp)
        {
            // Returns silently when there is no URL. Otherwise the image is downloaded, copied,
            // shown and recorded as in the Banana Pro flow. The model name is taken from the
            // current mode when the download completes. Exceptions while starting the download are
            // only traced.
            try
            {
                string outputUrl = ExtractOutputUrl(resp);
                if (string.IsNullOrWhiteSpace(outputUrl))
                {
                    //未返回可用的图片地址
                    return;
                }

                string appDir = SysUtils.GetAppRootPath();
                string imgDownDir = System.IO.Path.Combine(appDir, "cache", "images");
                FileUtils.CreateDirectory(imgDownDir, false);
                string localFilePath = System.IO.Path.Combine(imgDownDir, ComUtils.GenRandNumString(16) + ".jpg");

                text2ImageAPI.DownloadImg(outputUrl, localFilePath, (HttpUtils.ResponseEvent)((downloadResp) =>
                {
                    SysUtils.RunOnMain(() =>
                    {
                        if (downloadResp.IsError(null))
                        {
                            MessageBoxUtils.Error(downloadResp.GetErrorInfo(), null);
                            return;
                        }

                        //历史记录路径(复制失败时使用cache文件)
                        string savedPath = System.IO.Path.Combine(
                            Config.get().SaveImgPath,
                            $"{DateTime.Now:yyyyMMdd_HHmmssfff}_{ComUtils.GenRandNumString(6)}.jpg");
                        try
                        {
                            FileUtils.CreateDirectory(savedPath, true);
                            System.IO.File.Copy(localFilePath, savedPath, true);
                        }
                        catch (Exception copyEx)
                        {
                            Trace.WriteLine("copy to history failed: " + copyEx.Message);
                            savedPath = localFilePath; //兜底: 直接用cache文件
                        }

                        SetPreviewImageFromPath(savedPath);
                        mainWindow?.M_SaveImages?.AddImageItem(savedPath);

                        // 异步存储历史记录
                        string prompt = TB_PosText?.Text ?? "";
                        string modelName = selectedModelType.Equals(ModelTypeWan) ? "Wan-image" : "Z-image-turbo";
                        _ = System.Threading.Tasks.Task.Run(() => RenderHistoryStore.AddHistory(savedPath, prompt, modelName));
                    });
                }));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("TryHandleZImageOutput error: " + ex.Message);
            }
        }

        //响应出错时返回true并输出错误信息
        private bool IsRespErrorSafe(DataItems.ResponseData resp, out string err)
        {
            // A null response, a response IsError flags, or an exception during the check all
            // return true. The message is the first non-blank of msg, ErrorInfo, the raw body, and
            // a localized generic text.
            err = string.Empty;
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            try
            {
                if (resp == null)
                {
                    err = isEnglish ? "Response is empty" : "响应为空";
                    return true;
                }

                if (resp.IsError(null))
                {
                    try
                    {
                        if (resp.IsPathExists("msg"))
                        {
                            err = resp.GetString("msg");
                        }
                        else if (!string.IsNullOrWhiteSpace(resp.ErrorInfo))
                        {
                            err = resp.ErrorInfo;
                        }
                    }
                    catch { }
                    if (string.IsNullOrWhiteSpace(err))
                    {
                        err = resp.RawData;
                    }
                    if (string.IsNullOrWhiteSpace(err))
                    {
                        err = isEnglish ? "Submit failed" : "提交失败";
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return true;
            }
        }

        #endregion

        #region 全局超时保护
        
        /*
         * 启动进度计时器，计时器的功能分为两种
         * param含键1或为null: 进度单调自增(最多到95)
         * param含键0: 按其值作为总步数模拟进度
         */
        //全局超时时间 (秒)
        private const int GLOBAL_TIMEOUT_SECONDS = 300;  // 5分钟

        /// <summary>
        /// The timer is built once with a single Tick handler. Each call resets the start time and
        /// picks the mode from param: key 1 or no dictionary gives linear mode, and key 0 gives
        /// step mode with its value as the total number of steps. A dictionary with neither key
        /// keeps the previous mode. The call then shows the processing overlay, zeroes the counters
        /// and restarts the 1 second timer.
        /// </summary>
        private void startProgressTimer(Dictionary<int, object> param = null)
        {
            if (progressTimer == null)
            {
                progressTimer = new System.Windows.Threading.DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromMilliseconds(1000);
                progressTimer.Tick += (object ss, EventArgs ee) =>
                {
                    // 超时检查
                    if ((DateTime.Now - taskStartTime).TotalSeconds > GLOBAL_TIMEOUT_SECONDS)
                    {
                        // Once 300 seconds have passed since taskStartTime, the job is
                        // force-reset, whichever mode is running.
                        Trace.WriteLine("⚠️ WindowRender: 任务超时，自动重置状态");
                        bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                        ResetGenerationState(isEnglish ? "Task timeout, auto cancelled" : "任务超时，已自动取消");
                        return;
                    }
                    if (sim_progress_action == 1)
                    {
                        //simulate progress running in 0-95
                        this.progress++;
                        // Example: after 94 ticks the bar shows 94; from tick 95 on the counter
                        // keeps rising but the bar stays put until the job ends.
                        if (this.progress < 95)
                        {
                            SysUtils.RunOnMain(() =>
                            {
                                PB_Status.Progress = this.progress;
                            });
                        }
                    }
                    else if (sim_progress_action == 0)
                    {
                        //caculate the progress
                        sim_progress_sim_cur = sim_progress_sim_cur + 0.005;
                        // Example with 4 steps: 1 finished step and a drift of 0.01 give (0.25 +
                        // 0.01) x 100 = 26. Above 95 with steps left, the value is held at 95 and
                        // the drift pulled back to match, e.g. to 0.70 at 1 step of 4. With all
                        // steps done the value passes 100, is clamped, and ends the job.
                        double progress = ((double)sim_progress_step_cur / (double)sim_progress_step + sim_progress_sim_cur) * 100;
                        if (progress > 95 && sim_progress_step_cur < sim_progress_step)
                        {
                            progress = 95;
                            sim_progress_sim_cur = 0.95 - (double)sim_progress_step_cur / (double)sim_progress_step;
                        }

                        if (progress > 100)
                        {
                            progress = 100;
                        }
                        curProgress = progress;
                        SysUtils.RunOnMain(() =>
                        {
                            PB_Status.Progress = progress;
                            Trace.WriteLine("进度值:" + progress.ToString("F1"));

                            // 任务真正完成的判断：进度达到100%
                            if (progress >= 100)
                            {
                                stopSimGening();
                                update_Btn_Run_Status(false);
                                // 延迟1.5秒后隐藏进度条，让用户看到完成状态
                                System.Threading.Tasks.Task.Run(() =>
                                {
                                    System.Threading.Thread.Sleep(1500);
                                    SysUtils.RunOnMain(() =>
                                    {
                                        G_Processing.Visibility = Visibility.Collapsed;
                                    });
                                });
                            }
                        });
                    }
                };
            }
            if (progressTimer.IsEnabled) progressTimer.Stop();
            // 记录任务开始时间
            taskStartTime = DateTime.Now;
            if (param != null)
            {
                if (param.ContainsKey(1))
                {
                    sim_progress_action = 1;  //from param
                }
                else if (param.ContainsKey(0))
                {
                    sim_progress_action = 0;  //from sim progress
                    // The value is parsed through its string form, so 4 and "4" both work;
                    // sim_progress_action is 0 here, so this reads key 0.
                    sim_progress_step = int.Parse(param[sim_progress_action].ToString());
                    sim_progress_step_cur = 0;
                    sim_progress_sim_cur = 0;
                }
            }
            else
            {
                sim_progress_action = 1;
            }

            G_Processing.Visibility = Visibility.Visible;
            progress = 0;
            sim_progress_sim_cur = 0;

            progressTimer.Start();
        }

        public void startSimGening(Dictionary<int, object> param = null)
        {
            startProgressTimer(param);
        }

        public void stopSimGening()
        {
            // Stops the timer and shows a full bar; the processing overlay is left as it is.
            progressTimer.Stop();
            PB_Status.Progress = 100;
        }

        /// <summary>
        /// 强制重置生成状态(用于超时或异常情况)
        /// </summary>
        public void ResetGenerationState(string message = "")
        {
            // Posts its work to the UI thread, so any thread can call it. It stops the timer,
            // zeroes the bar and the counters, hides the overlay, restores the generate button and
            // shows message if one is given.
            SysUtils.RunOnMain(() =>
            {
                try
                {
                    // 停止进度计时器
                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }

                    // 重置进度条
                    PB_Status.Progress = 0;

                    // 重置进度状态
                    progress = 0;
                    sim_progress_step_cur = 0;
                    sim_progress_sim_cur = 0;
                    curProgress = 0;

                    // 隐藏处理中界面
                    G_Processing.Visibility = Visibility.Collapsed;

                    // 重置按钮状态
                    update_Btn_Run_Status(false);

                    // 显示提示消息(如果有)
                    if (!string.IsNullOrEmpty(message))
                    {
                        MessageBoxUtils.Info(message, null);
                    }

                    Trace.WriteLine("✓ WindowRender: 生成状态已重置");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"⚠️ WindowRender: 重置生成状态时出错: {ex.Message}");
                }
            });
        }
        
        #endregion


        //切换 云图片预览列表/大图 相关布局
        public void switchImgPreviewLayout(string layout)
        {
            // default hides the carousel and shows the large preview. cloud marks the cloud layout
            // active and shows the placeholder when there are no cloud images, otherwise it hands
            // over to UpdateCloudCarouselState. Other strings do nothing.
            if (layout.Equals("default"))
            {
                isCloudLayoutActive = false;
                C_CloudImages.Visibility = Visibility.Collapsed;
                B_ImgPreviewArea.Visibility = Visibility.Visible;
                EnsurePreviewImageVisible();
            }
            else if (layout.Equals("cloud"))
            {
                isCloudLayoutActive = true;
                //云端生成图片集合为空时, 默认显示大图(不显示预览列表)
                if (CloudGenImages == null || CloudGenImages.Count == 0)
                {
                    C_CloudImages.Visibility = Visibility.Collapsed;
                    B_ImgPreviewArea.Visibility = Visibility.Visible;
                    TrySetDefaultPreviewImage();
                    return;
                }
                UpdateCloudCarouselState();
            }
        }

        private void TrySetDefaultPreviewImage()
        {
            // Loads boot_bg2 from the application resources into the preview and keeps that
            // instance, so later code can tell the placeholder from a real result by reference.
            // Lookup failures are swallowed.
            try
            {
                var defaultImgRes = Application.Current.TryFindResource("boot_bg2");
                if (defaultImgRes is ImageSource imageSource && Img_CapImgPreview != null)
                {
                    Img_CapImgPreview.Source = imageSource;
                    defaultPlaceholderImage = imageSource;
                }
            }
            catch
            {
            }
        }

        private void EnsurePreviewImageVisible()
        {
            // Only an empty preview gets the placeholder; an existing image is never replaced.
            if (Img_CapImgPreview == null)
            {
                return;
            }

            if (Img_CapImgPreview.Source != null)
            {
                return;
            }

            TrySetDefaultPreviewImage();
        }


        private void RestoreCloudPreviewLayoutAfterFullScreen()
        {
            // Outside the cloud layout this only makes sure something is shown. Inside it, the
            // carousel stays collapsed: with cloud images the newest replaces an empty or
            // placeholder preview, and otherwise the placeholder is shown.
            if (!isCloudLayoutActive)
            {
                EnsurePreviewImageVisible();
                return;
            }

            if (CloudGenImages != null && CloudGenImages.Count > 0)
            {
                C_CloudImages.Visibility = Visibility.Collapsed;
                B_ImgPreviewArea.Visibility = Visibility.Visible;

                if (Img_CapImgPreview.Source == null || Img_CapImgPreview.Source == defaultPlaceholderImage)
                {
                    string lastImg = CloudGenImages.LastOrDefault();
                    if (!string.IsNullOrEmpty(lastImg))
                    {
                        Img_CapImgPreview.Source = ImageUtils.getImageSource(lastImg);
                    }
                }
            }
            else
            {
                C_CloudImages.Visibility = Visibility.Collapsed;
                B_ImgPreviewArea.Visibility = Visibility.Visible;
                EnsurePreviewImageVisible();
            }
        }

        public void triggerMainWindowExpendIcon()
        {
        }
    }
}
