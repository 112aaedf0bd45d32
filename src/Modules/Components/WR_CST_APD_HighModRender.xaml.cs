/*
 * Turns a building-model screenshot into a rendered image through one of two cloud engines, and
 * hosts the image picker and engine switch for that job. doInit must run once before doGen,
 * because it binds the parent cloud service and creates both API clients. The user supplies the
 * input image by file dialog, drag, or paste, which sets constraint_image. The engine ComboBox
 * sets renderModeValue, which picks both the credit figure on the generate button and the request
 * branch. doGen copies the image into the cache, builds the request, then polls the chosen engine
 * and downloads the PNG into the render window's gallery; each success and failure path sets the
 * shared isGening flag back to false.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_CST_APD_HighModRender - 建筑规划设计-高模渲染处理器
    /// 图生图（重绘）：可选渲染引擎与模型渲染一致（框架图-结构优先 / 蒙皮效果图-效果优先）
    /// </summary>
    public partial class WR_CST_APD_HighModRender : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        // 渲染引擎：与 CB_RenderEngine Tag 一致
        private const string RenderModeInteriorPro = "interior_pro";
        private const string RenderModeInterior20 = "interior2.0";
        /// <summary>
        /// Sent as the whole prompt in interior_pro mode when the user gives no usable custom
        /// prompt.
        /// </summary>
        private const string DefaultProPrompt = "把这张建筑模型截图转化为高质量写实鸟瞰图建筑渲染图，真实光影与曝光；保持原图的相机视角、鸟瞰高度与构图不变，保持体块比例与立面开窗逻辑不变，不要新增建筑构件，不要改变立面分割；材质真实克制，细节丰富但不过度，环境与天空合理，画面干净高级。";
        /// <summary>
        /// The trailing space keeps an appended custom prompt apart from the last sentence, e.g.
        /// "...clean composition. red brick".
        /// </summary>
        private const string Default20Prompt = "Turn this building model screenshot into a high-quality, realistic aerial-view architectural render with bright, natural lighting. Preserve the original camera angle, aerial height, composition, massing, proportions, facade layout and window openings. Do not add new architectural elements. Keep materials realistic and restrained, add believable details, clean composition. ";

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising when no binding has subscribed yet.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 提示词占位符文案：若等于此文案则提交时不拼入提示词
        private string PromptPlaceholder => LanguageManager.GetString("Cloud_ArchPromptHint");


        private Thread taskQueueThread;
        private Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        private bool taskQueueWorking = true;

        private bool isFirstInit = true;
        private WR_CloudService_Arch wr_CloudService_Arch;
        private WR_CST_ArchPlanDesign wr_CST_ArchPlanDesign;

        /// <summary>
        /// Path of the user-chosen input image; empty means none, and doGen refuses to run unless
        /// the file exists on disk.
        /// </summary>
        private string constraint_image = "";
        private string ref_image = "";
        private bool enablePrompt = false;
        // 当前渲染引擎：框架图(interior_pro) | 蒙皮效果图(interior2.0)
        private string renderModeValue = RenderModeInterior20;
        /// <summary>
        /// Receives the JSON text of the request parameters in doGen; the API calls themselves take
        /// the dictionary.
        /// </summary>
        private string renderConfig;
        //批量生图的数量
        private int genNums = 1;
        private int curGenNums = 1;
        /// <summary>
        /// Both clients stay null until doInit runs, so doGen needs doInit first.
        /// </summary>
        private NanoBananaProAPI nanoBananaProAPI;
        private Arch3DDetailsAPI arch3DDetailsAPI;


        private int redownCount = 3;

        public WR_CST_APD_HighModRender()
        {
            // DataContext is set to the control itself so XAML bindings resolve against its own
            // properties.
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public void doInit(WR_CST_ArchPlanDesign wr_CST_ArchPlanDesign)
        {
            // Only the first call binds anything; later calls, even with a different parent,
            // return without changes.
            if (!isFirstInit)
                return;
            isFirstInit = false;
            this.wr_CST_ArchPlanDesign = wr_CST_ArchPlanDesign;
            // The parent's cloud service object is shared state here: example item, generation
            // flag, and render window all come from it.
            wr_CloudService_Arch = wr_CST_ArchPlanDesign.wr_CloudService_Arch;

            nanoBananaProAPI = new NanoBananaProAPI("/predictions", null);
            arch3DDetailsAPI = new Arch3DDetailsAPI();

            // Refreshes the badge and credit figure now, since Loaded may already have run while
            // the service was still null.
            UpdateUploadBadge();
            updateScoreTips();

        }

        private void UpdateUploadBadge()
        {
            // The named XAML elements may not exist yet, so the method quits instead of throwing.
            if (B_UploadBadge == null || TB_UploadBadgeText == null)
                return;
            var title = wr_CloudService_Arch?.curCloudExampleItem?.Title;
            // With no example item or a blank title, the badge falls back to the literal upload
            // caption.
            if (string.IsNullOrWhiteSpace(title))
                title = "上传图片";
            TB_UploadBadgeText.Text = title;
            B_UploadBadge.Visibility = System.Windows.Visibility.Visible;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            chkEnablePrompt();
            updateScoreTips();
            UpdateUploadBadge();
            showUploadPreview();
        }

        /// <summary>
        /// 按当前引擎更新生成按钮积分
        /// </summary>
        private void updateScoreTips()
        {
            // Before doInit the service is null, so this quietly does nothing and Loaded can call
            // it safely.
            if (wr_CloudService_Arch?.windowRender == null)
                return;
            // interior_pro shows 18 credits; every other tag, including interior2.0, shows 10.
            var score = renderModeValue == RenderModeInteriorPro ? 18 : 10;
            wr_CloudService_Arch.windowRender.updateCloudGenBtnTips(WindowRender.GetGenerateButtonText(score));
        }

        /// <summary>
        /// 检查是否可输入提示词
        /// </summary>
        private void chkEnablePrompt()
        {
            // The prompt box always starts disabled on load, whatever the toggle state is.
            EnablePrompt(false);
        }

        public void Dispose()
        {
            taskQueueWorking = false;
        }

        /// <summary>
        /// 切换 示例 执行了此方法
        /// </summary>
        public void OnCloudExampleItem_MouseDownEvent()
        {
            // Switching example turns the shared prompt input off, then refreshes badge and
            // credits for the new item.
            wr_CloudService_Arch.enablePromotInput(false);
            UpdateUploadBadge();
            updateScoreTips();
        }

        /// <summary>
        /// 按钮-选择图片
        /// </summary>
        private void Btn_Select_Constraint_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                // A cancelled dialog leaves the current image and preview untouched.
                if (IsOK)
                {
                    constraint_image = img_path;
                    // The preview only changes if the chosen file exists, as showUploadPreview
                    // checks.
                    showUploadPreview();

                    Task.Run(() =>
                    {
                        Thread.Sleep(100);
                        SysUtils.RunOnMain(() =>
                        {
                            var w = Img_UploadConstraintPreview.ActualWidth;
                            var h = Img_UploadConstraintPreview.ActualHeight;
                        });
                    });
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// 点击预览图
        /// </summary>
        private void Img_UploadConstraintPreview_MouseDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((IsOK, img_path) =>
            {
                if (IsOK)
                {
                    // Clicking the preview opens the same picker, so it replaces the image rather
                    // than enlarging it.
                    constraint_image = img_path;
                    showUploadPreview();
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// 拖拽
        /// </summary>
        private void G_UploadConstraintImage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops count; of several files dropped, the first path becomes the input
            // image.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] LoadFile = (string[])e.Data.GetData(DataFormats.FileDrop);
                constraint_image = LoadFile[0];
                showUploadPreview();
            }
        }


        /// <summary>
        ///云端 - 执行的生成方法
        /// </summary>
        public bool doGen(Action action = null)
        {

            // Both counts are reset to one, so each call asks for exactly one image.
            genNums = 1;
            curGenNums = 1;

            Dictionary<string, object> postApiParams = new Dictionary<string, object>();


            Dictionary<string, object> _FILE_ = new Dictionary<string, object>();
            // The Pub example is refused before any shared state changes; curCloudExampleItem must
            // be non-null here.
            if (wr_CloudService_Arch.curCloudExampleItem.Name.Equals(CloudExampleMaps.Pub))
            {
                MessageBoxUtils.Info(LanguageManager.GetString("Cloud_StyleComingSoon"));
                return false;
            }
            postApiParams["example_type"] = wr_CloudService_Arch.curCloudExampleItem.Name;

            // This check runs after the example check, so a missing image is reported only for a
            // supported example.
            if (!File.Exists(constraint_image))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"));
                return false;
            }
            // While a generation is already running, the gallery and layout are left alone so the
            // new result is appended to the earlier ones.
            if (!wr_CloudService_Arch.isGening)
            {
                //清空生图队列
                wr_CloudService_Arch.windowRender.CloudGenImages.Clear();
                //切换默认的图像预览样式
                wr_CloudService_Arch.windowRender.switchImgPreviewLayout("default");
            }
            wr_CloudService_Arch.windowRender.sim_progress_step = genNums;
            wr_CloudService_Arch.isGening = true;
            // The callback is only stored on the shared service; nothing in this control invokes
            // it.
            wr_CloudService_Arch.genCallback = action;

            // 用于生图的缓存文件，保证文件命名规则
            var ext = ".jpg";
            string tmpPath = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(tmpPath);
            // The name is fixed, so every run overwrites the same cache file, and it always ends
            // in .jpg whatever the input format.
            string constraint_image_path = tmpPath + "\\temp_arch_highmodrender_constraint_img" + ext;

            // The upload uses this resized cached copy, made with the limit 1204, not the user's
            // original file.
            ImageUtils.ResizeImageByMaxLenAndSave(constraint_image, 1204, constraint_image_path);
            _FILE_["input_image"] = constraint_image_path;

            postApiParams["async"] = "true";
            postApiParams["_FILE_"] = _FILE_;

            bool isHighModelRenderingPromptsEnabled = TOB_EnablePrompt?.IsChecked == true;
            // The service receives the toggle as the string "1" or "0", not as a boolean.
            postApiParams["enable_prompt"] = isHighModelRenderingPromptsEnabled ? "1" : "0";
            postApiParams["cloud_service_type"] = wr_CloudService_Arch.cloud_service_type;

            // Since ?? binds tighter than ?:, a disabled toggle yields "", while an enabled one
            // yields the trimmed box text, or "" when the box text is null.
            var customPositivePrompt = isHighModelRenderingPromptsEnabled ? wr_CloudService_Arch.windowRender.TB_PosText.Text?.Trim() ?? "" : "";
            var prompt = customPositivePrompt;
            // An untouched box still holds the placeholder, so it counts as no prompt; e.g. a
            // toggle left on with unchanged text sends only the default prompt.
            if (prompt.Equals(PromptPlaceholder))
                prompt = "";

            bool isRenderModeInteriorPro = renderModeValue == RenderModeInteriorPro;
            // Each branch adds its own keys: interior_pro sends resolution 1K, and every other
            // mode sends mode flux_2.0.
            if (isRenderModeInteriorPro)
            {
                postApiParams["resolution"] = "1K";
                // A custom prompt follows the same Chinese base text as DefaultProPrompt plus one
                // space, e.g. base + " red brick".
                postApiParams["prompt"] = string.IsNullOrEmpty(prompt) 
                    ? DefaultProPrompt 
                    : "把这张建筑模型截图转化为高质量写实鸟瞰图建筑渲染图，真实光影与曝光；保持原图的相机视角、鸟瞰高度与构图不变，保持体块比例与立面开窗逻辑不变，不要新增建筑构件，不要改变立面分割；材质真实克制，细节丰富但不过度，环境与天空合理，画面干净高级。 " + prompt;
            }
            else
            {
                postApiParams["mode"] = "flux_2.0";
                postApiParams["prompt"] = string.IsNullOrEmpty(prompt) 
                    ? Default20Prompt
                    : Default20Prompt + prompt;
            }

            // 创建一个 JSON 对象
            JObject jsonObject = new JObject();

            // 遍历 postApiParams 字典，将键值对填充到 JSON 对象中
            foreach (var entry in postApiParams)
            {
                // Only one level of nesting is flattened, and every value becomes a string via
                // ToString, so a null value at either level throws NullReferenceException.
                if (entry.Value is Dictionary<string, object> nestedDictionary)
                {
                    // 如果值是字典，则将其转换为 JObject
                    JObject nestedObject = new JObject();
                    foreach (var nestedEntry in nestedDictionary)
                    {
                        nestedObject[nestedEntry.Key] = nestedEntry.Value.ToString();
                    }

                    jsonObject[entry.Key] = nestedObject;
                }
                else
                {
                    // 否则，直接将键值对添加到 JSON 对象中
                    jsonObject[entry.Key] = entry.Value.ToString();
                }
            }

            // 把json数据转换成字符串
            renderConfig = "";
            // The assignment replaces the text of any previous run.
            renderConfig = jsonObject.ToString();

            // The run button, simulated progress, and progress bar start before the request is
            // sent, so each exit path below has to advance progress and clear isGening.
            wr_CloudService_Arch.windowRender.update_Btn_Run_Status(true);

            // Key 0 carries the image count, which is 1 here.
            Dictionary<int, object> jobj = new Dictionary<int, object> { { 0, genNums } };
            wr_CloudService_Arch.windowRender.startSimGening(jobj);
            wr_CloudService_Arch.startSimProgress();

            if (isRenderModeInteriorPro)
            {
                // The query counter is reset before each submit so polling for this task starts
                // from zero.
                nanoBananaProAPI.resetQueryCount();
                nanoBananaProAPI.predictions(postApiParams, (resp) =>
                {
                    // The predicate checks that the code field equals 0; when IsError reports
                    // false, msg.id holds the task id to poll.
                    if (!resp.IsError((resp2) => resp2.GetInt("code") == 0))
                    {
                        string taskId = resp.GetString("msg.id");
                        QueryNanoTask(taskId);
                    }
                    else
                    {
                        // Progress moves once on failure, matching the single step set through
                        // sim_progress_step, so the bar does not stall.
                        wr_CloudService_Arch.incParentSimProgressVal();
                        wr_CloudService_Arch.isGening = false;
                        MessageBoxUtils.Error(resp.GetString("msg"));
                        return;
                    }
                });
            }
            else
            {
                arch3DDetailsAPI.ResetQueryCount();
                arch3DDetailsAPI.Predictions(postApiParams, (resp) =>
                {
                    if (!resp.IsError((resp2) => resp2.GetInt("code") == 0))
                    {
                        string taskId = resp.GetString("msg.id");
                        // The 2.0 engine is queried once through its client's Query callback
                        // instead of the 3-second loop used for Nano.
                        arch3DDetailsAPI.Query(taskId, (queryResp) =>
                        {
                            if (!queryResp.IsError((resp2) => resp2.GetInt("code") == 0))
                            {
                                string resultUrl = queryResp.GetString("msg.output");
                                // An empty output URL counts as failure, and the message shown
                                // says the credits were refunded.
                                if (string.IsNullOrEmpty(resultUrl))
                                {
                                    wr_CloudService_Arch.incParentSimProgressVal();
                                    wr_CloudService_Arch.isGening = false;
                                    MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                                    return;
                                }

                                // Progress advances before the download starts, so a failed
                                // download does not move it a second time.
                                wr_CloudService_Arch.incParentSimProgressVal();
                                string file_path = SysUtils.GetAppRootPath() + "cache\\images";
                                FileUtils.CreateDirectory(file_path);
                                // Each result gets a random 16-character name from
                                // GenRandNumString under cache\images, so results do not overwrite
                                // one another.
                                file_path = file_path + "\\" + ComUtils.GenRandNumString(16) + ".png";

                                arch3DDetailsAPI.DownloadImg(resultUrl, file_path, (downResp) =>
                                {
                                    if (!downResp.IsError())
                                    {
                                        // Gallery and preview are WPF objects, so they are updated
                                        // on the main thread.
                                        SysUtils.RunOnMain(() =>
                                        {
                                            wr_CloudService_Arch.windowRender.SetPreviewImageFromPath(file_path);
                                            wr_CloudService_Arch.windowRender.doSaveImage(false);

                                            // A gallery holding only the boot_bg2 placeholder is
                                            // emptied first; e.g. [placeholder] becomes [new
                                            // file], while [a.png] becomes [a.png, new file].
                                            if (wr_CloudService_Arch.windowRender.CloudGenImages.Count == 1
                                                && wr_CloudService_Arch.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                                            {
                                                wr_CloudService_Arch.windowRender.CloudGenImages.Clear();
                                            }
                                            wr_CloudService_Arch.windowRender.CloudGenImages.Add(file_path);
                                            wr_CloudService_Arch.isGening = false;
                                        });
                                    }
                                    else
                                    {
                                        wr_CloudService_Arch.isGening = false;
                                        MessageBoxUtils.Error(LanguageManager.GetString("Cloud_DownloadFailedRetry"));
                                        return;
                                    }
                                });
                            }
                            else
                            {
                                wr_CloudService_Arch.incParentSimProgressVal();
                                wr_CloudService_Arch.isGening = false;
                                MessageBoxUtils.Error(queryResp.ErrorInfo ?? "任务出现异常，积分已经退还");
                                return;
                            }
                        });
                    }
                    else
                    {
                        wr_CloudService_Arch.incParentSimProgressVal();
                        wr_CloudService_Arch.isGening = false;
                        MessageBoxUtils.Error(resp.GetString("msg"));
                        return;
                    }
                });
            }

            // true only means the request was started; the outcome arrives later through the
            // callbacks.
            return true;
        }

        /// <summary>
        /// 查询 Nano Banana Pro 任务状态，成功后下载图片并写入预览
        /// </summary>
        private void QueryNanoTask(string taskId)
        {
            // Each poll either finishes the task or schedules another poll of the same id three
            // seconds later on the thread pool.
            nanoBananaProAPI.query(taskId, (resp) =>
            {
                // Unlike the status checks below, a failed query stops polling for good.
                if (resp.IsError((resp2) => resp2.GetInt("code") == 0))
                {
                    wr_CloudService_Arch.incParentSimProgressVal();
                    wr_CloudService_Arch.isGening = false;
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error(resp.ErrorInfo ?? "任务出现异常，积分已经退还");
                    });
                    return;
                }

                string status = resp.GetString("msg.status");
                // A missing status counts as processing, so the method polls again instead of
                // failing.
                if (string.IsNullOrEmpty(status))
                    status = "processing";

                if (status.Equals("processing") || status.Equals("starting"))
                {
                    Task.Run(() =>
                    {
                        Thread.Sleep(3000);
                        QueryNanoTask(taskId);
                    });
                    return;
                }

                // For failed or canceled tasks the error text comes from msg.error, or from
                // msg.message when that is empty.
                if (status.Equals("failed") || status.Equals("canceled"))
                {
                    wr_CloudService_Arch.incParentSimProgressVal();
                    wr_CloudService_Arch.isGening = false;
                    string message = resp.GetString("msg.error");
                    message = string.IsNullOrEmpty(message) ? resp.GetString("msg.message") : message;
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error(message);
                    });
                    return;
                }

                // Statuses other than the ones named here are polled again as well, so only
                // succeeded ends the loop with a result; this method itself puts no cap on the
                // number of polls.
                if (!status.Equals("succeeded"))
                {
                    Task.Run(() =>
                    {
                        Thread.Sleep(3000);
                        QueryNanoTask(taskId);
                    });
                    return;
                }

                // 任务成功，从响应中获取图片 URL
                string resultUrl = resp.GetString("msg.output");
                // A succeeded task without an output URL is handled as a refund-style failure, not
                // polled again.
                if (string.IsNullOrEmpty(resultUrl))
                {
                    wr_CloudService_Arch.incParentSimProgressVal();
                    wr_CloudService_Arch.isGening = false;
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                    });
                    return;
                }

                // Progress moves once before downloading, the same ordering as in the 2.0 branch.
                wr_CloudService_Arch.incParentSimProgressVal();
                string file_path = SysUtils.GetAppRootPath() + "cache\\images";
                FileUtils.CreateDirectory(file_path);
                file_path = file_path + "\\" + ComUtils.GenRandNumString(16) + ".png";

                nanoBananaProAPI.downloadImg(resultUrl, file_path, (downResp) =>
                {
                    if (!downResp.IsError())
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            wr_CloudService_Arch.windowRender.SetPreviewImageFromPath(file_path);
                            wr_CloudService_Arch.windowRender.doSaveImage(false);

                            // Same rule as in the 2.0 branch: a single boot_bg2 placeholder entry
                            // is cleared before the result is added.
                            if (wr_CloudService_Arch.windowRender.CloudGenImages.Count == 1)
                            {
                                if (wr_CloudService_Arch.windowRender.CloudGenImages.Contains(ThemeUtils.getBitmapPath("boot_bg2")))
                                {
                                    wr_CloudService_Arch.windowRender.CloudGenImages.Clear();
                                }
                            }
                            wr_CloudService_Arch.windowRender.CloudGenImages.Add(file_path);
                            wr_CloudService_Arch.isGening = false;
                        });
                    }
                    else
                    {
                        // isGening is cleared off the main thread; only the message box is sent to
                        // the main thread.
                        wr_CloudService_Arch.isGening = false;
                        SysUtils.RunOnMain(() =>
                        {
                            MessageBoxUtils.Error(LanguageManager.GetString("Cloud_DownloadFailedRetry"));
                        });
                        return;
                    }
                });
            });
        }

        private void CB_RenderEngine_DropDownOpened(object sender, EventArgs e)
        {
            // The arrow icon points up while the list is open and down again once it closes.
            Img_RenderEngine_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }
        private void CB_RenderEngine_DropDownClosed(object sender, EventArgs e)
        {
            Img_RenderEngine_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        /// <summary>
        /// 渲染引擎切换时更新积分显示
        /// </summary>
        private void CB_RenderEngine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = ((ComboBox)sender).SelectedItem as ComboBoxItem;
            // Items without a Tag are ignored, so the previous mode and credit figure remain.
            if (item != null && item.Tag != null)
            {
                // The Tag text is the mode itself: interior_pro selects the Nano path, and any
                // other value selects the 2.0 path.
                renderModeValue = item.Tag.ToString();
                updateScoreTips();
            }
        }

        /// <summary>
        /// 卸载
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// 拖动到-上传参考图区域
        /// </summary>
        private void G_UploadConstraintImage_Drop(object sender, DragEventArgs e)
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

        /// <summary>
        ///   开启提示词输入框
        /// </summary>
        private void TOB_EnablePrompt_Checked(object sender, RoutedEventArgs e)
        {
            // Turning prompts on enables the box and overwrites any text in it with the
            // placeholder.
            enablePrompt = true;
            EnablePrompt(enablePrompt);
        }
        /// <summary>
        ///   启用/禁用- 提示词
        /// </summary>
        private void EnablePrompt(bool isEnable)
        {
            // Before doInit the render window is unreachable, so the toggle only records its flag.
            if (wr_CloudService_Arch?.windowRender != null)
            {
                wr_CloudService_Arch.windowRender.TB_PosText.IsEnabled = isEnable;
                if (isEnable)
                    wr_CloudService_Arch.windowRender.TB_PosText.Text = PromptPlaceholder;
                // The negative prompt box is disabled whichever way the toggle is set.
                wr_CloudService_Arch.windowRender.TB_NegText.IsEnabled = false;
            }
        }

        /// <summary>
        ///   禁用提示词输入框
        /// </summary>
        private void TOB_EnablePrompt_Unchecked(object sender, RoutedEventArgs e)
        {
            enablePrompt = false;
            EnablePrompt(enablePrompt);
        }
        /// <summary>
        /// 显示预览图
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            // Hiding the preview also clears constraint_image, so a following doGen asks the user
            // to pick an image again.
            if (!isShow)
            {
                G_Select_Constraint_Image.Visibility = Visibility.Visible;
                Img_UploadConstraintPreview.Visibility = Visibility.Hidden;
                Img_ClearUploadPreview.Visibility = Visibility.Hidden;
                constraint_image = "";
                return;
            }

            // A path that no longer exists changes nothing, and the previous preview stays on
            // screen.
            if (File.Exists(constraint_image))
            {
                var w = Img_UploadConstraintPreview.ActualWidth;
                var h = Img_UploadConstraintPreview.ActualHeight;

                G_Select_Constraint_Image.Visibility = Visibility.Hidden;
                Img_UploadConstraintPreview.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Visible;

                Img_UploadConstraintPreview.Source = ImageUtils.getImageSource(constraint_image);

                // The render window also gets the input as the before image of its comparison
                // view.
                wr_CloudService_Arch?.windowRender?.SetCompareBeforeImageFromPath(constraint_image);
            }
        }


        /// <summary>
        /// 粘贴图片
        /// </summary>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border border = (Border)sender;
            string image_file = SysUtils.PasteImage();
            // The sender must be a Border whose Tag is "Constraint"; other tags never change the
            // input image.
            string imgType = border.Tag.ToString();
            // PasteImage returns null when nothing could be pasted, and then nothing changes.
            if (null != image_file)
            {
                if (File.Exists(image_file) && imgType.Equals("Constraint"))
                {
                    constraint_image = image_file;
                    showUploadPreview();
                }
            }
        }

        /// <summary>
        /// 鼠标右键-粘贴
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The event is marked handled so the right-click goes no further, and it then reuses
            // the left-click paste logic.
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The clear button goes through the hide path, which also drops the stored image path.
            showUploadPreview(false);
        }
    }
}
