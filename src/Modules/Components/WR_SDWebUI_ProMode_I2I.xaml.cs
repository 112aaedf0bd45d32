/*
 * A WPF user control that collects image-to-image generation settings and turns them into a string
 * dictionary: base model, two LoRAs, sampler, three ControlNet slots with images and strengths,
 * steps, CFG, denoise, seed and output size. A parent calls doInit once and then fills the combo
 * boxes through the update_* methods. update_params restores a saved preset into the controls, and
 * it holds the preset until the first Loaded event if the control is still hidden. Images come in
 * from file dialogs, drag-and-drop, clipboard paste or broadcast capture messages. They are
 * tracked in shared path fields, per-slot flags and isUsedControlNet, and these also set the width
 * and height boxes. getConfig reads every control back, saves preview images to cache files and
 * returns the request parameters, optionally with an "extra" JSON block that update_params and
 * exportRenderConfig use to round-trip a preset.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Collections.ObjectModel;
using AIDesktopTools.Modules;
using AIDesktopTools.Extends;
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Utils;
using System.Text.Json;
using System.ComponentModel;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_SDWebUI_ProMode_I2I.xaml 的交互逻辑
    /// </summary>
    public partial class WR_SDWebUI_ProMode_I2I : UserControl
    {
        /// <summary>
        /// Sent as api_type in every config and used as the cache file prefix; capture messages are
        /// applied only when their api_type equals this same text.
        /// </summary>
        private string api_type = "Image2Image";
        /// <summary>
        /// Paths of the files chosen for each ControlNet slot, where an empty string means the slot
        /// has no file; updateScaleImgSize and resetControlNetPreview test them in slot order 1, 2,
        /// 3.
        /// </summary>
        private string controlNet1Image = "";
        private string controlNet2Image = "";
        private string controlNet3Image = "";
        /// <summary>
        /// Path of the main input image; showUploadPreview clears it when hiding the preview, and
        /// getConfig uses it only if the file exists.
        /// </summary>
        private string image2image_upfile = "";
        /// <summary>
        /// Takes the text of the clicked seed button's Content and is saved as seed_type in the
        /// extra block.
        /// </summary>
        private string seed_type = "RAND";
        /// <summary>
        /// While true, the width box is disabled and width is derived from the height, or from the
        /// ratio item, in the key-up and ratio handlers.
        /// </summary>
        private bool isLockedScale = false;
        /// <summary>
        /// Lets doInit run its body once.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Stays false until the first Loaded event; while false and the control is hidden,
        /// update_params only caches its data.
        /// </summary>
        private bool isFirstLoaded = false;
        /// <summary>
        /// True while a ControlNet image is in use; it makes updateScaleImgSize take the size from
        /// an image instead of 512x512.
        /// </summary>
        private bool isUsedControlNet = false;
        /// <summary>
        /// Set when a slot's preview gets a source; getControlNetImgPath saves only slots whose
        /// flag is set.
        /// </summary>
        private bool isControlNet1HasData = false;
        private bool isControlNet2HasData = false;
        private bool isControlNet3HasData = false;
        /// <summary>
        /// Mirrors whether the ControlNet upload grid is expanded; SP_UploadImg toggles it.
        /// </summary>
        private bool isShowControlNetUpload = true;
        private bool isCOntrolNet1CustomStrong = false;
        private bool isCOntrolNet2CustomStrong = false;
        private bool isCOntrolNet3CustomStrong = false;

        //预设模型数据
        private List<string> controlNet_1_Map = new List<string>();
        private List<string> controlNet_2_Map = new List<string>();
        private List<string> controlNet_3_Map = new List<string>();
        /// <summary>
        /// Per slot (keys 1 to 3), true once that slot's strength slider has changed; while false,
        /// loading a bitmap into the slot sets its slider to 0.8.
        /// </summary>
        private Dictionary<int, bool> controlNetCustomStrong_Map = new Dictionary<int, bool>() { { 1, false }, { 2, false }, { 3, false } };
        /// <summary>
        /// Width divided by height of the last image measured by updateScaleImgSize (768x512 gives
        /// 1.5); used to derive width from height while the scale is locked.
        /// </summary>
        private double controlNetImgWHScale = 1;
        private WindowRender windowRender = null;
        /// <summary>
        /// Slot number read from the grid name in DragEnter and used by the Drop that follows.
        /// </summary>
        private int controlNetNDrag = 1;
        /// <summary>
        /// Bitmap received from a capture message; while set and windowRender.C_WR_Windows is
        /// non-null, getConfig saves the upload preview instead of using image2image_upfile.
        /// </summary>
        private BitmapSource capWinImage = null;
        private ObservableCollection<ImgSizeRateItem> imgSizeRateItems = new ObservableCollection<ImgSizeRateItem>();
        /// <summary>
        /// Ratio items shown by the picker; bindings reach it through DataContext = this.
        /// </summary>
        public ObservableCollection<ImgSizeRateItem> ImgSizeRateItems
        {
            get => imgSizeRateItems;
            set
            {
                if (imgSizeRateItems != value)
                {
                    imgSizeRateItems = value;
                    OnPropertyChanged(nameof(ImgSizeRateItems));
                }
            }
        }
        /// <summary>
        /// Ratio item checked last; its Title is saved as img_size_rate, and
        /// TB_Size_Width_PreviewKeyUp uses it to derive the height.
        /// </summary>
        private ImgSizeRateItem curImgSizeRateItem = null;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name; the ImgSizeRateItems setter calls it only
        /// when a different collection object is assigned.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public WR_SDWebUI_ProMode_I2I()
        {
            InitializeComponent();
            this.DataContext = this; // 启用数据绑定
        }
        private WR_SDWebUI_ProMode wr_SDWebUI_ProMode = null;
        public void doInit(WR_SDWebUI_ProMode wr_SDWebUI_ProMode)
        {
            // Later calls return at once, so the parent reference and render window are fixed by
            // the first call.
            if (!isFirstInit)
            {
                return;
            }
            this.wr_SDWebUI_ProMode = wr_SDWebUI_ProMode;
            // windowRender is used by initList, update_params, getConfig and the drop handlers, so
            // doInit has to run before any of them.
            windowRender = wr_SDWebUI_ProMode.wr_MainPanel.windowRender;
            initList();
            initImgRateItems();
            isFirstInit = false;
        }
        private void initImgRateItems()
        {
            // Each title is in "w:h" form; update_params matches the saved img_size_rate against
            // these titles by exact text.
            var items = new[] { "1:1", "4:3", "16:9" };
            foreach (var item in items)
            {
                var rateItem = new ImgSizeRateItem(item);
                ImgSizeRateItems.Add(rateItem);

            }
            // The first item (1:1) starts checked and current, so curImgSizeRateItem is non-null
            // after doInit, which getConfig(true) needs for its Title.
            ImgSizeRateItems[0].setChecked(ImgSizeRateItems, true);
            curImgSizeRateItem = ImgSizeRateItems[0];
        }
        public string setSeed()
        {
            // Shows and returns a new seed from ComUtils.GenRandNumString with length argument 4;
            // setSeedChecked calls this when random mode is chosen.
            string seedVal = ComUtils.GenRandNumString(4);
            TB_Seed.Text = seedVal;
            return seedVal;
        }
        public void clearAllComboBox(bool showErrorTips)
        {
            // Clears all seven combo boxes; with showErrorTips each gets the same single message
            // item selected, so getComboBoxVal returns that message rather than "".
            CB_BaseModel.Items.Clear();
            CB_LoRAModel.Items.Clear();
            CB_LoRAModel_2.Items.Clear();
            CB_Sampler.Items.Clear();
            CB_ControlNet_1.Items.Clear();
            CB_ControlNet_2.Items.Clear();
            CB_ControlNet_3.Items.Clear();
            if (showErrorTips)
            {
                var errorTips = "请先连接后台...";
                CB_BaseModel.Items.Add(errorTips);
                CB_LoRAModel.Items.Add(errorTips);
                CB_LoRAModel_2.Items.Add(errorTips);
                CB_Sampler.Items.Add(errorTips);
                CB_ControlNet_1.Items.Add(errorTips);
                CB_ControlNet_2.Items.Add(errorTips);
                CB_ControlNet_3.Items.Add(errorTips);
                CB_BaseModel.SelectedIndex = 0;
                CB_LoRAModel.SelectedIndex = 0;
                CB_LoRAModel_2.SelectedIndex = 0;
                CB_Sampler.SelectedIndex = 0;
                CB_ControlNet_1.SelectedIndex = 0;
                CB_ControlNet_2.SelectedIndex = 0;
                CB_ControlNet_3.SelectedIndex = 0;
            }
        }
        public void update_sd_models(SDWebUIAPIData data)
        {
            // Appends each entry's model_name to CB_BaseModel without clearing first, so callers
            // clear with clearAllComboBox before refilling; entries without the key are skipped.
            var _modeDatas = JSONParser.ToDictList(data.data);
            if (_modeDatas.Count == 0)
            {
                // With no entries a placeholder text is added but not selected, and the method
                // returns early.
                CB_BaseModel.Items.Add("无可用数据");
                return;
            }
            foreach (var item in _modeDatas)
            {
                if (item.ContainsKey("model_name"))
                {
                    CB_BaseModel.Items.Add(item["model_name"].ToString());
                }
            }
            if (CB_BaseModel.Items.Count > 0)
            {
                CB_BaseModel.SelectedIndex = 0;
            }
        }
        public void update_loras(SDWebUIAPIData data)
        {
            // One list fills both LoRA combos from each entry's "name", so the two always offer
            // the same choices.
            var _modeDatas = JSONParser.ToDictList(data.data);
            if (_modeDatas.Count == 0)
            {
                CB_LoRAModel.Items.Add("无可用数据");
                CB_LoRAModel_2.Items.Add("无可用数据");
                return;
            }
            foreach (var item in _modeDatas)
            {
                if (item.ContainsKey("name"))
                {
                    CB_LoRAModel.Items.Add(item["name"].ToString());
                    CB_LoRAModel_2.Items.Add(item["name"].ToString());
                }
            }
            if (CB_LoRAModel.Items.Count > 0)
            {
                CB_LoRAModel.SelectedIndex = 0;
            }
            if (CB_LoRAModel_2.Items.Count > 0)
            {
                CB_LoRAModel_2.SelectedIndex = 0;
            }
        }
        public void update_samplers(SDWebUIAPIData data)
        {
            // Fills CB_Sampler from each entry's "name", adding a placeholder for an empty list,
            // as the model methods do.
            var _modeDatas = JSONParser.ToDictList(data.data);
            if (_modeDatas.Count == 0)
            {
                CB_Sampler.Items.Add("无可用数据");
                return;
            }
            foreach (var item in _modeDatas)
            {
                if (item.ContainsKey("name"))
                {
                    CB_Sampler.Items.Add(item["name"].ToString());
                }
            }
            if (CB_Sampler.Items.Count > 0)
            {
                CB_Sampler.SelectedIndex = 0;
            }
        }
        public void update_controlnet_module_list(SDWebUIAPIData data)
        {
            // A plain list of module names is copied into all three ControlNet combos; unlike the
            // other update methods, an empty list adds no placeholder.
            var _modeDatas = JSONParser.ToList(data.data);
            foreach (var item in _modeDatas)
            {
                CB_ControlNet_1.Items.Add(item.ToString());
                CB_ControlNet_2.Items.Add(item.ToString());
                CB_ControlNet_3.Items.Add(item.ToString());
            }
            if (CB_ControlNet_1.Items.Count > 0)
            {
                CB_ControlNet_1.SelectedIndex = 0;
            }
            if (CB_ControlNet_2.Items.Count > 0)
            {
                CB_ControlNet_2.SelectedIndex = 0;
            }
            if (CB_ControlNet_3.Items.Count > 0)
            {
                CB_ControlNet_3.SelectedIndex = 0;
            }
        }
        public void update_controlnet_model_list(SDWebUIAPIData data)
        {
            // The model lists are kept in memory and not shown; clearing them first makes repeated
            // calls replace rather than append, and getModel, getModel2 and getModel3 search them.
            controlNet_1_Map.Clear();
            controlNet_2_Map.Clear();
            controlNet_3_Map.Clear();
            var _modeDatas = JSONParser.ToList(data.data);
            foreach (var item in _modeDatas)
            {
                controlNet_1_Map.Add(item.ToString());
                controlNet_2_Map.Add(item.ToString());
                controlNet_3_Map.Add(item.ToString());
            }
        }
        private bool isListInited = false;
        /// <summary>
        /// Prepares the combo boxes once a backend connection exists.
        /// </summary>
        private void initList()
        {
            if (isListInited)
            {
                return;
            }
            clearAllComboBox(false);
            // With no server or no connection, the combos get the error tip and isListInited stays
            // false.
            if (windowRender.mainWindow.sdWebUIServer == null || !windowRender.mainWindow.sdWebUIServer.isConnected)
            {
                clearAllComboBox(true);
                return;
            }
            // Set only on the connected path, so the early return above applies only after a
            // successful check.
            isListInited = true;
        }
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            // The sender's Name picks the matching arrow image; the handler passes true to
            // GetArrowImageDownUp on open and false on close.
            string cbName = ((dynamic)sender).Name;
            Image img = getCBArrowImageElement(cbName);
            if (img != null)
            {
                img.Source = ModuleUtils.GetArrowImageDownUp(true);
            }
        }
        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            string cbName = ((dynamic)sender).Name;
            Image img = getCBArrowImageElement(cbName);
            if (img != null)
            {
                img.Source = ModuleUtils.GetArrowImageDownUp(false);
            }
        }
        private Image getCBArrowImageElement(string cbName)
        {
            Image arrowImg = null;
            // Matches by control name; an unmatched name yields null, which both dropdown handlers
            // skip.
            if (cbName.Equals(CB_BaseModel.Name))
            {
                arrowImg = Img_BaseModelArrow;
            }
            else if (cbName.Equals(CB_LoRAModel.Name))
            {
                arrowImg = Img_LoRAModelArrow;
            }
            else if (cbName.Equals(CB_LoRAModel_2.Name))
            {
                arrowImg = Img_LoRAModelArrow_2;
            }
            else if (cbName.Equals(CB_ControlNet_1.Name))
            {
                arrowImg = Img_ControlNet_1Arrow;
            }
            else if (cbName.Equals(CB_ControlNet_2.Name))
            {
                arrowImg = Img_ControlNet_2Arrow;
            }
            else if (cbName.Equals(CB_ControlNet_3.Name))
            {
                arrowImg = Img_ControlNet_3Arrow;
            }
            else if (cbName.Equals(CB_Sampler.Name))
            {
                arrowImg = Img_SamplerArrow;
            }
            return arrowImg;
        }

        private void S_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = (Slider)sender;
            string sliderName = slider.Name;

            // The text box null checks cover ValueChanged firing while InitializeComponent applies
            // XAML slider values, before the boxes exist.
            if (TB_Steps != null && sliderName.Equals(S_Steps.Name))
            {
                // The "0" format rounds to a whole number, e.g. 20.6 becomes "21".
                string valString = slider.Value.ToString("0");
                TB_Steps.Text = valString;
            }
            else if (TB_Cfg != null && sliderName.Equals(S_Cfg.Name))
            {
                string valString = slider.Value.ToString("0");
                TB_Cfg.Text = valString;
            }
            else if (TB_Denoise != null && sliderName.Equals(S_Denoise.Name))
            {
                // One decimal place, e.g. 0.73 becomes "0.7".
                string valString = slider.Value.ToString("0.0");
                TB_Denoise.Text = valString;
            }
            else if (sliderName.Equals(S_ControlNet_1.Name) || sliderName.Equals(S_ControlNet_2.Name) || sliderName.Equals(S_ControlNet_3.Name))
            {
                // The slot is the last character of the slider name (S_ControlNet_2 gives 2). Any
                // value change marks it custom, including programmatic sets from
                // setSliderValueByKeyVal or update_slider_val that change the value.
                int which = int.Parse(sliderName.Substring(sliderName.Length - 1));
                controlNetCustomStrong_Map[which] = true;
            }
        }

        private string getComboBoxVal(ComboBox comboBox)
        {
            // Returns the selected item's text, or "" when nothing is selected.
            object item = comboBox.SelectedItem;
            if (item != null)
            {
                return item.ToString();
            }
            return "";
        }
        public void setComboBoxSelectedIndexByKeyVal(string key, string val)
        {
            ComboBox comboBox = null;
            // Keys are config keys; an unknown key leaves comboBox null and nothing happens, which
            // lets update_params pass every key to all three setters.
            switch (key)
            {
                case "base_model":
                    comboBox = CB_BaseModel; break;
                case "module":
                    comboBox = CB_ControlNet_1; break;
                case "module2":
                    comboBox = CB_ControlNet_2; break;
                case "module3":
                    comboBox = CB_ControlNet_3; break;
                case "lora":
                    comboBox = CB_LoRAModel; break;
                case "lora2":
                    comboBox = CB_LoRAModel_2; break;
                case "sampler_index":
                    comboBox = CB_Sampler; break;
            }
            if (comboBox != null)
            {
                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    // The first exact text match wins; with no match the previous selection stays.
                    if (comboBox.Items[i].ToString() == val)
                    {
                        comboBox.SelectedIndex = i;
                        return;
                    }
                }
            }
        }
        public string getModel()
        {
            // Returns the first entry of controlNet_1_Map whose text contains the selected module
            // text, ignoring case (module "depth" matches "x_depth_y"); an empty module or no
            // match gives "".
            var module = getModule();
            if (module.Length > 0)
            {
                foreach (var item in controlNet_1_Map)
                {
                    if (item.IndexOf(module, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return item;
                    }
                }
            }
            return "";
        }
        // 获取模型方法
        public string getModel2()
        {
            // Same substring search as getModel, for slot 2 against controlNet_2_Map.
            var module = getModule2();
            if (module.Length > 0)
            {
                foreach (var item in controlNet_2_Map)
                {
                    if (item.IndexOf(module, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return item;
                    }
                }
            }
            return "";
        }

        // 获取模型方法
        public string getModel3()
        {
            // Same substring search as getModel, for slot 3 against controlNet_3_Map.
            var module = getModule3();
            if (module.Length > 0)
            {
                foreach (var item in controlNet_3_Map)
                {
                    if (item.IndexOf(module, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return item;
                    }
                }
            }
            return "";
        }

        public string getModule()
        {
            return getComboBoxVal(CB_ControlNet_1);
        }

        // 获取模块方法
        public string getModule2()
        {
            return getComboBoxVal(CB_ControlNet_2);
        }

        // 获取模块方法
        public string getModule3()
        {
            return getComboBoxVal(CB_ControlNet_3);
        }

        // 获取基础模型方法
        public string getBaseModel()
        {
            return getComboBoxVal(CB_BaseModel);
        }
        public string getModuleStrong()
        {
            return getControlNet_1Strong();
        }
        public string getModule2Strong()
        {
            return getControlNet_2Strong();

        }
        public string getModule3Strong()
        {
            return getControlNet_3Strong();

        }
        public string getLoRAModel()
        {
            return getComboBoxVal(CB_LoRAModel);
        }
        // 获取LoRA模型强度方法
        public string getLoRAModelStrong()
        {
            // Slider value formatted to one decimal place, e.g. 0.8 gives "0.8", and inserted into
            // the LoRA tag of the prompt.
            return S_LoRAModelStrong.Value.ToString("0.0");
        }
        public void setSliderValueByKeyVal(string key, string val)
        {
            Slider slider = null;
            // steps, cfg and denoise map to both a slider and a text box, so update_params sets
            // both; setting Value also raises S_ValueChanged, which rewrites the matching text
            // box.
            switch (key)
            {
                case "lora_strong":
                    slider = S_LoRAModelStrong; break;
                case "lora2_strong":
                    slider = S_LoRAModelStrong_2; break;
                case "module_strong":
                    slider = S_ControlNet_1; break;
                case "module2_strong":
                    slider = S_ControlNet_2; break;
                case "module3_strong":
                    slider = S_ControlNet_3; break;
                case "steps":
                    slider = S_Steps; break;
                case "cfg":
                    slider = S_Cfg; break;
                case "denoise":
                    slider = S_Denoise; break;
            }
            if (slider != null)
            {
                // Double.Parse uses the current culture and throws on non-numeric text;
                // update_params catches that.
                slider.Value = Double.Parse(val);
            }
        }
        public void setTextBoxValueByKeyVal(string key, string val)
        {
            TextBox textBox = null;
            // Unknown keys are ignored, as in the other key setters.
            switch (key)
            {
                case "steps":
                    textBox = TB_Steps; break;
                case "cfg":
                    textBox = TB_Cfg; break;
                case "seed":
                    textBox = TB_Seed; break;
                case "size_width":
                    textBox = TB_Size_Width; break;
                case "size_height":
                    textBox = TB_Size_Height; break;
                case "denoise":
                    textBox = TB_Denoise; break;
            }
            if (textBox != null)
            {
                textBox.Text = val;
            }
        }
        // 获取第二个LoRA模型方法
        public string getLoRAModel_2()
        {
            return getComboBoxVal(CB_LoRAModel_2);
        }

        // 获取第二个LoRA强度方法
        public string getLoRAModelStrong_2()
        {
            return S_LoRAModelStrong_2.Value.ToString("0.0");
        }
        public string getControlNet_1()
        {
            return getComboBoxVal(CB_ControlNet_1);
        }
        public string getControlNet_2()
        {
            return getComboBoxVal(CB_ControlNet_2);
        }
        public string getControlNet_3()
        {
            return getComboBoxVal(CB_ControlNet_3);
        }
        public void setSize(double width, double height)
        {
            // The casts truncate, so 767.9 becomes "767".
            TB_Size_Width.Text = ((int)width).ToString();
            TB_Size_Height.Text = ((int)height).ToString();
        }
        public string getSizeWidth()
        {
            // Empty text gives "512"; any other text is returned unchecked.
            return TB_Size_Width.Text.Length <= 0 ? $"{512}" : TB_Size_Width.Text;
        }
        public int getSizeWidthInt()
        {
            // Empty text gives 512; int.Parse throws on non-numeric text.
            return TB_Size_Width.Text.Length <= 0 ? 512 : int.Parse(TB_Size_Width.Text);
        }
        public string getSizeHeight()
        {
            return TB_Size_Height.Text.Length <= 0 ? $"{512}" : TB_Size_Height.Text;
        }
        public int getSizeHeightInt()
        {
            return TB_Size_Height.Text.Length <= 0 ? 512 : int.Parse(TB_Size_Height.Text);
        }
        public Size getScaleWidthHeight(string imgFile, string _minSideSize, string presetScaleTag)
        {
            // A missing file gives 512x512 without reading the tag or the minimum size.
            if (!File.Exists(imgFile))
            {
                return new Size(512, 512);
            }
            double _rate = 0;
            double presetScaleW = 0;
            double presetScaleH = 0;
            // presetScaleTag must be two integers separated by a colon, or parsing throws; the
            // rate is w/h, so "4:3" gives 1.333.
            string[] presetScalesArry = presetScaleTag.Split(':');
            presetScaleW = int.Parse(presetScalesArry[0]);
            presetScaleH = int.Parse(presetScalesArry[1]);
            _rate = presetScaleW / presetScaleH;

            var _minSize = int.Parse(_minSideSize);
            Size imgSize = ImageUtils.GetImageSize(imgFile);
            double imgWidth = imgSize.Width;
            double imgHeight = imgSize.Height;

            // The longer side is raised to at least _minSize and only the other side is divided by
            // the rate. For 800x600 with "512" and "4:3", the width stays 800 and the height
            // becomes 450. For 300x400 with "1:1", the height becomes 512 and the width stays 300.
            if (imgWidth > imgHeight)
            {
                if (imgWidth < _minSize)
                {
                    imgWidth = _minSize;
                }
                imgHeight = imgHeight / _rate;
            }
            else
            {
                if (imgHeight < _minSize)
                {
                    imgHeight = _minSize;
                }
                imgWidth = imgWidth / _rate;
            }
            // Both sides are truncated to whole pixels.
            return new Size((int)imgWidth, (int)imgHeight);
        }
        public string getControlNet_1Strong()
        {
            // Raw Value.ToString() with no fixed format, unlike the one-decimal LoRA strengths.
            return S_ControlNet_1.Value.ToString();
        }
        public string getControlNet_2Strong()
        {
            return S_ControlNet_2.Value.ToString();
        }
        public string getControlNet_3Strong()
        {
            return S_ControlNet_3.Value.ToString();
        }
        public string getSampler()
        {
            return getComboBoxVal(CB_Sampler);
        }
        public string getSteps()
        {
            // Empty text falls back to "20"; other text is not validated.
            var _val = TB_Steps.Text.Trim();
            _val = _val.Length == 0 ? "20" : _val;
            return _val;
        }
        public string getCfg()
        {
            var _val = TB_Cfg.Text.Trim();
            _val = _val.Length == 0 ? "7" : _val;
            return _val;
        }
        public string getDenoise()
        {
            var _val = TB_Denoise.Text.Trim();
            _val = _val.Length == 0 ? "0.7" : _val;
            return _val;
        }
        public string getSeed()
        {
            // A typed seed is used only in fixed mode (box enabled) with text. Otherwise a new
            // seed from length argument 8 is generated and written back, so each getConfig in
            // random mode gets a fresh seed.
            if (TB_Seed.IsEnabled && TB_Seed.Text.Length > 0)
            {
                return TB_Seed.Text;
            }
            var _val = ComUtils.GenRandNumString(8);
            TB_Seed.Text = _val;
            return _val;
        }

        public bool update_params()
        {
            // The preset lives at curConfigdata["pro"]["Image2Image"]; a null or empty config
            // returns false.
            if (wr_SDWebUI_ProMode.wr_MainPanel.curConfigdata == null || wr_SDWebUI_ProMode.wr_MainPanel.curConfigdata.Count == 0)
            {
                return false;
            }
            var configItems = wr_SDWebUI_ProMode.wr_MainPanel.curConfigdata;
            return update_params(configItems["pro"]["Image2Image"]);
        }
        private Dictionary<string, string> configCacheData = null;
        public bool update_params(Dictionary<string, string> data)
        {
            try
            {
                // Before the first Loaded event, if hidden, the data is only stored and true is
                // returned; UserControl_Loaded replays it.
                if (!isFirstLoaded && !this.IsVisible)
                {
                    configCacheData = data;
                    return true;
                }
                // Null data gives false, which is also what Loaded gets when nothing was cached.
                if (data == null)
                {
                    return false;
                }
                // Clears ControlNet previews, paths and flags, so slots absent from the preset end
                // up empty.
                resetParams();
                // "extra" holds the JSON written by getConfig(true); a missing key or bad JSON
                // throws and ends in the catch, returning false.
                var modeExtraConfigItems = JsonSerializer.Deserialize<Dictionary<string, string>>(data["extra"]);
                // Top-level keys go through all three setters, and each ignores keys it does not
                // know; extra is applied afterwards, so its steps, cfg and strength values win.
                foreach (var kvp in data)
                {
                    if (!kvp.Key.Equals("extra"))
                    {
                        setComboBoxSelectedIndexByKeyVal(kvp.Key, kvp.Value);
                        setSliderValueByKeyVal(kvp.Key, kvp.Value);
                        setTextBoxValueByKeyVal(kvp.Key, kvp.Value);
                    }
                }
                foreach (var kvp in modeExtraConfigItems)
                {
                    setSliderValueByKeyVal(kvp.Key, kvp.Value);
                    setTextBoxValueByKeyVal(kvp.Key, kvp.Value);
                    setComboBoxSelectedIndexByKeyVal(kvp.Key, kvp.Value);
                }
                // negText, posText, is_show_ctrlimg, is_locked_scale and img_size_rate must all be
                // present in extra; a missing one throws, skipping the remaining steps.
                windowRender.TB_NegText.Text = modeExtraConfigItems["negText"];
                windowRender.TB_PosText.Text = modeExtraConfigItems["posText"];
                bool isShowControlNetImgUpload = modeExtraConfigItems["is_show_ctrlimg"] == "1";

                showControlNetUpload(isShowControlNetImgUpload);

                var modeRootDir = AIDesktopTools.Utils.Config.get().SDWebUICustomConfigPath;
                if (isShowControlNetImgUpload)
                {
                    // updateControlNetPreview resizes the width and height boxes to the image, so
                    // the preset's size is saved here and restored afterwards.
                    string savedWidth = TB_Size_Width.Text;
                    string savedHeight = TB_Size_Height.Text;
                    // Stored image paths are joined to SDWebUICustomConfigPath by plain
                    // concatenation; a missing file leaves the preview unchanged, but the path
                    // field keeps the joined value.
                    controlNet1Image = modeRootDir + data["ctrlnet1_img"];
                    updateControlNetPreview(1, controlNet1Image);
                    controlNet2Image = modeRootDir + data["ctrlnet2_img"];
                    updateControlNetPreview(2, controlNet2Image);
                    controlNet3Image = modeRootDir + data["ctrlnet3_img"];
                    updateControlNetPreview(3, controlNet3Image);
                    TB_Size_Width.Text = savedWidth;
                    TB_Size_Height.Text = savedHeight;
                }
                // A non-empty saved input image is joined the same way and shown by loading it
                // from image2image_upfile.
                if (data["image"].Length > 0)
                {
                    image2image_upfile = modeRootDir + data["image"];
                    showUploadPreview(null, true);

                }
                // A click is triggered on Img_LockScale through ElementController instead of
                // setting isLockedScale directly.
                if (modeExtraConfigItems["is_locked_scale"] == "1")
                {
                    ElementController.TriggerImageClickEvent(Img_LockScale);
                }

                // The size ratio is matched by its title ("1:1", "4:3", "16:9"). An unknown title
                // leaves the current check unchanged.
                var _img_size_rate = modeExtraConfigItems["img_size_rate"];
                foreach (var item in ImgSizeRateItems)
                {
                    if (_img_size_rate.Equals(item.Title))
                    {
                        item.setChecked(ImgSizeRateItems, true);
                        curImgSizeRateItem = item;
                        break;
                    }
                }
                // seed_type is optional; setSeedChecked applies the seed box state and button
                // styling without changing the seed_type field.
                if (modeExtraConfigItems.ContainsKey("seed_type"))
                {
                    setSeedChecked(modeExtraConfigItems["seed_type"]);

                }
                return true;
            }
            catch (Exception ex)
            {

            }
            // Any exception from the steps above ends here; controls already set keep their new
            // values.
            return false;
        }
        private void Seed_Checked(object sender, RoutedEventArgs e)
        {
            // The button's Content text becomes the seed type, so it has to read "FIX" or "RAND"
            // for the styling to match.
            var btn = (Button)sender;
            seed_type = btn.Content.ToString();
            setSeedChecked(seed_type);
        }
        private void setSeedChecked(string btn_content)
        {
            try
            {
                // Null counts as "RAND". Both buttons are reset to neutral and then the chosen one
                // is highlighted; only the exact text "FIX" enables the seed box, and any other
                // value regenerates the seed.
                btn_content = btn_content == null ? "RAND" : btn_content;
                Btn_Seed_Fix.Background = Brushes.Transparent;
                Btn_Seed_Rand.Background = Brushes.Transparent;
                var algryBrush = ThemeUtils.getSolidColorBrush("SCB_3");
                var brush = ThemeUtils.getSolidColorBrush("SCB_12");
                // FindChild looks up each button's inner Border; a missing one throws on use and
                // the catch leaves the styling partly applied.
                var fixBorder = ElementController.FindChild<Border>(Btn_Seed_Fix);
                var randBorder = ElementController.FindChild<Border>(Btn_Seed_Rand);
                Btn_Seed_Fix.Foreground = algryBrush;
                Btn_Seed_Rand.Foreground = algryBrush;
                fixBorder.BorderBrush = algryBrush;
                randBorder.BorderBrush = algryBrush;
                fixBorder.BorderThickness = new Thickness(0);
                randBorder.BorderThickness = new Thickness(0);
                if (btn_content.Equals("FIX"))
                {
                    TB_Seed.IsEnabled = true;
                    Btn_Seed_Fix.Foreground = brush;
                    Btn_Seed_Fix.Foreground = brush;
                    fixBorder.BorderBrush = brush;
                    fixBorder.BorderThickness = new Thickness(1);
                    // The edge between the buttons is drawn by only one of them, so the shared
                    // line is not doubled; the else branch mirrors this.
                    randBorder.BorderThickness = new Thickness(0, 1, 1, 1);
                }
                else
                {
                    TB_Seed.IsEnabled = false;
                    //设置随机数值
                    setSeed();
                    Btn_Seed_Rand.Foreground = brush;
                    Btn_Seed_Rand.Foreground = brush;
                    randBorder.BorderBrush = brush;
                    fixBorder.BorderThickness = new Thickness(1, 1, 0, 1);
                    randBorder.BorderThickness = new Thickness(1);
                }
                // A disabled seed box gets a light gray background, an enabled one the theme
                // brush.
                if (TB_Seed.IsEnabled)
                {
                    TB_Seed.Background = ThemeUtils.getSolidColorBrush("SCB_2");
                }
                else
                {
                    TB_Seed.Background = Brushes.LightGray;
                }
            }
            catch (Exception)
            {
            }
        }
        public void exportRenderConfig(string image_path)
        {
            // Includes extra so update_params can read the file back, and adds gen_type; for
            // "out.png" the JSON goes to "out.png.ini".
            var configs = getConfig(true);
            configs["gen_type"] = "SDWebUI";
            File.WriteAllText(image_path + ".ini", JsonSerializer.Serialize(configs));
        }
        public static string buildLargeImgDesc(JSONParser parser)
        {
            // Reads keys from the parsed config into a readable summary; "Module:" and
            // "ControlNet1:" both show "module", and any exception ends the text early but keeps
            // what was built.
            var sb = new System.Text.StringBuilder();
            try
            {
                sb.Append("Prompt:").Append(parser.GetString("prompt"));
                sb.AppendLine();
                sb.Append("Negative Prompt:").Append(parser.GetString("negative_prompt"));
                sb.AppendLine();
                sb.Append("Base Model:").Append(parser.GetString("extra.base_model")).Append(";");
                sb.Append("LoRA:").Append(parser.GetString("extra.lora")).Append(";");
                sb.Append("Module:").Append(parser.GetString("module")).Append(";");
                sb.Append("Sampler:").Append(parser.GetString("sampler_index")).Append(";");
                sb.AppendLine();
                sb.Append("ControlNet1:").Append(parser.GetString("module")).Append(";");
                sb.Append("ControlNet1 Strong:").Append(parser.GetString("module_strong")).Append(";");
                sb.Append("ControlNet1 Image:").Append(parser.GetString("ctrlnet1_img")).Append(";");
                sb.Append("ControlNet2:").Append(parser.GetString("module2")).Append(";");
                sb.Append("ControlNet2 Strong:").Append(parser.GetString("module2_strong")).Append(";");
                sb.Append("ControlNet2 Image:").Append(parser.GetString("ctrlnet2_img")).Append(";");
                sb.Append("ControlNet3:").Append(parser.GetString("module3")).Append(";");
                sb.Append("ControlNet3 Strong:").Append(parser.GetString("module3_strong")).Append(";");
                sb.Append("ControlNet3 Image:").Append(parser.GetString("ctrlnet3_img")).Append(";");
                sb.AppendLine();
                sb.Append("Steps:").Append(parser.GetString("steps")).Append(";");
                sb.Append("Cfg:").Append(parser.GetString("cfg")).Append(";");
                sb.Append("Seed:").Append(parser.GetString("seed")).Append(";");
                sb.Append("Size:").Append(parser.GetString("extra.size_width")).Append("x");
                sb.Append(parser.GetString("extra.size_height")).Append(";");
            }
            catch (Exception)
            {

            }
            return sb.ToString();
        }
        private void Btn_SeedCheck_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }
        public string getAPI_Type()
        {
            return api_type;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Replays the cached preset on the first load; if none was cached, update_params(null)
            // just returns false.
            if (!isFirstLoaded)
            {
                update_params(configCacheData);
            }
            // Runs after the preset is applied, so the slider values it set do not count as user
            // changes.
            resetControlNetCustomStrong();
            isFirstLoaded = true;
            // The button's Name is passed, which is not "FIX", so the control switches to random
            // seed mode after the preset; the next call also collapses the upload grid even if the
            // preset expanded it.
            setSeedChecked(Btn_Seed_Rand.Name);
            showControlNetUpload(false);
            // Theme and capture broadcasts reach this control from here on.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            // A theme change refreshes the ratio items; capture messages go to a ControlNet slot
            // or to the main input image.
            if (e.Data.Action == MsgBroadcastAction.ThemeChanged)
            {
                ImgSizeRateItem.ForceUpdate(ImgSizeRateItems);
            }
            else if (e.Data.Action == MsgBroadcastAction.CapControlNetData)
            {
                updateCapWinControlNetData(e.Data.ObjectData as CapWinControlNetData);
            }
            else if (e.Data.Action == MsgBroadcastAction.CapInputImageData)
            {
                updateCapWinInputImageData(e.Data.ObjectData as CapWinInputImageData);
            }
        }
        private void updateCapWinControlNetData(CapWinControlNetData data)
        {
            if (data == null)
            {
                return;
            }
            // isUsedControlNet is set before the api_type check, so messages for another api_type
            // also set it.
            isUsedControlNet = true;
            if (data.api_type.Equals("Image2Image"))
            {
                // Uses the bitmap overload, which stores no file path for the slot.
                updateControlNetPreview(data.control_net_n, data.image);
            }
        }
        private void updateCapWinInputImageData(CapWinInputImageData data)
        {
            if (data == null)
            {
                return;
            }
            if (data.api_type.Equals("Image2Image"))
            {
                // Passing true copies the bitmap's pixel size into the width and height boxes.
                updateInputImagePreview(data.image, true);
            }
        }
        private void showControlNetUpload(bool isShow)
        {
            isShowControlNetUpload = isShow;
            if (isShowControlNetUpload)
            {
                // Row 3 of G_MainContent is 340 px tall with the upload grid shown and 240 px
                // without it.
                G_MainContent.RowDefinitions[3].Height = new GridLength(340);
                G_ControlNetUpload.Visibility = Visibility.Visible;
            }
            else
            {
                G_MainContent.RowDefinitions[3].Height = new GridLength(240);
                G_ControlNetUpload.Visibility = Visibility.Collapsed;
            }
        }
        private void Img_Exchange_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Swaps the width and height text as typed, without parsing.
            var imgW = TB_Size_Width.Text;
            var imgH = TB_Size_Height.Text;
            TB_Size_Width.Text = imgH;
            TB_Size_Height.Text = imgW;
        }
        private void openFileSelect(Action<string> cb)
        {
            // The callback runs only when a file was chosen; the filter allows png and jpg.
            FileUtils.OpenFileSelect((isSelected, selectedFile) =>
            {
                if (isSelected)
                {
                    cb?.Invoke(selectedFile);
                }
            }, "*.png;*.jpg|*.png;*.jpg");
        }
        private void resetParams()
        {
            // Hides previews and clears paths and flags, but leaves isUsedControlNet and the
            // sliders as they were.
            Img_ControlNet1_Preview.Visibility = Visibility.Collapsed;
            Img_ControlNet2_Preview.Visibility = Visibility.Collapsed;
            Img_ControlNet3_Preview.Visibility = Visibility.Collapsed;
            Img_DelControlNet1Img.Visibility = Visibility.Collapsed;
            Img_DelControlNet2Img.Visibility = Visibility.Collapsed;
            Img_DelControlNet3Img.Visibility = Visibility.Collapsed;
            G_ControlNet1_DefPreview.Visibility = Visibility.Visible;
            G_ControlNet2_DefPreview.Visibility = Visibility.Visible;
            G_ControlNet3_DefPreview.Visibility = Visibility.Visible;
            controlNet1Image = "";
            controlNet2Image = "";
            controlNet3Image = "";
            isControlNet1HasData = false;
            isControlNet2HasData = false;
            isControlNet3HasData = false;
        }
        /// <summary>
        /// 更新非目标图像尺寸宽高等比值，如果更新尺寸时，保证目标图像大小为最小值时宽高等比缩放
        /// </summary>
        /// <param name="image"></param>
        private void updateScaleImgSize(BitmapSource image = null)
        {
            Size imgSize;
            // The size comes from: 512x512 with no ControlNet; otherwise, without a bitmap, the
            // first non-empty slot path in order 1, 2, 3; otherwise the given bitmap.
            if (!isUsedControlNet)
            {
                imgSize = new Size(512, 512);
            }
            else if (image == null)
            {
                var _imgFile = "";
                if (controlNet1Image.Length > 0)
                {
                    _imgFile = controlNet1Image;
                }
                else if (controlNet2Image.Length > 0)
                {
                    _imgFile = controlNet2Image;
                }
                else if (controlNet3Image.Length > 0)
                {
                    _imgFile = controlNet3Image;
                }
                imgSize = ImageUtils.GetImageSize(_imgFile);
            }
            else
            {
                imgSize = ImageUtils.GetImageSize(image);
            }
            // Overwrites any typed size and updates controlNetImgWHScale, so 768x512 gives 1.5.
            TB_Size_Width.Text = imgSize.Width.ToString("0");
            TB_Size_Height.Text = imgSize.Height.ToString("0");
            controlNetImgWHScale = imgSize.Width / imgSize.Height;
        }
        private void update_slider_val(int controlNetWhich, double val)
        {
            // Slots outside 1 to 3 are ignored.
            if (controlNetWhich == 1)
            {
                S_ControlNet_1.Value = val;
            }
            else if (controlNetWhich == 2)
            {
                S_ControlNet_2.Value = val;
            }
            else if (controlNetWhich == 3)
            {
                S_ControlNet_3.Value = val;
            }
        }
        private void updateInputImagePreview(BitmapSource image, bool is_from_cap = false)
        {
            if (image == null)
            {
                return;
            }
            // Stored so getConfig knows the input came from a capture.
            capWinImage = image;
            if (is_from_cap)
            {
                TB_Size_Width.Text = image.PixelWidth.ToString();
                TB_Size_Height.Text = image.PixelHeight.ToString();
            }
            showUploadPreview(image);
        }
        private void updateControlNetPreview(int controlNetWhich, BitmapSource image)
        {
            // Bitmap overload used by capture messages; a null bitmap changes nothing.
            if (image == null)
            {
                return;
            }
            if (controlNetWhich == 1)
            {
                Img_ControlNet1_Preview.Source = image;
                isControlNet1HasData = true;
            }
            else if (controlNetWhich == 2)
            {
                Img_ControlNet2_Preview.Source = image;
                isControlNet2HasData = true;
            }
            else if (controlNetWhich == 3)
            {
                Img_ControlNet3_Preview.Source = image;
                isControlNet3HasData = true;
            }
            isUsedControlNet = true;
            // The slider is set to 0.8 only if the slot has not been changed by hand; afterwards
            // the size boxes follow this bitmap.
            if (!controlNetCustomStrong_Map[controlNetWhich])
            {
                update_slider_val(controlNetWhich, 0.8);
            }
            showControlNetPreview(controlNetWhich);
            updateScaleImgSize(image);
            ImgSizeRateItem.DisabledItems(ImgSizeRateItems, false);
        }
        private void showControlNetPreview(int controlNetWhich)
        {
            if (controlNetWhich == 1)
            {
                Img_ControlNet1_Preview.Visibility = Visibility.Visible;
                Img_DelControlNet1Img.Visibility = Visibility.Visible;
                G_ControlNet1_DefPreview.Visibility = Visibility.Collapsed;
            }
            else if (controlNetWhich == 2)
            {
                Img_ControlNet2_Preview.Visibility = Visibility.Visible;
                Img_DelControlNet2Img.Visibility = Visibility.Visible;
                G_ControlNet2_DefPreview.Visibility = Visibility.Collapsed;
            }
            else if (controlNetWhich == 3)
            {
                Img_ControlNet3_Preview.Visibility = Visibility.Visible;
                Img_DelControlNet3Img.Visibility = Visibility.Visible;
                G_ControlNet3_DefPreview.Visibility = Visibility.Collapsed;
            }
        }
        private void updateControlNetPreview(int controlNetWhich, string imgFile)
        {
            // File overload: a missing file returns before any change. updateScaleImgSize runs
            // first and reads the path fields, so callers set controlNetNImage beforehand, as
            // updateControlNetFileSelected and update_params do.
            if (!File.Exists(imgFile))
            {
                return;
            }
            updateScaleImgSize();
            if (controlNetWhich == 1)
            {
                // Unlike the bitmap overload, this one does not touch the slider, isUsedControlNet
                // or the ratio items.
                Img_ControlNet1_Preview.Source = ImageUtils.getImageSource(imgFile);
                isControlNet1HasData = true;
            }
            else if (controlNetWhich == 2)
            {
                Img_ControlNet2_Preview.Source = ImageUtils.getImageSource(imgFile);
                isControlNet2HasData = true;
            }
            else if (controlNetWhich == 3)
            {
                Img_ControlNet3_Preview.Source = ImageUtils.getImageSource(imgFile);
                isControlNet3HasData = true;
            }
            showControlNetPreview(controlNetWhich);
        }
        private void resetControlNetPreview(int controlNetWhich)
        {
            if (controlNetWhich == 1)
            {
                Img_ControlNet1_Preview.Visibility = Visibility.Collapsed;
                G_ControlNet1_DefPreview.Visibility = Visibility.Visible;
                Img_DelControlNet1Img.Visibility = Visibility.Collapsed;
                isControlNet1HasData = false;
            }
            else if (controlNetWhich == 2)
            {
                Img_ControlNet2_Preview.Visibility = Visibility.Collapsed;
                G_ControlNet2_DefPreview.Visibility = Visibility.Visible;
                Img_DelControlNet2Img.Visibility = Visibility.Collapsed;
                isControlNet2HasData = false;
            }
            else if (controlNetWhich == 3)
            {
                Img_ControlNet3_Preview.Visibility = Visibility.Collapsed;
                G_ControlNet3_DefPreview.Visibility = Visibility.Visible;
                Img_DelControlNet3Img.Visibility = Visibility.Collapsed;
                isControlNet3HasData = false;
            }
            // Checked after the caller has cleared the slot's path. With all three empty, the
            // ratio picker is enabled again and isUsedControlNet goes false, so the size reverts
            // to 512x512; otherwise the size follows the first remaining slot.
            if (controlNet1Image.Length == 0 && controlNet2Image.Length == 0 && controlNet3Image.Length == 0)
            {
                ImgSizeRateItem.DisabledItems(ImgSizeRateItems, true);
                IC_ImgSizeRateItems.IsEnabled = true;
                ImgSizeRateItem.ForceUpdate(ImgSizeRateItems);
                isUsedControlNet = false;
            }
            else
            {
                isUsedControlNet = true;
            }
            updateScaleImgSize();
        }
        private void G_UploadControlNet1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            openFileSelect((selectedFile) =>
            {
                updateControlNetFileSelected(selectedFile, 1);
            });
        }
        private void updateControlNetFileSelected(string file, int controlnet_n)
        {
            // Stores the path, marks ControlNet in use and loads the preview, then disables the
            // ratio picker because the size now follows the image.
            if (controlnet_n == 1)
            {
                controlNet1Image = file;
            }
            else if (controlnet_n == 2)
            {
                controlNet2Image = file;
            }
            else if (controlnet_n == 3)
            {
                controlNet3Image = file;
            }
            isUsedControlNet = true;
            updateControlNetPreview(controlnet_n, file);
            //隐藏比例选择
            ImgSizeRateItem.DisabledItems(ImgSizeRateItems, false);
            IC_ImgSizeRateItems.IsEnabled = false;
        }
        private void Img_DelControlNet1Img_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the preview press handled keeps the paired MouseLeftButtonDown handlers from
            // running as well.
            e.Handled = true;
            controlNet1Image = "";
            resetControlNetPreview(1);
        }
        private void G_UploadControlNet2_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            openFileSelect((selectedFile) =>
            {
                updateControlNetFileSelected(selectedFile, 2);
            });
        }
        private void Img_DelControlNet2Img_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            controlNet2Image = "";
            resetControlNetPreview(2);
        }
        private void G_UploadControlNet3_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            openFileSelect((selectedFile) =>
            {
                updateControlNetFileSelected(selectedFile, 3);
            });
        }
        private void Img_DelControlNet3Img_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            controlNet3Image = "";
            resetControlNetPreview(3);
        }

        private void SP_UploadImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each press flips between the expanded and collapsed upload area.
            showControlNetUpload(!isShowControlNetUpload);
        }

        private void B_ImgSizeRate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The ratio item comes from the clicked Border's DataContext; other senders or a
            // missing item are ignored.
            var ctl = sender as Border;
            if (ctl == null)
            {
                return;
            }
            ImgSizeRateItem item = ctl.DataContext as ImgSizeRateItem;
            if (item == null)
            {
                return;
            }
            item.setChecked(ImgSizeRateItems, true);
            curImgSizeRateItem = item;
            // While locked, the width is recomputed from the current height through the item's
            // ratio; parse errors from an empty or non-numeric height are swallowed.
            if (isLockedScale)
            {
                try
                {
                    RateItem rateItem = item.GetRateItem();
                    TB_Size_Width.Text = rateItem.calcWidth(getSizeHeightInt()).ToString("0");
                }
                catch
                {

                }
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        private void resetControlNetCustomStrong()
        {
            // Clears the custom-strength flags for slots 1 to 3.
            for (int i = 1; i <= 3; i++)
            {
                controlNetCustomStrong_Map[i] = false;
            }
        }

        private void Img_LockScale_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each click flips the lock, swaps the icon and disables the width box while locked.
            isLockedScale = !isLockedScale;
            Img_LockScale.Source = ThemeUtils.getBitmapImage(isLockedScale ? "scale_locked" : "scale_lock");
            TB_Size_Width.IsEnabled = !isLockedScale;
        }

        private void TB_Cfg_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                // Typed text moves the slider, and S_ValueChanged then writes the formatted value
                // back; text that does not parse is ignored.
                S_Cfg.Value = Double.Parse(TB_Cfg.Text);
            }
            catch (Exception)
            {

            }
        }

        private void TB_Denoise_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                // Same round trip as the CFG box, for denoise.
                S_Denoise.Value = Double.Parse(TB_Denoise.Text);
            }
            catch (Exception)
            {

            }
        }

        private void TB_Steps_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                // Same round trip as the CFG box, for steps.
                S_Steps.Value = Double.Parse(TB_Steps.Text);
            }
            catch (Exception)
            {

            }
        }

        private void TB_Size_Height_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // While locked, width = height × controlNetImgWHScale, so 512 × 1.5 gives "768"; the
            // scale is 1 until an image has been measured.
            e.Handled = true;
            if (isLockedScale)
            {
                try
                {
                    var height = int.Parse(TB_Size_Height.Text);
                    TB_Size_Width.Text = (height * controlNetImgWHScale).ToString("0");
                }
                catch
                {

                }
            }
        }

        private void G_UploadControlNet_DragEnter(object sender, DragEventArgs e)
        {
            // The slot is the last character of the grid name, so a name ending in 3 gives slot 3;
            // the sender has to be a Grid.
            var ctl = sender as Grid;
            controlNetNDrag = int.Parse(ctl.Name.Substring(ctl.Name.Length - 1));
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only file drops get the copy effect.
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }
        private void G_UploadControlNet_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only the first dropped file is used and its extension is not checked; the slot
                // path is set here and again in updateControlNetFileSelected.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (controlNetNDrag == 1)
                {
                    controlNet1Image = files[0];
                }
                else if (controlNetNDrag == 2)
                {
                    controlNet2Image = files[0];
                }
                else if (controlNetNDrag == 3)
                {
                    controlNet3Image = files[0];
                }
                updateControlNetFileSelected(files[0], controlNetNDrag);
            }
            // Focus goes back to the main window after the drop.
            windowRender.mainWindow.Focus();
        }

        private void TB_Size_Width_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // While locked, the height is derived from the typed width through the current ratio
            // item's calcHeight.
            if (isLockedScale && curImgSizeRateItem != null)
            {
                RateItem rateItem = curImgSizeRateItem.GetRateItem();
                TB_Size_Height.Text = rateItem.calcHeight(getSizeWidthInt()).ToString("0");
            }
        }

        private void showUploadPreview(BitmapSource image = null, bool isShow = true)
        {
            // Hiding also clears image2image_upfile, so getConfig no longer sends the old input.
            if (!isShow)
            {
                Img_UploadPreview.Visibility = Visibility.Collapsed;
                G_Select_Image.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                image2image_upfile = "";
                return;
            }
            // Shows the given bitmap, or else loads the image from image2image_upfile.
            Img_UploadPreview.Source = image != null ? image : ImageUtils.getImageSource(image2image_upfile);
            Img_UploadPreview.Visibility = Visibility.Visible;
            G_Select_Image.Visibility = Visibility.Collapsed;
            Img_ClearUploadPreview.Visibility = Visibility.Visible;
        }
        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The dialog filter allows png, jpg and gif.
            FileUtils.OpenFileSelect((isSelected, filename) =>
            {
                if (isSelected)
                {
                    image2image_upfile = filename;
                    showUploadPreview();
                }
            }, "*.png|*.png|*.jpg|*.jpg|*.gif|*.gif");
        }

        /// <summary>
        /// 从imgControl中保存缓存图片
        /// </summary>
        /// <returns>返回缓存图片路径</returns>
        private string getControlNetImgPath(int controlnet_n, string prefix_name = "")
        {
            // Images are cached under the working directory in cache\wrcache, and the folder is
            // created if needed.
            string _imgCacheDir = Environment.CurrentDirectory + "\\cache\\wrcache\\";
            FileUtils.CreateDirectory(_imgCacheDir, false);
            CustomImage imgControl = null;
            // Only slots whose has-data flag is set are saved; otherwise "" is returned.
            if (controlnet_n == 1 && isControlNet1HasData)
            {
                imgControl = Img_ControlNet1_Preview;
            }
            else if (controlnet_n == 2 && isControlNet2HasData)
            {
                imgControl = Img_ControlNet2_Preview;
            }
            else if (controlnet_n == 3 && isControlNet3HasData)
            {
                imgControl = Img_ControlNet3_Preview;
            }
            if (imgControl == null || imgControl.Source == null)
            {
                return "";
            }
            // The name is cn_{slot}_{prefix}, e.g. cn_1_Image2Image.png, so each call overwrites
            // the same file.
            var _imgUUIDName = string.Format("cn_{0}_{1}.png", controlnet_n, prefix_name);
            string _imgCacheSavePath = _imgCacheDir + _imgUUIDName;
            ImageUtils.saveImageFromImageControl(imgControl, _imgCacheSavePath);
            return _imgCacheSavePath;
        }
        public Dictionary<string, string> getConfig(bool includeExtra = false)
        {
            Dictionary<string, string> configs = new Dictionary<string, string>();
            // The prompts are read from the render window's text boxes.
            var negText = windowRender.TB_NegText.Text;
            var posText = windowRender.TB_PosText.Text;

            var _baseModel = getBaseModel();
            var _module = getModule();
            var _module2 = getModule2();
            var _module3 = getModule3();
            var _module_strong = getModuleStrong();
            var _module2_strong = getModule2Strong();
            var _module3_strong = getModule3Strong();
            var _model = getModel();
            var _model2 = getModel2();
            var _model3 = getModel3();
            var _lora = getLoRAModel();
            var _lora_strong = getLoRAModelStrong();
            var _lora2 = getLoRAModel_2();
            var _lora2_strong = getLoRAModelStrong_2();
            var _seed = getSeed();
            var _steps = getSteps();
            var _sampler_index = getSampler();
            var _cfg = getCfg();
            var _denoise = getDenoise();
            // Both LoRA tags are appended to the prompt: "cat" with a at 0.8 and b at 0.5 gives
            // "cat,<lora:a:0.8>,<lora:b:0.5> ".
            configs["prompt"] = posText + ",<lora:" + _lora + ":" + _lora_strong + ">,<lora:" + _lora2 + ":" + _lora2_strong + "> ";
            // An empty negative prompt is replaced by a fixed default.
            configs["negative_prompt"] = negText.Length == 0 ? "ugly, out of frame" : negText;
            configs["module"] = _module;
            configs["module2"] = _module2;
            configs["module3"] = _module3;
            configs["model"] = _model;
            configs["model2"] = _model2;
            configs["model3"] = _model3;
            configs["seed"] = _seed;
            configs["steps"] = _steps;
            configs["weight"] = "1.0";
            configs["cfg"] = _cfg;
            configs["sampler_index"] = _sampler_index;
            // Each call writes the slot's preview to its cache file, or gives "" for an empty
            // slot.
            configs["ctrlnet1_img"] = getControlNetImgPath(1, getAPI_Type());//这里检测是否有ControlNet图片传入
            configs["ctrlnet2_img"] = getControlNetImgPath(2, getAPI_Type());//这里检测是否有ControlNet图片传入
            configs["ctrlnet3_img"] = getControlNetImgPath(3, getAPI_Type());//这里检测是否有ControlNet图片传入
            configs["param_mode"] = "pro";
            configs["module_strong"] = _module_strong;
            configs["module2_strong"] = _module2_strong;
            configs["module3_strong"] = _module3_strong;
            configs["denoise"] = _denoise;
            //额外参数配置
            if (includeExtra)
            {
                var modeConfigDatas = new Dictionary<string, string>();
                modeConfigDatas["base_model"] = _baseModel;
                modeConfigDatas["lora"] = _lora;
                modeConfigDatas["lora_strong"] = _lora_strong;
                modeConfigDatas["lora2"] = _lora2;
                modeConfigDatas["lora2_strong"] = _lora2_strong;
                modeConfigDatas["module_strong"] = _module_strong;
                modeConfigDatas["module2_strong"] = _module2_strong;
                modeConfigDatas["module3_strong"] = _module3_strong;
                modeConfigDatas["steps"] = _steps;
                modeConfigDatas["cfg"] = _cfg;
                modeConfigDatas["is_show_ctrlimg"] = "0";
                // is_show_ctrlimg becomes "1" if any slot produced a cached image path.
                for (int i = 1; i <= 3; i++)
                {
                    if (configs[$"ctrlnet{i}_img"].Length > 0)
                    {
                        modeConfigDatas["is_show_ctrlimg"] = "1";
                        break;
                    }
                }
                modeConfigDatas["is_locked_scale"] = isLockedScale ? "1" : "0";
                // Needs curImgSizeRateItem, which initImgRateItems sets during doInit.
                modeConfigDatas["img_size_rate"] = curImgSizeRateItem.Title;
                modeConfigDatas["posText"] = posText;
                // Stores the effective negative prompt, including the default, while posText stays
                // without the LoRA tags.
                modeConfigDatas["negText"] = configs["negative_prompt"];
                modeConfigDatas["size_width"] = getSizeWidth();
                modeConfigDatas["size_height"] = getSizeHeight();
                modeConfigDatas["api_type"] = getAPI_Type();
                modeConfigDatas["seed_type"] = seed_type;
                modeConfigDatas["param_mode"] = "pro";
                configs["extra"] = JsonSerializer.Serialize(modeConfigDatas);
            }

            var isFromCapWin = false;
            //抠图界面跳转过来的
            if (windowRender.C_WR_Windows != null && capWinImage != null)
            {
                // The upload preview is saved to a new png path under cache, and that path is
                // sent.
                var _capWinImageFile = ImageUtils.GenPngSavePath("cache", "capwin_img");
                ImageUtils.saveImageFromImageControl(Img_UploadPreview, _capWinImageFile);
                configs["image"] = _capWinImageFile;
                isFromCapWin = true;
            }

            //绑定图片
            if (!isFromCapWin)
            {
                if (File.Exists(image2image_upfile))
                {
                    configs["image"] = image2image_upfile;
                }
                else if (windowRender.Img_CapImgPreview.IsVisible)
                {
                    var cropImgSavePath = ImageUtils.GenPngSavePath("cache", "crop_img");
                    ImageUtils.saveImageFromImageControl(windowRender.Img_CapImgPreview, cropImgSavePath);
                    configs["image"] = cropImgSavePath;
                }
                else
                {
                    configs["image"] = "";
                }
            }
            // The width and height text come from getSizeWidth and getSizeHeight, which give "512"
            // for empty boxes.
            configs["width"] = getSizeWidth() ?? "";
            configs["height"] = getSizeHeight() ?? "";
            configs["api_type"] = getAPI_Type();
            return configs;
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the copy effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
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
                // The first dropped file becomes the input image and is shown from its path.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                image2image_upfile = files[0];
                showUploadPreview();
            }
            windowRender.mainWindow.Focus();
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var brd = (FrameworkElement)sender;
            // PasteImage gives a file path; a null path or a missing file is ignored.
            var tmpFileName = SysUtils.PasteImage();
            // The sender's Tag picks the target: "Constraint" is the main input and "ControlNet1"
            // to "ControlNet3" are the slots; other tags do nothing.
            var tag = brd.Tag.ToString();
            if (tmpFileName != null && File.Exists(tmpFileName))
            {
                if (tag.Equals("Constraint"))
                {
                    image2image_upfile = tmpFileName;
                    showUploadPreview();
                }
                else if (tag.Equals("ControlNet1"))
                {
                    updateControlNetFileSelected(tmpFileName, 1);
                }
                else if (tag.Equals("ControlNet2"))
                {
                    updateControlNetFileSelected(tmpFileName, 2);
                }
                else if (tag.Equals("ControlNet3"))
                {
                    updateControlNetFileSelected(tmpFileName, 3);
                }
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right-click runs the same paste logic as a left-click.
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Also clears capWinImage, so getConfig stops saving the capture preview as the input.
            showUploadPreview(null, false);
            capWinImage = null;

        }
    }
}
