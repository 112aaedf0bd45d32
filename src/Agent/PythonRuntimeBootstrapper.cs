/*
 * Installs a private embedded Python runtime under a per-user folder and returns the path of its
 * python.exe, keeping one versioned directory per stamp. EnsureAsync holds a named cross-process
 * semaphore and reuses the current directory if RuntimeValidator accepts it. Otherwise it clears
 * leftovers, downloads and hash-checks the zip, extracts it into a random staging directory,
 * enables site in the .pth file, runs get-pip.py, writes pip.ini and version.txt, validates the
 * result and swaps staging into place. On every failure path the staging directory and cached zip
 * are deleted, and the error is surfaced as PythonUnavailableException with a reason and a
 * resource key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Carries a reason code that callers can branch on, plus a localisation key that is also used
    /// as the exception message; the second constructor keeps the underlying failure as
    /// InnerException.
    /// </summary>
    public sealed class PythonUnavailableException : Exception
    {
        public enum FailReason { Offline, VerifyFailed, Cancelled, PipBootstrapFailed }
        public FailReason Reason { get; }
        public string MessageKey { get; }   // 绑定本地化资源的键，如 "Python_Err_Offline"
        public PythonUnavailableException(FailReason reason, string messageKey) : base(messageKey)
        { Reason = reason; MessageKey = messageKey; }
        public PythonUnavailableException(FailReason reason, string messageKey, Exception inner) : base(messageKey, inner)
        { Reason = reason; MessageKey = messageKey; }
    }

    /// <summary>
    /// A single progress report. Percent is set only during Downloading, and only when the response
    /// gives a positive Content-Length; otherwise it stays null.
    /// </summary>
    public sealed class BootstrapProgress
    {
        public enum BootPhase { Downloading, Extracting, InstallingPip, Configuring }
        public BootPhase Phase { get; set; }
        public int? Percent { get; set; }      // Downloading 时有值
        public string MessageKey { get; set; } // 各阶段文案资源键
    }

    /// <summary>
    /// Each instance is bound to one root and one stamp, and every path it builds derives from
    /// these two. For example, stamp S gives CurrentDir root\python-S.
    /// </summary>
    public sealed class PythonRuntimeBootstrapper
    {
        /// <summary>
        /// Name of the session-wide semaphore that serialises installs; the Local\ prefix limits
        /// contention to processes in the current session.
        /// </summary>
        const string MutexName = @"Local\DesignToolbox.PythonBootstrap";
        readonly string _root, _stamp;

        public PythonRuntimeBootstrapper(string runtimeRoot, string stamp)
        { _root = runtimeRoot; _stamp = stamp; }

        /// <summary>
        /// Final location of the runtime for this stamp. Staging and retired directories are
        /// siblings whose names add a suffix to this name.
        /// </summary>
        public string CurrentDir => Path.Combine(_root, "python-" + _stamp);

        /// <summary>每次准备一个全新的暂存目录。暂存路径带随机后缀，
        /// 因此上次异常退出遗留的 .staging-* 残留永远不会命中当次路径，
        /// 残留由 ReconcileEntrance 清除，这里只返回全新路径。</summary>
        public string NewStagingDir() =>
            Path.Combine(_root, "python-" + _stamp + ".staging-" + Guid.NewGuid().ToString("N"));

        /// <summary>下载缓存同理：随机名；残留由 ReconcileEntrance 清除。</summary>
        string NewCacheZip() =>
            Path.Combine(_root, ".cache", "python-" + Guid.NewGuid().ToString("N") + ".zip");

        /// <summary>入口协调：清 .staging-*、.retired-* 残留，
        /// 以及其它版本的 python-* 目录（留当前版本，删其它），并清空 .cache。
        /// 删除失败一律忽略，绝不能让启动失败。</summary>
        public void ReconcileEntrance()
        {
            // The outer try swallows errors from enumerating the root itself, so reconciliation
            // never aborts the caller.
            try
            {
                if (!Directory.Exists(_root)) return;
                foreach (var dir in Directory.GetDirectories(_root))
                {
                    string name = Path.GetFileName(dir);
                    // Matching uses Contains, so a directory counts as staging or retired wherever
                    // the marker appears in its name.
                    bool isStaging = name.Contains(".staging-");
                    bool isRetired = name.Contains(".retired-");
                    // 仅匹配 python-* 命名空间下的其它版本，绝不动其它无关目录。
                    bool isOtherVersion = name.StartsWith("python-") && !isStaging && !isRetired
                                          && name != ("python-" + _stamp);
                    // Example with stamp S: python-S stays, while python-T and
                    // python-S.staging-abc are deleted. A folder named tools is left alone because
                    // it lacks the python- prefix.
                    if (isStaging || isRetired || isOtherVersion)
                    {
                        try { Directory.Delete(dir, true); } catch { /* 占用中就算了 */ }
                    }
                }
                // Only top-level files inside .cache are removed; the .cache directory itself is
                // kept for the next download.
                string cache = Path.Combine(_root, ".cache");
                if (Directory.Exists(cache))
                {
                    foreach (var f in Directory.GetFiles(cache))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
            }
            catch { /* 协调是尽力而为，绝不失败 */ }
        }

        /// <summary>
        /// The default root is a fixed subfolder of the per-user local application data folder, and
        /// the stamp comes from the config.
        /// </summary>
        public static PythonRuntimeBootstrapper CreateDefault(PythonRuntimeConfig cfg)
            => new PythonRuntimeBootstrapper(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesignToolbox", "runtime"),
                cfg.RuntimeStamp);

        public async Task<string> EnsureAsync(PythonRuntimeConfig cfg, IProgress<BootstrapProgress> progress,
                                              CancellationToken ct)
        {
            // The root and .cache are created before locking so the download target folder exists.
            // This is harmless if another process creates them at the same time.
            Directory.CreateDirectory(_root);
            Directory.CreateDirectory(Path.Combine(_root, ".cache"));

            // 跨进程互斥：两个并发启动不能同时改同一个运行时目录
            using (var mutex = new Semaphore(1, 1, MutexName))
            {
                // held records whether this call took the count, so finally releases only what was
                // actually acquired.
                bool held = false;
                try
                {
                    // Waits up to 10 minutes for another process's install; the semaphore has no
                    // owning thread, so it may be released after awaits resume elsewhere.
                    try { held = mutex.WaitOne(TimeSpan.FromMinutes(10)); }
                    catch (AbandonedMutexException) { held = true; }

                    // If the 10-minute wait expires without the lock, the call ends here with the
                    // Python_Err_Busy key rather than waiting indefinitely.
                    if (!held)
                        throw new PythonUnavailableException(PythonUnavailableException.FailReason.PipBootstrapFailed, "Python_Err_Busy");

                    // 对于并发重复启动：等锁期间另一进程可能已装好，直接复用
                    string already;
                    // Checked after taking the lock, so a runtime finished by another process
                    // during the wait is reused instead of reinstalled.
                    if (RuntimeValidator.TryGetValidRuntime(CurrentDir, _stamp, out already))
                        return already;

                    // 入口协调：在开始任何工作前清掉上次异常退出留下的残留和旧缓存。
                    ReconcileEntrance();

                    // 每次用全新的随机路径；上次可能异常退出留下的残留
                    // 因命名不同而不会被当成「已有的运行时」，也会被 ReconcileEntrance 回收。
                    string staging = NewStagingDir();
                    // Both names use fresh GUIDs, so nothing left by an earlier run can collide
                    // with them.
                    string cacheZip = NewCacheZip();

                    try
                    {
                        // A token that is already cancelled stops the call before any network work
                        // starts.
                        ct.ThrowIfCancellationRequested();

                        // ── 下载 ──
                        await DownloadAsync(cfg.RenderEmbedZipUrl(), cacheZip, progress, ct).ConfigureAwait(false);
                        // The config lowercases the expected hash and OfFile returns lowercase
                        // hex, so plain equality is enough. A mismatched zip is deleted before the
                        // exception is thrown.
                        if (Sha256Util.OfFile(cacheZip) != cfg.EmbedZipSha256)
                        {
                            TryDelete(cacheZip);
                            throw new PythonUnavailableException(PythonUnavailableException.FailReason.VerifyFailed, "Python_Err_VerifyFailed");
                        }

                        // ── 解压到 staging，并把 pth 里的 import site 去掉 # ──
                        progress?.Report(new BootstrapProgress { Phase = BootstrapProgress.BootPhase.Extracting, MessageKey = "Python_Phase_Extracting" });
                        Directory.CreateDirectory(staging);
                        // Extracts into the freshly created, empty staging directory, so no
                        // existing entries are overwritten.
                        ZipFile.ExtractToDirectory(cacheZip, staging);
                        string pth = Path.Combine(staging, cfg.PthFileName);
                        // A missing .pth file aborts with the pip-failure key before any patching
                        // is attempted.
                        if (!File.Exists(pth)) throw new PythonUnavailableException(PythonUnavailableException.FailReason.PipBootstrapFailed, "Python_Err_PipFailed");
                        // The patched text is written back as UTF-8 without a byte order mark.
                        File.WriteAllText(pth, PthPatcher.EnableSite(File.ReadAllText(pth)), new UTF8Encoding(false));

                        // ── 装 pip（用项目内的 get-pip.py 副本）──
                        progress?.Report(new BootstrapProgress { Phase = BootstrapProgress.BootPhase.InstallingPip, MessageKey = "Python_Phase_Pip" });
                        // get-pip.py is read from the application's Resources\python folder and
                        // must match GetPipSha256 before it is run.
                        string getPip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "python", "get-pip.py");
                        if (!File.Exists(getPip) || Sha256Util.OfFile(getPip) != cfg.GetPipSha256)
                            throw new PythonUnavailableException(PythonUnavailableException.FailReason.VerifyFailed, "Python_Err_VerifyFailed");
                        // Runs the staged interpreter on get-pip.py with a 120-second limit. A
                        // non-zero exit or a timeout becomes PipBootstrapFailed, and cancellation
                        // kills the child process.
                        RunChecked(Path.Combine(staging, "python.exe"),
                                   "\"" + getPip + "\" --no-warn-script-location --disable-pip-version-check",
                                   timeoutMs: 120_000, ct);

                        // ── 写 pip.ini、写版本戳 ──
                        progress?.Report(new BootstrapProgress { Phase = BootstrapProgress.BootPhase.Configuring, MessageKey = "Python_Phase_Configuring" });
                        File.WriteAllText(Path.Combine(staging, "pip.ini"), cfg.RenderPipIni(), new UTF8Encoding(false));
                        // version.txt holds the stamp that TryGetValidRuntime later compares after
                        // trimming, which ties the directory to this config.
                        File.WriteAllText(Path.Combine(staging, "version.txt"), _stamp, new UTF8Encoding(false));

                        string _;
                        // Staging is checked with the same test used for reuse, so only a
                        // directory that passes it is moved into CurrentDir.
                        if (!RuntimeValidator.TryGetValidRuntime(staging, _stamp, out _))
                            throw new PythonUnavailableException(PythonUnavailableException.FailReason.PipBootstrapFailed, "Python_Err_PipFailed");

                        // ── 原子切换：旧目录先改名为 .retired-*，再把 staging 移到原名。
                        //    若移动 staging 失败则把旧目录搬回来；删不掉的 .retired-*
                        //    由 ReconcileEntrance 清除。
                        string staleRetired = null;
                        // Example: an existing python-S is renamed to python-S.retired-guid,
                        // staging becomes python-S, and the retired copy is then deleted. If that
                        // delete fails, the next ReconcileEntrance removes it.
                        if (Directory.Exists(CurrentDir))
                        {
                            staleRetired = CurrentDir + ".retired-" + Guid.NewGuid().ToString("N");
                            Directory.Move(CurrentDir, staleRetired);
                        }
                        try { Directory.Move(staging, CurrentDir); }
                        catch
                        {
                            if (staleRetired != null) // 搬回去，别留空目录
                                try { Directory.Move(staleRetired, CurrentDir); } catch { }
                            throw;
                        }
                        if (staleRetired != null) try { Directory.Delete(staleRetired, true); } catch { }

                        TryDelete(cacheZip);
                        // The returned path points into CurrentDir, because the staging path no
                        // longer exists after the move.
                        return Path.Combine(CurrentDir, "python.exe");
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Cancellation requested through the caller's token, whether it came from
                        // the early check, the download or RunChecked, maps to Cancelled after
                        // cleanup.
                        TryDeleteDir(staging); TryDelete(cacheZip);
                        throw new PythonUnavailableException(PythonUnavailableException.FailReason.Cancelled, "Python_Err_Cancelled");
                    }
                    catch (OperationCanceledException ex) // HttpClient 超时
                    {
                        // An OperationCanceledException while the token is not cancelled is
                        // treated as an HttpClient timeout and reported as Offline.
                        TryDeleteDir(staging); TryDelete(cacheZip);
                        throw new PythonUnavailableException(PythonUnavailableException.FailReason.Offline, "Python_Err_Offline", ex);
                    }
                    catch (PythonUnavailableException)
                    {
                        // Failures that are already classified pass through unchanged after
                        // cleanup.
                        TryDeleteDir(staging); TryDelete(cacheZip);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other error, such as a non-success HTTP status, an IO error or a
                        // failed directory move, is reported as Offline with the original
                        // exception kept as InnerException.
                        TryDeleteDir(staging); TryDelete(cacheZip);
                        throw new PythonUnavailableException(PythonUnavailableException.FailReason.Offline, "Python_Err_Offline", ex);
                    }
                }
                finally
                {
                    // Released only if acquired, because releasing beyond the maximum count throws.
                    if (held) mutex.Release();
                }
            }
        }

        /// <summary>
        /// Streams the response to dest in 64 KB chunks, so the whole body is never held in memory.
        /// EnsureSuccessStatusCode throws on a non-success status, and EnsureAsync reports that as
        /// Offline.
        /// </summary>
        static async Task DownloadAsync(string url, string dest, IProgress<BootstrapProgress> progress, CancellationToken ct)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                long? total = resp.Content.Headers.ContentLength;
                using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                {
                    var buf = new byte[65536]; long read = 0; int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await fs.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                        read += n;
                        // Example: 32 MB read of a 64 MB total gives Percent 50. The product
                        // read*100 is computed as a long, so large sizes do not overflow before
                        // the division.
                        if (total.HasValue && total.Value > 0)
                            progress?.Report(new BootstrapProgress { Phase = BootstrapProgress.BootPhase.Downloading,
                                Percent = (int)(read * 100 / total.Value), MessageKey = "Python_Phase_Downloading" });
                    }
                }
            }
        }

        /// <summary>
        /// Polls every 250 ms so the token is honoured between waits. timeoutMs is counted down by
        /// the poll interval, so 120000 allows 480 polls.
        /// </summary>
        static void RunChecked(string exe, string args, int timeoutMs, CancellationToken ct)
        {
            var psi = new ProcessStartInfo { FileName = exe, Arguments = args, UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (var p = new Process { StartInfo = psi })
            {
                // 必须异步读输出管道：同步读取时管道写满会让子进程阻塞，等于假死。
                // 这里只排空输出、不保留；只依赖退出码判成败。
                p.OutputDataReceived += (_, __) => { };
                p.ErrorDataReceived += (_, __) => { };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                while (!p.WaitForExit(250))
                {
                    // On cancellation the child is killed first, then OperationCanceledException
                    // is thrown, which EnsureAsync maps to Cancelled.
                    if (ct.IsCancellationRequested) { try { p.Kill(); } catch { } ct.ThrowIfCancellationRequested(); }
                    timeoutMs -= 250;
                    if (timeoutMs <= 0)
                    {
                        try { p.Kill(); } catch { }
                        throw new PythonUnavailableException(PythonUnavailableException.FailReason.PipBootstrapFailed, "Python_Err_PipFailed");
                    }
                }
                // WaitForExit() 无参形式确保异步输出流已排空，避免丢尾
                p.WaitForExit();
                // Success is judged only by exit code 0, since the drained output is discarded.
                if (p.ExitCode != 0) throw new PythonUnavailableException(PythonUnavailableException.FailReason.PipBootstrapFailed, "Python_Err_PipFailed");
            }
        }
        /// <summary>
        /// Best-effort cleanup helpers: missing paths and delete errors are ignored, so cleanup
        /// inside a catch block never replaces the exception being rethrown.
        /// </summary>
        static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }
        static void TryDeleteDir(string d) { try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch { } }
    }
}
