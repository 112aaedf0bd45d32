/*
 * Registers a single web_search tool whose schema requires only query. Its handler passes the raw
 * argument JSON unchanged to the web_search/search.py script through ScriptExecutor and returns
 * that script's output as the tool result. The default and cap stated for max_results are not
 * applied anywhere in this C# code.
 */
using System;
using System.Collections.Generic;
using AIDesktopTools.Agent;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// 网络搜索 Agent 技能
    /// </summary>
    public class WebSearchSkill : BuiltinSkill
    {
        public override string SkillId => "web_search";
        public override string DisplayName => "网络搜索";
        public override string Description => "搜索互联网获取实时信息和参考资料";

        private static readonly HashSet<string> ToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "web_search"
        };

        public override void RegisterTools(ToolRouter router)
        {
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "web_search",
                    description = "搜索互联网获取实时信息。输入搜索关键词，返回相关搜索结果（标题、摘要、链接）。适用于查找最新资讯、设计参考、技术文档等。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            query = new
                            {
                                type = "string",
                                description = "搜索关键词"
                            },
                            max_results = new
                            {
                                type = "integer",
                                description = "最大返回结果数（默认5，最大10）"
                            }
                        },
                        required = new[] { "query" }
                    }
                }
            };

            router.RegisterWithSchema("web_search", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync(
                    "web_search/search.py", argsJson, 180000);
            }, schema);
        }

        public override List<SkillToolInfo> GetToolDescriptions() => new List<SkillToolInfo>
        {
            new SkillToolInfo { Name = "web_search", Description = "搜索互联网获取实时信息", DisplayName = "网络搜索" }
        };

        public override string GetToolDisplayName(string toolName)
        {
            // Only web_search, in any letter case, is resolved through AgentToolDisplayNames.Get;
            // every other name, including tools of other skills, is returned exactly as given.
            return ToolNames.Contains(toolName) ? AgentToolDisplayNames.Get(toolName) : toolName;
        }
    }
}
