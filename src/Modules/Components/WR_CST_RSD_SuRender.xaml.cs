/*
 * Lets the user pick a constraint image and one of two render types, submits render jobs to the
 * matching remote API, and polls them until a result image is downloaded into the window's
 * preview. doInit must run once first: it stores the cloud service, starts the background polling
 * thread and creates both API clients. doGen sends genNums prediction requests, and each accepted
 * task id is put in taskQueue. The polling thread drains that queue, and handleQuery then requeues
 * the task, reports a failure or downloads the result through doDownImage. taskQueue is shared by
 * the thread and the API callbacks under a lock. curGenNums counts jobs still open, and
 * wr_CloudService.isGening is cleared when it reaches zero.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Input;
using WinForms = System.Windows.Forms;
using WpfColor = System.Windows.Media.Color;
using WpfImage = System.Windows.Controls.Image;
using WpfTextBox = System.Windows.Controls.TextBox;

#nullable enable

namespace AIDesktopTools.Modules.Components
{
    public partial class WR_CST_RSD_SuRender : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// One entry of the render type combo box: Title is the localized text shown, and Value is
        /// the key stored in renderType and sent as render_type, either StructFirst or EffectFirst.
        /// </summary>
        public class RenderTypeOption
        {
            public string Title { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Raised by OnPropertyChanged so that bindings see a replaced RenderTypeOptions
        /// collection; the control is its own DataContext.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName)); }
        /// <summary>
        /// Item source for the render type selector. InitRenderTypeOptions clears and refills this
        /// same collection, so the setter only notifies when a caller assigns a different instance.
        /// </summary>
        public ObservableCollection<RenderTypeOption> RenderTypeOptions
        {
            get => renderTypeOptions;
            set { if (renderTypeOptions != value) { renderTypeOptions = value; OnPropertyChanged(nameof(RenderTypeOptions)); } }
        }
        private ObservableCollection<RenderTypeOption> renderTypeOptions = new ObservableCollection<RenderTypeOption>();

        /// <summary>
        /// Background loop built in initQueue that drains taskQueue and polls each task's status.
        /// </summary>
        Thread taskQueueThread;
        /// <summary>
        /// Tasks waiting to be polled. API callbacks write it and the polling thread reads it, so
        /// every access locks on the queue itself.
        /// </summary>
        Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        /// <summary>
        /// Loop condition of the polling thread; Dispose sets it false and the loop exits at its
        /// next check.
        /// </summary>
        bool taskQueueWorking = true;
        /// <summary>
        /// Makes doInit run its setup only once.
        /// </summary>
        bool isFirstInit = true;
        WR_CloudService wr_CloudService;
        /// <summary>
        /// Path of the user's constraint image; an empty string means none is selected, and doGen
        /// refuses to run unless the file exists.
        /// </summary>
        string constraint_image = "";
        string ref_image = "";
        bool enablePrompt = false;
        string renderConfig;
        /// <summary>
        /// Key of the selected render type. It picks the API client that submits, and through
        /// TaskQueueData.renderType the one that polls.
        /// </summary>
        string renderType = "StructFirst";
        /// <summary>
        /// Number of identical requests doGen submits per run; curGenNums counts down from it as
        /// each job ends in success or failure.
        /// </summary>
        int genNums = 1;
        int curGenNums = 1;
        int requeueCount = 3;
        int requeueCountCur = 0;
        /// <summary>
        /// Limit used by handleQuery for re-polling after an error response and by doDownImage for
        /// download retries, each with its own counter on the task.
        /// </summary>
        int redownCount = 3;
        ReplitscreenrenderAPI replitscreenrenderAPI;
        ReplitcolleagerenderAPI replitcolleagerenderAPI;

        public WR_CST_RSD_SuRender()
        {
            InitializeComponent();
            // The XAML can bind RenderTypeOptions directly because the control is its own
            // DataContext.
            DataContext = this;
        }

        public void doInit(WR_CloudService wr_CloudService)
        {
            // Later calls return at once, so a second cloud service passed in is ignored.
            if (!isFirstInit) return;
            isFirstInit = false;
            this.wr_CloudService = wr_CloudService;
            // The polling thread starts before the API clients below exist. It only touches them
            // once a task is queued, and that happens in callbacks of those same clients.
            initQueue();
            replitscreenrenderAPI = new ReplitscreenrenderAPI();
            replitcolleagerenderAPI = new ReplitcolleagerenderAPI();
            // Called without preserving the selection, so renderType becomes StructFirst here.
            InitRenderTypeOptions();
        }

        private void InitRenderTypeOptions(bool preserveSelection = false)
        {
            // Rebuilds both options with localized titles that embed each type's cost. With
            // preserveSelection the current renderType is looked up again, so EffectFirst gives
            // index 1. Otherwise, or if the key is not found, index 0 (StructFirst) is used.
            string? selectedValue = preserveSelection ? renderType : null;
            RenderTypeOptions.Clear();
            RenderTypeOptions.Add(new RenderTypeOption { Title = string.Format(LanguageManager.GetString("Cloud_KeepFurniturePerspective"), APICost.RunpodComfyAPI_SuRender.getStructFirstValue()), Value = "StructFirst" });
            RenderTypeOptions.Add(new RenderTypeOption { Title = string.Format(LanguageManager.GetString("Cloud_CorrectFurniturePerspective"), APICost.RunpodComfyAPI_SuRender.getEffectFirstValue()), Value = "EffectFirst" });
            if (RenderTypeOptions.Count > 0)
            {
                int idx = 0;
                if (!string.IsNullOrEmpty(selectedValue))
                {
                    int found = RenderTypeOptions.ToList().FindIndex(x => x.Value == selectedValue);
                    if (found >= 0) idx = found;
                }
                renderType = RenderTypeOptions[idx].Value;
                // Guarded by a null check. Setting the index selects the matching option in the
                // combo box, and its SelectionChanged handler then applies the same renderType.
                if (CB_RenderSetting != null) CB_RenderSetting.SelectedIndex = idx;
                updateScoreTipsByAPIType(renderType);
            }
        }

        public void RefreshLanguage()
        {
            // Re-localizes the option titles after a language change while keeping the chosen
            // render type.
            InitRenderTypeOptions(preserveSelection: true);
        }

        private void initQueue()
        {
            // The thread is created only once but started on every call; the guard in doInit keeps
            // this to a single call.
            if (taskQueueThread == null)
            {
                taskQueueThread = new Thread(new ThreadStart(delegate ()
                {
                    // Each pass takes at most one task. An empty queue sleeps 2 seconds, but a
                    // non-empty one is handled at once, so a task requeued by handleQuery is
                    // polled again on the next pass without waiting.
                    while (taskQueueWorking)
                    {
                        // Declared inside the loop so each query callback captures its own task,
                        // not the one from a later pass.
                        TaskQueueData? taskQueueData = null;
                        lock (taskQueue)
                        {
                            // Only the dequeue is under the lock; the query call runs outside it,
                            // so callbacks enqueueing from other threads are not held up by it.
                            if (taskQueue.Count > 0) taskQueueData = taskQueue.Dequeue();
                        }
                        if (taskQueueData != null)
                        {
                            // The client is chosen by the type stored on the task at submission,
                            // not by the current combo box choice. A task with any other type is
                            // dropped after dequeue.
                            string renderType = taskQueueData.renderType;
                            if (renderType.Equals("StructFirst"))
                            {
                                replitscreenrenderAPI.query(taskQueueData, (resp) => handleQuery(taskQueueData, resp));
                                continue;
                            }
                            if (renderType.Equals("EffectFirst"))
                            {
                                replitcolleagerenderAPI.query(taskQueueData, (resp) => handleQuery(taskQueueData, resp));
                                continue;
                            }
                        }
                        else
                        {
                            // Idle wait while nothing is queued.
                            Thread.Sleep(2000);
                        }
                    }
                }));
            }
            taskQueueThread.Start();
        }

        //处理查询逻辑
        private void handleQuery(TaskQueueData taskQueueData, ResponseData resp)
        {
            // Handles one polled task. If IsError, given the check that code equals 0, reports no
            // error, msg.status and msg.upscale_status decide the outcome. Otherwise the error
            // branch at the end handles the task.
            if (!resp.IsError((resp) => resp.GetInt("code") == 0) == true)
            {
                string status = resp.GetString("msg.status");
                string upscaleStatus = resp.GetString("msg.upscale_status");
                // An error path anywhere in the response turns the task into a failure, whatever
                // the status said.
                status = resp.IsPathExists("error") == true ? "failed" : status;
                // Still running in either the main or the upscale stage, so the task is put back
                // for another poll.
                if (status.Equals("processing") || upscaleStatus.Equals("processing"))
                {
                    lock (taskQueue) taskQueue.Enqueue(taskQueueData);
                    return;
                }
                // A failure ends this job: progress advances, the server's msg.error is shown and
                // curGenNums drops by one. With genNums 1, curGenNums goes from 1 to 0 and
                // isGening is cleared.
                if (status.Equals("failed"))
                {
                    wr_CloudService.incParentSimProgressVal();
                    string info = resp.GetString("msg.error");
                    info = info.Length == 0 ? resp.GetString("msg.error") : info;
                    MessageBoxUtils.Error(info, null);
                    Interlocked.Decrement(ref curGenNums);
                    if (curGenNums <= 0)
                    {
                        wr_CloudService.isGening = false;
                    }
                    return;
                }
                // Only a succeeded task whose upscale has completed is downloaded. Any other
                // combination returns without requeueing the task or changing curGenNums.
                if (status.Equals("succeeded") && upscaleStatus.Equals("completed"))
                {
                    wr_CloudService.incParentSimProgressVal();
                    string img_url2 = resp.GetString("msg.upscaled_output");
                    // A completed task without an upscaled URL is counted as finished and an error
                    // message is shown.
                    if (img_url2 == null || img_url2.Length == 0)
                    {
                        MessageBoxUtils.Error("服务器开小差了，已退还消耗积分", null);
                        if (Interlocked.Decrement(ref curGenNums) <= 0)
                        {
                            wr_CloudService.isGening = false;
                        }
                        return;
                    }
                    string img_url_real = img_url2;
                    //下载到本地缓存
                    string cache_folder = SysUtils.GetAppRootPath() + "cache\\images";
                    FileUtils.CreateDirectory(cache_folder, false);
                    // Each result gets a fresh name from GenRandNumString(16) plus .png, so that
                    // parallel jobs write separate files.
                    cache_folder = cache_folder + "\\" + ComUtils.GenRandNumString(16) + ".png";
                    doDownImage(taskQueueData, img_url_real, cache_folder);
                    return;
                }
                return;
            }
            // Error response: the task is requeued while its requeue_count is below redownCount
            // (3), which allows at most three more polls.
            if (taskQueueData.requeue_count < this.redownCount)
            {
                taskQueueData.requeue_count++;
                // Pulls the simulated progress back in proportion to the time since the task last
                // started. With sim_progress_step_cur 0.5 and 10 seconds elapsed, wt is 5 and
                // sim_progress_sim_cur drops by 0.01. The start time is then reset, so the next
                // error only measures the new interval.
                double t = (DateTime.Now - taskQueueData.taskStartTime).TotalSeconds;
                double wt = wr_CloudService.windowRender.sim_progress_step_cur * t;
                wr_CloudService.windowRender.sim_progress_sim_cur -= (wt) * (0.002);
                taskQueueData.taskStartTime = DateTime.Now;
                lock (taskQueue) taskQueue.Enqueue(taskQueueData);
                MessageBoxUtils.Error("出错，已重新加入队列...", null);
                return;
            }
            else
            {
                // Retries used up: the job counts as finished without a result.
                Interlocked.Decrement(ref curGenNums);
                wr_CloudService.incParentSimProgressVal();
                if (curGenNums <= 0)
                {
                    wr_CloudService.isGening = false;
                }
                return;
            }
        }

        //对图片进行下载
        private void doDownImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            // Downloads one result to file_path, doing the UI work on the main thread on success.
            // On failure it calls itself again until redown_count reaches redownCount, which gives
            // at most four attempts in all before the job counts as finished.
            replitscreenrenderAPI.downloadImg(img_url, file_path, delegate (ResponseData resp2)
            {
                if (!resp2.IsError(null))
                {
                    SysUtils.RunOnMain(() =>
                    {
                        wr_CloudService.windowRender.SetPreviewImageFromPath(file_path);
                        wr_CloudService.windowRender.doSaveImage(false);
                        // Interlocked keeps this decrement atomic against the ones made on
                        // callback threads.
                        Interlocked.Decrement(ref curGenNums);

                        // If the list holds only the boot_bg2 placeholder, it is cleared first so
                        // the placeholder is not kept next to real results.
                        if (wr_CloudService.windowRender.CloudGenImages.Count == 1 && wr_CloudService.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                        {
                            wr_CloudService.windowRender.CloudGenImages.Clear();
                        }
                        wr_CloudService.windowRender.CloudGenImages.Add(file_path);
                        if (curGenNums <= 0)
                        {
                            wr_CloudService.isGening = false;
                        }
                    });
                    return;
                }
                if (taskQueueData.redown_count < this.redownCount)
                {
                    taskQueueData.redown_count++;
                    MessageBoxUtils.Error("下载失败，正在重试...", null);
                    doDownImage(taskQueueData, img_url, file_path);
                    return;
                }
                Interlocked.Decrement(ref curGenNums);
                if (curGenNums <= 0)
                {
                    wr_CloudService.isGening = false;
                }
                // Refreshes the run button, passing whether any jobs are still open.
                wr_CloudService.windowRender.update_Btn_Run_Status(curGenNums > 0, "");
            });
        }

        //加载页面时
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // updateScoreTipsByAPIType reads wr_CloudService without a null check, so doInit must
            // already have run when the control loads.
            chkEnablePrompt();
            showUploadPreview();
            updateScoreTipsByAPIType(renderType);
        }

        //更新积分提示
        private void updateScoreTipsByAPIType(string type)
        {
            // Shows the cost of the chosen type on the generate button. The cost strings go
            // through int.Parse, so a non-numeric value throws, and an unknown type leaves the
            // cost at 0.
            double scoreTips = 0;
            if (type.Equals("StructFirst"))
            {
                scoreTips = int.Parse(APICost.RunpodComfyAPI_SuRender.getStructFirstValue());
            }
            else if (type.Equals("EffectFirst"))
            {
                scoreTips = int.Parse(APICost.RunpodComfyAPI_SuRender.getEffectFirstValue());
            }
            if (wr_CloudService.windowRender != null)
            {
                wr_CloudService.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(scoreTips));
            }
        }

        //检查提示词是否可用
        private void chkEnablePrompt()
        {
            // The prompt input always starts disabled, whatever the toggle state.
            EnablePrompt(false);
        }

        //释放当前页面
        public void Dispose()
        {
            // Only stops the polling loop; tasks still queued are not polled again.
            taskQueueWorking = false;
        }

        //素材库点击的时候
        public void OnCloudExampleItem_MouseDownEvent()
        {
            // Choosing a library item disables the prompt input and clears its hint.
            wr_CloudService.enablePromotInput(false, "", false);
        }
        private void Btn_Select_Constraint_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // On confirmation the chosen path becomes the constraint image and the preview is
            // refreshed; the filter limits the dialog to jpg, jpeg and png.
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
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
            }, filter: "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Img_UploadConstraintPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the preview replaces the constraint image the same way the select button
            // does.
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    constraint_image = img_path;
                    showUploadPreview();
                }
            }, filter: "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }
        private void G_UploadConstraintImage_DragEnter(object sender, DragEventArgs e)
        {
            // The file is taken as soon as a drag enters. The first path is stored without
            // checking its extension, and showUploadPreview only displays it if it exists.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                constraint_image = files[0];
                showUploadPreview(true);
            }
        }

        //开始执行生成
        public bool doGen(Action? action = null)
        {
            // Returns false without changing any state when the Pub example is selected or the
            // constraint image is missing. Otherwise it prepares and submits genNums requests and
            // returns true.
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.Pub))
            {
                MessageBoxUtils.Info(LanguageManager.GetString("Cloud_StyleComingSoon"), null);
                return false;
            }
            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"), null);
                return false;
            }
            // Only a new run resets the open-job counter and clears earlier results; while a run
            // is already going these are kept.
            if (!wr_CloudService.isGening)
            {
                curGenNums = genNums;
                wr_CloudService.windowRender.CloudGenImages.Clear();
                wr_CloudService.windowRender.switchImgPreviewLayout("default");
            }
            // From here on isGening is set. The early returns above happen before this point.
            wr_CloudService.windowRender.sim_progress_step = genNums;
            wr_CloudService.isGening = true;
            wr_CloudService.genCallback = action;
            // info holds the request fields, and the nested file dictionary under _FILE_ holds
            // paths of files to upload.
            Dictionary<string, object> info = new Dictionary<string, object>();
            Dictionary<string, object> file = new Dictionary<string, object>();
            info["example_type"] = wr_CloudService.curCloudExampleItem.Name;

            //对原图进行压缩
            string ext = ".jpg";

            //路径 原图缓存
            string cache_folder = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cache_folder, false);
            string newUrl = cache_folder + "\\temp_tre3d_constraint_img" + ext;
            //伸缩原图
            ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 1024, newUrl, null);
            // ResizeImageByMaxLenAndSave writes a copy limited by 1024 to one fixed cache path,
            // which each run overwrites, and that copy is what is uploaded.
            file["input_image"] = newUrl;
            info["async"] = "true";
            info["_FILE_"] = file;
            // Read straight from the toggle as the string 1 or 0; the positive prompt text is only
            // added when it is 1.
            info["enable_prompt"] = TOB_EnablePrompt.IsChecked == true ? "1" : "0";
            info["cloud_service_type"] = wr_CloudService.cloud_service_type;
            info["render_type"] = renderType;
            if (info["enable_prompt"].ToString().Equals("1"))
            {
                info["prompt"] = wr_CloudService.windowRender.TB_PosText.Text;
            }
            // Turns info into a JSON object one level deep, with every value as a string, so
            // _FILE_ becomes an object with an input_image path. The JSON text is stored in
            // renderConfig, while the dictionary itself is what the APIs receive.
            JObject json = new JObject();
            foreach (var item in info)
            {
                if (item.Value is Dictionary<string, object> dictionary)
                {
                    JObject subJson = new JObject();
                    foreach (var subItem in dictionary)
                    {
                        subJson[subItem.Key] = subItem.Value.ToString();
                    }
                    json[item.Key] = subJson;
                }
                else
                {
                    json[item.Key] = item.Value.ToString();
                }
            }
            renderConfig = "";
            renderConfig = json.ToString();
            // Marks the run button busy and starts the simulated progress for genNums images.
            wr_CloudService.windowRender.update_Btn_Run_Status(true, "");
            Dictionary<int, object> genNumsSim = new Dictionary<int, object>();
            genNumsSim.Add(0, genNums);
            wr_CloudService.windowRender.startSimGening(genNumsSim);
            wr_CloudService.startSimProgress();
            // Copied so that each callback uses the type this run was submitted with, even if the
            // user changes the combo box before the response arrives.
            string submittedRenderType = renderType;
            // All genNums requests share the same info dictionary.
            for (int i = 0; i < genNums; ++i)
            {
                if (submittedRenderType.Equals("StructFirst"))
                {
                    replitscreenrenderAPI.predictions(info, delegate (ResponseData resp)
                    {
                        handlePredictionsResp(resp, submittedRenderType);
                    });
                }
                else if (submittedRenderType.Equals("EffectFirst"))
                {
                    replitcolleagerenderAPI.predictions(info, delegate (ResponseData resp)
                    {
                        handlePredictionsResp(resp, submittedRenderType);
                    });
                }
            }
            return true;
        }

        //处理返回结果
        private void handlePredictionsResp(ResponseData resp, string renderType)
        {
            // A successful submission gives a task id in msg.id. The task is stored with its
            // render type, start time and the current example and service type, then queued for
            // polling.
            if (!resp.IsError((resp) => resp.GetInt("code") == 0) == true)
            {
                string task_id = resp.GetString("msg.id");
                TaskQueueData data = new TaskQueueData();
                data.task_id = task_id;
                data.renderType = renderType;
                data.taskStartTime = DateTime.Now;
                data.AddExtraData("example_type", wr_CloudService.curCloudExampleItem.Name);
                data.AddExtraData("cloud_service_type", wr_CloudService.cloud_service_type);
                lock (taskQueue) taskQueue.Enqueue(data);
                return;
            }
            // A rejected submission advances progress, ends the generating state and shows msg;
            // curGenNums is not changed here.
            wr_CloudService.incParentSimProgressVal();
            wr_CloudService.isGening = false;
            MessageBoxUtils.Error(resp.GetString("msg"), null);
        }

        //渲染风格切换
        private void CB_RenderSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes whose item is not an option, such as an empty selection, are
            // ignored.
            if (CB_RenderSetting?.SelectedItem is RenderTypeOption option)
            {
                renderType = option.Value;
                updateScoreTipsByAPIType(renderType);
            }
        }

        //页面销毁时
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        //文件拖拽上传时
        private void G_UploadConstraintImage_Drop(object sender, DragEventArgs e)
        {
            // Only signals a copy for file drops; the file itself is read in
            // G_UploadConstraintImage_DragEnter.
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
            // The field follows the toggle, but doGen reads the toggle itself.
            enablePrompt = true;
            EnablePrompt(enablePrompt);
        }
        private void EnablePrompt(bool isEnable)
        {
            // Turns the prompt input on with a localized hint, or off with no hint. The
            // null-conditional calls skip the service while wr_CloudService is not yet set.
            wr_CloudService?.enablePromotInput(isEnable, isEnable ? LanguageManager.GetString("Cloud_Render3DPromptHint") : "", false);
            if (wr_CloudService?.windowRender?.TB_NegText != null)
            {
                // The negative prompt box is disabled whether the prompt is on or off.
                wr_CloudService.windowRender.TB_NegText.IsEnabled = false;
            }
        }

        private void TOB_EnablePrompt_Unchecked(object sender, RoutedEventArgs e)
        {
            enablePrompt = false;
            EnablePrompt(enablePrompt);
        }

        //更新上传预览
        private void showUploadPreview(bool isShow = true)
        {
            // false resets the view to the empty upload state and forgets the image. true shows
            // the image only when the file exists and otherwise leaves the view unchanged.
            if (isShow == false)
            {
                G_Select_Constraint_Image.Visibility = Visibility.Visible;
                Img_UploadConstraintPreview.Visibility = Visibility.Hidden;
                Img_ClearUploadPreview.Visibility = Visibility.Hidden;
                B_UploadBadge.Visibility = Visibility.Visible;
                constraint_image = "";
            }
            else
            {
                if (File.Exists(constraint_image))
                {
                    double width = Img_UploadConstraintPreview.ActualWidth;
                    double height = Img_UploadConstraintPreview.ActualHeight;
                    G_Select_Constraint_Image.Visibility = Visibility.Hidden;
                    Img_UploadConstraintPreview.Visibility = Visibility.Visible;
                    Img_ClearUploadPreview.Visibility = Visibility.Visible;
                    B_UploadBadge.Visibility = Visibility.Hidden;
                    Img_UploadConstraintPreview.Source = ImageUtils.getImageSource(constraint_image);
                    // Also gives the image to the window as the before side of its comparison
                    // view.
                    wr_CloudService?.windowRender?.SetCompareBeforeImageFromPath(constraint_image);
                }
            }
        }

        //点击上传预览
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The sender must be a Border whose Tag names the target; only Constraint is handled,
            // and other tags do nothing.
            Border b = (Border)sender;
            string path = SysUtils.PasteImage();
            string kind = b.Tag.ToString();
            // A null or missing pasted path is ignored.
            if (path != null && File.Exists(path))
            {
                if (kind.Equals("Constraint"))
                {
                    constraint_image = path;
                    showUploadPreview();
                }
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right-click pastes too; marking the event handled stops it from routing further.
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Forgets the selected constraint image and restores the upload prompt.
            showUploadPreview(false);
        }

    }
}
