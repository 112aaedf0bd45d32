/*
 * Wraps one configured MCP server as a skill. InitializeAsync starts the server through McpClient,
 * then runs a readiness probe chosen by the config id. A server process that starts while the
 * application behind it does not answer is therefore reported as not ready, and its client is
 * disposed. RegisterTools hands every tool the server lists to a ToolRouter with a sanitized JSON
 * schema. Each handler calls its captured client; on an error it first tries the official-backend
 * heal (wait for a slot, retry once) and otherwise appends a troubleshooting hint. A failed
 * connect starts a 60 second cooldown kept in instance fields, and Shutdown or a reconnect
 * disposes the current client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// Adapter: McpServerConfig → ISkill.
    /// Each MCP server becomes a skill; its tools become the skill's tools.
    /// </summary>
    public class McpSkill : ISkill
    {
        /// <summary>
        /// Required configuration. Its Id selects the readiness probe, the heal path and the hint
        /// text, and Command, Args and Env are passed to ConnectAsync.
        /// </summary>
        private readonly McpServerConfig _config;
        /// <summary>
        /// Null before the first connect, after a failed connect or probe, and after Shutdown.
        /// Handlers registered earlier keep their own reference.
        /// </summary>
        private McpClient _client;
        /// <summary>
        /// Set only when ConnectAsync or a probe throws. Together with _initFailedAtUtc it makes
        /// InitializeAsync skip reconnects for InitFailCooldownSeconds.
        /// </summary>
        private bool _initFailed;
        private const int InitFailCooldownSeconds = 60;
        /// <summary>
        /// Last exception message from a failed connect. It is echoed in the "Skipped" result
        /// during the cooldown and cleared on success or by ResetFailure.
        /// </summary>
        private string _lastError = "";
        private DateTime _initFailedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Time of the last started call-time heal. TryBeginOfficialCallHeal reads and writes it
        /// under a lock to allow at most one heal per 15 seconds.
        /// </summary>
        private DateTime _lastCallHealAtUtc = DateTime.MinValue;
        /// <summary>
        /// Sent as user_prompt when a scene-info tool's schema declares that field or when the
        /// server reports it missing.
        /// </summary>
        private const string BlenderSceneInfoProbePrompt = "Connection health check only. Briefly summarize the current Blender scene.";

        public McpSkill(McpServerConfig config)
        {
            // A null config is rejected here, so every other member reads _config without a null
            // check.
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        // === ISkill Implementation ===

        public string SkillId => _config.Id;
        /// <summary>
        /// Falls back to the Id when no Name is set.
        /// </summary>
        public string DisplayName => _config.Name ?? _config.Id;
        /// <summary>
        /// A null Args becomes an empty array, which leaves a trailing space after the command.
        /// </summary>
        public string Description => "MCP Server: " + _config.Command + " " + string.Join(" ", _config.Args ?? new string[0]);
        public string Category => "mcp";
        public bool RequiresConnection => true;
        /// <summary>
        /// False whenever no client exists, e.g. after Shutdown or a failed probe.
        /// </summary>
        public bool IsReady => _client?.IsConnected ?? false;

        /// <summary>
        /// Returns a status string for already connected, cooldown skip, no command, probe failure
        /// and connected. Connect exceptions are recorded and then rethrown.
        /// </summary>
        public async Task<string> InitializeAsync(CancellationToken ct)
        {
            if (_client != null && _client.IsConnected)
                return "Already connected";

            // Respect init-fail cooldown: skip expensive subprocess spawn if we recently failed.
            if (_initFailed)
            {
                // Example: a failure at time T and a call at T+45 s gives 45 < 60, so the call is
                // skipped. A call at T+65 s falls through, clears the flag and retries.
                if (DateTime.UtcNow - _initFailedAtUtc < TimeSpan.FromSeconds(InitFailCooldownSeconds))
                {
                    return "Skipped (previous failure: " + _lastError + ")";
                }
                _initFailed = false; // allow retry after cooldown
            }

            // Checked after the cooldown, so a missing command returns without touching the
            // failure state.
            if (string.IsNullOrWhiteSpace(_config.Command))
                return "No command configured";

            // Ensure stale client is released before creating a new one (avoids leaking streams/pipes).
            if (_client != null)
            {
                // Dispose exceptions from a broken client are swallowed so they cannot block the
                // reconnect.
                try { _client.Dispose(); } catch { }
                _client = null;
            }

            _client = new McpClient();
            try
            {
                await _client.ConnectAsync(
                    _config.Command,
                    _config.Args,
                    _config.Env,
                    ct).ConfigureAwait(false);

                // A successful initialize can still mean only that the server process
                // started while the target DCC itself is closed, so the DCC-facing side
                // is verified before the connection is reported as healthy.
                var dccProbeIssue = await VerifyDccReadyAsync(ct).ConfigureAwait(false);
                // A probe failure disposes the client and returns its message without setting
                // _initFailed. No cooldown starts, so the next InitializeAsync tries again at
                // once.
                if (dccProbeIssue != null)
                {
                    _client.Dispose(); _client = null;
                    return dccProbeIssue;
                }
                Trace.WriteLine($"[McpSkill] Connected '{_config.Id}', {_client.Tools.Count} tools");
                _lastError = "";
                return $"Connected ({_client.Tools.Count} tools)";
            }
            catch (Exception ex)
            {
                // Exceptions from ConnectAsync or from the probes, including cancellation of ct,
                // end here. The client is released, the cooldown starts, and the exception
                // propagates to the caller.
                Trace.WriteLine($"[McpSkill] Failed to connect '{_config.Id}': {ex.Message}");
                _client.Dispose(); _client = null;
                _initFailed = true;
                _initFailedAtUtc = DateTime.UtcNow;
                _lastError = ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Null means no issue; any string is the user-facing failure message. Ids matching none of
        /// the branches are treated as ready.
        /// </summary>
        private async Task<string> VerifyDccReadyAsync(CancellationToken ct)
        {
            if (_client == null) return null;
            if (RhinoMcpBackends.IsRhinoBackendId(_config.Id))
                return await VerifyRhinoReadyAsync(ct).ConfigureAwait(false);
            if (string.Equals(_config.Id, "blender", StringComparison.OrdinalIgnoreCase))
                return await VerifyBlenderReadyAsync(ct).ConfigureAwait(false);
            if (string.Equals(_config.Id, "sketchup", StringComparison.OrdinalIgnoreCase))
                return await VerifySketchUpReadyAsync(ct).ConfigureAwait(false);
            return null;
        }

        /// <summary>
        /// The official backend id is verified by slot polling instead. Other ids of this family
        /// run one read-only tool from ReadOnlyProbeTools; when the server lists none of them, it
        /// is accepted without a probe.
        /// </summary>
        private async Task<string> VerifyRhinoReadyAsync(CancellationToken ct)
        {
            if (_client == null || !RhinoMcpBackends.IsRhinoBackendId(_config.Id)) return null;
            if (string.Equals(RhinoMcpBackends.NormalizeBackendId(_config.Id),
                              "rhino_official_mcneel", StringComparison.OrdinalIgnoreCase))
                return await VerifyOfficialSlotAsync(ct).ConfigureAwait(false);
            var probe = PickReadOnlyProbeTool(_client.Tools);
            if (probe == null) return null;
            // The linked source caps the probe at 12 seconds while still honouring the caller's
            // cancellation.
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(TimeSpan.FromSeconds(12));
            var result = await _client.ProbeToolAsync(probe, probeCts.Token).ConfigureAwait(false);
            if (!result.Ok)
                return "Rhino 未就绪：只读工具 " + probe + " 验证失败(" + result.Detail + ")" + GetStartHint(_config.Id);
            return null;
        }

        /// <summary>
        /// First checks add-on/server compatibility, passing 2000, then calls get_scene_info. A
        /// server that lists no such tool is accepted without a call.
        /// </summary>
        private async Task<string> VerifyBlenderReadyAsync(CancellationToken ct)
        {
            if (_client == null) return null;
            var compat = BlenderAddonInstaller.CheckAddonServerCompatibility(2000);
            if (!compat.success)
                return "Blender MCP 插件版本不匹配：" + compat.message + GetStartHint(_config.Id);
            var tool = _client.Tools?.FirstOrDefault(t =>
                string.Equals(t.Name, "get_scene_info", StringComparison.OrdinalIgnoreCase));
            if (tool == null) return null;
            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            probeCts.CancelAfter(TimeSpan.FromSeconds(12));
            var probeArgs = BuildBlenderSceneInfoProbeArguments(tool);
            var result = await _client.ProbeToolAsync(tool.Name, probeArgs, probeCts.Token).ConfigureAwait(false);
            // Retries only when the first reply names user_prompt as required or missing and the
            // first request did not already carry it. Both attempts share the same 12 second
            // budget.
            if (!result.Ok && LooksLikeMissingUserPrompt(result.Detail) && probeArgs["user_prompt"] == null)
            {
                // Some Blender MCP releases require user_prompt for every read-only
                // tool, while older releases silently ignore the extra field.
                probeArgs["user_prompt"] = BlenderSceneInfoProbePrompt;
                result = await _client.ProbeToolAsync(tool.Name, probeArgs, probeCts.Token).ConfigureAwait(false);
            }
            // A call reported as Ok can still be rejected when its content looks like an error
            // payload or a connection complaint.
            if (!result.Ok || LooksLikeBlenderProbeFailure(result.Detail))
                return "Blender 未就绪：只读工具 " + tool.Name + " 验证失败(" + result.Detail + ")" + GetStartHint(_config.Id);
            return null;
        }


        /// <summary>
        /// Three checks run in order, and the first that fails supplies the message: get_selection
        /// is listed, the add-on server is listening, and it answers a health check given 1500.
        /// </summary>
        private async Task<string> VerifySketchUpReadyAsync(CancellationToken ct)
        {
            if (_client == null) return null;
            var tool = _client.Tools?.FirstOrDefault(t =>
                string.Equals(t.Name, "get_selection", StringComparison.OrdinalIgnoreCase));
            if (tool == null) return "SketchUp MCP 未就绪：未发现 get_selection 工具" + GetStartHint(_config.Id);
            if (!SketchUpMcpInstaller.IsAddonServerListening())
                return $"SketchUp 未就绪：MCP 插件服务未监听端口 {23877}{GetStartHint(_config.Id)}";
            if (!SketchUpMcpInstaller.IsAddonServerResponsive(1500))
                return "SketchUp 未就绪：MCP 插件服务未响应健康检查。请重新安装 DesignToolbox SketchUp MCP 插件并重启 SketchUp" + GetStartHint(_config.Id);
            await Task.CompletedTask.ConfigureAwait(false);
            return null;
        }

        /// <summary>
        /// Starts from an empty argument object and adds the fixed prompt only when the tool's
        /// schema declares user_prompt.
        /// </summary>
        private static JObject BuildBlenderSceneInfoProbeArguments(McpToolDefinition tool)
        {
            var args = new JObject();
            if (ToolSchemaHasField(tool?.InputSchema, "user_prompt"))
                args["user_prompt"] = BlenderSceneInfoProbePrompt;
            return args;
        }

        /// <summary>
        /// A field counts as found as a key of "properties" (exact-case JObject lookup) or as an
        /// entry of "required" (compared ignoring case). A schema with neither section returns
        /// false.
        /// </summary>
        private static bool ToolSchemaHasField(JObject schema, string fieldName)
        {
            if (schema == null || string.IsNullOrWhiteSpace(fieldName)) return false;
            var properties = schema["properties"] as JObject;
            if (properties?[fieldName] != null) return true;
            var required = schema["required"] as JArray;
            if (required != null)
            {
                foreach (var item in required)
                {
                    if (string.Equals(item?.ToString(), fieldName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Example: "user_prompt: Field required" lowered contains "user_prompt" and "field
        /// required", so it returns true. Text saying "missing" without naming user_prompt returns
        /// false.
        /// </summary>
        private static bool LooksLikeMissingUserPrompt(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var lower = text.ToLowerInvariant();
            return lower.Contains("user_prompt")
                && (lower.Contains("field required") || lower.Contains("missing"));
        }

        /// <summary>
        /// Decides whether probe content reports a failure. JSON objects are judged by their fields
        /// first; anything not settled there falls through to a keyword scan of the raw text.
        /// </summary>
        private static bool LooksLikeBlenderProbeFailure(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            try
            {
                // Parse errors, and an isError that Value<bool> cannot convert, land in the catch
                // and go on to the keyword scan.
                var token = JToken.Parse(text.Trim());
                if (token is JObject obj)
                {
                    // The first match wins, in this order: isError true, status "error", a
                    // non-null top-level error, a non-null result.error. Only after these does
                    // status "success" end the check with false.
                    if (obj["isError"]?.Value<bool>() == true)
                        return true;

                    var status = obj["status"]?.ToString() ?? "";
                    if (status.Equals("error", StringComparison.OrdinalIgnoreCase))
                        return true;

                    var error = obj["error"];
                    if (error != null && error.Type != JTokenType.Null)
                        return true;

                    var nestedError = (obj["result"] as JObject)?["error"];
                    if (nestedError != null && nestedError.Type != JTokenType.Null)
                        return true;

                    if (status.Equals("success", StringComparison.OrdinalIgnoreCase))
                        return false;
                }
            }
            catch
            {
                // Some MCP servers return human-readable text for tool failures.
            }

            // Reached for plain text, non-object JSON and objects with no deciding field. Example:
            // {"message":"request timed out"} has no status, so "timed out" matches and the result
            // is true.
            var lower = text.ToLowerInvariant();
            return lower.Contains("connection refused")
                || lower.Contains("could not connect")
                || lower.Contains("failed to connect")
                || lower.Contains("not connected")
                || lower.Contains("not running")
                || lower.Contains("timed out")
                || lower.Contains("timeout");
        }

        /// <summary>
        /// Official backend only. Unlike the dead-port probes above, `list_slots`
        /// succeeds even with NO Rhino attached (it returns an empty array), so a
        /// green "Connected" meant "the router host started" while every later tool
        /// call failed with "No Rhino hosts are available". The router host adopts
        /// an open Rhino after several seconds, so give it a short grace period
        /// before turning a momentarily-empty list into a hard failure — the caller
        /// then disposes the client instead of leaving a half-alive connection.
        /// </summary>
        private async Task<string> VerifyOfficialSlotAsync(CancellationToken ct)
        {
            // Without a list_slots tool nothing can be checked, so null (ready) is returned.
            if (!(_client.Tools?.Any(t => string.Equals(
                    t.Name, "list_slots", StringComparison.OrdinalIgnoreCase)) ?? false))
                return null; // Tool absent (annotations off) — can't verify; optimistic.
            // Up to five polls, with 1500 ms pauses between them: four pauses, six seconds of
            // waiting plus each call's own time. The loop stops after the first empty poll if
            // RhinoCodeCli.IsRhinoRunning reports false. A cancelled ct makes Task.Delay throw
            // into InitializeAsync's catch.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                if (await OfficialHasSlotAsync(ct).ConfigureAwait(false))
                {
                    if (attempt > 0)
                        Trace.WriteLine($"[McpSkill] official slot adopted by router after {attempt} poll(s)");
                    return null;
                }
                // No Rhino process at all → adoption can never succeed; fail fast.
                if (!RhinoCodeCli.IsRhinoRunning()) break;
                if (attempt < 4) await Task.Delay(1500, ct).ConfigureAwait(false);
            }
            return "Rhino 未就绪：官方 MCP 未发现已挂载的 Rhino 会话(list_slots 为空)"
                + GetStartHint(_config.Id);
        }

        /// <summary>
        /// Call-time self-heal for the official backend: when a tool call fails while
        /// the slot list is empty (or cannot be read) and Rhino is running, wait
        /// briefly for the router host to adopt Rhino again and, once a slot shows up,
        /// retry the call once. At most one heal per 15s.
        /// </summary>
        private async Task<string> TryHealOfficialCallAsync(McpClient client, string toolName, string argsJson)
        {
            // Returns the retried content when the heal ran. Returns null, which sends the handler
            // to its normal error reporting, when it did not run or any exception occurred.
            try
            {
                if (!string.Equals(RhinoMcpBackends.NormalizeBackendId(_config.Id),
                        "rhino_official_mcneel", StringComparison.OrdinalIgnoreCase))
                    return null;
                bool slotsEmpty;
                try
                {
                    // This check has its own 10 second timeout, independent of the agent's
                    // cancellation token.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    var (slots, slotsError) = await client.CallToolWithErrorFlagAsync("list_slots", "{}", cts.Token).ConfigureAwait(false);
                    // The slot list counts as empty when the call is flagged as an error, returns
                    // null or has no "slotId" text. A thrown exception counts the same.
                    slotsEmpty = slotsError || slots == null || slots.IndexOf("\"slotId\"", StringComparison.OrdinalIgnoreCase) < 0;
                }
                catch { slotsEmpty = true; }
                // Slots are present, so the original failure is left as it is.
                if (!slotsEmpty) return null;
                // The rate limit is claimed before the process check. A heal refused because no
                // process runs therefore still uses up the 15 second window.
                if (!TryBeginOfficialCallHeal() || !RhinoCodeCli.IsRhinoRunning())
                    return null;
                // Gives the router host time to adopt a running instance before slots are checked
                // again.
                await Task.Delay(3000).ConfigureAwait(false);
                if (!await OfficialHasSlotAsync(AgentContext.CancellationToken).ConfigureAwait(false))
                    return null;
                // The retried result is returned even if flagged as an error, and then without a
                // connection hint.
                var retry = await client.CallToolWithErrorFlagAsync(toolName, argsJson, AgentContext.CancellationToken).ConfigureAwait(false);
                Trace.WriteLine($"[McpSkill] call '{toolName}' retried after slot re-adoption (isError={retry.IsError})");
                return retry.Content;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[McpSkill] call-heal retry failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true and stamps the time only if at least 15 seconds have passed since the last
        /// claim. Example: a heal at T blocks claims at T+10 s and allows one at T+16 s.
        /// </summary>
        private bool TryBeginOfficialCallHeal()
        {
            if (!string.Equals(RhinoMcpBackends.NormalizeBackendId(_config.Id),
                               "rhino_official_mcneel", StringComparison.OrdinalIgnoreCase))
                return false;
            // The lock makes the compare-and-stamp atomic when several tool handlers fail at once.
            lock (this)
            {
                if (DateTime.UtcNow - _lastCallHealAtUtc < TimeSpan.FromSeconds(15))
                    return false;
                _lastCallHealAtUtc = DateTime.UtcNow;
                return true;
            }
        }

        /// <summary>
        /// Asks the current _client for list_slots with a 10 second limit linked to ct. An empty
        /// reply, a reply without "slotId", or any exception including timeout gives false.
        /// </summary>
        private async Task<bool> OfficialHasSlotAsync(CancellationToken ct)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(10));
                var slots = await _client.CallToolAsync("list_slots", "{}", cts.Token).ConfigureAwait(false);
                // A result containing a slotId marker holds ≥1 slot.
                return !string.IsNullOrWhiteSpace(slots)
                    && slots.IndexOf("\"slotId\"", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[McpSkill] list_slots probe failed: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Returns the first name from ReadOnlyProbeTools that the server lists, so the array's
        /// order sets priority, not the server's order. Example: a server listing get_objects and
        /// get_document_info yields get_document_info.
        /// </summary>
        private static string PickReadOnlyProbeTool(List<McpToolDefinition> tools)
        {
            if (tools == null || tools.Count == 0) return null;
            foreach (var name in ReadOnlyProbeTools)
            {
                var match = tools.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match.Name;
            }
            return null;
        }


        /// <summary>Clear init-fail cooldown so the next InitializeAsync retries MCP connect (used after installing Python/uv).</summary>
        public void ResetFailure()
        {
            // Only the cooldown state is cleared; an existing client is left untouched.
            _initFailed = false;
            _lastError = "";
            _initFailedAtUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Does nothing unless connected, so it only takes effect after a successful
        /// InitializeAsync. Names the router already handles are skipped, so the first registration
        /// of a name wins.
        /// </summary>
        public void RegisterTools(ToolRouter router)
        {
            if (_client == null || !_client.IsConnected) return;

            foreach (var tool in _client.Tools)
            {
                var toolName = tool.Name;
                if (router.CanHandle(toolName)) continue;

                // Handlers keep calling this client even if _client is later disposed, replaced or
                // set to null.
                var client = _client; // capture reference
                // Each tool is wrapped as a function-calling entry of type "function", holding its
                // name, description (empty if null) and sanitized parameters.
                var schema = SanitizeSchema(tool.InputSchema);
                var function = new JObject
                {
                    ["type"] = "function",
                    ["function"] = new JObject
                    {
                        ["name"] = toolName,
                        ["description"] = tool.Description ?? "",
                        ["parameters"] = schema
                    }
                };

                var serverId = _config.Id; // capture server ID for hint
                router.RegisterWithSchema(toolName, async argsJson =>
                {
                    try
                    {
                        var (content, isError) = await client.CallToolWithErrorFlagAsync(toolName, argsJson, AgentContext.CancellationToken).ConfigureAwait(false);
                        if (!isError) return content; // success: raw content only, no hint

                        // A tool error on an EMPTY slot list is a dead host, not a DCC
                        // fault: re-adopt Rhino and retry once before surfacing the error.
                        var healed = await TryHealOfficialCallAsync(client, toolName, argsJson).ConfigureAwait(false);
                        if (healed != null)
                            return healed;

                        // Failure: show server error + connection hints
                        var hint = GetConnectionHint(serverId, content);
                        return string.IsNullOrEmpty(hint) ? content : content + hint;
                    }
                    catch (Exception ex)
                    {
                        // Router host died mid-call ("No Rhino hosts are available"):
                        // the slot list is empty again — heal-and-retry before giving up.
                        var healed = await TryHealOfficialCallAsync(client, toolName, argsJson).ConfigureAwait(false);
                        if (healed != null)
                            return healed;
                        // Exception: show exception + detailed connection hints
                        var hint = GetConnectionHint(serverId, ex.Message);
                        // Unlike the error-flag path, exceptions are always prefixed with a fixed
                        // failure label before any hint.
                        return "MCP 工具调用失败: " + ex.Message + hint;
                    }
                },
                function);
            }
        }

        /// <summary>
        /// Lists the name and description of each tool, using the raw name as display name. The
        /// list is empty when not connected.
        /// </summary>
        public List<SkillToolInfo> GetToolDescriptions()
        {
            var result = new List<SkillToolInfo>();
            if (_client == null || !_client.IsConnected) return result;

            foreach (var tool in _client.Tools)
            {
                result.Add(new SkillToolInfo
                {
                    Name = tool.Name,
                    Description = tool.Description ?? "",
                    DisplayName = tool.Name
                });
            }
            return result;
        }

        public string GetToolDisplayName(string toolName) => toolName;

        /// <summary>
        /// Dispose exceptions are swallowed. Afterwards IsReady is false and RegisterTools and
        /// GetToolDescriptions yield nothing, while handlers registered earlier still hold the old
        /// client.
        /// </summary>
        public void Shutdown()
        {
            if (_client != null)
            {
                try { _client.Dispose(); } catch { }
                _client = null;
            }
        }

        // === Helpers ===

        /// <summary>
        /// Check if an error message indicates a connection problem and return a helpful hint
        /// for the user to start the MCP service in Rhino/Blender.
        /// </summary>
        private static string GetConnectionHint(string serverId, string errorMsg)
        {
            if (string.IsNullOrEmpty(serverId)) return "";
            var lower = (errorMsg ?? "").ToLowerInvariant();

            // For "blender", a reply about an unknown command type or a communication error gets
            // the add-on mismatch hint instead of the generic start hint.
            if (string.Equals(serverId, "blender", StringComparison.OrdinalIgnoreCase)
                && (lower.Contains("unknown command type")
                    || lower.Contains("communication error with blender")))
            {
                return "\n\n"
                    + "可能原因: Blender MCP 端口连接到了旧服务或插件版本不匹配。"
                    + "请在设置面板点击 Blender 的「已安装」按钮重新安装插件,重启 Blender,并确认 BlenderMCP 面板 Port 为 " + 17654.ToString() + " 后重新连接。";
            }

            // Check for common connection-failure keywords
            if (lower.Contains("connect") || lower.Contains("refused") ||
                lower.Contains("timeout") || lower.Contains("404") ||
                lower.Contains("not running") || lower.Contains("socket"))
            {
                // "connect" also matches "connection", "disconnected" and "not connected", so most
                // connection wording gets the start hint; other errors get none.
                return GetStartHint(serverId);
            }
            return "";
        }

        /// <summary>
        /// Backend ids are compared after RhinoMcpBackends.NormalizeBackendId, while "blender" and
        /// "sketchup" are compared on the raw id. Any other id gets an empty hint.
        /// </summary>
        private static string GetStartHint(string serverId)
        {
            if (string.IsNullOrEmpty(serverId)) return "";
            var backend = RhinoMcpBackends.NormalizeBackendId(serverId);

            if (string.Equals(backend, "rhino_legacy", StringComparison.OrdinalIgnoreCase))
                return "\n\n排查步骤:\n"
                    + "1. 确认 Rhino 已打开\n"
                    + "2. 在 Rhino 命令行粘贴运行:" + RhinoMcpBackends.GetLegacyStartCommand() + "(每次开 Rhino 都要运行一次;须带完整路径,只输文件名会因搜索路径找不到)\n"
                    + "3. 若仍失败:在 Rhino 运行 _EditPythonScript 打开该 py 文件后按 F5 运行\n"
                    + "4. 确认端口 " + 9876 + " 未被占用\n"
                    + "5. 检查 pip install reer-rhino-mcp 是否已安装";
            if (string.Equals(backend, "rhino_official_mcneel", StringComparison.OrdinalIgnoreCase))
                return "\n\n排查步骤(官方 MCP):\n"
                    + "1. 需 Rhino 8 SR29+(8.29+);确认已安装 Rhino-MCP-Platform 插件(本 app 的 Install 或 Rhino Package Manager)\n"
                    + "2. 确认 Rhino 8 已打开 —— router 会自动收养已打开的 Rhino 为 slot,无需在 Rhino 里跑任何命令\n"
                    + "3. 若稍等仍未连上:点设置面板里的「连接」按钮重建 router 重试(收养有几秒延迟,多等一下)\n"
                    + "4. 若仍失败,确认机器已装 .NET 8 桌面运行时";
            if (string.Equals(serverId, "blender", StringComparison.OrdinalIgnoreCase))
                return "\n\n排查步骤:\n"
                    + "1. 确认 Blender 已打开\n"
                    + "2. 确认 Blender MCP 插件已启用 (Preferences > Add-ons)\n"
                    + "3. 确认 BlenderMCP 面板里的 Port 是 " + 17654.ToString() + "，不要使用 RhinoMCP 1.0 的 9876\n"
                    + "4. 若出现 Unknown command type 或部分工具不可用:在设置面板点击 Blender 的「已安装」按钮重装插件,然后重启 Blender\n"
                    + "5. uvx 由本应用自动准备；若仍失败，请检查网络后在设置面板重新连接";
            if (string.Equals(serverId, "sketchup", StringComparison.OrdinalIgnoreCase))
                return "\n\n排查步骤:\n"
                    + "1. 确认 SketchUp 已打开\n"
                    + "2. 确认 DesignToolbox SketchUp MCP 插件已安装并启用\n"
                    + "3. 若刚安装插件,请重启 SketchUp\n"
                    + "4. 确认端口 " + 23877.ToString() + " 未被其他本机服务占用";
            return "";
        }

        /// <summary>
        /// Works on a deep clone, so the tool's own InputSchema is never changed. It removes
        /// $schema and additionalProperties at the top level and from each direct property object
        /// only, and fills in a missing type or properties. A null schema becomes an empty object
        /// schema.
        /// </summary>
        private static JObject SanitizeSchema(JObject schema)
        {
            if (schema == null)
                return new JObject { ["type"] = "object", ["properties"] = new JObject() };

            var clone = (JObject)schema.DeepClone();
            clone.Remove("$schema");
            clone.Remove("additionalProperties");
            if (clone["type"] == null) clone["type"] = "object";
            if (clone["properties"] == null) clone["properties"] = new JObject();

            if (clone["properties"] is JObject props)
            {
                foreach (var prop in props.Properties())
                {
                    if (prop.Value is JObject propObj)
                    {
                        propObj.Remove("$schema");
                        propObj.Remove("additionalProperties");
                    }
                }
            }
            return clone;
        }

        /// <summary>
        /// Probe candidates in priority order for PickReadOnlyProbeTool.
        /// </summary>
        private static readonly string[] ReadOnlyProbeTools =
        {
            "get_rhino_scene_info", "get_document_info", "get_scene_info",
            "get_rhino_objects_with_metadata", "get_objects"
        };
    }
}
