/*
 * Runs a masked partial edit of an image. The user picks, pastes or drops a source image, draws a
 * mask on CCC_Canvas with a lasso or rectangle tool, and doGen sends the prompt with a resized
 * mask and a resized original to runpodPartMaskModAPI.comfy as an async job. The returned task id
 * goes into taskQueue, which a background thread started once by initQueue polls through
 * comfy_query, putting the task back while the job is still queued or running. On completion
 * doDownImage fetches the first output image, retries failed downloads, records the result in
 * saved images and edit history, and hands the before and after paths to the parent MoreDetail for
 * comparison. doInit must run before doGen, because it sets moreDetail and creates the API client
 * and the polling thread.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Interaction logic for MD_Top_PartMaskMod.xaml
    /// </summary>
    public partial class MD_Top_PartMaskMod : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name; DataContext is this control, so XAML bindings
        /// listen to it.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Tag of the tool image clicked last; clicking a different tag resets every tool icon and
        /// flag before the new one toggles.
        /// </summary>
        private string last_image_tool_tag = "";

        /// <summary>
        /// Path of the latest downloaded result; it is set only after a successful download and is
        /// read by getGenImage.
        /// </summary>
        private string gened_img_file = "";
        /// <summary>
        /// On/off state per tool tag; an entry is added the first time its tool is clicked.
        /// </summary>
        private Dictionary<string, bool> image_tool_status = new Dictionary<string, bool>();

        private MoreDetail moreDetail;

        //当前选中的上传图片文件
        private string selected_upfile = "";

        //是否第一次初始
        private bool isFirstInit = true;
        /// <summary>
        /// Created once, on the first doInit call; doGen and the polling thread both use it.
        /// </summary>
        private RunpodPartMaskModAPI? runpodPartMaskModAPI;

        /// <summary>
        /// Pending tasks, written by the comfy callback and the polling thread and read by the
        /// polling thread; writers and Dequeue lock on the queue itself.
        /// </summary>
        private Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        private System.Threading.Thread? taskQueueThread;
        /// <summary>
        /// The polling loop keeps running while this is true.
        /// </summary>
        private bool taskQueueWorking = true;
        private int requeueCount = 3;
        private int requeueCountCur = 0;
        /// <summary>
        /// Retry limit used both for download retries (redown_count) and for requeues after a
        /// failed status query (requeue_count); with 3, a task gets at most three retries of each
        /// kind.
        /// </summary>
        private int redownCount = 3;
        public MD_Top_PartMaskMod()
        {
            InitializeComponent();
            this.DataContext = this;

        }
        /// <summary>
        /// The static MoreDetail.from_selected_upfile carries a source path chosen elsewhere into
        /// this control, so its preview is shown at once. Later calls only reset the comparison
        /// view.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                this.selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }

            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);


            // Repeat calls stop here: running initQueue again would call Start on a thread that is
            // already started, and Thread.Start then throws ThreadStateException.
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            isFirstInit = false;

            resetCompareImage();
            runpodPartMaskModAPI = new RunpodPartMaskModAPI();

            initQueue();
        }

        public void resetCompareImage()
        {
            this.moreDetail.C_MD_MoreDetail.updateCompareImage("partmask_gen_before", "partmask_gen_after");
        }
        /// <summary>
        /// Only file drops get the Copy effect. G_UploadImage_Drop checks the same format before it
        /// reads the files.
        /// </summary>
        private void G_UploadImage_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
        }



        public void handleUploadPreview(string img_file)
        {

        }

        /// <summary>
        /// Returns null while no file exists at gened_img_file, for example before any download has
        /// finished.
        /// </summary>
        public BitmapSource? getGenImage() 
        {
            if (System.IO.File.Exists(gened_img_file))
            {
                return ImageUtils.getImageSource(gened_img_file);
            }
            return null;
        }

        /// <summary>
        /// Toggles a drawing tool. Clicking a different tool first resets all tools, so at most one
        /// tool is on; clicking the same tool again flips its flag. For example, clicking kuangxuan
        /// sets its flag to true, switches its icon to "kuangxuan_selected" and shows the canvas in
        /// Rect mode; a second click sets the flag to false and collapses the canvas.
        /// </summary>
        private void Img_Tools_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Image image = (Image)sender;
            string tag = image.Tag.ToString();
            string new_tag = tag;
            // close_rect acts on mouse-up in Img_Tools_MouseLeftButtonUp, so a press on it is
            // ignored here.
            if (tag.Equals("close_rect"))
            {
                return;
            }


            if (last_image_tool_tag.Length == 0 || !last_image_tool_tag.Equals(tag))
            {
                resetImageToolStatus();
            }
            last_image_tool_tag = tag;

            if (image_tool_status.ContainsKey(tag) && image_tool_status[tag])
            {//已选中则取消
                image_tool_status[tag] = false;
            }
            else
            {
                image_tool_status[tag] = true;
                new_tag = new_tag + "_selected";
            }

            // The lasso (Random) and rectangle (Rect) tools draw over the source image. Without a
            // source file the canvas is hidden, and the method returns before the icon swap.
            if (tag.Equals("taosuo") || tag.Equals("kuangxuan"))
            {//特殊参数处理
                if (!System.IO.File.Exists(selected_upfile))
                {
                    MessageBoxUtils.Error("请先选择图片");
                    CCC_Canvas.Visibility = System.Windows.Visibility.Collapsed;
                    return;
                }
                if (image_tool_status[tag])
                {
                    CCC_Canvas.Visibility = Visibility.Visible;
                    if (tag.Equals("taosuo"))
                    {
                        CCC_Canvas.OpMethod = CustomCanvasControl.OperationMethod.Random;
                    }
                    else if (tag.Equals("kuangxuan"))
                    {
                        CCC_Canvas.OpMethod = CustomCanvasControl.OperationMethod.Rect;
                    }
                }
                else
                {
                    CCC_Canvas.Visibility = Visibility.Collapsed;
                }
            }


            // Icons are looked up by tag name, with "_selected" appended when the tool has just
            // been switched on.
            image.Source = ThemeUtils.getBitmapImage(new_tag);
        }

        private void Img_Tools_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Image image = (Image)sender;
            string tag = image.Tag.ToString();

            // Releasing close_rect restores its icon and wipes whatever mask has been drawn on the
            // canvas.
            if (tag.Equals("close_rect"))
            {
                image.Source = ThemeUtils.getBitmapImage(tag);
                CCC_Canvas.ResetCanvas();
            }
        }


        /// <summary>
        /// Gives each Image inside B_ImageTools back the icon named by its tag, then sets every
        /// flag to false. Flags are cleared only when at least one tool image is found.
        /// </summary>
        private void resetImageToolStatus()
        {
            List<Image> childs = ElementController.FindChildControls<Image>(B_ImageTools);
            if (childs != null && childs.Count > 0)
            {
                foreach (Image child in childs)
                {
                    string tag = child.Tag.ToString();
                    child.Source = ThemeUtils.getBitmapImage(tag);
                }
                //重置状态
                foreach (var key in image_tool_status.Keys.ToArray())
                {
                    image_tool_status[key] = false;
                }
            }

        }

        /// <summary>
        /// Opens a file dialog for png, jpg or gif files. A chosen file updates both the local path
        /// and the static shared path before the preview is shown.
        /// </summary>
        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((bool isSelected, string filename) =>
            {
                if (isSelected)
                {
                    this.selected_upfile = filename;
                    MoreDetail.from_selected_upfile = filename;
                    showUploadPreview();
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        /// <summary>
        /// With false, the picker controls come back and selected_upfile is cleared; the static
        /// path is left alone. With true, the image is loaded into the preview, the picker controls
        /// are hidden and the parent gets the same path.
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                Img_UploadPreview.Visibility = Visibility.Collapsed;
                TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                Btn_Select_Image.Visibility = Visibility.Visible;
                Btn_Patse_Image.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;

                selected_upfile = "";
                return;
            }

            Img_ClearUploadPreview.Visibility = Visibility.Visible;
            Img_UploadPreview.Source = ImageUtils.getImageSource(this.selected_upfile);
            Img_UploadPreview.Visibility = Visibility.Visible;

            //避免图片没加载完
            Img_UploadPreview.Dispatcher.InvokeAsync(() =>
            {
                // The canvas takes the preview element as its base image only if its Source really
                // is a BitmapSource by the time Render priority runs.
                if (Img_UploadPreview.Source is System.Windows.Media.Imaging.BitmapSource)
                {
                    CCC_Canvas.SetBaseImage(Img_UploadPreview);
                }
            }, System.Windows.Threading.DispatcherPriority.Render);

            TBL_Select_Image_Desc.Visibility = Visibility.Collapsed;
            Btn_Select_Image.Visibility = Visibility.Collapsed;
            Btn_Patse_Image.Visibility = Visibility.Collapsed;

            moreDetail.showUploadPreview(this.selected_upfile);
        }
        /// <summary>
        /// Checks the prompt, then the source file, then the mask, in that order; only the last two
        /// failures reset the run button. The request holds the prompt, async true, example_type,
        /// cloud_service_type and a _FILE_ map with the mask and original paths.
        /// </summary>
        public void doGen() 
        {
            Dictionary<string, object> req_format = new Dictionary<string, object>();

            string prompt = TB_Prompt.Text;
            if (prompt.Length == 0)
            {
                MessageBoxUtils.Error("请输入提示词");
                return;
            }
            req_format["prompt"] = prompt;

            
            req_format["async"] = true;
            
            Dictionary<string, object> imgs = new Dictionary<string, object>();
            if (!System.IO.File.Exists(this.selected_upfile))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择原图");
                return;
            }

            BitmapImage maskImg = CCC_Canvas.GetMaskImageRTB();
            if (maskImg == null)
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请框选需要局部蒙版的区域");
                return;
            }

            string extension = System.IO.Path.GetExtension(this.selected_upfile);

            // Both images go to fixed names in the cache folder, so each run overwrites the
            // temporary files of the previous one.
            string _tempPath = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(_tempPath);
            string temp_part_mask_img_path = _tempPath + "\\temp_part_mask_img.jpg";
            // The mask comes from the canvas and is saved through ResizeImageByMaxLenAndSave with
            // 1920 as the limit, like the original below.
            ImageUtils.ResizeImageByMaxLenAndSave(maskImg, 1920, temp_part_mask_img_path);
            imgs["mask"] = temp_part_mask_img_path;


            string temp_part_original_img_path = _tempPath + "\\temp_part_original_img.jpg";
            ImageUtils.ResizeImageByMaxLenAndSave(this.selected_upfile, 1920, temp_part_original_img_path);
            imgs["original"] = temp_part_original_img_path;

            req_format["example_type"] = "Partmaskmod";
            req_format["cloud_service_type"] = "custom";

            req_format["_FILE_"] = imgs;


            // The parent's progress display starts before the request is sent, and every failure
            // path below stops it.
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            // On success the task id from msg.id is queued with its start time, and the polling
            // thread picks it up from there. On error the run button and progress are reset.
            runpodPartMaskModAPI.comfy(req_format, (ResponseData resp) =>
            {
                Trace.WriteLine(resp.RawData);
                if (!resp.IsError())
                {
                    string task_id = resp.GetString("msg.id");
                    TaskQueueData taskQueueData = new TaskQueueData();
                    taskQueueData.task_id = task_id;
                    taskQueueData.taskStartTime = DateTime.Now;
                    // The lock is needed because the polling thread dequeues from the same queue
                    // at the same time.
                    lock (taskQueue)
                    {
                        taskQueue.Enqueue(taskQueueData);
                    }
                }
                else
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                }

            });
        }
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            // PasteImage returns a file path; only a path that exists on disk is taken as the new
            // source.
            string img_url = SysUtils.PasteImage();
            if (img_url != null && System.IO.File.Exists(img_url))
            {
                selected_upfile = img_url;
                showUploadPreview(true);
            }
        }
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handled stops the right-click from routing further, and the click is forwarded to
            // the paste button so it runs the same paste logic.
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }

        /// <summary>
        /// The background thread takes one task at a time and queries its status through a
        /// callback. It sleeps 500 ms only when the queue is empty, so a non-empty queue is polled
        /// with no delay. IsBackground lets the process exit while the loop is still running.
        /// </summary>
        private void initQueue()
        {
            if (taskQueueThread == null)
            {
                taskQueueThread = new System.Threading.Thread(() =>
                {
                    while (taskQueueWorking)
                    {
                        if (taskQueue.Count > 0)
                        {
                            TaskQueueData taskQueueData;
                            lock (taskQueue)
                            {
                                taskQueueData = taskQueue.Dequeue();
                            }
                            runpodPartMaskModAPI.comfy_query(taskQueueData, (ResponseData resp) =>
                            {

                                Trace.WriteLine(resp.RawData);
                                // The predicate given to IsError checks for a non-empty msg.error
                                // in the response.
                                if (!resp.IsError((ResponseData resp2) =>
                                {
                                    return resp2.GetString("msg.error").Length > 0;
                                }))
                                {
                                    string status = resp.GetString("status");

                                    // A response with no status but with an error message is
                                    // handled as FAILED.
                                    if (status.Length == 0 && resp.GetString("msg.error").Length > 0)
                                    {
                                        status = "FAILED";
                                    }
                                    // A job that is still queued or running goes back to the tail
                                    // of the queue, so several tasks are polled in turn.
                                    if (status.Equals("IN_PROGRESS") || status.Equals("IN_QUEUE"))
                                    {
                                        lock (taskQueue)
                                        {
                                            taskQueue.Enqueue(taskQueueData);
                                        }

                                    }
                                    else if (status.Equals("FAILED") || status.Equals("TIMED_OUT"))
                                    {
                                        moreDetail.Update_Btn_Run_Status(false);
                                        moreDetail.C_MD_MoreDetail.stopProgress();


                                        // The message shown is msg.output.message, or msg.error if
                                        // that is empty.
                                        string errorMessage = resp.GetString("msg.output.message");
                                        errorMessage = errorMessage.Length == 0 ? resp.GetString("msg.error") : errorMessage;

                                        MessageBoxUtils.HCError(errorMessage, "错误");
                                    }
                                    else if (status.Equals("COMPLETED"))
                                    {
                                        // Only the first entry of output.images is used; a missing
                                        // or empty list ends the run with an error.
                                        JArray? output = resp.GetArray("output.images");
                                        if (output == null || output.Count == 0)
                                        {
                                            moreDetail.Update_Btn_Run_Status(false);
                                            moreDetail.C_MD_MoreDetail.stopProgress();
                                            MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                                            return;
                                        }

                                        var output_arr_item = (JObject)output[0];

                                        string image = output_arr_item["image"].ToString();
                                        string filename = output_arr_item["filename"].ToString();
                                        // The result is saved as a random 16-digit name with a
                                        // .png extension under cache\images; the entry's image
                                        // field is passed on as the download URL.
                                        string to_gen_img_file = SysUtils.GetAppRootPath() + @"cache\images";
                                        FileUtils.CreateDirectory(to_gen_img_file);
                                        to_gen_img_file = to_gen_img_file + "\\" + ComUtils.GenRandNumString(16) + ".png";
                                        doDownImage(taskQueueData, image, to_gen_img_file);

                                    }
                                }
                                else
                                {
                                    // The task is requeued with a fresh start time while
                                    // requeue_count is below redownCount. With 3, counts 0, 1 and
                                    // 2 requeue it; at 3 the run ends.
                                    if (taskQueueData.requeue_count < redownCount)
                                    {
                                        taskQueueData.requeue_count++;
                                        taskQueueData.taskStartTime = DateTime.Now;
                                        lock (taskQueue)
                                        {
                                            taskQueue.Enqueue(taskQueueData);
                                        }
                                        MessageBoxUtils.Error("出错，已重新加入队列...");
                                       
                                    }
                                    else
                                    {
                                        moreDetail.Update_Btn_Run_Status(false);
                                        moreDetail.C_MD_MoreDetail.stopProgress();
                                    }
                                }

                            });

                        }
                        else
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                });
            }
            taskQueueThread.IsBackground = true;
            taskQueueThread.Start();

        }

        /// <summary>
        /// On a failed download, this method calls itself again while redown_count is below
        /// redownCount, then gives up with an error. On success, progress stops before any
        /// bookkeeping.
        /// </summary>
        private void doDownImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            runpodPartMaskModAPI.downloadImg(img_url, file_path, (ResponseData resp2) =>
            {
                if (!resp2.IsError())
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();

                    try
                    {

                        // The source image is copied to a random .jpg under cache\PartMaskMod, and
                        // the saved item's description refers to this copy.
                        string to_temp_img_file = SysUtils.GetAppRootPath() + @"cache\PartMaskMod";
                        FileUtils.CreateDirectory(to_temp_img_file);
                        to_temp_img_file = to_temp_img_file + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                        System.IO.File.Copy(this.selected_upfile, to_temp_img_file);



                        var gen_params = new JObject();
                        gen_params["gen_type"] = "RunpodPartMaskModAPI";
                        gen_params["desc"] = "局部蒙版修改\n\n修改前效果图:\n\n" + to_temp_img_file;

                        SaveImages.AddAndSaveImageItem(file_path, gen_params.ToString());

                        //增加编辑历史
                        EditHistoryStore.AddHistory(this.selected_upfile, file_path, "", "RunpodPartMaskModAPI", "局部蒙版修改");

                    }
                    catch (Exception)
                    {

                    }
                    gened_img_file = file_path;
                    //对比图片
                    moreDetail.C_MD_MoreDetail.setCompareImages(this.selected_upfile, file_path, this);

                }
                else
                {
                    if (taskQueueData.redown_count < redownCount)
                    {
                        taskQueueData.redown_count++;
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        MessageBoxUtils.Error("下载失败");
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                    }
                }

            });
        }
        /// <summary>
        /// Only the first dropped file is used, and it becomes both the local and the shared source
        /// path.
        /// </summary>
        private void G_UploadImage_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);

                this.selected_upfile = files[0];
                MoreDetail.from_selected_upfile = this.selected_upfile;

                showUploadPreview();
            }
        }

        /// <summary>
        /// Makes the given file the new source, for example a generated result to edit further, and
        /// shows its preview through SysUtils.RunOnMain.
        /// </summary>
        public void renGenToTop(string img_file) 
        {
            this.selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;

            SysUtils.RunOnMain(() =>
            {
                showUploadPreview();
            });
        }

        private void Img_ClearText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TB_Prompt.Text = "";
        }

        /// <summary>
        /// Clears the shared static path here; showUploadPreview(false) then clears the local path
        /// and brings the picker controls back.
        /// </summary>
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }
    }
}
