/*
 * Submits an image for upscaling through SolveLiaEditAPI, polls the task until it ends, downloads
 * the result and shows it against the source in a before/after view. doGen first runs
 * preprocessImage, which shrinks the image so its longer side is at most 2048 px and re-encodes it
 * as WebP or PNG in the cache folder. doGen then picks "2k" or "4k" from the parameter panel's
 * scale factor, submits the job and hands the task id to PollUpscaleTask, which re-queries every 3
 * seconds until a terminal status. A successful result is saved under RenderImgPath and recorded
 * in both histories, and its path goes into targetImagePath and MoreDetail.from_result_file, which
 * the send-to-top menu reads later. A DispatcherTimer drives an estimated progress bar that
 * stopProgress ends on every outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;
using static AIDesktopTools.Extends.MsgBroadcaster;
using static AIDesktopTools.Utils.ImageUtils;
using static AIDesktopTools.Utils.SysUtils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MoreDetail.xaml 的交互逻辑
    /// 细节增强组件 - 使用 SolveLiaEditAPI 实现图像放大功能
    /// </summary>
    public partial class MD_MoreDetail : UserControl, INotifyPropertyChanged
    {
        #region 变量定义
        /// <summary>
        /// Created lazily on the first doGen and reused for both submission and polling.
        /// </summary>
        private SolveLiaEditAPI solveLiaEditAPI;
        private string img1;
        private string img2;
        /// <summary>
        /// Preview of the uploaded image, set by handleUploadPreview.
        /// </summary>
        private BitmapImage p1;
        /// <summary>
        /// Decoded result of the last successful download; getGenImage returns it, so it stays null
        /// until a task succeeds.
        /// </summary>
        private BitmapImage p2;
        /// <summary>
        /// Built once in startProgressTimer; stopProgress stops it.
        /// </summary>
        private DispatcherTimer progressTimer;
        /// <summary>
        /// Tick counter: the bar shows values 1 to 94 and stopProgress jumps it to 100.
        /// </summary>
        private int progress = 0;
        MoreDetail moreDetail;
        /// <summary>
        /// Path of the latest result file; first choice when sending the result back to a top
        /// component.
        /// </summary>
        public string targetImagePath { get; set; } = "";
        public event PropertyChangedEventHandler PropertyChanged;
        private float dstImgDpiX = 96;
        private float dstImgDpiY = 96;
        private int progress_max = 100;

        /// <summary>
        /// 触发属性变化事件
        /// </summary>
        /// <param name="propertyName"></param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call means raising with no subscribers does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region 图片属性
        /// <summary>
        /// doInit only stores the owner and loads placeholders while this is true; otherwise it
        /// just resets the comparison.
        /// </summary>
        bool isFirstInit = true;
        /// <summary>
        /// Placeholder instances, replaced by theme images in init before anything is shown.
        /// </summary>
        BitmapImage _sourceImage = new BitmapImage();
        BitmapImage _targetImage = new BitmapImage();
        /// <summary>
        /// Input path from the last doGen; PollUpscaleTask copies it into the history cache and
        /// buildRequestData preprocesses it.
        /// </summary>
        string img_file = "";

        /// <summary>
        /// Keyed by the top component that produced a result; the indexer assignment replaces an
        /// older entry for the same component.
        /// </summary>
        private Dictionary<UserControl, string> targetImgMaps = new Dictionary<UserControl, string>(); // 主组件 对应的最终生成图

        /// <summary>
        /// Notifies only when a different instance is assigned, so re-assigning the same
        /// BitmapImage does not refresh bindings.
        /// </summary>
        public BitmapImage SourceImage
        {
            get { return _sourceImage; }
            set
            {
                if (_sourceImage != value)
                {
                    _sourceImage = value;
                    OnPropertyChanged("SourceImage");
                }
            }
        }

        /// <summary>
        /// The image the download and copy menu items act on.
        /// </summary>
        public BitmapImage TargetImage
        {
            get { return _targetImage; }
            set
            {
                if (_targetImage != value)
                {
                    _targetImage = value;
                    OnPropertyChanged("TargetImage");
                }
            }
        }
        #endregion

        public MD_MoreDetail()
        {
            InitializeComponent();
            // Makes the control its own binding source, so XAML bindings to SourceImage and
            // TargetImage resolve against these properties.
            this.DataContext = this;
        }

        /// <summary>
        /// 设置目标图像（用于生成的新图片）
        /// </summary>
        public void setTargetImage(string img_path, UserControl from)
        {
            // Path, map entry, shared static and displayed image are all set inside one RunOnMain
            // call, so they change together.
            RunOnMain(() =>
            {
                targetImagePath = img_path;
                targetImgMaps[from] = img_path;
                MoreDetail.from_result_file = img_path;
                TargetImage = getImageSource(img_path);
            });
        }

        /// <summary>
        /// 更新前后对比图片
        /// </summary>
        public void setCompareImages(string before_img_path, string after_img_path, UserControl from)
        {
            // Result path bookkeeping is the same as in setTargetImage; only the before image is
            // conditional.
            RunOnMain(() =>
            {
                targetImagePath = after_img_path;
                targetImgMaps[from] = after_img_path;
                MoreDetail.from_result_file = after_img_path;

                // A missing or empty before path keeps the current SourceImage, while the after
                // image is always loaded.
                if (!string.IsNullOrEmpty(before_img_path) && System.IO.File.Exists(before_img_path))
                {
                    SourceImage = getImageSource(before_img_path);
                }
                TargetImage = getImageSource(after_img_path);
            });
        }
        #region 初始化相关
        /// <summary>
        /// Stores the owning MoreDetail, whose parameter panel, run button and navigation the rest
        /// of the control uses.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            this.moreDetail = moreDetail;
            init();
        }

        /// <summary>
        /// 初始化图片
        /// </summary>
        private void init()
        {
            // Theme placeholders shown before any image is uploaded or generated.
            SourceImage = ThemeUtils.getBitmapImage("upscale1_before");
            TargetImage = ThemeUtils.getBitmapImage("upscale1_after");
        }

        /// <summary>
        /// 重置图像对比
        /// </summary>
        public void resetCompareImage()
        {
            // Same placeholders as init; it also hides the navigation buttons, which only make
            // sense for real results.
            SourceImage = ThemeUtils.getBitmapImage("upscale1_before");
            TargetImage = ThemeUtils.getBitmapImage("upscale1_after");
            // 隐藏前后图切换按钮
            ShowNavButtons(false);
        }

        /// <summary>
        /// 更新图像对比
        /// </summary>
        public void updateCompareImage(string src_key, string target_key)
        {
            // Keys are theme resource names passed straight to ThemeUtils.
            SourceImage = ThemeUtils.getBitmapImage(src_key);
            TargetImage = ThemeUtils.getBitmapImage(target_key);
        }
        #endregion

        private void Btn_Cancel_Click(object sender, MouseButtonEventArgs e)
        {
            // Cancellation is handled by the owner; with no owner set the click does nothing.
            moreDetail?.cancelCurrentTask();
        }

        /// <summary>
        /// 显示或隐藏前后图切换按钮
        /// </summary>
        public void ShowNavButtons(bool show)
        {
            // Collapsed rather than Hidden, so the buttons take no layout space while hidden.
            Visibility vis = show ? Visibility.Visible : Visibility.Collapsed;
            this.Btn_NavPrev.Visibility = vis;
            this.Btn_NavNext.Visibility = vis;
        }

        private void Btn_NavPrev_Click(object sender, MouseButtonEventArgs e)
        {
            // Navigation belongs to the owner's top layout renderer; without one the click is
            // ignored.
            if (moreDetail?.C_MD_Top_LayoutRender != null)
            {
                moreDetail.C_MD_Top_LayoutRender.OnNavPrev();
            }
        }

        private void Btn_NavNext_Click(object sender, MouseButtonEventArgs e)
        {
            if (moreDetail?.C_MD_Top_LayoutRender != null)
            {
                moreDetail.C_MD_Top_LayoutRender.OnNavNext();
            }
        }

        #region 图像增强相关
        /// <summary>
        /// 生成更多细节
        /// 使用 SolveLiaEditAPI 进行图像放大
        /// </summary>
        public void doGen(string img_file)
        {
            // Kept in the field because the poll callback later copies this original file into the
            // history cache.
            this.img_file = img_file;
            solveLiaEditAPI = solveLiaEditAPI ?? new SolveLiaEditAPI();
            // Starts the estimated progress first, so every failure path below has a running timer
            // to stop.
            startProgressTimer(360);

            // 预处理图片：使用 CroppedBitmap 缩放到不超过 2048px
            string processedImgFile;
            // preprocessImage already returns the original path on its own errors; this handler
            // stops progress and re-enables the run button if anything else throws.
            try
            {
                processedImgFile = preprocessImage(img_file);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[MD_MoreDetail] preprocessImage 异常: " + ex.Message);
                stopProgress();
                moreDetail?.Update_Btn_Run_Status(false);
                MessageBoxUtils.UCError("图片预处理失败，请稍后重试", this);
                return;
            }

            // 根据缩放倍数确定 output_resolution
            string output_resolution = "2k";
            if (moreDetail?.C_MD_Params != null)
            {
                double scaleFactor = 2;
                if (double.TryParse(moreDetail.C_MD_Params.getScale_Factor(), out scaleFactor))
                {
                    // 根据缩放倍数映射分辨率
                    if (scaleFactor > 2) output_resolution = "4k";
                }
            }

            solveLiaEditAPI.ImageUpscale(processedImgFile, output_resolution, (responseData) =>
            {
                System.Diagnostics.Trace.WriteLine("[MD_MoreDetail] ImageUpscale response: " + responseData.RawData);

                // 检查是否有错误
                if (responseData.IsError((resp) =>
                {
                    // The predicate flags a response only when code is not 1 and msg.id is empty,
                    // so a response carrying a task id counts as accepted whatever its code.
                    return resp.GetInt("code") != 1 && resp.GetString("msg.id").Length == 0;
                }))
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    stopProgress();
                    MessageBoxUtils.UCError(responseData.GetString("msg"), this);
                    return;
                }

                // 获取任务ID
                string task_id = responseData.GetString("msg.id");
                // Some responses carry request_id instead of id; either one identifies the task
                // for Query.
                if (string.IsNullOrEmpty(task_id))
                {
                    task_id = responseData.GetString("msg.request_id");
                }

                if (string.IsNullOrEmpty(task_id))
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    stopProgress();
                    MessageBoxUtils.UCError("提交失败", this);
                    return;
                }

                // 成功提交，开始轮询
                MsgBroadcaster.UpdateScoreEvent();
                // Polling starts at round 0; every round after this is scheduled from the poll
                // callback itself.
                PollUpscaleTask(task_id, 0);
            });
        }

        /// <summary>
        /// 轮询图像放大任务状态
        /// </summary>
        private void PollUpscaleTask(string taskId, int retry = 0)
        {
            // Each round issues one Query. A terminal status stops the chain; any other status
            // schedules the next round with retry increased by one.
            solveLiaEditAPI.Query(taskId, (responseData) =>
            {
                System.Diagnostics.Trace.WriteLine("[MD_MoreDetail] Query response: " + responseData.RawData);
                // A zero status or an error flag from the query call ends polling with an error
                // message, using "查询失败" when the response gives no error text.
                if (responseData.GetInt("status") == 0 || responseData.isError)
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    stopProgress();
                    MessageBoxUtils.UCError(responseData.GetErrorInfo() ?? "查询失败", this);
                    return;
                }

                // 检查任务状态
                string status = responseData.GetString("msg.status")?.ToLower() ?? "";
                
                // Both "succeeded" and "completed" count as success.
                if (status == "succeeded" || status == "completed")
                {
                    // 获取生成的图片URL
                    string url = responseData.GetString("msg.output");
                    if (string.IsNullOrEmpty(url))
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        stopProgress();
                        MessageBoxUtils.UCError("生成失败：未获取到图片", this);
                        return;
                    }

                    // 下载图片
                    try
                    {
                        // Downloads synchronously inside the callback and decodes the bytes into
                        // p2. A network or decode exception ends the task with the error text.
                        using (var wc = new System.Net.WebClient())
                        {
                            var bytes = wc.DownloadData(url);
                            p2 = ImageUtils.BytesToBitmapImage(bytes);
                        }
                    }
                    catch (Exception ex)
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        stopProgress();
                        MessageBoxUtils.UCError("下载图片失败: " + ex.Message, this);
                        return;
                    }

                    // The run button is re-enabled and TargetImage set before saving, so the
                    // result shows even if saving the file fails.
                    moreDetail.Update_Btn_Run_Status(false);
                    TargetImage = p2;
                    if (p2 != null)
                    {
                        // 保存成图片
                        string imgName = FileUtils.genImageName(".png");
                        // Files get a generated .png name under RenderImgPath; the shared result
                        // path is only updated when the save succeeds.
                        string filePath = Config.get().RenderImgPath + "\\" + imgName;
                        if (ImageUtils.saveImageFromBitmapImage(p2, filePath))
                        {
                            this.targetImagePath = filePath;
                            MoreDetail.from_result_file = filePath;
                            try
                            {
                                // The original input is copied under a 16-character random name
                                // with a .jpg extension. File.Copy copies the bytes as they are,
                                // so the extension does not change the format.
                                string cache = SysUtils.GetAppRootPath() + "cache\\MoreDetail";
                                FileUtils.CreateDirectory(cache);
                                cache += "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                                System.IO.File.Copy(img_file, cache, true);

                                // 记录到历史记录
                                JObject jo = new JObject();
                                jo["gen_type"] = "SolveLiaEditAPI";
                                // The description embeds the cached original's path, linking the
                                // history entry to its before image.
                                jo["desc"] = "细节增强效果图" + "\n\n" + "原效果图:" + "\n\n" + cache;
                                SaveImages.AddAndSaveImageItem(filePath, jo.ToString());
                                
                                // 保存到本地历史记录
                                EditHistoryStore.AddHistory(img_file, filePath, "", "SolveLiaEditAPI", "细节增强");
                            }
                            catch (Exception ex)
                            {
                                // History errors are only traced; the result file is already saved
                                // and TargetImage already shows it.
                                System.Diagnostics.Trace.WriteLine("保存本地历史记录失败: " + ex.Message);
                            }
                        }
                    }

                    // Progress stops only after saving and history recording, so the bar reaches
                    // 100 once the result is on disk.
                    stopProgress();
                }
                else if (status == "failed" || status == "canceled" || status == "cancelled")
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    stopProgress();
                    string errorMsg = responseData.GetString("msg.error");
                    // Falls back to a generic message when the response has no msg.error text.
                    if (string.IsNullOrEmpty(errorMsg)) errorMsg = "生成失败，请重试";
                    MessageBoxUtils.UCError(errorMsg, this);
                }
                else
                {
                    // 继续轮询
                    Task.Run(async () =>
                    {
                        // Each round waits 3 seconds on a pool thread; the next Query starts from
                        // a new task rather than nesting inside the current callback.
                        await Task.Delay(3000);
                        PollUpscaleTask(taskId, retry + 1);
                    });
                }
            });
        }

        /// <summary>
        /// 构建请求参数
        /// </summary>
        private Dictionary<string, object> buildRequestData()
        {
            // Uses the panel's values when a panel exists; otherwise seed 0, DDIM, creativity
            // 0.35, resemblance 0.6 and scale factor 2.
            var RequestData = new Dictionary<string, object>();

            // 从参数面板获取用户设置
            if (moreDetail?.C_MD_Params != null)
            {
                RequestData["seed"] = moreDetail.C_MD_Params.getSeed();
                RequestData["scheduler"] = moreDetail.C_MD_Params.getScheduler();
                RequestData["creativity"] = moreDetail.C_MD_Params.getCreativity();
                RequestData["resemblance"] = moreDetail.C_MD_Params.getResemblance();
                RequestData["scale_factor"] = moreDetail.C_MD_Params.getScale_Factor();
            }
            else
            {
                // 默认参数
                RequestData["seed"] = 0;
                RequestData["scheduler"] = "DDIM";
                RequestData["creativity"] = 0.35;
                RequestData["resemblance"] = 0.6;
                RequestData["scale_factor"] = 2;
            }

            // 添加图片
            string processedPath = preprocessImage(img_file);
            // The preprocessed path goes under the "_FILE_" key, nested as "img".
            RequestData["_FILE_"] = new Dictionary<string, object> { { "img", processedPath } };

            return RequestData;
        }

        /// <summary>
        /// 预处理图片：大图先缩小，再另存为 WebP 或 PNG
        /// </summary>
        private string preprocessImage(string imagePath)
        {
            // Every failure inside falls through to the catch, which returns the original path, so
            // callers always get a usable path.
            try
            {
                // Longer-side limit; smaller images keep their size, and this code never enlarges.
                const int maxDimension = 2048;

                // 确保 cache 目录存在
                string cacheDir = SysUtils.GetAppRootPath() + "cache";
                FileUtils.CreateDirectory(cacheDir);

                // 使用 CroppedBitmap 进行缩放
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // UriKind.Absolute makes a relative path throw, which the catch answers by
                // returning the original path.
                bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                // OnLoad reads all pixels during EndInit so the source file is not kept open.
                // Freeze makes the bitmap read-only and usable from any thread.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();

                int originalWidth = bitmap.PixelWidth;
                int originalHeight = bitmap.PixelHeight;

                System.Windows.Media.Imaging.BitmapSource source = bitmap;
                int targetMax = maxDimension;
                int maxDim = Math.Max(originalWidth, originalHeight);

                // 如果有任一边超过上限，按最大边等比缩小（不能放大）
                if (maxDim > targetMax)
                {
                    // Scale is limit over longer side, truncated to whole pixels. For 3000x5000:
                    // scale 0.4096, giving 1228x2048. The crop rectangle keeps the scaled bitmap
                    // within those truncated sizes.
                    double scale = (double)targetMax / maxDim;
                    int newWidth = (int)(originalWidth * scale);
                    int newHeight = (int)(originalHeight * scale);

                    source = new CroppedBitmap(
                        new System.Windows.Media.Imaging.TransformedBitmap(
                            bitmap,
                            new System.Windows.Media.ScaleTransform(scale, scale)
                        ),
                        new System.Windows.Int32Rect(0, 0, newWidth, newHeight)
                    );
                    System.Diagnostics.Trace.WriteLine($"细节增强图片缩放: {originalWidth}x{originalHeight} -> {newWidth}x{newHeight}");
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine($"细节增强图片无需缩放: {originalWidth}x{originalHeight}");
                }

                // 将缩放后的 BitmapSource 编码为临时 PNG 再用 System.Drawing 转 WebP
                using (var ms = new System.IO.MemoryStream())
                {
                    // Encodes to PNG in memory first, so System.Drawing can load the WPF bitmap
                    // and re-encode it.
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
                    encoder.Save(ms);
                    ms.Position = 0;

                    using (var drawingBitmap = new System.Drawing.Bitmap(ms))
                    {
                        // Looks for a WebP encoder among those GDI+ reports installed; with none,
                        // the PNG fallback below is used.
                        var webpCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.MimeType == "image/webp");
                        if (webpCodec != null)
                        {
                            // Fixed file name: each call overwrites the previous preprocessed
                            // image.
                            string tempWebpPath = cacheDir + "\\temp_moredetail_img.webp";
                            var encoderParams = new System.Drawing.Imaging.EncoderParameters(1);
                            // Quality 90 on a 0–100 scale.
                            encoderParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
                            drawingBitmap.Save(tempWebpPath, webpCodec, encoderParams);
                            System.Diagnostics.Trace.WriteLine($"细节增强图片预处理完成(WebP): {imagePath} -> {tempWebpPath}");
                            return tempWebpPath;
                        }
                        else
                        {
                            // 降级：保存为 PNG
                            string tempPngPath = cacheDir + "\\temp_moredetail_img.png";
                            drawingBitmap.Save(tempPngPath, System.Drawing.Imaging.ImageFormat.Png);
                            System.Diagnostics.Trace.WriteLine($"细节增强图片预处理完成(PNG降级): {imagePath} -> {tempPngPath}");
                            return tempPngPath;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A file that cannot be read or decoded is sent unchanged.
                System.Diagnostics.Trace.WriteLine($"细节增强图片预处理失败: {ex.Message}，使用原图");
                return imagePath;
            }
        }
        #endregion

        #region 进度条
        /// <summary>
        /// 停止进度条
        /// </summary>
        public void stopProgress()
        {
            // Shows 100%, stops the timer and hides cancel at once. The processing overlay stays
            // visible 3 more seconds, so the full bar is seen.
            RunOnMain(() =>
            {
                PB_Status.Progress = 100;
                progressTimer.Stop();
                Btn_Cancel.Visibility = Visibility.Collapsed;
            });

            // The 3-second wait sleeps on a pool thread, keeping the UI responsive.
            Task.Run(() =>
            {
                System.Threading.Thread.Sleep(3000);
                RunOnMain(() =>
                {
                    G_Processing.Visibility = Visibility.Collapsed;
                });
            });
        }

        /// <summary>
        /// 开始进度条
        /// </summary>
        public void startProgressTimer(int durationSeconds = 360)
        {
            // Ticks are spaced so 94 of them span the duration: 360 s / 94 ≈ 3.83 s per tick,
            // reaching 94% after about six minutes.
            double second = durationSeconds / 94.0;

            // The timer and its Tick handler are created once; later calls only change the
            // interval and restart, so handlers do not stack.
            if (progressTimer == null)
            {
                progressTimer = new DispatcherTimer();
                progressTimer.Tick += (ss, ee) =>
                {
                    // The counter keeps rising past 94, but the bar stops at 94. The cancel button
                    // appears at 94, once the estimated time has passed.
                    ++progress;
                    if (progress < 95)
                        RunOnMain(() =>
                        {
                            PB_Status.Progress = progress;
                            if (progress >= 94)
                            {
                                Btn_Cancel.Visibility = Visibility.Visible;
                            }
                        });
                };
            }

            progressTimer.Interval = TimeSpan.FromSeconds(second);
            // Restarting an already running timer, after progress is reset below, makes a new run
            // start from 0.
            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }
            G_Processing.Visibility = Visibility.Visible;
            Btn_Cancel.Visibility = Visibility.Collapsed;
            progress = 0;
            progressTimer.Start();
        }
        #endregion

        #region 菜单项
        private void B_RegenToTop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Result path is tried in order: this control's latest path, the shared static, then
            // the map entry for the current top component. Each fallback runs only when the
            // previous path is empty or missing on disk.
            string filepath = targetImagePath;
            if (string.IsNullOrEmpty(filepath) || !System.IO.File.Exists(filepath))
            {
                filepath = MoreDetail.from_result_file;
            }
            if (string.IsNullOrEmpty(filepath) || !System.IO.File.Exists(filepath))
            { 
                if (targetImgMaps.ContainsKey(moreDetail.CurrentComponentTop))
                {
                    filepath = targetImgMaps[moreDetail.CurrentComponentTop];
                }
            }
            
            if (string.IsNullOrEmpty(filepath) || !System.IO.File.Exists(filepath))
            {
                MessageBoxUtils.Error(LanguageManager.CurrentLanguage == "en-US" ? "Please generate an image first" : "请先生成图片");
                return;
            }

            string filepath2 = filepath;
            // The shared static is set first. Only the six listed top component types receive the
            // file; any other type gets just the static assignment.
            MoreDetail.from_selected_upfile = filepath2;
            if (moreDetail.CurrentComponentTop is MD_Top_ReplicateAIRedraw)
            {
                ((MD_Top_ReplicateAIRedraw)moreDetail.CurrentComponentTop).renGenToTop(filepath2);
            }
            else if (moreDetail.CurrentComponentTop is MD_Top_ReplaceBg)
            {
                ((MD_Top_ReplaceBg)moreDetail.CurrentComponentTop).renGenToTop(filepath2);
            }
            else if (moreDetail.CurrentComponentTop is MD_Top_Default)
            {
                ((MD_Top_Default)moreDetail.CurrentComponentTop).renGenToTop(filepath2);
            }
            else if (moreDetail.CurrentComponentTop is MD_RoomFurnRemove)
            {
                ((MD_RoomFurnRemove)moreDetail.CurrentComponentTop).renGenToTop(filepath2);
            }
            else if (moreDetail.CurrentComponentTop is MD_NanoBananaPro)
            {
                ((MD_NanoBananaPro)moreDetail.CurrentComponentTop).renGenToTop(filepath2);
            }
            else if (moreDetail.CurrentComponentTop is MD_SoftDecoration)
            {
                ((MD_SoftDecoration)moreDetail.CurrentComponentTop).renGenToTop(filepath2);
            }
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribing on Loaded connects the buttons to MD_MoreDetail_ShowGoEdit broadcasts;
            // all three start visible.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
            B_RegenToTop.Visibility = Visibility.Visible;
            B_CopyImg.Visibility = Visibility.Visible;
            B_DownloadImg.Visibility = Visibility.Visible;
        }

        private void MsgBroadcaster_MsgReceived(object sender, MsgEventArgs e)
        {
            // Only MD_MoreDetail_ShowGoEdit is handled; its ObjectData is cast to bool, and the
            // three buttons show or hide together.
            if (e.Data.Action.Equals(MsgBroadcastAction.MD_MoreDetail_ShowGoEdit))
            {
                RunOnMain(() =>
                {
                    B_RegenToTop.Visibility = (bool)e.Data.ObjectData ?
                        Visibility.Visible : Visibility.Collapsed;
                    B_CopyImg.Visibility = (bool)e.Data.ObjectData ?
                        Visibility.Visible : Visibility.Collapsed;
                    B_DownloadImg.Visibility = (bool)e.Data.ObjectData ?
                        Visibility.Visible : Visibility.Collapsed;
                });
            }
        }

        private void B_DownloadImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a null TargetImage is refused, as when a download decoded to null; placeholders
            // pass this check.
            if (TargetImage == null)
            {
                MessageBoxUtils.HCError(LanguageManager.CurrentLanguage == "en-US" ? "Please generate an image first before downloading" : "请先生成图片后再下载", "错误");
                return;
            }
            
            string imgName = FileUtils.genImageName(".png");
            string filter = LanguageManager.CurrentLanguage == "en-US" ? "PNG Image|*.png|JPG Image|*.jpg" : "PNG图片|*.png|JPG图片|*.jpg";
            
            // The save runs in the dialog callback only when the user confirmed. A false return
            // and an exception both give an error message.
            FileUtils.SaveFileSelect((isOK, savePath) =>
            {
                if (isOK)
                {
                    try
                    {
                        bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                        if (ImageUtils.saveImageFromBitmapImage(TargetImage, savePath))
                        {
                            MessageBoxUtils.Success(isEnglish ? "Saved successfully" : "保存成功");
                        }
                        else
                        {
                            MessageBoxUtils.HCError(isEnglish ? "Save failed" : "保存失败", "错误");
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBoxUtils.HCError((LanguageManager.CurrentLanguage == "en-US" ? "Save failed: " : "保存失败:") + ex.Message, "错误");
                    }
                }
            }, filter, imgName);
        }

        private void B_CopyImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (TargetImage == null)
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Please generate an image first before copying" : "请先生成图片后再复制", this);
                return;
            }
            
            try
            {
                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                // A false return and an exception both report failure, with separate messages.
                if (SysUtils.TrySetImageToClipboard(TargetImage))
                {
                    MessageBoxUtils.UCSuccess(isEnglish ? "Image copied to clipboard" : "图像已复制到剪贴板", this);
                }
                else
                {
                    MessageBoxUtils.UCError(isEnglish ? "Failed to copy image, please retry" : "复制图片失败，请重试", this);
                }
            }
            catch (Exception ex)
            {
                MessageBoxUtils.UCError("复制图片失败: " + ex.Message, this);
            }
        }
        #endregion

        private bool isImgExists()
        {
            // True only when both an uploaded preview and a downloaded result exist.
            return p1 != null && p2 != null;
        }

        /// <summary>
        /// 处理上传图片 - 设置单图预览
        /// </summary>
        public void handleUploadPreview(string img_file)
        {
            // Also stored in p1, so isImgExists can tell an upload has happened.
            p1 = getImageSource(img_file);
            SourceImage = p1;
        }

        /// <summary>
        /// 点击全屏查看图片
        /// </summary>
        private void TBL_FullScreen_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Full screen is managed by the owner.
            moreDetail.toggleFullScreen();
        }

        public System.Windows.Media.Imaging.BitmapSource getGenImage()
        {
            // Returns the downloaded result rather than TargetImage, so placeholders or loaded
            // comparison images are never returned.
            return p2;
        }
    }
}
