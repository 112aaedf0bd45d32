/*
 * Shows a payment window for one recharge option. On load, it requests a WeChat QR code for the
 * option's score, then displays the price and QR image. It polls the order's payment status once a
 * second until the window closes. A successful poll shows a success line and refreshes the user
 * info in the main window. The Stripe button opens a browser page for the same order number, so it
 * works only after the QR request has produced one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using System.Windows.Threading;
namespace AIDesktopTools.Windows
{
    /// <summary>
    /// PayCenterWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PayCenterWindow : Window
    {
        private RechargeOptionData optionData;
        private ServerAPI serverAPI = new ServerAPI();
        /// <summary>
        /// Created in update_option_data, but started only once both a code URL and an order number
        /// have been received.
        /// </summary>
        private DispatcherTimer query_pay_result_timer;
        private string order_no = "";
        /// <summary>
        /// Set before each payment query and cleared in its callback whatever the result, so ticks
        /// that arrive while a query is open return at once and at most one query is outstanding.
        /// </summary>
        private bool query_working = false;
        private MainWindow mainWindow;

        public PayCenterWindow(RechargeOptionData optionData, MainWindow mainWindow)
        {
            InitializeComponent();
            DataContext = this;

            this.optionData = optionData;
            this.mainWindow = mainWindow;
        }

        private void TBL_PayQuestion_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MessageBoxUtils.Info(LanguageManager.GetString("Pay_ComingSoon"),this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Topmost = true;
            Title = LanguageManager.GetString("Pay_Title");
            update_option_data();
        }

        private void update_option_data()
        {
            query_pay_result_timer = new DispatcherTimer();

            // 添加定时事件处理器
            query_pay_result_timer.Tick += (object? ss, EventArgs ee) =>
            {
                if (query_working)//如果正在查询 就返回
                {
                    return;
                }

                // Ticks do nothing until an order number exists.
                if (order_no.Length == 0)
                {
                    return;
                }

                query_working = true;
                serverAPI.query_pay_result(order_no, (ResponseData resp) =>
                {
                    if (!resp.IsError(resp =>
                    {
                        // The predicate treats a "code" of 0 as paid.
                        return resp.GetInt("code") == 0;
                    }))
                    {
                        updateGenStatus(true, LanguageManager.GetString("Pay_RechargeSuccess"));//充值成功
                        mainWindow.initUserInfo(true);
                    }
                    query_working = false;

                });
            };
            query_pay_result_timer.Interval = TimeSpan.FromSeconds(1);
            // Price is shown with two decimals after the currency and a space; for example, 9.5
            // becomes "9.50".
            TBL_Price.Text = optionData.Currency + " " + optionData.Price.ToString("0.00");

            serverAPI.payqrcode(optionData.Score, "wechat", (ResponseData resp) =>
            {
                if (!resp.IsError())
                {
                    // Both the code URL and the order number are looked up under "data." first,
                    // then under "msg." when the first is empty.
                    string code_url = resp.GetString("data.code_url");
                    if (code_url.Length == 0)
                    {
                        code_url = resp.GetString("msg.code_url");
                    }

                    order_no = resp.GetString("data.order_no");
                    if (order_no.Length == 0)
                    {
                        order_no = resp.GetString("msg.order_no");
                    }

                    // The QR code is shown and polling starts only when both values exist;
                    // otherwise an order-creation-failed line is shown.
                    if (code_url.Length > 0 && order_no.Length > 0)
                    {
                        Img_PayQrCode.Source = ImageUtils.genQrCode(code_url);
                        updateGenStatus(false, "");
                        query_pay_result_timer.Start();
                    }
                    else
                    {
                        updateGenStatus(true, "创建订单失败");
                    }
                }
                else
                {
                    string respMsg = resp.GetString("msg");
                    // The server's "msg" is shown when present, otherwise the response's error
                    // info.
                    respMsg = respMsg.Length > 0 ? respMsg : resp.GetErrorInfo();
                    MessageBoxUtils.Error(respMsg);
                }
            });
        }

        private void updateGenStatus(bool isShow, string msg = "")
        {
            // Runs on the UI thread through Dispatcher.Invoke, so the payment callbacks can call
            // it whatever thread they arrive on.
            App.Current.Dispatcher.Invoke(() =>
            {
                if (isShow)
                {
                    TBL_GenProgress.Text = msg;
                    TBL_GenProgress.Visibility = Visibility.Visible;
                }
                else
                {
                    TBL_GenProgress.Visibility = Visibility.Hidden;
                }
            });
        }

        private void Btn_Paid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Closes the window without checking payment.
            this.Close();
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            Config.initWinParam(this);
        }

        private void B_PayByStripe_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (order_no.Length == 0)
            {
                MessageBoxUtils.Error("请先创建订单");
                return;
            }

            // The Stripe page URL is the server base URL plus the order number as a query
            // parameter.
            ProcessUtils.OpenBrowser(ServerAPI.getServerBaseUrl() + "/stripe.html?order_no=" + order_no);
        }
    }

}
