/*
 * A control for cloud layout generation: the user picks a constraint image by file dialog, paste
 * or drag-drop, enters a prompt, and runs a remote task. doGen resizes the image into a cache file
 * and submits it with the prompt and a style read from the sibling style panel. The returned task
 * id is stored in currentTaskId, queryTask fetches the output URL, and doDownImage saves the
 * result, shows a before/after comparison, records local history and syncs it to the server. Each
 * API callback is marshalled to the UI thread with RunOnMain, and each failure path ends in
 * handleGenError. doInit must run before doGen, because it stores the owner and creates the API
 * clients.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_Top_LayoutGeneration : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Owner set in doInit; it supplies the run-button state, the progress display, the compare
        /// view and the style panel.
        /// </summary>
        private MoreDetail? moreDetail;
        public LayoutGenerationAPI? layoutGenAPI;
        private ServerAPI? serverAPI;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Ensures the API clients are created only once, so repeated doInit calls reuse the same
        /// instances.
        /// </summary>
        private bool isFirstInit = true;

        /// <summary>
        /// Path of the chosen source image; empty means nothing is selected.
        /// </summary>
        public string selected_upfile = "";

        /// <summary>
        /// Set from the submit response, then read by queryTask and sent along with the server
        /// history sync.
        /// </summary>
        private string currentTaskId = "";

        public MD_Top_LayoutGeneration()
        {
            InitializeComponent();
            DataContext = this;
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            resetCompareImage();

            // Picks up a selection held in MoreDetail's static field, so an image chosen earlier
            // is shown again when this panel is initialized.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }

            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);

            if (isFirstInit)
            {
                layoutGenAPI = new LayoutGenerationAPI();
                serverAPI = new ServerAPI();
                isFirstInit = false;
            }
        }

        public void resetCompareImage()
        {
            // Points the compare view back at this tool's two placeholder image keys; it does
            // nothing if the owner or its detail view is missing.
            moreDetail?.C_MD_MoreDetail?.updateCompareImage("layout_gen_before", "layout_gen_after");
        }

        public void doGen()
        {
            // Checks existence as well as emptiness, because the path may come from the shared
            // static field and the file could have been removed since.
            if (string.IsNullOrEmpty(selected_upfile) || !File.Exists(selected_upfile))
            {
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"));
                return;
            }

            var prompt = TB_Prompt.Text?.Trim() ?? "";
            // Used when the style panel is not available.
            var layoutStyle = "Line Drawing";
            if (moreDetail?.C_MD_MidRight_LayoutGeneration != null)
            {
                layoutStyle = moreDetail.C_MD_MidRight_LayoutGeneration.GetSelectedStyle();
            }

            var param = new Dictionary<string, object>();
            var input_image = new Dictionary<string, object>();

            // The cache folder is created on demand, and each run overwrites the same temp file
            // with the resized copy.
            var cachePath = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cachePath);
            var tempPath = cachePath + "\\temp_layout_gen.jpg";
            // Saves a copy limited by a maximum length of 2048 to tempPath; the upload uses this
            // copy, not selected_upfile.
            ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 2048, tempPath);

            input_image["input_image"] = tempPath;
            // The file to upload sits in a nested dictionary under "_FILE_", while the text fields
            // sit at the top level.
            param["_FILE_"] = input_image;
            param["prompt"] = prompt;
            param["layout_style"] = layoutStyle;

            // Locks the run button and starts progress before the request; both are undone either
            // by handleGenError or by a successful download.
            moreDetail.Update_Btn_Run_Status(true);
            moreDetail.C_MD_MoreDetail?.startProgressTimer(360);
            // Clears the API's query counter so every new task starts from zero.
            layoutGenAPI!.resetQueryCount();

            layoutGenAPI.predictions(param, (HttpUtils.ResponseEvent)((ResponseData resp) =>
            {
                SysUtils.RunOnMain((Action)(() =>
                {
                    if (!resp.IsError(null))
                    {
                        int taskCode = resp.GetInt("code");
                        // A response without a transport error can still be rejected: only code 1
                        // is accepted, and otherwise the server's msg is shown if it is non-empty.
                        if (taskCode != 1)
                        {
                            string msg = resp.GetString("msg");
                            handleGenError(!string.IsNullOrEmpty(msg) ? msg : LanguageManager.GetString("Cloud_TaskError"));
                            return;
                        }

                        // The id is read from the nested path msg.id; an empty id is treated as a
                        // failure.
                        var taskId = resp.GetString("msg.id");
                        if (!string.IsNullOrEmpty(taskId))
                        {
                            currentTaskId = taskId;
                            queryTask();
                        }
                        else
                        {
                            handleGenError(LanguageManager.GetString("Cloud_TaskIdFailed"));
                        }
                    }
                    else
                    {
                        handleGenError(resp.GetErrorInfo() ?? LanguageManager.GetString("Cloud_TaskError"));
                    }
                }));
            }));
        }

        private void queryTask()
        {
            if (string.IsNullOrEmpty(currentTaskId))
            {
                handleGenError(LanguageManager.GetString("Cloud_TaskIdEmpty"));
                return;
            }

            layoutGenAPI!.query(currentTaskId, (HttpUtils.ResponseEvent)((ResponseData resp) =>
            {
                SysUtils.RunOnMain((Action)(() =>
                {
                    if (!resp.IsError(null))
                    {
                        // The output URL is read from msg.output, and an empty value is reported
                        // as no image generated.
                        var imageUrl = resp.GetString("msg.output");
                        if (!string.IsNullOrEmpty(imageUrl))
                        {
                            doDownImage(imageUrl);
                        }
                        else
                        {
                            handleGenError(LanguageManager.GetString("Cloud_NoImageGenerated"));
                        }
                    }
                    else
                    {
                        handleGenError(resp.GetErrorInfo() ?? LanguageManager.GetString("Cloud_TaskError"));
                    }
                }));
            }));
        }

        private void doDownImage(string img_url)
        {
            var file_path = SysUtils.GetAppRootPath() + "cache\\images";
            FileUtils.CreateDirectory(file_path);
            // A random 16-digit file name gives each result its own file, so earlier results in
            // the cache stay in place.
            file_path = file_path + "\\" + ComUtils.GenRandNumString(16) + ".jpg";

            layoutGenAPI!.downloadImg(img_url, file_path, (HttpUtils.ResponseEvent)((ResponseData resp) =>
            {
                SysUtils.RunOnMain((Action)(() =>
                {
                    // Success needs both a response without error and the file actually present on
                    // disk.
                    if (!resp.IsError(null) && File.Exists(file_path))
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail?.stopProgress();
                        moreDetail.C_MD_MoreDetail?.setCompareImages(selected_upfile, file_path, this);

                        // The prompt is read again from the text box at this point, so any edit
                        // made while the task ran is what gets stored in history.
                        var prompt = TB_Prompt.Text?.Trim() ?? "";
                        EditHistoryStore.AddHistory(selected_upfile, file_path, prompt, "LayoutGenerationAPI", "Layout Generation");

                        try
                        {
                            var syncParam = new Dictionary<string, string>
                            {
                                ["img_url"] = img_url,
                                ["task_id"] = currentTaskId,
                                ["gen_type"] = "LayoutGenerationAPI",
                                ["prompt"] = prompt
                            };
                            // No callback is passed, so the sync result is not awaited; the catch
                            // only covers exceptions thrown synchronously, and these are traced
                            // without affecting the local result.
                            serverAPI!.save_webai(syncParam, null);
                        }
                        catch (System.Exception syncEx)
                        {
                            System.Diagnostics.Trace.WriteLine("⚠ LayoutGen 云端历史同步失败: " + syncEx.Message);
                        }
                    }
                    else
                    {
                        handleGenError(LanguageManager.GetString("Cloud_DownloadFailed"));
                    }
                }));
            }));
        }

        private void handleGenError(string msg)
        {
            // The shared exit for every failure: it releases the run button and stops progress
            // before showing the message.
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail?.stopProgress();
            MessageBoxUtils.Error(msg);
        }

        private void showUploadPreview(bool isShow = true)
        {
            // Hiding also clears selected_upfile; the static shared path is cleared separately by
            // the clear-button handler before it calls this.
            if (!isShow)
            {
                Img_UploadPreview.Visibility = System.Windows.Visibility.Hidden;
                Img_ClearUploadPreview.Visibility = System.Windows.Visibility.Hidden;
                selected_upfile = "";
                return;
            }

            Img_ClearUploadPreview.Visibility = System.Windows.Visibility.Visible;
            Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile)!;
            Img_UploadPreview.Visibility = System.Windows.Visibility.Visible;

            // Passes the same path to the owner so it can update its own preview.
            moreDetail?.showUploadPreview(selected_upfile);
        }

        private void Btn_SelectImage_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((Action<bool, string>)((bool isSelected, string filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview(true);
                }
            }), "*.png,*.jpg,*.jpeg|*.png;*.jpg;*.jpeg");
        }

        private void Btn_PasteImage_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A pasted image is stored only in selected_upfile and not in the static shared field,
            // so doInit does not restore it later.
            var img_file = SysUtils.PasteImage();
            if (img_file != null && File.Exists(img_file))
            {
                selected_upfile = img_file;
                showUploadPreview(true);
            }
        }

        private void G_UploadImage_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // Offers a copy effect only when the dragged data contains files.
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ?
                System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
        }

        private void G_UploadImage_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                // Only the first of several dropped files is used.
                selected_upfile = files[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview(true);
            }
        }

        private void Img_ClearUploadPreview_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }

        private void Img_ClearText_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TB_Prompt.Text = "";
        }
    }
}
