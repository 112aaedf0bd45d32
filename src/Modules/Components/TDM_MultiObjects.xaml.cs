/*
 * Submits an image and its object boxes to a multi-object 3D generation service, polls the task
 * until it finishes, downloads the resulting GLB, and shows it in an embedded Chromium browser
 * that runs a three.js viewer built as one inline HTML string. doGenModel converts the boxes to
 * pixel coordinates and enqueues the returned task id. A background thread started by doInit
 * dequeues ids and re-enqueues them while the task is pending. On success it stores the per-part
 * assembly JSON and downloads the model. Browser_FrameLoadEnd then assembles the parts with
 * load_multi_objects and pulls the merged GLB back into the cache through StartGlbExportPolling,
 * or it loads a single model. The UI thread, the polling thread and the API callbacks share
 * cur_model_file, cur_model_url, multiObjectsJson, the queue, isTaskWorking and pollEpoch; doInit
 * must run before any generation is polled.
 */
using AIDesktopTools.Elements;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Image = System.Windows.Controls.Image;
using BoundingBoxData = AIDesktopTools.Elements.LayoutRenderBoxData;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// 多物体生成组件
    /// </summary>
    public partial class TDM_MultiObjects : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>本地化查表，缺失时返回中文 fallback</summary>
        private string L(string key, string fallback)
        {
            // The "as string" cast means a resource that exists but is not a string also yields
            // the fallback, as does a missing key.
            return Application.Current.TryFindResource(key) as string ?? fallback;
        }

        #region 字段

        /// <summary>
        /// Cleared at the end of doInit, so later doInit calls return at once and never start a
        /// second polling thread or add duplicate handlers.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Set by reloadModel from its parameter and cleared again in Browser_FrameLoadEnd once the
        /// page has loaded.
        /// </summary>
        private bool isLoadHistory = false;
        /// <summary>
        /// True from the start of doGenModel until the task succeeds (cleared after a 500 ms delay
        /// or in the download callback), fails, or times out; showModel reads it to pick the status
        /// text.
        /// </summary>
        public bool isGening = false;
        /// <summary>
        /// Volatile because the export task sets and clears it off the UI thread. While it is true,
        /// saveModel and createFileDrag refuse to touch cur_model_file, which the export may be
        /// rewriting.
        /// </summary>
        private volatile bool _isExporting = false;

        private string thumb_file = "";
        /// <summary>
        /// Path of the image the user chose (not the preprocessed copy). saveToHistory converts it
        /// to a PNG preview, and loading a history item replaces it with that item's preview.
        /// </summary>
        private string selected_upfile = "";
        /// <summary>
        /// Pixel size of the image actually uploaded. It is copied into the assembly JSON as img_w
        /// and img_h so the viewer can map box_prompts back to image proportions.
        /// </summary>
        private int savedInputWidth = 0;
        private int savedInputHeight = 0;
        /// <summary>
        /// Local GLB path and remote GLB URL of the current result; either can be empty. Where both
        /// exist, enterFullScreen and saveAsGlb prefer the local file.
        /// </summary>
        private string cur_model_file = "";
        private string cur_model_url = "";
        /// <summary>
        /// Non-empty only after a succeeded response that carried multi_objects.
        /// Browser_FrameLoadEnd uses it to choose part assembly over single-model loading, and
        /// doGenModel and history loads clear it.
        /// </summary>
        private string multiObjectsJson = "";
        /// <summary>
        /// Box prompts JSON saved at submit time and injected into the assembly JSON on success,
        /// because the status response does not return it.
        /// </summary>
        private string savedBoxPromptsJson = "";

        private int progress = 0;
        private int progress_max = 100;
        /// <summary>
        /// Seconds that the simulated progress curve is built on: 80% of it (384 s) is the time the
        /// bar takes to reach 80%.
        /// </summary>
        private int simPercentBase = 480;
        /// <summary>
        /// Created lazily in startProgressTimer and reused for every later generation.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer progressTimer = null;
        /// <summary>
        /// Single-shot 300 ms delay between pressing on the save thumbnail and starting the OS
        /// drag.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer dragTimer = null;
        /// <summary>
        /// Set when a task is accepted; the progress timer measures both progress and its 1800 s
        /// timeout from it.
        /// </summary>
        private DateTime genStartTime;
        private const int GEN_TIMEOUT_SECONDS = 1800;

        private Image curImgThumb = null;
        private ThreeDModel threeDModel = null;
        private MultiObjectsAPI multiObjectsAPI = null;
        private CefSharp.Wpf.ChromiumWebBrowser browser;
        private Thread taskQueryThread = null;
        /// <summary>
        /// Loop flag for the polling thread; clearing it (Unloaded, stop) ends the loop after the
        /// current sleep.
        /// </summary>
        private bool taskQueryThreadWorking = false;
        /// <summary>
        /// True while a status query or result download is outstanding, so the loop never sends a
        /// second query before the first callback has run.
        /// </summary>
        private volatile bool isTaskWorking = false;
        /// <summary>
        /// Incremented on every new submission and on every timeout. A query callback that captured
        /// an older value returns without effect, so late replies from abandoned tasks cannot
        /// change the UI.
        /// </summary>
        private volatile int pollEpoch = 0;
        /// <summary>
        /// Measured from dateTimeStart, which is reset at submission, whenever a different task id
        /// is dequeued, and again just before the result download.
        /// </summary>
        private const int MAX_POLL_SECONDS = 1800;
        /// <summary>
        /// Holds at most the one task id being polled in normal flow: each reply that is not final
        /// re-enqueues the same id.
        /// </summary>
        private ConcurrentQueue<string> task_query_queue = new ConcurrentQueue<string>();
        private DateTime dateTimeStart = DateTime.Now;
        private bool isFullScreenMode = false;

        /// <summary>
        /// Ends with a backslash, so callers append file names directly instead of using
        /// Path.Combine.
        /// </summary>
        private string model_cache_path = Environment.CurrentDirectory + @"\modelcache\multiobjects\";
        /// <summary>
        /// Filled by loadDefaultModel with the first bundled sample GLB found, or left empty.
        /// </summary>
        private string default_model_path = "";

        #endregion

        public TDM_MultiObjects()
        {
            InitializeComponent();
            // Makes the control its own binding source for the XAML.
            this.DataContext = this;
        }

        #region 初始化和事件处理

        public void doInit(ThreeDModel threeDModel)
        {
            // Only the first call does any work; threeDModel, the API client and the polling
            // thread are never replaced afterwards.
            if (!isFirstInit) return;
            this.threeDModel = threeDModel;
            multiObjectsAPI = new MultiObjectsAPI();

            CefSharpUtils.Init(this);

            // The cache folder holds downloaded models, history previews and preprocessed uploads,
            // so it must exist before any of them is written.
            if (!Directory.Exists(model_cache_path))
            {
                Directory.CreateDirectory(model_cache_path);
            }

            TB_GenWaiting.Text = L("ThreeD_Multi_UploadHint", "上传图片并框选物体后点击生成");

            // May schedule the bundled sample model to load 800 ms later, so the viewer is not
            // empty before the first generation.
            loadDefaultModel();

            dragTimer = new System.Windows.Threading.DispatcherTimer();
            // The timer stops itself first, so each mouse press starts at most one drag.
            dragTimer.Tick += (ss, ee) =>
            {
                dragTimer.Stop();
                createFileDrag();
            };
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);

            // Polling loop. Each pass checks the overall timeout, then starts one status query if
            // none is in flight and an id is queued. The query callback decides whether the id
            // goes back into the queue for another pass.
            taskQueryThread = new Thread(() =>
            {
                try
                {
                    taskQueryThreadWorking = true;
                    isTaskWorking = false;
                    // The clock starts here too, though it only matters once work is queued,
                    // because the timeout check is skipped while idle.
                    dateTimeStart = DateTime.Now;
                    string taskid = "";
                    while (taskQueryThreadWorking)
                    {
                        bool timedOut = false;
                        // The timeout is only checked while a query is in flight or an id is
                        // waiting, so idle time never counts toward it.
                        if (isTaskWorking || !task_query_queue.IsEmpty)
                        {
                            if ((DateTime.Now - dateTimeStart).TotalSeconds > MAX_POLL_SECONDS)
                            {
                                isTaskWorking = false;
                                // Bumping the epoch before draining the queue makes any reply
                                // still in flight for the abandoned task return early in its
                                // callback.
                                pollEpoch++;
                                string drop;
                                while (task_query_queue.TryDequeue(out drop)) { }
                                taskid = "";
                                // The UI reset and error box run on the UI thread; the loop goes
                                // on and simply finds the queue empty.
                                SysUtils.RunOnMain(() =>
                                {
                                    toggleGeningView(false);
                                    updateParentBtn();
                                    MessageBoxUtils.UCError(L("ThreeD_Multi_Timeout", "生成超时,请重试"), this);
                                });
                                timedOut = true;
                            }
                        }
                        // timedOut keeps this pass from dequeuing in the same iteration that just
                        // gave up. isTaskWorking keeps queries from overlapping.
                        if (!timedOut && !isTaskWorking && !task_query_queue.IsEmpty)
                        {
                            isTaskWorking = true;
                            string id;
                            // A failed dequeue or an empty id only clears the flag, so the loop
                            // just waits for the next pass.
                            if (!task_query_queue.TryDequeue(out id) || string.IsNullOrEmpty(id))
                            {
                                isTaskWorking = false;
                            }
                            else
                            {
                                // The clock is reset only when the id changes, so re-enqueuing the
                                // same id keeps counting toward the same 1800 s limit instead of
                                // restarting it on every poll.
                                if (!taskid.Equals(id))
                                {
                                    dateTimeStart = DateTime.Now;
                                }
                                taskid = id;
                                // Captured per query; compared with the live pollEpoch in the
                                // callback to drop replies that belong to an abandoned task.
                                int epoch = pollEpoch;

                                multiObjectsAPI.query(id, (resp) =>
                                {
                                    if (epoch != pollEpoch) return;
                                    if (!resp.IsError(null))
                                    {
                                        string status = resp.GetString("status");
                                        System.Diagnostics.Trace.WriteLine("MultiObjects 任务状态: " + status);

                                        if ("pending".Equals(status) || "processing".Equals(status))
                                        {
                                            // Seconds since the clock was last reset. For example,
                                            // 45 s after submission the log reads "waited 45s",
                                            // plus the queue position when the service reports one
                                            // above zero.
                                            int waitSeconds = (int)(DateTime.Now - dateTimeStart).TotalSeconds;
                                            int queuePosition = resp.GetInt("queue_position");
                                            string queueInfo = queuePosition > 0 ? string.Format(L("ThreeD_Multi_QueuePos", "，队列位置:{0}"), queuePosition) : "";
                                            string statusText = "pending".Equals(status) ? L("ThreeD_Multi_StatusPending", "等待处理") : L("ThreeD_Multi_StatusProcessing", "云端生成");
                                            SysUtils.RunOnMain(() =>
                                            {
                                                updateLogs(string.Format(L("ThreeD_Multi_WaitingMsg", "{0}中，请耐心等待(已等待:{1}s{2})..."), statusText, waitSeconds, queueInfo) + "\n\n" + L("ThreeD_Multi_TimeEstimate", "(多物体建模通常需要30-60秒)"));
                                            });
                                            // The same id goes back into the queue before the flag
                                            // is cleared, so the next pass (after the 1 s sleep
                                            // used while working) finds it and queries again.
                                            task_query_queue.Enqueue(id);
                                            isTaskWorking = false;
                                        }
                                        else if ("succeeded".Equals(status))
                                        {
                                            string glb_url = resp.GetString("glb_url");
                                            cur_model_url = glb_url;

                                            try
                                            {
                                                // Builds the viewer's assembly input from the
                                                // per-part GLB list and metadata, plus the box
                                                // prompts and image size saved at submit time. If
                                                // the saved prompts fail to parse, box_prompts is
                                                // simply left out and the viewer places parts from
                                                // metadata alone.
                                                var multiObjects = resp.GetJObject("multi_objects");
                                                if (multiObjects != null)
                                                {
                                                    var jsonObj = new JObject();
                                                    jsonObj["individual_glbs"] = multiObjects["individual_glbs"];
                                                    jsonObj["metadata"] = multiObjects["metadata"];
                                                    try { jsonObj["box_prompts"] = JArray.Parse(savedBoxPromptsJson); } catch { }
                                                    jsonObj["img_w"] = savedInputWidth;
                                                    jsonObj["img_h"] = savedInputHeight;
                                                    multiObjectsJson = jsonObj.ToString(Formatting.None);
                                                    System.Diagnostics.Trace.WriteLine("Multi-objects assembly data ready, " + (multiObjects["individual_glbs"] as JArray)?.Count + " parts");
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                System.Diagnostics.Trace.WriteLine("解析multi_objects失败: " + ex.Message);
                                                // A parse failure leaves the JSON empty, so the
                                                // result is shown through the single-model path
                                                // instead of assembly.
                                                multiObjectsJson = "";
                                            }

                                            // An 8-digit random file name in the cache folder; the
                                            // download below writes to it.
                                            string rand = ComUtils.GenRandNumString(8);
                                            string save_path = model_cache_path + rand + ".glb";

                                            // The bar is forced to 100% at once. isGening is
                                            // cleared only after the 500 ms delay, so the full bar
                                            // is visible briefly before it hides.
                                            SysUtils.RunOnMain(() =>
                                            {
                                                progressTimer?.Stop();
                                                PB_Status.Progress = 100;
                                                SysUtils.delayRun(500, () =>
                                                {
                                                    PB_Status.Visibility = Visibility.Hidden;
                                                    isGening = false;
                                                });
                                                updateLogs(L("ThreeD_Multi_GenDone", "模型生成完成，正在下载..."));
                                            });

                                            // Resetting the clock gives the download its own 1800
                                            // s window. isTaskWorking stays true until the
                                            // download callback, so the loop's timeout check still
                                            // covers it.
                                            dateTimeStart = DateTime.Now;
                                            multiObjectsAPI.downloadModel(glb_url, save_path, (downloadResp) =>
                                            {
                                                // Only now is the flag cleared; the queue is empty
                                                // at this point, so the loop goes back to idle 3 s
                                                // sleeps.
                                                isTaskWorking = false;
                                                isGening = false;

                                                SysUtils.RunOnMain(() =>
                                                {
                                                    threeDModel.updateBtn_GenModel(true);
                                                    G_Processing.Visibility = Visibility.Hidden;

                                                    // On success the downloaded file becomes the current
                                                    // model and is recorded in history. On failure
                                                    // cur_model_file is still empty (doGenModel cleared
                                                    // it), so the reload has only cur_model_url to load
                                                    // from.
                                                    if (!downloadResp.IsError(null))
                                                    {
                                                        cur_model_file = save_path;
                                                        updateLogs(L("ThreeD_Multi_DownloadDone", "模型下载完成，正在加载..."));
                                                        saveToHistory(save_path);
                                                        reloadModel();
                                                    }
                                                    else
                                                    {
                                                        updateLogs(L("ThreeD_Multi_Loading", "模型加载中..."));
                                                        reloadModel();
                                                    }
                                                });
                                            });
                                        }
                                        else if ("failed".Equals(status))
                                        {
                                            // A failed task is final: nothing is re-enqueued, and
                                            // the UI is reset with the service's error text or a
                                            // generic one.
                                            isTaskWorking = false;
                                            isGening = false;
                                            string error = resp.GetString("error");
                                            SysUtils.RunOnMain(() =>
                                            {
                                                toggleGeningView(false);
                                                updateParentBtn();
                                                MessageBoxUtils.UCError(L("ThreeD_Multi_GenFailed", "生成失败：") + (string.IsNullOrEmpty(error) ? L("ThreeD_Multi_UnknownError", "未知错误") : error), this);
                                            });
                                        }
                                        else
                                        {
                                            // An unrecognised status is treated like pending and
                                            // polled again; only the overall timeout ends it.
                                            System.Diagnostics.Trace.WriteLine("MultiObjects 未知状态,重排队继续: " + status);
                                            task_query_queue.Enqueue(id);
                                            isTaskWorking = false;
                                        }
                                    }
                                    else
                                    {
                                        // An error response (network or service) is retried on the
                                        // next pass with no extra back-off, so repeated errors end
                                        // only through the 1800 s timeout.
                                        task_query_queue.Enqueue(id);
                                        isTaskWorking = false;
                                    }
                                });
                            }
                        }

                        // Polls every second while a request is in flight and every 3 s otherwise.
                        // Interrupt() from stop() wakes this sleep with an exception that the
                        // catch below absorbs, which ends the thread.
                        Thread.Sleep(isTaskWorking ? 1000 : 3000);
                    }

                    taskQueryThreadWorking = false;
                    System.Diagnostics.Trace.WriteLine("MultiObjects查询线程已结束...");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("MultiObjects查询线程异常：" + ex.Message);
                }
            });
            // A background thread does not keep the process alive at exit.
            taskQueryThread.IsBackground = true;
            taskQueryThread.Start();
            // Unloading only clears the flags; the thread exits after its current sleep, and the
            // browser is released only by stop().
            this.Unloaded += (s, ev) =>
            {
                taskQueryThreadWorking = false;
                _isExporting = false;
            };
            isFirstInit = false;
        }

        private void updateLogs(string logs)
        {
            // Pipe characters become line breaks and a trailing newline is added; an empty string
            // is passed through unchanged and clears the log box.
            if (logs.Length > 0)
            {
                logs = logs.Replace("|", "\n");
                logs = logs + "\n";
            }
            // Invoke rather than BeginInvoke, so callers on worker threads block until the text is
            // set. The whole log is replaced, not appended.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                TB_Logs.Text = logs;
                TB_Logs.ScrollToEnd();
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The panel width is copied from the parent only once, at load time, and does not
            // follow later resizes.
            SP_Panel.Width = threeDModel.ActualWidth;
        }

        private void createFileDrag()
        {
            // Skipped during a GLB export, because the export may overwrite cur_model_file while
            // the drag is reading it.
            if (_isExporting) return;
            if (File.Exists(cur_model_file))
            {
                // The file is offered as a file drop from the thumbnail that was pressed, which
                // Img_SaveModel_MouseLeftButtonDown stored.
                DataObject dataObject = new DataObject(DataFormats.FileDrop, new string[] { cur_model_file });
                DragDrop.DoDragDrop(curImgThumb, dataObject, DragDropEffects.Copy);
            }
        }

        private void Model_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void Btn_ResetView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (browser == null) return;
            // Calls resetView from the viewer page, which refits the camera to the current model.
            browser.ExecuteScriptAsync("resetView()");
        }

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
            // Full screen needs either a remote URL or a local file that exists; otherwise it
            // shows an error and returns.
            if (string.IsNullOrEmpty(cur_model_url))
            {
                if (string.IsNullOrEmpty(cur_model_file) || !File.Exists(cur_model_file))
                {
                    MessageBoxUtils.UCError(L("ThreeD_Multi_NeedGenFirstFullscreen", "请先生成模型后再全屏查看"), this);
                    return;
                }
            }

            // The local file wins when it exists; the URL is passed only when there is no local
            // file, so at most one of the two is non-null.
            string localModelPath = cur_model_file != null && File.Exists(cur_model_file) ? cur_model_file : null;
            string modelUrl = (localModelPath == null && !string.IsNullOrEmpty(cur_model_url)) ? cur_model_url : null;
            string htmlContent = GetModelViewerHtml();
            // Passing the assembly JSON lets the full-screen window rebuild the multi-part scene
            // instead of showing only the single merged model.
            string multiObjectsData = !string.IsNullOrEmpty(multiObjectsJson) ? multiObjectsJson : null;

            // These are static events. They are added on every entry and removed only in
            // OnFullScreenClosed, so each open should be matched by a close to avoid duplicate
            // handlers.
            ThreeDModelFullWindow.OnFullScreenOpened += OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed += OnFullScreenClosed;

            ThreeDModelFullWindow.ShowModel(
                Window.GetWindow(this),
                htmlContent,
                modelUrl,
                localModelPath,
                multiObjectsData
            );
        }

        private void exitFullScreen()
        {
            // Only resets this control's flag and icon and unsubscribes; nothing here calls into
            // ThreeDModelFullWindow to close it.
            OnFullScreenClosed();
        }

        private void OnFullScreenOpened()
        {
            isFullScreenMode = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Img_FullScreen.Source = (ImageSource)this.FindResource("full_screen2");
            });
        }

        private void OnFullScreenClosed()
        {
            isFullScreenMode = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Img_FullScreen.Source = (ImageSource)this.FindResource("full_screen");
            });
            // Unsubscribing here pairs with the subscription in enterFullScreen.
            ThreeDModelFullWindow.OnFullScreenOpened -= OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed -= OnFullScreenClosed;
        }

        /// <summary>
        /// Returns either the original path or a new JPEG in the cache folder, and callers must use
        /// the returned path. Any exception falls back to the original file, so the upload still
        /// goes ahead.
        /// </summary>
        private string preprocessImage(string imagePath)
        {
            try
            {
                int originalWidth, originalHeight;
                using (FileStream tempStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // DelayCreation reads only the header, giving the pixel size without decoding
                    // the whole image; the stream is closed before the full decode below.
                    var frame = BitmapFrame.Create(tempStream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    originalWidth = frame.PixelWidth;
                    originalHeight = frame.PixelHeight;
                }

                // Resizing is needed when either side is over 1024 px. Anything other than a .jpg
                // or .jpeg extension is re-encoded even at its current size.
                bool needResize = originalWidth > 1024 || originalHeight > 1024;
                string ext = Path.GetExtension(imagePath).ToLower();
                bool needConvert = (ext != ".jpg" && ext != ".jpeg");

                if (!needResize && !needConvert)
                {
                    return imagePath;
                }

                BitmapImage decoder = new BitmapImage();
                decoder.BeginInit();
                decoder.UriSource = new Uri(imagePath, UriKind.Absolute);
                // OnLoad decodes everything during EndInit, so the source file is not held open
                // afterwards.
                decoder.CacheOption = BitmapCacheOption.OnLoad;

                if (needResize)
                {
                    // Example: 3000x2000 gives scale min(0.3413, 0.512) = 0.3413, so 1024x682.
                    // Only the longer side is set on the decoder, which keeps the aspect ratio.
                    double scale = Math.Min(1024.0 / originalWidth, 1024.0 / originalHeight);
                    int newWidth = (int)(originalWidth * scale);
                    int newHeight = (int)(originalHeight * scale);
                    System.Diagnostics.Trace.WriteLine($"图片缩放: {originalWidth}x{originalHeight} -> {newWidth}x{newHeight}");
                    if (originalWidth >= originalHeight)
                        decoder.DecodePixelWidth = newWidth;
                    else
                        decoder.DecodePixelHeight = newHeight;
                }
                decoder.EndInit();
                // Freezing makes the decoded bitmap read-only before it is handed to the encoder.
                decoder.Freeze();

                // Tick-based names keep repeated uploads from overwriting each other's temp file.
                string tempPath = Path.Combine(model_cache_path, "temp_upload_" + DateTime.Now.Ticks + ".jpg");
                JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = 90 };
                encoder.Frames.Add(BitmapFrame.Create(decoder));

                using (FileStream outputStream = new FileStream(tempPath, FileMode.Create))
                {
                    encoder.Save(outputStream);
                }

                if (!needResize)
                    System.Diagnostics.Trace.WriteLine($"图片格式转换: {ext} -> .jpg");
                return tempPath;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"图片预处理失败: {ex.Message}");
                return imagePath;
            }
        }

        #endregion

        #region 模型生成

        public void doGenModel(string imagePath, List<BoundingBoxData> boxes)
        {
            // At least one box is required; a null list counts as empty.
            if (boxes == null || boxes.Count < 1)
            {
                MessageBoxUtils.UCError(L("ThreeD_Multi_NeedSelectBox", "请至少框选1个物体"), this);
                return;
            }

            if (multiObjectsAPI == null)
                multiObjectsAPI = new MultiObjectsAPI();

            // isGening must be true before showModel runs, because showModel picks the generating
            // text and progress bar from it.
            isGening = true;
            showModel(false);

            selected_upfile = imagePath;
            // The previous result is dropped so that a later FrameLoadEnd, full-screen call or
            // save cannot pick up the old model while this task is running.
            cur_model_file = "";
            cur_model_url = "";
            multiObjectsJson = "";

            toggleGeningView(true);
            updateLogs(L("ThreeD_Multi_ProcessingImg", "正在处理图片..."));

            // Preprocessing runs synchronously on the calling thread, before anything is sent.
            string processedPath = preprocessImage(imagePath);
            System.Diagnostics.Trace.WriteLine("上传图片: " + processedPath);

            // The size comes from the processed file, so box coordinates match the image that is
            // actually uploaded, not the original.
            int imgWidth = 0, imgHeight = 0;
            try
            {
                using (FileStream fs = new FileStream(processedPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var frame = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    imgWidth = frame.PixelWidth;
                    imgHeight = frame.PixelHeight;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"读取图片尺寸失败: {ex.Message}");
                // If the size cannot be read, the generating view and parent button are reset
                // before returning, leaving the control ready for a new attempt.
                toggleGeningView(false);
                isGening = false;
                updateParentBtn();
                MessageBoxUtils.UCError(L("ThreeD_Multi_ReadImgFailed", "读取图片失败: ") + ex.Message, this);
                return;
            }

            JArray boxPromptsArray = new JArray();
            foreach (var box in boxes)
            {
                var boxObj = new JObject();
                // Boxes arrive as fractions of the image. For example, X1 = 0.25 on a 1024 px wide
                // upload gives x_min = 256, and Math.Round turns 255.6 into 256 rather than
                // truncating it.
                boxObj["x_min"] = (int)Math.Round(box.X1 * imgWidth);
                boxObj["y_min"] = (int)Math.Round(box.Y1 * imgHeight);
                boxObj["x_max"] = (int)Math.Round(box.X2 * imgWidth);
                boxObj["y_max"] = (int)Math.Round(box.Y2 * imgHeight);
                boxObj["object_id"] = box.ObjectId;
                boxPromptsArray.Add(boxObj);
            }
            string box_prompts = boxPromptsArray.ToString(Formatting.None);
            System.Diagnostics.Trace.WriteLine($"box_prompts: {box_prompts}");

            // Kept for the success branch of the polling thread, which copies these into the
            // assembly JSON.
            savedBoxPromptsJson = box_prompts;
            savedInputWidth = imgWidth;
            savedInputHeight = imgHeight;

            updateLogs(L("ThreeD_Multi_Submitting", "正在提交任务..."));

            multiObjectsAPI.run(processedPath, box_prompts, imgWidth, imgHeight, (resp) =>
            {
                if (!resp.IsError(null))
                {
                    // The clock is reset and the epoch bumped before the id is queued. Any reply
                    // still in flight for an earlier task is then ignored, and the fresh id starts
                    // with a full timeout window.
                    string id = resp.GetString("id");
                    dateTimeStart = DateTime.Now;
                    pollEpoch++;
                    isTaskWorking = false;
                    string drop;
                    // The queue is drained so that only the new task's id is polled.
                    while (task_query_queue.TryDequeue(out drop)) { }
                    task_query_queue.Enqueue(id);
                    SysUtils.RunOnMain(() =>
                    {
                        MsgBroadcaster.UpdateScoreEvent();
                        // The simulated progress bar starts only after the service has accepted
                        // the task.
                        startProgressTimer();
                        updateLogs(L("ThreeD_Multi_Submitted", "任务已提交，等待生成中..."));
                    });
                }
                else
                {
                    // A rejected submission never reaches the queue, so the UI is reset here
                    // directly.
                    isGening = false;
                    string errorInfo = resp.GetErrorInfo();
                    SysUtils.RunOnMain(() =>
                    {
                        MsgBroadcaster.GeningAbortEvent("");
                        toggleGeningView(false);
                        updateParentBtn();
                        MessageBoxUtils.UCError(L("ThreeD_Multi_SubmitFailed", "生成失败，积分已退还。") + "\n" + errorInfo, this);
                    });
                }
            });
        }

        #endregion

        #region 加载和显示模型

        public void reloadModel(bool isLoadHistory = false)
        {
            // The parameter shadows the field, so this line copies it over; inside the lambda the
            // name still refers to the parameter.
            this.isLoadHistory = isLoadHistory;

            Application.Current.Dispatcher.Invoke(() =>
            {
                // A history load replaces the current model with the item's file and clears the
                // URL and assembly JSON, so the single-model path is used. Its preview image
                // becomes selected_upfile only if that file exists.
                if (isLoadHistory && threeDModel.historyModelItem != null)
                {
                    cur_model_file = threeDModel.historyModelItem.FilePath;
                    cur_model_url = "";
                    multiObjectsJson = "";
                    if (!string.IsNullOrEmpty(threeDModel.historyModelItem.PreviewImagePath)
                        && File.Exists(threeDModel.historyModelItem.PreviewImagePath))
                    {
                        selected_upfile = threeDModel.historyModelItem.PreviewImagePath;
                    }
                    System.Diagnostics.Trace.WriteLine($"加载历史模型: {cur_model_file}");
                }

                CefSharpUtils.Init(this);

                // The first call builds the browser through loadModel. Later calls reload the page
                // into the existing browser, which fires FrameLoadEnd again and so reloads
                // whatever model the fields now name.
                if (browser == null)
                {
                    loadModel();
                }
                else
                {
                    string html = GetModelViewerHtml();
                    browser.LoadHtml(html, "local://app/viewer/");
                }

                showModel(true);
            });
        }

        /// <summary>
        /// 启动时加载默认模型（如果存在）
        /// </summary>
        private void loadDefaultModel()
        {
            // The working directory and the executable directory are both searched, each for two
            // locations; the first existing file in this order is used.
            string[] searchPaths = new string[]
            {
                Environment.CurrentDirectory + @"\web\multi-objects.glb",
                Environment.CurrentDirectory + @"\Resource\Assets\multi-objects.glb",
                AppDomain.CurrentDomain.BaseDirectory + @"web\multi-objects.glb",
                AppDomain.CurrentDomain.BaseDirectory + @"Resource\Assets\multi-objects.glb"
            };

            foreach (string path in searchPaths)
            {
                if (File.Exists(path))
                {
                    default_model_path = path;
                    break;
                }
            }

            // Without a bundled sample nothing is loaded, and the placeholder text set in doInit
            // stays visible.
            if (!string.IsNullOrEmpty(default_model_path) && File.Exists(default_model_path))
            {
                cur_model_file = default_model_path;
                cur_model_url = "";
                System.Diagnostics.Trace.WriteLine($"加载默认示例模型: {default_model_path}");

                // The load waits 800 ms on a pool thread and then runs on the UI thread;
                // exceptions are only traced.
                Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(800);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            loadModel();
                            showModel(true);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine($"默认模型加载失败: {ex.Message}");
                        }
                    }));
                });
            }
        }

        private void loadModel()
        {
            CefSharpUtils.Init(this);

            // The browser is built once and kept. Its handlers are attached only here, so they are
            // never attached twice.
            if (browser == null)
            {
                browser = new CefSharp.Wpf.ChromiumWebBrowser();
                browser.FrameLoadEnd += Browser_FrameLoadEnd;
                browser.ConsoleMessage += Browser_ConsoleMessage;
                browser.JavascriptMessageReceived += Browser_JavascriptMessageReceived;
                LoaderBrowser.Children.Add(browser);
            }

            string html = GetModelViewerHtml();
            // Every LoadHtml fires Browser_FrameLoadEnd, which is where the model is actually
            // loaded into the page.
            browser.LoadHtml(html, "local://app/viewer/");
        }

        /// <summary>
        /// Returns a full HTML page holding the three.js scene, camera fitting, single-model
        /// loading, multi-part assembly and GLB export. C# calls its global functions by name, so
        /// renaming any of them breaks ExecuteScriptAsync or EvaluateScriptAsync calls here and in
        /// helpers.
        /// </summary>
        private string GetModelViewerHtml()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<!DOCTYPE html><html><head><meta charset='UTF-8'><style>");
            sb.Append("*{margin:0;padding:0;box-sizing:border-box}");
            sb.Append("body{width:100vw;height:100vh;overflow:hidden;background:#e8e8e8}");
            sb.Append("#container{width:100%;height:100%}");
            sb.Append("#loading{position:absolute;top:50%;left:50%;transform:translate(-50%,-50%);color:#333;font-family:Arial;font-size:14px;text-align:center}");
            sb.Append(".spinner{width:40px;height:40px;margin:0 auto 10px;border:3px solid rgba(0,0,0,0.1);border-top-color:#4fc3f7;border-radius:50%;animation:spin 1s linear infinite}");
            sb.Append("@keyframes spin{to{transform:rotate(360deg)}}");
            sb.Append("</style></head><body>");
            sb.Append("<div id='container'></div>");
            // Localized text is HTML-encoded before it goes into the markup; a missing key falls
            // back to the built-in text.
            sb.Append("<div id='loading'><div class='spinner'></div><div>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlWaiting") ?? "等待模型...") + "</div></div>");

            // The helper's scripts must define THREE with OrbitControls and GLTFLoader, which the
            // code below uses; GLTFExporter is checked for before use.
            sb.Append(ThreeJsHelper.GetInlineScripts(true, false));
            sb.Append("<script>");
            sb.Append("var scene,camera,renderer,controls,model;");
            sb.Append("function init(){");
            sb.Append("var container=document.getElementById('container');");
            sb.Append("scene=new THREE.Scene();");
            sb.Append("camera=new THREE.PerspectiveCamera(45,window.innerWidth/window.innerHeight,0.1,1000);");
            sb.Append("camera.position.set(2,2,5);");
            sb.Append("renderer=new THREE.WebGLRenderer({antialias:true,alpha:true});");
            sb.Append("renderer.setSize(window.innerWidth,window.innerHeight);");
            // The pixel ratio is capped at 1, so high-DPI screens render at CSS resolution.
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
            sb.Append(ThreeJsHelper.GetRenderLoopControlScript());
            // animate stops scheduling frames when __dtRenderActive is false and skips drawing
            // when __dtShouldRender returns false; both come from the helper's render-loop script.
            sb.Append("function animate(t){if(!__dtRenderActive)return;__dtAnimationFrame=requestAnimationFrame(animate);if(!__dtShouldRender(t))return;controls.update();renderer.render(scene,camera);}animate();}");
            // Fits the camera to the model's bounding sphere for both the vertical and the
            // horizontal field of view. Example: a normalized 2-unit cube has radius sqrt(3) ≈
            // 1.732; at 45° fov, sin(22.5°) ≈ 0.383 gives about 4.53, times 1.05 ≈ 4.75 when the
            // window is wider than tall. Near and far follow the distance; an empty box returns
            // early.
            sb.Append("function resetView(){if(!model)return;model.updateMatrixWorld(true);var box=new THREE.Box3().setFromObject(model);if(!isFinite(box.min.x))return;var center=box.getCenter(new THREE.Vector3());var sph=box.getBoundingSphere(new THREE.Sphere());var radius=(sph&&sph.radius)?sph.radius:(Math.max(box.max.x-box.min.x,box.max.y-box.min.y,box.max.z-box.min.z)/2||1);var fov=camera.fov*Math.PI/180;var aspect=camera.aspect||1;var fovh=2*Math.atan(Math.tan(fov/2)*aspect);var dist=Math.max(radius/Math.sin(fov/2),radius/Math.sin(fovh/2))*1.05;var dir=new THREE.Vector3(0.45,0.35,1);dir.normalize();camera.position.set(center.x+dir.x*dist,center.y+dir.y*dist,center.z+dir.z*dist);camera.near=Math.max(dist/100,0.01);camera.far=Math.max(dist*100,1000);camera.updateProjectionMatrix();controls.target.copy(center);controls.update();}");
            // Takes one URL or an array of them and returns the first entry that differs from
            // currentUrl, with the rest of the list for later retries, or null when none is left.
            sb.Append("function nextFallback(fallbackUrl,currentUrl){var list=Array.isArray(fallbackUrl)?fallbackUrl.slice():(fallbackUrl?[fallbackUrl]:[]);while(list.length){var next=list.shift();if(next&&next!==currentUrl)return{url:next,rest:list};}return null;}");
            sb.Append("function load_model(url,isExport,fallbackUrl){");
            sb.Append("console.log('Loading:',url);");
            sb.Append("document.getElementById('loading').innerHTML='<div class=spinner></div><div>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoading") ?? "加载中...") + "</div>';");
            sb.Append("document.getElementById('loading').style.display='block';");
            // The previous model is removed before loading, so a failed load leaves an empty scene
            // with the error text.
            sb.Append("if(model){scene.remove(model);model=null;}");
            sb.Append("var loader=new THREE.GLTFLoader();");
            sb.Append("loader.load(url,function(gltf){");
            sb.Append("model=gltf.scene;");
            // 计算包围盒并居中缩放
            sb.Append("var box=new THREE.Box3().setFromObject(model);");
            sb.Append("var center=box.getCenter(new THREE.Vector3());");
            sb.Append("var size=box.getSize(new THREE.Vector3());");
            sb.Append("var maxDim=Math.max(size.x,size.y,size.z);");
            // Scales the largest dimension to 2 units and moves the centre to the origin. Example:
            // maxDim 50 and centre (10,25,0) give scale 0.04 and position (-0.4,-1,0).
            sb.Append("model.scale.setScalar(2/maxDim);");
            sb.Append("model.position.sub(center.multiplyScalar(2/maxDim));");
            sb.Append("scene.add(model);");
            sb.Append("resetView();");
            sb.Append("document.getElementById('loading').style.display='none';");
            sb.Append("console.log('Model loaded');");
            sb.Append("},function(xhr){if(xhr.total>0){var p=Math.round(xhr.loaded/xhr.total*100);document.getElementById('loading').innerHTML='<div class=spinner></div><div>下载'+p+'%</div>';}");
            // The error text comes from err.message, err.type or the HTTP status, in that order.
            // If a fallback URL is left, it is tried recursively with the remaining list;
            // otherwise the message is shown.
            sb.Append("},function(err){var msg=(err&&err.message)?err.message:(err&&err.type?err.type:(err&&err.target?('status '+err.target.status):String(err)));console.error('Model load failed:',url,msg,err);var fb=nextFallback(fallbackUrl,url);if(fb){console.warn('Retrying fallback model URL:',fb.url);load_model(fb.url,isExport,fb.rest);return;}document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoadFailed") ?? "加载失败") + "</div><div style=\"font-size:11px;color:#777;margin-top:6px;max-width:260px;word-break:break-word;\">'+msg+'</div>';});");
            sb.Append("}");
            // 多物体组装加载函数
            sb.Append("async function load_multi_objects(data,fallbackUrl){");
            sb.Append("console.log('Loading multi-objects:',data.individual_glbs.length,'parts');");
            sb.Append("document.getElementById('loading').innerHTML='<div class=spinner></div><div>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoadingMulti") ?? "加载多物体模型...") + "</div>';");
            sb.Append("document.getElementById('loading').style.display='block';");
            sb.Append("if(model){scene.remove(model);model=null;}");
            sb.Append("var loader=new THREE.GLTFLoader();");
            // 读取 box_prompts 和图像尺寸
            sb.Append("var boxPrompts=data.box_prompts||[];");
            // Boxed placement is used only when there is at least one box prompt and both image
            // sides are positive; otherwise the metadata translation is used.
            sb.Append("var imgW=data.img_w||0;var imgH=data.img_h||0;");
            sb.Append("var hasBox=boxPrompts.length>0&&imgW>0&&imgH>0;");
            // SH 按图像宽高比，确保与原始框选比例一致
            sb.Append("var SW=8;var SH=hasBox?SW*(imgH/Math.max(1,imgW)):SW;");
            sb.Append("function loadGlb(url){return new Promise(function(ok,fail){loader.load(url,function(g){ok(g.scene);},null,function(e){fail(e);});});}");
            // Median that averages the two middle values for an even count; for example [1,3,2,4]
            // gives 2.5, and an empty array gives the fallback.
            sb.Append("function getMedian(a,fb){if(!a.length)return fb;var s=a.slice().sort(function(x,y){return x-y;});var m=Math.floor(s.length/2);return s.length%2?s[m]:(s[m-1]+s[m])/2;}");
            sb.Append("function clamp(v,lo,hi){return Math.max(lo,Math.min(hi,v));}");
            sb.Append("var metaList=data.metadata||[];var recs=[];var mzVals=[];var failedParts=0;");
            sb.Append("for(var i=0;i<data.individual_glbs.length;i++){");
            // Entries without a URL are skipped and are not counted as failures.
            sb.Append("var item=data.individual_glbs[i];if(!item||!item.url)continue;");
            sb.Append("try{");
            sb.Append("document.getElementById('loading').innerHTML='<div class=spinner></div><div>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoadingObj") ?? "加载物体") + " '+(i+1)+'/'+data.individual_glbs.length+'</div>';");
            sb.Append("var ps=await loadGlb(item.url);");
            // 每个物体先将模型中心对齐到原点
            sb.Append("var box=new THREE.Box3().setFromObject(ps);");
            sb.Append("var sz=box.getSize(new THREE.Vector3());");
            sb.Append("var ct=box.getCenter(new THREE.Vector3());");
            // Each part is centred on its own origin first, so later scale and position refer to
            // the part's centre.
            sb.Append("ps.position.sub(ct);");
            // 读取 PoseTarget metadata 的 scale / rotation / translation
            sb.Append("var meta=metaList[i]||{};");
            // Metadata values may be nested one level ([[x,y,z]]) or flat; both are accepted, and
            // missing values default to unit scale, identity rotation and zero translation.
            sb.Append("var rawSc=meta.scale||[[1,1,1]];var sc=Array.isArray(rawSc[0])?rawSc[0]:rawSc;");
            sb.Append("var rawRot=meta.rotation||[[0,0,0,1]];var rot=Array.isArray(rawRot[0])?rawRot[0]:rawRot;");
            sb.Append("var rawTr=meta.translation||[[0,0,0]];var tr=Array.isArray(rawTr[0])?rawTr[0]:rawTr;");
            // Average absolute scale, floored at 1e-4. Example: [0.2,0.3,0.4] gives 0.3.
            sb.Append("var msu=Math.max(1e-4,(Math.abs(sc[0])+Math.abs(sc[1])+Math.abs(sc[2]))/3);");
            sb.Append("mzVals.push(tr[2]);");
            // Per-part record: si keeps the original index for box lookup, maxDim and baseH are
            // floored so they never divide by zero, and tX, tZ, fs and bY are filled in by the
            // placement steps below.
            sb.Append("recs.push({scene:ps,si:i,maxDim:Math.max(sz.x,sz.y,sz.z,1e-5),baseH:Math.max(sz.y,1e-5),msu:msu,rot:rot,tr:tr,tX:0,tZ:0,fs:msu,bY:0});");
            sb.Append("}catch(e){failedParts++;console.warn('Part '+i+' failed:',e);}");
            sb.Append("}");
            // 加载失败则回退单模型
            sb.Append("if(failedParts>0){var fb=nextFallback(fallbackUrl,null);if(fb){_glbError='fallback';load_model(fb.url,false,fb.rest);}else{document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoadFailed") ?? "加载失败") + "</div>';}return;}");
            sb.Append("if(recs.length===0){var fb=nextFallback(fallbackUrl,null);if(fb){_glbError='fallback';load_model(fb.url,false,fb.rest);}else{document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>" + System.Net.WebUtility.HtmlEncode(LanguageManager.GetString("ThreeD_Multi_HtmlLoadFailed") ?? "加载失败") + "</div>';}return;}");
            // box-aware 定位
            sb.Append("if(hasBox){");
            // Step 1: 计算每个物体的 boxScale，并将 box 中心映射到 SW×SH 帆布坐标
            sb.Append("var bsArr=[];");
            sb.Append("recs.forEach(function(r){");
            // Boxes are matched to parts by original index; a part without its own box uses the
            // first box.
            sb.Append("var bp=boxPrompts[r.si]||boxPrompts[0];");
            sb.Append("var bw=Math.max(1,Number(bp.x_max)-Number(bp.x_min));");
            sb.Append("var bh=Math.max(1,Number(bp.y_max)-Number(bp.y_min));");
            sb.Append("var cx=(Number(bp.x_min)+Number(bp.x_max))*0.5;");
            sb.Append("var cy=(Number(bp.y_min)+Number(bp.y_max))*0.5;");
            // The target span is the larger of the box's width and height in canvas units, at
            // least 0.08. Example: a 256x192 box on a 1024x768 image with SW 8 and SH 6 gives
            // max(2, 1.5) = 2, so a part with maxDim 0.5 gets boxScale 4.
            sb.Append("var tSpan=Math.max((bw/imgW)*SW,(bh/imgH)*SH,0.08);");
            sb.Append("r.boxScale=tSpan/r.maxDim;");
            // 左右：box 中心直接主导 (camera-X horizontal)
            sb.Append("r.tX=((cx/imgW)-0.5)*SW;");
            // 前后：Y 主导 (camera-Depth)；mzn 残差微调
            sb.Append("r.tZ=(0.5-(cy/imgH))*SH;");
            sb.Append("bsArr.push(r.boxScale);});");
            // Step 2: 中位数混合 meta.scale 和 boxScale，确保相对大小正确
            sb.Append("var medMeta=getMedian(recs.map(function(r){return r.msu;}),1);");
            sb.Append("var medBox=getMedian(bsArr,1);");
            sb.Append("var minMZ=Math.min.apply(null,mzVals);var maxMZ=Math.max.apply(null,mzVals);");
            sb.Append("var mzSpan=Math.max(1e-6,maxMZ-minMZ);");
            sb.Append("recs.forEach(function(r){");
            // Both ratios are taken relative to their medians and clamped to 0.65–1.45, then mixed
            // 45/55. Example: a metadata ratio of 2 clamps to 1.45 and a box ratio of 0.8 stays,
            // so blend = 0.6525 + 0.44 = 1.0925 and fs = boxScale * 1.0925.
            sb.Append("var nmr=clamp(r.msu/medMeta,0.65,1.45);");
            sb.Append("var nbr=clamp(r.boxScale/Math.max(1e-6,medBox),0.65,1.45);");
            sb.Append("var blend=nmr*0.45+nbr*0.55;");
            sb.Append("r.fs=Math.max(1e-4,r.boxScale*blend);");
            // tZ 残差微调 (±0.09)，完成前后布局
            sb.Append("var mzn=(r.tr[2]-minMZ)/mzSpan;");
            sb.Append("r.tZ+=(mzn-0.5)*0.18;");
            sb.Append("});");
            sb.Append("}else{");
            // Without boxes, metadata scale and the X/Z translation are used as they are.
            sb.Append("recs.forEach(function(r){r.fs=Math.max(1e-4,r.msu);r.tX=r.tr[0];r.tZ=r.tr[2];});");
            sb.Append("}");
            // 旋转 + 定位（Y 使用 base-height，非 center-height）
            sb.Append("var mergedRoot=new THREE.Group();");
            sb.Append("recs.forEach(function(r){");
            // Only the yaw is kept: the rotated forward vector is flattened onto the XZ plane.
            // When it points almost straight up or down, the part keeps identity rotation.
            sb.Append("var q=new THREE.Quaternion(r.rot[0],r.rot[1],r.rot[2],r.rot[3]).normalize();");
            sb.Append("var fw=new THREE.Vector3(0,0,1).applyQuaternion(q);fw.y=0;");
            sb.Append("if(fw.lengthSq()>1e-8){fw.normalize();var yaw=Math.atan2(fw.x,fw.z);r.scene.quaternion.setFromAxisAngle(new THREE.Vector3(0,1,0),yaw);}");
            sb.Append("r.scene.scale.setScalar(r.fs);");
            // The part is centred on its origin, so lifting it by half its scaled height puts its
            // base on y = 0; a yaw-only rotation does not change that height.
            sb.Append("var y=r.baseH*r.fs*0.5;r.bY=y;");
            sb.Append("r.scene.position.set(r.tX,y,r.tZ);");
            sb.Append("mergedRoot.add(r.scene);");
            sb.Append("});");
            // 重叠消解 + 收束
            sb.Append("if(hasBox&&recs.length>1){");
            sb.Append("var bA=new THREE.Box3();var bB=new THREE.Box3();");
            sb.Append("for(var it=0;it<12;it++){");
            sb.Append("var moved=false;");
            sb.Append("for(var i=0;i<recs.length;i++){for(var j=i+1;j<recs.length;j++){");
            sb.Append("var a=recs[i];var b=recs[j];bA.setFromObject(a.scene);bB.setFromObject(b.scene);");
            sb.Append("var oX=Math.min(bA.max.x,bB.max.x)-Math.max(bA.min.x,bB.min.x);");
            sb.Append("var oZ=Math.min(bA.max.z,bB.max.z)-Math.max(bA.min.z,bB.min.z);");
            sb.Append("if(oX<=0||oZ<=0)continue;");
            sb.Append("var dx=a.tX-b.tX;var dz=a.tZ-b.tZ;");
            // When two targets coincide, the direction comes from the current position difference
            // or, failing that, from the index difference, so the push never has zero length.
            sb.Append("if(Math.abs(dx)<1e-4&&Math.abs(dz)<1e-4){dx=(a.scene.position.x-b.scene.position.x)||(i-j);dz=(a.scene.position.z-b.scene.position.z)||(j-i);}");
            sb.Append("var len=Math.hypot(dx,dz)||1;var nx=dx/len;var nz=dz/len;");
            sb.Append("var push=Math.min(Math.max(Math.min(oX,oZ)*0.6,0.01),0.28);");
            sb.Append("a.scene.position.x+=nx*push;a.scene.position.z+=nz*push;");
            sb.Append("b.scene.position.x-=nx*push;b.scene.position.z-=nz*push;");
            sb.Append("moved=true;");
            sb.Append("}}");
            sb.Append("recs.forEach(function(r){");
            sb.Append("r.scene.position.x=r.tX+(r.scene.position.x-r.tX)*0.82;");
            sb.Append("r.scene.position.z=r.tZ+(r.scene.position.z-r.tZ)*0.82;");
            sb.Append("r.scene.position.y=r.bY;");
            sb.Append("});");
            sb.Append("if(!moved)break;");
            sb.Append("}}");
            // 归一化根节点并显示
            sb.Append("model=mergedRoot;");
            sb.Append("var bbox=new THREE.Box3().setFromObject(model);");
            sb.Append("var bc=bbox.getCenter(new THREE.Vector3());");
            sb.Append("var bs=bbox.getSize(new THREE.Vector3());");
            sb.Append("var md=Math.max(bs.x,bs.y,bs.z);");
            // The whole group is scaled so its largest side is 2 units and recentred on the
            // origin, matching what load_model does for a single file.
            sb.Append("model.scale.multiplyScalar(2/md);");
            sb.Append("model.position.sub(bc.multiplyScalar(2/md));");
            sb.Append("scene.add(model);");
            sb.Append("resetView();");
            sb.Append("document.getElementById('loading').style.display='none';");
            sb.Append("console.log('Multi-objects loaded:',recs.length,'parts');");
            // 导出合并后的 GLB 用于保存/OBJ 导出
            sb.Append("setTimeout(exportSceneToGlb,0);");
            sb.Append("}");
            // GLB export: 通过 getGlbExportStatus/getGlbChunk 读取结果
            sb.Append("var _glbBase64='';var _glbReady=false;var _glbError='';");
            sb.Append("function exportSceneToGlb(){");
            sb.Append("if(!model){_glbError='no model';console.warn('Export: no model');return;}");
            sb.Append("if(typeof THREE.GLTFExporter==='undefined'){_glbError='no exporter';console.warn('GLTFExporter not available');return;}");
            sb.Append("console.log('Exporting scene to GLB...');");
            sb.Append("try{var exporter=new THREE.GLTFExporter();");
            sb.Append("exporter.parse(model,function(result){");
            sb.Append("try{var bytes=new Uint8Array(result);");
            // Converts the bytes to a binary string in 8192-byte slices, which keeps the argument
            // count of each apply call bounded, and then base64-encodes it with btoa.
            sb.Append("var bin='';var BK=8192;for(var j=0;j<bytes.length;j+=BK)bin+=String.fromCharCode.apply(null,bytes.subarray(j,Math.min(j+BK,bytes.length)));");
            sb.Append("_glbBase64=btoa(bin);_glbReady=true;");
            sb.Append("console.log('GLB export ready:',_glbBase64.length,'chars');");
            sb.Append("}catch(e){_glbError='encode:'+e.message;console.error('GLB encode error:',e);}");
            sb.Append("},function(err){_glbError='parse:'+err;console.error('GLB parse error:',err);},{binary:true});");
            sb.Append("}catch(e){_glbError='init:'+e.message;console.error('GLB export init error:',e);}");
            sb.Append("}");
            sb.Append("function getGlbExportStatus(){return _glbReady?_glbBase64.length:(_glbError?-1:0);}");
            sb.Append("function getGlbExportError(){return _glbError;}");
            // Returns a substring of the base64 text so C# can fetch large results in pieces.
            sb.Append("function getGlbChunk(s,l){return _glbBase64.substr(s,l);}");
            // Only init runs at page load; load_model and load_multi_objects are called later from
            // C#.
            sb.Append("init();");
            sb.Append("</script></body></html>");
            return sb.ToString();
        }

        private void Browser_JavascriptMessageReceived(object sender, CefSharp.JavascriptMessageReceivedEventArgs e)
        {
        }

        private void StartGlbExportPolling()
        {
            // Set at once, before the first poll, so saves and drags are blocked during the whole
            // wait-and-fetch cycle.
            _isExporting = true;
            System.Diagnostics.Trace.WriteLine("GLB export: 开始轮询导出状态...");
            Task.Run(async () =>
            {
                try
                {
                    int totalLen = 0;
                    // 60 polls of 500 ms, about 30 s. This window starts right after
                    // load_multi_objects is called, so it also covers the time spent downloading
                    // the parts.
                    for (int i = 0; i < 60; i++) // 最多等待 30 秒
                    {
                        await Task.Delay(500);
                        // stop() sets browser to null, which ends the wait loop.
                        if (browser == null) break;
                        var statusResult = await browser.EvaluateScriptAsync("getGlbExportStatus()");
                        if (statusResult.Success && statusResult.Result != null)
                        {
                            int status = Convert.ToInt32(statusResult.Result);
                            if (status > 0)
                            {
                                totalLen = status;
                                break;
                            }
                            else if (status == -1)
                            {
                                // A recorded JS error, including the 'fallback' marker, ends the
                                // export with nothing written.
                                var errResult = await browser.EvaluateScriptAsync("getGlbExportError()");
                                string errMsg = errResult.Success ? errResult.Result?.ToString() : "unknown";
                                System.Diagnostics.Trace.WriteLine("GLB export JS error: " + errMsg);
                                _isExporting = false;
                                return;
                            }
                        }
                    }

                    if (totalLen <= 0)
                    {
                        System.Diagnostics.Trace.WriteLine("GLB export: 超时或无数据");
                        _isExporting = false;
                        return;
                    }

                    System.Diagnostics.Trace.WriteLine($"GLB export ready: {totalLen} chars base64, 开始拉取...");

                    // Example: 1,200,000 base64 chars are read as 500000, 500000 and 200000; a
                    // failed read abandons the whole export.
                    int chunkSize = 500000;
                    var sb = new System.Text.StringBuilder(totalLen);
                    for (int offset = 0; offset < totalLen; offset += chunkSize)
                    {
                        int len = Math.Min(chunkSize, totalLen - offset);
                        var chunkResult = await browser.EvaluateScriptAsync($"getGlbChunk({offset},{len})");
                        if (chunkResult.Success && chunkResult.Result != null)
                        {
                            sb.Append(chunkResult.Result.ToString());
                        }
                        else
                        {
                            System.Diagnostics.Trace.WriteLine($"GLB export: chunk read failed at offset {offset}");
                            _isExporting = false;
                            return;
                        }
                    }

                    byte[] bytes = Convert.FromBase64String(sb.ToString());
                    System.Diagnostics.Trace.WriteLine($"GLB export decoded: {bytes.Length} bytes");

                    string targetPath = null;
                    // The target path is chosen on the UI thread, where the other code reads and
                    // writes cur_model_file. An existing current file is overwritten with the
                    // assembled scene; otherwise a new cache file becomes the current model.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file))
                        {
                            targetPath = cur_model_file;
                        }
                        else
                        {
                            targetPath = model_cache_path + ComUtils.GenRandNumString(8) + ".glb";
                            cur_model_file = targetPath;
                        }
                    });

                    File.WriteAllBytes(targetPath, bytes);
                    System.Diagnostics.Trace.WriteLine($"GLB export saved: {targetPath} ({bytes.Length} bytes)");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("GLB export polling error: " + ex.Message);
                }
                finally
                {
                    // Runs on every exit path, including early returns and exceptions, so the flag
                    // is always cleared when the task ends.
                    _isExporting = false;
                }
            });
        }

        private void Browser_ConsoleMessage(object sender, CefSharp.ConsoleMessageEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine(e.Message);
        }

        private void Browser_FrameLoadEnd(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
            // History mode ends once a page load completes.
            isLoadHistory = false;
            // 多物体模型：发送组装数据
            if (!string.IsNullOrEmpty(multiObjectsJson))
            {
                string fallbackArg = ThreeJsHelper.GetModelFallbackArgument(cur_model_file, cur_model_url);
                System.Diagnostics.Trace.WriteLine("加载多物体组装场景");
                // The assembly JSON is inserted directly as a JavaScript object literal, followed
                // by the fallback argument that the helper builds from the local file and URL.
                browser.ExecuteScriptAsync("load_multi_objects(" + multiObjectsJson + "," + fallbackArg + ")");
                // Polling starts as soon as the script is sent; the JS export runs only after all
                // parts have loaded.
                StartGlbExportPolling();
            }
            else
            {
                // Without assembly data the helper loads the single model from the local file or
                // URL; a false result only means there was nothing to load.
                if (!ThreeJsHelper.TryLoadModel(browser, cur_model_file, cur_model_url, true))
                {
                    System.Diagnostics.Trace.WriteLine("没有可加载的 MultiObjects 模型");
                }
            }
        }

        #endregion

        #region 保存和拖放

        private void Img_SaveModel_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void Img_SaveModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remembers which image was pressed so createFileDrag can use it as the drag source
            // once the 300 ms timer fires.
            curImgThumb = sender as Image;
            dragTimer.Start();
        }

        public void saveModel()
        {
            // Saving is refused while an export is running, because the export may still be
            // rewriting cur_model_file.
            if (_isExporting)
            {
                MessageBoxUtils.UCInfo(L("ThreeD_Multi_ExportingWait", "模型正在导出，请稍候..."), this);
                return;
            }

            if (string.IsNullOrEmpty(cur_model_url) && string.IsNullOrEmpty(cur_model_file))
            {
                MessageBoxUtils.UCError(L("ThreeD_Multi_NeedGenFirst", "请先生成模型"), this);
                return;
            }

            MessageBoxUtils.Pick(
                AIDesktopTools.Utils.LanguageManager.GetString("ThreeD_Export_PickFormat"),
                new[]
                {
                    new MessageBoxUtils.PickOption
                    {
                        Icon = "🌐",
                        Label = "GLB",
                        Subtitle = AIDesktopTools.Utils.LanguageManager.GetString("ThreeD_Export_GlbDesc"),
                    },
                    new MessageBoxUtils.PickOption
                    {
                        Icon = "🦏",
                        Label = "OBJ + " + AIDesktopTools.Utils.LanguageManager.GetString("ThreeD_Export_Materials"),
                        Subtitle = AIDesktopTools.Utils.LanguageManager.GetString("ThreeD_Export_ObjDesc"),
                    },
                },
                idx =>
                {
                    // Index 0 saves the GLB and index 1 the OBJ bundle; any other index does
                    // nothing.
                    if (idx == 0) saveAsGlb();
                    else if (idx == 1) saveAsObj();
                }
            );
        }

        private void saveAsGlb()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Default name from the current local time, for example model_20240101_120000.glb
                // in this pattern.
                string defaultFileName = $"model_{DateTime.Now:yyyyMMdd_HHmmss}.glb";

                FileUtils.SaveFileSelect((bool IsSelected, string selected_file) =>
                {
                    if (IsSelected)
                    {
                        try
                        {
                            // An existing local file is copied (overwriting the target). Otherwise
                            // the URL is downloaded straight to the chosen path, which then
                            // becomes the current model file. If the local path is set but missing
                            // and there is no URL, neither branch runs and no message is shown.
                            if (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file))
                            {
                                File.Copy(cur_model_file, selected_file, true);
                                MessageBoxUtils.UCSuccess(L("ThreeD_Multi_SaveSuccess", "保存成功: ") + selected_file, this);
                            }
                            else if (!string.IsNullOrEmpty(cur_model_url))
                            {
                                MessageBoxUtils.UCInfo(L("ThreeD_Multi_Downloading", "正在下载模型..."), this);
                                multiObjectsAPI.downloadModel(cur_model_url, selected_file, (resp) =>
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (!resp.IsError(null))
                                        {
                                            cur_model_file = selected_file;
                                            MessageBoxUtils.UCSuccess(L("ThreeD_Multi_SaveSuccess", "保存成功: ") + selected_file, this);
                                        }
                                        else
                                        {
                                            MessageBoxUtils.UCError(L("ThreeD_Multi_DownloadFailed", "下载失败: ") + resp.GetErrorInfo(), this);
                                        }
                                    });
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBoxUtils.UCError(L("ThreeD_Multi_SaveFailed", "保存失败: ") + ex.Message, this);
                        }
                    }
                }, "*.glb|*.glb", defaultFileName);
            });
        }

        private void saveAsObj()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                string defaultFileName = $"model_{DateTime.Now:yyyyMMdd_HHmmss}.obj";

                // The callback is async. Exceptions thrown after the await are caught by its own
                // try, and messages go back through the dispatcher.
                FileUtils.SaveFileSelect(async (bool IsSelected, string selected_file) =>
                {
                    if (!IsSelected) return;

                    try
                    {
                        // The OBJ bundle is built from whatever scene the browser currently shows,
                        // including an assembled multi-part scene.
                        bool ok = await ModelExportHelper.ExportObjBundleAsync(browser, selected_file);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (ok)
                            {
                                string dir = Path.GetDirectoryName(selected_file);
                                MessageBoxUtils.UCSuccess(string.Format(
                                    AIDesktopTools.Utils.LanguageManager.GetString("ThreeD_Export_ObjSuccess"), dir), this);
                            }
                            else
                            {
                                MessageBoxUtils.UCError(AIDesktopTools.Utils.LanguageManager.GetString("ThreeD_Export_ObjFailed"), this);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBoxUtils.UCError(
                                AIDesktopTools.Utils.LanguageManager.GetString("ThreeD_Export_ObjFailed") + ": " + ex.Message, this);
                        });
                    }
                }, "*.obj|*.obj", defaultFileName);
            });
        }

        private void Img_SaveModel_Drop(object sender, DragEventArgs e)
        {
            string[] saveDragFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (saveDragFiles != null && saveDragFiles.Length > 0)
            {
                // Only the first dropped path is used, and it is treated as a folder: the model is
                // copied into it under its own file name, overwriting any file with that name.
                string filePath = saveDragFiles[0];
                try
                {
                    if (!File.Exists(cur_model_file))
                    {
                        MessageBoxUtils.UCError(L("ThreeD_Multi_FileNotExist", "模型文件不存在"), this);
                        return;
                    }
                    string f = Path.Combine(filePath, Path.GetFileName(cur_model_file));
                    File.Copy(cur_model_file, f, true);
                    MessageBoxUtils.UCSuccess(L("ThreeD_Multi_SavedTo", "已保存至：") + f, this);
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(ex.Message, this);
                }
            }
        }

        private void saveToHistory(string modelPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
                {
                    string modelFileName = Path.GetFileNameWithoutExtension(modelPath);
                    // The preview is saved next to the model in the cache folder, under the
                    // model's file name with a .png extension.
                    string imagePath = model_cache_path + modelFileName + ".png";

                    try
                    {
                        using (var img = System.Drawing.Image.FromFile(selected_upfile))
                        {
                            img.Save(imagePath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        System.Diagnostics.Trace.WriteLine($"输入图片已保存: {imagePath}");
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"保存输入图片失败: {ex.Message}");
                        try
                        {
                            // If decoding fails, the raw bytes are copied under the .png name; a
                            // failure here is ignored.
                            File.Copy(selected_upfile, imagePath, true);
                        }
                        catch { }
                    }
                }

                if (threeDModel.C_TDM_GenHistory != null)
                {
                    SysUtils.RunOnMain(() =>
                    {
                        // The history list is re-initialised on the UI thread so it picks up the
                        // new model.
                        threeDModel.C_TDM_GenHistory.doInit(threeDModel);
                    });
                }

                System.Diagnostics.Trace.WriteLine($"模型已保存到生成历史: {modelPath}");
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine($"保存到生成历史失败: {e.Message}");
            }
        }

        #endregion

        #region UI状态管理

        private void updateParentBtn()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Re-enables the parent's generate button on the UI thread.
                threeDModel.updateBtn_GenModel(true);
            });
        }

        private void toggleGeningView(bool isShowGeningView)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (isShowGeningView)
                {
                    G_GeningModel.Visibility = Visibility.Visible;
                    G_Processing.Visibility = Visibility.Visible;
                    TB_GenWaiting.Visibility = Visibility.Hidden;
                }
                else
                {
                    G_GeningModel.Visibility = Visibility.Hidden;
                    G_Processing.Visibility = Visibility.Hidden;
                    // Hiding the generating view also stops the simulated progress bar.
                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }
                }
            });
        }

        private void showModel(bool isShow)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (isShow)
                {
                    G_ModelResult.Visibility = Visibility.Visible;
                    TB_GenWaiting.Visibility = Visibility.Hidden;
                }
                else
                {
                    G_ModelResult.Visibility = Visibility.Hidden;
                    TB_GenWaiting.Visibility = Visibility.Visible;
                }

                // The status text and progress bar follow isGening, not the isShow argument, which
                // is why doGenModel sets isGening before calling this.
                if (!isGening)
                {
                    TB_GenWaiting.Text = L("ThreeD_Multi_WaitGen", "等待生成");
                    PB_Status.Visibility = Visibility.Hidden;
                    G_GenStatus_Panel.Margin = new Thickness(5);
                    G_Processing.Visibility = Visibility.Hidden;
                }
                else
                {
                    TB_GenWaiting.Text = L("ThreeD_Multi_Generating", "正在生成...");
                    PB_Status.Visibility = Visibility.Visible;
                    G_GenStatus_Panel.Margin = new Thickness(5, 0, 5, 5);
                    G_Processing.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Tab激活时调用
        /// </summary>
        public void active()
        {
            // Restarts the viewer's render loop when the tab becomes visible again.
            resumeRendering();
        }

        /// <summary>
        /// Tab停用时调用
        /// </summary>
        public void deactive()
        {
            // A drag timer still pending from a press is cancelled, so no drag starts after the
            // tab is left.
            dragTimer?.Stop();
            pauseRendering();
        }

        /// <summary>
        /// 暂停3D渲染循环，防止后台/被挡住时GPU持续刷帧导致窗口闪动
        /// </summary>
        public void pauseRendering()
        {
            ThreeJsHelper.PauseBrowserRendering(browser);
        }

        /// <summary>
        /// 恢复3D渲染
        /// </summary>
        public void resumeRendering()
        {
            ThreeJsHelper.ResumeBrowserRendering(browser);
        }

        /// <summary>
        /// 停止并释放资源
        /// </summary>
        public void stop()
        {
            // Shutdown order: clear the loop and export flags, stop both timers, empty the queue,
            // then interrupt the polling thread so it leaves its sleep at once instead of waiting
            // up to 3 s.
            taskQueryThreadWorking = false;
            _isExporting = false;
            progressTimer?.Stop();
            dragTimer?.Stop();
            string drop;
            while (task_query_queue.TryDequeue(out drop)) { }

            if (taskQueryThread != null)
            {
                taskQueryThread.Interrupt();
            }

            // The browser is disposed, removed and set to null; a later loadModel builds a fresh
            // one, and a running export poll stops at its null check.
            if (browser != null)
            {
                ThreeJsHelper.DisposeBrowser(browser);
                LoaderBrowser.Children.Clear();
                browser = null;
            }
        }

        #endregion

        #region 进度条

        private void startProgressTimer()
        {
            if (progressTimer == null)
            {
                // The Tick handler is attached only when the timer is created, so repeated starts
                // never stack handlers.
                progressTimer = new System.Windows.Threading.DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromSeconds(1);
                progressTimer.Tick += (ss, ee) =>
                {
                    double totalElapsed = (DateTime.Now - genStartTime).TotalSeconds;
                    // A second 1800 s limit, counted from genStartTime. It also bumps the epoch so
                    // late query replies are ignored, and resets the UI with a message.
                    if (totalElapsed > GEN_TIMEOUT_SECONDS)
                    {
                        System.Diagnostics.Trace.WriteLine("TDM_MultiObjects: 检测到超时");
                        pollEpoch++;
                        isTaskWorking = false;
                        ResetGenState(L("ThreeD_Multi_Timeout", "任务超时，已自动取消"));
                        return;
                    }

                    double pro;
                    double threshold = simPercentBase * 0.8;

                    // Linear up to 80% over 384 s, then an exponential approach toward 95%.
                    // Example: 192 s gives 40; 504 s gives 80 + 15 * (1 - e^-1) ≈ 89.48, which
                    // rounds to 89.
                    if (totalElapsed < threshold)
                    {
                        pro = (totalElapsed / threshold) * 80;
                    }
                    else
                    {
                        double extraTime = totalElapsed - threshold;
                        pro = 80 + 15 * (1 - Math.Exp(-extraTime / 120));
                    }

                    // Capped at 95, so only a real completion shows 100.
                    pro = Math.Min(Math.Round(pro), 95);
                    SysUtils.RunOnMain(() =>
                    {
                        PB_Status.Progress = pro;
                    });
                };
            }

            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }

            // The clock restarts on every call, so a new task always starts the curve at 0.
            genStartTime = DateTime.Now;
            G_Processing.Visibility = Visibility.Visible;
            progress = 0;
            progressTimer.Start();
        }

        private void ResetGenState(string message = "")
        {
            string drop;
            // The queue is drained at once on the calling thread; the UI work is marshalled to the
            // main thread.
            while (task_query_queue.TryDequeue(out drop)) { }
            SysUtils.RunOnMain(() =>
            {
                try
                {
                    isGening = false;
                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }
                    progress = 0;
                    PB_Status.Progress = 0;
                    G_Processing.Visibility = Visibility.Hidden;
                    threeDModel?.updateBtn_GenModel(true);

                    if (!string.IsNullOrEmpty(message))
                    {
                        // The message box has no owner control, unlike the other errors in this
                        // class.
                        MessageBoxUtils.Info(message, null);
                    }

                    System.Diagnostics.Trace.WriteLine("TDM_MultiObjects: 生成状态已重置");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("TDM_MultiObjects: 重置生成状态时出错: " + ex.Message);
                }
            });
        }

        private void finishProgress()
        {
            // Same finishing sequence as the succeeded branch of the polling thread: 100% at once,
            // then the bar is hidden and isGening cleared 500 ms later.
            progressTimer?.Stop();
            PB_Status.Progress = 100;
            SysUtils.delayRun(500, () =>
            {
                PB_Status.Visibility = Visibility.Hidden;
                isGening = false;
            });
            updateLogs(L("ThreeD_Multi_GenDone", "模型生成完成，正在下载..."));
        }

        #endregion
    }
}
