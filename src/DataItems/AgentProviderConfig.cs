namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// 智能体服务商配置：一个 Provider 的地址、密钥、模型与输出上限，随 AgentConfig 存入配置文件。
    /// </summary>
    public class AgentProviderConfig
    {
        public string ProviderId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string BaseUrl { get; set; } = "";
        public string ApiKey { get; set; } = "";
        public string Model { get; set; } = "";
        public int MaxTokens { get; set; } = 4096;

        /// <summary>
        /// 本机 Claude Code 命令行（ProviderFactory 的 "claude_sdk"）。地址和模型留空时由 CLI 使用自己的默认值。
        /// </summary>
        public static AgentProviderConfig CreateClaudeDefault()
        {
            return new AgentProviderConfig
            {
                ProviderId = "claude_sdk", DisplayName = "Claude (Claude Code)",
                BaseUrl = "", Model = "", MaxTokens = 4096
            };
        }
    }
}
