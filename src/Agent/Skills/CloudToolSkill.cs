/*
 * Lets the agent use tools hosted by a remote service, exposing each one as a local tool.
 * InitializeAsync posts to /get_tools, stores the returned tool schemas in _tools, and may update
 * the skill's display name and description. RegisterTools then hands each schema to a ToolRouter
 * with a delegate that calls ExecuteCloudTool. That method posts to /tool_call and settles a
 * TaskCompletionSource from the HTTP callback: directly, after polling /query, or after
 * downloading an output file. InitializeAsync must finish before RegisterTools does anything, and
 * Shutdown clears both collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// Cloud Tool Skill — 服务端托管的AI工具集。
    /// 工具列表从云端动态获取，执行时统一路由到 /tool_call 或 /query。
    /// </summary>
    public class CloudToolSkill : ISkill
    {
        public string SkillId => "cloud_tools";
        public string DisplayName { get; private set; } = "云端工具";
        public string Description { get; private set; } = "服务端托管的AI工具集";
        public string Category => "cloud";
        public bool RequiresConnection => true;
        /// <summary>
        /// Becomes true only after a fetch stores at least one tool object, and goes back to false
        /// after Shutdown.
        /// </summary>
        public bool IsReady => _tools != null && _tools.Count > 0;

        /// <summary>
        /// Raw tool schemas from the server, each expected to hold a "function" object with "name"
        /// and "description"; null until a fetch succeeds.
        /// </summary>
        private List<JObject> _tools;
        /// <summary>
        /// Maps each registered tool name to its description, ignoring case; null until
        /// RegisterTools runs, so lookups fall back to the raw name.
        /// </summary>
        private Dictionary<string, string> _toolDisplayNames;

        /// <summary>本地端已接管的工具名（不注册云端同类版本）</summary>
        private static readonly HashSet<string> _skipCloudTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "upscale_image",
        };

        /// <summary>从云端获取工具列表</summary>
        public async Task<string> InitializeAsync(CancellationToken ct)
        {
            // Continuations run asynchronously, so completing the task from the HTTP callback does
            // not run the awaiting code inline on the callback's thread.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            HttpUtils http = new HttpUtils("https://toolservice.example/api/agentcloud");
            var args = new Dictionary<string, string>
            {
                { "client", "windows" }
            };

            // Every branch of this callback ends in TrySetResult with a human-readable string, so
            // the caller gets a status message rather than an exception.
            http.Post("/get_tools", args, (resp) =>
            {
                if (resp.isError)
                {
                    System.Diagnostics.Trace.WriteLine("[CloudToolSkill] get_tools failed: " + resp.ErrorInfo);
                    tcs.TrySetResult("获取云端工具失败: " + resp.ErrorInfo);
                    return;
                }

                // A status of 0 is a business-level failure whose reason is carried in "msg".
                int status = resp.GetInt("status");
                if (status == 0)
                {
                    string msg = resp.GetString("msg");
                    System.Diagnostics.Trace.WriteLine("[CloudToolSkill] get_tools business error: " + msg);
                    tcs.TrySetResult("获取云端工具失败: " + msg);
                    return;
                }

                JArray toolsArray = resp.GetArray("msg.tools");
                if (toolsArray == null || toolsArray.Count == 0)
                {
                    tcs.TrySetResult("无可用云端工具");
                    return;
                }

                // Entries that are not JSON objects are dropped, so the stored count can be
                // smaller than the array length.
                _tools = toolsArray
                    .Select(t => t as JObject)
                    .Where(t => t != null)
                    .ToList();

                // Skill info is optional; the defaults set in the property initializers stay when
                // these fields are missing or empty.
                string displayName = resp.GetString("msg.skill_info.display_name");
                if (!string.IsNullOrEmpty(displayName) && displayName != "")
                    DisplayName = displayName;

                string description = resp.GetString("msg.skill_info.description");
                if (!string.IsNullOrEmpty(description) && description != "")
                    Description = description;

                System.Diagnostics.Trace.WriteLine($"[CloudToolSkill] Ready, {_tools.Count} tools loaded");
                tcs.TrySetResult($"Ready ({_tools.Count} tools)");
            }, null);

            // Waits up to 15 seconds for the first request; the token only cancels the delay, not
            // the HTTP call.
            var timeoutTask = Task.Delay(15000, ct);
            var completed = await Task.WhenAny(tcs.Task, timeoutTask);
            if (completed == tcs.Task)
            {
                return await tcs.Task;
            }

            // Cancelling the first source makes a late reply's TrySetResult a no-op, although that
            // reply's callback can still assign _tools.
            tcs.TrySetCanceled();
            System.Diagnostics.Trace.WriteLine("[CloudToolSkill] InitializeAsync timed out, retrying...");
            // The retry repeats the same request with a 10 second wait. Unlike the first attempt,
            // it does not read skill_info, so DisplayName and Description keep their earlier
            // values.
            var tcs2 = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            HttpUtils http2 = new HttpUtils("https://toolservice.example/api/agentcloud");
            http2.Post("/get_tools", args, (resp) =>
            {
                if (resp.isError)
                {
                    tcs2.TrySetResult("获取云端工具失败: " + resp.ErrorInfo);
                    return;
                }
                int status = resp.GetInt("status");
                if (status == 0)
                {
                    tcs2.TrySetResult("获取云端工具失败: " + resp.GetString("msg"));
                    return;
                }
                JArray toolsArray = resp.GetArray("msg.tools");
                if (toolsArray == null || toolsArray.Count == 0)
                {
                    tcs2.TrySetResult("无可用云端工具");
                    return;
                }
                _tools = toolsArray
                    .Select(t => t as JObject)
                    .Where(t => t != null)
                    .ToList();
                System.Diagnostics.Trace.WriteLine($"[CloudToolSkill] Ready (retry), {_tools.Count} tools loaded");
                tcs2.TrySetResult($"Ready ({_tools.Count} tools)");
            }, null);

            var timeoutTask2 = Task.Delay(10000, ct);
            var completed2 = await Task.WhenAny(tcs2.Task, timeoutTask2);
            if (completed2 == tcs2.Task)
                return await tcs2.Task;

            // After both waits time out, _tools may still be null, so IsReady stays false and
            // RegisterTools does nothing.
            return "获取云端工具超时";
        }

        /// <summary>将云端工具注册为工具</summary>
        public void RegisterTools(ToolRouter router)
        {
            // Only works after InitializeAsync has filled _tools.
            if (_tools == null) return;

            // Rebuilt on every call, so names registered earlier but skipped now lose their
            // display entry.
            _toolDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tool in _tools)
            {
                string name = tool["function"]?["name"]?.ToString();
                if (string.IsNullOrEmpty(name)) continue;
                // A name the router already handles is left alone, so whatever was registered
                // first takes precedence over the cloud version.
                if (router.CanHandle(name)) continue;
                // Tools the server flags with "_local": true are not proxied.
                if (tool["_local"]?.Value<bool>() == true) continue;
                // 跳过本地端已接管的工具
                if (_skipCloudTools.Contains(name)) continue;

                // The description doubles as the display name; a tool without one shows its own
                // name.
                string description = tool["function"]?["description"]?.ToString() ?? name;
                _toolDisplayNames[name] = description;
                string capturedName = name;
                // Each delegate closes over its own tool name. The schema is deep-cloned, so any
                // change the router makes to it does not touch the stored copy in _tools.
                router.RegisterWithSchema(capturedName,
                    async (argsJson) => await ExecuteCloudTool(capturedName, argsJson),
                    tool.DeepClone() as JObject);
            }
        }

        /// <summary>
        /// Sends one tool call and always resolves to a string: a result text, a saved file path,
        /// or a message starting with "错误: ".
        /// </summary>
        private async Task<string> ExecuteCloudTool(string toolName, string argsJson)
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            HttpUtils http = new HttpUtils("https://toolservice.example/api/agentcloud");

            // When the arguments name an existing local image file, the file is attached as a
            // multipart upload. The JSON arguments are still sent unchanged.
            string imagePath = ToolHelpers.ParseArgs(argsJson)?["image_path"]?.ToString();
            bool hasImageFile = !string.IsNullOrEmpty(imagePath) && File.Exists(imagePath);

            var form = new Dictionary<string, object>
            {
                ["tool_name"] = toolName,
                ["arguments"] = argsJson,
            };
            if (hasImageFile)
                form["_FILE_"] = new Dictionary<string, object> { ["file"] = imagePath };

            http.PostForm("/tool_call", form, (resp) =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "云端工具调用失败"));
                    return;
                }

                int status = resp.GetInt("status");
                if (status == 0)
                {
                    string msg = resp.GetString("msg");
                    tcs.TrySetResult("错误: " + (!string.IsNullOrEmpty(msg) ? msg : "云端工具调用失败"));
                    return;
                }

                // "msg.status" selects how the reply is handled: succeeded, processing or starting
                // (poll), failed, or anything else.
                string resultStatus = resp.GetString("msg.status");

                if (resultStatus == "succeeded")
                {
                    // 同步立即返回 — 下载输出文件
                    HandleSucceededResult(resp, http, tcs);
                }
                else if (resultStatus == "processing" || resultStatus == "starting")
                {
                    // 异步任务 — 轮询
                    string taskId = resp.GetString("msg.task_id");
                    if (string.IsNullOrEmpty(taskId) || taskId == "")
                    {
                        tcs.TrySetResult("错误: 异步任务未返回 task_id");
                        return;
                    }

                    // Polling runs on the thread pool so this HTTP callback can return. Any
                    // exception is turned into an error string so the source is always settled.
                    Task.Run(async () =>
                    {
                        try
                        {
                            var pollResp = await ToolHelpers.PollStatusAsync((pollCb) =>
                            {
                                var pollArgs = new Dictionary<string, string> { { "task_id", taskId } };
                                // Each poll posts the task id to /query with the same HttpUtils
                                // instance.
                                http.Post("/query", pollArgs, pollCb, null);
                            }, 3000, 60);

                            if (pollResp == null || pollResp.isError)
                            {
                                tcs.TrySetResult("错误: " + (pollResp?.ErrorInfo ?? "轮询失败"));
                                return;
                            }
                            HandlePollResult(pollResp, http, tcs);
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetResult("错误: 轮询异常 - " + ex.Message);
                        }
                    });
                }
                else if (resultStatus == "failed")
                {
                    string failMsg = resp.GetString("msg.result");
                    tcs.TrySetResult("错误: " + (!string.IsNullOrEmpty(failMsg) && failMsg != "" ? failMsg : "云端工具执行失败"));
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("[CloudToolSkill] Unexpected status: " + resultStatus);
                    // For an unrecognised status, a non-empty result text is still passed back as
                    // if it were a success.
                    string resultText = resp.GetString("msg.result");
                    if (!string.IsNullOrEmpty(resultText) && resultText != "")
                        tcs.TrySetResult(resultText);
                    else
                        tcs.TrySetResult("云端工具返回未知状态: " + (resultStatus ?? "null"));
                }
            }, null);

            // All branches complete tcs through TrySetResult, so whichever completion arrives
            // first is the one returned here.
            var result = await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
            return result;
        }

        /// <summary>
        /// Handles an immediate success: an output URL takes priority over any result text.
        /// </summary>
        private void HandleSucceededResult(ResponseData resp, HttpUtils http, TaskCompletionSource<string> tcs)
        {
            // 优先获取 output_url 并下载到本地
            string outputUrl = resp.GetString("msg.output_url");
            if (!string.IsNullOrEmpty(outputUrl) && outputUrl != "")
            {
                string ext = GuessExtension(outputUrl);
                string savePath = ToolHelpers.GetCachePath(ext);
                // The download only counts as a success if the file really exists at savePath
                // afterwards; otherwise a fixed error string is returned.
                http.DownloadFile(outputUrl, savePath, (dlResp) =>
                {
                    if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                        tcs.TrySetResult("云端工具执行完成。结果已保存到: " + savePath);
                    else
                        tcs.TrySetResult("错误: 下载结果文件失败");
                });
                return;
            }

            // fallback 返回 result 文本
            string resultText = resp.GetString("msg.result");
            if (!string.IsNullOrEmpty(resultText) && resultText != "")
                tcs.TrySetResult(resultText);
            else
                tcs.TrySetResult("云端工具执行完成");
        }

        /// <summary>
        /// Like HandleSucceededResult, but it takes the URL from ToolHelpers.ExtractOutputUrl and
        /// looks for text in more places.
        /// </summary>
        private void HandlePollResult(ResponseData resp, HttpUtils http, TaskCompletionSource<string> tcs)
        {
            // 轮询完成后获取 output_url 并下载
            string outputUrl = ToolHelpers.ExtractOutputUrl(resp);
            if (!string.IsNullOrEmpty(outputUrl))
            {
                string ext = GuessExtension(outputUrl);
                string savePath = ToolHelpers.GetCachePath(ext);
                http.DownloadFile(outputUrl, savePath, (dlResp) =>
                {
                    if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                        tcs.TrySetResult("云端工具执行完成。结果已保存到: " + savePath);
                    else
                        tcs.TrySetResult("错误: 下载结果文件失败");
                });
                return;
            }

            // Polled replies may put the text at "msg.result" or at the top-level "result"; the
            // first non-empty one wins.
            string resultText = resp.GetString("msg.result");
            if (string.IsNullOrEmpty(resultText) || resultText == "")
                resultText = resp.GetString("result");
            tcs.TrySetResult(!string.IsNullOrEmpty(resultText) && resultText != ""
                ? resultText
                : "云端工具执行完成");
        }

        /// <summary>
        /// Lists every stored tool with a name, including those RegisterTools skipped. Display
        /// names fall back to the plain name until RegisterTools has run.
        /// </summary>
        public List<SkillToolInfo> GetToolDescriptions()
        {
            var list = new List<SkillToolInfo>();
            if (_tools == null) return list;

            foreach (var tool in _tools)
            {
                string name = tool["function"]?["name"]?.ToString();
                if (string.IsNullOrEmpty(name)) continue;

                string description = tool["function"]?["description"]?.ToString() ?? "";
                list.Add(new SkillToolInfo
                {
                    Name = name,
                    Description = description,
                    DisplayName = _toolDisplayNames != null && _toolDisplayNames.ContainsKey(name)
                        ? _toolDisplayNames[name] : name,
                });
            }
            return list;
        }

        public string GetToolDisplayName(string toolName)
        {
            // Unknown names, or any name before registration, come back unchanged.
            if (_toolDisplayNames != null && _toolDisplayNames.TryGetValue(toolName, out var dname))
                return dname;
            return toolName;
        }

        public void Shutdown()
        {
            // Clearing both fields makes IsReady false and makes later descriptions empty until
            // InitializeAsync runs again.
            _tools = null;
            _toolDisplayNames = null;
        }

        /// <summary>
        /// Checks for substrings anywhere in the URL, in a fixed order, so the first match wins.
        /// For example, "a.mp4?thumb=b.jpg" gives ".mp4", "x.JPEG" gives ".jpg", and an empty or
        /// unmatched URL gives ".png".
        /// </summary>
        private static string GuessExtension(string url)
        {
            if (string.IsNullOrEmpty(url)) return ".png";
            string lower = url.ToLowerInvariant();
            if (lower.Contains(".glb")) return ".glb";
            if (lower.Contains(".mp4")) return ".mp4";
            if (lower.Contains(".webm")) return ".webm";
            if (lower.Contains(".jpg") || lower.Contains(".jpeg")) return ".jpg";
            if (lower.Contains(".webp")) return ".webp";
            return ".png";
        }
    }
}
