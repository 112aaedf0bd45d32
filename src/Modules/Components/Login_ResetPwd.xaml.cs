/*
 * Resets a forgotten password using a phone number or email address, a verification code and a new
 * password. Sending a code validates the account, calls ServerAPI.sendVerifyCode with the
 * toolbox_resetpwd scene and, on success, starts a 60-second countdown that blocks further sends.
 * Loaded and Unloaded pause and resume that countdown. The reset button checks the inputs locally,
 * calls ServerAPI.resetpwd, and on success returns to account login after 1.5 seconds through the
 * Login given to doInit.
 */
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using HandyControl.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// 重置密码界面
    /// </summary>
    public partial class Login_ResetPwd : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Lets doInit store the parent Login only once; later calls return at once.
        /// </summary>
        private bool isFirstInit = true;
        private Login login;
        private ServerAPI serverAPI = new AIDesktopTools.Server.ServerAPI();

        private DispatcherTimer countdownTimer;
        /// <summary>
        /// Remaining countdown seconds shared by the tick handler and Loaded; zero means a new code
        /// may be requested.
        /// </summary>
        private int countdownSeconds = 0;

        public Login_ResetPwd()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public void doInit(Login login)
        {
            if (isFirstInit == false)
            {
                return;
            }

            this.login = login;

            isFirstInit = false;
        }

        // 加载完成
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Btn_Reset.IsEnabled = true;
            // Restores the button to match the remaining count and resumes a paused timer; while
            // unloaded the count is frozen, so a countdown left at 30 continues from 30.
            Btn_SendCode.IsEnabled = countdownSeconds <= 0;
            if (countdownSeconds > 0)
            {
                countdownTimer?.Start();
            }
        }

        // 卸载时停止计时器
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            countdownTimer?.Stop();
        }

        // 发送验证码
        private void Btn_SendCode_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var account = TB_Account.Text.Trim();
            if (account.Length == 0 || (!ComUtils.isMobile(account) && !ComUtils.isEMail(account)))
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("Login_AccountError"), this);
                return;
            }

            // Blocks a second request while this one is pending; re-enabled only if the server
            // reports a failure.
            Btn_SendCode.IsEnabled = false;

            serverAPI.sendVerifyCode(account, "toolbox_resetpwd", (resp) =>
            {
                // Code 0 means the code was sent; otherwise the server's msg is shown and the user
                // may retry.
                if (resp.IsError(r => r.GetInt("code") == 0))
                {
                    Btn_SendCode.IsEnabled = true;
                    MessageBoxUtils.UCError(resp.GetString("msg"), this);
                    return;
                }

                MessageBoxUtils.UCSuccess(LanguageManager.GetString("Reg_CodeSent"), this);
                StartCountdown();
            });
        }

        // 开始倒计时
        private void StartCountdown()
        {
            // Example: after the 1st tick the label reads 59s; the 60th tick brings the count to
            // 0, stops the timer, restores the send label and re-enables the button.
            countdownSeconds = 60;
            Btn_SendCode.IsEnabled = false;
            Btn_SendCode.Content = $"{countdownSeconds}s";

            // Replacing the timer without stopping the old one would leave two handlers ticking
            // the same counter twice per second.
            countdownTimer?.Stop();
            countdownTimer = new DispatcherTimer();
            countdownTimer.Interval = TimeSpan.FromSeconds(1);
            countdownTimer.Tick += (s, e) =>
            {
                countdownSeconds--;
                if (countdownSeconds <= 0)
                {
                    countdownTimer.Stop();
                    Btn_SendCode.Content = LanguageManager.GetString("Reg_SendCode");
                    Btn_SendCode.IsEnabled = true;
                }
                else
                {
                    Btn_SendCode.Content = $"{countdownSeconds}s";
                }
            };
            countdownTimer.Start();
        }

        // 重置按钮点击
        private void Btn_Reset_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var account = TB_Account.Text.Trim();
            var captcha = TB_Captcha.Text.Trim();
            var pwd = PB_Password.Password;
            var pwdConfirm = PB_PasswordConfirm.Password;

            // 验证输入
            if (account.Length == 0 || (!ComUtils.isMobile(account) && !ComUtils.isEMail(account)))
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("Login_AccountError"), this);
                return;
            }

            if (captcha.Length == 0)
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("Reg_CaptchaRequired"), this);
                return;
            }

            if (pwd.Length < 6)
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("Reg_PasswordTooShort"), this);
                return;
            }

            if (pwd != pwdConfirm)
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("Reg_PasswordMismatch"), this);
                return;
            }

            // The button is locked while the request runs; a failure re-enables it and restores
            // its submit label.
            Btn_Reset.IsEnabled = false;
            Btn_Reset.Content = LanguageManager.GetString("Reset_Resetting");

            var param = new Dictionary<string, string>
            {
                { "account", account },
                { "password", pwd },
                { "captcha", captcha }
            };

            serverAPI.resetpwd(param, (resp) =>
            {
                if (resp.IsError(r => r.GetInt("code") == 0))
                {
                    Btn_Reset.IsEnabled = true;
                    Btn_Reset.Content = LanguageManager.GetString("Reset_Submit");
                    MessageBoxUtils.UCError(resp.GetString("msg"), this);
                    return;
                }

                Btn_Reset.Content = LanguageManager.GetString("Reset_Success");
                MessageBoxUtils.UCSuccess(LanguageManager.GetString("Reset_Success"), this);

                // 延迟跳转到登录界面
                SysUtils.delayRun(1500, () =>
                {
                    login.gotoLoginAccount();
                });
            });
        }

        // 返回登录
        private void TBL_BackToLogin_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Uses the login reference stored by doInit, which must already have run.
            login.gotoLoginAccount();
        }
    }
}
