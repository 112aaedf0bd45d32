using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 服务端下发的本地工具 schema（DynamicLocalSkill 从 /get_tools 取得后填入），按 function.name 索引。
    /// </summary>
    public static class LocalToolSchemaCache
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, JObject> _schemas = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

        public static bool IsPopulated { get { lock (_lock) { return _schemas.Count > 0; } } }

        /// <summary>整体替换缓存；没有 function.name 的条目被忽略。</summary>
        public static void Populate(IEnumerable<JObject> tools)
        {
            var map = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
            if (tools != null)
            {
                foreach (var tool in tools)
                {
                    var name = tool?["function"]?["name"]?.ToString();
                    if (!string.IsNullOrEmpty(name)) map[name] = (JObject)tool.DeepClone();
                }
            }
            lock (_lock) { _schemas = map; }
        }

        /// <summary>缓存中的 schema（调用方自行 DeepClone），没有则为 null。</summary>
        public static JObject GetSchema(string toolName)
        {
            if (string.IsNullOrEmpty(toolName)) return null;
            lock (_lock) { return _schemas.TryGetValue(toolName, out var schema) ? schema : null; }
        }
    }
}
