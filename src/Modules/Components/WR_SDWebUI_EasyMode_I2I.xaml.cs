/*
 * Implements a WPF image-to-image panel for an easy parameter mode. It offers three single-choice
 * lists (style, strength, image size) filled with fixed labels and records the current pick of
 * each. The source image can come from a file dialog, a drag-drop or a paste, and is shown as a
 * preview. getConfig combines that image and the owning window's prompt boxes into a string
 * dictionary, and update_params reads back the selections that getConfig(true) saved in its
 * "extra" JSON. doInit must run before getConfig or update_params, because it stores the owner and
 * the windowRender both of them use.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace AIDesktopTools.Modules.Components
{
	/// <summary>
	/// WR_SDWebUI_EasyMode_I2I.xaml 的交互逻辑
	/// </summary>
	public partial class WR_SDWebUI_EasyMode_I2I : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set only by the first doInit call, from the owner's main panel. getConfig reads the
        /// prompt boxes and the capture preview through it, so calling getConfig before doInit
        /// dereferences null.
        /// </summary>
        WindowRender windowRender;
        /// <summary>
        /// Never reassigned here, so the image-selection branch in getConfig always runs.
        /// </summary>
        private string api_type = "Image2Image";
        /// <summary>
        /// Path of the chosen source image. An empty string means none, and it is cleared by
        /// showUploadPreview(false).
        /// </summary>
        private string image2image_upfile = "";

        /// <summary>
        /// Null until doInit fills the lists. getConfig(true) reads a field from each of these, so
        /// it needs them set.
        /// </summary>
        private SDEasyModeStyle curModeStyle;
        private SDEasyModeStrong curModeStrong;
        private SDEasyModeImgSize curModeImgSize;

        public WR_SDWebUI_EasyMode_I2I()
        {
            InitializeComponent();
            // Makes this control the binding source, so the XAML lists can bind to ModeStyles,
            // ModeStrongs and ModeImgSizes.
            this.DataContext = this;

        }
        /// <summary>
        /// Raised only when a collection property is given a new instance. Adding items is reported
        /// by the ObservableCollection itself.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private ObservableCollection<SDEasyModeStyle> modeStyles = new ObservableCollection<SDEasyModeStyle>();
        public ObservableCollection<SDEasyModeStyle> ModeStyles
        {
            get { return modeStyles; }
            set
            {
                // The reference comparison skips the notification when the same collection is
                // assigned again.
                if (modeStyles != value)
                {
                    modeStyles = value;
                    OnPropertyChanged("ModeStyles");
                }
            }
        }

        private ObservableCollection<SDEasyModeStrong> modeStrongs = new ObservableCollection<SDEasyModeStrong>();
        public ObservableCollection<SDEasyModeStrong> ModeStrongs
        {
            get { return modeStrongs; }
            set
            {
                if (modeStrongs != value)
                {
                    modeStrongs = value;
                    OnPropertyChanged("ModeStrongs");
                }
            }
        }

        private ObservableCollection<SDEasyModeImgSize> modeImgSizes = new ObservableCollection<SDEasyModeImgSize>();
        public ObservableCollection<SDEasyModeImgSize> ModeImgSizes
        {
            get { return modeImgSizes; }
            set
            {
                if (modeImgSizes != value)
                {
                    modeImgSizes = value;
                    OnPropertyChanged("ModeImgSizes");
                }
            }
        }
        /// <summary>
        /// Guards the list filling so that repeated doInit calls do not add duplicate items.
        /// </summary>
        private bool isFirstInit = true;
        WR_SDWebUI_EasyMode wr_SDWebUI_EasyMode;
        /// <summary>
        /// On the first call, stores the owner, resolves windowRender and fills the three lists.
        /// Every later call only reapplies the saved selections through update_params.
        /// </summary>
        public void doInit(WR_SDWebUI_EasyMode wr_SDWebUI_EasyMode)
        {
            if (!isFirstInit)
            {
                update_params();
                return;
            }
            this.wr_SDWebUI_EasyMode = wr_SDWebUI_EasyMode;
            this.windowRender = wr_SDWebUI_EasyMode.wr_MainPanel.windowRender;
            isFirstInit = false;
            initModeStyles();
            initModeStrongs();
            initModeImgSize();
        }
        private void initModeStyles()
        {
            string[] datas = { "二次元", "中国风", "水墨画", "风景画", "像素风", "插画" };
            for (int i = 0; i < datas.Length; i++)
            {
                // Each item gets the same first argument, and the label is passed for both of the
                // other two.
                SDEasyModeStyle modeItem = new SDEasyModeStyle("example1", datas[i], datas[i]);
                ModeStyles.Add(modeItem);
            }
            // The first entry starts checked and is recorded, so curModeStyle is non-null before
            // any click.
            ModeStyles[0].setChecked(ModeStyles, true);
            curModeStyle = ModeStyles[0];
        }
        private void initModeStrongs()
        {
            string[] datas = { "低", "中", "高" };
            foreach (var strontTitle in datas)
            {
                SDEasyModeStrong modeItem = new SDEasyModeStrong(strontTitle);
                ModeStrongs.Add(modeItem);
            }
            // The first (lowest) strength starts selected, and curModeStrong is set to match.
            ModeStrongs[0].setChecked(ModeStrongs, true);
            curModeStrong = ModeStrongs[0];
        }
        public void initModeImgSize()
        {
            string[] datas = { "▯ 竖图", "☐ 方图", "▭ 横图" };
            foreach (var strontTitle in datas)
            {
                SDEasyModeImgSize modeItem = new SDEasyModeImgSize(strontTitle);
                ModeImgSizes.Add(modeItem);
            }
            // The first size entry starts selected, and curModeImgSize is set to match.
            ModeImgSizes[0].setChecked(ModeImgSizes, true);
            curModeImgSize = ModeImgSizes[0];
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            //接受由栏目切换广播的事件
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }
        /// <summary>
        /// Only ThemeChanged messages are handled, by asking all three lists to refresh their
        /// items. Other actions are ignored.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object sender, AIDesktopTools.Extends.MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action.Equals(MsgBroadcastAction.ThemeChanged))
            {
                SDEasyModeStrong.ForceUpdate(ModeStrongs);
                SDEasyModeStyle.ForceUpdate(ModeStyles);
                SDEasyModeImgSize.ForceUpdate(ModeImgSizes);
            }
        }
        /// <summary>
        /// With true, loads the preview from image2image_upfile, shows it with the clear button and
        /// hides the picker. With false, does the reverse and empties the path, so getConfig falls
        /// back to the capture preview.
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {

                this.Img_UploadPreview.Visibility= Visibility.Collapsed;
                this.G_Select_Image.Visibility = Visibility.Visible;
                this.Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                this.image2image_upfile = "";
                return;
            }
            this.Img_UploadPreview.Source = ImageUtils.getImageSource(image2image_upfile);
            this.Img_UploadPreview.Visibility = Visibility.Visible;
            this.G_Select_Image.Visibility = Visibility.Collapsed;
            this.Img_ClearUploadPreview.Visibility = Visibility.Visible;

        }
        /// <summary>
        /// Writes the getConfig(true) data plus gen_type as JSON next to the image: for example,
        /// "out.png" produces "out.png.ini". Through getConfig this can also save a capture PNG
        /// into the cache.
        /// </summary>
        public void exportRenderConfig(string image_path)
        {
            Dictionary<string, string> data = getConfig(true);
            data["gen_type"] = "SDWebUI";
            String jsonConfig = System.Text.Json.JsonSerializer.Serialize(data);
            File.WriteAllText(image_path + ".ini", jsonConfig);
        }
        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            // The callback only stores the path and shows the preview when a file was actually
            // chosen. The filter offers png, jpg and gif.
            FileUtils.OpenFileSelect(new Action<bool, string>((isSelected, filename) => {
                if (isSelected)
                {
                    this.image2image_upfile = filename;
                    showUploadPreview();
                }
            }), "*.png|*.png|*.jpg|*.jpg|*.gif|*.gif");
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Accepts the drag as a copy only when it carries files. Anything else shows the
            // no-drop effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void B_StyleItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The clicked Border's DataContext is the bound list item. Clicks on other senders or
            // items are ignored.
            Border border = sender as Border;
            if (border == null)
                return;
            SDEasyModeStyle si = border.DataContext as SDEasyModeStyle;
            if (si == null)
                return;
            si.setChecked(ModeStyles, true);
            this.curModeStyle = si;
        }
        private void B_StrongItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border border = sender as Border;
            if (border == null)
                return;
            SDEasyModeStrong si = border.DataContext as SDEasyModeStrong;
            if (si == null)
                return;
            si.setChecked(ModeStrongs, true);
            this.curModeStrong = si;
        }
        private void B_ImgSizeItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border border = sender as Border;
            if (border == null)
                return;
            SDEasyModeImgSize si = border.DataContext as SDEasyModeImgSize;
            if (si == null)
                return;
            si.setChecked(ModeImgSizes, true);
            this.curModeImgSize = si;
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first dropped file is used, and its extension is not checked.
                string[] droppedFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
                this.image2image_upfile = droppedFiles[0];
                showUploadPreview();
            }
        }
        public static string buildLargeImgDesc(JSONParser parser)
        {
           
            return new System.Text.StringBuilder().ToString();
        }

        public bool update_params()
        {
            // Returns false when the panel has no stored config. The ["easy"]["Image2Image"]
            // lookup is outside any try, so a missing key throws to the caller.
            if (wr_SDWebUI_EasyMode.wr_MainPanel.curConfigdata == null ||
                wr_SDWebUI_EasyMode.wr_MainPanel.curConfigdata.Count == 0)
                return false;
            return update_params(wr_SDWebUI_EasyMode.wr_MainPanel.curConfigdata["easy"]["Image2Image"]);
        }
        public bool update_params(Dictionary<string, string> data)
        {
            try
            {
                // Parses the nested JSON that getConfig(true) stores under "extra".
                var extra = JsonSerializer.Deserialize<Dictionary<string, string>>(data["extra"]);
                string mode_style = extra["mode_style"];
                // Each list is matched on the same member getConfig saved. A saved value with no
                // match leaves that selection unchanged.
                foreach (var item in this.ModeStyles)
                {
                    if (item.Type.Equals(mode_style))
                    {
                        item.setChecked(ModeStyles, true); this.curModeStyle = item; break;
                    }
                }

                string mode_strong = extra["mode_strong"];
                foreach (var item in this.ModeStrongs)
                {
                    if (item.StrongTitle.Equals(mode_strong))
                    {
                        item.setChecked(ModeStrongs, true); this.curModeStrong = item; break;
                    }
                }
                string mode_imgsize = extra["mode_imgsize"];
                foreach (var item in this.ModeImgSizes)
                {
                    if (item.Title.Equals(mode_imgsize))
                    {
                        item.setChecked(ModeImgSizes, true); this.curModeImgSize = item; break;
                    }
                }
                // A missing key or bad JSON jumps to the catch and returns false, but any
                // selections applied before the failure remain.
                return true;
            }
            catch (Exception)
            {

            }

            return false;
        }

        public Dictionary<string, string> getConfig(bool includeExtra = false)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            // The cast to TextBox assumes TB_PosText is a TextBox, and it throws
            // InvalidCastException otherwise.
            string negText = windowRender.TB_NegText.Text;
            string posText = ((TextBox)windowRender.TB_PosText).Text;


            data["prompt"] = posText;
            // An empty negative prompt is replaced by a fixed default.
            data["negative_prompt"] = (negText.Length == 0 ? "ugly, out of frame" : negText);
            if (api_type.Equals("Image2Image"))
            {
                // Image precedence is an existing uploaded file, then a visible capture preview
                // saved to a new cache PNG, then null. For example, an empty image2image_upfile
                // fails File.Exists, so the capture is used when it is visible.
                if (File.Exists(image2image_upfile))
                {
                    data["image"] = image2image_upfile;
                }
                else if (windowRender.Img_CapImgPreview.IsVisible)
                {
                    //截图
                    string imageFile = ImageUtils.GenPngSavePath("cache", "crop_img");
                    ImageUtils.saveImageFromImageControl(windowRender.Img_CapImgPreview, imageFile);
                    data["image"] = imageFile;
                }
                else
                {
                    data["image"] = null;
                }
            }
            data["api_type"] = getAPI_Type();
            data["param_mode"] = "easy";
            // The extra settings are serialized into one JSON string because the dictionary holds
            // only strings.
            if (includeExtra)
            {
                Dictionary<string, string> extra = new Dictionary<string, string>();
                extra["param_mode"] = "easy";
                extra["mode_style"] = this.curModeStyle.Type;
                extra["mode_strong"] = this.curModeStrong.StrongTitle;
                extra["mode_imgsize"] = this.curModeImgSize.Title;

                extra["posText"] = posText;
                // Stores the negative prompt after the default substitution, not the raw box text.
                extra["negText"] = data["negative_prompt"];
                extra["api_type"] = getAPI_Type();
                data["extra"] = JsonSerializer.Serialize(extra);
            }
            return data;
        }
        public string getAPI_Type() { return api_type; }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border b = (Border)sender;
            string uri = SysUtils.PasteImage();
            // A Tag that is not "Constraint", or a paste that returns no existing file, leaves the
            // current image unchanged. A null Tag throws here.
            string position = b.Tag.ToString();
            if (uri != null && System.IO.File.Exists(uri) && position.Equals("Constraint"))
            {
                this.image2image_upfile = uri;
                showUploadPreview();
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the right-click handled so it stops routing, then reuses the paste logic.
            e.Handled = true;
            this.Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);//上传
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clears the path and restores the picker.
            showUploadPreview(false);
        }
    }
}
