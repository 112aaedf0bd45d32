/*
 * Registers two spreadsheet tools, create_xlsx and read_xlsx, each as a function schema plus a
 * handler that forwards the raw argument JSON unchanged to a Python script under xlsx/ and returns
 * its output. Unlike the other built-in skills here, it resolves display names from its own
 * dictionary instead of AgentToolDisplayNames. The same labels therefore live in two places in
 * this class and must be kept in step.
 */
using System;
using System.Collections.Generic;
using AIDesktopTools.Agent;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// Excel 表格 Agent 技能
    /// </summary>
    public class XlsxSkill : BuiltinSkill
    {
        public override string SkillId => "xlsx";
        public override string DisplayName => "Excel 表格";
        public override string Description => "创建和读取 Excel (.xlsx) 电子表格";

        public override void RegisterTools(ToolRouter router)
        {
            RegisterCreateXlsx(router);
            RegisterReadXlsx(router);
        }

        private void RegisterCreateXlsx(ToolRouter router)
        {
            // rows is an array of string arrays, so numeric values arrive as text, and nothing in
            // C# checks that each row has as many cells as headers.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "create_xlsx",
                    description = "创建 Excel 电子表格。通过 JSON 指定表头和行数据。返回生成的文件路径。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            sheet_name = new
                            {
                                type = "string",
                                description = "工作表名称（默认 'Sheet1'）"
                            },
                            headers = new
                            {
                                type = "array",
                                items = new { type = "string" },
                                description = "表头列名数组，如 [\"姓名\", \"年龄\", \"城市\"]"
                            },
                            rows = new
                            {
                                type = "array",
                                items = new
                                {
                                    type = "array",
                                    items = new { type = "string" }
                                },
                                description = "数据行数组，每行是一个数组，如 [[\"张三\", \"25\", \"北京\"], [\"李四\", \"30\", \"上海\"]]"
                            },
                            output_path = new
                            {
                                type = "string",
                                description = "输出文件路径（可选，默认自动生成）"
                            }
                        },
                        required = new[] { "headers", "rows" }
                    }
                }
            };

            router.RegisterWithSchema("create_xlsx", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync(
                    "xlsx/create_xlsx.py", argsJson, 180000);
            }, schema);
        }

        private void RegisterReadXlsx(ToolRouter router)
        {
            // file_path is the only required field; a missing sheet_name stays absent in argsJson
            // and is not filled in here.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "read_xlsx",
                    description = "读取 Excel 表格内容。返回表头和数据行（JSON 格式）。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            file_path = new
                            {
                                type = "string",
                                description = "Excel 文件的绝对路径"
                            },
                            sheet_name = new
                            {
                                type = "string",
                                description = "要读取的工作表名称（可选，默认第一个）"
                            }
                        },
                        required = new[] { "file_path" }
                    }
                }
            };

            router.RegisterWithSchema("read_xlsx", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync(
                    "xlsx/read_xlsx.py", argsJson, 180000);
            }, schema);
        }

        /// <summary>
        /// These DisplayName values duplicate ToolDisplayNames below, so changing a label means
        /// editing both.
        /// </summary>
        public override List<SkillToolInfo> GetToolDescriptions() => new List<SkillToolInfo>
        {
            new SkillToolInfo { Name = "create_xlsx", Description = "创建 Excel 电子表格", DisplayName = "创建Excel表格" },
            new SkillToolInfo { Name = "read_xlsx", Description = "读取 Excel 表格内容", DisplayName = "读取Excel表格" }
        };

        /// <summary>
        /// Uses the default case-sensitive comparer, so a name such as Create_XLSX would not match
        /// here, unlike the case-insensitive ToolNames sets in the other skills.
        /// </summary>
        private static readonly Dictionary<string, string> ToolDisplayNames = new Dictionary<string, string>
        {
            { "create_xlsx", "创建Excel表格" },
            { "read_xlsx", "读取Excel表格" },
        };

        /// <summary>
        /// Returns the mapped label or echoes toolName unchanged; a null toolName makes TryGetValue
        /// throw ArgumentNullException.
        /// </summary>
        public override string GetToolDisplayName(string toolName)
            => ToolDisplayNames.TryGetValue(toolName, out var name) ? name : toolName;
    }
}
