/*
 * Runs image-to-3D generation with Tripo and shows the result in an embedded CefSharp viewer.
 * doGenModel uploads the chosen image, creates a task from the returned image token, and queues
 * the task id for a background polling thread that is started on demand. That thread polls one id
 * at a time, re-queues it while the task is still running and pushes progress to the UI thread; on
 * success it downloads a GLB into the model cache, adjusts its internal names on a pool thread,
 * then on the main thread reloads the viewer and writes a PNG thumbnail. cur_model_file is the
 * shared state read by the save, drag-out and drop-copy handlers. doInit must run before
 * doGenModel, because it creates the API client and the polling thread.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Path = System.IO.Path;
using ImageUtils = AIDesktopTools.Utils.ImageUtils;

namespace AIDesktopTools.Modules.Components
{
    public partial class TDM_Tripo3D : UserControl, INotifyPropertyChanged
    {
        public new event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 公共属性，用于绑定
        public GridLength pb_Status_Height = new GridLength(5);
        /// <summary>
        /// Writes through this property raise PropertyChanged only when the height actually
        /// changes; showModel sets 0 while idle and 5 while generating.
        /// </summary>
        public GridLength PB_Status_Height
        {
            get => pb_Status_Height;
            set
            {
                if (PB_Status_Height != value)
                {
                    pb_Status_Height = value;
                    OnPropertyChanged(nameof(PB_Status_Height));
                }
            }
        }

        private DispatcherTimer progressTimer;
        private int progress = 0;
        private int progress_max = 100;
        /// <summary>
        /// Path of the GLB currently shown. It is set after a download or from a history item in
        /// Browser_FrameLoadEnd, and read by saveModel, createFileDrag, getDragFile and the drop
        /// handler.
        /// </summary>
        string cur_model_file = "";
        string file_token = "";
        string task_id = "";
        /// <summary>
        /// The image passed to doGenModel, reused after a successful download as the source of the
        /// 256-pixel PNG thumbnail.
        /// </summary>
        string selected_upfile = "";
        ThreeDModel threeDModel;
        ChromiumWebBrowser browser;
        private Tripo3dAPI tripo3DAPI;

        private DispatcherTimer dragTimer;

        /// <summary>
        /// Filled from the UI thread and drained by the query thread with no lock. A task id is put
        /// back after every unfinished poll, so one id keeps cycling until its model downloads or
        /// the task ends without success.
        /// </summary>
        Queue<string> task_query_queue = new Queue<string>();
        Thread taskQueryThread;
        ThreadStart taskQueryLoop;
        /// <summary>
        /// Loop condition for the polling thread: set true when the loop starts and again in
        /// doGenModel, and cleared by deactive and stop.
        /// </summary>
        bool taskQueryThreadWoring = false;
        /// <summary>
        /// True from task creation until success, failure or an error response; showModel reads it
        /// to choose the waiting or generating text and whether the progress bar is shown.
        /// </summary>
        bool isGening = false;
        bool isFirstInit = true;
        /// <summary>
        /// Set by reloadModel and consumed and cleared by the next Browser_FrameLoadEnd, which then
        /// reads the GLB path from the parent's history item instead of cur_model_file.
        /// </summary>
        bool isLoadHistory = false;

        private Image curImgThumb; // 用于保存当前的 Image 元素

        /// <summary>
        /// Resolved against the working directory at construction; it ends with a separator, so
        /// file names are appended by plain concatenation.
        /// </summary>
        string model_cache_path = Environment.CurrentDirectory + "\\modelcache\\tripo3d\\";

        public TDM_Tripo3D()
        {
            InitializeComponent();

            // 设置 DataContext
            DataContext = this;
        }

        /// <summary>
        /// Only the first call does any work. It creates the API client, the drag timer and the
        /// polling thread, and loads the parent's history model if one is pending.
        /// </summary>
        public void doInit(ThreeDModel threeDModel)
        {
            if (!isFirstInit)
            {
                return;
            }
            isFirstInit = false;

            this.threeDModel = threeDModel;
            tripo3DAPI = new Tripo3dAPI();

            showModel(false);

            // 拖拽初始化
            dragTimer = new DispatcherTimer();
            // The timer acts as a 300 ms one-shot delay after mouse down: it stops itself before
            // starting the drag, so each press triggers at most one drag.
            dragTimer.Tick += (ss, ee) =>
            {
                dragTimer.Stop();
                createFileDrag();
            };
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);


            // 任务处理线程
            if (taskQueryThread == null)
            {
                // The thread is created here but started only when a task is created in
                // doGenModel.
                taskQueryThread = new Thread(taskQueryLoop = () =>
                {
                    // Any exception inside the loop ends the thread through the empty catch;
                    // doGenModel then builds a fresh thread from taskQueryLoop for the next task.
                    try
                    {
                        taskQueryThreadWoring = true;

                        // Keeps one query in flight: an id is dequeued only after the callback for
                        // the previous query has cleared this flag.
                        bool isTaskWorking = false;
                        while (taskQueryThreadWoring)
                        {
                            if (!isTaskWorking && task_query_queue.Count != 0)
                            {
                                isTaskWorking = true;
                                string task_id = task_query_queue.Dequeue();

                                // The status field decides what happens to the id: success
                                // downloads the model, failed or cancelled drops the id, and any
                                // other status re-queues it and reports data.progress.
                                tripo3DAPI.query_task(task_id, (resp) =>
                                {
                                    // The predicate makes any response with a nonzero "code" count
                                    // as an error.
                                    if (!resp.IsError((resp2) => { return resp2.GetInt("code") != 0; }))
                                    {
                                        if (resp.GetString("data.status").Equals("success"))
                                        {
                                            // 文件下载
                                            string model_url = resp.GetString("data.output.model");
                                            // This random name is the shared base of the .glb and
                                            // the .png thumbnail, so both files pair up in the
                                            // cache folder.
                                            string file_name = ComUtils.GenRandNumString(16);
                                            string save_path = model_cache_path + file_name + ".glb";

                                            tripo3DAPI.download(model_url, save_path, (resp3) =>
                                            {
                                                if (!resp3.IsError(null))
                                                {
                                                    // Cleared before post-processing, so the loop can
                                                    // dequeue the next id while the GLB is being
                                                    // adjusted.
                                                    isTaskWorking = false;

                                                    // 模型写入后 Tripo GLB 贴图名可能重复，（保证模型名称可用性）
                                                    _ = Task.Run(() => {
                                                        // Finishes before the main-thread reload is queued,
                                                        // so the viewer only loads the adjusted file.
                                                        GlbUtils.MakeInternalNamesUnique(save_path);

                                                        SysUtils.RunOnMain(() => {

                                                            updateParentBtn();

                                                            // Set before reloadModel, so the FrameLoadEnd raised
                                                            // by the reload loads this new file.
                                                            cur_model_file = save_path;

                                                            reloadModel();

                                                            // 保存缩略图
                                                            ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 256, model_cache_path + file_name + ".png");

                                                            isGening = false;
                                                            // After success the status area stays visible for
                                                            // 1.5 s before it is collapsed.
                                                            SysUtils.delayRun(1500, () =>
                                                            {
                                                                // 隐藏状态条
                                                                G_Processing.Visibility = Visibility.Collapsed;
                                                            });
                                                        });
                                                    });
                                                }
                                                else
                                                {
                                                    // On a download error the id goes back into the
                                                    // queue; the next poll sees success again and
                                                    // retries the download with a new random name.
                                                    task_query_queue.Enqueue(task_id);
                                                    isTaskWorking = false;

                                                    updateParentBtn();
                                                    isGening = false;

                                                    MessageBoxUtils.UCError(resp3.GetString("msg"), this);
                                                    SysUtils.RunOnMain(() =>
                                                    {
                                                        PB_Status.Progress = 0;
                                                    });
                                                }
                                            });
                                        }
                                        else if (resp.GetString("data.status").Equals("failed") || resp.GetString("data.status").Equals("cancelled"))
                                        {
                                            // A finished-but-unsuccessful task is not re-queued,
                                            // so polling for this id stops here.
                                            isGening = false;
                                            updateParentBtn();
                                            MessageBoxUtils.UCError(resp.GetString("data.status"), this);
                                        }
                                        else
                                        {
                                            // Any other status means the task is still running, so
                                            // the id goes to the back of the queue for the next
                                            // poll.
                                            task_query_queue.Enqueue(task_id);

                                            // 刷新进度条
                                            int progress = resp.GetInt("data.progress");
                                            // Invoke blocks the callback until the bar and text
                                            // are updated; at 100 updateProgress switches to the
                                            // viewer.
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                updateProgress(progress);
                                            });
                                        }

                                        // Runs after every status branch; in the success branch
                                        // the download has only been started at this point.
                                        isTaskWorking = false;
                                    }
                                    else
                                    {
                                        // A nonzero code ends tracking of this task without
                                        // re-queuing the id.
                                        MessageBoxUtils.UCError(resp.GetString("msg"), this);
                                        isGening = false;
                                        isTaskWorking = false;
                                        updateParentBtn();
                                    }
                                });
                            }

                            // Polls every 100 ms while a query is outstanding and every 500 ms
                            // while idle.
                            Thread.Sleep(isTaskWorking ? 100 : 500);
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }

            //加载历史3d模型
            if(threeDModel.historyModelItem != null)
            {
                // Passing true makes Browser_FrameLoadEnd derive the GLB path from
                // historyModelItem.
                reloadModel(true);
            }
        }

        /// <summary>
        /// Called from the polling thread, so the parent's updateBtn_GenModel(true) is marshalled
        /// to the dispatcher and waited on.
        /// </summary>
        private void updateParentBtn()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                threeDModel.updateBtn_GenModel(true);
            });
        }

        /// <summary>
        /// Returns the current model path, which is an empty string until a model has been
        /// downloaded or loaded from history.
        /// </summary>
        public string getDragFile()
        {
            return cur_model_file;
        }

        /// <summary>
        /// Remembers the pressed image as the drag source; createFileDrag runs when the 300 ms
        /// timer fires.
        /// </summary>
        private void Img_SaveModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            curImgThumb = (Image)sender;

            // 延时拖拽
            dragTimer.Start();
        }

        /// <summary>
        /// Does nothing when the current model file does not exist. DoDragDrop blocks until the
        /// drop ends and offers only a copy of the single file path.
        /// </summary>
        private void createFileDrag()
        {
            // 创建一个 DataObject 包含文件路径
            if (File.Exists(cur_model_file))
            {
                DataObject dataObject = new DataObject(DataFormats.FileDrop, new string[] { cur_model_file });

                // 执行拖放操作
                DragDrop.DoDragDrop(curImgThumb, dataObject, DragDropEffects.Copy);
            }
        }

        //重新加载模型
        public void reloadModel(bool isLoadHistory = false)
        {
            // Stored before loading, so the FrameLoadEnd raised by this load or reload reads it.
            this.isLoadHistory = isLoadHistory;
            // The first call creates the browser and loads the placeholder page; later calls
            // reload the page, which raises FrameLoadEnd again and loads the model file afresh.
            if (browser == null)
            {
                loadModel();
            }
            else
            {
                browser.Reload();
            }
            showModel(true);
        }

        //保存至
        public void saveModel()
        {
            // File.Copy without the overwrite flag throws if the chosen path already exists; the
            // exception message is then shown to the user.
            if (!File.Exists(cur_model_file))
            {
                MessageBoxUtils.UCError("找不到模型文件", this);
                return;
            }

            FileUtils.SaveFileSelect((bool isSelected, string file_path) =>
            {
                if (isSelected)
                {
                    try
                    {
                        File.Copy(cur_model_file, file_path);
                        MessageBoxUtils.UCSuccess("保存成功", this);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxUtils.UCError(ex.Message, this);
                    }
                }
            }, "*.glb|*.glb");
        }

        private void loadModel()
        {
            CefSharpUtils.Init(this);

            // 创建并加载指定的 HTML 文件
            if (browser == null)
            {
                // The browser is created only once here; stop disposes it and sets it to null, so
                // the next load creates a new one.
                browser = new ChromiumWebBrowser();
                browser.FrameLoadEnd += Browser_FrameLoadEnd;//注意，此处绑定 页面加载完成事件
                browser.ConsoleMessage += Browser_ConsoleMessage;

                LoaderBrowser.Children.Add(browser as UIElement);
            }

            // 初始渲染：占位页，页面加载完成后再由 TryLoadLocalModel 载入 GLB
            browser.LoadHtml(
                ThreeJsHelper.GetBasicGlbViewerHtml(
                    "等待模型...",
                    "加载中...",
                    "加载失败"),
                "local://app/viewer/");
        }

        /// <summary>
        /// Forwards the viewer page's console output to the trace log.
        /// </summary>
        private void Browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine(e.Message);
        }
        /// <summary>
        /// For a history item the last four characters of its path are replaced, so "a\b.zip"
        /// becomes "a\b.glb", and that path becomes the current model. The flag and the parent's
        /// history item are then cleared, so later reloads show cur_model_file.
        /// </summary>
        void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            string showFilePath = cur_model_file;
            if (isLoadHistory)
            {
                string zipFile = threeDModel.historyModelItem.FilePath;
                showFilePath = zipFile.Substring(0, zipFile.Length - 4) + ".glb";
                cur_model_file = showFilePath;
            }
            isLoadHistory = false;
            threeDModel.historyModelItem = null;

            // A missing or unloadable file is only written to the trace; the page keeps its
            // placeholder text.
            if (!ThreeJsHelper.TryLoadLocalModel(browser, showFilePath, true))
            {
                Trace.WriteLine("[Tripo3D] 模型文件不存在，无法加载: " + showFilePath);
            }
        }

        /// <summary>
        /// isShow chooses between the status text and the viewer; isGening separately chooses the
        /// text and whether the progress bar is shown, with a height of 5 or 0.
        /// </summary>
        private void showModel(bool isShow)
        {
            if (isShow)
            {
                TB_Gening.Visibility = Visibility.Collapsed;
                LoaderBrowser.Visibility = Visibility.Visible;
            }
            else
            {
                TB_Gening.Visibility = Visibility.Visible;
                LoaderBrowser.Visibility = Visibility.Collapsed;
            }


            if (!isGening)
            {
                TB_Gening.Text = LanguageManager.GetString("TDM_WaitingGen");
                PB_Status.Visibility = Visibility.Collapsed;
                PB_Status_Height = new GridLength(0);
            }
            else
            {
                TB_Gening.Text = LanguageManager.GetString("TDM_Generating");
                PB_Status.Visibility = Visibility.Visible;
                PB_Status_Height = new GridLength(5);
            }
        }

        /// <summary>
        /// At 100 or above the viewer is shown. Below that, trailing dots are trimmed from the
        /// generating label before "(n%)..." is appended: a label ending in "..." with progress 40
        /// becomes the bare label followed by "(40%)...".
        /// </summary>
        private void updateProgress(int progress)
        {
            // 更新按钮文本为当前进度比值
            PB_Status.Progress = progress;

            if (progress >= 100)
            {
                showModel(true);
            }
            else
            {
                TB_Gening.Text = $"{LanguageManager.GetString("TDM_Generating").TrimEnd(new char[] { '.' })}({progress}%)...";
            }
        }

        /// <summary>
        /// Any drag that carries files is accepted as a copy; every other drag is refused.
        /// </summary>
        private void Model_DragEnter(object sender, DragEventArgs e)
        {
            // 检查拖拽数据是否包含文件
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy; // 设置拖拽效果为复制
            }
            else
            {
                e.Effects = DragDropEffects.None; // 禁止拖放
            }
            e.Handled = true; // 标记事件已处理
        }
        private void Img_SaveModel_DragOver(object sender, DragEventArgs e)
        {
            // 检查拖拽数据是否包含文件
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy; // 设置拖拽效果为复制
            }
            else
            {
                e.Effects = DragDropEffects.None; // 禁止拖放
            }
            e.Handled = true; // 标记事件已处理
        }
        private void Img_SaveModel_Drop(object sender, DragEventArgs e)
        {
            // 获取拖入的文件路径
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

            if (files != null && files.Length > 0)
            {
                // Only the first dropped path is used, and it is treated as a folder: dropping
                // "C:\out" with the model "...\123.glb" copies the model to "C:\out\123.glb".
                string file_path = files[0];

                try
                {
                    if (!File.Exists(cur_model_file))
                    {
                        MessageBoxUtils.UCError("模型文件不存在", this);
                        return;
                    }
                    // The drop target folder is joined to the file name with Path.Combine.
                    string newPath = Path.Combine(file_path, Path.GetFileName(cur_model_file));

                    // Overwrite is true, so an existing file of the same name in the target folder
                    // is replaced.
                    File.Copy(cur_model_file, newPath, true);
                    MessageBoxUtils.UCError("已保存至：" + newPath, this);
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(ex.Message, this);
                }

            }
        }

        // 激活窗口
        public void active()
        {
            // Resumes the viewer rendering that deactive paused.
            resumeRendering();
        }
        // 反激活窗口
        public void deactive()
        {
            // Stops the polling loop. Generating after deactive starts a new polling thread.
            taskQueryThreadWoring = false;
            // Stops a pending delayed drag, so a drag cannot start after switching away.
            dragTimer?.Stop();

            // 暂停离屏渲染（切换到其他模块时让 WebGL/Three.js 暂停渲染降低GPU负载）
            pauseRendering();
        }

        // 外部控制暂停渲染
        public void pauseRendering() => ThreeJsHelper.PauseBrowserRendering(browser);

        // 外部控制恢复渲染
        public void resumeRendering() => ThreeJsHelper.ResumeBrowserRendering(browser);

        // 释放资源
        public void stop()
        {
            // Ends the polling loop. Interrupt wakes the thread from Thread.Sleep with a
            // ThreadInterruptedException, which the catch-all in the loop absorbs, so the thread
            // exits.
            taskQueryThreadWoring = false;
            progressTimer?.Stop();
            dragTimer?.Stop();

            if (taskQueryThread != null)
            {
                taskQueryThread.Interrupt();
            }

            if (browser != null)
            {
                // The browser is disposed and set to null, so a later reloadModel goes through
                // loadModel and builds a new viewer.
                AIDesktopTools.Utils.ThreeJsHelper.DisposeBrowser(browser);
                LoaderBrowser.Children.Clear();
                browser = null;
            }
        }

        /// <summary>
        /// Works in two asynchronous steps: it uploads the file under "_FILE_" with key "img", then
        /// creates a task from the returned image_token, with the extension without its dot as the
        /// type, e.g. "photo.png" gives "png".
        /// </summary>
        public void doGenModel(string selected_upfile)
        {
            this.selected_upfile = selected_upfile;

            Dictionary<string, object> paramDict = new Dictionary<string, object>();
            Dictionary<string, object> fileTmp = new Dictionary<string, object>();
            fileTmp["img"] = selected_upfile;
            paramDict["_FILE_"] = fileTmp;


            // 上传图片获取task_token
            tripo3DAPI.upload(paramDict, (resp) =>
            {
                if (!resp.IsError((resp3) => { return resp3.GetInt("code") != 0; }))
                {
                    file_token = resp.GetString("data.image_token");

                    // 创建任务
                    Dictionary<string, string> taskParams = new Dictionary<string, string>();
                    taskParams["type"] = Path.GetExtension(selected_upfile).Substring(1);
                    taskParams["file_token"] = file_token;

                    tripo3DAPI.create_task(taskParams, (resp2) =>
                    {
                        if (!resp2.IsError((resp3) => { return resp3.GetInt("code") != 0; }))
                        {
                            // Set before showModel(false), so the panel shows the generating text
                            // and the progress bar.
                            isGening = true;

                            // 切换UI显示
                            showModel(false);

                            // 更新算力
                            MsgBroadcaster.UpdateScoreEvent();

                            //获取task_id
                            string task_id = resp2.GetString("data.task_id");
                            // Queued before the thread is started, so the loop's first iteration
                            // finds it.
                            task_query_queue.Enqueue(task_id);

                            // Setting the flag before the IsAlive check keeps a loop that was
                            // asked to stop but is still sleeping from exiting, so that loop
                            // serves the new id.
                            taskQueryThreadWoring = true;
                            if (!taskQueryThread.IsAlive)
                            {
                                // Starts the thread when it is not running, creating a new one if the
                                // previous loop has ended. Later tasks are picked up by the running loop.
                                if (taskQueryThread.ThreadState != System.Threading.ThreadState.Unstarted)
                                {
                                    // A started Thread cannot be started again, so a finished
                                    // thread is replaced with a new one running the same loop
                                    // delegate.
                                    taskQueryThread = new Thread(taskQueryLoop);
                                }
                                taskQueryThread.Start();
                            }
                        }
                        else
                        {
                            // A create_task error notifies listeners that generation was aborted
                            // and shows the returned code.
                            MsgBroadcaster.GeningAbortEvent("");
                            MessageBoxUtils.UCError("错误码:" + resp2.GetInt("code").ToString(), this);
                        }
                    });
                }
                else
                {
                    // On an upload error the message is the first non-empty one of "message",
                    // "msg" and the raw response body.
                    isGening = false;
                    updateParentBtn();
                    showModel(true);
                    string msg = resp.GetString("message");
                    if (msg.Length == 0)
                    {
                        msg = resp.GetString("msg");
                    }
                    if (msg.Length == 0)
                    {
                        msg = resp.RawData;
                    }
                    MessageBoxUtils.UCError(msg, this);
                }
            });
        }
    }
}
