/*
 * Hosts a login screen that swaps between several sub-views inside CC_Container, creating each
 * view on first request, caching it by its type name and reusing it afterwards. Setting
 * CurrentComponent raises PropertyChanged and then calls the new view's doInit with this control,
 * but only once this control's own doInit has run. doInit must come first: it picks the starting
 * view from the saved LastLogin setting, stores the main window that the forwarding methods use,
 * and then initialises the view it loaded. The goto methods switch views through loadComponent.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using AIDesktopTools.Modules.Components;
using System.ComponentModel;
using AIDesktopTools.Windows;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// Login.xaml 的交互逻辑
    /// </summary>
    public partial class Login : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by doInit and null until then, so gotoBootSDWebUI, gotoMainWindow and checkLogin
        /// need doInit to have run.
        /// </summary>
        public MainStartWindow mainStartWindow; // 引用主窗口
        /// <summary>
        /// Lets only the first doInit call load a view and store the main window; later calls only
        /// rerun chkLastLogin.
        /// </summary>
        private bool isFirstInit = true; // 判断是否首次初始化
        /// <summary>
        /// Type name of the view last requested; the first doInit reads it to choose the starting
        /// view, e.g. "Login_AccountCom" after chkLastLogin sees "account_com".
        /// </summary>
        private String curComponent = "Login_Account";

        // 组件引用属性
        public Login_QrCode C_Login_QrCode { get; set; }
        public Login_Account C_Login_Account { get; set; }
        public Login_AccountCom C_Login_AccountCom { get; set; }
        public Login_Register C_Login_Register { get; set; }
        public Login_ResetPwd C_Login_ResetPwd { get; set; }

        /// <summary>
        /// Cache of created views keyed by type name, so returning to a view reuses the same
        /// instance and whatever state it holds.
        /// </summary>
        private Dictionary<String, UserControl> components = new Dictionary<String, UserControl>(); // 组件字典

        // 当前显示的组件属性，通知UI更新
        public event PropertyChangedEventHandler PropertyChanged;
        private UserControl currentComponent;
        /// <summary>
        /// Stays 0 until the first doInit. While it is 0, OnComponentChanged does nothing, so the
        /// view loaded during that first doInit is not initialised before mainStartWindow is set.
        /// </summary>
        private int component_init_idx;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public UserControl CurrentComponent
        {
            get { return currentComponent; }
            set
            {
                // Only a real change raises the notification and reruns doInit; selecting the view
                // that is already shown does neither.
                if (currentComponent != value)
                {
                    currentComponent = value;
                    OnPropertyChanged(nameof(CurrentComponent));
                    OnComponentChanged();
                }
            }
        }

        /// <summary>
        /// Calls doInit(this) on whichever of the five view types is current; a current value of
        /// any other type is left alone.
        /// </summary>
        private void OnComponentChanged()
        {
            if (component_init_idx == 0) { return; }
            if (CurrentComponent is Login_QrCode)
                ((Login_QrCode)CurrentComponent).doInit(this);
            else if (CurrentComponent is Login_Account)
                ((Login_Account)CurrentComponent).doInit(this);
            else if (CurrentComponent is Login_AccountCom)
                ((Login_AccountCom)CurrentComponent).doInit(this);
            else if (CurrentComponent is Login_Register)
                ((Login_Register)CurrentComponent).doInit(this);
            else if (CurrentComponent is Login_ResetPwd)
                ((Login_ResetPwd)CurrentComponent).doInit(this);
        }

        /// <summary>
        /// Shows the named view: a cached one is reused, otherwise a known type name creates the
        /// view, caches it and stores it in its matching property. An unknown name still updates
        /// curComponent but shows nothing new; null or empty is ignored.
        /// </summary>
        private void loadComponent(String componentName)
        {
            if (string.IsNullOrEmpty(componentName)) { return; }
            curComponent = componentName;
            if (components.ContainsKey(componentName))
            {
                this.CurrentComponent = components[componentName];
                // Content is assigned after CurrentComponent, so the view's doInit has already run
                // by the time it is placed in the container.
                this.CC_Container.Content = this.CurrentComponent;
            }
            else
            {
                if (componentName.Equals(typeof(Login_QrCode).Name))
                {
                    Login_QrCode component = new Login_QrCode();
                    components[componentName] = component;
                    C_Login_QrCode = component; // 保存引用
                    this.CurrentComponent = component;
                    this.CC_Container.Content = this.CurrentComponent;
                }
                else if (componentName.Equals(typeof(Login_Account).Name))
                {
                    Login_Account component = new Login_Account();
                    components[componentName] = component;
                    C_Login_Account = component; // 保存引用
                    this.CurrentComponent = component;
                    this.CC_Container.Content = this.CurrentComponent;
                }
                else if (componentName.Equals(typeof(Login_AccountCom).Name))
                {
                    Login_AccountCom component = new Login_AccountCom();
                    components[componentName] = component;
                    C_Login_AccountCom = component; // 保存引用
                    this.CurrentComponent = component;
                    this.CC_Container.Content = this.CurrentComponent;
                }
                else if (componentName.Equals(typeof(Login_Register).Name))
                {
                    Login_Register component = new Login_Register();
                    components[componentName] = component;
                    C_Login_Register = component; // 保存引用
                    this.CurrentComponent = component;
                    this.CC_Container.Content = this.CurrentComponent;
                }
                else if (componentName.Equals(typeof(Login_ResetPwd).Name))
                {
                    Login_ResetPwd component = new Login_ResetPwd();
                    components[componentName] = component;
                    C_Login_ResetPwd = component; // 保存引用
                    this.CurrentComponent = component;
                    this.CC_Container.Content = this.CurrentComponent;
                }
            }
        }

        public Login()
        {
            InitializeComponent();

            // 设置DataContext为当前实例
            this.DataContext = this;
            
            // 根据当前语言设置联系我们的显示状态
            if (LanguageManager.CurrentLanguage == "en-US")
            {
                this.SP_ContactUs.Visibility = Visibility.Collapsed;
            }
        }

        public void doInit(MainStartWindow mainStartWindow)
        {
            // 在doInit方法中检查当前是否有用户登录过
            chkLastLogin();

            // chkLastLogin runs on every call, but only the first call goes on to load a view.
            if (!isFirstInit) { return; }
            // Only the QR, account and AccountCom names load a first view here; any other value of
            // curComponent loads none.
            if (curComponent.Equals("Login_QrCode"))
                loadComponent(typeof(Login_QrCode).Name);
            else if (curComponent.Equals("Login_Account"))
                loadComponent(typeof(Login_Account).Name);
            else if (curComponent.Equals("Login_AccountCom"))
              loadComponent(typeof(Login_AccountCom).Name);
            // Storing the window after loadComponent still works because component_init_idx is 0
            // at that point, so no view's doInit has run yet.
            this.mainStartWindow = mainStartWindow;
            isFirstInit = false;

            // 确保初始加载时也执行doInit
            component_init_idx++;
            // The first view was set while component_init_idx was 0, so its doInit is run here,
            // now that mainStartWindow is available.
            OnComponentChanged();
        }
        private void chkLastLogin()
        {
            // Maps the saved LastLogin value to a starting view: empty, "account" or "wechat" give
            // Login_Account, "account_com" gives Login_AccountCom, and any other value leaves
            // curComponent as it was.
            DataItems.ConfigData config = Config.get();
            String lastLogin = config.LastLogin;
            if (string.IsNullOrEmpty(lastLogin) || lastLogin.Equals("account") || lastLogin.Equals("wechat"))
            {
                this.curComponent = "Login_Account";
                return;
            }
            if (lastLogin.Equals("account_com"))
            {
                this.curComponent = "Login_AccountCom";
                return;
            }

        }

        /// <summary>
        /// These three methods only forward to the main window stored by doInit.
        /// </summary>
        public void gotoBootSDWebUI()
        {
            mainStartWindow.loadModule("BootSDWebUI");
        }

        public void gotoMainWindow()
        {
            mainStartWindow.gotoMainWindow();
        }

        public void checkLogin()
        {
            mainStartWindow.checkLogin();
        }

        /// <summary>
        /// Each goto method shows one view through loadComponent, creating it on first use and
        /// reusing it afterwards.
        /// </summary>
        public void gotoLoginQrCode()
        {
            loadComponent(typeof(Login_QrCode).Name);
        }
        public void gotoLoginAccount()
        {
            loadComponent(typeof(Login_Account).Name);
        }
  
        public void gotoLoginAccountCom()
        {
            loadComponent(typeof(Login_AccountCom).Name);
        }

        public void gotoLoginRegister()
        {
            loadComponent(typeof(Login_Register).Name);
        }

        public void gotoLoginResetPwd() {
            loadComponent(typeof(Login_ResetPwd).Name);
        }

        private void Img_Mail_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            String mail = Config.get().ContactEmail;
            // A missing or empty ContactEmail only shows an error and stops here.
            if (mail ==null || mail.Length == 0 )
            {
                MessageBoxUtils.Error("系统未就绪，请重启软件再试");
                return;
            }
            // With an address present, it is copied to the clipboard, success is reported, and the
            // mail client opens with a preset subject.
            SysUtils.SetTextToClipboard(mail);
            MessageBoxUtils.Success("联系邮箱已复制剪贴板");
            SysUtils.OpenEmailClient(mail, "AI桌面工具箱问题反馈");    
        }
        /// <summary>
        /// Both links open a relative page in a browser window through SysUtils, passing the same
        /// size arguments.
        /// </summary>
        private void TBL_Agreement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { SysUtils.OpenBrowserWindow("/agree.html",450,800); }

        private void TBL_PrivatePolicy_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { SysUtils.OpenBrowserWindow("/policy.html",450,800); }
    }
}
