/*
 * Locates or installs a Python interpreter and runs skill scripts from the application's skills
 * folder, always returning a JSON string. FindPython probes the bundled folder, a validated
 * private runtime and then PATH, and caches the first usable file in _pythonPath.
 * EnsurePythonAsync uses that result and only downloads a private runtime when nothing was found,
 * one caller at a time. RunPythonScriptAsync writes the tool arguments to a temporary file and
 * starts the interpreter with the script and that file. Missing scripts, a missing interpreter,
 * timeouts, failing exits and exceptions all become {"error": ...} objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 运行技能脚本：`python &lt;skills&gt;/&lt;脚本&gt; &lt;参数文件&gt;`，参数文件是工具参数的 UTF-8 JSON，
    /// 脚本的 stdout 即工具结果；失败时返回 {"error": ...}。
    /// </summary>
    public static class ScriptExecutor
    {
        /// <summary>
        /// Holds a single permit, so callers that all miss FindPython queue here and only one
        /// runtime download runs at a time.
        /// </summary>
        private static readonly SemaphoreSlim PythonGate = new SemaphoreSlim(1, 1);
        private static string _pythonPath;

        public static string GetSkillsDir()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "skills");
        }

        /// <summary>
        /// 找到可用的 Python 并记住它：随包 runtime\python → 已装好的私有运行时 → PATH 上的 python →
        /// 按 tools\python_runtime.config.json 下载私有运行时。都不可用时抛 PythonUnavailableException。
        /// </summary>
        public static async Task<string> EnsurePythonAsync(CancellationToken ct)
        {
            var found = FindPython();
            if (found != null) return found;

            await PythonGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Checked again after the wait, because an earlier holder of the gate may already
                // have installed the runtime; the waiter then returns that path instead of
                // downloading again.
                if (_pythonPath != null) return _pythonPath;
                var cfg = LoadRuntimeConfig();
                // The config is null on non-Windows systems or when loading fails, so in those
                // cases a failed search always ends in the Offline exception.
                if (cfg == null)
                    throw new PythonUnavailableException(PythonUnavailableException.FailReason.Offline, "Python_Err_Offline");
                _pythonPath = await PythonRuntimeBootstrapper.CreateDefault(cfg).EnsureAsync(cfg, null, ct).ConfigureAwait(false);
                return _pythonPath;
            }
            finally
            {
                PythonGate.Release();
            }
        }

        /// <summary>不下载，只查找已存在的 Python；找不到返回 null。</summary>
        public static string FindPython()
        {
            // The cached path is reused only while the file still exists; otherwise the whole
            // search runs again.
            if (_pythonPath != null && File.Exists(_pythonPath)) return _pythonPath;
            var candidates = new List<string>
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "python", "python.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "python", "bin", "python3")
            };
            var cfg = LoadRuntimeConfig();
            if (cfg != null && RuntimeValidator.TryGetValidRuntime(PythonRuntimeBootstrapper.CreateDefault(cfg).CurrentDir, cfg.RuntimeStamp, out var runtime))
                candidates.Add(runtime);
            // PATH entries are tried after the fixed candidates and in PATH order; blank entries
            // are skipped, and an entry that makes Path.Combine throw is dropped.
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (string.IsNullOrWhiteSpace(dir)) continue;
                foreach (var name in IsWindows ? new[] { "python.exe", "python3.exe" } : new[] { "python3", "python" })
                {
                    try { candidates.Add(Path.Combine(dir.Trim(), name)); } catch { }
                }
            }
            foreach (var c in candidates)
            {
                try
                {
                    // WindowsApps 里 0 字节的 python.exe 是商店别名，不是真正的解释器。
                    var info = new FileInfo(c);
                    // The first candidate that exists and has a non-zero length wins and is cached
                    // by the assignment.
                    if (info.Exists && info.Length > 0) return _pythonPath = c;
                }
                catch { }
            }
            return null;
        }

        public static async Task<string> RunPythonScriptAsync(string relScript, string argsJson, int timeoutMs = 180000)
        {
            // Forward slashes in the relative name become the platform separator, so "a/b.py" also
            // works on Windows.
            var script = Path.Combine(GetSkillsDir(), relScript.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(script)) return ErrorJson("脚本不存在: " + script);

            string python;
            try { python = await EnsurePythonAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (PythonUnavailableException ex) { return ErrorJson(LanguageManager.GetString(ex.MessageKey)); }

            // A GUID in "N" form gives each run its own file, so parallel calls do not overwrite
            // each other's arguments.
            var argsFile = Path.Combine(Path.GetTempPath(), "dt_skill_" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                // Written without a byte-order mark; blank input becomes "{}" so the script always
                // receives a JSON object.
                File.WriteAllText(argsFile, string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson, new UTF8Encoding(false));
                var psi = new ProcessStartInfo
                {
                    FileName = python,
                    Arguments = "\"" + script + "\" \"" + argsFile + "\"",
                    WorkingDirectory = Path.GetDirectoryName(script),
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = new UTF8Encoding(false),
                    StandardErrorEncoding = new UTF8Encoding(false)
                };
                // These make Python read and write UTF-8, matching the decoders set above, so
                // non-ASCII text survives the pipes.
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                psi.EnvironmentVariables["PYTHONUTF8"] = "1";
                using (var p = Process.Start(psi))
                {
                    // Both pipes are drained before the wait starts; if they were read only after
                    // exit, a child that filled a pipe buffer would block and then hit the
                    // timeout.
                    var stdout = p.StandardOutput.ReadToEndAsync();
                    var stderr = p.StandardError.ReadToEndAsync();
                    // The blocking timed wait runs on a pool thread so the async caller is not
                    // blocked. With the default of 180000 ms the message reads "180s", and integer
                    // division shows 1500 ms as "1s".
                    if (!await Task.Run(() => p.WaitForExit(timeoutMs)).ConfigureAwait(false))
                    {
                        try { p.Kill(); } catch { }
                        return ErrorJson("脚本执行超时 (" + timeoutMs / 1000 + "s): " + relScript);
                    }
                    p.WaitForExit();
                    var output = (await stdout.ConfigureAwait(false) ?? "").Trim();
                    var error = (await stderr.ConfigureAwait(false) ?? "").Trim();
                    // Output is passed through unchanged on exit code 0, or on a non-zero exit
                    // when the script already printed a JSON object with an "error" field.
                    if (p.ExitCode == 0 || HasErrorField(output)) return output;
                    // Otherwise the message comes from stderr first, then stdout, then the bare
                    // exit code.
                    return ErrorJson(error.Length > 0 ? error : (output.Length > 0 ? output : "exit code " + p.ExitCode));
                }
            }
            catch (Exception ex)
            {
                return ErrorJson("脚本执行失败: " + ex.Message);
            }
            finally
            {
                // Runs on every path, including the timeout return; a failed delete is ignored.
                try { File.Delete(argsFile); } catch { }
            }
        }

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static PythonRuntimeConfig LoadRuntimeConfig()
        {
            if (!IsWindows) return null;   // 私有运行时是 Windows 嵌入版 Python
            try { return PythonRuntimeConfig.LoadDefault(); }
            catch { return null; }
        }

        /// <summary>
        /// True only when the output parses as a JSON object that has an "error" key; plain text or
        /// a JSON array fails to parse and gives false.
        /// </summary>
        private static bool HasErrorField(string output)
        {
            try { return JObject.Parse(output)["error"] != null; }
            catch { return false; }
        }

        /// <summary>
        /// The serializer escapes the message, so a quote inside it comes out as \" and the result
        /// stays valid single-line JSON.
        /// </summary>
        private static string ErrorJson(string message)
        {
            return new JObject { ["error"] = message }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
