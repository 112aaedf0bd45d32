/*
 * Holds one MCP server entry: id, name, command, arguments, environment variables and an enabled
 * flag that is on by default.
 */
namespace AIDesktopTools.DataItems
{
    // 数据实体类：映射卡片字段（需与卡片中数据字段一致）
    public class McpServerConfig
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        /// <summary>
        /// Args and Env start as null.
        /// </summary>
        public string[] Args { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Env { get; set; }
        public bool Enabled { get; set; } = true;
    }
}
