/*
 * Shows a QR-code login inside an embedded Chromium browser and turns the page the browser lands
 * on into a signed-in session. doInit builds the browser once and points it at the login endpoint;
 * later calls only reload it. Each finished frame load runs Browser_FrameLoadEnd on a worker task,
 * which reads the current URL through ServerAPI. On the QR login page it downloads the code image,
 * overlays a logo scaled for DPI and shows it. On the callback URL it reads the server's JSON,
 * stores avatar, nickname and token in Config and moves to the main window; the auto-login
 * checkbox reads and writes the same Config.
 */
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using CefSharp;
using CefSharp.Wpf;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Login_QrCode.xaml 的交互逻辑
    /// </summary>
    public partial class Login_QrCode : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Used to read the URL, the QR image source and the server reply out of the browser on
        /// every load event; created once in the constructor.
        /// </summary>
        private AIDesktopTools.Server.ServerAPI serverAPI;

        /// <summary>
        /// Created by initBrowser; it stays null if creation throws, which is why doInit reloads it
        /// through the null-conditional call.
        /// </summary>
        private ChromiumWebBrowser browser;

        private AIDesktopTools.DataItems.ConfigData configData;

        /// <summary>
        /// Parent login view, set only on the first doInit; the account-login link and a successful
        /// scan both navigate through it, so doInit must run before either.
        /// </summary>
        private Login login;

        /// <summary>
        /// Guards doInit so the browser and its event handlers are attached once; without it each
        /// call would build another browser and add another set of load handlers.
        /// </summary>
        private bool isFirstInit = true;

        public Login_QrCode()
        {
            InitializeComponent();

            this.DataContext = this;

            serverAPI = new ServerAPI();
        }
        public void doInit(Login login)
        {
            // Later calls reload the existing page, which raises FrameLoadEnd again and so fetches
            // a fresh QR code.
            if (isFirstInit == false)
            {
                browser?.Reload();
                return;
            }

   
            this.login = login;

            isFirstInit = false;



            initBrowser();
        }

        private void TBL_LoginByAcc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            login.gotoLoginAccount();
        }

        private void initBrowser()
        {
            try
            {
                var targetUrl = "https://login-portal.example/api/user/wxlogin";
                CefSharpUtils.Init(this);
                // Progress text is shown before loading starts and is only hidden once a QR image
                // has been composed.
                updateStatus(true, "正在连接服务器...");
                browser = new ChromiumWebBrowser();
                // Handlers are attached before Load so the first page's FrameLoadEnd is not
                // missed.
                browser.FrameLoadEnd += Browser_FrameLoadEnd;
                browser.ConsoleMessage += Browser_ConsoleMessage;
                browser.Load(targetUrl);
                this.CC_Browser.Content = browser;
            }
            catch (Exception ex)
            {
                // A failure while building the browser is written to logs.txt in the working
                // directory, replacing any earlier content, and the control is left without a
                // browser.
                System.IO.File.WriteAllText(Environment.CurrentDirectory + "\\logs.txt", ex.Message);
            }
        }

        private void Browser_ConsoleMessage(object sender, CefSharp.ConsoleMessageEventArgs e)
        {
            Trace.WriteLine("[浏览器控制台]:" + e.Message);
        }

        // 更新状态
        private void updateStatus(bool isShow, string msg = "")
        {
            // Marshals onto the UI thread because the load handler calls this from a Task.Run
            // worker.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (isShow)
                {
                    TBL_LoginProgress.Text = msg;
                    TBL_LoginProgress.Visibility = Visibility.Visible;
                }
                else
                {
                    TBL_LoginProgress.Visibility = Visibility.Collapsed;
                }
            });
        }


  


        /// <summary>
        /// Runs for every frame that finishes loading and moves the work to a worker task so the
        /// awaited ServerAPI calls do not block the event. URLs matching neither check below are
        /// ignored.
        /// </summary>
        private void Browser_FrameLoadEnd(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
            Task.Run(async () =>
            {
                try
                {
                    // 先获取URL
                    var url = await serverAPI.Browser_GetUrl(browser).ConfigureAwait(false);

                    updateStatus(true, "正在\n获取二维码");
                    // On the login page the image source is read after a 200 ms pause; a source
                    // that does not start with http counts as a load failure.
                    if (url.StartsWith("https://open.weixin.qq.com/")) // 如果是微信登录页面,得继续这获取二维码链接
                    {
                        Thread.Sleep(200);
                        // 继续获取二维码
                        var imgSrc = await serverAPI.Browser_GetQrCodeUrl(browser).ConfigureAwait(false);
                        if (imgSrc.StartsWith("http"))
                        {
                            ImageUtils.DownloadImage(imgSrc, (qrCodeImage) =>
                            {
                                if (qrCodeImage != null)
                                {
                                    // 获取DPI缩放比例
                                    var ScaleData = SysUtils.getDefaultDPIScale(this);

                                    // 计算logo图片的大小（二维码的1/4大小）
                                    int logoWidth = (int)(qrCodeImage.Width / 4.0);
                                    int logoHeight = (int)(qrCodeImage.Height / 4.0);

                                    using (Bitmap logoBitmap = ImageUtils.GetBitmapFromResource("logo_4.png"))
                                    using (Bitmap resizedLogo = new Bitmap(logoBitmap, new System.Drawing.Size(logoWidth, logoHeight)))
                                    {
                                        // 计算logo的位置 需要考虑缩放比例
                                        double x = (qrCodeImage.Width - resizedLogo.Width) / 2.0;
                                        double y = (qrCodeImage.Height - resizedLogo.Height) / 2.0;

                                        x *= ScaleData.dpiX;
                                        y *= ScaleData.dpiY;


                                        // 叠加logo到二维码上
                                        using (Bitmap qrCodeBitmap = ImageUtils.BitmapImage2Bitmap(qrCodeImage))
                                        using (Bitmap combinedBitmap = new Bitmap((int)(qrCodeImage.Width * ScaleData.dpiX), (int)(qrCodeImage.Height * ScaleData.dpiY), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                                        {
                                            // The code is drawn first and the logo second so that
                                            // the logo covers the centre of the code. At scale 1.5
                                            // a 50 px logo is drawn 75 px wide.
                                            using (Graphics g = Graphics.FromImage(combinedBitmap))
                                            {
                                                g.DrawImage(qrCodeBitmap, 0, 0); // 绘制二维码
                                                                                 // 绘制logo
                                                g.DrawImage(resizedLogo, (int)x, (int)y, (int)(resizedLogo.Width * ScaleData.dpiX), (int)(resizedLogo.Height * ScaleData.dpiX));
                                            }

                                            // 保存图片
                                            ImageUtils.saveImageFromBitmapImage(ImageUtils.Bitmap2BitmapSource(combinedBitmap), Environment.CurrentDirectory + "\\aa.png");
                                            Img_ScanQrCode.Source = ImageUtils.Bitmap2BitmapSource(combinedBitmap);
                                        }
                                    }

                                    // Runs only when the download returned an image; a null result
                                    // leaves the "getting QR code" text showing.
                                    updateStatus(false);
                                }
                            });
                        }
                        else
                        {
                            updateStatus(true, "加载失败");
                            MessageBoxUtils.UCError("登录二维码加载失败", this);
                        }
                    }
                    else if (url.Contains("/api/user/wsl_callback"))
                    {
                        // On the callback URL the page content is read as the server's JSON reply.
                        var resp = await serverAPI.Browser_GetServerResponse(browser).ConfigureAwait(false);

                        // The predicate given to IsError accepts code 0 or -999999; the branch
                        // taken when IsError returns false stores the login.
                        if (!resp.IsError(resp2 =>
                        {
                            return resp2.GetInt("code") == -999999 || resp2.GetInt("code") == 0;
                        })) // 成功
                        {
                            // Avatar, nickname and token are read from the nested msg object and
                            // saved to disk on the UI thread before the success text appears.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                //保存登录信息
                                var config = AIDesktopTools.Utils.Config.get();
                                config.UserBaseInfo.Avatar = resp.GetString("msg.avatar");
                                config.UserBaseInfo.NickName = resp.GetString("msg.nickname");
                                config.UserBaseInfo.Token = resp.GetString("msg.token");
                                Config.update(config);
                                Config.save();

                                updateStatus(true, "登录成功");
                            });

                            // Keeps "login success" visible for one second on the worker thread
                            // before switching windows.
                            Thread.Sleep(1000);
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                login.gotoMainWindow();
                            });
                        }
                        else
                        {
                            var msg = "";
                            // The failure text comes from the msg field, except for code -999999,
                            // where GetErrorInfo supplies it.
                            if (resp.GetInt("code") != -999999)
                            {
                                msg = resp.GetString("msg");
                                MessageBoxUtils.Error(msg);
                            }
                            else
                            {
                                msg = resp.GetErrorInfo();
                                MessageBoxUtils.Error(msg);
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the chain, including a failed URL read, shows the same QR
                    // load error.
                    MessageBoxUtils.UCError("登录二维码加载失败", this);
                }
            });
        }

        private void CB_IsAutoLogin_Checked(object sender, RoutedEventArgs e)
        {
            // Checkbox changes are written straight through to the saved config.
            AIDesktopTools.Utils.Config.get().IsAutoLogin = true;
            AIDesktopTools.Utils.Config.save();
        }

        private void CB_IsAutoLogin_Unchecked(object sender, RoutedEventArgs e)
        {
            AIDesktopTools.Utils.Config.get().IsAutoLogin = false;
            AIDesktopTools.Utils.Config.save();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Reflects the stored setting each time the control loads; changing IsChecked here can
            // raise Checked or Unchecked, which saves the same value again.
            CB_IsAutoLogin.IsChecked = AIDesktopTools.Utils.Config.get().IsAutoLogin;
        }
    }
}
