/*
 * Watches for UI thread stalls from a background thread. Once a second, Loop queues a
 * Background-priority stamp on the UI dispatcher and compares the last stamp time with now. The
 * stamp runs only after the UI thread has handled higher-priority work, so a gap of 5 s or more
 * means the thread is stuck or saturated. The first such tick logs process figures along with the
 * label last set by Note, and the first normal tick afterwards logs recovery. Start returns
 * without effect when no Application exists, and Stop ends the loop only after its current sleep.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// UI 假死检测看门狗。
    ///
    /// 每秒 ping 一次 UI 线程,> 5 秒不响应时写一条带当前场景标签、线程数与内存信息的 [UI-FREEZE] 日志,
    /// UI 恢复响应时再记录一条恢复日志。所有调用全部 try/catch,不影响业务逻辑。
    /// </summary>
    public static class UiFreezeWatchdog
    {
        private const int PingIntervalMs = 1000;   // 每秒 ping 一次
        private const int FreezeThresholdMs = 5000;   // > 5 秒不响应视为假死
        private static System.Threading.Thread _thread = null;
        /// <summary>
        /// Volatile so the loop thread sees Stop's write. Start checks it so a running watchdog is
        /// not started twice.
        /// </summary>
        private static volatile bool _running = false;
        private static System.Windows.Threading.Dispatcher _dispatcher = null;
        /// <summary>
        /// UTC ticks of the last stamp that ran on the UI thread. Interlocked is used because a
        /// 64-bit value is not read or written atomically in a 32-bit process.
        /// </summary>
        private static long _lastPongTicks = 0;

        /// <summary>业务代码可以随时打点当前场景标签:UiFreezeWatchdog.Note("模块:步骤");</summary>
        private static volatile string _context = "";
        public static void Note(string context)
        {
            _context = context ?? "";
        }

        /// <summary>启动看门狗(主窗口加载后调用一次即可)。</summary>
        public static void Start()
        {
            try
            {
                if (_running) return;
                _dispatcher = System.Windows.Application.Current != null ? System.Windows.Application.Current.Dispatcher : null;
                if (_dispatcher == null) return;
                _running = true;
                // Seeding with now keeps the first tick from measuring a huge gap from tick 0 and
                // reporting a false freeze.
                System.Threading.Interlocked.Exchange(ref _lastPongTicks, DateTime.UtcNow.Ticks);
                _thread = new System.Threading.Thread(Loop) { IsBackground = true, Name = "UiFreezeWatchdog" };
                _thread.Start();
            }
            catch { }
        }

        public static void Stop() { _running = false; }

        private static void Loop()
        {
            while (_running)
            {
                try
                {
                    // 给 UI 线程"盖章":把 UTC now 写到 _lastPongTicks。
                    // 如果 UI 线程正忙被卡死,盖章动作不会执行,_lastPongTicks 就会和当前 UTC 拉开距离。
                    _dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        System.Threading.Interlocked.Exchange(ref _lastPongTicks, DateTime.UtcNow.Ticks);
                    }), System.Windows.Threading.DispatcherPriority.Background);

                    // This reads the stamp left by earlier pings, so on a responsive UI the gap
                    // stays near the 1 s interval. For example, if the last stamp ran 6.2 s ago,
                    // stalled is about 6200 and a freeze is reported. During a long freeze, one
                    // more stamp is queued each tick.
                    long lastTicks = System.Threading.Interlocked.Read(ref _lastPongTicks);
                    var stalled = (DateTime.UtcNow - new DateTime(lastTicks, DateTimeKind.Utc)).TotalMilliseconds;
                    if (stalled >= FreezeThresholdMs)
                    {
                        // 只在首次卡顿或者"解封"时记录,避免日志刷屏
                        if (!_frozenReported)
                        {
                            _frozenReported = true;
                            ReportFreeze(stalled);
                        }
                    }
                    else if (_frozenReported)
                    {
                        _frozenReported = false;
                        CrashLogger.Log("[UI-FREEZE] UI 已恢复响应(场景: " + _context + ")");
                    }
                }
                catch { }
                // The sleep sits outside the try, so even a failing tick waits a full interval.
                System.Threading.Thread.Sleep(PingIntervalMs);
            }
        }

        /// <summary>
        /// Only the loop thread changes this flag, so one freeze gives a single report however long
        /// it lasts.
        /// </summary>
        private static volatile bool _frozenReported = false;

        private static void ReportFreeze(double stalledMs)
        {
            try
            {
                var proc = System.Diagnostics.Process.GetCurrentProcess();
                var sb = new System.Text.StringBuilder();
                // Memory is shown in MB by dividing bytes by 1048576 (1024 × 1024), dropping any
                // remainder. GetTotalMemory(false) does not force a collection.
                sb.Append("[UI-FREEZE] UI 线程无响应 ≥ ").Append((int)stalledMs).AppendLine(" ms");
                sb.Append("  场景/模块: ").AppendLine(_context);
                sb.Append("  线程数=").Append(proc.Threads.Count)
                  .Append("  工作集=").Append(proc.WorkingSet64 / 1048576).Append("MB")
                  .Append("  GC堆=").Append(GC.GetTotalMemory(false) / 1048576).AppendLine("MB");
                CrashLogger.Log(sb.ToString());
            }
            catch { }
        }
    }
}
