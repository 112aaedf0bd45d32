/*
 * Drives one cloud image-generation panel. It collects a base (constraint) image, an optional
 * reference image, a room type, a style and a prompt, then sends them to one of two backends
 * depending on the selected example. The MaoPi and EmptyRoomNSoftDesign examples go through
 * HouseRenewAPI, with one prediction request, one query and one download, all handled in chained
 * callbacks. Every other example goes through RunpodAPI: each submission puts a task on a shared
 * queue, and a background thread polls that queue until each task completes, fails or runs out of
 * retries. Both paths update the parent WR_CloudService's isGening flag, progress bar and image
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_CST_RSD_EmptyRoomNSoftDesign.xaml 的交互逻辑
    /// </summary>
    public partial class WR_CST_RSD_EmptyRoomNSoftDesign : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Background poller created once by initQueue; it runs until Dispose clears
        /// taskQueueWorking.
        /// </summary>
        private Thread taskQueueThread = null;
        private WR_CloudService wr_CloudService = null;
        private bool enablePrompt = false;
        private string renderConfig = "";
        private RunpodAPI runpodAPI;
        private HouseRenewAPI houseRenewAPI;
        private int requeueCountCur = 0;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private ObservableCollection<CloudConstraintTypeItem> cloudConstraintTypeItems = new ObservableCollection<CloudConstraintTypeItem>();
        /// <summary>
        /// The setter raises PropertyChanged only when a different collection instance is assigned,
        /// so replacing the whole collection (as RefreshLanguage does) rebinds the UI, while
        /// Clear/Add on the same instance relies on ObservableCollection's own notifications.
        /// </summary>
        public ObservableCollection<CloudConstraintTypeItem> CloudConstraintTypeItems
        {
            get => cloudConstraintTypeItems;
            set
            {
                if (cloudConstraintTypeItems != value)
                {
                    cloudConstraintTypeItems = value;
                    OnPropertyChanged(nameof(CloudConstraintTypeItems));
                }
            }
        }

        private ObservableCollection<EmptyRoomTypeItem> emptyRoomTypeItems = new ObservableCollection<EmptyRoomTypeItem>();
        public ObservableCollection<EmptyRoomTypeItem> EmptyRoomTypeItems
        {
            get => emptyRoomTypeItems;
            set
            {
                if (emptyRoomTypeItems != value)
                {
                    emptyRoomTypeItems = value;
                    OnPropertyChanged(nameof(EmptyRoomTypeItems));
                }
            }
        }

        private ObservableCollection<EmptyRoomStyleItem> emptyRoomStyleItems = new ObservableCollection<EmptyRoomStyleItem>();
        public ObservableCollection<EmptyRoomStyleItem> EmptyRoomStyleItems
        {
            get => emptyRoomStyleItems;
            set
            {
                if (emptyRoomStyleItems != value)
                {
                    emptyRoomStyleItems = value;
                    OnPropertyChanged(nameof(EmptyRoomStyleItems));
                }
            }
        }

        /// <summary>
        /// Runpod tasks waiting to be polled. It is filled by doGenRunpod's submit callbacks and by
        /// requeues inside the poller's own callbacks, and drained by the poller thread; every
        /// Enqueue/Dequeue takes a lock on the queue itself.
        /// </summary>
        Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        /// <summary>
        /// Loop condition for the poller thread; once false the thread leaves its loop at the next
        /// check.
        /// </summary>
        bool taskQueueWorking = true;
        /// <summary>
        /// Lets doInit run its setup only on the first call, which keeps initQueue from starting
        /// the thread twice.
        /// </summary>
        bool isFirstInit = true;
        /// <summary>
        /// Paths of the chosen base and reference images. An empty string means none is chosen, and
        /// the generation methods check both with File.Exists before use.
        /// </summary>
        string constraint_image = "";
        string ref_image = "";
        private EmptyRoomTypeItem curEmptyRoomTypeItem;
        private EmptyRoomStyleItem curEmptyRoomStyleItem;
        /// <summary>
        /// genNums is how many Runpod images one run asks for (starts at 1). curGenNums counts
        /// images still outstanding: doGen resets it to genNums, and each success or final failure
        /// decrements it, and isGening is cleared once it reaches 0.
        /// </summary>
        private int genNums = 1, curGenNums = 1;
        /// <summary>
        /// Id returned by the HouseRenew prediction call; queryMaoPiTask polls with it.
        /// </summary>
        private string currentMaoPiTaskId = "";
        private int requeueCount = 3;

        /// <summary>
        /// Localization keys whose translated strings become the combo items; the order here fixes
        /// each item's index, which RefreshLanguage uses to keep the selection across a language
        /// change.
        /// </summary>
        private static readonly string[] EmptyRoomTypeKeys = new[]
        {
            "Room_LivingRoom",
            "Room_Bedroom",
            "Room_DiningRoom",
            "Room_Study",
            "Room_ChildrenRoom",
            "Room_Kitchen",
            "Room_Bathroom"
        };

        private static readonly string[] EmptyRoomStyleKeys = new[]
        {
            "Style_Nordic",
            "Style_ModernMinimalist",
            "Style_JapaneseWabiSabi",
            "Style_AmericanCountry",
            "Style_FrenchVintage",
            "Style_Industrial",
            "Style_NewChinese",
            "Style_Cream",
            "Style_LightLuxury"
        };

        /// <summary>
        /// These are evaluated on every read, so after a language switch they return text in the
        /// new language without any cache to reset.
        /// </summary>
        private string MaoPiDefaultPrompt => LanguageManager.GetString("Cloud_RenovationPromptHint");
        private string MaoPiUploadBadgeText => LanguageManager.GetString("Cloud_UploadOldRoomPhoto");
        private string EmptyRoomUploadBadgeText => LanguageManager.GetString("Cloud_EmptyRoomPhoto");
        private string TiKuaiUploadBadgeText => LanguageManager.GetString("Cloud_3DBlockScreenshot");

        public WR_CST_RSD_EmptyRoomNSoftDesign()
        {
            InitializeComponent();
            // The control is its own binding source, so the XAML binds directly to the public
            // collection properties above.
            this.DataContext = this;
        }

        /// <summary>
        /// Only the first call has any effect; later calls return at once, even if they pass a
        /// different service.
        /// </summary>
        public void doInit(WR_CloudService wr_CloudService)
        {
            if (!isFirstInit)
                return;
            isFirstInit = false;
            this.wr_CloudService = wr_CloudService;

            // The thread is started before runpodAPI is assigned, but it only touches runpodAPI
            // after a task is enqueued, which cannot happen until a generation starts after doInit
            // finishes.
            initQueue();
            runpodAPI = new RunpodAPI();
            houseRenewAPI = new HouseRenewAPI();
            initEmptyRoomTypes();
            initEmptyRoomStyles();
        }


        /// <summary>
        /// Builds and starts the Runpod polling thread. Each pass takes one task, asks the server
        /// for its status, and decides in the callback whether to requeue it, report failure, or
        /// download the result. A Thread can be started only once, so this must run only once; the
        /// isFirstInit guard in doInit provides that.
        /// </summary>
        private void initQueue()
        {
            if (taskQueueThread == null)
            {
                taskQueueThread = new Thread(() =>
                {
                    while (taskQueueWorking)
                    {
                        // The count is read without the lock; the Dequeue itself is locked against
                        // the callbacks that Enqueue.
                        if (taskQueue.Count > 0)
                        {
                            TaskQueueData task_id;
                            lock (taskQueue)
                                task_id = taskQueue.Dequeue();
                            // The status check is asynchronous, so the loop moves straight on to
                            // the next task. A task still running is put back at the tail, so
                            // several tasks are polled in turn.
                            runpodAPI.comfy_query(task_id, new ResponseEvent((resp) =>
                            {
                                // A response counts as successful only if it has no transport
                                // error and its "code" is 0; all other responses go to the retry
                                // branch below.
                                if (!resp.IsError((resp2) => resp2.GetInt("code") == 0))
                                {
                                    string status = resp.GetString("status");
                                    // Any "error" field overrides the reported status, so a
                                    // response with an error is always handled as a failure.
                                    if (resp.IsPathExists("error"))
                                        status = "FAILED";
                                    // Still pending: put the same task back so a later pass polls
                                    // it again.
                                    if (status.Equals("IN_PROGRESS") || status.Equals("IN_QUEUE"))
                                    {
                                        lock (taskQueue)
                                            taskQueue.Enqueue(task_id);
                                        return;
                                    }
                                    else if (status.Equals("FAILED") || status.Equals("TIMED_OUT"))
                                    {
                                        // A terminal failure still advances the progress bar,
                                        // shows the server's output.message (or the raw "error"
                                        // text when that is empty), and counts one image as
                                        // finished.
                                        wr_CloudService.incParentSimProgressVal();
                                        string msg = resp.GetString("output.message");
                                        msg = msg.Length == 0 ? resp.GetString("error") : msg;
                                        MessageBoxUtils.Error(msg);
                                        // Interlocked because success, failure and retry callbacks
                                        // may run on different threads; whichever callback brings
                                        // the count to 0 or below ends the run.
                                        if (Interlocked.Decrement(ref curGenNums) <= 0)
                                        {
                                            wr_CloudService.isGening = false;
                                        }
                                        return;
                                    }
                                    else if (status.Equals("COMPLETED"))
                                    {
                                        wr_CloudService.incParentSimProgressVal();
                                        JArray images = resp.GetArray("output.images");
                                        // COMPLETED with no images is reported as a busy server
                                        // and counted as a finished image, so the run can still
                                        // end.
                                        if (images == null || images.Count == 0)
                                        {
                                            MessageBoxUtils.Error(LanguageManager.GetString("Cloud_ServerBusy"));
                                            if (Interlocked.Decrement(ref curGenNums) <= 0)
                                                wr_CloudService.isGening = false;
                                            return;
                                        }

                                        // Only the first image is used; its "image" field holds
                                        // base64 data, which doDownImage passes on to downloadImg
                                        // as the source.
                                        JObject image = (JObject)images[0];
                                        string base64 = image["image"].ToString();
                                        string filename = image["filename"].ToString();

                                        // Results go under the app's cache\images folder, named
                                        // with a 16-character string from GenRandNumString plus
                                        // .png, which makes clashes between runs unlikely.
                                        string imgpath = SysUtils.GetAppRootPath() + "cache\\images";
                                        FileUtils.CreateDirectory(imgpath);
                                        imgpath = imgpath + "\\" + ComUtils.GenRandNumString(16) + ".png";
                                        doDownImage(task_id, base64, imgpath);
                                    }
                                }
                                else
                                {
                                    // An error response is retried up to redownCount (3) times per
                                    // task, tracked in the task's own requeue_count.
                                    if (task_id.requeue_count < redownCount)
                                    {
                                        task_id.requeue_count++;

                                        // The simulated progress is pulled back by step × elapsed
                                        // seconds × 0.002. For example, with step 0.5 and 20 s
                                        // since the task started: 0.5 × 20 = 10, and 10 × 0.002 =
                                        // 0.02 is subtracted. The start time is then reset so the
                                        // next retry measures from now.
                                        double s = (DateTime.Now - task_id.taskStartTime).TotalSeconds;
                                        double uvalue = wr_CloudService.windowRender.sim_progress_step_cur * s;

                                        wr_CloudService.windowRender.sim_progress_sim_cur -= uvalue * 0.002;
                                        task_id.taskStartTime = DateTime.Now;
                                        lock (taskQueue)
                                            taskQueue.Enqueue(task_id);

                                        MessageBoxUtils.Error(LanguageManager.GetString("Cloud_ErrorRequeue"));
                                        return;
                                    }
                                    // Retries used up: count this image as finished and advance
                                    // the progress so the run can complete.
                                    if (Interlocked.Decrement(ref curGenNums) <= 0)
                                        wr_CloudService.isGening = false;
                                    wr_CloudService.incParentSimProgressVal();
                                }

                            }));
                        }
                        else
                        {
                            // When the queue is empty, wait 500 ms before checking again.
                            Thread.Sleep(500);
                        }
                    }
                });
            }
            taskQueueThread.Start();
        }

        /// <summary>
        /// Shared retry limit: it caps both status-error requeues in the poller and download
        /// retries in doDownImage.
        /// </summary>
        int redownCount = 3;
        /// <summary>
        /// Saves one Runpod result to file_path and shows it. On failure it calls itself again, up
        /// to redownCount times, counted in the task's redown_count. After the last failed attempt,
        /// the image is counted as finished without being added.
        /// </summary>
        void doDownImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            runpodAPI.downloadImg(img_url, file_path, new ResponseEvent((resp2) =>
            {
                if (!resp2.IsError())
                {
                    // UI objects and CloudGenImages are changed only on the main thread.
                    SysUtils.RunOnMain(() =>
                    {
                        wr_CloudService.windowRender.SetPreviewImageFromPath(file_path);
                        wr_CloudService.windowRender.doSaveImage(false);

                        // Interlocked is used because other callbacks on other threads also
                        // decrement curGenNums.
                        Interlocked.Decrement(ref curGenNums);

                        // If the list holds only the boot_bg2 placeholder bitmap, it is removed
                        // first, so real results replace it instead of sitting next to it.
                        if (wr_CloudService.windowRender.CloudGenImages.Count == 1 && wr_CloudService.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                        {
                            wr_CloudService.windowRender.CloudGenImages.Clear();
                        }
                        wr_CloudService.windowRender.CloudGenImages.Add(file_path);
                        // Read after the decrement above, so the last image to arrive is the one
                        // that clears isGening.
                        if (curGenNums <= 0)
                        {
                            wr_CloudService.isGening = false;
                        }
                    });
                }
                else
                {
                    // Each retry shows a message and issues the same download again with the same
                    // arguments and target path.
                    if (taskQueueData.redown_count < redownCount)
                    {
                        taskQueueData.redown_count++;
                        MessageBoxUtils.Error(LanguageManager.GetString("Cloud_DownloadRetrying"));
                        doDownImage(taskQueueData, img_url, file_path);
                        return;
                    }

                    Interlocked.Decrement(ref curGenNums);
                    if (curGenNums <= 0)
                    {
                        wr_CloudService.isGening = false;
                    }
                    // The run button stays in its busy state while other images are still
                    // outstanding.
                    wr_CloudService.windowRender.update_Btn_Run_Status(curGenNums > 0, "");
                }
            }));
        }


        /// <summary>
        /// Brings the prompt state, both previews and the TiKuai-specific reference toggle in line
        /// with the current fields each time the control is loaded.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            chkEnablePrompt();
            showUploadPreview();
            showRefImgPreview();
            ResetTiKuaiRefToggleIfNeeded();
        }

        /// <summary>
        /// Outside MaoPi, prompt input is on only when the prompt toggle is checked and the
        /// reference-image toggle is not; a checked reference image always turns the prompt off.
        /// MaoPi always applies its own fixed prompt state.
        /// </summary>
        void chkEnablePrompt()
        {
            if (IsCurMaoPi())
            {
                EnsureMaoPiPromptState();
                return;
            }

            if (TOB_EnablePrompt.IsChecked.Value)
            {
                if (TOB_EnableRefImage.IsChecked.Value)
                {
                    EnablePrompt(false);
                }
                else
                {
                    EnablePrompt(true);
                }
            }
            else
            {
                EnablePrompt(false);
            }
        }

        /// <summary>
        /// 初始化空间类型
        /// </summary>
        private void initEmptyRoomTypes()
        {
            // Clears and refills the same collection instance and selects the first entry, keeping
            // curEmptyRoomTypeItem in step with the combo box.
            EmptyRoomTypeItems.Clear();
            foreach (var key in EmptyRoomTypeKeys)
            {
                var item = new EmptyRoomTypeItem();
                item.Title = LanguageManager.GetString(key);
                EmptyRoomTypeItems.Add(item);
            }
            // Title is the translated text, and doGenRunpod and doGenMaoPi send Title to the
            // server, so requests carry the name in the current UI language.
            CB_RoomType.SelectedIndex = 0;
            curEmptyRoomTypeItem = EmptyRoomTypeItems[0];
        }

        /// <summary>
        /// 初始化设计风格
        /// </summary>
        private void initEmptyRoomStyles()
        {
            EmptyRoomStyleItems.Clear();
            foreach (var key in EmptyRoomStyleKeys)
            {
                var item = new EmptyRoomStyleItem();
                item.Title = LanguageManager.GetString(key);
                EmptyRoomStyleItems.Add(item);
            }
            CB_RoomStyle.SelectedIndex = 0;
            curEmptyRoomStyleItem = EmptyRoomStyleItems[0];
        }

        public void Dispose()
        {
            taskQueueWorking = false;
        }

        /// <summary>
        /// Rebuilds both lists in the new language and keeps the same entries selected by index,
        /// since both lists follow the fixed key order. It then refreshes the upload badge and, for
        /// MaoPi, the cost label.
        /// </summary>
        public void RefreshLanguage()
        {
            // Indices are captured before the collections are swapped, because replacing a combo
            // box's items can change its selection.
            int previousTypeIndex = CB_RoomType != null ? CB_RoomType.SelectedIndex : -1;
            int previousStyleIndex = CB_RoomStyle != null ? CB_RoomStyle.SelectedIndex : -1;

            var newTypeItems = new ObservableCollection<EmptyRoomTypeItem>();
            foreach (var key in EmptyRoomTypeKeys)
            {
                newTypeItems.Add(new EmptyRoomTypeItem { Title = LanguageManager.GetString(key) });
            }
            // Assigning a new instance goes through the property setter, which raises
            // PropertyChanged so the bound combo box gets the new titles.
            EmptyRoomTypeItems = newTypeItems;

            var newStyleItems = new ObservableCollection<EmptyRoomStyleItem>();
            foreach (var key in EmptyRoomStyleKeys)
            {
                newStyleItems.Add(new EmptyRoomStyleItem { Title = LanguageManager.GetString(key) });
            }
            EmptyRoomStyleItems = newStyleItems;

            // Restores the earlier index only when it still fits, and sets the cached current item
            // directly rather than waiting on SelectionChanged. An out-of-range or -1 index falls
            // back to the first item.
            if (previousTypeIndex >= 0 && previousTypeIndex < EmptyRoomTypeItems.Count)
            {
                if (CB_RoomType != null && CB_RoomType.SelectedIndex != previousTypeIndex)
                {
                    CB_RoomType.SelectedIndex = previousTypeIndex;
                }
                curEmptyRoomTypeItem = EmptyRoomTypeItems[previousTypeIndex];
            }
            else if (EmptyRoomTypeItems.Count > 0)
            {
                curEmptyRoomTypeItem = EmptyRoomTypeItems[0];
            }

            if (previousStyleIndex >= 0 && previousStyleIndex < EmptyRoomStyleItems.Count)
            {
                if (CB_RoomStyle != null && CB_RoomStyle.SelectedIndex != previousStyleIndex)
                {
                    CB_RoomStyle.SelectedIndex = previousStyleIndex;
                }
                curEmptyRoomStyleItem = EmptyRoomStyleItems[previousStyleIndex];
            }
            else if (EmptyRoomStyleItems.Count > 0)
            {
                curEmptyRoomStyleItem = EmptyRoomStyleItems[0];
            }

            // UpdateUploadBadgeText gives TiKuai priority over the MaoPi flag passed in.
            UpdateUploadBadgeText(IsCurMaoPi());
            if (IsCurMaoPi())
            {
                UpdateMaoPiScoreDisplay();
            }
        }

        /// <summary>
        /// Hiding always collapses the reference upload area. Showing it takes effect only while
        /// the reference toggle is checked, so an unchecked toggle keeps the area hidden.
        /// </summary>
        public void hideRefPreview(bool isHide)
        {
            if (isHide)
            {
                G_UploadRefImage.Visibility = Visibility.Collapsed;
            }
            else
            {
                // IsChecked is a nullable bool; .Value assumes the toggle has no indeterminate
                // state.
                if (TOB_EnableRefImage.IsChecked.Value)
                    G_UploadRefImage.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// False whenever the service or its current example isn't set yet, so it is safe to call
        /// before doInit.
        /// </summary>
        private bool IsCurMaoPi()
        {
            return wr_CloudService?.curCloudExampleItem != null && wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.MaoPi);
        }

        /// <summary>
        /// MaoPi uses a fixed layout: positive prompt enabled and filled with the localized
        /// renovation hint, negative prompt disabled.
        /// </summary>
        private void EnsureMaoPiPromptState()
        {
            if (!IsCurMaoPi()) return;
            wr_CloudService?.enablePromotInput(true, MaoPiDefaultPrompt, false);
            if (wr_CloudService?.windowRender?.TB_PosText != null)
                wr_CloudService.windowRender.TB_PosText.IsEnabled = true;
            if (wr_CloudService?.windowRender?.TB_NegText != null)
                wr_CloudService.windowRender.TB_NegText.IsEnabled = false;
        }

        /// <summary>
        /// The cost shown on the generate button falls back to 15 points. APICost.HouseRenewAPI
        /// replaces it only when it parses as a positive integer.
        /// </summary>
        private void UpdateMaoPiScoreDisplay()
        {
            int score = 15;
            // For example, "20" gives 20; "0", "-5", "abc" or an empty string all leave 15.
            if (!string.IsNullOrEmpty(APICost.HouseRenewAPI) && int.TryParse(APICost.HouseRenewAPI, out int v) && v > 0) score = v;
            if (wr_CloudService?.windowRender != null)
                wr_CloudService.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(score));
        }

        /// <summary>
        /// In MaoPi mode the room type, style and prompt blocks are collapsed. The furniture
        /// reference block is made visible in both modes.
        /// </summary>
        private void SetMaoPiLayout(bool isMaoPi)
        {
            if (G_RoomTypeBlock != null) G_RoomTypeBlock.Visibility = isMaoPi ? Visibility.Collapsed : Visibility.Visible;
            if (G_RoomStyleBlock != null) G_RoomStyleBlock.Visibility = isMaoPi ? Visibility.Collapsed : Visibility.Visible;
            if (G_PromptBlock != null) G_PromptBlock.Visibility = isMaoPi ? Visibility.Collapsed : Visibility.Visible;
            // Set to visible whatever isMaoPi is.
            if (G_FurnitureRefBlock != null) G_FurnitureRefBlock.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Badge text depends on the mode: TiKuai screenshot, MaoPi old-room photo, or empty-room
        /// photo otherwise; the badge is then made visible.
        /// </summary>
        private void UpdateUploadBadgeText(bool isMaoPi)
        {
            if (wr_CloudService?.curCloudExampleItem != null && wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.TiKuai))
                TB_UploadBadgeText.Text = TiKuaiUploadBadgeText;
            else
                TB_UploadBadgeText.Text = isMaoPi ? MaoPiUploadBadgeText : EmptyRoomUploadBadgeText;
            B_UploadBadge.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reconfigures the panel after the user picks a different example. Every control is first
        /// locked and the reference area hidden, then each mode re-enables what it uses. The
        /// non-MaoPi branches read curCloudExampleItem.Name, so a current example must be set.
        /// </summary>
        public void OnCloudExampleItem_MouseDownEvent()
        {
            // Starting from a locked state means no branch inherits control states from the
            // previous example.
            TOB_EnableRefImage.IsEnabled = false;
            wr_CloudService.windowRender.TB_PosText.IsEnabled = false;
            wr_CloudService.windowRender.TB_NegText.IsEnabled = false;
            hideRefPreview(true);

            bool isMaoPi = IsCurMaoPi();
            SetMaoPiLayout(isMaoPi);
            UpdateUploadBadgeText(isMaoPi);

            // MaoPi: the reference toggle is enabled but forced off; unchecking it runs the
            // Unchecked handler, which collapses the reference area and re-enables type/style.
            if (isMaoPi)
            {
                TOB_EnableRefImage.IsEnabled = true;
                // Only set when checked, so the Unchecked handler doesn't run without need.
                if (TOB_EnableRefImage.IsChecked.Value)
                    TOB_EnableRefImage.IsChecked = false;
                hideRefPreview(true);
                EnsureMaoPiPromptState();
                UpdateMaoPiScoreDisplay();
            }
            else if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.Render3DDetailed))
            {
                TOB_EnableRefImage.IsEnabled = false;
                // Render3DDetailed always uses a reference image: the toggle is forced on and
                // locked, and checking it runs the Checked handler (shows the area, disables
                // type/style), while prompt input is turned off.
                TOB_EnableRefImage.IsChecked = true;
                hideRefPreview(false);
                wr_CloudService.enablePromotInput(false, "");
            }
            else if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.TiKuai))
            {
                // TiKuai leaves the toggle usable but resets it to off with prompt input on.
                TOB_EnableRefImage.IsEnabled = true;
                ResetTiKuaiRefToggleIfNeeded();
            }
            else
            {
                // All other examples: toggle usable, prompt input on with empty hint, reference
                // area hidden whatever the toggle state.
                TOB_EnableRefImage.IsEnabled = true;
                wr_CloudService.enablePromotInput(true, "");
                hideRefPreview(true);
            }
        }

        /// <summary>
        /// Only acts when the current example is TiKuai. It turns the reference image off, enables
        /// the prompt and shows the screenshot badge; this runs both on load and on example switch.
        /// </summary>
        private void ResetTiKuaiRefToggleIfNeeded()
        {
            if (wr_CloudService?.curCloudExampleItem == null)
                return;
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.TiKuai))
            {
                // Setting IsChecked to false runs the Unchecked handler when the state actually
                // changes.
                TOB_EnableRefImage.IsChecked = false;
                hideRefPreview(true);
                wr_CloudService.enablePromotInput(true, "");
                TB_UploadBadgeText.Text = TiKuaiUploadBadgeText;
                B_UploadBadge.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Opens a picker limited to jpg/png/jpeg; on confirmation the chosen path becomes the base
        /// image and the preview is refreshed.
        /// </summary>
        private void Btn_Select_Constraint_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    // Only a successful selection replaces the path; cancelling keeps the previous
                    // image.
                    constraint_image = img_path;
                    showUploadPreview();
                    Task.Run(() =>
                    {
                        Thread.Sleep(100);
                        SysUtils.RunOnMain(() =>
                        {
                            double h = Img_UploadConstraintPreview.ActualWidth;
                            double w = Img_UploadConstraintPreview.ActualHeight;
                        });
                    });
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Clicking the preview itself lets the user swap the base image with the same picker.
        /// </summary>
        private void Img_UploadConstraintPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    constraint_image = img_path;
                    showUploadPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Clicking the reference preview swaps the reference image the same way.
        /// </summary>
        private void Img_UploadRefImgPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    ref_image = img_path;
                    showRefImgPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Btn_Select_RefImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    ref_image = img_path;
                    showRefImgPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// The image is taken as soon as files are dragged over the area, before any drop.
        /// </summary>
        private void G_UploadRefImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dragged path is used, with no extension check; a non-image path
                // fails later, when it is loaded for the preview or resized.
                ref_image = files[0];
                showRefImgPreview();
            }
        }


        /// <summary>
        /// Same drag-over handling for the base image area.
        /// </summary>
        private void G_UploadConstraintImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                constraint_image = files[0];
                showUploadPreview();
            }
        }


        /// <summary>
        /// Entry point for a generation run; returns whether a request was actually sent. The
        /// isGening state from before the call is restored on each early exit, so a rejected run
        /// neither starts nor ends a run already in progress.
        /// </summary>
        public bool doGen(Action action = null)
        {
            // While a run is in progress, a new call keeps the current images and outstanding
            // count rather than resetting them.
            bool wasGening = wr_CloudService.isGening;
            if (!wr_CloudService.isGening)
            {
                // Fresh run: the outstanding count becomes genNums, the old results are cleared
                // and the preview layout reset.
                curGenNums = genNums;
                wr_CloudService.windowRender.CloudGenImages.Clear();
                wr_CloudService.windowRender.switchImgPreviewLayout("default");
            }
            // sim_progress_step is set and isGening raised before validation; the early returns
            // below put isGening back.
            wr_CloudService.windowRender.sim_progress_step = genNums;
            wr_CloudService.isGening = true;
            wr_CloudService.genCallback = action;

            // The Pub example isn't generated here; the user gets an info message instead.
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.Pub))
            {
                MessageBoxUtils.Info(LanguageManager.GetString("Cloud_StyleComingSoon"));
                wr_CloudService.isGening = wasGening;
                return false;
            }

            string curExampleName = wr_CloudService.curCloudExampleItem.Name;

            // 毛坯空房设计模式：走 HouseRenew 服务
            if (curExampleName.Equals(CloudExampleMaps.MaoPi) || curExampleName.Equals(CloudExampleMaps.EmptyRoomNSoftDesign))
            {
                // Both MaoPi and EmptyRoomNSoftDesign use HouseRenew; doGenMaoPi tells them apart
                // through the example_type parameter.
                bool maoPiStarted = doGenMaoPi(action);
                if (!maoPiStarted)
                    wr_CloudService.isGening = wasGening;
                return maoPiStarted;
            }

            // 其他模式：走正常的 Runpod 方式
            bool runpodStarted = doGenRunpod(action);
            // Everything else goes to Runpod; a validation failure there also restores the earlier
            // isGening value.
            if (!runpodStarted)
                wr_CloudService.isGening = wasGening;
            return runpodStarted;
        }

        /// <summary>
        /// Validates inputs, prepares resized and padded copies, then sends one HouseRenew
        /// prediction. It returns true once the request is sent; later results and errors arrive in
        /// callbacks that end in doDownMaoPiImage or handleMaoPiGenError.
        /// </summary>
        private bool doGenMaoPi(Action action = null)
        {
            // 底图处理
            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectOldRoomPhoto"));
                return false;
            }

            // Temporary uploads go to fixed names under cache, so each run overwrites the previous
            // run's files.
            string file_ext = ".jpg";
            string cacheDir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cacheDir);

            // 压缩后补边到标准比例
            string inputImagePath = cacheDir + "\\" + "temp_houserenew_input" + file_ext;
            // The base image is limited to 2048 px on its longest side here, twice the 1024 px
            // used for the reference image and the Runpod path.
            ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 2048, inputImagePath);
            // A null result (already close to a standard ratio, or padding failed) keeps the
            // resized image unpadded.
            string paddedPath = PadImageToStandardRatio(inputImagePath);
            if (!string.IsNullOrEmpty(paddedPath))
            {
                inputImagePath = paddedPath;
            }

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            Dictionary<string, object> files = new Dictionary<string, object>();
            files["input_image"] = inputImagePath;

            // 是否启用参考图
            bool enableRef = G_UploadRefImage.IsVisible || TOB_EnableRefImage.IsChecked.Value;
            // A reference image counts as on if its area is visible or the toggle is checked.
            parameters["enable_ref"] = enableRef ? "1" : "0";

            // 提示词
            string prompt = wr_CloudService.windowRender.TB_PosText.Text?.Trim() ?? "";
            // Without a reference image, a non-blank prompt is required; with one, an empty prompt
            // is allowed.
            if (!enableRef && string.IsNullOrWhiteSpace(prompt))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_EnterPrompt"));
                return false;
            }

            // 参考图处理
            if (enableRef)
            {
                if (!File.Exists(ref_image))
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectRefImage"));
                    return false;
                }
                string refImagePath = cacheDir + "\\" + "temp_houserenew_ref" + file_ext;
                // The reference image is limited to 1024 px on its longest side.
                ImageUtils.ResizeImageByMaxLenAndSave(ref_image, 1024, refImagePath);
                files["ref_image"] = refImagePath;
            }

            // _FILE_ holds the local paths to upload, kept apart from the plain text fields.
            parameters["_FILE_"] = files;
            parameters["prompt"] = prompt;
            // If no combo item is selected, the first localized room type and style are sent
            // instead.
            parameters["space_type"] = curEmptyRoomTypeItem?.Title ?? LanguageManager.GetString("Room_LivingRoom");
            parameters["design_style"] = curEmptyRoomStyleItem?.Title ?? LanguageManager.GetString("Style_Nordic");

            // 根据模式设置请求参数
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.EmptyRoomNSoftDesign))
            {
                // 毛坯空房新软装设计模式
                parameters["example_type"] = "EmptyRoomNSoftDesign";
            }
            else
            {
                // 毛坯原样渲染模式
                parameters["example_type"] = "HouseRenew";
            }

            // 回调
            Dictionary<int, object> parameters2 = new Dictionary<int, object>();
            // Starts the simulated progress and busy button before the request goes out; every
            // outcome path later resets the button and isGening.
            parameters2[0] = genNums;
            wr_CloudService.windowRender.update_Btn_Run_Status(true, "");
            wr_CloudService.windowRender.startSimGening(parameters2);
            wr_CloudService.startSimProgress();

            // 开始请求
            houseRenewAPI.resetQueryCount();
            // The query counter is reset before each new prediction.
            houseRenewAPI.predictions(parameters, new ResponseEvent((resp) =>
            {
                // Results are handled on the main thread because they update UI and shared state.
                SysUtils.RunOnMain(() =>
                {
                    if (!resp.IsError())
                    {
                        // The new task's id is read from msg.id; a success response without it is
                        // treated as an error.
                        string taskId = resp.GetString("msg.id");
                        if (!string.IsNullOrEmpty(taskId))
                        {
                            // Stored in a field so queryMaoPiTask can read it.
                            currentMaoPiTaskId = taskId;
                            wr_CloudService.windowRender.update_Btn_Run_Status(true, LanguageManager.GetString("Cloud_Generating"));
                            queryMaoPiTask();
                        }
                        else
                        {
                            handleMaoPiGenError(LanguageManager.GetString("Cloud_TaskIdFailed"));
                        }
                    }
                    else
                    {
                        string errorInfo = resp.GetErrorInfo();
                        handleMaoPiGenError(string.IsNullOrEmpty(errorInfo) ? LanguageManager.GetString("Cloud_TaskError") : errorInfo);
                    }
                });
            }));

            // True means the request was sent, not that generation succeeded.
            return true;
        }

        /// <summary>
        /// 毛坯空房专用：渲染前将图片按比例补丁到 1:1 / 3:2 / 2:3 标准比例（白色填充居中）
        /// </summary>
        private string PadImageToStandardRatio(string imagePath)
        {
            // Pads the image to the nearest of 1:1, 3:2 or 2:3 by centring it on a white canvas at
            // full resolution. Returns the padded file's path, or null when no padding is needed
            // or anything throws.
            try
            {
                using (System.Drawing.Image original = System.Drawing.Image.FromFile(imagePath))
                {
                    double w = original.Width;
                    double h = original.Height;
                    // Width over height; for example 1600×900 gives 1.778.
                    double actualRatio = w / h;

                    // 三个标准比例候选
                    double[] candidates = new double[] { 1.0, 3.0 / 2.0, 2.0 / 3.0 };
                    string[] labels = new[] { "1:1", "3:2", "2:3" };

                    // 找最接近的标准比例
                    double bestRatio = 1.0;
                    // Picks the candidate with the smallest absolute difference. For 1.778 the
                    // differences are 0.778 (1:1), 0.278 (3:2) and 1.111 (2:3), so 3:2 wins; on a
                    // tie the earlier candidate is kept because the comparison is strict.
                    double bestDiff = double.MaxValue;
                    for (int i = 0; i < candidates.Length; i++)
                    {
                        double diff = Math.Abs(actualRatio - candidates[i]);
                        // A ratio of 1.02 (for example 1020×1000) is within 0.02 of 1:1, under the
                        // 0.05 threshold, so the method returns null below.
                        if (diff < bestDiff)
                        {
                            bestDiff = diff;
                            bestRatio = candidates[i];
                        }
                    }

                    // 如果已经很接近某个标准比例（误差 < 0.05），不做补丁，直接返回 null（让调用方用原图）
                    if (bestDiff < 0.05)
                        return null;

                    // 计算补边后的目标画布尺寸（使用原始分辨率，补白边）
                    int newW, newH;
                    // A target wider than the image keeps the height and widens the canvas;
                    // otherwise it keeps the width and makes it taller. Either way one side is
                    // unchanged and the image is never scaled.
                    if (bestRatio > actualRatio)
                    {
                        // 目标更宽 → 在左右补白边
                        newH = (int)h;
                        // Casts truncate. In the 1600×900 case 3:2 is narrower, so the else branch
                        // gives 1600×(int)(1600/1.5)=1600×1066.
                        newW = (int)(h * bestRatio);
                    }
                    else
                    {
                        // 目标更高 → 在上下补白边
                        newW = (int)w;
                        newH = (int)(w / bestRatio);
                    }

                    // 居中放置原图
                    using (System.Drawing.Bitmap canvas = new System.Drawing.Bitmap(newW, newH))
                    {
                        using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(canvas))
                        {
                            g.Clear(System.Drawing.Color.White);
                            // Centring offsets: for 1600×900 on 1600×1066, x = 0 and y =
                            // (1066−900)/2 = 83; the extra odd pixel ends up at the bottom.
                            int x = (newW - (int)w) / 2;
                            int y = (newH - (int)h) / 2;
                            g.DrawImage(original, x, y, (int)w, (int)h);
                        }

                        // 保存到和原图同目录，后缀加 _padded
                        string padded = Path.ChangeExtension(imagePath, null) + "_padded.jpg";
                        // Written next to the input as <name>_padded.jpg (Path.ChangeExtension
                        // with null drops the extension), so it too is overwritten each run.
                        canvas.Save(padded, System.Drawing.Imaging.ImageFormat.Jpeg);
                        return padded;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is only traced; the caller goes on with the unpadded image.
                System.Diagnostics.Trace.WriteLine("PadImageToStandardRatio error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Makes one HouseRenew query for the current task and turns the answer into either a
        /// download or an error.
        /// </summary>
        private void queryMaoPiTask()
        {
            if (string.IsNullOrEmpty(currentMaoPiTaskId))
            {
                handleMaoPiGenError(LanguageManager.GetString("Cloud_TaskIdEmpty"));
                return;
            }

            // Callback work goes to the main thread for the same UI reasons as the prediction
            // callback.
            houseRenewAPI.query(currentMaoPiTaskId, new ResponseEvent((resp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    if (!resp.IsError())
                    {
                        // 优先从 output.images 数组获取图片URL
                        JArray images = resp.GetArray("output.images");
                        // The URL is taken from output.images[0].image first; an empty or missing
                        // entry falls through to the other fields.
                        if (images != null && images.Count > 0)
                        {
                            JObject image = (JObject)images[0];
                            string imgUrl = image["image"]?.ToString() ?? "";
                            if (!string.IsNullOrEmpty(imgUrl))
                            {
                                string imgpath = SysUtils.GetAppRootPath() + "cache\\images";
                                FileUtils.CreateDirectory(imgpath);
                                imgpath = imgpath + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                                doDownMaoPiImage(imgUrl, imgpath);
                                return;
                            }
                        }

                        // 其次尝试 upscaled_output
                        string oldImgUrl = resp.GetString("upscaled_output");
                        // Second source: a top-level upscaled_output URL.
                        if (!string.IsNullOrEmpty(oldImgUrl))
                        {
                            string imgpath = SysUtils.GetAppRootPath() + "cache\\images";
                            FileUtils.CreateDirectory(imgpath);
                            imgpath = imgpath + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                            doDownMaoPiImage(oldImgUrl, imgpath);
                        }
                        else if (resp.GetString("output.status") == "error")
                        {
                            // With no image and output.status "error", the server's output.message
                            // is shown, or a generic failure text when it is empty.
                            string errorMsg = resp.GetString("output.message");
                            handleMaoPiGenError(string.IsNullOrEmpty(errorMsg) ? LanguageManager.GetString("Cloud_GenerateFailed") : errorMsg);
                        }
                        else
                        {
                            // Success with neither an image nor an error status is also reported
                            // as an error, which ends the run.
                            handleMaoPiGenError(LanguageManager.GetString("Cloud_NoImageGenerated"));
                        }
                    }
                    else
                    {
                        string errorInfo = resp.GetErrorInfo();
                        handleMaoPiGenError(string.IsNullOrEmpty(errorInfo) ? LanguageManager.GetString("Cloud_TaskError") : errorInfo);
                    }
                });
            }));
        }

        /// <summary>
        /// Downloads the HouseRenew result into a random .jpg under cache\images and, on success,
        /// ends the run and invokes the caller's genCallback. A failed download is not retried; it
        /// goes straight to handleMaoPiGenError.
        /// </summary>
        private void doDownMaoPiImage(string img_url, string file_path)
        {
            houseRenewAPI.downloadImg(img_url, file_path, new ResponseEvent((resp2) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    if (!resp2.IsError())
                    {
                        // Removes the boot_bg2 placeholder before the real result is added, as
                        // doDownImage does.
                        if (wr_CloudService.windowRender.CloudGenImages.Count == 1 && wr_CloudService.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                        {
                            wr_CloudService.windowRender.CloudGenImages.Clear();
                        }
                        wr_CloudService.windowRender.SetPreviewImageFromPath(file_path);
                        wr_CloudService.windowRender.doSaveImage(false);
                        wr_CloudService.windowRender.CloudGenImages.Add(file_path);
                        // Advances progress, resets the button and clears isGening before the
                        // callback runs, so the callback sees the run as finished.
                        wr_CloudService.incParentSimProgressVal();
                        wr_CloudService.windowRender.update_Btn_Run_Status(false, "");
                        wr_CloudService.isGening = false;
                        wr_CloudService.genCallback?.Invoke();
                    }
                    else
                    {
                        handleMaoPiGenError(LanguageManager.GetString("Cloud_DownloadFailed"));
                    }
                });
            }));
        }

        /// <summary>
        /// Common end for every HouseRenew failure: advances progress, resets the run button,
        /// clears isGening, then shows the message when there is one.
        /// </summary>
        private void handleMaoPiGenError(string message)
        {
            wr_CloudService.incParentSimProgressVal();
            wr_CloudService.windowRender.update_Btn_Run_Status(false, "");
            wr_CloudService.isGening = false;
            if (!string.IsNullOrEmpty(message))
            {
                MessageBoxUtils.Error(message);
            }
        }

        /// <summary>
        /// Validates and resizes inputs, records a JSON copy of the request in renderConfig, and
        /// submits genNums Runpod jobs. Each accepted job goes onto taskQueue for the poller
        /// thread. Returns false only on validation errors.
        /// </summary>
        private bool doGenRunpod(Action action = null)
        {
            // 构建参数
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            Dictionary<string, object> files = new Dictionary<string, object>();

            // The example's name is passed on as example_type unchanged, unlike the HouseRenew
            // path, which maps it to fixed values.
            parameters["example_type"] = wr_CloudService.curCloudExampleItem.Name;

            // 底图处理
            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"));
                return false;
            }

            string file_ext = ".jpg";

            // 压缩
            string uploadImagePath = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(uploadImagePath);
            uploadImagePath = uploadImagePath + "\\" + "temp_dalrato_constraint_img" + file_ext;
            // The base image is limited to 1024 px and written to a fixed cache file, overwritten
            // each run.
            ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 1024, uploadImagePath);
            files["constraint_img"] = uploadImagePath;

            // Same rule as the HouseRenew path: a visible reference area or a checked toggle turns
            // the reference image on.
            bool enableRefImg = G_UploadRefImage.IsVisible || TOB_EnableRefImage.IsChecked.Value;
            parameters["enable_ref_image"] = enableRefImg ? "1" : "0";

            // Asks the server for an async job, so the response carries a task id for the poller
            // to query.
            parameters["async"] = "true";

            if (enableRefImg)
            {
                // 参考图处理
                if (!File.Exists(ref_image))
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectRefImage"));
                    return false;
                }
                string uploadRefImagePath = SysUtils.GetAppRootPath() + "cache";
                FileUtils.CreateDirectory(uploadRefImagePath);
                uploadRefImagePath = uploadRefImagePath + "\\" + "temp_dalrato_ref_img" + file_ext;
                // 压缩
                ImageUtils.ResizeImageByMaxLenAndSave(ref_image, 1024, uploadRefImagePath);
                files["ref_image"] = uploadRefImagePath;
            }

            parameters["_FILE_"] = files;

            // The selected items' titles are sent directly; room type and style must be selected
            // here.
            parameters["room_type"] = curEmptyRoomTypeItem.Title;
            parameters["room_style"] = curEmptyRoomStyleItem.Title;
            // The prompt is sent only when the prompt toggle is on; otherwise it is sent empty
            // with enable_prompt "0".
            parameters["prompt"] = enablePrompt ? wr_CloudService.windowRender.TB_PosText.Text : "";
            parameters["enable_prompt"] = enablePrompt ? "1" : "0";
            parameters["cloud_service_type"] = wr_CloudService.cloud_service_type;

            // Flattens parameters to JSON with every value turned into a string; the nested _FILE_
            // dictionary becomes a nested object, for example
            // {"_FILE_":{"constraint_img":"…\\cache\\temp_dalrato_constraint_img.jpg"},"async":"true",…}.
            JObject jsonBodyDataJson = new JObject();
            foreach (var kvp in parameters)
            {
                if (kvp.Value is Dictionary<string, object>)
                {
                    Dictionary<string, object> innerDict = (Dictionary<string, object>)kvp.Value;
                    JObject innerJson = new JObject();
                    foreach (var innerKvp in innerDict)
                    {
                        // ToString is called on each value, so a null value would throw here.
                        innerJson[innerKvp.Key] = innerKvp.Value.ToString();
                    }
                    jsonBodyDataJson[kvp.Key] = innerJson;
                }
                else
                {
                    jsonBodyDataJson[kvp.Key] = kvp.Value.ToString();
                }
            }

            renderConfig = "";
            // Only the JSON snapshot is stored; the request below is sent with the dictionary
            // itself.
            renderConfig = jsonBodyDataJson.ToString();

            // 回调
            Dictionary<int, object> parameters2 = new Dictionary<int, object>();
            parameters2[0] = genNums;

            wr_CloudService.windowRender.update_Btn_Run_Status(true, "");
            wr_CloudService.windowRender.startSimGening(parameters2);
            wr_CloudService.startSimProgress();
            // Each iteration submits the same parameters dictionary; with genNums = 1 exactly one
            // job is sent.
            for (int i = 0; i < genNums; i++)
            {
                // 启动异步渲染
                runpodAPI.comfy(parameters, new ResponseEvent((resp) =>
                {
                    // Same success test as the poller: no error and code 0.
                    if (!resp.IsError((resp2) => resp2.GetInt("code") == 0))
                    {
                        string task_id = resp.GetString("msg.id");

                        // The task records its own start time and retry counters, and the poller's
                        // retry and progress logic uses them.
                        TaskQueueData task = new TaskQueueData();
                        task.task_id = task_id;
                        task.taskStartTime = DateTime.Now;
                        task.AddExtraData("example_type", wr_CloudService.curCloudExampleItem.Name);
                        task.AddExtraData("cloud_service_type", wr_CloudService.cloud_service_type);
                        // Locked because the poller thread dequeues at the same time.
                        lock (taskQueue)
                            taskQueue.Enqueue(task);
                    }
                    else
                    {
                        // A rejected submission advances progress, clears isGening at once and
                        // shows the server's msg text.
                        wr_CloudService.incParentSimProgressVal();
                        wr_CloudService.isGening = false;
                        MessageBoxUtils.Error(resp.GetString("msg"));
                    }
                }));
            }

            return true;
        }

        /// <summary>
        /// Turning the reference image on shows its upload area, re-evaluates the prompt (off
        /// outside MaoPi) and disables room type and style.
        /// </summary>
        private void TOB_EnableRefImage_Checked(object sender, RoutedEventArgs e)
        {
            G_UploadRefImage.Visibility = Visibility.Visible;
            chkEnablePrompt();

            enableTypeStyle(false);
        }

        /// <summary>
        /// Sets both combo boxes' enabled state and tints each one's parent Border with theme brush
        /// SCB_3 when enabled or SCB_11 when disabled; a combo with no Border ancestor only changes
        /// its enabled state.
        /// </summary>
        private void enableTypeStyle(bool isEnable)
        {
            ComboBox[] cbs = new[] { CB_RoomStyle, CB_RoomType };
            foreach (var cb in cbs)
            {
                cb.IsEnabled = isEnable;
                Border border = ElementController.FindParent<Border>(cb);
                if (border != null)
                    border.BorderBrush = ThemeUtils.getSolidColorBrush(isEnable ? "SCB_3" : "SCB_11");
            }
        }

        /// <summary>
        /// Turning the reference image off hides the area, re-evaluates the prompt and re-enables
        /// room type and style.
        /// </summary>
        private void TOB_EnableRefImage_Unchecked(object sender, RoutedEventArgs e)
        {
            G_UploadRefImage.Visibility = Visibility.Collapsed;
            chkEnablePrompt();

            enableTypeStyle(true);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// During a drop, a file drop is shown as a copy and anything else is refused; the path
        /// itself is taken in the DragEnter handler.
        /// </summary>
        private void G_UploadConstraintImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Keeps curEmptyRoomTypeItem in step with the combo; SelectedItem may be null when the
        /// selection is cleared, and doGenMaoPi then falls back to defaults.
        /// </summary>
        private void CB_RoomType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            EmptyRoomTypeItem selectedRenderStylePresetItem = (EmptyRoomTypeItem)comboBox.SelectedItem;
            curEmptyRoomTypeItem = selectedRenderStylePresetItem;
        }

        private void CB_RoomStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            EmptyRoomStyleItem selectedRenderStylePresetItem = (EmptyRoomStyleItem)comboBox.SelectedItem;
            curEmptyRoomStyleItem = selectedRenderStylePresetItem;
        }

        /// <summary>
        /// The field is what doGenRunpod reads; EnablePrompt only updates the input boxes.
        /// </summary>
        private void TOB_EnablePrompt_Checked(object sender, RoutedEventArgs e)
        {
            enablePrompt = true;
            EnablePrompt(enablePrompt);
        }

        /// <summary>
        /// MaoPi always keeps its fixed prompt state whatever isEnable is; other modes switch the
        /// prompt input and show the localized description hint only when it is enabled.
        /// </summary>
        private void EnablePrompt(bool isEnable)
        {
            if (IsCurMaoPi())
            {
                EnsureMaoPiPromptState();
            }
            else
            {
                wr_CloudService?.enablePromotInput(isEnable, isEnable ? LanguageManager.GetString("Cloud_EnterDescription") : "");
            }
        }

        private void TOB_EnablePrompt_Unchecked(object sender, RoutedEventArgs e)
        {
            enablePrompt = false;
            EnablePrompt(enablePrompt);
        }

        // 获取 ComboBox 控件对应的箭头 Image 元素
        System.Windows.Controls.Image getCBArrowImageElement(string cbName)
        {
            System.Windows.Controls.Image image = null;
            // Matches by control name; any other combo box gets null, and the callers then skip
            // the icon change.
            if (cbName.Equals(CB_RoomType.Name))
            {
                image = Img_RoomTypeArrow;
            }
            else if (cbName.Equals(CB_RoomStyle.Name))
            {
                image = Img_RoomStyleArrow;
            }

            return image;
        }

        // 在 ComboBox 下拉箭头展开时把箭头图标的方向进行对应修改
        void CB_DropDownOpened(object sender, EventArgs e)
        {
            // Shared by both combo boxes; the sender's name decides which arrow icon flips.
            string cbName = ((ComboBox)sender).Name;
            System.Windows.Controls.Image imgElement = getCBArrowImageElement(cbName);
            if (imgElement != null)
            {
                imgElement.Source = ModuleUtils.GetArrowImageDownUp(true);
            }
        }

        /// <summary>
        /// Same copy-or-refuse effect as the base image drop.
        /// </summary>
        private void G_UploadRefImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        // 在 ComboBox 下拉箭头收缩时把箭头图标的方向进行对应修改
        void CB_DropDownClosed(object sender, EventArgs e)
        {
            string cbName = ((ComboBox)sender).Name;
            System.Windows.Controls.Image imgElement = getCBArrowImageElement(cbName);
            if (imgElement != null)
            {
                imgElement.Source = ModuleUtils.GetArrowImageDownUp(false);
            }
        }

        /// <summary>
        /// With isShow true and an existing file, the reference preview replaces the selector; with
        /// a missing file nothing changes. With isShow false the selector returns and ref_image is
        /// cleared.
        /// </summary>
        private void showRefImgPreview(bool isShow = true)
        {
            if (isShow)
            {
                // The file's existence is checked each time, so a path whose file was deleted
                // leaves the current display unchanged.
                if (File.Exists(ref_image))
                {
                    G_Select_RefImage.Visibility = Visibility.Collapsed;
                    Img_UploadRefImgPreview.Visibility = Visibility.Visible;
                    Img_ClearUploadPreview_Ref.Visibility = Visibility.Visible;

                    Img_UploadRefImgPreview.Source = ImageUtils.getImageSource(ref_image);
                }
            }
            else
            {
                G_Select_RefImage.Visibility = Visibility.Visible;
                Img_ClearUploadPreview_Ref.Visibility = Visibility.Collapsed;
                Img_UploadRefImgPreview.Visibility = Visibility.Collapsed;

                ref_image = "";
            }
        }

        /// <summary>
        /// Shows the base image preview when the file exists, or the selector and badge when it
        /// doesn't; isShow false also clears constraint_image.
        /// </summary>
        void showUploadPreview(bool isShow = true)
        {
            if (isShow)
            {
                if (File.Exists(constraint_image))
                {
                    // 触发图片加载
                    double h = Img_UploadConstraintPreview.ActualWidth;
                    double w = Img_UploadConstraintPreview.ActualHeight;
                    G_Select_Constraint_Image.Visibility = Visibility.Collapsed;
                    Img_UploadConstraintPreview.Visibility = Visibility.Visible;
                    Img_ClearUploadPreview.Visibility = Visibility.Visible;
                    B_UploadBadge.Visibility = Visibility.Collapsed;

                    Img_UploadConstraintPreview.Source = ImageUtils.getImageSource(constraint_image);
                    // The same image is also given to the render window as the "before" side of
                    // its comparison view.
                    wr_CloudService?.windowRender?.SetCompareBeforeImageFromPath(constraint_image);
                }
                else
                {
                    G_Select_Constraint_Image.Visibility = Visibility.Visible;
                    Img_UploadConstraintPreview.Visibility = Visibility.Collapsed;
                    Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                    B_UploadBadge.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Clearing resets the path to empty, so the generation methods' File.Exists checks
                // will reject the next run until a new image is chosen.
                G_Select_Constraint_Image.Visibility = Visibility.Visible;
                Img_UploadConstraintPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                B_UploadBadge.Visibility = Visibility.Visible;
                constraint_image = "";
            }
        }

        /// <summary>
        /// 粘贴图片上传
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border border = (Border)sender;
            string localPath = SysUtils.PasteImage(); // 获取图片在本地的绝对路径
            // The button's Tag names the target: "Constraint" for the base image, "RefImage" for
            // the reference; any other tag is ignored. Tag must be set, or ToString throws.
            string type = border.Tag.ToString();
            // Nothing changes when there is no clipboard image or the returned path doesn't exist.
            if (localPath != null && File.Exists(localPath))
            {
                if (type.Equals("Constraint"))
                {
                    constraint_image = localPath;
                    showUploadPreview();
                }
                else if (type.Equals("RefImage"))
                {
                    ref_image = localPath;
                    showRefImgPreview();
                }
            }
        }


        // 在 按钮上右键时 进行 图片粘贴操作
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The right-click is marked handled before reusing the left-click paste logic.
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clears the base image path and brings back the selector.
            showUploadPreview(false);
        }

        private void Img_ClearUploadPreview_Ref_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showRefImgPreview(false);
        }
    }

}
