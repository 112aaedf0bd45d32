/*
 * Registers three PDF tools whose C# side only declares a function schema and forwards the raw
 * argument JSON to a Python script under pdf/. The script's output is returned as the tool result.
 * Each schema is an anonymous object in function-calling shape, passed with its handler to
 * RegisterWithSchema, while the reading, creating and merging happen in the scripts.
 * GetToolDescriptions and ToolDisplayNames repeat the same three names for listing and display.
 */
using System;
using System.Collections.Generic;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// PDF 文档处理 Skill - 读取、创建和合并 PDF 文档
    /// </summary>
    public class PdfSkill : BuiltinSkill
    {
        /// <summary>
        /// Uses the default case-sensitive comparer, so "READ_PDF" is not found and
        /// GetToolDisplayName returns it unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> ToolDisplayNames = new Dictionary<string, string>
        {
            { "read_pdf", "读取PDF" },
            { "create_pdf", "创建PDF" },
            { "merge_pdf", "合并PDF" }
        };

        public override string SkillId => "pdf";
        public override string DisplayName => "PDF 文档";
        public override string Description => "读取、创建和合并 PDF 文档";

        public override void RegisterTools(ToolRouter router)
        {
            // Only file_path is required. page_range is a free-form string such as "1-5" or
            // "1,3,5" that the script interprets, and no argument is checked in C# before the
            // call.
            var readSchema = new
            {
                type = "function",
                function = new
                {
                    name = "read_pdf",
                    description = "读取 PDF 文档内容。提取指定页码范围的文字。返回提取的文字内容。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            file_path = new { type = "string", description = "PDF 文件的绝对路径" },
                            page_range = new { type = "string", description = "页码范围（可选），如 '1-5' 或 '1,3,5'，默认全部" }
                        },
                        required = new[] { "file_path" }
                    }
                }
            };
            router.RegisterWithSchema("read_pdf", async (argsJson) =>
            {
                // Each script gets the same 180000 ms limit, passed to ScriptExecutor, for all
                // three tools.
                return await ScriptExecutor.RunPythonScriptAsync("pdf/read_pdf.py", argsJson, 180000);
            }, readSchema);

            // content is the only required field. Per the schema text, when output_path is omitted
            // the file path is generated automatically.
            var createSchema = new
            {
                type = "function",
                function = new
                {
                    name = "create_pdf",
                    description = "创建 PDF 文档。支持标题和文本段落。返回生成的文件路径。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            title = new { type = "string", description = "文档标题" },
                            content = new { type = "string", description = "文档内容（支持换行分段）" },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" }
                        },
                        required = new[] { "content" }
                    }
                }
            };
            router.RegisterWithSchema("create_pdf", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("pdf/create_pdf.py", argsJson, 180000);
            }, createSchema);

            // file_paths is declared as an array of strings, so the caller sends a JSON list that
            // reaches the script unchanged inside argsJson.
            var mergeSchema = new
            {
                type = "function",
                function = new
                {
                    name = "merge_pdf",
                    description = "合并多个 PDF 文件为一个。返回合并后的文件路径。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            file_paths = new
                            {
                                type = "array",
                                items = new { type = "string" },
                                description = "要合并的 PDF 文件路径数组"
                            },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" }
                        },
                        required = new[] { "file_paths" }
                    }
                }
            };
            router.RegisterWithSchema("merge_pdf", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("pdf/merge_pdf.py", argsJson, 180000);
            }, mergeSchema);
        }

        /// <summary>
        /// These descriptions are shorter than the schema ones. The names here must match the
        /// registered tool names and the ToolDisplayNames keys.
        /// </summary>
        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new SkillToolInfo { Name = "read_pdf", Description = "读取 PDF 文档内容", DisplayName = "读取PDF" },
                new SkillToolInfo { Name = "create_pdf", Description = "创建 PDF 文档", DisplayName = "创建PDF" },
                new SkillToolInfo { Name = "merge_pdf", Description = "合并多个 PDF 文件", DisplayName = "合并PDF" }
            };
        }

        public override string GetToolDisplayName(string toolName)
        {
            return ToolDisplayNames.TryGetValue(toolName, out var name) ? name : toolName;
        }
    }
}
