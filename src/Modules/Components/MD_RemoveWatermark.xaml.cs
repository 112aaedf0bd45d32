/*
 * Runs an image watermark-removal tool. The user picks a source image by file dialog,
 * drag-and-drop, paste or a previous result. doGen writes a resized copy into a cache file and
 * submits it with a fixed prompt. It then queries the returned task id for an output URL, which is
 * downloaded into cache\images with a bounded number of retries. On success the before/after
 * comparison is shown, local history records are written, and a cloud history save is tried for
 * logged-in users. The selection lives in selected_upfile and in the static
 * MoreDetail.from_selected_upfile, which lets doInit restore it. doInit must run first because it
 * stores the host and creates the API objects most methods use.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_RemoveWatermark : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Host view set in doInit; it supplies the run-button state, the progress bar, the
        /// comparison view and the host-side upload preview.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Created only on the first doInit call; doGen and doDownImage rely on it existing.
        /// </summary>
        private RemoveWatermarkAPI removeWatermarkAPI;
        /// <summary>
        /// Also created on the first doInit; SaveCloudHistory creates one itself if it is still
        /// null.
        /// </summary>
        private ServerAPI serverAPI;
        
        // 默认去水印提示词
        private const string DEFAULT_PROMPT = "Remove all watermarks, logos, and text seamlessly from the image. Keep all content—people, objects, backgrounds, colors, and textures—unchanged. Fill the removed areas naturally to match the surroundings. The result should look original and unaltered.";

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the named property so bindings against this control refresh.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Path of the last successfully downloaded result; it stays empty until a download
        /// succeeds.
        /// </summary>
        string gened_img_file = "";
        /// <summary>
        /// Path of the current source image; emptied whenever the preview is hidden.
        /// </summary>
        string selected_upfile = "";
        /// <summary>
        /// Makes doInit create the API clients only once across repeated calls.
        /// </summary>
        bool isFirstInit = true;
        /// <summary>
        /// Retries allowed after the first failed download. With 3, a download is tried at most
        /// four times: retryCount 0, 1, 2 and 3.
        /// </summary>
        int redownCount = 3;

        public MD_RemoveWatermark()
        {
            InitializeComponent();
            // Lets the XAML bind directly to this control's own members.
            this.DataContext = this;
        }

        public void doInit(MoreDetail moreDetail)
        {
            // Stored before anything else because showUploadPreview and resetCompareImage both
            // call into the host.
            this.moreDetail = moreDetail;
            
            // 检查是否有自定义的上传图片
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }
            
            // On later calls only the comparison view is reset; the existing API objects are kept.
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            isFirstInit = false;
            resetCompareImage();
            removeWatermarkAPI = new RemoveWatermarkAPI();
            serverAPI = new ServerAPI();
        }

        public void resetCompareImage()
        {
            // Puts the comparison view back to this tool's before/after placeholder keys.
            moreDetail.C_MD_MoreDetail.updateCompareImage("watermark_before", "watermark_after");
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Change the drag effect based on what is being dragged
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Allow the copy effect for file drag
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                // Disable dragging other types
                e.Effects = DragDropEffects.None;
            }
        }

        public void handleUploadPreview(string img_file)
        {
        }

        /// <summary>
        /// Returns null when no result has been downloaded, since File.Exists is false for an empty
        /// or missing path.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource getGenImage()
        {
            if (File.Exists(gened_img_file))
            {
                return ImageUtils.getImageSource(gened_img_file);
            }
            return null;
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The callback acts only when the user confirmed a file; the filter limits the choice
            // to png, jpg and gif. The path is also copied into the shared static so doInit can
            // restore it.
            FileUtils.OpenFileSelect((isSelected, filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview(true);
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        /// <summary>
        /// Switches between two states: a preview with a clear button, or the selection prompt with
        /// select and paste buttons. Hiding also empties selected_upfile but leaves the shared
        /// static alone; the clear handler resets that itself.
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                Img_UploadPreview.Visibility = Visibility.Hidden;
                TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                Btn_Select_Image.Visibility = Visibility.Visible;
                Btn_Patse_Image.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Hidden;
                selected_upfile = "";
                return;
            }
            Img_ClearUploadPreview.Visibility = Visibility.Visible;
            Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
            Img_UploadPreview.Visibility = Visibility.Visible;
            TBL_Select_Image_Desc.Visibility = Visibility.Hidden;
            Btn_Select_Image.Visibility = Visibility.Hidden;
            Btn_Patse_Image.Visibility = Visibility.Hidden;
            // The host receives the same path so its own preview matches this one.
            moreDetail.showUploadPreview(selected_upfile);
        }

        /// <summary>
        /// Submits the selected image and chains three callbacks: submit, task query, then
        /// download. Each failure path calls stopGen or resets the host, so the run button and
        /// progress never stay active after an error.
        /// </summary>
        public void doGen()
        {
            Dictionary<string, object> ps = new Dictionary<string, object>();
            Dictionary<string, object> _file = new Dictionary<string, object>();
            // With no existing source file, the run button goes back to idle and nothing is
            // uploaded.
            if (!File.Exists(selected_upfile))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择原图");
                return;
            }

            // 检查选中图片大小，超过1024则先转换存储在cache中
            string cache_dir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cache_dir);
            // The upload always uses this one fixed cache path, so each run overwrites the
            // previous resized copy.
            string cache_input_img = cache_dir + "\\temp_remove_watermark_original_img.png";
            ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 1024, cache_input_img);

            // File parameters sit in a nested dictionary under "_FILE_", while the prompt is a
            // plain top-level entry.
            _file["input_image"] = cache_input_img;
            ps["_FILE_"] = _file;
            ps["prompt"] = DEFAULT_PROMPT;

            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            // Clears the API's query counter before a new task is submitted.
            removeWatermarkAPI.ResetQueryCount();
            removeWatermarkAPI.Predictions(ps, (resp) =>
            {
                System.Diagnostics.Trace.WriteLine(resp.RawData);
                // A submit error ends the run and shows the server's error text, or a generic
                // fallback when that text is empty.
                if (resp.IsError())
                {
                    stopGen();
                    string errorInfo = resp.GetErrorInfo();
                    if (string.IsNullOrEmpty(errorInfo))
                    {
                        errorInfo = "提交任务失败，请检查网络或稍后重试";
                    }
                    MessageBoxUtils.HCError(errorInfo);
                    return;
                }

                // The task id comes from "msg.id"; an empty id means no task was created, so the
                // run ends here.
                string taskId = resp.GetString("msg.id");
                if (taskId.Length == 0)
                {
                    stopGen();
                    MessageBoxUtils.HCError("生成失败");
                    return;
                }
                
                // 查询任务状态
                removeWatermarkAPI.Query(taskId, (resp2) =>
                {
                    if (resp2.IsError())
                    {
                        stopGen();
                        string errorInfo = resp2.GetErrorInfo();
                        if (string.IsNullOrEmpty(errorInfo))
                        {
                            errorInfo = "生成失败，请稍后重试";
                        }
                        MessageBoxUtils.HCError(errorInfo);
                        return;
                    }
                    
                    string output_image_url = resp2.GetString("msg.output");
                    if (string.IsNullOrEmpty(output_image_url))
                    {
                        stopGen();
                        MessageBoxUtils.HCError("生成失败：未获取到图片");
                        return;
                    }
                    
                    // A random 16-digit file name keeps each result from overwriting earlier ones
                    // in cache\images.
                    string file_name = ComUtils.GenRandNumString(16) + ".png";
                    string dir = SysUtils.GetAppRootPath() + "cache\\images";
                    FileUtils.CreateDirectory(dir);
                    dir = dir + "\\" + file_name;
                    
                    doDownImage(output_image_url, dir, taskId);
                });
            });
        }

        /// <summary>
        /// Returns the host to its idle state: run button off and progress stopped.
        /// </summary>
        private void stopGen()
        {
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail.stopProgress();
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // PasteImage yields a file path or null; the preview updates only when that file
            // exists.
            string path = SysUtils.PasteImage();
            if (path != null && File.Exists(path))
            {
                selected_upfile = path;
                showUploadPreview(true);
            }
        }

        /// <summary>
        /// A right-click on the paste area runs the same handler as clicking the paste button.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;  // 阻止事件冒泡到父级，防止触发多次粘贴
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }

        /// <summary>
        /// Clears the shared static first; showUploadPreview(false) then clears the local path and
        /// restores the selection UI.
        /// </summary>
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }

        /// <summary>
        /// Downloads the result to file_path, retrying itself with retryCount + 1 on failure. On
        /// success it updates the UI and history and then saves cloud history; after the last retry
        /// it shows an error and resets the host.
        /// </summary>
        private void doDownImage(string img_url, string file_path, string taskId, int retryCount = 0)
        {
            removeWatermarkAPI.DownloadImg(img_url, file_path, (resp) =>
            {
                if (!resp.IsError())
                {
                    // Progress stops and gened_img_file is set before the UI work, so getGenImage
                    // can already return the new result.
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    gened_img_file = file_path;
                    // The comparison view and the history writes are dispatched through RunOnMain.
                    SysUtils.RunOnMain(() =>
                    {
                        moreDetail.C_MD_MoreDetail.setCompareImages(selected_upfile, file_path, this);

                        // 保存历史记录
                        try
                        {
                            // 复制原图到cache目录作为last_image
                            string cache_dir = SysUtils.GetAppRootPath() + "cache\\RemoveWatermark";
                            FileUtils.CreateDirectory(cache_dir);
                            // The source is copied under a random .jpg name so the history keeps
                            // its own copy even if the original file later changes.
                            string original_img_file = cache_dir + "\\" + ComUtils.GenRandNumString(16) + ".jpg";

                            // Any failure while copying or writing history is only traced, so the
                            // comparison stays shown.
                            System.IO.File.Copy(selected_upfile, original_img_file);

                            // 构造用于历史记录显示的 JSON 数据
                            JObject genData = new JObject();
                            genData["gen_type"] = "RemoveWatermarkAPI";
                            // The description embeds the path of the copied original, so the
                            // history entry points back to the pre-removal image.
                            genData["desc"] = "图片去水印效果图\n\n去水印前:\n\n" + original_img_file;
                            SaveImages.AddAndSaveImageItem(file_path, genData.ToString());

                            // 保存文件关联记录
                            EditHistoryStore.AddHistory(
                              inputPath: selected_upfile,
                              outputPath: file_path,
                              prompt: "",
                              toolApiName: "RemoveWatermarkAPI",
                              toolTitle: "图片去水印"
                            );
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine("保存历史记录失败: " + ex.Message);
                        }
                    });

                    // 保存到服务器历史记录
                    SaveCloudHistory(img_url, taskId);
                }
                else
                {
                    // Example: the first failure has retryCount 0; since 0 < 3, the download is
                    // retried with 1. A failure at retryCount 3 fails the check, so the final
                    // error is shown.
                    if (retryCount < redownCount)
                    {
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(img_url, file_path, taskId, retryCount + 1);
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
        /// Only the first dropped file is used; its extension is not checked here.
        /// </summary>
        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                selected_upfile = files[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview(true);
            }
        }

        #region 继续生成
        /// <summary>
        /// Makes the given image the new source, for example a previous result, and shows it
        /// through RunOnMain.
        /// </summary>
        public void renGenToTop(string img_file)
        {
            selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;
            SysUtils.RunOnMain(() =>
            {
                showUploadPreview(true);
            });
        }
        #endregion

        /// <summary>
        /// Records the result on the server. It is skipped when the URL is empty or no user token
        /// is present, and every outcome is only traced.
        /// </summary>
        private void SaveCloudHistory(string imgUrl, string taskId)
        {
            if (string.IsNullOrEmpty(imgUrl))
            {
                System.Diagnostics.Trace.WriteLine("[RemoveWatermark] 云端历史保存跳过：imgUrl为空");
                return;
            }

            // 检查是否已登录
            var user = Config.get().UserBaseInfo;
            if (user == null || string.IsNullOrEmpty(user.Token))
            {
                System.Diagnostics.Trace.WriteLine("[RemoveWatermark] 用户未登录，跳过云端历史保存");
                return;
            }

            try
            {
                if (serverAPI == null)
                {
                    serverAPI = new ServerAPI();
                }

                Dictionary<string, string> ps = new Dictionary<string, string>();
                ps["img_url"] = imgUrl;
                // A null or empty task id is sent as an empty string.
                ps["task_id"] = string.IsNullOrEmpty(taskId) ? "" : taskId;
                ps["gen_type"] = "RemoveWatermarkAPI"; // 标记工具类型
                // 保存提示词
                ps["prompt"] = DEFAULT_PROMPT;

                // 异步回调中处理结果，避免阻塞当前线程
                serverAPI.save_webai(ps, (resp) =>
                {
                    try
                    {
                        if (resp.isError)
                        {
                            System.Diagnostics.Trace.WriteLine("[RemoveWatermark] 云端历史保存失败: " + resp.GetErrorInfo());
                        }
                        else
                        {
                            // 解析返回的code和msg
                            int code = 0;
                            // A missing or unreadable code leaves 0, and only code 1 counts as
                            // success.
                            try { code = resp.GetInt("code"); } catch { }

                            if (code != 1)
                            {
                                string msg = resp.GetString("msg");
                                System.Diagnostics.Trace.WriteLine(string.Format("[RemoveWatermark] 云端历史保存失败: code={0}, msg={1}", code, msg));
                            }
                            else
                            {
                                System.Diagnostics.Trace.WriteLine("[RemoveWatermark] 云端历史保存成功: task_id=" + taskId);
                            }
                        }
                    }
                    catch (Exception cbEx)
                    {
                        // Exceptions inside the callback are traced here so they do not escape
                        // into the caller of the callback.
                        System.Diagnostics.Trace.WriteLine("[RemoveWatermark] 云端保存回调异常: " + cbEx.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[RemoveWatermark] 云端历史保存异常: " + ex.Message);
            }
        }

    }
}
