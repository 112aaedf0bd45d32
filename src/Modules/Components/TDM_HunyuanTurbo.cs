/*
 * Turns a user's image into a GLB 3D model through a remote job API and shows the result in an
 * embedded Chromium three.js viewer inside a WPF control. doInit runs once: it creates the API
 * client and the cache folder, schedules the bundled example model, and starts a background
 * polling thread. doGenModel preprocesses the image, submits it and enqueues the returned job id;
 * the thread dequeues ids, queries status, re-enqueues pending jobs, and on success downloads the
 * GLB, saves a history preview and reloads the viewer. The thread, API callbacks and UI share
 * task_query_queue, isTaskWorking, pollEpoch and dateTimeStart; bumping pollEpoch and draining the
 * queue cancels any job in flight. Saving, dragging out and full-screen all work from
 * cur_model_file, or from cur_model_url when there is no local file.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// TDM_HunyuanTurbo.xaml 的交互逻辑
    /// </summary>
    public partial class TDM_HunyuanTurbo : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        bool isLoadHistory = false;

        /// <summary>
        /// Set by doGenModel and cleared on success (500 ms after the bar fills), on job failure,
        /// on submit error and in ResetGenState; showModel reads it to choose between the waiting
        /// layout and the generating layout.
        /// </summary>
        public bool isGening = false;
        /// <summary>
        /// progress counts the one-second ticks of the simulated progress bar; startProgressTimer
        /// and ResetGenState set it back to zero.
        /// </summary>
        int progress = 0, progress_max = 100;
        /// <summary>
        /// Number of ticks that map to 100 percent. For example, 90 ticks give 90/180*100 = 50
        /// percent.
        /// </summary>
        int simPercentBase = 180;
        DispatcherTimer progressTimer;
        /// <summary>
        /// One-shot delay between a mouse-down on the save thumbnail and the start of the file
        /// drag.
        /// </summary>
        DispatcherTimer dragTimer;
        /// <summary>
        /// Reset by every startProgressTimer call; the progress tick compares against it to detect
        /// the UI-side timeout.
        /// </summary>
        DateTime genStartTime = DateTime.Now;
        /// <summary>
        /// UI-side limit enforced by the progress timer. It is independent of MAX_POLL_SECONDS,
        /// which the polling thread measures from dateTimeStart.
        /// </summary>
        const int GEN_TIMEOUT_SECONDS = 300;

        /// <summary>
        /// The Image element that was last pressed; createFileDrag uses it as the drag source.
        /// </summary>
        private System.Windows.Controls.Image curImgThumb;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        string thumb_file = "";
        /// <summary>
        /// Path of the user's original image, not the preprocessed JPEG. saveToHistory turns it
        /// into the preview PNG, and loading a history entry replaces it with that entry's preview.
        /// </summary>
        string selected_upfile = "";
        /// <summary>
        /// Local GLB shown in the viewer. It is empty while a job runs, holds the example model
        /// after startup, and holds the downloaded cache file after success.
        /// </summary>
        string cur_model_file = "";
        /// <summary>
        /// Remote GLB address of the last successful job; it is cleared when a new job starts or a
        /// history model loads.
        /// </summary>
        string cur_model_url = "";

        ThreeDModel threeDModel;
        FalHunyuanTurboAPI falTrellisAPI;

        /// <summary>
        /// Created lazily by loadModel and disposed and nulled by stop, so any code that uses it
        /// must allow for null.
        /// </summary>
        ChromiumWebBrowser browser;
        Thread taskQueryThread;
        /// <summary>
        /// Loop flag for the polling thread; stop clears it so the loop exits after its current
        /// sleep.
        /// </summary>
        bool taskQueryThreadWoring = false;
        /// <summary>
        /// True while a status query or a download is outstanding; the loop starts no new query
        /// while it is set. It is volatile because the polling thread, API callbacks and the UI
        /// thread all write it.
        /// </summary>
        volatile bool isTaskWorking = false;
        /// <summary>
        /// Generation counter. Each query captures it, and any later increment (new submit or
        /// timeout) makes that query's callback return without acting.
        /// </summary>
        volatile int pollEpoch = 0;
        const int MAX_POLL_SECONDS = 600;
        /// <summary>
        /// Job ids waiting for their next status query. A pending job is enqueued again after each
        /// query, so this queue is what makes polling repeat.
        /// </summary>
        ConcurrentQueue<string> task_query_queue = new ConcurrentQueue<string>();
        /// <summary>
        /// Folder for downloaded GLBs, temporary upload JPEGs and preview PNGs; doInit creates it
        /// if missing.
        /// </summary>
        string model_cache_path = Environment.CurrentDirectory + @"\modelcache\hunyuanturbo\";
        string default_model_path = "";
        /// <summary>
        /// Start of the current wait window, used both for the 600 s poll limit and the seconds
        /// shown to the user. It is reset on a new id, on submit and before a download.
        /// </summary>
        DateTime dateTimeStart;
        bool isFullScreenMode = false;

        public TDM_HunyuanTurbo()
        {
            InitializeComponent();
            // Binding the control to itself lets XAML bindings resolve against its own properties,
            // with change notices raised through OnPropertyChanged.
            this.DataContext = this;
        }
        bool isFirstInit = true;
        public void doInit(ThreeDModel threeDModel)
        {
            // Guard so the API client, timers and polling thread are created once; isFirstInit is
            // set false only at the end, after the thread has started.
            if (!isFirstInit) return;
            this.threeDModel = threeDModel;

            // doGenModel also creates the client if it is still null, so a submit works even
            // before doInit.
            falTrellisAPI = new FalHunyuanTurboAPI();

            CefSharpUtils.Init(this);

            if (!Directory.Exists(model_cache_path))
            {
                Directory.CreateDirectory(model_cache_path);
            }

            TB_GenWaiting.Text = LanguageManager.GetString("TDM_UploadAndRun");

            // Runs before the polling thread starts; it only schedules the example model's viewer
            // load 800 ms later.
            loadDefaultModel();

            dragTimer = new System.Windows.Threading.DispatcherTimer();
            // The tick stops the timer first, so each mouse-down produces at most one DoDragDrop
            // call.
            dragTimer.Tick += delegate (object ss, EventArgs ee)
            {
                dragTimer.Stop();
                createFileDrag();
            };
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);

            // Polling loop: on each pass it either enforces the timeout, or starts one query for
            // the next queued id, then sleeps. Queries never overlap because isTaskWorking is set
            // before a query and cleared only by its callback.
            taskQueryThread = new Thread(() =>
            {
                try
                {
                    taskQueryThreadWoring = true;
                    isTaskWorking = false;
                    dateTimeStart = DateTime.Now;
                    // Last id queried. dateTimeStart is reset only when the id changes, so a job
                    // that keeps coming back as pending keeps adding to its wait time instead of
                    // restarting the clock.
                    string oldIndex = "";
                    while (taskQueryThreadWoring)
                    {
                        // Fires only when a job is in flight or queued and 600 s have passed since
                        // dateTimeStart. It clears the flag, bumps pollEpoch so a late callback is
                        // ignored, drains the queue and restores the UI with a timeout error.
                        if ((isTaskWorking || task_query_queue.Count > 0) && (DateTime.Now - dateTimeStart).TotalSeconds > MAX_POLL_SECONDS)
                        {
                            isTaskWorking = false;
                            pollEpoch++;
                            while (task_query_queue.TryDequeue(out _)) { }
                            oldIndex = "";
                            SysUtils.RunOnMain(() =>
                            {
                                toggleGeningView(false);
                                updateParentBtn();
                                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_Timeout"), this);
                            });
                        }
                        else if (!isTaskWorking && task_query_queue.Count > 0)
                        {
                            // Set before dequeuing so that, while this query's callback is
                            // outstanding, later passes of the loop go straight to sleep.
                            isTaskWorking = true;
                            string id;
                            // A failed dequeue or a null or empty id is dropped and the flag is
                            // cleared, so nothing is polled for it.
                            if (!task_query_queue.TryDequeue(out id) || id == null || id.Length <= 0)
                            {
                                isTaskWorking = false;
                            }
                            else
                            {
                                if (!oldIndex.Equals(id))
                                {
                                    dateTimeStart = DateTime.Now;
                                }
                                oldIndex = id;
                                // Captured per query; the check inside the callback compares it
                                // with the current pollEpoch.
                                int epoch = pollEpoch;
                                falTrellisAPI.query(id, delegate (ResponseData resp)
                                {
                                    // Drops results that belong to a job cancelled by a timeout or
                                    // replaced by a newer doGenModel submit after this query was
                                    // sent.
                                    if (epoch != pollEpoch) { return; }
                                    if (!resp.IsError())
                                    {
                                        string status = resp.GetString("status");
                                        System.Diagnostics.Trace.WriteLine($"FalHunyuanTurbo 任务状态: {status}");

                                        // Still running: the status, elapsed seconds and queue
                                        // position go to the log, the same id is enqueued again
                                        // and the flag is cleared, so a later pass queries it
                                        // again.
                                        if (status.Equals("pending") || status.Equals("processing"))
                                        {
                                            // Measured from dateTimeStart, which keeps running
                                            // across repeated queries of the same id. For example,
                                            // a job submitted 42 s ago shows 42 here.
                                            int waitSeconds = (int)(DateTime.Now - dateTimeStart).TotalSeconds;
                                            int queuePosition = resp.GetInt("queue_position");
                                            bool isPending = status.Equals("pending");
                                            SysUtils.RunOnMain(() =>
                                            {
                                                // A queue position of zero or less leaves queueInfo
                                                // empty, so the message shows only status and time.
                                                string queueInfo = queuePosition > 0 ?
                                                    string.Format(LanguageManager.GetString("ThreeD_Trellis_QueuePos"), queuePosition) : "";
                                                string statusText = isPending ? LanguageManager.GetString("ThreeD_Trellis_StatusPending") :
                                                    LanguageManager.GetString("ThreeD_Trellis_StatusProcessing");
                                                updateLogs(string.Format(LanguageManager.GetString("ThreeD_Trellis_WaitingMsg"), statusText, waitSeconds, queueInfo) + "\n\n" +
                                                    LanguageManager.GetString("ThreeD_Trellis_TimeEstimate"));
                                            });
                                            task_query_queue.Enqueue(id);
                                            isTaskWorking = false;
                                            return;
                                        }
                                        else if (status.Equals("succeeded"))
                                        {
                                            // Stored right away so that full-screen and GLB save
                                            // can use the remote file even before the download
                                            // below finishes.
                                            string glbUrl = resp.GetString("glb_url");
                                            cur_model_url = glbUrl;
                                            string random_name = ComUtils.GenRandNumString(8);
                                            string file_name = random_name + ".glb";
                                            string save_path = model_cache_path + file_name;

                                            SysUtils.RunOnMain(() =>
                                            {
                                                // The simulated bar jumps to 100; it is hidden, and
                                                // isGening cleared, 500 ms later so the full bar is
                                                // visible briefly.
                                                progressTimer?.Stop();
                                                PB_Status.Progress = 100;
                                                SysUtils.delayRun(500, () =>
                                                {
                                                    PB_Status.Visibility = Visibility.Hidden;
                                                    isGening = false;
                                                });
                                                updateLogs(LanguageManager.GetString("ThreeD_Trellis_GenDone"));
                                            });

                                            // Gives the download its own 600 s window.
                                            // isTaskWorking stays true throughout, so the loop
                                            // issues no further queries.
                                            dateTimeStart = DateTime.Now;

                                            falTrellisAPI.downloadModel(glbUrl, save_path, delegate (ResponseData downloadResp)
                                            {
                                                // The download callback clears the flag whether or
                                                // not the download succeeded; the succeeded id was
                                                // never enqueued again, so polling for this job ends
                                                // here.
                                                isTaskWorking = false;
                                                // The GLB rewrite runs on a pool thread, and only
                                                // after a successful download; UI work is posted
                                                // back to the main thread afterwards.
                                                System.Threading.Tasks.Task.Run(() =>
                                                {
                                                    if (!downloadResp.IsError())
                                                    {
                                                        GlbUtils.MakeInternalNamesUnique(save_path);
                                                    }
                                                    SysUtils.RunOnMain(() =>
                                                    {
                                                        updateParentBtn();
                                                        toggleGeningView(false);
                                                        // On success the cache file becomes the current
                                                        // model, gets a history preview and is loaded. On
                                                        // failure cur_model_file stays empty, so the reload
                                                        // hands the viewer only cur_model_url.
                                                        if (!downloadResp.IsError())
                                                        {
                                                            cur_model_file = save_path;
                                                            updateLogs(LanguageManager.GetString("ThreeD_Trellis_DownloadDone"));
                                                            saveToHistory(save_path);
                                                            reloadModel();
                                                        }
                                                        else
                                                        {
                                                            updateLogs(LanguageManager.GetString("ThreeD_Trellis_Loading"));
                                                            reloadModel();
                                                        }
                                                    });
                                                });
                                            });
                                        }
                                        else if (status.Equals("failed"))
                                        {
                                            // Terminal failure: the id is not enqueued again, so
                                            // polling stops, and the error text falls back to a
                                            // generic message when the response has none.
                                            isTaskWorking = false;
                                            isGening = false;
                                            string error = resp.GetString("error");
                                            SysUtils.RunOnMain(() =>
                                            {
                                                toggleGeningView(false);
                                                updateParentBtn();
                                                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_GenFailed") +
                                                    (string.IsNullOrEmpty(error) ? LanguageManager.GetString("ThreeD_Trellis_UnknownError") : error), this);
                                            });
                                        }
                                        else
                                        {
                                            // An unrecognised status is treated like pending: the
                                            // id is enqueued again without updating the log.
                                            task_query_queue.Enqueue(id);
                                            isTaskWorking = false;
                                        }
                                    }
                                    else
                                    {
                                        // Error responses are retried the same way, so transient
                                        // query failures keep polling until the 600 s limit.
                                        task_query_queue.Enqueue(id);
                                        isTaskWorking = false;
                                    }
                                });
                            }
                        }
                        // Sleeps 1 s while a query or download is outstanding, or 3 s when idle.
                        Thread.Sleep(isTaskWorking ? 1000 : 3000);
                    }
                    taskQueryThreadWoring = false;
                    System.Diagnostics.Trace.WriteLine("FalHunyuanTurbo查询线程已结束...");
                }
                catch (Exception ee)
                {
                    // Also the exit path after stop: Thread.Interrupt on a sleeping thread raises
                    // ThreadInterruptedException, which lands here.
                    System.Diagnostics.Trace.WriteLine($"FalHunyuanTurbo查询线程异常：{ee.Message}");
                }
            });
            taskQueryThread.Start();
            isFirstInit = false;
        }

        /// <summary>
        /// Replaces the whole log text rather than appending. A non-empty message has '|' turned
        /// into line breaks and gets a trailing newline. Dispatcher.Invoke makes this callable from
        /// any thread, and it runs inline when already on the UI thread.
        /// </summary>
        void updateLogs(string logs)
        {
            if (logs.Length > 0)
            {
                logs = logs.Replace("|", "\n");
                logs += "\n";
            }
            Application.Current.Dispatcher.Invoke(delegate
            {
                TB_Logs.Text = logs;
                TB_Logs.ScrollToEnd();
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The panel width is copied once when the control loads; it does not follow later
            // resizes of the parent.
            SP_Panel.Width = threeDModel.ActualWidth;
        }

        /// <summary>
        /// Runs from the dragTimer tick. WPF's DoDragDrop blocks until the drop finishes, and
        /// nothing happens when the current model file does not exist.
        /// </summary>
        void createFileDrag()
        {
            if (File.Exists(cur_model_file))
            {
                DataObject data = new DataObject(DataFormats.FileDrop, new string[] { cur_model_file });
                DragDrop.DoDragDrop(curImgThumb, data, DragDropEffects.Copy);
            }
        }
        /// <summary>
        /// Accepts only file-list drops, as a copy; anything else shows the no-drop cursor.
        /// </summary>
        private void Model_DragEnter(object sender, DragEventArgs e)
        {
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
            // Calls the page's resetView function. It does nothing without a browser, and the
            // script itself returns when no model is loaded.
            browser?.ExecuteScriptAsync("resetView()");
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

        /// <summary>
        /// Requires either a remote URL or an existing local file. The local file wins: when it
        /// exists, url is passed as null. The static open and close events are subscribed on each
        /// entry and unsubscribed in OnFullScreenClosed, so handlers do not pile up.
        /// </summary>
        private void enterFullScreen()
        {
            if (string.IsNullOrEmpty(cur_model_url))
            {
                if (string.IsNullOrEmpty(cur_model_file) || !File.Exists(cur_model_file))
                {
                    MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_NeedGenFirstFullscreen"), this);
                    return;
                }
            }
            string localPath = (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file)) ? cur_model_file : null;
            string url = (localPath == null && !string.IsNullOrEmpty(cur_model_url)) ? cur_model_url : null;
            string htmlContent = GetModelViewerHtml();
            ThreeDModelFullWindow.OnFullScreenOpened += OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed += OnFullScreenClosed;
            ThreeDModelFullWindow.ShowModel(Window.GetWindow(this), htmlContent, url, localPath, null);
        }

        private void exitFullScreen()
        {
            // Only runs the close handler: the icon and the flag go back, and the static event
            // handlers are detached.
            OnFullScreenClosed();
        }

        private void OnFullScreenOpened()
        {
            // Called from the static open event; it records the mode and swaps in the
            // exit-full-screen icon.
            isFullScreenMode = true;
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
            // Detaching here pairs with the subscriptions in enterFullScreen, so each entry leaves
            // at most one handler of each kind attached.
            ThreeDModelFullWindow.OnFullScreenOpened -= OnFullScreenOpened;
            ThreeDModelFullWindow.OnFullScreenClosed -= OnFullScreenClosed;
        }

        /// <summary>
        /// 预处理图片，确保符合 FalHunyuanTurbo API 要求
        /// - 最大1024x1024
        /// - 输出JPEG格式
        /// </summary>
        private string preprocessImage(string imagePath)
        {
            // Returns either the original path or a new temporary JPEG in the cache folder. Any
            // failure, such as an unreadable image or a missing JPEG encoder, is caught and falls
            // back to the original path.
            try
            {
                using (var originalImage = System.Drawing.Image.FromFile(imagePath))
                {
                    int width = originalImage.Width;
                    int height = originalImage.Height;

                    // 检查是否需要缩放（超过1024）
                    if (width > 1024 || height > 1024)
                    {
                        // 计算等比缩放比例
                        double ratio = Math.Min(1024.0 / width, 1024.0 / height);
                        // The casts truncate. For example, 2048x1536 gives ratio min(0.5, 0.667) =
                        // 0.5, so the image becomes 1024x768; 3000x1000 gives ratio 0.3413 and
                        // becomes 1024x341.
                        int newWidth = (int)(width * ratio);
                        int newHeight = (int)(height * ratio);

                        System.Diagnostics.Trace.WriteLine($"图片缩放: {width}x{height} -> {newWidth}x{newHeight}");

                        using (var resizedImage = new System.Drawing.Bitmap(newWidth, newHeight))
                        {
                            using (var graphics = System.Drawing.Graphics.FromImage(resizedImage))
                            {
                                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                graphics.DrawImage(originalImage, 0, 0, newWidth, newHeight);
                            }

                            // 保存为JPEG格式
                            string tempPath = Path.Combine(model_cache_path, $"temp_upload_{DateTime.Now.Ticks}.jpg");
                            // First throws if no JPEG encoder is registered; the outer catch then
                            // returns the original path.
                            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                            var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                            encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                            resizedImage.Save(tempPath, codec, encoderParams);

                            return tempPath;
                        }
                    }
                    // 不需要缩放，但仍需转换为JPEG格式
                    else
                    {
                        // The comparison ignores case, so .JPG and .Jpeg files under 1024 pixels
                        // are passed through unchanged without re-encoding.
                        string ext = Path.GetExtension(imagePath).ToLower();
                        if (ext != ".jpg" && ext != ".jpeg")
                        {
                            // 需要格式转换
                            string tempPath = Path.Combine(model_cache_path, $"temp_upload_{DateTime.Now.Ticks}.jpg");
                            var codec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                            var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                            encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                            originalImage.Save(tempPath, codec, encoderParams);
                            System.Diagnostics.Trace.WriteLine($"图片格式转换: {ext} -> .jpg");
                            return tempPath;
                        }
                        return imagePath;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"图片预处理失败: {ex.Message}");
                return imagePath;
            }
        }

        /// <summary>
        /// Call order matters: the flags and views are reset, the image is preprocessed on the
        /// calling thread, and only then is it submitted. The polling thread picks up the job after
        /// the run callback enqueues its id.
        /// </summary>
        public void doGenModel(string selected_upfile)
        {
            if (falTrellisAPI == null)
            {
                falTrellisAPI = new FalHunyuanTurboAPI();
            }

            isGening = true;
            showModel(false);
            // The original path, not the processed one, is kept because saveToHistory builds the
            // preview from it.
            this.selected_upfile = selected_upfile;
            // Clearing both model references makes saveModel and enterFullScreen refuse until this
            // job produces a new result.
            cur_model_file = "";
            cur_model_url = "";
            toggleGeningView(true);
            updateLogs(LanguageManager.GetString("ThreeD_Trellis_ProcessingImg"));

            string processedImage = preprocessImage(selected_upfile);
            System.Diagnostics.Trace.WriteLine($"上传图片: {processedImage}");

            updateLogs(LanguageManager.GetString("ThreeD_Trellis_Submitting"));

            falTrellisAPI.run(processedImage, delegate (ResponseData resp)
            {
                if (!resp.IsError())
                {
                    string id = resp.GetString("id");
                    // Cancels any earlier job before queuing the new one: a fresh wait window, a
                    // bumped epoch so older callbacks are ignored, a cleared flag and a drained
                    // queue, with the new id enqueued last.
                    dateTimeStart = DateTime.Now;
                    pollEpoch++;
                    isTaskWorking = false;
                    while (task_query_queue.TryDequeue(out _)) { }
                    task_query_queue.Enqueue(id);
                    SysUtils.RunOnMain(() =>
                    {
                        MsgBroadcaster.UpdateScoreEvent();
                        // Restarts the simulated bar and the 300 s UI-side timeout from zero for
                        // this job.
                        startProgressTimer();
                        updateLogs(LanguageManager.GetString("ThreeD_Trellis_Submitted"));
                    });
                }
                else
                {
                    // A submit error never reaches the queue. The UI is restored here and an abort
                    // is broadcast.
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

        /// <summary>
        /// The parameter shadows the field of the same name. With a history entry set, that entry's
        /// file becomes the model and its preview becomes selected_upfile. Either way the HTML is
        /// reloaded, and the model itself is loaded later in Browser_FrameLoadEnd.
        /// </summary>
        public void reloadModel(bool isLoadHistory = false)
        {
            this.isLoadHistory = isLoadHistory;

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (isLoadHistory && threeDModel.historyModelItem != null)
                {
                    cur_model_file = threeDModel.historyModelItem.FilePath;
                    cur_model_url = "";
                    if (!string.IsNullOrEmpty(threeDModel.historyModelItem.PreviewImagePath) &&
                        System.IO.File.Exists(threeDModel.historyModelItem.PreviewImagePath))
                    {
                        selected_upfile = threeDModel.historyModelItem.PreviewImagePath;
                    }
                    System.Diagnostics.Trace.WriteLine($"加载历史模型: {cur_model_file}");
                }

                CefSharpUtils.Init(this);
                // The first call builds the browser through loadModel; later calls only reload the
                // page in the existing browser.
                if (browser == null)
                {
                    loadModel();
                }
                else
                {
                    string htmlContent = GetModelViewerHtml();
                    browser.LoadHtml(htmlContent, "local://app/viewer/");
                }
                showModel(true);
            });
        }

        /// <summary>
        /// Uses the first existing file among four candidates under the working directory and the
        /// application base directory. The viewer is loaded on the dispatcher after an 800 ms sleep
        /// on a pool thread, and errors are only traced.
        /// </summary>
        private void loadDefaultModel()
        {
            string[] possiblePaths = new string[]
            {
                Environment.CurrentDirectory + @"\web\Trellis_example.glb",
                Environment.CurrentDirectory + @"\Resource\Assets\Trellis_example.glb",
                AppDomain.CurrentDomain.BaseDirectory + @"web\Trellis_example.glb",
                AppDomain.CurrentDomain.BaseDirectory + @"Resource\Assets\Trellis_example.glb"
            };

            foreach (var path in possiblePaths)
            {
                if (System.IO.File.Exists(path))
                {
                    default_model_path = path;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(default_model_path) && System.IO.File.Exists(default_model_path))
            {
                // Making the example the current model lets save, drag-out and full-screen work
                // before any generation.
                cur_model_file = default_model_path;
                cur_model_url = "";
                System.Diagnostics.Trace.WriteLine($"加载默认示例模型: {default_model_path}");

                System.Threading.Tasks.Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(800);
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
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
            else
            {
                System.Diagnostics.Trace.WriteLine($"默认示例模型不存在，已检查路径: {string.Join(", ", possiblePaths)}");
            }
        }

        /// <summary>
        /// The browser is built and its event handlers attached only once. Every call reloads the
        /// page, which raises FrameLoadEnd and so loads the current model.
        /// </summary>
        private void loadModel()
        {
            CefSharpUtils.Init(this);
            if (browser == null)
            {
                browser = new ChromiumWebBrowser();
                browser.FrameLoadEnd += Browser_FrameLoadEnd;
                browser.ConsoleMessage += Browser_ConsoleMessage;
                browser.JavascriptMessageReceived += Browser_JavascriptMessageReceived;
                LoaderBrowser.Children.Add(browser);
            }

            string htmlContent = GetModelViewerHtml();
            browser.LoadHtml(htmlContent, "local://app/viewer/");
        }

        /// <summary>
        /// Builds a self-contained viewer page from the helper's inline scripts and a scene setup.
        /// The page exposes three functions: resetView, nextFallback and load_model. Localized
        /// texts are placed straight into the markup and the script strings.
        /// </summary>
        private string GetModelViewerHtml()
        {
            StringBuilder html = new StringBuilder();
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
            html.Append(ThreeJsHelper.GetInlineScripts(false, false));
            html.Append("<script>");
            html.Append("var scene,camera,renderer,controls,model;");
            html.Append("function init(){");
            html.Append("var container=document.getElementById('container');");
            html.Append("scene=new THREE.Scene();");
            html.Append("camera=new THREE.PerspectiveCamera(45,window.innerWidth/window.innerHeight,0.1,1000);");
            html.Append("camera.position.set(2,2,5);");
            html.Append("renderer=new THREE.WebGLRenderer({antialias:true,alpha:true});");
            html.Append("renderer.setSize(window.innerWidth,window.innerHeight);");
            // The pixel ratio is capped at 1.0, so high-DPI screens render at CSS resolution.
            html.Append("renderer.setPixelRatio(Math.min(window.devicePixelRatio||1,1.0));");
            html.Append("container.appendChild(renderer.domElement);");
            html.Append("scene.add(new THREE.AmbientLight(0xffffff,2.0));");
            html.Append("scene.add(new THREE.HemisphereLight(0xffffff,0xffffff,1.5));");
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
            // When __dtRenderActive is false the loop returns without scheduling another frame, so
            // it stops. While active, frames that __dtShouldRender rejects are skipped but still
            // rescheduled. Both names come from GetRenderLoopControlScript.
            html.Append("function animate(t){if(!__dtRenderActive)return;__dtAnimationFrame=requestAnimationFrame(animate);if(!__dtShouldRender(t))return;controls.update();renderer.render(scene,camera);}animate();}");
            // Frames the model at 1.5 times its largest dimension. A freshly loaded model is
            // normalised to size 2, giving dist 3 and a camera at (3, 3, 6) looking at the box
            // centre.
            html.Append("function resetView(){if(!model)return;var box=new THREE.Box3().setFromObject(model);var center=box.getCenter(new THREE.Vector3());var size=box.getSize(new THREE.Vector3());var maxDim=Math.max(size.x,size.y,size.z);var dist=maxDim*1.5;camera.position.set(dist,dist,dist*2);camera.lookAt(center);controls.target.copy(center);controls.update();}");
            // Takes either one URL or a list, and returns the first entry that differs from the
            // URL that just failed, plus the remaining entries. For example, (['a','b'], 'a')
            // gives {url:'b', rest:[]}; it returns null when nothing is left.
            html.Append("function nextFallback(fallbackUrl,currentUrl){var list=Array.isArray(fallbackUrl)?fallbackUrl.slice():(fallbackUrl?[fallbackUrl]:[]);while(list.length){var next=list.shift();if(next&&next!==currentUrl)return{url:next,rest:list};}return null;}");
            html.Append("function load_model(url,isExport,fallbackUrl){");
            html.Append("console.log('Loading:',url);");
            html.Append("document.getElementById('loading').innerHTML='<div class=spinner></div><div>" + LanguageManager.GetString("ThreeD_Trellis_HtmlLoading") + "</div>';");
            html.Append("document.getElementById('loading').style.display='block';");
            // The previous model is removed from the scene before loading, so only one model is
            // ever shown.
            html.Append("if(model){scene.remove(model);model=null;}");
            html.Append("var loader=new THREE.GLTFLoader();");
            html.Append("loader.load(url,function(gltf){");
            html.Append("model=gltf.scene;");
            html.Append("var box=new THREE.Box3().setFromObject(model);");
            html.Append("var center=box.getCenter(new THREE.Vector3());");
            html.Append("var size=box.getSize(new THREE.Vector3());");
            html.Append("var maxDim=Math.max(size.x,size.y,size.z);");
            // Scales the largest side to 2 units and moves the centre to the origin. For example,
            // a box spanning x 0..4 has size 4 and centre 2, so it gets scale 0.5 and is shifted
            // by -1, ending at -1..1.
            html.Append("model.scale.setScalar(2/maxDim);");
            html.Append("model.position.sub(center.multiplyScalar(2/maxDim));");
            html.Append("scene.add(model);");
            html.Append("document.getElementById('loading').style.display='none';");
            html.Append("console.log('Model loaded');");
            // A percentage is shown only when the response reports a total size; otherwise the
            // spinner text stays as it is.
            html.Append("},function(xhr){if(xhr.total>0){var p=Math.round(xhr.loaded/xhr.total*100);document.getElementById('loading').innerHTML='<div class=spinner></div><div>'+p+'%</div>';}");
            // The message is taken from err.message, then err.type, then the HTTP status. The next
            // fallback URL is tried with the remaining list; once none is left, the failure text
            // and message are shown.
            html.Append("},function(err){var msg=(err&&err.message)?err.message:(err&&err.type?err.type:(err&&err.target?('status '+err.target.status):String(err)));console.error('Model load failed:',url,msg,err);var fb=nextFallback(fallbackUrl,url);if(fb){console.warn('Retrying fallback model URL:',fb.url);load_model(fb.url,isExport,fb.rest);return;}document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>" + LanguageManager.GetString("ThreeD_Trellis_HtmlLoadFailed") + "</div><div style=\"font-size:11px;color:#777;margin-top:6px;max-width:260px;word-break:break-word;\">'+msg+'</div>';});");
            html.Append("}");
            html.Append("init();");
            html.Append("</script></body></html>");
            return html.ToString();
        }

        private void Browser_JavascriptMessageReceived(object sender, JavascriptMessageReceivedEventArgs e)
        {
        }

        private void Browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            // Forwards page console output, including the script's load and failure logs, to the
            // trace output.
            System.Diagnostics.Trace.WriteLine(e.Message);
        }

        /// <summary>
        /// Runs after each page load that loadModel, reloadModel or the example schedule triggers,
        /// and hands the current file and URL to the helper.
        /// </summary>
        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            isLoadHistory = false;
            if (!ThreeJsHelper.TryLoadModel(browser, cur_model_file, cur_model_url, true))
            {
                System.Diagnostics.Trace.WriteLine("没有可加载的 Trellis 模型");
            }
        }

        private void Img_SaveModel_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
            return;
        }

        private void Img_SaveModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only records the source image and arms the timer; the drag itself starts 300 ms
            // later in createFileDrag.
            curImgThumb = (System.Windows.Controls.Image)sender;
            dragTimer.Start();
            return;
        }

        public void saveModel()
        {
            // Either a local file or a remote URL is enough to offer export.
            if (string.IsNullOrEmpty(cur_model_url) && string.IsNullOrEmpty(cur_model_file))
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_NeedGenFirst"), this);
                return;
            }

            MessageBoxUtils.Pick(LanguageManager.GetString("ThreeD_Export_PickFormat"), new MessageBoxUtils.PickOption[]
            {
                new MessageBoxUtils.PickOption { Icon = "🌐", Label = "GLB", Subtitle = LanguageManager.GetString("ThreeD_Export_GlbDesc") },
                new MessageBoxUtils.PickOption { Icon = "🦏", Label = "OBJ + " + LanguageManager.GetString("ThreeD_Export_Materials"), Subtitle = LanguageManager.GetString("ThreeD_Export_ObjDesc") }
            }, (int idx) =>
            {
                // Index 0 is GLB and index 1 is OBJ; any other index does nothing.
                if (idx == 0) saveAsGlb();
                else if (idx == 1) saveAsObj();
            });
        }

        /// <summary>
        /// Copies the local file when it exists, overwriting the target. Otherwise it downloads the
        /// remote URL straight to the chosen path and adopts that path as cur_model_file. Download
        /// errors arrive through the callback, since the catch covers only the synchronous part.
        /// </summary>
        private void saveAsGlb()
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                string init_file_name = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".glb";
                FileUtils.SaveFileSelect(delegate (bool IsSelected, string selected_file)
                {
                    if (IsSelected)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file))
                            {
                                File.Copy(cur_model_file, selected_file, true);
                                MessageBoxUtils.UCSuccess(LanguageManager.GetString("ThreeD_Trellis_SaveSuccess") + selected_file, this);
                            }
                            else if (!string.IsNullOrEmpty(cur_model_url))
                            {
                                MessageBoxUtils.UCInfo(LanguageManager.GetString("ThreeD_Trellis_Downloading"), this);
                                falTrellisAPI.downloadModel(cur_model_url, selected_file, delegate (ResponseData resp)
                                {
                                    Application.Current.Dispatcher.Invoke(delegate
                                    {
                                        if (!resp.IsError())
                                        {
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
                        catch (Exception ex)
                        {
                            MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_SaveFailed") + ex.Message, this);
                        }
                    }
                }, "*.glb|*.glb", init_file_name);
            });
        }

        /// <summary>
        /// Exports whatever the viewer currently holds, through the browser, rather than reading
        /// the GLB file. The async delegate lets the catch cover the awaited export, and the
        /// success message names the folder that was written.
        /// </summary>
        private void saveAsObj()
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                string init_file_name = "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".obj";
                FileUtils.SaveFileSelect(async delegate (bool IsSelected, string selected_file)
                {
                    if (!IsSelected) return;
                    try
                    {
                        bool ok = await Utils.ModelExportHelper.ExportObjBundleAsync(browser, selected_file);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (ok)
                            {
                                string dir = Path.GetDirectoryName(selected_file);
                                MessageBoxUtils.UCSuccess(
                                    string.Format(LanguageManager.GetString("ThreeD_Export_ObjSuccess"), dir),
                                    this);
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
                            MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Export_ObjFailed") + ": " + ex.Message, this));
                    }
                }, "*.obj|*.obj", init_file_name);
            });
        }

        /// <summary>
        /// Treats the first dropped path as the destination folder and copies the current model
        /// there under its own file name, overwriting any existing file. For example, dropping
        /// D:\out with a model at ...\12345678.glb writes D:\out\12345678.glb.
        /// </summary>
        private void Img_SaveModel_Drop(object sender, DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                string file_path = files[0];
                try
                {
                    if (!File.Exists(cur_model_file))
                    {
                        MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_FileNotExist"), this);
                        return;
                    }
                    string file_name = Path.Combine(file_path, Path.GetFileName(cur_model_file));
                    File.Copy(cur_model_file, file_name, true);
                    MessageBoxUtils.UCSuccess(LanguageManager.GetString("ThreeD_Trellis_SavedTo") + file_name, this);
                }
                catch (Exception ee)
                {
                    MessageBoxUtils.UCError(ee.Message, this);
                }
            }
        }

        /// <summary>
        /// Writes the preview beside the model in the cache, using the model's base name with .png
        /// (12345678.glb gives 12345678.png), then rebuilds the history list through its doInit.
        /// Every failure is only traced.
        /// </summary>
        private void saveToHistory(string modelPath)
        {
            try
            {
                if (!string.IsNullOrEmpty(selected_upfile) && System.IO.File.Exists(selected_upfile))
                {
                    string modelFileName = System.IO.Path.GetFileNameWithoutExtension(modelPath);
                    string previewImagePath = model_cache_path + modelFileName + ".png";

                    try
                    {
                        using (var img = System.Drawing.Image.FromFile(selected_upfile))
                        {
                            img.Save(previewImagePath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        System.Diagnostics.Trace.WriteLine($"输入图片已保存: {previewImagePath}");
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"保存输入图片失败: {ex.Message}");
                        try
                        {
                            // If the image cannot be decoded, the raw file is copied under the
                            // .png name instead, and a failed copy is ignored.
                            System.IO.File.Copy(selected_upfile, previewImagePath, true);
                        }
                        catch { }
                    }
                }

                if (threeDModel.C_TDM_GenHistory != null)
                {
                    SysUtils.RunOnMain(() =>
                    {
                        threeDModel.C_TDM_GenHistory.doInit(threeDModel);
                    });
                }

                System.Diagnostics.Trace.WriteLine($"模型已保存到生成历史: {modelPath}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"保存到生成历史失败: {ex.Message}");
            }
        }

        void updateParentBtn()
        {
            Application.Current.Dispatcher.Invoke(delegate
            {
                // Passes true to the parent's button update on the UI thread; every path that ends
                // a job calls this.
                threeDModel.updateBtn_GenModel(true);
            });
        }

        /// <summary>
        /// Hiding the generating view also stops the progress timer; showing it does not start the
        /// timer, which startProgressTimer does after a successful submit.
        /// </summary>
        void toggleGeningView(bool isShowGeningView)
        {
            Application.Current.Dispatcher.Invoke(delegate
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

        /// <summary>
        /// The first branch toggles between the result view and the waiting text. The isGening
        /// branch then sets the label, the progress bar, the panel margin and the processing
        /// overlay, which is why isGening must be set before this is called.
        /// </summary>
        void showModel(bool isShow)
        {
            Application.Current.Dispatcher.Invoke(delegate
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

        public void active()
        {
            resumeRendering();
        }

        public void deactive()
        {
            // A mouse-down whose drag has not started yet is cancelled, so no drag begins while
            // the control is inactive.
            dragTimer?.Stop();
            pauseRendering();
        }

        public void pauseRendering()
        {
            ThreeJsHelper.PauseBrowserRendering(browser);
        }

        public void resumeRendering()
        {
            ThreeJsHelper.ResumeBrowserRendering(browser);
        }

        /// <summary>
        /// Clears the loop flag first, then interrupts the thread so it leaves its sleep at once.
        /// The browser is disposed and nulled so a later loadModel would build a new one.
        /// isFirstInit stays false, so doInit will not restart polling.
        /// </summary>
        public void stop()
        {
            taskQueryThreadWoring = false;
            progressTimer?.Stop();
            dragTimer?.Stop();
            taskQueryThread?.Interrupt();
            if (browser != null)
            {
                ThreeJsHelper.DisposeBrowser(browser);
                LoaderBrowser.Children.Clear();
                browser = null;
            }
        }

        /// <summary>
        /// The timer is built once and reused. Each call restarts it with a fresh genStartTime and
        /// progress at zero. After 300 s a tick cancels polling the same way the thread's own
        /// timeout does, then resets the UI with a message.
        /// </summary>
        void startProgressTimer()
        {
            if (progressTimer == null)
            {
                progressTimer = new System.Windows.Threading.DispatcherTimer();
                progressTimer.Interval = System.TimeSpan.FromSeconds(1);
                progressTimer.Tick += delegate (object ss, EventArgs ee)
                {
                    if ((DateTime.Now - genStartTime).TotalSeconds > GEN_TIMEOUT_SECONDS)
                    {
                        System.Diagnostics.Trace.WriteLine($"⚠️ TDM_HunyuanTurbo: 检测到超时");
                        pollEpoch++;
                        isTaskWorking = false;
                        while (task_query_queue.TryDequeue(out _)) { }
                        ResetGenState(LanguageManager.GetString("ThreeD_Trellis_Timeout"));
                        return;
                    }
                    progress++;
                    // Rounded to a whole percent, and the bar only moves below 95. At 170 ticks it
                    // shows 94; at 171 ticks the value is 95, so the bar stays at 94 until success
                    // sets it to 100.
                    double pro = double.Parse(((double)progress / (double)simPercentBase * 100).ToString("F0"));
                    if (pro < 95)
                    {
                        SysUtils.RunOnMain(delegate
                        {
                            PB_Status.Progress = pro;
                        });
                    }
                };
            }
            if (progressTimer.IsEnabled) progressTimer.Stop();
            genStartTime = DateTime.Now;
            // The overlay is shown here as well as in toggleGeningView, so a restart shows
            // progress even if the view was hidden.
            G_Processing.Visibility = Visibility.Visible;
            progress = 0;
            progressTimer.Start();
        }

        /// <summary>
        /// Posted to the UI thread. It clears isGening, stops and zeroes the bar, hides the overlay
        /// and updates the parent button; the message, if any, is shown through
        /// MessageBoxUtils.Info.
        /// </summary>
        private void ResetGenState(string message = "")
        {
            SysUtils.RunOnMain(delegate
            {
                try
                {
                    isGening = false;
                    if (progressTimer != null && progressTimer.IsEnabled)
                        progressTimer.Stop();
                    progress = 0;
                    PB_Status.Progress = 0;
                    G_Processing.Visibility = Visibility.Hidden;
                    threeDModel?.updateBtn_GenModel(true);
                    if (!string.IsNullOrEmpty(message))
                        MessageBoxUtils.Info(message);
                    System.Diagnostics.Trace.WriteLine($"✓ TDM_HunyuanTurbo: 生成状态已重置");
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"⚠️ TDM_HunyuanTurbo: 重置生成状态时出错: {ex.Message}");
                }
            });
        }
    }
}
