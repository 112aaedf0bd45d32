/*
 * Hosts an easy-mode panel that swaps between an image-to-image and a text-to-image sub-control
 * inside CC_Container, restyling a hand-built tab strip to mark the active one. Both sub-controls
 * are created once, cached by type name, and handed this panel through their doInit once the init
 * counter is non-zero, which happens on the first doInit from the main panel or on Loaded,
 * whichever runs first. The api_type string set by tab selection decides which sub-control
 * getConfig and exportRenderConfig read. update_params and getConfigSave move both modes' settings
 * to and from dictionaries keyed "Text2Image" and "Image2Image".
 */
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using static System.Net.Mime.MediaTypeNames;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_SDWebUI_EasyMode.xaml 的交互逻辑
    /// </summary>
    public partial class WR_SDWebUI_EasyMode : UserControl, INotifyPropertyChanged
    {
        private WindowRender windowRender;
        /// <summary>
        /// Gate for OnComponentChanged: while zero, sub-controls are created without their doInit
        /// running. Both the first doInit and Loaded increment it, so it can reach 2; only zero
        /// versus non-zero matters.
        /// </summary>
        private int component_init_idx = 0;
        private UserControl currentComponent;
        /// <summary>
        /// Only ever "Text2Image" or "Image2Image"; the default makes the text-to-image tab the one
        /// selected on Loaded.
        /// </summary>
        private string api_type = "Text2Image";
        /// <summary>
        /// Cache keyed by type name so switching tabs reuses the same sub-control instance and
        /// keeps whatever the user entered in it.
        /// </summary>
        private Dictionary<string, UserControl> components = new Dictionary<string, UserControl>();
        public WR_MainPanel wr_MainPanel;
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Typed references kept alongside the cache so the config methods can call mode-specific
        /// members without casting; they stay null until loadComponent first creates each control.
        /// </summary>
        private WR_SDWebUI_EasyMode_I2I C_WR_SDWebUI_EasyMode_I2I { get; set; }
        private WR_SDWebUI_EasyMode_T2I C_WR_SDWebUI_EasyMode_T2I { get; set; }


        public UserControl CurrentComponent
        {
            get { return currentComponent; }
            set
            {
                // Reassigning the same control, for example by reselecting the active tab, raises
                // no notification and does not re-run the sub-control's doInit.
                if (currentComponent != value)
                {
                    currentComponent = value;
                    OnPropertyChanged(nameof(CurrentComponent));
                    OnComponentChanged();
                }
            }
        }

        private void OnComponentChanged()
        {
            // Before either init path has run there is no main panel or window yet, so
            // sub-controls are not initialised.
            if (component_init_idx == 0) { return; }
            if (CurrentComponent is WR_SDWebUI_EasyMode_I2I)
            {
                ((WR_SDWebUI_EasyMode_I2I)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is WR_SDWebUI_EasyMode_T2I)
            {
                ((WR_SDWebUI_EasyMode_T2I)CurrentComponent).doInit(this);
            }
        }
        public WR_SDWebUI_EasyMode()
        {
            InitializeComponent();
            // Binding paths in the markup resolve against this control itself.
            this.DataContext = this;
        }

        private bool isFirstInit = true;
        public void doInit(WR_MainPanel wr_MainPanel)
        {
            // Later calls only reload saved settings, because the sub-controls already exist and
            // hold references to this panel.
            if (!isFirstInit)
            {
                update_params();
                return;
            }
            this.wr_MainPanel = wr_MainPanel;
            this.windowRender = wr_MainPanel.windowRender;
            component_init_idx++;
            // Creating I2I first and T2I last leaves the text-to-image control displayed, matching
            // the default api_type. Each explicit OnComponentChanged after a load runs the new
            // control's doInit again.
            loadComponent(nameof(WR_SDWebUI_EasyMode_I2I));
            OnComponentChanged();
            loadComponent(nameof(WR_SDWebUI_EasyMode_T2I));
            OnComponentChanged();
            isFirstInit = false;
        }


        private void loadComponent(string componentName)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }

            // A cached control is only switched in; its doInit runs again only if it differs from
            // the current one, through the property setter.
            if (components.ContainsKey(componentName))
            {
                CurrentComponent = components[componentName];
                CC_Container.Content = CurrentComponent;
            }
            else
            {
                // EndsWith lets any name that ends with the type name match. For a newly created
                // control, doInit can run twice here: once through the CurrentComponent setter and
                // once from the explicit call below.
                if (componentName.EndsWith(typeof(WR_SDWebUI_EasyMode_I2I).Name))
                {
                    var userControl = new WR_SDWebUI_EasyMode_I2I();
                    components[componentName] = userControl;
                    CurrentComponent = userControl;
                    C_WR_SDWebUI_EasyMode_I2I = userControl;
                    CC_Container.Content = CurrentComponent;
                }
                else if (componentName.EndsWith(typeof(WR_SDWebUI_EasyMode_T2I).Name))
                {
                    var userControl = new WR_SDWebUI_EasyMode_T2I();
                    components[componentName] = userControl;
                    C_WR_SDWebUI_EasyMode_T2I = userControl;
                    CurrentComponent = userControl;
                    CC_Container.Content = CurrentComponent;
                }
                OnComponentChanged();
            }
        }


        private void NavBtn_Checked(object sender, RoutedEventArgs e)
        {
            var btnsub_sender = (Button)sender;
            // The button's content text must end with "Text2Image" or "Image2Image" for a switch
            // to happen.
            setNavBtnChecked(btnsub_sender.Content.ToString());
        }

        public void setNavBtnChecked(string navTitle)
        {
            // Every tab border is first reset to the unselected look: 30 high and underlined, with
            // spacer borders at the edges. Only the chosen tab and its neighbours are then
            // restyled, so the previous selection never lingers.
            B_Tab_Left.Height = 30;
            B_Tab_Left.Margin = new Thickness(0, 10, 0, 0);
            B_Tab_Left.BorderThickness = new Thickness(0, 0, 0, 2);
            B_Tab_Left.CornerRadius = new CornerRadius(0, 0, 0, 0);
            B_Tab_Text2Image.Height = 30;
            B_Tab_Text2Image.VerticalAlignment = VerticalAlignment.Center;
            B_Tab_Text2Image.Margin = new Thickness(0, 0, 0, 0);
            B_Tab_Text2Image.BorderThickness = new Thickness(0, 0, 0, 2);
            B_Tab_Text2Image.CornerRadius = new CornerRadius(0, 0, 0, 0);
            R_Tab_Text2Image.Visibility = Visibility.Collapsed;
            B_Tab_Image2Image.Height = 30;
            B_Tab_Image2Image.VerticalAlignment = VerticalAlignment.Center;
            B_Tab_Image2Image.Margin = new Thickness(0, 0, 0, 0);
            B_Tab_Image2Image.BorderThickness = new Thickness(0, 0, 0, 2);
            B_Tab_Image2Image.CornerRadius = new CornerRadius(0, 0, 0, 0);
            R_Tab_Image2Image.Visibility = Visibility.Collapsed;
            B_Tab_Right.Height = 35;
            B_Tab_Right.Margin = new Thickness(0, 5, 0, 0);
            B_Tab_Right.BorderThickness = new Thickness(0, 0, 0, 2);
            B_Tab_Right.CornerRadius = new CornerRadius(0, 0, 0, 0);

            // Suffix matching accepts button captions, element names such as "B_Tab_Text2Image",
            // and the plain api_type string from saved config. Any other title leaves every tab
            // unselected and keeps the current api_type and control.
            if (navTitle.EndsWith("Text2Image"))
            {
                B_Tab_Left.Height = 35;
                B_Tab_Left.Margin = new Thickness(0, 5, 0, 0);
                B_Tab_Left.VerticalAlignment = VerticalAlignment.Top;
                B_Tab_Left.BorderThickness = new Thickness(0, 0, 2, 2);
                B_Tab_Left.CornerRadius = new CornerRadius(0, 0, 5, 0);
                // The selected tab shrinks to a 10-high top-bordered cap with rounded top corners.
                // Its neighbours get an inner rounded corner and a -2 left margin so their borders
                // overlap and form one continuous outline.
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
                api_type = "Text2Image";
                loadComponent(nameof(WR_SDWebUI_EasyMode_T2I));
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
                loadComponent(nameof(WR_SDWebUI_EasyMode_I2I));
            }


        }



        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            component_init_idx++;
            loadComponent(nameof(WR_SDWebUI_EasyMode_I2I));
            loadComponent(nameof(WR_SDWebUI_EasyMode_T2I));
            // Passes an element name; the Text2Image or Image2Image suffix is what selects the
            // tab.
            setNavBtnChecked(api_type.Equals("Text2Image") ? nameof(B_Tab_Text2Image) : nameof(B_Tab_Image2Image));
        }


        public void exportRenderConfig(string config_path)
        {
            // Reads only the active mode's settings and adds both prompt texts, the mode and the
            // generation model. windowRender is set only by doInit, so doInit must have run first.
            var config = getConfig(true);
            var negText = windowRender.TB_NegText.Text;
            var posText = ((TextBox)windowRender.TB_PosText).Text;
            config["negText"] = negText;
            config["posText"] = posText;
            config["api_type"] = getAPI_Type();
            config["gen_type"] = Config.get().GenModel;
            // Writes JSON despite the extension; a config_path of "out" produces "out.ini".
            System.IO.File.WriteAllText(config_path + ".ini", JsonSerializer.Serialize(config));
        }

        public static string buildLargeImgDesc(JSONParser parser)
        {
            var str = new StringBuilder();
            return str.ToString();
        }


        public bool update_params() // from config
        {
            // Returns false without touching the sub-controls when the main panel holds no saved
            // config; otherwise it uses its "easy" section.
            return wr_MainPanel.curConfigdata != null && wr_MainPanel.curConfigdata.Count > 0 && update_params(wr_MainPanel.curConfigdata["easy"]);
        }
        public bool update_params(Dictionary<string, Dictionary<string, string>> data) // from config
        {
            try
            {
                // Sections are applied in order with no rollback, so if Text2Image fails, the
                // image-to-image settings have already changed. A missing key or an uncreated
                // sub-control makes the method return false.
                C_WR_SDWebUI_EasyMode_I2I.update_params(data["Image2Image"]);
                C_WR_SDWebUI_EasyMode_T2I.update_params(data["Text2Image"]);
                var extra = data["extra"];
                if (extra.ContainsKey("api_type"))
                {
                    // Applied last so the saved mode also becomes the visible tab and the current
                    // api_type.
                    setNavBtnChecked(extra["api_type"]);
                }
                return true;
            }
            catch (Exception) { }
            return false;
        }
        public Dictionary<string, string> getConfig(bool includeExtra = false)
        {
            // Only the active mode is returned; the null branch is not reached while api_type
            // holds one of its two values.
            if (api_type.Equals("Image2Image"))
            {
                return C_WR_SDWebUI_EasyMode_I2I.getConfig(includeExtra);
            }
            else if (api_type.Equals("Text2Image"))
            {
                return C_WR_SDWebUI_EasyMode_T2I.getConfig(includeExtra);
            }
            return null;
        }
        public bool handleSaveEvent()
        {
            return false;
        }

        public Dictionary<string, Dictionary<string, string>> getConfigSave(bool includeExtra = false)
        {
            // Uses the same two keys update_params reads back. The "extra" section it also reads
            // is not produced here.
            return new Dictionary<string, Dictionary<string, string>>{
                {"Text2Image", C_WR_SDWebUI_EasyMode_T2I.getConfig(includeExtra)},
                {"Image2Image", C_WR_SDWebUI_EasyMode_I2I.getConfig(includeExtra)},
            };
        }

        public String getAPI_Type()
        {
            return api_type;
        }

    }
}
