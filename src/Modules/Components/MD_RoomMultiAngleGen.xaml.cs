/*
 * Takes one source image (from a drop, a file dialog, the clipboard, the shared static path or
 * renGenToTop), scales it into a cache file, submits it with the prompt text, and follows the job
 * through to a downloaded result. doInit must run before anything else, because moreDetail is
 * needed by the preview and compare-image calls, and only the first doInit creates the API client
 * and starts the worker thread. doGen puts the returned task id on taskQueue. The worker thread
 * repeatedly takes one task, queries its status, and either re-queues it, retries it, reports
 * failure, or downloads the first output image. The download is then recorded in saved images and
 * edit history and shown as a before/after comparison. taskQueue is shared by the submit callback,
 * the worker and _ErrRetry, and every access locks on the queue object.
 */
using HandyControl.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_RoomMultiAngleGen.xaml 的交互逻辑
    /// </summary>
    public partial class MD_RoomMultiAngleGen : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Host view set by doInit; it is null until then, so showUploadPreview, resetCompareImage
        /// and doGen all depend on doInit having run.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Makes the API client and worker thread one-time setup; later doInit calls skip straight
        /// to resetting the compare image.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Path of the current source image, where an empty string means none is chosen; doGen
        /// rejects it when File.Exists is false.
        /// </summary>
        private string selected_upfile = "";

        private RoomMultiAngleGenAPI roomMultiAngleGenAPI;

        /// <summary>
        /// Pending task records; the worker dequeues them, while status polling and _ErrRetry put
        /// them back.
        /// </summary>
        private Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        private Thread taskQueueThread;
        /// <summary>
        /// Loop condition of the worker thread; the loop keeps running while it stays true.
        /// </summary>
        private bool taskQueueWorking = true;
        private int requeueCount = 3;
        /// <summary>
        /// Cap used for both kinds of retry: query errors in _ErrRetry (via requeue_count) and
        /// failed downloads in doDownImage (via redown_count).
        /// </summary>
        private int redownCount = 3;
        private int requeueCountCur = 0;

        public MD_RoomMultiAngleGen()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control's own members.
            this.DataContext = this;
        }


        /// <summary>
        /// moreDetail is assigned first because showUploadPreview forwards the path to it. A
        /// non-empty static path left by another view is adopted here, so the chosen image carries
        /// over between tools.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                this.selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview();
            }

            if (!isFirstInit)
            {
                this.resetCompareImage();
                return;
            }
            this.roomMultiAngleGenAPI = new RoomMultiAngleGenAPI();

            this.isFirstInit = false;
            this.resetCompareImage();
            initQueue();

        }

        /// <summary>
        /// A copy cursor is shown only for file drops; any other data gets None, so it cannot be
        /// dropped.
        /// </summary>
        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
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

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
                // When several files are dropped, only the first is used. It is also written to
                // the static shared path so the host and other views see the same choice.
                this.selected_upfile = filePaths[0];
                MoreDetail.from_selected_upfile = this.selected_upfile;
                this.showUploadPreview();
            }
        }
        /// <summary>
        /// 显示上传图片预览
        /// </summary>
        /// <param name="isShow"></param>
        private void showUploadPreview(bool isShow = true)
        {
            // Hiding the preview also clears selected_upfile, so a later doGen stops with the
            // "please select the original image" error.
            if (!isShow)
            {
                this.Img_UploadPreview.Visibility = Visibility.Hidden;
                this.TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                this.Btn_Select_Image.Visibility = Visibility.Visible;
                this.Img_ClearUploadPreview.Visibility = Visibility.Hidden;
                selected_upfile = "";
            }
            else
            {
                Img_ClearUploadPreview.Visibility = Visibility.Visible;
                this.Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
                this.Img_UploadPreview.Visibility = Visibility.Visible; ;
                this.TBL_Select_Image_Desc.Visibility = Visibility.Hidden;
                this.Btn_Select_Image.Visibility = Visibility.Hidden;
                // The host view is given the same path so it can mirror the preview.
                this.moreDetail.showUploadPreview(selected_upfile);
            }

        }

        private void Img_ClearText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TB_Prompt.Text = "";
        }


        /// <summary>
        /// Points the host's compare view back at the pair named by these two keys; every doInit
        /// calls this.
        /// </summary>
        public void resetCompareImage()
        {
            //重置对比图
            moreDetail.C_MD_MoreDetail.updateCompareImage("room_multi_angle_gen_before", "room_multi_angle_gen_after");
        }

        /// <summary>
        /// With no valid source file, the run button is reset and an error is shown before any
        /// upload. Otherwise the progress timer starts before submission. A successful reply only
        /// enqueues the task; the rest happens on the worker thread.
        /// </summary>
        public void doGen()
        {
            Dictionary<string, object> formData = new Dictionary<string, object>
            {
            };
            Dictionary<string, object> file_paths = new Dictionary<string, object>();

            if (!File.Exists(selected_upfile))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择原图");
                return;
            }

            string extension = System.IO.Path.GetExtension(selected_upfile);
            string cache_path = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cache_path, false);

            // The name is fixed, so each run overwrites the previous scaled copy, and the .jpg
            // name is used whatever the source format.
            string save_temp_file = System.IO.Path.Combine(cache_path, "temp_room_multi_angle_gen_original_img.jpg");

            //缩放处理
            ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 1024, save_temp_file);

            file_paths["original"] = save_temp_file;

            // Files travel in a nested dictionary under "_FILE_", keyed by field name, separate
            // from plain fields such as prompt.
            formData["_FILE_"] = file_paths;
            formData["prompt"] = TB_Prompt.Text;

            moreDetail.C_MD_MoreDetail.startProgressTimer();
            roomMultiAngleGenAPI.run(formData, (ResponseData resp) =>
            {
                Trace.WriteLine(resp.RawData);
                if (!resp.IsError())
                {
                    // The task id comes from "msg.id". It is stored with the current time and
                    // enqueued under the lock, because the worker thread reads the queue at the
                    // same time.
                    string task_id = resp.GetString("msg.id");
                    TaskQueueData taskQueueData = new TaskQueueData();
                    taskQueueData.task_id = task_id;
                    taskQueueData.taskStartTime = DateTime.Now;

                    lock (this.taskQueue) this.taskQueue.Enqueue(taskQueueData);
                }
                else
                {
                    this.moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                }

            });
        }

        /// <summary>
        /// Each pass dequeues at most one task inside the lock, then issues the network query
        /// outside it so doGen and the callbacks are not blocked. When the queue is empty, the pass
        /// sleeps 500 ms.
        /// </summary>
        private void initQueue()
        {
            if (taskQueueThread == null)
            {
                taskQueueThread = new Thread(() =>
                {
                    while (this.taskQueueWorking)
                    {
                        TaskQueueData taskQueueData = default(TaskQueueData);
                        bool hasTask = false;
                        lock (this.taskQueue)
                        {
                            if (this.taskQueue.Count > 0)
                            {
                                taskQueueData = this.taskQueue.Dequeue();
                                hasTask = true;
                            }
                        }
                        if (hasTask)
                        {
                            //开始线程

                            roomMultiAngleGenAPI.query(taskQueueData, (ResponseData resp) =>
                            {
                                // The predicate given to IsError tests the integer "status" field
                                // for 0; a response that gets past it must still carry a non-empty
                                // string status, or it goes through the same bounded retry as a
                                // failed request.
                                if (!resp.IsError(resp =>
                                {
                                    return resp.GetInt("status") == 0;
                                }))
                                {
                                    string status = resp.GetString("status");

                                    if (status == null || status.Length == 0)
                                    {
                                        _ErrRetry(taskQueueData);
                                        return;
                                    }

                                    status = status == null || status.Length == 0 ? "FAILED" : status;
                                    // Pending statuses put the same record back at the tail, so it
                                    // is polled again on a later pass, with any other queued tasks
                                    // polled in between. Statuses not listed in this chain are not
                                    // re-queued, so polling of that task ends.
                                    if (status.Equals("IN_PROGRESS") || status.Equals("IN_QUEUE"))//加入队列继续下次查询状态
                                    {
                                        lock (this.taskQueue) this.taskQueue.Enqueue(taskQueueData);
                                    }
                                    else if (status.Equals("FAILED") || status.Equals("TIMED_OUT"))//失败
                                    {
                                        // The message falls back from "output.message" to "error"
                                        // to a generic text asking the user to retry later.
                                        this.moreDetail.Update_Btn_Run_Status(false);
                                        moreDetail.C_MD_MoreDetail.stopProgress();
                                        string msg = resp.GetString("output.message");
                                        msg = msg == null || msg.Length == 0 ? resp.GetString("error") : msg;
                                        msg = string.IsNullOrEmpty(msg) ? "生成失败，可能网络异常波动，请稍后重试" : msg;
                                        MessageBoxUtils.HCError(msg, "错误");
                                    }
                                    else if (status.Equals("COMPLETED"))
                                    {
                                        // Only the first entry of "output.images" is used, and its
                                        // "image" field is taken as the download URL. An empty or
                                        // missing list resets the UI with a message saying the
                                        // spent points were refunded.
                                        var images = resp.GetArray("output.images");
                                        if (images == null || images.Count == 0)
                                        {
                                            this.moreDetail.Update_Btn_Run_Status(false);
                                            moreDetail.C_MD_MoreDetail.stopProgress();
                                            MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                                            return;
                                        }

                                        JObject image_obj = (JObject)images[0];
                                        var img_url = image_obj["image"].ToString();
                                        var img_name = image_obj["filename"].ToString();

                                        string temp_app_root_path = SysUtils.GetAppRootPath() + "cache\\images";
                                        FileUtils.CreateDirectory(temp_app_root_path, false);

                                        // A random numeric name under cache\images holds the
                                        // result as .png.
                                        string save_file_path = temp_app_root_path + "\\" + ComUtils.GenRandNumString() + ".png";
                                        this.doDownImage(taskQueueData, img_url, save_file_path);
                                    }
                                }
                                else//请求错误 可能网络波动
                                {
                                    _ErrRetry(taskQueueData);
                                }
                            });

                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                });
            }

            // As a background thread, it does not keep the process alive when the app exits.
            taskQueueThread.IsBackground = true;
            taskQueueThread.Start();
        }

        /// <summary>
        /// 错误重试
        /// </summary>
        /// <param name="taskQueueData"></param>
        private void _ErrRetry(TaskQueueData taskQueueData)
        {
            if (taskQueueData.requeue_count < this.redownCount)
            {
                taskQueueData.requeue_count++;
                taskQueueData.taskStartTime = DateTime.Now;
                lock (this.taskQueue) this.taskQueue.Enqueue(taskQueueData);
                MessageBoxUtils.Error("出错，已重新加入队列...");
            }
            else
            {
                this.moreDetail.Update_Btn_Run_Status(false);
                moreDetail.C_MD_MoreDetail.stopProgress();
            }
        }

        /// <summary>
        /// 下载结果图片
        /// </summary>
        /// <param name="taskQueueData"></param>
        /// <param name="img_url"></param>
        /// <param name="file_path"></param>
        private void doDownImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            this.roomMultiAngleGenAPI.downloadImg(img_url, file_path, (ResponseData resp2) =>
            {
                if (!resp2.IsError())
                {
                    this.moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    //只是方便  收藏时复制原文件到收藏的目录
                    try
                    {
                        string save_old_file_path = SysUtils.GetAppRootPath() + "cache\\RoomMultiAngleGen";
                        FileUtils.CreateDirectory(save_old_file_path, false);
                        save_old_file_path = save_old_file_path + "\\" + ComUtils.GenRandNumString() + ".jpg";
                        File.Copy(selected_upfile, save_old_file_path);
                        JObject saveParam = new JObject();
                        saveParam["gen_type"] = "RoomMultiAngleGenAPI";
                        saveParam["desc"] = "空间多角度生成\n\n原效果图:\n\n" + save_old_file_path;
                        SaveImages.AddAndSaveImageItem(file_path, saveParam.ToString());
                        // 添加到编辑历史记录（包含原图）
                        EditHistoryStore.AddHistory(
                            selected_upfile,
                            file_path,
                            "",
                            "RoomMultiAngleGenAPI",
                            "空间多角度生成"
                        );
                    }
                    catch (Exception e) { }

                    // Comparison is shown last, pairing the source with the downloaded result.
                    this.moreDetail.C_MD_MoreDetail.setCompareImages(selected_upfile, file_path, this);
                }
                else
                {
                    if (taskQueueData.redown_count < this.redownCount)
                    {
                        taskQueueData.redown_count++;
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        this.doDownImage(taskQueueData, img_url, file_path);
                        return;
                    }

                    MessageBoxUtils.Error("下载失败");
                    this.moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                }
            });
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The dialog filter allows png, jpg and gif. A confirmed choice is handled the same
            // way as a drop.
            FileUtils.OpenFileSelect((bool isSelected, string filename) =>
            {
                if (isSelected)
                {
                    this.selected_upfile = filename;
                    MoreDetail.from_selected_upfile = this.selected_upfile;
                    this.showUploadPreview();
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string temp_file = SysUtils.PasteImage();
            // PasteImage yields a temporary file path, which is used only if it is non-null and
            // the file exists.
            if (temp_file != null && File.Exists(temp_file))
            {
                selected_upfile = temp_file;
                showUploadPreview();
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from going further. The event is then redirected
            // as a click on the paste button, so right-clicking the border also pastes.
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }

        public void renGenToTop(string img_file)
        {
            // Both fields are set directly, while the control updates are passed through
            // SysUtils.RunOnMain.
            this.selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;
            SysUtils.RunOnMain(() =>
            {
                this.showUploadPreview();
            });

        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clearing the shared static path as well keeps the next doInit from restoring the
            // removed image.
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }
    }
}
