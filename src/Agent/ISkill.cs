using System.Collections.Generic;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Agent 技能接口 — 统一的技能抽象层
    /// </summary>
    public interface ISkill
    {
        /// <summary>技能唯一标识（如 "pptx", "web_search"）</summary>
        string SkillId { get; }

        /// <summary>技能显示名称</summary>
        string DisplayName { get; }

        /// <summary>技能描述</summary>
        string Description { get; }

        /// <summary>技能分类</summary>
        string Category { get; }

        /// <summary>是否需要连接外部应用</summary>
        bool RequiresConnection { get; }

        /// <summary>技能是否已准备好执行</summary>
        bool IsReady { get; }

        /// <summary>初始化</summary>
        Task<string> InitializeAsync(System.Threading.CancellationToken ct);

        /// <summary>注册工具到路由器</summary>
        void RegisterTools(ToolRouter router);

        /// <summary>获取此技能的工具信息清单</summary>
        List<SkillToolInfo> GetToolDescriptions();

        /// <summary>工具显示名称映射 — 返回工具名对应的中文显示名称</summary>
        string GetToolDisplayName(string toolName);

        /// <summary>关闭技能</summary>
        void Shutdown();
    }
}
