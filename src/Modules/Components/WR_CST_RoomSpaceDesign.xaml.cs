/*
 * Collects a constraint image and an optional reference image, builds a request from the current
 * example, constraint type and render mode, and submits generation jobs to one of three remote
 * APIs. Each returned task id goes into one of two queues, and a background thread per queue polls
 * it, requeueing tasks that are still running. When a task completes, its image is downloaded into
 * the app cache and handed to the render window. curGenNums counts outstanding jobs and is
 * decremented on each terminal outcome; when it reaches zero, wr_CloudService.isGening is cleared.
 * The other methods switch panels, prompt boxes and the reference-image toggle depending on
 * whether the current example is the FengGe (Render3DDetailed) one or the TiKuai one.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Windows;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static AIDesktopTools.Utils.FileUtils;
using Image = System.Windows.Controls.Image;
using ComboBox = System.Windows.Controls.ComboBox;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Point = System.Windows.Point;
using System.Collections.ObjectModel;
using Clipboard = System.Windows.Clipboard;
using System.Windows.Documents;
using AIDesktopTools.Modules;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_CST_RoomSpaceDesign.xaml 的交互逻辑
    /// </summary>
    public partial class WR_CST_RoomSpaceDesign : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Poller for taskQueue, which holds RunPod jobs. initQueue creates and starts it once.
        /// </summary>
        Thread taskQueueThread;
        /// <summary>
        /// Poller for interior3DTaskQueue, which holds jobs from the Flux (Interior3DDetailsAPI)
        /// and NanoBanana Pro APIs. initInterior3DQueue creates and starts it.
        /// </summary>
        Thread interior3DTaskQueueThread;


        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by the collection property setters so XAML bindings pick up a replaced
        /// collection; changes inside a collection are reported by the ObservableCollection itself.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Items shown in CB_ConstraintType. setConstraintTypeItems changes them in place (Clear
        /// then Add) rather than replacing the collection, so the setter below is not involved in
        /// those changes.
        /// </summary>
        private ObservableCollection<CloudConstraintTypeItem> cloudConstraintTypeItems = new ObservableCollection<CloudConstraintTypeItem>();
        public ObservableCollection<CloudConstraintTypeItem> CloudConstraintTypeItems
        {
            get { return cloudConstraintTypeItems; }
            set
            {
                if (cloudConstraintTypeItems != value)
                {
                    cloudConstraintTypeItems = value;
                    OnPropertyChanged("CloudConstraintTypeItems");
                }
            }
        }
        /// <summary>
        /// Assigned in doInit. doGen, the toggle handlers and the selection handlers dereference it
        /// without a null check, so they assume doInit has already run.
        /// </summary>
        private WR_CloudService wr_CloudService;
        /// <summary>
        /// Holds the JSON text of the last request body that doGen built.
        /// </summary>
        private string renderConfig;
        /// <summary>
        /// Created only in UserControl_Loaded on the first load. The taskQueue poller and the
        /// non-FengGe branch of doGen both call it, so they depend on the control having been
        /// loaded.
        /// </summary>
        private RunpodAPI runpodAPI;
        /// <summary>
        /// Created on demand in initInterior3DQueue and then reused for every Flux submission, poll
        /// and download.
        /// </summary>
        private Interior3DDetailsAPI interior3DDetailsAPI;
        /// <summary>
        /// Created on demand in initInterior3DQueue for the interior_pro mode, with the
        /// "/predictions" endpoint.
        /// </summary>
        private NanoBananaProAPI nanoBananaProAPI;
        /// <summary>
        /// Shared between the submission callbacks and the poller thread. Every Enqueue and Dequeue
        /// in this file locks the queue object itself.
        /// </summary>
        Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        /// <summary>
        /// Same locking rule as taskQueue. Entries carry an api_type extra ("flux" or "banana_pro")
        /// that selects the API used to poll them.
        /// </summary>
        Queue<TaskQueueData> interior3DTaskQueue = new Queue<TaskQueueData>();
        /// <summary>
        /// Loop condition for both pollers. Dispose sets it to false, and each loop then exits
        /// after its current iteration or sleep.
        /// </summary>
        private bool taskQueueWorking = true;
        /// <summary>
        /// Makes doInit's full setup, including starting both threads, happen only once.
        /// </summary>
        private bool isFirstInit = true;
        private bool isUserControlLoaded = false;
        /// <summary>
        /// Path of the chosen constraint image; an empty string means none.
        /// showUploadPreview(false) resets it.
        /// </summary>
        private string constraint_image = "";
        /// <summary>
        /// Path of the chosen reference image; an empty string means none. showRefImgPreview(false)
        /// resets it.
        /// </summary>
        private string ref_image = "";
        /// <summary>
        /// Number of jobs chosen in the generation-count selector, from 1 to 4. initGenNums checks
        /// item 1 at start, which matches this initial value.
        /// </summary>
        private int genNums = 1;
        /// <summary>
        /// Outstanding job counter. The worker callbacks lower it with Interlocked.Decrement, and
        /// isGening is cleared once it is at or below zero.
        /// </summary>
        private int curGenNums = 1;
        private int requeueCount = 3;
        private int requeueCountCur = 0;
        /// <summary>
        /// Limit shared by query retries (requeue_count) and download retries (redown_count); with
        /// 3, a task gets at most three of each.
        /// </summary>
        private int redownCount = 3;
        private string renderModeValue = RenderModeInterior20;// 3D渲染模式：interior2.0/interior_pro
        private const string RenderModeInterior20 = "interior2.0";
        private const string RenderModeInterior10 = "interior1.0";
        private const string RenderModeInteriorPro = "interior_pro";
        /// <summary>
        /// Whether the user prompt box is active in the FengGe example; the TOB_EnablePrompt
        /// handlers set it.
        /// </summary>
        private bool enablePrompt = false;
        /// <summary>
        /// Last prompt the user typed in the FengGe example. It is kept so the text survives
        /// switching examples or turning the prompt toggle off and on.
        /// </summary>
        private string savedFengGePrompt = "";

        /// <summary>
        /// Localized hint text. IsValidUserPrompt compares against it so the hint is never saved as
        /// the user's own prompt.
        /// </summary>
        private string FengGePromptPlaceholder
        {
            get { return LanguageManager.GetString("Cloud_Render3DPromptHint"); }
        }

        /// <summary>
        /// Items for the generation-count selector, filled by initGenNums.
        /// </summary>
        public ObservableCollection<CloudGenNumItem> CloudGenNumItems { 
            get => cloudGenNumItems; set
            {
                if (cloudGenNumItems != value)
                {
                    cloudGenNumItems = value;
                    OnPropertyChanged("CloudGenNumItems");
                }
            }
        }
        private ObservableCollection<CloudGenNumItem> cloudGenNumItems = new ObservableCollection<CloudGenNumItem>();
        /// <summary>
        /// An entry in CB_RenderSetting: Title is the localized label, and Value is one of the
        /// RenderModeInterior* constants.
        /// </summary>
        public class RenderModeOption
        {
            public string Title { get; set; }
            public string Value { get; set; }
        }

        private ObservableCollection<RenderModeOption> renderModeOptions = new ObservableCollection<RenderModeOption>();
        public ObservableCollection<RenderModeOption> RenderModeOptions
        {
            get => renderModeOptions;
            set
            {
                if (renderModeOptions != value)
                {
                    renderModeOptions = value;
                    OnPropertyChanged("RenderModeOptions");
                }
            }
        }

        public WR_CST_RoomSpaceDesign()
        {
            InitializeComponent();
            // Binding to itself lets the XAML bind directly to CloudConstraintTypeItems,
            // CloudGenNumItems and RenderModeOptions.
            this.DataContext = this;
        }

        /// <summary>
        /// Called with the owning service before generation. The first call stores the service,
        /// starts both pollers and sets up the UI; later calls only re-evaluate the constraint list
        /// for the example that is now selected.
        /// </summary>
        public void doInit(WR_CloudService wr_CloudService)
        {
            if (!isFirstInit)
            {
                UpdateConstraintTypeForExample();
                return;
            }
            isFirstInit = false;

            this.wr_CloudService = wr_CloudService;
            // Both pollers start here. doInit's isFirstInit guard keeps this to one call each,
            // which matters because calling Thread.Start a second time on the same thread throws.
            initQueue();
            initInterior3DQueue();
            UpdateGenNumVisibility();
            UpdateConstraintTypeForExample();
            UpdateFengGeUIState();
        }


        private void initQueue()
        {
            if (taskQueueThread == null)
            {

                // Each pass dequeues at most one task while holding the lock, then queries it with
                // the lock released. Network calls and callbacks that re-enqueue therefore never
                // run while the queue is locked.
                taskQueueThread = new Thread(() =>
                {
                    while (taskQueueWorking)
                    {
                        TaskQueueData taskQueueData = null;
                        lock (taskQueue)
                        {
                            if (taskQueue.Count > 0)
                            {
                                taskQueueData = taskQueue.Dequeue();
                            }
                        }
                        if (taskQueueData != null)
                        {
                            // The callback decides the task's fate: put it back in the queue, fail
                            // it, or download its result.
                            runpodAPI.comfy_query(taskQueueData, (ResponseData resp) =>
                            {
                                // A response counts as usable when IsError, given the code==0
                                // check, reports no error. Otherwise the retry branch below runs.
                                if (!resp.IsError((ResponseData resp2) => resp2.GetInt("code") == 0))
                                {
                                    string status = resp.GetString("status");
                                    // An "error" field in the response overrides whatever status
                                    // was reported. This routes the task into the FAILED branch.
                                    status = resp.IsPathExists("error") ? "FAILED" : status;
                                    // The job is still running remotely, so it goes back to the
                                    // tail and is polled again after any other queued tasks.
                                    if (status.Equals("IN_PROGRESS") || status.Equals("IN_QUEUE"))
                                    {
                                        lock (taskQueue)
                                        {
                                            taskQueue.Enqueue(taskQueueData);
                                        }
                                    }
                                    else if (status.Equals("FAILED") || status.Equals("TIMED_OUT"))
                                    {
                                        // Every terminal outcome advances the simulated progress
                                        // exactly once, whether it succeeds or fails.
                                        wr_CloudService.incParentSimProgressVal();
                                        string msg = resp.GetString("output.message");
                                        // If output.message is empty, the top-level error text is
                                        // shown instead.
                                        msg = msg.Length == 0 ? resp.GetString("error") : msg;
                                        MessageBoxUtils.Error(msg, null);
                                        // A failed job no longer counts as outstanding. Once none
                                        // remain, the generating flag is released so the user can
                                        // run again.
                                        Interlocked.Decrement(ref curGenNums);
                                        if (curGenNums <= 0)
                                        {
                                            wr_CloudService.isGening = false;
                                        }
                                    }
                                    else if (status.Equals("COMPLETED"))
                                    {
                                        wr_CloudService.incParentSimProgressVal();
                                        // A COMPLETED status with no images is treated as a failed
                                        // job rather than a retry.
                                        JArray images = resp.GetArray("output.images");
                                        if (images == null || images.Count == 0)
                                        {
                                            MessageBoxUtils.Error("服务器开小差了，已退还消耗积分", null);
                                            Interlocked.Decrement(ref curGenNums);
                                            if (curGenNums <= 0)
                                            {
                                                wr_CloudService.isGening = false;
                                            }
                                        }
                                        else
                                        {
                                            // Only the first image is used. Its base64 field is
                                            // passed to doDownImage in the img_url position, and
                                            // the result is saved as a random 16-digit name with a
                                            // .png extension under cache\images.
                                            JObject image = (JObject)images[0];
                                            string base64 = image["image"].ToString();
                                            string filename = image["filename"].ToString();
                                            string filepath = SysUtils.GetAppRootPath() + "cache\\images";
                                            FileUtils.CreateDirectory(filepath);
                                            filepath += $"\\{ComUtils.GenRandNumString(16)}.png";
                                            doDownImage(taskQueueData, base64, filepath);
                                        }
                                    }
                                }
                                else
                                {
                                    // On a query error the task is requeued up to redownCount
                                    // times. Elapsed seconds × 0.005 is taken off the simulated
                                    // progress; for example, 40 s since the last start rolls it
                                    // back by 0.2. The start time is then reset so the next retry
                                    // is measured afresh.
                                    if (taskQueueData.requeue_count < redownCount)
                                    {
                                        taskQueueData.requeue_count++;
                                        double elapsedSeconds = (DateTime.Now - taskQueueData.taskStartTime).TotalSeconds;
                                        wr_CloudService.windowRender.sim_progress_sim_cur -= elapsedSeconds * 0.005;
                                        taskQueueData.taskStartTime = DateTime.Now;
                                        lock (taskQueue)
                                        {
                                            taskQueue.Enqueue(taskQueueData);
                                        }
                                        MessageBoxUtils.Error("出错，已重新加入队列...", null);
                                    }
                                    else
                                    {
                                        // Retries are exhausted, so the job is dropped like a
                                        // failure. No message is shown here beyond the retry
                                        // notices already displayed.
                                        Interlocked.Decrement(ref curGenNums);
                                        wr_CloudService.incParentSimProgressVal();
                                        if (curGenNums <= 0)
                                        {
                                            wr_CloudService.isGening = false;
                                        }
                                    }
                                }
                            });
                        }
                        else
                        {
                            // Idle back-off when the queue is empty. A non-empty queue is polled
                            // again without any sleep.
                            Thread.Sleep(500);
                        }
                    }
                });
            }
            taskQueueThread.Start();

        }

        /// <summary>
        /// 初始化3D渲染队列（支持 Flux API 和 NanoBanana API）
        /// </summary>
        private void initInterior3DQueue()
        {
            // Both API objects are created once and kept, because doGen also uses them to submit
            // jobs into this queue.
            if (interior3DDetailsAPI == null)
            {
                interior3DDetailsAPI = new Interior3DDetailsAPI();
            }
            if (nanoBananaProAPI == null)
            {
                nanoBananaProAPI = new NanoBananaProAPI("/predictions", null);
            }
            if (interior3DTaskQueueThread == null)
            {
                // This loop follows the same dequeue-outside-lock pattern as initQueue, but picks
                // the API from each task's api_type extra.
                interior3DTaskQueueThread = new Thread(() =>
                {
                    while (taskQueueWorking)
                    {
                        TaskQueueData taskQueueData = null;
                        lock (interior3DTaskQueue)
                        {
                            if (interior3DTaskQueue.Count > 0)
                            {
                                taskQueueData = interior3DTaskQueue.Dequeue();
                            }
                        }
                        if (taskQueueData != null)
                        {
                            
                            // 检查是否是 Flux 2.0 模式，如果是第一次查询，需要等待固定时间
                            string apiType = taskQueueData.GetExtraDataString("api_type");
                            // render_mode was recorded at submission time, so a later change to
                            // the combo box does not affect tasks already in flight.
                            string renderMode = taskQueueData.GetExtraDataString("render_mode");
                            
                            // Flux interior2.0 tasks are not queried until at least 20 s after
                            // submission. requeue_count 0 means no query has happened yet. It is
                            // set to 1 once the wait ends, which leaves such tasks two error
                            // retries in HandleInterior3DQueryResponse instead of three.
                            if (apiType == "flux" && renderMode == RenderModeInterior20 && taskQueueData.requeue_count == 0)
                            {
                                // 第一次查询，检查是否已经等待了足够的时间
                                double elapsedSeconds = (DateTime.Now - taskQueueData.taskStartTime).TotalSeconds;
                                const double MIN_WAIT_SECONDS = 20.0; // Flux 2.0 最小等待时间
                                
                                // Example: after 7.4 s, the remaining time is (int)(20 − 7.4) = 12
                                // seconds, which is shown in the status text.
                                if (elapsedSeconds < MIN_WAIT_SECONDS)
                                {
                                    int remainingSeconds = (int)(MIN_WAIT_SECONDS - elapsedSeconds);
                                    Trace.WriteLine($"✓ Flux 2.0: 首次查询等待中，还需 {remainingSeconds} 秒");
                                    
                                    // 更新状态显示
                                    interior3DDetailsAPI.SendStatus($"3D渲染 2.0 处理中，预计等待 {remainingSeconds} 秒...");
                                    
                                    // 重新入队，等待一段时间后再次检查
                                    lock (interior3DTaskQueue)
                                    {
                                        // The task goes back into the queue, and this thread
                                        // sleeps 3 s before the next pass. Any other queued tasks
                                        // wait through that sleep as well.
                                        interior3DTaskQueue.Enqueue(taskQueueData);
                                    }
                                    Thread.Sleep(3000); // 每 3 秒检查一次
                                    continue; // 继续循环，不处理当前任务
                                }
                                else
                                {
                                    // 已经等待足够时间，进行首次查询
                                    Trace.WriteLine($"✓ Flux 2.0: 首次等待完成，开始查询 (已等待 {elapsedSeconds:F1} 秒)");
                                    // 更新 requeue_count，标记已经进行过首次查询
                                    taskQueueData.requeue_count = 1; // 标记已进行首次查询
                                    // 继续执行查询逻辑
                                }
                            }
                            
                            // 区分不同的 API
                            if (apiType == "banana_pro")
                            {
                                // Pro-mode tasks are polled through NanoBananaProAPI. Any other
                                // api_type, including a missing one, falls through to the Flux
                                // API.
                                nanoBananaProAPI.query(taskQueueData.task_id, (ResponseData resp) =>
                                {
                                    HandleInterior3DQueryResponse(taskQueueData, resp, true);
                                });
                            }
                            else
                            {
                                // 默认使用 Flux API（向后兼容）
                                interior3DDetailsAPI.Query(taskQueueData.task_id, (ResponseData resp) =>
                                {
                                    HandleInterior3DQueryResponse(taskQueueData, resp, false);
                                });
                            }
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                });
            }
            interior3DTaskQueueThread.Start();
        }

        /// <summary>
        /// 处理3D渲染查询响应（兼容不同的响应结构）
        /// </summary>
        private void HandleInterior3DQueryResponse(TaskQueueData taskQueueData, ResponseData resp, bool isBananaPro)
        {
            // Shared by both 3D APIs: it reads msg.status and msg.output or msg.outputs, then
            // requeues, downloads or fails the task.
            if (!resp.IsError())
            {
                // An empty status is treated as "processing", so the task is polled again rather
                // than dropped.
                string status = resp.GetString("msg.status");
                if (string.IsNullOrEmpty(status))
                {
                    status = "processing";
                }

                if (status.Equals("starting") || status.Equals("processing"))
                {
                    lock (interior3DTaskQueue)
                    {
                        interior3DTaskQueue.Enqueue(taskQueueData);
                    }
                }
                else if (status.Equals("succeeded"))
                {
                    // Progress advances once on success, before the download, so a later download
                    // failure does not advance it again.
                    wr_CloudService.incParentSimProgressVal();
                    
                    // 优先使用 output，否则取 outputs[0]
                    string imageUrl = resp.GetString("msg.output");
                    if (string.IsNullOrEmpty(imageUrl))
                    {
                        JArray outputs = resp.GetArray("msg.outputs");
                        if (outputs != null && outputs.Count > 0)
                        {
                            imageUrl = outputs[0].ToString();
                        }
                    }

                    // A succeeded status with no usable URL counts as a failed job, with the same
                    // counter bookkeeping as the failed branch.
                    if (string.IsNullOrEmpty(imageUrl))
                    {
                        MessageBoxUtils.Error("服务器开小差了，已退还消耗积分", null);
                        Interlocked.Decrement(ref curGenNums);
                        if (curGenNums <= 0)
                        {
                            wr_CloudService.isGening = false;
                        }
                    }
                    else
                    {
                        // Each result gets its own random 16-digit file name, so results from
                        // separate runs do not overwrite each other in cache\images.
                        string filepath = SysUtils.GetAppRootPath() + "cache\\images";
                        FileUtils.CreateDirectory(filepath);
                        filepath += $"\\{ComUtils.GenRandNumString(16)}.png";
                        doDownInterior3DImage(taskQueueData, imageUrl, filepath);
                    }
                }
                else if (status.Equals("failed") || status.Equals("canceled"))
                {
                    wr_CloudService.incParentSimProgressVal();
                    string errorMsg = resp.GetString("msg.error");
                    // If the service gives no error text, a fixed message is shown instead.
                    errorMsg = string.IsNullOrEmpty(errorMsg) ? "任务出现异常，积分已经退还" : errorMsg;
                    MessageBoxUtils.Error(errorMsg, null);
                    Interlocked.Decrement(ref curGenNums);
                    if (curGenNums <= 0)
                    {
                        wr_CloudService.isGening = false;
                    }
                }
            }
            else
            {
                // 重试逻辑
                if (taskQueueData.requeue_count < redownCount)
                {
                    taskQueueData.requeue_count++;
                    lock (interior3DTaskQueue)
                    {
                        interior3DTaskQueue.Enqueue(taskQueueData);
                    }
                }
                else
                {
                    Interlocked.Decrement(ref curGenNums);
                    wr_CloudService.incParentSimProgressVal();
                    if (curGenNums <= 0)
                    {
                        wr_CloudService.isGening = false;
                    }
                }
            }
        }

        /// <summary>
        /// Downloads a finished 3D result to file_path, adds it to the render window's gallery, and
        /// lowers the outstanding job count.
        /// </summary>
        private void doDownInterior3DImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            interior3DDetailsAPI.DownloadImg(img_url, file_path, (ResponseData resp) =>
            {
                if (!resp.IsError())
                {
                    // Preview, save and gallery updates go through SysUtils.RunOnMain, because
                    // they touch window controls from a download callback.
                    SysUtils.RunOnMain(() =>
                    {
                        wr_CloudService.windowRender.SetPreviewImageFromPath(file_path);
                        wr_CloudService.windowRender.doSaveImage(false, null, false);
                    
                        Interlocked.Decrement(ref curGenNums);
                        // The gallery may hold only the boot_bg2 placeholder. In that case it is
                        // cleared before the first real result is added, so the placeholder never
                        // sits next to results.
                        if (wr_CloudService.windowRender.CloudGenImages.Count == 1 && 
                            wr_CloudService.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                        {
                            wr_CloudService.windowRender.CloudGenImages.Clear();
                        }
                        wr_CloudService.windowRender.CloudGenImages.Add(file_path);
                    
                        // The counter was decremented above, so this check sees the count without
                        // the job that just finished.
                        if (curGenNums <= 0)
                        {
                            wr_CloudService.isGening = false;
                        }
                    });
                }
                else
                {
                    // A failed download calls this method again with the same URL and path, up to
                    // redownCount times counted per task.
                    if (taskQueueData.redown_count < redownCount)
                    {
                        taskQueueData.redown_count++;
                        MessageBoxUtils.Error("下载失败，正在重试...", null);
                        doDownInterior3DImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        Interlocked.Decrement(ref curGenNums);
                        if (curGenNums <= 0)
                        {
                            wr_CloudService.isGening = false;
                        }
                        // The run button's state follows whether any jobs are still outstanding
                        // after this one is given up.
                        wr_CloudService.windowRender.update_Btn_Run_Status(curGenNums > 0);
                    }
                }
            });
        }

        /// <summary>
        /// Advances the parent's simulated progress and does nothing when no service has been set
        /// yet.
        /// </summary>
        private void OnGenFailed()
        {
            wr_CloudService?.incParentSimProgressVal();
        }

        /// <summary>
        /// Counterpart of doDownInterior3DImage for RunPod results, with the same gallery, counter
        /// and retry rules, but downloading through runpodAPI.downloadImg.
        /// </summary>
        private void doDownImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            runpodAPI.downloadImg(img_url, file_path, (ResponseData resp) =>
            {
                if (!resp.IsError())
                {
                    SysUtils.RunOnMain(() =>
                    {
                        wr_CloudService.windowRender.SetPreviewImageFromPath(file_path);
                        wr_CloudService.windowRender.doSaveImage(false, null, false);
                        Interlocked.Decrement(ref curGenNums);
                        if(wr_CloudService.windowRender.CloudGenImages.Count==1 && wr_CloudService.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                        {
                            wr_CloudService.windowRender.CloudGenImages.Clear();
                        }
                        wr_CloudService.windowRender.CloudGenImages.Add(file_path);
                        if (curGenNums <= 0)
                        {
                            wr_CloudService.isGening = false;
                        }
                    });
                }
                else
                {
                    if (taskQueueData.redown_count < redownCount)
                    {
                        taskQueueData.redown_count++;
                        MessageBoxUtils.Error("下载失败，正在重试...", null);
                        doDownImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        Interlocked.Decrement(ref curGenNums);
                        if (curGenNums <= 0)
                        {
                            wr_CloudService.isGening = false;
                        }
                        wr_CloudService.windowRender.update_Btn_Run_Status(curGenNums > 0);
                    }
                }
            });
        }

        /// <summary>
        /// The two constraint-list modes. curConstraintMode records which list is loaded, and an
        /// empty string forces the next UpdateConstraintTypeForExample call to rebuild.
        /// </summary>
        private const string ConstraintModeDefault = "default";
        private const string ConstraintModeRenderEngine = "render_engine";
        private string curConstraintMode = "";

        /// <summary>
        /// Resets the mode so the first example check after loading always fills the list.
        /// </summary>
        private void initCloudConstraintTypes()
        {
            curConstraintMode = "";
        }

        /// <summary>
        /// Standard constraint choices. Index 0 (StructFirst) is selected by default.
        /// </summary>
        private void SetDefaultConstraintTypes()
        {
            curConstraintMode = ConstraintModeDefault;
            setConstraintTypeItems(new List<CloudConstraintTypeItem>
            {
                new CloudConstraintTypeItem { Title = LanguageManager.GetString("Cloud_ConstraintStructFirst"), Name = "StructFirst" },
                new CloudConstraintTypeItem { Title = LanguageManager.GetString("Cloud_ConstraintLoose"), Name = "LooseConstrain" }
            }, 0);
        }

        /// <summary>
        /// Choices for the render-engine example. Index 0 (AdvancedRenderModel) is selected by
        /// default.
        /// </summary>
        private void SetRenderEngineConstraintTypes()
        {
            curConstraintMode = ConstraintModeRenderEngine;
            setConstraintTypeItems(new List<CloudConstraintTypeItem>
            {
                new CloudConstraintTypeItem { Title = LanguageManager.GetString("Cloud_RenderEngineAdvancedModel"), Name = "AdvancedRenderModel" },
                new CloudConstraintTypeItem { Title = LanguageManager.GetString("Cloud_RenderEngineNormalModel"), Name = "NormalRenderModel" }
            }, 0);
        }

        /// <summary>
        /// Replaces the combo box items and selects a clamped index. For example, with 2 items,
        /// defaultIndex 5 becomes 1 and −1 becomes 0; an empty list leaves the selection alone.
        /// </summary>
        private void setConstraintTypeItems(List<CloudConstraintTypeItem> items, int defaultIndex)
        {
            CloudConstraintTypeItems.Clear();
            foreach (var item in items)
            {
                CloudConstraintTypeItems.Add(item);
            }

            if (CloudConstraintTypeItems.Count > 0)
            {
                int selectedIndex = Math.Max(0, Math.Min(defaultIndex, CloudConstraintTypeItems.Count - 1));
                CB_ConstraintType.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Returns true when the example Name equals TiKuai or contains "tikuai" (ignoring case),
        /// or when the Title contains the literal checked below. Null names and titles become empty
        /// strings, so they never match.
        /// </summary>
        private bool IsRenderEngineExample()
        {
            if (wr_CloudService?.curCloudExampleItem == null)
            {
                return false;
            }

            string name = wr_CloudService.curCloudExampleItem.Name ?? string.Empty;
            string title = wr_CloudService.curCloudExampleItem.Title ?? string.Empty;
            name = name.Trim();
            title = title.Trim();

            bool nameMatches = name.Equals(CloudExampleMaps.TiKuai, StringComparison.OrdinalIgnoreCase) ||
                              name.IndexOf("tikuai", StringComparison.OrdinalIgnoreCase) >= 0;
            bool titleMatches = title.Contains("体块");

            return nameMatches || titleMatches;
        }

        /// <summary>
        /// Swaps the label text and the item list between the render-engine and constraint
        /// variants. The list is rebuilt only when the mode actually changes, so repeated calls
        /// keep the user's selection.
        /// </summary>
        private void UpdateConstraintTypeForExample()
        {
            bool isRenderEngine = IsRenderEngineExample();
            if (Btn_ConstraintTypeLabel != null)
            {
                string renderEngineTitle = LanguageManager.GetString("Cloud_RenderEngine");
                string constraintTitle = LanguageManager.GetString("Cloud_ConstraintType");
                Btn_ConstraintTypeLabel.Content = isRenderEngine ? renderEngineTitle : constraintTitle;
            }

            if (isRenderEngine)
            {
                if (!curConstraintMode.Equals(ConstraintModeRenderEngine))
                {
                    SetRenderEngineConstraintTypes();
                }
            }
            else
            {
                if (!curConstraintMode.Equals(ConstraintModeDefault))
                {
                    SetDefaultConstraintTypes();
                }
            }
        }

        /// <summary>
        /// The FengGe example is the one whose Name equals Render3DDetailed, ignoring case. Most
        /// prompt and render-mode logic below applies only to it.
        /// </summary>
        private bool IsFengGeExample()
        {
            return wr_CloudService?.curCloudExampleItem != null &&
                   wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.Render3DDetailed, StringComparison.OrdinalIgnoreCase);
        }

        private void EnsureRenderModeOptions()
        {
            EnsureRenderModeOptions(forceRefresh: false);
        }

        /// <summary>
        /// Builds the two render-mode options once, unless forceRefresh is set. The selection is
        /// kept by Value: interior_pro maps to index 0, and a value not offered, such as
        /// interior1.0, falls back to interior2.0 at index 1.
        /// </summary>
        private void EnsureRenderModeOptions(bool forceRefresh)
        {
            if (!forceRefresh && RenderModeOptions.Count > 0)
            {
                return;
            }

            // The combo box's current selection takes precedence over the stored renderModeValue,
            // so a language refresh keeps what the user picked.
            string selectedValue = renderModeValue;
            RenderModeOption selectedOption = CB_RenderSetting?.SelectedItem as RenderModeOption;
            if (selectedOption != null && !string.IsNullOrEmpty(selectedOption.Value))
            {
                selectedValue = selectedOption.Value;
            }

            string titleInteriorPro = LanguageManager.GetString("Cloud_3DRenderPro");
            string title20 = LanguageManager.GetString("Cloud_3DRender20");

            RenderModeOptions.Clear();
            RenderModeOptions.Add(new RenderModeOption { Title = titleInteriorPro, Value = RenderModeInteriorPro });
            RenderModeOptions.Add(new RenderModeOption { Title = title20, Value = RenderModeInterior20 });

            int selectedIndex = RenderModeOptions.ToList().FindIndex(x => x.Value == selectedValue);
            if (selectedIndex < 0)
            {
                selectedIndex = RenderModeOptions.ToList().FindIndex(x => x.Value == RenderModeInterior20);
            }
            if (selectedIndex < 0)
            {
                selectedIndex = 0;
            }

            // renderModeValue is synced to the chosen option here. The combo box index is set only
            // when it differs.
            renderModeValue = RenderModeOptions[selectedIndex].Value;
            if (CB_RenderSetting != null && CB_RenderSetting.SelectedIndex != selectedIndex)
            {
                CB_RenderSetting.SelectedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Re-creates the localized lists after a language change. The selected constraint Name is
        /// remembered first, the mode is cleared to force a rebuild with new titles, and the
        /// selection is then restored by Name. The render options are rebuilt and the cost tip is
        /// refreshed.
        /// </summary>
        public void RefreshLanguage()
        {
            string selectedConstraintName = (CB_ConstraintType?.SelectedItem as CloudConstraintTypeItem)?.Name;
            curConstraintMode = string.Empty;
            UpdateConstraintTypeForExample();

            if (!string.IsNullOrEmpty(selectedConstraintName) && CloudConstraintTypeItems.Count > 0 && CB_ConstraintType != null)
            {
                int selectedConstraintIndex = CloudConstraintTypeItems.ToList().FindIndex(x => x.Name == selectedConstraintName);
                if (selectedConstraintIndex >= 0 && CB_ConstraintType.SelectedIndex != selectedConstraintIndex)
                {
                    CB_ConstraintType.SelectedIndex = selectedConstraintIndex;
                }
            }

            EnsureRenderModeOptions(forceRefresh: true);
            UpdateFengGeScoreTips();
        }

        /// <summary>
        /// Updates the generate button's score text for the FengGe example: 10 by default, 8 for
        /// interior1.0 and 18 for interior_pro. The text is parsed with int.Parse before it is
        /// passed on.
        /// </summary>
        private void UpdateFengGeScoreTips()
        {
            if (!IsFengGeExample())
            {
                return;
            }

            if (wr_CloudService?.windowRender == null)
            {
                return;
            }

            string scoreTip = "10";
            if (renderModeValue == RenderModeInterior10)
            {
                scoreTip = "8";
            }
            else if (renderModeValue == RenderModeInteriorPro)
            {
                scoreTip = "18";
            }
            wr_CloudService.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(int.Parse(scoreTip)));
        }

        /// <summary>
        /// Set on the first entry into the FengGe example. The first entry forces the prompt toggle
        /// off; later entries restore enablePrompt and the saved prompt instead.
        /// </summary>
        private bool hasFengGeStateInitialized = false;

        /// <summary>
        /// Applies FengGe versus other-example visibility to the constraint, reference,
        /// render-setting and prompt blocks. It also restores or saves the FengGe prompt and sets
        /// prompt-box enabling for the TiKuai case.
        /// </summary>
        private void UpdateFengGeUIState()
        {
            bool isFengGe = IsFengGeExample();
            if (G_ConstraintTypeBlock != null)
            {
                G_ConstraintTypeBlock.Visibility = isFengGe ? Visibility.Collapsed : Visibility.Visible;
            }

            if (G_RefImageToggleBlock != null)
            {
                G_RefImageToggleBlock.Visibility = isFengGe ? Visibility.Collapsed : Visibility.Visible;
            }
            if (G_RenderSettingBlock != null)
            {
                G_RenderSettingBlock.Visibility = isFengGe ? Visibility.Visible : Visibility.Collapsed;
            }
            if (G_PromptSettingBlock != null)
            {
                G_PromptSettingBlock.Visibility = isFengGe ? Visibility.Visible : Visibility.Collapsed;
            }

            if (G_UploadRefImage != null)
            {
                if (isFengGe)
                {
                    G_UploadRefImage.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Outside FengGe, the reference upload panel is shown only when the toggle
                    // exists and is checked.
                    bool isUnchecked = TOB_EnableRefImage == null || TOB_EnableRefImage.IsChecked != true;
                    hideRefPreview(isUnchecked);
                }
            }

            if (B_UploadBadge != null)
            {
                // The upload badge appears only in the FengGe example and only while no existing
                // constraint file is selected.
                bool hasImage = !string.IsNullOrEmpty(constraint_image) && File.Exists(constraint_image);
                B_UploadBadge.Visibility = (isFengGe && !hasImage) ? Visibility.Visible : Visibility.Collapsed;
            }

            if (isFengGe)
            {
                EnsureRenderModeOptions();
                // If the combo box still has no selection, it defaults to interior2.0, or to index
                // 0 when that option is missing.
                if (CB_RenderSetting != null && CB_RenderSetting.SelectedIndex < 0 && RenderModeOptions.Count > 0)
                {
                    int defaultRenderModeIndex = RenderModeOptions.ToList().FindIndex(x => x.Value == RenderModeInterior20);
                    if (defaultRenderModeIndex < 0)
                    {
                        defaultRenderModeIndex = 0;
                    }

                    CB_RenderSetting.SelectedIndex = defaultRenderModeIndex;
                }

                // First visit: the prompt is turned off and the prompt box is reset without
                // keeping its text.
                if (!hasFengGeStateInitialized)
                {
                    hasFengGeStateInitialized = true;
                    enablePrompt = false;
                    if (TOB_EnablePrompt != null)
                    {
                        TOB_EnablePrompt.IsChecked = false;
                    }
                    EnableFengGePrompt(false);
                }
                else
                {
                    if (TOB_EnablePrompt != null)
                    {
                        TOB_EnablePrompt.IsChecked = enablePrompt;
                    }

                    // Later visits: a valid text already in the box wins over savedFengGePrompt.
                    // Text is restored only when enablePrompt is on and the chosen prompt passes
                    // IsValidUserPrompt.
                    string currentPrompt = wr_CloudService?.windowRender?.TB_PosText?.Text ?? "";
                    string promptToRestore = "";
                    if (enablePrompt)
                    {
                        if (IsValidUserPrompt(currentPrompt))
                        {
                            promptToRestore = currentPrompt;
                        }
                        else if (IsValidUserPrompt(savedFengGePrompt))
                        {
                            promptToRestore = savedFengGePrompt;
                        }
                    }
                    bool hasValidPrompt = !string.IsNullOrEmpty(promptToRestore);
                    EnableFengGePrompt(enablePrompt, preserveText: hasValidPrompt);
                    if (hasValidPrompt)
                    {
                        if (wr_CloudService?.windowRender?.TB_PosText != null)
                        {
                            wr_CloudService.windowRender.TB_PosText.Text = promptToRestore;
                            savedFengGePrompt = promptToRestore;
                        }
                    }
                }

                UpdateFengGeScoreTips();
            }
            else
            {
                // Leaving the FengGe example stores the user's prompt so it can be restored on
                // return.
                if (hasFengGeStateInitialized)
                {
                    if (enablePrompt)
                    {
                        SaveUserPromptIfValid();
                    }
                }

                // For TiKuai, the prompt boxes are enabled only when the reference toggle is
                // unchecked. If TOB_EnableRefImage is null, refImageUnchecked is false and both
                // boxes are disabled.
                if (IsTiKuaiExample())
            {
                if (TOB_EnableRefImage != null)
                {
                    TOB_EnableRefImage.IsEnabled = true;
                }
                bool refImageUnchecked = TOB_EnableRefImage != null && TOB_EnableRefImage.IsChecked != true;
                    if (wr_CloudService?.windowRender != null)
                    {
                        wr_CloudService.windowRender.TB_PosText.IsEnabled = refImageUnchecked;
                        wr_CloudService.windowRender.TB_NegText.IsEnabled = refImageUnchecked;
                    }
                }
                else
                {
                    wr_CloudService?.enablePromotInput(true);
                }
            }
        }

        private bool IsTiKuaiExample()
        {
            return wr_CloudService?.curCloudExampleItem != null &&
                   wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.TiKuai, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing outside the FengGe example. Inside it, the positive box gets the
        /// placeholder only when enabled, and the negative box is always disabled.
        /// </summary>
        private void EnableFengGePrompt(bool isEnable, bool preserveText = false)
        {
            if (!IsFengGeExample() || wr_CloudService == null)
            {
                return;
            }

            wr_CloudService.enablePromotInput(isEnable, isEnable ? FengGePromptPlaceholder : "", preserveText);
            if (wr_CloudService.windowRender?.TB_NegText != null)
            {
                wr_CloudService.windowRender.TB_NegText.IsEnabled = false;
            }
        }

        /// <summary>
        /// Rejects empty text, the FengGe placeholder, and the window's default positive prompt, so
        /// only text the user entered is saved or restored.
        /// </summary>
        private bool IsValidUserPrompt(string prompt)
        {
            if (string.IsNullOrEmpty(prompt))
            {
                return false;
            }
            if (prompt.Equals(FengGePromptPlaceholder))
            {
                return false;
            }
            if (prompt.Equals(wr_CloudService?.windowRender?.defaultPosPrompt))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the positive box text into savedFengGePrompt when it passes IsValidUserPrompt;
        /// otherwise it keeps the earlier saved prompt.
        /// </summary>
        private void SaveUserPromptIfValid()
        {
            if (wr_CloudService?.windowRender?.TB_PosText == null)
            {
                return;
            }
            string currentPrompt = wr_CloudService.windowRender.TB_PosText.Text;
            if (IsValidUserPrompt(currentPrompt))
            {
                savedFengGePrompt = currentPrompt;
            }
        }

        /// <summary>
        /// WPF can raise Loaded each time the control re-enters the visual tree. The guarded block
        /// creates runpodAPI and fills the lists only on the first load, while the rest re-syncs
        /// the UI on every load.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!isUserControlLoaded)
            {
                isUserControlLoaded = true;
                runpodAPI = new RunpodAPI();
                initCloudConstraintTypes();
                initGenNums();
            }

            if (IsFengGeExample() && hasFengGeStateInitialized && enablePrompt)
            {
                SaveUserPromptIfValid();
            }
            // For non-TiKuai examples, the prompt box is re-enabled unless the FengGe state has
            // already taken over control of it.
            if (!IsFengGeExample() || !hasFengGeStateInitialized)
            {
                if (!IsTiKuaiExample())
                {
                    wr_CloudService?.enablePromotInput(true);
                }
            }
            // Re-shows any previously chosen images; these calls do nothing when the stored path
            // no longer exists.
            showUploadPreview(true);
            showRefImgPreview(true);
            UpdateGenNumVisibility();
            UpdateFengGeUIState();
        }

        /// <summary>
        /// Builds the items 1 to 4 for the generation-count selector and checks the first, which
        /// matches genNums' initial value of 1.
        /// </summary>
        private void initGenNums()
        {
            CloudGenNumItems.Clear();
            for (int i = 1; i <= 4; i++)
            {
                CloudGenNumItem item = new CloudGenNumItem();
                item.Num = i;
                item.Title = $"{i}";
                CloudGenNumItems.Add(item);
            }

            // init value
            CloudGenNumItems[0].setChecked(CloudGenNumItems, true);
        }

        public void Dispose()
        {
            // Only signals the poller loops to stop; it does not join the threads or clear the
            // queues.
            taskQueueWorking = false;
        }

        /// <summary>
        /// Hiding is unconditional. Showing happens only when TOB_EnableRefImage is checked, so
        /// hideRefPreview(false) with the toggle off leaves the panel as it is.
        /// </summary>
        public void hideRefPreview(bool isHide)
        {
            if (isHide)
            {
                G_UploadRefImage.Visibility = Visibility.Collapsed;
            }
            else
            {
                if ((bool)TOB_EnableRefImage.IsChecked)
                {
                    G_UploadRefImage.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Hides the count selector for the TiKuai and Render3DDetailed examples, which send a
        /// single job. It returns early when no example or panel exists yet.
        /// </summary>
        private void UpdateGenNumVisibility()
        {
            if (wr_CloudService?.curCloudExampleItem == null || G_GenNumBlock == null)
            {
                return;
            }
            
            string currentExample = wr_CloudService.curCloudExampleItem.Name;
            if (currentExample.Equals(CloudExampleMaps.TiKuai) || currentExample.Equals(CloudExampleMaps.Render3DDetailed))
            {
                G_GenNumBlock.Visibility = Visibility.Collapsed;
            }
            else
            {
                G_GenNumBlock.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Runs when the user picks another example. It saves the FengGe prompt, locks the inputs,
        /// then re-enables them per example, and finally reapplies the FengGe layout.
        /// </summary>
        public void OnCloudExampleItem_MouseDownEvent()
        {
            if (IsFengGeExample() && enablePrompt)
            {
                SaveUserPromptIfValid();
            }
            TOB_EnableRefImage.IsEnabled = false;
            wr_CloudService.windowRender.TB_PosText.IsEnabled = false;
            wr_CloudService.windowRender.TB_NegText.IsEnabled = false;
            hideRefPreview(true);
            UpdateGenNumVisibility();
            UpdateConstraintTypeForExample();
            // MaoPi forces the reference image off and the prompt on.
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.MaoPi))
            {
                TOB_EnableRefImage.IsEnabled = false;
                if ((bool)TOB_EnableRefImage.IsChecked)
                {
                    TOB_EnableRefImage.IsChecked = false;
                }
                hideRefPreview(true);
                wr_CloudService.enablePromotInput(true);
            }
            else if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.Render3DDetailed))
            {
                TOB_EnableRefImage.IsEnabled = false;
                // Render3DDetailed locks the toggle in the checked state. UpdateFengGeUIState at
                // the end still collapses the reference upload panel, and doGen forces
                // enable_ref_image to "0" for this example.
                TOB_EnableRefImage.IsChecked = true;
                hideRefPreview(false);
                wr_CloudService.enablePromotInput(false);
            }
            else if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.TiKuai))
            {
                TOB_EnableRefImage.IsEnabled = true;
                hideRefPreview(false);
                // TiKuai allows the prompt only while no reference image is requested.
                bool noRefImage = !(bool)TOB_EnableRefImage.IsChecked;
                wr_CloudService.enablePromotInput(noRefImage);
            }
            else
            {
                TOB_EnableRefImage.IsEnabled = true;
                wr_CloudService.enablePromotInput(true);
                hideRefPreview(true);
            }
            UpdateFengGeUIState();
        }

        /// <summary>
        /// Opens a file picker filtered to jpg, jpeg and png, and stores and previews the chosen
        /// file as the constraint image.
        /// </summary>
        private void Btn_Select_Constraint_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect(((bool IsOK, string img_path) =>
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
                            var real_width = Img_UploadConstraintPreview.ActualWidth;
                            var real_height = Img_UploadConstraintPreview.ActualHeight;
                        });
                    });
                }
            }), "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Clicking the preview reopens the picker so the constraint image can be replaced.
        /// </summary>
        private void Img_UploadConstraintPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect(((bool IsOK, string img_path) =>
            {
                if (IsOK)
                {
                    constraint_image = img_path;
                    showUploadPreview();
                }
            }), "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Replaces the reference image from the picker. Both reference entry points share
        /// ref_image and showRefImgPreview.
        /// </summary>
        private void Img_UploadRefImgPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect(((bool IsOK, string img_path) =>
            {
                if (IsOK)
                {
                    ref_image = img_path;
                    showRefImgPreview();
                }
            }), "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }
        private void Btn_Select_RefImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect(((bool IsOK, string img_path) =>
            {
                if (IsOK)
                {
                    ref_image = img_path;
                    showRefImgPreview();
                }
            }), "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// The first dropped path is taken as soon as the drag enters, before any drop. No
        /// extension check is done, and showRefImgPreview shows it only if the file exists.
        /// </summary>
        private void G_UploadRefImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] strs = (string[])e.Data.GetData(DataFormats.FileDrop);
                ref_image = strs[0];
                showRefImgPreview();
            }
        }

        /// <summary>
        /// Same behaviour as the reference DragEnter, but for the constraint image.
        /// </summary>
        private void G_UploadConstraintImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] strs = (string[])e.Data.GetData(DataFormats.FileDrop);
                constraint_image = strs[0];
                showUploadPreview();
            }
        }

        /// <summary>
        /// Returns false when validation stops the request and true once submission has started.
        /// Sub-modules of the four listed types handle generation themselves; otherwise this method
        /// builds the request and submits one FengGe job or genNums RunPod jobs.
        /// </summary>
        public bool doGen(Action action = null)
        {
            if (wr_CloudService.CurSubModule is WR_CST_RSD_EmptyRoomNSoftDesign gsSoftDesign)
            {
                return gsSoftDesign.doGen(action);
            }
            else if (wr_CloudService.CurSubModule is WR_CST_RSD_MaoPiAutoRender maoPiSoftDesign)
            {
                return maoPiSoftDesign.doGen(action);
            }
            else if (wr_CloudService.CurSubModule is WR_CST_RSD_SuRender suRenderSoftDesign)
            {
                return suRenderSoftDesign.doGen(action);
            }
            else if (wr_CloudService.CurSubModule is WR_CST_RSD_TiKuai tiKuaiSoftDesign)
            {
                return tiKuaiSoftDesign.doGen(action);
            }

            // A fresh run resets the counter and gallery. The FengGe example always counts one
            // job, whatever the selector shows.
            if (!wr_CloudService.isGening)
            {
                curGenNums = IsFengGeExample() ? 1 : genNums;
                wr_CloudService.windowRender.CloudGenImages.Clear();
                wr_CloudService.windowRender.switchImgPreviewLayout("default");
            }
            // The simulated progress step uses genNums even when the FengGe example submits a
            // single job.
            wr_CloudService.windowRender.sim_progress_step = genNums;

            wr_CloudService.genCallback = action;

            Dictionary<string, object> arg = new Dictionary<string, object>();
            Dictionary<string, object> files = new Dictionary<string, object>();


            // The Pub example is rejected here, before isGening is set true.
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.Pub))
            {
                MessageBoxUtils.Info(LanguageManager.GetString("Cloud_StyleComingSoon"), null);
                return false;
            }
            else
            {
                arg["example_type"] = wr_CloudService.curCloudExampleItem.Name;
            }


            

            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"), null);
                return false;
            }

            // Each image is scaled to a longest side of 1204 and written to a fixed file name in
            // the cache folder, overwriting the previous run's temp file. A missing output file
            // aborts the request.
            string extName = ".jpg";
            string tempDir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(tempDir);
            string constraintTempPath = tempDir + $"\\temp_tre3d_constraint_img{extName}";
            ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 1204, constraintTempPath, null);
            if (File.Exists(constraintTempPath))
            {
                Trace.WriteLine($"✓ 3D精模渲染: 临时约束图已生成 {constraintTempPath}, 大小={new FileInfo(constraintTempPath).Length} bytes");
            }
            else
            {
                MessageBoxUtils.Error("临时约束图生成失败", null);
                return false;
            }
            files["input_image"] = constraintTempPath;

            // The reference image is requested whenever its panel is visible, and otherwise
            // follows the toggle. The FengGe example always sends "0".
            bool enable_ref_image = (bool)(G_UploadRefImage.IsVisible ? true : TOB_EnableRefImage.IsChecked);
            if (IsFengGeExample())
            {
                enable_ref_image = false;
            }
            arg["enable_ref_image"] = enable_ref_image ? "1" : "0";
            arg["async"] = "true";
            if (enable_ref_image)
            {
                // When requested, the reference file must exist. Unlike the constraint image, a
                // failed resize is only logged and its path is still sent.
                if (!File.Exists(ref_image))
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectRefImage"), null);
                    return false;
                }
                string refTempPath = tempDir + $"\\temp_tre3d_ref_img{extName}";
                ImageUtils.ResizeImageByMaxLenAndSave(ref_image, 1204, refTempPath, null);
                if (File.Exists(refTempPath))
                {
                    Trace.WriteLine($"✓ 3D精模渲染: 临时参考图已生成 {refTempPath}, 大小={new FileInfo(refTempPath).Length} bytes");
                }
                files["ref_image"] = refTempPath;
            }

            // File paths are nested under _FILE_. The loop below turns this entry into a nested
            // JSON object.
            arg["_FILE_"] = files;
            
            // 验证文件参数
            Trace.WriteLine($"✓ 3D精模渲染: 准备上传文件数量={files.Count}");
            foreach (var kvp in files)
            {
                Trace.WriteLine($"  - 字段={kvp.Key}, 路径={kvp.Value}, 存在={File.Exists(kvp.Value.ToString())}");
            }

            // A constraint type must be selected, because the selected item is cast and its Name
            // read directly.
            CloudConstraintTypeItem question_item = (CloudConstraintTypeItem)CB_ConstraintType.SelectedItem;
            arg["constraint_type"] = question_item.Name;
            arg["cloud_service_type"] = wr_CloudService.cloud_service_type;
            if (IsFengGeExample())
            {
                // FengGe requests carry a mode derived from renderModeValue and an enable_prompt
                // flag. The user's trimmed prompt, when enabled, is appended after a fixed base
                // instruction.
                arg["mode"] = Interior3DDetailsAPI.ConvertRenderModeToFluxMode(renderModeValue);
                arg["enable_prompt"] = enablePrompt ? "1" : "0";
                string prompt = enablePrompt ? wr_CloudService.windowRender.TB_PosText.Text?.Trim() : "";
                // interior_pro also sends resolution 1K and uses its own base text. Other modes
                // use the English base text, and in both cases the user text follows after a
                // single space.
                if (renderModeValue == RenderModeInteriorPro)
                {
                    arg["resolution"] = "1K";
                    arg["prompt"] = string.IsNullOrEmpty(prompt)
                        ? "把模型截图转化为真实照片，写实光影，画面构图、体块造型和材质保持不变，不要增加物体"
                        : "把模型截图转化为真实照片，写实光影，画面构图、体块造型和材质保持不变，不要增加物体 " + prompt;
                }
                else
                {
                    arg["prompt"] = string.IsNullOrEmpty(prompt)
                        ? "Turn this image into a high-quality, realistic photo with bright, natural lighting. Preserve the original perspective, structure, proportions, and all materials—especially the wall. "
                        : "Turn this image into a high-quality, realistic photo with bright, natural lighting. Preserve the original perspective, structure, proportions, and all materials—especially the wall. " + prompt;
                }
            }
            else
            {
                // Other examples send the positive box text unchanged.
                arg["prompt"] = wr_CloudService.windowRender.TB_PosText.Text;
            }

            // Flattens arg into JSON with string values. For example, {"example_type":...,
            // "async":"true", "_FILE_":{"input_image":path}}.
            JObject body = new JObject();
            foreach (KeyValuePair<string, object> param in arg)
            {
                if (param.Value is Dictionary<string, object>)
                {
                    JObject input = new JObject();
                    Dictionary<string, object> value = (Dictionary<string, object>)param.Value;
                    foreach (var param2 in value)
                    {
                        input[param2.Key] = param2.Value.ToString();
                    }
                    body[param.Key] = input;
                }
                else
                {
                    body[param.Key] = param.Value.ToString();
                }
            }
            renderConfig = "";
            renderConfig = body.ToString();

            // The generating state and progress simulation start only after all validation has
            // passed.
            wr_CloudService.isGening = true;
            wr_CloudService.windowRender.update_Btn_Run_Status(true);
            var genParam = new Dictionary<int, object>();
            genParam[0] = genNums;
            wr_CloudService.windowRender.startSimGening(genParam);
            wr_CloudService.startSimProgress();


            if (IsFengGeExample())
            {
                if (renderModeValue == RenderModeInteriorPro)
                {
                    // 使用 NanoBanana Pro API
                    nanoBananaProAPI.resetQueryCount();
                    // On success, the returned msg.id is queued with extras that the poller uses
                    // to route it: api_type "banana_pro" and the current render_mode. On failure,
                    // generation stops right away.
                    nanoBananaProAPI.predictions(arg, (ResponseData resp) =>
                    {
                        if (!resp.IsError((ResponseData resp2) => resp2.GetInt("code") == 0))
                        {
                            string taskId = resp.GetString("msg.id");
                            TaskQueueData _taskQueueData = new TaskQueueData();
                            _taskQueueData.task_id = taskId;
                            _taskQueueData.taskStartTime = DateTime.Now;
                            _taskQueueData.AddExtraData("example_type", wr_CloudService.curCloudExampleItem.Name);
                            _taskQueueData.AddExtraData("cloud_service_type", wr_CloudService.cloud_service_type);
                            _taskQueueData.AddExtraData("render_mode", renderModeValue);
                            _taskQueueData.AddExtraData("api_type", "banana_pro");
                            lock (interior3DTaskQueue)
                            {
                                interior3DTaskQueue.Enqueue(_taskQueueData);
                            }
                        }
                        else
                        {
                            string msg = resp.GetString("msg");
                            msg = string.IsNullOrEmpty(msg) ? "提交任务失败" : msg;
                            MessageBoxUtils.Error(msg, null);
                            wr_CloudService.isGening = false;
                            wr_CloudService.windowRender.update_Btn_Run_Status(false);
                        }
                    });
                }
                else
                {
                    // 使用原有的 Flux API
                    interior3DDetailsAPI.ResetQueryCount();
                    // Same flow as the Pro branch, but tagged "flux". That tag and the interior2.0
                    // render_mode trigger the 20 s first-query wait in the poller.
                    interior3DDetailsAPI.Predictions(arg, (ResponseData resp) =>
                    {
                        if (!resp.IsError((ResponseData resp2) => resp2.GetInt("code") == 0))
                        {
                            string taskId = resp.GetString("msg.id");
                            TaskQueueData _taskQueueData = new TaskQueueData();
                            _taskQueueData.task_id = taskId;
                            _taskQueueData.taskStartTime = DateTime.Now;
                            _taskQueueData.AddExtraData("example_type", wr_CloudService.curCloudExampleItem.Name);
                            _taskQueueData.AddExtraData("cloud_service_type", wr_CloudService.cloud_service_type);
                            _taskQueueData.AddExtraData("render_mode", renderModeValue);
                            _taskQueueData.AddExtraData("api_type", "flux");
                            lock (interior3DTaskQueue)
                            {
                                interior3DTaskQueue.Enqueue(_taskQueueData);
                            }
                        }
                        else
                        {
                            string msg = resp.GetString("msg");
                            msg = string.IsNullOrEmpty(msg) ? "提交任务失败" : msg;
                            MessageBoxUtils.Error(msg, null);
                            wr_CloudService.isGening = false;
                            wr_CloudService.windowRender.update_Btn_Run_Status(false);
                        }
                    });
                }
            }
            else
            {
                // Submits genNums identical requests, each tracked on its own. A failed submission
                // lowers the counter just like a failed job.
                for (int i = 0; i < genNums; i++)
                {
                    runpodAPI.comfy(arg, (ResponseData resp) =>
                    {
                        if (!resp.IsError((ResponseData resp2) => resp2.GetInt("code") == 0))
                        {
                            string taskId = resp.GetString("msg.id");
                            TaskQueueData _taskQueueData = new TaskQueueData();
                            _taskQueueData.task_id = taskId;
                            _taskQueueData.taskStartTime = DateTime.Now;
                            _taskQueueData.AddExtraData("example_type", wr_CloudService.curCloudExampleItem.Name);
                            _taskQueueData.AddExtraData("cloud_service_type", wr_CloudService.cloud_service_type);
                            lock (taskQueue)
                            {
                                taskQueue.Enqueue(_taskQueueData);
                            }


                        }
                        else
                        {
                            MessageBoxUtils.Error(resp.GetString("msg"), null);
                            Interlocked.Decrement(ref curGenNums);
                            if (curGenNums <= 0)
                            {
                                wr_CloudService.isGening = false;
                            }
                            wr_CloudService.windowRender.update_Btn_Run_Status(curGenNums > 0);
                        }
                    });
                }
            }
            return true;
        }

        /// <summary>
        /// For TiKuai, requesting a reference image disables the prompt input.
        /// </summary>
        private void TOB_EnableRefImage_Checked(object sender, RoutedEventArgs e)
        {
            G_UploadRefImage.Visibility = Visibility.Visible;
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.TiKuai))
            {
                wr_CloudService.enablePromotInput(false);
            }
            
        }

        /// <summary>
        /// Unchecking hides the reference panel and, for TiKuai, gives the prompt input back.
        /// </summary>
        private void TOB_EnableRefImage_Unchecked(object sender, RoutedEventArgs e)
        {
            G_UploadRefImage.Visibility = Visibility.Collapsed;
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.TiKuai))
            {
                wr_CloudService.enablePromotInput(true);
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Drop handler that sets the allowed drag effect: Copy for files and None otherwise. The
        /// path itself was already taken in DragEnter.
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
        /// Any constraint change while TiKuai is active disables the prompt input.
        /// </summary>
        private void CB_ConstraintType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox constraintType = (ComboBox)sender;
            CloudConstraintTypeItem item = (CloudConstraintTypeItem)constraintType.SelectedItem;
            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.TiKuai))
            {
                wr_CloudService.enablePromotInput(false);
            }
        }

        /// <summary>
        /// Selects the clicked count, stores it in genNums, and shows the cost as the per-job
        /// RunPod cost times genNums.
        /// </summary>
        private void B_GenSums_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var selectedItem = (CloudGenNumItem)((Border)sender).DataContext;
            selectedItem.setChecked(CloudGenNumItems, true);
            genNums = selectedItem.Num;

            double cost = int.Parse(APICost.RunpodComfyAPI) * genNums;
            if (wr_CloudService.windowRender != null)
            {
                wr_CloudService.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText((int)cost));
            }
        }

        /// <summary>
        /// Only the FengGe example tracks this combo box. The change is copied into renderModeValue
        /// and the score tip is refreshed.
        /// </summary>
        private void CB_RenderSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsFengGeExample())
            {
                return;
            }

            RenderModeOption selectedOption = CB_RenderSetting?.SelectedItem as RenderModeOption;
            if (selectedOption != null)
            {
                renderModeValue = selectedOption.Value;
                UpdateFengGeScoreTips();
            }
        }

        /// <summary>
        /// Enables the prompt box and refills it with savedFengGePrompt when that text is valid;
        /// otherwise the box is reset with the placeholder.
        /// </summary>
        private void TOB_EnablePrompt_Checked(object sender, RoutedEventArgs e)
        {
            if (!IsFengGeExample())
            {
                return;
            }
            enablePrompt = true;
            bool hasValidPrompt = IsValidUserPrompt(savedFengGePrompt);
            EnableFengGePrompt(true, preserveText: hasValidPrompt);
            if (hasValidPrompt)
            {
                if (wr_CloudService?.windowRender?.TB_PosText != null)
                {
                    wr_CloudService.windowRender.TB_PosText.Text = savedFengGePrompt;
                }
            }
        }

        /// <summary>
        /// The current text is saved before the prompt is turned off, so turning it back on
        /// restores it.
        /// </summary>
        private void TOB_EnablePrompt_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!IsFengGeExample())
            {
                return;
            }
            SaveUserPromptIfValid();
            enablePrompt = false;
            EnableFengGePrompt(false, preserveText: false);
        }

        /// <summary>
        /// Maps a combo box name to its arrow image, and returns null for any other combo box.
        /// </summary>
        private Image getCBArrowImageElement(string cbName)
        {
            Image img = null;
            if (CB_ConstraintType != null && cbName.Equals(CB_ConstraintType.Name))
            {
                img = this.Img_ConstraintTypeArrow;
            }
            else if (CB_RenderSetting != null && cbName.Equals(CB_RenderSetting.Name))
            {
                img = this.Img_RenderSettingArrow;
            }
            return img;
        }

        /// <summary>
        /// Flips the arrow image to its open state while the drop-down is open.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            string cb_name = ((ComboBox)sender).Name;
            Image img = getCBArrowImageElement(cb_name);

            if (img != null)
            {
                img.Source = ModuleUtils.GetArrowImageDownUp(true);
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

        /// <summary>
        /// Restores the arrow image when the drop-down closes.
        /// </summary>
        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            string cb_name = ((ComboBox)sender).Name;
            Image img = getCBArrowImageElement(cb_name);

            if (img != null)
            {
                img.Source = ModuleUtils.GetArrowImageDownUp(false);
            }
        }

        /// <summary>
        /// Passing false clears ref_image and shows the select prompt. Passing true shows the
        /// preview only when the stored file exists.
        /// </summary>
        private void showRefImgPreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_RefImage.Visibility = Visibility.Visible;
                Img_UploadRefImgPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview_Ref.Visibility = Visibility.Collapsed;
                ref_image = "";
                return;
            }

            if (File.Exists(ref_image))
            {
                G_Select_RefImage.Visibility = Visibility.Collapsed;
                Img_UploadRefImgPreview.Visibility = Visibility.Visible;
                Img_ClearUploadPreview_Ref.Visibility = Visibility.Visible;
                Img_UploadRefImgPreview.Source = ImageUtils.getImageSource(ref_image);
            }
        }

        /// <summary>
        /// Passing false clears constraint_image and shows the FengGe upload badge again. Passing
        /// true, with an existing file, also sets the compare window's before image.
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_Constraint_Image.Visibility = Visibility.Visible;
                Img_UploadConstraintPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                if (B_UploadBadge != null)
                {
                    B_UploadBadge.Visibility = IsFengGeExample() ? Visibility.Visible : Visibility.Collapsed;
                }
                constraint_image = "";
                return;
            }

            if (File.Exists(constraint_image))
            {
                var width = Img_UploadConstraintPreview.ActualWidth;
                var height = Img_UploadConstraintPreview.ActualHeight;

                G_Select_Constraint_Image.Visibility = Visibility.Collapsed;
                Img_UploadConstraintPreview.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Visible;
                if (B_UploadBadge != null)
                {
                    B_UploadBadge.Visibility = Visibility.Collapsed;
                }
                Img_UploadConstraintPreview.Source = ImageUtils.getImageSource(constraint_image);
                wr_CloudService?.windowRender?.SetCompareBeforeImageFromPath(constraint_image);
            }



        }

        /// <summary>
        /// The border's Tag picks the target: "Constraint" or "RefImage". Nothing changes unless
        /// the pasted path exists on disk.
        /// </summary>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border border = (Border)sender;
            string image_path = SysUtils.PasteImage();
            string tag = border.Tag.ToString();
            if (image_path != null && File.Exists(image_path))
            {
                if (tag.Equals("Constraint"))
                {
                    constraint_image = image_path;
                    showUploadPreview();
                    
                } else if (tag.Equals("RefImage"))
                {
                    ref_image = image_path;
                    showRefImgPreview();
                }
            }
        }

        /// <summary>
        /// Marks the right-click as handled and reuses the paste logic, so right-click pastes the
        /// same way as left-click.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        /// <summary>
        /// Clearing resets constraint_image to empty, so doGen will reject the next run until a new
        /// image is chosen.
        /// </summary>
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }

        /// <summary>
        /// Clearing resets ref_image to empty, so a visible reference panel makes doGen ask for a
        /// reference image.
        /// </summary>
        private void Img_ClearUploadPreview_Ref_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showRefImgPreview(false);
        }
    }
}
