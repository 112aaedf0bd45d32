/*
 * Collects an input image and, depending on the selected cloud example, an optional reference
 * image and prompt, then submits asynchronous render jobs to one of several cloud APIs and polls
 * them on a background thread. doInit must run first: it binds the parent controls, starts the
 * polling thread and creates the API clients. Each accepted submission becomes a TaskQueueData
 * whose renderType picks both the query API in the polling loop and the downloader in doDownImage.
 * Poll handlers either re-queue a task, report its failure, or download the result into
 * cache\images and add it to the parent's preview list. The shared counter curGenNums tracks
 * outstanding jobs, and when it falls to zero the parent's isGening flag is cleared.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    public partial class WR_CST_APD_FormRefine : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Item type for CB_RenderSetting: Title is the localized label shown to the user, while
        /// Value is the engine key that is copied into baimoRenderEngine and compared against the
        /// BaimoEngine constants.
        /// </summary>
        public class RenderEngineOption
        {
            public string Title { get; set; }
            public string Value { get; set; }
        }

        // 任务队列线程
        private Thread taskQueueThread;
        /// <summary>
        /// FIFO of tasks still waiting to be polled, shared by the polling thread, the network
        /// response callbacks and the submit paths; every Enqueue and Dequeue in this class is
        /// wrapped in lock(taskQueue) because callbacks enqueue while the thread dequeues.
        /// </summary>
        private Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        /// <summary>
        /// Loop condition of the polling thread; Dispose sets it to false and the thread leaves its
        /// loop after the iteration in progress, which can include one 500 ms sleep.
        /// </summary>
        private bool taskQueueWorking = true; // 队列工作

        /// <summary>
        /// Makes doInit run its body once; a second call returns at once, so the polling thread and
        /// API clients are not created twice.
        /// </summary>
        private bool isFirstInit = true;
        private WR_CloudService_Arch wr_CloudService_Arch;
        private WR_CST_ArchPlanDesign wr_CST_ArchPlanDesign;
        private bool enablePrompt;
        /// <summary>
        /// Local path of the main input image; stays empty until the user picks, drops or pastes a
        /// file, and every generate path refuses to run when File.Exists on it is false.
        /// </summary>
        private string constraint_image = "";
        private string ref_image = "";
        /// <summary>
        /// Sent unchanged as the render_type field by the generic doGen path.
        /// </summary>
        private string renderType = "StructFirst";
        /// <summary>
        /// Holds the Tag of the selected CB_RenderEngine item; in material refine it chooses the
        /// interior_pro route (nanoBananaProAPI, cost 18) or the other route (arch3DDetailsAPI,
        /// cost 10).
        /// </summary>
        private string matRenderModeValue = "interior2.0";
        /// <summary>
        /// Engine key from CB_RenderSetting for form refine; doGenBaimo uses it to choose the API
        /// and the mode field, and copies it into submittedEngine before submitting.
        /// </summary>
        private string baimoRenderEngine = "interior2.0";
        private string renderConfig;

        private const string MatRenderModeInteriorPro = "interior_pro";
        private const string MatRenderModeInterior20 = "interior2.0";
        /// <summary>
        /// Fixed prefixes for material refine; the pro prompt is joined to user text with a space,
        /// while the 2.0 prompt already ends in a space and is concatenated directly.
        /// </summary>
        private const string MatRefineDefaultProPrompt = "把这张建筑模型截图转化为高质量写实建筑渲染图，真实光影与曝光；保持构图、透视、体块比例与开窗逻辑不变，不要新增建筑构件，不要改变立面分割；材质真实克制，细节丰富但不过度，环境与天空合理，画面干净高级。";
        private const string MatRefineDefault20Prompt = "Turn this building model screenshot into a high-quality, realistic architectural render with bright, natural lighting. Preserve the original camera perspective, massing, proportions, facade layout and window openings. Do not add new architectural elements. Keep materials realistic and restrained, add believable details, clean composition. ";

        /// <summary>
        /// These engine keys equal the renderType strings that the polling loop and doDownImage
        /// branch on, so a change here needs the same change in those literals.
        /// </summary>
        private const string BaimoEngineInteriorPro = "interior_pro";
        private const string BaimoEngineInterior20 = "interior2.0";
        /// <summary>
        /// Prefix for form refine without a reference image; it ends with a full-width comma, so
        /// user text is appended with no extra space.
        /// </summary>
        private const string BaimoDefaultPromptPrefix = "把这张建筑白模截图转化为写实的建筑渲染效果图，MIR渲染风格，真实光影与曝光，保持体块比例与透视不变，不要新增建筑构件或改变开窗逻辑，材质真实克制，细节合理，画面干净高级，";

        /// <summary>
        /// Used only when form refine has the reference image toggle on; it is sent with mode
        /// "accurate" to archFacadeTransferAPI.
        /// </summary>
        private const string BaimoStyleTransferPrompt = "图片2根据图片1的立面材质、色调与环境氛围，生成一张写实建筑渲染图；保持图片2的白模体块比例与透视不变，MIR渲染风格，细节真实丰富，画面干净。";

        private RunpodArchAPI runpodArchAPI;
        private NanoBananaProAPI nanoBananaProAPI;
        private NanoBananaV1API nanoBananaV1API;
        private ArchFacadeTransferAPI archFacadeTransferAPI;
        private Arch3DDetailsAPI arch3DDetailsAPI;

        /// <summary>
        /// Number of jobs per generation; the generic path loops this many times, while the
        /// material and form refine paths force it to 1.
        /// </summary>
        private int genNums = 1;
        /// <summary>
        /// Jobs still outstanding; every completion, final failure or empty result decrements it
        /// with Interlocked, and a value of zero or less clears isGening.
        /// </summary>
        private int curGenNums = 1;
        private int requeueCount = 3;
        private int requeueCountCur = 0;
        /// <summary>
        /// Retry limit shared by query errors (requeue_count) and download errors (redown_count);
        /// with 3, a count goes 0→1→2→3, so a task gets three retries and four attempts in total
        /// before it is given up.
        /// </summary>
        private int redownCount = 3;

        /// <summary>
        /// Placeholder text for the prompt box; generate paths compare the trimmed prompt with it
        /// and send an empty user prompt when they match, so untouched placeholder text never
        /// reaches the request. Both properties read the same resource key.
        /// </summary>
        private string MatRefinePromptPlaceholder => LanguageManager.GetString("Cloud_ArchPromptHint");
        private string BaimoPromptPlaceholder => LanguageManager.GetString("Cloud_ArchPromptHint");

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged so bindings refresh when a collection property is given a new
        /// instance.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 生图次数
        private ObservableCollection<CloudGenNumItem> cloudGenNumItems = new ObservableCollection<CloudGenNumItem>();
        /// <summary>
        /// Bound from XAML through DataContext = this; the setter only notifies when a different
        /// instance is assigned, while Clear and Add on the current instance are reported by
        /// ObservableCollection itself.
        /// </summary>
        public ObservableCollection<CloudGenNumItem> CloudGenNumItems
        {
            get => cloudGenNumItems;
            set
            {
                if (cloudGenNumItems != value)
                {
                    cloudGenNumItems = value;
                    OnPropertyChanged("CloudGenNumItems");
                }
            }
        }

        // 渲染引擎选项
        private ObservableCollection<RenderEngineOption> renderEngineOptions = new ObservableCollection<RenderEngineOption>();
        /// <summary>
        /// Items source of CB_RenderSetting; EnsureRenderEngineOptions refills it in place, so
        /// bindings see the item changes without the setter running.
        /// </summary>
        public ObservableCollection<RenderEngineOption> RenderEngineOptions
        {
            get => renderEngineOptions;
            set
            {
                if (renderEngineOptions != value)
                {
                    renderEngineOptions = value;
                    OnPropertyChanged("RenderEngineOptions");
                }
            }
        }

        public WR_CST_APD_FormRefine()
        {
            InitializeComponent();

            // Makes the control its own binding source so the XAML can reach CloudGenNumItems and
            // RenderEngineOptions.
            this.DataContext = this;
        }

        /// <summary>
        /// One-time setup called by the parent plan-design control: stores the parent and its cloud
        /// service object, which every mode check and UI update needs, starts the polling thread
        /// and builds the API clients. The thread is started before the clients exist; tasks are
        /// only queued from submit callbacks, which run after the clients are created.
        /// </summary>
        public void doInit(WR_CST_ArchPlanDesign wr_CST_ArchPlanDesign)
        {
            if (!isFirstInit) return;
            isFirstInit = false;
            this.wr_CST_ArchPlanDesign = wr_CST_ArchPlanDesign;
            wr_CloudService_Arch = wr_CST_ArchPlanDesign.wr_CloudService_Arch;

            // 添加队列
            initQueue();

            runpodArchAPI = new RunpodArchAPI();
            nanoBananaProAPI = new NanoBananaProAPI("/predictions");
            nanoBananaV1API = new NanoBananaV1API();
            archFacadeTransferAPI = new ArchFacadeTransferAPI();
            arch3DDetailsAPI = new Arch3DDetailsAPI();
            // With the parent known, the badge, engine list and mode-dependent layout can now read
            // the current example.
            UpdateUploadBadge();
            EnsureRenderEngineOptions();
            UpdateUIForExample();
        }

        /// <summary>
        /// Fills RenderEngineOptions with the pro and 2.0 entries. Without forceRefresh it does
        /// nothing once the list has items; RefreshLanguage forces a rebuild so the labels follow
        /// the new language. The previous selection is kept by Value: if "interior_pro" was
        /// selected, index 0 is reselected; a value not in the list falls back to index 0 and
        /// overwrites baimoRenderEngine.
        /// </summary>
        private void EnsureRenderEngineOptions(bool forceRefresh = false)
        {
            if (!forceRefresh && RenderEngineOptions.Count > 0) return;

            string selectedValue = baimoRenderEngine;
            if (CB_RenderSetting?.SelectedItem is RenderEngineOption prevSelected && !string.IsNullOrEmpty(prevSelected.Value))
            {
                selectedValue = prevSelected.Value;
            }

            string proLabel = LanguageManager.GetString("Cloud_3DRenderPro");
            string v20Label = LanguageManager.GetString("Cloud_3DRender20");

            // Clearing the bound list can raise CB_RenderSetting_SelectionChanged with no selected
            // item, which that handler ignores.
            RenderEngineOptions.Clear();
            RenderEngineOptions.Add(new RenderEngineOption { Title = proLabel, Value = BaimoEngineInteriorPro });
            RenderEngineOptions.Add(new RenderEngineOption { Title = v20Label, Value = BaimoEngineInterior20 });

            int targetIndex = RenderEngineOptions.ToList().FindIndex(x => x.Value == selectedValue);
            if (targetIndex < 0) targetIndex = 0;
            baimoRenderEngine = RenderEngineOptions[targetIndex].Value;
            if (CB_RenderSetting != null)
            {
                // Setting SelectedIndex raises CB_RenderSetting_SelectionChanged, which also
                // writes baimoRenderEngine outside material refine and refreshes the cost tip.
                CB_RenderSetting.SelectedIndex = targetIndex;
            }
        }

        /// <summary>
        /// True only when the parent and its current example exist and the example name equals
        /// MatRefine, ignoring case; before doInit it is always false.
        /// </summary>
        private bool IsMatRefine()
        {
            return wr_CloudService_Arch?.curCloudExampleItem != null &&
                   wr_CloudService_Arch.curCloudExampleItem.Name.Equals(AIDesktopTools.DataItems.CloudExampleArchMaps.MatRefine, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same test for FormRefine; these two checks route doGen, and any other example takes the
        /// generic runpod path.
        /// </summary>
        private bool IsFormRefine()
        {
            return wr_CloudService_Arch?.curCloudExampleItem != null &&
                   wr_CloudService_Arch.curCloudExampleItem.Name.Equals(AIDesktopTools.DataItems.CloudExampleArchMaps.FormRefine, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Switches the visible settings for the current example. Material refine shows the engine
        /// and prompt blocks and hides the render setting and reference image controls; other
        /// examples do the reverse, except that G_UploadRefImage keeps its current visibility,
        /// which the toggle handlers control. The count block stays collapsed in both cases.
        /// </summary>
        private void UpdateUIForExample()
        {
            bool isMatRefine = IsMatRefine();
            if (G_RenderEngineBlock != null)
                G_RenderEngineBlock.Visibility = isMatRefine ? Visibility.Visible : Visibility.Collapsed;
            if (G_PromptSettingBlock != null)
                G_PromptSettingBlock.Visibility = isMatRefine ? Visibility.Visible : Visibility.Collapsed;
            if (G_RenderSettingBlock != null)
                G_RenderSettingBlock.Visibility = isMatRefine ? Visibility.Collapsed : Visibility.Visible;
            if (G_GenNumBlock != null)
                G_GenNumBlock.Visibility = Visibility.Collapsed;
            if (G_RefImageToggleBlock != null)
                G_RefImageToggleBlock.Visibility = isMatRefine ? Visibility.Collapsed : Visibility.Visible;
            if (G_UploadRefImage != null)
                G_UploadRefImage.Visibility = isMatRefine ? Visibility.Collapsed : G_UploadRefImage.Visibility;

            if (isMatRefine)
            {
                genNums = 1;
                enablePrompt = TOB_EnablePrompt != null && TOB_EnablePrompt.IsChecked == true;
                // When no engine is chosen yet, index 1 is selected; that raises
                // CB_RenderEngine_SelectionChanged, which copies the item's Tag into
                // matRenderModeValue.
                if (CB_RenderEngine != null && CB_RenderEngine.SelectedItem == null)
                {
                    CB_RenderEngine.SelectedIndex = 1;
                }
                chkEnablePrompt();
                updateMatRefineScoreTips();
            }
            else
            {
                genNums = 1;
                EnsureRenderEngineOptions();
                EnsureBaimoPromptEnabled();
                updateBaimoScoreTips();
                // The engine combo is locked while the reference image toggle is on, because
                // doGenBaimo then sends the job to the facade transfer API and ignores the engine.
                if (CB_RenderSetting != null)
                    CB_RenderSetting.IsEnabled = TOB_EnableRefImage == null || TOB_EnableRefImage.IsChecked != true;
            }
        }

        /// <summary>
        /// In form refine, turns the parent's prompt input on with the placeholder and disables the
        /// negative prompt box; for any other example it does nothing.
        /// </summary>
        private void EnsureBaimoPromptEnabled()
        {
            if (!IsFormRefine()) return;
            wr_CloudService_Arch?.enablePromotInput(true, BaimoPromptPlaceholder);
            if (wr_CloudService_Arch?.windowRender?.TB_NegText != null)
            {
                wr_CloudService_Arch.windowRender.TB_NegText.IsEnabled = false;
            }
        }

        private void updateBaimoScoreTips()
        {
            if (!IsFormRefine() || wr_CloudService_Arch?.windowRender == null) return;
            // Cost shown on the generate button: 8 with the reference image on, otherwise 18 for
            // interior_pro and 10 for any other engine. Example: toggle off and interior2.0
            // selected gives 10.
            int cost = TOB_EnableRefImage != null && TOB_EnableRefImage.IsChecked == true
                ? 8
                : baimoRenderEngine == BaimoEngineInteriorPro ? 18 : 10;
            wr_CloudService_Arch.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(cost));
        }

        private void UpdateUploadBadge()
        {
            if (B_UploadBadge == null || TB_UploadBadgeText == null) return;
            // Uses the current example's title as badge text and falls back to the localized
            // upload hint when that title is null, empty or whitespace.
            string badgeText = wr_CloudService_Arch?.curCloudExampleItem?.Title;
            if (string.IsNullOrWhiteSpace(badgeText))
            {
                badgeText = LanguageManager.GetString("Cloud_UploadImage");
            }
            TB_UploadBadgeText.Text = badgeText;
            B_UploadBadge.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds the engine labels, badge and cost tip after a language change, choosing the tip
        /// by mode.
        /// </summary>
        public void RefreshLanguage()
        {
            EnsureRenderEngineOptions(forceRefresh: true);
            UpdateUploadBadge();
            if (IsMatRefine())
            {
                updateMatRefineScoreTips();
            }
            else
            {
                updateBaimoScoreTips();
            }
        }

        // 初始化生成数
        private void initGenNums()
        {
            // 数量
            CloudGenNumItems.Clear();
            // Offers four fixed counts, 1 to 4.
            for (int i = 1; i <= 4; i++)
            {
                var item = new CloudGenNumItem();
                item.Num = i;
                item.Title = i.ToString();
                CloudGenNumItems.Add(item);
            }
            // Checks the entry for genNums; the index is genNums − 1, so genNums must be between 1
            // and 4 when this runs.
            CloudGenNumItems[genNums - 1].setChecked(CloudGenNumItems, true);
        }

        // 初始化队列
        private void initQueue()
        {
            // Builds the polling thread once. Each pass takes one task under the lock and runs its
            // query outside the lock, so callbacks that enqueue are not blocked. When the queue is
            // empty it sleeps 500 ms. Handlers put unfinished tasks back at the tail, so several
            // tasks are polled in turn.
            if (taskQueueThread == null)
            {
                taskQueueThread = new Thread(() =>
                {
                    while (taskQueueWorking)
                    {
                        TaskQueueData taskQueueData = null;
                        lock (taskQueue)
                        {
                            if (taskQueue.Count > 0) taskQueueData = taskQueue.Dequeue();
                        }
                        if (taskQueueData != null)
                        {
                            // Dispatch by renderType: "style" goes to archFacadeTransferAPI,
                            // "interior_pro" and "banana_pro" to nanoBananaProAPI, "interior2.0"
                            // to arch3DDetailsAPI, and these four all use handleNanoQueryResponse.
                            // Any other value, including the renderType of tasks from doGen, which
                            // does not set it, goes to the runpod query and handler.
                            if (taskQueueData.renderType == "style")
                            {
                                archFacadeTransferAPI.Query(taskQueueData.task_id, (resp) => { handleNanoQueryResponse(taskQueueData, resp); });
                            }
                            else if (taskQueueData.renderType == "interior_pro")
                            {
                                nanoBananaProAPI.query(taskQueueData.task_id, (resp) => { handleNanoQueryResponse(taskQueueData, resp); });
                            }
                            else if (taskQueueData.renderType == "interior2.0")
                            {
                                arch3DDetailsAPI.Query(taskQueueData.task_id, (resp) => { handleNanoQueryResponse(taskQueueData, resp); });
                            }
                            else if (taskQueueData.renderType == "banana_pro")
                            {
                                nanoBananaProAPI.query(taskQueueData.task_id, (resp) => { handleNanoQueryResponse(taskQueueData, resp); });
                            }
                            else
                            {
                                runpodArchAPI.comfy_query(taskQueueData, (resp) => { handleRunpodQueryResponse(taskQueueData, resp); });
                            }
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                });
            }

            // Runs once, because doInit's isFirstInit guard makes it the only caller.
            taskQueueThread.Start();
        }

        // 查询任务状态
        private void handleRunpodQueryResponse(TaskQueueData taskQueueData, ResponseData resp)
        {
            // A response counts as successful when its "code" field is 0; otherwise the retry
            // branch at the bottom runs.
            if (!resp.IsError(resp2 => resp2.GetInt("code") == 0))
            {
                string status = resp.GetString("status");

                // If the response has an "error" path at all, the task is treated as FAILED
                // whatever the status field says.
                status = resp.IsPathExists("error") ? "FAILED" : status;
                // A job that is still running goes back to the tail of the queue and is polled
                // again on a later pass.
                if (status.Equals("IN_PROGRESS") || status.Equals("IN_QUEUE"))
                {
                    // 加入队列
                    lock (taskQueue) taskQueue.Enqueue(taskQueueData);
                }
                // 请求失败
                else if (status.Equals("FAILED") || status.Equals("TIMED_OUT"))
                {
                    // Advances the parent progress first so a failed job still moves the bar, then
                    // reports the error and counts the job as finished.
                    wr_CloudService_Arch.incParentSimProgressVal();
                    string msg = resp.GetString("output.message");

                    // Prefers output.message and falls back to the top-level "error" text when
                    // that message is empty.
                    msg = msg.Length == 0 ? resp.GetString("error") : msg;

                    MessageBoxUtils.Error(msg);
                    Interlocked.Decrement(ref curGenNums);
                    // isGening is cleared only once every outstanding job has ended; with genNums
                    // 3 and one failure, curGenNums drops from 3 to 2 and generation continues.
                    if (curGenNums <= 0)
                    {
                        wr_CloudService_Arch.isGening = false;
                    }
                }
                else if (status.Equals("COMPLETED"))
                {
                    wr_CloudService_Arch.incParentSimProgressVal();
                    // 处理图片URL
                    JArray output_images = resp.GetArray("output.images");

                    // A completed job without images is reported as a server fault and counted as
                    // finished, and nothing is downloaded.
                    if (output_images == null || output_images.Count == 0)
                    {
                        MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                        Interlocked.Decrement(ref curGenNums);
                        if (curGenNums <= 0)
                        {
                            wr_CloudService_Arch.isGening = false;
                        }
                        return;
                    }

                    // Only the "image" field of the first output entry is used.
                    string img_url = ((JObject)output_images[0])["image"].ToString();

                    string file_path = SysUtils.GetAppRootPath() + "cache\\images";

                    FileUtils.CreateDirectory(file_path);
                    // Saves each result under cache\images with a name from
                    // ComUtils.GenRandNumString(16) and the .png extension.
                    file_path = file_path + "\\" + ComUtils.GenRandNumString(16) + ".png"; ;
                    //下载图片
                    doDownImage(taskQueueData, img_url, file_path);
                }
            }
            else
            {
                //重试计数
                if (taskQueueData.requeue_count < redownCount)
                {
                    // Request error: the same task is re-queued up to redownCount times, and after
                    // that it is counted as finished.
                    taskQueueData.requeue_count++;

                    // 运行时间
                    var seconds = (DateTime.Now - taskQueueData.taskStartTime).TotalSeconds;
                    // Rolls back the simulated progress gained while the task ran: 0.002 × step ×
                    // elapsed seconds. Example: step 0.5 and 20 s elapsed give oldPerc 10, and
                    // 0.02 is subtracted from sim_progress_sim_cur.
                    double oldPerc = wr_CloudService_Arch.windowRender.sim_progress_step_cur * seconds;
                    wr_CloudService_Arch.windowRender.sim_progress_sim_cur -= oldPerc * 0.002;

                    // Restarts the timer so the next rollback only counts time since this retry.
                    taskQueueData.taskStartTime = DateTime.Now;
                    // 加入队列
                    lock (taskQueue) taskQueue.Enqueue(taskQueueData);
                    MessageBoxUtils.Error("出错，已重新加入队列...");
                }
                else
                {
                    // Retries are used up: the job is counted as finished and the parent progress
                    // advances, with no message shown.
                    Interlocked.Decrement(ref curGenNums);
                    wr_CloudService_Arch.incParentSimProgressVal();
                    if (curGenNums <= 0)
                    {
                        wr_CloudService_Arch.isGening = false;
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the runpod handler but for the prediction-style APIs. Status comes from
        /// msg.status in lowercase: processing or starting re-queues, failed or canceled reports
        /// msg.error or else msg.message, and succeeded downloads the single URL in msg.output. On
        /// request errors it re-queues without the progress rollback the runpod handler applies.
        /// </summary>
        private void handleNanoQueryResponse(TaskQueueData taskQueueData, ResponseData resp)
        {
            if (!resp.IsError(resp2 => resp2.GetInt("code") == 0))
            {
                string status = resp.GetString("msg.status");

                // Any "error" path in the response forces the failed branch.
                status = resp.IsPathExists("error") ? "failed" : status;
                if (status.Equals("processing") || status.Equals("starting"))
                {
                    // 加入队列
                    lock (taskQueue) taskQueue.Enqueue(taskQueueData);
                }
                // 请求失败
                else if (status.Equals("failed") || status.Equals("canceled"))
                {
                    wr_CloudService_Arch.incParentSimProgressVal();
                    string msg = resp.GetString("msg.error");
                    msg = string.IsNullOrEmpty(msg) ? resp.GetString("msg.message") : msg;

                    MessageBoxUtils.Error(msg);
                    Interlocked.Decrement(ref curGenNums);
                    if (curGenNums <= 0)
                    {
                        wr_CloudService_Arch.isGening = false;
                    }
                }
                else if (status.Equals("succeeded"))
                {
                    wr_CloudService_Arch.incParentSimProgressVal();
                    // 处理图片URL
                    string img_url = resp.GetString("msg.output");

                    // A success with no output URL is reported as a fault and counted as finished,
                    // with no download.
                    if (string.IsNullOrEmpty(img_url))
                    {
                        MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                        Interlocked.Decrement(ref curGenNums);
                        if (curGenNums <= 0)
                        {
                            wr_CloudService_Arch.isGening = false;
                        }
                        return;
                    }

                    string file_path = SysUtils.GetAppRootPath() + "cache\\images";

                    FileUtils.CreateDirectory(file_path);
                    file_path = file_path + "\\" + ComUtils.GenRandNumString(16) + ".png"; ;
                    //下载图片
                    doDownImage(taskQueueData, img_url, file_path);
                }
            }
            else
            {
                //重试计数
                if (taskQueueData.requeue_count < redownCount)
                {
                    // Up to redownCount retries; each re-queue shows the retry message.
                    taskQueueData.requeue_count++;

                    // 加入队列
                    lock (taskQueue) taskQueue.Enqueue(taskQueueData);
                    MessageBoxUtils.Error("出错，已重新加入队列...");
                }
                else
                {
                    Interlocked.Decrement(ref curGenNums);
                    wr_CloudService_Arch.incParentSimProgressVal();
                    if (curGenNums <= 0)
                    {
                        wr_CloudService_Arch.isGening = false;
                    }
                }
            }
        }

        //下载图片
        private void doDownImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            Action<string, string, ResponseEvent> downImageMethod;
            // Picks the downloader from renderType: "interior_pro", "style" and "banana_pro"
            // download through nanoBananaProAPI, "interior2.0" through arch3DDetailsAPI, and
            // anything else through runpodArchAPI.
            if (taskQueueData.renderType == "interior_pro")
            {
                downImageMethod = nanoBananaProAPI.downloadImg;
            }
            else if (taskQueueData.renderType == "interior2.0")
            {
                downImageMethod = arch3DDetailsAPI.DownloadImg;
            }
            else if (taskQueueData.renderType == "style" || taskQueueData.renderType == "banana_pro")
            {
                downImageMethod = nanoBananaProAPI.downloadImg;
            }
            else
            {
                downImageMethod = runpodArchAPI.downloadImg;
            }


            // On success, the result is handled on the UI thread: it is shown as the preview,
            // saved, the job count goes down and the path is added to CloudGenImages. On failure,
            // the same URL and path are retried up to redownCount times with a message each time;
            // after that the job is counted as finished and the run button state follows whether
            // jobs remain.
            downImageMethod(img_url, file_path, (resp2) =>
            {
                if (!resp2.IsError(null))
                {
                    SysUtils.RunOnMain(() =>
                    {
                        wr_CloudService_Arch.windowRender.SetPreviewImageFromPath(file_path);
                        wr_CloudService_Arch.windowRender.doSaveImage(false);
                        Interlocked.Decrement(ref curGenNums);
                        // When the list holds exactly one entry and it is the theme's boot_bg2
                        // bitmap path, the list is emptied so the first real result replaces it; a
                        // longer list is appended to.
                        if (wr_CloudService_Arch.windowRender.CloudGenImages.Count == 1 && wr_CloudService_Arch.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                        {
                            wr_CloudService_Arch.windowRender.CloudGenImages.Clear();
                        }
                        wr_CloudService_Arch.windowRender.CloudGenImages.Add(file_path);
                        if (curGenNums <= 0)
                        {
                            wr_CloudService_Arch.isGening = false;
                        }
                    });
                }
                else
                {
                    // 如果次数小于3
                    if (taskQueueData.redown_count < redownCount)
                    {
                        // 计数+1
                        taskQueueData.redown_count++;
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        // The retry calls this method again with the same task, so redown_count
                        // carries across attempts.
                        doDownImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        Interlocked.Decrement(ref curGenNums);
                        if (curGenNums <= 0)
                        {
                            wr_CloudService_Arch.isGening = false;
                        }

                        // 重置UI
                        wr_CloudService_Arch.windowRender.update_Btn_Run_Status(curGenNums > 0);
                    }
                }
            });
        }

        /// <summary>
        /// On load, builds the count list and brings the prompt state, badge, engine list, layout
        /// and constraint preview in line with the current example.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            initGenNums();
            chkEnablePrompt();
            UpdateUploadBadge();
            EnsureRenderEngineOptions();
            UpdateUIForExample();
            showUploadPreview();
        }

        /// <summary>
        /// Sets prompt availability by mode: form refine always enables the baimo prompt, material
        /// refine copies the TOB_EnablePrompt state into enablePrompt, and other examples enable
        /// the prompt only while the reference image toggle is off.
        /// </summary>
        private void chkEnablePrompt()
        {
            if (IsFormRefine())
            {
                EnsureBaimoPromptEnabled();
                return;
            }
            if (IsMatRefine())
            {
                enablePrompt = TOB_EnablePrompt != null && TOB_EnablePrompt.IsChecked == true;
                EnablePrompt(enablePrompt);
                return;
            }
            EnablePrompt(!TOB_EnableRefImage.IsChecked.Value);
        }

        /// <summary>
        /// Applies prompt availability. In material refine, enabling writes the placeholder into
        /// the prompt box and replaces any typed text; doGenMatRefine later treats that exact text
        /// as empty. The negative prompt box stays disabled in that mode.
        /// </summary>
        private void EnablePrompt(bool isEnable)
        {
            if (IsFormRefine())
            {
                EnsureBaimoPromptEnabled();
                return;
            }
            if (IsMatRefine())
            {
                if (wr_CloudService_Arch?.windowRender != null)
                {
                    wr_CloudService_Arch.windowRender.TB_PosText.IsEnabled = isEnable;
                    if (isEnable)
                    {
                        wr_CloudService_Arch.windowRender.TB_PosText.Text = MatRefinePromptPlaceholder;
                    }
                    wr_CloudService_Arch.windowRender.TB_NegText.IsEnabled = false;
                }
                return;
            }
            wr_CloudService_Arch?.enablePromotInput(isEnable, isEnable ? "" : "");
        }

        private void updateMatRefineScoreTips()
        {
            if (!IsMatRefine() || wr_CloudService_Arch?.windowRender == null)
            {
                return;
            }
            // Material refine cost: 18 for interior_pro, 10 otherwise.
            int cost = matRenderModeValue == MatRenderModeInteriorPro ? 18 : 10;
            wr_CloudService_Arch.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(cost));
        }

        private void B_GenSums_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each count tile is a Border whose DataContext is its CloudGenNumItem; setChecked
            // receives the whole collection and marks this item as the checked one.
            CloudGenNumItem cloudGenNumItem = (CloudGenNumItem)((Border)sender).DataContext;
            cloudGenNumItem.setChecked(CloudGenNumItems, true);
            genNums = cloudGenNumItem.Num;
            updateGenScoreTips();
        }

        // 选择约束图
        private void Btn_Select_Constraint_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens a picker limited to jpg, jpeg and png; on OK, the path becomes the constraint
            // image and the preview is refreshed.
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    constraint_image = img_path;

                    showUploadPreview();

                    //渲染完成后才能获取到实际宽高
                    Task.Run(() =>
                    {
                        Thread.Sleep(100);
                        SysUtils.RunOnMain(() =>
                        {
                            _ = Img_UploadConstraintPreview.ActualWidth;
                            _ = Img_UploadConstraintPreview.ActualHeight;
                        });
                    });
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }
        // 选择约束图
        private void Img_UploadConstraintPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the preview opens the picker again to replace the constraint image.
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    constraint_image = img_path;


                    showUploadPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }


        // 拖拽开始
        private void G_UploadConstraintImage_DragEnter(object sender, DragEventArgs e)
        {
            // The first path of a file drop becomes the constraint image as soon as the drag
            // enters; showUploadPreview shows it only if the file exists.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                constraint_image = files[0];

                showUploadPreview();
            }
        }

        // 生成
        public bool doGen(Action action = null)
        {
            if (IsFormRefine())
            {
                return doGenBaimo(action);
            }
            if (IsMatRefine())
            {
                return doGenMatRefine(action);
            }

            // isGening is set before validation on this path, so the earlier value is kept and put
            // back when a check fails.
            bool wasGening = wr_CloudService_Arch.isGening;
            if (!wr_CloudService_Arch.isGening)
            {
                // The job counter is reset and old previews are cleared only when no generation is
                // already running.
                curGenNums = genNums;

                wr_CloudService_Arch.windowRender.CloudGenImages.Clear();
                wr_CloudService_Arch.windowRender.switchImgPreviewLayout("default");
            }

            wr_CloudService_Arch.windowRender.sim_progress_step = genNums;
            wr_CloudService_Arch.isGening = true;
            wr_CloudService_Arch.genCallback = action;

            var dataToPost = new Dictionary<string, object>();
            var file = new Dictionary<string, object>();

            // For the Pub example, a coming-soon notice is shown and generation stops.
            if (wr_CloudService_Arch.curCloudExampleItem.Name.Equals(CloudExampleMaps.Pub))
            {
                MessageBoxUtils.Info(LanguageManager.GetString("Cloud_StyleComingSoon"));
                wr_CloudService_Arch.isGening = wasGening;
                return false;
            }

            dataToPost["example_type"] = wr_CloudService_Arch.curCloudExampleItem.Name;
            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"));
                wr_CloudService_Arch.isGening = wasGening;
                return false;
            }
            //压缩图片
            string extName = ".jpg";
            string temp_dir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(temp_dir);
            string temp_file = temp_dir + @"\temp_form_refine_constraint_img" + extName;

            // Shrinks the longest side to 1024 px into a fixed temp file, so each generation
            // overwrites the previous temp copy.
            ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 1024, temp_file);

            file["constraint_img"] = temp_file;
            dataToPost["async"] = "true";

            // 添加图片
            // 开启参考图
            bool enable_ref_image = (!IsMatRefine() && (G_UploadRefImage.IsVisible || TOB_EnableRefImage.IsChecked.Value));
            if (enable_ref_image)
            {
                if (!File.Exists(ref_image))
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectRefImage"));
                    wr_CloudService_Arch.isGening = wasGening;
                    return false;
                }
                //压缩图片
                string temp_file_ref = temp_dir + @"\temp_form_refine_ref_img" + extName;

                ImageUtils.ResizeImageByMaxLenAndSave(ref_image, 1024, temp_file_ref);
                file[@"ref_image"] = temp_file_ref;
            }

            // Flags and plain fields are sent as strings, such as "1" or "0".
            dataToPost["enable_ref_image"] = enable_ref_image ? "1" : "0";
            dataToPost["cloud_service_type"] = wr_CloudService_Arch.cloud_service_type;
            dataToPost["render_type"] = renderType;

            if (IsMatRefine())
            {
                dataToPost["enable_prompt"] = enablePrompt ? "1" : "0";
            }
            // Prompt text goes into the request only when no reference image is used.
            if (!enable_ref_image && (!IsMatRefine() || enablePrompt))
            {
                dataToPost["prompt"] = wr_CloudService_Arch.windowRender.TB_PosText.Text;
            }
            // Files are listed under "_FILE_" as a nested map from field name to local temp path,
            // separate from the plain fields.
            dataToPost["_FILE_"] = file;

            // 应用json配置
            // 将字典转换为JObject
            JObject dataToPostObj = new JObject();
            // Builds a JSON copy of the request in which every value becomes a string and the
            // "_FILE_" map becomes a nested object.
            foreach (var kvp in dataToPost)
            {
                if (kvp.Value is Dictionary<string, object> nested)
                {
                    JObject nestedObj = new JObject();
                    foreach (var nkv in nested)
                    {
                        nestedObj[nkv.Key] = nkv.Value.ToString();
                    }
                    dataToPostObj[kvp.Key] = nestedObj;
                }
                else
                {
                    dataToPostObj[kvp.Key] = kvp.Value.ToString();
                }
            }
            renderConfig = "";
            renderConfig = dataToPostObj.ToString();


            // 显示侦测UI
            wr_CloudService_Arch.windowRender.update_Btn_Run_Status(true);
            // 启动进程模拟
            var simData = new Dictionary<int, object>();
            simData[0] = genNums;
            wr_CloudService_Arch.windowRender.startSimGening(simData);
            // 启动模拟进度
            wr_CloudService_Arch.startSimProgress();

            // 批次生成
            for (int i = 0; i < genNums; i++)
            {
                // Sends genNums identical requests. Each accepted one queues a task with the
                // returned msg.id and its start time; each rejected one advances the progress,
                // clears isGening directly and shows the server message.
                runpodArchAPI.comfy(dataToPost, (resp) =>
                {
                    if (!resp.IsError(resp2 => resp2.GetInt("code") == 0))
                    {
                        string task_id = resp.GetString("msg.id"); ;
                        TaskQueueData data = new TaskQueueData();
                        data.task_id = task_id;
                        data.taskStartTime = DateTime.Now;
                        data.AddExtraData("example_type", wr_CloudService_Arch.curCloudExampleItem.Name);
                        data.AddExtraData("cloud_service_type", wr_CloudService_Arch.cloud_service_type);
                        // 添加任务到队列
                        lock (taskQueue) taskQueue.Enqueue(data);

                    }
                    else
                    {
                        wr_CloudService_Arch.incParentSimProgressVal();
                        wr_CloudService_Arch.isGening = false;
                        MessageBoxUtils.Error(resp.GetString("msg"));

                    }
                });
            }

            return true;
        }

        /// <summary>
        /// Material refine always runs one job. The input check comes before any state change, so a
        /// failure needs no rollback. The image is resized to a longest side of 1204 px and sent as
        /// input_image. The user prompt is empty when the prompt toggle is off or the box still
        /// holds the placeholder.
        /// </summary>
        private bool doGenMatRefine(Action action = null)
        {
            genNums = 1;
            curGenNums = 1;

            var dataToPost = new Dictionary<string, object>();
            var file = new Dictionary<string, object>();

            dataToPost["example_type"] = wr_CloudService_Arch.curCloudExampleItem.Name;
            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"));
                return false;
            }

            if (!wr_CloudService_Arch.isGening)
            {
                wr_CloudService_Arch.windowRender.CloudGenImages.Clear();
                wr_CloudService_Arch.windowRender.switchImgPreviewLayout("default");
            }
            wr_CloudService_Arch.windowRender.sim_progress_step = genNums;
            wr_CloudService_Arch.isGening = true;
            wr_CloudService_Arch.genCallback = action;

            // 压缩约束图
            string extName = ".jpg";
            string temp_dir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(temp_dir);
            string temp_file = temp_dir + @"\temp_arch_matrefine_input" + extName;
            ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 1204, temp_file);
            file["input_image"] = temp_file;

            dataToPost["enable_ref_image"] = "0";
            dataToPost["async"] = "true";
            dataToPost["_FILE_"] = file;
            dataToPost["cloud_service_type"] = wr_CloudService_Arch.cloud_service_type;
            dataToPost["enable_prompt"] = enablePrompt ? "1" : "0";

            // Trims the typed text; a null Text becomes an empty string.
            string userPrompt = enablePrompt
                ? (wr_CloudService_Arch.windowRender.TB_PosText.Text?.Trim() ?? "")
                : "";
            if (userPrompt.Equals(MatRefinePromptPlaceholder))
            {
                userPrompt = "";
            }

            // Pro mode sends resolution 1K with the pro prefix; otherwise mode flux_2.0 with the
            // 2.0 prefix. Example: 2.0 mode and user text "warm dusk" give a prompt ending
            // "...clean composition. warm dusk".
            if (matRenderModeValue == MatRenderModeInteriorPro)
            {
                dataToPost["resolution"] = "1K";
                dataToPost["prompt"] = string.IsNullOrEmpty(userPrompt)
                    ? MatRefineDefaultProPrompt
                    : MatRefineDefaultProPrompt + " " + userPrompt;
            }
            else
            {
                dataToPost["mode"] = "flux_2.0";
                dataToPost["prompt"] = string.IsNullOrEmpty(userPrompt)
                    ? MatRefineDefault20Prompt
                    : MatRefineDefault20Prompt + userPrompt;
            }

            var dataToPostObj = new JObject();
            foreach (var kvp in dataToPost)
            {
                if (kvp.Value is Dictionary<string, object> nested)
                {
                    var nestedObj = new JObject();
                    foreach (var nkv in nested)
                    {
                        nestedObj[nkv.Key] = nkv.Value?.ToString() ?? "";
                    }
                    dataToPostObj[kvp.Key] = nestedObj;
                }
                else
                {
                    dataToPostObj[kvp.Key] = kvp.Value?.ToString() ?? "";
                }
            }
            renderConfig = dataToPostObj.ToString();

            wr_CloudService_Arch.windowRender.update_Btn_Run_Status(true);
            var simData = new Dictionary<int, object>();
            simData[0] = genNums;
            wr_CloudService_Arch.windowRender.startSimGening(simData);
            wr_CloudService_Arch.startSimProgress();

            // The pro route queues a task tagged "banana_pro", so the polling thread queries
            // nanoBananaProAPI and doDownImage downloads through it.
            if (matRenderModeValue == MatRenderModeInteriorPro)
            {
                nanoBananaProAPI.resetQueryCount();
                nanoBananaProAPI.predictions(dataToPost, (resp) =>
                {
                    handleMatRefinePredictionsResp(resp, "banana_pro");
                });
            }
            else
            {
                arch3DDetailsAPI.ResetQueryCount();
                // The 2.0 route does not use the queue: the returned id goes straight to
                // arch3DDetailsAPI.Query, whose callback is treated as final, followed by a single
                // download with no retry.
                arch3DDetailsAPI.Predictions(dataToPost, (resp) =>
                {
                    if (!resp.IsError(resp2 => resp2.GetInt("code") == 0))
                    {
                        string task_id = resp.GetString("msg.id");
                        arch3DDetailsAPI.Query(task_id, (queryResp) =>
                        {
                            if (!queryResp.IsError(resp2 => resp2.GetInt("code") == 0))
                            {
                                string img_url = queryResp.GetString("msg.output");
                                // An empty output URL is reported as a fault; progress advances
                                // and generation ends.
                                if (string.IsNullOrEmpty(img_url))
                                {
                                    wr_CloudService_Arch.incParentSimProgressVal();
                                    wr_CloudService_Arch.isGening = false;
                                    MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                                    return;
                                }
                                wr_CloudService_Arch.incParentSimProgressVal();
                                string file_path = SysUtils.GetAppRootPath() + "cache\\images";
                                FileUtils.CreateDirectory(file_path);
                                file_path = file_path + "\\" + ComUtils.GenRandNumString(16) + ".png";
                                arch3DDetailsAPI.DownloadImg(img_url, file_path, (downResp) =>
                                {
                                    if (!downResp.IsError(null))
                                    {
                                        SysUtils.RunOnMain(() =>
                                        {
                                            wr_CloudService_Arch.windowRender.SetPreviewImageFromPath(file_path);
                                            wr_CloudService_Arch.windowRender.doSaveImage(false);
                                            if (wr_CloudService_Arch.windowRender.CloudGenImages.Count == 1 && wr_CloudService_Arch.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                                            {
                                                wr_CloudService_Arch.windowRender.CloudGenImages.Clear();
                                            }
                                            wr_CloudService_Arch.windowRender.CloudGenImages.Add(file_path);
                                            // isGening is cleared directly after a successful
                                            // download, since this route runs exactly one job.
                                            wr_CloudService_Arch.isGening = false;
                                        });
                                    }
                                    else
                                    {
                                        wr_CloudService_Arch.isGening = false;
                                        MessageBoxUtils.Error(LanguageManager.GetString("Cloud_DownloadFailedRetry"));
                                    }
                                });
                            }
                            else
                            {
                                wr_CloudService_Arch.incParentSimProgressVal();
                                wr_CloudService_Arch.isGening = false;
                                // Shows ErrorInfo, or a fixed message when ErrorInfo is null.
                                MessageBoxUtils.Error(queryResp.ErrorInfo ?? "任务出现异常，积分已经退还");
                            }
                        });
                    }
                    else
                    {
                        wr_CloudService_Arch.incParentSimProgressVal();
                        wr_CloudService_Arch.isGening = false;
                        MessageBoxUtils.Error(resp.GetString("msg"));
                    }
                });
            }

            return true;
        }

        /// <summary>
        /// On success, queues the task with apiType as its renderType; that string must match a
        /// branch in the polling loop and in doDownImage. On failure, generation stops and the
        /// server message is shown.
        /// </summary>
        private void handleMatRefinePredictionsResp(ResponseData resp, string apiType)
        {
            if (!resp.IsError(resp2 => resp2.GetInt("code") == 0))
            {
                string task_id = resp.GetString("msg.id");
                TaskQueueData data = new TaskQueueData();
                data.task_id = task_id;
                data.renderType = apiType;
                data.taskStartTime = DateTime.Now;
                data.AddExtraData("example_type", wr_CloudService_Arch.curCloudExampleItem.Name);
                data.AddExtraData("cloud_service_type", wr_CloudService_Arch.cloud_service_type);
                lock (taskQueue) taskQueue.Enqueue(data);
            }
            else
            {
                wr_CloudService_Arch.incParentSimProgressVal();
                wr_CloudService_Arch.isGening = false;
                MessageBoxUtils.Error(resp.GetString("msg"));
            }
        }

        /// <summary>
        /// Form refine runs one job. Both checks (screenshot, and reference image when toggled) run
        /// before any state change and return false. Inputs are resized to 1024 px as input_image
        /// and, if toggled, reference_image. With the reference image on, the request uses mode
        /// "accurate" and the style transfer prompt; otherwise it uses the engine route.
        /// </summary>
        private bool doGenBaimo(Action action = null)
        {
            genNums = 1;
            curGenNums = 1;
            bool enableRefImage = TOB_EnableRefImage != null && TOB_EnableRefImage.IsChecked == true;

            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_Upload3DScreenshot"));
                return false;
            }
            if (enableRefImage)
            {
                if (string.IsNullOrEmpty(ref_image) || !File.Exists(ref_image))
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectRefImage"));
                    return false;
                }
            }

            if (!wr_CloudService_Arch.isGening)
            {
                wr_CloudService_Arch.windowRender.CloudGenImages.Clear();
                wr_CloudService_Arch.windowRender.switchImgPreviewLayout("default");
            }

            wr_CloudService_Arch.windowRender.sim_progress_step = genNums;
            wr_CloudService_Arch.isGening = true;
            wr_CloudService_Arch.genCallback = action;

            var dataToPost = new Dictionary<string, object>();
            var file = new Dictionary<string, object>();

            dataToPost["example_type"] = wr_CloudService_Arch.curCloudExampleItem.Name;

            string extName = ".jpg";
            string temp_dir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(temp_dir);
            string temp_file = temp_dir + @"\temp_arch_formrefine_input" + extName;
            ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 1024, temp_file);
            file["input_image"] = temp_file;

            if (enableRefImage)
            {
                string temp_ref = temp_dir + @"\temp_arch_formrefine_ref" + extName;
                ImageUtils.ResizeImageByMaxLenAndSave(ref_image, 1024, temp_ref);
                file["reference_image"] = temp_ref;
                dataToPost["enable_ref_image"] = "1";
            }
            else
            {
                dataToPost["enable_ref_image"] = "0";
            }

            dataToPost["async"] = "true";
            dataToPost["_FILE_"] = file;
            dataToPost["cloud_service_type"] = wr_CloudService_Arch.cloud_service_type;

            // The typed prompt is used whether or not it is empty; text equal to the placeholder
            // is dropped.
            string userPrompt = wr_CloudService_Arch.windowRender.TB_PosText.Text?.Trim() ?? "";
            if (userPrompt.Equals(BaimoPromptPlaceholder))
            {
                userPrompt = "";
            }

            if (enableRefImage)
            {
                dataToPost["mode"] = "accurate";
                dataToPost["prompt"] = string.IsNullOrEmpty(userPrompt)
                    ? BaimoStyleTransferPrompt
                    : BaimoStyleTransferPrompt + " " + userPrompt;
            }
            else
            {
                // The 2.0 engine is sent as mode flux_2.0, and any other engine key is sent as its
                // own value. Example: interior_pro with text "glass curtain wall" gives mode
                // "interior_pro" and the prompt prefix immediately followed by "glass curtain
                // wall".
                if (baimoRenderEngine == BaimoEngineInterior20)
                {
                    dataToPost["mode"] = "flux_2.0";
                }
                else
                {
                    dataToPost["mode"] = baimoRenderEngine;
                }
                dataToPost["prompt"] = string.IsNullOrEmpty(userPrompt)
                    ? BaimoDefaultPromptPrefix
                    : BaimoDefaultPromptPrefix + userPrompt;
            }

            var dataToPostObj = new JObject();
            foreach (var kvp in dataToPost)
            {
                if (kvp.Value is Dictionary<string, object> nested)
                {
                    var nestedObj = new JObject();
                    foreach (var nkv in nested)
                    {
                        nestedObj[nkv.Key] = nkv.Value?.ToString() ?? "";
                    }
                    dataToPostObj[kvp.Key] = nestedObj;
                }
                else
                {
                    dataToPostObj[kvp.Key] = kvp.Value?.ToString() ?? "";
                }
            }
            renderConfig = dataToPostObj.ToString();

            wr_CloudService_Arch.windowRender.update_Btn_Run_Status(true);
            var simData = new Dictionary<int, object>();
            simData[0] = genNums;
            wr_CloudService_Arch.windowRender.startSimGening(simData);
            wr_CloudService_Arch.startSimProgress();

            // The engine is copied before the asynchronous call so that the task is tagged with
            // the engine actually used, even if the combo changes before the response arrives.
            string submittedEngine = baimoRenderEngine;
            if (enableRefImage)
            {
                // Reference image on: archFacadeTransferAPI, tagged "style"; interior_pro:
                // nanoBananaProAPI; otherwise arch3DDetailsAPI. The query counter is reset before
                // each prediction submit.
                archFacadeTransferAPI.facadeTransfer(dataToPost, (resp) =>
                {
                    handleBaimoPredictionsResp(resp, true);
                });
            }
            else if (baimoRenderEngine == BaimoEngineInteriorPro)
            {
                nanoBananaProAPI.resetQueryCount();
                nanoBananaProAPI.predictions(dataToPost, (resp) =>
                {
                    handleBaimoPredictionsResp(resp, false, submittedEngine);
                });
            }
            else
            {
                arch3DDetailsAPI.ResetQueryCount();
                arch3DDetailsAPI.Predictions(dataToPost, (resp) =>
                {
                    handleBaimoPredictionsResp(resp, false, submittedEngine);
                });
            }

            return true;
        }

        /// <summary>
        /// Queues an accepted form refine job so the polling thread follows it. A rejected one
        /// advances the progress, clears isGening and shows the server message.
        /// </summary>
        private void handleBaimoPredictionsResp(ResponseData resp, bool isStyle, string engine = null)
        {
            if (!resp.IsError(resp2 => resp2.GetInt("code") == 0))
            {
                string task_id = resp.GetString("msg.id");
                TaskQueueData data = new TaskQueueData();
                data.task_id = task_id;
                // renderType is the engine the request was sent with, even if the engine combo
                // changed in between.
                data.renderType = isStyle ? "style" : engine;
                data.taskStartTime = DateTime.Now;
                data.AddExtraData("example_type", wr_CloudService_Arch.curCloudExampleItem.Name);
                data.AddExtraData("cloud_service_type", wr_CloudService_Arch.cloud_service_type);
                lock (taskQueue) taskQueue.Enqueue(data);
            }
            else
            {
                wr_CloudService_Arch.incParentSimProgressVal();
                wr_CloudService_Arch.isGening = false;
                MessageBoxUtils.Error(resp.GetString("msg"));
            }
        }

        /// <summary>
        /// Picks the reference image (jpg, jpeg or png) and shows it in the reference preview.
        /// </summary>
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
        /// The render setting combo only drives form refine, so it is ignored in material refine; a
        /// null selection, as during a list rebuild, changes nothing.
        /// </summary>
        private void CB_RenderSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsMatRefine())
            {
                return;
            }
            var item = CB_RenderSetting?.SelectedItem as WR_CST_APD_FormRefine.RenderEngineOption;
            if (item != null)
            {
                baimoRenderEngine = item.Value;
                updateBaimoScoreTips();
            }
        }

        /// <summary>
        /// Chooses the cost tip by mode. The generic path multiplies the configured runpod form
        /// refine cost by genNums: a configured value of 5 with 3 images shows 15.
        /// </summary>
        private void updateGenScoreTips()
        {
            if (IsMatRefine())
            {
                updateMatRefineScoreTips();
                return;
            }
            if (IsFormRefine())
            {
                updateBaimoScoreTips();
                return;
            }
            double cost = int.Parse(APICost.RunpodComfyArchAPI_FormRefine) * genNums;
            wr_CloudService_Arch?.windowRender?.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(cost));
        }

        private void updateScoreTipsByAPIType(string type)
        {
            double cost = 0;
            if (type.Equals("StructFirst"))
            {
                cost = int.Parse(APICost.RunpodComfyArchAPI_HighModRender.getStructFirstValue());
            }
            else if (type.Equals("EffectFirst"))
            {
                cost = int.Parse(APICost.RunpodComfyArchAPI_HighModRender.getEffectFirstValue());
            }
            if (wr_CloudService_Arch.windowRender != null)
            {
                wr_CloudService_Arch.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(cost));
            }
        }


        /// <summary>
        /// Changing the constraint type in form refine turns the prompt input off.
        /// </summary>
        private void CB_ConstraintType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var type = (CloudConstraintTypeItem)((ComboBox)sender).SelectedItem;

            if (wr_CloudService_Arch.curCloudExampleItem.Name.Equals(AIDesktopTools.DataItems.CloudExampleArchMaps.FormRefine))
            {
                wr_CloudService_Arch.enablePromotInput(false, "");
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Stops the polling loop; tasks still in the queue are left unpolled.
        /// </summary>
        public void Dispose()
        {
            taskQueueWorking = false;
        }

        /// <summary>
        /// Runs when the user picks another example. For form refine it turns the reference toggle
        /// off, which fires the Unchecked handler if it was on, hides the reference upload area and
        /// enables the baimo prompt; for any other example it disables the prompt. It then
        /// refreshes the badge, engine list and layout for the new mode.
        /// </summary>
        public void OnCloudExampleItem_MouseDownEvent()
        {
            if (IsFormRefine())
            {
                if (TOB_EnableRefImage != null)
                {
                    TOB_EnableRefImage.IsChecked = false;
                }
                if (G_UploadRefImage != null)
                {
                    G_UploadRefImage.Visibility = Visibility.Collapsed;
                }
                EnsureBaimoPromptEnabled();
            }
            else
            {
                wr_CloudService_Arch.enablePromotInput(false, "");
            }
            UpdateUploadBadge();
            EnsureRenderEngineOptions();
            UpdateUIForExample();
        }

        /// <summary>
        /// Only sets the drag cursor effect; the dropped file is taken in the DragEnter handler.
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

        // 启用参考图片
        private void TOB_EnableRefImage_Checked(object sender, RoutedEventArgs e)
        {
            // Shows the reference upload area. In form refine the prompt stays enabled, the engine
            // combo is locked and the cost changes to 8; for other examples the prompt is disabled
            // and the combo is locked.
            G_UploadRefImage.Visibility = Visibility.Visible;

            if (IsFormRefine())
            {
                EnsureBaimoPromptEnabled();
                if (CB_RenderSetting != null) CB_RenderSetting.IsEnabled = false;
                updateBaimoScoreTips();
            }
            else
            {
                wr_CloudService_Arch.enablePromotInput(false, "");
                if (CB_RenderSetting != null) CB_RenderSetting.IsEnabled = false;
            }
        }

        private void TOB_EnableRefImage_Unchecked(object sender, RoutedEventArgs e)
        {
            // Hides the reference upload area and unlocks the engine combo. In form refine the
            // cost is recomputed from the engine; for other examples the prompt is enabled again.
            G_UploadRefImage.Visibility = Visibility.Collapsed;

            if (IsFormRefine())
            {
                EnsureBaimoPromptEnabled();
                if (CB_RenderSetting != null) CB_RenderSetting.IsEnabled = true;
                updateBaimoScoreTips();
            }
            else
            {
                wr_CloudService_Arch.enablePromotInput(true, "");
                if (CB_RenderSetting != null) CB_RenderSetting.IsEnabled = true;
            }
        }

        private void CB_RenderEngine_DropDownOpened(object sender, EventArgs e)
        {
            if (Img_RenderEngine_Arrow != null)
            {
                // Flips the arrow icon to the open state while the engine list is shown.
                Img_RenderEngine_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
            }
        }

        private void CB_RenderEngine_DropDownClosed(object sender, EventArgs e)
        {
            if (Img_RenderEngine_Arrow != null)
            {
                // Puts the arrow icon back to its closed state.
                Img_RenderEngine_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
            }
        }

        /// <summary>
        /// Engine items here are ComboBoxItems whose Tag holds the mode value; only material refine
        /// reads it, and items without a Tag are ignored.
        /// </summary>
        private void CB_RenderEngine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsMatRefine())
            {
                return;
            }
            var item = ((ComboBox)sender).SelectedItem as ComboBoxItem;
            if (item != null && item.Tag != null)
            {
                matRenderModeValue = item.Tag.ToString();
                updateMatRefineScoreTips();
            }
        }

        private void TOB_EnablePrompt_Checked(object sender, RoutedEventArgs e)
        {
            // Only material refine keeps a prompt toggle; in other modes the event changes
            // nothing.
            if (!IsMatRefine()) return;
            enablePrompt = true;
            EnablePrompt(enablePrompt);
        }

        private void TOB_EnablePrompt_Unchecked(object sender, RoutedEventArgs e)
        {
            // Disabling the prompt makes doGenMatRefine send the default prefix with no user text.
            if (!IsMatRefine()) return;
            enablePrompt = false;
            EnablePrompt(enablePrompt);
        }

        // 选择参考图
        private void Img_UploadRefImgPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the reference preview opens the picker again to replace the reference
            // image.
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    ref_image = img_path;

                    showRefImgPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        // 上传参考图拖入事件
        private void G_UploadRefImage_Drop(object sender, DragEventArgs e)
        {
            // Only sets the drag cursor effect for the reference area; the file is taken in
            // DragEnter.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }
        // 参考图拖入开始
        private void G_UploadRefImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The first dropped path becomes the reference image as soon as the drag enters.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                ref_image = files[0];

                showRefImgPreview();
            }
        }

        // 显示参考图预览
        private void showRefImgPreview(bool isShow = true)
        {
            // With isShow false it clears ref_image and shows the picker again; otherwise it shows
            // the preview and the clear button for the current ref_image path.
            if (!isShow)
            {
                G_Select_RefImage.Visibility = Visibility.Visible;
                Img_UploadRefImgPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview_Ref.Visibility = Visibility.Collapsed;
                ref_image = "";
            }
            else
            {
                // 显示关闭
                Img_ClearUploadPreview_Ref.Visibility = Visibility.Visible;

                G_Select_RefImage.Visibility = Visibility.Collapsed;
                Img_UploadRefImgPreview.Visibility = Visibility.Visible;

                Img_UploadRefImgPreview.Source = ImageUtils.getImageSource(ref_image);
            }
        }

        // 显示上传预览
        private void showUploadPreview(bool isShow = true)
        {
            // With isShow false it clears constraint_image and shows the picker again. Otherwise
            // it does something only if the file exists: it shows the preview and also hands the
            // path to the render window as the "before" image of its comparison view.
            if (!isShow)
            {
                G_Select_Constraint_Image.Visibility = Visibility.Visible;
                Img_UploadConstraintPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;

                constraint_image = "";
            }
            else
            {
                if (File.Exists(constraint_image))
                {
                    // 渲染完成后才能获取到实际宽高
                    _ = Img_UploadConstraintPreview.ActualWidth;
                    _ = Img_UploadConstraintPreview.ActualHeight;

                    // 隐藏选择一组图标
                    G_Select_Constraint_Image.Visibility = Visibility.Collapsed;
                    Img_UploadConstraintPreview.Visibility = Visibility.Visible;
                    Img_ClearUploadPreview.Visibility = Visibility.Visible;
                    Img_UploadConstraintPreview.Source = ImageUtils.getImageSource(constraint_image);
                    wr_CloudService_Arch?.windowRender?.SetCompareBeforeImageFromPath(constraint_image);
                }
            }
        }

        // 从剪切板粘贴图片
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The Border's Tag chooses the target: "Constraint" or "RefImage". Nothing changes
            // when PasteImage returns null or a path that does not exist.
            Border clickBtn = (Border)sender;
            string img_path = SysUtils.PasteImage();
            var buttonTag = clickBtn.Tag.ToString();
            if (img_path != null && File.Exists(img_path))
            {
                if (buttonTag.Equals("Constraint"))
                {
                    constraint_image = img_path;

                    showUploadPreview();
                }
                else if (buttonTag.Equals("RefImage"))
                {
                    ref_image = img_path;

                    showRefImgPreview();
                }
            }
        }

        // 鼠标右键 粘贴图片
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the right-click as handled and reuses the left-click paste logic.
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        // 清除上传图片
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clears the constraint image and restores the picker.
            showUploadPreview(false);
        }
        // 清除上传图片 参考图 白模优化3.0
        private void Img_ClearUploadPreview_Ref_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clears the reference image and restores its picker.
            showRefImgPreview(false);
        }
    }
}
