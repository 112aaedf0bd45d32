/*
 * Start window that either shows a login module or moves straight on to MainWindow, and exposes
 * theme and language toggle state to XAML bindings through INotifyPropertyChanged. On load it
 * reads the config, fits the window to the device, applies the saved theme and calls checkLogin.
 * checkLogin loads the Login module when there is no token or auto-login is off; otherwise it
 * opens MainWindow and closes this window. Modules are created once, cached by type name and shown
 * by assigning CurrentModule, which raises change notification and runs per-module init. Closing
 * disposes the BootSDWebUI module if one was loaded, calls WindowManager.DestoryAll and passes the
 * Escape-only exit flag to CefSharpUtils.Exit.
 */
using AIDesktopTools.Modules;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// MainStartWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainStartWindow : Window, INotifyPropertyChanged
    {
        public static double curLeft,curTop,curWidth,curHeight;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The computed binding properties (LanguageButtonText, ThemeButtonText and the two icon
        /// visibilities) have no setters, so bindings refresh only when a handler calls this with
        /// their names.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 语言按钮文本
        public string LanguageButtonText => LanguageManager.CurrentLanguage == "en-US" ? "中" : "EN";

        // 主题按钮文本
        public string ThemeButtonText => Config.get().Theme.Equals("Dark") ? "D" : "L";

        // 太阳图标显示
        public Visibility SunIconVisibility => Config.get().Theme.Equals("Light") ? Visibility.Visible : Visibility.Collapsed;

        // 月亮图标显示
        public Visibility MoonIconVisibility => Config.get().Theme.Equals("Dark") ? Visibility.Visible : Visibility.Collapsed;

        private Login M_Login { set; get; }
        private BootSDWebUI M_BootSDWebUI { set; get; }
        /// <summary>
        /// Cache keyed by type name: each module is constructed on first request and the same
        /// instance is reused afterwards.
        /// </summary>
        private Dictionary<string, UserControl> modules = new Dictionary<string, UserControl>();

        private UserControl currentModule;
        /// <summary>
        /// The setter notifies and runs OnModuleChanged only when the reference actually changes;
        /// assigning the current module again does nothing.
        /// </summary>
        public UserControl CurrentModule
        {
            get => currentModule;
            set
            {
                if (currentModule != value)
                {
                    currentModule = value;
                    OnPropertyChanged(nameof(CurrentModule));
                    OnModuleChanged();
                }
            }
        }

        /// <summary>
        /// Set when a left-button press starts a drag on the top bar, so the matching mouse-up
        /// saves the window position only after such a drag.
        /// </summary>
        private bool tophead_area = false;
        private bool isExitApp;
        public MainStartWindow()
        {
            InitializeComponent();
            // Binding to itself lets the XAML resolve the button-text and icon-visibility
            // properties declared here.
            this.DataContext = this;
        }
        /// <summary>
        /// 顶部栏MouseDown事件 - 窗口移动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void topheadWindowMove(object sender, MouseButtonEventArgs e)
        {
            //判断按下的按键是不是鼠标左键
            if (e.ChangedButton == MouseButton.Left)
            {
                tophead_area = true;
                //调用DragMove方法
                try
                {
                    // DragMove throws when the left button is no longer pressed; that exception is
                    // swallowed so a quick click does not crash the window.
                    DragMove();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// 顶部栏MouseUp事件 - 结束窗口移动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void topheadWindowStopMove(object sender, MouseButtonEventArgs e)
        {
            //判断按下的按键是不是鼠标左键
            if (e.ChangedButton == MouseButton.Left && tophead_area)
            {
                tophead_area = false;
                Config.initWinParam(this);
            }
        }

        /// <summary>
        /// Stays 0 until Window_Loaded increments it, so any module assigned before loading
        /// finishes gets no init; after that Login receives doInit with this window.
        /// </summary>
        private int module_init_idx = 0;
        private void OnModuleChanged()
        {
            if (module_init_idx == 0)
                return;
            // Only Login has an init step here; BootSDWebUI is shown without one.
            if (CurrentModule is Login)
            {
                ((Login)CurrentModule).doInit(this);
            }
        }
        /// <summary>
        /// 窗口加载完成 - 加载配置并检查登录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The config must be loaded first, because the window parameters, theme and login
            // check below all read from it.
            Config.load(this);
            Config.initWinParam(this);
            SysUtils.doFitCurrentDevice(this, ()=> {
                ElementController.SetMarginByPercentage(Img_Logo, this, 0, 0.1, 0, 0);
            });

            // Incremented before checkLogin so the Login module loaded there gets its doInit call.
            module_init_idx++;

            SysUtils.UpdateTheme(Config.get().Theme);
            checkLogin();
        }

        public void gotoMainWindow()
        {
            // Returns without opening anything when no token is stored.
            if (Config.get().UserBaseInfo.Token.Length == 0)
                return;
            MainWindow mainWindow = new MainWindow();
            mainWindow.Show();
            // Closing raises Window_Closing, which runs the cleanup with isExitApp still false.
            this.Close();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Config.initWinParam(this);
        }


        /// <summary>
        /// 关闭按钮点击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Img_Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Closes only after the user confirms; unlike Escape, this path leaves isExitApp
            // false.
            MessageBoxUtils.Ask(LanguageManager.GetString("Common_ConfirmExit"), LanguageManager.GetString("Common_Tip"), (IsOK) =>
            {
                if (IsOK)
                {
                    this.Close();
                }
            });
        }
        /// <summary>
        /// 语言切换按钮点击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_LanguageSwitch_Click(object sender, MouseButtonEventArgs e)
        {
            // Any current language other than "en-US" switches to "en-US"; "en-US" switches to
            // "zh-CN". The choice is saved to the config right away.
            string new_language = LanguageManager.CurrentLanguage == "en-US" ? "zh-CN" : "en-US";
            LanguageManager.SwitchLanguage(new_language);
            Config.get().Language = new_language;
            Config.save();
            OnPropertyChanged(nameof(LanguageButtonText));
        }
        
        /// <summary>
        /// 主题切换按钮点击事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_ThemeSwitch_Click(object sender, MouseButtonEventArgs e)
        {
            // Any theme other than "Dark" becomes "Dark". With a stored value that is neither
            // "Dark" nor "Light", both icons are collapsed and the button shows "L".
            string new_theme = Config.get().Theme.Equals("Dark") ? "Light" : "Dark";
            Config.get().Theme = new_theme;
            Config.save();
            // 更新主题样式
            SysUtils.UpdateTheme(new_theme);

            // 通知属性变更
            OnPropertyChanged(nameof(ThemeButtonText));
            // Both icon visibilities depend on the theme, so each needs its own notification.
            OnPropertyChanged(nameof(SunIconVisibility));
            OnPropertyChanged(nameof(MoonIconVisibility));
        }
        

        public void checkLogin()
        {
            // Login is shown when the token is empty or auto-login is off; only a stored token
            // together with auto-login goes directly to the main window.
            if (Config.get().UserBaseInfo.Token.Length == 0 || !Config.get().IsAutoLogin)
            {
                MainWindow.init_base_info(null);
                loadModule(typeof(Login).Name);
            }
            else
            {
                gotoMainWindow();
            }
        }

        /// <summary>
        /// 传入模块class名 跳转功能界面
        /// </summary>
        /// <param name="moduleName"></param>
        public void loadModule(String moduleName)
        {
            // Null or empty names are ignored and leave the current module unchanged.
            if(String.IsNullOrEmpty(moduleName))
            {
                return;
            }
            // 检查是否存在
            if (modules.ContainsKey(moduleName))
            {
                CurrentModule = modules[moduleName];
                // This runs OnModuleChanged even when the cached module is already current, a case
                // in which the setter skips it.
                OnModuleChanged();
                return;
            }
            else
            {
                // A name other than Login or BootSDWebUI creates nothing and leaves CurrentModule
                // unchanged, but still reaches the OnModuleChanged call below.
                if(moduleName.Equals(typeof(Login).Name))
                {
                    Login login = new Login();
                    modules[moduleName] = login;
                    CurrentModule = login;
                    M_Login = login;
                }
                else if (moduleName.Equals(typeof(BootSDWebUI).Name))
                {
                    BootSDWebUI bootSDWebUI = new BootSDWebUI();
                    modules[moduleName] = bootSDWebUI;
                    CurrentModule = bootSDWebUI;
                    M_BootSDWebUI = bootSDWebUI;
                }
            }
            // 最后执行初始化
            OnModuleChanged();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                MessageBoxUtils.Ask(LanguageManager.GetString("Common_ConfirmExit"), LanguageManager.GetString("Common_Tip"), (IsOK) =>
                {
                    if (IsOK)
                    {
                        // This is the only place isExitApp becomes true, so only an
                        // Escape-confirmed close passes true to CefSharpUtils.Exit.
                        isExitApp = true;
                        this.Close();
                    }
                });
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Null unless the BootSDWebUI module was loaded at some point.
            M_BootSDWebUI?.Dispose();
            WindowManager.DestoryAll();
            CefSharpUtils.Exit(isExitApp);
        }
    }
}
