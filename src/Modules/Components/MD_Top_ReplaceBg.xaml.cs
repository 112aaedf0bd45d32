/*
 * Lets the user choose a base image, mark a region on it with CCC_Canvas, and choose a second
 * image to put in that region. The finished result is then fetched and handed to the parent
 * MoreDetail. The base image can come from a file dialog, a paste, a drag-drop, or the parent
 * (through the static MoreDetail.from_selected_upfile or renGenToTop). The second image can come
 * from a dialog, a paste or a drop. doGen checks both files and the drawn region, then resizes
 * both into a cache folder and submits them with solveLiaEditAPI.ObjectReplace. QueryTaskStatus
 * then polls every 3 seconds until the task ends, and DownloadAndShowResult saves the image and
 * passes it to the parent's comparison view and EditHistoryStore. doInit must supply moreDetail
 * before doGen or showUploadPreview(true) runs, because both use it.
 */
using AIDesktopTools.Elements;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_Top_ReplaceBg.xaml 的交互逻辑
    /// </summary>
    public partial class MD_Top_ReplaceBg : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through OnPropertyChanged; the constructor sets DataContext to this control, so
        /// XAML bindings to its properties listen here.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// Bound preview of the replacement image; every set raises a change notification, even
        /// when the same bitmap is assigned again, and the clear paths assign the "upload" theme
        /// bitmap back.
        /// </summary>
        public BitmapSource ParamImagePreview
        {
            get { return paramImagePreview; }
            set
            {
                paramImagePreview = value;
                OnPropertyChanged("ParamImagePreview");
            }
        }


        /// <summary>
        /// Starts as the "upload" theme bitmap so the panel shows a placeholder before any
        /// replacement image is chosen.
        /// </summary>
        private BitmapSource paramImagePreview { get; set; } =
            ThemeUtils.getBitmapImage("upload");

        private bool isShowUploadImagePreview { get; set; }

        /// <summary>
        /// Whether the parameter panel is open; toggleParamPreviewWindow flips or forces it and
        /// derives two opposite visibilities from it.
        /// </summary>
        private bool isShowParamImagePreview { get; set; }


        /// <summary>
        /// Base image path, where empty means none; most entry points also copy it into
        /// MoreDetail.from_selected_upfile so doInit can restore it later.
        /// </summary>
        private string selected_upfile = "";
        /// <summary>
        /// Replacement image path; doGen refuses to run unless File.Exists is true for it.
        /// </summary>
        private string param_upfile = "";
        /// <summary>
        /// Path of the last downloaded result, read by getGenImage.
        /// </summary>
        private string gened_img_file = "";
        private MoreDetail moreDetail;
        private ReplaceBgAPI replaceBgAPI;
        private SolveLiaEditAPI solveLiaEditAPI;

        /// <summary>
        /// Makes doInit create the API clients on its first call only; later calls just restore the
        /// preview and reset the compare images.
        /// </summary>
        private bool isFirstInit = true;

        /// <summary>
        /// Toggle state per tool, keyed by the Image Tag; a key that is missing counts as not
        /// selected.
        /// </summary>
        private Dictionary<string, bool> image_tool_status = new Dictionary<string, bool>();

        /// <summary>
        /// Tag of the last tool clicked; a click on a different tag resets every tool before the
        /// new one is toggled.
        /// </summary>
        private string last_image_tool_tag = "";

        public MD_Top_ReplaceBg()
        {
            InitializeComponent();
            this.DataContext = this;

            TB_UploadObjHint.Text = LanguageManager.GetString("Edit_UploadReplaceObj");
        }


        /// <summary>
        /// Stores the parent first, because the preview and compare calls below go through
        /// moreDetail, then restores any base image shared through the static field.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                this.selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }

            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);

            // Repeated initialisation keeps the existing API clients and only resets the
            // comparison labels.
            if (!isFirstInit)
            {
                this.resetCompareImage();
                return;
            }

            isFirstInit = false;

            replaceBgAPI = new ReplaceBgAPI();
            solveLiaEditAPI = new SolveLiaEditAPI();
            this.resetCompareImage();
        }

        /// <summary>
        /// Points the parent's comparison view at the "objreplace_before" and "objreplace_after"
        /// images; moreDetail must already be set by doInit.
        /// </summary>
        public void resetCompareImage()
        {
            this.moreDetail.C_MD_MoreDetail.updateCompareImage(
                            "objreplace_before",
                            "objreplace_after");
        }


        public string get_selected_upfile()
        {
            return selected_upfile;
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The filter admits png, jpg and gif; a cancelled dialog leaves the current base image
            // as it is.
            FileUtils.OpenFileSelect((bool isSelected, string filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    this.showUploadPreview(true);
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        /// <summary>
        /// With false, hides the preview, brings back the upload buttons, clears the canvas drawing
        /// and empties selected_upfile; with true, loads selected_upfile, hides the upload buttons
        /// and tells the parent.
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {
                Img_UploadPreview.Visibility = Visibility.Collapsed;
                TBL_Select_Image_Desc.Visibility = Visibility.Visible; // 恢复底部说明
                Btn_Select_Image.Visibility = Visibility.Visible;
                Btn_Patse_Image.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;

                // Clears any region drawn on the old image so it is not reused with the next one.
                CCC_Canvas.ResetCanvas();
                CCC_Canvas.Visibility = Visibility.Collapsed;

                selected_upfile = "";
            }
            else
            {
                Img_ClearUploadPreview.Visibility = Visibility.Visible;
                // ✅ 载入选中图片：使用 ImageSource，确保类型匹配
                Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
                Img_UploadPreview.Visibility = Visibility.Visible;

                // Deferred to Render priority so the Image has its new Source before the canvas
                // takes it as the base; a source that is not a BitmapSource leaves the canvas base
                // unchanged.
                Img_UploadPreview.Dispatcher.InvokeAsync(() =>
                {
                    if (Img_UploadPreview.Source is BitmapSource bmp)
                    {
                        CCC_Canvas.SetBaseImage(Img_UploadPreview);
                    }
                }, System.Windows.Threading.DispatcherPriority.Render);


                TBL_Select_Image_Desc.Visibility = Visibility.Collapsed; // 隐藏底部说明
                Btn_Select_Image.Visibility = Visibility.Collapsed;
                Btn_Patse_Image.Visibility = Visibility.Collapsed;

                // Lets the parent show the same base image as well.
                moreDetail.showUploadPreview(selected_upfile);
            }
        }



        /// <summary>
        /// 画面工具栏点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Img_Tools_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Image btn = (Image)sender;
            // The Tag names both the tool and its theme icon; the selected icon is the Tag plus
            // "_selected".
            string tag = btn.Tag.ToString();
            string img_name = tag;

            // "close_rect" does its work on mouse up, so mouse down ignores it.
            if (tag.Equals("close_rect"))
            {
                return;
            }

            // 重置状态
            if (last_image_tool_tag.Length == 0 || !last_image_tool_tag.Equals(tag))
            {
                this.resetImageToolStatus();
            }

            last_image_tool_tag = tag;

            // 切换工具选中状态
            if (image_tool_status.ContainsKey(tag) && image_tool_status[tag])
            {
                image_tool_status[tag] = false;
            }
            else
            {
                image_tool_status[tag] = true;
                img_name += "_selected";
            }

            // Only these two tags use the canvas, and both need an existing base image; without
            // one the canvas is hidden and the early return skips the icon update below, although
            // the state entry was already changed.
            if (tag.Equals("taosuo") || tag.Equals("kuangxuan"))
            {
                if (!File.Exists(selected_upfile))
                {
                    MessageBoxUtils.Error("请先选择图片");
                    CCC_Canvas.Visibility = Visibility.Collapsed;
                    return;
                }

                if (image_tool_status[tag])
                {
                    CCC_Canvas.Visibility = Visibility.Visible;
                    if (tag.Equals("taosuo"))
                    {
                        // "taosuo" sets the canvas to OperationMethod.Random and "kuangxuan" to
                        // OperationMethod.Rect; turning either off hides the canvas.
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

            btn.Source = ThemeUtils.getBitmapImage(img_name);
        }


        private void Img_Tools_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Image btn = (Image)sender;
            string tag = btn.Tag.ToString();

            // On release, "close_rect" restores its own icon and wipes the drawn region.
            if (tag.Equals("close_rect"))
            {
                btn.Source = ThemeUtils.getBitmapImage(tag);
                CCC_Canvas.ResetCanvas();
            }
        }

        private void Img_HideParamPreviewWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.toggleParamPreviewWindow();
        }

        private void B_ShowParamPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.toggleParamPreviewWindow();
        }

        /// <summary>
        /// Without isForce the state flips; with isForce it is set to isShow, so callers that must
        /// close the panel do not depend on its current state.
        /// </summary>
        private void toggleParamPreviewWindow(bool isShow = true, bool isForce = false)
        {
            if (isForce)
            {
                isShowParamImagePreview = isShow;
            }
            else
            {
                isShowParamImagePreview = !isShowParamImagePreview;
            }

            this.G_ParamImagePanel.Visibility = isShowParamImagePreview ? Visibility.Visible : Visibility.Collapsed;
            this.G_ShowParamPreview.Visibility = isShowParamImagePreview ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Clears the replacement image and its placeholder, then forces the panel shut instead of
        /// toggling it.
        /// </summary>
        private void Img_CloseParamPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            param_upfile = "";
            this.ParamImagePreview = ThemeUtils.getBitmapImage("upload");
            showParamImagePreview(false);
            //选择按钮也关闭
            toggleParamPreviewWindow(false, true);
        }

        private void B_ParamPanel_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled so the right-click paste does not also reach outer handlers.
            e.Handled = true;
            // The pasted result is used only when it is non-null and names an existing file;
            // otherwise nothing changes.
            var file = SysUtils.PasteImage();
            if (file != null && File.Exists(file))
            {
                param_upfile = file;

                this.ParamImagePreview = ImageUtils.getImageSource(param_upfile);
                showParamImagePreview();
            }
        }

        /// <summary>
        /// Restores each Image in B_ImageTools to the icon named by its Tag and clears all toggle
        /// states; if no Image children are found, the states are left as they are.
        /// </summary>
        private void resetImageToolStatus()
        {
            var imageControls = ElementController.FindChildControls<Image>(B_ImageTools);
            if (imageControls != null && imageControls.Count > 0)
            {
                foreach (var imageControl in imageControls)
                {
                    string tag = imageControl.Tag.ToString();
                    imageControl.Source = ThemeUtils.getBitmapImage(tag);
                }

                foreach (var key in image_tool_status.Keys.ToArray())
                {
                    image_tool_status[key] = false;
                }
            }
        }

        private void B_ParamImagePreview_DragEnter(object sender, DragEventArgs e)
        {
            // Marked handled so outer drop targets do not react; only file drops get the copy
            // cursor.
            e.Handled = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void B_ParamImagePreview_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                param_upfile = files[0]; // Only take the first dropped file   

                this.ParamImagePreview = ImageUtils.getImageSource(param_upfile);
                this.showParamImagePreview();
            }
        }

        /// <summary>
        /// Switches between the upload buttons and the preview container, so exactly one of them is
        /// visible.
        /// </summary>
        private void showParamImagePreview(bool isShow = true)
        {
            if (isShow)
            {
                G_ParamUploadButtons.Visibility = Visibility.Collapsed;
                G_ParamImagePreviewContainer.Visibility = Visibility.Visible;
            }
            else
            {
                G_ParamUploadButtons.Visibility = Visibility.Visible;
                G_ParamImagePreviewContainer.Visibility = Visibility.Collapsed;
            }
        }


        private void Img_ParamImagePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This filter admits png, jpg and jpeg, while the base-image dialog admits gif instead
            // of jpeg.
            FileUtils.OpenFileSelect((IsOK, fileName) =>
            {
                if (IsOK)
                {
                    param_upfile = fileName;

                    this.ParamImagePreview = ImageUtils.getImageSource(param_upfile);
                    showParamImagePreview(true);
                }
            }, "*.png,*.jpg,*.jpeg|*.png;*.jpg;*.jpeg");
        }

        private void Btn_ParamPaste_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var file = SysUtils.PasteImage();
            if (file != null && File.Exists(file))
            {
                param_upfile = file;

                this.ParamImagePreview = ImageUtils.getImageSource(param_upfile);
                showParamImagePreview(true);
            }
        }

        /// <summary>
        /// Same reset as closing the panel, except that the panel stays open with its upload
        /// buttons shown.
        /// </summary>
        private void Img_ClearParamImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            param_upfile = "";
            this.ParamImagePreview = ThemeUtils.getBitmapImage("upload");
            showParamImagePreview(false);
        }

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

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Only the first dropped file becomes the base image; dropped text is only written to the
        /// trace output.
        /// </summary>
        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                selected_upfile = files[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                this.showUploadPreview(true);
            }
            else if (e.Data.GetDataPresent(DataFormats.Text))
            {
                Trace.WriteLine(e.Data.GetData(DataFormats.Text));
            }
        }



        /// <summary>
        /// Re-enables the run button and stops the parent's progress; it is used on every failure
        /// path and after the download ends.
        /// </summary>
        private void stopGen()
        {
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail.stopProgress();
        }

        // ==========================================
        // 任务提交与查询
        // ==========================================
        public void doGen()
        {
            // Each failed check sets the run button back before the message, so the button does
            // not stay in its running state.
            if (!File.Exists(selected_upfile))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择原图");
                return;
            }
            if (!File.Exists(param_upfile))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择用于替换的图（点击右上角+按钮）");
                return;
            }

            // 获取框选区域（带轮廓）的图片
            BitmapImage mergedBitmap = CCC_Canvas.GetMergedImageWithOutline();
            // Null means the canvas has no region to merge, so nothing is submitted.
            if (mergedBitmap == null)
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请框选需要替换的区域");
                return;
            }

            // Both inputs are written under fixed names in the cache folder, so each run
            // overwrites the files from the previous one.
            string cacheDir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cacheDir, false);

            // 保存框选区域图
            string mergedFile = cacheDir + @"\temp_objreplace_merged.png";
            // 1536 is the maximum length passed to the resize-and-save helper, for the merged
            // region image and the replacement image alike.
            ImageUtils.ResizeImageByMaxLenAndSave(mergedBitmap, 1536, mergedFile);

            // 保存参考物体图
            string objFile = cacheDir + @"\temp_objreplace_object.png";
            ImageUtils.ResizeImageByMaxLenAndSave(param_upfile, 1536, objFile);

            // The progress started here keeps running until stopGen stops it on a failure or after
            // the download.
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            // 获取分辨率参数
            string resolution = moreDetail.GetObjReplaceResolution();

            // 调用WinFal编辑API
            solveLiaEditAPI.ObjectReplace(mergedFile, objFile, "", "f2", resolution, (resp) =>
            {
                if (resp.IsError())
                {
                    stopGen();
                    MessageBoxUtils.Error(resp.GetErrorInfo());
                    return;
                }

                string status = resp.GetString("msg.status");
                string taskId = resp.GetString("msg.id");

                if (string.IsNullOrEmpty(taskId))
                {
                    stopGen();
                    MessageBoxUtils.Error("任务提交失败：未返回任务ID");
                    return;
                }

                // 轮询查询任务状态
                QueryTaskStatus(taskId);
            });
        }

        /// <summary>
        /// Each round waits 3000 ms, makes one Query, then either finishes or starts a new timer,
        /// so only one poll is pending at a time; errors and unfinished statuses both poll again,
        /// and only succeeded, failed or canceled stop it.
        /// </summary>
        private void QueryTaskStatus(string taskId)
        {
            System.Timers.Timer timer = new System.Timers.Timer(3000);
            // One-shot timer: it is disposed when it fires, and the next round creates its own.
            timer.AutoReset = false;
            timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
            {
                timer.Dispose();

                solveLiaEditAPI.Query(taskId, (resp) =>
                {
                    if (resp.IsError())
                    {
                        // 网络错误，继续查询
                        QueryTaskStatus(taskId);
                        return;
                    }

                    string status = resp.GetString("msg.status");

                    // "succeeded" with a URL goes on to download; without a URL the run ends with
                    // an error.
                    if (status == "succeeded")
                    {
                        string imgUrl = resp.GetString("msg.output");
                        if (!string.IsNullOrEmpty(imgUrl))
                        {
                            DownloadAndShowResult(imgUrl);
                        }
                        else
                        {
                            stopGen();
                            MessageBoxUtils.Error("生成失败：未返回图片URL");
                        }
                    }
                    else if (status == "failed" || status == "canceled")
                    {
                        stopGen();
                        string error = resp.GetString("msg.error");
                        if (string.IsNullOrEmpty(error))
                        {
                            error = "任务失败，请重试";
                        }
                        MessageBoxUtils.Error(error);
                    }
                    else
                    {
                        // 继续轮询
                        QueryTaskStatus(taskId);
                    }
                });
            };
            timer.Start();
        }

        private void DownloadAndShowResult(string img_url)
        {
            // Results go to cache\images under a name built from DateTime.Now.Ticks, so successive
            // results keep separate files, unlike the fixed temp inputs.
            string saveDir = SysUtils.GetAppRootPath() + "cache" + @"\images";
            FileUtils.CreateDirectory(saveDir, false);

            string filename = "objreplace_" + DateTime.Now.Ticks.ToString() + ".jpg";
            string file_path = saveDir + @"\" + filename;

            HttpUtils http_client = new HttpUtils("");
            http_client.DownloadFile(img_url, file_path, (resp) =>
            {
                // stopGen runs before the error check so progress stops whether the download
                // failed or succeeded.
                stopGen();
                if (resp.IsError())
                {
                    MessageBoxUtils.Error("图片下载失败：" + resp.GetErrorInfo());
                    return;
                }

                // Stored before the UI work so getGenImage returns the new file from then on.
                this.gened_img_file = file_path;

                // Parent updates and the history entry go through RunOnMain and record the base
                // image, the result path and the "物体替换" label.
                SysUtils.RunOnMain(() =>
                {
                    moreDetail.doSaveImage(false);
                    moreDetail.C_MD_MoreDetail.setCompareImages(selected_upfile, file_path, this);
                    EditHistoryStore.AddHistory(selected_upfile, file_path, "", "ReplaceBgAPI", "物体替换");
                });
            });
        }

        /// <summary>
        /// Returns null when no result has been downloaded or the file no longer exists.
        /// </summary>
        public BitmapSource getGenImage()
        {
            if (File.Exists(gened_img_file))
            {
                return ImageUtils.getImageSource(gened_img_file);
            }
            return null;
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A pasted base image is accepted only as an existing file; this path sets
            // selected_upfile but not MoreDetail.from_selected_upfile.
            var file = SysUtils.PasteImage();
            if (file != null && File.Exists(file))
            {
                selected_upfile = file;
                this.showUploadPreview(true);
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-click reuses the paste button's click handling through
            // TriggerBorderClickEvent.
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }

        /// <summary>
        /// Makes a given image the new base for another round; the fields are set at once, while
        /// the preview refresh goes through RunOnMain.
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

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clears the base image, its preview and any drawn region.
            this.showUploadPreview(false);
        }
    }
}
