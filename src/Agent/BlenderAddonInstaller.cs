/*
 * Installs the Blender-side addon script into Blender's per-user addons folder. It also checks
 * whether the addon's loopback TCP server is the expected version, and prepares the Python
 * launcher for the blender-mcp stdio server. The compatibility check first reads the OS listener
 * table without sending anything, then sends one JSON "get_capabilities" command and validates the
 * protocol version and command list. Runtime preparation tries, in order, a bundled Python that
 * can already import blender_mcp.server, a pip install of the package spec into that Python, and
 * finally installing uv and resolving uvx. Two static caches hold the last resolved uvx and Python
 * paths; each is re-verified by starting a process before reuse, and a one-slot semaphore
 * serializes uvx installation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Globalization;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Installs and manages the Blender MCP addon.
    /// </summary>
    public static class BlenderAddonInstaller
    {
        /// <summary>
        /// Relative to the app base directory; it is copied as the package's __init__.py, so
        /// Blender loads it as a package folder named blender_mcp.
        /// </summary>
        private const string ADDON_RESOURCE = "Resources/blender_addon/addon.py";
        /// <summary>
        /// Passed to pip as both the spec and the display label when installing uv, the package
        /// that supplies uvx.
        /// </summary>
        private const string UV_PACKAGE = "uv";
        /// <summary>
        /// Fallback pip spec when the runtime config gives none; also matched against server args
        /// and command file names to detect the default runner.
        /// </summary>
        private const string BLENDER_MCP_PACKAGE = "blender-mcp";
        /// <summary>
        /// Looked up with find_spec in the import test, and run with "python -m" in the server
        /// config.
        /// </summary>
        private const string BLENDER_MCP_MODULE = "blender_mcp.server";

        /// <summary>
        /// One slot, so only one EnsureUvxAsync runs the pip install at a time; callers that waited
        /// re-resolve before installing again.
        /// </summary>
        private static readonly SemaphoreSlim UvxInstallGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Each resolver re-tests its cached path before returning it, so a deleted or broken
        /// executable falls through to a fresh search.
        /// </summary>
        private static string _resolvedUvxPath = null;
        private static string _resolvedBlenderMcpPython = null;
        // Addon-server port.
        public const int DefaultMcpPort = 17654;
        /// <summary>
        /// The older ports are only probed passively through the listener table, to explain why the
        /// current port is silent; nothing is ever sent to them.
        /// </summary>
        public const int LegacyMcpPort = 9876;
        public const int PreviousDesignToolboxMcpPort = 9878;
        public const int RecentDesignToolboxMcpPort = 23878;
        /// <summary>
        /// Minimum "protocol_version" in the get_capabilities result; a missing value counts as 0
        /// and fails.
        /// </summary>
        public const int RequiredAddonProtocolVersion = 2;

        /// <summary>
        /// Returns folder names (not full paths) under the roaming Blender directory, highest first
        /// by text order; returns an empty list when that directory is absent.
        /// </summary>
        public static List<string> DetectBlenderPaths()
        {
            var results = new List<string>();
            var basePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Blender Foundation", "Blender");

            if (!Directory.Exists(basePath))
                return results;

            foreach (var dir in Directory.GetDirectories(basePath))
            {
                var folder = Path.GetFileName(dir);
                // Blender version folders look like 3.6, 4.0, etc.
                if (folder.Contains("."))
                    results.Add(folder);
            }

            // Descending ordinal comparison works by character, not by number: "4.2" sorts before
            // "4.10" because '2' > '1'.
            results.Sort((a, b) => string.Compare(b, a, StringComparison.OrdinalIgnoreCase));
            return results;
        }

        public static string GetAddonsDir(string blenderVersion)
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Blender Foundation", "Blender",
                blenderVersion, "scripts", "addons");
        }

        /// <summary>
        /// Overwrites any existing copy and creates the blender_mcp folder as needed; any IO error
        /// is logged and returns false instead of throwing.
        /// </summary>
        public static bool InstallAddon(string blenderVersion)
        {
            try
            {
                var sourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ADDON_RESOURCE);
                if (!File.Exists(sourcePath))
                {
                    Trace.WriteLine($"[BlenderAddon] Source not found: {sourcePath}");
                    return false;
                }

                var addonsDir = GetAddonsDir(blenderVersion);
                var destDir = Path.Combine(addonsDir, "blender_mcp");
                var destPath = Path.Combine(destDir, "__init__.py");

                if (!Directory.Exists(destDir))
                    Directory.CreateDirectory(destDir);

                File.Copy(sourcePath, destPath, true);
                Trace.WriteLine($"[BlenderAddon] Installed to {destPath}");
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[BlenderAddon] Install failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Checks only the first entry from DetectBlenderPaths, which is the highest version by
        /// text order; returns false when no version folders exist.
        /// </summary>
        public static bool IsAddonInstalled()
        {
            var versions = DetectBlenderPaths();
            return versions.Count > 0 && IsAddonInstalled(versions[0]);
        }

        public static bool IsAddonInstalled(string blenderVersion)
        {
            try
            {
                var addonsDir = GetAddonsDir(blenderVersion);
                var initPath = Path.Combine(addonsDir, "blender_mcp", "__init__.py");
                return File.Exists(initPath);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches processes by the name "blender" only; this says nothing about whether the addon
        /// server inside Blender is running.
        /// </summary>
        public static bool IsBlenderRunning()
        {
            try
            {
                var procs = Process.GetProcessesByName("blender");
                return procs.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when the DesignToolbox MCP listens on the current unified port.
        /// </summary>
        public static bool IsAddonServerListening()
        {
            return IsPortListening(DefaultMcpPort);
        }

        /// <summary>
        /// Checks whether the running Blender service is the current DesignToolbox
        /// addon, not merely another MCP service that owns port 17654 after a
        /// version upgrade.
        /// </summary>
        public static (bool success, string message) CheckAddonServerCompatibility(int timeoutMs = 2000)
        {
            // Non-positive timeouts become 2000 ms; WaitOne(0) returns immediately, so a zero
            // would fail the connect at once.
            if (timeoutMs <= 0)
                timeoutMs = 2000;

            // The older ports only feed the hint text. Example: a listener on 9876 alone adds the
            // legacy-port sentence and the closing note that the current port is 17654.
            if (!IsAddonServerListening())
            {
                var stale = "";
                if (IsPortListening(LegacyMcpPort))
                    stale += $" A service is still listening on legacy port {LegacyMcpPort};";
                if (IsPortListening(PreviousDesignToolboxMcpPort))
                    stale += $" an older DesignToolbox Blender MCP service is still listening on port {PreviousDesignToolboxMcpPort};";
                if (IsPortListening(RecentDesignToolboxMcpPort))
                    stale += $" an older DesignToolbox Blender MCP service is still listening on port {RecentDesignToolboxMcpPort};";
                if (!string.IsNullOrEmpty(stale))
                    stale += $" DesignToolbox Blender MCP now uses port {DefaultMcpPort}.";

                return (false, $"Blender MCP add-on is not listening on port {DefaultMcpPort}.{stale} Reinstall the Blender add-on from DesignToolbox, restart Blender, and make sure the BlenderMCP panel shows port {DefaultMcpPort}.");
            }

            try
            {
                // Connect timeouts, socket errors and unparseable JSON all throw here and end in
                // the catch below as a failed check.
                var response = SendAddonJsonCommand("get_capabilities", timeoutMs);
                if (response == null)
                    return (false, "Blender MCP add-on returned no data.");

                // Any status other than "success" (case-insensitive), including a missing one,
                // fails; the error text falls back to the whole response JSON.
                if (!string.Equals(response["status"]?.ToString(), "success", StringComparison.OrdinalIgnoreCase))
                {
                    var err = response["message"]?.ToString() ?? response.ToString();
                    // An "unknown command type" reply means some server answered on the port but
                    // has no get_capabilities, so it is reported as a different service rather
                    // than as a generic failure.
                    if (LooksLikeWrongBlenderService(err))
                    {
                        return (false, $"Port {DefaultMcpPort} is open, but it is not the current DesignToolbox Blender MCP add-on. Reinstall the Blender add-on from DesignToolbox, restart Blender, and make sure the BlenderMCP panel shows port {DefaultMcpPort}. Raw error: {err}");
                    }

                    return (false, $"Blender MCP add-on capability check failed: {err}");
                }

                var result = response["result"] as JObject;
                // A missing result object or protocol_version counts as 0. For example,
                // {"protocol_version":1} fails against the required 2, and a non-numeric value
                // throws into the catch.
                if ((result?["protocol_version"]?.Value<int>() ?? 0) < RequiredAddonProtocolVersion)
                {
                    var addonVersion = result?["addon_version"]?.ToString() ?? "unknown";
                    return (false, $"Blender MCP add-on is outdated ({addonVersion}). Reinstall it from DesignToolbox and restart Blender.");
                }

                var commands = result?["commands"] as JArray;
                // Both command names must appear in the "commands" array; a missing array fails
                // both checks.
                if (!HasCommand(commands, "get_scene_info") || !HasCommand(commands, "get_sketchfab_status"))
                    return (false, "Blender MCP add-on is missing required commands. Reinstall it from DesignToolbox and restart Blender.");

                return (true, "");
            }
            catch (Exception ex)
            {
                return (false, $"Blender MCP add-on capability check failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens a fresh loopback connection for each call and writes one compact UTF-8 JSON object
        /// {"type":...,"params":{}} with no framing. It parses only the bytes returned by a single
        /// read.
        /// </summary>
        private static JObject SendAddonJsonCommand(string commandType, int timeoutMs)
        {
            using (var client = new TcpClient())
            {
                var connect = client.BeginConnect(IPAddress.Loopback, DefaultMcpPort, null, null);
                try
                {
                    // BeginConnect plus WaitOne bounds the connect time, which ReceiveTimeout and
                    // SendTimeout do not cover; EndConnect rethrows a refused connection.
                    if (!connect.AsyncWaitHandle.WaitOne(timeoutMs))
                        throw new TimeoutException("Timed out connecting to Blender MCP add-on.");
                    client.EndConnect(connect);
                }
                finally
                {
                    // Releases the wait handle whether the connect finished or timed out.
                    connect.AsyncWaitHandle.Close();
                }

                client.ReceiveTimeout = timeoutMs;
                client.SendTimeout = timeoutMs;

                using (var stream = client.GetStream())
                {
                    var command = new JObject
                    {
                        ["type"] = commandType,
                        ["params"] = new JObject()
                    };
                    var buffer = new UTF8Encoding(false).GetBytes(command.ToString(Formatting.None));
                    stream.Write(buffer, 0, buffer.Length);
                    stream.Flush();

                    var response = new byte[32768];
                    // The reply must arrive within one read of at most 32768 bytes; a partial
                    // reply makes JObject.Parse throw, which the caller reports as a failed check.
                    var read = stream.Read(response, 0, response.Length);
                    // Zero bytes means the server closed without replying; the caller turns null
                    // into "returned no data".
                    if (read <= 0)
                        return null;

                    return JObject.Parse(Encoding.UTF8.GetString(response, 0, read));
                }
            }
        }

        /// <summary>
        /// Entries are compared through ToString, case-insensitively; a null array or a blank name
        /// returns false.
        /// </summary>
        private static bool HasCommand(JArray commands, string commandName)
        {
            if (commands == null || string.IsNullOrWhiteSpace(commandName))
                return false;

            foreach (var item in commands)
            {
                if (string.Equals(item?.ToString(), commandName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static bool LooksLikeWrongBlenderService(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            var lower = message.ToLowerInvariant();
            return lower.Contains("unknown command type");
        }


        /// <summary>
        /// True when this port has a loopback or wildcard listener. Nothing is
        /// sent to the port, so another MCP plugin on the same port is never
        /// written to.
        /// </summary>
        private static bool IsPortListening(int port)
        {
            // Reads the OS listener table; any failure falls to false, so "not listening" can also
            // mean the table could not be read.
            try
            {
                var properties = IPGlobalProperties.GetIPGlobalProperties();
                var listeners = properties.GetActiveTcpListeners();

                foreach (var endpoint in listeners)
                {
                    if (endpoint.Port == port)
                    {
                        // Listeners bound to a specific non-loopback address are ignored, because
                        // SendAddonJsonCommand only connects to IPAddress.Loopback.
                        if (IPAddress.IsLoopback(endpoint.Address) ||
                            endpoint.Address.Equals(IPAddress.Any) ||
                            endpoint.Address.Equals(IPAddress.IPv6Any))
                            return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Blender MCP is launched through uvx. Report availability from the
        /// managed/global probe without installing anything.
        /// </summary>
        public static bool IsUvxAvailable()
        {
            // Resolution may start several processes to test candidates, so this probe can take
            // seconds.
            return !string.IsNullOrEmpty(ResolveUvxExecutable());
        }

        /// <summary>
        /// True when either launcher resolves; uvx is probed only when the bundled Python check
        /// fails.
        /// </summary>
        public static bool IsBlenderMcpRuntimeAvailable()
        {
            return !string.IsNullOrEmpty(ResolveBlenderMcpPython())
                || !string.IsNullOrEmpty(ResolveUvxExecutable());
        }

        /// <summary>
        /// Make the Blender MCP server launcher available before starting the
        /// blender MCP stdio process.
        /// First choice: the bundled Python distribution and its exact blender-mcp
        /// dependency spec. Fallback for older bundles: uvx.
        /// </summary>
        public static async Task<(bool success, string message)> EnsureBlenderMcpRuntimeAsync(CancellationToken ct = default)
        {
            // On success the message is the resolved executable path, not user-facing text.
            var python = ResolveBlenderMcpPython();
            if (!string.IsNullOrEmpty(python))
                return (true, python);

            var packaged = await EnsureBlenderMcpPackageAsync(ct).ConfigureAwait(false);
            if (packaged.success)
                return packaged;

            var uv = await EnsureUvxAsync(ct).ConfigureAwait(false);
            if (uv.success)
                return uv;

            // When both routes fail, the package route's error is preferred unless it is blank.
            return !string.IsNullOrWhiteSpace(packaged.message) ? packaged : uv;
        }

        private static async Task<(bool success, string message)> EnsureBlenderMcpPackageAsync(CancellationToken ct)
        {
            // Gets or provisions the app's Python; each failure is mapped to a message instead of
            // propagating.
            string python;
            try
            {
                python = await ScriptExecutor.EnsurePythonAsync(ct).ConfigureAwait(false);
            }
            catch (PythonUnavailableException ex)
            {
                return (false, LanguageManager.GetString(ex.MessageKey));
            }
            catch (OperationCanceledException)
            {
                return (false, LanguageManager.GetString("Python_Err_Cancelled"));
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }

            // Skips pip when the module is already importable, and caches the path for
            // ResolveBlenderMcpPython.
            if (TestPythonModule(python, BLENDER_MCP_MODULE))
            {
                _resolvedBlenderMcpPython = python;
                return (true, python);
            }

            (bool success, string message) result;
            try
            {
                // The token passed to Task.Run only prevents the install from starting; it does
                // not stop a pip run already in progress.
                result = await Task.Run(
                    () => RhinoMcpInstaller.InstallPipPackageSpec(python, GetBlenderMcpSpec(), BLENDER_MCP_PACKAGE),
                    ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return (false, LanguageManager.GetString("Python_Err_Cancelled"));
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }

            if (!result.success)
                return result;

            // Tested again after the install, because a successful pip run does not prove the
            // module imports under the same environment variables.
            if (TestPythonModule(python, BLENDER_MCP_MODULE))
            {
                _resolvedBlenderMcpPython = python;
                return (true, python);
            }

            return (false, L(
                "blender-mcp 已安装,但内置 Python 仍无法加载 blender_mcp.server。请重启应用后重试。",
                "blender-mcp was installed, but bundled Python still cannot load blender_mcp.server. Restart the app and retry."));
        }

        /// <summary>
        /// Search order: the cached path, the bundled Python's Scripts and bin folders, the private
        /// user base, then PATH. A candidate is accepted and cached only after it passes
        /// "--version".
        /// </summary>
        public static string ResolveUvxExecutable()
        {
            if (!string.IsNullOrEmpty(_resolvedUvxPath) && TestUvx(_resolvedUvxPath))
                return _resolvedUvxPath;

            foreach (var candidate in GetManagedUvxCandidates())
            {
                if (File.Exists(candidate) && TestUvx(candidate))
                {
                    _resolvedUvxPath = candidate;
                    return candidate;
                }
            }

            var fromPath = ResolveExecutableInPath("uvx");
            if (!string.IsNullOrEmpty(fromPath) && TestUvx(fromPath))
            {
                _resolvedUvxPath = fromPath;
                return fromPath;
            }

            return null;
        }

        public static async Task<(bool success, string message)> EnsureUvxAsync(CancellationToken ct = default)
        {
            // Double-checked: a resolve without the lock, then another after acquiring the gate. A
            // caller that waited then sees uvx installed by the previous holder and does not
            // reinstall.
            var existing = ResolveUvxExecutable();
            if (!string.IsNullOrEmpty(existing))
                return (true, existing);

            await UvxInstallGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                existing = ResolveUvxExecutable();
                if (!string.IsNullOrEmpty(existing))
                    return (true, existing);

                string python;
                try
                {
                    python = await ScriptExecutor.EnsurePythonAsync(ct).ConfigureAwait(false);
                }
                catch (PythonUnavailableException ex)
                {
                    return (false, LanguageManager.GetString(ex.MessageKey));
                }
                catch (OperationCanceledException)
                {
                    return (false, LanguageManager.GetString("Python_Err_Cancelled"));
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }

                (bool success, string message) result;
                try
                {
                    result = await Task.Run(
                        () => RhinoMcpInstaller.InstallPipPackageSpec(python, UV_PACKAGE, UV_PACKAGE),
                        ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return (false, LanguageManager.GetString("Python_Err_Cancelled"));
                }
                catch (Exception ex)
                {
                    return (false, ex.Message);
                }

                if (!result.success)
                    return result;

                // Re-runs the full search; if pip placed uvx outside the probed folders and PATH,
                // this yields the "not found" message below.
                existing = ResolveUvxExecutable();
                if (!string.IsNullOrEmpty(existing))
                    return (true, existing);

                return (false, L("uv 已安装,但未找到 uvx 可执行文件。请重试或重启应用。", "uv was installed, but the uvx executable was not found. Retry or restart the app."));
            }
            finally
            {
                // The try begins only after the gate is acquired, so it is released exactly once
                // even on cancellation or an exception.
                UvxInstallGate.Release();
            }
        }

        /// <summary>
        /// Points the Blender MCP server config at the bundled Python or a resolved
        /// uvx, and sets its Python and Blender port environment variables.
        /// </summary>
        public static void ConfigureBlenderMcpServer(McpServerConfig server)
        {
            // Only the config with id "blender" (case-insensitive) is changed; every other config
            // is returned untouched.
            if (server == null)
                return;

            if (!string.Equals(server.Id, "blender", StringComparison.OrdinalIgnoreCase))
                return;

            // The environment is set first, so uvx-based and custom commands also get the Python
            // isolation and port variables.
            EnsurePythonMcpEnvironment(server);

            // The bundled Python replaces the command only for the default runner; other commands
            // are left alone, except that a bare uvx may be swapped for its resolved path.
            if (UsesBlenderMcpDefaultRunner(server) &&
                TryConfigureBundledBlenderMcpServer(server))
            {
                return;
            }

            // When uvx cannot be resolved, the command stays as written.
            if (IsUvxCommand(server.Command))
            {
                var resolved = ResolveUvxExecutable();
                if (!string.IsNullOrEmpty(resolved))
                    server.Command = resolved;
            }
        }

        private static bool UsesBlenderMcpDefaultRunner(McpServerConfig server)
        {
            if (server == null)
                return false;

            // Examples: Command "uvx" with Args ["blender-mcp"] gives true; Command
            // "C:\tools\blender-mcp.exe" gives the file name "blender-mcp" and also true.
            if (IsUvxCommand(server.Command) && ArgsContain(server.Args, BLENDER_MCP_PACKAGE))
                return true;

            var command = (server.Command ?? "").Trim().Trim('"');
            string fileName;
            try
            {
                // The call may throw on invalid path characters, in which case the raw trimmed
                // command is compared instead.
                fileName = Path.GetFileNameWithoutExtension(command);
            }
            catch
            {
                fileName = command;
            }

            return string.Equals(fileName, BLENDER_MCP_PACKAGE, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ArgsContain(string[] args, string value)
        {
            if (args == null || string.IsNullOrWhiteSpace(value))
                return false;

            foreach (var arg in args)
            {
                if (string.Equals(arg, value, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the launcher with "python -m blender_mcp.server" and drops any previous Args;
        /// returns false and changes nothing when no importable Python is found.
        /// </summary>
        private static bool TryConfigureBundledBlenderMcpServer(McpServerConfig server)
        {
            var python = ResolveBlenderMcpPython();
            if (string.IsNullOrEmpty(python))
                return false;

            server.Command = python;
            server.Args = new[] { "-m", BLENDER_MCP_MODULE };
            EnsurePythonMcpEnvironment(server);
            return true;
        }

        private static void EnsurePythonMcpEnvironment(McpServerConfig server)
        {
            // Creates a case-insensitive dictionary only when none exists; an existing dictionary
            // keeps its own comparer.
            if (server.Env == null)
                server.Env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var userBase = GetPythonUserBase();
            // PYTHONUSERBASE and DISABLE_TELEMETRY are set only when absent, so user-supplied
            // values survive; every other key is overwritten on each call.
            if (!server.Env.ContainsKey("PYTHONUSERBASE"))
                server.Env["PYTHONUSERBASE"] = userBase;

            // Replaces any PYTHONHOME and PYTHONPATH inherited from the user's environment.
            server.Env["PYTHONHOME"] = "";
            server.Env["PYTHONPATH"] = "";
            server.Env["PYTHONUTF8"] = "1";
            server.Env["PYTHONIOENCODING"] = "utf-8";
            server.Env["BLENDER_HOST"] = "localhost";
            // Formatted with the invariant culture; host and port tell the server where the addon
            // listens.
            server.Env["BLENDER_PORT"] = DefaultMcpPort.ToString(CultureInfo.InvariantCulture);

            if (!server.Env.ContainsKey("DISABLE_TELEMETRY"))
                server.Env["DISABLE_TELEMETRY"] = "true";
        }

        /// <summary>
        /// The only candidate is the bundled runtime\python\python.exe. Even a cache hit starts
        /// Python to verify it, which can take up to 7 s.
        /// </summary>
        private static string ResolveBlenderMcpPython()
        {
            if (!string.IsNullOrEmpty(_resolvedBlenderMcpPython) &&
                TestPythonModule(_resolvedBlenderMcpPython, BLENDER_MCP_MODULE))
            {
                return _resolvedBlenderMcpPython;
            }

            foreach (var candidate in GetBlenderMcpPythonCandidates())
            {
                if (File.Exists(candidate) && TestPythonModule(candidate, BLENDER_MCP_MODULE))
                {
                    _resolvedBlenderMcpPython = candidate;
                    return candidate;
                }
            }

            return null;
        }

        private static IEnumerable<string> GetBlenderMcpPythonCandidates()
        {
            yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "python", "python.exe");
        }

        /// <summary>
        /// Runs "python -c" with find_spec, where exit code 0 means found. The module name is
        /// spliced into the quoted code unescaped, and every shown call passes the constant
        /// BLENDER_MCP_MODULE.
        /// </summary>
        private static bool TestPythonModule(string python, string module)
        {
            if (string.IsNullOrWhiteSpace(python) || string.IsNullOrWhiteSpace(module))
                return false;

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = python,
                    Arguments = "-c \"import importlib.util, sys; sys.exit(0 if importlib.util.find_spec('" + module + "') is not None else 1)\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                // Uses the same variables as the server config, so the test sees the same package
                // search paths the server will.
                ApplyPythonEnvironment(psi);

                using (var process = Process.Start(psi))
                {
                    if (process == null)
                        return false;

                    // An interpreter still running after 7 s is killed and counted as not having
                    // the module.
                    if (!process.WaitForExit(7000))
                    {
                        try { process.Kill(); } catch { }
                        return false;
                    }

                    return process.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        private static void ApplyPythonEnvironment(ProcessStartInfo psi)
        {
            psi.EnvironmentVariables["PYTHONUSERBASE"] = GetPythonUserBase();
            psi.EnvironmentVariables["PYTHONHOME"] = "";
            psi.EnvironmentVariables["PYTHONPATH"] = "";
            psi.EnvironmentVariables["PYTHONUTF8"] = "1";
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        }

        /// <summary>
        /// Shared by the import test, the server environment and the uvx candidate search, so all
        /// of them look in the same folder.
        /// </summary>
        private static string GetPythonUserBase()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesignToolbox", "python");
        }

        /// <summary>
        /// Uses the runtime config's spec when it is non-blank; a load error or a blank spec falls
        /// back to the bare package name.
        /// </summary>
        private static string GetBlenderMcpSpec()
        {
            try
            {
                var config = PythonRuntimeConfig.LoadDefault();
                if (!string.IsNullOrWhiteSpace(config.BlenderMcpSpec))
                    return config.BlenderMcpSpec;
            }
            catch
            {
            }

            return BLENDER_MCP_PACKAGE;
        }

        private static bool IsUvxCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return false;

            var trimmed = command.Trim().Trim('"');
            string fileName;
            try
            {
                fileName = Path.GetFileNameWithoutExtension(trimmed);
            }
            catch
            {
                fileName = trimmed;
            }

            return string.Equals(fileName, "uvx", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lazily yields bundled locations before the user base; in each, the .exe, .cmd and .bat
        /// forms come before the bin/uvx layout.
        /// </summary>
        private static IEnumerable<string> GetManagedUvxCandidates()
        {
            var bundledScripts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "python", "Scripts");
            yield return Path.Combine(bundledScripts, "uvx.exe");
            yield return Path.Combine(bundledScripts, "uvx.cmd");
            yield return Path.Combine(bundledScripts, "uvx.bat");
            yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "python", "bin", "uvx");

            var userBase = GetPythonUserBase();
            var scripts = Path.Combine(userBase, "Scripts");
            yield return Path.Combine(scripts, "uvx.exe");
            yield return Path.Combine(scripts, "uvx.cmd");
            yield return Path.Combine(scripts, "uvx.bat");
            yield return Path.Combine(userBase, "bin", "uvx");
        }

        /// <summary>
        /// Batch files cannot be started directly with UseShellExecute false, so they run through
        /// cmd /c; exit code 0 from "--version" counts as working.
        /// </summary>
        private static bool TestUvx(string uvxCommand)
        {
            if (string.IsNullOrWhiteSpace(uvxCommand))
                return false;

            try
            {
                var fileName = uvxCommand;
                var args = "--version";
                var ext = Path.GetExtension(uvxCommand);
                if (string.Equals(ext, ".cmd", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ext, ".bat", StringComparison.OrdinalIgnoreCase))
                {
                    fileName = "cmd.exe";
                    args = "/c \"" + uvxCommand + "\" --version";
                }

                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                using (var p = Process.Start(psi))
                {
                    p.WaitForExit(5000);
                    return p.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Searches each PATH entry in order. When the command has no extension, each PATHEXT
        /// extension is tried; when PATHEXT is unset, a default list is used.
        /// </summary>
        private static string ResolveExecutableInPath(string command)
        {
            var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            var pathExt = Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE;.CMD;.BAT;.COM";
            var extensions = Path.HasExtension(command)
                ? new[] { string.Empty }
                : pathExt.Split(';');

            foreach (var dir in path.Split(';'))
            {
                if (string.IsNullOrWhiteSpace(dir))
                    continue;

                foreach (var ext in extensions)
                {
                    string candidate;
                    try
                    {
                        // An entry that makes Path.Combine throw is skipped.
                        candidate = Path.Combine(dir.Trim(), command + ext);
                    }
                    catch
                    {
                        continue;
                    }

                    if (File.Exists(candidate))
                    {
                        // PATHEXT 允许 .com/.bat 这类可执行后缀，但 Windows 10+
                        // App Execution Alias 会在 %LOCALAPPDATA%\Microsoft\WindowsApps 里
                        // 生成同名 0 字节 python.exe 重解析点，PATH 又排在真实 Python 前面。
                        // 0 字节 / ReparsePoint 的候选都不是有效可执行文件，跳过继续查下一个目录。
                        try
                        {
                            var info = new FileInfo(candidate);
                            if (info.Length == 0) continue;
                            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                        }
                        catch { continue; }
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the English text only when the current language is exactly "en-US"; any other
        /// value returns the first argument.
        /// </summary>
        private static string L(string zh, string en) =>
            LanguageManager.CurrentLanguage == "en-US" ? en : zh;
    }
}
