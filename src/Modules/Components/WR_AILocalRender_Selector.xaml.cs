/*
 * Connects the app to a local SD WebUI backend and switches the render window to its main panel
 * once connected. doInit stores the render window and starts a 3-second timer that, while the
 * configured port is listening, writes its address into the text box. Connecting parses the typed
 * address into SDWebUIServer's static host, port and url and saves host:port to a config file. It
 * then starts tryConnect while a background task waits about ten seconds for the connected flag.
 * The tryConnect callback sets that flag; on success the waiter switches the layout and a delayed
 * task opens the parameter panel.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using AIDesktopTools.Utils;
using AIDesktopTools.Server;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Modules;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_AILocalRender_Selector.xaml 的交互逻辑
    /// </summary>
    public partial class WR_AILocalRender_Selector : UserControl, INotifyPropertyChanged
    {
        public new event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Written by the tryConnect callback and read by the waiting task on another thread and by
        /// the tile click handler.
        /// </summary>
        private bool isSDWebUIConnected = false;
        /// <summary>
        /// Blocks repeated clicks; cleared by the tryConnect callback or when the wait times out.
        /// </summary>
        private bool isConnecting = false;
        private WindowRender windowRender;
        private DispatcherTimer sdWebUIRunChkTimer;
        private MainWindow mainWindow;

        private string sdwebuiAddr = "";
        /// <summary>
        /// Resolved against the working directory; every successful address parse overwrites it
        /// with host:port.
        /// </summary>
        private string sdwebapi_config = Environment.CurrentDirectory + "\\python\\SDWebUIAPI\\config.txt";
        bool isFirstInit = true;
        /// <summary>
        /// Counts the connection wait in steps of 10 up to progress_max, so 100 / 10 gives ten
        /// checks one second apart.
        /// </summary>
        private int cur_progress = 0;
        private int progress_max = 100;

        public WR_AILocalRender_Selector()
        {
            InitializeComponent();

            // 设置 DataContext
            this.DataContext = this;
        }

        /// <summary>
        /// Once connected the tile opens the main render panel; before that it acts like a click on
        /// the connect button.
        /// </summary>
        private void G_M_SDWebUI_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (isSDWebUIConnected)
            {
                //切换到主渲染页面
                windowRender.switchOpLayout(1);
                windowRender.loadComponent("WR_MainPanel");
            }
            else
            {
                // 点击连接按钮
                ElementController.TriggerBtnClickEvent(Btn_Connect);
            }
        }

        private void G_M_SDComfyUI_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        public void doInit(WindowRender windowRender)
        {
            if (!isFirstInit)
            {
                return;
            }

            this.windowRender = windowRender;
            mainWindow = this.windowRender.mainWindow;

            // SD UI 检查定时器, 连接成功就启动检查，否则就断开程序
            if (sdWebUIRunChkTimer == null)
            {
                sdWebUIRunChkTimer = new DispatcherTimer();
                sdWebUIRunChkTimer.Tick += (ss, ee) =>
                {
                    // Each 3-second tick refreshes the address box only while the configured port
                    // is listening.
                    if (ProcessUtils.IsPortLisening(SDWebUIServer.server_port))
                    {
                        sdwebuiAddr = "http://" + SDWebUIServer.server_ip + ":" + SDWebUIServer.server_port;
                        TB_SDWebUI_Addr.Text = sdwebuiAddr;
                    }
                };
                sdWebUIRunChkTimer.Interval = TimeSpan.FromSeconds(3);
            }
            sdWebUIRunChkTimer.Start();
        }

        // 连接
        private void Btn_Connect_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;// 防止被父控件边框捕发

            if (isConnecting) return;

            //尝试解析地址
            if (!tryParseSDWebUIAddr()) return;

            isConnecting = true;

            Btn_Connect.Content = LanguageManager.GetString("Conn_Connecting");
            if (mainWindow.sdWebUIServer == null)
            {
                mainWindow.sdWebUIServer = new SDWebUIServer(mainWindow);
            }

            // Checks the flag once a second. When it is connected, the counter is set to the
            // maximum and the UI switches on the main thread; after ten unconnected checks it
            // waits one more second, resets the counter and the busy flag, and reports failure.
            _ = Task.Run(() =>
            {
                while (cur_progress < progress_max)
                {
                    if (isSDWebUIConnected)
                    {
                        cur_progress = progress_max;
                        SysUtils.RunOnMain(() =>
                        {
                            //此处要更新一下按钮上的连接状态
                            Btn_Connect.Content = LanguageManager.GetString("Conn_Connected");
                            windowRender.switchOpLayout(1);
                        });
                        break;
                    }
                    else
                    {
                        cur_progress += 10;
                    }

                    Thread.Sleep(1000);
                }

                if (!isSDWebUIConnected)
                {
                    Thread.Sleep(1000);
                    cur_progress = 0;
                    isConnecting = false;
                    SysUtils.RunOnMain(() =>
                    {
                        //此处要更新一下按钮上的连接状态
                        Btn_Connect.Content = LanguageManager.GetString("Conn_ClickConnect");
                        MessageBoxUtils.UCError(LanguageManager.GetString("Conn_Failed"), this);
                    });
                }
            });


            if (mainWindow.sdWebUIServer != null)
            {
                //连接
                Trace.WriteLine("try Connect...");
                // The callback clears the busy flag and records the result; on success it waits
                // one second off the UI thread, then loads the model list on the main thread,
                // ignoring any exception from that step.
                mainWindow.sdWebUIServer.tryConnect((isConnected) =>
                {
                    isConnecting = false;
                    isSDWebUIConnected = isConnected;

                    if (isConnected)
                    {
                        _ = Task.Run(() =>
                          {
                              Thread.Sleep(1000);
                              SysUtils.RunOnMain(() =>
                              {
                                  try
                                  {
                                      // 加载模型列表
                                      mainWindow.openParamPanel(false, true);


                                      MessageBoxUtils.UCSuccess("连接成功", this);
                                  }
                                  catch (Exception)
                                  {
                                  }
                              });
                          });
                    }
                });
            }
        }

        // 尝试解析SDWebUI后台地址
        private bool tryParseSDWebUIAddr()
        {
            try
            {
                string addrStr = TB_SDWebUI_Addr.Text;
                if (addrStr.Length == 0)
                {
                    MessageBoxUtils.UCError("请输入SDWebUI后台地址", this);
                    return false;
                }
                else if (!addrStr.StartsWith("http://"))
                {
                    addrStr = "http://" + addrStr;
                }

                Uri uri = new Uri(addrStr);

                SDWebUIServer.server_ip = uri.Host;
                SDWebUIServer.server_port = uri.Port;
                SDWebUIServer.server_url = $"http://{uri.Host}:{uri.Port}";

                //保存到配置文件
                File.WriteAllText(sdwebapi_config, $"{uri.Host}:{uri.Port}");

                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
