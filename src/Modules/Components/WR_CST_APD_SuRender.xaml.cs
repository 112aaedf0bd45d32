/*
 * A WPF panel that sends a constraint image to one of two cloud render services and collects the
 * finished images. The user picks the image by file dialog, drag, or paste, and chooses a render
 * type. doGen then sends that many prediction requests, and each task id returned is put on a
 * shared queue. A background thread started by doInit polls each queued task, requeuing it while
 * it is still processing. A finished image is downloaded into the cache and added to the preview
 * list. A shared counter, curGenNums, tracks outstanding tasks, and the parent's isGening flag is
 * cleared once that counter reaches zero.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using HandyControl.Controls;
using Newtonsoft.Json.Linq;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using TextBox = System.Windows.Controls.TextBox;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_CST_APD_SuRender.xaml 的交互逻辑
    /// </summary>
    public partial class WR_CST_APD_SuRender : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged so bindings on this control, which is its own DataContext,
        /// refresh for the named property.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Pending tasks shared between the polling thread and the response callbacks; every
        /// Enqueue and Dequeue is done under a lock on this queue.
        /// </summary>
        private Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        private Thread taskQueueThread = null;
        /// <summary>
        /// Loop flag for the polling thread; Dispose sets it false so the thread leaves its loop at
        /// its next check.
        /// </summary>
        private bool taskQueueWorking = true;
        private bool isFirstInit = true;
        private string constraint_image = "";
        private string ref_image = "";
        /// <summary>
        /// Must hold "StructFirst" or "EffectFirst", the names the dispatch switches match;
        /// setRenderType derives it from a border name.
        /// </summary>
        private string renderType = "StructFirst";
        private int genNums = 1;
        /// <summary>
        /// Outstanding task count for the current batch, decremented with Interlocked from
        /// callbacks; at zero or below, generation is marked finished.
        /// </summary>
        private int curGenNums = 1;
        private int requeueCount = 3;
        private int requeueCountCur = 0;
        /// <summary>
        /// Retry limit used both for requeuing a failed status query and for retrying a failed
        /// download.
        /// </summary>
        private int redownCount = 3;
        private WR_CloudService_Arch wr_CloudService_Arch;
        private WR_CST_ArchPlanDesign wr_CST_ArchPlanDesign;
        private bool enablePrompt = false;
        private string renderConfig;
        private ReplitscreenrenderAPI replitscreenrenderAPI;
        private ReplitcolleagerenderAPI replitcolleagerenderAPI;

        public WR_CST_APD_SuRender()
        {
            InitializeComponent();
            // Binds the XAML to this control's own properties.
            this.DataContext = this;
        }
        /// <summary>
        /// Only the first call does any work, because isFirstInit is cleared before setup. That
        /// first call takes the parent and its cloud service, and starts the polling thread. It
        /// creates both API clients and appends each render type's cost to its button label.
        /// </summary>
        public void doInit(WR_CST_ArchPlanDesign wr_CST_ArchPlanDesign)
        {
            if (!isFirstInit) return;
            isFirstInit = false;
            this.wr_CST_ArchPlanDesign = wr_CST_ArchPlanDesign;
            this.wr_CloudService_Arch = this.wr_CST_ArchPlanDesign.wr_CloudService_Arch;
            initQueue();
            replitscreenrenderAPI = new ReplitscreenrenderAPI();
            replitcolleagerenderAPI = new ReplitcolleagerenderAPI();

            update_rendertype_score(B_StructFirst, APICost.RunpodComfyAPI_SuRender.getStructFirstValue());
            update_rendertype_score(B_EffectFirst, APICost.RunpodComfyAPI_SuRender.getEffectFirstValue());
        }
        /// <summary>
        /// Appends the cost in brackets to the first TextBlock found in the border, e.g. "Render"
        /// with score "5" becomes "Render(5)". Repeated calls would append again, so doInit's
        /// first-call guard keeps this to one run per label.
        /// </summary>
        private void update_rendertype_score(Border border, String score)
        {
            TextBlock textBlock = ElementController.FindChild<TextBlock>(border);
            textBlock.Text = textBlock.Text + "(" + score + ")";
        }

        /// <summary>
        /// Builds the polling thread only if none exists, then starts it. The thread dequeues one
        /// task at a time and sends a status query to the API matching the task's render type. Each
        /// reply goes to handleQuery, which may requeue the task, so a running task is polled
        /// repeatedly. When the queue is empty it sleeps 500 ms before checking again.
        /// </summary>
        private void initQueue()
        {
            if (this.taskQueueThread == null)
            {
                this.taskQueueThread = new Thread(() =>
                {
                    while (this.taskQueueWorking)
                    {
                        if (this.taskQueue.Count > 0)
                        {
                            TaskQueueData taskQueueData;
                            lock (this.taskQueue) { taskQueueData = this.taskQueue.Dequeue(); }
                            switch (taskQueueData.renderType)
                            {
                                case "StructFirst":
                                    replitscreenrenderAPI.query(taskQueueData, (resp) =>
                                    {
                                        handleQuery(taskQueueData, resp);
                                    });
                                    break;
                                case "EffectFirst":
                                    replitcolleagerenderAPI.query(taskQueueData, (resp) =>
                                    {
                                        handleQuery(taskQueueData, resp);
                                    });
                                    break;
                            }

                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                });
            }
            this.taskQueueThread.Start();
        }
        /// <summary>
        /// A reply counts as valid only when its "code" is 0. In that case, msg.status and
        /// msg.upscale_status decide the outcome, and an "error" path in the reply forces the
        /// status to "failed".
        /// </summary>
        private void handleQuery(TaskQueueData taskQueueData, ResponseData resp)
        {
            if (!resp.IsError((resp2) =>
            {
                return resp2.GetInt("code") == 0;
            }))
            {
                String status = resp.GetString("msg.status");
                String upscale_status = resp.GetString("msg.upscale_status");
                status = resp.IsPathExists("error") ? "failed" : status;

                // Either stage still running puts the task back at the queue's tail, so it is
                // polled again on a later pass.
                if (status.Equals("processing")|| upscale_status.Equals("processing"))
                {
                    lock (this.taskQueue) { this.taskQueue.Enqueue(taskQueueData); }
                }
                else if (status.Equals("failed"))
                {
                    // A failed task still advances the simulated progress and consumes one slot of
                    // the batch counter.
                    wr_CloudService_Arch.incParentSimProgressVal();
                    String error = resp.GetString("msg.error");
                    error = error.Length == 0 ? resp.GetString("msg.error") : error;
                    MessageBoxUtils.Error(error);
                    Interlocked.Decrement(ref curGenNums);
                    if (curGenNums <= 0)
                    {
                        this.wr_CloudService_Arch.isGening = false;
                    }
                }
                else if (status.Equals("succeeded") && upscale_status.Equals("completed"))
                {
                    wr_CloudService_Arch.incParentSimProgressVal();
                    String img_url = resp.GetString("msg.upscaled_output");
                    // An empty upscaled_output is treated as a server failure; the task is counted
                    // down without downloading anything.
                    if (img_url == null || img_url.Length == 0)
                    {
                        MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                        if (Interlocked.Decrement(ref curGenNums) <= 0)
                        {
                            this.wr_CloudService_Arch.isGening = false;
                        }
                        return;
                    }
                    String cur_img_url = img_url;
                    String dir = SysUtils.GetAppRootPath() + "cache\\images";
                    FileUtils.CreateDirectory(dir);
                    // Saves under cache\images with a random 16-character name, so several images
                    // in one batch do not overwrite each other.
                    dir = dir + "\\" + ComUtils.GenRandNumString(16) + ".png";

                    doDownImage(taskQueueData, cur_img_url, dir);
                }
            }
            else
            {

                // An invalid reply is retried up to redownCount times (3), counted per task in
                // requeue_count.
                if (taskQueueData.requeue_count < this.redownCount)
                {
                    taskQueueData.requeue_count += 1;
                    // The simulated progress is pulled back in proportion to the time spent on the
                    // attempt. For example, a step of 2 over 10 seconds removes 2 × 10 × 0.002 =
                    // 0.04. The start time is then reset for the next attempt.
                    var cost = (DateTime.Now - taskQueueData.taskStartTime).TotalSeconds;
                    var exp_step_cost = wr_CloudService_Arch.windowRender.sim_progress_step_cur * cost;
                    wr_CloudService_Arch.windowRender.sim_progress_sim_cur -= exp_step_cost * 0.002;
                    taskQueueData.taskStartTime = DateTime.Now;
                    lock (this.taskQueue) { this.taskQueue.Enqueue(taskQueueData); }
                    MessageBoxUtils.Error("出错，已重新加入队列...");
                }
                else
                {
                    // Out of retries, the task is given up and counted down like a failure.
                    if (Interlocked.Decrement(ref curGenNums) <= 0)
                    {
                        this.wr_CloudService_Arch.isGening = false;
                    }
                    wr_CloudService_Arch.incParentSimProgressVal();
                }
            }
        }
        /// <summary>
        /// Downloads through replitscreenrenderAPI for both render types. On failure it calls
        /// itself again, up to redownCount times per task, using redown_count.
        /// </summary>
        private void doDownImage(TaskQueueData taskQueueData, String img_url, String file_path)
        {
            replitscreenrenderAPI.downloadImg(img_url, file_path, (resp2) =>
            {
                if (!resp2.IsError(null))
                {
                    // UI updates run on the main thread, where the preview is set, the image
                    // saved, and its path added to CloudGenImages.
                    SysUtils.RunOnMain(() =>
                    {
                        wr_CloudService_Arch.windowRender.SetPreviewImageFromPath(file_path);
                        wr_CloudService_Arch.windowRender.doSaveImage(false);
                        Interlocked.Decrement(ref curGenNums);
                        // If the list holds only the boot_bg2 placeholder, the placeholder is
                        // removed before the first real image is added.
                        if (wr_CloudService_Arch.windowRender.CloudGenImages.Count == 1 && wr_CloudService_Arch.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                        {
                            wr_CloudService_Arch.windowRender.CloudGenImages.Clear();
                        }
                        wr_CloudService_Arch.windowRender.CloudGenImages.Add(file_path);
                        if (curGenNums <= 0)
                        {
                            this.wr_CloudService_Arch.isGening = false;
                        }
                    });
                }
                else
                {
                    if (taskQueueData.redown_count < this.redownCount)
                    {
                        taskQueueData.redown_count += 1;
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        Interlocked.Decrement(ref curGenNums);
                        if (curGenNums <= 0)
                        {
                            this.wr_CloudService_Arch.isGening = false;
                        }
                        // After the last download retry fails, the run button's busy state follows
                        // whether any tasks remain.
                        wr_CloudService_Arch.windowRender.update_Btn_Run_Status(curGenNums > 0, "");
                    }
                }
            });
        }
        /// <summary>
        /// On load, the prompt input is turned off. The button tip shows the StructFirst cost, and
        /// any constraint image already chosen is shown again.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            chkEnablePrompt();
            updateScoreTipsByAPIType("StructFirst");
            showUploadPreview();
        }
        /// <summary>
        /// Parses the configured cost string as an integer. A type other than the two known names
        /// leaves the cost at 0.
        /// </summary>
        private void updateScoreTipsByAPIType(String type)
        {
            double cost = 0;
            if (type.Equals("StructFirst"))
            {
                cost = int.Parse(APICost.RunpodComfyAPI_SuRender.getStructFirstValue());
            }
            else if (type.Equals("EffectFirst"))
            {
                cost = int.Parse(APICost.RunpodComfyAPI_SuRender.getEffectFirstValue());
            }
            if ( wr_CloudService_Arch.windowRender != null)
            {
                wr_CloudService_Arch.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(cost));
            }
        }
        private void chkEnablePrompt()
        {
            EnablePrompt(false);
        }
        /// <summary>
        /// Stops only the polling loop; the thread may still finish its current iteration or a
        /// sleep of up to 500 ms.
        /// </summary>
        public void Dispose()
        {
            this.taskQueueWorking = false;
        }

        public void OnCloudExampleItem_MouseDownEvent()
        {
            wr_CloudService_Arch.enablePromotInput(false, "");
        }

        /// <summary>
        /// After a file is chosen, the path is stored and the preview shown; the delayed task then
        /// only reads the preview's size on the main thread.
        /// </summary>
        private void Btn_Select_Constraint_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((bool IsOK, String img_path) =>
            {
                if (IsOK)
                {
                    this.constraint_image = img_path;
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
        private void Img_UploadConstraintPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((bool IsOK, String img_path) =>
            {
                if (IsOK)
                {
                    this.constraint_image = img_path;
                    showUploadPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }
        /// <summary>
        /// Takes the first dropped path as the constraint image without checking its extension;
        /// showUploadPreview shows nothing if no file exists there.
        /// </summary>
        private void G_UploadConstraintImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                this.constraint_image = files[0];
                showUploadPreview();
            }
        }

        /// <summary>
        /// Starts a batch and returns false when it refuses to start. If no batch is running, the
        /// counter is reset to genNums and old images are cleared. If one is running, the new
        /// requests join the same counter and image list.
        /// </summary>
        public bool doGen(System.Action action = null)
        {
            bool wasGening = this.wr_CloudService_Arch.isGening;
            if (!this.wr_CloudService_Arch.isGening)
            {
                this.curGenNums = this.genNums;
                this.wr_CloudService_Arch.windowRender.CloudGenImages.Clear();
                this.wr_CloudService_Arch.windowRender.switchImgPreviewLayout("default");
            }
            wr_CloudService_Arch.windowRender.sim_progress_step = this.genNums;
            this.wr_CloudService_Arch.isGening = true;
            this.wr_CloudService_Arch.genCallback = action;
            var config = new Dictionary<string, object>();
            var loadimage_raw = new Dictionary<string, object>();

            // The Pub example is refused, and isGening is restored to its value before this call
            // so a refusal does not leave the flag set.
            if (this.wr_CloudService_Arch.curCloudExampleItem.Name.Equals(CloudExampleMaps.Pub))
            {
                MessageBoxUtils.Info(LanguageManager.GetString("Cloud_StyleComingSoon"));
                this.wr_CloudService_Arch.isGening = wasGening;
                return false;
            }
            config["example_type"] = this.wr_CloudService_Arch.curCloudExampleItem.Name;

            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"));
                this.wr_CloudService_Arch.isGening = wasGening;
                return false;
            }
            //保存为临时文件
            String ext = ".jpg";
            String dir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(dir);
            // The constraint image is scaled so its longest side is at most 1024 and saved to one
            // fixed temp path, which each call overwrites.
            dir = dir + "\\temp_arch_surender_constraint_img" + ext;
            ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 1024, dir);
            loadimage_raw["input_image"] = dir;

            config["async"] = "true";
            config["_FILE_"] = loadimage_raw;
            // The prompt text is sent only when the toggle is checked.
            config["enable_prompt"] = TOB_EnablePrompt.IsChecked.Value ? "1" : "0";
            config["cloud_service_type"] = wr_CloudService_Arch.cloud_service_type;
            config["render_type"] = renderType;
            if (config["enable_prompt"].ToString().Equals("1"))
            {
                config["prompt"] = ((TextBox)wr_CloudService_Arch.windowRender.TB_PosText).Text;
            }

            // Flattens config into JSON for renderConfig. Nested dictionaries, such as _FILE_,
            // become objects of strings, and every other value becomes a string. The requests
            // themselves are sent with the config dictionary.
            JObject config_params = new JObject();
            foreach (var item in config)
            {
                if (item.Value is Dictionary<string, object>)
                {
                    Dictionary<string, object> itemMap = (Dictionary<string, object>)item.Value;
                    JObject param_node = new JObject();
                    foreach (var item2 in itemMap)
                    {
                        param_node[item2.Key] = item2.Value.ToString();
                    }
                    config_params[item.Key] = param_node;
                }
                else
                {
                    config_params[item.Key] = item.Value.ToString();
                }
            }
            renderConfig = "";
            renderConfig = config_params.ToString();
            wr_CloudService_Arch.windowRender.update_Btn_Run_Status(true, "");
            var simItems = new Dictionary<int, object>();
            simItems[0] = this.genNums;
            // Starts the simulated progress for genNums items before the requests go out.
            this.wr_CloudService_Arch.windowRender.startSimGening(simItems);
            this.wr_CloudService_Arch.startSimProgress();
            // Sends one prediction request per image; each reply arrives separately in
            // handlePredictionsResp.
            for (int i = 0; i < this.genNums; i++)
            {
                switch (renderType)
                {
                    case "StructFirst":
                        replitscreenrenderAPI.predictions(config, (resp) =>
                        {
                            handlePredictionsResp(resp, renderType);
                        });
                        break;
                    case "EffectFirst":
                        replitcolleagerenderAPI.predictions(config, (resp) =>
                        {

                            handlePredictionsResp(resp, renderType);

                        });
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// On a valid reply, the returned task id is queued with its render type, start time, and
        /// example/service names, and the polling thread takes over. On an error, generation is
        /// marked finished and the server's msg is shown.
        /// </summary>
        private void handlePredictionsResp(ResponseData resp, String renderType)
        {
            if (!resp.IsError((resp2) =>
            {
                return resp2.GetInt("code") == 0;
            }))
            {
                var task_id = resp.GetString("msg.id");
                TaskQueueData taskQueueData = new TaskQueueData();
                taskQueueData.task_id = task_id;
                taskQueueData.renderType = renderType;
                taskQueueData.taskStartTime = DateTime.Now;
                taskQueueData.AddExtraData("example_type", this.wr_CloudService_Arch.curCloudExampleItem.Name);
                taskQueueData.AddExtraData("cloud_service_type", this.wr_CloudService_Arch.cloud_service_type);
                lock (this.taskQueue) { this.taskQueue.Enqueue(taskQueueData); }
            }
            else
            {
                wr_CloudService_Arch.incParentSimProgressVal();
                this.wr_CloudService_Arch.isGening = false;
                MessageBoxUtils.Error(resp.GetString("msg"));
            }
        }

        private void B_StructFirst_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            setRenderType(sender);
        }

        private void B_EffectFirst_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            setRenderType(sender);
        }
        /// <summary>
        /// Restyles a render-type border. Active means border and text brush SCB_4, border
        /// thickness 2, and bold text; inactive means SCB_3 border, thickness 1, and SCB_1 text.
        /// </summary>
        private void setRenderTypeStatus(Border _border, bool isActive)
        {
            _border.Background = ThemeUtils.getSolidColorBrush("SCB_2");
            _border.BorderBrush = ThemeUtils.getSolidColorBrush(isActive ? "SCB_4" : "SCB_3");
            _border.BorderThickness = new Thickness(isActive ? 2 : 1);
            TextBlock textBlock = ElementController.FindChild<TextBlock>(_border);
            if (textBlock != null)
            {
                textBlock.Foreground = ThemeUtils.getSolidColorBrush(isActive ? "SCB_4" : "SCB_1");
                textBlock.FontWeight = isActive ? FontWeights.Bold : FontWeights.Normal;
            }
        }
        /// <summary>
        /// Clears both borders, highlights the clicked one, and takes the render type from its
        /// name, e.g. "B_EffectFirst" becomes "EffectFirst". The cost tip is then updated to match.
        /// </summary>
        private void setRenderType(object sender)
        {
            foreach (var item in new Border[] { B_StructFirst, B_EffectFirst })
            {
                setRenderTypeStatus(item, false);
            }

            Border curBorder = sender as Border;
            setRenderTypeStatus(curBorder, true);
            String _renderType = curBorder.Name;
            this.renderType = _renderType.Replace("B_", "");
            updateScoreTipsByAPIType(this.renderType);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Allows a copy effect only when the dragged data carries files.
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

        private void TOB_EnablePrompt_Checked(object sender, RoutedEventArgs e)
        {
            enablePrompt = true;
            EnablePrompt(enablePrompt);
        }
        /// <summary>
        /// The null check lets this run before doInit has set the service, when there is nothing to
        /// update yet.
        /// </summary>
        private void EnablePrompt(bool isEnable)
        {
            wr_CloudService_Arch?.enablePromotInput(isEnable, isEnable ? LanguageManager.GetString("Cloud_EnterImageDescription") : "");
        }

        private void TOB_EnablePrompt_Unchecked(object sender, RoutedEventArgs e)
        {
            enablePrompt = false;
            EnablePrompt(enablePrompt);
        }

        /// <summary>
        /// With false, shows the picker again and forgets the chosen path. With true, does nothing
        /// when the path has no file. Otherwise it shows the preview and the clear button, and
        /// passes the image to the compare view's before side.
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_Constraint_Image.Visibility = Visibility.Visible;
                Img_UploadConstraintPreview.Visibility = Visibility.Hidden;
                Img_ClearUploadPreview.Visibility = Visibility.Hidden;
                this.constraint_image = "";
            }
            else
            {
                if (!File.Exists(constraint_image))
                {
                    return;
                }
                double width = Img_UploadConstraintPreview.ActualWidth;
                double height = Img_UploadConstraintPreview.ActualHeight;
                G_Select_Constraint_Image.Visibility = Visibility.Hidden;
                Img_UploadConstraintPreview.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Visible;
                Img_UploadConstraintPreview.Source = ImageUtils.getImageSource(constraint_image);
                wr_CloudService_Arch?.windowRender?.SetCompareBeforeImageFromPath(constraint_image);
            }
        }

        /// <summary>
        /// Pastes an image from the clipboard; the border's Tag must be "Constraint" and the
        /// returned path must exist for it to be used.
        /// </summary>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border curBorder = ((Border)sender);
            var path = SysUtils.PasteImage();
            var tag = curBorder.Tag.ToString();
            if (path != null && File.Exists(path))
            {
                if (tag.Equals("Constraint"))
                {
                    this.constraint_image = path;
                    showUploadPreview();
                }
            }
        }

        /// <summary>
        /// Marks the right-click handled so it goes no further, then reuses the left-click paste
        /// logic.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }
    }


}
