/*
 * A WPF control that turns a photo of a furnished room into an image of the same room emptied by a
 * remote prediction service, then shows the original and the result side by side in the parent
 * MoreDetail. The user picks the input through a file dialog, the clipboard or drag and drop, and
 * it can also come back from MoreDetail.from_selected_upfile. doGen uploads a resized copy with
 * the fixed prompt, queries the returned task id and downloads the output image, retrying if the
 * download fails. After a successful download it stores a local saved-image entry, an edit history
 * entry and a silent cloud history record. doInit must run before the other methods, because they
 * all use moreDetail.
 */
using AIDesktopTools.DataItems;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_RoomFurnRemove : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set in doInit; almost every method dereferences it, so calling them earlier throws a
        /// NullReferenceException.
        /// </summary>
        MoreDetail moreDetail;

        /// <summary>
        /// Empty until a download succeeds, so getGenImage returns null before the first result.
        /// </summary>
        string gened_img_file = "";
        /// <summary>
        /// Path of the current input image; showUploadPreview(false) resets it to empty, which
        /// makes doGen refuse to run.
        /// </summary>
        string selected_upfile = "";
        /// <summary>
        /// Snapshot of the input taken when doGen starts, so the comparison and history use the
        /// image that was actually sent even if the user picks another one while waiting.
        /// </summary>
        string gen_src_file = "";

        /// <summary>
        /// Ensures the API clients are created once, however many times doInit is called.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Extra download attempts after the first failure, so a result gets at most four attempts
        /// (retryCount 0 to 3).
        /// </summary>
        private int redownCount = 3;
        private ReplicateAIRedrawAPI replicateAIRedrawAPI;
        private ServerAPI serverAPI;

        // 固定的房间移除提示词
        private const string DEFAULT_PROMPT = "Remove all furniture, decorations, carpets, rugs, and movable objects from this interior space to create an empty room. Preserve all architectural elements including walls, floors, ceilings, windows, doors, built-in fixtures, moldings, and lighting fixtures. Maintain the original lighting conditions, textures, and perspective. Fill any areas where furniture, carpets, or rugs were removed with appropriate floor or wall surfaces that match the existing materials and patterns. Output a clean, photorealistic image of the empty room with consistent lighting and natural shadows, as if the furniture and carpets were never there.";

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        
        public MD_RoomFurnRemove()
        {
            InitializeComponent();



            // Makes the XAML bindings resolve against this control itself.
            this.DataContext = this;

        }

        /// <summary>
        /// Restores a previously chosen image from the shared static and resets the comparison
        /// view; only the first call goes on to create the API clients. moreDetail is assigned
        /// first because showUploadPreview forwards the path to it.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                this.selected_upfile = MoreDetail.from_selected_upfile;
                this.showUploadPreview();
            }

            if (!this.isFirstInit)
            {
                this.resetCompareImage();
                return;
            }

            this.isFirstInit = false;

            this.resetCompareImage();

            this.replicateAIRedrawAPI = new ReplicateAIRedrawAPI();
            this.serverAPI = new ServerAPI();
        }

        /// <summary>
        /// Puts the parent's comparison view back to this tool's two named placeholder images,
        /// clearing any earlier result.
        /// </summary>
        public void resetCompareImage()
        {
            this.moreDetail.C_MD_MoreDetail.updateCompareImage("clearfurniture_before", "clearfurniture_after");
        }

        /// <summary>
        /// Shows the copy cursor only for file drops; any other dragged data is refused.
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

        public void handleUploadPreview(string img_file)
        {
            
        }


        /// <summary>
        /// Returns null when no result has been downloaded yet or the file has since been removed.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource getGenImage()
        {
            if (File.Exists(gened_img_file))
            {
                return ImageUtils.getImageSource(gened_img_file);
            }

            return null;
        }

        /// <summary>
        /// The choice is also written to the shared static, so a later doInit shows the same image
        /// again.
        /// </summary>
        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect(
                (isSelected, filename) =>
                {
                    if (isSelected)
                    {
                        this.selected_upfile = filename;
                        MoreDetail.from_selected_upfile = this.selected_upfile;

                        this.showUploadPreview();
                    }
                }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        /// <summary>
        /// With isShow false it hides the preview, brings back the selection controls and clears
        /// selected_upfile, but it leaves the shared static to the caller. With true it loads the
        /// image and passes the path on to the parent.
        /// </summary>
        private void showUploadPreview(Boolean isShow = true)
        {
            if (!isShow)
            {
                this.Img_UploadPreview.Visibility = System.Windows.Visibility.Collapsed;

                this.TBL_Select_Image_Desc.Visibility = System.Windows.Visibility.Visible;
                this.Btn_Select_Image.Visibility = System.Windows.Visibility.Visible;
                this.Btn_Patse_Image.Visibility = System.Windows.Visibility.Visible;

                this.Img_ClearUploadPreview.Visibility = System.Windows.Visibility.Collapsed;

                this.selected_upfile = "";

                return;
            }

            this.Img_ClearUploadPreview.Visibility = System.Windows.Visibility.Visible;

            this.Img_UploadPreview.Source = ImageUtils.getImageSource(this.selected_upfile);
            this.Img_UploadPreview.Visibility = System.Windows.Visibility.Visible;

            this.TBL_Select_Image_Desc.Visibility = System.Windows.Visibility.Collapsed;
            this.Btn_Select_Image.Visibility = System.Windows.Visibility.Collapsed;
            this.Btn_Patse_Image.Visibility = System.Windows.Visibility.Collapsed;

            this.moreDetail.showUploadPreview(this.selected_upfile);
        }

        /// <summary>
        /// Builds the request as a dictionary in which the "_FILE_" entry holds the file
        /// parameters. The prediction call only returns a task id, the query call then returns the
        /// output URL, and doDownImage finishes the work; each failure along the way calls stopGen
        /// and shows an error.
        /// </summary>
        public void doGen()
        {
            Dictionary<string, object> Params = new Dictionary<string, object>();
            Dictionary<string, object> Files = new Dictionary<string, object>();
            if (!File.Exists(this.selected_upfile))
            {
                this.moreDetail.Update_Btn_Run_Status(false);

                MessageBoxUtils.Error("请选择原图");
                return;
            }


            this.gen_src_file = this.selected_upfile;
            // The root path is joined directly to "cache", so it has to end with a separator.
            string cacheDir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cacheDir);
            // A fixed name, so each run overwrites the previous temporary upload.
            string sendFile = cacheDir + "\\temp_room_furn_remove_original_img.png";

            // A resized copy with a maximum length of 1024 is what gets uploaded; the original
            // file is never sent.
            ImageUtils.ResizeImageByMaxLenAndSave(this.selected_upfile, 1024, sendFile, null);
            Files["input_image"] = sendFile;

            Params["_FILE_"] = Files;

            Params["prompt"] = DEFAULT_PROMPT;
            Params["api_model"] = "RoomFurnRemoveAPI";

            this.moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            this.replicateAIRedrawAPI.predictions(Params, (ResponseData resp) =>
            {
                Trace.WriteLine(resp.RawData);

                if (!resp.IsError())
                {
                    // An empty id counts as failure, because the same id is needed for the query
                    // and for the cloud history.
                    string task_id = resp.GetString("msg.id");
                    if (task_id.Length == 0)
                    {
                        this.stopGen();
                        MessageBoxUtils.HCError("生成失败", "错误");

                        return;
                    }

                    this.replicateAIRedrawAPI.query(task_id, (resp2) =>
                    {
                        if (!resp2.IsError())
                        {

                            // A successful query can still lack an output URL, and this is
                            // reported separately.
                            string genImgUrl = resp2.GetString("msg.output");

                            if (string.IsNullOrEmpty(genImgUrl))
                            {
                                this.stopGen();
                                MessageBoxUtils.HCError("生成失败：未获取到图片", "错误");

                                return;
                            }

                            // A random 16-character name, so earlier results in cache\images are
                            // not overwritten.
                            string img_file_name = ComUtils.GenRandNumString(16) + ".png";
                            string img_target_dir = SysUtils.GetAppRootPath() + "cache\\images";
                            FileUtils.CreateDirectory(img_target_dir);
                            string img_save_file_name = img_target_dir + "\\" + img_file_name;

                            this.doDownImage(genImgUrl, img_save_file_name, task_id);
                        }
                        else
                        {
                            this.stopGen();
                            string message = resp2.GetErrorInfo();
                            if (string.IsNullOrEmpty(message))
                            {
                                message = "生成失败，请稍后重试";
                            }
                            MessageBoxUtils.HCError(message, "错误");
                        }
                    });
                }
                else
                {
                    this.stopGen();
                    string message = resp.GetErrorInfo();
                    if (string.IsNullOrEmpty(message))
                    {
                        message = "提交任务失败，请检查网络或稍后重试";
                    }
                    MessageBoxUtils.HCError(message, "错误");
                }
            });

        }

        /// <summary>
        /// Shared by the failure paths: it re-enables the run button state and stops the progress
        /// display.
        /// </summary>
        private void stopGen()
        {
            this.moreDetail.Update_Btn_Run_Status(false);
            this.moreDetail.C_MD_MoreDetail.stopProgress();
        }

        /// <summary>
        /// Unlike selecting a file or dropping one, pasting does not write
        /// MoreDetail.from_selected_upfile, so doInit does not restore a pasted image.
        /// </summary>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string pastePath = SysUtils.PasteImage();

            if (pastePath != null && File.Exists(pastePath))
            {
                this.selected_upfile = pastePath;

                this.showUploadPreview();
            }
        }

        /// <summary>
        /// A right-click on the paste area is sent to the paste button's click; Handled keeps the
        /// event from reaching parent elements.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;

            ElementController.TriggerBorderClickEvent(this.Btn_Patse_Image);
        }

        /// <summary>
        /// The static is cleared first so that the next doInit does not show the removed image
        /// again.
        /// </summary>
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MoreDetail.from_selected_upfile = "";
            this.showUploadPreview(false);
        }

        /// <summary>
        /// Retries by calling itself with retryCount + 1. Example: failures at 0, 1 and 2 each show
        /// "retrying" and try again, and a failure at 3 shows the final error and stops the
        /// progress.
        /// </summary>
        private void doDownImage(string img_url, string file_path, string taskId, int retryCount = 0)
        {
            this.replicateAIRedrawAPI.downloadImg(img_url, file_path, (ResponseData resp) =>
            {
                if (!resp.IsError())
                {
                    this.moreDetail.Update_Btn_Run_Status(false);
                    this.moreDetail.C_MD_MoreDetail.stopProgress();
                    // Set before the UI work is queued, so getGenImage can already return the
                    // result.
                    this.gened_img_file = file_path;

                    // The comparison and history work runs on the UI thread, because the download
                    // callback may arrive on another thread.
                    SysUtils.RunOnMain(() =>
                    {
                        moreDetail.C_MD_MoreDetail.setCompareImages(this.gen_src_file, file_path, this);

                        try
                        {
                            string cacheDir = SysUtils.GetAppRootPath() + "cache\\RoomFurnRemove";
                            FileUtils.CreateDirectory(cacheDir);
                            string dst = cacheDir + "\\" + ComUtils.GenRandNumString(16) + ".jpg";

                            // Copies the source under a new random name, so the history text
                            // refers to a copy kept apart from the user's original file.
                            File.Copy(this.gen_src_file, dst);

                            JObject item = new JObject();
                            item["gen_type"] = "RoomFurnRemoveAPI";
                            // The description ends with the path of that copy, which links the
                            // saved result to its before image.
                            item["desc"] = "房间家具移除效果图\n\n移除前效果图:\n\n" + dst;

                            SaveImages.AddAndSaveImageItem(file_path, item.ToString());

                            EditHistoryStore.AddHistory(this.gen_src_file, file_path, "", "RoomFurnRemoveAPI", "房间家具移除");
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("保存历史记录失败: " + ex.Message);
                        }
                    });

                    // Runs on the callback thread, whether or not the local saving succeeded.
                    SaveCloudHistory(img_url, taskId);
                }
                else
                {
                    if (retryCount < this.redownCount)
                    {
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        this.doDownImage(img_url, file_path, taskId, retryCount + 1);
                        return;
                    }

                    MessageBoxUtils.Error("下载失败");
                    this.moreDetail.Update_Btn_Run_Status(false);
                    this.moreDetail.C_MD_MoreDetail.stopProgress();
                }
            });
        }

        /// <summary>
        /// Only the first dropped file is used, and unlike the file dialog its extension is not
        /// checked here.
        /// </summary>
        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

                string firstFile = files[0];

                this.selected_upfile = firstFile;

                MoreDetail.from_selected_upfile = this.selected_upfile;

                this.showUploadPreview();
            }
        }

        /// <summary>
        /// Makes the given image the new input; the preview update is sent to the UI thread because
        /// it touches controls.
        /// </summary>
        public void renGenToTop(string img_file)
        {
            this.selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;

            SysUtils.RunOnMain(() =>
            {
                this.showUploadPreview();
            });
        }

        // 保存到线上历史（静默）
        private void SaveCloudHistory(string imgUrl, string taskId)
        {
            if (string.IsNullOrEmpty(imgUrl))
            {
                Trace.WriteLine("[RoomFurnRemove] 云端历史保存跳过：imgUrl为空");
                return;
            }

            if (Config.get().UserBaseInfo == null || string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                Trace.WriteLine("[RoomFurnRemove] 用户未登录，跳过云端历史保存");
                return;
            }

            try
            {
                // Created here if it is still null, so this path also works when doInit has not
                // created it.
                if (this.serverAPI == null)
                {
                    this.serverAPI = new ServerAPI();
                }
                var args = new System.Collections.Generic.Dictionary<string, string>
                {
                    { "img_url", imgUrl },
                    { "task_id", string.IsNullOrEmpty(taskId) ? "" : taskId },
                    { "gen_type", "RoomFurnRemoveAPI" },
                    { "prompt", DEFAULT_PROMPT }
                };
                this.serverAPI.save_webai(args, (ResponseData resp) =>
                {
                    try
                    {
                        // isError covers a request that failed; a reply that arrived is then
                        // checked by its code.
                        if (resp.isError)
                        {
                            Trace.WriteLine("[RoomFurnRemove] 云端历史保存失败: " + resp.GetErrorInfo());
                            return;
                        }

                        int code = 0;
                        // A missing or unreadable code leaves 0, so only an explicit code of 1
                        // counts as success.
                        try { code = resp.GetInt("code"); } catch { }
                        if (code != 1)
                        {
                            string msg = resp.GetString("msg");
                            Trace.WriteLine($"[RoomFurnRemove] 云端历史保存失败: code={code}, msg={msg}");
                            return;
                        }

                        Trace.WriteLine("[RoomFurnRemove] 云端历史保存成功: task_id=" + taskId);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[RoomFurnRemove] 云端保存回调异常: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[RoomFurnRemove] 云端历史保存异常: " + ex.Message);
            }
        }
    }
}
