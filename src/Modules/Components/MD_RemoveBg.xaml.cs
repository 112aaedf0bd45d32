/*
 * Lets the user pick an image, sends it to a background-removal service and shows the original and
 * the result side by side in a compare view. handleUploadPreview and doInit load the chosen file
 * into the preview. doGen downsizes the image if needed, calls predictions and then query, and
 * hands a successful result to HandleGenerationSuccess. That method records the result path, shows
 * the comparison and writes local, cloud and edit histories. The fields img_file and
 * gened_img_file hold the current source and result, and the refresh, download, copy, drag and
 * regenerate handlers all read them. A one-second progress timer runs while a request is pending,
 * and status broadcasts from elsewhere update the description text.
 */
using HandyControl.Controls;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_RemoveBg : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Host panel passed in by doInit. It is used to reset the run button, forward compare
        /// images, reach the top component and toggle full screen; it stays null until doInit runs.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Created lazily on the first doGen and reused for every later request.
        /// </summary>
        private RemoveBgAPI removeBgAPI;
        private ServerAPI serverAPI;
        /// <summary>
        /// Built once in doInit. A mouse press starts it, and its tick starts the file drag 300 ms
        /// later.
        /// </summary>
        private DispatcherTimer dragTimer;
        private DispatcherTimer progressTimer;
        /// <summary>
        /// Seconds elapsed in the current generation. It is reset to 0 on each start and drives the
        /// progress bar.
        /// </summary>
        private int progress = 0;
        /// <summary>
        /// Sent as the prompt field of every cloud history record, since the removal request itself
        /// carries no prompt.
        /// </summary>
        private const string DEFAULT_PROMPT = "Remove the background from the image and keep the main subject intact. Return a clean transparent PNG result.";

        /// <summary>
        /// Backing fields for the bound compare images. They go through the properties so that
        /// PropertyChanged reaches the bindings.
        /// </summary>
        private System.Windows.Media.ImageSource _sourceImage;
        private System.Windows.Media.ImageSource _targetImage;
        public event PropertyChangedEventHandler PropertyChanged;

        // 当属性值改变时触发的通知方法
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Left side of the compare view. It holds either the themed placeholder or the user's
        /// original.
        /// </summary>
        public System.Windows.Media.ImageSource SourceImage
        {
            get => _sourceImage;
            set
            {
                _sourceImage = value;
                OnPropertyChanged(nameof(SourceImage));
            }
        }

        /// <summary>
        /// Right side of the compare view. It holds either the themed placeholder or the generated
        /// result.
        /// </summary>
        public System.Windows.Media.ImageSource TargetImage
        {
            get => _targetImage;
            set
            {
                _targetImage = value;
                OnPropertyChanged(nameof(TargetImage));
            }
        }

        public MD_RemoveBg()
        {
            InitializeComponent();
            // The control is its own DataContext, so the XAML binds straight to SourceImage and
            // TargetImage.
            this.DataContext = this;
            // Starts with the themed sample pair, the same one showDefaultCompare restores later.
            SourceImage = AIDesktopTools.Utils.ThemeUtils.getBitmapImage("replacebg_before");
            TargetImage = AIDesktopTools.Utils.ThemeUtils.getBitmapImage("replacebg_after");
        }

        /// <summary>
        /// Shared with UserControl_Loaded: whichever of the two runs first clears it, and the other
        /// then skips its one-time setup.
        /// </summary>
        bool isFirstInit = true;
        /// <summary>
        /// Path of the current source image; it is empty until an upload or a generation sets it.
        /// </summary>
        string img_file = "";
        /// <summary>
        /// Local path of the latest result. It is cleared when a different source is chosen or when
        /// a preview fails.
        /// </summary>
        string gened_img_file = "";
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            // A file selected before this panel opened is loaded on every doInit call, not only
            // the first.
            if (!string.IsNullOrEmpty(MoreDetail.from_selected_upfile))
            {
                handleUploadPreview(MoreDetail.from_selected_upfile);
            }

            // On later calls only the preview is redrawn from the stored paths, and the timer
            // setup below is skipped.
            if (!isFirstInit)
            {
                RefreshPreviewState();
                return;
            }

            dragTimer = new DispatcherTimer();
            dragTimer.Tick += (ss, ee) =>
            {
                dragTimer.Stop();
                createFileDrag();
            };
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);

            // Keeps an existing instance; SaveCloudHistory uses the same lazy pattern.
            serverAPI = serverAPI ?? new ServerAPI();

            isFirstInit = false;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribes to broadcasts only if doInit has not already cleared the flag, so this
            // handler is added at most once per instance.
            if (isFirstInit)
            {
                MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
            }
            isFirstInit = false;
            // Redraws on every load, so a result that is still on disk comes back after the
            // control is shown again.
            RefreshPreviewState();
        }

        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            // Reacts only to status updates whose api_name is RemoveBgAPI, and ignores status from
            // other tools.
            if (e.Data.Action.Equals(MsgBroadcastAction.UpdateGeningStatus))
            {
                GeningStatusData data = (GeningStatusData)e.Data.ObjectData;
                if (data.api_name.Equals("RemoveBgAPI"))
                {
                    string status = data.status;
                    // Broadcasts may arrive off the UI thread, so the text change is marshalled to
                    // the main thread.
                    SysUtils.RunOnMain(() =>
                    {
                        TB_DescResult.Text = status;
                    });
                }
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Both values of isGening put the control into the same layout: the compare view is shown,
        /// the generated image, status text and description are hidden, and the description is
        /// reset to the localized initializing string.
        /// </summary>
        private void updateGenStatus(bool isGening)
        {
            if (isGening)
            {
                CS_Compare.Visibility = Visibility.Visible;
                Img_GenImg.Visibility = Visibility.Hidden;
                TBL_GenStatus.Visibility = Visibility.Hidden;
                TB_DescResult.Visibility = Visibility.Hidden;
                TB_DescResult.Text = LanguageManager.GetString("Common_Initializing");
            }
            else
            {
                CS_Compare.Visibility = Visibility.Visible;
                Img_GenImg.Visibility = Visibility.Hidden;
                TBL_GenStatus.Visibility = Visibility.Hidden;
                TB_DescResult.Visibility = Visibility.Hidden;
                TB_DescResult.Text = LanguageManager.GetString("Common_Initializing");
            }
        }

        /// <summary>
        /// Puts back the themed placeholders and hides the download button. It is used when no real
        /// pair can be shown.
        /// </summary>
        private void showDefaultCompare()
        {
            SourceImage = AIDesktopTools.Utils.ThemeUtils.getBitmapImage("replacebg_before");
            TargetImage = AIDesktopTools.Utils.ThemeUtils.getBitmapImage("replacebg_after");
            CS_Compare.Visibility = Visibility.Visible;
            TBL_GenStatus.Visibility = Visibility.Hidden;
            TB_DescResult.Visibility = Visibility.Hidden;
            Img_GenImg.Visibility = Visibility.Hidden;
            B_DownloadImg.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Shows the real pair when both files still exist. If a result file exists but the source
        /// does not, the current view is left as it is; only when no result file exists does it
        /// fall back to the placeholders.
        /// </summary>
        private void RefreshPreviewState()
        {
            if (TryShowGeneratedCompareFromCurrentState())
            {
                return;
            }

            if (!HasGeneratedResultFile())
            {
                showDefaultCompare();
            }
        }

        private bool HasGeneratedResultFile()
        {
            // Requires the file to still exist on disk, not just a recorded path, so a deleted
            // result counts as absent.
            return !string.IsNullOrEmpty(gened_img_file) && File.Exists(gened_img_file);
        }

        private bool TryShowGeneratedCompareFromCurrentState()
        {
            if (!HasGeneratedResultFile())
            {
                return false;
            }

            // The pair is only restored when the source is valid too, because the compare view
            // needs both sides.
            if (string.IsNullOrEmpty(img_file) || !File.Exists(img_file))
            {
                Trace.WriteLine($"[RemoveBg] 跳过恢复真实对比图：原图路径无效 -> {img_file}");
                return false;
            }

            return ShowGeneratedCompare(img_file, gened_img_file);
        }

        /// <summary>
        /// Returns true only when both paths are non-empty, both files exist and both load as
        /// images. Each failure is logged and leaves the current view untouched.
        /// </summary>
        private bool ShowGeneratedCompare(string sourcePath, string resultPath)
        {
            if (string.IsNullOrEmpty(sourcePath) || string.IsNullOrEmpty(resultPath))
            {
                Trace.WriteLine("[RemoveBg] 显示真实对比图失败：路径为空");
                return false;
            }

            if (!File.Exists(sourcePath) || !File.Exists(resultPath))
            {
                Trace.WriteLine($"[RemoveBg] 显示真实对比图失败：文件不存在 source={sourcePath}, sourceExists={File.Exists(sourcePath)}, result={resultPath}, resultExists={File.Exists(resultPath)}");
                return false;
            }

            var sourceImageSource = AIDesktopTools.Utils.ImageUtils.getImageSource(sourcePath);
            var resultImageSource = AIDesktopTools.Utils.ImageUtils.getImageSource(resultPath);

            if (sourceImageSource == null || resultImageSource == null)
            {
                Trace.WriteLine($"[RemoveBg] 显示真实对比图失败：图片加载失败 sourceNull={(sourceImageSource == null)}, targetNull={(resultImageSource == null)}");
                return false;
            }

            SourceImage = sourceImageSource;
            TargetImage = resultImageSource;
            // The result also goes into Img_GenImg, which stays hidden. createFileDrag checks this
            // Source before it starts a drag.
            Img_GenImg.Source = resultImageSource;

            CS_Compare.Visibility = Visibility.Visible;
            Img_GenImg.Visibility = Visibility.Hidden;
            TBL_GenStatus.Visibility = Visibility.Hidden;
            TB_DescResult.Visibility = Visibility.Hidden;
            // Download becomes available only here, so it appears only after a real pair has
            // loaded.
            B_DownloadImg.Visibility = Visibility.Visible;
            return true;
        }

        /// <summary>
        /// Returns RawDataObj only when it is a string, and "" for a null response or any other
        /// type. An empty URL later makes SaveCloudHistory skip the upload.
        /// </summary>
        private string GetRemoteResultUrl(ResponseData resp)
        {
            try
            {
                if (resp?.RawDataObj is string rawDataObj)
                {
                    return rawDataObj;
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Runs inside the query callback. It returns false when there is no path or the preview
        /// fails to load, and in that case no history is written; doGen ignores the return value.
        /// </summary>
        private bool HandleGenerationSuccess(string taskId, string localResultPath, string remoteResultUrl)
        {
            Trace.WriteLine($"[RemoveBg] 处理生成结果：taskId={taskId}, local={localResultPath}, remote={remoteResultUrl}");

            if (string.IsNullOrEmpty(localResultPath))
            {
                MessageBoxUtils.UCError("生成成功，但结果路径为空，无法显示预览");
                Trace.WriteLine("[RemoveBg] 生成成功但本地结果路径为空");
                return false;
            }

            // The result path is stored before the preview is tried, so download and copy can
            // still use the file even if it fails to display.
            gened_img_file = localResultPath;

            bool compareShowed = ShowGeneratedCompare(img_file, localResultPath);
            if (!compareShowed)
            {
                // Picks the message by checking whether the file is missing or exists but failed
                // to load.
                string tip = File.Exists(localResultPath) ? "生成成功，但结果图片加载失败，请重试" : "生成成功，但结果文件不存在，无法显示预览";
                MessageBoxUtils.UCError(tip);
                return false;
            }

            // The histories are written in order after the panel receives the pair: local, then
            // cloud, then the edit history store.
            moreDetail?.C_MD_MoreDetail?.setCompareImages(img_file, localResultPath, this);
            SaveLocalHistory(localResultPath);
            SaveCloudHistory(remoteResultUrl, taskId);
            AIDesktopTools.Utils.EditHistoryStore.AddHistory(img_file, localResultPath, "", "RemoveBgAPI", "图片去背景");
            return true;
        }

        /// <summary>
        /// Writes the result into the local gallery with a description that points at a cached copy
        /// of the original. It skips the save if either file is missing, and it logs exceptions
        /// without rethrowing them.
        /// </summary>
        private void SaveLocalHistory(string resultFilePath)
        {
            if (string.IsNullOrEmpty(resultFilePath) || !File.Exists(resultFilePath))
            {
                Trace.WriteLine("[RemoveBg] 跳过本地历史保存：结果文件不存在");
                return;
            }

            if (string.IsNullOrEmpty(img_file) || !File.Exists(img_file))
            {
                Trace.WriteLine("[RemoveBg] 跳过本地历史保存：原图文件不存在");
                return;
            }

            try
            {
                string cacheDir = SysUtils.GetAppRootPath() + "cache\\RemoveBg";
                AIDesktopTools.Utils.FileUtils.CreateDirectory(cacheDir, false);

                string originalExtension = Path.GetExtension(img_file);
                if (string.IsNullOrEmpty(originalExtension))
                {
                    // A source with no extension is cached with a .jpg extension.
                    originalExtension = ".jpg";
                }

                // A random 16-character name plus the original extension, copied with overwrite.
                // The history entry then points at this copy rather than at the user's file.
                string cachedOriginalPath = Path.Combine(cacheDir, $"{AIDesktopTools.Utils.ComUtils.GenRandNumString(16)}{originalExtension}");
                File.Copy(img_file, cachedOriginalPath, true);

                JObject saveJson = new JObject
                {
                    ["gen_type"] = "RemoveBgAPI",
                    ["desc"] = $"图片去背景效果图\n\n去背景前:\n\n{cachedOriginalPath}"
                };
                SaveImages.AddAndSaveImageItem(resultFilePath, saveJson.ToString());
                Trace.WriteLine($"[RemoveBg] 本地历史保存成功: {resultFilePath}");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[RemoveBg] 保存本地历史记录失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Sends the remote result URL to the server as a history record, fire-and-forget. It skips
        /// the send when there is no URL or the user has no login token, and it only writes to the
        /// trace log.
        /// </summary>
        private void SaveCloudHistory(string imgUrl, string taskId)
        {
            if (string.IsNullOrEmpty(imgUrl))
            {
                Trace.WriteLine("[RemoveBg] 云端历史保存跳过：imgUrl为空");
                return;
            }

            if (AIDesktopTools.Utils.Config.get().UserBaseInfo == null || string.IsNullOrEmpty(AIDesktopTools.Utils.Config.get().UserBaseInfo.Token))
            {
                Trace.WriteLine("[RemoveBg] 用户未登录，跳过云端历史保存");
                return;
            }

            try
            {
                serverAPI = serverAPI ?? new ServerAPI();

                var sendData = new Dictionary<string, string>
                {
                    ["img_url"] = imgUrl,
                    ["task_id"] = string.IsNullOrEmpty(taskId) ? "" : taskId,
                    ["gen_type"] = "RemoveBgAPI",
                    ["prompt"] = DEFAULT_PROMPT
                };

                serverAPI.save_webai(sendData, new AIDesktopTools.Utils.HttpUtils.ResponseEvent((resp) =>
                {
                    try
                    {
                        if (resp.isError)
                        {
                            Trace.WriteLine($"[RemoveBg] 云端历史保存失败: {resp.GetErrorInfo()}");
                            return;
                        }

                        int code = 0;
                        // A missing or unreadable code leaves 0, which counts as a failure below;
                        // only code 1 counts as success.
                        try { code = resp.GetInt("code"); } catch { }
                        if (code != 1)
                        {
                            Trace.WriteLine($"[RemoveBg] 云端历史保存失败: code={code}, msg={resp.GetString("msg")}");
                            return;
                        }

                        Trace.WriteLine($"[RemoveBg] 云端历史保存成功: task_id={taskId}");
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"[RemoveBg] 云端保存回调异常: {ex.Message}");
                    }
                }));
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[RemoveBg] 云端历史保存异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets the source for the compare view and decides whether an existing result still
        /// applies. The path is compared ignoring case, so C:\a.png and c:\A.PNG count as the same
        /// file and keep their result.
        /// </summary>
        public void handleUploadPreview(string img_file)
        {
            bool isNewFile = !string.Equals(this.img_file, img_file, StringComparison.OrdinalIgnoreCase);
            // Stored before validation, so an invalid path still replaces the previous source.
            this.img_file = img_file;

            if (string.IsNullOrEmpty(img_file) || !File.Exists(img_file))
            {
                Trace.WriteLine($"[RemoveBg] 上传预览失败：图片不存在 -> {img_file}");
                gened_img_file = "";
                showDefaultCompare();
                return;
            }

            var sourceImageSource = AIDesktopTools.Utils.ImageUtils.getImageSource(img_file);
            if (sourceImageSource == null)
            {
                Trace.WriteLine($"[RemoveBg] 上传预览失败：无法加载图片 -> {img_file}");
                gened_img_file = "";
                showDefaultCompare();
                return;
            }

            // Uploading the same file again shows its stored result if that result still loads.
            // Otherwise it falls through to a plain source preview.
            if (!isNewFile && HasGeneratedResultFile() && ShowGeneratedCompare(img_file, gened_img_file))
            {
                return;
            }

            // A different file makes the old result stale. When the same file's result merely
            // failed to show, the path is kept.
            if (isNewFile)
            {
                gened_img_file = "";
            }

            // The real source goes on the left, and the themed placeholder goes on the right until
            // a result exists.
            SourceImage = sourceImageSource;
            TargetImage = AIDesktopTools.Utils.ThemeUtils.getBitmapImage("replacebg_after");
            CS_Compare.Visibility = Visibility.Visible;
            Img_GenImg.Visibility = Visibility.Hidden;
            TBL_GenStatus.Visibility = Visibility.Hidden;
            TB_DescResult.Visibility = Visibility.Hidden;
            B_DownloadImg.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Returns the result decoded from disk on each call, or null when there is no result file;
        /// an empty path fails File.Exists.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource getGenImage()
        {
            if (File.Exists(gened_img_file))
            {
                return AIDesktopTools.Utils.ImageUtils.getImageSource(gened_img_file);
            }
            return null;
        }

        #region Drag Image
        private void Img_DragOver(object sender, DragEventArgs e)
        {
            // Accepts only bitmap data, as a copy; every other format is refused and the event is
            // marked handled.
            if (e.Data.GetDataPresent(DataFormats.Bitmap))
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
        /// Starts a file drop of the result path, so the result can be dropped onto other
        /// applications. Nothing happens until a result is loaded and on disk.
        /// </summary>
        private void createFileDrag()
        {
            if (Img_GenImg != null && Img_GenImg.Source != null && File.Exists(gened_img_file))
            {
                DataObject dragData = new DataObject(DataFormats.FileDrop, new string[] { gened_img_file });
                DragDrop.DoDragDrop(Img_GenImg, dragData, DragDropEffects.Copy);
            }
        }

        private void Img_GenImg_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Repeated presses while the timer is pending do not restart it, so at most one drag
            // starts per 300 ms wait.
            if (!dragTimer.IsEnabled)
            {
                dragTimer.Start();
            }
        }
        #endregion

        /// <summary>
        /// 预处理图片，限制分辨率
        /// </summary>
        private string preprocessImage(string imagePath)
        {
            // Any failure while reading or resizing falls back to the original path, so generation
            // continues at full size.
            try
            {
                string cacheDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AIDesktopTools", "cache");
                if (!System.IO.Directory.Exists(cacheDir))
                {
                    System.IO.Directory.CreateDirectory(cacheDir);
                }

                using (var image = System.Drawing.Image.FromFile(imagePath))
                {
                    int originalWidth = image.Width;
                    int originalHeight = image.Height;
                    const int maxSize = 2048;

                    // Scales by the tighter of the two ratios, which keeps the aspect ratio. For
                    // example, 4096x2048 gives min(0.5, 1.0) = 0.5, so the result is 2048x1024;
                    // images within 2048 on both sides are returned unchanged.
                    if (originalWidth > maxSize || originalHeight > maxSize)
                    {
                        double scale = Math.Min((double)maxSize / originalWidth, (double)maxSize / originalHeight);
                        int newWidth = (int)(originalWidth * scale);
                        int newHeight = (int)(originalHeight * scale);

                        Trace.WriteLine($"背景去除图片缩放: {originalWidth}x{originalHeight} -> {newWidth}x{newHeight}");

                        using (var resized = new System.Drawing.Bitmap(newWidth, newHeight))
                        {
                            using (var graphics = System.Drawing.Graphics.FromImage(resized))
                            {
                                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                graphics.DrawImage(image, 0, 0, newWidth, newHeight);
                            }

                            // The tick-based name gives each downsized upload its own PNG file in
                            // the cache folder.
                            string tempPath = System.IO.Path.Combine(cacheDir, "temp_rmbg_" + DateTime.Now.Ticks.ToString() + ".png");
                            resized.Save(tempPath, System.Drawing.Imaging.ImageFormat.Png);
                            return tempPath;
                        }
                    }
                    else
                    {
                        return imagePath;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"图片预处理失败: {ex.Message}");
                return imagePath;
            }
        }

        /// <summary>
        /// Starts a generation for the given source. On any outcome it resets the run button on the
        /// host panel through Update_Btn_Run_Status(false).
        /// </summary>
        public void doGen(string img_file)
        {
            if (string.IsNullOrEmpty(img_file) || !File.Exists(img_file))
            {
                MessageBoxUtils.UCError("原图文件不存在，请重新上传后再试");
                moreDetail?.Update_Btn_Run_Status(false);
                return;
            }

            // This is set before the request and again when the result arrives, so
            // HandleGenerationSuccess pairs the result with this source even if the user uploaded
            // a different file during generation.
            this.img_file = img_file;
            // May return a temporary downsized copy. Only the upload uses it; the preview and
            // histories keep the original path.
            string uploadFilePath = preprocessImage(img_file);
            Trace.WriteLine($"背景去除上传图片: {uploadFilePath}");
            this.updateGenStatus(true);
            // The progress bar starts at 0 and the description is hidden until a callback stops
            // the timer.
            startProgressTimer();

            removeBgAPI = removeBgAPI == null ? new RemoveBgAPI() : removeBgAPI;
            removeBgAPI.predictions(uploadFilePath, new AIDesktopTools.Utils.HttpUtils.ResponseEvent((resp) =>
            {
                if (resp.IsError(new RespHasError((resp2) =>
                    {
                        // The response counts as an error unless the task status is "starting" and
                        // the code is non-zero. For example, code 1 with status "starting" goes on
                        // to the query; code 0 is always an error.
                        return !resp2.GetString("msg.status").Equals("starting") || resp2.GetInt("code") == 0;
                    })))
                {
                    stopProgressTimer();
                    updateGenStatus(false);
                    moreDetail?.Update_Btn_Run_Status(false);

                    string errorInfo;
                    // Code 0 carries its message at the top-level msg; other codes nest it under
                    // msg.error.
                    if (resp.GetInt("code") == 0)
                    {
                        errorInfo = resp.GetString("msg");
                    }
                    else
                    {
                        errorInfo = resp.GetString("msg.error");
                    }
                    MessageBoxUtils.UCError(errorInfo);
                }
                else
                {
                    // An accepted task triggers the score refresh broadcast before the result
                    // arrives.
                    MsgBroadcaster.UpdateScoreEvent();
                    string taskId = resp.GetString("msg.id");
                    // Fetches the task result by id. On success RawData is the local file path and
                    // RawDataObj the remote URL.
                    removeBgAPI.query(taskId, new AIDesktopTools.Utils.HttpUtils.ResponseEvent((resp2) =>
                    {
                        try
                        {
                            // The timer, layout and run button are reset before the response is
                            // checked, so both success and error leave the panel idle.
                            stopProgressTimer();
                            updateGenStatus(false);
                            moreDetail?.Update_Btn_Run_Status(false);
                            if (!resp2.IsError())
                            {
                                string localResultPath = resp2.RawData?.ToString() ?? "";
                                string remoteResultUrl = GetRemoteResultUrl(resp2);
                                Trace.WriteLine($"[RemoveBg] 下载回调成功：local={localResultPath}, remote={remoteResultUrl}, fileExists={File.Exists(localResultPath)}");
                                this.img_file = img_file;
                                HandleGenerationSuccess(taskId, localResultPath, remoteResultUrl);
                            }
                            else
                            {
                                // The message falls back from msg.detail to the generic error
                                // info, and then to a fixed unknown-error text.
                                string errorInfo = resp2.GetString("msg.detail");
                                if (errorInfo.Length == 0)
                                {
                                    errorInfo = resp2.GetErrorInfo();
                                }
                                if (errorInfo.Length == 0)
                                {
                                    errorInfo = "未知错误";
                                }
                                Trace.WriteLine("[RemoveBg] query回调返回错误: " + errorInfo);
                                MessageBoxUtils.UCError(errorInfo);
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("[RemoveBg] query成功回调异常: " + ex);
                            // The reset is tried again in its own guard, so a failing reset cannot
                            // block the error message below.
                            try
                            {
                                stopProgressTimer();
                                updateGenStatus(false);
                                moreDetail?.Update_Btn_Run_Status(false);
                            }
                            catch (Exception innerEx)
                            {
                                Trace.WriteLine("[RemoveBg] 异常后重置UI状态失败: " + innerEx);
                            }

                            MessageBoxUtils.UCError("去背景结果处理失败: " + ex.Message);
                        }
                    }));
                }
            }));
        }

        /// <summary>
        /// Creates the timer once and reuses it. The interval and tick handler are attached only on
        /// that first creation.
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
                    // Each tick adds one, but the bar is only updated below 95, so it holds at 94
                    // until stopProgressTimer sets 100.
                    if (progress < 95)
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            PB_Status.Progress = progress;
                        });
                    }
                };
            }

            // Stops a running timer so that a restart begins from a fresh count.
            if (progressTimer.IsEnabled)
            {
                progressTimer.Stop();
            }

            G_Processing.Visibility = Visibility.Visible;
            TB_DescResult.Visibility = Visibility.Hidden;
            progress = 0;
            progressTimer.Start();
        }

        /// <summary>
        /// Fills the bar, stops the timer, and hides the processing overlay 2 seconds later from a
        /// background task, so the full bar stays visible briefly.
        /// </summary>
        private void stopProgressTimer()
        {
            SysUtils.RunOnMain(() =>
            {
                PB_Status.Progress = 100;
                progressTimer?.Stop();
            });

            Task.Run(() =>
            {
                System.Threading.Thread.Sleep(2000);
                SysUtils.RunOnMain(() =>
                {
                    G_Processing.Visibility = Visibility.Hidden;
                });
            });
        }

        private void B_RegenToTop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Passes the result path on only when the top component is MD_Top_Default; any other
            // type ignores the click.
            var tmp = moreDetail.CurrentComponentTop as MD_Top_Default;
            if (tmp != null)
            {
                tmp.renGenToTop(gened_img_file);
            }
        }

        /// <summary>
        /// Copies the result file to a location the user picks, overwriting any existing file
        /// there. Messages are English when the language is en-US and Chinese otherwise.
        /// </summary>
        private void B_DownloadImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(gened_img_file) || !File.Exists(gened_img_file))
            {
                MessageBoxUtils.HCError(LanguageManager.CurrentLanguage == "en-US" ? "Please generate an image first before downloading" : "请先生成图片后再下载", "错误");
                return;
            }

            // Suggests a generated .png name; the result file is copied byte for byte, not
            // re-encoded.
            string defaultFileName = AIDesktopTools.Utils.FileUtils.genImageName(".png", "", "");
            string filter = LanguageManager.CurrentLanguage == "en-US" ? "PNG Image|*.png" : "PNG图片|*.png";

            FileUtils.SaveFileSelect((isOK, savePath) =>
            {
                if (isOK)
                {
                    try
                    {
                        bool isEn = LanguageManager.CurrentLanguage == "en-US";
                        File.Copy(gened_img_file, savePath, true);
                        MessageBoxUtils.UCSuccess(isEn ? "Image saved" : "图片已保存", this);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxUtils.HCError(LanguageManager.CurrentLanguage == "en-US" ? "Save failed: " + ex.Message : "保存失败: " + ex.Message, "错误");
                    }
                }
            }, filter, defaultFileName);
        }
        /// <summary>
        /// Decodes the result from disk and puts it on the clipboard, reporting success, a refused
        /// copy or an exception as separate messages.
        /// </summary>
        private void B_CopyImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (string.IsNullOrEmpty(gened_img_file) || !File.Exists(gened_img_file))
            {
                MessageBoxUtils.UCError(LanguageManager.CurrentLanguage == "en-US" ? "Please generate an image first before copying" : "请先生成图片后再复制", this);
                return;
            }

            try
            {
                bool isEn = LanguageManager.CurrentLanguage == "en-US";
                if (SysUtils.TrySetImageToClipboard(ImageUtils.getImageSource(gened_img_file)))
                {
                    MessageBoxUtils.UCSuccess(isEn ? "Image copied to clipboard" : "图像已复制到剪贴板", this);
                }
                else
                {
                    MessageBoxUtils.UCError(isEn ? "Failed to copy image, please retry" : "复制图片失败，请重试", this);
                }
            }
            catch (Exception ex)
            {
                MessageBoxUtils.UCError((LanguageManager.CurrentLanguage == "en-US" ? "Failed to copy image: " : "复制图片失败: ") + ex.Message, this);
            }
        }

        /// <summary>
        /// Delegates to the host panel; moreDetail must have been set by doInit before this runs.
        /// </summary>
        private void B_FullScreen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            moreDetail.toggleFullScreen();
        }
    }
}
