/*
 * Lets the user pick a source facade image and a reference facade image, submits both as an
 * asynchronous facade-transfer job, then polls the job until it ends and downloads the result.
 * doRun resizes both images into the cache folder, posts them through archFacadeTransferAPI and,
 * once a task id comes back, puts a TaskQueueData onto taskQueue. A background thread started by
 * initQueue takes queued tasks one at a time, queries their status and hands each reply to
 * handleQuery. handleQuery re-enqueues tasks that are still running, reports failures, or passes
 * the output URL to doDownImage. doInit must run before doRun, since both the API object and
 * moreDetail are set there.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_Top_ArchFacadeTransfer.xaml 的交互逻辑
    /// </summary>
    public partial class MD_Top_ArchFacadeTransfer : UserControl, INotifyPropertyChanged
    {

        /// <summary>
        /// Host view set by doInit and null before it; used for the busy flag, the run button
        /// state, the progress bar and the before/after compare view.
        /// </summary>
        private MoreDetail moreDetail;

        /// <summary>
        /// Path of the chosen source image, with "" meaning none. doRun checks it with File.Exists,
        /// and it is also the "before" image in the compare view and the history entry.
        /// </summary>
        private String source_image = "";

        /// <summary>
        /// Path of the chosen reference image, with "" meaning none; doRun checks it with
        /// File.Exists before submitting.
        /// </summary>
        private String ref_image = "";

        /// <summary>
        /// Guards the one-time setup in doInit, so the API object and the polling thread are
        /// created only on the first call.
        /// </summary>
        private bool isFirstInit = true;
        private ArchFacadeTransferAPI archFacadeTransferAPI;

        /// <summary>
        /// Pending tasks shared by the polling thread and the API callbacks; each Enqueue and
        /// Dequeue takes a lock on the queue itself.
        /// </summary>
        private Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        /// <summary>
        /// Loop flag for the polling thread; Dispose sets it to false and the thread exits at its
        /// next loop check.
        /// </summary>
        private bool taskQueueWorking = true;
        /// <summary>
        /// Shared cap for two retry counters: query-error re-enqueues (requeue_count) and download
        /// retries (redown_count). If a counter starts at 0, errors at counts 0, 1 and 2 retry and
        /// the fourth error gives up.
        /// </summary>
        private int redownCount = 3;
        private Thread? taskQueueThread;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// DataContext is set to the control itself so the XAML bindings resolve against its own
        /// properties.
        /// </summary>
        public MD_Top_ArchFacadeTransfer()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Later calls only reset the compare view and ignore the moreDetail argument. The first
        /// call stores the host, creates the API object and starts polling.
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

        /// <summary>
        /// Points the compare view at this module's sample before/after pair, identified by these
        /// two keys.
        /// </summary>
        public void resetCompareImage()
        {
            moreDetail.C_MD_MoreDetail.updateCompareImage("facade-transfer_before", "facade-transfer_after");
        }

        /// <summary>
        /// Called once from doInit's first-call branch. The loop takes one task when the queue is
        /// non-empty and sleeps 500 ms otherwise. A task leaves the queue while its query is
        /// outstanding and comes back only if handleQuery re-enqueues it.
        /// </summary>
        private void initQueue()
        {
            if(taskQueueThread == null)
            {
                taskQueueThread = new Thread(() =>
                {
                    while (taskQueueWorking)
                    {
                        if (taskQueue.Count > 0)
                        {
                            TaskQueueData task;
                            lock (taskQueue) { task = taskQueue.Dequeue(); }
                            string task_id = task.task_id;
                            archFacadeTransferAPI.Query(task_id, resp =>
                            {
                                handleQuery(task, resp);
                            });
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                });
            }

            // As a background thread it does not keep the process alive when the application
            // exits.
            taskQueueThread.IsBackground = true;
            taskQueueThread.Start();
        }

        /// <summary>
        /// The status is read from msg.status first, then status, and any error key overrides it to
        /// "failed". For example, {"msg":{"status":"succeeded","error":"x"}} is handled as a
        /// failure showing "x". A reply that is itself an error skips all of this and goes to the
        /// retry check at the end.
        /// </summary>
        private void handleQuery(TaskQueueData taskQueueData, ResponseData resp)
        {
            if (!resp.IsError(null))
            {
                string status_str = "";
                if (resp.IsPathExists("msg.status"))
                {
                    status_str = resp.GetString("msg.status");
                }
                else if (resp.IsPathExists("status"))
                {
                    status_str = resp.GetString("status");
                }

                status_str = (resp.IsPathExists("msg.error") || resp.IsPathExists("error")) ? "failed" : status_str;

                // Running states in either spelling are re-enqueued without touching
                // requeue_count, so a long job is polled for as long as it stays in one of these
                // states.
                if (status_str.Equals("processing") || status_str.Equals("IN_QUEUE") || status_str.Equals("IN_PROGRESS") || status_str.Equals("pending"))
                {
                    lock (taskQueue) { taskQueue.Enqueue(taskQueueData); }
                    return;
                }
                else if (status_str.Equals("failed") || status_str.Equals("FAILED"))
                {
                    moreDetail.isAPIWorking = false;
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    string error_msg = "";
                    if (resp.IsPathExists("error"))
                    {
                        error_msg = resp.GetString("error");
                    }
                    if (String.IsNullOrEmpty(error_msg) && resp.IsPathExists("msg.error"))
                    {
                        error_msg = resp.GetString("msg.error");
                    }
                    MessageBoxUtils.Error(!String.IsNullOrEmpty(error_msg) ? error_msg : "处理失败");
                    return;
                }
                else if (status_str.Equals("succeeded") || status_str.Equals("COMPLETED"))
                {
                    string img_url = "";
                    if (resp.IsPathExists("msg.output"))
                    {
                        img_url = resp.GetString("msg.output");
                    }
                    else if (resp.IsPathExists("output"))
                    {
                        img_url = resp.GetString("output");
                    }

                    if (String.IsNullOrEmpty(img_url))
                    {
                        MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        return;
                    }

                    // The result goes to cache\images under the app root, with a file name built
                    // from ComUtils.GenRandNumString(16) plus ".png".
                    string save_path = $"{SysUtils.GetAppRootPath()}cache\\images";
                    FileUtils.CreateDirectory(save_path);
                    save_path = $"{save_path}\\{ComUtils.GenRandNumString(16)}.png";

                    doDownImage(taskQueueData, img_url, save_path);
                    return;
                }
                else
                {
                    // Any other status string is logged and polled again, with no limit on how
                    // often.
                    Trace.WriteLine($"ArchFacadeTransfer: 未知状态 '{status_str}'，继续轮询");
                    lock (taskQueue) { taskQueue.Enqueue(taskQueueData); }
                    return;
                }
            }

            // Reached only when the query reply is an error. The task is re-enqueued until
            // requeue_count reaches redownCount; after that the run ends with a message.
            if (taskQueueData.requeue_count < redownCount)
            {
                taskQueueData.requeue_count++;
                lock (taskQueue) { taskQueue.Enqueue(taskQueueData); }
                return;
            }
            moreDetail.isAPIWorking = false;
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail.stopProgress();
            MessageBoxUtils.Error("查询任务状态失败，请稍后重试");
        }

        /// <summary>
        /// On success the run ends and the compare view shows source_image against the downloaded
        /// file, which is then recorded in the saved images and the edit history. On failure it
        /// calls itself with the same URL and path, showing a message each time, until redown_count
        /// reaches redownCount. After that the run ends without a further message.
        /// </summary>
        private void doDownImage(TaskQueueData taskQueueData, String img_url, String file_path)
        {
            archFacadeTransferAPI.downloadImg(img_url, file_path, resp2 =>
            {
                if (!resp2.IsError(null))
                {
                    moreDetail.isAPIWorking = false;
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    moreDetail.C_MD_MoreDetail.setCompareImages(source_image, file_path, this);

                    // Saving is wrapped so an exception here is only logged, after the result is
                    // already on screen and the busy flag is cleared.
                    try
                    {
                        var extraData = new JObject();
                        extraData["gen_type"] = "ArchFacadeTransferAPI";
                        extraData["desc"] = "建筑外立面转换\n\n原效果图:\n\n" + source_image;
                        SaveImages.AddAndSaveImageItem(file_path, extraData.ToString());
                        EditHistoryStore.AddHistory(source_image, file_path, "", "ArchFacadeTransferAPI", "建筑外立面转换");
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"保存历史记录失败: {ex.Message}");
                    }
                }
                else
                {
                    if (taskQueueData.redown_count < redownCount)
                    {
                        taskQueueData.redown_count++;
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(taskQueueData, img_url, file_path);
                        return;
                    }
                    moreDetail.isAPIWorking = false;
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                }
            });
        }

        /// <summary>
        /// 获取约束模式
        /// </summary>
        public string GetConstraintMode()
        {
            if (moreDetail?.C_MD_MidRight_ArchFacadeTransfer != null)
            {
                return moreDetail.C_MD_MidRight_ArchFacadeTransfer.GetSelectedConstraintMode();
            }
            return "accurate";
        }

        /// <summary>
        /// Clicks are ignored while a run is in progress, and both image paths must exist on disk.
        /// From the busy flag on, the run is marked active until a callback ends it.
        /// </summary>
        public void doRun()
        {
            if (moreDetail.isAPIWorking)
            {
                return;
            }

            if (!File.Exists(source_image))
            {
                MessageBoxUtils.Error("请选择源立面图");
                return;
            }

            if (!File.Exists(ref_image))
            {
                MessageBoxUtils.Error("请选择参考立面图");
                return;
            }

            moreDetail.isAPIWorking = true;
            moreDetail.Update_Btn_Run_Status(true);
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            // body holds the form fields. _FILE_ maps upload field names to local file paths and
            // is sent nested under body["_FILE_"].
            Dictionary<String, Object> body = new Dictionary<string, object>();
            Dictionary<String, Object> _FILE_ = new Dictionary<string, object>();

            string exe_root_path = $"{SysUtils.GetAppRootPath()}cache";
            FileUtils.CreateDirectory(exe_root_path);

            // Both images are resized with a maximum length of 1024 into fixed temp file names
            // under cache, so each run overwrites the previous temp files.
            string temp_source_img_file = $"{exe_root_path}\\temp_facade_source_img.jpg";
            ImageUtils.ResizeImageByMaxLenAndSave(source_image, 1024, temp_source_img_file);
            _FILE_["input_image"] = temp_source_img_file;

            string temp_ref_img_file = $"{exe_root_path}\\temp_facade_ref_img.jpg";
            ImageUtils.ResizeImageByMaxLenAndSave(ref_image, 1024, temp_ref_img_file);
            _FILE_["reference_image"] = temp_ref_img_file;

            string selected_mode = GetConstraintMode();
            body["mode"] = selected_mode;

            // The token field is added only when a non-empty token is configured.
            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
            {
                body["token"] = token;
            }

            // The prompt is fixed text. Because async is the string "true", the reply is read
            // below for a task id rather than an image.
            body["prompt"] = "图片2根据图片1的建筑设计立面，环境氛围和近景物体，变成一张真实的照片, MIR渲染风格，超多细节，最好的质量，4K高清";
            body["async"] = "true";
            body["_FILE_"] = _FILE_;

            archFacadeTransferAPI.facadeTransfer(body, resp =>
            {
                try
                {
                    if (resp.IsError(null))
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        MessageBoxUtils.Error(resp.GetErrorInfo());
                        return;
                    }

                    // A numeric code of 0 is treated as a rejected submission, with the text taken
                    // from msg. A reply without a code counts as accepted.
                    bool isError = false;
                    if (resp.IsPathExists("code"))
                    {
                        isError = resp.GetInt("code") == 0;
                    }
                    if (isError)
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        string error_msg = resp.GetString("msg");
                        MessageBoxUtils.Error(string.IsNullOrEmpty(error_msg) ? "提交失败" : error_msg);
                        return;
                    }

                    // The task id is taken from msg.id, falling back to id; without one the run
                    // ends.
                    string task_id = "";
                    if (resp.IsPathExists("msg.id"))
                    {
                        task_id = resp.GetString("msg.id");
                    }
                    else if (resp.IsPathExists("id"))
                    {
                        task_id = resp.GetString("id");
                    }

                    if (string.IsNullOrEmpty(task_id))
                    {
                        moreDetail.isAPIWorking = false;
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        MessageBoxUtils.Error("提交失败：未获取到任务ID");
                        return;
                    }

                    // Enqueuing hands the task to the polling thread. The busy flag stays set
                    // until handleQuery or doDownImage ends the run.
                    TaskQueueData tq = new TaskQueueData();
                    tq.task_id = task_id;
                    tq.taskStartTime = System.DateTime.Now;
                    lock (taskQueue) { taskQueue.Enqueue(tq); }

                }
                catch (Exception ex)
                {
                    moreDetail.isAPIWorking = false;
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    Trace.WriteLine($"ArchFacadeTransfer error: {ex.Message}");
                    MessageBoxUtils.Error("请求处理异常：" + ex.Message);
                }
            });
        }

        /// <summary>
        /// Re-shows previews for paths still held when the control is loaded again. Paths that no
        /// longer exist leave the picker visible.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            showSourcePreview();
            showRefPreview();
        }

        //============= 源图操作 =============
        private void Btn_Select_Source_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The callback stores the path and shows its preview only when the dialog returned a
            // selection.
            FileUtils.OpenFileSelect((isOk, img_path) =>
            {
                if (isOk)
                {
                    source_image = img_path;
                    showSourcePreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Btn_Paste_Source_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // SysUtils.PasteImage returns the path of the saved clipboard image; it is used only
            // if non-null and the file exists.
            String savedFilePath = SysUtils.PasteImage();
            if (savedFilePath != null && File.Exists(savedFilePath))
            {
                source_image = savedFilePath;
                showSourcePreview();
            }
        }

        /// <summary>
        /// A right-click on the paste button is marked handled and forwarded to the left-click
        /// paste handler.
        /// </summary>
        private void B_PasteSourceImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_Paste_Source_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        /// <summary>
        /// Only file drops get the Copy effect; anything else is refused.
        /// </summary>
        private void G_UploadSourceImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Only the first dropped path is kept; the preview appears only if that path exists.
        /// </summary>
        private void G_UploadSourceImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (String[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    source_image = files[0];
                    showSourcePreview();
                }
            }
            e.Handled = true;
        }

        private void Img_ClearSourcePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showSourcePreview(false);
        }

        /// <summary>
        /// With false, the preview is hidden, the picker is shown and source_image is cleared. With
        /// true, the preview appears only if the file exists; otherwise the UI is left as it was.
        /// </summary>
        private void showSourcePreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_Source_Image.Visibility = Visibility.Visible;
                Img_SourcePreview.Visibility = Visibility.Hidden;
                Img_ClearSourcePreview.Visibility = Visibility.Hidden;
                source_image = "";
                return;
            }
            if (File.Exists(source_image))
            {
                G_Select_Source_Image.Visibility = Visibility.Hidden;
                Img_SourcePreview.Visibility = Visibility.Visible;
                Img_ClearSourcePreview.Visibility = Visibility.Visible;
                Img_SourcePreview.Source = ImageUtils.getImageSource(source_image);
            }
        }

        //============= 参考图操作 =============
        private void Btn_Select_Ref_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The reference-image handlers mirror the source-image ones but write ref_image and
            // use the reference preview controls.
            FileUtils.OpenFileSelect((isOk, img_path) =>
            {
                if (isOk)
                {
                    ref_image = img_path;
                    showRefPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        private void Btn_Paste_Ref_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            String savedFilePath = SysUtils.PasteImage();
            if (savedFilePath != null && File.Exists(savedFilePath))
            {
                ref_image = savedFilePath;
                showRefPreview();
            }
        }

        private void B_PasteRefImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_Paste_Ref_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void G_UploadRefImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void G_UploadRefImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (String[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    ref_image = files[0];
                    showRefPreview();
                }
            }
            e.Handled = true;
        }

        private void Img_ClearRefPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showRefPreview(false);
        }

        /// <summary>
        /// Same rules as showSourcePreview, applied to ref_image and its controls.
        /// </summary>
        private void showRefPreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_Ref_Image.Visibility = Visibility.Visible;
                Img_RefPreview.Visibility = Visibility.Hidden;
                Img_ClearRefPreview.Visibility = Visibility.Hidden;
                ref_image = "";
                return;
            }
            if (File.Exists(ref_image))
            {
                G_Select_Ref_Image.Visibility = Visibility.Hidden;
                Img_RefPreview.Visibility = Visibility.Visible;
                Img_ClearRefPreview.Visibility = Visibility.Visible;
                Img_RefPreview.Source = ImageUtils.getImageSource(ref_image);
            }
        }

        /// <summary>
        /// Only stops the polling loop. It neither waits for the thread nor touches queued tasks or
        /// cache files.
        /// </summary>
        public void Dispose()
        {
            taskQueueWorking = false;
        }
    }
}
