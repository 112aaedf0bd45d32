/*
 * Chooses, configures and installs the Rhino MCP backend for the agent. There are two backends:
 * the 1.0 relay, launched as a Python module alongside a bridge script the user runs inside Rhino,
 * and the 2.0 package, launched as a router executable found in Rhino's roaming packages folder.
 * NormalizeBackendId and NormalizeVersionPreference reduce stored strings to a small fixed set of
 * values. EnsureDefaults migrates and fills the server list in AgentConfig, and GetActiveServer
 * resolves "auto" through RecommendBackendId into a cloned server entry ready to launch.
 * InstallActiveBackendAsync picks a detected Rhino, then either runs the Python installer or
 * unpacks the bundled .yak without network access.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Stateless helper: every member is static and works only on the AgentConfig passed in, the
    /// local file system and RhinoMcpInstaller's detection results. EnsureDefaults and
    /// GetActiveServer change the config they are given, so a caller that saves the config
    /// afterwards also saves the migration.
    /// </summary>
    public static class RhinoMcpBackends
    {
        // Agent-layer identifiers (stable; never localized).
        public const string Auto = "auto";
        /// <summary>
        /// Persisted id for the 1.0 backend; GetDisplayName shows it as "RhinoMCP 1.0".
        /// </summary>
        public const string Legacy = "rhino_legacy";
        /// <summary>
        /// Shares the value of Auto but belongs to the version-preference setting, not the backend
        /// id, so the two are compared separately.
        /// </summary>
        public const string VersionAuto = "auto";
        /// <summary>
        /// Id of the pre-split single Rhino entry; NormalizeBackendId maps it to Legacy, and
        /// EnsureDefaults rewrites any server still stored under it.
        /// </summary>
        private const string OldLegacyId = "rhino";
        /// <summary>
        /// Retired ids are accepted on input and mapped to Official, but EnsureDefaults removes
        /// servers that still carry them from the list.
        /// </summary>
        private const string RetiredCommunityId = "rhino_community";
        private const string RetiredOfficialId = "rhino_official";

        /// <summary>
        /// Persisted id for the 2.0 backend; it differs from RetiredOfficialId, which keeps old
        /// stored values distinct from the current one.
        /// </summary>
        public const string Official = "rhino_official_mcneel";
        /// <summary>
        /// Folder name under packages\{major}.0 that both the router lookup and the install check
        /// search.
        /// </summary>
        private const string OfficialPackageName = "Rhino-MCP-Platform";

        /// <summary>Localize an agent-layer string for the active UI language (zh-CN default, en-US).</summary>
        private static string L(string zh, string en)
            => Utils.LanguageManager.CurrentLanguage == "en-US" ? en : zh;

        /// <summary>
        /// True for the two current backend ids and for every alias that NormalizeBackendId folds
        /// into them, so "rhino" and both retired ids also count; "auto", null and unknown text do
        /// not.
        /// </summary>
        public static bool IsRhinoBackendId(string id)
        {
            // Normalizing first makes the check case-insensitive and alias-aware in one step.
            var normalized = NormalizeBackendId(id);
            return string.Equals(normalized, RhinoMcpBackends.Legacy, StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, RhinoMcpBackends.Official, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps any stored id to exactly one of Auto, Legacy or Official. For example "RHINO"
        /// becomes Legacy, "rhino_community" becomes Official, and null, blanks or unknown text
        /// such as "foo" fall back to Auto, so callers never see an unrecognised id.
        /// </summary>
        public static string NormalizeBackendId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return RhinoMcpBackends.Auto;
            if (string.Equals(id, OldLegacyId, StringComparison.OrdinalIgnoreCase))
                return RhinoMcpBackends.Legacy;
            if (string.Equals(id, RetiredCommunityId, StringComparison.OrdinalIgnoreCase))
                return RhinoMcpBackends.Official;
            if (string.Equals(id, RetiredOfficialId, StringComparison.OrdinalIgnoreCase))
                return RhinoMcpBackends.Official;
            if (string.Equals(id, RhinoMcpBackends.Legacy, StringComparison.OrdinalIgnoreCase))
                return RhinoMcpBackends.Legacy;
            if (string.Equals(id, RhinoMcpBackends.Official, StringComparison.OrdinalIgnoreCase))
                return RhinoMcpBackends.Official;
            return RhinoMcpBackends.Auto;
        }

        /// <summary>
        /// Reduces a free-form version choice to "7", "8", "9" or "auto". For example " Rhino 8.29
        /// " is trimmed, loses the "Rhino " prefix, then keeps its leading digits "8"; "10" and
        /// "Rhino" (no trailing space, so no prefix strip and no digits) both become "auto".
        /// </summary>
        public static string NormalizeVersionPreference(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return RhinoMcpBackends.VersionAuto;

            var normalized = version.Trim();
            if (string.Equals(normalized, RhinoMcpBackends.VersionAuto, StringComparison.OrdinalIgnoreCase))
                return RhinoMcpBackends.VersionAuto;
            if (normalized.StartsWith("Rhino ", StringComparison.OrdinalIgnoreCase))
                normalized = normalized.Substring("Rhino ".Length).Trim();

            // Only the leading run of digits is kept, so minor parts and service-release text
            // after the major number are ignored.
            var major = new string(normalized.TakeWhile(char.IsDigit).ToArray());
            return major == "7" || major == "8" || major == "9"
                ? major
                : RhinoMcpBackends.VersionAuto;
        }

        /// <summary>
        /// Returns 7, 8 or 9 for an explicit choice and 0 for "auto" or a null config; callers
        /// treat 0 as "no preference".
        /// </summary>
        public static int GetPreferredMajorVersion(AgentConfig config)
        {
            return int.TryParse(NormalizeVersionPreference(config?.PreferredRhinoMajorVersion), out var version) ? version : 0;
        }

        /// <summary>
        /// Label for UI display; anything that does not normalize to a concrete backend, including
        /// "auto", shows as "Auto".
        /// </summary>
        public static string GetDisplayName(string backendId)
        {
            switch (NormalizeBackendId(backendId))
            {
                case RhinoMcpBackends.Legacy:
                    return "RhinoMCP 1.0";
                case RhinoMcpBackends.Official:
                    return "RhinoMCP 2.0";
                default:
                    return "Auto";
            }
        }

        /// <summary>
        /// Brings a loaded config to the current shape in a fixed order: normalize the active id
        /// and version, migrate the old "rhino" entry, carry over the enabled state of retired
        /// entries, delete them, then add or repair both presets. Migration and the retired check
        /// must run before RemoveAll and EnsurePreset, or the old entries' enabled flags would be
        /// lost or duplicate presets created. Example: a server "rhino" running uvx with
        /// "rhinomcp", enabled, with active id "rhino", ends up as an Official entry, active id
        /// Official and RhinoMcpEnabled true.
        /// </summary>
        public static void EnsureDefaults(AgentConfig config)
        {
            if (config == null)
                return;

            // Captured before normalization, because normalization turns "rhino" into Legacy and
            // the migration below still needs to know the user had picked the old entry.
            var originalActiveId = config.ActiveRhinoBackendId;
            if (string.IsNullOrWhiteSpace(config.ActiveRhinoBackendId))
                config.ActiveRhinoBackendId = RhinoMcpBackends.Auto;
            config.ActiveRhinoBackendId = NormalizeBackendId(config.ActiveRhinoBackendId);
            config.PreferredRhinoMajorVersion = NormalizeVersionPreference(config.PreferredRhinoMajorVersion);
            if (config.McpServers == null)
                config.McpServers = new List<McpServerConfig>();

            var migratedFromOldLegacy = false;
            var oldLegacyPreset = config.McpServers.FirstOrDefault(s => string.Equals(s.Id, OldLegacyId, StringComparison.OrdinalIgnoreCase));
            if (oldLegacyPreset != null)
            {
                // Only an enabled old entry turns Rhino on; a disabled one is still migrated but
                // leaves RhinoMcpEnabled untouched.
                migratedFromOldLegacy = oldLegacyPreset.Enabled;
                config.McpServers.Remove(oldLegacyPreset);
                // A uvx runner with "rhinomcp" in its arguments is treated as the 2.0 backend;
                // anything else becomes Legacy.
                var backendId = InferBackendId(oldLegacyPreset);
                if (string.Equals(backendId, RhinoMcpBackends.Official, StringComparison.OrdinalIgnoreCase))
                {
                    // The Official entry is rebuilt from the preset because the old uvx command
                    // line cannot launch the router; only the enabled flag is carried over.
                    oldLegacyPreset = CreatePreset(RhinoMcpBackends.Official);
                    oldLegacyPreset.Enabled = migratedFromOldLegacy;
                }
                else
                {
                    // The Legacy entry keeps the user's command, arguments and environment and
                    // only gets the new id, plus the preset name when the old name was blank or
                    // the generic "Rhino".
                    oldLegacyPreset.Id = backendId;
                    if (string.IsNullOrWhiteSpace(oldLegacyPreset.Name) || string.Equals(oldLegacyPreset.Name, "Rhino", StringComparison.OrdinalIgnoreCase))
                        oldLegacyPreset.Name = CreatePreset(backendId).Name;
                }
                // Overwrites a Legacy or Official entry that already exists, so the migrated
                // settings win over any earlier preset.
                UpsertMigratedServer(config, oldLegacyPreset);
                // The migrated backend becomes active only if nothing specific was chosen or the
                // old entry itself had been chosen; an explicit other choice is kept.
                if (migratedFromOldLegacy && (string.Equals(config.ActiveRhinoBackendId, RhinoMcpBackends.Auto, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(originalActiveId, OldLegacyId, StringComparison.OrdinalIgnoreCase)))
                {
                    config.ActiveRhinoBackendId = backendId;
                }
            }
            if (migratedFromOldLegacy)
                config.RhinoMcpEnabled = true;
            // An enabled retired entry means the user had Rhino on, so that intent is kept as the
            // global flag and, when the choice was "auto", as an explicit Official choice.
            if (config.McpServers.Any(s =>
                    (string.Equals(s.Id, RetiredCommunityId, StringComparison.OrdinalIgnoreCase)
                     || string.Equals(s.Id, RetiredOfficialId, StringComparison.OrdinalIgnoreCase))
                    && s.Enabled))
            {
                config.RhinoMcpEnabled = true;
                if (string.Equals(config.ActiveRhinoBackendId, RhinoMcpBackends.Auto, StringComparison.OrdinalIgnoreCase))
                    config.ActiveRhinoBackendId = RhinoMcpBackends.Official;
            }
            config.McpServers.RemoveAll(s =>
                string.Equals(s.Id, RetiredCommunityId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(s.Id, RetiredOfficialId, StringComparison.OrdinalIgnoreCase));
            // Both presets are ensured on every call, so the list always ends with one Legacy and
            // one Official entry, whatever was loaded.
            EnsurePreset(config, CreatePreset(RhinoMcpBackends.Legacy));
            EnsurePreset(config, CreatePreset(RhinoMcpBackends.Official));
            // Rhino entries are always stored disabled; whether Rhino is on lives only in
            // RhinoMcpEnabled, and GetActiveServer copies that flag onto the clone it returns.
            // This also stops generic MCP server handling from starting them on its own.
            foreach (var server in config.McpServers)
            {
                if (IsRhinoBackendId(server.Id))
                    server.Enabled = false;
            }
        }

        // Fresh query: only when Rhino is enabled.
        public static McpServerConfig GetActiveServer(AgentConfig config)
            => GetActiveServer(config, true);

        /// <summary>
        /// With requireEnabled false the active entry is returned even while Rhino is off, for
        /// display or editing; with true, a disabled Rhino yields null. The result is a copy, so
        /// changes by the caller do not reach the stored config.
        /// </summary>
        public static McpServerConfig GetActiveServer(AgentConfig config, bool requireEnabled)
        {
            if (config == null || (requireEnabled && !config.RhinoMcpEnabled))
                return null;

            // Runs the full migration on each call, so a config that was never passed through
            // EnsureDefaults is still repaired before lookup.
            EnsureDefaults(config);
            var activeId = ResolveActiveBackendId(config);
            // If the resolved id has no stored entry, a fresh preset stands in so a non-null
            // config always gives a server here.
            var source = config.McpServers.FirstOrDefault(s => string.Equals(s.Id, activeId, StringComparison.OrdinalIgnoreCase))
                        ?? CreatePreset(activeId);
            var active = CloneServer(source);
            active.Enabled = config.RhinoMcpEnabled;

            // Resolve the real router exe at use time so Connect spawns it rather than a
            // persisted placeholder path.
            if (string.Equals(active.Id, RhinoMcpBackends.Official, StringComparison.OrdinalIgnoreCase))
            {
                var routerExe = FindOfficialRouterExe();
                if (!string.IsNullOrEmpty(routerExe))
                    active.Command = routerExe;
            }
            return active;
        }

        /// <summary>
        /// An explicit Legacy or Official choice is returned as is; only "auto" triggers detection
        /// of installed Rhino versions.
        /// </summary>
        public static string ResolveActiveBackendId(AgentConfig config)
        {
            var backendId = NormalizeBackendId(config?.ActiveRhinoBackendId);
            if (!string.Equals(backendId, RhinoMcpBackends.Auto, StringComparison.OrdinalIgnoreCase))
                return backendId;

            return RecommendBackendId(config);
        }

        /// <summary>
        /// Variant without a config: no version preference applies, so only detected installs
        /// decide.
        /// </summary>
        public static string RecommendBackendId()
        {
            var versions = RhinoMcpInstaller.DetectRhinoVersions();
            return RecommendBackendId(null, versions);
        }

        public static string RecommendBackendId(AgentConfig config)
        {
            var versions = RhinoMcpInstaller.DetectRhinoVersions();
            return RecommendBackendId(config, versions);
        }

        /// <summary>
        /// Preference wins over detection. 7 and 9 always give Legacy, and 8 gives Official only if
        /// Rhino 8 is detected and recent enough. With no preference, a detected Rhino 8 decides
        /// the same way, and everything else falls back to Legacy.
        /// </summary>
        private static string RecommendBackendId(AgentConfig config, List<RhinoMcpInstaller.RhinoInfo> versions)
        {
            var preferredMajor = GetPreferredMajorVersion(config);
            if (preferredMajor == 7)
                return RhinoMcpBackends.Legacy;
            // If 8 is preferred but not installed, Rhino8SupportsOfficial returns false and Legacy
            // is chosen.
            if (preferredMajor == 8)
                return Rhino8SupportsOfficial(versions) ? RhinoMcpBackends.Official : RhinoMcpBackends.Legacy;
            if (preferredMajor == 9)
                return RhinoMcpBackends.Legacy;

            if (versions.Any(v => GetMajorVersion(v) == 8))
                return Rhino8SupportsOfficial(versions) ? RhinoMcpBackends.Official : RhinoMcpBackends.Legacy;

            // Without a suitable Rhino 8, stay on Legacy.
            return RhinoMcpBackends.Legacy;
        }

        /// <summary>
        /// Uses the first Rhino 8 in the detected list. An unreadable build number (-1) counts as
        /// supported, so only a build read as 0 to 28 rules the 2.0 backend out. For example 8.28
        /// gives false and 8.29 gives true.
        /// </summary>
        private static bool Rhino8SupportsOfficial(List<RhinoMcpInstaller.RhinoInfo> versions)
        {
            var rhino8 = versions?.FirstOrDefault(v => GetMajorVersion(v) == 8);
            if (rhino8 == null)
                return false;
            var minor = GetRhinoMinorVersion(rhino8);
            return minor < 0 || minor >= 29;
        }

        /// <summary>
        /// Builds a short text of one or two lines. For example, with detected Version values "7"
        /// and "8" and preference 9: "Rhino v7, v8 detected" and "Selected: Rhino 9 (not
        /// detected)". Duplicate version strings are listed once, and the second line appears only
        /// for an explicit preference.
        /// </summary>
        public static string GetStatusSummary(AgentConfig config)
        {
            var versions = RhinoMcpInstaller.DetectRhinoVersions();
            if (versions.Count == 0)
                return "Rhino not detected";

            var preferred = NormalizeVersionPreference(config?.PreferredRhinoMajorVersion);
            var versionText = string.Join(", ", versions.Select(v => "v" + v.Version).Distinct());
            var lines = new List<string> { "Rhino " + versionText + " detected" };
            if (!string.Equals(preferred, RhinoMcpBackends.VersionAuto, StringComparison.OrdinalIgnoreCase))
            {
                var selectedInstalled = versions.Any(v => GetMajorVersion(v) == GetPreferredMajorVersion(config));
                lines.Add("Selected: Rhino " + preferred + (selectedInstalled ? "" : " (not detected)"));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Answers per resolved backend. Official is judged only by a .rhp under the 8.0 package
        /// folder, whichever Rhino versions were detected. Legacy needs the bridge script installed
        /// for at least one detected Rhino and the MCP package installed. No detected Rhino always
        /// gives false.
        /// </summary>
        public static bool IsActiveBackendInstalled(AgentConfig config)
        {
            var versions = RhinoMcpInstaller.DetectRhinoVersions();
            if (versions.Count == 0)
                return false;

            var backendId = ResolveActiveBackendId(config);
            if (string.Equals(backendId, RhinoMcpBackends.Official, StringComparison.OrdinalIgnoreCase))
                return HasRhpUnderPackage(OfficialPackageName, 8);

            return versions.Any(v => RhinoMcpInstaller.IsScriptInstalled(v)) && RhinoMcpInstaller.IsMcpPackageInstalled();
        }

        /// <summary>True if McNeel's packages\{major}.0\{packageName} contains at
        /// least one .rhp anywhere. Used to judge install completeness independently
        /// of the manifest.txt marker.</summary>
        private static bool HasRhpUnderPackage(string packageName, int major)
        {
            // Any file-system error, such as access denied during the recursive search, is
            // reported as "not installed" rather than thrown.
            try
            {
                var packagesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "McNeel", "Rhinoceros", "packages", major + ".0", packageName);
                return Directory.Exists(packagesDir)
                    && Directory.GetFiles(packagesDir, "*.rhp", SearchOption.AllDirectories).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a result object rather than throwing for the expected failures: no Rhino, the
        /// preferred version missing, a non-8 Rhino for Official, and the failure cases inside
        /// InstallOfficialAsync. Message and NextStep are localized through L. The Legacy path
        /// first ensures a Python interpreter and then hands both to RhinoMcpInstaller.
        /// </summary>
        public static async Task<RhinoBackendInstallResult> InstallActiveBackendAsync(AgentConfig config, CancellationToken cancellationToken)
        {
            var versions = RhinoMcpInstaller.DetectRhinoVersions();
            if (versions.Count == 0)
                return new RhinoBackendInstallResult
                {
                    Success = false,
                    Message = L("未检测到 Rhino", "Rhino not detected")
                };

            var preferredMajor = GetPreferredMajorVersion(config);
            var backendId = ResolveActiveBackendId(config);
            // With an explicit preference this is null when that major is not installed, which
            // leads to the "selected but not detected" result below.
            var rhino = SelectRhinoForBackend(versions, backendId, preferredMajor);
            if (rhino == null)
            {
                return new RhinoBackendInstallResult
                {
                    Success = false,
                    BackendId = backendId,
                    Message = L("已选 Rhino " + preferredMajor + ",但未检测到该版本。",
                                "Rhino " + preferredMajor + " selected, but that version was not detected."),
                    NextStep = L("请选择已安装的 Rhino 版本,或安装 Rhino " + preferredMajor + "。",
                                 "Select an installed Rhino version or install Rhino " + preferredMajor + ".")
                };
            }

            if (string.Equals(backendId, RhinoMcpBackends.Official, StringComparison.OrdinalIgnoreCase))
            {
                // SelectRhinoForBackend falls back to the first detected Rhino when no Rhino 8
                // exists, so this check turns that fallback into a clear error.
                if (GetMajorVersion(rhino) != 8)
                {
                    return new RhinoBackendInstallResult
                    {
                        Success = false,
                        BackendId = RhinoMcpBackends.Official,
                        Message = L("RhinoMCP 2.0(官方)仅支持 Rhino 8(SR29+)。", "RhinoMCP 2.0 targets Rhino 8 (SR29+)."),
                        NextStep = L("请选择 Rhino 8(SR29+)。", "Select Rhino 8 (SR29+) for the RhinoMCP 2.0 backend.")
                    };
                }
                return await InstallOfficialAsync(rhino, cancellationToken).ConfigureAwait(false);
            }

            // Only the Legacy path needs Python; the Official path never reaches this line.
            var pythonExe = await ScriptExecutor.EnsurePythonAsync(cancellationToken).ConfigureAwait(false);
            // The installer returns a pair: Item1 is success and Item2 the message shown to the
            // user.
            var result = await RhinoMcpInstaller.InstallAllAsync(rhino, pythonExe).ConfigureAwait(false);
            return new RhinoBackendInstallResult
            {
                Success = result.Item1,
                BackendId = RhinoMcpBackends.Legacy,
                Message = result.Item2,
                NextStep = result.Item1 ? L("在 Rhino 命令行粘贴运行:",
                               "Paste & run in the Rhino command line: ") + (BuildLegacyStartCommand(rhino) ?? "RunPythonScript")
                           + L("(每次开 Rhino 都要运行一次);然后回来启用 Rhino。",
                               " (once per Rhino session), then enable Rhino here.")
                    : ""
            };
        }

        /// <summary>
        /// Prefers Rhino 7, then 9, then whatever was detected first, the same order
        /// SelectRhinoForBackend uses for Legacy without a preference. Any failure, or no install
        /// with a scripts folder, gives the bare command.
        /// </summary>
        public static string GetLegacyStartCommand()
        {
            try
            {
                var versions = RhinoMcpInstaller.DetectRhinoVersions();
                var rhino = versions.FirstOrDefault(v => GetMajorVersion(v) == 7)
                         ?? versions.FirstOrDefault(v => GetMajorVersion(v) == 9)
                         ?? versions.FirstOrDefault();
                var cmd = BuildLegacyStartCommand(rhino);
                if (cmd != null) return cmd;
            }
            catch { }
            return "RunPythonScript"; // generic Rhino command (opens dialog)
        }

        /// <summary>Paste-able Rhino command to start the 1.0 relay bridge: absolute path, quoted.</summary>
        private static string BuildLegacyStartCommand(RhinoMcpInstaller.RhinoInfo rhino)
        {
            // Null tells callers to fall back to the generic command, since no scripts folder
            // means there is no known script path to paste.
            if (rhino == null || string.IsNullOrWhiteSpace(rhino.ScriptsDir)) return null;
            // The leading "-_" runs the command in scripted form without its dialog, and the
            // quotes keep paths with spaces intact. Example: ScriptsDir "C:\S" gives
            // -_RunPythonScript "C:\S\rhino_mcp_bridge.py".
            return "-_RunPythonScript \"" + Path.Combine(rhino.ScriptsDir, "rhino_mcp_bridge.py") + "\"";
        }

        /// <summary>
        /// True when something listens on the Legacy port, which is taken as a sign that the bridge
        /// has been started in Rhino.
        /// </summary>
        public static bool IsLegacyBridgeListening() => IsPortListening(RhinoPorts.Legacy);

        /// <summary>
        /// Counts a listener on loopback or on the IPv4 or IPv6 wildcard address, since each of
        /// those accepts local connections; a listener bound only to another interface is ignored.
        /// Errors from enumerating listeners give false.
        /// </summary>
        private static bool IsPortListening(int port)
        {
            try
            {
                foreach (var l in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                    if (l.Port == port && (System.Net.IPAddress.IsLoopback(l.Address) || l.Address.Equals(System.Net.IPAddress.Any) || l.Address.Equals(System.Net.IPAddress.IPv6Any)))
                        return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Any id other than Official, including "auto", null or unknown text, yields the Legacy
        /// preset. Presets are always created disabled, which matches the rule that stored Rhino
        /// entries stay disabled.
        /// </summary>
        public static McpServerConfig CreatePreset(string backendId)
        {
            if (NormalizeBackendId(backendId) == RhinoMcpBackends.Official)
            {
                // Spawn the resolved router exe directly. Fall back to empty if not installed.
                var routerExe = FindOfficialRouterExe() ?? "";
                return new McpServerConfig
                {
                    Id = RhinoMcpBackends.Official,
                    Name = "RhinoMCP 2.0",
                    Command = routerExe,
                    Args = new[] { "--default-version", "8", "--startup-timeout", "120" },
                    Enabled = false
                };
            }

            return new McpServerConfig
            {
                Id = RhinoMcpBackends.Legacy,
                Name = "RhinoMCP 1.0",
                Command = "python",
                Args = new[] { "-m", "rhino_mcp.server" },
                Enabled = false
            };
        }

        /// <summary>Path to the official Rhino-MCP .yak in the app install (Resources/rhino_mcp),
        /// so the official backend can be installed offline; null if not bundled.</summary>
        private static string FindBundledOfficialYak()
        {
            try
            {
                // Looks next to the running application, so the lookup depends on where the app is
                // installed rather than on the current working directory.
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "rhino_mcp");
                if (!Directory.Exists(dir)) return null;
                var yaks = Directory.GetFiles(dir, "rhino-mcp-platform-*.yak");
                // When several bundled files match, the first one the file system returns is used.
                return yaks.Length == 0 ? null : yaks[0];
            }
            catch { return null; }
        }

        /// <summary>Locate the installed router exe under McNeel's package folder
        /// (.../packages/8.0/Rhino-MCP-Platform/&lt;ver&gt;/router/&lt;rid&gt;/rhino-mcp-router.exe), which the official
        /// "Connect" flow starts. Returns null if the router isn't installed.</summary>
        private static string FindOfficialRouterExe()
        {
            try
            {
                // The search is fixed to the 8.0 package folder, matching the rule that the 2.0
                // backend targets Rhino 8 only.
                var packagesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "McNeel", "Rhinoceros", "packages", "8.0", OfficialPackageName);
                if (!Directory.Exists(packagesDir)) return null;

                // The runtime folder name is chosen from the OS architecture, not the process
                // architecture, so a 32-bit or emulated process still looks for the machine's
                // native router.
                var rid = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture == System.Runtime.InteropServices.Architecture.Arm64 ? "win-arm64" : "win-x64";
                // Version folders are tried in descending ordinal name order, and the first one
                // holding a router wins.
                foreach (var verDir in Directory.GetDirectories(packagesDir).OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    var exact = Path.Combine(verDir, "router", rid, "rhino-mcp-router.exe");
                    if (File.Exists(exact)) return exact;

                    // The layout may differ by version; find any router exe under the router folder.
                    var routerRoot = Path.Combine(verDir, "router");
                    if (Directory.Exists(routerRoot))
                    {
                        var found = Directory.GetFiles(routerRoot, "rhino-mcp-router.exe", SearchOption.AllDirectories).FirstOrDefault();
                        if (found != null) return found;
                    }
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Checks the build, finds the bundled .yak, and extracts it on a worker thread. Extraction
        /// errors are logged and turned into a failed result instead of being thrown. The
        /// cancellation token is not used once extraction starts.
        /// </summary>
        private static async Task<RhinoBackendInstallResult> InstallOfficialAsync(RhinoMcpInstaller.RhinoInfo rhino, CancellationToken cancellationToken)
        {
            var minor = GetRhinoMinorVersion(rhino);
            // -1 means the build could not be read; that case goes ahead rather than blocking the
            // install.
            if (minor >= 0 && minor < 29)
            {
                return new RhinoBackendInstallResult
                {
                    Success = false,
                    BackendId = RhinoMcpBackends.Official,
                    Message = L("官方 MCP 需要 Rhino 8 SR29+(8.29 或更高),当前检测到 8." + minor + "。",
                                "RhinoMCP 2.0 requires Rhino 8 SR29+ (8.29 or later); detected 8." + minor + "."),
                    NextStep = L("请先把 Rhino 8 更新到 SR29 或更高,再安装官方 MCP。",
                                 "Update Rhino 8 to SR29 or later, then install again.")
                };
            }

            // Install the .yak bundled in the app install (Resources/rhino_mcp). No network needed.
            var bundledYak = FindBundledOfficialYak();
            if (bundledYak == null)
            {
                return new RhinoBackendInstallResult
                {
                    Success = false,
                    BackendId = RhinoMcpBackends.Official,
                    Message = L("随包的官方 MCP .yak 未找到(Resources/rhino_mcp)。",
                                "Bundled Official MCP .yak not found under Resources/rhino_mcp."),
                    NextStep = ""
                };
            }
            try
            {
                // File extraction is blocking I/O, so it runs on the thread pool to keep the
                // caller's context free.
                var extracted = await Task.Run(() => ExtractYakToPackages(bundledYak, GetMajorVersion(rhino))).ConfigureAwait(false);
                if (extracted != null)
                {
                    // A successful extract is still reported as success when the router cannot be
                    // found; the message then only adds a warning.
                    var routerExistsAfter = FindOfficialRouterExe();
                    return new RhinoBackendInstallResult
                    {
                        Success = true,
                        BackendId = RhinoMcpBackends.Official,
                        Message = L("官方 MCP 已离线安装(随包 .yak)→ ", "Official MCP installed offline from bundled .yak → ")
                            + extracted + (routerExistsAfter == null ? L(" (router.exe 未定位到,启用前请确认安装完整)", " (router.exe not located; verify the install before enabling)") : ""),
                        NextStep = L("1) 重启 Rhino;2) 回来点「连接」即可 —— app 会自动在后台起 router 并挂载,显示已连接,全程无需在 Rhino 里敲任何命令。",
                                     "1) Restart Rhino; 2) come back and click \"Connect\" — the app starts the router and attaches in the background and shows connected; no Rhino command needed.")
                    };
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[RhinoMcp] official .yak extract failed: " + ex.Message);
            }

            // Reached when extraction returned null (no name or version, or no .rhp after
            // extracting) or threw.
            return new RhinoBackendInstallResult
            {
                Success = false,
                BackendId = RhinoMcpBackends.Official,
                Message = L("随包官方 MCP .yak 解压失败。", "Failed to extract the bundled Official MCP .yak."),
                NextStep = ""
            };
        }

        /// <summary>Extracts a yak (a plain zip with manifest.yml) to
        /// %APPDATA%\McNeel\Rhinoceros\packages\{major}.0\{name}\{version}\ without any network access.
        /// Returns the version root, or null.</summary>
        private static string ExtractYakToPackages(string yakPath, int major)
        {
            // Returns null for a missing file; a major version of zero or less defaults to 8, so
            // GetMajorVersion's 0 for unreadable versions still lands in the 8.0 folder.
            if (string.IsNullOrEmpty(yakPath) || !File.Exists(yakPath)) return null;
            if (major <= 0) major = 8;

            using (var archive = System.IO.Compression.ZipFile.OpenRead(yakPath))
            {
                // name and version come from the first matching "name:" and "version:" lines of
                // manifest.yml, read as plain text rather than parsed as YAML, so later duplicates
                // are ignored.
                string name = null, version = null;
                var manifest = archive.GetEntry("manifest.yml");
                if (manifest != null)
                {
                    using (var rd = new StreamReader(manifest.Open()))
                    {
                        string ln;
                        while ((ln = rd.ReadLine()) != null)
                        {
                            var t = ln.Trim();
                            if (name == null && t.StartsWith("name:", StringComparison.OrdinalIgnoreCase)) name = t.Substring(5).Trim();
                            else if (version == null && t.StartsWith("version:", StringComparison.OrdinalIgnoreCase)) version = t.Substring(8).Trim();
                        }
                    }
                }
                // Without a usable manifest, the first and second dash-separated parts of the file
                // name are used for whichever value is still missing.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(version))
                {
                    var stem = Path.GetFileNameWithoutExtension(yakPath).Split('-'); // rhino-mcp-platform-0.2.5
                    if (stem.Length >= 2) { if (string.IsNullOrWhiteSpace(name)) name = stem[0]; if (string.IsNullOrWhiteSpace(version)) version = stem[1]; }
                }
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(version)) return null;

                var pkgDirName = major + ".0";
                var nameRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "McNeel", "Rhinoceros", "packages", pkgDirName, name);
                var versionRoot = Path.Combine(nameRoot, version);
                // An existing version folder that already contains a .rhp counts as installed:
                // only the marker is rewritten and nothing is extracted again.
                if (Directory.Exists(versionRoot) && Directory.GetFiles(versionRoot, "*.rhp", SearchOption.AllDirectories).Length > 0)
                {
                    WriteYakInstalledMarker(nameRoot, version);
                    return versionRoot;
                }
                Directory.CreateDirectory(versionRoot);
                // Zip-slip guard: extract strictly beneath versionRoot.
                var baseFull = Path.GetFullPath(versionRoot) + Path.DirectorySeparatorChar;
                foreach (var e in archive.Entries)
                {
                    // Zip directory entries have an empty Name; their folders are created below as
                    // needed for the files they hold.
                    if (string.IsNullOrEmpty(e.Name)) continue; // directory entry
                    var rel = e.FullName.Replace('/', Path.DirectorySeparatorChar);
                    // GetFullPath resolves ".." segments, so the prefix check that follows
                    // compares the real target path.
                    var dest = Path.GetFullPath(Path.Combine(versionRoot, rel));
                    if (!dest.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) continue; // skip path-traversal entries
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    try
                    {
                        // Existing files are overwritten, so running the install again repairs a
                        // partial extract.
                        e.ExtractToFile(dest, overwrite: true);
                    }
                    catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && File.Exists(dest))
                    {
                        // The file already exists, so a locked/denied overwrite is not fatal for a reinstall.
                        Trace.WriteLine("[RhinoMcp] skip locked existing file: " + dest);
                    }
                }
                // Do not treat an install without a .rhp as success.
                if (Directory.GetFiles(versionRoot, "*.rhp", SearchOption.AllDirectories).Length == 0) return null;
                WriteYakInstalledMarker(nameRoot, version);
                return versionRoot;
            }
        }

        /// <summary>Writes a manifest.txt marker holding the current version at the package-name root;
        /// it is rewritten after each successful extract.</summary>
        private static void WriteYakInstalledMarker(string nameRoot, string version)
        {
            try
            {
                Directory.CreateDirectory(nameRoot);
                // A null version is written as an empty line rather than failing.
                File.WriteAllText(Path.Combine(nameRoot, "manifest.txt"), (version ?? "") + "\n");
            }
            catch (Exception ex) { Trace.WriteLine("[RhinoMcp] write manifest.txt marker failed: " + ex.Message); }
        }

        /// <summary>
        /// Adds the preset when no entry with its id exists. Otherwise it only fills blanks, so a
        /// user's custom command, arguments and environment variables are kept. The exception is an
        /// Official entry still on the retired uvx runner, whose launch settings are replaced
        /// outright.
        /// </summary>
        private static void EnsurePreset(AgentConfig config, McpServerConfig preset)
        {
            var existing = config.McpServers.FirstOrDefault(s => string.Equals(s.Id, preset.Id, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                config.McpServers.Add(preset);
                return;
            }

            if (string.Equals(preset.Id, RhinoMcpBackends.Official, StringComparison.OrdinalIgnoreCase) && IsRetiredUvxRunner(existing))
            {
                existing.Command = preset.Command;
                existing.Args = preset.Args;
                // The environment is copied, not shared, so later edits to the stored entry cannot
                // change the preset's dictionary.
                existing.Env = preset.Env == null ? null : new Dictionary<string, string>(preset.Env, StringComparer.OrdinalIgnoreCase);
            }

            if (string.IsNullOrWhiteSpace(existing.Command))
                existing.Command = preset.Command;
            if (existing.Args == null || existing.Args.Length == 0)
                existing.Args = preset.Args;
            if (existing.Env == null && preset.Env != null)
                existing.Env = new Dictionary<string, string>(preset.Env, StringComparer.OrdinalIgnoreCase);
            else if (existing.Env != null && preset.Env != null)
            {
                // Only missing keys are added; a value the user already set for a key wins over
                // the preset.
                foreach (var envVar in preset.Env)
                    if (!existing.Env.ContainsKey(envVar.Key))
                        existing.Env[envVar.Key] = envVar.Value;
            }
            // Names are reset to the preset only when blank or when they still carry one of the
            // old generated labels.
            if (string.IsNullOrWhiteSpace(existing.Name))
                existing.Name = preset.Name;
            else if (existing.Name.StartsWith("Rhino MCP (", StringComparison.OrdinalIgnoreCase)
                     || (string.Equals(preset.Id, RhinoMcpBackends.Official, StringComparison.OrdinalIgnoreCase)
                         && string.Equals(existing.Name, "GrasshopperMCP", StringComparison.OrdinalIgnoreCase)))
                existing.Name = preset.Name;
        }

        /// <summary>
        /// Unlike EnsurePreset this overwrites every field of an existing entry with the migrated
        /// values, keeping the old name only when the migrated one is blank.
        /// </summary>
        private static void UpsertMigratedServer(AgentConfig config, McpServerConfig migrated)
        {
            if (config == null || migrated == null)
                return;

            var existing = config.McpServers.FirstOrDefault(s => string.Equals(s.Id, migrated.Id, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                config.McpServers.Add(migrated);
                return;
            }

            existing.Name = string.IsNullOrWhiteSpace(migrated.Name) ? existing.Name : migrated.Name;
            existing.Command = migrated.Command;
            existing.Args = migrated.Args;
            existing.Env = migrated.Env == null ? null : new Dictionary<string, string>(migrated.Env, StringComparer.OrdinalIgnoreCase);
            existing.Enabled = migrated.Enabled;
        }

        /// <summary>
        /// Only the retired uvx pattern maps to Official; every other shape of the old entry,
        /// including one with a null command, is assumed to be Legacy.
        /// </summary>
        private static string InferBackendId(McpServerConfig server)
        {
            if (IsRetiredUvxRunner(server))
                return RhinoMcpBackends.Official;
            return RhinoMcpBackends.Legacy;
        }

        /// <summary>
        /// Matches a command of exactly "uvx" whose joined arguments contain "rhinomcp" in any
        /// case. A null server or null arguments give false rather than throwing.
        /// </summary>
        private static bool IsRetiredUvxRunner(McpServerConfig server)
        {
            var command = server?.Command ?? "";
            var args = server?.Args == null ? "" : string.Join(" ", server.Args);
            return command.Equals("uvx", StringComparison.OrdinalIgnoreCase)
                && args.IndexOf("rhinomcp", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Deep enough to isolate the caller: the Args array and Env dictionary are new instances,
        /// and null Args becomes an empty array.
        /// </summary>
        private static McpServerConfig CloneServer(McpServerConfig source)
        {
            if (source == null)
                return null;
            return new McpServerConfig
            {
                Id = source.Id,
                Name = source.Name,
                Command = source.Command,
                Args = source.Args == null ? new string[0] : source.Args.ToArray(),
                Env = source.Env == null ? null : new Dictionary<string, string>(source.Env, StringComparer.OrdinalIgnoreCase),
                Enabled = source.Enabled
            };
        }

        /// <summary>
        /// An explicit preference returns only that major, or null if it is absent. Without one,
        /// Official prefers Rhino 8 and Legacy prefers 7 then 9, and both fall back to the first
        /// detected install. An empty or null list gives null.
        /// </summary>
        private static RhinoMcpInstaller.RhinoInfo SelectRhinoForBackend(List<RhinoMcpInstaller.RhinoInfo> versions, string backendId, int preferredMajor)
        {
            if (versions == null || versions.Count == 0)
                return null;

            if (preferredMajor > 0)
                return versions.FirstOrDefault(v => GetMajorVersion(v) == preferredMajor);

            if (string.Equals(backendId, RhinoMcpBackends.Official, StringComparison.OrdinalIgnoreCase))
                return versions.FirstOrDefault(v => GetMajorVersion(v) == 8) ?? versions[0];

            if (string.Equals(backendId, RhinoMcpBackends.Legacy, StringComparison.OrdinalIgnoreCase))
                return versions.FirstOrDefault(v => GetMajorVersion(v) == 7)
                    ?? versions.FirstOrDefault(v => GetMajorVersion(v) == 9)
                    ?? versions[0];

            return versions[0];
        }

        private static int GetMajorVersion(RhinoMcpInstaller.RhinoInfo info)
        {
            if (info == null || string.IsNullOrWhiteSpace(info.Version))
                return 0;
            // Reads leading digits only, so "8.29" gives 8; null, blank or non-numeric versions
            // give 0, which never matches a real major.
            var numeric = new string(info.Version.TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(numeric, out var major) ? major : 0;
        }

        /// <summary>Rhino build/minor version (e.g. 29 for 8.29 / SR29), read from the on-disk
        /// Rhino.exe FileVersionInfo.FileMinorPart. Returns -1 if it cannot be determined.</summary>
        private static int GetRhinoMinorVersion(RhinoMcpInstaller.RhinoInfo info)
        {
            // Looks for Rhino.exe under InstallPath\System, then directly under InstallPath, then
            // under Program Files\Rhino {major}\System. The first existing file supplies the minor
            // part of its file version.
            try
            {
                string exe = null;
                if (!string.IsNullOrWhiteSpace(info?.InstallPath))
                {
                    var directSystem = Path.Combine(info.InstallPath, "System", "Rhino.exe");
                    var direct = Path.Combine(info.InstallPath, "Rhino.exe");
                    exe = File.Exists(directSystem) ? directSystem : (File.Exists(direct) ? direct : null);
                }

                if (exe == null)
                {
                    var major = GetMajorVersion(info);
                    if (major > 0)
                    {
                        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                        if (!string.IsNullOrWhiteSpace(pf))
                        {
                            var candidate = Path.Combine(pf, "Rhino " + major, "System", "Rhino.exe");
                            if (File.Exists(candidate)) exe = candidate;
                        }
                    }
                }

                // -1 signals "unknown"; callers treat it as compatible rather than as too old.
                if (exe == null) return -1;

                var fvi = FileVersionInfo.GetVersionInfo(exe);
                // FileVersion like "8.29.26021.101"; FileMinorPart is the 29 (SR) for Rhino 8.
                return fvi.FileMinorPart;
            }
            catch
            {
                // Any failure, such as a null info or an unreadable file, also gives the "unknown"
                // value instead of an exception.
                return -1;
            }
        }

        /// <summary>
        /// Holds the fixed port that IsLegacyBridgeListening checks.
        /// </summary>
        public static class RhinoPorts
        {
            public const int Legacy = 9876;
        }
    }
}
