/*
 * Submits an image to a remote mesh-generation service, polls the job on a background thread,
 * downloads the resulting OBJ, MTL and thumbnail files, and shows them in an embedded Chromium
 * browser running a three.js viewer page. doInit must run first, because it builds the API client
 * and starts the polling loop that reads the job ids doGenModel enqueues after a submit. On
 * success the download fills obj_file, mtl_file and thumb_file, sets doExportGlb and calls
 * reloadModel. Browser_FrameLoadEnd then passes those paths to the page, which can post back GLB
 * bytes that are saved as cur_model_file for saving and drag-out. stop ends polling and disposes
 * the browser.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using static AIDesktopTools.DataItems.ResponseData;
using MessageBox = System.Windows.MessageBox;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// TDM_ReplicateMesh.xaml 的交互逻辑
    /// </summary>
    public partial class TDM_ReplicateMesh : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Looks up a string resource by key in the application resources, and returns the given
        /// fallback when the key is missing or the resource is not a string.
        /// </summary>
        private string L(string key, string fallback)
        {
            return Application.Current.TryFindResource(key) as string ?? fallback;
        }
        /// <summary>
        /// Drives a simulated progress bar that advances once per second while a job runs. The real
        /// outcome comes from polling, which sets the bar to 100 on success.
        /// </summary>
        private DispatcherTimer progressTimer;
        private int progress = 0;
        private int progress_max = 100;
        /// <summary>
        /// Parent view. It supplies the panel width and any pending history item, and it owns the
        /// generate button that updateParentBtn re-enables.
        /// </summary>
        private ThreeDModel threeDModel;
        /// <summary>
        /// Set by doGenModel and cleared on failure, on cancel, or 1.5 s after success. showModel
        /// reads it to pick between the "waiting" and "generating" layouts.
        /// </summary>
        private bool isGening = false;
        /// <summary>
        /// Guards doInit so the API client and polling thread are created just once.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Tells the viewer page to export a GLB after loading the OBJ. Browser_FrameLoadEnd clears
        /// it after each load, so a later reload does not export again.
        /// </summary>
        private bool doExportGlb = false;
        /// <summary>
        /// Set by reloadModel. When it is true, Browser_FrameLoadEnd takes its paths from the
        /// parent's historyModelItem instead of from the obj_file and related fields.
        /// </summary>
        private bool isLoadHistory = false;
        /// <summary>
        /// Created lazily by loadModel and disposed and set to null by stop.
        /// </summary>
        private ChromiumWebBrowser browser;
        /// <summary>
        /// Delays the start of a drag by 300 ms after a mouse press on the thumbnail.
        /// </summary>
        private DispatcherTimer dragTimer;
        private ReplicateMeshAPI replicateMeshAPI;
        /// <summary>
        /// The image element that was pressed; it is used as the drag source when dragTimer fires.
        /// </summary>
        private System.Windows.Controls.Image curImgThumb;
        /// <summary>
        /// Background polling thread started by doInit. It runs while taskQueryThreadWoring is
        /// true.
        /// </summary>
        Thread taskQueryThread;
        bool taskQueryThreadWoring;
        /// <summary>
        /// Job ids waiting to be polled. doGenModel adds the first id, and the polling callback
        /// adds it again while the job is still starting or processing.
        /// </summary>
        Queue<string> task_query_queue = new Queue<string>();
        /// <summary>
        /// Downloads land here, and history items look for an existing GLB under this directory. It
        /// is relative to the process's current working directory.
        /// </summary>
        string model_cache_path = Environment.CurrentDirectory + "\\modelcache\\repmesh\\";
        /// <summary>
        /// Refreshed from urls.cancel on every successful poll. While it is still empty, the cancel
        /// button refuses to act.
        /// </summary>
        string cancelTaskUrl = "";

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// DataContext is set to the control itself so XAML bindings resolve against its own
        /// properties.
        /// </summary>
        public TDM_ReplicateMesh()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Handles a drop onto the save target. The first dropped path is treated as a folder, and
        /// the current GLB is copied into it, overwriting any file of the same name there.
        /// </summary>
        private void Img_SaveModel_Drop(object sender, System.Windows.DragEventArgs e)
        {
            string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                string path = files[0];
                try
                {
                    // Checks the generated model rather than the dropped path. Before a GLB has
                    // been written, cur_model_file names no file and the user is told so.
                    if (!File.Exists(cur_model_file))
                    {
                        MessageBoxUtils.UCError("模型文件不存在", this);
                        return;
                    }
                    // The drop target path is joined to the file name with Path.Combine, so
                    // a separator is added when the path does not end with one.
                    string target_file = Path.Combine(path, Path.GetFileName(cur_model_file));
                    File.Copy(cur_model_file, target_file, true);
                    MessageBoxUtils.UCError("已保存至：" + target_file, this);
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(ex.Message, this);
                }
            }
        }

        /// <summary>
        /// Starts a file drag of the current GLB from the pressed image so it can be dropped onto
        /// other applications. DoDragDrop does not return until the drag ends.
        /// </summary>
        private void createFileDrag()
        {
            if (File.Exists(cur_model_file))
            {
                DataObject dataObject = new DataObject(DataFormats.FileDrop, new string[] { cur_model_file });
                DragDrop.DoDragDrop(curImgThumb, dataObject, DragDropEffects.Copy);
            }
        }

        /// <summary>
        /// Paths of the most recently downloaded or history model. Browser_FrameLoadEnd reads them
        /// when the viewer page finishes loading.
        /// </summary>
        string obj_file = "";
        string mtl_file = "";
        string thumb_file = "";
        /// <summary>
        /// One-time setup for the control. Later calls return at once, so the polling thread cannot
        /// be restarted after stop.
        /// </summary>
        public void doInit(ThreeDModel threeDModel)
        {
            if (!isFirstInit)
            {
                return;
            }
            isFirstInit = false;
            this.threeDModel = threeDModel;
            replicateMeshAPI = new ReplicateMeshAPI();
            dragTimer = new DispatcherTimer();
            dragTimer.Tick += (ss, ee) =>
            {
                // The timer stops itself so that each press starts at most one drag.
                dragTimer.Stop();
                createFileDrag();
            };
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);
            SP_Panel.Width = threeDModel.ActualWidth;
            // 调整参考图尺寸 - 设置为与主面板一致的宽度
            Img_Thumb.Width = threeDModel.ActualWidth;
            // The polling loop takes one id at a time and queries it. isTaskWorking blocks taking
            // the next id until the callback resets it. The callback puts the id back while the
            // job is starting or processing, so each poll schedules the next one.
            taskQueryThread = new Thread(new ThreadStart(() =>
            {
                try
                {
                    bool isTaskWorking = false;
                    taskQueryThreadWoring = true;
                    isTaskWorking = false;
                    dateTimeStart = DateTime.Now;
                    string last_id = "";
                    while (taskQueryThreadWoring)
                    {
                        if (!isTaskWorking && task_query_queue.Count != 0)
                        {
                            isTaskWorking = true;
                            string id = task_query_queue.Dequeue();
                            if (id != null && id.Length > 0)
                            {
                                // The wait clock is reset only when a different id appears, so
                                // repeated polls of the same job keep adding up. For example, a
                                // job still starting 42 s after it was first polled shows 42 in
                                // the queue message.
                                if (!last_id.Equals(id))
                                {
                                    dateTimeStart = DateTime.Now;
                                }
                                last_id = id;
                                replicateMeshAPI.query(id, (ResponseData resp) =>
                                {
                                    // While a cancel is pending, the reply is dropped and the id
                                    // is not re-enqueued, so polling of that job stops here.
                                    if (isCancelingTask)
                                    {
                                        isTaskWorking = false;
                                        return;
                                    }
                                    if (!resp.IsError())
                                    {
                                        string status = resp.GetString("status");
                                        cancelTaskUrl = resp.GetString("urls.cancel");
                                        if (status.Equals("starting"))
                                        {
                                            // Elapsed time is truncated to whole seconds by the
                                            // int cast.
                                            int delta = (int)((DateTime.Now - dateTimeStart).TotalSeconds);
                                            updateLogs($"{string.Format(L("ThreeD_ReplicateMesh_Queuing", "云端启动中，正在排队(已等待:{0}/300s)..."), delta)}\n\n{L("ThreeD_ReplicateMesh_NoteServerBusy", "(注意：如服务器繁忙可能等待时间稍长)")}");
                                            task_query_queue.Enqueue(id);
                                            isTaskWorking = false;
                                        }
                                        else if (status.Equals("processing"))
                                        {
                                            task_query_queue.Enqueue(id);
                                            isTaskWorking = false;
                                            // updateLogs replaces the log text rather than
                                            // appending to it, so the box shows the latest service
                                            // log with its "|" separators turned into line breaks.
                                            updateLogs(resp.GetString("logs"));
                                        }
                                        else if (status.Equals("successful") || status.Equals("succeeded"))
                                        {
                                            // Stops the simulated progress and shows 100 on the UI
                                            // thread. isGening stays true for a further 1.5 s
                                            // before it is cleared.
                                            SysUtils.RunOnMain(() =>
                                            {
                                                progressTimer.Stop();
                                                PB_Status.Progress = 100;
                                                SysUtils.delayRun(1500, () =>
                                                {
                                                    isGening = false;
                                                });
                                            });
                                            JArray output = resp.GetArray("output");
                                            updateLogs(L("ThreeD_ReplicateMesh_Loading", "加载模型中，请耐心等待..."));
                                            // The callback receives a map keyed "mtl", "obj" and
                                            // "thumb". An empty map leaves the previous model
                                            // fields untouched.
                                            replicateMeshAPI.download(output, model_cache_path, (ret) =>
                                            {
                                                // The id is not re-enqueued on this branch, so
                                                // polling for the finished job ends here.
                                                isTaskWorking = false;
                                                updateParentBtn();
                                                toggleGeningView(false);
                                                if (ret.Count > 0)
                                                {
                                                    mtl_file = ret["mtl"].ToString();
                                                    obj_file = ret["obj"].ToString();
                                                    thumb_file = ret["thumb"].ToString();
                                                    // Saves a copy of the uploaded image, scaled to at
                                                    // most 256 px on its longer side, next to the
                                                    // downloaded thumbnail. The last four characters of
                                                    // the thumbnail path are dropped and "_thumb.png" is
                                                    // added, so "dir/t.png" becomes "dir/t_thumb.png".
                                                    ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 256, thumb_file.Substring(0, thumb_file.Length - 4) + "_thumb.png");
                                                    // Asks the viewer to export a GLB for the new model,
                                                    // which Browser_JavascriptMessageReceived then
                                                    // writes to disk.
                                                    doExportGlb = true;
                                                    reloadModel();
                                                }
                                            });
                                        }
                                        else if (status.Equals("failed") || status.Equals("canceled"))
                                        {
                                            isTaskWorking = false;
                                            isGening = false;
                                            toggleGeningView(false);
                                            updateParentBtn();
                                            MessageBoxUtils.UCError("失败：" + resp.GetString("error"), this);
                                        }
                                        else if (status.Equals("404"))
                                        {
                                            isTaskWorking = false;
                                            isGening = false;
                                            toggleGeningView(false);
                                            updateParentBtn();

                                            MessageBoxUtils.UCError("失败：" + resp.GetString("defail"), this);
                                        }
                                    }
                                    else
                                    {
                                        // An error reply from the query resets the view and the
                                        // parent button without showing a message.
                                        isTaskWorking = false;
                                        isGening = false;
                                        updateParentBtn();
                                        toggleGeningView(false);
                                    }
                                });
                            }
                        }
                        // Sleeps 1 s while a query is outstanding and 3 s when idle. The
                        // Thread.Interrupt call in stop wakes this sleep with a
                        // ThreadInterruptedException, which ends the thread through the catch
                        // block.
                        Thread.Sleep(isTaskWorking ? 1000 : 3000);
                    }
                    taskQueryThreadWoring = false;
                    Trace.WriteLine("线程已结束...");
                }
                catch (Exception ex)
                {
                }
            }));
            taskQueryThread.Start();

        }
        /// <summary>
        /// Replaces the log box text, turning "|" into newlines and adding a trailing newline to
        /// non-empty text. Dispatcher.Invoke runs the update on the UI thread and waits for it, so
        /// the polling thread can call it.
        /// </summary>
        private void updateLogs(string logs)
        {
            if (logs.Length > 0)
            {
                logs = logs.Replace("|", "\n");
                logs += "\n";
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                TB_Logs.Text = logs;
                TB_Logs.ScrollToEnd();
            });
        }
        /// <summary>
        /// Accepts file drags as a copy and marks the event handled so other handlers do not
        /// override the effect.
        /// </summary>
        private void Model_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Same check as Model_DragEnter, for the save target, so the cursor shows a copy while
        /// dragging over it.
        /// </summary>
        private void Img_SaveModel_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }
        /// <summary>
        /// Records the pressed image and arms the 300 ms timer. The drag begins only when the timer
        /// fires, and deactive stops it.
        /// </summary>
        private void Img_SaveModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            curImgThumb = sender as System.Windows.Controls.Image;
            dragTimer.Start();
        }
        /// <summary>
        /// Creates the browser on the first call and wires its load, console and message events.
        /// Each call then loads the viewer HTML again, so Browser_FrameLoadEnd fires and pushes the
        /// current model paths into the page.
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
            browser.LoadHtml(ThreeJsHelper.GetObjMtlViewerHtml(
                "等待模型...",
                "加载中...",
                "加载失败"), "local://app/viewer/");
        }

        /// <summary>
        /// The page posts the exported GLB as base64. It is written next to the OBJ with ".glb"
        /// appended, so "dir/m.obj" becomes "dir/m.obj.glb", overwriting any earlier export. The
        /// work is marshalled onto the UI thread.
        /// </summary>
        private void Browser_JavascriptMessageReceived(object sender, JavascriptMessageReceivedEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                cur_model_file = obj_file + ".glb";
                byte[] bytes = System.Convert.FromBase64String(e.Message.ToString());
                System.IO.File.WriteAllBytes(cur_model_file, bytes);
                GlbUtils.MakeInternalNamesUnique(cur_model_file);
            });
        }

        /// <summary>
        /// Records whether history paths should be used, then creates the browser or reloads its
        /// page. Either way Browser_FrameLoadEnd runs again with the current fields.
        /// </summary>
        public void reloadModel(bool isLoadHistory = false)
        {
            this.isLoadHistory = isLoadHistory;
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (browser == null)
                {
                    loadModel();
                }
                else
                {
                    browser.Reload();
                }
                showModel(true);
            });
        }

        /// <summary>
        /// isShow switches between the result view and the waiting text. The second half of the
        /// method depends only on isGening, so the labels and progress visibility follow the
        /// generation state whichever view is shown.
        /// </summary>
        private void showModel(bool isShow)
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
        }
        /// <summary>
        /// Re-enables the parent's generate button on the UI thread, which lets the polling and API
        /// callbacks call it.
        /// </summary>
        private void updateParentBtn()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                threeDModel.updateBtn_GenModel(true);
            });
        }

        /// <summary>
        /// Hiding the generating view also stops the simulated progress. Showing it does not start
        /// the timer; startProgressTimer does that after a successful submit.
        /// </summary>
        private void toggleGeningView(bool isShowGeningView)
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
        }

        /// <summary>
        /// The timer and its tick handler are created once, and each call restarts counting from 0.
        /// The bar is set only while progress is below 95, so it holds at 94: after 30 s it shows
        /// 30, and after 100 s it still shows 94 until success sets 100.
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
                    if (progress < 95)
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            System.Diagnostics.Trace.WriteLine(PB_Status.IsVisible ? "可见..." : "不可见");
                            PB_Status.Progress = progress;
                        });
                    }
                };
            }
            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }
            G_Processing.Visibility = Visibility.Visible;
            progress = 0;
            progressTimer.Start();
        }

        string selected_upfile = "";
        /// <summary>
        /// The empty value means no model is available. saveModel checks for it, and doGenModel
        /// resets it so the previous GLB is not saved or dragged during a new run.
        /// </summary>
        string cur_model_file = "";
        /// <summary>
        /// Submits the chosen image. The predicate given to IsError flags any submit reply whose
        /// status is not "starting", so replies in other states go to the error branch.
        /// </summary>
        public void doGenModel(string selected_upfile)
        {
            isGening = true;
            showModel(false);
            this.selected_upfile = selected_upfile;
            cur_model_file = "";
            updateLogs(L("ThreeD_ReplicateMesh_Submitting", "正在提交任务..."));
            toggleGeningView(true);
            replicateMeshAPI.predictions(selected_upfile, (ResponseData resp) =>
            {
                if (!resp.IsError((resp2) =>
                {
                    if (resp2.GetString("status") != "starting")
                    {
                        return true;
                    }
                    return false;
                }))
                {
                    SysUtils.RunOnMain(() =>
                    {
                        startProgressTimer();
                    });
                    MsgBroadcaster.UpdateScoreEvent();
                    updateLogs(L("ThreeD_ReplicateMesh_Submitted", "任务已提交，等待生成中..."));
                    string id = resp.GetString("id");
                    // Hands the new job id to the polling thread.
                    task_query_queue.Enqueue(id);
                }
                else
                {
                    toggleGeningView(false);
                    showModel(true);
                    // Broadcasts with empty data. This control's own handler reacts only to the
                    // data "ReplicateMeshAPI", so it does not call abortGening from this
                    // broadcast.
                    MsgBroadcaster.GeningAbortEvent("");
                    MessageBoxUtils.UCError("错误：" + resp.GetErrorInfo(), this);
                }
            });
        }

        /// <summary>
        /// Copies the current GLB to a path the user picks with a .glb filter, overwriting the
        /// target if it exists.
        /// </summary>
        public void saveModel()
        {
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

        /// <summary>
        /// A null selection, as when the list is cleared, loads nothing.
        /// </summary>
        private void LB_HistoryModel_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ListBox lb = sender as ListBox;
            if (lb.SelectedItem != null)
            {
                HistoryModelItem item = lb.SelectedItem as HistoryModelItem;
                loadModelbyHistoryModelItem(item);
            }
        }

        /// <summary>
        /// If the parent holds a pending history item, the viewer is loaded in history mode. The
        /// control then subscribes to broadcast messages.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (threeDModel.historyModelItem != null)
            {
                reloadModel(true);
            }
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            // Aborts only for a GeningAbort action whose data text is exactly "ReplicateMeshAPI".
            if (e.Data.Action.Equals(MsgBroadcastAction.GeningAbort) && e.Data.ObjectData.ToString().Equals("ReplicateMeshAPI"))
            {
                abortGening();
            }
        }
        /// <summary>
        /// Resets generation state and reloads the viewer with the current fields. isCancelingTask
        /// is cleared last, after the view has been reset.
        /// </summary>
        private void abortGening()
        {
            isGening = false;
            showModel(false);
            toggleGeningView(false);
            updateParentBtn();
            reloadModel(false);
            isCancelingTask = false;
        }
        bool isCancelingTask = false;
        /// <summary>
        /// Cancelling needs the URL that a poll has already returned. After the user confirms,
        /// isCancelingTask makes the polling callback drop replies for the job. A reply whose code
        /// is 1 aborts generation; any other reply clears the flag.
        /// </summary>
        private void Btn_CancelTask_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (cancelTaskUrl.Length == 0)
            {
                MessageBoxUtils.UCError("任务似乎还没有创建成功，暂时无法撤销操作", this);
                return;
            }
            MessageBoxUtils.Ask("确定取消任务吗?", "提示", (bool IsOK) =>
            {
                if (IsOK)
                {
                    isCancelingTask = true;
                    updateLogs(L("ThreeD_ReplicateMesh_Cancelling", "正在取消任务..."));
                    replicateMeshAPI.cancelTask(cancelTaskUrl, (resp) =>
                    {
                        if (!resp.IsError((resp2) =>
                        {
                            if (resp2.GetInt("code") != 1)
                            {
                                return true;
                            }
                            return false;
                        }))
                        {
                            abortGening();
                        }
                        else
                        {
                            isCancelingTask = false;
                        }
                    });
                }
            });
        }
        /// <summary>
        /// Set by the polling thread when it first sees a job id. It is used to report how long the
        /// job has been queuing.
        /// </summary>
        DateTime dateTimeStart;

        /// <summary>
        /// Points the fields at a history model and reloads the viewer. If the OBJ is missing, it
        /// returns after obj_file has already been changed. A cached GLB named after the item is
        /// reused without exporting; otherwise doExportGlb asks the page to export one.
        /// </summary>
        public void loadModelbyHistoryModelItem(HistoryModelItem item)
        {
            obj_file = item.FilePath;
            if (!File.Exists(obj_file))
            {
                return;
            }
            string history_model_file = model_cache_path + item.FileName + ".glb";
            if (!File.Exists(history_model_file))
            {
                doExportGlb = true;
            }
            else
            {
                cur_model_file = history_model_file;
                doExportGlb = false;
            }
            mtl_file = model_cache_path + item.FileNameNoExt + ".mtl";
            thumb_file = obj_file + ".png";
            // The thumbnail is expected next to the OBJ with ".png" appended to its full name.
            Img_Thumb.Source = Utils.ImageUtils.getImageSource(thumb_file);
            loadModel();
        }

        private void Browser_ConsoleMessage(object sender, CefSharp.ConsoleMessageEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine(e.Message);
        }

        /// <summary>
        /// Runs when the viewer page finishes loading and sends it the model to show. The paths are
        /// copied into locals so the history branch can override them without changing the fields.
        /// </summary>
        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            string _doExportGlb = doExportGlb ? "true" : "false";
            string _obj_file = obj_file;
            string _mtl_file = mtl_file;
            string _thumb_file = thumb_file;

            if (isLoadHistory)
            {
                string history_obj_file = threeDModel.historyModelItem.FilePath;
                // Drops the last four characters (the extension) of the history path. For example,
                // "dir/a.obj" gives "dir/a.obj" and "dir/a.mtl", and the thumbnail becomes
                // "dir/a.obj.png".
                string history_obj_file_final = history_obj_file.Substring(0, history_obj_file.Length - 4);
                _obj_file = history_obj_file_final + ".obj";
                _mtl_file = history_obj_file_final + ".mtl";
                string history_model_file = model_cache_path + threeDModel.historyModelItem.FileName + ".glb";
                if (!File.Exists(history_model_file))
                {
                    doExportGlb = true;
                }
                else
                {
                    cur_model_file = history_model_file;
                    doExportGlb = false;
                }
                _doExportGlb = doExportGlb ? "true" : "false";
                _thumb_file = _obj_file + ".png";
            }

            SysUtils.RunOnMain(delegate
            {
                Img_Thumb.Source = Utils.ImageUtils.getImageSource(_thumb_file);
            });

            // Clears both the flag and the parent's item so later reloads use the fields again
            // instead of repeating the history load.
            isLoadHistory = false;
            threeDModel.historyModelItem = null;

            string objUrl;
            string objDir;
            // Loading stops when the OBJ cannot be mapped to a local URL. Export is cleared as
            // well, so a later reload will not export.
            if (!ThreeJsHelper.TryGetLocalModelUrl(_obj_file, out objUrl, out objDir))
            {
                System.Diagnostics.Trace.WriteLine("[ReplicateMesh] OBJ 文件不存在，无法加载: " + _obj_file);
                doExportGlb = false;
                return;
            }

            string mtlUrl = null;
            string mtlDir = null;
            // The MTL is optional; without it the viewer receives null for the material URL and
            // directory.
            if (!string.IsNullOrEmpty(_mtl_file) && File.Exists(_mtl_file))
            {
                ThreeJsHelper.TryGetLocalModelUrl(_mtl_file, out mtlUrl, out mtlDir);
            }

            bool exportGlb = string.Equals(_doExportGlb, "true", StringComparison.OrdinalIgnoreCase);
            ThreeJsHelper.LoadObjMtlModel(browser, objUrl, mtlUrl, exportGlb, objDir, mtlDir);
            // Cleared after each load so that reloads, such as those from abortGening, do not
            // export the GLB again.
            doExportGlb = false;
        }

        /// <summary>
        /// Resumes the viewer's rendering.
        /// </summary>
        public void active()
        {
            resumeRendering();
        }

        /// <summary>
        /// Stops any pending drag timer and pauses the viewer's rendering.
        /// </summary>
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

        /// <summary>
        /// Clears the loop flag and interrupts the thread so a sleeping poll loop exits without
        /// waiting out its sleep. The browser is disposed and removed, and setting it to null lets
        /// a later loadModel create a new one.
        /// </summary>
        public void stop()
        {
            taskQueryThreadWoring = false;
            deactive();
            progressTimer?.Stop();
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
    }
}
