/*
 * Sets up the WPF application. Construction selects the default render mode, creates a dispatcher
 * queue controller for the UI thread and hooks three sources of unhandled exceptions, each of
 * which is written through CrashLogger. Dispatcher exceptions are also traced, but only those
 * whose message mentions DependencySource are marked handled. Unobserved task exceptions are
 * marked observed, and AppDomain exceptions are only logged. Language setup runs at startup, after
 * the base startup.
 */
using CefSharp;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Interop;
using WindowsRuntimeHelpers;

using AIDesktopTools.Windows;
using AIDesktopTools.Utils;

namespace AIDesktopTools
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a field so the App instance holds on to the controller for the thread that
        /// constructed it.
        /// </summary>
        global::Windows.System.DispatcherQueueController _controller;
        public App()
        {
            RenderOptions.ProcessRenderMode = RenderMode.Default;
            _controller = CoreMessagingHelper.CreateDispatcherQueueControllerForCurrentThread();
            // 全局异常捕获：防止跨线程 UI 异常导致整个应用崩溃
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += App_DomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += App_UnobservedTaskException;
        }

        /// <summary>AppDomain 级别：崩溃前写日志 / 后台线程未处理异常最后防线</summary>
        private void App_DomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            // ExceptionObject need not be an Exception; such a value is wrapped in a new Exception
            // carrying its ToString text, or a fixed placeholder when it is null.
            CrashLogger.Log($"AppDomain.UnhandledException IsTerminating={e.IsTerminating}", ex ?? new Exception(e.ExceptionObject?.ToString() ?? "unknown non-Exception throw"));
        }

        /// <summary>未观察的 Task 异常（async void 没有 catch 的那种）</summary>
        private void App_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            CrashLogger.Log("TaskScheduler.UnobservedTaskException", e.Exception);
            e.SetObserved(); // 标记为已观察，防止进程退出
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            var ex = e.Exception;
            var msg = $"[App] 未处理异常: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}";
            if (ex.InnerException != null)
            {
                // Only one level of inner exception goes into the trace text; CrashLogger still
                // receives the full exception object.
                msg += $"\n--- InnerException ---\n{ex.InnerException.GetType().Name}: {ex.InnerException.Message}\n{ex.InnerException.StackTrace}";
            }
            Trace.WriteLine(msg);
            CrashLogger.Log("DispatcherUnhandledException", ex); // 关键：先把堆栈写到文件，再判断要不要吞掉

            // DependencySource 异常不视为致命，继续运行
            if (ex.Message.Contains("DependencySource") || (ex.InnerException != null && ex.InnerException.Message.Contains("DependencySource")))
            {
                Trace.WriteLine("[App] DependencySource 跨线程异常已捕获，不闪退");
                e.Handled = true;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            LanguageManager.Initialize();
        }
    }
}
