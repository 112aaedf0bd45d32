/*
 * Lets the user pick one input image by drag and drop, file dialog or clipboard paste, and type a
 * text prompt. The chosen path lives in selected_upfile and, for drop and file select, also in the
 * static MoreDetail.from_selected_upfile, so a later doInit on a rebuilt or reshown control
 * restores the preview. doInit must run before any preview is shown, because
 * showUploadPreview(true) passes the path on to the MoreDetail host it stores. Every other handler
 * only toggles which preview or picker elements are visible.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static System.Net.Mime.MediaTypeNames;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_Top_Default_Prompt : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Host page set by doInit; showUploadPreview(true) calls into it, so it must be assigned
        /// before any image is chosen.
        /// </summary>
        private MoreDetail moreDetail;
        private ReplicateAIRedrawAPI replicateAIRedrawAPI;
        private System.Threading.Thread taskQueueThread;
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        private bool isFirstInit = true;

        private string gened_img_file = "";
        /// <summary>
        /// Path of the current input image; an empty string means nothing is selected, and
        /// showUploadPreview(false) resets it to that.
        /// </summary>
        public string selected_upfile = "";
        private Queue<TaskQueueData> taskQueue = new Queue<TaskQueueData>();
        private bool taskQueueWorking = true;
        private int requeueCount = 3;
        private int requeueCountCur = 0;
        private int redownCount = 3;


        public MD_Top_Default_Prompt()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// Runs on every show of the control: the saved image and the placeholder are applied each
        /// time, while the API object is created only on the first call.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            // 读取 MoreDetail.from_selected_upfile
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                // Copying the static path before showing the preview makes the host display the
                // image again without the user choosing it anew.
                selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }

            // MD_MoreDetail.ShowGoEdit
            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);

            // 设置 TextBox 占位提示文字（HandyControl InfoElement.Placeholder）
            string placeholderText = LanguageManager.GetString("Edit_PromptPlaceholder_Img2Video");
            // Set before the first-init check so the placeholder is refreshed on every call, for
            // example after the language text changes.
            HandyControl.Controls.InfoElement.SetPlaceholder(TB_Prompt, placeholderText);

            //---------------------------------------
            if (!isFirstInit)
            {
                // Later calls stop here, so the existing replicateAIRedrawAPI is reused rather
                // than replaced.
                return;
            }
            replicateAIRedrawAPI = new ReplicateAIRedrawAPI();
            
            //---------------------------------------
            isFirstInit = false;
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Copy is offered only for file drops; anything else shows the no-drop cursor and
                // Drop will ignore it.
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // When several files are dropped, only the first path is kept.
                selected_upfile = files[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview(true);
            }
        }

        private void showUploadPreview(bool isShow = true)
        {
            // Hiding puts the picker controls back and empties selected_upfile, but leaves the
            // static copy alone; the clear handler resets that itself.
            if (isShow == false)
            {
                this.Img_UploadPreview.Visibility = System.Windows.Visibility.Hidden;
                this.TBL_Select_Image_Desc.Visibility = System.Windows.Visibility.Visible;
                this.Btn_Select_Image.Visibility = System.Windows.Visibility.Visible;
                this.Btn_Patse_Image.Visibility = System.Windows.Visibility.Visible;
                this.Img_ClearUploadPreview.Visibility = System.Windows.Visibility.Hidden;

                selected_upfile = "";
            }
            else
            {
                this.Img_ClearUploadPreview.Visibility = System.Windows.Visibility.Visible;
                
                // The preview is loaded straight from the path, with no check here that the file
                // still exists.
                this.Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
                this.Img_UploadPreview.Visibility = System.Windows.Visibility.Visible;
                this.TBL_Select_Image_Desc.Visibility = System.Windows.Visibility.Hidden;
                this.Btn_Select_Image.Visibility = System.Windows.Visibility.Hidden;
                this.Btn_Patse_Image.Visibility = System.Windows.Visibility.Hidden;

                // show upload preview with x close button
                moreDetail.showUploadPreview(selected_upfile);
            }
        }

        private void Img_ClearText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TB_Prompt.Text = "";
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 打开文件选择对话框
            FileUtils.OpenFileSelect((bool isSelected, string filename) =>
            {
                if (isSelected)
                {
                    // show image in Input_Image_Upload
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview(true);

                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 检查剪贴板图片并保存到临时文件
            string tempFile = SysUtils.PasteImage();
            // PasteImage yields a temp file path; null or a missing file means the clipboard held
            // no usable image, and the current selection is kept.
            if (tempFile != null && File.Exists(tempFile))
            {
                // show image in Input_Image_Upload
                selected_upfile = tempFile;
                showUploadPreview(true);
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The right click is marked handled so it goes no further, then the paste button's
            // click is raised, so right-clicking the area pastes as well.
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The static path is cleared first so a later doInit does not bring the removed image
            // back.
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }
    }
}
