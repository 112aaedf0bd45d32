/*
 * Maps tool names case-insensitively to async string handlers and, separately, to schema objects
 * exposed through GetToolDefinitions. InvokeAsync checks cancellation, then handler existence,
 * then reserves cost through AgentContext for tools outside the free set, records the call under a
 * lock and finally runs the handler. Because handlers and schemas are separate, Register alone
 * makes a tool callable without listing its schema, and a schema's key comes from its
 * function.name, which may differ from the handler name. Recorded calls accumulate until
 * ClearInvokedTools is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// A plain name and arguments pair whose values default to empty strings.
    /// </summary>
    public class ToolCallInfo
    {
        public string Name { get; set; } = "";
        public string Arguments { get; set; } = "";
    }

    /// <summary>
    /// Minimal local tool router for agent providers.
    /// </summary>
    public class ToolRouter
    {
        // 免费工具：不扣积分
        private static readonly HashSet<string> FreeTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "describe_image",
            "web_search",
            "get_selected_image",
            "replace_image",
            "insert_images",
            // PPT 本地操作工具
            "ppt_add_placeholder",
            "ppt_replace_placeholder",
            "ppt_insert_beside",
            // 本地文档工具
            "create_docx",
            "read_docx",
            "create_xlsx",
            "read_xlsx",
            "create_pdf",
            "read_pdf",
            "merge_pdf",
            // PPTX 创建/模板/编辑工具
            "create_pptx",
            "create_pptx_from_template",
            "apply_pptx_template",
            "edit_pptx"
        };

        /// <summary>
        /// 本次调用收集到的工具列表（供自动调用次数统计）
        /// </summary>
        public List<(string Name, string Args)> GetInvokedTools()
        {
            lock (_invokedLock)
            {
                // Returns a snapshot under the lock, so callers can iterate it while other calls
                // keep adding entries.
                return new List<(string Name, string Args)>(_invokedTools);
            }
        }

        /// <summary>
        /// 清空本次调用收集的工具列表（新一轮 AI 调用前调用）
        /// </summary>
        public void ClearInvokedTools()
        {
            lock (_invokedLock)
            {
                _invokedTools.Clear();
            }
        }

        /// <summary>
        /// Only _invokedTools is guarded by a lock; these two dictionaries are not.
        /// </summary>
        private readonly Dictionary<string, Func<string, Task<string>>> handlers =
            new Dictionary<string, Func<string, Task<string>>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> toolDefinitions =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // 本次调用收集的工具信息，供统计自动调用次数
        private readonly object _invokedLock = new object();
        private readonly List<(string Name, string Args)> _invokedTools =
            new List<(string Name, string Args)>();

        public ToolRouter Register(string name, Func<string, Task<string>> handler)
        {
            // A blank name or null handler is ignored silently, and registering a name again
            // replaces its handler.
            if (!string.IsNullOrWhiteSpace(name) && handler != null)
            {
                handlers[name] = handler;
            }
            return this;
        }

        public ToolRouter RegisterWithSchema(string name, Func<string, Task<string>> handler, object schema)
        {
            Register(name, handler);
            if (schema != null)
            {
                // A schema such as {"function":{"name":"web_search"}} is keyed as "web_search"; if
                // that path is missing or unreadable, the registration name is used.
                string schemaName = ExtractSchemaToolName(schema);
                if (string.IsNullOrWhiteSpace(schemaName))
                {
                    schemaName = name;
                }
                if (!string.IsNullOrWhiteSpace(schemaName))
                {
                    toolDefinitions[schemaName] = schema;
                }
            }
            return this;
        }

        public List<object> GetToolDefinitions() => toolDefinitions.Values.ToList();

        /// <summary>
        /// Counts schemas, not handlers, so tools added with plain Register do not count.
        /// </summary>
        public bool HasTools() => toolDefinitions.Count > 0;

        public bool CanHandle(string name) => !string.IsNullOrWhiteSpace(name) && handlers.ContainsKey(name);

        public async Task<string> InvokeAsync(string name, string args)
        {
            return await InvokeAsync(name, args, CancellationToken.None);
        }

        public async Task<string> InvokeAsync(string name, string args, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An unknown name returns an error string instead of throwing; nothing is charged or
            // recorded.
            if (!CanHandle(name)) return "Tool not found: " + name;

            // 免费工具跳过扣费检查
            if (!FreeTools.Contains(name))
            {
                int balanceBefore;
                int estimatedCost;
                // Cost is reserved before the handler runs; the out values fill the error message
                // when the reservation fails.
                if (!AgentContext.TryReserveToolCost(name, out balanceBefore, out estimatedCost))
                {
                    return $"错误: 积分不足，无法执行此操作。当前余额 {balanceBefore} 积分，{name} 需要约 {estimatedCost} 积分。请充值后重试。";
                }
            }

            // 收集本次调用的工具，供统计自动调用次数
            lock (_invokedLock)
            {
                // The call is recorded after the cost check but before the handler runs, so a
                // handler that fails is still counted. Null args are stored as an empty string.
                _invokedTools.Add((name, args ?? ""));
            }

            if (!handlers.TryGetValue(name, out var handler) || handler == null)
            {
                return "Tool handler not available: " + name;
            }
            // The cancellation token is checked only on entry and is not passed to the handler.
            return await handler(args ?? "");
        }

        private static string ExtractSchemaToolName(object schema)
        {
            try
            {
                // A schema that is not already a JToken is converted with JToken.FromObject; any
                // failure is logged and yields null, which makes the caller fall back to the
                // registration name.
                var token = schema as JToken ?? JToken.FromObject(schema);
                return token["function"]?["name"]?.ToString();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[ToolRouter] Failed to inspect tool schema: " + ex.Message);
                return null;
            }
        }
    }
}
