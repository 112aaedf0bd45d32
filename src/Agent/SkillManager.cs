/*
 * Keeps an ordered list of skills and a case-insensitive map from skill id to an enabled flag, and
 * uses both to decide which skills are initialized, which get tools registered and which appear in
 * the prompt text. Skills default to enabled. Register only seeds a flag when none exists, so
 * config loaded before or after registration wins, and IsEnabled treats unknown ids as enabled.
 * Connection skills are also filtered on IsReady, so their tools reach the ToolRouter only if
 * initialization ran first and succeeded. Dispose shuts down every skill and empties both
 * collections.
 */
using System;
using System.Collections.Generic;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Manages loaded skills and provides tool registration.
    /// </summary>
    public class SkillManager : IDisposable
    {
        private readonly List<ISkill> _allSkills = new List<ISkill>();
        /// <summary>
        /// The map can hold entries for ids with no registered skill, for example from LoadConfig
        /// or SetEnabled, and keeps them.
        /// </summary>
        private readonly Dictionary<string, bool> _enabledState = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads a flag on LocalToolSchemaCache, not anything held by this instance.
        /// </summary>
        public bool HasRegisteredTools => LocalToolSchemaCache.IsPopulated;

        public void Register(ISkill skill)
        {
            if (skill == null) return;
            // Duplicates are not rejected, so adding the same skill twice means it is initialized
            // and registers tools twice.
            _allSkills.Add(skill);
            // An existing flag is left alone, so a disabled state loaded before registration
            // survives.
            if (!_enabledState.ContainsKey(skill.SkillId))
                _enabledState[skill.SkillId] = true;
        }

        public void LoadConfig(List<SkillConfig> configs)
        {
            if (configs == null) return;
            foreach (var cfg in configs)
            {
                // Entries with a null or empty id are skipped; if an id repeats, the last entry
                // wins.
                if (!string.IsNullOrEmpty(cfg.SkillId))
                    _enabledState[cfg.SkillId] = cfg.Enabled;
            }
        }

        public List<SkillConfig> SaveConfig()
        {
            var list = new List<SkillConfig>();
            // Emits one entry per registered skill, so flags for unregistered ids are not saved.
            foreach (var skill in _allSkills)
            {
                list.Add(new SkillConfig
                {
                    SkillId = skill.SkillId,
                    Enabled = IsEnabled(skill.SkillId)
                });
            }
            return list;
        }

        public bool IsEnabled(string skillId)
        {
            // Missing ids count as enabled; a null id makes Dictionary.TryGetValue throw
            // ArgumentNullException.
            return _enabledState.TryGetValue(skillId, out var enabled) ? enabled : true;
        }

        public void SetEnabled(string skillId, bool enabled)
        {
            // Unlike SyncEnabledFromExternal, there is no check for an empty id here.
            _enabledState[skillId] = enabled;
        }

        /// <summary>
        /// Sync skill enabled state from external config.
        /// </summary>
        public void SyncEnabledFromExternal(string skillId, bool enabled)
        {
            if (!string.IsNullOrEmpty(skillId))
                _enabledState[skillId] = enabled;
        }

        /// <summary>
        /// Reset cached failure state on all MCP skills, allowing connections to be retried.
        /// </summary>
        public void ResetFailedConnections()
        {
            foreach (var skill in _allSkills)
            {
                // Only McpSkill instances are reset; other skills are untouched.
                if (skill is Skills.McpSkill mcp)
                    mcp.ResetFailure();
            }
        }

        public List<ISkill> GetAllSkills()
        {
            // Returns a copy of the list, so callers cannot add or remove skills, but the skill
            // objects are shared.
            return new List<ISkill>(_allSkills);
        }

        public List<ISkill> GetEnabledSkills()
        {
            var result = new List<ISkill>();
            foreach (var skill in _allSkills)
            {
                if (IsEnabled(skill.SkillId))
                    result.Add(skill);
            }
            return result;
        }

        /// <summary>
        /// Initialize all enabled skills. Returns list of diagnostic messages.
        /// </summary>
        public async System.Threading.Tasks.Task<List<string>> InitializeEnabledSkillsAsync(
            System.Threading.CancellationToken ct)
        {
            var messages = new List<string>();
            // Skills are awaited one after another, so a slow connection skill delays the rest by
            // up to its timeout.
            foreach (var skill in _allSkills)
            {
                if (!IsEnabled(skill.SkillId)) continue;
                await InitializeOneSkillAsync(skill, messages, ct).ConfigureAwait(false);
            }
            return messages;
        }

        /// <summary>
        /// Initialize a single enabled skill.
        /// </summary>
        public async System.Threading.Tasks.Task<List<string>> InitializeSkillAsync(
            string skillId,
            System.Threading.CancellationToken ct)
        {
            var messages = new List<string>();
            if (string.IsNullOrWhiteSpace(skillId)) return messages;
            foreach (var skill in _allSkills)
            {
                // Only the first skill whose id matches case-insensitively is used; a disabled or
                // unknown id yields an empty list.
                if (!string.Equals(skill.SkillId, skillId, StringComparison.OrdinalIgnoreCase)) continue;
                if (!IsEnabled(skill.SkillId)) return messages;
                await InitializeOneSkillAsync(skill, messages, ct).ConfigureAwait(false);
                return messages;
            }
            return messages;
        }

        /// <summary>
        /// Initialization errors never propagate. Cancellation by the caller fails the timeout
        /// filter, falls to the general catch and is reported as an init failure message.
        /// </summary>
        private static async System.Threading.Tasks.Task InitializeOneSkillAsync(
            ISkill skill,
            List<string> messages,
            System.Threading.CancellationToken ct)
        {
            // Skills requiring connection need a bounded initialization timeout
            int connectionTimeoutMs = GetConnectionInitTimeoutMs(skill);
            try
            {
                if (skill.RequiresConnection)
                {
                    // The linked token is cancelled by either the caller's token or the per-skill
                    // timeout.
                    using (var linkedCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        linkedCts.CancelAfter(connectionTimeoutMs);
                        var msg = await skill.InitializeAsync(linkedCts.Token).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(msg))
                            messages.Add($"[{skill.DisplayName}] {msg}");
                        // Returning here keeps the unbounded call below from running a second
                        // time.
                        return;
                    }
                }

                // Skills that need no connection get only the caller's token, with no timeout.
                var msg2 = await skill.InitializeAsync(ct).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(msg2))
                    messages.Add($"[{skill.DisplayName}] {msg2}");
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Any cancellation not requested by the caller is reported as a timeout, in whole
                // seconds; for example, 90000 ms shows as 90s.
                string msg = $"[{skill.DisplayName}] 连接超时 ({connectionTimeoutMs / 1000}s)";
                messages.Add(msg);
                System.Diagnostics.Trace.WriteLine("[SkillManager] " + msg);
            }
            catch (Exception ex)
            {
                string msg = $"[{skill.DisplayName}] 初始化失败: {ex.Message}";
                messages.Add(msg);
                System.Diagnostics.Trace.WriteLine("[SkillManager] " + msg);
            }
        }

        /// <summary>
        /// Ids are compared case-insensitively: "Blender" gets 90000 ms, "sketchup" gets 60000 ms
        /// and every other id gets 30000 ms.
        /// </summary>
        private static int GetConnectionInitTimeoutMs(ISkill skill)
        {
            if (skill != null &&
                string.Equals(skill.SkillId, "blender", StringComparison.OrdinalIgnoreCase))
            {
                return 90000; // Blender 启动较慢，给第三方 MCP 更长的启动窗口
            }

            if (skill != null &&
                string.Equals(skill.SkillId, "sketchup", StringComparison.OrdinalIgnoreCase))
            {
                return 60000;
            }

            return 30000; // 其他 skill 使用 30s
        }

        public void RegisterEnabledTools(ToolRouter router)
        {
            // 防串台: Rhino 类 MCP 后端同时激活时只注册第一个，
            // 避免两套 Rhino 工具都注册导致 agent 混用。
            bool rhinoBackendRegistered = false;
            // The Rhino backend that wins is the first enabled, ready one in registration order.
            foreach (var skill in _allSkills)
            {
                if (!IsEnabled(skill.SkillId)) continue;
                // This readiness check comes before the Rhino flag, so a Rhino backend that is not
                // ready does not block a ready one later in the list.
                if (skill.RequiresConnection && !skill.IsReady)
                {
                    // Skill is enabled but its connection isn't ready —
                    // skip tool registration so the LLM never sees unusable tools.
                    continue;
                }

                if (RhinoMcpBackends.IsRhinoBackendId(skill.SkillId))
                {
                    if (rhinoBackendRegistered)
                    {
                        System.Diagnostics.Trace.WriteLine(
                            "[SkillManager] skip Rhino backend '" + skill.SkillId +
                            "': another Rhino backend already registered (防串台)");
                        continue;
                    }
                    // The flag is set before RegisterTools, so later Rhino backends stay skipped
                    // even if this one throws.
                    rhinoBackendRegistered = true;
                }

                try
                {
                    // A failure is logged and the loop continues with the next skill.
                    skill.RegisterTools(router);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(
                        "[SkillManager] RegisterTools failed for '" + skill.SkillId + "': " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses the same enabled and ready filter as RegisterEnabledTools but not the single-Rhino
        /// rule. Skills with no descriptions add nothing, not even a header. Each section looks
        /// like "\n[Name]\n- tool: text\n", and the result is empty if no skill qualifies.
        /// </summary>
        public string BuildSkillsPromptSection()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var skill in _allSkills)
            {
                if (!IsEnabled(skill.SkillId)) continue;
                if (skill.RequiresConnection && !skill.IsReady) continue;

                var descriptions = skill.GetToolDescriptions();
                if (descriptions == null || descriptions.Count == 0) continue;

                sb.AppendLine();
                sb.AppendLine($"[{skill.DisplayName}]");
                foreach (var desc in descriptions)
                {
                    sb.AppendLine($"- {desc.Name}: {desc.Description}");
                }
            }
            return sb.ToString();
        }

        public string GetToolDisplayName(string toolName)
        {
            if (string.IsNullOrEmpty(toolName)) return toolName;
            // Every registered skill is asked, including disabled ones; the first non-empty name
            // that differs from the input wins, otherwise the input is returned unchanged.
            foreach (var skill in _allSkills)
            {
                var name = skill.GetToolDisplayName(toolName);
                if (!string.IsNullOrEmpty(name) && name != toolName)
                    return name;
            }
            return toolName;
        }

        public void Dispose()
        {
            foreach (var skill in _allSkills)
            {
                // A shutdown error is logged and the remaining skills are still shut down.
                try { skill.Shutdown(); }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"[SkillManager] Shutdown error for '{skill.SkillId}': {ex.Message}"); }
            }
            // After clearing, the manager holds no skills or flags, and later calls see an empty
            // set.
            _allSkills.Clear();
            _enabledState.Clear();
        }
    }
}
