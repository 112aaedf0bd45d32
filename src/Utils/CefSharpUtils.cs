using AIDesktopTools.Factory;
using CefSharp;
using CefSharp.Wpf;
using System;
using System.IO;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// CefSharp 全局初始化/退出。初始化时注册 local://app/ 协议，由 CustomSchemeHandlerFactory 提供程序目录下的文件
    /// （ThreeJsHelper 按此加载本地模型）。
    /// </summary>
    public static class CefSharpUtils
    {
        // 须在 UI 线程、创建第一个 ChromiumWebBrowser 之前调用；重复调用无副作用
        public static bool Init()
        {
            // Cef.Initialize may run only once per process, so later calls return early.
            if (Cef.IsInitialized) return true;
            // The cache lives under the program's base directory, while the scheme serves files
            // from the current working directory.
            var settings = new CefSettings
            {
                CachePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache", "cef"),
                Locale = LanguageManager.CurrentLanguage
            };
            settings.RegisterScheme(new CefCustomScheme
            {
                SchemeName = "local",
                DomainName = "app",
                SchemeHandlerFactory = new CustomSchemeHandlerFactory(Environment.CurrentDirectory)
            });
            return Cef.Initialize(settings);
        }

        // 初始化失败时在 owner 上提示
        public static void Init(object owner)
        {
            if (!Init())
                MessageBoxUtils.Error("浏览器组件初始化失败", owner);
        }

        /// <summary>
        /// 只有退出程序时才关闭 CefSharp；登录窗口切换到主窗口时（isExitApp=false）浏览器仍要继续使用。
        /// </summary>
        public static void Exit(bool isExitApp)
        {
            // CefSharp cannot be initialized again in the same process after Shutdown.
            if (isExitApp && Cef.IsInitialized)
                Cef.Shutdown();
        }
    }
}
