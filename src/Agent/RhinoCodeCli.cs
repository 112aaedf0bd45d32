/*
 * Holds a process-presence check and the result object returned by one backend install call.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace AIDesktopTools.Agent
{
    public static class RhinoCodeCli
    {
        /// <summary>
        /// True when at least one process has the fixed name; any error while enumerating processes
        /// reads as not running.
        /// </summary>
        public static bool IsRhinoRunning()
        {
            try { return Process.GetProcessesByName("Rhino").Length > 0; }
            catch { return false; }
        }
    }

    // 后端安装一次调用的结果。
    public sealed class RhinoBackendInstallResult
    {
        public bool Success { get; set; }
        public string BackendId { get; set; } = "";
        public string Message { get; set; } = "";        // 给人看的首要说明
        public string NextStep { get; set; } = "";        // 「下一步」指引
        public bool ConnectionVerified { get; set; }
    }
}
