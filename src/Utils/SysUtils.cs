/*
 * Collects static helpers used across the desktop app: Windows build checks read from the
 * registry, Unix timestamps, DPI and window sizing, clipboard writes with retries, and theme
 * switching by swapping merged resource dictionaries. RunOnMain is the shared route to the WPF UI
 * thread. delayRun and ExecuteInOrder start a thread-pool task and return at once, so their work
 * finishes after the caller moves on. Many helpers report failure by returning false, null or "-1"
 * rather than throwing, while OpenEmailClient shows message boxes instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Utils
{
    public class SysUtils
    {
        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap allocates in PasteImage; the managed
        /// Bitmap does not release that handle itself.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Primary screen size in device-independent units rather than physical pixels.
        /// </summary>
        public static double GetScreenWidth()
        {
            return System.Windows.SystemParameters.PrimaryScreenWidth;
        }

        public static double GetScreenHeight()
        {
            return System.Windows.SystemParameters.PrimaryScreenHeight;
        }




        /// <summary>
        /// 是否操作系统版本大于number
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public static bool is_GE_OSBuildNumber(int number)
        {
            // The registry string is parsed directly, so a "-1" from HKLM_GetString compares as
            // build -1, and a null value makes int.Parse throw.
            int currentNumver = int.Parse(GetWindowsBuildNumber());
            return currentNumver >= number;
        }

        /// <summary>
        /// 是否操作系统版本小于number
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public static bool is_LE_OSBuildNumber(int number)
        {
            // True only when the current build is strictly below number; for example, with number
            // 19041, build 19040 gives true and build 19041 gives false.
            int currentNumver = int.Parse(GetWindowsBuildNumber());
            return number > currentNumver;
        }

        /// <summary>
        /// 是否windows底层功能最佳状态
        /// </summary>
        /// <returns></returns>
        public static bool isOptimalWindows()
        {
            // The comparison includes equality, so build 19040 itself counts.
            return is_GE_OSBuildNumber(19040);
        }

        private static string GetWindowsBuildNumber()
        {
            return HKLM_GetString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber");
        }

        /// <summary>
        /// 获取注册表
        /// </summary>
        /// <param name="path"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string HKLM_GetString(string path, string key)
        {
            // Returns "-1" when the key path is absent or anything throws, including a value that
            // is not a string. A missing value name under an existing key returns null from
            // GetValue.
            try
            {
                Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(path);
                if (rk == null)
                {
                    return "-1";
                }
                return (string)rk.GetValue(key);
            }
            catch
            {
                return "-1";
            }
        }


        /// <summary>
        /// Unixx时间戳
        /// </summary>
        /// <returns>精度秒</returns>
        public static long GetTimestamp()
        {
            // The cast truncates the fractional part, so 12.9 seconds after a whole-second mark
            // reports 12.
            DateTime startTime = new DateTime(1970, 1, 1);
            // DateTime.UtcNow is UTC, so the count runs from 1970-01-01 UTC with no local offset.
            return (long)(DateTime.UtcNow - startTime).TotalSeconds;

        }

        /// <summary>
        /// Unixx时间戳
        /// </summary>
        /// <returns>精度毫秒</returns>
        public static long GetTimestampMS()
        {
            DateTime startTime = new DateTime(1970, 1, 1);
            // Same epoch as GetTimestamp, counted in milliseconds; it roughly equals GetTimestamp
            // × 1000 plus the milliseconds of the current second.
            return (long)(DateTime.UtcNow - startTime).TotalMilliseconds;

        }

        // 应用程序程序运行根目录，以 "\" 结尾
        public static string GetAppRootPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }


        /// <summary>
        /// 计算DPI缩放比例
        /// 上文XAML中设置的"dip"即为"设备无关单元"的常用缩写，这个单元在logicalDpi是96的显示比例下一个设备无关单元对应一个像素
        /// </summary>
        /// <returns></returns>
        public static DataItems.DPIScaleData getDefaultDPI()
        {
            // Reads the internal static properties DpiX and Dpi of SystemParameters by reflection;
            // if WPF does not expose them, GetProperty returns null and this call throws. The
            // result is raw DPI, such as 144 at 150% scaling, not the scale factor that
            // getDefaultDPIScale returns.
            int dpiX = (int)typeof(SystemParameters)
            .GetProperty("DpiX", BindingFlags.NonPublic | BindingFlags.Static)
            .GetValue(null, null);

            int dpiY = (int)typeof(SystemParameters)
                .GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static)
                .GetValue(null, null);


            return new DataItems.DPIScaleData(dpiX, dpiY);
        }

        /// <summary>
        /// 计算DPI缩放比例
        /// </summary>
        /// <returns></returns>
        public static DataItems.DPIScaleData getDefaultDPIScale(System.Windows.Media.Visual visual)
        {
            // M11 and M22 are already the scale factors, so multiplying by 96 and dividing again
            // gives them back; for example, 1.25 → 120 → 1.25. A visual with no presentation
            // source yet, such as one not yet shown, yields 1.0 on both axes.
            double defaultDPI = 96.0; // 默认DPI值

            // 获取当前设备的DPI缩放比例
            System.Windows.PresentationSource source = System.Windows.PresentationSource.FromVisual(visual);
            double dpiX = defaultDPI;
            double dpiY = defaultDPI;

            if (source != null)
            {
                dpiX = defaultDPI * source.CompositionTarget.TransformToDevice.M11; // 当前DPI X值
                dpiY = defaultDPI * source.CompositionTarget.TransformToDevice.M22; // 当前DPI Y值
            }

            // 计算缩放倍数
            double dpiScaleX = dpiX / defaultDPI;
            double dpiScaleY = dpiY / defaultDPI;
            return new DataItems.DPIScaleData(dpiScaleX, dpiScaleY);
        }

        /// <summary>
        /// 检查是否已经安装Microsoft Visual C++ 2012 Redistributable
        /// </summary>
        /// <returns>已安装，返回true；否则，返回false</returns>
        public static bool chk_vc2012_support()
        {
            // Opens the 32-bit registry view so that entries placed under WOW6432Node on 64-bit
            // Windows are searched. The method returns true at the first uninstall entry whose
            // DisplayName contains the text.
            using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
            {
                using (var subKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (subKey != null)
                    {
                        foreach (var subKeyName in subKey.GetSubKeyNames())
                        {
                            using (var productKey = subKey.OpenSubKey(subKeyName))
                            {
                                var displayName = productKey.GetValue("DisplayName") as string;
                                if (displayName != null && displayName.Contains("Microsoft Visual C++ 2012 Redistributable"))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 设置文本到剪贴板
        /// </summary>
        /// <param name="text">要设置的文本</param>
        public static void SetTextToClipboard(string text)
        {
            // The success flag from TrySetTextToClipboard is dropped, so callers of this method
            // cannot tell whether the write failed.
            TrySetTextToClipboard(text);
        }
        /// <summary>
        /// 尝试多次写剪贴板，解决偶发“剪贴板被其他进程占用”导致复制/粘贴失败的问题。
        /// 粘贴回源窗口后再写剪贴板时尤其常见，单次 SetDataObject 极易撞上争用。
        /// 成功返回 true；全部重试仍失败返回 false（由调用方决定如何提示）。
        /// </summary>
        public static bool TrySetTextToClipboard(string text)
        {
            // Null, empty and whitespace-only text is never written and returns false.
            if (string.IsNullOrWhiteSpace(text)) return false;

            // 主策略：System.Windows.Forms.Clipboard.SetDataObject(copy=true, retryTimes=10, retryDelay=100ms)
            // copy=true 让系统在其他进程接管前把数据固化进 OLE 剪贴板，显著降低粘贴端读到旧/空内容的概率
            // 注意：10 次 × 100ms 在 UI 线程上最坏会停顿 ~1s
            try
            {
                System.Windows.Forms.Clipboard.SetDataObject(text, true, 10, 100);
                return true;
            }
            catch
            {
                // 降级：转用 WPF Clipboard
                try
                {
                    // The WPF fallback makes a single attempt with no retry count, so one more
                    // failure ends in false.
                    System.Windows.Clipboard.SetDataObject(text, true);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 尝试将图片写入剪贴板
        /// </summary>
        /// <param name="image">要写入的图片</param>
        /// <returns>写入成功返回true，失败返回false</returns>
        public static bool TrySetImageToClipboard(System.Windows.Media.Imaging.BitmapSource image)
        {
            if (image == null) return false;

            // Each failed attempt sleeps 80 ms, including the tenth, so ten failures block the
            // calling thread for about 800 ms before the method returns false.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    System.Windows.Clipboard.SetImage(image);
                    return true;
                }
                catch
                {
                    System.Threading.Thread.Sleep(80);
                }
            }
            return false;
        }



        /// <summary>
        /// 切换主题（Dark / Light）
        /// </summary>
        public static void UpdateTheme(string theme)
        {
            // 获取当前加载的资源字典
            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;

            // 替换已加载的主题资源
            var dictionariesToRemove = mergedDictionaries.ToList();

            // Iterates a snapshot because each pass removes a dictionary and appends a rebuilt one
            // to the live collection. The appends also keep the order: [A,B,C] becomes [B,C,A'],
            // then [C,A',B'], then [A',B',C']. Every merged dictionary must have a Source URI,
            // since each one is rebuilt from it.
            foreach (var dictionary in dictionariesToRemove)
            {
                string source = dictionary.Source.OriginalString;

                // For Dark, SkinDefault.xaml maps to SkinDark.xaml, and any other path has every
                // "Light" replaced; for example, "Themes/ColorsLight.xaml" becomes
                // "Themes/ColorsDark.xaml". Paths without those substrings, or a theme other than
                // Dark or Light, are reloaded from the same path.
                if (theme.Equals("Dark"))
                {
                    if (source.EndsWith("SkinDefault.xaml")){
                        source = source.Replace("SkinDefault.xaml", "SkinDark.xaml");
                    }
                    else { source = source.Replace("Light", "Dark"); }
            }
                else if (theme.Equals("Light"))
                {
                    if (source.EndsWith("SkinDark.xaml"))
            {
                        source = source.Replace("SkinDark.xaml", "SkinDefault.xaml");
                    }else { source = source.Replace("Dark", "Light"); }
            }

                // 加载新的主题资源
                ResourceDictionary newDictionary = new ResourceDictionary()
            {
                    Source = new Uri(source, UriKind.RelativeOrAbsolute)
            };

                // Removing and re-adding the dictionary forces DynamicResource references across
                // the app to resolve against the new values.
                mergedDictionaries.Remove(dictionary);
                mergedDictionaries.Add(newDictionary);
            }

            // Listeners are notified only after all dictionaries have been swapped, so they see
            // the complete new theme.
            Extends.MsgBroadcaster.UpdateTheme();
        }

        /// <summary>
        /// 让UI 执行指定操作
        /// </summary>
        /// <param name="action"></param>
        public static void RunOnMain(Action action)
        {
            // Dispatcher.Invoke is synchronous: a background caller blocks until the action has
            // run on the UI thread, and exceptions thrown by the action propagate back to that
            // caller.
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// 根据当前使用的设备进行适配
        /// </summary>
        /// <param name="window"></param>
        public static void doFitCurrentDevice(Window window, Action action = null)
        {
            // The window must already have a presentation source, for example after it has been
            // shown or its handle created; otherwise s is null. The two scale factors are stored
            // in Config for other code to use.
            var s = PresentationSource.FromVisual(window);
            var m11 = s.CompositionTarget.TransformToDevice.M11;
            var m22 = s.CompositionTarget.TransformToDevice.M22;

            Config.dpiM11 = m11;
            Config.dpiM22 = m22;

            System.Windows.Rect screen = SystemParameters.WorkArea;
            // Height is 90% of the work area, capped at 920, and width is height × 0.5555 × 1.1.
            // For example, a 1040-high work area gives 936, capped to 920, and a width of about
            // 562.2. The window is centred using the work area's width and height.
            double maxFitWindowHeight = 920;
            double height = screen.Height * 0.9;
            height = height > maxFitWindowHeight ? maxFitWindowHeight : height;

            window.Height = height;
            window.Width = height * 0.5555 * 1.1;
            window.Left = (screen.Width - window.Width) / 2;
            window.Top = (screen.Height - window.Height) / 2;
            action?.Invoke();
        }


        /// <summary>
        /// 根据当前使用的设备进行适配
        /// </summary>
        public static void doFitCurrentDevice(UserControl userControl, Action action = null)
        {
            // The UserControl overload does no sizing and only runs the callback.
            action?.Invoke();
        }

        /// <summary>
        /// 线程中 等待 ms 后运行 action
        /// </summary>
        /// <param name="ms"></param>
        /// <param name="action"></param>
        public static void delayRun(int ms, Action action = null)
        {
            // Sleeps on a thread-pool thread, so the caller is not blocked, and then runs the
            // action on the UI thread through RunOnMain; a null action does nothing after the
            // wait.
            Task.Run(() =>
            {
                Thread.Sleep(ms);
                RunOnMain(() =>
                {
                    action?.Invoke();
                });
            });
        }

        /// <summary>
        /// 获取应用程序版本号（x.y.z格式，仅包含主版本、次版本和修订号）
        /// </summary>
        /// <returns>应用程序版本字符串</returns>
        public static string getAppVersion()
        {
            // 获取当前执行程序集
            System.Version version = Assembly.GetExecutingAssembly().GetName().Version;
            // 返回主版本.次版本.修订号格式（不包含构建号）
            var v2 = new System.Version(version.Major, version.Minor, version.Build);
            return v2.ToString();
        }
        /// <summary>
        /// 打开指定邮箱地址的邮件客户端（如Outlook），自动填充收件人和主题
        /// </summary>
        /// <param name="emailAddress">收件人邮箱地址（必须合法，如user@example.com）</param>
        /// <param name="subject">邮件主题（可选，默认空）</param>
        /// <returns>是否成功打开邮件客户端</returns>
        public static bool OpenEmailClient(string emailAddress, string subject = "")
        {
            try
            {
                // 验证邮箱格式（不合法会抛FormatException）
                new MailAddress(emailAddress);

                // 构造mailto链接（自动编码特殊字符，如空格转%20）
                string encodedSubject = Uri.EscapeDataString(subject);
                // Only the subject is escaped; for example, the subject "Bug report" becomes
                // "Bug%20report" in the link, and the address is inserted as given after
                // MailAddress has accepted it.
                string mailtoUrl = $"mailto:{emailAddress}?subject={encodedSubject}";

                // 用默认程序打开mailto链接（调用系统邮件客户端）
                Process.Start(new ProcessStartInfo(mailtoUrl) { UseShellExecute = true });
                return true;
            }
            catch (FormatException)
            {
                MessageBoxUtils.Error("无效的邮箱地址，请检查格式。");
            }
            catch (Exception ex)
            {
                MessageBoxUtils.Error("无法打开邮件客户端：" + ex.Message);
            }

            return false;
        }







        /// <summary>
        /// 获取当前用户是否是管理员
        /// </summary>
        /// <returns></returns>
        public static bool IsUserAdministrator()
        {
            //bool value to hold our return value
            bool isAdmin;
            //get the currently logged in user
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            // IsInRole checks the token the process runs with, so under UAC an administrator
            // account running without elevation reports false.
            WindowsPrincipal principal = new WindowsPrincipal(user);
            isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            return isAdmin;
        }


        public static void OpenBrowserWindow(string url,double width = 450,double height = 800)
        {
            // Any URL that HttpUtils.isHttpUrl rejects is treated as a path and appended to the
            // server base URL. The window is shown modally, so this call blocks until it closes.
            if (!HttpUtils.isHttpUrl(url))
            {// 非http开头的，则拼接服务器地址
                url = Server.ServerAPI.getServerBaseUrl() + url;
            }

            Windows.BrowserWindow browserWindow = new  Windows.BrowserWindow(url) { Width = width,Height = height};
            browserWindow.ShowDialog();// 模态窗口，禁用其他窗口
        }

        /// <summary>
        /// 从系统剪贴板获取图像并保存为PNG文件
        /// </summary>
        public static string PasteImage()
        {
            // Goes from the clipboard image to a GDI HBITMAP, then to a WPF BitmapSource, and then
            // encodes it as PNG into the cache folder under the app root. Returns the file path,
            // or null when the clipboard holds no image or any step throws; failures are only
            // traced.
            try
            {
                System.Drawing.Image image = System.Windows.Forms.Clipboard.GetImage();
                if (image == null)
                {
                    return null;
                }

                // 转换为BitmapSource
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(image))
                {
                    // The handle is freed in finally, so it is released even when conversion or
                    // saving throws.
                    IntPtr hBitmap = bitmap.GetHbitmap();
                    try
                    {
                        BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap,
                            IntPtr.Zero,
                            Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());

                        string appDir = SysUtils.GetAppRootPath() + "cache";
                        FileUtils.CreateDirectory(appDir, false);
                        // Names are unique only to the millisecond, and FileMode.Create overwrites
                        // an existing file of the same name.
                        string fileName = $"paste_img_{DateTime.Now:yyyyMMdd_HHmmssfff}.png";
                        string filePath = Path.Combine(appDir, fileName);

                        using (FileStream stream = new FileStream(filePath, FileMode.Create))
                        {
                            PngBitmapEncoder encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                            encoder.Save(stream);
                        }

                        return filePath;
                    }
                    finally
                    {
                        DeleteObject(hBitmap);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("粘贴图像失败：" + ex.Message);
                return null;
            }
        }



        /// <summary>
        /// 按顺序延迟运行指定的Action，并支持执行完成后等待指定时间
        /// </summary>
        /// <param name="steps">包含Action和延迟时间的元组数组，元组格式：(Action action, int delayMs, bool asyncRun)</param>
        public static void ExecuteInOrder(params (Action action, int delayMs, bool asyncRun)[] steps)
        {
            // Runs every step in sequence on one background task and returns immediately. A step
            // with asyncRun true goes through the synchronous RunOnMain, so the next step still
            // waits for it; false runs it on the pool thread. An exception from one step is traced
            // and the remaining steps still run. The delay follows every step, including the last;
            // for example, (A,500,true),(B,0,false) runs A on the UI thread, waits 500 ms, then
            // runs B off it.
            Task.Run(() =>
            {
                foreach (var (action, delayMs, asyncRun) in steps)
                {
                    // 执行当前步骤的Action
                    try
                    {
                        System.Diagnostics.Trace.WriteLine("action:" + action + ",Runed");

                        if (asyncRun)
                        {// 在主线程执行
                            RunOnMain(() =>
                            {
                                action?.Invoke();
                            });
                        }else
                        action?.Invoke();

                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("执行操作时发生异常: " + ex.Message);
                    }

                    // 如果设置了延迟时间且大于0，则等待指定时间
                    if (delayMs > 0)
                    {
                        Thread.Sleep(delayMs);
                    }
                }
            });
        }
    }
}
