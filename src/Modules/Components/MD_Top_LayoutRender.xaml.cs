/*
 * A WPF control that lets the user choose a source image by file dialog, paste or drag-drop, draw
 * room boxes over a preview on RenderCanvas, and submit the image, room coordinates, prompt and
 * optional plan type to LayoutRenderAPI. The returned task id is queried once, every output URL is
 * downloaded into the cache, and the first result is shown in the host's before/after comparison,
 * with prev/next cycling through the rest. Shared state (selected_upfile, currentTaskId,
 * resultImagePaths, currentResultIndex) ties these steps together. doInit must run first, because
 * it sets moreDetail and creates the API objects that doGen and the download path use without null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_Top_LayoutRender : UserControl
    {
        /// <summary>
        /// Host view set in doInit; doGen, handleGenError and the download callback dereference it
        /// directly.
        /// </summary>
        MoreDetail moreDetail;
        public LayoutRenderAPI layoutRenderAPI;
        ServerAPI serverAPI;
        /// <summary>
        /// Guards API creation so that repeated doInit calls keep the same LayoutRenderAPI and
        /// ServerAPI instances.
        /// </summary>
        bool isFirstInit = true;
        /// <summary>
        /// Path of the source image; an empty string means none is chosen, and
        /// showUploadPreview(false) resets it to that.
        /// </summary>
        public string selected_upfile = "";
        /// <summary>
        /// Task id from the predictions response, later read by queryTask and sent along in the
        /// cloud history sync.
        /// </summary>
        private string currentTaskId = "";
        /// <summary>
        /// Local files of downloaded results, added in the order downloads complete rather than the
        /// order of the URLs.
        /// </summary>
        private List<string> resultImagePaths = new List<string>();
        private int currentResultIndex = 0;

        public MD_Top_LayoutRender()
        {
            InitializeComponent();
            // Makes the control its own binding source for the XAML.
            DataContext = this;

            // Shows the current box count as text against 4, e.g. three boxes display "3/4".
            RenderCanvas.BoxCountChanged += count =>
            {
                TB_BoxCount.Text = count.ToString() + "/4";
            };
        }

        public void doInit(MoreDetail moreDetail)
        {
            // Every call resets the comparison images and restores any image stored in the static
            // MoreDetail.from_selected_upfile, so a choice made earlier reappears here.
            this.moreDetail = moreDetail;
            resetCompareImage();

            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }

            // Runs on every init, before the first-init check returns.
            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);

            if (!isFirstInit)
                return;

            layoutRenderAPI = new LayoutRenderAPI();
            serverAPI = new ServerAPI();
            isFirstInit = false;
        }

        public void resetCompareImage()
        {
            // Does nothing before doInit has set moreDetail, thanks to the null-conditional chain.
            moreDetail?.C_MD_MoreDetail?.updateCompareImage("layout_render_before", "layout_render_after");
        }

        // ============================================================
        // 工具栏
        // ============================================================
        private void SetActiveTool(Border activeBtn)
        {
            // Both tool buttons are first reset to the normal brushes, then only the active one is
            // highlighted; the draw icon's stroke turns white only when the draw tool is active.
            Border[] allBtns = { Btn_DrawRect, Btn_RotateCamera };
            foreach (var btn in allBtns)
            {
                btn.Background = (System.Windows.Media.Brush)FindResource("SCB_2");
                btn.BorderBrush = (System.Windows.Media.Brush)FindResource("SCB_3");
                btn.BorderThickness = new Thickness(1);
            }
            Icon_DrawRect.Stroke = (System.Windows.Media.Brush)FindResource("SCB_1");

            activeBtn.Background = (System.Windows.Media.Brush)FindResource("SCB_17");
            activeBtn.BorderBrush = (System.Windows.Media.Brush)FindResource("SCB_17");
            if (activeBtn == Btn_DrawRect) Icon_DrawRect.Stroke = System.Windows.Media.Brushes.White;
        }

        private void Btn_DrawRect_Click(object sender, MouseButtonEventArgs e)
        {
            SetActiveTool(Btn_DrawRect);
            // Selecting the tool also switches the canvas into rectangle-drawing mode.
            RenderCanvas.SetToolMode(Elements.CanvasToolMode.DrawRect);
        }

        private void Btn_RotateCamera_Click(object sender, MouseButtonEventArgs e)
        {
            // Acts on the canvas selection without changing the highlighted tool.
            RenderCanvas.RotateSelectedCamera();
        }

        private void Btn_Delete_Click(object sender, MouseButtonEventArgs e)
        {
            RenderCanvas.DeleteSelected();
        }

        // ============================================================
        // 生图逻辑
        // ============================================================
        public void doGen()
        {
            // Validation runs in order (source file exists, then at least one box), and each
            // failure turns the run button back off before showing its message.
            if (string.IsNullOrEmpty(selected_upfile) || !File.Exists(selected_upfile))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(LanguageManager.GetString("Cloud_SelectConstraintImage"));
                return;
            }

            if (RenderCanvas.GetBoxCount() == 0)
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(LanguageManager.GetString("Edit_LayoutRender_NeedRoom"));
                return;
            }

            // Falls back to 1024×1024 if the size cannot be read; the exception is only traced, so
            // generation still goes ahead.
            int imgWidth = 1024, imgHeight = 1024;
            try
            {
                using (var fs = new FileStream(selected_upfile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Reads the frame from an open stream just to get its pixel size; the stream
                    // is closed when the using block ends.
                    var frame = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    imgWidth = frame.PixelWidth;
                    imgHeight = frame.PixelHeight;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("读取图片尺寸失败: " + ex.Message);
            }

            // Box coordinates are exported against the source image's pixel size read above, not
            // the on-screen preview size.
            string roomCoordsJson = RenderCanvas.ExportRoomCoordsJSON(imgWidth, imgHeight);
            string promptText = TB_Prompt.Text?.Trim() ?? "";
            string selectedPlanType = moreDetail?.C_MD_MidRight_LayoutRender?.GetSelectedPlanType() ?? "";

            Dictionary<string, object> dataJson = new Dictionary<string, object>();
            Dictionary<string, object> imageMaps = new Dictionary<string, object>();

            string cacheDirImg = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cacheDirImg, false);
            // The fixed name means each run overwrites the previous upload copy.
            string tempUploadPath = cacheDirImg + @"\temp_layout_render.jpg";
            // The selected file is re-saved with a length limit of 2048, and that copy is what
            // gets uploaded.
            ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 2048, tempUploadPath);

            imageMaps["input_image"] = tempUploadPath;
            // File parts go under "_FILE_", separate from the plain text fields.
            dataJson["_FILE_"] = imageMaps;
            dataJson["room_coords"] = roomCoordsJson;
            dataJson["prompt"] = promptText;
            // plan_type is sent only when the side panel returns a non-empty value.
            if (!string.IsNullOrEmpty(selectedPlanType))
                dataJson["plan_type"] = selectedPlanType;

            // Marks the run as busy and starts the progress timer with 360 before the request;
            // every failure path undoes both through handleGenError.
            moreDetail.Update_Btn_Run_Status(true);
            moreDetail.C_MD_MoreDetail?.startProgressTimer(360);
            // Clears the API's query counter so that a new task starts fresh.
            layoutRenderAPI.resetQueryCount();

            layoutRenderAPI.predictions(dataJson, (ResponseData res) =>
            {
                // Callbacks are marshalled to the UI thread because they touch controls and shared
                // state.
                SysUtils.RunOnMain(() =>
                {
                    if (res.IsError()) { handleGenError(res.GetErrorInfo() ?? LanguageManager.GetString("Cloud_TaskError")); return; }
                    // A response with no transport error still counts as a failure unless "code"
                    // is 1; the server's "msg" is shown when present.
                    if (res.GetInt("code") != 1) { string msg = res.GetString("msg"); handleGenError(!string.IsNullOrEmpty(msg) ? msg : LanguageManager.GetString("Cloud_TaskError")); return; }
                    // On success the task id sits under the nested path "msg.id".
                    string taskId = res.GetString("msg.id");
                    if (string.IsNullOrEmpty(taskId)) { handleGenError(LanguageManager.GetString("Cloud_TaskIdFailed")); return; }
                    currentTaskId = taskId;
                    queryTask();
                });
            });
        }

        private void queryTask()
        {
            // Guards against a query with no task id.
            if (string.IsNullOrEmpty(currentTaskId)) { handleGenError(LanguageManager.GetString("Cloud_TaskIdEmpty")); return; }

            layoutRenderAPI.query(currentTaskId, (ResponseData res) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    if (!res.IsError())
                    {
                        // Outputs are first read as a JSON array string under "msg.outputs"; parse
                        // errors are swallowed, so a malformed value behaves like a missing one.
                        var outputs_json = res.GetString("msg.outputs");
                        var outputs = new List<string>();
                        if (!string.IsNullOrEmpty(outputs_json))
                        {
                            try
                            {
                                var jarray = JArray.Parse(outputs_json);
                                foreach (var item in jarray)
                                {
                                    var str = item.ToString();
                                    // Empty entries are skipped, e.g. ["a","","b"] yields two
                                    // URLs.
                                    if (!string.IsNullOrEmpty(str)) outputs.Add(str);
                                }
                            }
                            catch { }
                        }

                        // Falls back to a single URL under "msg.output" when the array gave
                        // nothing.
                        if (outputs.Count == 0)
                        {
                            var output = res.GetString("msg.output");
                            if (!string.IsNullOrEmpty(output)) outputs.Add(output);
                        }

                        if (outputs.Count > 0)
                        {
                            doDownAllImages(outputs);
                        }
                        else
                        {
                            handleGenError(LanguageManager.GetString("Cloud_NoImageGenerated"));
                        }
                    }
                    else
                    {
                        handleGenError(res.GetErrorInfo() ?? LanguageManager.GetString("Cloud_TaskError"));
                    }
                });
            });
        }

        private void doDownAllImages(List<string> urls)
        {
            // Drops the previous batch before downloading a new one.
            resultImagePaths.Clear();
            currentResultIndex = 0;
            int total = urls.Count;
            // Counts finished downloads, successful or not; because each increment happens on the
            // UI thread, the final block runs exactly once, after the last callback.
            int downloaded = 0;

            // The prompt is captured now, so edits made while downloads run do not change what is
            // recorded.
            string promptText = TB_Prompt.Text?.Trim() ?? "";

            // 创建 cache/images 子目录存图片
            string cacheRoot = SysUtils.GetAppRootPath() + "cache";
            string cacheDirImg = cacheRoot + "\\images";
            FileUtils.CreateDirectory(cacheDirImg, false);

            foreach (var url in urls)
            {
                // A random 16-character name keeps results from overwriting one another in
                // cache\images.
                string fileName = ComUtils.GenRandNumString(16) + ".jpg";
                string file_path = cacheDirImg + "\\" + fileName;

                string cUrl = url;
                layoutRenderAPI.downloadImg(cUrl, file_path, (ResponseData dres) =>
                {
                    SysUtils.RunOnMain(() =>
                    {
                        // A download counts as a result only if the callback reports no error and
                        // the file exists, e.g. with three URLs and one failure, two paths remain.
                        if (!dres.IsError() && File.Exists(file_path))
                        {
                            resultImagePaths.Add(file_path);
                        }

                        downloaded++;
                        if (downloaded >= total)
                        {
                            moreDetail.Update_Btn_Run_Status(false);
                            moreDetail.C_MD_MoreDetail?.stopProgress();

                            if (resultImagePaths.Count > 0)
                            {
                                currentResultIndex = 0;
                                // The first stored path is shown, the navigation buttons follow
                                // the count, and that same path goes to local edit history.
                                showResultAtIndex(0);
                                updateNavButtons();
                                EditHistoryStore.AddHistory(selected_upfile, resultImagePaths[0], promptText, "LayoutRenderAPI", "Layout Render");
                                try
                                {
                                    // Cloud sync sends the first URL and the task id; the callback
                                    // is null, and any exception is only traced, so the shown
                                    // result is unaffected.
                                    Dictionary<string, string> paramData = new Dictionary<string, string>() { { "img_url", urls[0] }, { "task_id", currentTaskId }, { "gen_type", "LayoutRenderAPI" }, { "prompt", promptText } };
                                    serverAPI.save_webai(paramData, null);
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine("⚠ LayoutRender 云端历史同步失败: " + ex.Message);
                                }
                            }
                            else
                            {
                                // Reached only when every download failed.
                                handleGenError(LanguageManager.GetString("Cloud_DownloadFailed"));
                            }
                        }
                    });
                });
            }
        }

        private void showResultAtIndex(int index)
        {
            // Out-of-range indexes are ignored silently.
            if (index < 0 || index >= resultImagePaths.Count) return;
            moreDetail.C_MD_MoreDetail?.setCompareImages(selected_upfile, resultImagePaths[index], this);
        }

        private void updateNavButtons()
        {
            // Navigation is shown only when there is more than one result.
            moreDetail?.C_MD_MoreDetail?.ShowNavButtons(resultImagePaths.Count > 1);
        }

        public void OnNavPrev()
        {
            // With zero or one result there is nothing to cycle through.
            if (resultImagePaths.Count <= 1) return;
            currentResultIndex--;
            // Wraps around: with three results, going back from index 0 lands on 2.
            if (currentResultIndex < 0) currentResultIndex = resultImagePaths.Count - 1;
            showResultAtIndex(currentResultIndex);
        }

        public void OnNavNext()
        {
            if (resultImagePaths.Count <= 1) return;
            currentResultIndex++;
            // Wraps forward: with three results, going past index 2 returns to 0.
            if (currentResultIndex >= resultImagePaths.Count) currentResultIndex = 0;
            showResultAtIndex(currentResultIndex);
        }

        private void handleGenError(string msg)
        {
            // The shared failure path: it clears the busy state and progress, then shows the
            // message.
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail?.stopProgress();
            MessageBoxUtils.Error(msg);
        }

        // ============================================================
        // 上传 & 预览
        // ============================================================
        private void showUploadPreview(bool isShow = true)
        {
            // Hiding also clears every canvas box and forgets the selected file.
            if (!isShow)
            {
                Img_UploadPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                Img_FullScreen.Visibility = Visibility.Collapsed;
                RenderCanvas.Visibility = Visibility.Collapsed;
                SP_Toolbar.Visibility = Visibility.Collapsed;
                SP_EmptyState.Visibility = Visibility.Visible;
                RenderCanvas.ClearAll();
                selected_upfile = "";
            }
            else
            {
                Img_ClearUploadPreview.Visibility = Visibility.Visible;
                Img_FullScreen.Visibility = Visibility.Visible;
                Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
                Img_UploadPreview.Visibility = Visibility.Visible;
                RenderCanvas.Visibility = Visibility.Visible;
                // Runs after Source is set; if the canvas has not been laid out yet, its size is 0
                // and the method returns early, leaving RenderCanvas_SizeChanged to recompute the
                // rectangle.
                UpdateCanvasRect();
                SP_Toolbar.Visibility = Visibility.Visible;
                SP_EmptyState.Visibility = Visibility.Collapsed;

                // Each new image resets the canvas to the draw-rectangle tool.
                SetActiveTool(Btn_DrawRect);
                RenderCanvas.SetToolMode(Elements.CanvasToolMode.DrawRect);

                moreDetail?.showUploadPreview(selected_upfile);
            }
        }

        private void RenderCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the box overlay aligned with the image whenever the canvas is resized.
            UpdateCanvasRect();
        }

        private void UpdateCanvasRect()
        {
            // Nothing to fit until a preview image is loaded.
            if (Img_UploadPreview.Source == null) return;

            // Source.Width/Height are WPF device-independent sizes, which match the canvas's
            // ActualWidth/ActualHeight units.
            double imgW = Img_UploadPreview.Source.Width;
            double imgH = Img_UploadPreview.Source.Height;
            double containerW = RenderCanvas.ActualWidth;
            double containerH = RenderCanvas.ActualHeight;

            if (containerW <= 0 || containerH <= 0 || imgW <= 0 || imgH <= 0) return;

            double scaleX = containerW / imgW;
            double scaleY = containerH / imgH;
            // Uniform fit: a 2000×1000 image in an 800×600 canvas gives scaleX 0.4 and scaleY 0.6,
            // so the scale is 0.4.
            double scale = Math.Min(scaleX, scaleY);

            double renderW = imgW * scale;
            double renderH = imgH * scale;
            // Centres the fitted image; in that example the image renders at 800×400 with offsets
            // (0, 100).
            double offsetX = (containerW - renderW) / 2.0;
            double offsetY = (containerH - renderH) / 2.0;

            // Tells the canvas where the image actually sits, so boxes can be mapped back to image
            // coordinates.
            RenderCanvas.SetImageRenderRect(offsetX, offsetY, renderW, renderH);
        }

        private void Img_FullScreen_Click(object sender, MouseButtonEventArgs e)
        {
            moreDetail?.toggleTopFullScreen();
        }

        private void Btn_SelectImage_Click(object sender, MouseButtonEventArgs e)
        {
            // The filter limits the dialog to png, jpg and jpeg files.
            FileUtils.OpenFileSelect((bool isSelected, string filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    // Storing the path in the static field lets a later doInit restore it.
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview(true);
                }
            }, "*.png,*.jpg,*.jpeg|*.png;*.jpg;*.jpeg");
        }

        private void Btn_PasteImage_Click(object sender, MouseButtonEventArgs e)
        {
            // Unlike selecting or dropping a file, pasting does not update
            // MoreDetail.from_selected_upfile.
            string filename = SysUtils.PasteImage();
            if (filename != null && File.Exists(filename))
            {
                selected_upfile = filename;
                showUploadPreview(true);
            }
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor; anything else is refused.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first dropped path is used, and its extension is not checked here.
                string[] filBili = (string[])e.Data.GetData(DataFormats.FileDrop);
                selected_upfile = filBili[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview(true);
            }
        }

        private void Img_ClearUploadPreview_Click(object sender, MouseButtonEventArgs e)
        {
            // Clears the static path as well, so the next doInit does not restore the image.
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }

        private void Img_ClearText_Click(object sender, MouseButtonEventArgs e)
        {
            // Clears only the prompt; the image and boxes are kept.
            TB_Prompt.Text = "";
        }
    }
}
