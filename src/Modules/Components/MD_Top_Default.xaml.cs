/*
 * Top panel of the default detail view, holding a single upload image chosen by file dialog,
 * drag-and-drop or paste. The path is kept in selected_upfile. The dialog, drop and renGenToTop
 * paths also copy it into the static MoreDetail.from_selected_upfile, which doInit reads back to
 * restore the selection. Every preview shown is also passed to moreDetail.showUploadPreview, so
 * doInit must run before any preview appears.
 */
using AIDesktopTools.Utils;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_Top_Default.xaml 的交互逻辑
    /// </summary>
    public partial class MD_Top_Default : UserControl, INotifyPropertyChanged
    {

        private MoreDetail moreDetail;

        /// <summary>
        /// Current upload path, with "" meaning none; the host reads it through
        /// get_selected_upfile.
        /// </summary>
        private String selected_upfile = "";


        bool isFirstInit = true;
        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MD_Top_Default()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// The host is stored and the static path is re-read on every call, so the last selection
        /// reappears each time the panel is initialised.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selected_upfile = MoreDetail.from_selected_upfile;
                showUploadPreview(true);
            }

            if (!isFirstInit) return;
            isFirstInit = false;

        }

        public String get_selected_upfile()
        {
            return selected_upfile;
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((isSelected, filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    MoreDetail.from_selected_upfile = selected_upfile;
                    showUploadPreview();
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        /// <summary>
        /// With false, the preview is hidden, the picker controls are shown and selected_upfile is
        /// cleared; the static copy is cleared by the caller. With true, the file's existence is
        /// not checked before loading it.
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

            //其他地方也加一份
            moreDetail.showUploadPreview(selected_upfile);
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
        } 

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Reading index 0 assumes the drop carried at least one path.
                var files = (String[])e.Data.GetData(DataFormats.FileDrop);
                //一次只支持一个
                selected_upfile = files[0];
                MoreDetail.from_selected_upfile = selected_upfile;
                showUploadPreview();
            }
        }

        /// <summary>
        /// Unlike the dialog and drop handlers, a pasted path is not copied into
        /// MoreDetail.from_selected_upfile.
        /// </summary>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            String savedFilePath = SysUtils.PasteImage();
            if (savedFilePath != null && File.Exists(savedFilePath))
            {
                selected_upfile = savedFilePath;
                showUploadPreview();
            }
        }

        /// <summary>
        /// A right-click is marked handled and replayed as a click on the paste button through
        /// ElementController.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }

        /// <summary>
        /// Both fields are set on the calling thread, while the preview update runs inside
        /// SysUtils.RunOnMain.
        /// </summary>
        public void renGenToTop(String img_file)
        {
            selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;

            SysUtils.RunOnMain(() =>
            {
                showUploadPreview(true);
            });
        }

        /// <summary>
        /// Clears the static copy first so a later doInit does not restore the removed image.
        /// </summary>
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MoreDetail.from_selected_upfile = "";
            showUploadPreview(false);
        }
    }
}
