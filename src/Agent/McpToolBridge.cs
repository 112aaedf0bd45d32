/*
 * Keeps a set of MCP server connections and exposes their tools to a ToolRouter. ConnectAsync
 * starts a client for each enabled config and records it under its Id, or under the server name
 * when there is no Id, so the same server is not connected twice. RegisterAll then registers each
 * tool of every connected client as a router handler, along with a cleaned copy of its input
 * schema. The GetAll methods list the same tools without registering them. Dispose closes every
 * client and clears both collections, so the bridge can be filled again afterwards.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// MCP 工具桥接器 —— 管理多个 MCP server 连接，将其工具注册到 ToolRouter
    /// </summary>
    public class McpToolBridge : IDisposable
    {
        /// <summary>
        /// Clients in connection order; RegisterAll walks them in this order, so when two servers
        /// expose the same tool name, the earlier server's tool is registered.
        /// </summary>
        private readonly List<McpClient> clients = new List<McpClient>();
        /// <summary>
        /// Case-insensitive, so an Id of "Files" and one of "files" count as the same server.
        /// </summary>
        private readonly HashSet<string> connectedServerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>检查指定 server 是否已连接</summary>
        public bool IsServerConnected(string serverId)
        {
            return !string.IsNullOrEmpty(serverId) && connectedServerIds.Contains(serverId);
        }

        /// <summary>连接一个 MCP server 并添加到桥接器</summary>
        public async Task ConnectAsync(DataItems.McpServerConfig config, CancellationToken cancellationToken)
        {
            // Disabled configs and configs with no command are skipped without an error.
            if (config == null || !config.Enabled || string.IsNullOrWhiteSpace(config.Command)) return;
            // A null Id is checked as the empty string, while below it is recorded under the
            // server name, so a config without an Id is checked again by name once connected.
            if (connectedServerIds.Contains(config.Id ?? "")) return; // 已连接

            var client = new McpClient();
            try
            {
                await client.ConnectAsync(config.Command, config.Args, config.Env, cancellationToken);
                // Only known after the handshake: the new client is disposed so that its process
                // or connection is not left open.
                if (config.Id == null && connectedServerIds.Contains(client.ServerName)) { client.Dispose(); return; } // 已连接
                clients.Add(client);
                connectedServerIds.Add(config.Id ?? client.ServerName);
                System.Diagnostics.Trace.WriteLine($"[McpToolBridge] Connected '{client.ServerName}', {client.Tools.Count} tools");
            }
            catch (Exception ex)
            {
                // The client is disposed and the exception is rethrown, so nothing is recorded and
                // the caller sees the failure.
                System.Diagnostics.Trace.WriteLine("[McpToolBridge] Failed to connect '" + config.Id + "': " + ex.Message);
                client.Dispose();
                throw;
            }
        }

        /// <summary>将所有 MCP 工具注册到 ToolRouter（含 schema）</summary>
        public void RegisterAll(ToolRouter router)
        {
            if (router == null) return;

            foreach (McpClient client in clients)
            {
                if (!client.IsConnected) continue;

                foreach (McpToolDefinition tool in client.Tools)
                {
                    string toolName = tool.Name;
                    // Names the router already handles are left alone, so tools registered earlier
                    // and MCP tools from earlier clients keep their handlers.
                    if (router.CanHandle(toolName)) continue; // 已被其他 handler 占用

                    // 修复 schema: 移除 Gemini 不支持的 Draft-07 关键字
                    JObject fixedSchema = SanitizeSchema(tool.InputSchema);

                    // 捕获 client 引用，防止循环中被覆盖
                    McpClient currentClient = client;

                    // 构建 OpenAI 兼容 schema
                    var schema = new System.Collections.Generic.KeyValuePair<string, Tuple<string, string, JObject>>(
                        "function",
                        new Tuple<string, string, JObject>(toolName, tool.Description ?? "", fixedSchema)
                    );

                    // The handler turns any call exception into a result string, so a failing tool
                    // reaches the caller as text rather than as an exception. It reads
                    // AgentContext.CancellationToken when it is called, not when it is registered.
                    router.RegisterWithSchema(toolName, async (argsJson) =>
                    {
                        try
                        {
                            return await currentClient.CallToolAsync(toolName, argsJson, AgentContext.CancellationToken);
                        }
                        catch (Exception ex)
                        {
                            return $"MCP 工具调用失败: {ex.Message}";
                        }
                    }, schema);
                }
            }
        }

        /// <summary>获取所有已连接 server 的工具名列表</summary>
        public List<string> GetAllToolNames()
        {
            var names = new List<string>();
            foreach (McpClient client in clients)
            {
                if (!client.IsConnected) continue;
                foreach (McpToolDefinition tool in client.Tools)
                    names.Add(tool.Name);
            }
            // A name can appear more than once if two servers share it, including names
            // RegisterAll skipped.
            return names;
        }

        /// <summary>获取所有已连接 server 的工具描述（含 schema）</summary>
        public List<McpToolDefinition> GetAllToolDescriptions()
        {
            var result = new List<McpToolDefinition>();
            foreach (McpClient client in clients)
            {
                if (!client.IsConnected) continue;
                foreach (McpToolDefinition tool in client.Tools)
                    result.Add(tool);
            }
            return result;
        }

        /// <summary>修复 JSON Schema：移除 Gemini 不支持的 $schema/additionalProperties，补齐必需字段</summary>
        private static JObject SanitizeSchema(JObject schema)
        {
            if (schema == null)
                return new JObject { ["type"] = "object", ["properties"] = new JObject() };

            // Works on a deep copy, so the tool's own InputSchema stays unchanged.
            JObject fixedSchema = (JObject)schema.DeepClone();

            // Gemini 不支持这些 Draft-07 关键字
            fixedSchema.Remove("$schema");
            fixedSchema.Remove("additionalProperties");

            // 确保必需的顶层字段存在
            if (fixedSchema["type"] == null) fixedSchema["type"] = "object";
            if (fixedSchema["properties"] == null) fixedSchema["properties"] = new JObject();

            // 修复 properties 内部
            var props = fixedSchema["properties"] as JObject;
            if (props != null)
            {
                // Only the top level and each direct property are cleaned. For example,
                // {"additionalProperties":false,"properties":{"a":{"type":"string","$schema":"x"}}}
                // becomes {"properties":{"a":{"type":"string"}},"type":"object"}, but schemas
                // nested deeper keep these keywords.
                foreach (var prop in props.Properties().ToList())
                {
                    var propSchema = prop.Value as JObject;
                    if (propSchema != null)
                    {
                        propSchema.Remove("$schema");
                        propSchema.Remove("additionalProperties");
                    }
                }
            }

            return fixedSchema;
        }

        public void Dispose()
        {
            foreach (McpClient client in clients)
            {
                // One client failing to dispose does not stop the rest from being disposed.
                try { client.Dispose(); } catch { }
            }
            clients.Clear();
            // Clearing the ids lets a later ConnectAsync connect the same configs again.
            connectedServerIds.Clear();
        }
    }
}
