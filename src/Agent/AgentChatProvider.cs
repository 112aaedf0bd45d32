/*
 * Sends one user turn to a remote agent service as a single POST and reads the server-sent event
 * stream that comes back. Content chunks are added to the final output and passed to the
 * callbacks. On a tool_call event, reading pauses while HandleToolCallAsync runs the named tool
 * through the ToolRouter, shrinks the result with TrimForPost, wraps it with ToResultToken and
 * posts it back with PostToolResultAsync; reading then resumes. Failures before streaming become
 * user-facing text through ParsePrestreamError, and 401/403 answers also clear the cached agent
 * token in the shared configuration. ExecuteAsync ends with StopReason set to error, cancelled or
 * completed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Agent 智能体服务(SSE 流式 + 服务端 tool_call 回调)。
    ///
    /// 走服务端路由:POST {agentApiUrl}/agent/chat,Header: AppToken: {token}
    ///
    /// 与其它 Provider 一样返回 AgentRunResult。tool_call 事件由本类路由 ToolRouter 执行后,
    /// 把结果 POST 到 {agentApiUrl}/agent/tool_result(body: { server_call_id, result }),
    /// 再继续读取后续 SSE 事件。
    /// </summary>
    public class AgentChatProvider : IAgentProvider
    {
        /// <summary>
        /// Supplies the service base URL, the token sent in the AppToken header and the fallback
        /// model name. It is non-null after construction because the constructor substitutes a
        /// default instance.
        /// </summary>
        private readonly AgentProviderConfig providerConfig;
        /// <summary>
        /// Provides the tool definitions sent with the request and runs every tool_call event of a
        /// run locally.
        /// </summary>
        private readonly ToolRouter toolRouter;

        // tool_result POST 前若 UTF-8 字节数超过该值则截断。
        private const int MAX_POST_RESULT_BYTES = 48 * 1024; // 48KB

        // 静态复用 HttpClient
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(30)
        };

        /// <summary>
        /// Null arguments are replaced with default instances, so the rest of the class
        /// dereferences both fields without null checks.
        /// </summary>
        public AgentChatProvider(AgentProviderConfig providerConfig, ToolRouter toolRouter)
        {
            this.providerConfig = providerConfig ?? new AgentProviderConfig();
            this.toolRouter = toolRouter ?? new ToolRouter();
        }

        // ========== IAgentProvider ==========

        public async Task<AgentRunResult> ExecuteAsync(
            string requirement,
            AgentProviderExecutionOptions options,
            AgentRunnerCallbacks callbacks,
            CancellationToken cancellationToken)
        {
            // Returned on every exit path, with StopReason set before each return. RoundsUsed and
            // FinalOutput are set only when execution reaches the end of the method.
            var result = new AgentRunResult();
            // Collects content chunks in arrival order. It becomes FinalOutput even after an error
            // event, an exception or cancellation, so partial text is kept.
            var textBuilder = new StringBuilder();

            // 基础配置
            string baseUrl = (providerConfig.BaseUrl ?? "").TrimEnd('/');
            // ApiKey doubles as the login token. An empty value fails the check below, so no
            // request is sent with an empty AppToken header.
            string appToken = providerConfig.ApiKey ?? "";   // 登录令牌

            // Configuration checks run before any network traffic. Each failure calls OnError once
            // and returns with StopReason error, before OnRoundStart fires. The base URL had its
            // trailing slashes trimmed, so a base of host/api/ yields host/api/agent/chat with a
            // single slash.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                result.StopReason = "error";
                callbacks?.OnError?.Invoke("未配置 Agent 服务地址。");
                return result;
            }

            if (string.IsNullOrWhiteSpace(appToken))
            {
                result.StopReason = "error";
                callbacks?.OnError?.Invoke("未登录或缺少授权,请重新登录后再试。");
                return result;
            }

            // Both endpoints come from the same base. The tool_result URL is handed to every tool
            // call handled during this stream.
            string chatUrl = $"{baseUrl}/agent/chat";
            string toolResultUrl = $"{baseUrl}/agent/tool_result";

            // ===== 组装请求体 =====
            // mode: 'fast' | 'pro' | 'good'
            string modelOption = (!string.IsNullOrWhiteSpace(options?.Model)
                                    ? options.Model
                                    : providerConfig.Model) ?? "";
            // Mode defaults to fast and is chosen by substring match on the model name, with pro
            // checked first. A name containing both pro and good maps to pro; a name containing
            // neither, or an empty name, stays fast.
            string mode = "fast";
            if (!string.IsNullOrEmpty(modelOption))
            {
                if (modelOption.IndexOf("pro", StringComparison.OrdinalIgnoreCase) >= 0) mode = "pro";
                else if (modelOption.IndexOf("good", StringComparison.OrdinalIgnoreCase) >= 0) mode = "good";
            }

            // conversation_id:优先使用上游传入的会话 id;未提供时客户端生成一个兜底(每次新会话)。
            string conversationId = !string.IsNullOrWhiteSpace(options?.ConversationId)
                                    ? options.ConversationId
                                    : "conv_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // turn_id:轮次级 nonce。
            string turnId = "turn_" + Guid.NewGuid().ToString("N").Substring(0, 16);

            // A null requirement is sent as an empty string. The conversation id is the caller's
            // when given, else conv_ plus the first 12 hex digits of a new GUID, so each call
            // without an id starts a fresh conversation. The turn id is turn_ plus 16 hex digits
            // and is new on every call.
            var requestBody = new JObject
            {
                ["content"] = requirement ?? "",          // 用户本轮文本
                ["source"] = "windows",
                ["conversation_id"] = conversationId,
                ["turn_id"] = turnId,
                ["mode"] = mode
            };

            // 历史消息:作为起始 messages 发送给服务端,保持短期上下文记忆.
            if (options?.ConversationHistory != null && options.ConversationHistory.Count > 0)
            {
                // Entries with no role or content are dropped. Both assistant and agent become
                // assistant, user stays user, and any other role, such as system, is skipped. The
                // history field is added only when at least one entry survives.
                JArray hist = new JArray();
                foreach (var m in options.ConversationHistory)
                {
                    if (m == null || string.IsNullOrEmpty(m.Role) || string.IsNullOrEmpty(m.Content))
                        continue;
                    // 本地存的是 "agent", LLM 期望 "assistant"
                    string r = m.Role == "assistant" || m.Role == "agent" ? "assistant" : (m.Role == "user" ? "user" : null);
                    if (r == null) continue;
                    hist.Add(new JObject { ["role"] = r, ["content"] = m.Content });
                }

                if (hist.Count > 0)
                    requestBody["history"] = hist;
            }

            // 将图片 URL 透传给服务端(多模态)。
            if (options?.ImageUrls != null && options.ImageUrls.Count > 0)
            {
                // Blank URLs are skipped, and image_urls is added only when at least one URL
                // remains.
                JArray imgs = new JArray();
                foreach (var u in options.ImageUrls)
                {
                    if (string.IsNullOrWhiteSpace(u)) continue;
                    imgs.Add(u);
                }
                if (imgs.Count > 0)
                    requestBody["image_urls"] = imgs;
            }

            // 将本地工具定义随请求发送给服务端(服务端据此知道有哪些可用工具)。
            List<object> toolDefinitions = toolRouter != null && toolRouter.HasTools()
                ? toolRouter.GetToolDefinitions() : null;
            // Definitions that are already JSON tokens are deep-cloned, so the router's own tokens
            // are not made children of this array. Other definitions go through JToken.FromObject,
            // and one that fails to convert is dropped alone without failing the request.
            if (toolDefinitions != null && toolDefinitions.Count > 0)
            {
                JArray toolsArr = new JArray();
                foreach (var item in toolDefinitions)
                {
                    try
                    {
                        toolsArr.Add(item is JToken token ? token.DeepClone() : JToken.FromObject(item));
                    }
                    catch
                    {
                        // 无法序列化的工具定义直接跳过
                    }
                }
                if (toolsArr.Count > 0)
                    requestBody["tools"] = toolsArr;
            }

            string body = requestBody.ToString(Formatting.None);
            // The whole exchange counts as round 1, and OnRoundStart fires once, after validation
            // and body construction.
            callbacks?.OnRoundStart?.Invoke(1);

            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Post, chatUrl))
                {
                    // The token travels in a custom AppToken header, and the same header is sent
                    // again on each tool_result post.
                    request.Headers.Add("AppToken", appToken);
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                    HttpResponseMessage response;
                    try
                    {
                        // ResponseHeadersRead returns once headers arrive, so the body can be read
                        // as a stream while the server is still producing events. Only
                        // HttpRequestException is mapped to a network error here; other exceptions
                        // reach the outer handlers.
                        response = await httpClient
                            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (HttpRequestException httpEx)
                    {
                        result.StopReason = "error";
                        callbacks?.OnError?.Invoke($"网络请求失败: {httpEx.Message}");
                        return result;
                    }

                    using (response)
                    {
                        // ---- 预流阶段带 HTTP 状态码(401/402/429/5xx…) ----
                        if (!response.IsSuccessStatusCode)
                        {
                            // Non-success statuses end the run before any streaming. 401 and 403
                            // also clear the cached agent token, and the whole error body is read
                            // to build the message.
                            int statusCode = (int)response.StatusCode;

                            // 会话/凭据失效(401/403)→ 清缓存的 AgentToken,下次请求重新登录。
                            if (statusCode == 401 || statusCode == 403)
                            {
                                ClearCachedAgentToken();
                            }

                            string errBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            result.StopReason = "error";
                            // 积分不足(402)单独给出明确提示。
                            callbacks?.OnError?.Invoke(ParsePrestreamError(errBody, response.StatusCode));
                            return result;
                        }

                        // ===== SSE 流式读取 =====
                        using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (cancellationToken.Register(() => stream.Dispose()))
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            string line;
                            bool streamDone = false;
                            // The registration above disposes the stream when the token is
                            // cancelled, which can interrupt a read that is waiting on the server.
                            // The loop ends when ReadLineOrCancelAsync returns null.
                            while ((line = await OpenAICompatibleProvider.ReadLineOrCancelAsync(reader, cancellationToken).ConfigureAwait(false)) != null)
                            {
                                // Checking on each line turns a cancellation that arrived during a
                                // read into OperationCanceledException, which the outer handler
                                // reports as cancelled.
                                cancellationToken.ThrowIfCancellationRequested();

                                // SSE 行格式:
                                //   data: {...JSON...}
                                //   data: [DONE]    <- 终止标记
                                // 空行/其它行均忽略
                                if (string.IsNullOrWhiteSpace(line)) continue;
                                // Only data: lines carry events, so event:, id: and comment lines
                                // are skipped.
                                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;

                                // Substring(5) drops the data: prefix and TrimStart removes
                                // leading whitespace, so data:{...} and data: {...} parse alike. A
                                // [DONE] payload ends reading, and StopReason later becomes
                                // completed unless an error was set.
                                string payload = line.Substring(5).TrimStart();
                                if (payload == "[DONE]") break;

                                JObject evt;
                                try
                                {
                                    // A payload that is not a JSON object is skipped rather than
                                    // ending the stream, so one malformed line loses only itself.
                                    evt = JObject.Parse(payload);
                                }
                                catch
                                {
                                    // 容忍非 JSON 数据行
                                    continue;
                                }

                                // A missing or unrecognised type reaches the default branch and is
                                // ignored.
                                string evtType = (evt["type"])?.ToString();

                                switch (evtType)
                                {
                                    case "content":
                                        {
                                            // 服务端 content 事件: {type:"content", content:"token文本"}
                                            string chunk = (evt["content"])?.ToString() ?? "";
                                            if (chunk.Length > 0)
                                            {
                                                // Empty chunks are neither stored nor forwarded, so
                                                // OnTextChunk only receives non-empty text.
                                                textBuilder.Append(chunk);
                                                callbacks?.OnTextChunk?.Invoke(chunk);
                                            }
                                            break;
                                        }

                                    // Reading stays suspended until the tool has run and its
                                    // result post has succeeded or given up, so events after a
                                    // tool_call are handled only after the reply was attempted.
                                    case "tool_call":
                                        {
                                            // {type:tool_call, name, args, server_call_id}
                                            await HandleToolCallAsync(evt, appToken, toolResultUrl, callbacks, cancellationToken)
                                                .ConfigureAwait(false);
                                            break;
                                        }

                                    case "tool_result":
                                        {
                                            // 服务端推送的结果事件(不是本地执行结果),此处忽略即可
                                            break;
                                        }

                                    case "error":
                                        {
                                            // Setting error here stops the step after the loop
                                            // from overwriting StopReason with completed. The
                                            // message is taken from message, then error, then a
                                            // default text, and nothing is built when no OnError
                                            // handler is set.
                                            result.StopReason = "error";
                                            // 结构化 SSE error 事件 → 回调 UI,并结束读取。
                                            {
                                                var onErr = callbacks?.OnError;
                                                if (onErr != null)
                                                {
                                                    string msg = ((evt["message"])?.ToString())
                                                              ?? ((evt["error"])?.ToString())
                                                              ?? "Agent 出错,请重试。";
                                                    onErr(msg);
                                                }
                                            }
                                            streamDone = true;
                                            break;
                                        }

                                    // done ends reading without touching StopReason, so the run
                                    // finishes as completed.
                                    case "done":
                                        {
                                            streamDone = true;
                                            break;
                                        }

                                    default:
                                        break;
                                }

                                // The break statements inside the switch leave only the switch, so
                                // this flag is what ends the while loop for error and done.
                                if (streamDone) break;
                            }
                        }
                    }
                }

                // 未出错即按正常结束处理。
                if (result.StopReason != "error")
                {
                    // Reached after [DONE], a done event, an error event or the server closing the
                    // stream. Only an error event keeps StopReason error; every other ending
                    // counts as completed, including a stream that closed without a terminal
                    // marker.
                    result.StopReason = "completed";
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation, whether raised by the send, the line loop or a tool call, is
                // reported as cancelled without calling OnError.
                result.StopReason = "cancelled";
            }
            catch (Exception ex)
            {
                // Any other exception ends the run as error, with its message sent to OnError and
                // the full exception written to the trace log.
                result.StopReason = "error";
                callbacks?.OnError?.Invoke($"Agent 执行异常: {ex.Message}");
                Trace.WriteLine($"[AgentChatProvider] Exception: {ex}");
            }

            // Set on every path that reaches here, including cancellation and caught exceptions.
            // The early returns above leave RoundsUsed and FinalOutput at their defaults.
            result.RoundsUsed = 1;
            result.FinalOutput = textBuilder.ToString();
            return result;
        }

        // 处理 tool_call 事件:回调 UI → 路由本地工具 → POST 结果回服务端
        private async Task HandleToolCallAsync(
            JObject evt,
            string appToken,
            string toolResultUrl,
            AgentRunnerCallbacks callbacks,
            CancellationToken ct)
        {
            // A missing name becomes an empty string and missing args become {}. Args are
            // re-serialised compactly, so an args object {"a": 1} reaches the router as {"a":1}.
            string toolName = ((evt["name"])?.ToString()) ?? "";
            string serverCallId = ((evt["server_call_id"])?.ToString());
            // 工具参数位于 args 字段。
            string toolArgsJson = evt["args"]?.ToString(Formatting.None) ?? "{}";

            // UI 回调(显示执行状态)
            callbacks?.OnToolCallPreparing?.Invoke(toolName);
            // The UI hears about the call before the server_call_id check, so a call without an id
            // is still shown even though it is never executed.
            callbacks?.OnToolCall?.Invoke(new ToolCallInfo
            {
                Name = toolName,
                Arguments = toolArgsJson
            });

            // 服务端未回传 server_call_id 时无法回传结果:不执行、不调用 tool_result。
            if (string.IsNullOrEmpty(serverCallId))
            {
                // Reading of the stream continues with the next event.
                return;
            }

            // 本地执行工具(可能抛异常)
            string toolResult;
            try
            {
                // Only cancellation propagates from here. Any other tool failure becomes a text
                // result, so the server still gets a reply for this call.
                toolResult = await toolRouter.InvokeAsync(toolName, toolArgsJson, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw; // 由上层统一处理取消
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[AgentChatProvider] Tool error: {ex}");
                toolResult = "工具执行出错: " + ex.Message; // 异常也必须回传,否则服务端死等超时
            }

            // The UI receives the full result, while the server receives the version shrunk by
            // TrimForPost.
            callbacks?.OnToolResult?.Invoke(toolName, toolResult);

            // 回传结果到服务端(带重试)
            await PostToolResultAsync(toolResultUrl, appToken, serverCallId, TrimForPost(toolResult), ct)
                .ConfigureAwait(false);
        }

        // 将本地工具结果 POST 回服务端的 /agent/tool_result
        // body: { server_call_id, result }
        // - 最多尝试 3 次(每次失败后递增等待)
        // - 403/410/413 持久错误不重试,其他 HTTP 失败/网络异常重试
        // 失败均不阻断后续 SSE 读取(仅记录日志)
        private async Task PostToolResultAsync(
            string url,
            string appToken,
            string serverCallId,
            string toolResult,
            CancellationToken ct)
        {
            // The body is serialised once and reused unchanged for every attempt.
            var resultToken = ToResultToken(toolResult);
            var postBody = new JObject
            {
                ["server_call_id"] = serverCallId,
                ["result"] = resultToken
            };
            string json = postBody.ToString(Formatting.None);

            const int maxAttempts = 3;    // 最多尝试 3 次
            // Attempts run 0 to 2. After each unsuccessful attempt the loop waits 500, 1000 and
            // then 1500 ms, so a wait follows even the last attempt before giving up, about 3 s in
            // total.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        req.Headers.Add("AppToken", appToken);
                        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        using (var resp = await httpClient.SendAsync(req, ct).ConfigureAwait(false))
                        {
                            if (resp.IsSuccessStatusCode)
                                return; // 成功

                            // 不可恢复的持久错误: 403/410/413,重试无意义,直接中止。
                            int sc = (int)resp.StatusCode;
                            // 403, 410 and 413 stop at once, with no log entry and no give-up
                            // message. Other failing statuses, such as 500 or 429, are retried
                            // without logging; only exceptions are written to the trace.
                            if (sc == 403 || sc == 410 || sc == 413)
                            {
                                return;
                            }
                            // 其他 HTTP 失败继续重试
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception postEx)
                {
                    Trace.WriteLine($"[AgentChatProvider] tool_result POST failed (attempt {attempt + 1}): {postEx.Message}");
                }
                try
                {
                    await Task.Delay(500 * (attempt + 1), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
            }
            // Reached only when all three attempts failed with retriable statuses or exceptions.
            // The SSE loop carries on either way.
            Trace.WriteLine($"[AgentChatProvider] tool_result POST gave up after retries (scid={serverCallId})");
        }

        // tool_result POST 前的大字段截断。
        // 若 UTF-8 字节数 > MAX_POST_RESULT_BYTES(48KB):
        //   - 若是合法 JSON 对象:只保留常见的小字段(状态/摘要/消息/链接等),并标记 _truncated;
        //   - 仍超限或不是合法 JSON 时,截取原文前 4000 个字符放入 summary 字段。
        private static string TrimForPost(string result)
        {
            // Null becomes an empty string, and anything up to 49,152 UTF-8 bytes passes
            // unchanged. The limit counts bytes, not characters: 20,000 CJK characters at three
            // bytes each make 60,000 bytes and exceed it.
            if (string.IsNullOrEmpty(result)) return result ?? "";
            int byteLen = Encoding.UTF8.GetByteCount(result);
            if (byteLen <= MAX_POST_RESULT_BYTES) return result;

            try
            {
                // 尝试作为 JSON 对象处理
                var jo = JObject.Parse(result);

                // Only the listed keys are copied, with their values kept whole and JSON nulls
                // dropped. A 60KB object such as {"status":"ok","data":...} becomes
                // {"status":"ok","_truncated":true}. A JSON array or other non-object makes
                // JObject.Parse throw and falls through to the plain cut below.
                JObject briefer = new JObject();
                foreach (string key in new[] { "success", "status", "summary", "message", "text", "description", "output_urls", "image_url", "task_id", "error", "pending", "count" })
                {
                    if (jo[key] != null && jo[key].Type != JTokenType.Null)
                    {
                        briefer[key] = jo[key];
                    }
                }
                briefer["_truncated"] = true;
                string serializedBrief = briefer.ToString(Formatting.None);

                // A kept field, such as a long text value, can still exceed the limit. In that
                // case the brief is discarded in favour of the character cut below.
                if (Encoding.UTF8.GetByteCount(serializedBrief) <= MAX_POST_RESULT_BYTES)
                    return serializedBrief;
            }
            catch
            {
                // 非 JSON 文本,下面按整体截断
            }

            // The cut counts UTF-16 characters, each at most three UTF-8 bytes, so 4000 characters
            // stay within about 12,000 bytes, well under the limit.
            string trimmed = result.Length > 4000 ? result.Substring(0, 4000) : result;
            return new JObject { ["summary"] = trimmed, ["_truncated"] = true }.ToString(Formatting.None);
        }

        // 登录过期/无权限(401/403) → 清掉缓存的 AgentToken,
        // 强制下次 Agent 请求重新登录,避免反复拿失效 token 调用。
        // 保持可安全调用(异常兜底)。
        private static void ClearCachedAgentToken()
        {
            try
            {
                // Changes the shared application configuration and saves it only when a token is
                // present, so repeated 401/403 answers do not save again. Any exception from
                // reading or saving is swallowed, so error reporting continues.
                var info = Utils.Config.get()?.UserBaseInfo;
                if (info != null && !string.IsNullOrEmpty(info.AgentToken))
                {
                    info.AgentToken = "";
                    Utils.Config.save();
                }
            }
            catch { }
        }

        // ========== tool_result POST result 统一成 JToken ==========
        // 工具返回 JSON 文本时先尝试解析并嵌入请求体,避免双重转义;
        // 解析失败(如纯文本)则作为 JString 嵌入.
        private static Newtonsoft.Json.Linq.JToken ToResultToken(string s)
        {
            // Any text that parses as JSON is embedded as that token, not only objects: "42"
            // becomes the number 42 and "true" a boolean. Plain text such as done fails to parse
            // and is embedded as a string.
            if (string.IsNullOrEmpty(s))
                return Newtonsoft.Json.Linq.JValue.CreateString("");
            try { return Newtonsoft.Json.Linq.JToken.Parse(s); }
            catch { return Newtonsoft.Json.Linq.JValue.CreateString(s); }
        }

        // ========== 预流错误解析(积分/登录分类) ==========
        // 优先解析 JSON body 的 error.message(或 error / msg), 失败再按 status code 兜底给出分类提示。
        private static string ParsePrestreamError(string body, System.Net.HttpStatusCode statusCode)
        {
            // A 402 status, or a code containing insufficient, returns the credit message inside
            // the try. Otherwise 401/403, 402 and 429 get fixed texts, and other statuses show the
            // extracted server message, or only the code when there is none. For example, 500 with
            // {"error":{"message":"boom"}} ends in (500): boom, while 500 with a non-JSON body
            // gets the generic (500) text.
            int sc = (int)statusCode;

            string serverMsg = null;
            try
            {
                var jo = JObject.Parse(body ?? "");
                // 取 error.message; 兼容 error / msg
                serverMsg = ((jo["error"]?["message"])?.ToString())
                          ?? ((jo["error"])?.ToString())
                          ?? ((jo["msg"])?.ToString());
                // 若服务端显式提示积分不足, 直接返回友好提示
                string code = ((jo["error"]?["code"])?.ToString()) ?? ((jo["error"])?.ToString());
                // The code is error.code, or else the whole error value as text, so the word
                // insufficient anywhere inside an error object, even in its message, triggers the
                // credit message on any status.
                if (sc == 402 || (code != null && code.IndexOf("insufficient", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return "积分不足,请充值或切换到快速模式后再试。";
                }
            }
            catch { /* body 非 JSON, 忽略 */ }

            // 401 and 403 always get the fixed login text, even when the server supplied its own
            // message.
            if (sc == 401 || sc == 403) return "登录已过期或无权限,请重新登录后再试。";
            // Reached for 402 only when the body could not be parsed, since a parsed 402 body
            // already returned above.
            if (sc == 402) return "积分不足,请充值或切换到快速模式后再试。";
            if (sc == 429) return "请求过于频繁,请稍后再试。";
            if (string.IsNullOrEmpty(serverMsg))
                return "Agent 服务错误 (" + sc + ")。请稍后再试。";
            return "Agent 服务错误 (" + sc + "): " + serverMsg;
        }
    }
}
