using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Maps a provider config to an agent provider; the provider id is matched case-insensitively
    /// after trimming, and any unrecognised id falls through to the OpenAI-compatible provider.
    /// </summary>
    public static class ProviderFactory
    {
        /// <param name="providerConfig">智能体服务商配置。</param>
        /// <param name="toolRouter">
        /// 工具层路由器：统一执行 MCP 工具调用 + 提供可用工具清单（function
        /// calling 的 tools 参数）。传入非 null 即启用工具层。
        /// 参数带默认值 null，保证旧调用方（单参数、测试等）无需改动。
        /// </param>
        public static IAgentProvider Create(AgentProviderConfig providerConfig,
            ToolRouter toolRouter = null)
        {
            if (providerConfig == null) throw new System.ArgumentNullException(nameof(providerConfig));

            // A null id becomes empty, so it selects the default provider rather than throwing.
            string providerId = (providerConfig.ProviderId ?? "").Trim().ToLowerInvariant();
            // claude_sdk 单独走 ClaudeSdkProvider。
            if (providerId == "claude_sdk")
                return new ClaudeSdkProvider(providerConfig);
            // 云模式走 AgentChatProvider。
            if (providerId == "cloud")
                return new AgentChatProvider(providerConfig, toolRouter);
            // 默认走 OpenAI 兼容协议（qwen_plus / openai）。
            return new OpenAICompatibleProvider(providerConfig, toolRouter);
        }
    }
}
