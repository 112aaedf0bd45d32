/*
 * Builds and submits cloud image-generation jobs from a user-supplied screenshot, with an optional
 * reference image, then polls each job and collects the resulting images in the render window.
 * doGen checks and resizes the inputs, then sends genNums requests through one of three API
 * objects. handlePredictionsResp queues each returned task id for a background thread, which
 * passes it to handleQuery and handleQueryResponse until the job finishes, and doDownImage then
 * saves the output. curGenNums counts outstanding images, and wr_CloudService.isGening is cleared
 * once it reaches zero. doInit must run before doGen, and only its first call has any effect.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_CST_RSD_TiKuai.xaml 的交互逻辑
    /// </summary>
    public partial class WR_CST_RSD_TiKuai : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Item source for the engine combo box; InitRenderEngineOptions clears it and adds exactly
        /// two options.
        /// </summary>
        private ObservableCollection<RenderEngineOption> renderEngineOptions = new ObservableCollection<RenderEngineOption>();
        /// <summary>
        /// Written by response callbacks and read by the polling thread, so every access is wrapped
        /// in lock(taskQueue).
        /// </summary>
        private Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        private Thread taskQueueThread;
        /// <summary>
        /// Loop condition of the polling thread; Dispose sets it to false so the loop exits after
        /// its current iteration.
        /// </summary>
        private bool taskQueueWorking = true;
        /// <summary>
        /// Makes doInit a one-time setup, so the services and the polling thread are created once.
        /// </summary>
        private Boolean isFirstInit = true;
        //选择的图像控制图像地址
        private String constraint_image = "";
        //参考图
        private String ref_image = "";
        /// <summary>
        /// Assigned in doInit; the generation and polling paths dereference it without null checks,
        /// so they need doInit to have run first.
        /// </summary>
        private WR_CloudService wr_CloudService;
        /// <summary>
        /// Holds one of the two mode constants; it selects the API in doGen and the number shown in
        /// the generate-button tip.
        /// </summary>
        private String renderEngine = "interior2.0";
        /// <summary>
        /// Number of requests that one doGen call sends; curGenNums is reset to this value when no
        /// batch is running.
        /// </summary>
        private Int32 genNums = 1;
        /// <summary>
        /// Outstanding images in the current batch; each final outcome (success, failure or giving
        /// up) decrements it.
        /// </summary>
        private Int32 curGenNums = 1;
        /// <summary>
        /// Limits both query retries (requeue_count) and download retries (redown_count).
        /// </summary>
        private Int32 redownCount = 3;
        private const String RenderModeInteriorPro = "interior_pro";
        private const String RenderModeInterior20 = "interior2.0";
        /// <summary>
        /// Used when the reference image is enabled; any user text is appended after a space.
        /// </summary>
        private const String InteriorStylePrompt = "图片2根据图片1的室内设计风格，变成一张真实的照片, MIR渲染风格，超多细节，最好的质量，4K高清";
        /// <summary>
        /// Used without a reference image; user text is appended directly with no separator.
        /// </summary>
        private const String DefaultPromptPrefix = "把这张截图转化为写实的照片，";
        private NanoBananaProAPI nanoBananaProAPI;
        private Interior3DDetailsAPI interior3DDetailsAPI;
        private ArchFacadeTransferAPI archFacadeTransferAPI;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ObservableCollection<RenderEngineOption> RenderEngineOptions
        {
            get { return renderEngineOptions; }
            // Notifies only when a different collection is assigned; Clear/Add on the existing
            // collection rely on ObservableCollection's own change events.
            set
            {
                if (renderEngineOptions != value)
                {
                    renderEngineOptions = value;
                    OnPropertyChanged(nameof(RenderEngineOptions));
                }
            }
        }

        public WR_CST_RSD_TiKuai()
        {
            InitializeComponent();
            // Lets the XAML bind RenderEngineOptions directly from this control.
            this.DataContext = this;
        }

        public void doInit(WR_CloudService wr_CloudService)
        {
            if (!isFirstInit) return;
            isFirstInit = false;
            this.wr_CloudService = wr_CloudService;
            // The thread starts before the API objects below are created; it only uses them after
            // doGen has queued a task.
            this.initQueue();
            InitRenderEngineOptions(false);
            nanoBananaProAPI = new NanoBananaProAPI("/predictions");
            interior3DDetailsAPI = new Interior3DDetailsAPI();
            archFacadeTransferAPI = new ArchFacadeTransferAPI();
        }

        /// <summary>
        /// With preserveSelection the current engine is re-selected if it is still present;
        /// otherwise index 1 (interior2.0) is chosen. Example: renderEngine "interior_pro" with
        /// RefreshLanguage gives index 0; doInit always gives index 1.
        /// </summary>
        private void InitRenderEngineOptions(Boolean preserveSelection)
        {
            String selectedValue = preserveSelection ? renderEngine : null;
            String proTitle = LanguageManager.GetString("Cloud_3DRenderPro");
            String v20Title = LanguageManager.GetString("Cloud_3DRender20");

            RenderEngineOptions.Clear();
            RenderEngineOptions.Add(new RenderEngineOption { Title = proTitle, Value = RenderModeInteriorPro });
            RenderEngineOptions.Add(new RenderEngineOption { Title = v20Title, Value = RenderModeInterior20 });

            // Two options were just added, so this guard always passes.
            if (RenderEngineOptions.Count > 0)
            {
                Int32 selectedIndex = 1;
                if (!String.IsNullOrEmpty(selectedValue))
                {
                    Int32 idx = RenderEngineOptions.ToList().FindIndex(x => x.Value == selectedValue);
                    if (idx >= 0) selectedIndex = idx;
                }
                renderEngine = RenderEngineOptions[selectedIndex].Value;
                // The combo may not exist yet during early init; setting SelectedIndex raises
                // SelectionChanged, which writes the same value back to renderEngine.
                if (CB_RenderSetting != null) CB_RenderSetting.SelectedIndex = selectedIndex;
                updateScoreTips();
            }
        }

        public void RefreshLanguage()
        {
            // Rebuilds the option titles in the current language while keeping the chosen engine.
            InitRenderEngineOptions(true);
            if (TB_UploadBadgeText != null)
                TB_UploadBadgeText.Text = LanguageManager.GetString("Cloud_3DBlockScreenshot");
        }

        /// <summary>
        /// 初始化队列
        /// </summary>
        private void initQueue()
        {
            if (taskQueueThread == null)
            {
                // Each pass takes at most one task under the lock and processes it outside the
                // lock, so callbacks can still enqueue while a query runs.
                taskQueueThread = new System.Threading.Thread(new ThreadStart(() =>
                {
                    while (taskQueueWorking)
                    {
                        TaskQueueData tmp = null;
                        lock (taskQueue)
                        {
                            if (taskQueue.Count > 0) tmp = taskQueue.Dequeue();
                        }
                        if (tmp != null)
                        {
                            handleQuery(tmp);
                        }
                        else
                        {
                            // Sleeps only when the queue was empty at the check, so a non-empty
                            // queue is worked through back to back.
                            Thread.Sleep(2000);
                        }
                    }
                }));
            }
            taskQueueThread.Start();
        }

        /// <summary>
        /// Chooses the API from the renderType stamped at submission: "style" goes to the
        /// facade-transfer API, interior_pro to the pro API, and any other value, including
        /// interior2.0, to the details API. All three report to handleQueryResponse.
        /// </summary>
        private void handleQuery(TaskQueueData taskQueueData)
        {
            String taskId = taskQueueData.task_id;
            if (taskQueueData.renderType == "style")
            {
                archFacadeTransferAPI.Query(taskId, (resp) =>
                {
                    handleQueryResponse(taskQueueData, resp);
                });
            }
            else if (taskQueueData.renderType == RenderModeInteriorPro)
            {
                nanoBananaProAPI.query(taskId, (resp) =>
                {
                    handleQueryResponse(taskQueueData, resp);
                });
            }
            else
            {
                interior3DDetailsAPI.Query(taskId, (resp) =>
                {
                    handleQueryResponse(taskQueueData, resp);
                });
            }
        }

        private void handleQueryResponse(TaskQueueData taskQueueData, ResponseData resp)
        {
            // A response counts as valid only when its "code" is 0; anything else takes the retry
            // branch below.
            if (!resp.IsError((resp2) => { return resp2.GetInt("code") == 0; }))
            {
                String status = resp.GetString("msg.status");
                // A present "error" path overrides whatever status was reported, forcing the
                // failure branch.
                status = resp.IsPathExists("error") ? "failed" : status;
                if (status.Equals("processing"))
                {
                    //重新加入队列
                    lock (taskQueue) taskQueue.Enqueue(taskQueueData);
                }
                else if (status.Equals("failed"))
                {
                    wr_CloudService.incParentSimProgressVal();
                    String err_msg = resp.GetString("msg.error");
                    // Prefers msg.error and falls back to msg.message when it is empty.
                    err_msg = String.IsNullOrEmpty(err_msg) ? resp.GetString("msg.message") : err_msg;
                    MessageBoxUtils.Error(err_msg);
                    Interlocked.Decrement(ref curGenNums);
                    // The last outstanding image clears isGening, which lets the next doGen reset
                    // the batch counters and the image list.
                    if (curGenNums <= 0) wr_CloudService.isGening = false;
                }
                else if (status.Equals("succeeded"))
                {
                    wr_CloudService.incParentSimProgressVal();
                    String imgUrl = resp.GetString("msg.output");
                    // A success without an output URL is treated as a failure of that image and
                    // ends its processing here.
                    if (String.IsNullOrEmpty(imgUrl))
                    {
                        MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                        Interlocked.Decrement(ref curGenNums);
                        if (curGenNums <= 0) wr_CloudService.isGening = false;
                        return;
                    }

                    String tmpImgUrl = imgUrl;
                    String cacheFilePath = SysUtils.GetAppRootPath() + "cache\\images";
                    FileUtils.CreateDirectory(cacheFilePath);
                    // A freshly generated random file name keeps the images of one batch from
                    // overwriting each other in the cache folder.
                    cacheFilePath += "\\" + ComUtils.GenRandNumString(16) + ".png";
                    doDownImage(taskQueueData, tmpImgUrl, cacheFilePath);

                }
            }
            else
            {
                // Example with redownCount 3: requeue_count values 0, 1 and 2 are requeued with an
                // error message; the fourth invalid response gives up, decrements the count and
                // advances the progress.
                if (taskQueueData.requeue_count < redownCount)
                {
                    taskQueueData.requeue_count++;
                    lock (taskQueue) taskQueue.Enqueue(taskQueueData);
                    MessageBoxUtils.Error("出错，已重新加入队列...");
                }
                else
                {
                    Interlocked.Decrement(ref curGenNums);
                    if (curGenNums <= 0) wr_CloudService.isGening = false;
                    wr_CloudService.incParentSimProgressVal();
                }
            }
        }

        /// <summary>
        /// Downloads the output to file_path. On failure it calls itself again until redown_count
        /// reaches redownCount, using the same counting as the query retries. On success it hands
        /// the file to the render window on the UI thread.
        /// </summary>
        private void doDownImage(TaskQueueData taskQueueData, String img_url, String file_path)
        {

            String renderType = taskQueueData.renderType;
            // The pro engine uses its own downloader; every other renderType, "style" included,
            // uses the details API. The explicit Action on the first branch gives the conditional
            // expression its type.
            Action<String, String, HttpUtils.ResponseEvent> downloadAction = (renderType == RenderModeInteriorPro)
                ? new Action<String, String, HttpUtils.ResponseEvent>(nanoBananaProAPI.downloadImg)
                : interior3DDetailsAPI.DownloadImg;
            downloadAction(img_url, file_path, (resp2) =>
            {
                if (!resp2.IsError(null))
                {
                    // The render window and its CloudGenImages collection are UI objects, so this
                    // work is moved to the main thread.
                    SysUtils.RunOnMain(() =>
                    {
                        wr_CloudService.windowRender.SetPreviewImageFromPath(file_path);
                        wr_CloudService.windowRender.doSaveImage(false, null,false);
                        Interlocked.Decrement(ref curGenNums);

                        // If the only entry is the theme placeholder bitmap, it is removed so the
                        // list holds only generated results.
                        if (wr_CloudService.windowRender.CloudGenImages.Count == 1 && wr_CloudService.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                        {
                            wr_CloudService.windowRender.CloudGenImages.Clear();
                        }
                        wr_CloudService.windowRender.CloudGenImages.Add(file_path);
                        // Checked after the file is added, so the last image is already in the
                        // list when isGening is cleared.
                        if (curGenNums <= 0) wr_CloudService.isGening = false;
                    });
                }
                else
                {
                    if (taskQueueData.redown_count < redownCount)
                    {
                        taskQueueData.redown_count++;
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        Interlocked.Decrement(ref curGenNums);
                        if (curGenNums <= 0) wr_CloudService.isGening = false;
                        // Passes whether any images are still outstanding, so the run button
                        // reflects the remaining work.
                        wr_CloudService.windowRender.update_Btn_Run_Status(curGenNums > 0);
                    }
                }
            });
        }


        /// <summary>
        /// On every load, the previews are rebuilt from the stored paths and reference-image mode
        /// is switched off.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            showUploadPreview();
            showRefImgPreview();
            updateScoreTips();
            TOB_EnableRefImage.IsChecked = false;
            G_UploadRefImage.Visibility = Visibility.Collapsed;
        }

        private void updateScoreTips()
        {
            Boolean refEnabled = TOB_EnableRefImage != null && TOB_EnableRefImage.IsChecked.Value;
            // Example: reference image off with interior2.0 gives 10; with interior_pro it gives
            // 18; reference image on gives 8 for either engine.
            Int32 scoreNums = refEnabled ? 8 : (renderEngine == RenderModeInteriorPro ? 18 : 10);
            // Before doInit there is no window to update, so only the local state is refreshed.
            if (wr_CloudService?.windowRender != null)
            {
                wr_CloudService.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(scoreNums));
            }
        }

        public void Dispose()
        {
            // Only stops the polling loop; the thread ends after finishing its current sleep or
            // query.
            taskQueueWorking = false;
        }

        /// <summary>
        /// Prepares the control when its example item is chosen: enables the prompt box with this
        /// control's hint, disables the negative prompt and resets the upload badge and reference
        /// mode.
        /// </summary>
        public void OnCloudExampleItem_MouseDownEvent()
        {
            wr_CloudService?.enablePromotInput(true, PromptPlaceholder);
            if (wr_CloudService?.windowRender?.TB_NegText != null)
            {
                wr_CloudService.windowRender.TB_NegText.IsEnabled = false;
            }
            TB_UploadBadgeText.Text = LanguageManager.GetString("Cloud_3DBlockScreenshot");
            B_UploadBadge.Visibility = Visibility.Visible;
            // If the toggle was checked, this raises Unchecked, which collapses the panel,
            // re-enables the engine combo and updates the tip.
            TOB_EnableRefImage.IsChecked = false;
            G_UploadRefImage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// When the prompt box still shows this hint text, doGen treats the prompt as empty.
        /// </summary>
        private String PromptPlaceholder => LanguageManager.GetString("Cloud_TiKuaiPromptHint");

        /// <summary>
        /// Returns false when a required image is missing and true once all requests are sent;
        /// results arrive later through callbacks. The counters and image list are reset only when
        /// no batch is running.
        /// </summary>
        public Boolean doGen(Action action = null)
        {
            if (!wr_CloudService.isGening)
            {
                curGenNums = genNums;
                //生成的图片置空
                wr_CloudService.windowRender.CloudGenImages.Clear();
                wr_CloudService.windowRender.switchImgPreviewLayout("default");
            }

            // These are set before the input checks, while isGening is set only once the checks
            // pass.
            wr_CloudService.windowRender.sim_progress_step = genNums;
            wr_CloudService.genCallback = action;
            Dictionary<String, Object> paramMap = new Dictionary<String, Object>();
            Dictionary<String, Object> filesInfo = new Dictionary<String, Object>();
            paramMap["example_type"] = wr_CloudService.curCloudExampleItem.Name;
            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_Upload3DScreenshot"));
                return false;
            }
            //缩小图片
            String ext = ".jpg";
            String tempConstraintDir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(tempConstraintDir);
            String resizedConstraintImg = tempConstraintDir + "\\temp_tikuai_constraint_img" + ext;
            // Scales the screenshot so its longest side is at most 1024 into a fixed temp path,
            // which every call overwrites.
            ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 1024, resizedConstraintImg);
            filesInfo["input_image"] = resizedConstraintImg;
            // Reference-image mode switches to the style API and ignores the selected engine.
            Boolean isStyle = TOB_EnableRefImage.IsChecked.Value;

            if (isStyle)
            {
                //开启参考图功能，将参考图上传
                if (String.IsNullOrEmpty(ref_image) || !File.Exists(ref_image))
                {
                    MessageBoxUtils.Error("需要上传参考图");
                    return false;
                }
                //缩小参考图片
                String resizedRefImg = tempConstraintDir + "\\temp_tikuai_ref_img" + ext;
                ImageUtils.ResizeImageByMaxLenAndSave(ref_image, 1024, resizedRefImg);
                filesInfo["reference_image"] = resizedRefImg;
                paramMap["enable_ref_image"] = "1";
            }
            else
            {
                paramMap["enable_ref_image"] = "0";
            }

            paramMap["async"] = "true";
            // The same paramMap, including this file map, is passed to every request in the loop
            // below.
            paramMap["_FILE_"] = filesInfo;
            paramMap["cloud_service_type"] = wr_CloudService.cloud_service_type;

            String txt = ((TextBox)wr_CloudService.windowRender.TB_PosText).Text?.Trim() ?? "";
            // Trimmed text equal to the placeholder is treated as empty.
            if (txt.Equals(PromptPlaceholder)) txt = "";
            if (isStyle)
            {
                paramMap["mode"] = "accurate";
                // Example: empty text gives the style prompt alone, while "wood floor" gives the
                // style prompt, a space, then "wood floor".
                paramMap["prompt"] = String.IsNullOrEmpty(txt)
                    ? InteriorStylePrompt
                    : InteriorStylePrompt + " " + txt;
            }
            else
            {
                paramMap["prompt"] = String.IsNullOrEmpty(txt)
                    ? DefaultPromptPrefix
                    : DefaultPromptPrefix + txt;
                // The pro engine is sent a fixed "1K" resolution, and the other engine a mode
                // converted from its engine value.
                if (renderEngine == RenderModeInteriorPro)
                {
                    paramMap["resolution"] = "1K";
                }
                else
                {
                    paramMap["mode"] = Interior3DDetailsAPI.ConvertRenderModeToFluxMode(renderEngine);
                }
            }

            // isGening is set only after every input check has passed, then the simulated progress
            // starts with genNums as placeholder 0.
            wr_CloudService.isGening = true;
            wr_CloudService.windowRender.update_Btn_Run_Status(true);
            Dictionary<Int32, Object> placeHolderMap = new Dictionary<Int32, Object>();
            placeHolderMap[0] = this.genNums;
            wr_CloudService.windowRender.startSimGening(placeHolderMap);
            wr_CloudService.startSimProgress();

            // Captured once so each queued task keeps the engine it was sent with, even if the
            // combo changes before the callback runs.
            String submittedEngine = renderEngine;
            for (Int32 i = 0; i < this.genNums; i++)
            {
                if (isStyle)
                {
                    archFacadeTransferAPI.facadeTransfer(paramMap, (resp) =>
                    {
                        handlePredictionsResp(resp, true);
                    });
                }
                else if (renderEngine == RenderModeInteriorPro)
                {
                    // Each pro request resets the API's query count before it is sent.
                    nanoBananaProAPI.resetQueryCount();
                    nanoBananaProAPI.predictions(paramMap, (resp) =>
                    {
                        handlePredictionsResp(resp, false, submittedEngine);
                    });
                }
                else
                {
                    interior3DDetailsAPI.ResetQueryCount();
                    interior3DDetailsAPI.Predictions(paramMap, (resp) =>
                    {
                        handlePredictionsResp(resp, false, submittedEngine);
                    });
                }
            }
            return true;
        }

        /// <summary>
        /// On a valid response, queues the returned msg.id with its renderType, start time and
        /// example and service info for polling. Otherwise it advances the progress, clears
        /// isGening and shows the server's "msg".
        /// </summary>
        private void handlePredictionsResp(ResponseData resp, Boolean isStyle = false, String engine = null)
        {
            if (!resp.IsError((resp2) => { return resp2.GetInt("code") == 0; }))
            {
                String task_id = resp.GetString("msg.id");
                TaskQueueData taskQueueData = new TaskQueueData();
                taskQueueData.task_id = task_id;
                // The engine is the one the request was sent with, not the current selection.
                taskQueueData.renderType = isStyle ? "style" : engine;
                taskQueueData.taskStartTime = DateTime.Now;
                taskQueueData.AddExtraData("example_type", wr_CloudService.curCloudExampleItem.Name);
                taskQueueData.AddExtraData("cloud_service_type", wr_CloudService.cloud_service_type);
                lock (taskQueue) taskQueue.Enqueue(taskQueueData);
            }
            else
            {
                wr_CloudService.incParentSimProgressVal();
                wr_CloudService.isGening = false;
                MessageBoxUtils.Error(resp.GetString("msg"));
            }
        }


        /**
         * 上传截图相关
         */

        private void Btn_Select_Constraint_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The file dialog is limited to jpg, png and jpeg files; on confirmation the
            // screenshot path is replaced and the preview refreshed.
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    constraint_image = img_path;
                    showUploadPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Img_UploadConstraintPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the existing preview opens the same picker so the image can be replaced.
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    constraint_image = img_path;
                    showUploadPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void G_UploadConstraintImage_DragEnter(object sender, DragEventArgs e)
        {
            // Takes the first dropped path as soon as the drag enters; no extension check is made,
            // and the preview only checks that the file exists.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                Array fileNames = (Array)e.Data.GetData(DataFormats.FileDrop);
                constraint_image = fileNames.GetValue(0).ToString();
                showUploadPreview();
            }
        }

        private void G_UploadConstraintImage_Drop(object sender, DragEventArgs e)
        {
            // Shows the copy cursor for file drags and no effect for any other data.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }

        /// <summary>
        /// With isShow false it clears the path and shows the picker; otherwise it shows the
        /// preview only when the file exists and also passes it to the render window as the
        /// comparison's "before" image.
        /// </summary>
        private void showUploadPreview(Boolean isShow = true)
        {
            if (!isShow)
            {
                G_Select_Constraint_Image.Visibility = Visibility.Visible;
                Img_UploadConstraintPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                B_UploadBadge.Visibility = Visibility.Visible;
                constraint_image = "";
            }
            else
            {
                if (File.Exists(constraint_image))
                {
                    G_Select_Constraint_Image.Visibility = Visibility.Collapsed;
                    Img_UploadConstraintPreview.Visibility = Visibility.Visible;
                    Img_ClearUploadPreview.Visibility = Visibility.Visible;
                    B_UploadBadge.Visibility = Visibility.Collapsed;
                    Img_UploadConstraintPreview.Source = ImageUtils.getImageSource(constraint_image);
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
        }

        private void TOB_EnableRefImage_Checked(object sender, RoutedEventArgs e)
        {
            // Enabling the reference image disables the engine combo, since style requests ignore
            // the engine, and the tip drops to 8.
            G_UploadRefImage.Visibility = Visibility.Visible;
            if (CB_RenderSetting != null) CB_RenderSetting.IsEnabled = false;
            updateScoreTips();
        }

        private void TOB_EnableRefImage_Unchecked(object sender, RoutedEventArgs e)
        {
            G_UploadRefImage.Visibility = Visibility.Collapsed;
            if (CB_RenderSetting != null) CB_RenderSetting.IsEnabled = true;
            updateScoreTips();
        }

        private void Btn_Select_RefImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Same picker flow as for the screenshot, but it stores the reference image path.
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    ref_image = img_path;
                    showRefImgPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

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

        private void G_UploadRefImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Takes the first dropped path as the reference image when the drag enters.
                Array fileNames = (Array)e.Data.GetData(DataFormats.FileDrop);
                ref_image = fileNames.GetValue(0).ToString();
                showRefImgPreview();
            }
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

        private void Img_ClearUploadPreview_Ref_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showRefImgPreview(false);
        }

        /// <summary>
        /// Unlike the screenshot preview, a missing file with isShow true changes nothing, so the
        /// previous preview stays visible.
        /// </summary>
        private void showRefImgPreview(Boolean isShow = true)
        {
            if (!isShow)
            {
                G_Select_RefImage.Visibility = Visibility.Visible;
                Img_UploadRefImgPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview_Ref.Visibility = Visibility.Collapsed;
                ref_image = "";
            }
            else
            {
                if (File.Exists(ref_image))
                {
                    G_Select_RefImage.Visibility = Visibility.Collapsed;
                    Img_UploadRefImgPreview.Visibility = Visibility.Visible;
                    Img_ClearUploadPreview_Ref.Visibility = Visibility.Visible;
                    Img_UploadRefImgPreview.Source = ImageUtils.getImageSource(ref_image);
                }
            }
        }

        private void CB_RenderSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps renderEngine and the generate-button tip in sync with the combo box.
            if (CB_RenderSetting?.SelectedItem is RenderEngineOption selected)
            {
                renderEngine = selected.Value;
                updateScoreTips();
            }
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The sender must be a Border; its Tag chooses the target, a missing Tag defaults to
            // "Constraint", and any other Tag is ignored.
            Border border = (Border)sender;
            String img_path = SysUtils.PasteImage();
            String tag = border.Tag?.ToString() ?? "Constraint";
            // Nothing changes unless the pasted image was written to an existing file.
            if (img_path != null && File.Exists(img_path))
            {
                if (tag.Equals("Constraint"))
                {
                    constraint_image = img_path;
                    showUploadPreview();
                }
                else if (tag.Equals("RefImage"))
                {
                    ref_image = img_path;
                    showRefImgPreview();
                }
            }
        }

        //右键粘贴图片
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the right-click as handled, then reuses the left-button paste logic with the
            // same sender.
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Title is the text shown in the combo box; Value is the mode string compared with the two
        /// mode constants.
        /// </summary>
        public class RenderEngineOption
        {
            public String Title { get; set; }
            public String Value { get; set; }
        }
    }
}
