/*
 * Turns an uploaded image into a 3D model through the StableFast3D API, downloads the returned
 * .glb into a local cache folder and shows it in an embedded Chromium browser running a three.js
 * viewer. doInit must run once before anything else, because it creates the API client and the
 * drag timer. A generation request shows the generating view and a timer-driven progress bar, then
 * downloads the result with a limited number of attempts, stores its path in cur_model_file and
 * reloads the browser. The browser's FrameLoadEnd handler then passes that path to the viewer.
 * cur_model_file is the state shared by saving, dragging out, dropping onto a folder and thumbnail
 * writing.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Controls;
using AIDesktopTools.Utils;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using Imaging = System.Windows.Media.Imaging;
using CefSharp;
using CefSharp.Wpf;
using System.Windows.Threading;
using AIDesktopTools.Extends;
using Newtonsoft.Json;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// 3D model tool
    /// </summary>
    public partial class TDM_StableFast3D : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by the PB_Status_Height setter so XAML bindings pick up the new bar height.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 这个是Binding用到的属性，一定要有Get Set方法
        public GridLength PB_Status_Height
        {
            get { return pb_Status_Height; }

            set
            {
                // Only changes notify; writing the public pb_Status_Height field directly updates
                // no binding.
                if (PB_Status_Height != value)
                {
                    pb_Status_Height = value;
                    OnPropertyChanged("PB_Status_Height");
                }
            }
        }

        /// <summary>
        /// Created lazily by startProgressTimer and reused for every later generation.
        /// </summary>
        private DispatcherTimer progressTimer;
        /// <summary>
        /// Simulated percentage, advanced by one per timer tick and not tied to server progress.
        /// </summary>
        private int progress = 0;
        private int progress_max = 100;
        /// <summary>
        /// Failed download attempts for the current result; reset to 0 on success and after giving
        /// up.
        /// </summary>
        private int download_cur_count = 0;
        private int download_retry_count = 3;
        /// <summary>
        /// Set by reloadModel and consumed, then cleared, by the next FrameLoadEnd.
        /// </summary>
        private bool isLoadHistory = false;
        public bool isGening = false;
        private ThreeDModel threeDModel;
        private ChromiumWebBrowser browser;
        private StableFast3DAPI stableFast3DAPI;
        private string cur_model_file = "";
        /// <summary>
        /// Relative to the process working directory; the trailing backslash lets a file name be
        /// appended directly.
        /// </summary>
        private string model_cache_path = Environment.CurrentDirectory + "\\modelcache\\stablefast3d\\";
        private Image curImgThumb;
        private DispatcherTimer dragTimer;
        private string selected_upfile = "";
        /// <summary>
        /// Default of 5 matches the visible bar height set by showModel while generating.
        /// </summary>
        public GridLength pb_Status_Height = new GridLength(5);

        public TDM_StableFast3D()
        {
            InitializeComponent();
            // Makes the control its own binding source so XAML can bind PB_Status_Height.
            this.DataContext = this;
        }

        private bool isFirstInit = true;
        public void doInit(ThreeDModel threeDModel)
        {
            // Later calls return early, so the first ThreeDModel passed in stays the owner.
            if (!isFirstInit) return;
            isFirstInit = false;
            this.threeDModel = threeDModel;
            stableFast3DAPI = new StableFast3DAPI();
            dragTimer = new DispatcherTimer();
            // The tick stops the timer first, so each mouse press starts at most one drag, 300 ms
            // after the press.
            dragTimer.Tick += new EventHandler((ss, ee) => {
                dragTimer.Stop();
                createFileDrag();
            });
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);
            showModel(false);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void stop()
        {
            // Rendering is paused before the browser is disposed; nulling browser makes the next
            // reloadModel build a new one through loadModel.
            deactive();
            progressTimer?.Stop();
            dragTimer?.Stop();
            if (browser != null)
            {
                ThreeJsHelper.DisposeBrowser(browser);
                LoaderBrowser.Children.Clear();
                browser = null;
            }
        }

        public void active()
        {
            resumeRendering();
        }

        public void deactive()
        {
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

        private DateTime genStartTime;
        /// <summary>
        /// 300 seconds after genStartTime, the progress tick cancels the generating view.
        /// </summary>
        private const int GEN_TIMEOUT_SECONDS = 300; // 5分钟超时

        private void startProgressTimer()
        {
            if(progressTimer == null)
            {
                progressTimer = new DispatcherTimer();
                progressTimer.Interval = TimeSpan.FromSeconds(1);
                progressTimer.Tick += new EventHandler((ss, ee) => {
                    // 检查是否超时
                    if ((DateTime.Now - genStartTime).TotalSeconds > GEN_TIMEOUT_SECONDS)
                    {
                        Trace.WriteLine("⚠️ TDM_StableFast3D: 检测到超时");
                        // toggleGeningView(false) also stops this timer, so the timeout fires
                        // once; the return skips the increment.
                        toggleGeningView(false, false);
                        SysUtils.RunOnMain(() => {
                            MessageBoxUtils.Info("任务超时，已自动取消");
                        });
                        return;
                    }
                    
                    progress += 1;
                    // 限制最大到95%，等待真实完成
                    if (progress < 95)
                    {
                        SysUtils.RunOnMain(() => {
                            updateProgress(progress);
                        });
                    }
                });
            }
            // Restarting resets the start time and counter, so a new request gets a full timeout
            // window from zero.
            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }
            genStartTime = DateTime.Now; // 记录开始时间
            G_Processing.Visibility = Visibility.Visible;
            progress = 0;
            progressTimer.Start();
        }

        /// <summary>
        /// Toggle generating view
        /// </summary>
        private void toggleGeningView(bool isShowGeningView, bool isSuccess = false)
        {
            // Runs on the UI thread because it is called from API callbacks and timer ticks.
            SysUtils.RunOnMain(() => {
                if (isShowGeningView)
                {
                    isGening = true;
                    threeDModel.updateBtn_GenModel(false);

                    G_Processing.Visibility = Visibility.Visible;
                    showModel(false);
                    startProgressTimer();
                    updateProgress(0);
                }
                else
                {
                    // isGening is cleared before updateProgress and showModel run, so they hide
                    // the progress bar and show the waiting text.
                    isGening = false;
                    threeDModel.updateBtn_GenModel(true);
                    // A success value of 100 makes updateProgress call showModel(true); a failure
                    // resets the bar to 0.
                    updateProgress(isSuccess ? 100 : 0);
                    showModel(true);
                    G_Processing.Visibility = Visibility.Hidden;
                    if (progressTimer != null && progressTimer.IsEnabled)
                    {
                        progressTimer.Stop();
                    }
                }
            });
        }

        /// <summary>
        /// 获取拖拽文件
        /// </summary>
        public string getDragFile()
        {
            // Returns the last generated or history model path, which may be empty or missing on
            // disk.
            return cur_model_file;
        }

        private void Img_SaveModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The image is kept as the drag source for createFileDrag, which dragTimer calls 300
            // ms later.
            curImgThumb = (Image)sender;
            dragTimer.Start();
        }

        private void createFileDrag()
        {
            // No drag starts until a model file exists on disk.
            if (File.Exists(cur_model_file))
            {
                // Offers the model as a file drop so it can be copied into Explorer or other
                // applications.
                DataObject data = new DataObject(DataFormats.FileDrop, new string[] { cur_model_file });
                DragDrop.DoDragDrop(curImgThumb, data, DragDropEffects.Copy);
            }
        }

        public void reloadModel(bool isLoadHistory = false)
        {
            this.isLoadHistory = isLoadHistory;
            if (browser == null)
            {
                loadModel();
            }
            else
            {
                // Reloading the viewer page fires FrameLoadEnd again, which is where the model is
                // actually loaded.
                browser.Reload();
            }
            showModel(true);
        }

        /// <summary>
        /// 保存模型
        /// </summary>
        public void saveModel()
        {
            if (!File.Exists(cur_model_file))
            {
                MessageBoxUtils.UCError("找不到模型文件", this);
                return;
            }
            FileUtils.SaveFileSelect((isSelected, file_path) => {
                if (isSelected)
                {
                    try
                    {
                        // Without an overwrite flag the copy throws if the chosen file exists; the
                        // message is shown in the catch.
                        File.Copy(cur_model_file, file_path);
                        MessageBoxUtils.UCSuccess("保存成功", this);
                    }
                    catch (Exception e)
                    {
                        MessageBoxUtils.UCError(e.Message, this);
                    }
                }
            }, "*.glb|*.glb");
        }

        private void loadModel()
        {
            // Initialized before the first ChromiumWebBrowser is created.
            CefSharpUtils.Init(this);
            if (browser == null)
            {
                browser = new ChromiumWebBrowser();
                browser.FrameLoadEnd += Browser_FrameLoadEnd;
                browser.ConsoleMessage += Browser_ConsoleMessage;
                browser.JavascriptMessageReceived += Browser_JavascriptMessageReceived;
                LoaderBrowser.Children.Add(browser);
            }
            // Only the viewer page is loaded here; the model is requested after the frame finishes
            // loading.
            browser.LoadHtml(ThreeJsHelper.GetBasicGlbViewerHtml("等待模型...", "加载中...", "加载失败"), "local://app/viewer/");
        }

        private void Browser_JavascriptMessageReceived(object sender, JavascriptMessageReceivedEventArgs e)
        {
            // Expects a PNG data URL from the viewer; after the prefix is removed, the base64 is
            // written beside the model, e.g. cache\abc.glb gives cache\abc.glb_thumb.png.
            Application.Current.Dispatcher.Invoke(() => {
                string file_save = cur_model_file + "_thumb.png";
                byte[] bytes = Convert.FromBase64String(e.Message.ToString().Replace("data:image/png;base64,", ""));
                File.WriteAllBytes(file_save, bytes);
            });
        }

        private void Browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            Trace.WriteLine(e.Message);
        }

        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // By default the current model is shown and the viewer is asked to send a thumbnail.
            string pure_path = cur_model_file;
            string loadThumb = "true";
            if(isLoadHistory)
            {
                string model_file = threeDModel.historyModelItem.FilePath;
                // Drops the last four characters (a dot and three-letter extension) and appends
                // .glb, so a.xyz becomes a.glb, which then becomes the current model.
                pure_path = model_file.Substring(0, model_file.Length - 4) + ".glb";
                cur_model_file = pure_path;
                // For history items a thumbnail is requested only when none exists yet beside the
                // history file.
                loadThumb = File.Exists(threeDModel.historyModelItem.FilePath + "_thumb.png") ? "false" : "true";
            }
            isLoadHistory = false;
            // Cleared after every frame load, not only history loads, so a history selection
            // applies to one load.
            threeDModel.historyModelItem = null;
            if (ThreeJsHelper.TryGetLocalModelUrl(pure_path, out string modelFileName, out string folderPath))
            {
                // The string flag is turned back into the bool the helper takes.
                bool shouldLoadThumb = string.Equals(loadThumb, "true", StringComparison.OrdinalIgnoreCase);
                ThreeJsHelper.LoadModel(browser, modelFileName, includeExportArgument: true, exportArgument: shouldLoadThumb, fallbackUrl: folderPath);
            }
            else
            {
                Trace.WriteLine($"[StableFast3D] 模型文件不存在，无法加载: {pure_path}");
            }
        }

        private void showModel(bool isShow)
        {
            if(isShow)
            {
                TB_Gening.Visibility = Visibility.Hidden;
                LoaderBrowser.Visibility = Visibility.Visible;
            }
            else
            {
                TB_Gening.Visibility = Visibility.Visible;
                LoaderBrowser.Visibility = Visibility.Hidden;
            }
            // The text and bar depend on isGening, not on isShow, so the same call fits both idle
            // and generating states.
            if (!isGening)
            {
                TB_Gening.Text = LanguageManager.GetString("TDM_WaitingGen");
                PB_Status.Visibility = Visibility.Hidden;
                PB_Status_Height = new GridLength(0);
            }
            else
            {
                TB_Gening.Text = LanguageManager.GetString("TDM_Generating");
                PB_Status.Visibility = Visibility.Visible;
                PB_Status_Height = new GridLength(5);
            }
        }

        private void download(string url, string save_path)
        {
            // With a limit of 3, attempts counted 0, 1 and 2 all download; the fourth call reports
            // failure and resets the counter.
            if(download_cur_count >= download_retry_count)
            {
                download_cur_count = 0;
                toggleGeningView(false);
                MessageBoxUtils.UCError("已尝试多次下载均失败，请稍后重试", this);
                return;
            }

            stableFast3DAPI.download(url, save_path, (ResponseData resp2) => {
                if (!resp2.IsError())
                {
                    toggleGeningView(false, true);
                    download_cur_count = 0;
                    cur_model_file = save_path;
                    reloadModel();
                    // The overlay is hidden again after 1.5 s, after the reload has started.
                    SysUtils.delayRun(1500, () => {
                        G_Processing.Visibility = Visibility.Hidden;
                    });
                }
                else
                {
                    download_cur_count++;
                    // Retries at once with the same URL and path, with no delay between attempts.
                    download(url, save_path);
                }
            });
        }

        public void doGenModel(string selected_upfile)
        {
            this.selected_upfile = selected_upfile;
            toggleGeningView(true);
            stableFast3DAPI.stable_fast_3d(selected_upfile, (ResponseData resp) => {
                if(!resp.IsError())
                {
                    MsgBroadcaster.UpdateScoreEvent();
                    // A random 16-digit name keeps each result a separate file in the cache
                    // folder.
                    string rand = ComUtils.GenRandNumString(16);
                    string save_path = model_cache_path + rand + ".glb";
                    // On success RawData holds the URL of the generated model.
                    download(resp.RawData, save_path);
                }
                else
                {
                    toggleGeningView(false);
                    // Notifies listeners that generation stopped before the error is shown.
                    MsgBroadcaster.GeningAbortEvent("");
                    MessageBoxUtils.UCError(resp.GetErrorInfo(), this);
                }
            });
        }

        private void updateProgress(int progress)
        {
            PB_Status.Progress = progress;
            // At 100 the model view replaces the progress text, so no "100%" label is written.
            if (progress >= 100)
            {
                showModel(true);
                return;
            }
            TB_Gening.Text = $"正在生成({progress}%)...";
        }

        private void Model_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted; any other data shows the no-drop cursor.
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

        private void Img_SaveModel_Drop(object sender, DragEventArgs e)
        {
            // The first dropped path is used as the target folder; other paths are ignored.
            string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (paths == null || paths.Length == 0) return;
            string selected_path = paths[0];
            try
            {
                if(!File.Exists(cur_model_file))
                {
                    MessageBoxUtils.UCError("模型文件不存在", this);
                    return;
                }
                // The model is copied into the dropped folder; an existing file there is
                // overwritten.
                string save_path = Path.Combine(selected_path, Path.GetFileName(cur_model_file));
                File.Copy(cur_model_file, save_path, true);
                MessageBoxUtils.UCSuccess("已保存至：" + save_path, this);
            }
            catch (Exception ex)
            {
                MessageBoxUtils.UCError(ex.Message, this);
            }
        }
    }
}
