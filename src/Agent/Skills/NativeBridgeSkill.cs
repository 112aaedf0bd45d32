/*
 * Adapts an INativeToolBridge to the ISkill contract so that a native application's tools load
 * like any other skill. Identity and readiness come straight from the bridge, and tool
 * registration, listing and shutdown are forwarded to it. Only the description and the optional
 * display-name map are held here.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// 原生对接Skill包装类 - 将INativeToolBridge封装为ISkill
    /// </summary>
    public class NativeBridgeSkill : ISkill
    {
        private readonly INativeToolBridge _bridge;
        private readonly string _description;
        /// <summary>
        /// Never null after construction. Maps tool names to display names; tools missing from it
        /// keep their raw name.
        /// </summary>
        private readonly Dictionary<string, string> _toolDisplayNames;

        /// <summary>
        /// 创建原生工具包装Skill
        /// </summary>
        /// <param name="bridge">原生工具桥接实例</param>
        /// <param name="description">Skill描述（中文说明）</param>
        /// <param name="toolDisplayNames">工具名称到中文显示名称的映射（可选）</param>
        public NativeBridgeSkill(INativeToolBridge bridge, string description, Dictionary<string, string> toolDisplayNames = null)
        {
            // A null bridge fails fast here because every member forwards to it. A null
            // description or map gets an empty default instead.
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            _description = description ?? "";
            _toolDisplayNames = toolDisplayNames ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Skill 唯一ID - 继承自桥接的BridgeId
        /// </summary>
        public string SkillId => _bridge.BridgeId;

        /// <summary>
        /// 显示名称 - 继承自桥接的DisplayName
        /// </summary>
        public string DisplayName => _bridge.DisplayName;

        /// <summary>
        /// Skill描述
        /// </summary>
        public string Description => _description;

        /// <summary>
        /// 功能分类 - 原生对接类Skill
        /// </summary>
        public string Category => "native";

        /// <summary>
        /// 是否需要连接 - 原生对接类Skill需要连接应用
        /// </summary>
        public bool RequiresConnection => true;

        /// <summary>
        /// 当前是否就绪 - 取决于底层应用的连接状态
        /// </summary>
        public bool IsReady => _bridge.IsConnected;

        /// <summary>
        /// 初始化Skill/连接原生工具
        /// </summary>
        public async Task<string> InitializeAsync(CancellationToken ct)
        {
            // The order matters. An existing connection short-circuits first, then the application
            // check prevents a connect attempt when the app is not running. Otherwise the bridge's
            // connect message is returned as is.
            if (_bridge.IsConnected)
                return "Already connected";

            // 检查应用是否运行
            if (!_bridge.IsApplicationAvailable())
                return "应用未启动";

            return await _bridge.ConnectAsync(ct);
        }

        /// <summary>
        /// 注册工具到路由器
        /// </summary>
        public void RegisterTools(ToolRouter router)
        {
            _bridge.RegisterTools(router);
        }

        /// <summary>
        /// 获取工具描述列表
        /// </summary>
        public List<SkillToolInfo> GetToolDescriptions()
        {
            var result = new List<SkillToolInfo>();
            var nativeTools = _bridge.GetToolDescriptions();

            foreach (var nativeTool in nativeTools)
            {
                string displayName = nativeTool.Name;
                // On a miss, TryGetValue overwrites displayName with null, so the assignment above
                // is lost. The ?? below restores the tool name, so an unmapped "open_file" keeps
                // "open_file".
                _toolDisplayNames.TryGetValue(nativeTool.Name, out displayName);

                result.Add(new SkillToolInfo
                {
                    Name = nativeTool.Name,
                    Description = nativeTool.Description,
                    DisplayName = displayName ?? nativeTool.Name
                });
            }

            return result;
        }

        /// <summary>
        /// 获取工具的中文显示名称
        /// </summary>
        public string GetToolDisplayName(string toolName)
        {
            // Uses the same fallback as GetToolDescriptions, except that a mapped null value is
            // returned as null here.
            return _toolDisplayNames.TryGetValue(toolName, out var displayName) ? displayName : toolName;
        }

        /// <summary>
        /// 关闭Skill
        /// </summary>
        public void Shutdown()
        {
            _bridge.Shutdown();
        }
    }
}
