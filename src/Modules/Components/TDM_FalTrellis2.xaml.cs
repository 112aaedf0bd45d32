/*
 * Hosts an image-to-3D generation panel: an input image is shrunk or re-encoded, submitted through
 * FalTrellis2API, and the returned task id is polled on a background thread until the server
 * reports success, failure or a timeout. Results are downloaded into a per-task cache folder and
 * shown in an embedded Chromium browser running a Three.js viewer, either as GLB or as OBJ/MTL
 * with an inline texture. The poll thread, the API callbacks and the UI share the flags isGening,
 * isTaskWorking and pollEpoch and the task queue, and every UI change is marshalled to the
 * dispatcher. doInit must run before generation, saving or dragging. stop ends the poll thread and
 * disposes the browser.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using AIDesktopTools.Utils;
using AIDesktopTools.Elements;
using AIDesktopTools.Windows;
using AIDesktopTools.Server;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace AIDesktopTools.Modules.Components
{
    public partial class TDM_FalTrellis2 : UserControl, INotifyPropertyChanged
    {
        //是否初始化
        private bool isFirstInit = true;
        /// <summary>
        /// True from submission until success, failure or a timeout. It is public so the parent can
        /// read it, and showModel uses it to choose between the waiting and the generating status
        /// text.
        /// </summary>
        public bool isGening = false;
        /// <summary>
        /// Set by reloadModel and cleared again in Browser_FrameLoadEnd, so it only covers the gap
        /// between the history load request and the next frame load.
        /// </summary>
        private bool isLoadHistory = false;
        private string thumb_file = "";
        private string selected_upfile = "";
        /// <summary>
        /// Can hold a GLB that does not exist yet. After an OBJ download it is set to obj_file +
        /// ".glb", and that file is written later when the viewer sends back its export. Callers
        /// check File.Exists before using it.
        /// </summary>
        private string cur_model_file = "";                 // 当前模型文件路径（本地下载）
        private string cur_model_url = "";                  // 当前模型 URL（服务端）
        /// <summary>
        /// When non-empty, the viewer switches to OBJ/MTL mode (see GetViewerHtmlForCurrent and
        /// Browser_FrameLoadEnd). doGenModel does not clear it, so it keeps pointing at the last
        /// downloaded OBJ.
        /// </summary>
        private string obj_file = "";
        private string mtl_file = "";
        private int progress = 0;
        private int progress_max = 100;
        /// <summary>
        /// The fake progress bar advances one unit per second against this base. For example, after
        /// 240 ticks it shows 240/480*100 = 50%.
        /// </summary>
        private int simPercentBase = 480;  // 8分钟模拟基数（模型生成较慢）
        /// <summary>
        /// Created lazily by startProgressTimer and reused for later generations. Ticks run on the
        /// UI thread because it is a DispatcherTimer.
        /// </summary>
        private DispatcherTimer? progressTimer = null;
        /// <summary>
        /// Delays the start of an outgoing drag by 300 ms after a mouse press. deactive and stop
        /// cancel a drag that has not started yet.
        /// </summary>
        private DispatcherTimer? dragTimer = null;
        /// <summary>
        /// Reset by each startProgressTimer call. The progress tick compares it against
        /// GEN_TIMEOUT_SECONDS.
        /// </summary>
        private DateTime genStartTime = DateTime.Now;
        /// <summary>
        /// The UI-side limit. It is 60 s longer than MAX_POLL_SECONDS, which the poll thread
        /// enforces against its own clock, dateTimeStart.
        /// </summary>
        private const int GEN_TIMEOUT_SECONDS = 960;  // 16分钟生成超时
        /// <summary>
        /// The image the user pressed on. It is recorded in Img_SaveModel_MouseLeftButtonDown and
        /// used as the drag source when createFileDrag runs.
        /// </summary>
        private Image? curImgThumb;
        private ThreeDModel? threeDModel;
        private FalTrellis2API? falTrellis2API = null;
        /// <summary>
        /// Holds task ids waiting to be queried. A task that is still running is re-enqueued by its
        /// own query callback, so normally it holds at most the one active id. doGenModel drains it
        /// before adding a new id.
        /// </summary>
        private ConcurrentQueue<string> task_query_queue = new ConcurrentQueue<string>();
        /// <summary>
        /// A relative-to-working-directory cache root with a trailing backslash. Task folders, drag
        /// staging folders and temporary upload JPEGs all live below it.
        /// </summary>
        private string model_cache_path = Environment.CurrentDirectory + "\\modelcache\\faltrellis2\\";

        private ChromiumWebBrowser? browser;
        /// <summary>
        /// The first existing candidate found by loadDefaultModel. It stays empty when none of the
        /// candidates exist.
        /// </summary>
        private string default_model_path = "";

        // 任务查询线程
        private Thread? taskQueryThread;
        /// <summary>
        /// The loop condition of the poll thread. stop clears it, and the thread also exits if an
        /// exception escapes the loop.
        /// </summary>
        private bool taskQueryThreadWoring = false;
        /// <summary>
        /// True while a query or a post-success download is in flight, so the poll thread does not
        /// start a second query. Each query callback branch clears it, or the download callback
        /// does in the success case.
        /// </summary>
        private volatile bool isTaskWorking = false;
        /// <summary>
        /// Generation counter for polling. Each query captures its value, and any reset (new task
        /// or poll timeout) increments it so that late callbacks from older queries are ignored.
        /// </summary>
        private volatile int pollEpoch = 0;
        private const int MAX_POLL_SECONDS = 900;  // 15分钟轮询超时
        /// <summary>
        /// The poll thread's reference time. It resets when a new task id is first dequeued, when a
        /// task is submitted, and when a download starts, so each phase gets its own 900 s window.
        /// </summary>
        private DateTime dateTimeStart = DateTime.Now;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Raised on whichever thread calls it; the class itself never calls it in this file.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 多语言资源读取，找不到时使用默认文本
        private string L(string key, string fallback)
        {
            // Returns the localized string for the key, or the given fallback text when the
            // resource is missing or is not a string.
            return Application.Current.TryFindResource(key) as string ?? fallback;
        }

        public TDM_FalTrellis2()
        {
            InitializeComponent();
            // Binds the XAML against the control itself, so bindings in the markup resolve to this
            // instance's public members.
            DataContext = this;
        }

        public void doInit(ThreeDModel threeDModel)
        {
            // Makes doInit idempotent. Only the first call wires the parent, the API client, the
            // timers and the poll thread; later calls return immediately.
            if (!isFirstInit) return;
            this.threeDModel = threeDModel;
            falTrellis2API = new FalTrellis2API();
            CefSharpUtils.Init(this);
            if (!Directory.Exists(model_cache_path))
            {
                Directory.CreateDirectory(model_cache_path);
            }

            // Order matters here: the cache folder must exist before loadDefaultModel schedules a
            // viewer load, and the poll thread is started last, once the API client it uses
            // exists.
            TB_GenWaiting.Text = LanguageManager.GetString("TDM_UploadAndRun");
            loadDefaultModel();

            dragTimer = new DispatcherTimer();
            dragTimer.Tick += (ss, ee) =>
            {
                // Stopped before dragging so the one-shot delay does not repeat while DoDragDrop
                // blocks in its own modal loop.
                dragTimer.Stop();
                createFileDrag();
            };
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);

            // Background poll loop. It sleeps 1 s while a query is in flight and 3 s otherwise. It
            // dequeues an id, queries it, and relies on the callback to either re-enqueue the id
            // or finish the task. An interrupt from stop ends it through the catch below.
            taskQueryThread = new Thread(() =>
            {
                try
                {
                    taskQueryThreadWoring = true;
                    isTaskWorking = false;
                    dateTimeStart = DateTime.Now;
                    string last_id = "";
                    while (taskQueryThreadWoring)
                    {
                        // The poll timeout is only checked while there is work. When the thread is
                        // idle, the stale dateTimeStart does not trigger a timeout.
                        if (isTaskWorking || task_query_queue.Count > 0)
                        {
                            var ts = DateTime.Now - dateTimeStart;
                            // Past 900 s without reaching a result, the whole poll state is
                            // abandoned: flags cleared, epoch bumped so in-flight callbacks drop
                            // out, queue drained, last_id forgotten so a resubmitted id gets a
                            // fresh clock.
                            if (ts.TotalSeconds > MAX_POLL_SECONDS)
                            {
                                isTaskWorking = false;
                                isGening = false;
                                pollEpoch++;
                                while (task_query_queue.TryDequeue(out _)) { }
                                last_id = "";
                                SysUtils.RunOnMain(() =>
                                {
                                    toggleGeningView(false);
                                    updateParentBtn();
                                    MessageBoxUtils.UCError(
                                        L("ThreeD_Trellis2_Timeout", "生成超时,请重试"), this);
                                });
                                continue;
                            }
                        }
                        // isTaskWorking is set before dequeuing, so the flag already blocks a
                        // second query if the queue briefly holds more than one id.
                        if (!isTaskWorking && task_query_queue.Count > 0)
                        {
                            isTaskWorking = true;
                            if (!task_query_queue.TryDequeue(out string? task_id) || string.IsNullOrEmpty(task_id))
                            {
                                isTaskWorking = false;
                                continue;
                            }
                            // A re-enqueued id equals last_id, so its clock keeps running. For
                            // example, the third poll of the same task reports about 6 s waited
                            // rather than 0.
                            if (!last_id.Equals(task_id))
                            {
                                dateTimeStart = DateTime.Now;
                            }
                            last_id = task_id;

                            int queriedEpoch = pollEpoch;
                            // Captures the epoch at query time. If doGenModel or the timeout bumps
                            // pollEpoch before this callback runs, the callback returns without
                            // touching shared state.
                            falTrellis2API.query(task_id, (resp) =>
                            {
                                if (queriedEpoch != pollEpoch) return;  // 轮询已重置,忽略旧回调
                                if (!resp.IsError())
                                {
                                    string status = resp.GetString("status");
                                    Trace.WriteLine("FalTrellis2 任务状态: " + status);
                                    // Still running, so show the elapsed seconds and, when the
                                    // server reports a queue position above zero, that position as
                                    // well. Then put the id back and release the flag so the loop
                                    // queries again on a later pass.
                                    if (status.Equals("pending") || status.Equals("processing"))
                                    {
                                        int waitSecs = (int)(DateTime.Now - dateTimeStart).TotalSeconds;
                                        int queuePos = resp.GetInt("queue_position");
                                        string queueInfo = queuePos > 0 ? string.Format(L("ThreeD_Trellis2_QueuePos", "，队列位置:{0}"), queuePos) : "";
                                        string statusText = status.Equals("pending") ? L("ThreeD_Trellis2_StatusPending", "等待处理") : L("ThreeD_Trellis2_StatusProcessing", "云端生成");
                                        updateLogs(string.Format(L("ThreeD_Trellis2_WaitingMsg", "{0}中，请耐心等待(已等待:{1}s{2})..."), statusText, waitSecs, queueInfo) + "\n\n" + L("ThreeD_Trellis2_TimeEstimate", "(hunyuan-3d 模型生成通常需要 5-8 分钟)"));
                                        task_query_queue.Enqueue(task_id);  // 重新入队继续轮询
                                        isTaskWorking = false;
                                    }
                                    else if (status.Equals("succeeded"))
                                    {
                                        // Finishes the bar on the UI thread: the timer stops, the
                                        // bar shows 100, and 500 ms later the bar hides and
                                        // isGening drops. isGening therefore stays true during the
                                        // first half second of the download.
                                        SysUtils.RunOnMain(() =>
                                        {
                                            progressTimer?.Stop();
                                            PB_Status.Progress = 100;
                                            SysUtils.delayRun(500, () =>
                                            {
                                                PB_Status.Visibility = Visibility.Collapsed;
                                                isGening = false;
                                            });
                                        });

                                        string obj_url = resp.GetString("obj_url");
                                        string obj_name = resp.GetString("obj_name");
                                        string mtl_url = resp.GetString("mtl_url");
                                        string mtl_name = resp.GetString("mtl_name");
                                        string tex_url = resp.GetString("tex_url");
                                        string tex_name = resp.GetString("tex_name");
                                        updateLogs(L("ThreeD_Trellis2_GenDone", "模型生成完成，正在下载..."));

                                        // The OBJ URL is remembered so saveAsGlb and full-screen
                                        // view can still fall back to the server copy if no local
                                        // file exists.
                                        cur_model_url = obj_url;
                                        // Each result gets a fresh folder named by eight random
                                        // digits below the cache root. PrepareObjDragBundle later
                                        // reuses that folder name as the base file name.
                                        string taskDir = model_cache_path + ComUtils.GenRandNumString(8) + "\\";
                                        // Restarts the poll clock so the download gets its own
                                        // window. isTaskWorking stays true until the download
                                        // callback runs, which keeps the timeout check active
                                        // during the download.
                                        dateTimeStart = DateTime.Now;
                                        falTrellis2API.downloadObjMtl(taskDir, obj_url, obj_name, mtl_url, mtl_name, tex_url, tex_name, (localObj, localMtl) =>
                                        {
                                            // The download callback is the only place in the
                                            // success path that releases the poll loop. Until it
                                            // runs, no further ids are queried.
                                            isTaskWorking = false;
                                            updateParentBtn();
                                            toggleGeningView(false);
                                            if (!string.IsNullOrEmpty(localObj))
                                            {
                                                obj_file = localObj;
                                                mtl_file = localMtl;
                                                // Points at the GLB that
                                                // Browser_JavascriptMessageReceived writes from the
                                                // viewer's export. Until that message arrives,
                                                // File.Exists on this path is false.
                                                cur_model_file = localObj + ".glb";
                                                updateLogs(L("ThreeD_Trellis2_DownloadDone", "模型下载完成，正在加载..."));
                                                reloadModel();
                                            }
                                            else
                                            {
                                                // On a failed download, obj_file and mtl_file keep
                                                // their earlier values, so the viewer reloads
                                                // whatever model was current before.
                                                updateLogs(L("ThreeD_Trellis2_Loading", "模型加载中..."));
                                                reloadModel();
                                            }
                                        });
                                    }
                                    else if (status.Equals("failed"))
                                    {
                                        // 任务失败 - 重置状态
                                        isTaskWorking = false;
                                        // A reported failure ends the task without re-enqueueing
                                        // it. toggleGeningView(false) also stops the progress
                                        // timer.
                                        isGening = false;
                                        toggleGeningView(false);
                                        updateParentBtn();
                                        string error = resp.GetString("error");
                                        MessageBoxUtils.UCError("生成失败：" + (string.IsNullOrEmpty(error) ? "未知错误" : error), this);
                                    }
                                    else
                                    {
                                        // 未知状态 - 继续查询（防止卡死）
                                        task_query_queue.Enqueue(task_id!);
                                        // Any status other than pending, processing, succeeded or
                                        // failed is polled again rather than treated as final.
                                        isTaskWorking = false;
                                    }
                                }
                                else
                                {
                                    // 查询出错 - 继续重试
                                    task_query_queue.Enqueue(task_id!);
                                    // A query that itself errors, as opposed to a failed task, is
                                    // retried on the next loop pass. Only the 900 s poll timeout
                                    // bounds these retries.
                                    isTaskWorking = false;
                                }
                            });
                        }
                        // The short sleep applies when the flag is still set after the query call,
                        // that is, while a callback is outstanding.
                        Thread.Sleep(isTaskWorking ? 1000 : 3000);
                    }
                    taskQueryThreadWoring = false;
                    Trace.WriteLine("FalTrellis2查询线程已结束...");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("FalTrellis2查询线程异常：" + ex.Message);
                }
            });
            taskQueryThread.Start();

            isFirstInit = false;
        }

        private void updateLogs(string logs)
        {
            // An empty string skips the replace and the newline, so the call simply clears the log
            // box. A pipe character in the text becomes a line break.
            if (logs.Length > 0)
            {
                logs = logs.Replace("|", "\n");
                logs += "\n";
            }
            // Runs synchronously on the UI thread, so the calling poll or callback thread blocks
            // until the text box is updated.
            Application.Current.Dispatcher.Invoke(() =>
            {
                TB_Logs.Text = logs;
                TB_Logs.ScrollToEnd();
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Sizes the panel from the parent's width once, on load. It assumes doInit has already
            // provided the parent.
            SP_Panel.Width = threeDModel!.ActualWidth;
        }

        // 创建文件拖拽
        private void createFileDrag()
        {
            // Prefers a staged OBJ bundle. Only the .obj path is put on the drag, and the .mtl and
            // texture beside it are expected to be picked up as its siblings. If staging fails or
            // no OBJ exists, the code falls back to dragging the GLB file.
            if (!string.IsNullOrEmpty(obj_file) && File.Exists(obj_file))
            {
                var dragBundle = PrepareObjDragBundle();
                if (dragBundle != null && dragBundle.Length > 0)
                {
                    // If the bundle somehow lacks an .obj entry, the first staged file is dragged
                    // instead.
                    string dataPath = dragBundle.FirstOrDefault(f => f.EndsWith(".obj", StringComparison.OrdinalIgnoreCase)) ?? dragBundle[0];
                    var fileData = new DataObject(DataFormats.FileDrop, new string[] { dataPath });
                    System.Windows.DragDrop.DoDragDrop(curImgThumb!, fileData, DragDropEffects.Copy);
                    return;
                }
            }

            if (File.Exists(cur_model_file))
            {
                var fileData = new DataObject(DataFormats.FileDrop, new string[] { cur_model_file });
                System.Windows.DragDrop.DoDragDrop(curImgThumb!, fileData, DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Copies the current OBJ, its MTL and one texture into model_cache_path\drag\&lt;task
        /// folder&gt;\ under a shared base name, and rewrites the references between them. For
        /// example, task folder 12345678 yields 12345678.obj, 12345678.mtl and 12345678.png.
        /// Returns null when there is no OBJ or when any IO step throws.
        /// </summary>
        private string[]? PrepareObjDragBundle()
        {
            try
            {
                if (string.IsNullOrEmpty(obj_file) || !File.Exists(obj_file))
                    return null;

                string sourceDir = Path.GetDirectoryName(obj_file)!;
                // The random task folder name becomes both the staging subfolder and the base
                // name. Dragging the same task again overwrites the same staged files.
                string taskFolderName = new DirectoryInfo(sourceDir).Name;
                string stagingDir = Path.Combine(model_cache_path, "drag", taskFolderName) + "\\";
                Directory.CreateDirectory(stagingDir);

                string readableBaseName = taskFolderName;
                string stagingObjPath = stagingDir + readableBaseName + ".obj";

                // MTL 和纹理
                string? sourceMtl = !string.IsNullOrEmpty(mtl_file) && File.Exists(mtl_file) ? mtl_file : null;
                // Takes the first image file that Directory.GetFiles returns in the source folder.
                // A model with several textures is staged with just that one.
                string? sourceTex = Directory.GetFiles(sourceDir).FirstOrDefault(f =>
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp" || ext == ".gif";
                });

                string? stagingMtlPath = sourceMtl != null ? stagingDir + readableBaseName + ".mtl" : null;
                string? stagingTexPath = sourceTex != null
                    ? stagingDir + readableBaseName + Path.GetExtension(sourceTex).ToLowerInvariant()
                    : null;

                // Copies with overwrite, so repeated drags of the same task do not fail on
                // existing files.
                if (sourceTex != null)
                    File.Copy(sourceTex, stagingTexPath!, true);

                // 改写 MTL 引用
                if (sourceMtl != null)
                {
                    string mtlContent = File.ReadAllText(sourceMtl);
                    if (stagingTexPath != null)
                    {
                        string texFileName = Path.GetFileName(stagingTexPath);
                        // Replaces the last token of every texture-map line with the staged
                        // texture name while keeping options in group 1. For example, "map_Kd -s 1
                        // 1 1 old.png" becomes "map_Kd -s 1 1 1 12345678.png". The m flag anchors
                        // ^ and $ per line, and i makes the keywords case-insensitive. Without a
                        // staged texture, the MTL is copied unchanged.
                        mtlContent = System.Text.RegularExpressions.Regex.Replace(mtlContent,
                            @"(?im)^(\s*(?:map_\w+|bump|disp|norm|refl)\b.*?\s)(\S+)\s*$",
                            "${1}" + texFileName);
                    }
                    File.WriteAllText(stagingMtlPath!, mtlContent);
                }

                // 改写 OBJ 引用
                string objContent = File.ReadAllText(obj_file);
                // Without an MTL, the OBJ is written unchanged and any mtllib line keeps its
                // original name.
                if (stagingMtlPath != null)
                {
                    string mtlFileName = Path.GetFileName(stagingMtlPath);
                    // Rewrites every mtllib line to reference the staged MTL. For example, "mtllib
                    // material.mtl" becomes "mtllib 12345678.mtl".
                    objContent = System.Text.RegularExpressions.Regex.Replace(objContent,
                        @"(?im)^(\s*mtllib\s+).+$",
                        "${1}" + mtlFileName);
                }
                File.WriteAllText(stagingObjPath, objContent);

                var bundle = new List<string> { stagingObjPath };
                if (stagingMtlPath != null) bundle.Add(stagingMtlPath);
                if (stagingTexPath != null) bundle.Add(stagingTexPath);
                return bundle.ToArray();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[FalTrellis2] 准备 OBJ 拖拽包失败: " + ex.Message);
                return null;
            }
        }

        private void Model_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // 只处理拖放, 拖拽从专属 Image 的 MouseLeftButtonDown 触发 createFileDrag()
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                e.Effects = System.Windows.DragDropEffects.Copy;
            else
                e.Effects = System.Windows.DragDropEffects.None;
            // Marking the event handled keeps parent elements from overriding the effect chosen
            // here.
            e.Handled = true;
        }

        private void Btn_ResetView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // resetView is defined in the GLB viewer page. The OBJ viewer page comes from
            // ThreeJsHelper, so the call depends on that page defining the same function.
            if (browser != null)
                browser.ExecuteScriptAsync("resetView()");
        }

        // 全屏查看相关
        private bool isFullScreenMode = false;

        /// <summary>
        /// Toggles between states using the local flag. The flag itself only changes through the
        /// full-screen window's opened and closed events.
        /// </summary>
        private void Btn_FullScreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!isFullScreenMode)
            {
                enterFullScreen();
            }
            else
            {
                exitFullScreen();
            }
        }

        private void enterFullScreen()
        {
            // 优先使用已存在的本地模型文件；没有 OBJ 且无本地文件时回退到服务器 URL
            bool hasObj = !string.IsNullOrEmpty(obj_file);
            // A local GLB wins whenever it exists. A server URL is used only when there is neither
            // an OBJ nor a local GLB.
            string? diskGlb = (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file)) ? cur_model_file : null;
            // With an OBJ present but its GLB export not yet written, both sources are null, and
            // the user is told to wait for the export instead of being shown the server copy.
            string? modelUrl = (!hasObj && diskGlb == null && !string.IsNullOrEmpty(cur_model_url)) ? cur_model_url : null;

            if (diskGlb == null && string.IsNullOrEmpty(modelUrl))
            {
                MessageBoxUtils.UCError(hasObj
                    ? "模型正在导出，请稍候再全屏查看"
                    : "请先生成模型后再全屏查看", this);
                return;
            }

            // The full-screen window always gets the GLB viewer page, which is why an OBJ result
            // must first exist as an exported GLB.
            string viewerHtml = GetModelViewerHtml();

            // The handlers are attached to static events on each entry and detached in
            // OnFullScreenClosed, so a repeated enter/exit cycle does not stack duplicate
            // handlers.
            ThreeDModelFullWindow.OnFullScreenOpened += OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed += OnFullScreenClosed;

            // 传入模型 URL 与本地模型文件
            ThreeDModelFullWindow.ShowModel(Window.GetWindow(this)!, viewerHtml, modelUrl, diskGlb, null);
        }

        private void exitFullScreen()
        {
            // Only resets the local flag and icon and detaches the handlers. The full-screen
            // window's own closing is handled on its side.
            OnFullScreenClosed();
        }

        private void OnFullScreenOpened()
        {
            isFullScreenMode = true;
            // The event may come from outside the UI thread, so the icon swap is marshalled to the
            // dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Img_FullScreen.Source = (ImageSource)FindResource("full_screen2");
            });
        }

        private void OnFullScreenClosed()
        {
            isFullScreenMode = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Img_FullScreen.Source = (ImageSource)FindResource("full_screen");
            });
            // Detaching here pairs with the attach in enterFullScreen, and it runs whether the
            // close came from the window or from exitFullScreen.
            ThreeDModelFullWindow.OnFullScreenOpened -= OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed -= OnFullScreenClosed;
        }

        // 图片预处理：自动缩放和格式转换
        private string preprocessImage(string imagePath)
        {
            // Returns a path to upload. A new JPEG is written to the cache when the image is
            // shrunk or is not already a JPEG. Otherwise, and on any error, the original path is
            // returned.
            try
            {
                using var originalImage = System.Drawing.Image.FromFile(imagePath);
                int width = originalImage.Width;
                int height = originalImage.Height;

                // 如果图片太大，缩放到合适尺寸（放宽到1024以保留细节）
                if (width > 1024 || height > 1024)
                {
                    // Fits the longer side to 1024 while keeping the aspect ratio. For example,
                    // 3000x2000 gives scale min(0.3413, 0.512) = 0.3413, so the result is 1024x682
                    // after truncation.
                    double scale = Math.Min(1024.0 / width, 1024.0 / height);
                    int newWidth = (int)(width * scale);
                    int newHeight = (int)(height * scale);

                    System.Diagnostics.Trace.WriteLine($"图片缩放: {width}x{height} -> {newWidth}x{newHeight}");

                    using var resizedImage = new System.Drawing.Bitmap(newWidth, newHeight);
                    using var graphics = System.Drawing.Graphics.FromImage(resizedImage);
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    graphics.DrawImage(originalImage, 0, 0, newWidth, newHeight);

                    // 保存为 JPEG（质量90，平衡大小与清晰度）
                    string processedPath = Path.Combine(model_cache_path, "temp_upload_" + DateTime.Now.Ticks + ".jpg");
                    // Temporary files are named by the current tick count. They are written with
                    // the JPEG encoder at quality 90.
                    var jpegCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                    var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                    encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                    resizedImage.Save(processedPath, jpegCodec, encoderParams);

                    return processedPath;
                }
                else
                {
                    // 只做格式转换
                    string ext = Path.GetExtension(imagePath).ToLower();
                    // A small JPEG, with extension .jpg or .jpeg in any case, is uploaded as is.
                    // Any other small format is re-encoded to JPEG at its original size.
                    if (ext != ".jpg" && ext != ".jpeg")
                    {
                        string processedPath = Path.Combine(model_cache_path, "temp_upload_" + DateTime.Now.Ticks + ".jpg");
                        var jpegCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                        var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                        encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                        originalImage.Save(processedPath, jpegCodec, encoderParams);
                        System.Diagnostics.Trace.WriteLine($"图片格式转换: {ext} -> .jpg");
                        return processedPath;
                    }
                    return imagePath;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("图片预处理失败: " + ex.Message);
                return imagePath;
            }
        }

        // 生成模型
        public void doGenModel(string selected_upfile)
        {
            // Creates the client when doGenModel is called before doInit. Polling still depends on
            // the thread that doInit starts.
            if (falTrellis2API == null)
            {
                falTrellis2API = new FalTrellis2API();
            }
            // isGening is set before showModel(false), so the status panel switches to its
            // generating text in the same call.
            isGening = true;
            showModel(false);
            this.selected_upfile = selected_upfile;
            // Clearing both sources makes saveModel and full-screen view report that no model
            // exists until the new result arrives.
            cur_model_file = "";
            cur_model_url = "";
            toggleGeningView(true);

            updateLogs(L("ThreeD_Trellis2_ProcessingImg", "正在处理图片..."));
            // Preprocessing runs on the calling thread before submission, so a large image delays
            // the submit request.
            string processedImagePath = preprocessImage(selected_upfile);
            Trace.WriteLine("上传图片: " + processedImagePath);

            updateLogs(L("ThreeD_Trellis2_Submitting", "正在提交任务..."));
            // Only a successful submit starts the progress timer and polling. A failed submit
            // restores the idle UI and raises the abort event, and the error text tells the user
            // the points were refunded.
            falTrellis2API.run(processedImagePath, (resp) =>
            {
                if (!resp.IsError())
                {
                    SysUtils.RunOnMain(() =>
                    {
                        startProgressTimer();
                    });
                    MsgBroadcaster.UpdateScoreEvent();
                    updateLogs(L("ThreeD_Trellis2_Submitted", "任务已提交，等待生成中..."));
                    string taskId = resp.GetString("id");
                    // These steps run in order. The poll clock restarts first. Then the epoch bump
                    // invalidates callbacks from any earlier task. Then the flag is released and
                    // the queue drained, so the new id is the only one the loop sees.
                    dateTimeStart = DateTime.Now;
                    pollEpoch++;            // 新任务 → 老轮询全部失效
                    isTaskWorking = false;  // 避免被上一个任务的状态卡住
                    while (task_query_queue.TryDequeue(out _)) { }  // 清掉残留旧任务
                    task_query_queue.Enqueue(taskId);
                }
                else
                {
                    toggleGeningView(false);
                    isGening = false;
                    updateParentBtn();
                    MsgBroadcaster.GeningAbortEvent();  // 提交失败 → 退积分
                    MessageBoxUtils.UCError($"生成失败，积分已退还。\n{resp.GetErrorInfo()}", this);
                }
            });
        }

        // 重新加载本地模型
        public void reloadModel(bool isLoadHistory = false)
        {
            // The flag is only cleared in Browser_FrameLoadEnd, so it stays set if no frame load
            // follows.
            this.isLoadHistory = isLoadHistory;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 如果是加载历史模型，更新路径
                if (isLoadHistory && threeDModel!.historyModelItem != null)
                {
                    // History loads point the viewer at the stored file and drop any server URL.
                    // The preview image becomes the input image only when it exists on disk.
                    cur_model_file = threeDModel.historyModelItem.FilePath;
                    cur_model_url = "";
                    if (!string.IsNullOrEmpty(threeDModel.historyModelItem.PreviewImagePath) &&
                        File.Exists(threeDModel.historyModelItem.PreviewImagePath))
                    {
                        selected_upfile = threeDModel.historyModelItem.PreviewImagePath;
                    }
                    Trace.WriteLine("加载历史模型: " + cur_model_file);
                }
                // 初始化CEF（如果未初始化）
                CefSharpUtils.Init(this);

                // The first call goes through loadModel to create the browser. Later calls reload
                // only the page, and the model itself is loaded once the frame finishes loading.
                if (this.browser == null)
                {
                    loadModel();
                }
                else
                {
                    // 重新加载查看器HTML，模型在 FrameLoadEnd 回调中加载
                    browser.LoadHtml(GetViewerHtmlForCurrent(), "local://app/viewer/");
                }
                showModel(true);
            });
        }

        // 加载默认3D模型（用于展示）
        private void loadDefaultModel()
        {
            // 查找默认示例模型
            string[] possiblePaths = new[]
            {
                Environment.CurrentDirectory + "\\web\\Trellis_example.glb",
                Environment.CurrentDirectory + "\\Resource\\Assets\\Trellis_example.glb",
                AppDomain.CurrentDomain.BaseDirectory + "web\\Trellis_example.glb",
                AppDomain.CurrentDomain.BaseDirectory + "Resource\\Assets\\Trellis_example.glb"
            };

            // Probes the working directory and then the application base directory, and keeps the
            // first file that exists.
            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    default_model_path = path;
                    break;
                }
            }

            // 如果找到默认模型，延迟加载
            if (!string.IsNullOrEmpty(default_model_path) && File.Exists(default_model_path))
            {
                // The sample becomes the current model, so saving or full-screen view before any
                // generation acts on it.
                cur_model_file = default_model_path;
                cur_model_url = "";
                Trace.WriteLine("加载默认示例模型: " + default_model_path);

                // Waits 800 ms off the UI thread and then queues the load with BeginInvoke.
                // Exceptions from that load are only traced.
                Task.Run(() =>
                {
                    Thread.Sleep(800); // 等待 CefSharp 浏览器容器实例化
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            loadModel();
                            showModel(true);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("默认模型加载失败: " + ex.Message);
                        }
                    }));
                });
            }
            else
            {
                Trace.WriteLine("默认示例模型不存在，已检查路径: " + string.Join(", ", possiblePaths));
            }
        }

        // 加载模型
        private void loadModel()
        {
            // Creates the browser once, wires its three events and adds it to the host panel.
            // Every call then loads the viewer page that matches the current model type.
            CefSharpUtils.Init(this);  // 确保每次进入时都初始化
            if (this.browser == null)
            {
                this.browser = new ChromiumWebBrowser();
                this.browser.FrameLoadEnd += Browser_FrameLoadEnd;
                this.browser.ConsoleMessage += Browser_ConsoleMessage;
                this.browser.JavascriptMessageReceived += Browser_JavascriptMessageReceived;
                LoaderBrowser.Children.Add(this.browser);
            }
            string viewerHtml = GetViewerHtmlForCurrent();
            // A base URL is given so the string-loaded page has an origin. Model URLs are supplied
            // later in Browser_FrameLoadEnd.
            browser.LoadHtml(viewerHtml, "local://app/viewer/");
        }

        // 根据当前模型类型获取查看器HTML
        private string GetViewerHtmlForCurrent()
        {
            // obj_file alone decides the viewer: empty means the GLB page built below, and
            // non-empty means the OBJ/MTL page from ThreeJsHelper.
            if (string.IsNullOrEmpty(obj_file))
            {
                return GetModelViewerHtml();
            }
            return ThreeJsHelper.GetObjMtlViewerHtml("等待模型...", "加载中...", "加载失败");
        }

        // 获取模型查看器HTML
        private string GetModelViewerHtml()
        {
            // Builds a self-contained Three.js page that exposes init, resetView and
            // load_model(url, isExport, fallbackUrl) for the host to call. Loader and control
            // scripts are inlined by ThreeJsHelper.
            var sb = new System.Text.StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset='UTF-8'><style>");
            sb.Append("*{margin:0;padding:0;box-sizing:border-box}");
            sb.Append("body{width:100vw;height:100vh;overflow:hidden;background:#e8e8e8}");
            sb.Append("#container{width:100%;height:100%}");
            sb.Append("#loading{position:absolute;top:50%;left:50%;transform:translate(-50%,-50%);color:#333;font-family:Arial;font-size:14px;text-align:center}");
            sb.Append(".spinner{width:40px;height:40px;margin:0 auto 10px;border:3px solid rgba(0,0,0,0.1);border-top-color:#4fc3f7;border-radius:50%;animation:spin 1s linear infinite}");
            sb.Append("@keyframes spin{to{transform:rotate(360deg)}}");
            sb.Append("</style></head><body>");
            sb.Append("<div id='container'></div>");
            sb.Append("<div id='loading'><div class='spinner'></div><div>等待模型...</div></div>");
            sb.Append(AIDesktopTools.Utils.ThreeJsHelper.GetInlineScripts(false, false));
            sb.Append("<script>");
            sb.Append("var scene,camera,renderer,controls,model;");
            sb.Append("function init(){");
            sb.Append("var container=document.getElementById('container');");
            sb.Append("scene=new THREE.Scene();");
            sb.Append("camera=new THREE.PerspectiveCamera(45,window.innerWidth/window.innerHeight,0.1,1000);");
            sb.Append("camera.position.set(2,2,5);");
            sb.Append("renderer=new THREE.WebGLRenderer({antialias:true,alpha:true});");
            sb.Append("renderer.setSize(window.innerWidth,window.innerHeight);");
            // Caps the device pixel ratio at 1, so high-DPI screens render at CSS resolution.
            sb.Append("renderer.setPixelRatio(Math.min(window.devicePixelRatio||1,1.0));");
            sb.Append("container.appendChild(renderer.domElement);");
            sb.Append("scene.add(new THREE.AmbientLight(0xffffff,2.0));");
            sb.Append("scene.add(new THREE.HemisphereLight(0xffffff,0xffffff,1.5));");
            sb.Append("var l1=new THREE.DirectionalLight(0xffffff,2.0);l1.position.set(5,10,7.5);scene.add(l1);");
            sb.Append("var l2=new THREE.DirectionalLight(0xffffff,1.5);l2.position.set(-5,5,-5);scene.add(l2);");
            sb.Append("var l3=new THREE.DirectionalLight(0xffffff,1.2);l3.position.set(0,-5,5);scene.add(l3);");
            sb.Append("var l4=new THREE.DirectionalLight(0xffffff,1.0);l4.position.set(0,5,-10);scene.add(l4);");
            sb.Append("var l5=new THREE.DirectionalLight(0xffffff,1.0);l5.position.set(10,0,0);scene.add(l5);");
            sb.Append("var l6=new THREE.DirectionalLight(0xffffff,1.0);l6.position.set(-10,0,0);scene.add(l6);");
            sb.Append("controls=new THREE.OrbitControls(camera,renderer.domElement);");
            sb.Append("controls.enableDamping=true;controls.autoRotate=false;");
            sb.Append("window.addEventListener('resize',function(){camera.aspect=window.innerWidth/window.innerHeight;camera.updateProjectionMatrix();renderer.setSize(window.innerWidth,window.innerHeight);});");
            sb.Append(AIDesktopTools.Utils.ThreeJsHelper.GetRenderLoopControlScript());
            // The frame loop stops scheduling itself when __dtRenderActive is false, and it skips
            // frames that __dtShouldRender rejects. Both come from the inlined render-control
            // script, which is what pauseRendering and resumeRendering toggle.
            sb.Append("function animate(t){if(!__dtRenderActive)return;__dtAnimationFrame=requestAnimationFrame(animate);if(!__dtShouldRender(t))return;controls.update();renderer.render(scene,camera);}animate();}");
            // Frames the loaded model. After load_model normalizes its largest side to about 2,
            // maxDim is 2 and dist is 3, so the camera sits at (3, 3, 6) looking at the centre.
            sb.Append("function resetView(){if(!model)return;var box=new THREE.Box3().setFromObject(model);var center=box.getCenter(new THREE.Vector3());var size=box.getSize(new THREE.Vector3());var maxDim=Math.max(size.x,size.y,size.z);var dist=maxDim*1.5;camera.position.set(dist,dist,dist*2);camera.lookAt(center);controls.target.copy(center);controls.update();}");
            // Accepts a single URL or an array and returns the first entry that differs from the
            // URL that just failed, plus the rest. A null result means there is nothing left to
            // try.
            sb.Append("function nextFallback(fallbackUrl,currentUrl){var list=Array.isArray(fallbackUrl)?fallbackUrl.slice():(fallbackUrl?[fallbackUrl]:[]);while(list.length){var next=list.shift();if(next&&next!==currentUrl)return{url:next,rest:list};}return null;}");
            // Any previous model is removed from the scene before loading, so only one model is
            // ever displayed.
            sb.Append("function load_model(url,isExport,fallbackUrl){");
            sb.Append("console.log('Loading:',url);");
            sb.Append("document.getElementById('loading').innerHTML='<div class=spinner></div><div>加载中...</div>';");
            sb.Append("document.getElementById('loading').style.display='block';");
            sb.Append("if(model){scene.remove(model);model=null;}");
            sb.Append("var loader=new THREE.GLTFLoader();");
            sb.Append("loader.load(url,function(gltf){");
            sb.Append("model=gltf.scene;");
            sb.Append("var box=new THREE.Box3().setFromObject(model);");
            sb.Append("var center=box.getCenter(new THREE.Vector3());");
            sb.Append("var size=box.getSize(new THREE.Vector3());");
            sb.Append("var maxDim=Math.max(size.x,size.y,size.z);");
            // Scales the model so its largest side is 2 and shifts it so its centre lands at the
            // origin. For example, maxDim 4 gives scale 0.5, and a centre at (1, 0, 0) moves the
            // model by -(0.5, 0, 0).
            sb.Append("model.scale.setScalar(2/maxDim);");
            sb.Append("model.position.sub(center.multiplyScalar(2/maxDim));");
            sb.Append("scene.add(model);");
            sb.Append("document.getElementById('loading').style.display='none';");
            sb.Append("console.log('Model loaded');");
            // Progress text is only shown when the response reports a total size. Otherwise the
            // spinner keeps its loading text.
            sb.Append("},function(xhr){if(xhr.total>0){var p=Math.round(xhr.loaded/xhr.total*100);document.getElementById('loading').innerHTML='<div class=spinner></div><div>下载'+p+'%</div>';}");
            // On error, load_model is called again with the next fallback URL and the remaining
            // list. Only when the list is exhausted does the page show the failure and the error
            // text.
            sb.Append("},function(err){var msg=(err&&err.message)?err.message:(err&&err.type?err.type:(err&&err.target?('status '+err.target.status):String(err)));console.error('Model load failed:',url,msg,err);var fb=nextFallback(fallbackUrl,url);if(fb){console.warn('Retrying fallback model URL:',fb.url);load_model(fb.url,isExport,fb.rest);return;}document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>加载失败</div><div style=\"font-size:11px;color:#777;margin-top:6px;max-width:260px;word-break:break-word;\">'+msg+'</div>';});");
            sb.Append("}");
            sb.Append("init();");
            sb.Append("</script></body></html>");
            return sb.ToString();
        }

        // JS消息接收
        private void Browser_JavascriptMessageReceived(object sender, CefSharp.JavascriptMessageReceivedEventArgs e)
        {
            // Each message is taken as a Base64 GLB export of the current OBJ model. It is written
            // next to the OBJ as <obj>.glb and becomes cur_model_file. Messages are ignored when
            // no OBJ is loaded, and decode or write errors are only traced.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // 接收 OBJ 模型导出的 GLB 数据（Base64）
                    if (string.IsNullOrEmpty(obj_file)) return;
                    // This is the same path that the success callback already assigned to
                    // cur_model_file, so the write completes that earlier assignment.
                    string exportPath = obj_file + ".glb";
                    byte[] bytes = Convert.FromBase64String(e.Message.ToString());
                    File.WriteAllBytes(exportPath, bytes);
                    cur_model_file = exportPath;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[FalTrellis2] GLB 导出写入失败: " + ex.Message);
                }
            });
        }

        // 控制台消息
        private void Browser_ConsoleMessage(object sender, CefSharp.ConsoleMessageEventArgs e)
        {
            Trace.WriteLine(e.Message); //查看web的控台日志
        }

        // 将当前模型目录下的纹理图转为 data URI 返回（避免 file:/// 跨域拉取）
        private string? MakeTextureDataUriForCurrentModel()
        {
            // Returns null when there is no OBJ, when its folder is missing, or when no .png,
            // .jpg, .jpeg or .webp file is found there. Unlike the drag bundle, .gif files are not
            // considered here.
            try
            {
                if (string.IsNullOrEmpty(obj_file)) return null;
                string? modelDir = Path.GetDirectoryName(obj_file);
                if (string.IsNullOrEmpty(modelDir) || !Directory.Exists(modelDir)) return null;

                string? texFile = Directory.GetFiles(modelDir)
                    .FirstOrDefault(f =>
                    {
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        return ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".webp";
                    });

                if (string.IsNullOrEmpty(texFile) || !File.Exists(texFile)) return null;

                using var original = System.Drawing.Image.FromFile(texFile);
                int origW = original.Width;
                int origH = original.Height;
                int maxSide = 1024; // cap texture size for UI preview

                // Only ever scales down. For example, 2048x1024 gives scale 0.5 and a 1024x512
                // result, while 512x512 gives scale 1.0 and stays the same size. Sides are rounded
                // and kept at least 1 pixel.
                double scale = Math.Min(1.0, (double)maxSide / Math.Max(origW, origH));
                int newW = Math.Max(1, (int)Math.Round(origW * scale));
                int newH = Math.Max(1, (int)Math.Round(origH * scale));

                using var resized = new System.Drawing.Bitmap(newW, newH);
                using (var g = System.Drawing.Graphics.FromImage(resized))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(original, 0, 0, newW, newH);
                }

                using var ms = new MemoryStream();
                // Saved with the default JPEG encoder settings, then wrapped as a
                // data:image/jpeg;base64 URI.
                resized.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                byte[] bytes = ms.ToArray();
                string b64 = Convert.ToBase64String(bytes);
                string dataUri = "data:image/jpeg;base64," + b64;
                return dataUri;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[FalTrellis2] 生成贴图 data uri 失败: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs after each viewer page load and pushes the current model into it. OBJ mode passes
        /// the OBJ, the optional MTL, their fallback URLs and the inline texture. Otherwise
        /// ThreeJsHelper loads the GLB file or the server URL.
        /// </summary>
        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // 重置加载历史标志（防止下次生成时误判为历史模型）
            isLoadHistory = false;

            // The order of these branches matches GetViewerHtmlForCurrent, so the OBJ page always
            // receives an OBJ load and the GLB page a GLB load.
            if (!string.IsNullOrEmpty(obj_file))
            {
                // Without a usable local URL for the OBJ, nothing is loaded and the page keeps its
                // waiting state.
                if (!AIDesktopTools.Utils.ThreeJsHelper.TryGetLocalModelUrl(obj_file, out var objUrl, out var objFallback))
                {
                    Trace.WriteLine("没有可加载的 hunyuan-3d 模型: " + obj_file);
                    return;
                }

                string? mtlUrl = null;
                string? mtlFallback = null;
                if (!string.IsNullOrEmpty(mtl_file) && File.Exists(mtl_file))
                {
                    AIDesktopTools.Utils.ThreeJsHelper.TryGetLocalModelUrl(mtl_file, out mtlUrl, out mtlFallback);
                }

                // 优先尝试将纹理以 data URI 嵌入 HTML 来避免 file:/// 跨域拉取被拒
                string? texDataUri = MakeTextureDataUriForCurrentModel();
                // texDataUri may be null, in which case the texture is left for the MTL reference
                // to resolve.
                AIDesktopTools.Utils.ThreeJsHelper.LoadObjMtlModel(browser, objUrl, mtlUrl, exportArgument: true, objFallbackUrl: objFallback, mtlFallbackUrl: mtlFallback, texDataUri: texDataUri);
                return;
            }

            // Passes both the local file and the server URL, and ThreeJsHelper decides which to
            // use. A false result is only traced.
            if (!AIDesktopTools.Utils.ThreeJsHelper.TryLoadModel(browser, cur_model_file, cur_model_url, includeExportArgument: true))
            {
                Trace.WriteLine("没有可加载的 hunyuan-3d/GLB 模型");
            }
        }
        // 拖拽保存相关
        private void Img_SaveModel_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            // 允许将模型文件拖出
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
                e.Effects = System.Windows.DragDropEffects.Copy;
            else
                e.Effects = System.Windows.DragDropEffects.None;
            // Lets the save image show a copy cursor for incoming file drops, which
            // Img_SaveModel_Drop then handles.
            e.Handled = true;
        }

        /// <summary>
        /// Starts the drag 300 ms after the press instead of immediately, and records which image
        /// is the drag source.
        /// </summary>
        private void Img_SaveModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            curImgThumb = (Image)sender;
            dragTimer!.Start();
        }

        // 保存模型
        public void saveModel()
        {
            // Either a server URL or a local file is enough to offer the format choice. The chosen
            // exporter then checks for the source it needs.
            if (string.IsNullOrEmpty(cur_model_url) && string.IsNullOrEmpty(cur_model_file))
            {
                MessageBoxUtils.UCError("请先生成模型", this);
                return;
            }
            // Index 0 exports GLB and index 1 exports OBJ with materials. Any other result, such
            // as a dismissed picker, does nothing.
            MessageBoxUtils.Pick(LanguageManager.GetString("ThreeD_Export_PickFormat"), new[] {
                new AIDesktopTools.Utils.MessageBoxUtils.PickOption { Icon = "🌐", Label = "GLB", Subtitle = LanguageManager.GetString("ThreeD_Export_GlbDesc") },
                new AIDesktopTools.Utils.MessageBoxUtils.PickOption { Icon = "🦏", Label = "OBJ + " + LanguageManager.GetString("ThreeD_Export_Materials"), Subtitle = LanguageManager.GetString("ThreeD_Export_ObjDesc") },
            }, idx => {
                if (idx == 0) saveAsGlb();
                else if (idx == 1) saveAsObj();
            });
        }

        private void saveAsGlb()
        {
            // The default file name carries a yyyyMMdd_HHmmss timestamp, and the dialog filter
            // allows only .glb files.
            Application.Current.Dispatcher.Invoke(() =>
            {
                string glbFile = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".glb";
                FileUtils.SaveFileSelect((IsSelected, selected_file) =>
                {
                    if (IsSelected)
                    {
                        try
                        {
                            // An existing local GLB is copied with overwrite. Otherwise the server
                            // URL is downloaded straight to the chosen path, and that file then
                            // becomes cur_model_file.
                            if (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file))
                            {
                                File.Copy(cur_model_file, selected_file, true);
                                MessageBoxUtils.UCSuccess("保存成功: " + selected_file, this);
                            }
                            else if (!string.IsNullOrEmpty(cur_model_url))
                            {
                                MessageBoxUtils.UCInfo("正在下载模型...", this);
                                // The download result arrives through a callback, so its success
                                // or error message is marshalled back to the UI thread.
                                falTrellis2API!.downloadModel(cur_model_url, selected_file, (resp) =>
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (!resp.IsError())
                                        {
                                            cur_model_file = selected_file;
                                            MessageBoxUtils.UCSuccess("保存成功: " + selected_file, this);
                                        }
                                        else
                                        {
                                            MessageBoxUtils.UCError("下载失败: " + resp.GetErrorInfo(), this);
                                        }
                                    });
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBoxUtils.UCError("保存失败: " + ex.Message, this);
                        }
                    }
                }, "*.glb|*.glb", glbFile);
            });
        }

        private void saveAsObj()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                string objFile = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".obj";
                // The export comes from the live viewer through ModelExportHelper, so it reflects
                // whatever model the browser currently shows, not files on disk.
                FileUtils.SaveFileSelect(async (IsSelected, selected_file) =>
                {
                    if (!IsSelected) return;
                    try
                    {
                        // Awaited inside the dialog callback. Both the outcome and any exception
                        // are shown through the dispatcher, because the continuation may run off
                        // the UI thread.
                        var ok = await ModelExportHelper.ExportObjBundleAsync(browser!, selected_file);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (ok)
                            {
                                string exportDir = Path.GetDirectoryName(selected_file)!;
                                MessageBoxUtils.UCSuccess(string.Format(LanguageManager.GetString("ThreeD_Export_ObjSuccess"), exportDir), this);
                            }
                            else
                            {
                                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Export_ObjFailed"), this);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Export_ObjFailed") + ": " + ex.Message, this);
                        });
                    }
                }, "*.obj|*.obj", objFile);
            });
        }

        private void Img_SaveModel_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Treats the first dropped path as a target folder and copies the current model file
            // into it under the file's own name, overwriting any existing copy.
            string[]? files = (string[]?)e.Data.GetData(System.Windows.DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                string selected_file = files[0];
                try
                {
                    // Checked before building the target path, so a drop with no model file shows
                    // an error and copies nothing.
                    if (!File.Exists(cur_model_file))
                    {
                        MessageBoxUtils.UCError("模型文件不存在", this);
                        return;
                    }
                    string destFile = Path.Combine(selected_file, Path.GetFileName(cur_model_file));
                    File.Copy(cur_model_file, destFile, true);
                    MessageBoxUtils.UCSuccess("已保存至：" + destFile, this);
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(ex.Message, this);
                }
            }
        }

        // 保存到生成历史
        private void saveToHistory(string modelPath)
        {
            // Stores the input image as <model file name>.png in the cache root and then
            // re-initializes the parent's history list on the UI thread. Every failure is only
            // traced.
            try
            {
                // 保存输入图片到model_cache_path目录（模型旁边）
                if (!string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
                {
                    string modelFileName = Path.GetFileNameWithoutExtension(modelPath);
                    // The image is named after the model file without its extension, so the
                    // history can pair the picture with the model.
                    string historyImagePath = model_cache_path + modelFileName + ".png";

                    // 拷贝输入图片
                    try
                    {
                        // Saving through System.Drawing converts any input format to PNG. If
                        // decoding fails, the raw file is copied under the .png name instead, and
                        // errors from that copy are ignored.
                        using (var originalImage = System.Drawing.Image.FromFile(selected_upfile))
                        {
                            originalImage.Save(historyImagePath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        Trace.WriteLine("输入图片已保存: " + historyImagePath);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("保存输入图片失败: " + ex.Message);
                        // 尝试直接拷贝
                        try
                        {
                            File.Copy(selected_upfile, historyImagePath, true);
                        }
                        catch { }
                    }
                }

                // 刷新生成记录界面
                if (threeDModel!.C_TDM_GenHistory != null)
                {
                    // Re-running doInit on the history control is how its list is refreshed here.
                    SysUtils.RunOnMain(() =>
                    {
                        threeDModel.C_TDM_GenHistory.doInit(threeDModel);
                    });
                }
                Trace.WriteLine("模型已保存到生成历史: " + modelPath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("保存到生成历史失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-enables the parent's generate button. It runs synchronously on the UI thread and can
        /// be called from the poll thread or from callbacks.
        /// </summary>
        private void updateParentBtn()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                threeDModel!.updateBtn_GenModel(true);
            });
        }

        /// <summary>
        /// Showing hides the waiting text behind the processing panels. Hiding collapses them and
        /// also stops the fake progress timer, which is how the failure and download paths halt the
        /// bar.
        /// </summary>
        private void toggleGeningView(bool isShowGeningView)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (isShowGeningView)
                {
                    G_GeningModel.Visibility = Visibility.Visible;
                    G_Processing.Visibility = Visibility.Visible;
                    TB_GenWaiting.Visibility = Visibility.Collapsed;
                }
                else
                {
                    G_GeningModel.Visibility = Visibility.Collapsed;
                    G_Processing.Visibility = Visibility.Collapsed;
                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }
                }
            });
        }

        /// <summary>
        /// Toggles the result area against the waiting text. The status text, progress bar
        /// visibility and panel margin follow isGening as it is at the moment of the call, so
        /// callers set isGening first.
        /// </summary>
        private void showModel(bool isShow)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (isShow)
                {
                    G_ModelResult.Visibility = Visibility.Visible;
                    TB_GenWaiting.Visibility = Visibility.Collapsed;
                }
                else
                {
                    G_ModelResult.Visibility = Visibility.Collapsed;
                    TB_GenWaiting.Visibility = Visibility.Visible;
                }

                if (!isGening)
                {
                    TB_GenWaiting.Text = LanguageManager.GetString("TDM_WaitingGen");
                    PB_Status.Visibility = Visibility.Collapsed;
                    G_GenStatus_Panel.Margin = new System.Windows.Thickness(5);
                    G_Processing.Visibility = Visibility.Collapsed;
                }
                else
                {
                    TB_GenWaiting.Text = LanguageManager.GetString("TDM_Generating");
                    PB_Status.Visibility = Visibility.Visible;
                    G_GenStatus_Panel.Margin = new System.Windows.Thickness(5, 0, 5, 5);
                    G_Processing.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Resumes the viewer's render loop when this panel becomes the visible one.
        /// </summary>
        public void active()
        {
            resumeRendering();
        }

        /// <summary>
        /// Cancels a pending drag start and pauses rendering, so a hidden panel neither starts a
        /// drag nor keeps drawing frames.
        /// </summary>
        public void deactive()
        {
            dragTimer?.Stop();
            pauseRendering();
        }

        public void pauseRendering()
        {
            AIDesktopTools.Utils.ThreeJsHelper.PauseBrowserRendering(browser);
        }

        public void resumeRendering()
        {
            AIDesktopTools.Utils.ThreeJsHelper.ResumeBrowserRendering(browser);
        }

        /// <summary>
        /// Shutdown order: clear the loop flag, stop both timers, interrupt the poll thread, then
        /// dispose the browser. The interrupt wakes Thread.Sleep with ThreadInterruptedException,
        /// which the thread's catch block absorbs so the thread ends.
        /// </summary>
        public void stop()
        {
            taskQueryThreadWoring = false;
            progressTimer?.Stop();
            dragTimer?.Stop();
            if (taskQueryThread != null)
            {
                taskQueryThread.Interrupt();
            }
            if (browser != null)
            {
                // The browser field is nulled after disposal, so a later loadModel builds a new
                // browser and attaches its events again.
                AIDesktopTools.Utils.ThreeJsHelper.DisposeBrowser(browser);
                LoaderBrowser.Children.Clear();
                browser = null;
            }
        }
        
        // ── 进度超时保护 ──
        private void startProgressTimer()
        {
            // The tick handler is attached only once, when the timer is first created, so repeated
            // generations do not stack handlers.
            if (progressTimer == null)
            {
                progressTimer = new DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromSeconds(1);
                progressTimer.Tick += (ss, ee) =>
                {
                    // 检查总超时
                    if ((DateTime.Now - genStartTime).TotalSeconds > GEN_TIMEOUT_SECONDS)
                    {
                        // Past 960 s since this generation started, the UI is reset with a timeout
                        // message and the bar stops advancing.
                        Trace.WriteLine($"⚠️ TDM_FalTrellis2: 检测到超时");
                        ResetGenState("任务超时，已自动取消");
                        return;
                    }

                    // The value passes through "F0" formatting, which rounds it. At 453 ticks,
                    // 94.375 gives 94 and is shown. At 454 ticks, 94.58 gives 95, which fails the
                    // < 95 test, so the bar stays at 94 until the task finishes.
                    progress += 1;
                    double pro = double.Parse(((double)progress / (double)simPercentBase * 100).ToString("F0"));
                    if (pro < 95)
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            PB_Status.Progress = pro;
                        });
                    }
                };
            }

            // Restarting a timer that is already running would keep its old phase, so it is
            // stopped first and the count and start time are reset.
            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }

            // 记录生成开始时间
            genStartTime = DateTime.Now;

            // This method is called through RunOnMain from the submit callback, so the timer and
            // panel are touched on the UI thread.
            G_Processing.Visibility = Visibility.Visible;
            progress = 0;
            progressTimer.Start();
        }

        // 生成状态重置（超时或错误时调用）
        private void ResetGenState(string message = "")
        {
            // Runs entirely on the UI thread. Only the generation flag, the progress bar, the
            // processing panel and the parent button are reset. The poll queue and pollEpoch are
            // not touched here.
            SysUtils.RunOnMain(() =>
            {
                try
                {
                    isGening = false;

                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }

                    // 清除进度
                    progress = 0;
                    PB_Status.Progress = 0;

                    // 隐藏加载界面
                    G_Processing.Visibility = Visibility.Collapsed;

                    // 恢复 UI 状态
                    threeDModel?.updateBtn_GenModel(true);

                    // 显示错误提示
                    if (!string.IsNullOrEmpty(message))
                    {
                        // Shown only when a message is given, so a silent reset is possible by
                        // passing an empty string.
                        MessageBoxUtils.Info(message);
                    }

                    Trace.WriteLine($"✓ TDM_FalTrellis2: 生成状态已重置");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"⚠️ TDM_FalTrellis2: 重置生成状态时出错: {ex.Message}");
                }
            });
        }
    }
}
