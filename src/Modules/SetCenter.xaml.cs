/*
 * Hosts the settings page. It shows each stored preference in its control and writes every user
 * change back through the shared Config store, usually by setting a field and calling Config.save
 * at once. doInit wires the page to the main window, and the controls are filled only while
 * isFirstInit is set. Handlers for the language combo box and layout radio buttons are gated by
 * isLoaded. The Loaded and Unloaded events add and remove the subscription that reports
 * update-check results.
 */
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Utils;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// SetCenter.xaml 的交互逻辑
    /// </summary>
    public partial class SetCenter : UserControl
    {
        /// <summary>
        /// Holds its own copy from Config.load, created once in updateConfigCtrl. The folder
        /// pickers edit this copy and push it back with Config.update before saving.
        /// </summary>
        DataItems.ConfigData configData;
        MainWindow mainWindow;
        /// <summary>
        /// When this is false, doInit returns right after showing the notification panel, so the
        /// controls are not filled again.
        /// </summary>
        bool isFirstInit = true;
        /// <summary>
        /// Created on first use and then reused, so each doInit shows the same panel instance
        /// again.
        /// </summary>
        EN_NotificationPanel notificationPanel;
        Server.ServerAPI serverAPI = new Server.ServerAPI();
        /// <summary>
        /// Set in UserControl_Loaded. Until then, language and layout selections only update the
        /// controls, with no language switch, save or broadcast.
        /// </summary>
        bool isLoaded = false;

        public SetCenter()
        {
            InitializeComponent();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Saves "Dark" first and then passes the stored value to UpdateTheme, so the applied theme
        /// always matches the persisted one.
        /// </summary>
        private void TOB_ThemeSwitch_Checked(object sender, RoutedEventArgs e)
        {
            Config.get().Theme = "Dark";
            Config.save();
            SysUtils.UpdateTheme(Config.get().Theme);
        }

        /// <summary>
        /// The panel goes into the main window's side content and is re-initialised each time it is
        /// shown, not only when created.
        /// </summary>
        public void ShowNotificationPanel(MainWindow mw)
        {
            if (notificationPanel == null)
                notificationPanel = new EN_NotificationPanel();

            mw.SetColWindowContent(notificationPanel);
            notificationPanel.Init();
            mw.showExpendIcon(true);
        }

        /// <summary>
        /// Stores the main window first, because the sidebar, update-check and contact handlers
        /// read it later.
        /// </summary>
        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;

            ShowNotificationPanel(mainWindow);

            if (!isFirstInit)
                return;

            updateConfigCtrl();

            this.TBL_AppVersion.Text = SysUtils.getAppVersion();
            this.TBL_UserName.Text = Config.get().UserBaseInfo.NickName;

            updateQrcode();
        }

        /// <summary>
        /// Downloads the image into the cache folder under the app's base directory. On success the
        /// image is built from the response's raw bytes and the caption is set. On an error
        /// response the image and caption keep whatever they held before.
        /// </summary>
        void updateQrcode()
        {
            string savePath = AppDomain.CurrentDomain.BaseDirectory + @"cache\aitoolbox-wechatgroup.png";

            serverAPI.download("https://static.example/WechatQRcode/aitoolbox-wechatgroup.png", savePath, (resp) =>
            {
                if (!resp.IsError())
                {
                    Img_WechatGroup.Source = ImageUtils.getImageSource(resp.RawData);
                    TBL_WechatGroupDesc.Text = LanguageManager.GetString("SetCenter_WechatGroupDesc");
                }
            });
        }
        private void TOB_ThemeSwitch_Unchecked(object sender, RoutedEventArgs e)
        {
            Config.get().Theme = "Light";
            Config.save();
            SysUtils.UpdateTheme(Config.get().Theme);
        }

        /// <summary>
        /// Each checkbox handler of this kind sets one boolean on the shared config and saves it at
        /// once, with no other side effect.
        /// </summary>
        private void CB_IsAutoUpdate_Checked(object sender, RoutedEventArgs e)
        {
            Config.get().IsAutoUpdate = true;
            Config.save();
        }

        private void CB_IsAutoUpdate_Unchecked(object sender, RoutedEventArgs e)
        {
            Config.get().IsAutoUpdate = false;
            Config.save();
        }

        private void CB_IsTopedAnother_Checked(object sender, RoutedEventArgs e)
        {
            Config.get().IsTopedAnother = true;
            Config.save();
        }

        private void CB_IsTopedAnother_Unchecked(object sender, RoutedEventArgs e)
        {
            Config.get().IsTopedAnother = false;
            Config.save();
        }
        private void CB_IsKeepCapWindow_Checked(object sender, RoutedEventArgs e)
        {
            Config.get().IsKeepCapWindow = true;
            Config.save();
        }

        private void CB_IsKeepCapWindow_Unchecked(object sender, RoutedEventArgs e)
        {
            Config.get().IsKeepCapWindow = false;
            Config.save();
        }

        /// <summary>
        /// Unlike the other checkboxes, this one also re-applies the layout at once through
        /// ApplyIntegratedSidebarModeSetting.
        /// </summary>
        private void CB_UseIntegratedSidebar_Checked(object sender, RoutedEventArgs e)
        {
            Config.get().UseIntegratedSidebar = true;
            Config.save();
            ApplyIntegratedSidebarModeSetting();
        }

        private void CB_UseIntegratedSidebar_Unchecked(object sender, RoutedEventArgs e)
        {
            Config.get().UseIntegratedSidebar = false;
            Config.save();
            ApplyIntegratedSidebarModeSetting();
        }

        /// <summary>
        /// Does nothing unless the page has loaded, a main window is set, and that window's current
        /// module is a WindowRender. In that case the parameter panel is reopened in its current
        /// open state, so the new sidebar setting takes effect.
        /// </summary>
        private void ApplyIntegratedSidebarModeSetting()
        {
            if (!isLoaded || mainWindow == null || !(mainWindow.CurrentModule is WindowRender))
                return;

            mainWindow.openParamPanel(mainWindow.isParamPanelOpen, false);
        }

        /// <summary>
        /// The path boxes and switches read configData, but the language is read from Config.get()
        /// in InitLanguageComboBox.
        /// </summary>
        void updateConfigCtrl()
        {
            if (configData == null)
                configData = Config.load();

            this.TB_CropImgPath.Text = configData.CropImgPath;
            this.TB_RenderImgPath.Text = configData.RenderImgPath;
            this.TB_SaveImgPath.Text = configData.SaveImgPath;
            this.TB_SaveCustomPath.Text = configData.CustomConfigPath;

            // Only the exact string "Dark" turns the switch on. Any other theme value shows the
            // switch as off.
            this.TOB_ThemeSwitch.IsChecked = configData.Theme.Equals("Dark");
            this.CB_IsKeepCapWindow.IsChecked = configData.IsKeepCapWindow;
            this.CB_UseIntegratedSidebar.IsChecked = configData.UseIntegratedSidebar;
            this.CB_IsTopedAnother.IsChecked = configData.IsTopedAnother;
            this.CB_IsAutoUpdate.IsChecked = configData.IsAutoUpdate;

            // 材质库列表密度
            switch (configData.MatLibLayout)
            {
                case 2: this.RB_MatLibLayout_2.IsChecked = true; break;
                case 3: this.RB_MatLibLayout_3.IsChecked = true; break;
                case 4: this.RB_MatLibLayout_4.IsChecked = true; break;
            }
            //界面语言
            InitLanguageComboBox();
        }

        /// <summary>
        /// Matches each item's Tag text against the stored language code. If no item matches, the
        /// current selection is left unchanged.
        /// </summary>
        private void InitLanguageComboBox()
        {
            string currentLang = Config.get().Language;
            foreach (ComboBoxItem item in CB_Language.Items)
            {
                if (item.Tag.ToString() == currentLang)
                {
                    CB_Language.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// The new language code comes from the selected item's Tag, the same key that
        /// InitLanguageComboBox matches on.
        /// </summary>
        private void CB_Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!isLoaded) { return; }
            if (CB_Language.SelectedItem is ComboBoxItem item)
            {
                LanguageManager.SwitchLanguage(item.Tag.ToString());
            }
        }

        /// <summary>
        /// Finds which path the button edits by removing "Btn_Select" from its name. For example,
        /// "Btn_SelectSaveImgPath" gives "SaveImgPath". Cancelling the dialog changes nothing.
        /// </summary>
        private void Btn_SelectPath_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Button btn = (Button)sender;
            string btn_name = btn.Name;
            btn_name = btn_name.Replace("Btn_Select", "");

            FileUtils.OpenFolderSelect("请选择路径", (IsOK, selectedPath) =>
            {
                if (IsOK)
                {
                    if (btn_name.Equals("CropImgPath"))
                    {
                        TB_CropImgPath.Text = selectedPath;
                        configData.CropImgPath = selectedPath;
                    }
                    else if (btn_name.Equals("RenderImgPath"))
                    {
                        TB_RenderImgPath.Text = selectedPath;
                        configData.RenderImgPath = selectedPath;
                    }
                    else if (btn_name.Equals("SaveImgPath"))
                    {
                        TB_SaveImgPath.Text = selectedPath;
                        configData.SaveImgPath = selectedPath;
                    }
                    else if (btn_name.Equals("CustomPath"))
                    {
                        TB_SaveCustomPath.Text = selectedPath;
                        configData.CustomConfigPath = selectedPath;
                    }

                    // Runs for any confirmed choice, even when the button name matches none of the
                    // four keys. In that case it saves configData unchanged.
                    Config.update(configData);
                    Config.save();
                }
            });
        }

        /// <summary>
        /// Uses the same naming scheme with the "Btn_Open" prefix. For example,
        /// "Btn_OpenCropImgPath" opens the folder shown in TB_CropImgPath. An unrecognised name
        /// passes an empty path.
        /// </summary>
        private void Btn_OpenPath_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var btn = (Button)sender;

            string btn_name = btn.Name;
            btn_name = btn_name.Replace("Btn_Open", "");

            string path = "";
            if (btn_name.Equals("CropImgPath"))
            {
                path = TB_CropImgPath.Text;
            }
            else if (btn_name.Equals("RenderImgPath"))
            {
                path = TB_RenderImgPath.Text;
            }
            else if (btn_name.Equals("SaveImgPath"))
            {
                path = TB_SaveImgPath.Text;
            }
            else if (btn_name.Equals("CustomPath"))
            {
                path = TB_SaveCustomPath.Text;
            }

            FileUtils.OpenFolder(path, true);
        }

        /// <summary>
        /// true shows the "checking" text with brush SCB_4. false restores the check-update text
        /// with brush SCB_3.
        /// </summary>
        void update_R_CheckUpdate(Boolean isUpdating)
        {
            this.R_CheckUpdate.Text = isUpdating ? LanguageManager.GetString("Settings_Checking") : LanguageManager.GetString("Settings_CheckUpdate");
            this.R_CheckUpdate.Foreground = ThemeUtils.getSolidColorBrush(isUpdating ? "SCB_4" : "SCB_3");
        }

        /// <summary>
        /// The label stays in the checking state until an UpdateAppVersion broadcast reaches
        /// MsgBroadcaster_MsgReceived.
        /// </summary>
        private void R_CheckUpdate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            update_R_CheckUpdate(true);

            this.mainWindow.chk_update(true, false);
        }

        /// <summary>
        /// Both the readme link and the contact link open a new ContactWindow owned by the main
        /// window each time they are clicked.
        /// </summary>
        private void R_Readme_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var wnd = new Windows.ContactWindow(this.mainWindow);
            wnd.Show();
        }

        private void R_Contact_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var wnd = new Windows.ContactWindow(this.mainWindow);
            wnd.Show();
        }

        /// <summary>
        /// Each Loaded adds one subscription and each Unloaded removes one. This pairing keeps
        /// repeated loads from running the handler more than once per message.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            isLoaded = true;
            Extends.MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        /// <summary>
        /// Ignores every action except UpdateAppVersion. The UI work is marshalled to the main
        /// thread.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object sender, Extends.MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action.Equals(Extends.MsgBroadcastAction.UpdateAppVersion))
            {
                SysUtils.RunOnMain(() =>
                {
                    string result = e.Data.StringData;
                    // A success box appears only when the result is "newest". An empty or other
                    // result just resets the label.
                    if (result.Length > 0)
                    {
                        if (result.Equals("newest"))
                            MessageBoxUtils.Success(LanguageManager.GetString("Settings_LatestVersion"));
                    }
                    update_R_CheckUpdate(false);
                });
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            Extends.MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
        }

        /// <summary>
        /// Opens the page path in a browser window sized with the numbers 450 and 800. The privacy
        /// link below does the same.
        /// </summary>
        private void Run_ShowUserAgreement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SysUtils.OpenBrowserWindow("/agree.html", 450, 800);
        }

        private void Run_ShowPriAgreement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            SysUtils.OpenBrowserWindow("/policy.html", 450, 800);
        }

        /// <summary>
        /// Only the newly checked button raises this event, so each layout change saves and
        /// broadcasts once.
        /// </summary>
        private void RB_MatLibLayout_Checked(object sender, RoutedEventArgs e)
        {
            if (!isLoaded) { return; }
            // 从控件名解析列数：RB_MatLibLayout_2 -> 2
            var rb = (RadioButton)sender;
            var parts = rb.Name.Split('_');
            // Splitting "RB_MatLibLayout_4" on '_' gives "RB", "MatLibLayout" and "4", so parts[2]
            // parses to 4 columns.
            int cols = int.Parse(parts[2]);
            Config.get().MatLibLayout = cols;
            Config.save();
            Extends.MsgBroadcaster.UpdateMatLibLayout(cols);
        }
    }
}
