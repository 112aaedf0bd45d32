/*
 * Thin wrappers over System.Diagnostics and the network stack: a TCP listener check, shell
 * launches for a URL or a cmd window, and a list of processes whose main windows pass the
 * WindowEnumHelper capture checks. Errors are traced and swallowed, so callers get false, nothing,
 * or a shorter list instead of an exception.
 */
using AIDesktopTools.DataItems;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;

namespace AIDesktopTools.Utils
{
    public static class ProcessUtils
    {
        // 本机是否有程序在该 TCP 端口监听
        public static bool IsPortLisening(int port)
        {
            try
            {
                // Only listening endpoints on any local address are compared; connections that
                // merely use the port as a local or remote end do not count.
                return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ep.Port == port);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[ProcessUtils] 端口检测失败: " + ex.Message);
                return false;
            }
        }

        // 用系统默认浏览器打开网址
        public static void OpenBrowser(string url)
        {
            try
            {
                // UseShellExecute is what lets the shell resolve the URL to its default handler
                // instead of treating it as an executable path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[ProcessUtils] 打开浏览器失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 有可捕获主窗口的进程（本程序除外），按进程名排序，供窗口捕获选择。
        /// </summary>
        public static List<ProcessItem> getMainWindowPrecess()
        {
            var list = new List<ProcessItem>();
            int selfPid = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // This app itself and processes without a titled main window, such as
                    // background processes, are dropped before the costlier window checks.
                    if (p.Id == selfPid || p.MainWindowHandle == IntPtr.Zero || string.IsNullOrWhiteSpace(p.MainWindowTitle))
                        continue;
                    if (!WindowEnumHelper.IsWindowValidForCapture(p.MainWindowHandle) || WindowEnumHelper.IsWindowCloaked(p.MainWindowHandle))
                        continue;
                    list.Add(new ProcessItem(p.ProcessName, p.MainWindowTitle, p.Id, p.MainWindowHandle));
                }
                catch (Exception)
                {
                    // 进程已退出或无权访问时跳过
                }
                finally
                {
                    // Each Process from GetProcesses is disposed whether kept or skipped;
                    // ProcessItem only receives copied values, not the Process.
                    p.Dispose();
                }
            }
            return list.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // 在新的命令行窗口中执行命令（窗口保留，便于查看下载等输出）
        public static void RunCmd(string cmd)
        {
            try
            {
                // /k keeps the window open after the command ends; cmd is appended unquoted, so
                // cmd.exe parses it exactly as written.
                Process.Start(new ProcessStartInfo("cmd.exe", "/k " + cmd) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[ProcessUtils] 执行命令失败: " + ex.Message);
            }
        }
    }
}
