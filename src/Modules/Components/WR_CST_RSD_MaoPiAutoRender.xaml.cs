/*
 * Drives one cloud render mode: the user supplies a photo of an empty room, picks a room type and
 * a design style from fixed localized lists, and the control uploads a resized copy with a
 * generated prompt, receives a task id, queries that task, downloads the first result image and
 * hands it to the shared render window. Every stage of that chain runs its continuation on the UI
 * thread through SysUtils.RunOnMain. The control shares state with the WR_CloudService passed to
 * doInit, chiefly isGening, genCallback and windowRender, and most flows assume doInit has already
 * run. Any failure after dispatch ends in handleGenError, which resets that shared state.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// 户型自动效果图：空房间类型、空房间风格
    /// </summary>
    public partial class WR_CST_RSD_MaoPiAutoRender : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        #region 固定选项列表

        /// <summary>
        /// Resource keys for the room-type dropdown; an item's position here is the index kept by
        /// RefreshLanguage, so reordering changes which entry a saved selection maps to.
        /// </summary>
        private static readonly string[] EmptyRoomTypeKeys = new string[]
        {
            "Room_LivingRoom",
            "Room_Bedroom",
            "Room_DiningRoom",
            "Room_Study",
            "Room_ChildrenRoom",
            "Room_Kitchen",
            "Room_Bathroom",
        };

        /// <summary>
        /// Resource keys for the style dropdown, used in the same index-based way as
        /// EmptyRoomTypeKeys.
        /// </summary>
        private static readonly string[] EmptyRoomStyleKeys = new string[]
        {
            "Style_Nordic",
            "Style_ModernMinimalist",
            "Style_JapaneseWabiSabi",
            "Style_AmericanCountry",
            "Style_FrenchVintage",
            "Style_Industrial",
            "Style_NewChinese",
            "Style_Cream",
            "Style_LightLuxury",
        };

        #endregion

        /// <summary>
        /// Owning service set by doInit; doGen, buildPrompt, the query continuations and
        /// handleGenError dereference it without null checks.
        /// </summary>
        private WR_CloudService wr_CloudService = null;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private ObservableCollection<CloudConstraintTypeItem> cloudConstraintTypeItems = new ObservableCollection<CloudConstraintTypeItem>();

        public ObservableCollection<CloudConstraintTypeItem> CloudConstraintTypeItems
        {
            get { return cloudConstraintTypeItems; }
            set
            {
                if (cloudConstraintTypeItems != value)
                {
                    cloudConstraintTypeItems = value;
                    this.OnPropertyChanged("CloudConstraintTypeItems");
                }
            }
        }

        private ObservableCollection<EmptyRoomTypeItem> emptyRoomTypeItems = new ObservableCollection<EmptyRoomTypeItem>();

        public ObservableCollection<EmptyRoomTypeItem> EmptyRoomTypeItems
        {
            get { return emptyRoomTypeItems; }
            set
            {
                if (emptyRoomTypeItems != value)
                {
                    emptyRoomTypeItems = value;
                    this.OnPropertyChanged("EmptyRoomTypeItems");
                }
            }
        }

        private ObservableCollection<EmptyRoomStyleItem> emptyRoomStyleItems = new ObservableCollection<EmptyRoomStyleItem>();

        public ObservableCollection<EmptyRoomStyleItem> EmptyRoomStyleItems
        {
            get { return emptyRoomStyleItems; }
            set
            {
                if (emptyRoomStyleItems != value)
                {
                    emptyRoomStyleItems = value;
                    this.OnPropertyChanged("EmptyRoomStyleItems");
                }
            }
        }

        /// <summary>
        /// 是否启用提示词输入框
        /// </summary>
        bool enablePrompt = false;

        /// <summary>
        /// Makes doInit run its setup once; later calls return immediately and keep the first
        /// service instance.
        /// </summary>
        bool isFirstInit = true;
        /// <summary>
        /// Client for the upload, query and download calls; created in doInit, so doGen needs
        /// doInit to have run first.
        /// </summary>
        AIDesktopTools.Server.HouseRenewAPI houseRenewAPI;

        /// <summary>
        /// Current dropdown choices, written by the SelectionChanged handlers and by the init and
        /// RefreshLanguage methods; they can become null while an ItemsSource is being replaced,
        /// which is why buildPrompt and buildNanoBananaFormData fall back to defaults.
        /// </summary>
        EmptyRoomTypeItem curEmptyRoomTypeItem;
        EmptyRoomStyleItem curEmptyRoomStyleItem;

        /// <summary>
        /// Full path of the chosen empty-room image; set by file dialog, drag, or paste, and reset
        /// to empty by showUploadPreview(false), which makes doGen's File.Exists check fail.
        /// </summary>
        string constraint_image = "";
        /// <summary>
        /// Task id from the last accepted predictions response, read by queryTask.
        /// </summary>
        string currentTaskId = "";

        public WR_CST_RSD_MaoPiAutoRender()
        {
            InitializeComponent();
            // The control is its own binding source, so the ObservableCollection properties above
            // feed the dropdowns.
            this.DataContext = this;
        }

        /// <summary>
        /// One-time setup: stores the service, creates the API client, fills both dropdowns with
        /// their first entries selected and pushes the cost text to the generate button.
        /// </summary>
        public void doInit(WR_CloudService wr_CloudService)
        {
            if (!isFirstInit)
            {
                return;
            }
            isFirstInit = false;

            this.wr_CloudService = wr_CloudService;
            houseRenewAPI = new HouseRenewAPI();

            initEmptyRoomTypes();
            initEmptyRoomStyles();

            // 初始化积分提示
            updateScoreTips();
        }

        /// <summary>
        /// Runs on every load: reapplies the prompt-toggle state to the shared input box, shows the
        /// preview if an image path is still valid and refreshes the cost text; before doInit,
        /// updateScoreTips returns early.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            chkEnablePrompt();
            showUploadPreview();
            updateScoreTips();
        }

        /// <summary>
        /// Pushes the toggle's current state to the shared prompt box without changing the
        /// enablePrompt field, which only the Checked and Unchecked handlers update.
        /// </summary>
        void chkEnablePrompt()
        {
            if (TOB_EnablePrompt.IsChecked.Value)
            {
                EnablePrompt(true);
            }
            else
            {
                EnablePrompt(false);
            }
        }

        /// <summary>
        /// 根据 API 配置更新模块积分提示
        /// </summary>
        private void updateScoreTips()
        {
            // Returns early when no render window is attached yet, for example on Loaded before
            // doInit.
            if (wr_CloudService?.windowRender == null) return;
            // Cost defaults to 18 and is replaced only by a positive integer parsed from the
            // configured API cost; for example "25" gives 25, while "0", "-3" or non-numeric text
            // keeps 18.
            int coin = 18;
            int parsed;
            if (int.TryParse(APICost.RunpodComfyAPI_MaoPiAutoRender, out parsed) && parsed > 0)
            {
                coin = parsed;
            }
            string coinText = WindowRender.GetGenerateButtonText(coin);
            wr_CloudService.windowRender.updateCloudGenBtnTips(coinText);
        }

        #region 初始化选项列表

        /// <summary>
        /// Rebuilds the type list in place from the keys, selects the first entry and sets the
        /// current item directly, since the setup does not wait for SelectionChanged.
        /// </summary>
        private void initEmptyRoomTypes()
        {
            EmptyRoomTypeItems.Clear();
            foreach (var key in EmptyRoomTypeKeys)
            {
                var item = new EmptyRoomTypeItem();
                item.Title = LanguageManager.GetString(key);
                EmptyRoomTypeItems.Add(item);
            }
            // Assumes EmptyRoomTypeKeys is non-empty; an empty array would make
            // EmptyRoomTypeItems[0] throw.
            CB_RoomType.SelectedIndex = 0;
            curEmptyRoomTypeItem = EmptyRoomTypeItems[0];
        }

        /// <summary>
        /// Same pattern as initEmptyRoomTypes for the style list, with the same non-empty
        /// assumption.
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

        }

        /// <summary>
        /// 全局语言切换时刷新固定下拉选项的展示标题。
        /// </summary>
        public void RefreshLanguage()
        {
            // 保存当前选中的数据索引（而非 SelectedItem 对象，因为 title 会变）
            int roomTypeIndex = CB_RoomType != null ? CB_RoomType.SelectedIndex : -1;
            // Both indexes fall back to -1 when the combo boxes do not exist, which sends the
            // restore steps below to their first-item branches.
            int styleIndex = CB_RoomStyle != null ? CB_RoomStyle.SelectedIndex : -1;

            // 重新构建 ItemsSource
            var newRoomTypes = new ObservableCollection<EmptyRoomTypeItem>();
            foreach (var key in EmptyRoomTypeKeys)
            {
                newRoomTypes.Add(new EmptyRoomTypeItem { Title = LanguageManager.GetString(key) });
            }
            // Assigning a new collection raises PropertyChanged so the bound dropdown swaps its
            // items; this can clear the selection and fire SelectionChanged with a null item.
            EmptyRoomTypeItems = newRoomTypes;

            var newStyles = new ObservableCollection<EmptyRoomStyleItem>();
            foreach (var key in EmptyRoomStyleKeys)
            {
                newStyles.Add(new EmptyRoomStyleItem { Title = LanguageManager.GetString(key) });
            }
            EmptyRoomStyleItems = newStyles;

            // 恢复选中索引并直接更新当前选项，避免依赖 SelectionChanged 时机
            if (roomTypeIndex >= 0 && roomTypeIndex < EmptyRoomTypeItems.Count)
            {
                // SelectedIndex is set only when it differs, which avoids a redundant
                // SelectionChanged; the current item is then set directly either way. For example,
                // index 2 saved before the swap selects the third new item, now with the new
                // language title.
                if (CB_RoomType != null && CB_RoomType.SelectedIndex != roomTypeIndex)
                {
                    CB_RoomType.SelectedIndex = roomTypeIndex;
                }
                curEmptyRoomTypeItem = EmptyRoomTypeItems[roomTypeIndex];
            }
            else if (EmptyRoomTypeItems.Count > 0)
            {
                // No valid saved index (e.g. -1) falls back to the first item in memory, while the
                // combo box's own selection is left as it is.
                curEmptyRoomTypeItem = EmptyRoomTypeItems[0];
            }
            
            if (styleIndex >= 0 && styleIndex < EmptyRoomStyleItems.Count)
            {
                if (CB_RoomStyle != null && CB_RoomStyle.SelectedIndex != styleIndex)
                {
                    CB_RoomStyle.SelectedIndex = styleIndex;
                }
                curEmptyRoomStyleItem = EmptyRoomStyleItems[styleIndex];
            }
            else if (EmptyRoomStyleItems.Count > 0)
            {
                curEmptyRoomStyleItem = EmptyRoomStyleItems[0];
            }

            updateScoreTips();
        }

        #endregion

        /// <summary>
        /// Called by the owner when a cloud example is clicked, to reapply the prompt-toggle state
        /// and the cost text for this mode.
        /// </summary>
        public void OnCloudExampleItem_MouseDownEvent()
        {
            chkEnablePrompt();
            updateScoreTips();
        }

        #region 事件处理

        private void Btn_Select_Constraint_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The filter limits the dialog to jpg, png and jpeg; on cancel, the current image and
            // preview stay unchanged.
            FileUtils.OpenFileSelect(delegate (bool IsOK, string img_path) {
                if (IsOK)
                {
                    constraint_image = img_path;
                    showUploadPreview();

                    Task.Run(() =>
                    {
                        Thread.Sleep(100);
                        SysUtils.RunOnMain(() =>
                        {
                            double width = Img_UploadConstraintPreview.ActualWidth;
                            double height = Img_UploadConstraintPreview.ActualHeight;
                        });
                    });
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Img_UploadConstraintPreview_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect(delegate (bool IsOK, string img_path) {
                if (IsOK)
                {
                    constraint_image = img_path;
                    showUploadPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Takes the image as soon as a file drag enters the area, using only the first path of a
        /// multi-file drag; the extension is not checked here.
        /// </summary>
        private void G_UploadConstraintImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] fileArr = (string[])e.Data.GetData(DataFormats.FileDrop);
                constraint_image = fileArr[0];
                showUploadPreview();
            }
        }

        #endregion

        #region 生图流程

        /// <summary>
        /// Returns true once the request is dispatched, not when the image arrives; completion is
        /// signalled later through genCallback, and failures after dispatch go to handleGenError.
        /// </summary>
        public bool doGen(System.Action action = null)
        {
            // The Pub example is not generated here; the user only gets a notice and nothing is
            // started.
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.Pub))
            {
                MessageBoxUtils.Info(LanguageManager.GetString("Cloud_StyleComingSoon"));
                return false;
            }

            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectSpaceImage"));
                return false;
            }

            // 清除“开始文生图”占位图
            if (!wr_CloudService.isGening)
            {
                wr_CloudService.windowRender.CloudGenImages.Clear();
                wr_CloudService.windowRender.CloudGenImages.Add(ThemeUtils.getBitmapPath("boot_bg2"));
            }

            wr_CloudService.isGening = true;
            // The callback is stored on the shared service and invoked by doDownImage only on
            // success; a later call replaces it.
            wr_CloudService.genCallback = action;

            // Starts the simulated progress bar with one step; incParentSimProgressVal on success
            // or error moves it along.
            wr_CloudService.windowRender.sim_progress_step = 1;
            Dictionary<int, object> progress_sim_list = new Dictionary<int, object>
                {
                    { 0, 1 },
                };
            wr_CloudService.windowRender.startSimGening(progress_sim_list);
            wr_CloudService.startSimProgress();

            wr_CloudService.windowRender.update_Btn_Run_Status(true, LanguageManager.GetString("Cloud_Uploading"));

            var param = buildNanoBananaFormData();
            // Parameter building failed and already showed its error, so this undoes the busy
            // state set above before returning false.
            if (param == null)
            {
                wr_CloudService.windowRender.update_Btn_Run_Status(false, "");
                wr_CloudService.isGening = false;
                wr_CloudService.incParentSimProgressVal();
                return false;
            }

            // The query counter is reset before each new task.
            houseRenewAPI.resetQueryCount();
            houseRenewAPI.predictions(param, (resp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    if (!resp.IsError())
                    {
                        // The task id is read from the "msg.id" path of the JSON response; an
                        // empty id is reported as a task-id failure instead of querying.
                        string taskId = resp.GetString("msg.id");
                        if (!string.IsNullOrEmpty(taskId))
                        {
                            currentTaskId = taskId;
                            wr_CloudService.windowRender.update_Btn_Run_Status(true, LanguageManager.GetString("Cloud_Generating"));
                            queryTask();
                        }
                        else
                        {
                            handleGenError(LanguageManager.GetString("Cloud_TaskIdFailed"));
                        }
                    }
                    else
                    {
                        string errMsg = resp.GetErrorInfo();
                        handleGenError(string.IsNullOrEmpty(errMsg) ? LanguageManager.GetString("Cloud_TaskError") : errMsg);
                    }
                });
            });

            return true;
        }

        /// <summary>
        /// Builds the multipart form: files sit under the "_FILE_" key as a field-name-to-path map,
        /// and the other entries are plain fields; any exception is shown to the user and returns
        /// null.
        /// </summary>
        private Dictionary<string, object> buildNanoBananaFormData()
        {
            try
            {
                Dictionary<string, object> formData = new Dictionary<string, object>();
                Dictionary<string, object> fileClass = new Dictionary<string, object>();

                // 指定生成图缓存路径
                string cacheDir = SysUtils.GetAppRootPath() + "cache";
                FileUtils.CreateDirectory(cacheDir, false);
                // A fixed cache file name means each run overwrites the previous resized upload.
                string zoomFile = cacheDir + "\\temp_maopi_autorender.jpg";
                // The image is scaled so its longer side is at most 2048 before upload; the
                // original file is not changed.
                ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 2048, zoomFile);

                fileClass["input_image"] = zoomFile;
                formData["_FILE_"] = fileClass;

                // 构建提示词
                string prompt = buildPrompt();
                formData["prompt"] = prompt;
                formData["example_type"] = "MaoPiAutoRender";

                // 附上业务参数
                formData["space_type"] = curEmptyRoomTypeItem?.Title ?? LanguageManager.GetString("Room_LivingRoom");
                formData["design_style"] = curEmptyRoomStyleItem?.Title ?? LanguageManager.GetString("Style_Nordic");

                return formData;
            }
            catch (Exception err)
            {
                MessageBoxUtils.Error(string.Format(LanguageManager.GetString("Cloud_BuildParamFailed"), err.Message));
                return null;
            }
        }

        /// <summary>
        /// Composes the prompt from the selected titles, falling back to the living room and Nordic
        /// titles when a selection is null.
        /// </summary>
        private string buildPrompt()
        {
            string spaceType = curEmptyRoomTypeItem?.Title ?? LanguageManager.GetString("Room_LivingRoom");
            string styleName = curEmptyRoomStyleItem?.Title ?? LanguageManager.GetString("Style_Nordic");

            // 提示词输入框：仅在用户启用提示词开关时才读取
            string userPrompt = enablePrompt ? (wr_CloudService.windowRender.TB_PosText as TextBox).Text : "";
            // Trimming means a prompt box of only spaces counts as empty and adds nothing.
            userPrompt = userPrompt?.Trim() ?? "";

            // The fixed text asks for a rendering in the chosen style and room type made from the
            // empty room, with redesigned hard finishes, added furniture and decor, and unchanged
            // structure. With style S, type T and user text "warm light", the result is the base
            // sentence, then a Chinese comma and "warm light", then a Chinese full stop.
            string baseText = "根据空房间生成【" + styleName + "】风格的【" + spaceType + "】效果图，需要重新设计硬装，添加软装家具和装饰，空间结构和细节保持不变";
            if (!string.IsNullOrEmpty(userPrompt))
            {
                baseText += "，" + userPrompt;
            }
            baseText += "。";

            return baseText;
        }

        /// <summary>
        /// Issues one query for the stored task id and turns its response into a download or an
        /// error.
        /// </summary>
        private void queryTask()
        {
            if (string.IsNullOrEmpty(currentTaskId))
            {
                handleGenError(LanguageManager.GetString("Cloud_TaskIdEmpty"));
                return;
            }

            houseRenewAPI.query(currentTaskId, (resp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    if (!resp.IsError())
                    {
                        // The first element's "image" field under msg.output.images is preferred;
                        // if absent or empty, msg.output itself is taken as the URL.
                        var imagesArr = resp.GetArray("msg.output.images");
                        string img_url = "";
                        if (imagesArr != null && imagesArr.Count > 0)
                        {
                            img_url = imagesArr[0]["image"]?.ToString() ?? "";
                        }
                        if (string.IsNullOrEmpty(img_url))
                        {
                            img_url = resp.GetString("msg.output");
                        }

                        if (!string.IsNullOrEmpty(img_url))
                        {
                            string saveDir = SysUtils.GetAppRootPath() + "cache\\images";
                            FileUtils.CreateDirectory(saveDir, false);
                            // Each result gets a random 16-digit name, so earlier downloads in
                            // cache\images are kept.
                            string savePath = saveDir + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                            doDownImage(img_url, savePath);
                        }
                        else
                        {
                            handleGenError(LanguageManager.GetString("Cloud_NoImageGenerated"));
                        }
                    }
                    else
                    {
                        string errMsg = resp.GetErrorInfo();
                        handleGenError(string.IsNullOrEmpty(errMsg) ? LanguageManager.GetString("Cloud_TaskError") : errMsg);
                    }
                });
            });
        }

        /// <summary>
        /// Downloads the result and, on success, updates the preview and gallery, advances
        /// progress, clears the busy state and only then invokes the stored callback.
        /// </summary>
        private void doDownImage(string img_url, string file_path)
        {
            houseRenewAPI.downloadImg(img_url, file_path, (resp2) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    if (!resp2.IsError())
                    {
                        // The placeholder is removed only when it is the sole gallery entry; with
                        // earlier results present, the new image is appended after them.
                        if (wr_CloudService.windowRender.CloudGenImages.Count == 1 && wr_CloudService.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                        {
                            wr_CloudService.windowRender.CloudGenImages.Clear();
                        }
                        wr_CloudService.windowRender.SetPreviewImageFromPath(file_path);

                        // doSaveImage runs after the preview is set and before the path is added
                        // to the gallery.
                        wr_CloudService.windowRender.doSaveImage(false);
                        wr_CloudService.windowRender.CloudGenImages.Add(file_path);
                        wr_CloudService.incParentSimProgressVal();
                        wr_CloudService.windowRender.update_Btn_Run_Status(false, "");
                        wr_CloudService.isGening = false;

                        wr_CloudService.genCallback?.Invoke();
                    }
                    else
                    {
                        handleGenError(LanguageManager.GetString("Cloud_DownloadFailed"));
                    }
                });
            });
        }

        /// <summary>
        /// Shared failure path: advances progress, re-enables the run button and clears isGening so
        /// a new run can start; an empty message skips the dialog.
        /// </summary>
        private void handleGenError(string message)
        {
            wr_CloudService.incParentSimProgressVal();
            wr_CloudService.windowRender.update_Btn_Run_Status(false, "");
            wr_CloudService.isGening = false;
            if (!string.IsNullOrEmpty(message))
            {
                MessageBoxUtils.Error(message);
            }
        }

        #endregion

        /// <summary>
        /// Enables or disables both dropdowns together and recolors each one's parent Border to
        /// match, skipping combo boxes that are null or have no Border parent.
        /// </summary>
        private void enableTypeStyle(bool isEnable)
        {
            List<System.Windows.Controls.ComboBox> cbs = new List<System.Windows.Controls.ComboBox>()
                {
                    CB_RoomStyle,
                    CB_RoomType,
                };
            foreach (System.Windows.Controls.ComboBox cb in cbs)
            {
                if (null != cb)
                {
                    cb.IsEnabled = isEnable;
                    if (ElementController.FindParent<Border>(cb) is Border border)
                    {
                        border.BorderBrush = ThemeUtils.getSolidColorBrush(isEnable ? "SCB_3" : "SCB_11");
                    }
                }
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Only sets the drag cursor effect to Copy for file drops or None otherwise; the image
        /// itself is taken in DragEnter.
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
        /// The cast yields null when the selection is cleared, which the prompt builders handle
        /// with their defaults.
        /// </summary>
        private void CB_RoomType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cb = (ComboBox)sender;
            EmptyRoomTypeItem res = (EmptyRoomTypeItem)cb.SelectedItem;
            curEmptyRoomTypeItem = res;
        }

        private void CB_RoomStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cb = (ComboBox)sender;
            EmptyRoomStyleItem res = (EmptyRoomStyleItem)cb.SelectedItem;
            curEmptyRoomStyleItem = res;
        }

        private void TOB_EnablePrompt_Checked(object sender, RoutedEventArgs e)
        {
            this.enablePrompt = true;
            this.EnablePrompt(enablePrompt);
        }

        /// <summary>
        /// Enables the shared prompt box with a hint text or disables it with an empty hint; the
        /// negative prompt box is always disabled, whatever isEnable is.
        /// </summary>
        private void EnablePrompt(bool isEnable)
        {
            wr_CloudService?.enablePromotInput(isEnable, isEnable ? LanguageManager.GetString("Cloud_EnterDescription") : "");
            if (wr_CloudService?.windowRender?.TB_NegText != null)
            {
                wr_CloudService.windowRender.TB_NegText.IsEnabled = false;
            }
        }

        private void TOB_EnablePrompt_Unchecked(object sender, RoutedEventArgs e)
        {
            this.enablePrompt = false;
            this.EnablePrompt(enablePrompt);
        }

        /// <summary>
        /// Maps a combo box name to its arrow image; other names give null, which the dropdown
        /// handlers ignore.
        /// </summary>
        Image getCBArrowImageElement(string cbName)
        {
            Image img = null;
            if (cbName.Equals(CB_RoomType.Name)) { img = Img_RoomTypeArrow; }
            else if (cbName.Equals(CB_RoomStyle.Name)) { img = Img_RoomStyleArrow; }
            return img;
        }

        /// <summary>
        /// Swaps the arrow to its open-state image while the list is shown; CB_DropDownClosed
        /// restores it.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            string cbName = ((ComboBox)sender).Name;
            var img = getCBArrowImageElement(cbName);
            if (img != null) { img.Source = ModuleUtils.GetArrowImageDownUp(true); }
        }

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

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            string cbName = ((ComboBox)sender).Name;
            var img = getCBArrowImageElement(cbName);
            if (img != null) { img.Source = ModuleUtils.GetArrowImageDownUp(false); }
        }

        /// <summary>
        /// With isShow false, hides the preview, shows the picker and clears the stored path; with
        /// true, shows the preview only if the path exists, otherwise leaves the view as is.
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_Constraint_Image.Visibility = Visibility.Visible;
                Img_UploadConstraintPreview.Visibility = Visibility.Hidden;
                Img_ClearUploadPreview.Visibility = Visibility.Hidden;
                if (this.B_UploadBadge != null)
                {
                    this.B_UploadBadge.Visibility = Visibility.Visible;
                }
                constraint_image = "";
                return;
            }

            if (File.Exists(constraint_image))
            {
                var width = Img_UploadConstraintPreview.ActualWidth;
                var height = Img_UploadConstraintPreview.ActualHeight;
                G_Select_Constraint_Image.Visibility = Visibility.Hidden;

                Img_UploadConstraintPreview.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Visible;
                if (this.B_UploadBadge != null)
                {
                    this.B_UploadBadge.Visibility = Visibility.Hidden;
                }
                Img_UploadConstraintPreview.Source = ImageUtils.getImageSource(constraint_image);
                // 上传空房间后直接作为对比图前置
                wr_CloudService?.windowRender?.SetCompareBeforeImageFromPath(constraint_image);
            }
        }

        /// <summary>
        /// Only a sender tagged "Constraint" stores the pasted image; a null or missing paste
        /// result changes nothing.
        /// </summary>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var item_class = sender as System.Windows.Controls.Border;
            string paste_image_path = SysUtils.PasteImage();
            string tag_name = item_class.Tag.ToString();
            if (paste_image_path != null && File.Exists(paste_image_path))
            {
                if (tag_name.Equals("Constraint"))
                {
                    constraint_image = paste_image_path;
                    showUploadPreview();
                }
            }
        }

        /// <summary>
        /// Marks the right-click handled, then reuses the left-click paste logic with the same
        /// sender.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        /// <summary>
        /// Clearing the preview also empties the stored path, so a following doGen asks for an
        /// image again.
        /// </summary>
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }
    }
}
