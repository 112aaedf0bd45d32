/*
 * Runs an interior style transfer: the user supplies a room image and a reference image, a run
 * uploads both to a remote job, and a background thread polls until the result can be downloaded.
 * doRun checks the inputs, sets the host's isAPIWorking flag that blocks overlapping runs, resizes
 * both images into the cache and posts them; the returned task id goes into taskQueue. The polling
 * thread takes ids from that queue and queries them, and handleQuery puts each one back until the
 * job succeeds or fails. On success doDownImage saves the picture, fills the host's before and
 * after comparison and records history. taskQueueWorking stops the thread on Unload or Dispose,
 * and Loaded starts a fresh one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System.IO;
using AIDesktopTools.DataItems;
using System.Threading;
using System.ComponentModel;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_Top_InteriorStyleTransfer : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Host page set once by the first doInit; doRun refuses to start while it or its
        /// C_MD_MoreDetail is null.
        /// </summary>
        private MoreDetail moreDetail;
        private ArchFacadeTransferAPI archFacadeTransferAPI;
        private System.Threading.Thread taskQueueThread;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Paths of the room image and the reference image; an empty string means not chosen, and
        /// doRun rejects a run unless both are set.
        /// </summary>
        private string source_image = "";
        private string ref_image = "";
        private bool isFirstInit = true;
        /// <summary>
        /// Holds task ids that still need polling; the polling thread, the request callback and the
        /// query callback all reach it, each change under a lock on the queue.
        /// </summary>
        private Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        /// <summary>
        /// Loop flag for the polling thread; clearing it ends the loop after the current pass, and
        /// Loaded uses a false value to see that a restart is needed.
        /// </summary>
        private bool taskQueueWorking = true;
        /// <summary>
        /// Number of retries allowed after a failed download; with redown_count starting at 0, a
        /// result is fetched at most four times.
        /// </summary>
        private int redownCount = 3;

        /// <summary>
        /// Fixed prompt sent with every run; this control offers no way to edit it.
        /// </summary>
        private const string DefaultPrompt = "图片2根据图片1的室内设计风格，变成一张真实的照片, MIR渲染风格，超多细节，最好的质量，4K高清";

        public MD_Top_InteriorStyleTransfer()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Later calls only reset the comparison view, so the API object is created once per control;
        /// the polling thread is started here and started again by Loaded after an unload.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            isFirstInit = false;
            this.moreDetail = moreDetail;
            archFacadeTransferAPI = new ArchFacadeTransferAPI();

            resetCompareImage();
            initQueue();
        }

        public void resetCompareImage()
        {
            // Before doInit, or while the host has no comparison view, there is nothing to reset.
            if (moreDetail?.C_MD_MoreDetail == null) return;
            // Puts the comparison view back to the named before and after images for this tool.
            moreDetail.C_MD_MoreDetail.updateCompareImage("int-restyle_before", "int-restyle_after");
        }

        /// <summary>
        /// Starts the single polling thread. Start is outside the null check, so a second call
        /// would throw on an already started thread; callers clear taskQueueThread before a restart.
        /// </summary>
        private void initQueue()
        {
            if (taskQueueThread == null)
            {
                // The thread is created only when none exists, so a restart must first Join the
                // old thread and clear the field, as Loaded does.
                taskQueueThread = new Thread(() =>
                {
                    // A task is out of the queue from the moment it is dequeued until its query
                    // callback puts it back, so each task has at most one query in flight. The 500
                    // ms sleep applies only while the queue is empty, so a pending task is queried
                    // again as soon as its last reply has been handled.
                    while (taskQueueWorking)
                    {
                        if (taskQueue.Count > 0)
                        {
                            // The queue is touched from this thread, the request callback and the
                            // query callback, each under a lock on it.
                            TaskQueueData taskQueueData;
                            lock (taskQueue) { taskQueueData = taskQueue.Dequeue(); }
                            archFacadeTransferAPI.Query(taskQueueData.task_id, (resp) =>
                            {
                                handleQuery(taskQueueData, resp);
                            });
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                });
            }
            // A background thread does not keep the process alive if the app closes while polling.
            taskQueueThread.IsBackground = true;
            taskQueueThread.Start();
        }

        private void handleQuery(TaskQueueData taskQueueData, ResponseData resp)
        {
            // A failed query is not taken as a failed job; the task is queued again and polled
            // once more.
            if (resp.IsError())
            {
                lock (taskQueue) { taskQueue.Enqueue(taskQueueData); }
                return;
            }
            string status = "";
            // The status may arrive nested under msg or at the top level, and msg.status wins when
            // both exist; if neither exists the status stays empty and the task is polled again.
            if (resp.IsPathExists("msg.status"))
                status = resp.GetString("msg.status");
            else if (resp.IsPathExists("status"))
                status = resp.GetString("status");

            // Only the exact lowercase word succeeded counts; any other value that is neither
            // failed nor error keeps the task in the queue.
            if (status.Equals("succeeded"))
            {
                string img_url = resp.GetString("msg.output");
                // With an empty output URL the task ends and the run button and progress are reset.
                if (!string.IsNullOrEmpty(img_url))
                {
                    // Results are saved under cache\images below the app root, in a folder created
                    // on demand.
                    string save_path = SysUtils.GetAppRootPath() + "cache\\images";
                    FileUtils.CreateDirectory(save_path);
                    // Each result gets a random 16-character file name from GenRandNumString, so
                    // earlier results in the cache are not overwritten.
                    save_path += "\\" + ComUtils.GenRandNumString(16) + ".png";
                    doDownImage(taskQueueData, img_url, save_path);
                }
                else
                {
                    // UI state is reset on the main thread because this callback comes from the
                    // query.
                    SysUtils.RunOnMain(() =>
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                    });
                }
                return;
            }
            // Both failed and error end the task: it is not queued again, and the server's
            // msg.error text is shown.
            if (status.Equals("failed") || status.Equals("error"))
            {
                SysUtils.RunOnMain(() =>
                {
                    moreDetail.isAPIWorking = false;
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    MessageBoxUtils.Error(resp.GetString("msg.error"));
                });
                return;
            }
            // Anything else means the job is still running, so the task goes back to the end of
            // the queue.
            lock (taskQueue) { taskQueue.Enqueue(taskQueueData); }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Unloaded and Dispose only clear taskQueueWorking; when the control comes back the
            // old thread is still assigned, so it is restarted here.
            if (!taskQueueWorking && taskQueueThread != null)
            {
                // Join waits for the old loop to see the cleared flag, which can take up to one
                // 500 ms sleep, so that two pollers never share the queue.
                taskQueueThread.Join();
                taskQueueThread = null;
                taskQueueWorking = true;
                initQueue();
            }
            resetCompareImage();
        }

        private void G_UploadSourceImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void G_UploadSourceImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is used; unlike the select and paste paths, no
                // File.Exists check is made before the preview.
                this.source_image = files[0];
                this.showSourcePreview();
            }
        }

        private void B_PasteSourceImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Right-clicking the source area pastes from the clipboard by reusing the left-button
            // paste handler.
            Btn_Paste_Source_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void G_UploadRefImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void G_UploadRefImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                this.ref_image = files[0];
                this.showRefPreview();
            }
        }

        private void B_PasteRefImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Same clipboard paste as the source area, applied to the reference image.
            Btn_Paste_Ref_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void Btn_Select_Source_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // open file and select a file
            FileUtils.OpenFileSelect((bool IsOK, string img_path) =>
            {
                if (IsOK)
                {
                    this.source_image = img_path;
                    showSourcePreview(true);
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Btn_Paste_Source_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 检查剪贴板图片并保存到临时文件
            string tempFile = SysUtils.PasteImage();
            if (tempFile != null && File.Exists(tempFile))
            {
                this.source_image = tempFile;
                showSourcePreview(true);
            }
        }

        private void Img_ClearSourcePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showSourcePreview(false);
        }

        private void Btn_Select_Ref_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // open file and select a file
            FileUtils.OpenFileSelect((bool IsOK, string img_path) =>
            {
                if (IsOK)
                {
                    this.ref_image = img_path;
                    showRefPreview(true);
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Btn_Paste_Ref_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 检查剪贴板图片并保存到临时文件
            string tempFile = SysUtils.PasteImage();
            if (tempFile != null && File.Exists(tempFile))
            {
                this.ref_image = tempFile;
                showRefPreview(true);
            }
        }

        private void Img_ClearRefPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showRefPreview(false);
        }

        private void showSourcePreview(bool isShow = true)
        {
            if (isShow == false)
            {
                G_Select_Source_Image.Visibility = Visibility.Visible;
                Img_SourcePreview.Visibility = Visibility.Hidden;
                Img_ClearSourcePreview.Visibility = Visibility.Hidden;

                // Clearing hides the preview and empties the path, so doRun will ask for an image
                // again.
                this.source_image = "";
            }
            else
            {
                // A path that no longer names a file leaves the display as it was, while the path
                // field keeps the new value.
                if (File.Exists(this.source_image))
                {
                    G_Select_Source_Image.Visibility = Visibility.Hidden;
                    Img_SourcePreview.Visibility = Visibility.Visible;
                    Img_ClearSourcePreview.Visibility = Visibility.Visible;
                    Img_SourcePreview.Source = ImageUtils.getImageSource(this.source_image);
                }
            }
        }

        private void showRefPreview(bool isShow = true)
        {
            if (isShow == false)
            {
                G_Select_Ref_Image.Visibility = Visibility.Visible;
                Img_RefPreview.Visibility = Visibility.Hidden;
                Img_ClearRefPreview.Visibility = Visibility.Hidden;

                this.ref_image = "";
            }
            else
            {
                if (File.Exists(this.ref_image))
                {
                    G_Select_Ref_Image.Visibility = Visibility.Hidden;
                    Img_RefPreview.Visibility = Visibility.Visible;
                    Img_ClearRefPreview.Visibility = Visibility.Visible;
                    Img_RefPreview.Source = ImageUtils.getImageSource(this.ref_image);
                }
            }
        }

        public void Dispose()
        {
            // Only stops the polling loop; the thread can be restarted later by Loaded.
            taskQueueWorking = false;
        }

        public void OnCloudExampleItem_MouseDownEvent()
        {

        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {

        }

        private void doDownImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            // downloadImg reports its result through the callback; every exit path resets
            // isAPIWorking so the run button becomes usable again.
            archFacadeTransferAPI.downloadImg(img_url, file_path, (ResponseData resp2) =>
            {
                if (!resp2.IsError())
                {
                    moreDetail.isAPIWorking = false;
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail?.stopProgress();
                    // The comparison shows the original source image against the downloaded
                    // result, not the resized copy that was uploaded.
                    moreDetail.C_MD_MoreDetail?.setCompareImages(this.source_image, file_path, this);

                    // 保存历史记录
                    try
                    {
                        JObject paramsObj = new JObject();
                        paramsObj["gen_type"] = "ArchFacadeTransferAPI";
                        paramsObj["desc"] = "室内风格转换\n\n原效果图:\n\n" + this.source_image;
                        SaveImages.AddAndSaveImageItem(file_path, paramsObj.ToString());

                        // 写入 editHistory
                        EditHistoryStore.AddHistory(this.source_image, file_path, "", "ArchFacadeTransferAPI", "室内风格转换");
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("保存历史记录失败: " + ex.Message);
                    }
                }
                else
                {
                    // Example: redown_count goes 0, 1, 2, 3 across failures; at 3 the check fails
                    // and the run ends without a result.
                    if (taskQueueData.redown_count < this.redownCount)
                    {
                        taskQueueData.redown_count++;
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        // The retry reuses the same URL and target path, and each retry is
                        // announced to the user by a message box.
                        doDownImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail?.stopProgress();
                    }
                }
            });
        }

        public void doRun()
        {
            // A call before doInit, or before the host has built its comparison view, fails here
            // with a message.
            if (moreDetail == null || moreDetail.C_MD_MoreDetail == null)
            {
                MessageBoxUtils.Error("初始化失败，请稍后重试");
                return;
            }

            // A run already in progress makes further clicks do nothing.
            if (moreDetail.isAPIWorking)
                return;

            // accurate is used when the host has no constraint panel; otherwise the panel's
            // selected mode is sent.
            string mode = "accurate";
            if (moreDetail.C_MD_MidRight_ArchFacadeTransfer != null)
                mode = moreDetail.C_MD_MidRight_ArchFacadeTransfer.GetSelectedConstraintMode();

            if (source_image.Length == 0)
            {
                MessageBoxUtils.Error("请选择室内图片");
                return;
            }
            if (ref_image.Length == 0)
            {
                MessageBoxUtils.Error("请选择参考图");
                return;
            }

            moreDetail.isAPIWorking = true;
            moreDetail.Update_Btn_Run_Status(true);
            // The progress display is started with 360 and stopped by whichever path ends the run.
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            Dictionary<string, object> postData = new Dictionary<string, object>();
            Dictionary<string, object> fileData = new Dictionary<string, object>();

            // 压缩并复制图片到临时文件
            string fileExt = ".jpg";
            string cacheDir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cacheDir);
            string tempSource = cacheDir + "\\temp_interior_style_source_img" + fileExt;
            // Both images are scaled so their longer side is at most 1024 and saved as jpg under
            // fixed names in cache, so each run overwrites the previous run's temp files.
            ImageUtils.ResizeImageByMaxLenAndSave(source_image, 1024, tempSource);
            fileData["input_image"] = tempSource;

            string tempRef = cacheDir + "\\temp_interior_style_ref_img" + fileExt;
            ImageUtils.ResizeImageByMaxLenAndSave(ref_image, 1024, tempRef);
            fileData["reference_image"] = tempRef;

            postData["mode"] = mode;
            // The token is sent only when a signed-in user has one; without it the request goes
            // out without a token field.
            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                postData["token"] = token;

            postData["prompt"] = DefaultPrompt;

            // async asks the server to return a task id at once instead of the finished image,
            // which is why the result arrives through the polling queue.
            postData["async"] = "true";
            // Files travel as a nested dictionary under _FILE_, mapping form field names to local
            // paths, apart from the plain fields.
            postData["_FILE_"] = fileData;

            archFacadeTransferAPI.facadeTransfer(postData, (ResponseData resp) =>
            {
                try
                {
                    if (resp.IsError())
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        MessageBoxUtils.Error(resp.GetErrorInfo());
                        return;
                    }

                    // An empty msg.id means the server did not create a job, and its msg text is
                    // shown instead.
                    string task_id = resp.GetString("msg.id");
                    if (task_id.Length == 0)
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        MessageBoxUtils.Error(resp.GetString("msg"));
                        return;
                    }

                    TaskQueueData taskQueueData = new TaskQueueData();
                    taskQueueData.task_id = task_id;
                    taskQueueData.taskStartTime = DateTime.Now;

                    // Queuing the id is all that is needed to start polling, as long as the
                    // polling thread is running.
                    lock (taskQueue) { taskQueue.Enqueue(taskQueueData); }
                }
                catch (Exception ex)
                {
                    // Any exception while reading the reply ends the run the same way as an error
                    // reply, so isAPIWorking is not left set.
                    moreDetail.isAPIWorking = false;
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    MessageBoxUtils.Error(ex.Message);
                }
            });
        }

        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            doRun();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops polling when the control leaves the tree; Loaded starts a new thread when the
            // control comes back.
            taskQueueWorking = false;
        }
    }
}
