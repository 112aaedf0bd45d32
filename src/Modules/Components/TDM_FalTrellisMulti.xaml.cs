/*
 * A WPF user control that takes two or more images, submits them as one multi-view 3D generation
 * job, polls the job until it ends, downloads the resulting GLB into a local cache folder and
 * shows it in an embedded Chromium page running a Three.js scene. doInit must run first: it
 * creates the API client, the cache folder, the drag timer and a background polling thread that
 * reads job ids from a concurrent queue. doGenModel drains that queue, bumps pollEpoch so late
 * callbacks from an earlier job are ignored, and enqueues the new id. The polling thread
 * re-enqueues the id while it is pending, processing or erroring, and gives up after 600 seconds.
 * The result lives in cur_model_file (local path) and cur_model_url (remote address), which
 * saving, full-screen viewing and dragging out all read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AIDesktopTools.Extends;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using CefSharp;
using CefSharp.Wpf;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// FalTrellisMulti3D多视图建模控件
    /// 支持上传多张图片，使用FalAI的Trellis multi模型生成3D模型
    /// </summary>
    public partial class TDM_FalTrellisMulti : UserControl, INotifyPropertyChanged
    {
        #region 属性

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 在应用全局资源中解析字符串资源：
        /// 命中即返回；未命中则使用传入的中文默认值。
        /// </summary>
        private string L(string key, string fallback)
        {
            // TryFindResource returns null for a missing key, and the "as string" cast also yields
            // null for a resource of another type, so both cases fall back to the given text.
            return Application.Current.TryFindResource(key) as string ?? fallback;
        }

        // 防重复初始化标志
        private bool isFirstInit = true;

        /// <summary>
        /// Set by doGenModel and cleared on a delay after success, on failure or on timeout;
        /// showModel reads it to pick the generating or waiting layout.
        /// </summary>
        private bool isGening = false;
        /// <summary>
        /// Local GLB shown and exported; empty when no local result exists, as right after
        /// doGenModel starts.
        /// </summary>
        private string cur_model_file = "";
        /// <summary>
        /// Remote result address, used when no local file is available (saveAsGlb, enterFullScreen,
        /// viewer loading).
        /// </summary>
        private string cur_model_url = "";
        /// <summary>
        /// Copy of the submitted image paths; only the first entry is read, by saveToHistory, to
        /// store a preview image.
        /// </summary>
        private List<string> selected_upfiles = new List<string>();
        /// <summary>
        /// Seconds counted by progressTimer; together with simPercentBase it drives a simulated
        /// progress bar.
        /// </summary>
        private int progress = 0;
        private DispatcherTimer progressTimer;
        private int simPercentBase = 240;
        /// <summary>
        /// Delays the start of a drag-out by 300 ms after a mouse press on the save image.
        /// </summary>
        private DispatcherTimer dragTimer = null;
        /// <summary>
        /// Drag source element for DoDragDrop, set on each mouse press.
        /// </summary>
        private Image curImgThumb = null;
        /// <summary>
        /// Job ids waiting to be queried. It is written by API callbacks and doGenModel and read by
        /// the polling thread, so a concurrent queue is used.
        /// </summary>
        private ConcurrentQueue<string> task_query_queue = new ConcurrentQueue<string>();
        private ThreeDModel threeDModel = null;
        private FalTrellisAPI falTrellisAPI;
        private ChromiumWebBrowser browser;
        private Thread taskQueryThread = null;
        private bool taskQueryThreadWorking = false;
        /// <summary>
        /// True while a dequeued id's query, or a finished job's download, is still running. The
        /// polling thread takes no new id while it is set. It is volatile because callbacks on
        /// other threads change it.
        /// </summary>
        private volatile bool isTaskWorking = false;
        private volatile int pollEpoch = 0;        // 超时 / 新任务 时递增，使上一轮 pending 快照作废
        private const int MAX_POLL_SECONDS = 600;  // 轮询方向性超时，从进入 pending 起计，终止后清队列并提示重试
        /// <summary>
        /// Start of the timeout window. It is reset on submit, when a new id is first dequeued, and
        /// again after success so the download gets its own 600 seconds.
        /// </summary>
        private DateTime dateTimeStart = DateTime.Now;
        /// <summary>
        /// Ends with a backslash, so file names are appended by plain string concatenation.
        /// </summary>
        private string model_cache_path = Environment.CurrentDirectory + "\\modelcache\\faltrellis_multi\\";
        private string default_model_path = "";
        private bool isFullScreenMode = false;

        #endregion

        /// <summary>
        /// DataContext is the control itself, so XAML bindings resolve against its members.
        /// </summary>
        public TDM_FalTrellisMulti()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        #region 初始化控件

        /// <summary>
        /// Wires the control to its parent and starts the background work; the early return makes
        /// repeated calls harmless.
        /// </summary>
        public void doInit(ThreeDModel threeDModel)
        {
            if (!isFirstInit)
            {
                return;
            }

            this.threeDModel = threeDModel;

            falTrellisAPI = new FalTrellisAPI();

            CefSharpUtils.Init(this);

            if (!Directory.Exists(model_cache_path))
            {
                Directory.CreateDirectory(model_cache_path);
            }

            TB_GenWaiting.Text = LanguageManager.GetString("TDM_UploadAndRun");

            // 加载默认示例模型
            loadDefaultModel();

            // 拖动生成模型文件到文件，这里通过定时器控制
            dragTimer = new DispatcherTimer();
            // The tick stops the timer before starting the drag, so one press starts at most one
            // drag.
            dragTimer.Tick += (ss, ee) =>
            {
                dragTimer.Stop();
                createFileDrag();
            };
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);

            // 轮询查询线程：提交后每 3 秒查询一次（pending/processing 阶段）
            taskQueryThread = new Thread(() =>
            {
                try
                {
                    // The loop keeps going until stop clears this flag; stop also interrupts the
                    // thread to cut short its Sleep.
                    taskQueryThreadWorking = true;
                    isTaskWorking = false;

                    dateTimeStart = DateTime.Now;
                    // Remembers the last queried id, so the timeout clock restarts only for a new
                    // id and not for a re-enqueued one.
                    string last_id = "";

                    while (taskQueryThreadWorking)
                    {
                        bool timedOut = false;

                        // 超时：pending 状态超过 MAX_POLL_SECONDS 则终止生成，递增 pollEpoch 作废旧快照，清队列避免串到下一次任务
                        if (isTaskWorking || task_query_queue.Count > 0)
                        {
                            // The timeout is checked only while a job is active or queued. For
                            // example, if the status stays pending for 601 seconds, the job is
                            // abandoned, the view is reset and the user sees a retry message.
                            if ((DateTime.Now - dateTimeStart).TotalSeconds > MAX_POLL_SECONDS)
                            {
                                isTaskWorking = false;
                                isGening = false;
                                // Any callback still running captured the old epoch, so it sees a
                                // mismatch and returns without touching state.
                                pollEpoch++;
                                while (task_query_queue.TryDequeue(out string _)) { }
                                // Clearing last_id makes the next dequeued id count as new and
                                // restart the clock.
                                last_id = "";
                                SysUtils.RunOnMain(() =>
                                {
                                    toggleGeningView(false);
                                    updateParentBtn();
                                    MessageBoxUtils.UCError(L("ThreeD_TrellisMulti_Timeout", "生成超时,请重试"), this);
                                });
                                timedOut = true;
                            }
                        }

                        // Only one id is taken per pass, and only when no query is in flight, so
                        // the single thread does not pile up requests.
                        if (!timedOut && !isTaskWorking && task_query_queue.Count > 0)
                        {
                            // Set before the dequeue so the flag already blocks the next pass;
                            // each failure branch below clears it again.
                            isTaskWorking = true;
                            if (!task_query_queue.TryDequeue(out string id))
                            {
                                isTaskWorking = false;
                            }
                            else if (string.IsNullOrEmpty(id))
                            {
                                isTaskWorking = false;
                            }
                            else
                            {
                                if (!last_id.Equals(id))
                                {
                                    dateTimeStart = DateTime.Now;
                                }

                                last_id = id;
                                // Snapshot compared inside the callback; a timeout or a new
                                // submission between request and reply makes the reply stale.
                                int epochSnapshot = pollEpoch;

                                // Each branch of this callback either re-enqueues the id and
                                // clears isTaskWorking, or ends the job. On success the flag stays
                                // set until the download callback, so no query starts during the
                                // download.
                                falTrellisAPI.queryMulti(id, resp =>
                                {
                                    if (epochSnapshot != pollEpoch) return; // 已超时或新任务开始，丢弃回调
                                    if (!resp.IsError())
                                    {
                                        string status = resp.GetString("status");
                                        Trace.WriteLine("FalTrellis Multi 任务状态: " + status);

                                        // Still running: the wait time shown is measured from
                                        // dateTimeStart, and the id goes back on the queue for a
                                        // later pass.
                                        if (status.Equals("pending") || status.Equals("processing"))
                                        {
                                            int waitSeconds = (int)(DateTime.Now - dateTimeStart).TotalSeconds;
                                            SysUtils.RunOnMain(() =>
                                            {
                                                updateLogs(string.Format(L("ThreeD_TrellisMulti_WaitingMsg", "云端生成中，请耐心等待(已等待:{0}s)..."), waitSeconds) + "\n\n" + L("ThreeD_TrellisMulti_TimeEstimate", "(多视图建模通常需要30-60秒)"));
                                            });
                                            task_query_queue.Enqueue(id);
                                            isTaskWorking = false;
                                        }
                                        else if (status.Equals("succeeded"))
                                        {
                                            string model_url = resp.GetString("glb_url");
                                            cur_model_url = model_url;

                                            string time_id = ComUtils.GenRandNumString(8);
                                            // The same random base name is reused by saveToHistory
                                            // for the preview PNG stored beside the model.
                                            string save_path = model_cache_path + time_id + ".glb";

                                            SysUtils.RunOnMain(() =>
                                            {
                                                // Jumps the simulated bar to 100 and hides it after
                                                // 500 ms. isGening is cleared only then, so
                                                // showModel calls in between still use the
                                                // generating layout.
                                                progressTimer?.Stop();
                                                PB_Status.Progress = 100;
                                                SysUtils.delayRun(500, () =>
                                                {
                                                    PB_Status.Visibility = Visibility.Hidden;
                                                    isGening = false;
                                                });

                                                updateLogs(L("ThreeD_TrellisMulti_GenDone", "模型生成完成，正在下载..."));
                                            });

                                            // Restarts the timeout window for the download, since
                                            // isTaskWorking is still true and the timeout check
                                            // keeps running.
                                            dateTimeStart = DateTime.Now;

                                            falTrellisAPI.downloadModel(model_url, save_path, downloadResp =>
                                            {
                                                isTaskWorking = false;
                                                // The GLB rewrite runs on a worker thread, and the
                                                // UI updates are then marshalled back to the main
                                                // thread.
                                                Task.Run(() =>
                                                {
                                                    if (!downloadResp.IsError())
                                                    {
                                                        // Only a successfully downloaded file is rewritten;
                                                        // on failure the path may not hold a valid GLB.
                                                        AIDesktopTools.Utils.GlbUtils.MakeInternalNamesUnique(save_path);
                                                    }

                                                    SysUtils.RunOnMain(() =>
                                                    {
                                                        updateParentBtn();
                                                        toggleGeningView(false);

                                                        if (!downloadResp.IsError())
                                                        {
                                                            // The local file becomes the current model before
                                                            // reload, so the viewer, save and drag-out all use
                                                            // it.
                                                            cur_model_file = save_path;
                                                            updateLogs(L("ThreeD_TrellisMulti_DownloadDone", "模型下载完成，正在加载..."));
                                                            saveToHistory(save_path);
                                                            reloadModel();
                                                        }
                                                        else
                                                        {
                                                            // After a failed download cur_model_file is still
                                                            // empty from doGenModel, so the reload has only
                                                            // cur_model_url to offer ThreeJsHelper.TryLoadModel.
                                                            updateLogs(L("ThreeD_TrellisMulti_Loading", "模型加载中..."));
                                                            reloadModel();
                                                        }
                                                    });
                                                });
                                            });
                                        }
                                        else if (status.Equals("failed"))
                                        {
                                            // A failed job ends without re-enqueueing; the queue
                                            // is left as is and the user gets the service's error
                                            // text, or a generic one when none is given.
                                            isTaskWorking = false;
                                            isGening = false;
                                            string error = resp.GetString("error");
                                            SysUtils.RunOnMain(() =>
                                            {
                                                toggleGeningView(false);
                                                updateParentBtn();
                                                MessageBoxUtils.UCError("生成失败：" + (string.IsNullOrEmpty(error) ? "未知错误" : error), this);
                                            });
                                        }
                                        else
                                        {
                                            // Any other status is treated as not finished yet and
                                            // polled again until it changes or the timeout hits.
                                            task_query_queue.Enqueue(id);
                                            isTaskWorking = false;
                                        }
                                    }
                                    else
                                    {
                                        // 网络错误等可重试：放回队列
                                        task_query_queue.Enqueue(id);
                                        isTaskWorking = false;
                                    }
                                });
                            }
                        }

                        // The loop polls every second while a query or download is in flight and
                        // every three seconds while idle.
                        Thread.Sleep(isTaskWorking ? 1000 : 3000);
                    }

                    taskQueryThreadWorking = false;
                }
                catch (Exception ex)
                {
                    // Interrupt from stop raises ThreadInterruptedException in Sleep. It lands
                    // here and ends the thread, like any other failure in the loop.
                    Trace.WriteLine("FalTrellis Multi查询线程异常：" + ex.Message);
                }
            });
            taskQueryThread.Start();

            isFirstInit = false;
        }

        /// <summary>
        /// Replaces the whole log text rather than appending. "|" becomes a line break and a
        /// trailing newline is added, so "a|b" shows as two lines; an empty string clears the box.
        /// Invoke blocks the caller until the UI thread has applied it.
        /// </summary>
        private void updateLogs(string logs)
        {
            if (logs.Length > 0)
            {
                logs = logs.Replace("|", "\n") + "\n";
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                TB_Logs.Text = logs;
                TB_Logs.ScrollToEnd();
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Matches the panel to the parent's width, or 400 when there is no parent.
            SP_Panel.Width = this.threeDModel != null ? threeDModel.ActualWidth : 400;
        }

        #endregion

        #region FAL AI模型生成

        /// <summary>
        /// Preprocessing runs on the calling thread before submission. The job id is only polled by
        /// the thread doInit starts, so doInit must have run first.
        /// </summary>
        public void doGenModel(List<string> imagePaths)
        {
            if (falTrellisAPI == null)
            {
                falTrellisAPI = new FalTrellisAPI();
            }

            // At least two images are required; fewer shows an error and re-enables the parent's
            // button without changing state.
            if (imagePaths == null || imagePaths.Count < 2)
            {
                MessageBoxUtils.UCError("请至少上传2张图片", this);
                updateParentBtn();
                return;
            }

            isGening = true;
            showModel(false);

            // Clearing both results makes save and full-screen refuse until the new model arrives.
            cur_model_file = "";
            cur_model_url = "";
            selected_upfiles = new List<string>(imagePaths);

            toggleGeningView(true);

            updateLogs(L("ThreeD_TrellisMulti_ProcessingImg", "正在处理图片..."));

            List<string> processedImages = new List<string>();
            // Each image is processed in order, so the upload keeps the order of imagePaths; a
            // failed step passes the original path through.
            foreach (var imagePath in imagePaths)
            {
                string processedPath = preprocessImage(imagePath);
                processedImages.Add(processedPath);
            }

            updateLogs(string.Format(L("ThreeD_TrellisMulti_SubmittingN", "正在提交任务（{0}张图片）..."), processedImages.Count));

            falTrellisAPI.runMulti(processedImages, resp =>
            {
                if (!resp.IsError())
                {
                    string id = resp.GetString("id");
                    dateTimeStart = DateTime.Now;
                    // Order matters. The epoch bump voids any in-flight reply, the drain removes
                    // ids from an earlier job, and only then is the new id enqueued, so the
                    // polling thread sees just this job.
                    pollEpoch++;            // 作废任何仍在飞行中的轮询快照
                    isTaskWorking = false;  // 重置，允许立即取下一个任务
                    while (task_query_queue.TryDequeue(out string _)) { }
                    task_query_queue.Enqueue(id);

                    SysUtils.RunOnMain(() =>
                    {
                        MsgBroadcaster.UpdateScoreEvent();
                        startProgressTimer();
                        updateLogs(L("ThreeD_TrellisMulti_Submitted", "任务已提交，等待生成中..."));
                    });
                }
                else
                {
                    // The error text is captured here, off the UI thread, and then shown on the
                    // main thread together with the view reset.
                    var errorInfo = resp.GetErrorInfo();
                    SysUtils.RunOnMain(() =>
                    {
                        MsgBroadcaster.GeningAbortEvent("");
                        toggleGeningView(false);
                        updateParentBtn();
                        MessageBoxUtils.UCError("生成失败，积分已退还。\n" + errorInfo, this);
                    });
                }
            });
        }

        /// <summary>
        /// 图片预处理：确保图片符合FAL要求且尺寸不过大
        /// </summary>
        private string preprocessImage(string imagePath)
        {
            // Returns the path to upload. An image over 1024 px on either side is scaled to fit
            // 1024 with its aspect ratio kept, and saved as a JPEG at quality 90. Any other
            // non-JPEG file is re-encoded as JPEG. A JPEG within size is passed through unchanged.
            // Any exception, such as an unreadable image, returns the original path.
            try
            {
                using (var originalImage = System.Drawing.Image.FromFile(imagePath))
                {
                    int width = originalImage.Width;
                    int height = originalImage.Height;

                    if (width > 1024 || height > 1024)
                    {
                        // Scaling uses the smaller ratio. For example, 3000x2000 gives min(0.341,
                        // 0.512) = 0.341, so the result is 1024x682 after truncation.
                        double scale = Math.Min(1024.0 / width, 1024.0 / height);
                        int newWidth = (int)(width * scale);
                        int newHeight = (int)(height * scale);

                        Trace.WriteLine($"图片缩放: {width}x{height} -> {newWidth}x{newHeight}");

                        using (var resizedBitmap = new System.Drawing.Bitmap(newWidth, newHeight))
                        {
                            using (var graphics = System.Drawing.Graphics.FromImage(resizedBitmap))
                            {
                                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                graphics.DrawImage(originalImage, 0, 0, newWidth, newHeight);
                            }

                            // The tick count keeps temp names distinct across calls. The file goes
                            // into the model cache folder.
                            string tempPath = Path.Combine(model_cache_path, "temp_upload_" + DateTime.Now.Ticks + ".jpg");

                            // First throws if no JPEG encoder is registered; the outer catch then
                            // falls back to the original path.
                            var jpegCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                            var encoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
                            encoderParameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                            resizedBitmap.Save(tempPath, jpegCodec, encoderParameters);

                            return tempPath;
                        }
                    }

                    // The extension is lowercased, so ".JPG" and ".Jpeg" also count as JPEG and
                    // are passed through.
                    string extension = Path.GetExtension(imagePath).ToLower();
                    if (extension != ".jpg" && extension != ".jpeg")
                    {
                        string tempPath = Path.Combine(model_cache_path, "temp_upload_" + DateTime.Now.Ticks + ".jpg");

                        var jpegCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                        var encoderParameters = new System.Drawing.Imaging.EncoderParameters(1);
                        encoderParameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                        originalImage.Save(tempPath, jpegCodec, encoderParameters);

                        Trace.WriteLine($"图片格式转换: {extension} -> .jpg");
                        return tempPath;
                    }

                    return imagePath;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("图片预处理失败: " + ex.Message);
                return imagePath;
            }
        }

        #endregion
        #region 默认模型

        /// <summary>
        /// Picks the first existing of four candidate paths, checked in order (working directory
        /// first, then base directory), and shows that file as the current model. A missing file
        /// only writes a trace line.
        /// </summary>
        private void loadDefaultModel()
        {
            string[] possiblePaths = new string[]
            {
                Environment.CurrentDirectory + "\\web\\Trellis_example.glb",
                Environment.CurrentDirectory + "\\Resource\\Assets\\Trellis_example.glb",
                AppDomain.CurrentDomain.BaseDirectory + "web\\Trellis_example.glb",
                AppDomain.CurrentDomain.BaseDirectory + "Resource\\Assets\\Trellis_example.glb"
            };

            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    default_model_path = path;
                    break;
                }
            }

            if (!string.IsNullOrEmpty(default_model_path) && File.Exists(default_model_path))
            {
                cur_model_file = default_model_path;
                cur_model_url = "";
                System.Diagnostics.Trace.WriteLine("TrellisMulti 加载默认示例模型: " + default_model_path);

                // Waits 800 ms on a worker thread and then queues loading on the UI thread, so
                // doInit returns without waiting for the viewer.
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
                            System.Diagnostics.Trace.WriteLine("默认模型加载失败: " + ex.Message);
                        }
                    }));
                });
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("默认示例模型不存在，已检查路径: " + string.Join(", ", possiblePaths));
            }
        }

        #endregion
        #region 初始化WebGL

        /// <summary>
        /// When the browser already exists, only the page is reloaded. Its FrameLoadEnd handler
        /// then loads the current model, so cur_model_file and cur_model_url must be set before
        /// calling this.
        /// </summary>
        public void reloadModel()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                CefSharpUtils.Init(this);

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
        /// Creates the browser once and hooks its events; later calls just reload the page.
        /// </summary>
        private void loadModel()
        {
            CefSharpUtils.Init(this);

            if (browser == null)
            {
                browser = new ChromiumWebBrowser();
                browser.FrameLoadEnd += Browser_FrameLoadEnd;
                browser.ConsoleMessage += Browser_ConsoleMessage;
                this.LoaderBrowser.Children.Add(browser);
            }

            string html = GetModelViewerHtml();
            // The page embeds no model path; Browser_FrameLoadEnd passes the model in after the
            // page loads.
            browser.LoadHtml(html, "local://app/viewer/");
        }

        /// <summary>
        /// Builds a self-contained viewer page with scene, lights, orbit controls and the
        /// JavaScript functions resetView and load_model, which the host calls through script
        /// execution.
        /// </summary>
        private string GetModelViewerHtml()
        {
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

            // The script below uses THREE, THREE.OrbitControls and THREE.GLTFLoader, and this page
            // gets them only from these inline scripts.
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
            // The pixel ratio is capped at 1.0, so high-DPI screens render at CSS resolution.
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

            // Supplies __dtRenderActive, __dtShouldRender and __dtAnimationFrame, which animate
            // uses below. When __dtRenderActive is false, animate returns without scheduling
            // another frame.
            sb.Append(AIDesktopTools.Utils.ThreeJsHelper.GetRenderLoopControlScript());
            sb.Append("function animate(t){if(!__dtRenderActive)return;__dtAnimationFrame=requestAnimationFrame(animate);if(!__dtShouldRender(t))return;controls.update();renderer.render(scene,camera);}animate();}");

            // The camera sits at (d, d, 2d) looking at the model center, where d is 1.5 times the
            // largest dimension. A model normalized to size 2 gives d = 3 and a camera at (3, 3,
            // 6).
            sb.Append("function resetView(){if(!model)return;var box=new THREE.Box3().setFromObject(model);var center=box.getCenter(new THREE.Vector3());var size=box.getSize(new THREE.Vector3());var maxDim=Math.max(size.x,size.y,size.z);var dist=maxDim*1.5;camera.position.set(dist,dist,dist*2);camera.lookAt(center);controls.target.copy(center);controls.update();}");

            // Takes a single URL or an array and skips empty entries and the URL that just failed.
            // For example, (['a','b'], 'a') returns {url:'b', rest:[]}, and null means nothing is
            // left to try.
            sb.Append("function nextFallback(fallbackUrl,currentUrl){var list=Array.isArray(fallbackUrl)?fallbackUrl.slice():(fallbackUrl?[fallbackUrl]:[]);while(list.length){var next=list.shift();if(next&&next!==currentUrl)return{url:next,rest:list};}return null;}");

            // Loading a new model removes the previous one from the scene first, so only one model
            // is shown at a time.
            sb.Append("function load_model(url,fallbackUrl){");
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
            // The largest dimension is scaled to 2 and the model is centered at the origin. A box
            // of size 10 centered at (5,0,0) gets scale 0.2 and position (-1,0,0).
            sb.Append("model.scale.setScalar(2/maxDim);");
            sb.Append("model.position.sub(center.multiplyScalar(2/maxDim));");
            sb.Append("scene.add(model);");
            sb.Append("document.getElementById('loading').style.display='none';");
            // Percent progress is shown only when the response reports a total size.
            sb.Append("},function(xhr){if(xhr.total>0){var p=Math.round(xhr.loaded/xhr.total*100);document.getElementById('loading').innerHTML='<div class=spinner></div><div>下载'+p+'%</div>';}");
            // On error the fallback chain is tried recursively. Only when it is empty does the
            // overlay show the failure and the best message found in the error object.
            sb.Append("},function(err){var msg=(err&&err.message)?err.message:(err&&err.type?err.type:(err&&err.target?('status '+err.target.status):String(err)));console.error('Model load failed:',url,msg,err);var fb=nextFallback(fallbackUrl,url);if(fb){console.warn('Retrying fallback model URL:',fb.url);load_model(fb.url,fb.rest);return;}document.getElementById('loading').innerHTML='<div style=color:#ff6b6b>加载失败</div><div style=\"font-size:11px;color:#777;margin-top:6px;max-width:260px;word-break:break-word;\">'+msg+'</div>';});");
            sb.Append("}");

            sb.Append("init();");
            sb.Append("</script></body></html>");

            return sb.ToString();
        }

        private void Browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            Trace.WriteLine(e.Message);
        }

        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Hands both the local path and the remote address to ThreeJsHelper.TryLoadModel each
            // time the page finishes loading.
            if (!AIDesktopTools.Utils.ThreeJsHelper.TryLoadModel(browser, cur_model_file, cur_model_url))
            {
                Trace.WriteLine("没有可加载的 Trellis Multi 模型");
            }
        }

        #endregion
        #region 保存模型

        /// <summary>
        /// Requires a local file or a remote address, then offers GLB or OBJ export. The callback
        /// index maps 0 to GLB and 1 to OBJ.
        /// </summary>
        public void saveModel()
        {
            if (string.IsNullOrEmpty(cur_model_url) && string.IsNullOrEmpty(cur_model_file))
            {
                MessageBoxUtils.UCError("请先生成模型", this);
                return;
            }
            MessageBoxUtils.Pick(
                LanguageManager.GetString("ThreeD_Export_PickFormat"),
                new[]
                {
                    new MessageBoxUtils.PickOption { Icon = "🌐", Label = "GLB",                        Subtitle = LanguageManager.GetString("ThreeD_Export_GlbDesc") },
                    new MessageBoxUtils.PickOption { Icon = "🦏", Label = "OBJ + " + LanguageManager.GetString("ThreeD_Export_Materials"), Subtitle = LanguageManager.GetString("ThreeD_Export_ObjDesc") },
                },
                idx =>
                {
                    if (idx == 0) saveAsGlb();
                    else if (idx == 1) saveAsObj();
                });
        }

        /// <summary>
        /// Copies the local file when it exists. Otherwise it downloads cur_model_url straight to
        /// the chosen path, which then becomes cur_model_file.
        /// </summary>
        private void saveAsGlb()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The default name carries a yyyyMMdd_HHmmss timestamp, so repeated exports get
                // different suggested names.
                string fileName = "model_multi_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".glb";
                FileUtils.SaveFileSelect((IsSelected, selected_file) =>
                {
                    if (IsSelected)
                    {
                        try
                        {
                            if (!string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file))
                            {
                                File.Copy(cur_model_file, selected_file, true);
                                MessageBoxUtils.UCSuccess("保存成功: " + selected_file, this);
                            }
                            else if (!string.IsNullOrEmpty(cur_model_url))
                            {
                                MessageBoxUtils.UCInfo("正在下载模型...", this);
                                // The download reports back through a callback, so success and
                                // failure are shown from there. The surrounding try only catches
                                // errors thrown while starting it.
                                falTrellisAPI.downloadModel(cur_model_url, selected_file, resp =>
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
                }, "*.glb|*.glb", fileName);
            });
        }

        /// <summary>
        /// Passes the live browser to ModelExportHelper, so the OBJ is produced from what the
        /// viewer currently holds, not from cur_model_file.
        /// </summary>
        private void saveAsObj()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                string fileName = "model_multi_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".obj";
                FileUtils.SaveFileSelect(async (IsSelected, selected_file) =>
                {
                    if (!IsSelected) return;
                    try
                    {
                        // The handler is async, so the await continues after the dialog callback
                        // returns. UI updates go through the dispatcher on both paths.
                        bool ok = await AIDesktopTools.Utils.ModelExportHelper.ExportObjBundleAsync(browser, selected_file);
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            if (ok)
                            {
                                string dir = System.IO.Path.GetDirectoryName(selected_file);
                                MessageBoxUtils.UCSuccess(
                                    string.Format(LanguageManager.GetString("ThreeD_Export_ObjSuccess"),
                                        dir),
                                    this);
                            }
                            else
                            {
                                MessageBoxUtils.UCError(
                                    LanguageManager.GetString("ThreeD_Export_ObjFailed"),
                                    this);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBoxUtils.UCError(
                                LanguageManager.GetString("ThreeD_Export_ObjFailed") + ": " + ex.Message,
                                this);
                        });
                    }
                }, "*.obj|*.obj", fileName);
            });
        }

        #endregion
        #region 拖拽
        /// <summary>
        /// Starts a system drag that offers the current model file as a copy; nothing happens when
        /// no file exists on disk.
        /// </summary>
        private void createFileDrag()
        {
            if (File.Exists(cur_model_file))
            {
                DataObject dragData = new DataObject(DataFormats.FileDrop, new string[] { cur_model_file });
                DragDrop.DoDragDrop(curImgThumb, dragData, DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Accepts only file drops and marks the event handled, so parent elements do not process
        /// it.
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

        #endregion
        #region 窗口操作

        private void Btn_ResetView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when no browser exists yet.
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
        /// Needs a local file on disk or a remote address. The local file wins when both exist, and
        /// the URL is passed only when there is no local file.
        /// </summary>
        private void enterFullScreen()
        {
            if (string.IsNullOrEmpty(cur_model_url) &&
                (string.IsNullOrEmpty(cur_model_file) || !File.Exists(cur_model_file)))
            {
                MessageBoxUtils.UCError("请先生成模型后再全屏查看", this);
                return;
            }

            string localPath = !string.IsNullOrEmpty(cur_model_file) && File.Exists(cur_model_file) ? cur_model_file : null;
            string remoteUrl = (localPath == null && !string.IsNullOrEmpty(cur_model_url)) ? cur_model_url : null;

            // The full-screen window gets the same viewer page plus the model source. Its static
            // events are subscribed before it opens, so the opened notification is not missed.
            string viewerHtml = GetModelViewerHtml();

            // 订阅全屏窗口事件
            AIDesktopTools.Windows.ThreeDModelFullWindow.OnFullScreenOpened += OnFullScreenOpened;
            AIDesktopTools.Windows.ThreeDModelFullWindow.OnFullScreenClosed += OnFullScreenClosed;

            // 显示全屏窗口
            AIDesktopTools.Windows.ThreeDModelFullWindow.ShowModel(Window.GetWindow(this), viewerHtml, remoteUrl, localPath);
        }

        /// <summary>
        /// Only restores this control's state and removes the handlers; it does not close any
        /// window itself.
        /// </summary>
        private void exitFullScreen()
        {
            // 手动执行关闭后的状态恢复
            OnFullScreenClosed();
        }

        /// <summary>
        /// Called from the full-screen window's static event; it switches the button icon to the
        /// exit image.
        /// </summary>
        private void OnFullScreenOpened()
        {
            isFullScreenMode = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Img_FullScreen.Source = (System.Windows.Media.ImageSource)FindResource("full_screen2");
            });
        }

        /// <summary>
        /// The handlers are static events added on every enterFullScreen, so they must be removed
        /// here to keep them from stacking.
        /// </summary>
        private void OnFullScreenClosed()
        {
            isFullScreenMode = false;
            Application.Current.Dispatcher.Invoke(() =>
            {
                Img_FullScreen.Source = (System.Windows.Media.ImageSource)FindResource("full_screen");
            });

            // 取消事件订阅，防止泄漏
            AIDesktopTools.Windows.ThreeDModelFullWindow.OnFullScreenOpened -= OnFullScreenOpened;
            AIDesktopTools.Windows.ThreeDModelFullWindow.OnFullScreenClosed -= OnFullScreenClosed;
        }

        #endregion
        #region 拖拽保存文件

        /// <summary>
        /// Accepts only file drops and marks the event handled.
        /// </summary>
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
        }

        private void Img_SaveModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The press only arms the timer; the drag starts 300 ms later in createFileDrag.
            curImgThumb = (sender as Image);
            dragTimer.Start();
        }

        /// <summary>
        /// The first dropped path is used as the target directory, and the model is copied there
        /// under its own file name, overwriting any file already there.
        /// </summary>
        private void Img_SaveModel_Drop(object sender, DragEventArgs e)
        {
            string[] fileNames = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (fileNames != null && fileNames.Length > 0)
            {
                string folder = fileNames[0];

                try
                {
                    if (!File.Exists(cur_model_file))
                    {
                        MessageBoxUtils.UCError("模型文件不存在", this);
                        return;
                    }

                    string newFileName = Path.Combine(folder, Path.GetFileName(cur_model_file));
                    File.Copy(cur_model_file, newFileName, true);
                    MessageBoxUtils.UCSuccess("已保存至：" + newFileName, this);
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(ex.Message, this);
                }
            }
        }

        #endregion
        #region 写入生成历史

        /// <summary>
        /// Stores the first input image as a PNG beside the model with the same base name, for
        /// example cache\12345678.glb gets cache\12345678.png. Then the parent's history panel is
        /// re-initialized on the main thread. Failures are only traced.
        /// </summary>
        private void saveToHistory(string modelPath)
        {
            try
            {
                if (selected_upfiles != null && selected_upfiles.Count > 0)
                {
                    if (File.Exists(selected_upfiles[0]))
                    {
                        string baseName = Path.GetFileNameWithoutExtension(modelPath);
                        string imageCachePath = model_cache_path + baseName + ".png";

                        try
                        {
                            using (var image = System.Drawing.Image.FromFile(selected_upfiles[0]))
                            {
                                image.Save(imageCachePath, System.Drawing.Imaging.ImageFormat.Png);
                            }
                            Trace.WriteLine("输入图片已保存: " + imageCachePath);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("保存输入图片失败: " + ex.Message);
                            // When the image cannot be decoded or re-saved, the raw bytes are
                            // copied under the .png name instead; errors there are ignored.
                            try { File.Copy(selected_upfiles[0], imageCachePath, true); } catch { }
                        }
                    }
                }

                if (threeDModel?.C_TDM_GenHistory != null)
                {
                    SysUtils.RunOnMain(() =>
                    {
                        threeDModel.C_TDM_GenHistory.doInit(threeDModel);
                    });
                }

                Trace.WriteLine("多视图模型已保存到生成历史: " + modelPath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("保存到生成历史失败: " + ex.Message);
            }
        }

        #endregion
        #region UI控制

        /// <summary>
        /// Re-enables the parent's generate button; called after every path that ends a job.
        /// </summary>
        private void updateParentBtn()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                threeDModel?.updateBtn_GenModel(true);
            });
        }

        /// <summary>
        /// Hiding the generating view also stops the simulated progress timer.
        /// </summary>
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
                }

                // Reads isGening at the moment the dispatcher runs this, not when it was called.
                if (!isGening)
                {
                    TB_GenWaiting.Text = LanguageManager.GetString("TDM_WaitingGen");
                    PB_Status.Visibility = Visibility.Hidden;
                    G_GenStatus_Panel.Margin = new Thickness(5d, 5d, 5d, 5d);
                    G_Processing.Visibility = Visibility.Hidden;
                }
                else
                {
                    TB_GenWaiting.Text = LanguageManager.GetString("TDM_Generating");
                    PB_Status.Visibility = Visibility.Visible;
                    G_GenStatus_Panel.Margin = new Thickness(5d, 0d, 5d, 5d);
                    G_Processing.Visibility = Visibility.Visible;
                }
            });
        }

        #endregion

        #region 用户控件状态

        public void active()
        {
            resumeRendering();
        }

        /// <summary>
        /// Stops a pending drag start as well as pausing the Three.js render loop.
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
        /// Clearing the flag ends the polling loop, and Interrupt wakes it from Sleep. Because
        /// isFirstInit is already false, doInit will not start the thread again. The browser
        /// reference is nulled after disposal so loadModel would create a new one.
        /// </summary>
        public void stop()
        {
            taskQueryThreadWorking = false;
            progressTimer?.Stop();
            dragTimer?.Stop();

            if (taskQueryThread != null)
            {
                taskQueryThread.Interrupt();
            }

            if (browser != null)
            {
                ThreeJsHelper.DisposeBrowser(browser);
                LoaderBrowser.Children.Clear();
                browser = null;
            }
        }

        /// <summary>
        /// The timer is created once and reused; each call restarts the count from zero.
        /// </summary>
        private void startProgressTimer()
        {
            if (progressTimer == null)
            {
                progressTimer = new DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromSeconds(1);
                progressTimer.Tick += (ss, ee) =>
                {
                    progress++;

                    // Percent is progress/simPercentBase*100, rounded to a whole number. At 120
                    // ticks that gives 50. At 226 ticks it gives 94. At 227 ticks 94.58 rounds to
                    // 95, which fails the < 95 check, so the bar stops at 94 until the result
                    // arrives.
                    double pro = double.Parse((((double)progress / (double)simPercentBase) * 100).ToString("F0"));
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

            // The processing overlay is shown here as well, so starting the timer alone makes
            // progress visible.
            G_Processing.Visibility = Visibility.Visible;
            progress = 0;
            progressTimer.Start();
        }

        #endregion
    }
}
