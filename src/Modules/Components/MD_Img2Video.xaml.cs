/*
 * Drives the image-to-video screen. doGen checks the chosen image, prompt, duration and
 * resolution, then submits a job through ReplicateImg2VideoAPI. It queries the returned task id
 * and passes the output URL to load_mp4. load_mp4 downloads the video on a background task into a
 * local cache folder, records it in local and cloud history, and switches the MediaElement from
 * the demo clip to the cached file. A DispatcherTimer shows estimated progress while the job runs,
 * and each callback branch of doGen ends it through stopProgress. doInit must run before doGen,
 * and the Loaded handler starts the looping demo clip.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using AIDesktopTools.Utils;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Elements;
using System.Collections.Specialized;
using System.ComponentModel;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_Img2Video.xaml 的交互逻辑
    /// </summary>
    public partial class MD_Img2Video : UserControl, INotifyPropertyChanged
    {
        private Thread taskQueueThread = null;
        private readonly Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        private bool taskQueueWorking = true;
        private ServerAPI serverAPI = new ServerAPI();

        /// <summary>
        /// Demo clip stored beside the executable under Resource. It plays when the control loads
        /// and stays until a generated video replaces it.
        /// </summary>
        private static readonly string DEMO_VIDEO_URL = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource", "img-to-video.mp4");

        private ReplicateImg2VideoAPI replicateImg2VideoAPI;
        private MoreDetail moreDetail;

        public string selected_upfile = "";

        //视频播放相关
        private bool isVideoPlaying = false;
        /// <summary>
        /// True while the demo clip is showing. When it is set, doGen stops and hides the player so
        /// the demo does not keep playing during generation.
        /// </summary>
        private bool isDemoVideo = false;
        /// <summary>
        /// Set only after a successful download. The copy and download buttons refuse to act while
        /// it is null or while the file no longer exists.
        /// </summary>
        private string cachedVideoPath = null; // 缓存当前视频的本地路径，用于复制/下载

        #region 提示词进度条

        private DispatcherTimer _progressTimer;
        private DateTime _startAt;
        private const double PreCompleteMax = 95; // 真正完成前最多停在此值
        /// <summary>
        /// Nominal generation time that the progress curve is scaled to: 80% of it (144 s) covers
        /// the fast 0–80% phase.
        /// </summary>
        private readonly TimeSpan _duration = TimeSpan.FromMinutes(3);

        private int progress_max = 100;  // 最大值
        /// <summary>
        /// Set by setDuration and setResolution. doGen refuses to run while either is null, and the
        /// progress tip falls back to "5s" when no duration is set.
        /// </summary>
        private DurationItem curDurationItem;
        private ResolutionItem curResolutionItem;

        #endregion

        //进度条更新
        private int progress = 0;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MD_Img2Video()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        private bool isFirstInit = true;

        /// <summary>
        /// Only the first call takes effect, and later calls return early even when given a
        /// different MoreDetail. It stores moreDetail and creates replicateImg2VideoAPI, and doGen
        /// dereferences both, so this must run before doGen. An upload already chosen on MoreDetail
        /// (a non-empty from_selected_upfile) is carried over.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            if (!isFirstInit) return;

            this.moreDetail = moreDetail;

            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selected_upfile = MoreDetail.from_selected_upfile;
            }

            //隐藏右侧动作按钮
            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(false);

            this.replicateImg2VideoAPI = new ReplicateImg2VideoAPI();

            isFirstInit = false;
        }

        public void handleUploadPreview(string img_file)
        {
            selected_upfile = img_file;
        }

        #region 视频播放

        /// <summary>
        /// Hooks the MediaElement events that drive looping, the play/pause icon and failure
        /// reporting. It is called from init on each Loaded event.
        /// </summary>
        private void init_player()
        {
            ME_Video.MediaEnded += ME_Video_MediaEnded;
            ME_Video.MediaOpened += ME_Video_MediaOpened;
            ME_Video.MediaFailed += ME_Video_MediaFailed;
        }

        private void ME_Video_MediaOpened(object sender, RoutedEventArgs e)
        {
            Trace.WriteLine("✓ 视频已加载，开始播放");
            isVideoPlaying = true;
            Img_PlayPause.Visibility = Visibility.Collapsed;//开始播放，隐藏视频开始播放按钮
        }

        private void ME_Video_MediaEnded(object sender, RoutedEventArgs e)
        {
            // 视频播放结束，循环播放
            ME_Video.Position = TimeSpan.Zero;
            ME_Video.Play();
            isVideoPlaying = true;
        }

        private void ME_Video_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Trace.WriteLine($"❌ 视频播放失败: {e.ErrorException?.Message}");
            // Passing true as isFinished shows the message and then hides the status text again
            // after 500 ms.
            update_status(LanguageManager.GetString("Video_PlayFailed"), true);
        }

        private void VideoOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 点击视频区域切换播放/暂停
            toggleVideoPlayPause();
        }

        private void Img_PlayPause_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //点击暂停/播放按钮
            toggleVideoPlayPause();
            // Marking the click handled stops it from bubbling to further MouseLeftButtonDown
            // handlers up the element tree, so one click toggles playback only once.
            e.Handled = true;
        }
        /// <summary>
        /// Works from the isVideoPlaying flag rather than asking the MediaElement. MediaOpened and
        /// MediaEnded also set the flag to true, so it and the play icon follow the last requested
        /// state.
        /// </summary>
        private void toggleVideoPlayPause()
        {
            if (isVideoPlaying)
            {
                ME_Video.Pause();
                isVideoPlaying = false;

                Img_PlayPause.Visibility = Visibility.Visible;//暂停了，显示视频开始播放按钮
            }
            else
            {
                ME_Video.Play();
                isVideoPlaying = true;

                Img_PlayPause.Visibility = Visibility.Collapsed;//开始播放，隐藏视频开始播放按钮
            }
        }

        #endregion

        #region 图生视频

        /// <summary>
        /// Checks run in this order: the file exists, the prompt is non-empty, a duration is
        /// chosen, a resolution is chosen. The first failure shows an error and returns before any
        /// request is sent or any progress UI starts.
        /// </summary>
        public void doGen(string selected_file)
        {
            selected_upfile = selected_file;

            if (!File.Exists(selected_file))
            {
                MessageBoxUtils.Error("请选择图片");
                return;
            }

            string prompt = moreDetail.C_MD_Top_Default_Prompt.TB_Prompt.Text;
            if (prompt.Length == 0)
            {
                MessageBoxUtils.Error("请输入提示词");
                return;
            }

            if (curDurationItem==null)
            {
                MessageBoxUtils.Error("请选择视频生成时长");
                return;
            }

            if (curResolutionItem == null)
            {
                MessageBoxUtils.Error("请选择分辨率");
                return;
            }
             
            #region 正式运行
            // duration and mode come from the selected items. _FILE_ holds a nested map from the
            // key img to the local image path.
            var _params = new Dictionary<string, object>();
            _params["prompt"] = prompt;
            _params["duration"] = curDurationItem.Duration;
            _params["mode"] = curResolutionItem.Resolution;
            _params["_TIMEOUT_"] = 300000;// 创建任务最大超时时间

            _params["_FILE_"] = new Dictionary<string, object>() {
                {"img", selected_upfile }
            };

            // 关闭演示视频，准备播放生成的视频
            if (isDemoVideo)
            {
                isDemoVideo = false;
                ME_Video.Stop();
                G_VideoPlayer.Visibility = Visibility.Collapsed;
            }

            // Progress starts before the request so the bar is visible for the whole round trip.
            // Every callback branch below calls stopProgress.
            startProgressTimer();
            //生成视频
            update_status(LanguageManager.GetString("Cloud_Generating"), false);

            replicateImg2VideoAPI.img2video(_params, (resp) =>
            {
                // IsError is given a predicate that tests code == 0. The block below runs when
                // IsError returns false.
                if (!resp.IsError((resp2) =>
                {
                    return resp2.GetInt("code") == 0;
                }))
                {
                    // Only a msg.status of -999999 goes on to the task query. Any other status
                    // stops progress and shows msg as an error.
                    if (resp.GetInt("msg.status") != -999999)
                    {
                        stopProgress();

                        string error_msg = resp.GetString("msg");
                        MessageBoxUtils.HCError(error_msg, "错误");
                        return;
                    }

                    //获取任务ID
                    string task_id = resp.GetString("msg.id");

                    // query is given the task id from msg.id. When its callback reports success,
                    // msg.output is passed to load_mp4 as the video URL; otherwise the error info
                    // is shown as the status.
                    this.replicateImg2VideoAPI.query(task_id, (resp2) =>
                    {
                        stopProgress();

                        if (!resp2.IsError())
                        {

                            update_status(LanguageManager.GetString("Common_GenSuccess"), true);

                            //视频已生成，下载视频并缓存，然后播放
                            string taskString = resp2.GetString("msg.output");
                            //进行下拉操作
                            load_mp4(taskString);

                            return;
                        }

                        update_status(LanguageManager.GetString("Common_GenFailed", resp2.GetErrorInfo()), true);

                    });
                    // Returning here keeps the error branch below from also running.
                    return;
                }

                // Reached when IsError returns true: progress is stopped and msg is shown in an
                // error box.
                stopProgress();

                string error = resp.GetString("msg");
                MessageBoxUtils.HCError(error, "错误");
            });

            #endregion
        }

        /// <summary>
        /// Stores the selection that doGen and the progress tip read. Passing null clears it, and
        /// doGen then refuses to run.
        /// </summary>
        public void setDuration(DurationItem durationItem)
        {
            curDurationItem = durationItem;
        }

        public void setResolution(ResolutionItem resolutionItem)
        {
            curResolutionItem = resolutionItem;
        }

        /// <summary>
        /// Runs entirely on a thread-pool task so the download does not block the UI, and UI work
        /// is sent back through the dispatcher and SysUtils.RunOnMain. Any exception from the
        /// download or the local history write lands in the outer catch and appears as a status
        /// message.
        /// </summary>
        private void load_mp4(string mp4_url)
        {
            Task.Run(() =>
            {
                try
                {
                    
                    // 下载视频到缓存目录
                    string cacheDir = Path.Combine(SysUtils.GetAppRootPath(), "cache", "video");
                    FileUtils.CreateDirectory(cacheDir);
                    // A random 16-character numeric name gives each download its own file, so
                    // earlier results in cache/video are kept.
                    string localPath = Path.Combine(cacheDir, ComUtils.GenRandNumString(16) + ".mp4");

                    using (var wc = new WebClient())
                    {
                        wc.DownloadFile(mp4_url, localPath);
                    }

                    Trace.WriteLine($"✓ 视频已下载: {localPath}");

                    // 获取prompt用于历史记录
                    string promptText = "";
                    // TB_Prompt is a UI control, so its text is read through the application
                    // dispatcher from this background thread. Any failure leaves the prompt empty
                    // instead of aborting the save.
                    try { promptText = System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        moreDetail?.C_MD_Top_Default_Prompt?.TB_Prompt?.Text ?? ""); } catch {}

                    // The local history entry pairs the source image with the cached video path.
                    AIDesktopTools.Utils.EditHistoryStore.AddHistory(selected_upfile, localPath,
                        promptText, "ReplicateImg2VideoAPI", "图生视频");

                    // 云端历史存储
                    try
                    {
                        // The cloud record stores the remote URL rather than the local path, with
                        // an empty task_id. A failure here is only logged, so playback still goes
                        // ahead.
                        var ps = new Dictionary<string, string>
                        {
                            ["img_url"] = mp4_url,
                            ["task_id"] = "",
                            ["gen_type"] = "ReplicateImg2VideoAPI",
                            ["prompt"] = promptText
                        };
                        serverAPI.save_webai(ps, null);
                    }
                    catch (Exception webAiEx) { Trace.WriteLine("⚠ 云端历史同步失败: " + webAiEx.Message); }

                    // 切换UI并播放本地视频文件
                    SysUtils.RunOnMain(() =>
                    {
                        try
                        {
                            //标记为非演示视频
                            isDemoVideo = false;
                            // From here on, the copy and download buttons act on this file.
                            cachedVideoPath = localPath; // 缓存本地路径

                            //隐藏状态文字
                            TBL_Status.Visibility = Visibility.Collapsed;

                            //隐藏浏览器控件
                            G_Browser.Visibility = Visibility.Collapsed;

                            //显示视频播放控件
                            G_VideoPlayer.Visibility = Visibility.Visible;
                            // 显示视频操作按钮
                            SP_VideoActions.Visibility = Visibility.Visible;

                            //开始播放视频
                            ME_Video.Source = new Uri(localPath);
                            // Play is issued right after Source is set. MediaOpened then marks
                            // playback as running and hides the play icon.
                            ME_Video.Play();
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine($"❌ 视频播放失败: {ex.Message}");
                            update_status(LanguageManager.GetString("Video_PlayFailedDetail", ex.Message), false);
                        }
                    });
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"❌ 下载视频失败: {ex.Message}");
                    SysUtils.RunOnMain(() =>
                    {
                        update_status(LanguageManager.GetString("Video_DownloadFailed", ex.Message), false);
                    });
                }
            });
        }

        /// <summary>
        /// Always runs on the main thread. With isFinished true it shows msg and collapses the
        /// status text after 500 ms; with false the text stays visible. In both cases toggleLayout
        /// collapses the browser panel.
        /// </summary>
        private void update_status(string msg, bool isFinished = false)
        {
            SysUtils.RunOnMain(() =>
            {
                TBL_Status.Text = msg;
                
                if (isFinished)
                {
                    //延迟多久，切换回浏览器
                    SysUtils.delayRun(500, () =>
                    {
                        toggleLayout(false);
                    });
                    return;
                }

                toggleLayout(true);
                
            });
        }

        private void toggleLayout(bool isGening)
        {
            // 视频播放器区域由MediaElement自身控制显示

            // 显示生成中的状态文字
            TBL_Status.Visibility = isGening ? Visibility.Visible : Visibility.Collapsed;

            // 隐藏浏览器
            this.G_Browser.Visibility = Visibility.Collapsed;
        }

        private void init()
        {
            init_player();

            // 播放说明视频
            loadDemoVideo();
        }

        /// <summary>
        /// Marks the demo as showing before anything else, so doGen knows to stop it. It shows the
        /// player without the video action buttons and leaves the status text hidden.
        /// </summary>
        private void loadDemoVideo()
        {
            try
            {
                isDemoVideo = true;
                

                // 默认隐藏状态文字
                TBL_Status.Visibility = Visibility.Collapsed;
                // 隐藏浏览器控件
                G_Browser.Visibility = Visibility.Collapsed;

                // 显示视频播放控件
                G_VideoPlayer.Visibility = Visibility.Visible;
                // 演示视频：隐藏视频操作按钮
                SP_VideoActions.Visibility = Visibility.Collapsed;

                // 延迟播放，等待视频控件渲染完成
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
                {
                    // This work is queued at Loaded priority, so Source and Play run after layout
                    // has created the MediaElement. Exceptions here are only logged.
                    try
                    {
                        ME_Video.Source = new Uri(DEMO_VIDEO_URL);
                        ME_Video.Play();
                        Trace.WriteLine("✓ 安利视频开始在线播放: " + DEMO_VIDEO_URL);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"❌ 安利视频加载失败: {ex.Message}");
                    }
                }));

            }
            catch (Exception ex)
            {
                Trace.WriteLine($"❌ 安利视频加载失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Each Loaded event calls init, which hooks the player events and starts the demo clip.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            init();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        #endregion

        #region 任务队列管理

        /// <summary>
        /// 隐藏中止窗口
        /// </summary>
        public void stopProgress()
        {
            // Stops the timer, pins the bar at 100 and hides the processing panel on the main
            // thread. This also works before the timer was ever created, because the
            // null-conditional check skips Stop.
            SysUtils.RunOnMain(() =>
            {
                if (_progressTimer?.IsEnabled == true) _progressTimer.Stop();
                PB_Status.Progress = 100;
                G_Processing.Visibility = Visibility.Collapsed;
            });

            // The panel is collapsed a second time 3 seconds later, from a background task sent
            // back to the main thread.
            Task.Run(() =>
            {
                Thread.Sleep(3000);
                SysUtils.RunOnMain(() =>
                {
                    G_Processing.Visibility = Visibility.Collapsed;
                });
            });
        }

        /// <summary>
        /// 进度条
        /// </summary>
        public void startProgressTimer()
        {
            // The timer is created once and reused. Each call stops it if running and resets
            // _startAt, so progress starts from 0 for every new job.
            if (_progressTimer == null)
            {
                // Ticks every 250 ms at Background priority, so updates give way to input and
                // rendering.
                _progressTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(250)
                };
                _progressTimer.Tick += ProgressTimer_Tick;
            }

            if (_progressTimer.IsEnabled) _progressTimer.Stop();
            _startAt = DateTime.UtcNow;

            G_Processing.Visibility = Visibility.Visible;
            PB_Status.Minimum = 0;
            PB_Status.Maximum = 100;
            PB_Status.Progress = 0;

            _progressTimer.Start();
        }

        /// <summary>
        /// Three-phase curve over _duration (180 s). It rises linearly from 0 to 80% until 144 s,
        /// then follows 80 + 15·(1 − e^(−t/60)) for t seconds past 144, approaching 95 and capped
        /// there. Example: at 72 s the bar shows 40, and at 204 s it computes 80 + 15·0.632 ≈ 89.5,
        /// which rounds to 89.
        /// </summary>
        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            var elapsed = DateTime.UtcNow - _startAt;
            int elapsedSeconds = (int)elapsed.TotalSeconds;

            // 采用三段式进度：快(0-80%) -> 慢(80-95%) -> 等待
            double singleProgress;
            double expectedDuration = _duration.TotalSeconds * 0.8;

            if (elapsed.TotalSeconds < expectedDuration)
            {
                // 第一阶段：快速进度，0-80%
                singleProgress = elapsed.TotalSeconds / expectedDuration * 80;
            }
            else
            {
                // 第二阶段：慢速进度，80%-95%，使用指数衰减曲线
                double elapsedInSlowPhase = elapsed.TotalSeconds - expectedDuration;
                singleProgress = 80 + 15 * (1 - Math.Exp(-elapsedInSlowPhase / 60));
            }

            PB_Status.Progress = Math.Min(Math.Round(singleProgress), PreCompleteMax);

            // 根据时长动态显示提示
            string durationTip = curDurationItem != null ? curDurationItem.Duration : "5s";
            string displayMsg;
            // The text depends on elapsed whole seconds: a submitting message under 5, a message
            // with the seconds under 15, and after that one with the chosen duration and the
            // seconds.
            if (elapsedSeconds < 5)
            {
                displayMsg = LanguageManager.GetString("Video_Submitting");
            }
            else if (elapsedSeconds < 15)
            {
                displayMsg = string.Format(LanguageManager.GetString("Video_Generating"), elapsedSeconds);
            }
            else
            {
                displayMsg = string.Format(LanguageManager.GetString("Video_GeneratingDetail"), durationTip, elapsedSeconds);
            }
            TBL_Status.Text = displayMsg;
        }


        #endregion

        // 复制视频到剪贴板
        private void B_CopyVideo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Copying needs a generated file still on disk; the demo clip never sets
            // cachedVideoPath.
            if (string.IsNullOrEmpty(cachedVideoPath) || !File.Exists(cachedVideoPath))
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Please generate a video first" : "请先生成视频", this);
                return;
            }
            try
            {
                bool isEn = LanguageManager.CurrentLanguage == "en-US";
                var fileList = new System.Collections.Specialized.StringCollection { cachedVideoPath };
                // The video is placed as a file-drop list, so pasting where files are accepted
                // inserts the .mp4 file itself.
                System.Windows.Clipboard.SetFileDropList(fileList);
                MessageBoxUtils.UCSuccess(isEn ? "Video file copied to clipboard" : "视频文件已复制到剪贴板", this);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"复制视频失败: {ex.Message}");
            }
            e.Handled = true;
        }

        // 下载视频为MP4
        private void B_DownloadVideo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(cachedVideoPath) || !System.IO.File.Exists(cachedVideoPath))
            {
                MessageBoxUtils.HCError(LanguageManager.CurrentLanguage == "en-US" ? "Please generate a video first" : "请先生成视频", "错误");
                return;
            }

            // The default file name embeds the current local time in yyyyMMdd_HHmmss form.
            string defaultName = "video_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4";
            string mp4Label = LanguageManager.CurrentLanguage == "en-US" ? "MP4 Video|*.mp4" : "MP4视频|*.mp4";
            FileUtils.SaveFileSelect((isOK, savePath) =>
            {
                if (isOK)
                {
                    try
                    {
                        bool isEn = LanguageManager.CurrentLanguage == "en-US";
                        // Overwrite is allowed, so choosing an existing path replaces that file.
                        System.IO.File.Copy(cachedVideoPath, savePath, true);
                        MessageBoxUtils.UCSuccess(isEn ? "Video saved" : "视频已保存", this);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxUtils.HCError(LanguageManager.CurrentLanguage == "en-US" ? "Save failed: " + ex.Message : "保存失败: " + ex.Message, "错误");
                    }
                }
            }, mp4Label, defaultName);
            e.Handled = true;
        }
         
        private void B_FullScreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Full screen is handled by the owning MoreDetail, which doInit must have set.
            moreDetail.toggleFullScreen();
            e.Handled = true;
        }
    }
}
