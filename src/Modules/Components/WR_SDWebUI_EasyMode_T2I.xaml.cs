/*
 * Runs the easy-mode text-to-image panel. It holds three option lists (style, strength and image
 * size) and tracks the selected item of each. It turns the prompt boxes of the shared render
 * window and those selections into a string dictionary for generation. doInit must run first,
 * because it stores the parent panel and render window and fills the lists; later doInit calls
 * only restore the last saved settings through update_params. The "extra" JSON written by
 * getConfig(true) is what update_params reads back, and exportRenderConfig saves that same data
 * next to a generated image.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_SDWebUI_EasyMode_Text2Image 文生图
    /// </summary>
    public partial class WR_SDWebUI_EasyMode_T2I : UserControl
    {
        WindowRender windowRender;
        /// <summary>
        /// getAPI_Type returns this value, getConfig copies it into its api_type entries, and it
        /// decides whether getConfig takes the image branch.
        /// </summary>
        string api_type = "Text2Image";

        string image2image_upfile = "";

        #region 数据字段
        /// <summary>
        /// These hold the selected item of each option list and are set by the init methods, the
        /// click handlers and update_params. getConfig(true) dereferences all three, so doInit must
        /// have run before that call.
        /// </summary>
        private SDEasyModeStyle curModeStyle;
        private SDEasyModeStrong curModeStrong;
        private SDEasyModeImgSize curModeImgSize;

        private ObservableCollection<SDEasyModeStyle> modeStyles = new ObservableCollection<SDEasyModeStyle>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ObservableCollection<SDEasyModeStyle> ModeStyles
        {
            get { return modeStyles; }
            set
            {
                // The setters raise PropertyChanged only when a different collection reference is
                // assigned, so assigning the same instance again raises nothing.
                if (modeStyles != value)
                {
                    modeStyles = value;
                    OnPropertyChanged(nameof(ModeStyles));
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
                    OnPropertyChanged(nameof(ModeStrongs));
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
                    OnPropertyChanged(nameof(ModeImgSizes));
                }
            }
        }

        #endregion
        private WR_SDWebUI_EasyMode wr_SDWebUI_EasyMode;
        /// <summary>
        /// This flag separates the first doInit call, which stores references and fills the lists,
        /// from later calls; without it, each call would add the option items again.
        /// </summary>
        private bool isFirstInit = true;
        public WR_SDWebUI_EasyMode_T2I()
        {
            InitializeComponent();

            this.DataContext = this;
        }

        /// <summary>
        /// 界面初始化
        /// </summary>
        /// <param name="wr_SDWebUI_EasyMode"></param>
        public void doInit(WR_SDWebUI_EasyMode wr_SDWebUI_EasyMode)
        {
            // Later calls ignore the argument and use the references stored by the first call.
            if(!isFirstInit)
            {
                //恢复上一次的参数配置
                update_params();
                return;
            }

            this.wr_SDWebUI_EasyMode = wr_SDWebUI_EasyMode;
            // getConfig and update_params read and write the prompt boxes of this render window,
            // so it must be set before either is used.
            this.windowRender = wr_SDWebUI_EasyMode.wr_MainPanel.windowRender;
            isFirstInit = false;

            initModeStyles();
            initModeStrongs();
            initModeImgSize();
        }

        //初始化风格样式
        private void initModeStyles()
        {
            string[] arr = { "二次元", "中国风", "水墨画", "风景画", "像素风", "插画" };
            for (int i = 0; i < arr.Length; i++)
            {
                SDEasyModeStyle item = new SDEasyModeStyle("example1", arr[i], arr[i]);
                this.ModeStyles.Add(item);
            }
            // The first entry is selected by default, so a fresh panel starts on style "二次元",
            // strength "低" and size "▯ 竖图".
            this.ModeStyles[0].setChecked(this.ModeStyles, true);
            this.curModeStyle = this.ModeStyles[0];
        }

        //初始化程度等级
        private void initModeStrongs()
        {
            string[] arr = { "低", "中", "高" };
            for (int i = 0; i < arr.Length; i++)
            {
                SDEasyModeStrong item = new SDEasyModeStrong(arr[i]);
                this.ModeStrongs.Add(item);
            }
            this.ModeStrongs[0].setChecked(this.ModeStrongs, true);
            this.curModeStrong = this.ModeStrongs[0];
        }
        /// <summary>
        /// Each call appends three more items, and doInit calls it only once because of
        /// isFirstInit.
        /// </summary>
        public void initModeImgSize()
        {
            string[] arr = { "▯ 竖图", "☐ 方图", "▭ 横图" };
            for (int i = 0; i < arr.Length; i++)
            {
                SDEasyModeImgSize item = new SDEasyModeImgSize(arr[i]);
                this.ModeImgSizes.Add(item);
            }
            this.ModeImgSizes[0].setChecked(this.ModeImgSizes, true);
            this.curModeImgSize = this.ModeImgSizes[0];
        }

        #region UI 事件
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler is added to the static broadcaster every time Loaded fires.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }



        #region MsgBroadcaster
        //接收消息
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            //主题切换事件
            if (e.Data.Action.Equals(MsgBroadcastAction.ThemeChanged))
            {
                // On a theme change, each of the three collections is passed to the ForceUpdate of
                // its item type.
                SDEasyModeStrong.ForceUpdate(this.ModeStrongs);
                SDEasyModeStyle.ForceUpdate(this.ModeStyles);
                SDEasyModeImgSize.ForceUpdate(this.ModeImgSizes);
            }
        }
        #endregion

        //导出ini文件【与图片一起存储】
        public void exportRenderConfig(String image_path)
        {
            // The file gets the same dictionary as getConfig(true) plus gen_type, written as JSON;
            // for example, image "out/a.png" gets "out/a.png.ini".
            Dictionary<string, string> param = this.getConfig(true);
            param["gen_type"] = "SDWebUI";

            String saveConfigIniPath = image_path + ".ini";
            File.WriteAllText(saveConfigIniPath, JsonSerializer.Serialize(param));
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, as a copy; any other data shows the no-drop effect.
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
            // The clicked item comes from the border's DataContext, and clicks on anything else
            // are ignored. Both the check mark and curModeStyle are updated, so the next getConfig
            // reflects the click; the two handlers below follow the same pattern.
            Border border = sender as Border;
            if (border == null)
            {
                return;
            }
            SDEasyModeStyle content = border.DataContext as SDEasyModeStyle;
            if (content == null)
            {
                return;
            }
            content.setChecked(this.ModeStyles, true);
            curModeStyle = content;
        }

        private void B_StrongItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border border = sender as Border;
            if (border == null)
            {
                return;
            }
            SDEasyModeStrong content = border.DataContext as SDEasyModeStrong;
            if (content == null)
            {
                return;
            }
            content.setChecked(this.ModeStrongs, true);
            curModeStrong = content;
        }
        private void B_ImgSizeItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Border border = sender as Border;
            if (border == null)
            {
                return;
            }
            SDEasyModeImgSize content = border.DataContext as SDEasyModeImgSize;
            if (content == null)
            {
                return;
            }
            content.setChecked(this.ModeImgSizes, true);
            curModeImgSize = content;
        }
        #endregion


        //创作台添加文本
        public static string buildLargeImgDesc(JSONParser parser)
        {
            StringBuilder sb = new StringBuilder();
            return sb.ToString();
        }
        /// <summary>
        /// 更新配置参数
        /// </summary>
        public bool update_params()
        {
            // This needs doInit to have run. The lookup of ["easy"]["Text2Image"] sits outside the
            // try of the other overload, so a missing key raises here instead of returning false.
            if (wr_SDWebUI_EasyMode.wr_MainPanel.curConfigdata != null 
                && wr_SDWebUI_EasyMode.wr_MainPanel.curConfigdata.Count > 0
                && this.update_params(wr_SDWebUI_EasyMode.wr_MainPanel.curConfigdata["easy"]["Text2Image"]))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 更新配置参数
        /// </summary>
        public bool update_params(Dictionary<string, string> data)
        {
            try
            {
                // data["extra"] is the JSON string built by getConfig(true). A missing key or
                // malformed JSON anywhere below falls to the catch and returns false.
                Dictionary<string, string> extra = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(data["extra"]);

                // The prompts are written before the selections are matched, so a failure on a
                // later key leaves the restored texts in place with the old selections.
                windowRender.TB_NegText.Text = extra["negText"];
                windowRender.TB_PosText.Text = extra["posText"];

                string mode_style = extra["mode_style"];
                // The checked state and curModeStyle are both restored, so getConfig returns the
                // restored selection.
                // The same holds for strength and size below.
                foreach (var item in ModeStyles)
                {
                    // If no item matches the saved value, the current selection stays unchanged
                    // and the method still returns true.
                    if (item.Type.Equals(mode_style))
                    {
                        item.setChecked(this.ModeStyles, true);
                        curModeStyle = item;
                        break;
                    }
                }

                string mode_strong = extra["mode_strong"];
                foreach (var item in ModeStrongs)
                {
                    if (item.StrongTitle.Equals(mode_strong))
                    {
                        item.setChecked(this.ModeStrongs, true);
                        curModeStrong = item;
                        break;
                    }
                }

                string mode_imgsize = extra["mode_imgsize"];
                foreach (var item in ModeImgSizes)
                {
                    if (item.Title.Equals(mode_imgsize))
                    {
                        item.setChecked(this.ModeImgSizes, true);
                        curModeImgSize = item;
                        break;
                    }
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// 获取合并后的配置
        /// </summary>
        /// <param name="includeExtra">是否包含扩展参数</param>
        /// <returns></returns>
        public Dictionary<string, string> getConfig(bool includeExtra=false)
        {
            Dictionary<string, string> config = new Dictionary<string, string>();
            String negText = windowRender.TB_NegText.Text;
            String posText = windowRender.TB_PosText.Text;
            config["prompt"] = posText;
            // An empty negative box yields "ugly, out of frame". For example, posText "cat" and an
            // empty negText give prompt "cat" and negative_prompt "ugly, out of frame".
            config["negative_prompt"] = negText.Length == 0 ? "ugly, out of frame" : negText;


            if (api_type.Equals("Image2Image"))
            {
                if (File.Exists(image2image_upfile))
                {
                    config["image"] = image2image_upfile;
                }
                else if (windowRender.Img_CapImgPreview.IsVisible)
                {
                    String randPngPath = ImageUtils.GenPngSavePath("cache", "crop_img");
                    ImageUtils.saveImageFromImageControl(windowRender.Img_CapImgPreview, randPngPath);
                    config["image"] = image2image_upfile;
                }
                else
                {
                    config["image"] = null;
                }
            }
            config["api_type"] = this.getAPI_Type();
            config["param_mode"] = "easy";
            // The extra entries are only what update_params needs to rebuild the panel later.
            if (includeExtra)
            {
                Dictionary<string, string> extra = new Dictionary<string, string>();
                extra["param_mode"] = "easy";
                extra["mode_style"] = curModeStyle.Type;
                extra["mode_strong"] = curModeStrong.StrongTitle;
                extra["mode_imgsize"] = curModeImgSize.Title;
                extra["posText"] = posText;
                // This stores the effective negative prompt and not the raw box text, so an empty
                // box is restored as "ugly, out of frame".
                extra["negText"] = config["negative_prompt"];
                extra["api_type"] = this.getAPI_Type();
                // The dictionary holds only strings, so extra is nested as a serialized JSON
                // string that update_params deserializes again.
                config["extra"] = JsonSerializer.Serialize(extra);
            }
            return config;
        }

        public string getAPI_Type()
        {
            return this.api_type;
        }
    }
}
