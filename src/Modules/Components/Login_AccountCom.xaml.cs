/*
 * Sign-in panel for an account and password, hosted by Login and paired with Login_Account. doInit
 * refreshes the form and saves "account_com" as the last login mode. Btn_LoginCom validates the
 * input and calls ServerAPI.login. On success it stores the returned profile and token in Config,
 * then switches to the main window one second later. Its links lead back to the Login_Account
 * panel or to password reset, and the auto-login checkbox writes straight to the saved config.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using HandyControl.Controls;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Login_AccountCom.xaml 的交互逻辑
    /// </summary>
    public partial class Login_AccountCom : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        Login login;
        /// <summary>
        /// Limits storing the Login host to the first doInit; later calls only reload the form
        /// fields.
        /// </summary>
        bool isFirstInit = true;
        ServerAPI serverAPI = new ServerAPI();

        public Login_AccountCom()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public void doInit(Login login)
        {
            update_data();

            // The form refresh above happens on every call, so reopening the panel always shows
            // the saved account with an empty password.
            if (!isFirstInit) return;

            this.login = login;
            isFirstInit = false;
        }

        private void update_data()
        {
            UserBaseInfo user = Config.get().UserBaseInfo;

            Config.get().LastLogin = "account_com";
            Config.save();

            TB_Account.Text = user.Account;
            PB_Password.Password = "";
        }

        

        /// <summary>
        /// Drives Btn_LoginCom: 0 enables it with the normal label, while 1 and 2 disable it with
        /// the in-progress or success label. Any other number changes nothing.
        /// </summary>
        private void updateBtn_Login(int status)
        {
            if (status == 0)
            {
                Btn_LoginCom.Content = LanguageManager.GetString("Login_Button");
                Btn_LoginCom.IsEnabled = true;
            }
            else if (status == 1)
            {
                Btn_LoginCom.Content = LanguageManager.GetString("Login_LoggingIn");
                Btn_LoginCom.IsEnabled = false;
            }
            else if (status == 2)
            {
                Btn_LoginCom.Content = LanguageManager.GetString("Login_Success");
                Btn_LoginCom.IsEnabled = false;
            }
        }

        private void Btn_LoginCom_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string account = TB_Account.Text;
            string password = PB_Password.Password;
            // Empty input is rejected first. A value that ComUtils accepts as neither a mobile
            // number nor an e-mail address, such as "user", shows the account error.
            if (account.Length == 0 || (!ComUtils.isMobile(account) && !ComUtils.isEMail(account)))
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("Login_AccountError"), this);
                return;
            }

            if (password.Length == 0)
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("Login_PasswordRequired"), this);
                return;
            }

            // Disables the button before the request, and it stays disabled until the callback
            // resets it or login succeeds, so repeated clicks send no extra logins.
            updateBtn_Login(1);

            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary["password"] = password;
            dictionary["account"] = account;
            serverAPI.login(dictionary, (resp) =>
            {
                // A failed response puts the button back in state 0 and shows the server's msg
                // string as is, without changing Config.
                if (resp.IsError(resp2 => resp2.GetInt("code") == 0))
                {
                    updateBtn_Login(0);
                    MessageBoxUtils.UCError(resp.GetString("msg"), this);
                    return;
                }

                ConfigData config = Config.get();
                config.UserBaseInfo.Avatar = resp.GetString("msg.avatar");
                config.UserBaseInfo.NickName = resp.GetString("msg.nickname");
                config.UserBaseInfo.Token = resp.GetString("msg.token");
                // All fields are set on the same ConfigData instance first, so the one Config.save
                // below persists the whole profile together.
                config.UserBaseInfo.setLevelScore(resp.GetInt("msg.score"), resp.GetInt("msg.score"));
                config.UserBaseInfo.Account = account;
                config.UserBaseInfo.SetPasswordEncrypted(""); //不能保存密码，只保存token过去

                Config.save();

                updateBtn_Login(2);
                //delay 1000 update ui to main window
                SysUtils.delayRun(1000, () =>
                {
                    // Reached only after a successful login and the one-second pause, and uses the
                    // host stored by the first doInit.
                    login.mainStartWindow.gotoMainWindow();
                });
            });
        }

        private void CB_IsAutoLogin_Checked(object sender, RoutedEventArgs e)
        {
            Config.get().IsAutoLogin = true;
            Config.save();
        }

        private void CB_IsAutoLogin_Unchecked(object sender, RoutedEventArgs e)
        {
            Config.get().IsAutoLogin = false;
            Config.save();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Each load re-enables the button and syncs the checkbox with the saved IsAutoLogin.
            // Setting IsChecked can raise Checked or Unchecked, which saves the same value back.
            Btn_LoginCom.IsEnabled = true;
            CB_IsAutoLogin.IsChecked = Config.get().IsAutoLogin;
        }

        private void TBL_LoginPerson_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            login.gotoLoginAccount();
        }

        private void TBL_ForgotPassword_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            login.gotoLoginResetPwd();
        }
    }
}
