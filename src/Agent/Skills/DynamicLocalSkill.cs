/*
 * Registers Windows local agent tools whose code is the handler delegates given to the
 * constructor. Their schemas come from a signed request to a tool server when it answers, and from
 * LocalFallbackToolSchemas otherwise. InitializeAsync must run first: it fills _tools on success
 * and leaves it null on an error, an empty list or a 10-second timeout. RegisterTools and
 * GetToolDescriptions then follow the same two paths over _tools, so a handler is exposed only
 * when a server or fallback schema exists for it. RegisterTools also fills the display-name map
 * read by GetToolDisplayName, and Shutdown clears both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// 动态本地工具 Skill — 从服务器获取工具定义，配合本地 handlers 注册。
    /// </summary>
    public class DynamicLocalSkill : ISkill
    {
        public string SkillId { get { return "dynamic_local"; } }
        public string DisplayName { get; private set; }
        public string Description { get; private set; }
        public string Category { get { return "builtin"; } }
        public bool RequiresConnection { get { return false; } }

        /// <summary>
        /// Server-supplied tool schemas, each a JObject read through function.name. Null means
        /// fallback mode.
        /// </summary>
        private List<JObject> _tools;
        public bool IsReady { get { return _tools != null && _tools.Count > 0; } }

        /// <summary>
        /// Case-insensitive map built by RegisterTools. It is null before the first RegisterTools
        /// call and after Shutdown.
        /// </summary>
        private Dictionary<string, string> _displayNames;

        /// <summary>
        /// Maps a tool name to its implementation. A schema without an entry here is never
        /// registered.
        /// </summary>
        private readonly Dictionary<string, Func<string, Task<string>>> _handlers;

        public DynamicLocalSkill(Dictionary<string, Func<string, Task<string>>> handlers)
        {
            _handlers = handlers ?? new Dictionary<string, Func<string, Task<string>>>();
            DisplayName = "本地工具";
            Description = "Windows 本地 Agent 工具集";
        }

        public async Task<string> InitializeAsync(CancellationToken ct)
        {
            // Completed by the HTTP callback. Asynchronous continuations keep the awaiting code
            // from running inline on the thread that calls TrySetResult.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            var http = new HttpUtils("https://tools.example/api/winagenttools");
            // Unix time in seconds as a decimal string. It is sent as X-DT-Ts and is also part of
            // the signed text.
            var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

            string sig;
            using (var hmac = new System.Security.Cryptography.HMACSHA256(
                System.Text.Encoding.UTF8.GetBytes("YOUR_SIGN_SECRET")))
            {
                // HMAC-SHA256 over "get_tools:" plus the timestamp, written as hex. BitConverter
                // gives pairs like "3F-A0-…"; the dashes are removed and the letters lowered,
                // leaving 64 characters for the 32-byte hash.
                sig = BitConverter.ToString(
                    hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes("get_tools:" + ts)))
                    .Replace("-", "").ToLowerInvariant();
            }

            var headers = new Dictionary<string, string>
            {
                { "X-DT-Ts", ts },
                { "X-DT-Sign", sig },
            };

            // Every branch of the callback ends in TrySetResult with a string. Failures carry the
            // FAIL: prefix that the waiting code checks.
            http.Post("/get_tools", null, (resp) =>
            {
                if (resp.isError)
                {
                    Trace.WriteLine("[DynamicLocalSkill] get_tools failed: " + resp.ErrorInfo);
                    tcs.TrySetResult("FAIL:" + resp.ErrorInfo);
                    return;
                }

                // A status of 0 means the server refused the request, and msg then holds the
                // reason.
                var status = resp.GetInt("status");
                if (status == 0)
                {
                    var msg = resp.GetString("msg");
                    tcs.TrySetResult("FAIL:" + msg);
                    return;
                }

                var toolsArr = resp.GetArray("msg.tools");
                if (toolsArr == null || toolsArr.Count == 0)
                {
                    tcs.TrySetResult("FAIL:无可用工具");
                    return;
                }

                // Entries that are not JSON objects are dropped. So _tools can be shorter than the
                // array, or empty if no entry is an object.
                _tools = toolsArr.Select(t => t as JObject).Where(t => t != null).ToList();
                LocalToolSchemaCache.Populate(_tools);
                Trace.WriteLine("[DynamicLocalSkill] Loaded " + _tools.Count + " tool schemas from server");
                tcs.TrySetResult("Ready (" + _tools.Count + " tools)");
            }, headers);

            // Waits at most 10 seconds. If ct is canceled, the delay finishes first as canceled
            // and WhenAny returns it without throwing, so cancellation also takes the timeout path
            // below.
            var completed = await Task.WhenAny(tcs.Task, Task.Delay(10000, ct));
            if (completed == tcs.Task)
            {
                var result = await tcs.Task;
                // 服务器不可用时，回退到硬编码 Schema 以支持离线注册
                if (result.StartsWith("FAIL:"))
                {
                    Trace.WriteLine("[DynamicLocalSkill] Server unavailable, using fallback schemas");
                    // Cleared so that IsReady is false and RegisterTools takes the fallback
                    // branch.
                    _tools = null;
                }
                return result;
            }

            Trace.WriteLine("[DynamicLocalSkill] Timeout, using fallback schemas");
            _tools = null;
            return "Timeout, fallback";
        }

        public void RegisterTools(ToolRouter router)
        {
            // Rebuilt on each call so names from an earlier registration do not linger.
            _displayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Server path: server schemas for tools that have handlers, then fallback schemas for
            // the remaining handlers. Example: the server lists a and b, and handlers exist for b
            // and c. Then b gets the server schema, a is skipped, and c gets a fallback schema if
            // one exists.
            if (_tools != null && _tools.Count > 0)
            {
                var registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var tool in _tools)
                {
                    var name = tool["function"]?["name"]?.ToString();
                    if (string.IsNullOrEmpty(name)) continue;

                    // 没有本地 handler 的工具跳过
                    if (!_handlers.ContainsKey(name))
                    {
                        Trace.WriteLine("[DynamicLocalSkill] Skipping '" + name + "' — no local handler");
                        continue;
                    }

                    var displayName = tool["_display_name"]?.ToString() ?? name;
                    _displayNames[name] = displayName;

                    var capturedName = name;
                    // The lambda looks up the handler by name when the tool runs, not when it is
                    // registered.
                    router.RegisterWithSchema(capturedName,
                        argsJson => _handlers[capturedName](argsJson),
                        tool.DeepClone());

                    registered.Add(capturedName);
                }

                // 补注册服务器没有但本地有 handler 的工具
                foreach (var kvp in _handlers)
                {
                    if (registered.Contains(kvp.Key)) continue;

                    // A handler with neither a server schema nor a fallback schema stays
                    // unregistered.
                    var fallback = LocalFallbackToolSchemas.GetSchema(kvp.Key);
                    if (fallback == null) continue;

                    var capturedName = kvp.Key;
                    _displayNames[capturedName] = AgentToolDisplayNames.Get(capturedName);
                    router.RegisterWithSchema(capturedName,
                        argsJson => _handlers[capturedName](argsJson),
                        fallback);

                    Trace.WriteLine("[DynamicLocalSkill] '" + capturedName + "' → local fallback schema");
                }
            }
            else
            {
                // 服务器不可用：使用完整硬编码 Schema 注册所有已知工具
                foreach (var kvp in _handlers)
                {
                    var name = kvp.Key;
                    var schema = LocalFallbackToolSchemas.GetSchema(name);
                    if (schema == null)
                    {
                        Trace.WriteLine("[DynamicLocalSkill] Skipping '" + name + "' — no fallback schema");
                        continue;
                    }

                    _displayNames[name] = AgentToolDisplayNames.Get(name);
                    var capturedName = name;
                    router.RegisterWithSchema(capturedName,
                        argsJson => _handlers[capturedName](argsJson),
                        schema);
                }
                Trace.WriteLine("[DynamicLocalSkill] Server unavailable, registered local fallback schemas");
            }
        }

        /// <summary>
        /// Yields the same tools RegisterTools would for the current _tools. It uses server
        /// descriptions and _display_name where present and GetToolInfo for the rest. It does not
        /// read _displayNames, so it works before RegisterTools.
        /// </summary>
        public List<SkillToolInfo> GetToolDescriptions()
        {
            var list = new List<SkillToolInfo>();

            if (_tools != null)
            {
                var registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var tool in _tools)
                {
                    var name = tool["function"]?["name"]?.ToString();
                    if (string.IsNullOrEmpty(name)) continue;
                    if (!_handlers.ContainsKey(name)) continue;

                    list.Add(new SkillToolInfo
                    {
                        Name = name,
                        Description = tool["function"]?["description"]?.ToString() ?? "",
                        DisplayName = tool["_display_name"]?.ToString() ?? name
                    });
                    registered.Add(name);
                }

                // 补充本地 fallback（与 RegisterTools 中的 fallback 逻辑一致）
                foreach (var kvp in _handlers)
                {
                    if (registered.Contains(kvp.Key)) continue;
                    var info = LocalFallbackToolSchemas.GetToolInfo(kvp.Key);
                    if (info != null) list.Add(info);
                }
            }
            else
            {
                // 服务器不可用：从硬编码 Schema 生成工具列表
                foreach (var kvp in _handlers)
                {
                    var info = LocalFallbackToolSchemas.GetToolInfo(kvp.Key);
                    if (info != null) list.Add(info);
                }
            }

            return list;
        }

        public string GetToolDisplayName(string toolName)
        {
            string dn;
            // Before RegisterTools or after Shutdown the map is null, and the name is returned as
            // given.
            if (_displayNames != null && _displayNames.TryGetValue(toolName, out dn))
                return dn;
            return toolName;
        }

        public void Shutdown()
        {
            // IsReady becomes false. A later RegisterTools without a new InitializeAsync registers
            // from fallback schemas only.
            _tools = null;
            _displayNames = null;
        }
    }
}
