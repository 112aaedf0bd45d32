/*
 * Exposes two Word document tools, create and read, to the agent. Each is registered on the router
 * with a JSON function schema and is carried out by a Python script that receives the raw argument
 * JSON. The tool list in GetToolDescriptions and the display-name map are kept apart from the
 * registration, so a new tool needs entries in all three places.
 */
using System.Collections.Generic;

namespace AIDesktopTools.Agent.Skills
{
    public class DocxSkill : BuiltinSkill
    {
        /// <summary>
        /// Case-sensitive map from tool name to label. GetToolDisplayName returns the name
        /// unchanged when the name has no entry.
        /// </summary>
        private static readonly Dictionary<string, string> ToolDisplayNames = new Dictionary<string, string>
        {
            { "create_docx", "创建Word文档" }, { "read_docx", "读取Word文档" },
        };

        public override string SkillId { get { return "docx"; } }
        public override string DisplayName { get { return "Word 文档"; } }
        public override string Description { get { return "创建和读取 Word (.docx) 文档"; } }

        public override void RegisterTools(ToolRouter router)
        {
            router.RegisterWithSchema("create_docx", async (argsJson) =>
            {
                // The model's argument JSON is passed through untouched, and the script's result
                // string becomes the tool result. Each call is limited to 180000 ms, which is
                // three minutes.
                return await ScriptExecutor.RunPythonScriptAsync("docx/create_docx.py", argsJson, timeoutMs: 180000);
            }, new {
                type = "function",
                function = new {
                    name = "create_docx", description = "创建 Word 文档。支持标题、段落、列表等内容。返回生成的文件路径。",
                    parameters = new { type = "object", properties = new { title = new { type = "string", description = "文档标题" }, content = new { type = "string", description = "文档内容（支持换行分段，行首 '- ' 会变为列表项，行首 '# ' 变为标题）" }, output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" } }, required = new[] { "content" } }
                }
            });
            // The schema requires only file_path and describes it as an absolute path. Nothing
            // here checks the path before the script runs.
            router.RegisterWithSchema("read_docx", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync("docx/read_docx.py", argsJson, timeoutMs: 180000);
            }, new {
                type = "function",
                function = new {
                    name = "read_docx", description = "读取 Word 文档内容。提取文档中的所有文本。返回提取的文字内容。",
                    parameters = new { type = "object", properties = new { file_path = new { type = "string", description = "Word 文档的绝对路径" } }, required = new[] { "file_path" } }
                }
            });
        }

        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new SkillToolInfo { Name = "create_docx", Description = "创建 Word 文档", DisplayName = "创建Word文档" },
                new SkillToolInfo { Name = "read_docx", Description = "读取 Word 文档内容", DisplayName = "读取Word文档" },
            };
        }

        /// <summary>
        /// Lookup is exact-case, so "Create_Docx" falls through and is returned as given.
        /// </summary>
        public override string GetToolDisplayName(string toolName)
        { string dn; return ToolDisplayNames.TryGetValue(toolName, out dn) ? dn : toolName; }
    }
}
