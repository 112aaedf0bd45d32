/*
 * Collects image-generation settings in a WPF control and turns them into a flat string
 * dictionary. The settings are the prompts, base model, two LoRA tags, sampler, steps, cfg,
 * denoise, seed, output size and up to three ControlNet slots. doInit must run once before
 * update_params or getConfig, because both read windowRender and the parent panel that it stores.
 * The update_* methods fill the combo boxes from backend list data. Each ControlNet slot takes an
 * image from the file picker, drag-and-drop, the clipboard or a broadcast message. update_params
 * restores a saved dictionary, and getConfig builds one. The per-slot path fields, the has-data
 * flags, isUsedControlNet and controlNetImgWHScale are shared state that ties the preview, sizing
 * and export code together.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_SDWebUI_ProMode_T2I.xaml 的交互逻辑
    /// </summary>
    public partial class WR_SDWebUI_ProMode_T2I : UserControl
    {
        /// <summary>
        /// Returned by getAPI_Type. It is used as the file-name suffix for cached ControlNet images
        /// and written into the config as "api_type". updateCapWinControlNetData compares broadcast
        /// data against the same literal "Text2Image".
        /// </summary>
        private string api_type = "Text2Image";
        /// <summary>
        /// Toggled only by Img_LockScale_MouseLeftButtonDown. While true, the width box is
        /// disabled, and both height key-ups and ratio clicks recompute the width.
        /// </summary>
        private bool isLockedScale = false;
        /// <summary>
        /// Set true whenever a ControlNet image is taken from a file, paste, drop or broadcast. It
        /// goes back to false only in resetControlNetPreview, when all three path fields are empty.
        /// While false, updateScaleImgSize forces 512x512.
        /// </summary>
        private bool isUsedControlNet = false;
        /// <summary>
        /// Makes doInit a one-shot: the first call clears it, and later calls return at once.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Mirrors whether the ControlNet upload panel is expanded, so SP_UploadImg can toggle it.
        /// </summary>
        private bool isShowControlNetUpload = true;
        /// <summary>
        /// Per-slot source file paths; an empty string means no file. updateScaleImgSize and
        /// resetControlNetPreview read these, so they must be set before those methods run. Images
        /// that arrive by broadcast fill the preview without touching these paths.
        /// </summary>
        private string controlNet1Image = "";
        private string controlNet2Image = "";
        private string controlNet3Image = "";
        private string image2image_upfile = "";
        /// <summary>
        /// Per-slot ControlNet model names, filled by update_controlnet_model_list. getModel,
        /// getModel2 and getModel3 search them by substring of the selected module.
        /// </summary>
        private List<string> controlNet_1_Map = new List<string>();
        private List<string> controlNet_2_Map = new List<string>();
        private List<string> controlNet_3_Map = new List<string>();
        /// <summary>
        /// Width divided by height of the image last used for sizing. For example, 768x512 gives
        /// 1.5, and with the scale locked a typed height of 600 then yields a width of 900. It
        /// starts at 1.0 and becomes 1.0 again whenever sizing falls back to 512x512.
        /// </summary>
        private double controlNetImgWHScale = 1.0;
        /// <summary>
        /// Target slot number for a drag in progress. DragEnter sets it from the last character of
        /// the grid's name, and Drop reads it.
        /// </summary>
        private int controlNetNDrag = 1;
        /// <summary>
        /// Either the clicked seed button's content or the default "RAND". It is saved into the
        /// config extras as "seed_type".
        /// </summary>
        private string seed_type = "RAND";
        /// <summary>
        /// Per-slot flags that say the preview image holds real data. getControlNetImgPath exports
        /// a slot only while its flag is true.
        /// </summary>
        private bool isControlNet1HasData = false;
        private bool isControlNet2HasData = false;
        private bool isControlNet3HasData = false;
        /// <summary>
        /// Taken from the main panel in doInit. It supplies the positive and negative prompt text
        /// boxes and the main window that regains focus after a drop.
        /// </summary>
        private WindowRender windowRender;
        /// <summary>
        /// The ratio item that is currently checked. Its Title is saved as "img_size_rate", and its
        /// RateItem drives width and height recalculation when the scale is locked. It is null
        /// until initImgRateItems runs.
        /// </summary>
        private ImgSizeRateItem curImgSizeRateItem;
        private bool isListInited = false;
        private WR_SDWebUI_ProMode wr_SDWebUI_ProMode;

        /// <summary>
        /// Ratio choices shown by the ratio items control. The setter raises PropertyChanged only
        /// when it is given a different collection instance, so bindings pick up a replaced
        /// collection.
        /// </summary>
        private ObservableCollection<ImgSizeRateItem> imgSizeRateItems = new ObservableCollection<ImgSizeRateItem>();
        public ObservableCollection<ImgSizeRateItem> ImgSizeRateItems
        {
            get { return imgSizeRateItems; }
            set
            {
                if (imgSizeRateItems != value) 
                {
                    imgSizeRateItems = value;
                    OnPropertyChanged("ImgSizeRateItems");
                }                    
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public WR_SDWebUI_ProMode_T2I()
        {
            InitializeComponent();

            // Makes this control the binding source, so XAML bindings such as ImgSizeRateItems
            // resolve against its own properties.
            DataContext = this;
        }

        /// <summary>
        /// Later calls are ignored entirely, including the panel argument. Until the first call,
        /// windowRender, wr_SDWebUI_ProMode and curImgSizeRateItem stay null, so getConfig and
        /// update_params fail before it.
        /// </summary>
        public void doInit(WR_SDWebUI_ProMode wr_SDWebUI_ProMode)
        {
            if (!isFirstInit)
            {
                return;
            }
            this.wr_SDWebUI_ProMode = wr_SDWebUI_ProMode;

            isFirstInit = false;
            // The window render is reached through the parent's main panel, so the parent must
            // already have its wr_MainPanel set.
            windowRender = wr_SDWebUI_ProMode.wr_MainPanel.windowRender;

            initImgRateItems();
        }

        /// <summary>
        /// Adds the 1:1, 4:3 and 16:9 items and checks the first one. Only the guarded doInit calls
        /// it, so the list is not duplicated.
        /// </summary>
        private void initImgRateItems()
        {
            string[] rateList = { "1:1", "4:3", "16:9" };
            foreach (var rateItem in rateList)
            {
                var avRateItem = new ImgSizeRateItem(rateItem);
                ImgSizeRateItems.Add(avRateItem);
            }
            // setChecked receives the whole collection, so checking one item can clear the others.
            // curImgSizeRateItem is then kept in step by hand.
            ImgSizeRateItems[0].setChecked(ImgSizeRateItems, true);
            curImgSizeRateItem = ImgSizeRateItems[0];
        }

        /// <summary>
        /// Writes a fresh seed of length 4 into the seed box. setSeedChecked uses this when
        /// switching to random mode; getSeed generates its own seeds with length 8 instead.
        /// </summary>
        public string setSeed()
        {
            string seed = ComUtils.GenRandNumString(4);
            TB_Seed.Text = seed;
            return seed;
        }

        /// <summary>
        /// Empties all seven combo boxes. With showErrorTips, each box gets one placeholder that
        /// reads "please connect to the backend first" and selects it, so getComboBoxVal then
        /// returns that placeholder text rather than "". The update_* methods append without
        /// clearing, so items stay unless this runs first.
        /// </summary>
        public void clearAllComboBox(bool showErrorTips)
        {
            CB_BaseModel.Items.Clear();
            CB_LoRAModel.Items.Clear();
            CB_LoRAModel_2.Items.Clear();
            CB_Sampler.Items.Clear();
            CB_ControlNet_1.Items.Clear();
            CB_ControlNet_2.Items.Clear();
            CB_ControlNet_3.Items.Clear();
            if (showErrorTips)
            {
                string errorTips = "请先连接后台...";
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

        /// <summary>
        /// Adds the "model_name" of each entry in the parsed list and skips entries without that
        /// key. An empty list adds an unselected "无可用数据" (no data available) item and returns. If
        /// every entry lacks the key, nothing is added and nothing is selected.
        /// </summary>
        public void update_sd_models(SDWebUIAPIData data)
        {
            var jsonList = JSONParser.ToDictList(data.data);
            if (jsonList.Count == 0)
            {
                CB_BaseModel.Items.Add("无可用数据");
                return;
            }

            foreach (var temp in jsonList)
            {
                if (temp.ContainsKey("model_name"))
                {
                    CB_BaseModel.Items.Add(temp["model_name"].ToString());
                }
            }

            if (CB_BaseModel.Items.Count > 0)
            {
                CB_BaseModel.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Fills both LoRA boxes from the same "name" fields, so they always hold identical lists.
        /// An empty result adds the no-data placeholder to each box without selecting it.
        /// </summary>
        public void update_loras(SDWebUIAPIData data)
        {
            var jsonList = JSONParser.ToDictList(data.data);
            if (jsonList.Count == 0)
            {
                CB_LoRAModel.Items.Add("无可用数据");
                CB_LoRAModel_2.Items.Add("无可用数据");
                return;
            }
            foreach (var temp in jsonList)
            {
                if (temp.ContainsKey("name"))
                {
                    CB_LoRAModel.Items.Add(temp["name"].ToString());
                    CB_LoRAModel_2.Items.Add(temp["name"].ToString());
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

        /// <summary>
        /// Same pattern for samplers: "name" per entry, a no-data placeholder on an empty list, and
        /// the first item selected otherwise.
        /// </summary>
        public void update_samplers(SDWebUIAPIData data)
        {
            var jsonList = JSONParser.ToDictList(data.data);
            if (jsonList.Count == 0)
            {
                CB_Sampler.Items.Add("无可用数据");
                return;
            }

            foreach (var temp in jsonList)
            {
                if (temp.ContainsKey("name"))
                {
                    CB_Sampler.Items.Add(temp["name"].ToString());
                }
            }

            if (CB_Sampler.Items.Count > 0)
            {
                CB_Sampler.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The data here is a plain list rather than a list of objects, and each element's ToString
        /// goes into all three ControlNet boxes. An empty list adds no placeholder, so the boxes
        /// stay empty and nothing is selected.
        /// </summary>
        public void update_controlnet_module_list(SDWebUIAPIData data)
        {
            List<object> jsonList = JSONParser.ToList(data.data);
            foreach (var module in jsonList)
            {
                CB_ControlNet_1.Items.Add(module.ToString());
                CB_ControlNet_2.Items.Add(module.ToString());
                CB_ControlNet_3.Items.Add(module.ToString());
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


        /// <summary>
        /// Swaps a slot's default placeholder for its preview and delete icon. Slot numbers other
        /// than 1 to 3 change nothing.
        /// </summary>
        private void showControlNetPreview(int controlNetWhich)
        {
            if (controlNetWhich == 1)
            {
                Img_ControlNet1_Preview.Visibility = Visibility.Visible;
                Img_DelControlNet1Img.Visibility = Visibility.Visible;
                G_ControlNet1_DefPreview.Visibility = Visibility.Hidden;
            }
            else if (controlNetWhich == 2)
            {
                Img_ControlNet2_Preview.Visibility = Visibility.Visible;
                Img_DelControlNet2Img.Visibility = Visibility.Visible;
                G_ControlNet2_DefPreview.Visibility = Visibility.Hidden;
            }
            else if (controlNetWhich == 3)
            {
                Img_ControlNet3_Preview.Visibility = Visibility.Visible;
                Img_DelControlNet3Img.Visibility = Visibility.Visible;
                G_ControlNet3_DefPreview.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Rebuilds all three name lists from one backend list, so they start identical. The
        /// foreach casts each element to string, so the data must be a list of strings.
        /// </summary>
        public void update_controlnet_model_list(SDWebUIAPIData data)
        {
            controlNet_1_Map.Clear();
            controlNet_2_Map.Clear();
            controlNet_3_Map.Clear();
            List<object> jsonList = JSONParser.ToList(data.data);
            foreach (string module in jsonList)
            {
                controlNet_1_Map.Add(module.ToString());
                controlNet_2_Map.Add(module.ToString());
                controlNet_3_Map.Add(module.ToString());
            }
        }

        /// <summary>
        /// Bitmap overload, used for broadcast captures. It shows the image, sets the slot's
        /// has-data flag, resets that slot's strength to 0.8 and sizes the output from this bitmap.
        /// Unlike the file overload, it leaves the slot's path field untouched, and a null image
        /// changes nothing.
        /// </summary>
        private void updateControlNetPreview(int controlNetWhich, BitmapSource image)
        {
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
            update_slider_val(controlNetWhich, 0.8);
            showControlNetPreview(controlNetWhich);
            // Passing the bitmap makes updateScaleImgSize measure this image instead of looking
            // for a path. For example, a 640x480 capture sets the size boxes to 640 and 480 and
            // the ratio to about 1.333.
            updateScaleImgSize(image);
        }

        /// <summary>
        /// Flips the arrow icon beside the opened box. Boxes without a known arrow get null from
        /// getCBArrowImageElement and are skipped.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            string cbName = ((ComboBox)sender).Name;
            Image arrowImgElement = getCBArrowImageElement(cbName);
            if (arrowImgElement != null)
            {
                arrowImgElement.Source = ModuleUtils.GetArrowImageDownUp(true);
            }
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            string cbName = ((ComboBox)sender).Name;
            Image arrowImgElement = getCBArrowImageElement(cbName);
            if (arrowImgElement != null)
            {
                arrowImgElement.Source = ModuleUtils.GetArrowImageDownUp(false);
            }
        }

        /// <summary>
        /// Maps a combo box name to its arrow icon and returns null for names it does not list.
        /// </summary>
        private Image getCBArrowImageElement(string cbName)
        {
            Image imgElement = null;
            if (cbName.Equals(CB_BaseModel.Name))
            {
                imgElement = Img_BaseModelArrow;
            }
            else if (cbName.Equals(CB_LoRAModel.Name))
            {
                imgElement = Img_LoRAModelArrow;
            }
            else if (cbName.Equals(CB_LoRAModel_2.Name))
            {
                imgElement = Img_LoRAModelArrow_2;
            }
            else if (cbName.Equals(CB_ControlNet_1.Name))
            {
                imgElement = Img_ControlNet_1Arrow;
            }
            else if (cbName.Equals(CB_ControlNet_2.Name))
            {
                imgElement = Img_ControlNet_2Arrow;
            }
            else if (cbName.Equals(CB_ControlNet_3.Name))
            {
                imgElement = Img_ControlNet_3Arrow;
            }
            else if (cbName.Equals(CB_Sampler.Name))
            {
                imgElement = Img_SamplerArrow;
            }
            return imgElement;
        }

        /// <summary>
        /// Mirrors a slider into its text box. The null checks cover ValueChanged firing while XAML
        /// is still loading, before the text boxes exist. Steps and cfg are rounded to whole
        /// numbers, so 7.6 shows as "8"; denoise keeps one decimal, so 0.75 shows as "0.8".
        /// </summary>
        private void S_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider s = (Slider)sender;
            string sName = s.Name;
            if (TB_Steps != null && sName.Equals(S_Steps.Name))
            {
                string stepStr = s.Value.ToString("0");
                TB_Steps.Text = stepStr;
            }
            else if (TB_Cfg != null && sName.Equals(S_Cfg.Name))
            {
                string cfg = s.Value.ToString("0");
                TB_Cfg.Text = cfg;
            }
            else if (TB_Denoise != null && sName.Equals(S_Denoise.Name))
            {
                string denoise = s.Value.ToString("0.0");
                TB_Denoise.Text = denoise;
            }
        }

        /// <summary>
        /// Returns the selected item's text, or "" when nothing is selected, such as after an empty
        /// list.
        /// </summary>
        private string getComboBoxVal(ComboBox comboBox)
        {
            object selectedItem = comboBox.SelectedItem;
            if (selectedItem != null)
            {
                return selectedItem.ToString();
            }
            return "";
        }

        /// <summary>
        /// Selects the first item whose text equals val exactly. Unknown keys and values that match
        /// no item leave the selection unchanged. The keys match those written by getConfig and its
        /// extras.
        /// </summary>
        public void setComboBoxSelectedIndexByKeyVal(string key, string val)
        {
            ComboBox comboBox = null;
            switch (key)
            {
                case "base_model":
                    comboBox = CB_BaseModel;
                    break;
                case "module":
                    comboBox = CB_ControlNet_1;
                    break;
                case "module2":
                    comboBox = CB_ControlNet_2;
                    break;
                case "module3":
                    comboBox = CB_ControlNet_3;
                    break;
                case "lora":
                    comboBox = CB_LoRAModel;
                    break;
                case "lora2":
                    comboBox = CB_LoRAModel_2;
                    break;
                case "sampler_index":
                    comboBox = CB_Sampler;
                    break;
            }
            if (comboBox != null)
            {
                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    if (comboBox.Items[i].ToString() == val)
                    {
                        comboBox.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first name in the slot-1 model list that contains the selected module name,
        /// ignoring case. For example, module "canny" matches "x_canny_y". The list order decides
        /// which name wins when several match. An empty module or no match gives "".
        /// </summary>
        public string getModel()
        {
            string module = getModule();
            if (module.Length > 0)
            {
                foreach (string curModel in controlNet_1_Map)
                {
                    if (curModel.IndexOf(module, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return curModel;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Slot-2 counterpart of getModel, searching controlNet_2_Map with the slot-2 module.
        /// </summary>
        public string getModel2()
        {
            string module = getModule2();
            if (module.Length > 0)
            {
                foreach (string curModel in controlNet_2_Map)
                {
                    if (curModel.IndexOf(module, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return curModel;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Slot-3 counterpart of getModel, searching controlNet_3_Map with the slot-3 module.
        /// </summary>
        public string getModel3()
        {
            string module = getModule3();
            if (module.Length > 0)
            {
                foreach (string curModel in controlNet_3_Map)
                {
                    if (curModel.IndexOf(module, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return curModel;
                    }
                }
            }
            return "";
        }

        public string getModule()
        {
            return getComboBoxVal(CB_ControlNet_1);
        }

        public string getModule2()
        {
            return getComboBoxVal(CB_ControlNet_2);
        }
        
        public string getModule3()
        {
            return getComboBoxVal(CB_ControlNet_3);
        }

        public string getBaseModel()
        {
            return getComboBoxVal(CB_BaseModel);
        }

        /// <summary>
        /// ControlNet strengths come from the slider value's default ToString, with no rounding,
        /// unlike the LoRA strengths.
        /// </summary>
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

        /// <summary>
        /// Formatted to one decimal place, so a slider at 0.75 is saved as "0.8".
        /// </summary>
        public string getLoRAModelStrong()
        {
            return S_LoRAModelStrong.Value.ToString("0.0");
        }

        /// <summary>
        /// Maps config keys to sliders and ignores unknown keys. double.Parse throws on non-numeric
        /// text, and inside update_params that abandons the rest of the restore. Setting Value
        /// fires S_ValueChanged, which rewrites the steps, cfg and denoise boxes.
        /// </summary>
        public void setSliderValueByKeyVal(string key, string val)
        {
            Slider targetSlider = null;
            switch (key)
            {
                case "lora_strong":
                    targetSlider = S_LoRAModelStrong;
                    break;
                case "lora2_strong":
                    targetSlider = S_LoRAModelStrong_2;
                    break;
                case "module_strong":
                    targetSlider = S_ControlNet_1;
                    break;
                case "module2_strong":
                    targetSlider = S_ControlNet_2;
                    break;
                case "module3_strong":
                    targetSlider = S_ControlNet_3;
                    break;
                case "steps":
                    targetSlider = S_Steps;
                    break;
                case "cfg":
                    targetSlider = S_Cfg;
                    break;
                case "denoise":
                    targetSlider = S_Denoise;
                    break;
            }
            if (targetSlider != null)
            {
                targetSlider.Value = double.Parse(val);
            }
        }

        /// <summary>
        /// update_params calls this after setSliderValueByKeyVal for the same key. The raw saved
        /// text therefore replaces the rounded text that the slider just wrote, for example "7.5"
        /// instead of "8" for cfg.
        /// </summary>
        public void setTextBoxValueByKeyVal(string key, string val)
        {
            System.Windows.Controls.TextBox targetTB = null;
            switch (key)
            {
                case "steps":
                    targetTB = TB_Steps;
                    break;
                case "cfg":
                    targetTB = TB_Cfg;
                    break;
                case "seed":
                    targetTB = TB_Seed;
                    break;
                case "size_width":
                    targetTB = TB_Size_Width;
                    break;
                case "size_height":
                    targetTB = TB_Size_Height;
                    break;
                case "denoise":
                    targetTB = TB_Denoise;
                    break;
            }
            if (targetTB != null)
            {
                targetTB.Text = val;
            }
        }

        public string getLoRAModel_2()
        {
            return getComboBoxVal(CB_LoRAModel_2);
        }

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

        /// <summary>
        /// Casts truncate, so a width of 511.9 becomes "511".
        /// </summary>
        public void setSize(double width, double height)
        {
            TB_Size_Width.Text = ((int)(width)).ToString();
            TB_Size_Height.Text = ((int)(height)).ToString();
        }

        /// <summary>
        /// Falls back to "512" only when the box is empty. Other text is returned as typed, without
        /// validation.
        /// </summary>
        public string getSizeWidth()
        {
            return TB_Size_Width.Text.Length > 0 ? TB_Size_Width.Text : 512.ToString(); ;
        }

        /// <summary>
        /// Empty text gives 512. Any other non-integer text makes int.Parse throw, so callers wrap
        /// this in try blocks.
        /// </summary>
        public int getSizeWidthInt()
        {
            if (TB_Size_Width.Text.Length <= 0) 
            {
                return 512;
            }
            return int.Parse(TB_Size_Width.Text);
        }

        public string getSizeHeight()
        {
            return TB_Size_Height.Text.Length > 0 ? TB_Size_Height.Text : 512.ToString();
        }

        public int getSizeHeightInt()
        {
            if (TB_Size_Height.Text.Length <= 0) 
            {
                return 512;
            }
            return int.Parse(TB_Size_Height.Text);
        }

        /// <summary>
        /// Returns 512x512 when the file is missing. Otherwise the longer side is kept, raised to
        /// minSide if smaller, and the other original side is divided by the tag ratio. For
        /// example, a 1024x600 image with minSide 512 and tag "16:9" keeps width 1024 and gets
        /// height 600 / 1.777… ≈ 337. A square image takes the else branch. A tag without ":" or
        /// with non-numbers throws.
        /// </summary>
        public Size getScaleWidthHeight(string imgFile, string _minSideSize, string presetScaleTag)
        {
            if (!File.Exists(imgFile))
            {
                return new Size(512, 512);
            }

            double rate = 0;
            double rateW = 0;
            double rateH = 0;

            string[] rates = presetScaleTag.Split(':');
            rateW = int.Parse(rates[0]);
            rateH = int.Parse(rates[1]);
            rate = rateW / rateH;

            int minSide = int.Parse(_minSideSize);
            Size size = ImageUtils.GetImageSize(imgFile);
            double imgWidth = size.Width;
            double imgHeight = size.Height;
            if (imgWidth > imgHeight)
            {
                if (imgWidth < minSide)
                {
                    imgWidth = minSide;
                }
                imgHeight = imgHeight / rate;
            }
            else
            {
                if (imgHeight < minSide)
                {
                    imgHeight = minSide;
                }
                imgWidth = imgWidth / rate;
            }

            return new Size((int)(imgWidth), (int)(imgHeight));
        }

        /// <summary>
        /// Slider 1 value in default double formatting, for example "0.8" or "1".
        /// </summary>
        public string getControlNet_1Strong()
        {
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

        /// <summary>
        /// Blank steps default to "20". The text is otherwise returned trimmed but not checked.
        /// </summary>
        public string getSteps()
        {
            string step = TB_Steps.Text.Trim();
            step = step.Length == 0 ? "20" : step;
            return step;
        }

        /// <summary>
        /// Blank cfg defaults to "7".
        /// </summary>
        public string getCfg()
        {
            string cfg = TB_Cfg.Text.Trim();
            cfg = cfg.Length == 0 ? "7" : cfg;
            return cfg;
        }

        /// <summary>
        /// Blank denoise defaults to "0.7".
        /// </summary>
        public string getDenoise()
        {
            string denoise = TB_Denoise.Text.Trim();
            denoise = denoise.Length == 0 ? "0.7" : denoise;
            return denoise;
        }

        /// <summary>
        /// Uses the typed seed only in fixed mode, where the box is enabled, and only if it is
        /// non-empty. In random mode every call makes a new 8-character seed and writes it back.
        /// Each getConfig call therefore advances the seed in that mode.
        /// </summary>
        public string getSeed()
        {
            if (TB_Seed.IsEnabled && TB_Seed.Text.Length > 0)
            {
                return TB_Seed.Text;
            }
            string seed = ComUtils.GenRandNumString(8);
            TB_Seed.Text = seed;
            return seed;
        }

        /// <summary>
        /// Returns false when no config is loaded. The loaded config must contain a "pro" section
        /// with a "Text2Image" entry, because that indexing sits outside any try block.
        /// </summary>
        public bool update_params()
        {
            if (wr_SDWebUI_ProMode.wr_MainPanel.curConfigdata == null || wr_SDWebUI_ProMode.wr_MainPanel.curConfigdata.Count == 0) 
            {
                return false;
            }    

            return update_params(wr_SDWebUI_ProMode.wr_MainPanel.curConfigdata["pro"]["Text2Image"]);
        }

        /// <summary>
        /// Restores the controls from a saved dictionary: it clears the ControlNet slots, then
        /// applies the top-level keys, then the "extra" JSON keys. The extras must hold negText,
        /// posText, is_show_ctrlimg, is_locked_scale and img_size_rate, and the ctrlnetN_img keys
        /// are needed when images are shown. Any failure returns false, leaving whatever was
        /// already applied in place.
        /// </summary>
        public bool update_params(Dictionary<string, string> data)
        {
            try
            {
                resetParams();
                var extraParams = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(data["extra"]);
                // The combo step runs before the slider and text steps, so a key such as "steps"
                // reaches both its slider and its box, and the raw text is set last.
                foreach (var temp in data)
                {
                    if (!temp.Key.Equals("extra"))
                    {
                        setComboBoxSelectedIndexByKeyVal(temp.Key, temp.Value);
                        setSliderValueByKeyVal(temp.Key, temp.Value);
                        setTextBoxValueByKeyVal(temp.Key, temp.Value);
                    }
                }
                foreach (var temp in extraParams)
                {
                    setSliderValueByKeyVal(temp.Key, temp.Value);
                    setTextBoxValueByKeyVal(temp.Key, temp.Value);
                    setComboBoxSelectedIndexByKeyVal(temp.Key, temp.Value);
                }

                windowRender.TB_NegText.Text = extraParams["negText"];
                windowRender.TB_PosText.Text = extraParams["posText"];
                var is_show_ctrlimg = extraParams["is_show_ctrlimg"] == "1";
                showControlNetUpload(is_show_ctrlimg);

                // Saved image paths are relative names joined directly onto the custom config
                // path, with no separator added.
                var sdwebuiConfigPath = Config.get().SDWebUICustomConfigPath;
                if (is_show_ctrlimg)
                {
                    // Each image load calls updateScaleImgSize, which overwrites the size boxes.
                    // The saved width and height are kept here and put back afterwards so the
                    // stored size survives.
                    string savedWidth = TB_Size_Width.Text;
                    string savedHeight = TB_Size_Height.Text;
                    controlNet1Image = sdwebuiConfigPath + data["ctrlnet1_img"];
                    // The file overload ignores missing files, so an absent saved image leaves its
                    // slot empty. This path sets neither isUsedControlNet nor the ratio control's
                    // enabled state.
                    updateControlNetPreview(1, controlNet1Image);
                    controlNet2Image = sdwebuiConfigPath + data["ctrlnet2_img"];
                    updateControlNetPreview(2, controlNet2Image);
                    controlNet3Image = sdwebuiConfigPath + data["ctrlnet3_img"];
                    updateControlNetPreview(3, controlNet3Image);
                    TB_Size_Width.Text = savedWidth;
                    TB_Size_Height.Text = savedHeight;
                }

                if (extraParams["is_locked_scale"] == "1")
                {
                    // Simulates a click on the lock icon. The handler toggles isLockedScale
                    // instead of setting it, and resetParams does not clear it, so the result
                    // depends on the state before the call.
                    ElementController.TriggerImageClickEvent(Img_LockScale);
                }

                // Checks the ratio whose Title matches. No match leaves the current selection in
                // place.
                var img_size_rate = extraParams["img_size_rate"];
                foreach (ImgSizeRateItem rateItem in ImgSizeRateItems)
                {
                    if (img_size_rate.Equals(rateItem.Title)) 
                    {
                        rateItem.setChecked(ImgSizeRateItems, true);
                        curImgSizeRateItem = rateItem;
                        break;
                    }                        
                }
                // "seed_type" is applied only when present; otherwise the seed mode is left as it
                // was.
                if (extraParams.ContainsKey("seed_type"))
                {
                    setSeedChecked(extraParams["seed_type"]);
                }
                return true;
            }
            catch (System.Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// The clicked button's Content becomes the seed mode: "FIX" means fixed, and anything else
        /// means random.
        /// </summary>
        private void Seed_Checked(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            seed_type = button.Content.ToString();
            setSeedChecked(seed_type);
        }

        /// <summary>
        /// Resets both seed buttons, then highlights the chosen one. Every value other than "FIX",
        /// including null, selects random mode, which disables the seed box and writes a new seed.
        /// The shared edge between the two buttons gets its border from one side only, with
        /// thickness 0 on the other, so it is not drawn twice. Exceptions are swallowed.
        /// </summary>
        private void setSeedChecked(string btn_content)
        {
            try
            {
                btn_content = btn_content == null ? "RAND" : btn_content;
                Btn_Seed_Fix.Background = Brushes.Transparent;
                Btn_Seed_Rand.Background = Brushes.Transparent;
                var normalFontColor = ThemeUtils.getSolidColorBrush("SCB_3");
                var checkedFontColor = ThemeUtils.getSolidColorBrush("SCB_12"); ;
                var firstBorder = ElementController.FindChild<Border>(Btn_Seed_Fix);
                var secondBorder = ElementController.FindChild<Border>(Btn_Seed_Rand);
                Btn_Seed_Fix.Foreground = normalFontColor;
                Btn_Seed_Rand.Foreground = normalFontColor;
                firstBorder.BorderBrush = normalFontColor;
                secondBorder.BorderBrush = normalFontColor;
                firstBorder.BorderThickness = new Thickness(0);
                secondBorder.BorderThickness = new Thickness(0);
                // In fixed mode the box stays editable and its text is what getSeed returns.
                if (btn_content.Equals("FIX"))
                {
                    TB_Seed.IsEnabled = true;
                    Btn_Seed_Fix.Foreground = checkedFontColor;
                    Btn_Seed_Fix.Foreground = checkedFontColor;
                    firstBorder.BorderBrush = checkedFontColor;
                    firstBorder.BorderThickness = new Thickness(1);
                    secondBorder.BorderThickness = new Thickness(0, 1, 1, 1);
                }
                else
                {
                    TB_Seed.IsEnabled = false;
                    setSeed();
                    Btn_Seed_Rand.Foreground = checkedFontColor;
                    Btn_Seed_Rand.Foreground = checkedFontColor;
                    secondBorder.BorderBrush = checkedFontColor;
                    firstBorder.BorderThickness = new Thickness(1, 1, 0, 1);
                    secondBorder.BorderThickness = new Thickness(1);
                }

                if (TB_Seed.IsEnabled)
                {
                    TB_Seed.Background = ThemeUtils.getSolidColorBrush("SCB_2");
                }
                else
                {
                    TB_Seed.Background = Brushes.LightGray;
                }
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Writes getConfig(true) plus gen_type "SDWebUI" as JSON next to the image, as image_path
        /// + ".ini". Building the config also writes the cached ControlNet images and, in random
        /// mode, draws a new seed.
        /// </summary>
        public void exportRenderConfig(string image_path)
        {
            var configDict = getConfig(true);
            configDict["gen_type"] = "SDWebUI";
            File.WriteAllText(image_path + ".ini", System.Text.Json.JsonSerializer.Serialize(configDict));
        }

        /// <summary>
        /// Formats a saved config into four text lines: prompts, models, ControlNet slots, and
        /// steps, cfg, seed and size. Base model, LoRA and size are read from the "extra." paths,
        /// while the other fields come from top-level keys. If the parser throws, the text built so
        /// far is returned.
        /// </summary>
        public static string buildLargeImgDesc(JSONParser parser)
        {
            StringBuilder desc = new StringBuilder();
            try
            {
                var prompt = parser.GetString("prompt");
                var negPrompt = parser.GetString("negative_prompt");
                string base_model = parser.GetString("extra.base_model");
                string module = parser.GetString("module");
                var lora = parser.GetString("extra.lora");
                var sampler_index = parser.GetString("sampler_index");
                var steps = parser.GetString("steps");
                var cfg = parser.GetString("cfg");
                var seed = parser.GetString("seed");
                var width = parser.GetString("extra.size_width");
                var height = parser.GetString("extra.size_height");
                desc.Append("Prompt:").Append(prompt);
                desc.AppendLine();
                desc.Append("Negative Prompt:").Append(negPrompt);
                desc.AppendLine();
                desc.Append("Base Model:").Append(base_model).Append(";");
                desc.Append("LoRA:").Append(lora).Append(";");
                desc.Append("Module:").Append(module).Append(";");
                desc.Append("Sampler:").Append(sampler_index).Append(";");
                desc.AppendLine();


                string module1 = parser.GetString("module");
                string module1_img = parser.GetString("ctrlnet1_img");
                string module1_strong = parser.GetString("module_strong");
                string module2 = parser.GetString("module2");
                string module2_img = parser.GetString("ctrlnet2_img");
                string module2_strong = parser.GetString("module2_strong");
                string module4 = parser.GetString("module3");
                string module4_img = parser.GetString("ctrlnet3_img");
                string module4_strong = parser.GetString("module3_strong");
                desc.Append("ControlNet1:").Append(module1).Append(";");
                desc.Append("ControlNet1 Strong:").Append(module1_strong).Append(";");
                desc.Append("ControlNet1 Image:").Append(module1_img).Append(";");
                desc.Append("ControlNet2:").Append(module2).Append(";");
                desc.Append("ControlNet2 Strong:").Append(module2_strong).Append(";");
                desc.Append("ControlNet2 Image:").Append(module2_img).Append(";");
                desc.Append("ControlNet3:").Append(module4).Append(";");
                desc.Append("ControlNet3 Strong:").Append(module4_strong).Append(";");
                desc.Append("ControlNet3 Image:").Append(module4_img).Append(";");
                desc.AppendLine();
                desc.Append("Steps:").Append(steps).Append(";");
                desc.Append("Cfg:").Append(cfg).Append(";");
                desc.Append("Seed:").Append(seed).Append(";");
                desc.Append("Size:").Append(width).Append("x");
                desc.Append(height).Append(";");
            }
            catch (Exception)
            {

            }
            return desc.ToString();
        }

        private void Btn_SeedCheck_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        public string getAPI_Type()
        {
            return api_type;
        }

        /// <summary>
        /// Starts in random seed mode by passing the button name, which is not "FIX". It then
        /// collapses the upload panel and subscribes to broadcast messages. seed_type keeps its
        /// default "RAND" here.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            setSeedChecked(Btn_Seed_Rand.Name);
            showControlNetUpload(false);
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        /// <summary>
        /// A theme change refreshes the ratio items. A ControlNet capture message must carry
        /// CapWinControlNetData, because the direct cast throws on any other type.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action == MsgBroadcastAction.ThemeChanged) 
            {
                ImgSizeRateItem.ForceUpdate(ImgSizeRateItems);
            }
            else if (e.Data.Action == MsgBroadcastAction.CapControlNetData)
            {
                CapWinControlNetData data = (CapWinControlNetData)e.Data.ObjectData;
                updateCapWinControlNetData(data);
            }
        }

        /// <summary>
        /// Sets one slot's strength slider. Slot numbers outside 1 to 3 are ignored.
        /// </summary>
        private void update_slider_val(int controlNetWhich, double val)
        {
            switch (controlNetWhich)
            {
                case 1:
                    {
                        S_ControlNet_1.Value = val;
                        break;
                    }
                case 2:
                    {
                        S_ControlNet_2.Value = val;
                        break;
                    }
                case 3:
                    {
                        S_ControlNet_3.Value = val;
                        break;
                    }
            }
        }

        /// <summary>
        /// isUsedControlNet is set before the api_type check, so it becomes true even for data
        /// meant for another mode. Matching data fills the preview and disables the ratio items,
        /// but unlike a file selection it leaves IC_ImgSizeRateItems enabled.
        /// </summary>
        private void updateCapWinControlNetData(CapWinControlNetData data)
        {
            isUsedControlNet = true;

            if (data.api_type.Equals("Text2Image")) 
            {
                updateControlNetPreview(data.control_net_n, data.image);
                ImgSizeRateItem.DisabledItems(ImgSizeRateItems, false);
            }
        }

        /// <summary>
        /// Row 2 of the main grid is 340 high when the panel is shown and 240 when it is hidden.
        /// Hidden still reserves layout space, so the row height change is what shrinks the area.
        /// </summary>
        private void showControlNetUpload(bool isShow)
        {
            isShowControlNetUpload = isShow;

            if (isShowControlNetUpload)
            {
                G_MainContent.RowDefinitions[2].Height = new GridLength(340);
                G_ControlNetUpload.Visibility = Visibility.Visible;
            }
            else
            {
                G_MainContent.RowDefinitions[2].Height = new GridLength(240);
                G_ControlNetUpload.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Swaps the size texts without changing controlNetImgWHScale, so locked height edits still
        /// use the image's original orientation.
        /// </summary>
        private void Img_Exchange_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string width = TB_Size_Width.Text;
            string height = TB_Size_Height.Text;
            TB_Size_Width.Text = height;
            TB_Size_Height.Text = width;
        }

        /// <summary>
        /// Only PNG and JPG files are offered. A cancelled dialog skips the callback.
        /// </summary>
        private void openFileSelect(Action<string> cb)
        {
            FileUtils.OpenFileSelect((bool IsSelected, string selectedFile) =>
            {
                if (IsSelected)
                {
                    cb?.Invoke(selectedFile);
                }
            }, "*.png;*.jpg|*.png;*.jpg");
        }

        /// <summary>
        /// Clears the three slots' previews, paths and has-data flags. It leaves isUsedControlNet,
        /// isLockedScale, the sliders and the ratio control state untouched.
        /// </summary>
        private void resetParams()
        {
            Img_ControlNet1_Preview.Visibility = Visibility.Hidden;
            Img_ControlNet2_Preview.Visibility = Visibility.Hidden;
            Img_ControlNet3_Preview.Visibility = Visibility.Hidden;
            Img_DelControlNet1Img.Visibility = Visibility.Hidden;
            Img_DelControlNet2Img.Visibility = Visibility.Hidden;
            Img_DelControlNet3Img.Visibility = Visibility.Hidden;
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
        /// Without ControlNet the size is 512x512 and the ratio is 1. Otherwise a passed bitmap is
        /// measured, or else the first non-empty path in slot order 1, 2, 3. A second image added
        /// to slot 2 therefore does not change the size while slot 1 has a path. For example,
        /// 768x512 writes "768" and "512" and sets the ratio to 1.5.
        /// </summary>
        private void updateScaleImgSize(BitmapSource image = null)
        {
            Size curImgSize;
            if (!isUsedControlNet)
            {
                curImgSize = new Size(512, 512);
            }
            else
            {
                if (image == null)
                {
                    string imgFile = "";
                    if (controlNet1Image.Length > 0)
                    {
                        imgFile = controlNet1Image;
                    }
                    else if (controlNet2Image.Length > 0)
                    {
                        imgFile = controlNet2Image;
                    }
                    else if (controlNet3Image.Length > 0)
                    {
                        imgFile = controlNet3Image;
                    }
                    curImgSize = ImageUtils.GetImageSize(imgFile);
                }
                else
                {
                    curImgSize = ImageUtils.GetImageSize(image);
                }
            }
            
            TB_Size_Width.Text = curImgSize.Width.ToString("0");
            TB_Size_Height.Text = curImgSize.Height.ToString("0");
            controlNetImgWHScale = curImgSize.Width / curImgSize.Height;
        }

        /// <summary>
        /// The slot comes from the last character of the grid's name, so a name ending in "2"
        /// targets slot 2. int.Parse throws if that character is not a digit. Only file drops show
        /// the copy cursor.
        /// </summary>
        private void G_UploadControlNet_DragEnter(object sender, DragEventArgs e)
        {
            e.Handled = true;
            Grid G_Sender = (Grid)sender;
            controlNetNDrag = int.Parse(G_Sender.Name.Substring(G_Sender.Name.Length - 1));
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Only the first dropped file is used, and its extension is not checked. The path
        /// assignment is repeated inside updateControlNetFileSelected. Focus goes back to the main
        /// window after the drop.
        /// </summary>
        private void G_UploadControlNet_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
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
            windowRender.mainWindow.Focus();
        }

        /// <summary>
        /// The path field must be set before the preview call, because updateScaleImgSize reads the
        /// path fields rather than this file. Selecting a file turns ControlNet on and disables the
        /// ratio choices, since the image now decides the size.
        /// </summary>
        private void updateControlNetFileSelected(string file, int controlnet_n)
        {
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
            ImgSizeRateItem.DisabledItems(ImgSizeRateItems, false);
            IC_ImgSizeRateItems.IsEnabled = false;
        }

        /// <summary>
        /// File overload: a missing file changes nothing. Sizing happens first, from the path
        /// fields, so the caller must have stored imgFile in its slot. Unlike the bitmap overload,
        /// this does not reset the strength slider.
        /// </summary>
        private void updateControlNetPreview(int controlNetWhich, string imgFile)
        {
            if (!File.Exists(imgFile))
            {
                return;
            }

            updateScaleImgSize();

            if (controlNetWhich == 1)
            {
                Img_ControlNet1_Preview.Source = ImageUtils.getImageSource(imgFile);
                Img_ControlNet1_Preview.Visibility = Visibility.Visible;
                Img_DelControlNet1Img.Visibility = Visibility.Visible;
                G_ControlNet1_DefPreview.Visibility = Visibility.Hidden;
                isControlNet1HasData = true;
            }
            else if (controlNetWhich == 2)
            {
                Img_ControlNet2_Preview.Source = ImageUtils.getImageSource(imgFile);
                Img_ControlNet2_Preview.Visibility = Visibility.Visible;
                Img_DelControlNet2Img.Visibility = Visibility.Visible;
                G_ControlNet2_DefPreview.Visibility = Visibility.Hidden;
                isControlNet2HasData = true;
            }
            else if (controlNetWhich == 3)
            {
                Img_ControlNet3_Preview.Source = ImageUtils.getImageSource(imgFile);
                Img_ControlNet3_Preview.Visibility = Visibility.Visible;
                Img_DelControlNet3Img.Visibility = Visibility.Visible;
                G_ControlNet3_DefPreview.Visibility = Visibility.Hidden;
                isControlNet3HasData = true;
            }
        }

        /// <summary>
        /// Callers clear the slot's path first, because the all-empty check below reads the path
        /// fields. Once all three are empty, the ratio choices come back and sizing returns to
        /// 512x512. Otherwise the size follows the first remaining path.
        /// </summary>
        private void resetControlNetPreview(int controlNetWhich)
        {
            if (controlNetWhich == 1)
            {
                Img_ControlNet1_Preview.Visibility = Visibility.Hidden;
                G_ControlNet1_DefPreview.Visibility = Visibility.Visible;
                Img_DelControlNet1Img.Visibility = Visibility.Hidden;
                isControlNet1HasData = false;
            }
            else if (controlNetWhich == 2)
            {
                Img_ControlNet2_Preview.Visibility = Visibility.Hidden;
                G_ControlNet2_DefPreview.Visibility = Visibility.Visible;
                Img_DelControlNet2Img.Visibility = Visibility.Hidden;
                isControlNet2HasData = false;
            }
            else if (controlNetWhich == 3)
            {
                Img_ControlNet3_Preview.Visibility = Visibility.Hidden;
                G_ControlNet3_DefPreview.Visibility = Visibility.Visible;
                Img_DelControlNet3Img.Visibility = Visibility.Hidden;
                isControlNet3HasData = false;
            }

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

        /// <summary>
        /// Slot 1 upload opens the file picker and installs the chosen file in slot 1.
        /// </summary>
        private void G_UploadControlNet1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            openFileSelect((selectedFile) =>
            {
                updateControlNetFileSelected(selectedFile, 1);
            });
        }

        /// <summary>
        /// Marking the preview event handled also stops the bubbling MouseLeftButtonDown, so no
        /// upload handler along the route opens a file dialog. The path must be cleared before
        /// resetControlNetPreview runs its all-empty check.
        /// </summary>
        private void Img_DelControlNet1Img_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            controlNet1Image = "";
            resetControlNetPreview(1);
        }

        /// <summary>
        /// Slot 2 upload, same as slot 1.
        /// </summary>
        private void G_UploadControlNet2_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            openFileSelect((selectedFile) =>
            {
                updateControlNetFileSelected(selectedFile, 2);
            });
        }

        /// <summary>
        /// Slot 2 delete; the path is cleared before the reset for the same reason as slot 1.
        /// </summary>
        private void Img_DelControlNet2Img_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            controlNet2Image = "";
            resetControlNetPreview(2);
        }

        /// <summary>
        /// Slot 3 upload, same as slot 1.
        /// </summary>
        private void G_UploadControlNet3_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            openFileSelect((selectedFile) =>
            {
                updateControlNetFileSelected(selectedFile, 3);
            });
        }

        /// <summary>
        /// Slot 3 delete; the path is cleared before the reset for the same reason as slot 1.
        /// </summary>
        private void Img_DelControlNet3Img_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            controlNet3Image = "";
            resetControlNetPreview(3);
        }

        /// <summary>
        /// Toggles the upload panel between its expanded and collapsed heights.
        /// </summary>
        private void SP_UploadImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showControlNetUpload(!isShowControlNetUpload);
        }

        /// <summary>
        /// The clicked border's DataContext is the ratio item it shows. Clicking checks that item,
        /// and with the scale locked, recomputes the width from the current height. Parse errors
        /// from an empty or invalid height are ignored.
        /// </summary>
        private void B_ImgSizeRate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border)
            {
                ImgSizeRateItem rateItem = border.DataContext as ImgSizeRateItem;
                if (rateItem == null)
                {
                    return;
                }
                rateItem.setChecked(ImgSizeRateItems, true);
                curImgSizeRateItem = rateItem;
                if (isLockedScale) 
                {
                    try
                    {
                        RateItem curRateItem = rateItem.GetRateItem();
                        TB_Size_Width.Text = curRateItem.calcWidth(getSizeHeightInt()).ToString("0");
                    }
                    catch
                    {

                    }
                }
                
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
           
        }

        /// <summary>
        /// When locked, width = height × controlNetImgWHScale, so height 600 at ratio 1.5 gives
        /// "900". This uses the image ratio, not the selected ratio item. Invalid height text is
        /// ignored.
        /// </summary>
        private void TB_Size_Height_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (isLockedScale)
            {
                try
                {
                    int height = int.Parse(TB_Size_Height.Text);
                    TB_Size_Width.Text = (height * controlNetImgWHScale).ToString("0");
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// The lock swaps the icon from the theme images and disables the width box, which makes
        /// height the only driving value.
        /// </summary>
        private void Img_LockScale_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isLockedScale = !isLockedScale;
            Img_LockScale.Source = ThemeUtils.getBitmapImage(isLockedScale ? "scale_locked" : "scale_lock");
            TB_Size_Width.IsEnabled = !isLockedScale;
        }

        /// <summary>
        /// Pushes typed text into the slider, and invalid text is ignored. The slider's
        /// ValueChanged then rewrites the box in its rounded format, so typing "7.5" shows "8".
        /// </summary>
        private void TB_Cfg_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                S_Cfg.Value = double.Parse(TB_Cfg.Text);
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Denoise counterpart; the box is rewritten with one decimal place.
        /// </summary>
        private void TB_Denoise_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                S_Denoise.Value = double.Parse(TB_Denoise.Text);
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Steps counterpart; the box is rewritten as a whole number.
        /// </summary>
        private void TB_Steps_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                S_Steps.Value = double.Parse(TB_Steps.Text);
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// With the scale locked, the height is recomputed from the width by the selected item's
        /// RateItem.
        /// </summary>
        private void TB_Size_Width_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (isLockedScale && curImgSizeRateItem != null)
            {
                RateItem curRateItem = curImgSizeRateItem.GetRateItem();
                TB_Size_Height.Text = curRateItem.calcHeight(getSizeWidthInt()).ToString("0");
            }
        }

        /// <summary>
        /// Saves a slot's current preview image, which also covers broadcast captures that have no
        /// path. It goes to &lt;current directory&gt;\wrcache\cn_&lt;n&gt;_&lt;prefix&gt;.png and
        /// overwrites the file on each call. Slot 2 with prefix "Text2Image" gives
        /// "cn_2_Text2Image.png". Returns "" when the slot has no data or no image.
        /// </summary>
        private string getControlNetImgPath(int controlnet_n, string prefix_name = "")
        {
            string path = System.Environment.CurrentDirectory + "\\wrcache\\";
            FileUtils.CreateDirectory(path, false);
            CustomImage imgEle = null;
            if (controlnet_n == 1 && isControlNet1HasData) 
            {
                imgEle = Img_ControlNet1_Preview;
            }
            else if (controlnet_n == 2 && isControlNet2HasData)
            {
                imgEle = Img_ControlNet2_Preview; 
            }
            else if (controlnet_n == 3 && isControlNet3HasData)
            {
                imgEle = Img_ControlNet3_Preview;
            }

            if (imgEle == null || imgEle.Source == null)
            {
                return "";
            }

            string imgFile = path + $"cn_{controlnet_n}_{prefix_name}.png";
            ImageUtils.saveImageFromImageControl(imgEle, imgFile);
            return imgFile;
        }

        /// <summary>
        /// Builds the request dictionary. Each call writes the ControlNet cache files and may draw
        /// a new seed. With includeExtra it also adds an "extra" JSON string whose keys are the
        /// ones update_params reads back. It requires doInit because it uses windowRender and
        /// curImgSizeRateItem.
        /// </summary>
        public Dictionary<string, string> getConfig(bool includeExtra = false)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            string negtext = windowRender.TB_NegText.Text;
            string postext = windowRender.TB_PosText.Text;
            string base_model = getBaseModel();
            string module = getModule();
            string module2 = getModule2();
            string module3 = getModule3();
            string model1_strong = getModuleStrong();
            string model2_strong = getModule2Strong();
            string model3_strong = getModule3Strong();
            string model1 = getModel();
            string model2 = getModel2();
            string model3 = getModel3();
            string lora = getLoRAModel();
            string loraStrong = getLoRAModelStrong();
            string lora2 = getLoRAModel_2();
            string lora2Strong = getLoRAModelStrong_2();
            string seed = getSeed();
            string steps = getSteps();
            string @sampler_index = getSampler();
            string cfgScale = getCfg();
            string denoise = getDenoise();

            // Both LoRA tags are always appended, even when the names are empty. For example,
            // "cat" with LoRAs a at 0.8 and b at 1.0 gives "cat,<lora:a:0.8>,<lora:b:1.0> ".
            dict["prompt"] = postext 
                            + ",<lora:" + lora + ":" + loraStrong 
                            + ">,<lora:" + lora2 + ":" + lora2Strong 
                            + "> ";
            // A blank negative prompt becomes "ugly, out of frame", and the extras store this
            // resolved text.
            dict["negative_prompt"] = negtext.Length == 0 ? "ugly, out of frame" : negtext;
            dict["module"] = module;
            dict["module2"] = module2;
            dict["module3"] = module3;
            dict["model"] = model1;
            dict["model2"] = model2;
            dict["model3"] = model3;
            dict["seed"] = seed;
            dict["steps"] = steps;
            dict["weight"] = "1.0";
            dict["cfg"] = cfgScale;
            dict["sampler_index"] = sampler_index;
            dict["ctrlnet1_img"] = getControlNetImgPath(1, getAPI_Type());
            dict["ctrlnet2_img"] = getControlNetImgPath(2, getAPI_Type());
            dict["ctrlnet3_img"] = getControlNetImgPath(3, getAPI_Type());
            dict["param_mode"] = "pro";
            dict["module_strong"] = model1_strong;
            dict["module2_strong"] = model2_strong;
            dict["module3_strong"] = model3_strong;
            dict["denoise"] = denoise;
            if (includeExtra)
            {
                var extra = new Dictionary<string, string>();
                extra["base_model"] = base_model;
                extra["lora"] = lora;
                extra["lora_strong"] = loraStrong;
                extra["lora2"] = lora2;
                extra["lora2_strong"] = lora2Strong;
                extra["module_strong"] = model1_strong;
                extra["module2_strong"] = model2_strong;
                extra["module3_strong"] = model3_strong;
                extra["steps"] = steps;
                extra["cfg"] = cfgScale;
                extra["is_show_ctrlimg"] = "0";
                // is_show_ctrlimg becomes "1" when any slot exported an image path, which makes
                // update_params reopen the upload panel.
                for (int i = 1; i <= 3; i++)
                {
                    if (dict["ctrlnet" + i + "_img"].Length > 0)
                    {
                        extra["is_show_ctrlimg"] = "1";
                        break;
                    }
                }
                extra["is_locked_scale"] = isLockedScale ? "1" : "0";
                extra["img_size_rate"] = curImgSizeRateItem.Title;
                extra["posText"] = postext;
                extra["negText"] = dict["negative_prompt"];
                extra["size_width"] = getSizeWidth();
                extra["size_height"] = getSizeHeight();
                extra["api_type"] = getAPI_Type();
                extra["seed_type"] = seed_type;
                extra["param_mode"] = "pro";
                dict["extra"] = System.Text.Json.JsonSerializer.Serialize(extra);
            }

            dict["width"] = getSizeWidth();
            dict["height"] = getSizeHeight();
            dict["api_type"] = getAPI_Type();
            return dict;
        }

        /// <summary>
        /// Pastes a clipboard image through SysUtils.PasteImage. The sender's Tag, "ControlNet1" to
        /// "ControlNet3", picks the slot, and other tags are ignored. Nothing happens when no
        /// pasted file exists.
        /// </summary>
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            FrameworkElement b = (FrameworkElement)sender;
            string path = SysUtils.PasteImage();
            string tag = b.Tag.ToString();
            if (path != null && File.Exists(path)) 
            {
                if (tag.Equals("ControlNet1"))
                {
                    updateControlNetFileSelected(path, 1);
                }
                else if (tag.Equals("ControlNet2"))
                {
                    updateControlNetFileSelected(path, 2);
                }
                else if (tag.Equals("ControlNet3"))
                {
                    updateControlNetFileSelected(path, 3);
                }
            }
        }

        /// <summary>
        /// A right-click pastes the same way, reusing the left-click handler.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }
    }
}
