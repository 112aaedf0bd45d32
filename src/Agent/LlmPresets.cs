using System;
using System.Collections.Generic;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 智能体设置里可选的 LLM 服务商预设（与 AgentConfig.CreateDefault 的 Providers 一致）及各自的常用模型。
    /// </summary>
    public static class LlmPresets
    {
        private static readonly Dictionary<string, string[]> ModelOptions = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["deepseek"] = new[] { "deepseek-v4-flash", "deepseek-chat", "deepseek-reasoner" },
            ["qwen"] = new[] { "qwen-plus", "qwen-max", "qwen-turbo" },
            ["openai"] = new[] { "gpt-4o", "gpt-4o-mini" },
            ["kimi"] = new[] { "kimi-k2.5" },
            ["gemini"] = new[] { "gemini-2.0-flash" },
            ["glm"] = new[] { "glm-4-flash", "glm-4-plus" },
            ["minimax"] = new[] { "MiniMax-Text-01" },
        };

        /// <summary>每次返回新实例，调用方修改不影响预设。</summary>
        public static IEnumerable<AgentProviderConfig> GetPresets()
        {
            return AgentConfig.CreateDefault().Providers;
        }

        /// <summary>该服务商的可选模型；预设的默认模型总在第一位。自定义服务商返回空列表（模型框可手填）。</summary>
        public static List<string> GetModelOptions(string providerId)
        {
            var result = new List<string>();
            foreach (var preset in GetPresets())
            {
                if (string.Equals(preset.ProviderId, providerId, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(preset.Model))
                    result.Add(preset.Model);
            }
            if (providerId != null && ModelOptions.TryGetValue(providerId, out var models))
            {
                foreach (var m in models)
                    if (!result.Contains(m)) result.Add(m);
            }
            return result;
        }
    }
}
