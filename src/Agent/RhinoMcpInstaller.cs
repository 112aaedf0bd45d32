using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using AIDesktopTools.Utils;
using Microsoft.Win32;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// RhinoMCP 1.0（legacy）安装：把 rhino_mcp_bridge.py 放进 Rhino 的 scripts 目录，
    /// 并用 pip 安装 reer-rhino-mcp（`python -m rhino_mcp.server`）。
    /// </summary>
    public static class RhinoMcpInstaller
    {
        private const string BRIDGE_SCRIPT = "rhino_mcp_bridge.py";
        private const string BRIDGE_RESOURCE = "Resources/rhino_mcp/" + BRIDGE_SCRIPT;
        private const string MCP_PACKAGE = "reer-rhino-mcp";
        private const string MCP_MODULE = "rhino_mcp";

        public class RhinoInfo
        {
            /// <summary>如 "8.29"（取自 Rhino.exe 的文件版本），读不到时为 "8.0"。</summary>
            public string Version { get; set; }
            /// <summary>安装根目录，其下有 System\Rhino.exe。</summary>
            public string InstallPath { get; set; }
            /// <summary>%APPDATA%\McNeel\Rhinoceros\{major}.0\scripts，RunPythonScript 的搜索目录。</summary>
            public string ScriptsDir { get; set; }
        }

        /// <summary>新版本在前；非 Windows 返回空列表。</summary>
        public static List<RhinoInfo> DetectRhinoVersions()
        {
            var result = new List<RhinoInfo>();
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return result;
            foreach (var major in new[] { 9, 8, 7 })
            {
                string installPath = null;
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var key = hklm.OpenSubKey(@"SOFTWARE\McNeel\Rhinoceros\" + major + @".0\Install"))
                    {
                        installPath = key?.GetValue("InstallPath") as string;
                        var systemPath = key?.GetValue("Path") as string;
                        if (string.IsNullOrWhiteSpace(installPath) && !string.IsNullOrWhiteSpace(systemPath))
                            installPath = Path.GetDirectoryName(systemPath.TrimEnd('\\', '/'));
                    }
                }
                catch (Exception ex) { Trace.WriteLine("[RhinoMcpInstaller] registry: " + ex.Message); }

                var pf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Rhino " + major);
                if (string.IsNullOrWhiteSpace(installPath) && File.Exists(Path.Combine(pf, "System", "Rhino.exe")))
                    installPath = pf;
                if (string.IsNullOrWhiteSpace(installPath) || !Directory.Exists(installPath)) continue;

                string version = major + ".0";
                try
                {
                    var exe = Path.Combine(installPath, "System", "Rhino.exe");
                    if (File.Exists(exe))
                    {
                        var fvi = FileVersionInfo.GetVersionInfo(exe);
                        if (fvi.FileMajorPart == major) version = major + "." + fvi.FileMinorPart;
                    }
                }
                catch { }

                result.Add(new RhinoInfo
                {
                    Version = version,
                    InstallPath = installPath,
                    ScriptsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "McNeel", "Rhinoceros", major + ".0", "scripts")
                });
            }
            return result;
        }

        public static bool IsScriptInstalled(RhinoInfo rhino)
        {
            return rhino != null && !string.IsNullOrWhiteSpace(rhino.ScriptsDir)
                && File.Exists(Path.Combine(rhino.ScriptsDir, BRIDGE_SCRIPT));
        }

        /// <summary>用已找到的 Python（不下载）检查 rhino_mcp 模块能否导入。</summary>
        public static bool IsMcpPackageInstalled()
        {
            var python = ScriptExecutor.FindPython();
            if (python == null) return false;
            var r = RunPython(python, "-c \"import importlib.util, sys; sys.exit(0 if importlib.util.find_spec('" + MCP_MODULE + "') else 1)\"", 10000);
            return r.exitCode == 0;
        }

        public static async Task<(bool, string)> InstallAllAsync(RhinoInfo rhino, string python)
        {
            if (rhino == null) return (false, L("未检测到 Rhino", "Rhino not detected"));
            try
            {
                var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BRIDGE_RESOURCE);
                if (!File.Exists(source))
                    return (false, L("随包的 Rhino 桥接脚本未找到: ", "Bundled Rhino bridge script not found: ") + source);
                Directory.CreateDirectory(rhino.ScriptsDir);
                File.Copy(source, Path.Combine(rhino.ScriptsDir, BRIDGE_SCRIPT), true);
            }
            catch (Exception ex)
            {
                return (false, L("复制 Rhino 桥接脚本失败: ", "Failed to copy the Rhino bridge script: ") + ex.Message);
            }

            var pip = await Task.Run(() => InstallPipPackageSpec(python, GetMcpSpec(), MCP_PACKAGE)).ConfigureAwait(false);
            if (!pip.success) return (false, pip.message);
            return (true, L("RhinoMCP 1.0 已安装到 Rhino ", "RhinoMCP 1.0 installed for Rhino ") + rhino.Version + " → " + rhino.ScriptsDir);
        }

        /// <summary>
        /// `python -m pip install --user spec`，PYTHONUSERBASE 指向应用自己的目录（与 BlenderAddonInstaller 查找 uvx 的位置一致）。
        /// </summary>
        public static (bool success, string message) InstallPipPackageSpec(string python, string spec, string pkg)
        {
            if (string.IsNullOrWhiteSpace(python)) return (false, L("未找到 Python", "Python not found"));
            var r = RunPython(python, "-m pip install --user --disable-pip-version-check --no-warn-script-location \"" + spec + "\"", 600000);
            if (r.exitCode == 0) return (true, pkg + L(" 安装成功", " installed"));
            var detail = (r.stderr.Length > 0 ? r.stderr : r.stdout).Trim();
            if (detail.Length > 600) detail = detail.Substring(detail.Length - 600);
            return (false, L("pip 安装 ", "pip install ") + pkg + L(" 失败: ", " failed: ") + detail);
        }

        private static string GetMcpSpec()
        {
            try
            {
                var spec = PythonRuntimeConfig.LoadDefault().ReerRhinoMcpSpec;
                if (!string.IsNullOrWhiteSpace(spec)) return spec;
            }
            catch { }
            return MCP_PACKAGE;
        }

        private static (int exitCode, string stdout, string stderr) RunPython(string python, string arguments, int timeoutMs)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = python,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                psi.EnvironmentVariables["PYTHONUSERBASE"] = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesignToolbox", "python");
                psi.EnvironmentVariables["PYTHONUTF8"] = "1";
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
                using (var p = Process.Start(psi))
                {
                    var stdout = p.StandardOutput.ReadToEndAsync();
                    var stderr = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        return (-1, "", "timeout");
                    }
                    p.WaitForExit();
                    return (p.ExitCode, stdout.Result ?? "", stderr.Result ?? "");
                }
            }
            catch (Exception ex)
            {
                return (-1, "", ex.Message);
            }
        }

        private static string L(string zh, string en) =>
            LanguageManager.CurrentLanguage == "en-US" ? en : zh;
    }
}
