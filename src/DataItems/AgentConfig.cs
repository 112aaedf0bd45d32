/*
 * Holds the agent settings: the active provider, the round limit and mode flags, together with
 * lists of LLM providers, MCP servers and skills. CreateDefault builds the starting set, and
 * GetProvider resolves a provider id, falling back to that set if the list is empty.
 * EnforceSingleDccMcp keeps at most one of the three DCC integrations on. The blender and sketchup
 * ids are switched through their McpServers entries, while the rhino id is switched only through
 * the RhinoMcpEnabled flag. NormalizeDccMcpId maps any accepted spelling or Rhino backend id onto
 * one of the three constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AIDesktopTools.Agent;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// alviFen Agent 配置。
    /// 支持用户自行配置 Provider、模型、MCP 服务、Skills。
    /// </summary>
    public class AgentConfig
    {
        /// <summary>
        /// These three ids are the only values NormalizeDccMcpId returns; all comparisons against
        /// them ignore case.
        /// </summary>
        public const string BlenderMcpId = "blender";
        public const string SketchUpMcpId = "sketchup";
        public const string RhinoDccMcpId = "rhino";

        public string ActiveProviderId { get; set; } = "cloud";
        public int MaxRounds { get; set; } = 20;
        public bool EnableRealLlmCall { get; set; } = true;
        /// <summary>true=仅提供修改建议，不控制 DCC（默认已改为 Agent 模式）。</summary>
        public bool ReadOnlySuggestionMode { get; set; } = false;
        /// <summary>
        /// Stands in for the rhino DCC id in IsDccMcpEnabled and SetDccMcpEnabled; the rhino
        /// entries in McpServers are not consulted by them.
        /// </summary>
        public bool RhinoMcpEnabled { get; set; } = false;
        /// <summary>首选 Rhino 大版本 "8"/"9"/"auto"。</summary>
        public string PreferredRhinoMajorVersion { get; set; } = "auto";
        /// <summary>当前使用的 Rhino 后端 ID。</summary>
        public string ActiveRhinoBackendId { get; set; } = "auto";
        /// <summary>标记非 Cloud Provider 的 API Key 是否已被迁移清空，防止每次加载重复清空。</summary>
        public bool MigratedNonCloudKeyClear { get; set; } = false;
        /// <summary>用户是否曾显式选择自定义 Provider（有则启动加载自定义并禁用 Cloud）。</summary>
        public bool UseCustomProvider { get; set; } = false;

        /// <summary>
        /// Initialised non-null, but GetProvider still handles a null or empty list by refilling it
        /// from CreateDefault.
        /// </summary>
        public List<AgentProviderConfig> Providers { get; set; } = new List<AgentProviderConfig>();
        public List<McpServerConfig> McpServers { get; set; } = new List<McpServerConfig>();
        public List<SkillConfig> Skills { get; set; } = new List<SkillConfig>();

        public static AgentConfig CreateDefault()
        {
            // Mirrors the property defaults. Every DCC server starts disabled and only the
            // powerpoint server starts enabled. The provider list has nine inline entries plus the
            // one from CreateClaudeDefault, while MigratedNonCloudKeyClear and UseCustomProvider
            // keep their false defaults.
            var config = new AgentConfig
            {
                ActiveProviderId = "cloud",
                MaxRounds = 20,
                EnableRealLlmCall = true,
                ReadOnlySuggestionMode = false,
                RhinoMcpEnabled = false,
                PreferredRhinoMajorVersion = "auto",
                ActiveRhinoBackendId = "auto",
                McpServers = new List<McpServerConfig>
                {
                    new McpServerConfig { Id = BlenderMcpId, Name = "Blender", Command = "uvx", Args = new[] { "blender-mcp" }, Enabled = false },
                    new McpServerConfig { Id = SketchUpMcpId, Name = "SketchUp", Command = "", Args = new string[0], Enabled = false },
                    new McpServerConfig { Id = "rhino_official_mcneel", Name = "RhinoMCP 2.0", Command = "", Args = new[] { "--default-version", "8", "--startup-timeout", "120" }, Enabled = false },
                    new McpServerConfig { Id = "rhino_legacy", Name = "RhinoMCP 1.0", Command = "python", Args = new[] { "-m", "rhino_mcp.server" }, Enabled = false },
                    new McpServerConfig { Id = "powerpoint", Name = "PowerPoint / WPS", Command = "", Args = new string[0], Enabled = true }
                },
                Providers = new List<AgentProviderConfig>
                {
                    new AgentProviderConfig
                    {
                        // Being first in the list, this is the entry GetProvider returns when the
                        // requested id is blank or matches nothing.
                        ProviderId = "cloud", DisplayName = "Design alviFen Cloud",
                        BaseUrl = "https://agent-cloud.example/api/agentllm/v1",
                        Model = "deepseek-v4-flash", MaxTokens = 4096
                    },
                    new AgentProviderConfig
                    {
                        ProviderId = "deepseek", DisplayName = "DeepSeek",
                        BaseUrl = "https://api.deepseek.com",
                        Model = "deepseek-v4-flash", MaxTokens = 4096
                    },
                    new AgentProviderConfig
                    {
                        ProviderId = "qwen", DisplayName = "通义千问 (Qwen)",
                        BaseUrl = "https://dashscope.aliyuncs.com/compatible-mode",
                        Model = "qwen-plus", MaxTokens = 4096
                    },
                    new AgentProviderConfig
                    {
                        ProviderId = "openai", DisplayName = "OpenAI",
                        BaseUrl = "https://api.openai.com",
                        Model = "gpt-4o", MaxTokens = 4096
                    },
                    new AgentProviderConfig
                    {
                        ProviderId = "kimi", DisplayName = "Kimi (月之暗面)",
                        BaseUrl = "https://api.moonshot.cn",
                        Model = "kimi-k2.5", MaxTokens = 4096
                    },
                    new AgentProviderConfig
                    {
                        ProviderId = "gemini", DisplayName = "Google Gemini",
                        BaseUrl = "https://generativelanguage.googleapis.com/v1beta/openai",
                        Model = "gemini-2.0-flash", MaxTokens = 4096
                    },
                    new AgentProviderConfig
                    {
                        ProviderId = "glm", DisplayName = "GLM (智谱)",
                        BaseUrl = "https://open.bigmodel.cn/api/paas",
                        Model = "glm-4-flash", MaxTokens = 4096
                    },
                    new AgentProviderConfig
                    {
                        ProviderId = "minimax", DisplayName = "MiniMax",
                        BaseUrl = "https://api.minimax.chat",
                        Model = "MiniMax-Text-01", MaxTokens = 4096
                    },
                    new AgentProviderConfig
                    {
                        ProviderId = "custom_openai", DisplayName = "自定义 (OpenAI 兼容)",
                        BaseUrl = "", Model = "", MaxTokens = 4096
                    },
                    AgentProviderConfig.CreateClaudeDefault()
                }
            };
            return config;
        }

        /// <summary>
        /// Returns the provider whose id matches case-insensitively, otherwise the first provider;
        /// with default providers a request for "DEEPSEEK" finds the deepseek entry and "unknown"
        /// yields cloud.
        /// </summary>
        public AgentProviderConfig GetProvider(string providerId)
        {
            // Replaces a null or empty list in place, so this lookup also repairs the stored
            // config as a side effect.
            if (Providers == null || Providers.Count == 0)
                Providers = CreateDefault().Providers;
            if (!string.IsNullOrWhiteSpace(providerId))
            {
                var match = Providers.FirstOrDefault(item =>
                    string.Equals(item.ProviderId, providerId, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }
            return Providers.FirstOrDefault();
        }

        /// <summary>
        /// 根据偏好选择唯一的 DCC MCP（Blender、SketchUp、Rhino 同时只能启用一个）。
        /// </summary>
        public void EnforceSingleDccMcp(string preferredDccId = null)
        {
            // The preference wins only if it is already enabled. For example, with sketchup and
            // rhino both on, passing "SketchUp" keeps sketchup, while passing nothing picks
            // sketchup by the fixed order blender, sketchup, rhino.
            var preferred = NormalizeDccMcpId(preferredDccId);
            string chosen = null;
            if (!string.IsNullOrEmpty(preferred) && IsDccMcpEnabled(preferred))
                chosen = preferred;
            // If nothing is enabled, chosen stays null and the writes below switch all three off.
            if (chosen == null)
            {
                if (IsDccMcpEnabled(BlenderMcpId))
                    chosen = BlenderMcpId;
                else if (IsDccMcpEnabled(SketchUpMcpId))
                    chosen = SketchUpMcpId;
                else if (IsDccMcpEnabled(RhinoDccMcpId))
                    chosen = RhinoDccMcpId;
            }

            // Writes all three states, so every DCC except the chosen one ends up disabled
            // regardless of its previous value.
            SetDccMcpEnabled(BlenderMcpId, string.Equals(chosen, BlenderMcpId, StringComparison.OrdinalIgnoreCase));
            SetDccMcpEnabled(SketchUpMcpId, string.Equals(chosen, SketchUpMcpId, StringComparison.OrdinalIgnoreCase));
            RhinoMcpEnabled = string.Equals(chosen, RhinoDccMcpId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns one of the three constants or null. Matching ignores case, so "BLENDER" becomes
        /// "blender"; blank input, or an id that is neither a constant nor a Rhino backend id,
        /// gives null.
        /// </summary>
        public static string NormalizeDccMcpId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            if (string.Equals(id, BlenderMcpId, StringComparison.OrdinalIgnoreCase)) return BlenderMcpId;
            if (string.Equals(id, SketchUpMcpId, StringComparison.OrdinalIgnoreCase)) return SketchUpMcpId;
            if (string.Equals(id, RhinoDccMcpId, StringComparison.OrdinalIgnoreCase)) return RhinoDccMcpId;
            // Any Rhino backend id collapses onto the single rhino id, so all Rhino variants share
            // the one RhinoMcpEnabled switch.
            if (RhinoMcpBackends.IsRhinoBackendId(id)) return RhinoDccMcpId;
            return null;
        }

        private bool IsDccMcpEnabled(string id)
        {
            var norm = NormalizeDccMcpId(id);
            // Rhino is answered from the flag; other ids need a matching McpServers entry that is
            // Enabled, so a missing entry counts as disabled.
            if (string.Equals(norm, RhinoDccMcpId, StringComparison.OrdinalIgnoreCase))
                return RhinoMcpEnabled;
            var server = FindMcpServer(norm);
            return server != null && server.Enabled;
        }

        /// <summary>
        /// For a non-rhino id with no matching server entry this does nothing, so the state cannot
        /// be turned on for a DCC that is absent from McpServers.
        /// </summary>
        private void SetDccMcpEnabled(string id, bool enabled)
        {
            var norm = NormalizeDccMcpId(id);
            if (string.Equals(norm, RhinoDccMcpId, StringComparison.OrdinalIgnoreCase))
            {
                RhinoMcpEnabled = enabled;
                return;
            }
            var server = FindMcpServer(norm);
            if (server != null)
                server.Enabled = enabled;
        }

        /// <summary>
        /// Returns the first server whose id matches case-insensitively, or null for a null list or
        /// a blank id, which covers the null that NormalizeDccMcpId gives for unknown ids.
        /// </summary>
        private McpServerConfig FindMcpServer(string id)
        {
            if (McpServers == null || string.IsNullOrWhiteSpace(id)) return null;
            return McpServers.FirstOrDefault(s =>
                string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }
}
