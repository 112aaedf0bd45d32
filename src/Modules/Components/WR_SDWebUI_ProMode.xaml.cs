/*
 * Hosts a professional-mode panel that switches between a text-to-image child control and an
 * image-to-image child control, and serves as the main panel's single entry point to them. Both
 * children are created once and cached. A tab strip picks the active child, and the api_type field
 * records which one that is, so that setSize and getConfig reach the right child. On load the
 * control asks sdWebUIAPI for models, LoRAs, samplers and ControlNet lists and pushes each result
 * into both children. Saved settings come back in through update_params, and exportRenderConfig
 * writes the active child's settings plus the prompts to disk.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_SDWebUI_ProMode.xaml 的交互逻辑
    /// </summary>
    public partial class WR_SDWebUI_ProMode : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Cache of created child panels keyed by the name passed to loadComponent, so switching
        /// tabs reuses the same instance and keeps the values already entered in it.
        /// </summary>
        private Dictionary<string, UserControl> components = new Dictionary<string, UserControl>();

        private UserControl currentComponent;
        /// <summary>
        /// Holds either "Text2Image" or "Image2Image", and only setNavBtnChecked changes it. The
        /// default makes the text-to-image tab the one restored on Loaded.
        /// </summary>
        private string api_type = "Text2Image";
        private string controlNet1Image = "";
        private string controlNet2Image = "";
        private string controlNet3Image = "";
        private string image2image_upfile = "";
        private string seed_type = "RAND";
        private bool isLockedScale;
        private bool isShowControlNetUpload;
        /// <summary>
        /// Guards the one-time setup in doInit and is cleared at the end of the first call.
        /// </summary>
        private bool isFirstInit = true;
        private List<string> controlNet_1_Map = new List<string>();
        private List<string> controlNet_2_Map = new List<string>();
        private List<string> controlNet_3_Map = new List<string>();
        /// <summary>
        /// Gate for OnComponentChanged: while it is 0, switching components does not call the
        /// child's doInit. doInit and UserControl_Loaded each add 1, so children are only
        /// initialized once this control has been handed the main panel or has entered the visual
        /// tree.
        /// </summary>
        private int component_init_idx = 0;

        private WindowRender windowRender;
        private ObservableCollection<ImgSizeRateItem> imgSizeRateItems = new ObservableCollection<ImgSizeRateItem>();
        ImgSizeRateItem curImgSizeRateItem;
        bool isListInited = false;

        public WR_MainPanel wr_MainPanel;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Setting the same instance again is ignored, so the change notification and the child's
        /// doInit only happen when the shown panel actually changes.
        /// </summary>
        public UserControl CurrentComponent
        {
            get => currentComponent;
            set
            {
                if (currentComponent != value)
                {
                    currentComponent = value;
                    OnPropertyChanged(nameof(CurrentComponent));
                    OnComponentChanged();
                }
            }
        }
        /// <summary>
        /// Typed references filled by loadComponent. initList, update_params, setSize and both
        /// getConfig methods use them directly, so both children must have been created first.
        /// </summary>
        private WR_SDWebUI_ProMode_I2I C_WR_SDWebUI_ProMode_I2I { get; set; }

        private WR_SDWebUI_ProMode_T2I C_WR_SDWebUI_ProMode_T2I { get; set; }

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

        public WR_SDWebUI_ProMode()
        {
            InitializeComponent();

            // Makes XAML bindings such as ImgSizeRateItems and CurrentComponent resolve against
            // this control itself.
            DataContext = this;
        }

        /// <summary>
        /// Hands this control to the child now shown, through that child's doInit.
        /// </summary>
        private void OnComponentChanged()
        {
            if (component_init_idx == 0)
            {
                return;
            }
            if (CurrentComponent is WR_SDWebUI_ProMode_I2I)
            {
                ((WR_SDWebUI_ProMode_I2I)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is WR_SDWebUI_ProMode_T2I)
            {
                ((WR_SDWebUI_ProMode_T2I)CurrentComponent).doInit(this);
            }
        }
        /// <summary>
        /// Called with the main panel when this mode is shown. The save button label is refreshed
        /// on every call, but storing the panel references and creating the children happen only on
        /// the first call.
        /// </summary>
        public void doInit(WR_MainPanel wr_MainPanel)
        {
            wr_MainPanel.windowRender.C_WR_MainPanel.Btn_ShowSaveDialog.Content = LanguageManager.GetString("Common_Save");

            if (!isFirstInit)
            {
                return;
            }
            this.wr_MainPanel = wr_MainPanel;
            windowRender = wr_MainPanel.windowRender;

            component_init_idx++;

            // Loads image-to-image and then text-to-image, so text-to-image ends up shown. A
            // child's doInit can run more than once here: from the CurrentComponent setter, from
            // the end of loadComponent when the child is new, and from the explicit call that
            // follows.
            loadComponent(nameof(WR_SDWebUI_ProMode_I2I));
            OnComponentChanged();
            loadComponent(nameof(WR_SDWebUI_ProMode_T2I));
            OnComponentChanged();

            isFirstInit = false;
        }

        /// <summary>
        /// Shows the named child in CC_Container and creates it on first request. A cached child is
        /// shown and the method returns early, skipping the trailing OnComponentChanged. A new
        /// child is matched by the end of its type name, cached, and stored in its typed property.
        /// A name matching neither type creates nothing but still runs OnComponentChanged for
        /// whatever is current.
        /// </summary>
        private void loadComponent(string componentName)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }
            if (components.ContainsKey(componentName))
            {
                CurrentComponent = components[componentName];
                CC_Container.Content = CurrentComponent;

                return;
            }

            if (componentName.EndsWith(typeof(WR_SDWebUI_ProMode_I2I).Name))
            {
                var com = new WR_SDWebUI_ProMode_I2I();
                components[componentName] = com;
                CurrentComponent = com;
                C_WR_SDWebUI_ProMode_I2I = (WR_SDWebUI_ProMode_I2I)CurrentComponent;
                CC_Container.Content = CurrentComponent;
            }
            else if (componentName.EndsWith(typeof(WR_SDWebUI_ProMode_T2I).Name))
            {
                var com = new WR_SDWebUI_ProMode_T2I();
                components[componentName] = com;
                C_WR_SDWebUI_ProMode_T2I = (WR_SDWebUI_ProMode_T2I)com;
                CurrentComponent = com;
                CC_Container.Content = CurrentComponent;
            }
            OnComponentChanged();
        }

        /// <summary>
        /// Fills the combo boxes of both children from the Stable Diffusion WebUI server, at most
        /// once per control.
        /// </summary>
        private void initList()
        {
            if (isListInited)
            {
                return;
            }
            // Clears both children with false first. If the server is missing or disconnected, it
            // clears them again with true and returns with isListInited still false, so the next
            // Loaded tries again.
            C_WR_SDWebUI_ProMode_I2I.clearAllComboBox(false);
            C_WR_SDWebUI_ProMode_T2I.clearAllComboBox(false);

            if (windowRender.mainWindow.sdWebUIServer == null || !windowRender.mainWindow.sdWebUIServer.isConnected)
            {
                C_WR_SDWebUI_ProMode_I2I.clearAllComboBox(true);
                C_WR_SDWebUI_ProMode_T2I.clearAllComboBox(true);
                return;
            }

            // 模型、Lora初始化
            windowRender.sdWebUIAPI.get_sd_models(data =>
            {
                // Each of the five requests gets a callback that feeds the same result to both
                // children, so the two tabs offer identical choices.
                C_WR_SDWebUI_ProMode_I2I.update_sd_models(data);
                C_WR_SDWebUI_ProMode_T2I.update_sd_models(data);
            });
            windowRender.sdWebUIAPI.get_loras(data =>
            {
                C_WR_SDWebUI_ProMode_I2I.update_loras(data);
                C_WR_SDWebUI_ProMode_T2I.update_loras(data);
            });
            windowRender.sdWebUIAPI.get_samplers(data =>
            {
                C_WR_SDWebUI_ProMode_I2I.update_samplers(data);
                C_WR_SDWebUI_ProMode_T2I.update_samplers(data);
            });
            windowRender.sdWebUIAPI.controlnet_module_list(data =>
            {
                C_WR_SDWebUI_ProMode_I2I.update_controlnet_module_list(data);
                C_WR_SDWebUI_ProMode_T2I.update_controlnet_module_list(data);
            });
            windowRender.sdWebUIAPI.controlnet_model_list(data =>
            {
                C_WR_SDWebUI_ProMode_I2I.update_controlnet_model_list(data);
                C_WR_SDWebUI_ProMode_T2I.update_controlnet_model_list(data);
            });
            // Set as soon as the five requests are issued, before their callbacks run.
            isListInited = true;
        }
        /// <summary>
        /// Applies the "pro" section of the main panel's current configuration. Returns true even
        /// when there is no configuration to apply, and ignores the result of the inner overload.
        /// It returns false only when an exception reaches this method, for example from a missing
        /// "pro" key.
        /// </summary>
        public bool update_params()
        {
            try
            {
                if (wr_MainPanel.curConfigdata != null && wr_MainPanel.curConfigdata.Count > 0)
                {
                    update_params(wr_MainPanel.curConfigdata["pro"]);
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Expects the keys "Image2Image", "Text2Image" and "extra". A missing key throws
        /// KeyNotFoundException, which is swallowed and gives false, but children updated before
        /// the failure keep their new values. For example, with "extra" missing, both tabs are
        /// already updated when false is returned.
        /// </summary>
        public bool update_params(Dictionary<string, Dictionary<string, string>> data)
        {
            try
            {
                C_WR_SDWebUI_ProMode_I2I.update_params(data["Image2Image"]);
                C_WR_SDWebUI_ProMode_T2I.update_params(data["Text2Image"]);

                Dictionary<string, string> extra = data["extra"];
                if (extra.ContainsKey("api_type"))
                {
                    // A stored "Text2Image" or "Image2Image" re-selects the matching tab, because
                    // setNavBtnChecked matches by suffix.
                    setNavBtnChecked(extra["api_type"]);
                }

                return true;
            }
            catch (Exception) { 
            }
            return false;
        }
        /// <summary>
        /// Exports only the active tab's settings with extras, plus both prompt boxes, the api type
        /// and the generation model from Config. The result is written as JSON to a path ending in
        /// ".ini", and any existing file there is overwritten.
        /// </summary>
        public void exportRenderConfig(string config_path)
        {
            Dictionary<string, string> config = getConfig(true);
            string negPrompt = windowRender.TB_NegText.Text;
            string prompt = windowRender.TB_PosText.Text;
            config["negText"] = negPrompt;
            config["posText"] = prompt;
            config["api_type"] = getAPI_Type();
            config["gen_type"] = Config.get().GenModel;
            //配置保存为json文件
            File.WriteAllText(config_path + ".ini", JsonSerializer.Serialize(config));
        }
        /// <summary>
        /// Builds a readable multi-line summary of the generation parameters read through the
        /// parser, one "Label:value;" item per field. Keys starting with "extra." are passed to
        /// GetString as written. For a width of 512 and a height of 768, the last line ends with
        /// "Size:512x768;".
        /// </summary>
        public static string buildLargeImgDesc(JSONParser parser)
        {
            StringBuilder builder = new StringBuilder();
            // Any exception from the parser stops the summary at that point, and the text built so
            // far is still returned.
            try
            {
                builder.Append("Prompt:").Append(parser.GetString("prompt"));
                builder.AppendLine();
                builder.Append("Negative Prompt:").Append(parser.GetString("negative_prompt"));
                builder.AppendLine();
                builder.Append("Base Model:").Append(parser.GetString("extra.base_model")).Append(";");
                builder.Append("LoRA:").Append(parser.GetString("extra.lora")).Append(";");
                builder.Append("Module:").Append(parser.GetString("module")).Append(";");
                builder.Append("Sampler:").Append(parser.GetString("sampler_index")).Append(";");
                builder.AppendLine();
                builder.Append("ControlNet1:").Append(parser.GetString("module")).Append(";");
                builder.Append("ControlNet1 Strong:").Append(parser.GetString("module_strong")).Append(";");
                builder.Append("ControlNet1 Image:").Append(parser.GetString("ctrlnet1_img")).Append(";");
                builder.Append("ControlNet2:").Append(parser.GetString("module2")).Append(";");
                builder.Append("ControlNet2 Strong:").Append(parser.GetString("module2_strong")).Append(";");
                builder.Append("ControlNet2 Image:").Append(parser.GetString("ctrlnet2_img")).Append(";");
                builder.Append("ControlNet3:").Append(parser.GetString("module4")).Append(";");
                builder.Append("ControlNet3 Strong:").Append(parser.GetString("module3_strong")).Append(";");
                builder.Append("ControlNet3 Image:").Append(parser.GetString("ctrlnet3_img")).Append(";");
                builder.AppendLine();
                builder.Append("Steps:").Append(parser.GetString("steps")).Append(";");
                builder.Append("Cfg:").Append(parser.GetString("cfg")).Append(";");
                builder.Append("Seed:").Append(parser.GetString("seed")).Append(";");
                builder.Append("Size:").Append(parser.GetString("extra.size_width")).Append("x");
                builder.Append(parser.GetString("extra.size_height")).Append(";");
            }
            catch (Exception) { }
            return builder.ToString();
        }
        private void Btn_SeedCheck_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { }

        public bool handleSaveEvent()
        {
            return false;
        }

        public string getAPI_Type()
        {
            return api_type;
        }

        private void NavBtn_Checked(object sender, RoutedEventArgs e)
        {
            // The button's Content text is used as the tab title and passed on unchanged. The cast
            // assumes only Buttons use this handler.
            Button curClick = (Button)sender;
            setNavBtnChecked(curClick.Content.ToString());
        }

        /// <summary>
        /// Restyles the tab strip and switches the shown child. All four border pieces are first
        /// reset to the unselected look, then the selected tab and its neighbours get borders and
        /// rounded corners that join them. Titles are matched by suffix, so both "Text2Image" and
        /// "B_Tab_Text2Image" select text-to-image. A title matching neither leaves every tab
        /// unselected and keeps api_type and the shown child unchanged.
        /// </summary>
        public void setNavBtnChecked(string navTitle)
        {

            B_Tab_Left.Height = 30;
            B_Tab_Left.Margin = new Thickness(0, 10, 0, 0);
            B_Tab_Left.BorderThickness = new Thickness(0, 0, 0, 2);
            B_Tab_Left.CornerRadius = new CornerRadius(0);

            B_Tab_Text2Image.Height = 30;
            B_Tab_Text2Image.VerticalAlignment = VerticalAlignment.Center;
            B_Tab_Text2Image.Margin = new Thickness(0);
            B_Tab_Text2Image.BorderThickness = new Thickness(0, 0, 0, 2);
            B_Tab_Text2Image.CornerRadius = new CornerRadius(0);
            R_Tab_Text2Image.Visibility = Visibility.Collapsed;

            B_Tab_Image2Image.Height = 30;
            B_Tab_Image2Image.VerticalAlignment = VerticalAlignment.Center;
            B_Tab_Image2Image.Margin = new Thickness(0); ;
            B_Tab_Image2Image.BorderThickness = new Thickness(0, 0, 0, 2);
            B_Tab_Image2Image.CornerRadius = new CornerRadius(0);
            R_Tab_Image2Image.Visibility = Visibility.Collapsed;

            B_Tab_Right.Height = 35;
            B_Tab_Right.Margin = new Thickness(0, 5, 0, 0);
            B_Tab_Right.BorderThickness = new Thickness(0, 0, 0, 2);
            B_Tab_Right.CornerRadius = new CornerRadius(0);

            if (navTitle.EndsWith("Text2Image"))
            {
                B_Tab_Left.Height = 35;
                B_Tab_Left.Margin = new Thickness(0, 5, 0, 0);
                B_Tab_Left.VerticalAlignment = VerticalAlignment.Top;
                B_Tab_Left.BorderThickness = new Thickness(0, 0, 2, 2);
                B_Tab_Left.CornerRadius = new CornerRadius(0, 0, 5, 0);

                // The selected tab's border is 10 high with no bottom edge, forming the open top
                // of the active tab.
                B_Tab_Text2Image.Height = 10;
                B_Tab_Text2Image.VerticalAlignment = VerticalAlignment.Top;
                B_Tab_Text2Image.Margin = new Thickness(-2, 0, 0, 0);
                B_Tab_Text2Image.BorderThickness = new Thickness(2, 2, 2, 0);
                B_Tab_Text2Image.CornerRadius = new CornerRadius(5, 5, 0, 0);

                B_Tab_Image2Image.Height = 35;
                B_Tab_Image2Image.Margin = new Thickness(-2, 5, 0, 0);
                B_Tab_Image2Image.VerticalAlignment = VerticalAlignment.Top;
                B_Tab_Image2Image.BorderThickness = new Thickness(2, 0, 0, 2);
                B_Tab_Image2Image.CornerRadius = new CornerRadius(0, 5, 0, 5);

                // api_type changes before loadComponent runs, so a getAPI_Type call made during
                // the child's doInit already returns the new type.
                api_type = "Text2Image";
                loadComponent(nameof(WR_SDWebUI_ProMode_T2I));
            }
            else if (navTitle.EndsWith("Image2Image"))
            {
                B_Tab_Text2Image.Height = 30;
                B_Tab_Text2Image.VerticalAlignment = VerticalAlignment.Top;
                B_Tab_Text2Image.Margin = new Thickness(0, 10, 0, 0);
                B_Tab_Text2Image.BorderThickness = new Thickness(0, 0, 2, 2);
                B_Tab_Text2Image.CornerRadius = new CornerRadius(0, 0, 5, 0);
                R_Tab_Text2Image.Visibility = Visibility.Collapsed;

                B_Tab_Image2Image.Height = 10;
                B_Tab_Image2Image.VerticalAlignment = VerticalAlignment.Top;
                B_Tab_Image2Image.Margin = new Thickness(-2, 0, 0, 0);
                B_Tab_Image2Image.BorderThickness = new Thickness(2, 2, 2, 0);
                B_Tab_Image2Image.CornerRadius = new CornerRadius(5, 5, 0, 0);

                B_Tab_Right.Height = 30;
                B_Tab_Right.Margin = new Thickness(-2, 10, 0, 0);
                B_Tab_Right.VerticalAlignment = VerticalAlignment.Top;
                B_Tab_Right.BorderThickness = new Thickness(2, 0, 0, 2);
                B_Tab_Right.CornerRadius = new CornerRadius(0, 0, 0, 5);

                api_type = "Image2Image";
                loadComponent(nameof(WR_SDWebUI_ProMode_I2I));
            }
        }

        /// <summary>
        /// Runs whenever the control enters the visual tree. It enables child initialization, makes
        /// sure both children exist, requests the server lists, and restores the tab named by
        /// api_type.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            component_init_idx++;

            // Both children must exist before initList runs, because initList writes to both typed
            // properties.
            loadComponent(nameof(WR_SDWebUI_ProMode_I2I));
            loadComponent(nameof(WR_SDWebUI_ProMode_T2I));

            initList();

            // Subscribes on every Loaded. The handler reacts only to theme changes.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;

            // Passes the border name, for example "B_Tab_Text2Image", which the suffix match in
            // setNavBtnChecked maps to the Text2Image tab.
            setNavBtnChecked(api_type.Equals("Text2Image") ? nameof(B_Tab_Text2Image) : nameof(B_Tab_Image2Image));

        }

        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action == MsgBroadcastAction.ThemeChanged) {
                // Refreshes the size-ratio items so they pick up the new theme.
                ImgSizeRateItem.ForceUpdate(ImgSizeRateItems);
            }
        }

        /// <summary>
        /// Forwards the size only to the child that api_type marks as active, and the other child
        /// keeps its size.
        /// </summary>
        public void setSize(double width, double height)
        {
            if (api_type.Equals("Image2Image"))
            {
                C_WR_SDWebUI_ProMode_I2I.setSize(width, height);
            }
            else if (api_type == "Text2Image")
            {
                C_WR_SDWebUI_ProMode_T2I.setSize(width, height);
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            
        }
        /// <summary>
        /// Collects both tabs' settings whichever tab is active, keyed by the same names
        /// update_params reads.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> getConfigSave(bool includeExtra = false)
        {
            return new Dictionary<string, Dictionary<string, string>>
            {
                ["Text2Image"] = C_WR_SDWebUI_ProMode_T2I.getConfig(includeExtra),
                ["Image2Image"] = C_WR_SDWebUI_ProMode_I2I.getConfig(includeExtra)
            };
        }
        /// <summary>
        /// Returns only the active tab's settings, or null for any other api_type value.
        /// </summary>
        public Dictionary<string, string> getConfig(bool includeExtra = false)
        {
            if (api_type.Equals("Image2Image"))
            {
                return C_WR_SDWebUI_ProMode_I2I.getConfig(includeExtra);
            }
            else if (api_type.Equals("Text2Image"))
            {
                return C_WR_SDWebUI_ProMode_T2I.getConfig(includeExtra);
            }
            return null;
        }

        /// <summary>
        /// Offers a copy effect only for file drops, so any other dragged data shows the no-drop
        /// cursor.
        /// </summary>
        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                return;
            }
            e.Effects = DragDropEffects.None;
        }




    }
}
