/*
 * Turns an uploaded image into a 3D body model through a remote SAM-body task service and shows
 * the result in an embedded Chromium page that renders it with three.js. doInit must run first: it
 * creates the API client and the cache folder, queues the sample model for display, and starts a
 * background thread that polls task ids taken from a concurrent queue. doGenModel preprocesses the
 * image, submits it, and puts the returned task id into that queue. The poll thread, the submit
 * callback and the progress timer share isTaskWorking, pollEpoch, dateTimeStart and the queue, and
 * raising pollEpoch makes any older in-flight poll callback do nothing. A succeeded task is
 * downloaded into the cache, recorded in history and shown through reloadModel, whose page load
 * ends in Browser_FrameLoadEnd handing the file or URL to ThreeJsHelper.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;

namespace AIDesktopTools.Modules.Components
{
    public partial class TDM_FalSamBody : UserControl, INotifyPropertyChanged
    {
        // 属性更改事件
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given property name, so bindings that use this control
        /// as their source can refresh.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public TDM_FalSamBody()
        {
            InitializeComponent();
            // The control is its own binding source, so XAML bindings resolve against its public
            // members.
            DataContext = this;
        }

        /// <summary>
        /// Set to true by doGenModel and cleared when submission fails, when a task fails, on the
        /// delayed hide after success, and in ResetGenState; showModel reads it to choose between
        /// the waiting and the generating status texts.
        /// </summary>
        public bool isGening = false; // 是否正在生成模型
        /// <summary>
        /// Written by reloadModel and cleared again in Browser_FrameLoadEnd once the reloaded page
        /// has finished loading.
        /// </summary>
        private bool isLoadHistory = false;  // 是否正在加载历史模型
        /// <summary>
        /// Number of one-second progress timer ticks since startProgressTimer, turned into a
        /// percentage against simPercentBase.
        /// </summary>
        private int progress = 0; // 当前进度
        private DispatcherTimer? progressTimer; // 进度条计时器
        private DispatcherTimer? dragTimer; // 鼠标拖动计时器
        private Image? curImgThumb; // 当前缩略图控件
        /// <summary>
        /// Set only by doInit; UserControl_Loaded, reloadModel, saveToHistory and updateParentBtn
        /// use it directly, so doInit has to run before any of them.
        /// </summary>
        private ThreeDModel? threeDModel; // 父窗体（ThreeDModel）实例
        private FalSamBodyAPI? falSamBodyAPI; // SAM-body API 实例
        private ChromiumWebBrowser? browser; // 三维模型浏览器控件
        private bool isFirstInit = true; // 是否第一次初始化
        private string thumb_file = "";  // 缩略图文件
        private string selected_upfile = "";  // 上传图片文件 本地路径
        private string cur_model_file = ""; // 当前制作完成的模型文件 本地路径
        private string cur_model_url = "";   // 当前制作完成的模型文件 URL
        private int progress_max = 100;  // 进度条最大值
        /// <summary>
        /// Number of progress ticks that would equal 100 percent; with one tick per second, 90
        /// ticks give 90 / 180 = 50 percent.
        /// </summary>
        private int simPercentBase = 180; // 默认180秒

        // 请求排队及线程
        private ConcurrentQueue<string> task_query_queue = new ConcurrentQueue<string>(); // 任务查询队列
        /// <summary>
        /// Runs the polling loop that doInit starts; stop() interrupts it.
        /// </summary>
        private Thread? taskQueryThread; // 任务查询轮询线程
        /// <summary>
        /// Loop condition of the poll thread; stop() sets it to false so the loop ends after its
        /// current sleep.
        /// </summary>
        private bool taskQueryThreadWoring = false; // 任务查询轮询线程是否工作中
        /// <summary>
        /// True while a query is in flight or a result is downloading; the loop dequeues only while
        /// it is false, so at most one query is outstanding at any moment.
        /// </summary>
        private volatile bool isTaskWorking = false; // 是否有任务正在处理
        /// <summary>
        /// Each query copies this value before it starts; the submit callback, the poll timeout and
        /// the progress timeout raise it so that a callback from an earlier query returns without
        /// acting.
        /// </summary>
        private volatile int pollEpoch = 0; // 轮询代次，递增以失效旧回调
        /// <summary>
        /// Measured from dateTimeStart, which is reset on submit, whenever a different task id is
        /// dequeued, and again just before a finished model is downloaded.
        /// </summary>
        private const int MAX_POLL_SECONDS = 600; // 轮询兜底超时（10 分钟）
        /// <summary>
        /// Written both by the poll thread and by the submit callback.
        /// </summary>
        private DateTime dateTimeStart; // 请求开始时间
        /// <summary>
        /// Set by startProgressTimer; the progress tick compares it against GEN_TIMEOUT_SECONDS, so
        /// this 300-second UI timeout normally fires before the 600-second polling one.
        /// </summary>
        private DateTime genStartTime; // 开始新进度计时时间
        private const int GEN_TIMEOUT_SECONDS = 300; // 5分钟超时

        // 缓存根目录
        private string model_cache_path = Environment.CurrentDirectory + @"\modelcache\sambody\";
        /// <summary>
        /// Filled by loadDefaultModel with the first sample file found; stays empty when none
        /// exists.
        /// </summary>
        private string default_model_path = ""; // 启动后默认加载的示例模型文件路径（本地）

        // 全屏状态
        private bool isFullScreenMode = false;

        /// <summary>
        /// 初始化组件并绑定数据上下文
        /// </summary>
        /// <param name="threeDModel">父窗体 ThreeDModel 实例</param>
        public void doInit(ThreeDModel threeDModel)
        {
            // Only the first call does anything; later calls return at once and keep the first
            // parent instance, including calls after stop().
            if (!isFirstInit) { return; }
            this.threeDModel = threeDModel;
            // doGenModel also creates a client if this one is still null.
            this.falSamBodyAPI = new FalSamBodyAPI();

            // CefSharpUtils.Init is called again in reloadModel and loadModel before the browser
            // is used.
            CefSharpUtils.Init(this);
            // The folder must exist before preprocessImage, the model download and saveToHistory
            // write files into it.
            if (!Directory.Exists(model_cache_path))
            {
                Directory.CreateDirectory(model_cache_path);
            }

            // Initial prompt shown before any generation starts.
            TB_GenWaiting.Text = LanguageManager.GetString("TDM_UploadAndRun");

            // 启动时加载默认示例模型
            loadDefaultModel();

            // 拖动模型文件定时器
            dragTimer = new DispatcherTimer();
            // The handler stops the timer before starting the drag, so each mouse-down produces at
            // most one drag attempt.
            dragTimer.Tick += (ss, ee) =>
            {
                dragTimer.Stop();
                createFileDrag();
            };
            // A drag of the current model file begins 300 ms after the left mouse button goes down
            // on the save image.
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);

            // 启动任务查询轮询
            taskQueryThread = new Thread(() =>
            {
                // Any exception ends the thread with a trace line; this includes the
                // ThreadInterruptedException that Thread.Interrupt from stop() raises while the
                // loop sleeps.
                try
                {
                    taskQueryThreadWoring = true;
                    isTaskWorking = false;
                    dateTimeStart = DateTime.Now;
                    // The id polled most recently; comparing it with the next dequeued id
                    // separates a new task from one that was put back in the queue.
                    string task_id = "";

                    while (taskQueryThreadWoring)
                    {
                        // 轮询兜底超时检查
                        if ((isTaskWorking || task_query_queue.Count > 0) &&
                            (DateTime.Now - dateTimeStart).TotalSeconds > MAX_POLL_SECONDS)
                        {
                            // Timeout branch: runs once a task is in flight or queued and more
                            // than 600 seconds have passed since dateTimeStart; it drops the
                            // queue, invalidates the in-flight callback and restores the idle UI
                            // with an error message.
                            isTaskWorking = false;
                            pollEpoch++; // 使可能仍在飞行中的回调失效
                            string _d;
                            // Drains the queue by dequeuing until it is empty.
                            while (task_query_queue.TryDequeue(out _d)) { } // 清空队列
                            // Cleared so that the next id dequeued counts as new and restarts the
                            // clock.
                            task_id = "";
                            // Control updates are marshalled to the UI thread because this code
                            // runs on the poll thread.
                            SysUtils.RunOnMain(() =>
                            {
                                toggleGeningView(false);
                                updateParentBtn();
                                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_Timeout"), this);
                            });
                        }
                        else if (isTaskWorking == false && task_query_queue.Count > 0)
                        {
                            // Claimed before dequeuing, so the following loop pass cannot start a
                            // second query.
                            isTaskWorking = true;
                            string task_id_new;
                            // Dequeue can still fail if another thread drained the queue after the
                            // Count check, for example the submit callback; the lock is then
                            // released.
                            if (!task_query_queue.TryDequeue(out task_id_new))
                            {
                                isTaskWorking = false;
                            }
                            else if (string.IsNullOrEmpty(task_id_new))
                            {
                                // An empty id is discarded and no query is sent.
                                isTaskWorking = false;
                            }
                            else
                            {
                                // A re-queued id keeps its original start time, so the 600-second
                                // limit covers the whole task rather than a single poll.
                                if (!task_id.Equals(task_id_new))
                                {
                                    dateTimeStart = DateTime.Now;
                                }
                                task_id = task_id_new;
                                // Captured per query and compared when the callback returns.
                                int epoch = pollEpoch;

                                // The callback moves control updates through RunOnMain, and every
                                // branch except success releases isTaskWorking itself.
                                falSamBodyAPI.query(task_id, (ResponseData resp) =>
                                {
                                    // A newer submission or a timeout has raised pollEpoch since
                                    // this query was sent, so its result is ignored.
                                    if (epoch != pollEpoch) { return; } // 来源回调已失效
                                    if (!resp.IsError())
                                    {
                                        // Branches on the status string: pending or processing,
                                        // succeeded, failed, and anything else.
                                        string status = resp.GetString("status");
                                        Trace.WriteLine("FalSamBody 任务状态: " + status);

                                        if (status.Equals("pending") || status.Equals("processing"))
                                        {
                                            // 任务等待中或处理中
                                            int wait_seconds = (int)(DateTime.Now - dateTimeStart).TotalSeconds;
                                            // A queue_position of 0 or less produces an empty
                                            // queue text; for example, 3 is formatted into the
                                            // localized queue string.
                                            int queue_pos = resp.GetInt("queue_position");

                                            // The localized queue text and the localized status
                                            // word are both placed into the waiting message below.
                                            string queueInfo = queue_pos > 0 ? string.Format(LanguageManager.GetString("SamBody_QueuePos"), queue_pos) : "";
                                            string statusText = status.Equals("pending") ? LanguageManager.GetString("SamBody_StatusPending") : LanguageManager.GetString("SamBody_StatusProcessing");

                                            SysUtils.RunOnMain(() =>
                                            {
                                                // Shows the status, the seconds since dateTimeStart
                                                // and the queue text, followed by a time estimate.
                                                updateLogs(string.Format(LanguageManager.GetString("SamBody_WaitingMsg"), statusText, wait_seconds, queueInfo) + "\n\n" + LanguageManager.GetString("SamBody_TimeEstimate"));
                                            });
                                            // The id goes back into the queue before the lock is
                                            // released, so the loop never sees the lock free while
                                            // the id is missing from the queue.
                                            task_query_queue.Enqueue(task_id);
                                            isTaskWorking = false;
                                        }
                                        else if (status.Equals("succeeded"))
                                        {
                                            // 任务成功，获取 GLB 模型 URL
                                            string glb_url = resp.GetString("glb_url");
                                            // Stored before the download, so saving and
                                            // full-screen viewing can already use the URL.
                                            cur_model_url = glb_url;

                                            // 生成随机文件名并保存到缓存目录
                                            string filename_random = ComUtils.GenRandNumString(8);
                                            // The file gets an 8-character name from
                                            // ComUtils.GenRandNumString plus the .glb extension,
                                            // inside the cache folder.
                                            string save_path = model_cache_path + filename_random + ".glb";

                                            SysUtils.RunOnMain(() =>
                                            {
                                                // Stopping the progress timer keeps its tick from
                                                // overwriting the 100 percent value or raising the
                                                // progress timeout.
                                                progressTimer?.Stop();
                                                PB_Status.Progress = 100;
                                                // The bar stays visible at 100 for 500 ms before it
                                                // is hidden and isGening is cleared.
                                                SysUtils.delayRun(500, () =>
                                                {
                                                    PB_Status.Visibility = Visibility.Hidden;
                                                    isGening = false;
                                                });
                                                updateLogs(LanguageManager.GetString("SamBody_GenDone"));
                                            });

                                            // 重置任务处理时长计时器
                                            dateTimeStart = DateTime.Now;
                                            // 下载模型文件
                                            falSamBodyAPI.downloadModel(glb_url, save_path, (ResponseData downloadResp) =>
                                            {
                                                // isTaskWorking stayed true for the whole download,
                                                // so no other query started and the poll timeout
                                                // still applied, counted from the reset just before
                                                // the download.
                                                isTaskWorking = false; // 在 UI 更新前释放任务锁，避免轮询线程阻塞
                                                SysUtils.RunOnMain(() =>
                                                {
                                                    // Runs whether or not the download succeeded: the
                                                    // parent button is restored and the generating view
                                                    // is hidden.
                                                    updateParentBtn();
                                                    toggleGeningView(false);
                                                    if (!downloadResp.IsError())
                                                    {
                                                        // Only a successful download points cur_model_file
                                                        // at the cached file and adds it to history.
                                                        cur_model_file = save_path;
                                                        updateLogs(LanguageManager.GetString("SamBody_DownloadDone"));
                                                        saveToHistory(save_path);
                                                        reloadModel();
                                                    }
                                                    else
                                                    {
                                                        // On a failed download, cur_model_file is still the
                                                        // empty value doGenModel set, so the viewer has only
                                                        // cur_model_url to load from.
                                                        updateLogs(LanguageManager.GetString("SamBody_Loading"));
                                                        reloadModel();
                                                    }
                                                });
                                            });
                                        }
                                        else if (status.Equals("failed"))
                                        {
                                            // A failed task is not put back in the queue, so
                                            // polling for it ends here.
                                            isTaskWorking = false;
                                            isGening = false;
                                            // An empty error falls back to the localized
                                            // unknown-error text.
                                            string error = resp.GetString("error");
                                            SysUtils.RunOnMain(() =>
                                            {
                                                toggleGeningView(false);
                                                updateParentBtn();
                                                MessageBoxUtils.UCError(LanguageManager.GetString("SamBody_GenFailed") + (string.IsNullOrEmpty(error) ? LanguageManager.GetString("SamBody_UnknownError") : error), this);
                                            });
                                        }
                                        else
                                        {
                                            // 其他状态，重新入队继续轮询
                                            task_query_queue.Enqueue(task_id);
                                            // Any other status is put back in the queue and polled
                                            // again until the 600-second timeout.
                                            isTaskWorking = false;
                                        }
                                    }
                                    else
                                    {
                                        // 网络/服务器异常，重新入队继续轮询
                                        task_query_queue.Enqueue(task_id);
                                        // A failed query, such as a network or server error, is
                                        // retried on a later loop pass until the timeout.
                                        isTaskWorking = false;
                                    }
                                });
                            }
                        }

                        // Sleeps 1 s while a query is outstanding and 3 s when idle; when
                        // responses are quick, a task in progress is therefore polled about once
                        // per second.
                        Thread.Sleep(isTaskWorking ? 1000 : 3000);
                    }

                    // Reached only when stop() has cleared the loop flag.
                    taskQueryThreadWoring = false;
                    Trace.WriteLine("FalSamBody查询线程已结束...");
                }
                catch (Exception e)
                {
                    Trace.WriteLine("FalSamBody查询线程异常：" + e.Message);
                }
            });
            // The thread starts before isFirstInit is cleared, and isFirstInit is never set back
            // to true.
            taskQueryThread.Start();

            isFirstInit = false;
        }

        // 更新日志内容
        private void updateLogs(string logs)
        {
            // An empty string clears the box without adding a newline; otherwise "|" becomes a
            // line break and a newline is appended, so "a|b" becomes "a\nb\n".
            if (logs.Length > 0)
            {
                logs = logs.Replace("|", "\n");
                logs += "\n";
            }
            // Invoke is synchronous and accepts calls from the UI thread as well as from worker
            // threads.
            Application.Current.Dispatcher.Invoke(() =>
            {
                TB_Logs.Text = logs;
                TB_Logs.ScrollToEnd();
            });
        }

        // 窗口加载完成事件
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Matches the panel width to the parent's width at the moment the control loads.
            SP_Panel.Width = threeDModel.ActualWidth;
        }

        // 使用拖放事件开启打开窗口的拖放操作
        private void createFileDrag()
        {
            // Only a local file can be dragged out; a result that exists only as a URL is not
            // dragged.
            if (File.Exists(cur_model_file))
            {
                System.Windows.DataObject data = new System.Windows.DataObject(DataFormats.FileDrop, new string[] { cur_model_file });
                // The drag source is the image stored by the mouse-down handler; DoDragDrop
                // returns when the drag operation ends.
                DragDrop.DoDragDrop(curImgThumb, data, DragDropEffects.Copy);
            }
        }

        private void Model_DragEnter(object sender, DragEventArgs e)
        {
            // Offers a copy effect only for file drops and marks the event handled.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void Btn_ResetView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // resetView is defined in the viewer page and returns early when no model is loaded;
            // nothing happens while the browser is null.
            browser?.ExecuteScriptAsync("resetView()");
        }

        private void Btn_FullScreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // isFullScreenMode is set by the window's opened event, not directly by
            // enterFullScreen.
            if (!isFullScreenMode)
            {
                enterFullScreen();
            }
            else
            {
                exitFullScreen();
            }
        }

        // 进入全屏模式
        private void enterFullScreen()
        {
            // Needs either a URL or a local file that exists; otherwise an error is shown and no
            // window opens.
            if (string.IsNullOrEmpty(cur_model_url) && (string.IsNullOrEmpty(cur_model_file) || !File.Exists(cur_model_file)))
            {
                MessageBoxUtils.UCError("请先生成模型后再全屏查看", this);
                return;
            }

            // 优先使用本地模型文件，确保文件名能正确传递后缀
            string? modelFilePath = !string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file) ? cur_model_file : null;
            // A local file is preferred; the URL is passed only when no usable file exists, so at
            // most one of the two is non-null.
            string? modelUrl = modelFilePath == null && !string.IsNullOrEmpty(cur_model_url) ? cur_model_url : null;
            string viewerHtml = GetModelViewerHtml();

            // 通过静态事件同步全屏状态
            ThreeDModelFullWindow.OnFullScreenOpened += OnFullScreenOpened;
            // Subscribes to static events of the full-screen window; OnFullScreenClosed removes
            // both subscriptions.
            ThreeDModelFullWindow.OnFullScreenClosed += OnFullScreenClosed;
            // Passes the owner window, the same viewer HTML used here, and the chosen URL or file
            // path.
            ThreeDModelFullWindow.ShowModel(Window.GetWindow(this), viewerHtml, modelUrl, modelFilePath);
        }

        // 退出全屏模式
        private void exitFullScreen()
        {
            // Only resets the local state, swaps the icon and unsubscribes; it does not close the
            // full-screen window.
            OnFullScreenClosed();
        }

        // 全屏开启事件
        private void OnFullScreenOpened()
        {
            isFullScreenMode = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Swaps the button icon to the full_screen2 resource while in full-screen mode.
                Img_FullScreen.Source = (System.Windows.Media.ImageSource)FindResource("full_screen2");
            });
        }

        // 全屏关闭事件
        private void OnFullScreenClosed()
        {
            isFullScreenMode = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Img_FullScreen.Source = (System.Windows.Media.ImageSource)FindResource("full_screen");
            });
            // Both handlers are removed here, so the next enterFullScreen subscribes again.
            ThreeDModelFullWindow.OnFullScreenOpened -= OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed -= OnFullScreenClosed;
        }

        // 预处理图片：缩放太大的图片、转换格式为JPEG
        private string preprocessImage(string imagePath)
        {
            // Returns the path of a new JPEG in the cache folder when the image was resized or
            // converted; otherwise, or on any exception, it returns the original path, so the
            // upload goes ahead with the unprocessed file.
            try
            {
                using (var image = System.Drawing.Image.FromFile(imagePath))
                {
                    int width = image.Width;
                    int height = image.Height;

                    // 如果图片太大，缩放到更合理的尺寸（最大1024）
                    if (width > 1024 || height > 1024)
                    {
                        // Uses the smaller ratio so both sides fit within 1024 while the aspect
                        // ratio is kept; 4000x3000 gives min(0.256, 0.341) = 0.256, which yields
                        // 1024x768, and the int casts truncate any fraction.
                        double scale = Math.Min(1024.0 / width, 1024.0 / height);
                        int newWidth = (int)(width * scale);
                        int newHeight = (int)(height * scale);

                        Trace.WriteLine($"图片缩放: {width}x{height} -> {newWidth}x{newHeight}");

                        using (var resized = new System.Drawing.Bitmap(newWidth, newHeight))
                        {
                            using (var graphics = System.Drawing.Graphics.FromImage(resized))
                            {
                                // Applies the high-quality interpolation, smoothing and
                                // pixel-offset settings before the image is drawn at the new size.
                                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                graphics.DrawImage(image, 0, 0, newWidth, newHeight);
                            }

                            // 保存为JPEG格式
                            string processedPath = Path.Combine(model_cache_path, "temp_upload_" + DateTime.Now.Ticks + ".jpg");
                            // First throws when no JPEG encoder exists; the outer catch then
                            // returns the original path.
                            var jpegCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                                .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                            var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                            // Sets JPEG quality to 90 on a 0–100 scale.
                            encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                            resized.Save(processedPath, jpegCodec, encoderParams);

                            // Returning from inside the using blocks disposes the resized bitmap
                            // and the source image.
                            return processedPath;
                        }
                    }
                    else
                    {
                        // 检查格式，转换为JPEG
                        string ext = Path.GetExtension(imagePath).ToLower();
                        // Decided by the lowercased extension only, so a small ".JPG" or ".jpeg"
                        // file is uploaded unchanged.
                        if (ext != ".jpg" && ext != ".jpeg")
                        {
                            // The name includes DateTime.Now.Ticks, so each conversion gets its
                            // own file.
                            string processedPath = Path.Combine(model_cache_path, "temp_upload_" + DateTime.Now.Ticks + ".jpg");
                            var jpegCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                                .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                            var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                            encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                            image.Save(processedPath, jpegCodec, encoderParams);
                            Trace.WriteLine($"图片格式转换: {ext} -> .jpg");
                            return processedPath;
                        }
                    }
                }
                // Reached only for images within 1024x1024 that already have a JPEG extension.
                return imagePath; // 返回原始路径
            }
            catch (Exception ex)
            {
                Trace.WriteLine("图片预处理失败: " + ex.Message);
                return imagePath; // 出错时返回原始路径
            }
        }

        // 执行生成模型动作：上传图片生成 3D 模型
        public void doGenModel(string selected_upfile)
        {
            // 确保 falSamBodyAPI 已初始化
            if (falSamBodyAPI == null)
            {
                // Covers a call made before doInit has created the client.
                falSamBodyAPI = new FalSamBodyAPI();
            }

            // Set before showModel so that showModel switches to the generating texts and the
            // progress bar.
            isGening = true;

            // Hides the previous result while the new one is being made.
            showModel(false);
            this.selected_upfile = selected_upfile;
            // The old file and URL are cleared so the previous model cannot be saved or shown in
            // full screen during generation.
            cur_model_file = "";
            cur_model_url = "";

            // 切换到生成状态视图
            toggleGeningView(true);

            // Shows the image-processing step before the image is preprocessed and submitted.
            updateLogs(LanguageManager.GetString("SamBody_ProcessingImg"));

            // 预处理图片：检查大小并转换格式
            string processedPath = preprocessImage(selected_upfile);
            // Logs the path that will actually be uploaded, which may be a converted copy.
            Trace.WriteLine($"上传图片: {processedPath}");

            updateLogs(LanguageManager.GetString("SamBody_Submitting"));

            // 提交生成任务
            falSamBodyAPI.run(processedPath, (ResponseData resp) =>
            {
                // On success the response carries the new task id under "id".
                if (!resp.IsError())
                {
                    // Read from the success response and put into the poll queue below.
                    string task_id = resp.GetString("id");
                    // Restarts the 600-second poll clock for the new task.
                    dateTimeStart = DateTime.Now;
                    // 新任务：使旧查询回调失效，清空队列，开始轮询
                    pollEpoch++;
                    // Together with the epoch bump, releasing the lock and draining the queue mean
                    // that any earlier task's in-flight callback is ignored and the queue holds
                    // only the new id.
                    isTaskWorking = false;
                    string _d;
                    while (task_query_queue.TryDequeue(out _d)) { }
                    task_query_queue.Enqueue(task_id);

                    SysUtils.RunOnMain(() =>
                    {
                        // 更新UI显示会员点数
                        MsgBroadcaster.UpdateScoreEvent();
                        // Started on the UI thread because it uses a DispatcherTimer and sets
                        // control visibility.
                        startProgressTimer();
                        updateLogs(LanguageManager.GetString("SamBody_Submitted"));
                    });
                }
                else
                {
                    // Submission failed, so no id is queued and the idle UI is restored.
                    isGening = false;
                    string errorInfo = resp.GetErrorInfo();

                    SysUtils.RunOnMain(() =>
                    {
                        // 广播生成中止事件
                        MsgBroadcaster.GeningAbortEvent("");
                        // 任务提交失败，恢复 UI 状态
                        toggleGeningView(false);
                        // Returns the parent's generate button to its enabled state through
                        // updateParentBtn.
                        updateParentBtn();
                        MessageBoxUtils.UCError("生成失败，积分已退还。\n" + errorInfo, this);
                    });
                }
            });
        }

        /// <summary>
        /// 更新模型面板和浏览器三维组件上的模型路径，并加载模型
        /// </summary>
        /// <param name="isLoadHistory">是否为载入历史模型</param> 
        public void reloadModel(bool isLoadHistory = false)
        {
            // Stored before the UI work; Browser_FrameLoadEnd clears it when the page has loaded.
            this.isLoadHistory = isLoadHistory;
            // Runs synchronously on the UI thread, so callers on other threads wait for it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // 如果是历史模型，更新模型路径
                if (isLoadHistory && threeDModel.historyModelItem != null)
                {
                    // A history entry replaces the current model; the URL is cleared because
                    // history entries are local files.
                    this.cur_model_file = threeDModel.historyModelItem.FilePath;
                    this.cur_model_url = ""; // 历史模型是本地文件，没有URL

                    // 如果有预览图（输入图片），也更新它
                    if (!string.IsNullOrEmpty(threeDModel.historyModelItem.PreviewImagePath) &&
                        File.Exists(threeDModel.historyModelItem.PreviewImagePath))
                    {
                        // The preview image becomes the current input image only when its file
                        // exists.
                        this.selected_upfile = threeDModel.historyModelItem.PreviewImagePath;
                    }

                    Trace.WriteLine("加载历史模型: " + this.cur_model_file);
                }

                CefSharpUtils.Init(this);

                // The first load creates the browser; later loads only replace the page, and its
                // FrameLoadEnd then loads the current model.
                if (browser == null)
                {
                    loadModel();
                }
                else
                {
                    string html = GetModelViewerHtml();
                    // Uses the same base URL as loadModel, so the page is loaded the same way on
                    // both paths.
                    browser.LoadHtml(html, "local://app/viewer/");
                }

                // Shows the result panel right away, before the page has finished loading.
                showModel(true);
            });
        }

        /// <summary>
        /// 加载启动时的默认示例模型（body.glb）
        /// </summary>
        private void loadDefaultModel()
        {
            // 默认示例模型文件的候选路径
            string[] possiblePaths = new string[]
            {
                Environment.CurrentDirectory + @"\web\body.glb",
                Environment.CurrentDirectory + @"\Resource\body.glb",
                Environment.CurrentDirectory + @"\Resource\Assets\body.glb",
                AppDomain.CurrentDomain.BaseDirectory + "web\\body.glb",
                AppDomain.CurrentDomain.BaseDirectory + @"Resource\body.glb",
                AppDomain.CurrentDomain.BaseDirectory + @"Resource\Assets\body.glb"
            };

            // Candidates are checked in order, working-directory paths before base-directory
            // paths, and the first existing file wins.
            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    default_model_path = path;
                    break;
                }
            }

            // When no candidate exists, the current model stays empty and only the searched paths
            // are traced.
            if (!string.IsNullOrEmpty(default_model_path) && File.Exists(default_model_path))
            {
                // 设置当前模型文件
                cur_model_file = default_model_path;
                cur_model_url = "";
                Trace.WriteLine("加载默认示例模型: " + default_model_path);

                // 延迟 800 ms 后在主线程异步加载模型页面
                Task.Run(() =>
                {
                    // Waits 800 ms on a pool thread, then queues the load on the UI thread;
                    // failures are only traced.
                    Thread.Sleep(800);
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Any exception from loading the viewer or showing the panel is caught
                        // here and traced, so startup continues.
                        try
                        {
                            loadModel();        // 渲染 3D 查看器
                            showModel(true);    // 显示浏览器结果面板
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
            CefSharpUtils.Init(this);

            // The browser and its event handlers are created only once and the browser is placed
            // in the LoaderBrowser panel.
            if (browser == null)
            {
                browser = new ChromiumWebBrowser();
                browser.FrameLoadEnd += Browser_FrameLoadEnd;
                browser.ConsoleMessage += Browser_ConsoleMessage;
                browser.JavascriptMessageReceived += Browser_JavascriptMessageReceived;
                LoaderBrowser.Children.Add(browser);
            }

            string html = GetModelViewerHtml();
            // Loading the HTML leads to Browser_FrameLoadEnd, which asks ThreeJsHelper to load the
            // current file or URL.
            browser.LoadHtml(html, "local://app/viewer/");
        }

        // 获取模型查看器HTML
        private string GetModelViewerHtml()
        {
            // Builds a self-contained viewer page with the three.js scripts inlined by
            // ThreeJsHelper; the page defines init, animate, resetView, nextFallback and
            // load_model, and calls only init itself, so models arrive through load_model called
            // from outside the page.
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
            sb.Append(ThreeJsHelper.GetInlineScripts());
            sb.Append("<script>");
            sb.Append("var scene,camera,renderer,controls,model;");
            sb.Append("function init(){");
            sb.Append("var container=document.getElementById('container');");
            sb.Append("scene=new THREE.Scene();");
            // Uses a 45-degree perspective camera matched to the window's aspect ratio, starting
            // at (2, 2, 5).
            sb.Append("camera=new THREE.PerspectiveCamera(45,window.innerWidth/window.innerHeight,0.1,1000);");
            sb.Append("camera.position.set(2,2,5);");
            sb.Append("renderer=new THREE.WebGLRenderer({antialias:true,alpha:true});");
            sb.Append("renderer.setSize(window.innerWidth,window.innerHeight);");
            // Caps the pixel ratio at 1.0, so high-DPI screens render at CSS-pixel resolution.
            sb.Append("renderer.setPixelRatio(Math.min(window.devicePixelRatio||1,1.0));");
            sb.Append("container.appendChild(renderer.domElement);");
            // An ambient light, a hemisphere light and six directional lights from different sides
            // light the model from every direction.
            sb.Append("scene.add(new THREE.AmbientLight(0xffffff,2.0));");
            sb.Append("scene.add(new THREE.HemisphereLight(0xffffff,0xffffff,1.5));");
            sb.Append("var l1=new THREE.DirectionalLight(0xffffff,2.0);l1.position.set(5,10,7.5);scene.add(l1);");
            sb.Append("var l2=new THREE.DirectionalLight(0xffffff,1.5);l2.position.set(-5,5,-5);scene.add(l2);");
            sb.Append("var l3=new THREE.DirectionalLight(0xffffff,1.2);l3.position.set(0,-5,5);scene.add(l3);");
            sb.Append("var l4=new THREE.DirectionalLight(0xffffff,1.0);l4.position.set(0,5,-10);scene.add(l4);");
            sb.Append("var l5=new THREE.DirectionalLight(0xffffff,1.0);l5.position.set(10,0,0);scene.add(l5);");
            sb.Append("var l6=new THREE.DirectionalLight(0xffffff,1.0);l6.position.set(-10,0,0);scene.add(l6);");
            // OrbitControls with damping; damping needs controls.update() on every rendered frame,
            // which animate provides.
            sb.Append("controls=new THREE.OrbitControls(camera,renderer.domElement);");
            sb.Append("controls.enableDamping=true;controls.autoRotate=false;");
            sb.Append("window.addEventListener('resize',function(){camera.aspect=window.innerWidth/window.innerHeight;camera.updateProjectionMatrix();renderer.setSize(window.innerWidth,window.innerHeight);});");
            // animate stops requesting frames when __dtRenderActive is false and skips drawing
            // when __dtShouldRender returns false; both names come from the helper scripts.
            sb.Append(ThreeJsHelper.GetRenderLoopControlScript());
            sb.Append("function animate(t){if(!__dtRenderActive)return;__dtAnimationFrame=requestAnimationFrame(animate);if(!__dtShouldRender(t))return;controls.update();renderer.render(scene,camera);}animate();}");
            // Frames the model by its bounding box: a largest side of 2 gives dist = 3, so the
            // camera moves to (3, 3, 6) and looks at the box center.
            sb.Append("function resetView(){if(!model)return;var box=new THREE.Box3().setFromObject(model);var center=box.getCenter(new THREE.Vector3());var size=box.getSize(new THREE.Vector3());var maxDim=Math.max(size.x,size.y,size.z);var dist=maxDim*1.5;camera.position.set(dist,dist,dist*2);camera.lookAt(center);controls.target.copy(center);controls.update();}");
            // Takes a single fallback URL or an array, skips entries equal to the current URL, and
            // returns the next URL with the remaining list; (['a','b'], 'a') gives {url: 'b',
            // rest: []}.
            sb.Append("function nextFallback(fallbackUrl,currentUrl){var list=Array.isArray(fallbackUrl)?fallbackUrl.slice():(fallbackUrl?[fallbackUrl]:[]);while(list.length){var next=list.shift();if(next&&next!==currentUrl)return{url:next,rest:list};}return null;}");
            sb.Append("function load_model(url,isExport,fallbackUrl){");
            sb.Append("console.log('Loading:',url);");
            sb.Append("document.getElementById('loading').innerHTML='<div class=spinner></div><div>加载中...</div>';");
            sb.Append("document.getElementById('loading').style.display='block';");
            // The previous model is removed from the scene before the new one loads, so a failed
            // load leaves the scene empty.
            sb.Append("if(model){scene.remove(model);model=null;}");
            sb.Append("var loader=new THREE.GLTFLoader();");
            sb.Append("loader.load(url,function(gltf){");
            sb.Append("model=gltf.scene;");
            sb.Append("var box=new THREE.Box3().setFromObject(model);");
            sb.Append("var center=box.getCenter(new THREE.Vector3());");
            sb.Append("var size=box.getSize(new THREE.Vector3());");
            sb.Append("var maxDim=Math.max(size.x,size.y,size.z);");
            // Scales the largest dimension to 2 units and moves the scaled center to the origin; a
            // largest side of 4 with center (0, 2, 0) gives scale 0.5 and position (0, -1, 0).
            sb.Append("model.scale.setScalar(2/maxDim);");
            sb.Append("model.position.sub(center.multiplyScalar(2/maxDim));");
            sb.Append("scene.add(model);");
            sb.Append("document.getElementById('loading').style.display='none';");
            sb.Append("console.log('Model loaded');");
            // The download percentage is shown only when the response reports a total size.
            sb.Append("},function(xhr){if(xhr.total>0){var p=Math.round(xhr.loaded/xhr.total*100);document.getElementById('loading').innerHTML='<div class=spinner></div><div>下载'+p+'%</div>';}");
            // Builds the error text from err.message, err.type or the HTTP status; tries the next
            // fallback URL by calling load_model again, and shows the failure text once none
            // remain.
            sb.Append("},function(err){var msg=(err&&err.message)?err.message:(err&&err.type?err.type:(err&&err.target?('status '+err.target.status):String(err)));console.error('Model load failed:',url,msg,err);var fb=nextFallback(fallbackUrl,url);if(fb){console.warn('Retrying fallback model URL:',fb.url);load_model(fb.url,isExport,fb.rest);return;}document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>加载失败</div><div style=\"font-size:11px;color:#777;margin-top:6px;max-width:260px;word-break:break-word;\">'+msg+'</div>';});");
            sb.Append("}");
            sb.Append("init();");
            sb.Append("</script></body></html>");
            return sb.ToString();
        }

        // 页面中 JavaScript 动作的反馈消息
        private void Browser_JavascriptMessageReceived(object sender, JavascriptMessageReceivedEventArgs e)
        {
        }

        // 浏览器控件的控制台输出消息
        private void Browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            // Page console output, including the viewer's load messages, goes to the trace log.
            Trace.WriteLine(e.Message);
        }

        // 页面加载完成事件
        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Runs after every page load, both the first and each reload, and loads the model from
            // the current file or URL through ThreeJsHelper.
            isLoadHistory = false;
            if (!ThreeJsHelper.TryLoadModel(browser, cur_model_file, cur_model_url, true))
            {
                Trace.WriteLine("没有可加载的 SAM-body 模型");
            }
        }

        // 三维模型展示窗口 drag over 事件
        private void Img_SaveModel_DragOver(object sender, DragEventArgs e)
        {
            // Accepts only file drops, shows a copy effect and marks the event handled.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        // 三维模型展示窗口 MouseLeftButtonDown 事件
        private void Img_SaveModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remembers which image was pressed and starts the 300 ms timer that begins the drag.
            curImgThumb = (Image)sender;
            dragTimer.Start();
        }

        /// <summary>
        /// 保存模型（从结果区窗口按钮触发）
        /// </summary>
        public void saveModel()
        {
            // Only checks that a URL or a path string is set; whether the file exists is checked
            // later by the chosen export.
            if (string.IsNullOrEmpty(cur_model_url) && string.IsNullOrEmpty(cur_model_file))
            {
                MessageBoxUtils.UCError("请先生成模型", this);
                return;
            }

            // Option 0 saves GLB and option 1 saves OBJ; any other index does nothing.
            MessageBoxUtils.Pick(LanguageManager.GetString("ThreeD_Export_PickFormat"),
                new[]
                {
                    new MessageBoxUtils.PickOption { Icon = "🌐", Label = "GLB", Subtitle = LanguageManager.GetString("ThreeD_Export_GlbDesc") },
                    new MessageBoxUtils.PickOption { Icon = "🦏", Label = "OBJ + " + LanguageManager.GetString("ThreeD_Export_Materials"), Subtitle = LanguageManager.GetString("ThreeD_Export_ObjDesc") }
                },
                idx =>
                {
                    if (idx == 0) saveAsGlb();
                    else if (idx == 1) saveAsObj();
                });
        }

        /// <summary>
        /// 保存为 GLB 格式
        /// </summary>
        private void saveAsGlb()
        {
            // Suggests a file name of the form model_yyyyMMdd_HHmmss.glb.
            Application.Current.Dispatcher.Invoke(() =>
            {
                string fileName = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".glb";
                FileUtils.SaveFileSelect((IsSelected, selected_file) =>
                {
                    if (IsSelected)
                    {
                        try
                        {
                            // 优先使用本地文件
                            if (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file))
                            {
                                // Copies the local file and overwrites any existing target.
                                File.Copy(cur_model_file, selected_file, true);
                                MessageBoxUtils.UCSuccess("保存成功: " + selected_file, this);
                            }
                            else if (!string.IsNullOrEmpty(cur_model_url))
                            {
                                // 从 URL 下载
                                MessageBoxUtils.UCInfo("正在下载模型...", this);
                                // Without a local file the model is downloaded straight to the
                                // chosen path; on success cur_model_file then points to that copy,
                                // so dragging and full screen use it later.
                                falSamBodyAPI.downloadModel(cur_model_url, selected_file, (ResponseData resp) =>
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
                            // Catches only errors thrown synchronously; download failures arrive
                            // through the callback instead.
                            MessageBoxUtils.UCError("保存失败: " + ex.Message, this);
                        }
                    }
                }, "*.glb|*.glb", fileName);
            });
        }

        /// <summary>
        /// 保存为 OBJ 格式（model.obj + model.mtl + 贴图）
        /// </summary>
        private void saveAsObj()
        {
            // Exports from the browser's loaded scene, not from cur_model_file, so the result
            // matches what the viewer currently shows.
            Application.Current.Dispatcher.Invoke(() =>
            {
                string fileName = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".obj";
                // The callback is async, so exceptions thrown after the await are caught here and
                // reported on the UI thread.
                FileUtils.SaveFileSelect(async (IsSelected, selected_file) =>
                {
                    if (!IsSelected) return;
                    try
                    {
                        bool ok = await ModelExportHelper.ExportObjBundleAsync(browser, selected_file);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (ok)
                            {
                                // The success message names the folder that received the OBJ
                                // bundle.
                                string dir = Path.GetDirectoryName(selected_file);
                                MessageBoxUtils.UCSuccess(string.Format(LanguageManager.GetString("ThreeD_Export_ObjSuccess"), dir), this);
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
                }, "*.obj|*.obj", fileName);
            });
        }

        // 将三维模型拖动到本地文件夹
        private void Img_SaveModel_Drop(object sender, DragEventArgs e)
        {
            string[]? files = (string[]?)e.Data.GetData(DataFormats.FileDrop);
            // Does nothing when the drop carries no file list.
            if (files == null || files.Length == 0) { return; }

            // The dropped path is combined with the model name so the copy lands inside it.
            string floder_path = files[0];
            try
            {
                // Requires the current model to exist as a local file; a result available only by
                // URL cannot be copied this way.
                if (!File.Exists(cur_model_file))
                {
                    MessageBoxUtils.UCError("模型文件不存在", this);
                    return;
                }
                // Keeps the model's file name and overwrites a file of the same name in the
                // target.
                string save_file = Path.Combine(floder_path, Path.GetFileName(cur_model_file));
                File.Copy(cur_model_file, save_file, true);
                MessageBoxUtils.UCSuccess("已保存至：" + save_file, this);
            }
            catch (Exception ex)
            {
                MessageBoxUtils.UCError(ex.Message, this);
            }
        }

        /// <summary>
        /// 将生成完成的模型保存到生成历史
        /// </summary>
        private void saveToHistory(string modelPath)
        {
            // Saves the input image beside the model with the same base name, for example X.glb
            // and X.png, then re-initializes the history panel; all errors are only traced.
            try
            {
                // 保存输入图片到缓存目录（如果有）
                if (!string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
                {
                    string baseName = Path.GetFileNameWithoutExtension(modelPath);
                    string imagePath = model_cache_path + baseName + ".png";
                    try
                    {
                        using (var sourceImg = System.Drawing.Image.FromFile(selected_upfile))
                        {
                            // Re-encodes the input as PNG; if that fails, the raw file is copied
                            // under the .png name instead, and errors from that copy are ignored.
                            sourceImg.Save(imagePath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        Trace.WriteLine("输入图片已保存: " + imagePath);
                    }
                    catch (Exception imgEx)
                    {
                        Trace.WriteLine("保存输入图片失败: " + imgEx.Message);
                        // 如果保存失败，直接复制原文件
                        try
                        {
                            File.Copy(selected_upfile, imagePath, true);
                        }
                        catch { }
                    }
                }

                // 刷新生成历史面板
                if (this.threeDModel.C_TDM_GenHistory != null)
                {
                    // Calls doInit on the history panel again so that it refreshes.
                    SysUtils.RunOnMain(() =>
                    {
                        this.threeDModel.C_TDM_GenHistory.doInit(this.threeDModel);
                    });
                }

                Trace.WriteLine("模型已保存到生成历史: " + modelPath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("保存到生成历史失败: " + ex.Message);
            }
        }

        // 更新父容器中生成模型的按钮状态
        private void updateParentBtn()
        {
            // Always passes true to the parent's button update.
            Application.Current.Dispatcher.Invoke(() =>
            {
                threeDModel.updateBtn_GenModel(true);
            });
        }

        // 切换处理中和生成中状态视图
        private void toggleGeningView(bool isShowGeningView)
        {
            // Showing the view hides the waiting text; hiding it stops the progress timer but
            // leaves the waiting text as it is.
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
                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }
                }
            });
        }

        // 切换模型显示状态
        private void showModel(bool isShow)
        {
            // The panel and waiting text follow isShow, while the status texts and progress bar
            // follow isGening on their own.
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

                // When idle, shows the waiting text, hides the progress bar and processing panel,
                // and uses a uniform margin.
                if (!isGening)
                {
                    TB_GenWaiting.Text = LanguageManager.GetString("TDM_WaitingGen");
                    PB_Status.Visibility = Visibility.Hidden;
                    G_GenStatus_Panel.Margin = new Thickness(5);
                    G_Processing.Visibility = Visibility.Hidden;
                }
                else
                {
                    TB_GenWaiting.Text = LanguageManager.GetString("TDM_Generating");
                    PB_Status.Visibility = Visibility.Visible;
                    G_GenStatus_Panel.Margin = new Thickness(5, 0, 5, 5);
                    G_Processing.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// 激活模型显示区域
        /// </summary>
        public void active()
        {
            // Resumes the viewer's render loop through ThreeJsHelper.
            resumeRendering();
        }

        /// <summary>
        /// 释放模型显示区域
        /// </summary>
        public void deactive()
        {
            // Stops a pending drag so that it cannot start after the control is deactivated.
            dragTimer?.Stop();
            pauseRendering();
        }

        /// <summary>
        /// 停止模型显示区域渲染
        /// </summary>
        public void pauseRendering()
        {
            // Pauses the viewer's render loop through ThreeJsHelper while keeping the browser and
            // loaded model.
            ThreeJsHelper.PauseBrowserRendering(browser);
        }

        /// <summary>
        /// 恢复模型显示区域渲染
        /// </summary>
        public void resumeRendering()
        {
            // Resumes the render loop paused by pauseRendering.
            ThreeJsHelper.ResumeBrowserRendering(browser);
        }

        // 停止线程
        public void stop()
        {
            // Clearing the flag ends the loop, and Interrupt wakes a sleeping poll thread, which
            // then exits through the loop's catch block.
            taskQueryThreadWoring = false;
            progressTimer?.Stop();
            dragTimer?.Stop();
            if (taskQueryThread != null)
            {
                taskQueryThread.Interrupt();
            }
            if (browser != null)
            {
                // The browser is disposed and removed from the panel, so the next loadModel
                // creates a new one.
                ThreeJsHelper.DisposeBrowser(browser);
                LoaderBrowser.Children.Clear();
                browser = null;
            }
        }

        // 进度条计时器
        private void startProgressTimer()
        {
            // The timer and its tick handler are created once; later calls reset the counters and
            // restart it.
            if (progressTimer == null)
            {
                progressTimer = new DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromSeconds(1);
                progressTimer.Tick += (ss, ee) =>
                {
                    // 检查是否超时
                    if ((DateTime.Now - genStartTime).TotalSeconds > GEN_TIMEOUT_SECONDS)
                    {
                        // More than 300 seconds since genStartTime: the queue is drained and the
                        // epoch raised so the poll callback is ignored, then ResetGenState stops
                        // the timer and shows the message.
                        Trace.WriteLine("⚠️ TDM_FalSamBody: 检测到超时");
                        pollEpoch++;
                        isTaskWorking = false;
                        string _d;
                        while (task_query_queue.TryDequeue(out _d)) { }
                        ResetGenState("任务超时，已自动取消");
                        return;
                    }

                    // Rounds progress / simPercentBase * 100 to a whole number; for example, 170
                    // ticks give 94.44, which becomes 94.
                    progress++;
                    double pro = double.Parse(((double)progress / (double)simPercentBase * 100).ToString("F0"));
                    // Values of 95 and above are not shown, so the bar stays at 94 until success
                    // sets it to 100.
                    if (pro < 95)
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            PB_Status.Progress = pro;
                        });
                    }
                };
            }

            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }
            // The timeout clock and tick count restart with each new task.
            genStartTime = DateTime.Now;
            G_Processing.Visibility = Visibility.Visible;
            progress = 0;
            progressTimer.Start();
        }

        /// <summary>
        /// 重置生成状态并显示提示信息
        /// </summary>
        private void ResetGenState(string message = "")
        {
            // Runs on the UI thread: clears isGening, stops the timer, zeroes the bar, hides the
            // processing panel and re-enables the parent button; a message is shown only when one
            // is given.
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
                        MessageBoxUtils.Info(message);
                    }
                    Trace.WriteLine("✓ TDM_FalSamBody: 生成状态已重置");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("⚠️ TDM_FalSamBody: 重置生成状态时出错: " + ex.Message);
                }
            });
        }
    }
}
