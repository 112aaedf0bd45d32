/*
 * Sign-in panel for an account and password, hosted by a Login object. doInit reloads the form
 * from the saved user info and saves this panel as the last login mode. The login button validates
 * the input and sends it through ServerAPI.login. On success it writes the returned profile and
 * token into Config, saves it, and after one second asks the host's start window to open the main
 * window. Other handlers switch the host to registration, password reset or the Login_AccountCom
 * panel, and the auto-login checkbox is saved as soon as it changes.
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
    /// Login_Account.xaml 的交互逻辑
    /// </summary>
    public partial class Login_Account : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        Login login;
        /// <summary>
        /// Only the first doInit call stores the Login host; later calls just refresh the form. The
        /// handlers that use login need doInit to have run at least once.
        /// </summary>
        bool isFirstInit = true;
        ServerAPI serverAPI = new ServerAPI();

        public Login_Account()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        private void TBL_LoginByQrcode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ProcessUtils.OpenBrowser("https://vendor-site.example/");
        }

        public void doInit(Login login)
        {
            update_data();

            // update_data runs before this check, so every doInit, not only the first, reloads the
            // account and empties the password box.
            if (!isFirstInit) return;

            this.login = login;
            isFirstInit = false;
        }

        private void update_data()
        {
            UserBaseInfo user = Config.get().UserBaseInfo;

            Config.get().LastLogin = "account";
            Config.save();

            TB_Account.Text = user.Account;
            PB_Password.Password = "";
        }

        /// <summary>
        /// Status 0 is idle and clickable, 1 means a request is in progress, and 2 means success.
        /// States 1 and 2 both disable the button so no second request starts, and any other value
        /// leaves the button unchanged.
        /// </summary>
        private void updateBtn_Login(int status)
        {
            if (status == 0)
            {
                Btn_Login.Content = LanguageManager.GetString("Login_Button");
                Btn_Login.IsEnabled = true;
            }
            else if(status == 1)
            {
                Btn_Login.Content = LanguageManager.GetString("Login_LoggingIn");
                Btn_Login.IsEnabled = false;
            }
            else if (status == 2)
            {
                Btn_Login.Content = LanguageManager.GetString("Login_Success");
                Btn_Login.IsEnabled = false;
            }
        }

        private void Btn_Login_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string account = TB_Account.Text;
            string password = PB_Password.Password;
            // The account must be non-empty and pass either the mobile or the e-mail check. For
            // example, "abc" fails both checks and is rejected before any request is sent.
            if(account.Length == 0 || (!ComUtils.isMobile(account) && !ComUtils.isEMail(account)))
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("Login_AccountError"), this);
                return;
            }

            if(password.Length == 0)
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("Login_PasswordRequired"), this);
                return;
            }

            updateBtn_Login(1);

            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            dictionary["password"] = password;
            dictionary["account"] = account;
            serverAPI.login(dictionary, (resp) =>
            {              
                // IsError is given a test for a code of 0. When it reports an error, the button
                // returns to state 0 so the user can retry, the server's msg text is shown, and
                // Config is left untouched.
                if (resp.IsError(resp2 => resp2.GetInt("code") == 0))
                {
                    updateBtn_Login(0);
                    MessageBoxUtils.UCError( resp.GetString("msg") , this);
                    return;
                }

                ConfigData config = Config.get();
                // On success, msg is read as an object, and its avatar, nickname, token and score
                // are copied onto the shared user info before the single save below.
                config.UserBaseInfo.Avatar = resp.GetString("msg.avatar");
                config.UserBaseInfo.NickName = resp.GetString("msg.nickname");
                config.UserBaseInfo.Token = resp.GetString("msg.token");
                config.UserBaseInfo.setLevelScore( resp.GetInt("msg.score"), resp.GetInt("msg.score") );
                config.UserBaseInfo.Account = account;
                config.UserBaseInfo.SetPasswordEncrypted(""); //不能保存密码，只保存token过去

                Config.save();

                updateBtn_Login(2);
                //delay 1000 update ui to main window
                SysUtils.delayRun(1000, () =>
                {
                    // Runs after the one-second pause that keeps the success label on screen, and
                    // relies on the host stored by the first doInit.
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
            // Re-enables the button every time the panel loads, because a finished login leaves it
            // disabled in state 2.
            Btn_Login.IsEnabled = true;
            CB_IsAutoLogin.IsChecked = Config.get().IsAutoLogin;
        }

        private void TBL_DoRegister_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            login.gotoLoginRegister();
        }

        private void TBL_ForgotPassword_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            login.gotoLoginResetPwd();
        }

        private void Btn_LoginCom_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            login.gotoLoginAccountCom();
        }
    }
}
