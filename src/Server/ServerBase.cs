using System;
using System.Diagnostics;
using System.IO;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// 本地服务基类：用程序目录 python 文件夹里的 Python 启动服务脚本，退出时关闭。
    /// </summary>
    public class ServerBase
    {
        private Process serverProcess;

        /// <summary>
        /// 启动服务脚本；已在运行则不重复启动。isHideWindow 为 true 时不显示控制台窗口。
        /// </summary>
        protected void StartServer(bool isHideWindow)
        {
            try
            {
                // A process that has exited is replaced. A live one is kept.
                if (serverProcess != null && !serverProcess.HasExited) return;
                // SDWebUI 的 API 服务 python\SDWebUIAPI\main.py
                string bootFile = SDWebUIServer.boot_file_api;
                if (!File.Exists(bootFile))
                {
                    Trace.WriteLine("服务脚本不存在: " + bootFile);
                    return;
                }
                // python 目录下自带的 Python，没有时用系统 PATH 里的 python
                string python = Path.Combine(Environment.CurrentDirectory, "python", "python.exe");
                if (!File.Exists(python)) python = "python";
                // The script path is quoted so paths with spaces stay one argument.
                var psi = new ProcessStartInfo(python, "\"" + bootFile + "\"")
                {
                    WorkingDirectory = Path.GetDirectoryName(bootFile),
                    UseShellExecute = false,
                    CreateNoWindow = isHideWindow,
                };
                serverProcess = Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Failures are only logged, and serverProcess keeps its earlier value.
                Trace.WriteLine("启动服务失败: " + ex.Message);
            }
        }

        /// <summary>关闭由 StartServer 启动的服务进程。</summary>
        public void CloseServer()
        {
            try
            {
                if (serverProcess != null && !serverProcess.HasExited) serverProcess.Kill();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("关闭服务失败: " + ex.Message);
            }
            // Cleared even when Kill throws.
            serverProcess = null;
        }
    }
}
