/*
 * Finds per-user SketchUp installations under the roaming AppData folder, installs the bundled RBZ
 * plugin archive into one installation's Plugins folder, and probes whether the plugin's loopback
 * server is up. DetectSketchUpVersions supplies the version folder names that GetPluginsDir turns
 * into paths. InstallAddon removes the previous loader file and folder, extracts the archive entry
 * by entry, then confirms the result with IsAddonInstalled. The probes go from cheap to thorough:
 * a process-name check, a lookup in the OS table of listening TCP ports, and a real health request
 * whose plugin name and version must both match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    public static class SketchUpMcpInstaller
    {
        /// <summary>
        /// Resolved against the application's base directory, not the current working directory.
        /// </summary>
        private const string ADDON_RESOURCE = @"Resources/sketchup_mcp/sketchup_mcp.rbz";
        /// <summary>
        /// Also the default port of SketchUpBridgeClient and the port SketchUpNativeBridge uses, so
        /// the installer probes and the bridge reach the same server.
        /// </summary>
        public const int DefaultMcpPort = 23877;
        /// <summary>
        /// Lowest plugin version accepted; IsPluginVersionSupported compares against it
        /// numerically, part by part.
        /// </summary>
        public const string RequiredPluginVersion = "0.2.2";

        /// <summary>
        /// Collects folder names such as "SketchUp 2024" that sit directly under AppData\SketchUp
        /// and ignores other folders. Returns an empty list when the base folder is missing.
        /// </summary>
        public static List<string> DetectSketchUpVersions()
        {
            var versions = new List<string>();
            string baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SketchUp");

            if (!Directory.Exists(baseDir))
                return versions;

            foreach (string dir in Directory.GetDirectories(baseDir))
            {
                string name = Path.GetFileName(dir);
                if (name != null && name.StartsWith("SketchUp ", StringComparison.OrdinalIgnoreCase))
                    versions.Add(name);
            }

            // Sorts descending by name, so "SketchUp 2024" comes before "SketchUp 2023";
            // IsAddonInstalled() looks only at element 0.
            versions.Sort((a, b) => string.Compare(b, a, StringComparison.OrdinalIgnoreCase));
            return versions;
        }

        /// <summary>
        /// Builds AppData\SketchUp\&lt;version&gt;\SketchUp\Plugins; the folder is neither checked
        /// nor created here.
        /// </summary>
        public static string GetPluginsDir(string sketchUpVersion)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "SketchUp", sketchUpVersion, "SketchUp", "Plugins");
        }

        /// <summary>
        /// Checks only the first folder after sorting; returns false when no SketchUp folder
        /// exists.
        /// </summary>
        public static bool IsAddonInstalled()
        {
            var versions = DetectSketchUpVersions();
            return versions.Count > 0 && IsAddonInstalled(versions[0]);
        }

        /// <summary>
        /// Both the top-level loader sketchup_mcp.rb and sketchup_mcp\main.rb must be present. Any
        /// exception while building or checking the paths counts as not installed.
        /// </summary>
        public static bool IsAddonInstalled(string sketchUpVersion)
        {
            try
            {
                string pluginsDir = GetPluginsDir(sketchUpVersion);
                return File.Exists(Path.Combine(pluginsDir, "sketchup_mcp.rb")) &&
                       File.Exists(Path.Combine(pluginsDir, "sketchup_mcp", "main.rb"));
            }
            catch
            {
                return false;
            }
        }

        public static bool InstallAddon(string sketchUpVersion)
        {
            try
            {
                string rbzPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ADDON_RESOURCE);
                if (!File.Exists(rbzPath))
                {
                    Trace.WriteLine("[SketchUpMcp] RBZ not found: " + rbzPath);
                    return false;
                }

                string pluginsDir = GetPluginsDir(sketchUpVersion);
                // The old loader and folder are deleted before extracting, so files dropped from a
                // newer archive do not linger beside the new ones.
                Directory.CreateDirectory(pluginsDir);
                DeleteIfExists(Path.Combine(pluginsDir, "sketchup_mcp.rb"));
                DeleteDirectoryIfExists(Path.Combine(pluginsDir, "sketchup_mcp"));

                SafeExtractRbz(rbzPath, pluginsDir);

                Trace.WriteLine("[SketchUpMcp] Installed to: " + pluginsDir);
                // Success is judged by re-checking both expected files, not by the extraction
                // merely finishing.
                return IsAddonInstalled(sketchUpVersion);
            }
            catch (Exception ex)
            {
                // Any failure, including a rejected archive entry, is traced and reported as
                // false; entries extracted before the failure stay on disk.
                Trace.WriteLine("[SketchUpMcp] Install failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Extracts every entry under pluginsDir after two checks on its name. The first is a text
        /// check on the slash-normalised name; the second checks that the resolved full path starts
        /// with the plugins folder plus a separator.
        /// </summary>
        private static void SafeExtractRbz(string rbzPath, string pluginsDir)
        {
            string fullPluginsDir = Path.GetFullPath(pluginsDir);
            // The trailing separator keeps a sibling folder such as ...\Plugins2 from passing as
            // inside ...\Plugins.
            string prefix = fullPluginsDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            using (var archive = ZipFile.OpenRead(rbzPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrWhiteSpace(entry.FullName))
                    {
                        continue;
                    }

                    // Backslashes are normalised first so both checks below see one separator
                    // style.
                    string entryName = entry.FullName.Replace('\\', '/');
                    // Rejects rooted names, parent-directory steps and drive-qualified names such
                    // as C:/x before any path is built; one rejected entry aborts the whole
                    // extraction.
                    if (entryName.StartsWith("/", StringComparison.Ordinal) ||
                        entryName.Contains("../") ||
                        entryName.Contains(":/"))
                    {
                        throw new InvalidDataException("Unsafe RBZ entry: " + entry.FullName);
                    }

                    string relativePath = entryName.Replace('/', Path.DirectorySeparatorChar);
                    string target = Path.GetFullPath(Path.Combine(pluginsDir, relativePath));
                    // The comparison ignores case, as Windows paths do; the equality branch admits
                    // an entry that resolves to the plugins folder itself.
                    if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(target, fullPluginsDir, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("RBZ entry escapes plugin directory: " + entry.FullName);
                    }

                    // Names ending in a slash are directory entries and carry no file data.
                    if (entryName.EndsWith("/", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }

                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        Directory.CreateDirectory(parent);
                    }

                    // Overwrites any existing file with the same name.
                    entry.ExtractToFile(target, true);
                }
            }
        }

        /// <summary>
        /// Matches processes named SketchUp (the process name without .exe); any error while
        /// querying processes counts as not running.
        /// </summary>
        public static bool IsSketchUpRunning()
        {
            try
            {
                Process[] procs = Process.GetProcessesByName("SketchUp");
                return procs.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks only at the OS listener table without connecting, so it cannot tell which program
        /// owns the port.
        /// </summary>
        public static bool IsAddonServerListening()
        {
            return IsPortListening(DefaultMcpPort);
        }

        /// <summary>
        /// Sends one health request with a fixed id of 1. It requires no error, success true, the
        /// expected plugin name and a supported version. A timeout of zero or less falls back to
        /// 1500 ms. Connect timeouts, refused connections, read timeouts and bad JSON all return
        /// false.
        /// </summary>
        public static bool IsAddonServerResponsive(int timeoutMs = 1500)
        {
            if (timeoutMs <= 0)
            {
                timeoutMs = 1500;
            }

            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult connectResult = client.BeginConnect(IPAddress.Loopback, DefaultMcpPort, null, null);
                    try
                    {
                        if (!connectResult.AsyncWaitHandle.WaitOne(timeoutMs))
                        {
                            return false;
                        }

                        client.EndConnect(connectResult);
                    }
                    finally
                    {
                        connectResult.AsyncWaitHandle.Close();
                    }

                    client.ReceiveTimeout = timeoutMs;
                    client.SendTimeout = timeoutMs;
                    using (NetworkStream stream = client.GetStream())
                    using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        // Same newline-framed JSON-RPC request form that SketchUpBridgeClient
                        // sends.
                        writer.WriteLine("{\"jsonrpc\":\"2.0\",\"method\":\"health\",\"id\":1}");
                        string line = reader.ReadLine();
                        if (string.IsNullOrWhiteSpace(line))
                        {
                            return false;
                        }

                        JObject response = JObject.Parse(line);
                        string plugin = response.SelectToken("result.plugin")?.ToString() ?? "";
                        string version = response.SelectToken("result.version")?.ToString() ?? "";
                        return response["error"] == null &&
                               response.SelectToken("result.success")?.Value<bool>() == true &&
                               plugin.IndexOf("DesignToolbox SketchUp MCP", StringComparison.OrdinalIgnoreCase) >= 0 &&
                               IsPluginVersionSupported(version);
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Version.TryParse needs at least two dot-separated numbers, so null, "" or "1" give
        /// false. Parts compare numerically: "0.2.10" passes against 0.2.2, "0.2.1" fails, and
        /// "0.3" passes because its minor part 3 exceeds 2.
        /// </summary>
        public static bool IsPluginVersionSupported(string version)
        {
            Version parsed;
            if (!Version.TryParse(version ?? "", out parsed))
            {
                return false;
            }

            Version required;
            if (!Version.TryParse(RequiredPluginVersion, out required))
            {
                // If the required constant itself cannot be parsed, every parseable version is
                // accepted.
                return true;
            }

            return parsed.CompareTo(required) >= 0;
        }

        /// <summary>
        /// A listener on the port counts if it is bound to loopback, the IPv4 any-address or the
        /// IPv6 any-address; one bound only to another specific interface does not. Errors reading
        /// the table give false.
        /// </summary>
        private static bool IsPortListening(int port)
        {
            try
            {
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();
                var listeners = properties.GetActiveTcpListeners();
                foreach (IPEndPoint endpoint in listeners)
                {
                    if (endpoint.Port == port && (
                        IPAddress.IsLoopback(endpoint.Address) ||
                        endpoint.Address.Equals(IPAddress.Any) ||
                        endpoint.Address.Equals(IPAddress.IPv6Any)))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private static void DeleteIfExists(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// The recursive delete removes the whole previous plugin folder, including its subfolders.
        /// </summary>
        private static void DeleteDirectoryIfExists(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
    }
}
