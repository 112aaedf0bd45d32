/*
 * Lets the user pick an image by file dialog, paste or drag-and-drop, shows it as a thumbnail in a
 * camera-angle control, and on doGen sends a resized copy together with the control's horizontal
 * angle, vertical angle and zoom to a multi-angle generation API. doGen submits the job and reads
 * back a task id. PollTask then queries that task every 2 seconds: a finished task goes to
 * DownloadResult, or to QueryOssStatus first when no result URL came back. DownloadResult saves
 * the image under cache\images and shows it beside the original. Every failure ends in
 * handleGenError, which resets the run button and progress and shows a message. doInit must run
 * before doGen, because it creates the API clients; the chosen path is also kept in the static
 * MoreDetail.from_selected_upfile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// AI多角度视图面板
    /// </summary>
    public partial class MD_Top_AIMultiAngle : UserControl
    {
        /// <summary>
        /// Owning panel, set in doInit, which drives the run-button state, the progress display and
        /// the before/after comparison.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Lets doInit create the API clients only on its first call; the comparison reset and the
        /// preview restore still run on every call.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Path of the source image; empty means nothing is selected, and doGen refuses to run
        /// unless the file exists on disk.
        /// </summary>
        public string selected_upfile = "";
        private AIDesktopTools.Server.AIMultiAngleGenAPI api = null;
        private AIDesktopTools.Server.ServerAPI serverAPI = null;

        public MD_Top_AIMultiAngle()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            this.resetCompareImage();
            // Restores an image chosen earlier from the static MoreDetail.from_selected_upfile, so
            // the selection survives repeated doInit calls.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                this.selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }
            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);
            if (!isFirstInit) return;

            api = new AIDesktopTools.Server.AIMultiAngleGenAPI();
            serverAPI = new AIDesktopTools.Server.ServerAPI();
            isFirstInit = false;
        }

        public void resetCompareImage()
        {
            moreDetail?.C_MD_MoreDetail?.updateCompareImage("ai_multi_angle_gen_before", "ai_multi_angle_gen_after");
        }

        #region 预设角度

        /// <summary>手动设置视角角度（预设按钮调用）</summary>
        private void SetPresetAngle(double h, double v)
        {
            CameraControl.SetAngles(h, v);
        }

        /// <summary>
        /// The left presets use horizontal 270 and 315, and the right presets use 45 and 90, all
        /// with vertical 0; the top view keeps horizontal 0 and sets vertical 60.
        /// </summary>
        private void Preset_Left90_Click(object sender, MouseButtonEventArgs e) => SetPresetAngle(270, 0);
        private void Preset_Left45_Click(object sender, MouseButtonEventArgs e) => SetPresetAngle(315, 0);
        private void Preset_TopView_Click(object sender, MouseButtonEventArgs e) => SetPresetAngle(0, 60);
        private void Preset_Right45_Click(object sender, MouseButtonEventArgs e) => SetPresetAngle(45, 0);
        private void Preset_Right90_Click(object sender, MouseButtonEventArgs e) => SetPresetAngle(90, 0);

        #endregion

        #region 生成

        public void doGen()
        {
            // Turns the run button back off and stops before any file or network work when there
            // is no usable image.
            if (string.IsNullOrEmpty(selected_upfile) || !File.Exists(selected_upfile))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"));
                return;
            }

            var inputParams = new Dictionary<string, object>();
            var fileParams = new Dictionary<string, object>();

            // The resized copy always goes to the same cache file, so each run overwrites the
            // previous input; 1024 is passed as the maximum length.
            string cache_path = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cache_path);
            string resizedPath = cache_path + "\\temp_multi_angle.jpg";
            ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 1024, resizedPath);
            fileParams["input_image"] = resizedPath;
            // File inputs are nested under the "_FILE_" key, apart from the plain string fields.
            inputParams["_FILE_"] = fileParams;

            // Values are sent as strings with one decimal place, e.g. 315 becomes "315.0" and
            // 22.46 becomes "22.5".
            inputParams["horizontal_angle"] = CameraControl.HorizontalAngle.ToString("F1");
            inputParams["vertical_angle"] = CameraControl.VerticalAngle.ToString("F1");
            inputParams["zoom"] = CameraControl.Zoom.ToString("F1");
            inputParams["num_images"] = "1";

            // The run state and progress are switched on before the request; every failure path
            // later undoes both through handleGenError.
            moreDetail.Update_Btn_Run_Status(true);
            moreDetail.C_MD_MoreDetail?.startProgressTimer(360);

            api.predictions(inputParams, (AIDesktopTools.DataItems.ResponseData resp) =>
            {
                if (resp.IsError())
                {
                    handleGenError(resp.GetErrorInfo());
                    return;
                }

                Trace.WriteLine($"[AIMultiAngle] predictions response: {resp.RawData}");
                // The server accepts a job only with code 1; any other code fails, using its msg
                // when it is non-empty.
                int code = resp.GetInt("code");
                if (code != 1)
                {
                    string msg = resp.GetString("msg");
                    handleGenError(!string.IsNullOrEmpty(msg) ? msg : "提交失败");
                    return;
                }

                // The task id is read from msg.request_id first, then from msg.id.
                string taskId = GetRespValue(resp, "msg.request_id", "msg.id");
                if (string.IsNullOrEmpty(taskId))
                {
                    handleGenError("未获取到任务ID");
                    return;
                }

                PollTask(taskId, 0);
            });
        }

        /// <summary>
        /// Polls recursively: each unfinished response schedules the next query itself, so at most
        /// one query per task is pending at a time; retry counts the queries after the first.
        /// </summary>
        private void PollTask(string taskId, int retry = 0)
        {
            api.query(taskId, (AIDesktopTools.DataItems.ResponseData resp) =>
            {
                if (resp.IsError())
                {
                    handleGenError(resp.GetErrorInfo());
                    return;
                }

                // Status can sit under msg or data; a missing status counts as processing, and
                // lower-casing lets "Succeeded" match.
                string status = GetRespValue(resp, "msg.status", "data.status");
                if (string.IsNullOrEmpty(status)) status = "processing";
                status = status.ToLower();

                if (status == "succeeded" || status == "completed")
                {
                    // Four result locations are tried in order; a finished task with none of them
                    // falls back to QueryOssStatus instead of failing.
                    string output = GetRespValue(resp, "msg.oss_url", "msg.output", "data.oss_url", "data.output");
                    if (string.IsNullOrEmpty(output))
                    {
                        QueryOssStatus(taskId, 0);
                        return;
                    }

                    DownloadResult(output, 0);
                }
                else if (status == "failed" || status == "canceled" || status == "cancelled")
                {
                    string error = GetRespValue(resp, "msg.error", "data.error");
                    handleGenError(!string.IsNullOrEmpty(error) ? error : "生成失败，请稍后重试");
                }
                else
                {
                    // Any status other than succeeded, completed, failed, canceled or cancelled
                    // counts as still running, including an empty status, so this branch queries
                    // the same task again after a 2 second wait, until the 360 of the progress
                    // display has passed.
                    if (retry >= 360 / 2)
                    {
                        handleGenError("生成失败，请稍后重试");
                        return;
                    }
                    // The delay runs on a pool thread, so the callback returns at once and the
                    // next PollTask starts from that thread.
                    Task.Run(async () =>
                    {
                        await Task.Delay(2000);
                        PollTask(taskId, retry + 1);
                    });
                }
            });
        }

        /// <summary>
        /// Accepts a result only when the URL is non-empty and the status equals "completed",
        /// ignoring case; error replies also retry. Retries 0 to 4 wait and repeat, and retry 5
        /// fails, so at most 6 queries are sent.
        /// </summary>
        private void QueryOssStatus(string taskId, int retry = 0)
        {
            api.query_oss_status(taskId, (AIDesktopTools.DataItems.ResponseData resp) =>
            {
                if (!resp.IsError())
                {
                    string ossUrl = GetRespValue(resp, "msg.oss_url", "data.oss_url");
                    string status = GetRespValue(resp, "msg.status", "data.status");
                    if (!string.IsNullOrEmpty(ossUrl) && "completed".Equals(status, StringComparison.OrdinalIgnoreCase))
                    {
                        DownloadResult(ossUrl, 0);
                        return;
                    }
                }

                if (retry >= 5)
                {
                    handleGenError("获取生成结果失败，请稍后重试");
                    return;
                }

                Task.Run(async () =>
                {
                    await Task.Delay(2000);
                    QueryOssStatus(taskId, retry + 1);
                });
            });
        }

        /// <summary>
        /// A failed download is retried at once, with no delay, up to 3 more times, giving 4
        /// attempts; each attempt builds a fresh file path.
        /// </summary>
        private void DownloadResult(string imageUrl, int retry = 0)
        {
            if (string.IsNullOrEmpty(imageUrl))
            {
                handleGenError("未获取到图片链接");
                return;
            }

            string file_path = SysUtils.GetAppRootPath() + "cache\\images";
            FileUtils.CreateDirectory(file_path);
            // The random 16-character name from ComUtils.GenRandNumString keeps results of
            // separate runs from sharing one file.
            file_path += "\\" + ComUtils.GenRandNumString(16) + ".png";

            api.downloadImg(imageUrl, file_path, (AIDesktopTools.DataItems.ResponseData resp) =>
            {
                if (!resp.IsError())
                {
                    // Run state and progress are reset before the comparison and history updates,
                    // which go through SysUtils.RunOnMain.
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail?.stopProgress();
                    SysUtils.RunOnMain(() =>
                    {
                        moreDetail.C_MD_MoreDetail?.setCompareImages(selected_upfile, file_path, this);
                        // Local history pairs the original path with the downloaded file.
                        EditHistoryStore.AddHistory(selected_upfile, file_path, "", "AIMultiAngleGenAPI", "AI Multi-Angle");
                        // 保存到云端历史
                        try
                        {
                            // Cloud history gets the remote image URL rather than the local file.
                            // The null callback means its result is not checked, and a thrown
                            // exception is only traced, so the displayed result stays.
                            var histParams = new Dictionary<string, string>()
                            {
                                { "img_url", imageUrl },
                                { "gen_type", "AIMultiAngleGenAPI" }
                            };
                            serverAPI?.save_webai(histParams, null);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("⚠ MultiAngle 云端历史同步失败: " + ex.Message);
                        }
                    });
                }
                else if (retry < 3)
                {
                    DownloadResult(imageUrl, retry + 1);
                }
                else
                {
                    handleGenError("下载图片失败");
                }
            });
        }

        /// <summary>
        /// Common exit for every failure, called from API callbacks and pool threads, so the UI
        /// work is routed through SysUtils.RunOnMain.
        /// </summary>
        private void handleGenError(string msg)
        {
            SysUtils.RunOnMain(() =>
            {
                moreDetail?.Update_Btn_Run_Status(false);
                moreDetail?.C_MD_MoreDetail?.stopProgress();
                MessageBoxUtils.Error(msg);
            });
        }

        /// <summary>
        /// Returns the first non-empty value among the paths in order, skipping empty paths, or ""
        /// when none matches; e.g. with only data.status set to "completed", ("msg.status",
        /// "data.status") returns "completed".
        /// </summary>
        private string GetRespValue(AIDesktopTools.DataItems.ResponseData resp, params string[] paths)
        {
            foreach (var path in paths)
            {
                if (string.IsNullOrEmpty(path)) continue;
                var val = resp.GetString(path);
                if (!string.IsNullOrEmpty(val)) return val;
            }
            return "";
        }

        #endregion

        #region 上传与预览

        /// <summary>show upload preview</summary>
        private void showUploadPreview(bool isShow = true)
        {
            // Hiding also empties selected_upfile, so a later doGen stops at its missing-image
            // check.
            if (!isShow)
            {
                SP_EmptyState.Visibility = Visibility.Visible;
                CameraControl.Visibility = Visibility.Collapsed;
                SP_Presets.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                CameraControl.Reset();
                selected_upfile = "";
                return;
            }

            // 隐藏空状态，显示相机控制器和预设面板
            Img_ClearUploadPreview.Visibility = Visibility.Visible;
            SP_EmptyState.Visibility = Visibility.Collapsed;
            CameraControl.Visibility = Visibility.Visible;
            SP_Presets.Visibility = Visibility.Visible;

            // 设置多角度控制器的缩略图
            try
            {
                // Decodes at width 200 with OnLoad, so the file is read completely during EndInit;
                // Freeze makes the bitmap usable from other threads. A load failure is swallowed,
                // leaving the controls visible without a thumbnail.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(selected_upfile);
                bmp.DecodePixelWidth = 200;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                CameraControl.SetThumbnail(bmp);
            }
            catch { }

            // 同时更新右侧裁切预览
            if (moreDetail != null)
            {
                moreDetail.showUploadPreview(selected_upfile);
            }
        }

        private void Btn_SelectImage_Click(object sender, MouseButtonEventArgs e)
        {
            // The filter limits the dialog to png, jpg and jpeg files.
            FileUtils.OpenFileSelect((isSelected, filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview(true);
                }
            }, "*.png,*.jpg,*.jpeg|*.png;*.jpg;*.jpeg");
        }

        private void Btn_PasteImage_Click(object sender, MouseButtonEventArgs e)
        {
            // PasteImage returns a file path or null, and the panel changes only when that file
            // exists.
            string filename = SysUtils.PasteImage();
            if (filename != null && File.Exists(filename))
            {
                this.selected_upfile = filename;
                showUploadPreview(true);
            }
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Shows the copy effect only for file drops; other data is refused.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }
        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first dropped path is used.
                string[] paths = ((string[])e.Data.GetData(DataFormats.FileDrop));
                this.selected_upfile = paths[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview(true);
            }
        }
        private void Img_ClearUploadPreview_Click(object sender, MouseButtonEventArgs e)
        {
            // Clearing the static path keeps the next doInit from restoring the removed image.
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }

        #endregion
    }
}
