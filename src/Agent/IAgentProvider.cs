using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.Agent.Skills;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Agent 执行提供者接口
    /// </summary>
    public interface IAgentProvider
    {
        /// <summary>
        /// 执行 Agent 任务
        /// </summary>
        Task<AgentRunResult> ExecuteAsync(
            string requirement,
            AgentProviderExecutionOptions options,
            AgentRunnerCallbacks callbacks,
            CancellationToken cancellationToken);
    }
}
