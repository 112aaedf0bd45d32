/*
 * Drives a UI panel that takes one source image, sends it to a remote editing service as a
 * "furniture_list" job, and shows the result beside the original. The image comes from a file
 * dialog, a paste, a drag-and-drop, or the path kept in MoreDetail.from_selected_upfile, and
 * selected_upfile holds it for every later step. doGen resizes a copy and submits it, then
 * PollTask queries the task every 3 seconds until it succeeds, fails or runs out of retries. On
 * success doDownImage fetches the output on a worker thread, passes the UI updates to the main
 * thread, and records local and cloud history. doInit must run before doGen, because it creates
 * the API clients that doGen and PollTask use.
 */
using Newtonsoft.Json.Linq;
using AIDesktopTools.Utils;
using AIDesktopTools.DataItems;
using static AIDesktopTools.Utils.HttpUtils;
using AIDesktopTools.Server;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.Expando;
using System.Security;
using System.Security.AccessControl;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIDesktopTools.Modules.Components;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_SoftDecoration.xaml 的交互逻辑
    /// </summary>
    public partial class MD_SoftDecoration : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Host set by doInit; the run button, progress display, compare view and upload preview
        /// are all driven through it.
        /// </summary>
        private MoreDetail moreDetail;
        private SolveLiaEditAPI solveLiaEditAPI;
        private ServerAPI serverAPI;
        /// <summary>
        /// Path of the last downloaded result; it stays empty until a download succeeds, so
        /// getGenImage returns null before then.
        /// </summary>
        private string gened_img_file = "";//生成的图片
        /// <summary>
        /// Cleared to empty when the preview is hidden; doGen refuses to run unless this names an
        /// existing file.
        /// </summary>
        private string selected_upfile = "";//选择的图片是哪一个
        /// <summary>
        /// Upper bound on status queries per task; with a 3 second wait between queries, a task
        /// gets about 60 × 3 = 180 seconds before it times out.
        /// </summary>
        private const int MAX_POLL_RETRY = 60;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MD_SoftDecoration()
        {
            InitializeComponent();
            // Binds the XAML to this instance, so its bindings resolve against the control's own
            // members.
            this.DataContext = this;
        }

        /// <summary>
        /// Guards the one-time setup in doInit, so later calls keep the existing API clients.
        /// </summary>
        private bool isFirstInit = true;

        public void doInit(MoreDetail moreDetail)
        {
            // A selection made earlier is restored from the static MoreDetail field; this runs
            // before the first-init check, so it happens on every call.
            this.moreDetail = moreDetail;
            //判断是否有值
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }
            // Repeat calls only reset the compare view and return, keeping the clients created on
            // the first call.
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            isFirstInit = false;
            resetCompareImage();

            solveLiaEditAPI = new SolveLiaEditAPI();
            serverAPI = new ServerAPI();
        }

        public void resetCompareImage()
        {
            // Passes the fixed before/after identifiers to the compare view; doInit calls this on
            // every entry.
            moreDetail.C_MD_MoreDetail.updateCompareImage("furlist_before", "furlist_after");
        }

        private void G_UploadImage_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // Only file drops are accepted; anything else gets the no-drop effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        public void handleUploadPreview(string img_file)
        {
        }

        /// <summary>
        /// 获取生成的大图
        /// </summary>
        /// <returns></returns>
        public BitmapSource getGenImage()
        {
            // Returns null while no result has been downloaded, because gened_img_file starts
            // empty.
            if (System.IO.File.Exists(gened_img_file))
            {
                return ImageUtils.getImageSource(gened_img_file);
            }
            return null;
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a confirmed choice changes the selection. The path is also stored in the static
            // MoreDetail field so that doInit can restore it.
            FileUtils.OpenFileSelect((bool isSelected, string filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview();
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        private void showUploadPreview(bool isShow = true)
        {
            // Hiding brings back the select and paste controls and clears selected_upfile, so a
            // later doGen fails its file check.
            if (!isShow)
            {
                Img_UploadPreview.Visibility = System.Windows.Visibility.Hidden;
                TBL_Select_Image_Desc.Visibility = System.Windows.Visibility.Visible;
                Btn_Select_Image.Visibility = System.Windows.Visibility.Visible;
                Btn_Patse_Image.Visibility = System.Windows.Visibility.Visible;
                Img_ClearUploadPreview.Visibility = System.Windows.Visibility.Hidden;
                selected_upfile = "";
            }
            else
            {
                // Showing loads selected_upfile into the preview and forwards the same path to the
                // host.
                Img_ClearUploadPreview.Visibility = System.Windows.Visibility.Visible;
                Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
                Img_UploadPreview.Visibility = System.Windows.Visibility.Visible;
                TBL_Select_Image_Desc.Visibility = System.Windows.Visibility.Hidden;
                Btn_Select_Image.Visibility = System.Windows.Visibility.Hidden;
                Btn_Patse_Image.Visibility = System.Windows.Visibility.Hidden;
                this.moreDetail.showUploadPreview(selected_upfile);
            }
        }

        public void doGen()
        {
            // Also covers an empty selection, since the path is cleared to empty whenever the
            // preview is hidden.
            if (!File.Exists(selected_upfile))
            {
                this.moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择原图");
                return;
            }

            // The resized copy goes to a fixed name under cache, so each run overwrites the
            // previous temp file.
            string save_dir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(save_dir);
            string tmp_save_file = save_dir + "\\temp_soft_decoration_original_img.png";
            // 1024 is the length limit handed to the resize helper, along with the temp path that
            // is then uploaded instead of the original.
            ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 1024, tmp_save_file);

            // Progress starts before the submit, so every failure path below can stop it through
            // StopGen.
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            solveLiaEditAPI.SoftDecorationDiagram(tmp_save_file, "furniture_list",
                (ResponseData resp) =>
                {
                    Trace.WriteLine($"[SoftDecoration] Submit response: {resp.RawData}");
                    if (!resp.IsError())
                    {
                        // The task id comes from msg.id; without it there is nothing to poll, so
                        // the run ends here.
                        string taskId = resp.GetString("msg.id");
                        if (string.IsNullOrEmpty(taskId))
                        {
                            StopGen();
                            MessageBoxUtils.HCError("生成失败", "错误");
                            return;
                        }
                        PollTask(taskId);
                    }
                    else
                    {
                        StopGen();
                        string error = resp.GetErrorInfo();
                        // Falls back to a fixed message when the service returns no error text.
                        if (string.IsNullOrEmpty(error)) error = "提交任务失败，请检查网络或稍后重试";
                        MessageBoxUtils.HCError(error, "错误");
                    }
                });
        }

        private void PollTask(string taskId, int retry = 0)
        {
            // Checked before each query, so retry values 0 to 59 send a query and 60 ends the run
            // with a timeout.
            if (retry >= MAX_POLL_RETRY)
            {
                StopGen();
                MessageBoxUtils.HCError("生成超时，请稍后重试", "错误");
                return;
            }

            solveLiaEditAPI.Query(taskId, (ResponseData responseData) =>
            {
                Trace.WriteLine($"[SoftDecoration] Query response: {responseData.RawData}");
                // A status field of 0 or a transport error ends polling at once, before msg.status
                // is read.
                if (responseData.GetInt("status") == 0 || responseData.isError)
                {
                    StopGen();
                    MessageBoxUtils.HCError(responseData.GetErrorInfo() ?? "查询失败", "错误");
                    return;
                }

                // Lowercased and defaulted to empty, so a missing status falls through to the
                // wait-and-retry branch.
                string status = responseData.GetString("msg.status")?.ToLower() ?? "";

                if (status == "succeeded" || status == "completed")
                {
                    string output_url = responseData.GetString("msg.output");
                    if (string.IsNullOrEmpty(output_url))
                    {
                        StopGen();
                        MessageBoxUtils.HCError("生成失败：未获取到图片", "错误");
                        return;
                    }

                    // The result is stored under cache\images with a name made of
                    // GenRandNumString(16) plus ".png".
                    string img_name = ComUtils.GenRandNumString(16) + ".png";
                    string root_path = SysUtils.GetAppRootPath() + "cache\\images";
                    FileUtils.CreateDirectory(root_path);
                    root_path = root_path + "\\" + img_name;
                    doDownImage(output_url, root_path, taskId);
                }
                else if (status == "failed" || status == "error")
                {
                    StopGen();
                    MessageBoxUtils.HCError("生成失败，请稍后重试", "错误");
                }
                else
                {
                    // Any other status schedules the next query after 3 seconds with retry raised
                    // by one; for example, the 10th pending reply (retry 9) queues retry 10.
                    Task.Run(async () =>
                    {
                        await Task.Delay(3000);
                        PollTask(taskId, retry + 1);
                    });
                }
            });
        }

        private void StopGen()
        {
            // Shared by every failure path in doGen and PollTask; it releases the run button and
            // stops the progress display.
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail.stopProgress();
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A null result, or a path that does not exist, leaves the current selection
            // unchanged.
            string paste_save_file = SysUtils.PasteImage();
            if (paste_save_file != null)
            {
                if (File.Exists(paste_save_file))
                {
                    selected_upfile = paste_save_file;
                    showUploadPreview();
                }
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the right click goes no further; the paste button's click is then
            // triggered, so a right click pastes too.
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clears the static copy as well, so the next doInit does not restore the removed
            // image.
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }

        /// <summary>
        /// Number of re-downloads allowed after the first attempt. retryCount 0 to 2 retry and 3
        /// gives up, so there are at most 4 attempts.
        /// </summary>
        int redownCount = 3;
        private void doDownImage(string img_url, string file_path, string taskId, int retryCount = 0)
        {
            // The blocking download runs on a worker thread, and the UI work is passed back with
            // RunOnMain.
            Task.Run(() =>
            {
                try
                {
                    using (WebClient myWebClient = new WebClient())
                    {
                        byte[] buffer = myWebClient.DownloadData(img_url);
                        File.WriteAllBytes(file_path, buffer);
                    }
                    // Set before the UI update, so getGenImage can already return the new result.
                    gened_img_file = file_path;
                    SysUtils.RunOnMain(() =>
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        moreDetail.C_MD_MoreDetail.setCompareImages(selected_upfile, file_path, this);

                        try
                        {
                            // A copy of the original is kept under cache\SoftDecoration, so the
                            // saved description still points to it after the selection changes.
                            string original_save_dir = SysUtils.GetAppRootPath() + "cache\\SoftDecoration";
                            FileUtils.CreateDirectory(original_save_dir);
                            string original_file = original_save_dir + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                            File.Copy(selected_upfile, original_file);
                            JObject descJson = new JObject();
                            descJson["gen_type"] = "SolveLiaEditAPI";
                            descJson["desc"] = "软装清单提取效果图\n\n原效果图:\n\n" + original_file;
                            SaveImages.AddAndSaveImageItem(file_path, descJson.ToString());

                            EditHistoryStore.AddHistory(selected_upfile, file_path, "", "SolveLiaEditAPI", "软装清单提取");
                        }
                        catch (Exception ex)
                        {
                            // History failures are only traced, because the result has already
                            // been shown.
                            Trace.WriteLine("保存历史记录失败: " + ex.Message);
                        }
                    });

                    // Runs on the worker thread right after the UI work is queued, without waiting
                    // for that work to finish.
                    SaveCloudHistory(img_url, taskId);
                }
                catch (Exception)
                {
                    // An exception from the download, the file write or the scheduling leads here.
                    // Each retry starts a new worker with retryCount + 1.
                    if (retryCount < redownCount)
                    {
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(img_url, file_path, taskId, retryCount + 1);
                    }
                    else
                    {
                        MessageBoxUtils.Error("下载失败");
                        SysUtils.RunOnMain(() =>
                        {
                            moreDetail.Update_Btn_Run_Status(false);
                            moreDetail.C_MD_MoreDetail.stopProgress();
                        });
                    }
                }
            });
        }

        private void G_UploadImage_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first dropped path is used.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                selected_upfile = files[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview(true);
            }
        }

        /// <summary>
        /// Can be called from outside the UI thread: the fields are set directly, and only the
        /// preview update is sent to the main thread.
        /// </summary>
        public void renGenToTop(string img_file)
        {
            selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;
            SysUtils.RunOnMain(() =>
            {
                this.showUploadPreview(true);
            });
        }

        private void SaveCloudHistory(string imgUrl, string taskId)
        {
            if (string.IsNullOrEmpty(imgUrl))
            {
                Trace.WriteLine("[SoftDecoration] 云端历史保存跳过：imgUrl为空");
                return;
            }

            // Cloud history needs a login token; without one the save is skipped, leaving only a
            // trace line.
            if (Config.get().UserBaseInfo == null || string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                Trace.WriteLine("[SoftDecoration] 用户未登录，跳过云端历史保存");
                return;
            }

            try
            {
                // Created here if doInit has not made one yet.
                if (serverAPI == null)
                {
                    serverAPI = new ServerAPI();
                }

                // task_id is sent as an empty string when none is given, and prompt is always
                // empty for this job.
                Dictionary<string, string> args = new Dictionary<string, string>
                {
                    { "img_url", imgUrl },
                    { "task_id", string.IsNullOrEmpty(taskId) ? "" : taskId },
                    { "gen_type", "SolveLiaEditAPI_SoftDecoration" },
                    { "prompt", "" }
                };

                serverAPI.save_webai(args, (ResponseData resp) =>
                {
                    try
                    {
                        if (resp.isError)
                        {
                            Trace.WriteLine($"[SoftDecoration] 云端历史保存失败: {resp.GetErrorInfo()}");
                            return;
                        }

                        // A missing or unreadable code stays 0 and so counts as a failure; only
                        // code 1 means success.
                        int code = 0;
                        try { code = resp.GetInt("code"); } catch { }

                        if (code != 1)
                        {
                            string msg = resp.GetString("msg");
                            Trace.WriteLine($"[SoftDecoration] 云端历史保存失败: code={code}, msg={msg}");
                            return;
                        }

                        Trace.WriteLine($"[SoftDecoration] 云端历史保存成功: task_id={taskId}");
                    }
                    catch (Exception ex)
                    {
                        // Exceptions inside the callback are traced so they do not escape into the
                        // caller of the callback.
                        Trace.WriteLine($"[SoftDecoration] 云端保存回调异常: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SoftDecoration] 云端历史保存异常: {ex.Message}");
            }
        }
    }
}
