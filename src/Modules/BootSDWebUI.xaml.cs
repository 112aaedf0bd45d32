/*
 * Lets the user enter a Stable Diffusion WebUI address, stores the parsed host and port in static
 * fields on SDWebUIServer and in a config file, and starts a connection attempt. While the
 * server's tryConnect runs, a background loop polls a shared flag that the tryConnect callback
 * sets. On success the layout and button text switch to the connected state; after about ten
 * seconds without success the button resets and an error is shown. doInit must run before any
 * click, because the handlers use mainWindow and windowRender.
 */
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace AIDesktopTools.Modules
{
    public partial class BootSDWebUI : UserControl
    {
        /// <summary>
        /// Written by UpdateSDConntStatus and read by the polling loop in SDWebUIConntFinished;
        /// this shared flag is how the two learn each other's result.
        /// </summary>
        private bool isSDWebUIConnected;
        private bool isConnecting;
        private MainStartWindow mainStartWindow;
        private DispatcherTimer sdWebUIRunChkTimer;
        private MainWindow mainWindow;
        private WindowRender windowRender;
        /// <summary>
        /// Rises by 10 each second toward progress_max, so the default 100 gives about ten polls
        /// before giving up.
        /// </summary>
        private int cur_progress;
        private bool isFirstInit = true;
        private string sdwebuiAddr = "";
        private int progress_max = 100;
        private string sdwebapi_config = Environment.CurrentDirectory + "\\python\\SDWebUIAPI\\config.txt";

        public BootSDWebUI()
        {
            InitializeComponent();
            this.DataContext = this;
        }
        private void TB_SDWebUI_Addr_TextChanged(object sender, TextChangedEventArgs e)
        {
            tryParseSDWebUIAddr();
        }
        private void Btn_CloudService_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            windowRender.isNeedOpenConnectPanel("WR_CloudService");
            windowRender.switchOpLayout(0);
        }

        /// <summary>
        /// Only the first call stores the window references; later calls return at once.
        /// </summary>
        public void doInit(MainWindow mainWindow)
        {
            if (!isFirstInit)
            {
                return;
            }
            this.mainWindow = mainWindow;
            this.windowRender = mainWindow.M_WindowRender;
            this.isFirstInit = false;
            isFirstInit = false;
        }
        private void Btn_Connect_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Rejects the click while an attempt is running or when the address cannot be parsed.
            if (isConnecting || !tryParseSDWebUIAddr()) return;
            isConnecting = true;
            Btn_Connect.Content = LanguageManager.GetString("Conn_Connecting");
            if (mainWindow.sdWebUIServer == null) mainWindow.sdWebUIServer = new SDWebUIServer(mainWindow);
            // The watcher runs on the thread pool alongside tryConnect and sees its outcome only
            // through isSDWebUIConnected.
            Task.Run(() => SDWebUIConntFinished());
            mainWindow.sdWebUIServer.tryConnect(UpdateSDConntStatus);
        }
        /// <summary>
        /// Runs on every text change as well as on connect, so each edit that parses rewrites the
        /// static server fields and the config file.
        /// </summary>
        private bool tryParseSDWebUIAddr()
        {
            try
            {
                String url = TB_SDWebUI_Addr.Text;
                if (url.Length == 0)
                {
                    MessageBoxUtils.UCError("请输入SDWebUI后台地址", this);
                    return false;
                }
                if (!url.StartsWith("http://"))
                {
                    url = "http://" + url;
                }
                Uri serverUri = new Uri(url);
                SDWebUIServer.server_ip = serverUri.Host;
                SDWebUIServer.server_port = serverUri.Port;
                SDWebUIServer.server_url = String.Format("http://{0}:{1}", serverUri.Host, serverUri.Port);
                File.WriteAllText(sdwebapi_config, String.Format("{0}:{1}", serverUri.Host, serverUri.Port));
                return true;
            }
            catch (Exception ee)
            {
            }
            // Any failure here, whether a bad URI or a failed file write, returns false with no
            // message.
            return false;
        }

        public void Dispose()
        {
            sdWebUIRunChkTimer?.Stop();
        }

        void SDWebUIConntFinished()
        {
            // Each pass checks the flag, then sleeps one second; success sets progress to 100 and
            // updates the UI on the main thread.
            while (cur_progress < progress_max)
            {
                if (isSDWebUIConnected)
                {
                    cur_progress = 100;
                    SysUtils.RunOnMain(() =>
                    {
                         Btn_Connect.Content = LanguageManager.GetString("Conn_Connected");
                         windowRender.switchOpLayout(1);
                    });
                    break;
                }
                cur_progress += 10;
                Thread.Sleep(1000);
            }
            // On timeout it waits one more second, then resets progress and isConnecting so a new
            // attempt can start.
            if (isSDWebUIConnected == false)
            {
                Thread.Sleep(1000);
                cur_progress = 0;
                isConnecting = false;
                SysUtils.RunOnMain(() =>
                {
                    Btn_Connect.Content = LanguageManager.GetString("Conn_ClickConnectURL");
                    MessageBoxUtils.UCError(LanguageManager.GetString("Conn_Failed"), this);
                });
            }
        }
        /// <summary>
        /// Callback from tryConnect. On success it waits one second, then opens the parameter panel
        /// on the UI thread.
        /// </summary>
        void UpdateSDConntStatus(bool isConnected)
        {
            isConnecting = false;
            isSDWebUIConnected = isConnected;
            if (isConnected)
            {
                Task.Run(() =>
                {
                    Thread.Sleep(1000);
                    SysUtils.RunOnMain(() =>
                    {
                        try
                        {
                            mainWindow.openParamPanel(false, true);
                            MessageBoxUtils.UCSuccess("连接成功", this);
                        }
                        catch (Exception ee)
                        {
                        }
                    });
                });
            }
        }
    }
}
