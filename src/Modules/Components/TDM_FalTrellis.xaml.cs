/*
 * Hosts a WPF panel that turns one uploaded image into a 3D model through FalTrellisAPI and shows
 * the result in an embedded Chromium page built with three.js. doGenModel shrinks or converts the
 * image, submits it and puts the returned task id on a concurrent queue. A background thread
 * started by doInit polls that id, re-queuing it while it is pending or processing, then downloads
 * the GLB into the model cache, records it in the generation history and reloads the viewer. A
 * poll epoch counter, bumped on each new submission or timeout, makes the callbacks of older polls
 * return without effect. cur_model_file and cur_model_url are shared by the viewer, the
 * full-screen window, export and drag-and-drop, and the local file is preferred whenever it
 * exists.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using CefSharp;
using CefSharp.Wpf;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AIDesktopTools.Extends;
using Image = System.Windows.Controls.Image;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// TDM_FalTrellis.xaml 的交互逻辑
    /// </summary>
    public partial class TDM_FalTrellis : UserControl,  INotifyPropertyChanged
    {
        #region 进度相关
        /// <summary>
        /// Set by reloadModel and cleared at the end of every browser frame load.
        /// </summary>
        private bool isLoadHistory = false;
        /// <summary>
        /// True from doGenModel until the task succeeds (500 ms after the bar reaches 100), fails,
        /// times out or is reset; showModel reads it to choose between the waiting and generating
        /// layouts.
        /// </summary>
        public bool isGening = false;
        private int progress = 0;
        private DispatcherTimer? progressTimer;  // 进度条定时器
        private DispatcherTimer? dragTimer;//拖拽工具定时器

        // 超时机制
        private DateTime genStartTime;
        private const int GEN_TIMEOUT_SECONDS = 300;  // 5分钟超时
        #endregion
        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        // 进度条
        private bool isFirstInit = true;

        // 模型预览相关
         private Image? curImgThumb;                             // 当前预览缩略图
        /// <summary>
        /// Parent view, passed to doInit; it supplies the history item, the history control, the
        /// generate button and the panel width, so it must be set before those paths run.
        /// </summary>
        private ThreeDModel threeDModel;
        private string thumb_file = "";                          // 缩略图文件路径（上传文件是图片）
        private string selected_upfile = "";                     // 选择的上传文件路径（选定的图片文件）



        // 3D模型生成相关
        private string cur_model_file = "";                      // 当前模型文件路径
        private string cur_model_url = "";                       // 当前模型的远程URL
        private FalTrellisAPI falTrellisAPI;                     // 3D模型生成API
        private ChromiumWebBrowser browser;                      // 嵌入式浏览器
        private Thread taskQueryThread;                          // 任务查询线程
        /// <summary>
        /// Loop condition of the query thread; stop clears it so the loop exits after its current
        /// sleep.
        /// </summary>
        private bool taskQueryThreadWoring = false;              //任务查询结束标识
        /// <summary>
        /// Set before a query is sent and cleared in that query's callback, or only after the
        /// download ends on success. The thread dequeues only while it is false, so normally one
        /// request is in flight at a time.
        /// </summary>
        private volatile bool isTaskWorking = false;             // 是否正在执行任务
        private volatile int pollEpoch = 0;                      // 轮询纪元，重新提交时递增以使旧轮询回调失效
        private const int MAX_POLL_SECONDS = 600;                // 轮询超时时间（10分钟）
        /// <summary>
        /// Holds task ids waiting to be polled; a new submission drains it before adding its own
        /// id, so ids from older tasks are not polled again.
        /// </summary>
        private ConcurrentQueue<string> task_query_queue = new ConcurrentQueue<string>();  // 任务查询队列 

        // 辅助变量
        private string model_cache_path = Environment.CurrentDirectory + "\\modelcache\\faltrellis\\";  // 模型缓存路径
        private string default_model_path = "";                        // 默认模型示例路径
        /// <summary>
        /// Start of the current polling window, compared with MAX_POLL_SECONDS; it is reset on
        /// submission, when a different id is dequeued, and before the model download.
        /// </summary>
        private DateTime dateTimeStart;
        private int progress_max = 100;                         // 进度条最大值
        /// <summary>
        /// Number of one-second timer ticks that maps to 100 percent, e.g. after 90 ticks the bar
        /// shows 90/180*100 = 50.
        /// </summary>
        private int simPercentBase = 180;                        // 进度条百分比基准值
        /// <summary>
        /// Set and cleared only by the full-screen opened and closed callbacks, and read by the
        /// full-screen button to choose between entering and leaving.
        /// </summary>
        private bool isFullScreenMode = false;                 // 是否处于全屏模式
        public TDM_FalTrellis()
        {
            InitializeComponent();
            // Makes XAML bindings in this control resolve against its own properties.
            this.DataContext = this;
        }

        // 初始化
        public void doInit(ThreeDModel threeDModel)
        {
            // Only the first call does any work, so the API client, drag timer and query thread
            // are created once per instance.
            if (!isFirstInit)
            {
                return;
            }
            this.threeDModel = threeDModel;
            // 初始化API
            falTrellisAPI = new FalTrellisAPI();
            // 初始化CefSharp
            CefSharpUtils.Init(this); 
            // 确保缓存目录存在
            if (!Directory.Exists(model_cache_path))
            {
                Directory.CreateDirectory(model_cache_path);
            }

            // Shows the upload prompt until a model is displayed or a generation starts.
            TB_GenWaiting.Text = LanguageManager.GetString("TDM_UploadAndRun");

            // 初始加载默认模型（非历史模型）
            loadDefaultModel();

            // 拖拽工具定时器
            dragTimer = new DispatcherTimer();
            // One-shot timer: it stops itself before starting the drag, so each mouse press that
            // starts it leads to at most one drag operation 300 ms later.
            dragTimer.Tick += (ss, ee) =>
            {
                dragTimer.Stop();
                createFileDrag();
            };
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);

            // 启动一个线程检查任务状态
            taskQueryThread = new Thread(() =>
            {
                try
                {
                    // isTaskWorking is cleared here so the first pass is free to dequeue.
                    taskQueryThreadWoring = true;
                    isTaskWorking = false;
                    dateTimeStart = DateTime.Now;
                    string pre_gen_id = "";
                    // Each pass sleeps 1 s while a request is in flight and 3 s otherwise, so a
                    // pending task is polled about every 3 s plus the query round trip.
                    while (taskQueryThreadWoring)
                    {
                        // 轮询超过最大时长，放弃任务
                        if (isTaskWorking || task_query_queue.Count > 0)
                        {
                            // The window counts from submission or from the first poll of a new
                            // id, not from each re-poll, e.g. a task still pending 601 s after
                            // submission is abandoned here.
                            var pass = DateTime.Now - dateTimeStart;
                            if (pass.TotalSeconds > MAX_POLL_SECONDS)
                            {
                                isTaskWorking = false;
                                // The epoch is bumped before the queue is drained, so a query
                                // callback still in flight returns without re-queuing the id or
                                // touching the UI.
                                pollEpoch++;
                                while (task_query_queue.TryDequeue(out _)) { }
                                pre_gen_id = "";
                                SysUtils.RunOnMain(() =>
                                {
                                    toggleGeningView(false);
                                    updateParentBtn();
                                    MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_Timeout"), this);
                                });
                                // isTaskWorking was just cleared, so this waits 3 s before the
                                // next pass.
                                Thread.Sleep(isTaskWorking ? 1000 : 3000);
                                continue;
                            }
                        }
                        if (!isTaskWorking)
                        {
                            if (task_query_queue.Count > 0)
                            {
                                // Marked busy before dequeuing so the next pass cannot start a
                                // second query while this one is set up; both empty-dequeue cases
                                // clear it again.
                                isTaskWorking = true;
                                if (!task_query_queue.TryDequeue(out string? id))
                                {
                                    isTaskWorking = false;
                                }
                                else if (id == null || id.Length == 0)
                                {
                                    // An empty id is dropped without a query.
                                    isTaskWorking = false;
                                }
                                else
                                {
                                    // The clock restarts only for a new id; re-queued polls of the
                                    // same id keep counting toward the 600-second limit.
                                    if (!pre_gen_id.Equals(id))
                                    {
                                        dateTimeStart = DateTime.Now;
                                    }
                                    pre_gen_id = id;
                                    // The epoch at send time travels with this callback; a later
                                    // submission or timeout changes pollEpoch and turns the
                                    // callback into a no-op.
                                    int epoch = pollEpoch;
                                    falTrellisAPI.query(id, (ResponseData resp) =>
                                    {
                                        // Stale result from an abandoned task: nothing is
                                        // re-queued and isTaskWorking is left alone.
                                        if (epoch != pollEpoch) return;
                                        if (!resp.IsError())
                                        {
                                            string status = resp.GetString("status");
                                            Trace.WriteLine("FalTrellis 任务状态: " + status);

                                            // The task is still running, so the id goes back on
                                            // the queue and the status line shows the state, the
                                            // seconds waited and the queue position.
                                            if (status.Equals("pending") || status.Equals("processing"))
                                            {
                                                int waitSeconds = (int)(DateTime.Now - dateTimeStart).TotalSeconds;
                                                // Queue position 0 or below leaves the position part
                                                // of the message empty.
                                                int queuePosition = resp.GetInt("queue_position");
                                                bool isPending = status.Equals("pending");
                                                SysUtils.RunOnMain(() =>
                                                {
                                                    string queueInfo = queuePosition > 0 ? string.Format(LanguageManager.GetString("ThreeD_Trellis_QueuePos"), queuePosition) : "";
                                                    string statusName = isPending ? LanguageManager.GetString("ThreeD_Trellis_StatusPending") : LanguageManager.GetString("ThreeD_Trellis_StatusProcessing");
                                                    updateLogs(string.Format(LanguageManager.GetString("ThreeD_Trellis_WaitingMsg"), statusName, waitSeconds, queueInfo) + "\n\n" + LanguageManager.GetString("ThreeD_Trellis_TimeEstimate"));
                                                });
                                                task_query_queue.Enqueue(id);
                                                isTaskWorking = false;
                                            }
                                            else if (status.Equals("succeeded"))
                                            {
                                                // cur_model_url is kept so the viewer and export can
                                                // fall back to the remote file if the download
                                                // fails.
                                                string glbUrl = resp.GetString("glb_url");
                                                cur_model_url = glbUrl;
                                                // An 8-digit random name in the cache folder, e.g.
                                                // 12345678 gives modelcache\faltrellis\12345678.glb.
                                                string name = ComUtils.GenRandNumString(8);
                                                string save_path = model_cache_path + name + ".glb";
                                                SysUtils.RunOnMain(() =>
                                                {
                                                    // The progress timer is stopped first so it cannot
                                                    // overwrite the 100; the bar is hidden and isGening
                                                    // cleared 500 ms later.
                                                    progressTimer?.Stop();
                                                    PB_Status.Progress = 100;
                                                    SysUtils.delayRun(500, () =>
                                                    {
                                                        PB_Status.Visibility = Visibility.Hidden;
                                                        isGening = false;
                                                    });
                                                    updateLogs(LanguageManager.GetString("ThreeD_Trellis_GenDone"));
                                                });
                                                // Restarting the clock gives the download its own
                                                // 600-second window, since isTaskWorking stays true
                                                // until the download callback runs.
                                                dateTimeStart = DateTime.Now;
                                                falTrellisAPI.downloadModel(glbUrl, save_path, (ResponseData downloadResp) =>
                                                {
                                                    // Clearing the flag here lets the thread accept the
                                                    // next queued id as soon as the download ends.
                                                    isTaskWorking = false;
                                                    // The GLB is rewritten on a pool thread so the
                                                    // callback does not block, and the UI is updated
                                                    // only afterwards.
                                                    Task.Run(() =>
                                                    {
                                                        if (!downloadResp.IsError())
                                                        {
                                                            // Runs only when the file was saved; a failed
                                                            // download skips renaming.
                                                            GlbUtils.MakeInternalNamesUnique(save_path);
                                                        }
                                                        SysUtils.RunOnMain(() =>
                                                        {
                                                            updateParentBtn();
                                                            toggleGeningView(false);
                                                            if (!downloadResp.IsError())
                                                            {
                                                                cur_model_file = save_path;
                                                                updateLogs(LanguageManager.GetString("ThreeD_Trellis_DownloadDone"));
                                                                saveToHistory(save_path);
                                                                reloadModel();
                                                            }
                                                            else
                                                            {
                                                                // On a failed download cur_model_file is still empty
                                                                // from doGenModel, so the reload shows the model
                                                                // from cur_model_url instead.
                                                                updateLogs(LanguageManager.GetString("ThreeD_Trellis_Loading"));
                                                                reloadModel();
                                                            }
                                                        });
                                                    });
                                                });

                                            }
                                            else if (status.Equals("failed"))
                                            {
                                                // A failed task is not re-queued, so polling of this
                                                // id ends and the error text, or a generic one, is
                                                // shown.
                                                isTaskWorking = false;
                                                isGening = false;
                                                string error = resp.GetString("error");
                                                SysUtils.RunOnMain(() =>
                                                {
                                                    toggleGeningView(false);
                                                    updateParentBtn();
                                                    MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_GenFailed") + (string.IsNullOrEmpty(error) ? LanguageManager.GetString("ThreeD_Trellis_UnknownError") : error), this);
                                                });
                                            }
                                            else
                                            {
                                                // Any other status is treated like a running task
                                                // and polled again.
                                                task_query_queue.Enqueue(id);
                                                isTaskWorking = false;
                                            }
                                        }
                                        else
                                        {
                                            // A query error also re-queues the id; only the
                                            // 600-second window or a new submission ends such
                                            // retries.
                                            task_query_queue.Enqueue(id);
                                            isTaskWorking = false;
                                        }
                                    });
                                }
                            }
                        }
                        Thread.Sleep(isTaskWorking ? 1000 : 3000);

                    }
                    // Reached when stop cleared the loop flag.
                    taskQueryThreadWoring = false;
                    Trace.WriteLine("FalTrellis查询线程已结束...");
                }
                catch (Exception e)
                {
                    // Also reached when stop interrupts the thread during Thread.Sleep, which ends
                    // polling for this instance.
                    Trace.WriteLine("FalTrellis查询线程异常：" + e.Message);
                }
            });
            // Polling starts idle; nothing is queried until doGenModel enqueues an id.
            taskQueryThread.Start();

            // Cleared last, so a repeated doInit call only returns early once all of the above has
            // been set up.
            isFirstInit = false;
        }

        // 更新日志
        private void updateLogs(string logs)
        {
            // A pipe in the text becomes a line break and a trailing newline is added; an empty
            // string clears the box.
            if (logs.Length > 0)
            {
                logs = logs.Replace("|", "\n");
                logs += "\n";
            }
            // Marshals to the UI thread, so the polling thread and API callbacks can call this
            // directly.
            Application.Current.Dispatcher.Invoke(() =>
            {
                TB_Logs.Text = logs;
                TB_Logs.ScrollToEnd();
            });
        }

        // 加载
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The panel takes the parent's width at load time; later resizes of the parent are not
            // applied here.
            SP_Panel.Width = threeDModel.ActualWidth;  // 设置面板宽度为模型视图宽度
        }

        // 创建文件拖拽
        private void createFileDrag()
        {
            // Only an existing local file can be dragged; a model shown from a URL alone gives no
            // drag.
            string file = cur_model_file;
            if (File.Exists(file))
            {
                DataObject dob = new DataObject(DataFormats.FileDrop, new string[] { file });
                // curImgThumb, set on mouse down, is the drag source and the file is offered as a
                // copy.
                DragDrop.DoDragDrop(curImgThumb, dob, DragDropEffects.Copy);
            }
        }

        // 模型拖拽到其他地方
        private void Model_DragEnter(object sender, DragEventArgs e)
        {
            // Accepts only file drops and marks the event handled so parents do not override the
            // effect.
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

        // 重置视角
        private void Btn_ResetView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Calls the page's resetView defined in GetModelViewerHtml; with no browser this does
            // nothing.
            browser?.ExecuteScriptAsync("resetView()");
        }

        // 全屏窗体
        private void Btn_FullScreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The mode flag is set only by the full-screen callbacks, so the button state follows
            // the window's real state.
            if (!isFullScreenMode)
            {
                enterFullScreen();
            }
            else
            {
                exitFullScreen();
            }
        }
        
        // 进入全屏 - 使用独立窗口，不影响WPF控件位置
        private void enterFullScreen()
        {
            // Full screen needs a remote URL or an existing local file; with neither an error is
            // shown.
            if (string.IsNullOrEmpty(cur_model_url) && (string.IsNullOrEmpty(cur_model_file) || !File.Exists(cur_model_file)))
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_NeedGenFirstFullscreen"), this);
                return;
            }

            // The local file wins; the URL is passed only when no usable file exists, so exactly
            // one of the two is non-null.
            string? filePath = (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file)) ? cur_model_file : null;
            string? url = (filePath == null && !string.IsNullOrEmpty(cur_model_url)) ? cur_model_url : null;
            
            // 生成模型展示 HTML
            var htmlContent = GetModelViewerHtml();
            
            // 设置事件
            ThreeDModelFullWindow.OnFullScreenOpened += OnFullScreenOpened;
            // These events are static, so the handlers are attached per open and detached again in
            // OnFullScreenClosed.
            ThreeDModelFullWindow.OnFullScreenClosed += OnFullScreenClosed;
            
            // 使用HTML内容显示模型（同样加载当前文件）
            ThreeDModelFullWindow.ShowModel(Window.GetWindow(this), htmlContent, url, filePath);
        }
        
        // 退出全屏
        private void exitFullScreen()
        {
            // Only resets the flag and icon and detaches the handlers.
            OnFullScreenClosed();
        }
        
        // 全屏窗口打开回调
        private void OnFullScreenOpened()
        {
            isFullScreenMode = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Switches the button to the exit icon while the full-screen window is open.
                this.Img_FullScreen.Source = (ImageSource)this.FindResource("full_screen2");
            });
        }
        
        // 全屏窗口关闭回调
        private void OnFullScreenClosed()
        {
            isFullScreenMode = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.Img_FullScreen.Source = (ImageSource)this.FindResource("full_screen");
            });
            
            // 移除事件监听
            ThreeDModelFullWindow.OnFullScreenOpened -= OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed -= OnFullScreenClosed;
        }

        // 图片预处理：缩小图片以加快上传速度
        private string preprocessImage(string imagePath)
        {
            try
            {
                // The source is loaded once and used both for the size check and for re-encoding.
                using (var originalImage = System.Drawing.Image.FromFile(imagePath))
                {
                    int originalWidth = originalImage.Width;
                    int originalHeight = originalImage.Height;
                    
                    // 如果图片已经很小，不需要缩放
                    if (originalWidth <= 1024 && originalHeight <= 1024)
                    {
                        // 检查是否是JPG格式
                        string ext = Path.GetExtension(imagePath).ToLower();
                        // Images of at most 1024 on both sides that are already JPG upload as they
                        // are; other formats are re-encoded to JPG at quality 90 in a cache file
                        // named by the current ticks.
                        if (ext == ".jpg" || ext == ".jpeg")
                        {
                            return imagePath;
                        }
                        // 否则直接转换为JPG
                        string convertPath = Path.Combine(model_cache_path, $"temp_upload_{DateTime.Now.Ticks}.jpg");
                        var convertEncoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                        var convertParams = new System.Drawing.Imaging.EncoderParameters(1);
                        convertParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                        originalImage.Save(convertPath, convertEncoder, convertParams);
                        Trace.WriteLine("图片格式转换: " + ext + " -> .jpg");
                        return convertPath;
                    }
                    
                    // 计算缩放比例
                    double scale = Math.Min(1024.0 / originalWidth, 1024.0 / originalHeight);
                    // The smaller ratio keeps the aspect and fits both sides in 1024, e.g.
                    // 3000x2000 gives scale 0.3413 and 1024x682 after truncation.
                    int newWidth = (int)(originalWidth * scale);
                    int newHeight = (int)(originalHeight * scale);
                    
                    Trace.WriteLine($"图片缩放: {originalWidth}x{originalHeight} -> {newWidth}x{newHeight}");
                    
                    // 创建缩放后的图片
                    using (var resizedImage = new System.Drawing.Bitmap(newWidth, newHeight))
                    {
                        using (var graphics = System.Drawing.Graphics.FromImage(resizedImage))
                        {
                            // High-quality bicubic filtering limits aliasing when the image is
                            // shrunk by large factors.
                            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            graphics.DrawImage(originalImage, 0, 0, newWidth, newHeight);
                        }
                        
                        // 保存为JPG格式
                        string tempPath = Path.Combine(model_cache_path, $"temp_upload_{DateTime.Now.Ticks}.jpg");
                        var jpgEncoder = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                        var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                        encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                        
                        // Saved at quality 90 as a separate temp file; the source file is never
                        // changed.
                        resizedImage.Save(tempPath, jpgEncoder, encoderParams);
                        
                        return tempPath;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("图片预处理失败: " + ex.Message);
                // Any failure, such as an unreadable image, falls back to uploading the original
                // file unchanged.
                return imagePath; // 失败则返回原图
            }
        }

        // 生成3D模型
        public void doGenModel(string selected_upfile)
        {
            // 确保falTrellisAPI已初始化
            if (falTrellisAPI == null)
            {
                // Created here as well so generation also works when doInit has not run.
                falTrellisAPI = new FalTrellisAPI();
            }
            // isGening is set before showModel so the hidden result switches to the generating
            // layout.
            isGening = true;
            showModel(false);
            this.selected_upfile = selected_upfile;
            cur_model_file = "";
            cur_model_url = "";
            // Clearing the file and URL first stops the viewer, export and full screen from using
            // the previous model while the new one is made.
            toggleGeningView(true);
            updateLogs(LanguageManager.GetString("ThreeD_Trellis_ProcessingImg"));
            
            // 预处理：缩小图片以加快上传速度
            string processedFile = preprocessImage(selected_upfile);
            // Preprocessing runs synchronously on the calling thread before submission.
            Trace.WriteLine("上传图片: " + processedFile);
            
            updateLogs(LanguageManager.GetString("ThreeD_Trellis_Submitting"));
            // The callback can run off the UI thread, so all UI work inside it goes through
            // RunOnMain.
            falTrellisAPI.run(processedFile, (ResponseData resp) =>
            {
                if (!resp.IsError())
                {
                    string id = resp.GetString("id");
                    dateTimeStart = DateTime.Now;
                    // The epoch is bumped, the busy flag cleared and the queue drained before the
                    // new id is queued, so polls of any earlier task stop counting and this id is
                    // polled next.
                    pollEpoch++;
                    isTaskWorking = false;
                    while (task_query_queue.TryDequeue(out _)) { }
                    // 将任务添加到查询队列
                    task_query_queue.Enqueue(id);
                    SysUtils.RunOnMain(() =>
                    {
                        // Signals a score update and starts the simulated progress bar only once
                        // submission has succeeded.
                        MsgBroadcaster.UpdateScoreEvent();
                        startProgressTimer();
                        updateLogs(LanguageManager.GetString("ThreeD_Trellis_Submitted"));
                    });
                }
                else
                {
                    // A failed submission broadcasts the abort, restores the view and the parent
                    // button and shows the error detail.
                    isGening = false;
                    string errorInfo = resp.GetErrorInfo();
                    SysUtils.RunOnMain(() =>
                    {
                        MsgBroadcaster.GeningAbortEvent("");
                        toggleGeningView(false);
                        updateParentBtn();
                        MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_SubmitFailed") + "\n" + errorInfo, this);
                    });
                }
            });
        }

        // 重新加载并展示模型
        public void reloadModel(bool isLoadHistory=false)
        {
            // Stored before the dispatch; the lambda below reads the parameter itself.
            this.isLoadHistory = isLoadHistory;
            Application.Current.Dispatcher.Invoke(() =>
            {
                // History loading requires the parent to have a selected history item; otherwise
                // the current file and URL are reloaded as they are.
                if (isLoadHistory && threeDModel.historyModelItem != null)
                {
                    // 从历史记录加载
                    cur_model_file = threeDModel.historyModelItem.FilePath;
                    cur_model_url = "";
                    // The preview image becomes the input image only when it exists, so a later
                    // history save copies it again.
                    if (!string.IsNullOrEmpty(threeDModel.historyModelItem.PreviewImagePath) && File.Exists(threeDModel.historyModelItem.PreviewImagePath))
                    {
                        selected_upfile = threeDModel.historyModelItem.PreviewImagePath;
                    }
                    Trace.WriteLine("加载历史模型: " + cur_model_file);
                }
                
                CefSharpUtils.Init(this);
                // The first load creates the browser; later loads replace the page, and the
                // FrameLoadEnd handler then loads cur_model_file or cur_model_url.
                if (browser == null)
                {
                    loadModel();
                }
                else
                {
                    // 重新加载HTML
                    var htmlContent = GetModelViewerHtml();
                    browser.LoadHtml(htmlContent, "local://app/viewer/");
                }
                // Shown right away; the page displays its own spinner until the model is loaded.
                showModel(true);
            });
        }
        
        // 加载默认模型示例
        private void loadDefaultModel()
        {
            // 查找默认模型路径
            string[] possiblePaths = new string[]
            {
                Environment.CurrentDirectory + "\\web\\Trellis_example.glb",
                Environment.CurrentDirectory + "\\Resource\\Assets\\Trellis_example.glb",
                AppDomain.CurrentDomain.BaseDirectory + "web\\Trellis_example.glb",
                AppDomain.CurrentDomain.BaseDirectory + "Resource\\Assets\\Trellis_example.glb"
            };
            
            // The first existing path wins, checked in order: two under the working directory,
            // then two under the application base folder.
            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    default_model_path = path;
                    break;
                }
            }
            
            // With no example file the viewer is not created here and only the checked paths are
            // logged.
            if (!string.IsNullOrEmpty(default_model_path) && File.Exists(default_model_path))
            {
                cur_model_file = default_model_path;
                cur_model_url = "";
                Trace.WriteLine("加载默认示例模型: " + default_model_path);
                
                // 延迟加载以确保UI初始化完成
                Task.Run(() =>
                {
                    // Waits 800 ms on a pool thread, then queues the load on the UI dispatcher
                    // without blocking the caller.
                    Thread.Sleep(800);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            // Errors while creating the browser are logged and swallowed so
                            // startup continues.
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
            // 浏览器实例不存在时创建新的（Dispose后无法复用）
            CefSharpUtils.Init(this);
            // The browser is created only when none exists; stop disposes it and sets it to null,
            // so the next load builds a new one.
            if (browser == null)
            {
                browser = new ChromiumWebBrowser();
                // Each model load happens in FrameLoadEnd, after the page's script has defined
                // load_model.
                browser.FrameLoadEnd += Browser_FrameLoadEnd;
                browser.ConsoleMessage += Browser_ConsoleMessage; // 捕获JS日志
                browser.JavascriptMessageReceived += Browser_JavascriptMessageReceived;
                LoaderBrowser.Children.Add(browser);
            }
            
            // 使用内联HTML（来自 ThreeJsHelper）
            var htmlContent = GetModelViewerHtml();
            // The base URL gives the inline page a fixed origin for the scripts and the model
            // requests it makes.
            browser.LoadHtml(htmlContent, "local://app/viewer/");
        }

        // 获取模型展示HTML（加载GLB模型）
        private string GetModelViewerHtml()
        {
            // Builds the whole viewer page: CSS, a loading overlay with localized text, the
            // three.js scripts from ThreeJsHelper and the scene code.
            var html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset='UTF-8'><style>");
            html.Append("*{margin:0;padding:0;box-sizing:border-box}");
            html.Append("body{width:100vw;height:100vh;overflow:hidden;background:#e8e8e8}");
            html.Append("#container{width:100%;height:100%}");
            html.Append("#loading{position:absolute;top:50%;left:50%;transform:translate(-50%,-50%);color:#333;font-family:Arial;font-size:14px;text-align:center}");
            html.Append(".spinner{width:40px;height:40px;margin:0 auto 10px;border:3px solid rgba(0,0,0,0.1);border-top-color:#4fc3f7;border-radius:50%;animation:spin 1s linear infinite}");
            html.Append("@keyframes spin{to{transform:rotate(360deg)}}");
            html.Append("</style></head><body>");
            html.Append("<div id='container'></div>");
            html.Append("<div id='loading'><div class='spinner'></div><div>" + LanguageManager.GetString("ThreeD_Trellis_HtmlWaiting") + "</div></div>");
            
            // 使用内联脚本（来自 ThreeJsHelper）
            html.Append(ThreeJsHelper.GetInlineScripts(false, false));
            // Everything up to the matching closing tag is one script with init, resetView,
            // nextFallback and load_model.
            html.Append("<script>");
            
            // 标准灯光（解决Standard材质全黑问题）
            html.Append("var scene,camera,renderer,controls,model;");
            // init builds the scene, camera, renderer, lights and orbit controls and starts the
            // render loop; it runs once per page load.
            html.Append("function init(){");
            html.Append("var container=document.getElementById('container');");
            html.Append("scene=new THREE.Scene();");
            html.Append("camera=new THREE.PerspectiveCamera(45,window.innerWidth/window.innerHeight,0.1,1000);");
            html.Append("camera.position.set(2,2,5);");
            html.Append("renderer=new THREE.WebGLRenderer({antialias:true,alpha:true});");
            html.Append("renderer.setSize(window.innerWidth,window.innerHeight);");
            // Pixel ratio is capped at 1, so high-DPI screens render at CSS-pixel resolution.
            html.Append("renderer.setPixelRatio(Math.min(window.devicePixelRatio||1,1.0));");
            html.Append("container.appendChild(renderer.domElement);");
            // 环境光
            html.Append("scene.add(new THREE.AmbientLight(0xffffff,2.0));");
            html.Append("scene.add(new THREE.HemisphereLight(0xffffff,0xffffff,1.5));");
            // 四周八方均匀的方向光，确保所有角度复位后都有高亮面正对相机
            html.Append("var l1=new THREE.DirectionalLight(0xffffff,2.0);l1.position.set(5,10,7.5);scene.add(l1);");
            html.Append("var l2=new THREE.DirectionalLight(0xffffff,1.5);l2.position.set(-5,5,-5);scene.add(l2);");
            html.Append("var l3=new THREE.DirectionalLight(0xffffff,1.2);l3.position.set(0,-5,5);scene.add(l3);");
            html.Append("var l4=new THREE.DirectionalLight(0xffffff,1.0);l4.position.set(0,5,-10);scene.add(l4);");
            html.Append("var l5=new THREE.DirectionalLight(0xffffff,1.0);l5.position.set(10,0,0);scene.add(l5);");
            html.Append("var l6=new THREE.DirectionalLight(0xffffff,1.0);l6.position.set(-10,0,0);scene.add(l6);");
            html.Append("controls=new THREE.OrbitControls(camera,renderer.domElement);");
            html.Append("controls.enableDamping=true;controls.autoRotate=false;");
            html.Append("window.addEventListener('resize',function(){camera.aspect=window.innerWidth/window.innerHeight;camera.updateProjectionMatrix();renderer.setSize(window.innerWidth,window.innerHeight);});");
            html.Append(ThreeJsHelper.GetRenderLoopControlScript());
            // The loop stops scheduling frames when the render-active flag is off and skips frames
            // the helper's throttle rejects; both come from the render-control script appended
            // above.
            html.Append("function animate(t){if(!__dtRenderActive)return;__dtAnimationFrame=requestAnimationFrame(animate);if(!__dtShouldRender(t))return;controls.update();renderer.render(scene,camera);}animate();}");
            // Frames the model from its bounding box: with the normalized size of about 2, dist is
            // 3 and the camera goes to (3, 3, 6) looking at the center.
            html.Append("function resetView(){if(!model)return;var box=new THREE.Box3().setFromObject(model);var center=box.getCenter(new THREE.Vector3());var size=box.getSize(new THREE.Vector3());var maxDim=Math.max(size.x,size.y,size.z);var dist=maxDim*1.5;camera.position.set(dist,dist,dist*2);camera.lookAt(center);controls.target.copy(center);controls.update();}");
            // Accepts one fallback URL or an array and returns the first entry that differs from
            // the failed URL, plus the rest, or null when none is left.
            html.Append("function nextFallback(fallbackUrl,currentUrl){var list=Array.isArray(fallbackUrl)?fallbackUrl.slice():(fallbackUrl?[fallbackUrl]:[]);while(list.length){var next=list.shift();if(next&&next!==currentUrl)return{url:next,rest:list};}return null;}");
            html.Append("function load_model(url,isExport,fallbackUrl){");
            html.Append("console.log('Loading:',url);");
            html.Append("document.getElementById('loading').innerHTML='<div class=spinner></div><div>" + LanguageManager.GetString("ThreeD_Trellis_HtmlLoading") + "</div>';");
            html.Append("document.getElementById('loading').style.display='block';");
            // The previous model is removed first, so only one model is in the scene at a time.
            html.Append("if(model){scene.remove(model);model=null;}");
            html.Append("var loader=new THREE.GLTFLoader();");
            html.Append("loader.load(url,function(gltf){");
            html.Append("model=gltf.scene;");
            // 归一化缩放 + 居中
            html.Append("var box=new THREE.Box3().setFromObject(model);");
            html.Append("var center=box.getCenter(new THREE.Vector3());");
            html.Append("var size=box.getSize(new THREE.Vector3());");
            html.Append("var maxDim=Math.max(size.x,size.y,size.z);");
            // Scales the largest side to 2 units, e.g. a model 4 units tall gets scale 0.5; the
            // center is scaled the same way and subtracted to put it at the origin.
            html.Append("model.scale.setScalar(2/maxDim);"); // 归一化到2单位
            html.Append("model.position.sub(center.multiplyScalar(2/maxDim));"); // 居中
            html.Append("scene.add(model);");
            html.Append("document.getElementById('loading').style.display='none';");
            html.Append("console.log('Model loaded');");
            // Shows download progress in percent only when the server reports a total size.
            html.Append("},function(xhr){if(xhr.total>0){var p=Math.round(xhr.loaded/xhr.total*100);document.getElementById('loading').innerHTML='<div class=spinner></div><div>'+p+'%</div>';}");
            // On failure it logs the best message available, retries with the next fallback URL if
            // any remain, and otherwise shows the localized failure text with that message.
            html.Append("},function(err){var msg=(err&&err.message)?err.message:(err&&err.type?err.type:(err&&err.target?('status '+err.target.status):String(err)));console.error('Model load failed:',url,msg,err);var fb=nextFallback(fallbackUrl,url);if(fb){console.warn('Retrying fallback model URL:',fb.url);load_model(fb.url,isExport,fb.rest);return;}document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>" + LanguageManager.GetString("ThreeD_Trellis_HtmlLoadFailed") + "</div><div style=\"font-size:11px;color:#777;margin-top:6px;max-width:260px;word-break:break-word;\">'+msg+'</div>';});");
            html.Append("}");// load_model
            // init runs when the script is parsed, so the scene exists before the host calls
            // load_model.
            html.Append("init();");
            html.Append("</script></body></html>");
            return html.ToString();
        }

        // 接收JS消息
        private void Browser_JavascriptMessageReceived(object sender, JavascriptMessageReceivedEventArgs e)
        {
        }

        // 捕获JS日志
        private void Browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            // JavaScript console output, including the load and fallback messages, goes to the
            // trace log.
            Trace.WriteLine(e.Message);
        }

        // 浏览器加载完成
        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Runs after every page load, including each reload, and loads the local file or,
            // failing that, the remote URL into the new page.
            isLoadHistory = false;
            if (!ThreeJsHelper.TryLoadModel(browser, cur_model_file, cur_model_url, true))
            {
                Trace.WriteLine("没有可加载的 Trellis 模型");
            }
        }

        #region 模型拖拽保存

        // 预览拖拽到保存区
        private void Img_SaveModel_DragOver(object sender, DragEventArgs e)
        {
            // Lets the save area accept file drops with a copy effect.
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

        // 拖拽开始
        private void Img_SaveModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The pressed image becomes the drag source, and the drag starts 300 ms later from the
            // timer.
            curImgThumb = (Image)sender;
            dragTimer.Start();//延时拖拽防止误触
        }

        // 保存模型
        public void saveModel()
        {
            // Export needs at least a file path or a URL; the GLB and OBJ paths then check what
            // actually exists.
            if (string.IsNullOrEmpty(cur_model_url) && string.IsNullOrEmpty(cur_model_file))
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_NeedGenFirst"), this);
                return;
            }
            MessageBoxUtils.Pick(LanguageManager.GetString("ThreeD_Export_PickFormat"), new[]
            {
                new MessageBoxUtils.PickOption { Icon = "🌐", Label = "GLB", Subtitle = LanguageManager.GetString("ThreeD_Export_GlbDesc") },
                new MessageBoxUtils.PickOption { Icon = "🦏", Label = "OBJ + " + LanguageManager.GetString("ThreeD_Export_Materials"), Subtitle = LanguageManager.GetString("ThreeD_Export_ObjDesc") },
            }, idx =>
            {
                // Index 0 exports GLB and index 1 exports OBJ; any other result does nothing.
                if (idx == 0) saveAsGlb();
                else if (idx == 1) saveAsObj();
            });
        }

        // 内部保存为GLB
        private void saveAsGlb()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The default name carries the current time, e.g. model_20240101_120000.glb in
                // that format.
                string name = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".glb";
                FileUtils.SaveFileSelect((bool IsSelected, string selected_file) =>
                {
                    if (IsSelected)
                    {
                        try
                        {
                            // An existing local file is copied, overwriting the chosen target.
                            if (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file))
                            {
                                File.Copy(cur_model_file, selected_file, true);
                                MessageBoxUtils.UCSuccess(LanguageManager.GetString("ThreeD_Trellis_SaveSuccess") + selected_file, this);
                            }
                            else if (!string.IsNullOrEmpty(cur_model_url))
                            {
                                MessageBoxUtils.UCInfo(LanguageManager.GetString("ThreeD_Trellis_Downloading"), this);
                                // Without a local file the model is downloaded straight to the
                                // chosen path.
                                falTrellisAPI.downloadModel(cur_model_url, selected_file, (ResponseData resp) =>
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        if (!resp.IsError())
                                        {
                                            // After a successful download the saved copy becomes
                                            // the current local model.
                                            cur_model_file = selected_file;
                                            MessageBoxUtils.UCSuccess(LanguageManager.GetString("ThreeD_Trellis_SaveSuccess") + selected_file, this);
                                        }
                                        else
                                        {
                                            MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_DownloadFailed") + resp.GetErrorInfo(), this);
                                        }
                                    });
                                });
                            }
                        }
                        catch (Exception e)
                        {
                            MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_SaveFailed") + e.Message, this);
                        }
                    }
                }, "*.glb|*.glb", name);
            });
        }

        // 内部保存为OBJ（自动嵌入贴图：OBJ + MTL + 贴图）
        private void saveAsObj()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                string name = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".obj";
                // The callback is async so the OBJ export can await the browser without blocking
                // the dialog code.
                FileUtils.SaveFileSelect(async (bool IsSelected, string selected_file) =>
                {
                    if (!IsSelected) return;
                    try
                    {
                        // browser 就是当前正在渲染 GLB 的实例
                        bool ok = await ModelExportHelper.ExportObjBundleAsync(browser, selected_file);
                        // The export reads the model currently rendered in the browser, and its
                        // result is reported on the UI thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (ok)
                            {
                                // The success message names the folder, since the export writes
                                // several files next to the chosen one.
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
                }, "*.obj|*.obj", name);
            });
        }

        // 模型拖拽到保存区
        private void Img_SaveModel_Drop(object sender, DragEventArgs e)
        {
            // Only the first dropped path is used.
            string[] strPath = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (strPath != null && strPath.Length > 0)
            {
                string dragFile = strPath[0];
                try
                {
                    if (File.Exists(cur_model_file))
                    {
                        // The drop target is treated as a folder and the model keeps its file
                        // name, overwriting a file of the same name.
                        string targetFile = Path.Combine(dragFile, Path.GetFileName(cur_model_file));
                        File.Copy(cur_model_file, targetFile, true);
                        MessageBoxUtils.UCSuccess(LanguageManager.GetString("ThreeD_Trellis_SavedTo") + targetFile, this);
                    }
                    else
                    {
                        MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_FileNotExist"), this);
                    }
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(ex.Message, this);
                }
            }
        }

        #endregion

        #region 生成记录保存

        // 保存模型到生成历史
        private void saveToHistory(string modelPath)
        {
            try
            {
                // 保存输入图片路径用于预览
                if (!string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
                {
                    // 将输入图片复制到模型缓存目录，与模型文件同名的png
                    string modelFileName = Path.GetFileNameWithoutExtension(modelPath);
                    // The preview sits next to the model with the same base name, e.g.
                    // 12345678.glb gives 12345678.png in the cache folder.
                    string previewImagePath = model_cache_path + modelFileName + ".png";
                    
                    // 将任意图片转换为 PNG 保存（WPF Image 控件只能解码 PNG/JPG/BMP）
                    try
                    {
                        // Re-encoding through System.Drawing turns any input format it can read
                        // into PNG.
                        using (var srcImage = System.Drawing.Image.FromFile(selected_upfile))
                        {
                            srcImage.Save(previewImagePath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        Trace.WriteLine("输入图片已保存: " + previewImagePath);
                    }
                    catch (Exception ex)
                    {
                        // If conversion fails the original bytes are copied under the .png name,
                        // and errors from that copy are ignored.
                        Trace.WriteLine("保存输入图片失败: " + ex.Message);
                        // 备选方案：直接复制原始文件
                        try { File.Copy(selected_upfile, previewImagePath, true); } catch { }
                    }
                }

                // 触发刷新生成历史
                if (threeDModel.C_TDM_GenHistory != null)
                {
                    // Re-running the history control's doInit refreshes its list so the new model
                    // appears.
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

        #endregion

        #region 界面布局更新方法

        // 更新父类按钮
        private void updateParentBtn()
        {
            // The generate button on the parent is enabled again through the UI dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                threeDModel.updateBtn_GenModel(true);
            });
        }

        // 生成中等待视图UI更新
        private void toggleGeningView(bool isShowGeningView)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The generating state shows the spinner and progress area and hides the prompt
                // text.
                if (isShowGeningView)
                {
                    G_GeningModel.Visibility = Visibility.Visible;
                    G_Processing.Visibility = Visibility.Visible;
                    TB_GenWaiting.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Leaving the generating state also stops the simulated progress timer so it
                    // no longer updates the bar.
                    G_GeningModel.Visibility = Visibility.Collapsed;
                    G_Processing.Visibility = Visibility.Collapsed;
                    // 如果进度条定时器在运行，则停止
                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }
                }
            });
        }

        // 用于外部调用的显示和关闭模型
        private void showModel(bool isShow)
        {
            // The result grid and the prompt text are shown alternately; the status area then
            // follows isGening.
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
                // When idle the bar is collapsed and the margin is uniform; while generating the
                // bar shows and the top margin is removed to make room for it.
                if (!isGening)
                {
                    TB_GenWaiting.Text = LanguageManager.GetString("TDM_WaitingGen");
                    PB_Status.Visibility = Visibility.Collapsed;
                    G_GenStatus_Panel.Margin = new Thickness(5);
                    G_Processing.Visibility = Visibility.Collapsed;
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
        #endregion

        #region 外部调用方法
        // 激活该界面UI
        public void active()
        {
            // Called when this panel becomes visible again, so the three.js loop resumes.
            resumeRendering();
        }
        // 关闭该界面UI
        public void deactive()
        {
            // A pending delayed drag is cancelled before rendering is paused, so no drag starts
            // after the panel is hidden.
            dragTimer?.Stop();
            pauseRendering();
        }
        // 暂停3D渲染以节省GPU资源
        public void pauseRendering()
        {
            ThreeJsHelper.PauseBrowserRendering(browser);
        }
        // 恢复3D渲染正常显示
        public void resumeRendering()
        {
            ThreeJsHelper.ResumeBrowserRendering(browser);
        }

        // 释放资源
        public void stop()
        {
            // The loop flag is cleared before the thread is interrupted, so the interrupt ends a
            // sleep and the loop does not continue.
            taskQueryThreadWoring = false;
            progressTimer?.Stop();
            dragTimer?.Stop();
            if (taskQueryThread != null)
            {
                taskQueryThread.Interrupt();
            }
            if (browser != null)
            {
                // After disposal the host panel is cleared and the field set to null, so a later
                // loadModel creates a new browser.
                ThreeJsHelper.DisposeBrowser(browser);
                LoaderBrowser.Children.Clear();
                browser = null;
            }
        }        
        #endregion

        #region 进度条相关
        // 添加定时器启动方法
        private void startProgressTimer()
        {
            // The timer and its tick handler are created once; later calls only restart it.
            if (progressTimer == null)
            {
                progressTimer = new DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromSeconds(1);
                progressTimer.Tick += (ss, ee) =>
                {
                    // 检查超时
                    var elapsed = (DateTime.Now - genStartTime).TotalSeconds;
                    // This 300-second limit counts from startProgressTimer and is separate from
                    // the 600-second poll limit in the query thread. It also stops polling, so a
                    // late result cannot reopen the view after the reset.
                    if (elapsed > GEN_TIMEOUT_SECONDS)
                    {
                        // On timeout the epoch is bumped and the queue drained before the reset,
                        // so pending polls end and their callbacks are ignored.
                        Trace.WriteLine($"⚠️ TDM_FalTrellis: 检测到超时");
                        pollEpoch++;
                        isTaskWorking = false;
                        while (task_query_queue.TryDequeue(out _)) { }
                        ResetGenState(LanguageManager.GetString("ThreeD_Trellis_Timeout"));
                        return;
                    }
                    
                    progress++;
                    // One point per tick on a 180-tick scale, rounded to whole percent, e.g. tick
                    // 90 gives 50.
                    double pro = double.Parse(((double)progress / simPercentBase * 100).ToString("F0"));
                    // Tick 170 gives 94 and tick 171 gives 95, so the bar holds at 94 until
                    // success sets 100 or the timeout fires.
                    if (pro < 95) // 最大只到95，任务完成才100
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            PB_Status.Progress = pro;
                        });
                    }
                };
            }
            // A running timer is stopped first so the restart also resets its interval.
            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }
            
            // 记录开始时间用于超时检测
            genStartTime = DateTime.Now;
            
            // 设置并显示状态进度条
            G_Processing.Visibility = Visibility.Visible;
            // Progress restarts at zero for each submission.
            progress = 0; // 重置进度
            progressTimer.Start();
        }

        /// <summary>
        /// 重置生成状态（用于取消或错误时，确保状态正确恢复）
        /// </summary>
        private void ResetGenState(string message = "")
        {
            // Runs on the UI thread, so timer ticks and worker callbacks can call it alike.
            SysUtils.RunOnMain(() =>
            {
                try
                {
                    // Clears the generating flag, stops the timer, empties the bar and re-enables
                    // the parent's generate button, then shows the message only when one was
                    // given.
                    isGening = false;
                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }
                    progress = 0;
                    PB_Status.Progress = 0;
                    G_Processing.Visibility = Visibility.Collapsed;
                    // 更新父按钮状态
                    threeDModel?.updateBtn_GenModel(true);
                    if (!string.IsNullOrEmpty(message))
                    {
                        MessageBoxUtils.Info(message);
                    }
                    Trace.WriteLine("✓ TDM_FalTrellis: 生成状态已重置");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"⚠️ TDM_FalTrellis: 重置生成状态时出错: {ex.Message}");
                }
            });
        }
        #endregion

    }
}
