/*
 * A WPF control that turns a selected file into a 3D model through RunpodAPI and shows the result.
 * doInit must run first: it creates the API and starts a background polling thread. doGenModel
 * then submits the file, starts a simulated progress bar and queues the returned task id. The
 * polling thread keeps querying that id until it completes, then downloads the glb, thumbnail and
 * mp4 into the model cache. reloadModel then shows the glb in an embedded Chromium viewer and the
 * mp4 in a media element. The fields cur_model_file, mp4_file, isGening and task_query_queue are
 * shared between the UI thread and the polling thread.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using CefSharp;
using CefSharp.Wpf;
using HandyControl.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// TDM_Runpod.xaml 的交互逻辑
    /// </summary>
    public partial class TDM_Runpod : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Guards doInit, so the API, the drag timer and the polling thread are created only once
        /// for each control instance.
        /// </summary>
        private bool isFirstInit = true;

        /// <summary>
        /// File paths are empty until a download finishes or a history item is loaded.
        /// cur_model_file is the glb read by the viewer, drag-out, drop-save and saveModel.
        /// </summary>
        private string thumb_file = "";
        private string selected_upfile = "";
        private string cur_model_file = "";
        private string mp4_file = "";
        /// <summary>
        /// Counts one-second progress ticks. The percentage shown is progress / simPercentBase *
        /// 100, so 150 ticks show 50.
        /// </summary>
        private int progress = 0;
        private int progress_max = 100;
        private int simPercentBase = 300; // 用 300 下的进度等比例显示百分比，增大分母可增长读数速率
        /// <summary>
        /// True from doGenModel until 1500 ms after completion, or until a failure. showModel reads
        /// it to choose between the waiting layout and the generating layout.
        /// </summary>
        private bool isGening = false;
        private DispatcherTimer? progressTimer;
        private DispatcherTimer? dragTimer;
        private Image? curImgThumb;
        private ThreeDModel? threeDModel;
        private RunpodAPI? runpodAPI;
        private RunpodData? runpodData;
        private ChromiumWebBrowser? browser;
        private bool isLoadHistory = false;
        /// <summary>
        /// The polling thread loops while taskQueryThreadWoring is true. It takes task ids from
        /// task_query_queue, which doGenModel and the poll callbacks fill.
        /// </summary>
        private Thread? taskQueryThread;
        private bool taskQueryThreadWoring = false;
        private Queue<string> task_query_queue = new Queue<string>();
        /// <summary>
        /// Ends with a backslash, so reloadModel and Browser_FrameLoadEnd can append "name.glb" or
        /// "name.mp4" directly.
        /// </summary>
        private string model_cache_path = Environment.CurrentDirectory + @"\modelcache\runpod\";

        public TDM_Runpod()
        {
            // DataContext is the control itself, so XAML bindings such as PlayPauseImage resolve
            // against these properties.
            InitializeComponent();
            this.DataContext = this;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string L(string key, string fallback)
        {
            // Returns the localized resource string for key. If the resource is missing or is not
            // a string, it returns the given fallback text.
            return Application.Current.TryFindResource(key) as string ?? fallback;
        }

        /// <summary>
        /// Starts on the "run" image. PlayPauseImage raises PropertyChanged only when a different
        /// BitmapSource reference is assigned.
        /// </summary>
        private BitmapSource playPauseImage { get; set; } = ThemeUtils.getBitmapImage("run");
        public BitmapSource PlayPauseImage
        {
            get => playPauseImage;
            set
            {
                if (playPauseImage != value)
                {
                    playPauseImage = value;
                    OnPropertyChanged(nameof(PlayPauseImage));
                }
            }
        }

        public void doInit(ThreeDModel threeDModel)
        {
            if(!isFirstInit)
            {
                return;
            }
            isFirstInit = false;

            // The parent model is kept for its ActualWidth, its history item and its generate
            // button.
            this.threeDModel = threeDModel;
            runpodAPI = new RunpodAPI(); 
            TB_GenWaiting.Text = LanguageManager.GetString("TDM_WaitingGen");

            // A mouse-down on the save image starts this timer. Only if the timer fires 300 ms
            // later does createFileDrag begin an actual file drag.
            dragTimer = new DispatcherTimer(); // 开始拖动文件的延迟等待，以便区别单击选中文件与打开文件夹
            dragTimer.Tick += (ss, ee) =>
            {
                dragTimer.Stop();
                createFileDrag();
            };
            dragTimer.Interval = TimeSpan.FromMilliseconds(300); // 300毫秒后开始拖动

            // Each loop pass handles at most one id, and only when no query is in flight. The
            // query callback then either re-queues the id and clears isTaskWorking, or finishes
            // the task. While a query is in flight the loop just sleeps.
            taskQueryThread = new Thread(() =>
            {
                try
                {
                    taskQueryThreadWoring = true;
                    bool isTaskWorking = false; // 有一个任务完成前，不进行下一个任务
                    dateTimeStart = DateTime.Now;
                    string last_id = "";
                    while (taskQueryThreadWoring) // 持续执行任务
                    {
                        if(!isTaskWorking && task_query_queue.Count>0)
                        {
                            isTaskWorking = true; //开始工作
                            string? id = task_query_queue.Dequeue();
                            if (id != null && id.Length > 0)
                            {
                                // The timer restarts only for a new id. Re-polling the same id
                                // keeps counting from its first poll, so the queue wait shown
                                // keeps growing.
                                if (!last_id.Equals(id))
                                {
                                    dateTimeStart = DateTime.Now;
                                }
                                last_id = id;
                                runpodAPI.query(id, (resp) =>
                                {
                                    if(!resp.IsError())
                                    {
                                        string status = resp.GetString("status");
                                        // IN_QUEUE and IN_PROGRESS both put the same id back and
                                        // clear isTaskWorking, so the next loop pass polls it
                                        // again.
                                        if (status.Equals("IN_QUEUE"))
                                        {
                                            int elapsedTime = (int)(DateTime.Now - dateTimeStart).TotalSeconds;
                                            updateLogs(string.Format(L("ThreeD_Runpod_Queuing", "云端启动中，正在排队(已等待:{0}/300s)..."), elapsedTime) + "\n\n" + L("ThreeD_Runpod_NoteServerBusy", "(注意：如服务器繁忙可能等待时间稍长)"));
                                            task_query_queue.Enqueue(id);
                                            isTaskWorking = false;
                                        } 
                                        else if (status.Equals("IN_PROGRESS"))
                                        {
                                            task_query_queue.Enqueue(id);
                                            isTaskWorking = false;
                                            updateLogs(L("ThreeD_Runpod_Generating", "服务器正在生成中，这可能需要1~2分钟..."));
                                        }
                                        else if (status.Equals("COMPLETED"))
                                        {
                                            // 完成后处理状态
                                            SysUtils.RunOnMain(() =>
                                            {
                                                // 让进度显示100%，显示后1秒隐藏进度条
                                                progressTimer.Stop();
                                                PB_Status.Progress = 100;
                                                SysUtils.delayRun(1500, () =>
                                                {
                                                    isGening = false; // 如果状态是显示着结果，而不是进度，本标识才应为false
                                                });
                                            });
                                            // output.result holds a JSON array as a string. It is
                                            // passed as-is to download, which saves the files into
                                            // model_cache_path.
                                            JArray? jsonArr = JArray.Parse(resp.GetString("output.result"));
                                            updateLogs(L("ThreeD_Runpod_Loading", "加载模型中，请耐心等待..."));
                                            runpodAPI.download(jsonArr, model_cache_path, (ret) =>
                                            {
                                                // The download result is read by the keys "glb",
                                                // "thumb" and "mp4". Only the glb path decides
                                                // whether a model is loaded.
                                                string glbPath = ret?["glb"]?.ToString();
                                                if (!string.IsNullOrEmpty(glbPath))
                                                {
                                                    // MakeInternalNamesUnique runs on the thread pool
                                                    // before the UI updates. isTaskWorking is cleared
                                                    // only after that, so no other id is polled until
                                                    // the new paths are set and reloadModel has run.
                                                    Task.Run(() =>
                                                    {
                                                        GlbUtils.MakeInternalNamesUnique(glbPath);
                                                        SysUtils.RunOnMain(() =>
                                                        {
                                                            isTaskWorking = false;
                                                            updateParentBtn();
                                                            toggleGeningView(false);
                                                            cur_model_file = glbPath;
                                                            thumb_file = ret["thumb"].ToString();
                                                            mp4_file = ret["mp4"].ToString();
                                                            reloadModel();
                                                        });
                                                    });
                                                }
                                                else
                                                {
                                                    // No glb came back: the generating view ends and no
                                                    // model is loaded.
                                                    isTaskWorking = false;
                                                    updateParentBtn();
                                                    toggleGeningView(false);
                                                }
                                            });
                                        }
                                        else if (status.Equals("FAILED")) // 任务失败，消除进度条与等待文字
                                        {
                                            // FAILED clears the working flags, restores the
                                            // generate button and shows the server's error text.
                                            isTaskWorking = false;
                                            isGening = false;
                                            toggleGeningView(false);
                                            updateParentBtn();
                                            MessageBoxUtils.UCError("失败：" + resp.GetString("error"), this);
                                        }
                                        else
                                        {
                                            // Any other status is treated as the end of the task,
                                            // with no message.
                                            isTaskWorking = false;
                                            isGening = false;
                                            toggleGeningView(false);
                                            updateParentBtn();
                                        }
                                    }
                                    else
                                    {
                                        // The query itself returned an error. It gets the same
                                        // cleanup as an unknown status, without a message.
                                        isTaskWorking = false;
                                        isGening = false;
                                        updateParentBtn();
                                        toggleGeningView(false);
                                    }
                                });
                            }
                        }
                        // Sleeps 1 s while a query is in flight and 3 s when idle. stop()
                        // interrupts this sleep to end the thread.
                        Thread.Sleep(isTaskWorking ? 1000 : 3000); // 查询任务时每1秒轮询一次，否则每3秒一次
                    }
                    // 线程结束前处理
                    taskQueryThreadWoring = false;
                    Trace.WriteLine("线程已结束...");
                }
                catch (Exception) { }
            });
            taskQueryThread.Start();
        }

        /// <summary>
        /// Written and read only by the polling thread. It is reset when a different id is
        /// dequeued.
        /// </summary>
        DateTime dateTimeStart;

        /// <summary>
        /// true shows the "gening" image on the play button; false shows "run".
        /// </summary>
        private void setMp4PlayStatus(bool isPlay)
        {
            if (isPlay)
            {
                PlayPauseImage = ThemeUtils.getBitmapImage("gening");
            }
            else
            {
                PlayPauseImage = ThemeUtils.getBitmapImage("run");
            }
        }

        /// <summary>
        /// Replaces the whole log text instead of appending to it. Dispatcher.Invoke lets the
        /// polling thread call this, and blocks it until the text is set.
        /// </summary>
        private void updateLogs(string logs)
        { 
            if(logs.Length > 0)
            {
                // Each "|" becomes a line break, and non-empty text gets a trailing newline. For
                // example, "a|b" is shown as "a\nb\n".
                logs = logs.Replace("|", "\n");
                logs += "\n";
            } 
            Application.Current.Dispatcher.Invoke(() =>
            {
                TB_Logs.Text = logs; // Blender脚本可能会用 | 符号做换行（因为 \n 参数传不进来）
                TB_Logs.ScrollToEnd();
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Both widths are copied from the parent's ActualWidth here, so the parent must
            // already be laid out when this control loads.
            SP_Panel.Width = threeDModel.ActualWidth;
            ME_Mp4Player.Width = threeDModel.ActualWidth; // ActualWidth == 0 when not yet loaded; 0 时 ME_Mp4Player 会被 viewer 的 HWND 盖住,点击无效
            ME_Mp4Player.MediaEnded += ME_Mp4Player_MediaEnded;
            ME_Mp4Player.Loaded += ME_Mp4Player_Loaded;
        }

        private void ME_Mp4Player_Loaded(object sender, RoutedEventArgs e)
        {
            // Auto-plays only once the media duration is known.
            if (ME_Mp4Player.NaturalDuration.HasTimeSpan)
            {
                setMp4PlayStatus(true);
                ME_Mp4Player.Play();
            }
        }

        private void ME_Mp4Player_MediaEnded(object? sender, RoutedEventArgs e)
        {
            setMp4PlayStatus(false);
        }

        private void createFileDrag()
        {
            // Only starts a drag when the glb exists. The drag source is the image stored by the
            // last mouse-down.
            if (File.Exists(cur_model_file))
            {
                DataObject dataObject = new DataObject(DataFormats.FileDrop, new string[] { cur_model_file });
                DragDrop.DoDragDrop(curImgThumb, dataObject, DragDropEffects.Copy);
            }
        }

        private void Model_DragEnter(object sender, DragEventArgs e)
        {
            // Offers a copy effect only for file drops; everything else is refused.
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

        public void doGenModel(string selected_upfile)
        {
            // Sets isGening before showModel, so the panel switches to the generating layout.
            // Clearing cur_model_file stops drag and viewer from using the previous model.
            isGening = true;
            showModel(false);
            this.selected_upfile = selected_upfile;
            cur_model_file = "";
            toggleGeningView(true);
            updateLogs(L("ThreeD_Runpod_Submitting", "正在提交任务..."));
            // On success, the progress timer starts on the UI thread, score listeners are notified
            // and the task id is handed to the polling thread. On error, the result panel returns
            // and an abort is broadcast.
            runpodAPI.run(selected_upfile, (ret) =>
            {
                if(!ret.IsError())
                {
                    SysUtils.RunOnMain(() =>
                    {
                        startProgressTimer();
                    });
                    MsgBroadcaster.UpdateScoreEvent(); // 更新能量点
                    updateLogs(L("ThreeD_Runpod_Submitted", "任务已提交，等待生成中..."));
                    string? id = ret.GetString("id");
                    task_query_queue.Enqueue(id); // 查询任务是否完成
                }
                else
                {
                    toggleGeningView(false);
                    showModel(true);
                    MsgBroadcaster.GeningAbortEvent(""); // 无论是否成功，总之结束生成状态
                    MessageBoxUtils.UCError("错误：" + ret.GetErrorInfo(), this);
                }
            }); 
        }

        // 读取模型，根据不同状态展示不同结果
        public void reloadModel(bool isLoadHistory = false)
        {
            // Stored for Browser_FrameLoadEnd, which rebuilds the paths from the history item and
            // then clears this flag.
            this.isLoadHistory = isLoadHistory;

            Application.Current.Dispatcher.Invoke(() =>
            {
                // The first call builds the browser. Later calls reload it, which fires
                // FrameLoadEnd again and loads cur_model_file into the page.
                if (browser == null)
                {
                    loadModel();
                }
                else
                {
                    browser.Reload(); // Loaded 回调中加载模型
                }
                if (isLoadHistory)
                {
                    // History paths come from the item's file name. For item "abc" they become
                    // model_cache_path + "abc.mp4" and model_cache_path + "abc.glb".
                    mp4_file = model_cache_path + threeDModel.historyModelItem.FileNameNoExt + ".mp4";
                    cur_model_file = model_cache_path + threeDModel.historyModelItem.FileNameNoExt + ".glb";
                }
                // With Manual behaviors, playback happens only through the explicit Play and Stop
                // calls.
                ME_Mp4Player.UnloadedBehavior = MediaState.Manual;
                ME_Mp4Player.LoadedBehavior = MediaState.Manual;
                // Only when the mp4 exists is the video source set, the viewer page reloaded and
                // the result panel shown. Otherwise the panel keeps its current visibility.
                if (File.Exists(mp4_file) && mp4_file.Length > 0)
                {
                    try
                    {
                        ME_Mp4Player.Source = new Uri(mp4_file);
                    }
                    catch(Exception ex)
                    {
                        MessageBoxUtils.Error(ex.Message);
                    }
                    loadModel(); // 同时加载html viewer
                    showModel(true);
                }
            });
        }

        private void loadModel()
        {
            // CefSharpUtils.Init runs on every call. The browser and its three handlers are
            // created only once.
            CefSharpUtils.Init(this);
            if (browser == null)
            {
                browser = new ChromiumWebBrowser();
                browser.FrameLoadEnd += Browser_FrameLoadEnd; // 加载html中的资源成功后调用当前回调
                browser.ConsoleMessage += Browser_ConsoleMessage;
                browser.JavascriptMessageReceived += Browser_JavascriptMessageReceived;
                LoaderBrowser.Children.Add(browser);
            }
            // 加载html通过字符串加载
            browser.LoadHtml(ThreeJsHelper.GetBasicGlbViewerHtml("等待模型...", "加载中...", "加载失败"), "local://app/viewer/");
        }

        private void Browser_JavascriptMessageReceived(object? sender, JavascriptMessageReceivedEventArgs e)
        {
        }

        private void Browser_ConsoleMessage(object? sender, ConsoleMessageEventArgs e)
        {
            Trace.WriteLine(e.Message);
        }

        /// <summary>
        /// Fires after every page load or reload. It pushes cur_model_file into the viewer, and if
        /// the file is missing it only writes a trace line.
        /// </summary>
        private void Browser_FrameLoadEnd(object? sender, FrameLoadEndEventArgs e)
        {
            if (isLoadHistory)
            {
                cur_model_file = model_cache_path + threeDModel.historyModelItem.FileNameNoExt + ".glb";
                mp4_file = model_cache_path + threeDModel.historyModelItem.FileNameNoExt + ".mp4";
                // Clearing the flag makes later reloads use the paths set by the last generation
                // instead of the history item.
                isLoadHistory = false; // 执行完就置否
            }
            if (!ThreeJsHelper.TryLoadLocalModel(browser, cur_model_file)) // 加载本地模型显示到canvas中
            {
                Trace.WriteLine("[Runpod] 模型文件不存在，无法加载: " + cur_model_file);
            }
        }

        private void Img_SaveModel_DragOver(object sender, DragEventArgs e)
        {
            // Same rule as Model_DragEnter: only file drops get the copy effect.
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

        private void Img_PlayPause_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Without an existing mp4 it only shows a message.
                if (!File.Exists(mp4_file))
                {
                    MessageBoxUtils.Error("请先生成");
                    return;
                }
                setMp4PlayStatus(true);
                // Stop before Play restarts the video from the beginning, even if it is still
                // playing.
                ME_Mp4Player.Stop();
                ME_Mp4Player.Play();
            }
            catch (Exception ex)
            {
                MessageBoxUtils.Error("模型尚未生成或失败");
            }
        }

        private void Img_SaveModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remembers which image was pressed and starts the 300 ms timer. If deactive runs
            // first, the timer is stopped and no drag starts.
            curImgThumb = (Image)sender;
            dragTimer.Start();
        }

        public void saveModel()
        {
            // Only checks for an empty path. If the file is missing, File.Copy throws and the
            // catch shows the save-failed message.
            if (cur_model_file.Length == 0)
            {
                MessageBoxUtils.UCError("请先生成模型", this);
                return;
            }
            FileUtils.SaveFileSelect((bool IsSelected, string selected_file) =>
            {
                if (IsSelected)
                {
                    try
                    {
                        // The third argument true overwrites an existing file at the chosen path.
                        File.Copy(cur_model_file, selected_file, true);
                        MessageBoxUtils.UCSuccess("保存成功", this);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxUtils.UCError("保存失败:" + ex.Message, this);
                    }
                }
            }, "*.glb|*.glb");
        }

        private void Img_SaveModel_Drop(object sender, DragEventArgs e)
        {
            string[]? files = (string[])e.Data.GetData(DataFormats.FileDrop); // 获取拖放的文件数组
            if (files != null && files.Length > 0)
            {
                // The first dropped path is used as a folder. The glb is copied into it under its
                // own file name, overwriting any file with that name.
                string? targetFolder = files[0]; // 指定目标文件夹路径
                try
                {
                    if (!File.Exists(cur_model_file))
                    {
                        MessageBoxUtils.UCError("模型文件不存在", this);
                        return;
                    }
                    string? newFilePath = Path.Combine(targetFolder, Path.GetFileName(cur_model_file));
                    File.Copy(cur_model_file, newFilePath, true); // 执行复制操作
                    MessageBoxUtils.UCError("已保存至：" + newFilePath, this);
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(ex.Message, this);
                }
            }
        }

        private void updateParentBtn()
        {
            // Re-enables the parent's generate button through Dispatcher.Invoke, so the polling
            // thread can call this too.
            Application.Current.Dispatcher.Invoke(() =>
            {
                threeDModel.updateBtn_GenModel(true);
            });
        }

        /// <summary>
        /// true shows the generating grids and hides the waiting text. false hides them and stops
        /// the progress timer if it is running.
        /// </summary>
        private void toggleGeningView(bool isShowGeningView)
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
        }
        /// <summary>
        /// The first branch sets result versus waiting visibility. The isGening branch then sets
        /// the waiting text, the progress bar and the panel margin.
        /// </summary>
        private void showModel(bool isShow)
        {
            if (isShow)
            {
                G_ModelResult.Visibility = Visibility.Visible;
                TB_GenWaiting.Visibility = Visibility.Hidden; // 有模型，其他图标不显示
            }
            else
            {
                G_ModelResult.Visibility = Visibility.Hidden;
                TB_GenWaiting.Visibility = Visibility.Visible; // 无模型，等待图标显示
            }
            if(!isGening)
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
        }

        private void startProgressTimer()
        {
            // The timer and its Tick handler are created once. Later calls only reset progress to
            // 0 and restart it.
            if (progressTimer == null)
            {
                progressTimer = new DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromSeconds(1);
                progressTimer.Tick += (ss, ee) =>
                {
                    progress++; // 基本是300秒
                    // Rounds to a whole percent. Tick 283 gives 94.33, which becomes 94. Tick 284
                    // gives 94.67, which becomes 95 and is no longer under 95, so the bar stays at
                    // 94 until completion sets 100.
                    double pro = double.Parse((progress * 1.0 / simPercentBase * 100).ToString("F0")); // 用300为分母等比例显示0~100
                    if (pro < 95) // 5%还没有达到的，留给服务器自己去执行
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            // 异步更新UI
                            Trace.WriteLine(PB_Status.IsVisible ? "可见..." : "不可见");
                            PB_Status.Progress = pro;
                        });
                    }

                };
            }
            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }
            // The timer keeps ticking past the 95 cap. It stops only on completion,
            // toggleGeningView(false), stop() or the next restart.
            G_Processing.Visibility = Visibility.Visible;
            progress = 0;
            progressTimer.Start();
        }

        /// <summary>
        /// Resumes the viewer's rendering when the control becomes active again.
        /// </summary>
        public void active()
        {
            resumeRendering();
        }

        public void deactive()
        {
            // Stops any pending drag start and pauses the viewer's rendering while the control is
            // inactive.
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

        public void stop()
        {
            // Clearing the flag ends the loop. Interrupt wakes a thread blocked in Thread.Sleep
            // with ThreadInterruptedException, which the loop's empty catch absorbs.
            taskQueryThreadWoring = false;
            progressTimer?.Stop();
            dragTimer?.Stop();
            if(taskQueryThread != null)
            {
                taskQueryThread.Interrupt();
            }
            if (browser != null)
            {
                // Nulling browser makes a later reloadModel build a new browser through loadModel.
                ThreeJsHelper.DisposeBrowser(browser);
                LoaderBrowser.Children.Clear();
                browser = null;
            }
        }

        #region 进度条样式

        /// <summary>
        /// Repeats the COMPLETED UI steps: it stops the timer, fills the bar to 100 and clears
        /// isGening after 1500 ms.
        /// </summary>
        private void bkh()
        {
            progressTimer.Stop(); // 停止进度
            PB_Status.Progress = 100;
            SysUtils.delayRun(1500, () =>
            {
                isGening = false; // 如果状态是显示着结果，而不是进度，本标识才应为false
            });

        }
        #endregion
    }
}
