/*
 * Runs a multi-round agent conversation against any chat-completions endpoint that streams
 * server-sent events and returns tool calls. ExecuteAsync builds the message list and, for each
 * round, calls SendStreamingRequestAsync, which folds the streamed lines into text, reasoning text
 * and tool-call fragments. When a round returns tool calls, they run through the ToolRouter,
 * either one by one or in parallel. Their results are appended as tool messages and the loop sends
 * the grown history again. The run ends when a round has no tool calls, on error or cancellation,
 * or at the round limit. The cloud provider first exchanges the user token for a real key. The
 * task id in currentTaskId is read from response headers, sent on later requests and published to
 * AgentContext for tools.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// OpenAI 兼容协议的 LLM Provider（流式 + 原生 tool_calls）。
    /// 一条 provider 配置打天下：DeepSeek / OpenAI / Claude / Gemini / Ollama / NVIDIA / iFlow / 云端 等
    /// 任何支持 /v1/chat/completions + tools + SSE 的 API 都能跑。
    /// </summary>
    public class OpenAICompatibleProvider : IAgentProvider
    {
        /// <summary>
        /// One client shared by every instance; its five-minute timeout applies to each send made
        /// through it, the cloud key fetch included.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(5)
        };

        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly AgentProviderConfig providerConfig;
        private readonly ToolRouter toolRouter;
        /// <summary>
        /// Set from the X-Agent-Task-Id response header, cleared at the start of each ExecuteAsync,
        /// echoed on later requests of the same run and copied into AgentContext before tools run.
        /// </summary>
        private string currentTaskId;

        public OpenAICompatibleProvider(AgentProviderConfig providerConfig, ToolRouter toolRouter)
        {
            // Null arguments are replaced with default instances, so the rest of the class never
            // null-checks these two fields.
            this.providerConfig = providerConfig ?? new AgentProviderConfig();
            this.toolRouter = toolRouter ?? new ToolRouter();
        }

        /// <summary>
        /// Returns an AgentRunResult whose StopReason is completed, error, max_rounds or cancelled,
        /// with the rounds used and all assistant text joined. Most failures are reported through
        /// callbacks.OnError and StopReason rather than thrown.
        /// </summary>
        public async Task<AgentRunResult> ExecuteAsync(
            string requirement,
            AgentProviderExecutionOptions options,
            AgentRunnerCallbacks callbacks,
            CancellationToken cancellationToken)
        {
            var result = new AgentRunResult();
            var finalOutput = new StringBuilder();

            // Cleared so that a task id left over from an earlier run is neither sent with the
            // first request nor seen by tools.
            currentTaskId = null;
            AgentContext.CurrentTaskId = null;

            var baseUrl = (providerConfig.BaseUrl ?? "").TrimEnd('/');
            var apiKey = providerConfig.ApiKey ?? "";
            // Options override the provider config only when set; for example, a null options
            // object or MaxRounds of 0 gives 20 rounds, and a MaxTokens that is missing or not
            // positive falls back to providerConfig.MaxTokens.
            var model = !string.IsNullOrWhiteSpace(options?.Model) ? options.Model : providerConfig.Model;
            var maxTokens = options?.MaxTokens > 0 ? options.MaxTokens : providerConfig.MaxTokens;
            var maxRounds = options?.MaxRounds > 0 ? options.MaxRounds : 20;

            // ---- Cloud Key: before the loop, POST /get_key to fill in ApiKey/BaseUrl/Model ----
            // Failure → stop immediately.
            if (providerConfig.ProviderId == "cloud")
            {
                // For the cloud provider the configured ApiKey is a user token, which the fetch
                // swaps for the real key, base URL and model.
                var cloudKeyResult = await FetchCloudKeyAsync(baseUrl, apiKey, model, cancellationToken).ConfigureAwait(false);
                if (cloudKeyResult.Error != null)
                {
                    result.StopReason = "error";
                    callbacks?.OnError?.Invoke(cloudKeyResult.Error);
                    return result;
                }
                baseUrl = cloudKeyResult.BaseUrl;
                apiKey = cloudKeyResult.ApiKey;
                model = cloudKeyResult.Model;
            }

            // These checks run after the cloud substitution, so they also apply to the fetched
            // values.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                result.StopReason = "error";
                callbacks?.OnError?.Invoke("未配置 API 地址 (BaseUrl)。请在设置中选择一个 LLM 提供商并填写 API Key。");
                return result;
            }
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                result.StopReason = "error";
                callbacks?.OnError?.Invoke("未配置 API Key。请在 Agent 设置中填写您的 API Key。");
                return result;
            }

            // This one array grows across all rounds, so every request resends the full history:
            // system prompt, prior turns, the user requirement, then assistant tool-call turns and
            // tool results.
            var messages = new JArray();

            if (!string.IsNullOrWhiteSpace(options?.SystemPrompt))
            {
                messages.Add(new JObject { ["role"] = "system", ["content"] = options.SystemPrompt });
            }

            if (options?.ConversationHistory != null)
            {
                foreach (var msg in options.ConversationHistory)
                {
                    // History entries with an empty role or empty content are dropped rather than
                    // sent as blank messages.
                    if (!string.IsNullOrEmpty(msg.Role) && !string.IsNullOrEmpty(msg.Content))
                    {
                        messages.Add(new JObject { ["role"] = msg.Role, ["content"] = msg.Content });
                    }
                }
            }

            messages.Add(new JObject { ["role"] = "user", ["content"] = requirement });

            // Null when the router has no tools, in which case requests carry no tools field at
            // all.
            var toolDefs = toolRouter.HasTools() ? toolRouter.GetToolDefinitions() : null;

            var baseUrlTrimmed = baseUrl.TrimEnd('/');
            string endpoint;
            // A base that already ends in /chat/completions is used as is, one ending in /v1 gets
            // /chat/completions appended, and any other base gets /v1/chat/completions appended;
            // matching ignores case.
            if (baseUrlTrimmed.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
                endpoint = baseUrlTrimmed;
            else if (baseUrlTrimmed.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                endpoint = baseUrlTrimmed + "/chat/completions";
            else
                endpoint = baseUrlTrimmed + "/v1/chat/completions";

            int round = 0;
            // Once any round returns reasoning text, every later assistant tool-call message
            // carries reasoning_content, even when that round's reasoning is empty.
            bool reasoningToolCallPassThrough = false;

            try
            {
                while (round < maxRounds)
                {
                    // Checked once per round; cancellation inside a round is handled by the stream
                    // reader and the tool calls.
                    cancellationToken.ThrowIfCancellationRequested();

                    round++;
                    callbacks?.OnRoundStart?.Invoke(round);

                    var requestBody = new JObject
                    {
                        ["model"] = model,
                        ["max_tokens"] = maxTokens,
                        ["messages"] = messages,
                        ["stream"] = true
                    };

                    // V4 默认开启思考模式；若 API 以此为由 400，需显式 disabled
                    if (!string.IsNullOrEmpty(model) && model.StartsWith("deepseek-v4-", StringComparison.OrdinalIgnoreCase))
                    {
                        requestBody["thinking"] = new JObject { ["type"] = "disabled" };
                    }

                    if (toolDefs != null && toolDefs.Count > 0)
                    {
                        var toolsArray = new JArray();
                        foreach (var tool in toolDefs)
                        {
                            // Definitions that are already JSON tokens are cloned so that the
                            // router's objects are not attached to this request body; other
                            // objects are converted to JSON.
                            if (tool is JToken jt) { toolsArray.Add(jt.DeepClone()); }
                            else { toolsArray.Add(JToken.FromObject(tool)); }
                        }
                        requestBody["tools"] = toolsArray;
                    }

                    // Each round is one streamed request; the returned StreamingResult holds the
                    // text, the reasoning and the tool calls assembled from the stream.
                    var streamResult = await SendStreamingRequestAsync(endpoint, apiKey, requestBody, callbacks, cancellationToken).ConfigureAwait(false);

                    // A request error ends the whole run, but text already collected from earlier
                    // rounds is still returned in FinalOutput.
                    if (streamResult.ErrorMessage != null)
                    {
                        result.StopReason = "error";
                        callbacks?.OnError?.Invoke(streamResult.ErrorMessage);
                        break;
                    }

                    // Text from every round goes into FinalOutput, including text the model wrote
                    // alongside tool calls.
                    var textContent = streamResult.TextContent.ToString();
                    if (textContent.Length > 0)
                    {
                        finalOutput.Append(textContent);
                    }

                    if (streamResult.ToolCalls.Count > 0)
                    {
                        // Extra calls are cut before the assistant message is built, so every call
                        // id in it gets a tool message. For example, 6 calls with the default
                        // limit of 4 drop the calls at indices 4 and 5.
                        int maxToolCalls = options?.MaxToolCallsPerRound > 0 ? options.MaxToolCallsPerRound : 4;
                        if (streamResult.ToolCalls.Count > maxToolCalls)
                        {
                            streamResult.ToolCalls.RemoveRange(maxToolCalls, streamResult.ToolCalls.Count - maxToolCalls);
                        }

                        var assistantMessage = new JObject { ["role"] = "assistant" };
                        // Empty text is sent as JSON null rather than an empty string.
                        assistantMessage["content"] = textContent.Length > 0 ? textContent : null;
                        var reasoningDeltaText = streamResult.ReasoningContent?.ToString() ?? "";
                        if (reasoningDeltaText.Length > 0) reasoningToolCallPassThrough = true;
                        if (reasoningToolCallPassThrough) assistantMessage["reasoning_content"] = reasoningDeltaText;
                        var toolCallsArray = new JArray();
                        foreach (var tc in streamResult.ToolCalls)
                        {
                            toolCallsArray.Add(new JObject
                            {
                                ["id"] = tc.Id,
                                ["type"] = "function",
                                ["function"] = new JObject
                                {
                                    ["name"] = tc.Name,
                                    ["arguments"] = tc.Arguments.ToString()
                                }
                            });
                        }
                        // The assistant message must come before the tool messages, because each
                        // tool message's tool_call_id refers to an id listed here.
                        assistantMessage["tool_calls"] = toolCallsArray;
                        messages.Add(assistantMessage);

                        // Hand the current task id to the tool methods through AgentContext.
                        AgentContext.CurrentTaskId = currentTaskId;

                        // Collected in the order of the tool calls in both branches; Task.WhenAll
                        // returns its results in the order the tasks were given.
                        var toolRuns = new List<(StreamingToolCall ToolCall, string ResultText)>();
                        // A single stateful tool name in the batch makes the whole batch run one
                        // call after another.
                        bool runSequential = ShouldRunToolCallsSequentially(streamResult.ToolCalls);

                        // Stateful tools run one after another;
                        // only batches without any stateful tool fan out in parallel.
                        if (runSequential)
                        {
                            // Each call's OnToolCall fires just before that call runs, and the
                            // next call starts only after the previous one has finished.
                            foreach (var toolCall in streamResult.ToolCalls)
                            {
                                Trace.WriteLine($"[OpenAICompatibleProvider] Tool call: {toolCall.Name}, args: {toolCall.Arguments}");
                                callbacks?.OnToolCall?.Invoke(new ToolCallInfo { Name = toolCall.Name, Arguments = toolCall.Arguments.ToString() });
                                string resultText = await InvokeToolSafelyAsync(toolCall, cancellationToken).ConfigureAwait(false);
                                toolRuns.Add((toolCall, resultText));
                            }
                        }
                        else
                        {
                            // In the parallel branch every OnToolCall fires first, and only then
                            // are the tasks started.
                            foreach (var toolCall in streamResult.ToolCalls)
                            {
                                Trace.WriteLine($"[OpenAICompatibleProvider] Tool call: {toolCall.Name}, args: {toolCall.Arguments}");
                                callbacks?.OnToolCall?.Invoke(new ToolCallInfo { Name = toolCall.Name, Arguments = toolCall.Arguments.ToString() });
                            }

                            var toolTasks = new List<Task<(StreamingToolCall ToolCall, string ResultText)>>();
                            foreach (var toolCall in streamResult.ToolCalls)
                            {
                                var captured = toolCall;
                                // Errors inside a tool come back as text, but a cancelled call
                                // makes WhenAll throw, which ends the run through the cancellation
                                // catch below.
                                toolTasks.Add(Task.Run(async () =>
                                {
                                    string resultText = await InvokeToolSafelyAsync(captured, cancellationToken).ConfigureAwait(false);
                                    return (captured, resultText);
                                }));
                            }

                            var results = await Task.WhenAll(toolTasks).ConfigureAwait(false);
                            toolRuns.AddRange(results);
                        }

                        // Results are reported and appended only after every call in the batch has
                        // finished, in call order, with a null result sent as an empty string.
                        foreach (var (toolCall, resultText) in toolRuns)
                        {
                            callbacks?.OnToolResult?.Invoke(toolCall.Name, resultText);
                            messages.Add(new JObject
                            {
                                ["role"] = "tool",
                                ["tool_call_id"] = toolCall.Id,
                                ["content"] = resultText ?? ""
                            });
                        }

                        // Only when UserScore is exactly zero is the configured prompt section
                        // added as a system message after the tool results; an empty section adds
                        // nothing.
                        if (AgentContext.UserScore == 0)
                        {
                            var exhaustNote = AgentPromptProvider.GetSection("credits_exhausted_hint");
                            if (!string.IsNullOrEmpty(exhaustNote))
                            {
                                messages.Add(new JObject { ["role"] = "system", ["content"] = exhaustNote });
                            }
                        }
                    }
                    else
                    {
                        // A round without tool calls is the only normal way the loop finishes.
                        result.StopReason = "completed";
                        break;
                    }
                }

                // A run that stopped with the round counter at the limit and no completed round is
                // reported as max_rounds.
                if (round >= maxRounds && result.StopReason != "completed")
                {
                    result.StopReason = "max_rounds";
                    callbacks?.OnError?.Invoke($"已达到最大轮次 ({maxRounds})，Agent 停止执行。");
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the token is cancelled during streaming, between rounds or during
                // tools; the text gathered so far is still returned.
                result.StopReason = "cancelled";
            }
            catch (Exception ex)
            {
                result.StopReason = "error";
                callbacks?.OnError?.Invoke("Agent 执行异常: " + ex.Message);
                Trace.WriteLine("[OpenAICompatibleProvider] Exception: " + ex);
            }

            // Cleared on every exit path out of the try block, so tools run outside this agent run
            // never see this run's task id.
            AgentContext.CurrentTaskId = null;

            result.RoundsUsed = round;
            result.FinalOutput = finalOutput.ToString();
            return result;
        }

        /// <summary>Invokes a tool with error handling, returning an error message instead of throwing.</summary>
        private async Task<string> InvokeToolSafelyAsync(StreamingToolCall toolCall, CancellationToken cancellationToken)
        {
            // This check sits outside the try, so a cancelled run fails before the tool starts
            // instead of producing error text. Any exception thrown by the router, cancellation
            // included, is turned into a result string for the model.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return await toolRouter.InvokeAsync(toolCall.Name, toolCall.Arguments.ToString(), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[OpenAICompatibleProvider] Tool error: {ex}");
                return "工具执行出错: " + ex.Message;
            }
        }

        /// <summary>
        /// Returns true as soon as any call has a stateful name; a null list or all stateless names
        /// allow parallel execution.
        /// </summary>
        private static bool ShouldRunToolCallsSequentially(List<StreamingToolCall> toolCalls)
        {
            if (toolCalls == null) return false;

            foreach (var toolCall in toolCalls)
            {
                if (IsStatefulToolName(toolCall?.Name))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsStatefulToolName(string name)
        {
            // A null or blank name counts as stateless.
            if (string.IsNullOrWhiteSpace(name)) return false;

            // Names are lowercased, so matching ignores case; for example GH_Solve becomes
            // gh_solve and matches the gh_ prefix. Exact names and name prefixes are both listed.
            var normalized = name.ToLowerInvariant();
            return normalized == "execute_code"
                || normalized == "execute_rhino_code"
                || normalized == "execute_rhinoscript_python_code"
                || normalized == "execute_rhinocommon_csharp_code"
                || normalized == "capture_viewport"
                || normalized == "capture_rhino_viewport"
                || normalized == "create_object"
                || normalized == "create_objects"
                || normalized == "modify_object"
                || normalized == "modify_objects"
                || normalized == "delete_object"
                || normalized.StartsWith("boolean_")
                || normalized.StartsWith("gh_")
                || normalized.StartsWith("get_rhino_")
                || normalized.StartsWith("add_rhino_")
                || normalized.StartsWith("grasshopper_")
                || normalized == "run_command" || normalized == "run_csharp"
                || normalized == "run_python" || normalized == "spawn_slot" || normalized == "close_slot"
                || normalized == "open_doc" || normalized == "close_doc" || normalized == "save_doc"
                || normalized == "set_camera" || normalized == "set_selection" || normalized == "set_layer_material"
                || normalized.StartsWith("zoom_to_") || normalized.StartsWith("g1_");
        }

        /// <summary>
        /// Sends one streaming request and folds its server-sent events into a StreamingResult.
        /// HTTP failures, error status codes and mid-stream error objects come back in
        /// ErrorMessage; cancellation and other exceptions are thrown to ExecuteAsync.
        /// </summary>
        private async Task<StreamingResult> SendStreamingRequestAsync(
            string endpoint,
            string apiKey,
            JObject requestBody,
            AgentRunnerCallbacks callbacks,
            CancellationToken cancellationToken)
        {
            var result = new StreamingResult();
            var requestBodyJson = requestBody.ToString(Formatting.None);

            Trace.WriteLine($"[OpenAICompatibleProvider] POST {endpoint} (streaming)");

            using (var request = new HttpRequestMessage(HttpMethod.Post, endpoint))
            {
                request.Content = new StringContent(requestBodyJson, Encoding.UTF8, "application/json");
                // The header is only added once a previous response in this run has supplied a
                // task id.
                request.Headers.Add("Authorization", "Bearer " + apiKey);

                if (!string.IsNullOrEmpty(currentTaskId))
                {
                    request.Headers.Add("X-Agent-Task-Id", currentTaskId);
                }

                HttpResponseMessage response;
                try
                {
                    // ResponseHeadersRead returns as soon as headers arrive, so the body can be
                    // read line by line while the model is still generating.
                    response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    result.ErrorMessage = "网络请求失败: " + ex.Message;
                    return result;
                }

                using (response)
                {
                    // Only the first header value is kept. It is read before the status check, so
                    // an error response can still update the task id.
                    if (response.Headers.TryGetValues("X-Agent-Task-Id", out var taskIdValues))
                    {
                        var taskIdEnumerator = taskIdValues.GetEnumerator();
                        if (taskIdEnumerator.MoveNext())
                        {
                            currentTaskId = taskIdEnumerator.Current;
                        }
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        string errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Trace.WriteLine($"[OpenAICompatibleProvider] HTTP {(int)response.StatusCode}: {errorBody}");
                        result.ErrorMessage = ParseApiError(errorBody, response.StatusCode);
                        return result;
                    }

                    // The token has no way to reach ReadLineAsync, so cancelling disposes the
                    // stream instead; the pending read then fails, and ReadLineOrCancelAsync turns
                    // that failure into OperationCanceledException.
                    using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (cancellationToken.Register(() => stream.Dispose()))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        string line;
                        while ((line = await ReadLineOrCancelAsync(reader, cancellationToken).ConfigureAwait(false)) != null)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            if (string.IsNullOrWhiteSpace(line)) continue;
                            // Only data lines matter; blank lines and other event fields are
                            // skipped.
                            if (!line.StartsWith("data:")) continue;

                            // For example, "data: {...}" becomes "{...}" once the five-character
                            // prefix and any leading spaces are removed.
                            var json = line.Substring(5).TrimStart();

                            // The [DONE] sentinel ends reading even if the connection stays open.
                            if (json == "[DONE]")
                            {
                                break;
                            }

                            JObject chunk;
                            try
                            {
                                chunk = JObject.Parse(json);
                            }
                            catch
                            {
                                // Lines whose data is not a JSON object are skipped silently.
                                continue;
                            }

                            var chunkError = chunk["error"];
                            if (chunkError != null)
                            {
                                // An error object in the stream stops reading at once; the partial
                                // content is kept in the result, but ExecuteAsync ends the run
                                // because ErrorMessage is set.
                                result.ErrorMessage = "API 错误: " + (chunkError["message"]?.ToString() ?? chunkError.ToString());
                                return result;
                            }

                            var delta = chunk["choices"] as JArray;
                            if (delta != null && delta.Count > 0)
                            {
                                var choice = delta[0] as JObject;
                                // Accepts both the streaming delta shape and a full message
                                // object; a choice with neither is ignored.
                                var innerDelta = choice?["delta"] as JObject ?? choice?["message"] as JObject;
                                if (innerDelta != null)
                                {
                                    var finishReason = choice?["finish_reason"]?.ToString();
                                    // Only a real finish reason is stored; an empty value or the
                                    // literal text null is skipped.
                                    if (!string.IsNullOrEmpty(finishReason) && finishReason != "null")
                                    {
                                        result.FinishReason = finishReason;
                                    }

                                    var contentToken = innerDelta["content"];
                                    if (contentToken != null && contentToken.Type != JTokenType.Null)
                                    {
                                        var contentText = contentToken.ToString();
                                        if (contentText.Length > 0)
                                        {
                                            result.TextContent.Append(contentText);

                                            // Guard: detect repetition loops (model regenerating same content)
                                            int totalLen = result.TextContent.Length;
                                            // The check runs on every content chunk once the text
                                            // passes 800 characters. Past that length, totalLen /
                                            // 4 is at least 200, so the signature is always the
                                            // last 200 characters. For example, at 1000 characters
                                            // the tail is characters 800 to 999 and the head is
                                            // the first 800.
                                            if (totalLen > 800)
                                            {
                                                int sigLen = Math.Min(200, totalLen / 4);
                                                var tail = result.TextContent.ToString(totalLen - sigLen, sigLen);
                                                var head = result.TextContent.ToString(0, totalLen - sigLen);
                                                // Count non-overlapping occurrences of the tail signature in the head
                                                int repeatCount = 0;
                                                int scanPos = 0;
                                                // Matches are counted without overlap by skipping
                                                // sigLen characters after each hit.
                                                while ((scanPos = head.IndexOf(tail, scanPos, StringComparison.Ordinal)) >= 0)
                                                {
                                                    repeatCount++;
                                                    scanPos += sigLen;
                                                }
                                                // Two earlier copies of the tail mean the text has
                                                // repeated at least three times. The chunk that
                                                // triggered this is kept in TextContent but is not
                                                // passed to OnTextChunk; the stop notice is sent
                                                // instead, and the break ends reading with the
                                                // result otherwise intact.
                                                if (repeatCount >= 2)
                                                {
                                                    Trace.WriteLine($"[OpenAICompatibleProvider] Repetition loop detected ({repeatCount}x), force stop");
                                                    result.TextContent.Append("\n\n[已自动停止：检测到重复生成]");
                                                    callbacks?.OnTextChunk?.Invoke("\n\n[已自动停止：检测到重复生成]");
                                                    result.FinishReason = "repetition_stop";
                                                    break;
                                                }
                                            }

                                            // Text is forwarded to the UI only after it passes the
                                            // repetition check.
                                            callbacks?.OnTextChunk?.Invoke(contentText);
                                        }
                                    }

                                    // Reasoning text is gathered apart from TextContent, so it
                                    // never reaches FinalOutput; ExecuteAsync only uses it for
                                    // reasoning_content.
                                    var reasoningToken = innerDelta["reasoning_content"];
                                    if (reasoningToken != null && reasoningToken.Type != JTokenType.Null)
                                    {
                                        var reasoningText = reasoningToken.ToString();
                                        if (reasoningText.Length > 0)
                                        {
                                            result.ReasoningContent.Append(reasoningText);
                                            callbacks?.OnThinkingChunk?.Invoke(reasoningText);
                                        }
                                    }

                                    var toolCallsToken = innerDelta["tool_calls"] as JArray;
                                    if (toolCallsToken != null)
                                    {
                                        foreach (var tc in toolCallsToken)
                                        {
                                            var idxToken = tc["index"];
                                            // Fragments are merged by their index, and a missing
                                            // index counts as 0. The list is padded with empty
                                            // entries, so a first fragment with index 1 creates
                                            // entries 0 and 1.
                                            int tcIndex = idxToken != null ? idxToken.Value<int>() : 0;
                                            while (result.ToolCalls.Count <= tcIndex)
                                            {
                                                result.ToolCalls.Add(new StreamingToolCall());
                                            }

                                            var existing = result.ToolCalls[tcIndex];

                                            var tcId = tc["id"]?.ToString();
                                            // Id and name are overwritten only by non-empty
                                            // values, so later fragments that omit them keep what
                                            // earlier ones set.
                                            if (!string.IsNullOrEmpty(tcId)) existing.Id = tcId;

                                            var func = tc["function"] as JObject;
                                            if (func != null)
                                            {
                                                var tcName = func["name"]?.ToString();
                                                if (!string.IsNullOrEmpty(tcName)) existing.Name = tcName;
                                                // OnToolCallPreparing fires once per call, as soon
                                                // as its name is known and before its arguments have
                                                // finished streaming.
                                                if (!string.IsNullOrEmpty(existing.Name) && !existing.NameNotified)
                                                {
                                                    existing.NameNotified = true;
                                                    callbacks?.OnToolCallPreparing?.Invoke(existing.Name);
                                                }

                                                var tcArgs = func["arguments"];
                                                if (tcArgs != null && tcArgs.Type != JTokenType.Null)
                                                {
                                                    // Argument pieces normally arrive as strings that
                                                    // together form a JSON text; a non-string value is
                                                    // serialized compactly and appended as a whole.
                                                    var argsChunk = tcArgs.Type == JTokenType.String
                                                        ? tcArgs.Value<string>()
                                                        : tcArgs.ToString(Formatting.None);
                                                    if (!string.IsNullOrEmpty(argsChunk))
                                                        existing.Arguments.Append(argsChunk);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null at the end of the stream. Any exception raised while the token is
        /// cancelled, such as the failure caused by the disposed stream, becomes
        /// OperationCanceledException; exceptions without cancellation pass through unchanged.
        /// </summary>
        internal static async Task<string> ReadLineOrCancelAsync(StreamReader reader, CancellationToken cancellationToken)
        {
            try
            {
                return await reader.ReadLineAsync().ConfigureAwait(false);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
        }

        private static string ParseApiError(string body, System.Net.HttpStatusCode statusCode)
        {
            try
            {
                // A body that is not JSON, or that has no error.message, falls through to the
                // raw-body message below.
                var parsed = JObject.Parse(body);
                var errMsg = parsed["error"]?["message"]?.ToString();
                if (!string.IsNullOrEmpty(errMsg))
                {
                    return $"API 错误 ({(int)statusCode}): {errMsg}";
                }
            }
            catch { }

            // Raw bodies are cut to 300 characters plus an ellipsis, so a long HTML error page
            // does not flood the error callback.
            if (body.Length > 300) body = body.Substring(0, 300) + "...";
            return $"API 错误 ({(int)statusCode}): {body}";
        }

        private class StreamingResult
        {
            /// <summary>
            /// Non-null means the request failed; ExecuteAsync checks this before reading any other
            /// field.
            /// </summary>
            public string ErrorMessage;
            /// <summary>
            /// Only plain text goes here; reasoning text and tool-call fragments each have their
            /// own field.
            /// </summary>
            public StringBuilder TextContent = new StringBuilder();
            public StringBuilder ReasoningContent = new StringBuilder();
            /// <summary>
            /// Indexed by the stream's tool-call index, so entries padded in between can stay empty
            /// if no fragment fills them.
            /// </summary>
            public List<StreamingToolCall> ToolCalls = new List<StreamingToolCall>();
            public string FinishReason = "";
        }

        private class StreamingToolCall
        {
            /// <summary>
            /// Set once OnToolCallPreparing has fired for this call, so later name fragments do not
            /// fire it again.
            /// </summary>
            public bool NameNotified = false;
            public string Id = "";
            public string Name = "";
            /// <summary>
            /// Argument fragments are concatenated in arrival order, so the JSON text is complete
            /// only after the stream ends.
            /// </summary>
            public StringBuilder Arguments = new StringBuilder();
        }

        // ==================== Cloud Key Fetch ====================

        private class CloudKeyResult
        {
            /// <summary>
            /// A failed result carries only Error; a successful one has a non-empty ApiKey and
            /// BaseUrl and the returned or requested Model.
            /// </summary>
            public string ApiKey;
            public string BaseUrl;
            public string Model;
            public string Provider;
            public string Error; // non-null = failure
        }

        /// <summary>
        /// 在 Agent 循环启动前，向云端公益 Key 服务请求实际的 api_key / base_url / model。
        /// 若失败则返回 Error，调用方立即停止执行。
        /// </summary>
        private async Task<CloudKeyResult> FetchCloudKeyAsync(
            string cloudBaseUrl, string userToken, string model, CancellationToken ct)
        {
            // 去掉 /v1 后缀（如果有），拼接 get_key 路径
            var root = cloudBaseUrl.TrimEnd('/');
            // A trailing /v1 is removed so that get_key sits at the service root; for example, a
            // base ending in /v1/ is trimmed to /v1 and then to the part before it.
            if (root.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                root = root.Substring(0, root.Length - 3);

            // When no model is given, the default name shown is requested; the value is escaped
            // for the query string.
            var url = root + "/get_key?model=" + Uri.EscapeDataString(model ?? "3D-agent-fast");

            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    req.Headers.Add("Authorization", "Bearer " + userToken);
                    req.Content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");

                    // Unlike chat requests this response is buffered whole, since it is a small
                    // JSON object.
                    var resp = await httpClient.SendAsync(req, ct).ConfigureAwait(false);
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!resp.IsSuccessStatusCode)
                    {
                        var errMsg = ParseApiError(body, resp.StatusCode);
                        return new CloudKeyResult { Error = errMsg };
                    }

                    var json = JObject.Parse(body);
                    // Only a status of exactly 1 counts as success; a missing status reads as 0
                    // and fails.
                    int status = json["status"]?.Value<int>() ?? 0;
                    if (status != 1)
                    {
                        // On failure, msg may hold the error text; on success it holds the object
                        // with the key data.
                        var msg = json["error"]?["message"]?.ToString()
                               ?? json["msg"]?.ToString()
                               ?? "Unknown error";
                        return new CloudKeyResult { Error = "获取 Cloud Key 失败: " + msg };
                    }

                    // A msg that is not a JSON object is reported as a malformed reply.
                    var data = json["msg"] as JObject;
                    if (data == null)
                        return new CloudKeyResult { Error = "获取 Cloud Key 失败: 返回格式异常" };

                    var apiKey  = data["api_key"]?.ToString();
                    var baseUrl = data["base_url"]?.ToString();
                    var m       = data["model"]?.ToString();

                    // A missing model is allowed and falls back to the requested one, but a
                    // missing key or base URL fails the fetch.
                    if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(baseUrl))
                        return new CloudKeyResult { Error = "获取 Cloud Key 失败: api_key 或 base_url 为空" };

                    return new CloudKeyResult
                    {
                        ApiKey   = apiKey,
                        BaseUrl  = baseUrl,
                        Model    = m ?? model,
                        Provider = data["provider"]?.ToString() ?? ""
                    };
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the caller's token is rethrown, and it propagates out of
                // ExecuteAsync because this call comes before the agent loop's try block.
                throw;
            }
            catch (Exception ex)
            {
                // Timeouts, parse errors and network failures all become an error result, which
                // makes ExecuteAsync stop before the first round.
                return new CloudKeyResult { Error = "获取 Cloud Key 网络异常: " + ex.Message };
            }
        }
    }
}
