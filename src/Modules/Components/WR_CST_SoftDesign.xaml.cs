/*
 * Drives a WPF panel that collects a base image, an optional reference image and a drawn mask,
 * sends them to a remote generation service and gathers the resulting images. doGen checks the
 * inputs, writes resized copies into the cache folder and sends one request per requested image;
 * each accepted request puts a task id into taskQueue. A worker thread started by doInit drains
 * that queue, polls each task's status and puts unfinished tasks back. Finished tasks go to
 * doDownImage, which saves the result and adds it to the render window's gallery on the UI thread.
 * The counter curGenNums drops once for each task that finishes, fails or is abandoned, and it
 * decides when the shared isGening flag on the cloud service is cleared.
 */
using Ookii.Dialogs.Wpf;
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AIDesktopTools.Server;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections;
using Image = System.Windows.Controls.Image;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_CST_SoftDesign.xaml 的交互逻辑
    /// </summary>
    public partial class WR_CST_SoftDesign : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Owning cloud service panel, set once by doInit; gives access to the render window, the
        /// generating flag and the prompt input.
        /// </summary>
        WR_CloudService wr_CloudService = null;
        /// <summary>
        /// Selected state per tool icon, keyed by the icon's Tag; a missing key counts as not
        /// selected.
        /// </summary>
        Dictionary<string, bool> image_tool_status = new Dictionary<string, bool>();
        /// <summary>
        /// Tag of the last clicked tool icon; clicking a different icon resets all icons first.
        /// </summary>
        string last_image_tool_tag = "";

        /// <summary>
        /// Paths of the base image and the reference image; an empty or non-existent path counts as
        /// not chosen, since each use checks File.Exists.
        /// </summary>
        string original_image = "";
        string ref_image = "";


        /// <summary>
        /// genNums is the count chosen by the slider or the count buttons; curGenNums counts tasks
        /// of the current run that have not yet ended. It is decremented from callbacks, so it uses
        /// Interlocked.
        /// </summary>
        int genNums = 1;
        int curGenNums = 1;
        /// <summary>
        /// JSON snapshot of the last submitted request, rebuilt by doGen.
        /// </summary>
        string renderConfig = "";
        RunpodAPI runpodAPI = null;
        /// <summary>
        /// Task ids awaiting a status poll; filled by submission callbacks and drained by the
        /// worker thread, with each Enqueue and Dequeue done under a lock on the queue.
        /// </summary>
        Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        Thread taskQueueThread = null;
        /// <summary>
        /// Cleared by Dispose so the worker loop ends when it next checks the flag.
        /// </summary>
        bool taskQueueWorking = true;
        int requeueCount = 3;
        int requeueCountCur = 0;
        /// <summary>
        /// Limit for both status-error requeues and download retries of one task: 3 retries, so up
        /// to 4 attempts in all.
        /// </summary>
        int redownCount = 3;
        ObservableCollection<CloudGenNumItem> cloudGenNumItems = new ObservableCollection<CloudGenNumItem>();



        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged so bindings to CloudGenNumItems pick up a replaced collection.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public ObservableCollection<CloudGenNumItem> CloudGenNumItems
        {
            get => cloudGenNumItems;
            // Notifies only when a different collection instance is assigned; changes inside the
            // collection are reported by ObservableCollection itself.
            set
            {
                if (cloudGenNumItems != value)
                {
                    cloudGenNumItems = value;
                    OnPropertyChanged(nameof(CloudGenNumItems));
                }
            }
        }

        public WR_CST_SoftDesign()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control, for example to CloudGenNumItems.
            DataContext = this;
        }


        bool isFirstInit = true;
        /// <summary>
        /// One-time setup: later calls return at once, so through this path the worker thread is
        /// started only once. The prompt input starts disabled.
        /// </summary>
        public void doInit(WR_CloudService wr_CloudService)
        {
            if (!isFirstInit) { return; }

            isFirstInit = false;

            this.wr_CloudService = wr_CloudService;
            runpodAPI = new RunpodAPI();
            initQueue();
            
            wr_CloudService.enablePromotInput(false);
        }


        /// <summary>
        /// Builds the polling thread once and starts it. Each pass takes one task. IN_PROGRESS or
        /// IN_QUEUE sends the task back to the tail of the queue. FAILED or TIMED_OUT ends it with
        /// an error message. COMPLETED downloads the first output image. An empty queue makes the
        /// loop sleep 500 ms, while a non-empty one is polled again with no pause.
        /// </summary>
        void initQueue()
        {
            if (taskQueueThread == null)
            {
                taskQueueThread = new Thread(() =>
                {   
                    while (taskQueueWorking)
                    {
                        if (taskQueue.Count > 0)
                        {
                            TaskQueueData cloudTaskQueueData;
                            lock (taskQueue) { cloudTaskQueueData = taskQueue.Dequeue(); }

                            // Success is tested by passing IsError a check for code 0; the else
                            // branch further down handles the unsuccessful response.
                            runpodAPI.softdesign_query(cloudTaskQueueData.task_id, wr_CloudService.cloud_service_type, (ResponseData resp) =>
                            {
                                if (!resp.IsError((ResponseData resp2) =>
                                {
                                    return resp2.GetInt("code") == 0;
                                }))
                                {
                                    string status = resp.GetString("status");
                                    // Any error entry in the response overrides the reported
                                    // status and is treated as FAILED.
                                    status = resp.IsPathExists("error") ? "FAILED" : status;

                                    if (status.Equals("IN_PROGRESS") || status.Equals("IN_QUEUE"))
                                    {//再入队列
                                        // Unfinished tasks go back to the tail, so several pending
                                        // tasks are polled in turn.
                                        lock (taskQueue) { taskQueue.Enqueue(cloudTaskQueueData); }
                                        
                                        return;
                                    }
                                    else if (status.Equals("FAILED") || status.Equals("TIMED_OUT"))
                                    {
                                        // The progress bar moves one step for each task that ends,
                                        // whether it succeeded or not.
                                        wr_CloudService.incParentSimProgressVal();
                                        string error_msg = resp.GetString("output.message");
                                        // Falls back to the top-level error text when
                                        // output.message is empty.
                                        error_msg = error_msg.Length == 0 ? resp.GetString("error") : error_msg;
                                        MessageBoxUtils.Error(error_msg);
                                        // The last task to end clears isGening, which allows a new
                                        // fresh run.
                                        Interlocked.Decrement(ref curGenNums);

                                        if (curGenNums <= 0)
                                        {
                                            wr_CloudService.isGening = false;
                                        }
                                        return;
                                    }
                                    else if (status.Equals("COMPLETED"))
                                    {
                                        wr_CloudService.incParentSimProgressVal();
                                        JArray output_images = resp.GetArray("output.images");
                                        
                                        // An empty result list ends the job here, counting it as
                                        // finished.
                                        if (output_images == null || output_images.Count == 0)
                                        {
                                            MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                                            Interlocked.Decrement(ref curGenNums);
                                            if (curGenNums <= 0)
                                            {
                                                wr_CloudService.isGening = false;
                                            }
                                            return;
                                        }

                                        // Only the first entry of the output array is used. Its
                                        // image url is downloaded into cache\images under a random
                                        // 16-character name from ComUtils.GenRandNumString, ending
                                        // in .png.
                                        JObject jobj_image = (JObject)output_images[0];
                                        string img_url = jobj_image["image"].ToString();
                                        string img_filename = jobj_image["filename"].ToString();
                                        string save_dir = SysUtils.GetAppRootPath() + "cache\\images";
                                        FileUtils.CreateDirectory(save_dir);
                                        save_dir += "\\" + ComUtils.GenRandNumString(16) + ".png";
                                        doDownImage(cloudTaskQueueData, img_url, save_dir);

                                        return;
                                    }
                                }
                                else//如果出问题，重新加入队列,默认尝试3次
                                {
                                    // A failed query is retried while requeue_count is under
                                    // redownCount: counts 0, 1 and 2 pass and become 1, 2 and 3,
                                    // so the fourth failure ends the task.
                                    if (cloudTaskQueueData.requeue_count < redownCount)
                                    {
                                        cloudTaskQueueData.requeue_count++;

                                        // Moves the simulated progress back by an amount tied to
                                        // the time since the task's last start. With
                                        // sim_progress_step_cur 0.5 and 10 s elapsed, des_value is
                                        // 5 and the progress drops by 0.01.
                                        double elapsed_time = (DateTime.Now - cloudTaskQueueData.taskStartTime).TotalSeconds;
                                        double des_value = wr_CloudService.windowRender.sim_progress_step_cur * elapsed_time;

                                        wr_CloudService.windowRender.sim_progress_sim_cur -= des_value * 0.002;


                                        // Restarting the clock keeps the next pullback limited to
                                        // the time since this retry.
                                        cloudTaskQueueData.taskStartTime = DateTime.Now;
                                        lock (taskQueue) { taskQueue.Enqueue(cloudTaskQueueData); }

                                        MessageBoxUtils.Error("出错，已重新加入队列...");
                                        
                                    }
                                    else
                                    {
                                        // After the retries run out the job counts as ended, and
                                        // the last one ends the generating state.
                                        Interlocked.Decrement(ref curGenNums);
                                        if (curGenNums <= 0)
                                        {
                                            wr_CloudService.isGening = false;
                                        }
                                        wr_CloudService.incParentSimProgressVal();
                                    }

                                    return;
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

            taskQueueThread.Start();
        }


        /// <summary>
        /// Downloads one result image to file_path. On success the UI-thread block shows it as the
        /// preview, saves it through the render window, counts the task as ended and adds the file
        /// to CloudGenImages. On failure the method calls itself again until redown_count reaches
        /// redownCount.
        /// </summary>
        void doDownImage(TaskQueueData cloudTaskQueueData, string img_url, string file_path)
        {
            runpodAPI.downloadImg(img_url, file_path, (ResponseData resp2) =>
            {

                if (!resp2.IsError())
                {
                    SysUtils.RunOnMain(() =>
                    {
                        wr_CloudService.windowRender.SetPreviewImageFromPath(file_path);
                        wr_CloudService.windowRender.doSaveImage(false, null, false);
                        Interlocked.Decrement(ref curGenNums);
                        // The boot_bg2 placeholder put there by doGen is dropped only when it is
                        // the sole entry, so the first result replaces it and later results are
                        // appended.
                        if (wr_CloudService.windowRender.CloudGenImages.Count == 1 && wr_CloudService.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                        {
                            wr_CloudService.windowRender.CloudGenImages.Clear();
                        }
                        wr_CloudService.windowRender.CloudGenImages.Add(file_path);
                        if (curGenNums <= 0)
                        {
                            wr_CloudService.isGening = false;
                        }
                    });


                }
                else//重新下载图
                {
                    // Retries reuse the same file path; counts 0, 1 and 2 allow a retry, giving at
                    // most four download attempts.
                    if (cloudTaskQueueData.redown_count < redownCount)
                    {
                        cloudTaskQueueData.redown_count++;
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(cloudTaskQueueData, img_url, file_path);

                    }
                    else
                    {
                        //已尝试下载3次
                        Interlocked.Decrement(ref curGenNums);
                        if (curGenNums <= 0)
                        {
                            wr_CloudService.isGening = false;
                        }

                        // The run button shows whether other tasks of the run are still pending.
                        wr_CloudService.windowRender.update_Btn_Run_Status(curGenNums > 0);
                    }

                    return;
                }


            });
        }


        /// <summary>
        /// Stops the polling loop; the worker ends once it next checks taskQueueWorking between
        /// passes.
        /// </summary>
        public void Dispose()
        {
            taskQueueWorking = false;
        }



        /// <summary>
        /// Toggles one mask tool icon. The icon's Tag names both the tool and its bitmap, and
        /// "_selected" is appended for the highlighted look. Clicking a different tool resets all
        /// icons and states first, while clicking the same one flips its state. close_rect is
        /// handled on button up instead.
        /// </summary>
        private void Img_Tools_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Image im = (Image)sender;
            string tag = im.Tag.ToString();

            string flag = tag;

            if (tag.Equals("close_rect")) { return; }

            if (last_image_tool_tag.Length == 0) { resetImageToolStatus(); }
            else if (!last_image_tool_tag.Equals(tag)) { resetImageToolStatus(); }

            last_image_tool_tag = tag;


            if (image_tool_status.ContainsKey(tag) && image_tool_status[tag])
            {
                image_tool_status[tag] = false;
            }
            else
            {
                image_tool_status[tag] = true;
                flag += "_selected";
            }

            // The taosuo and kuangxuan tools need a base image; without one the drawing canvas is
            // hidden and the icon is left as it was. When selected they show the canvas with
            // OperationMethod.Random or OperationMethod.Rect respectively, and when deselected
            // they hide it.
            if (tag.Equals("taosuo") || tag.Equals("kuangxuan"))
            {
                if (!File.Exists(original_image))
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectImageFirst"));
                    CCC_Canvas.Visibility = Visibility.Collapsed;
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

            im.Source = ThemeUtils.getBitmapImage(flag);


        }

        /// <summary>
        /// On release close_rect clears the drawn mask and restores its normal icon.
        /// </summary>
        private void Img_Tools_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Image im = (Image)sender;
            string tag = im.Tag.ToString();
            if (tag.Equals("close_rect"))
            {
                im.Source = ThemeUtils.getBitmapImage(tag);
                CCC_Canvas.ResetCanvas();
            }
        }

        /// <summary>
        /// Restores every image under B_ImageTools to the bitmap named by its Tag and marks every
        /// known tool unselected. The keys are copied to an array first so the dictionary can be
        /// written during the loop. If no child images are found, the states are left unchanged.
        /// </summary>
        void resetImageToolStatus()
        {
            List<Image> childControls = ElementController.FindChildControls<Image>(B_ImageTools);
            if (childControls != null && childControls.Count > 0)
            {
                foreach (Image im in childControls)
                {
                    string tag = im.Tag.ToString();
                    im.Source = ThemeUtils.getBitmapImage(tag);
                }

                foreach (string key in image_tool_status.Keys.ToArray())
                {
                    image_tool_status[key] = false;
                }
            }

        }

        /// <summary>
        /// Picking a file replaces the base image and refreshes its preview and mask canvas;
        /// cancelling leaves everything as it was.
        /// </summary>
        private void Img_UploadConstraintPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((bool IsOK, string img_path) =>
            {
                if (IsOK)
                {
                    this.original_image = img_path;
                    showUploadPreview();

                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Picking a file replaces the reference image and refreshes its preview; cancelling
        /// changes nothing.
        /// </summary>
        private void Img_UploadRefImgPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((bool IsOK, string img_path) =>
            {
                if (IsOK)
                {
                    this.ref_image = img_path;
                    showRefImgPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Whether the reference image is part of the request; doGen reads this field rather than
        /// the toggle.
        /// </summary>
        bool isRefEnable = true;

        /// <summary>
        /// isHide hides the reference upload area in every case. Otherwise the area is shown only
        /// when the reference toggle is checked and is left unchanged when it is not.
        /// </summary>
        public void hideRefPreview(bool isHide)
        {
            if (isHide)
            {
                G_UploadRefImage.Visibility = Visibility.Collapsed;
                return;
            }

            if (TOB_EnableRefImage.IsChecked.Value)
            {
                G_UploadRefImage.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Adapts the panel to the chosen example type. All optional parts are hidden and the
        /// reference image is disabled first, and then each known type turns parts back on.
        /// SelectedNSoftDesign disables the prompt input and SoftDecorChange enables it, while
        /// other types leave it unchanged.
        /// </summary>
        public void OnCloudExampleItem_MouseDownEvent()
        {
            hideRefPreview(true);
            G_Layout_RefImage.Visibility = Visibility.Collapsed;
            G_Layout_ModGround.Visibility = Visibility.Collapsed;
            G_UploadRefImage.Visibility = Visibility.Collapsed;
            isRefEnable = false;


            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.SelectedNSoftDesign))
            {
                G_Layout_ModGround.Visibility = Visibility.Visible;
                G_UploadRefImage.Visibility = Visibility.Visible;
                isRefEnable = true;
                wr_CloudService.enablePromotInput(!isRefEnable);
            }
            else if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.CollageRender))
            {
                // If the toggle was checked, unchecking it raises TOB_EnableRefImage_Unchecked,
                // which enables the prompt input; the call two lines below then disables it again.
                TOB_EnableRefImage.IsChecked = false;
                isRefEnable = false;
                wr_CloudService.enablePromotInput(false);
            }
            else if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.SoftDecorChange))
            {
                G_Layout_RefImage.Visibility = Visibility.Visible;
                isRefEnable = false;
                wr_CloudService.enablePromotInput(!isRefEnable);
            }
        }

        /// <summary>
        /// Reads the slider as a whole count and updates the cost shown on the generate button.
        /// Formatting with F0 rounds, so 2.6 gives "3" and genNums becomes 3. Returns early until
        /// doInit has supplied the service.
        /// </summary>
        private void S_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (wr_CloudService == null) { return; }
            Slider s = (Slider)sender;
            string name = s.Name;

            genNums = int.Parse(s.Value.ToString("F0"));

            // APICost.RunpodComfyAPI holds the per-image cost as text. For example, a cost of 10
            // with 3 images shows 30.
            double cost = int.Parse(APICost.RunpodComfyAPI) * genNums;

            if (wr_CloudService.windowRender != null)
                wr_CloudService.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText((int)cost));

        }

        /// <summary>
        /// The reference image and the prompt input are exclusive: enabling one disables the other.
        /// </summary>
        private void TOB_EnableRefImage_Checked(object sender, RoutedEventArgs e)
        {
            isRefEnable = true;
            G_UploadRefImage.Visibility = Visibility.Visible;
            wr_CloudService.enablePromotInput(false);
        }

        private void TOB_EnableRefImage_Unchecked(object sender, RoutedEventArgs e)
        {
            isRefEnable = false;
            G_UploadRefImage.Visibility = Visibility.Collapsed;
            wr_CloudService.enablePromotInput(true);
        }

        private void Btn_Select_Original_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((bool IsOK, string img_path) =>
            {
                if (IsOK)
                {
                    this.original_image = img_path;
                    showUploadPreview();

                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Clears the mask, waits 200 ms on a pool thread, and then hands the preview image to the
        /// canvas back on the UI thread.
        /// </summary>
        void updateMaskCanvas()
        {
            CCC_Canvas.ResetCanvas();
            Task.Run(() =>
            {
                Thread.Sleep(200);

                SysUtils.RunOnMain(() =>
                {
                    CCC_Canvas.SetBaseImage(Img_UploadConstraintPreview);
                });
            });
        }

        private void Btn_Select_RefImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((bool IsOK, string img_path) =>
            {
                if (IsOK)
                {
                    this.ref_image = img_path;
                    showRefImgPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// The reference file is taken as soon as a drag carrying files enters the area, not on
        /// drop; only the first path is used and its type is not checked.
        /// </summary>
        private void G_UploadRefImage_DragEnter(object sender, DragEventArgs e)
        {
            // 判断拖放数据是否可用
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                this.ref_image = files[0];
                showRefImgPreview();
            }
        }

        /// <summary>
        /// Same as the reference drag handler, but it sets the base image and so also resets the
        /// mask canvas.
        /// </summary>
        private void G_UploadConstraintImage_DragEnter(object sender, DragEventArgs e)
        {
            // 判断拖放数据是否可用
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                this.original_image = files[0];
                showUploadPreview();
            }
        }



        /// <summary>
        /// Builds the count choices and shows previews for any image paths that already exist.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            initGenNums();

            showUploadPreview();
            showRefImgPreview();

        }


        /// <summary>
        /// Creates choices 1 to 4 and checks the first, which matches the default genNums of 1.
        /// </summary>
        void initGenNums()
        {
            CloudGenNumItems.Clear();
            for (int i = 1; i <= 4; i++)
            {
                CloudGenNumItem cloudGenNumItem = new CloudGenNumItem();
                cloudGenNumItem.Num = i;
                cloudGenNumItem.Title = i.ToString();
                CloudGenNumItems.Add(cloudGenNumItem);
            }

            CloudGenNumItems[0].setChecked(CloudGenNumItems, true);
        }

        /// <summary>
        /// Selects the clicked count choice through its DataContext and recomputes the displayed
        /// cost the same way as S_ValueChanged.
        /// </summary>
        private void B_GenSums_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border B = (Border)sender;
            CloudGenNumItem cpi = (CloudGenNumItem)(B.DataContext);
            cpi.setChecked(CloudGenNumItems, true);
            genNums = cpi.Num;

            double cost = int.Parse(APICost.RunpodComfyAPI) * genNums;

            if (wr_CloudService.windowRender != null)
                wr_CloudService.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText((int)cost));
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Only sets the drag effect: Copy for file lists and None otherwise.
        /// </summary>
        private void G_UploadConstraintImage_Drop(object sender, DragEventArgs e)
        {
            // 拖放数据为文件列表时
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy; // 设置拖放效果
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// For the TiKuai example the prompt input is disabled whenever the constraint type
        /// changes.
        /// </summary>
        private void CB_ConstraintType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            CloudConstraintTypeItem ccti = (CloudConstraintTypeItem)(cb.SelectedItem);

            if (wr_CloudService.curCloudExampleItem.Name.Equals(CloudExampleMaps.TiKuai))
            {
                wr_CloudService.enablePromotInput(false);
            }
            



        }

        /// <summary>
        /// Maps a combo box name to its arrow icon. Only CB_CloudTypes has one, so other names
        /// yield null and the callers skip the update.
        /// </summary>
        Image getCBArrowImageElement(string cbName)
        {
            Image elem = null;
            if (cbName.Equals(wr_CloudService.CB_CloudTypes.Name))
            {
                elem = wr_CloudService.Img_CloudTypesArrow;
            }

            return elem;

        }

        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            string name = ((ComboBox)sender).Name;
            Image elem = getCBArrowImageElement(name);
            if (elem != null)
            {
                elem.Source = ModuleUtils.GetArrowImageDownUp(true);
            }
        }

        private void G_UploadRefImage_Drop(object sender, DragEventArgs e)
        {
            // 拖放数据为文件列表时
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy; // 设置拖放效果
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void TOB_EnableModGround_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void TOB_EnableModGround_Unchecked(object sender, RoutedEventArgs e)
        {

        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            string name = ((ComboBox)sender).Name;
            Image elem = getCBArrowImageElement(name);
            if (elem != null)
            {
                elem.Source = ModuleUtils.GetArrowImageDownUp(false);
            }
        }
        

        /// <summary>
        /// Starts a run and returns true once the requests are sent, not when results arrive; false
        /// means a check failed. action is stored as the service's genCallback.
        /// </summary>
        public bool doGen(Action action = null)
        {

            // Only a fresh run resets the pending counter and fills the gallery with the boot_bg2
            // placeholder; during a run both are left as they are.
            if (!wr_CloudService.isGening)
            {
                curGenNums = genNums;
                wr_CloudService.windowRender.CloudGenImages.Clear();
                wr_CloudService.windowRender.CloudGenImages.Add(ThemeUtils.getBitmapPath("boot_bg2"));
            }

            wr_CloudService.windowRender.sim_progress_step = genNums ;
            // wasGening keeps the flag's earlier value so each check below can restore it.
            bool wasGening = wr_CloudService.isGening;
            wr_CloudService.isGening = true;
            wr_CloudService.genCallback = action;


            Dictionary<string, object> post_data = new Dictionary<string, object>();
            Dictionary<string, object> files_objs = new Dictionary<string, object>();
            post_data["example_type"] = wr_CloudService.curCloudExampleItem.Name;

            // The validations below put isGening back to its earlier value before returning.
            if (!File.Exists(original_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectOriginalImage"));
                wr_CloudService.isGening = wasGening;
                return false;
            }

            string post_data_dir = SysUtils.GetAppRootPath() + "cache";

            FileUtils.CreateDirectory(post_data_dir);

            // All temporary inputs go to fixed file names in the cache folder, so each call
            // overwrites the files from the previous call.
            string ext = ".jpg";

            bool isRefImageEnable = isRefEnable;
            bool isModGroundEnable = TOB_EnableModGround.IsChecked.Value;

            post_data["enable_ref_image"] = isRefImageEnable ? "1" : "0";
            post_data["enable_mod_ground"] = isModGroundEnable ? "1" : "0";

            post_data["async"] = "true";

            if (isRefImageEnable)
            {
                if (!File.Exists(ref_image))
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectRefImage"));
                    wr_CloudService.isGening = wasGening;
                    return false;
                }
                // Resized copies are uploaded instead of the user's files; their paths go into
                // files_objs under the keys the request uses.
                string temp_cst_softdesign_ref_img = post_data_dir + "\\temp_cst_softdesign_ref_img" + ext;
                ImageUtils.ResizeImageByMaxLenAndSave(ref_image, 1204, temp_cst_softdesign_ref_img);
                files_objs["ref_image"] = temp_cst_softdesign_ref_img;
            }


            string temp_cst_softdesign_original_img = post_data_dir + "\\temp_cst_softdesign_original_img" + ext;
            ImageUtils.ResizeImageByMaxLenAndSave(original_image, 1024, temp_cst_softdesign_original_img);
            files_objs["original_img"] = temp_cst_softdesign_original_img;

            // A null result means no mask has been drawn, and the run stops here.
            BitmapImage maskImageOri = CCC_Canvas.GetMaskImageRTB();
            if (maskImageOri == null) {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_DrawMaskFirst"));
                wr_CloudService.isGening = wasGening;
                return false;
            }

            string temp_cst_softdesign_mask_img = post_data_dir + "\\temp_cst_softdesign_mask_img" + ext;

            ImageUtils.ResizeImageByMaxLenAndSave(maskImageOri, 1024, temp_cst_softdesign_mask_img);
            files_objs["mask_image"] = temp_cst_softdesign_mask_img;

            // The file map goes in under the _FILE_ key alongside the plain fields.
            post_data["_FILE_"] = files_objs;

            post_data["prompt"] = wr_CloudService.windowRender.TB_PosText;

            post_data["cloud_service_type"] = wr_CloudService.cloud_service_type;

            // Flattens post_data into JSON for renderConfig. Every value becomes a string, and a
            // nested dictionary becomes a nested object one level deep. For example,
            // enable_ref_image stays "1", and _FILE_ becomes an object that maps original_img,
            // mask_image and, when enabled, ref_image to their cache paths.
            JObject task_jsonData = new JObject();

            foreach (var kvp in post_data)
            {
                if (kvp.Value is Dictionary<string, object> nestedDict)
                {
                    // 如果值是嵌套字典，递归处理
                    var nestedJson = new JObject();
                    foreach (var nestedKvp in nestedDict)
                    {
                        nestedJson[nestedKvp.Key] = nestedKvp.Value.ToString();
                    }
                    task_jsonData[kvp.Key] = nestedJson;
                }
                else
                {
                    task_jsonData[kvp.Key] = kvp.Value.ToString();
                }
            }

            renderConfig = "";

            renderConfig = task_jsonData.ToString();

            wr_CloudService.windowRender.update_Btn_Run_Status(true);

            // The simulated progress gets one stage, keyed 0, sized to the number of images.
            Dictionary<int, object> gen_steps = new Dictionary<int, object>{ {0, genNums } };

            wr_CloudService.windowRender.startSimGening(gen_steps);
            wr_CloudService.startSimProgress();


            // Each image is a separate request with the same post_data. Each accepted request
            // queues its task id (msg.id) for the poll thread, along with the start time that the
            // retry pullback uses. A rejected request advances the progress, clears isGening and
            // shows the server's msg.
            for (int i = 0; i < genNums; i++)
            {
                runpodAPI.softdesign(post_data, (ResponseData resp) =>
                {
                    if (!resp.IsError((ResponseData resp2) =>
                    {
                        return resp2.GetInt("code") == 0;
                    }))
                    {
                        string task_id = resp.GetString("msg.id");

                        TaskQueueData cloudTaskQueueData = new TaskQueueData();
                        cloudTaskQueueData.task_id = task_id;
                        cloudTaskQueueData.taskStartTime = DateTime.Now;

                        lock (taskQueue) { taskQueue.Enqueue(cloudTaskQueueData); }
                    }
                    else
                    {
                        wr_CloudService.incParentSimProgressVal();
                        wr_CloudService.isGening = false;
                        MessageBoxUtils.Error(resp.GetString("msg"));
                    }
                });
            }

            return true;


        }

        /// <summary>
        /// With isShow false the reference path is cleared and the picker is shown again. Otherwise
        /// the preview appears only when the path points to an existing file, and nothing changes
        /// when it does not.
        /// </summary>
        void showRefImgPreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_RefImage.Visibility = Visibility.Visible;
                this.Img_UploadRefImgPreview.Visibility = Visibility.Collapsed;
                this.Img_ClearUploadPreview_Ref.Visibility = Visibility.Collapsed;
                this.ref_image = "";
                return;
            }

            if (File.Exists(this.ref_image))
            {
                G_Select_RefImage.Visibility = Visibility.Collapsed;
                this.Img_UploadRefImgPreview.Visibility = Visibility.Visible;
                this.Img_ClearUploadPreview_Ref.Visibility = Visibility.Visible;

                this.Img_UploadRefImgPreview.Source = ImageUtils.getImageSource(this.ref_image);
            }
        }


        /// <summary>
        /// Same pattern as showRefImgPreview, applied to the base image; it also resets the mask
        /// canvas and sets the before image of the compare view. The null-conditional calls let
        /// this run from UserControl_Loaded before doInit.
        /// </summary>
        void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                G_Select_Original_Image.Visibility = Visibility.Visible;
                this.Img_UploadConstraintPreview.Visibility = Visibility.Collapsed;
                this.Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                this.original_image = "";
                return;
            }

            if (File.Exists(this.original_image))
            {
                CCC_Canvas.ResetCanvas();
                CCC_Canvas.SetBaseImage(Img_UploadConstraintPreview);
                
                G_Select_Original_Image.Visibility = Visibility.Collapsed;
                this.Img_UploadConstraintPreview.Visibility = Visibility.Visible;
                this.Img_ClearUploadPreview.Visibility = Visibility.Visible;

                this.Img_UploadConstraintPreview.Source = ImageUtils.getImageSource(this.original_image);

                wr_CloudService?.windowRender?.SetCompareBeforeImageFromPath(this.original_image);

            }
        }

        /// <summary>
        /// Pastes an image and assigns it by the Border's Tag: Constraint sets the base image and
        /// RefImage sets the reference image. Any other tag, or a paste that yields no existing
        /// file, does nothing.
        /// </summary>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            Border b = (Border)sender;
            string tempFile = SysUtils.PasteImage();
            string tag = b.Tag.ToString();
            if (tempFile != null && File.Exists(tempFile))
            {
                if (tag.Equals("Constraint"))
                {
                    this.original_image = tempFile;
                    showUploadPreview();
                }
                else if (tag.Equals("RefImage"))
                {
                    this.ref_image = tempFile;
                    showRefImgPreview();
                }
            }
        }

        /// <summary>
        /// Marks the right click as handled and reuses the left-click paste logic.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        /// <summary>
        /// Clearing empties the base image path and shows the picker again; the reference handler
        /// below does the same for its image.
        /// </summary>
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }

        private void Img_ClearUploadPreview_Ref_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showRefImgPreview(false);
        }
    }
}
