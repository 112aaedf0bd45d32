/*
 * Appends a timestamped line, plus the exception text when one is given, to a per-day file in the
 * logs folder beside the program.
 */
using System;
using System.IO;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// 崩溃/异常日志：追加写入程序目录下 logs\crash_yyyyMMdd.log，自身从不抛出异常。
    /// </summary>
    public static class CrashLogger
    {
        private static readonly object locker = new object();

        public static void Log(string msg, Exception ex = null)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                Directory.CreateDirectory(dir);
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {msg}{(ex == null ? "" : Environment.NewLine + ex)}{Environment.NewLine}";
                // The lock keeps concurrent appends from this process from interleaving or
                // colliding on the same file.
                lock (locker)
                {
                    File.AppendAllText(Path.Combine(dir, $"crash_{DateTime.Now:yyyyMMdd}.log"), line);
                }
            }
            catch
            {
            }
        }
    }
}
