/*
 * Exposes four agent tools: plain text-to-image, image description, soft-furnishing analysis and
 * floor-plan generation. Each is a static handler that takes a JSON argument string and returns a
 * string, reporting failures as text starting with "错误". The handlers turn callback-style client
 * calls into awaitable results through a TaskCompletionSource. They chain submit, task-id lookup,
 * result query or polling, and download into a cached PNG, and bound the wait with
 * ToolHelpers.AwaitWithTimeout. The same four tool names key the handler map, registration,
 * descriptions and display names, so all four places must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// 高级图像工具技能
    /// 工具: pro_text_to_image / image_analysis / soft_decoration / floor_plan
    /// </summary>
    public class AdvancedImageSkill : BuiltinSkill
    {
        public override string SkillId => "advanced_image";
        public override string DisplayName => "高级图像";
        public override string Description => "专业文生图、图片分析、软装分析图、平面图布局生成";

        // ==================== 工具处理器映射 ====================

        public static Dictionary<string, Func<string, Task<string>>> GetHandlers()
        {
            // A new dictionary is built on every call, so a caller may modify it without affecting
            // later calls; any tool added here also needs entries in RegisterTools,
            // GetToolDescriptions and ToolDisplayNames.
            return new Dictionary<string, Func<string, Task<string>>>
            {
                ["pro_text_to_image"]  = HandleProTextToImage,
                ["image_analysis"]     = HandleImageAnalysis,
                ["soft_decoration"]    = HandleSoftDecoration,
                ["floor_plan"]         = HandleFloorPlan,
            };
        }

        // ==================== BuiltinSkill 接口实现 ====================

        public override void RegisterTools(ToolRouter router)
        {
            // Each helper below passes one tool name plus the matching static handler to
            // RegisterWithServerSchema.
            RegisterProTextToImage(router);
            RegisterImageAnalysis(router);
            RegisterSoftDecoration(router);
            RegisterFloorPlan(router);
        }

        /// <summary>
        /// The DisplayName values here repeat those in ToolDisplayNames and should be changed
        /// together with them.
        /// </summary>
        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new SkillToolInfo { Name = "pro_text_to_image",  Description = "Banana Pro纯文生图（无输入图片时使用，指定banana模型生成）", DisplayName = "专业文生图" },
                new SkillToolInfo { Name = "image_analysis",     Description = "AI深度分析图片内容并返回详细描述", DisplayName = "图片分析" },
                new SkillToolInfo { Name = "soft_decoration",    Description = "软装分析图（分析室内软装并标注）", DisplayName = "软装分析" },
                new SkillToolInfo { Name = "floor_plan",         Description = "根据描述生成室内平面图布局（户型图）", DisplayName = "平面图布局" },
            };
        }

        public override string GetToolDisplayName(string toolName)
        {
            // Unknown tool names fall back to the raw name, so "foo" displays as "foo" instead of
            // failing.
            if (ToolDisplayNames.TryGetValue(toolName, out string name)) return name;
            return toolName;
        }

        // ==================== 工具显示名称映射 ====================

        private static readonly Dictionary<string, string> ToolDisplayNames = new Dictionary<string, string>
        {
            { "pro_text_to_image",  "专业文生图" },
            { "image_analysis",     "图片分析" },
            { "soft_decoration",    "软装分析" },
            { "floor_plan",         "平面图布局" },
        };

        // ==================== 工具注册 ====================

        private void RegisterProTextToImage(ToolRouter router) =>
            RegisterWithServerSchema(router, "pro_text_to_image", HandleProTextToImage);

        private void RegisterImageAnalysis(ToolRouter router) =>
            RegisterWithServerSchema(router, "image_analysis", HandleImageAnalysis);

        private void RegisterSoftDecoration(ToolRouter router) =>
            RegisterWithServerSchema(router, "soft_decoration", HandleSoftDecoration);

        private void RegisterFloorPlan(ToolRouter router) =>
            RegisterWithServerSchema(router, "floor_plan", HandleFloorPlan);

        // ==================== Tool 处理器 ====================

        /// <summary>Banana Pro 纯文生图（无参考图）</summary>
        private static async Task<string> HandleProTextToImage(string argsJson)
        {
            // The outer try only covers synchronous work such as argument parsing and client
            // construction; exceptions raised inside the later callbacks run outside it.
            try
            {
                var args = ToolHelpers.ParseArgs(argsJson);
                string prompt = args?["prompt"]?.ToString();
                // Resolution defaults to "1K" when absent; a missing aspect ratio becomes "" and
                // is then left out of the request instead of being sent empty.
                string resolution = args?["resolution"]?.ToString() ?? "1K";
                string aspectRatioRaw = args?["aspect_ratio"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(prompt))
                    return "错误: 未提供图片描述 (prompt)";

                // RunContinuationsAsynchronously keeps the awaiting code from running inline on
                // whichever thread invokes the client callback. Every branch resolves the source
                // with TrySetResult, so only the first outcome counts and later calls are ignored.
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                NanoBananaProAPI api = new NanoBananaProAPI();
                // Each call creates its own client, so resetting the query count here touches only
                // this request.
                api.resetQueryCount();
                Dictionary<string, object> fields = new Dictionary<string, object>()
                {
                    { "prompt", prompt },
                    { "resolution", resolution }
                };
                if (!string.IsNullOrEmpty(aspectRatioRaw))
                    fields["aspect_ratio"] = aspectRatioRaw;

                // Control flows submit, then task id, then query, then download; each stage ends
                // the chain with an error string on failure instead of continuing.
                api.predictions(fields, resp =>
                {
                    if (resp.isError)
                    {
                        // ErrorInfo may be null, so a fixed message stands in for it.
                        tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交专业文生图任务失败"));
                        return;
                    }

                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        tcs.TrySetResult("错误: 未获取到任务ID");
                        return;
                    }

                    api.query(taskId, queryResp =>
                    {
                        if (queryResp.isError)
                        {
                            tcs.TrySetResult("错误: " + (queryResp.ErrorInfo ?? "专业文生图任务失败"));
                            return;
                        }

                        string outputUrl = ToolHelpers.ExtractOutputUrl(queryResp);
                        if (string.IsNullOrEmpty(outputUrl))
                        {
                            tcs.TrySetResult("错误: 任务完成但未返回输出图片地址");
                            return;
                        }

                        // The result goes to a fresh cache path with a .png extension. Success is
                        // reported only when the download callback has no error and the file
                        // actually exists on disk.
                        string savePath = ToolHelpers.GetCachePath(".png");
                        api.downloadImg(outputUrl, savePath, dlResp =>
                        {
                            if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                tcs.TrySetResult("专业文生图完成。结果图片已保存到: " + savePath);
                            else
                                tcs.TrySetResult("错误: 下载结果图片失败");
                        });
                    });
                });

                // The caller waits on the completion source through AwaitWithTimeout with a limit
                // of 180000, regardless of how far the callback chain has progressed.
                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
            }
            catch (Exception ex)
            {
                return "错误: 专业文生图失败: " + ex.Message;
            }
        }

        /// <summary>图片分析（ReplicateLlava13BAPI 提交后轮询结果）</summary>
        private static async Task<string> HandleImageAnalysis(string argsJson)
        {
            // Only image_path is read, and the file is checked on disk before any request is made.
            string imagePath = ToolHelpers.ParseStringArg(argsJson, "image_path");

            if (string.IsNullOrEmpty(imagePath))
                return "错误: 未提供图片路径 (image_path)";

            if (!File.Exists(imagePath))
                return "错误: 文件不存在: " + imagePath;

            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            ReplicateLlava13BAPI api = new ReplicateLlava13BAPI();
            api.predictions(imagePath, resp =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交图片分析任务失败"));
                    return;
                }

                string taskId = ToolHelpers.ParseTaskId(resp);
                // When the submit response carries no task id, the response may already hold the
                // answer, so getOutput is tried before reporting a missing id.
                if (string.IsNullOrEmpty(taskId))
                {
                    string direct = api.getOutput(resp);
                    if (!string.IsNullOrEmpty(direct))
                        tcs.TrySetResult("图片分析结果: " + direct);
                    else
                        tcs.TrySetResult("错误: 未获取到任务ID");
                    return;
                }

                // Polling runs on a pool thread through Task.Run, so the submit callback returns
                // at once. Nothing awaits this task, so the inner catch must route any failure
                // into the completion source.
                Task.Run(async () =>
                {
                    try
                    {
                        // queryAction is handed to PollStatusAsync; each invocation posts the task
                        // id under "id" to the /query path and passes the response to the callback
                        // it receives.
                        Action<HttpUtils.ResponseEvent> queryAction = cb =>
                        {
                            Dictionary<string, string> queryFields = new Dictionary<string, string>() { { "id", taskId } };
                            new HttpUtils("https://image-service.example/api/winimage2prompt").Post("/query", queryFields, cb);
                        };

                        var statusResp = await ToolHelpers.PollStatusAsync(queryAction);

                        if (statusResp.isError)
                        {
                            tcs.TrySetResult("错误: " + (statusResp.ErrorInfo ?? "图片分析任务失败"));
                            return;
                        }

                        string analysisText = "";
                        // The output is first read as an array whose items are concatenated, so
                        // ["A red ", "sofa"] gives "A red sofa".
                        var msgOutputArray = statusResp.GetArray("msg.output");
                        if (msgOutputArray != null && msgOutputArray.Count > 0)
                        {
                            for (int i = 0; i < msgOutputArray.Count; i++)
                                analysisText += msgOutputArray[i].ToString();
                        }

                        if (string.IsNullOrEmpty(analysisText))
                        {
                            // Falls back to reading msg.output as a single string when the array
                            // form yielded nothing.
                            var msgOutputStr = statusResp.GetString("msg.output");
                            if (!string.IsNullOrEmpty(msgOutputStr) && msgOutputStr != "")
                            {
                                // A string that looks like a JSON object is parsed for its
                                // "output" field, and a missing field gives "".
                                if (msgOutputStr.TrimStart().StartsWith("{"))
                                {
                                    try
                                    {
                                        var msgOutputObj = JObject.Parse(msgOutputStr);
                                        analysisText = msgOutputObj["output"]?.ToString() ?? "";
                                    }
                                    catch
                                    {
                                        // If JSON parsing fails, the value after the key is cut
                                        // out by hand, using 9 as the length of "output" with its
                                        // quotes and colon. {"output":"a cat"} leaves "a cat"},
                                        // then the leading quote and the trailing "} are stripped,
                                        // giving a cat.
                                        int outputIdx = msgOutputStr.IndexOf("\"output\":");
                                        if (outputIdx >= 0)
                                        {
                                            string outputPart = msgOutputStr.Substring(outputIdx + 9).TrimStart();
                                            if (outputPart.StartsWith("\"")) outputPart = outputPart.Substring(1);
                                            if (outputPart.EndsWith("\"}")) outputPart = outputPart.Substring(0, outputPart.Length - 2);
                                            else if (outputPart.EndsWith("}")) outputPart = outputPart.Substring(0, outputPart.Length - 1);
                                            analysisText = outputPart.Trim();
                                        }
                                        else
                                        {
                                            // With no "output" key present, the whole string is
                                            // used as the description.
                                            analysisText = msgOutputStr;
                                        }
                                    }
                                }
                                else
                                {
                                    analysisText = msgOutputStr;
                                }
                            }
                        }

                        // Text that is still empty after all fallbacks is treated as a failure.
                        if (!string.IsNullOrEmpty(analysisText))
                            tcs.TrySetResult("图片描述: " + analysisText);
                        else
                            tcs.TrySetResult("错误: 未能获取到图片分析结果");
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetResult("错误: 图片分析失败: " + ex.Message);
                    }
                });
            });

            return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
        }

        /// <summary>软装分析图（SolveLiaEditAPI 提交后轮询结果）</summary>
        private static async Task<string> HandleSoftDecoration(string argsJson)
        {
            try
            {
                var args = ToolHelpers.ParseArgs(argsJson);
                string imagePath = args?["image_path"]?.ToString();
                // analysis_mode defaults to "with_text" and is passed to SoftDecorationDiagram
                // without checking.
                string analysisMode = args?["analysis_mode"]?.ToString() ?? "with_text";

                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                SolveLiaEditAPI api = new SolveLiaEditAPI();
                api.SoftDecorationDiagram(imagePath, analysisMode, resp =>
                {
                    if (resp.isError)
                    {
                        tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交软装分析任务失败"));
                        return;
                    }
                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        tcs.TrySetResult("错误: 未获取到任务ID");
                        return;
                    }

                    Task.Run(async () =>
                    {
                        try
                        {
                            // Unlike image analysis, polling here goes through the same client's
                            // Query method with the task id.
                            Action<HttpUtils.ResponseEvent> queryAction = cb =>
                            {
                                api.Query(taskId, cb);
                            };

                            var statusResp = await ToolHelpers.PollStatusAsync(queryAction);

                            if (statusResp.isError)
                            {
                                tcs.TrySetResult("错误: " + (statusResp.ErrorInfo ?? "软装分析失败"));
                                return;
                            }

                            // A result URL means an image was produced; without one, the status
                            // response is treated as a text result.
                            string outputUrl = ToolHelpers.ExtractOutputUrl(statusResp);
                            if (!string.IsNullOrEmpty(outputUrl))
                            {
                                string savePath = ToolHelpers.GetCachePath(".png");
                                // A second completion source turns the download callback into an
                                // awaitable, so the pool thread waits for the file before
                                // resolving the outer result. The downloader is built with an
                                // empty base string and given the full output URL.
                                var dlTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                                HttpUtils dlHttp = new HttpUtils("");
                                dlHttp.DownloadFile(outputUrl, savePath, dlResp =>
                                {
                                    if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                        dlTcs.TrySetResult("软装分析完成。分析图已保存到: " + savePath);
                                    else
                                        dlTcs.TrySetResult("错误: 下载软装分析图失败");
                                });
                                tcs.TrySetResult(await dlTcs.Task);
                            }
                            else
                            {
                                // Text fallback order is msg.result, then msg.output, then the raw
                                // response. Even an empty final value is reported as a result, not
                                // an error.
                                string resultText = statusResp.GetString("msg.result");
                                if (string.IsNullOrEmpty(resultText) || resultText == "")
                                    resultText = statusResp.GetString("msg.output");
                                if (string.IsNullOrEmpty(resultText) || resultText == "")
                                    resultText = statusResp.RawData?.ToString() ?? "";
                                tcs.TrySetResult("软装分析结果: " + resultText);
                            }
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetResult("错误: 软装分析失败: " + ex.Message);
                        }
                    });
                });

                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
            }
            catch (Exception ex)
            {
                return "错误: 软装分析失败: " + ex.Message;
            }
        }

        /// <summary>平面图布局生成（Banana Pro 编辑模式，count>1 时按积分限制并发数）</summary>
        private static async Task<string> HandleFloorPlan(string argsJson)
        {
            try
            {
                var args = ToolHelpers.ParseArgs(argsJson);
                string imagePath = args?["image_path"]?.ToString();
                string prompt = args?["prompt"]?.ToString();
                // aspect_ratio defaults to "auto" and, unlike in the text-to-image path, is always
                // sent.
                string aspectRatio = args?["aspect_ratio"]?.ToString() ?? "auto";
                // keep_layout defaults to true; a present value that cannot convert to bool
                // throws, and the outer catch reports that as a generation failure.
                bool keepLayout = args?["keep_layout"]?.Value<bool>() ?? true;

                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;
                if (string.IsNullOrEmpty(prompt))
                    return "错误: 未提供布局描述 (prompt)";

                string layoutNote = keepLayout
                    ? "keep the original room structure and layout unchanged, "
                    : "";
                // Example: prompt "three bedrooms" with keep_layout true gives "architectural
                // floor plan, top-down view, clean line drawing, room labels, keep the original
                // room structure and layout unchanged, three bedrooms".
                string fullPrompt = "architectural floor plan, top-down view, clean line drawing, "
                                  + "room labels, " + layoutNote + prompt;

                int count = 1;
                var countToken = args?["count"];
                // Only a JSON integer counts, so a string "3" or a float leaves count at 1. Values
                // are clamped to 1–8, so 0 becomes 1 and 12 becomes 8.
                if (countToken != null && countToken.Type == JTokenType.Integer)
                    count = Math.Max(1, Math.Min(countToken.Value<int>(), 8));

                // 按积分限制并发数
                if (count > 1)
                {
                    // The cap uses the lowest per-run cost, and a negative score or a zero cost
                    // skips it. Example: score 10 and cost 3 allow 10/3 = 3 runs, so a request for
                    // 5 drops to 3; score 2 with cost 3 still allows 1 run through Math.Max.
                    int costPer = ParseCostMin(APICost.NanoBananaProAPI);
                    int userScore = AgentContext.UserScore;
                    if (userScore >= 0 && costPer > 0)
                    {
                        int maxAffordable = Math.Max(1, userScore / costPer);
                        if (maxAffordable < count)
                        {
                            count = maxAffordable;
                            System.Diagnostics.Trace.WriteLine($"[floor_plan] 积分不足，count 降为 {count} (余额={userScore}, 单次={costPer})");
                        }
                    }
                }

                // A single run returns the generator's string unchanged, without the numbered
                // list.
                if (count == 1)
                    return await GenerateSingleFloorPlan(imagePath, fullPrompt, aspectRatio);

                var tasks = new List<Task<string>>();
                for (int i = 0; i < count; i++)
                {
                    // Launches are spaced 2000 ms apart while earlier runs continue, so with count
                    // 3 the third run starts about 4 s after the first.
                    if (i > 0) await Task.Delay(2000);
                    // GenerateSingleFloorPlan is not async, so an exception it throws before
                    // returning surfaces here, and the outer catch then returns one error for the
                    // whole batch.
                    tasks.Add(GenerateSingleFloorPlan(imagePath, fullPrompt, aspectRatio));
                }
                var results = await Task.WhenAll(tasks);
                var validResults = new List<string>();
                foreach (var r in results)
                {
                    // Failures are recognised only by the "错误" prefix that every error string in
                    // this file uses. Failed runs are dropped, so the numbering below counts
                    // successes only.
                    if (r != null && !r.StartsWith("错误")) validResults.Add(r);
                }
                if (validResults.Count == 0) return "错误: 所有平面图方案生成均失败";
                var sb = new StringBuilder();
                // Example: if two of three runs succeed, the text starts with a count of 2 and
                // lists items 1 and 2.
                sb.AppendLine($"已生成 {validResults.Count} 个平面图方案：");
                for (int i = 0; i < validResults.Count; i++)
                    sb.AppendLine($"{i + 1}. {validResults[i]}");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                return "错误: 平面图生成失败: " + ex.Message;
            }
        }

        /// <summary>从费用字符串解析积分最小值（"2"→2，"2-4"→2）</summary>
        private static int ParseCostMin(string costStr)
        {
            // Empty and "0" both mean no cost. For "2-4" the part before the dash gives 2, while
            // an unparsable first part leaves TryParse's out value at 0, which also disables the
            // cap.
            if (string.IsNullOrEmpty(costStr) || costStr == "0") return 0;
            int.TryParse(costStr.Split('-')[0].Trim(), out int val);
            return val;
        }

        /// <summary>
        /// Builds one image-edit request around the input image and resolves with a single status
        /// string, following the same submit, query and download chain as text-to-image.
        /// </summary>
        private static Task<string> GenerateSingleFloorPlan(string imagePath, string fullPrompt, string aspectRatio)
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            NanoBananaProAPI api = new NanoBananaProAPI();
            api.resetQueryCount();
            // The input image path sits under the "_FILE_" key, apart from the text fields, and
            // resolution is fixed at "1K" whatever the tool arguments say.
            Dictionary<string, object> fields = new Dictionary<string, object>()
            {
                { "_FILE_", new Dictionary<string, object>()
                    {
                        { "input_image[0]", imagePath }
                    }
                },
                { "prompt", fullPrompt },
                { "resolution", "1K" },
                { "aspect_ratio", aspectRatio },
                { "safety_filter_level", "block_only_high" }
            };

            api.predictions(fields, resp =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交平面图生成任务失败"));
                    return;
                }

                string taskId = ToolHelpers.ParseTaskId(resp);
                if (string.IsNullOrEmpty(taskId))
                {
                    tcs.TrySetResult("错误: 未获取到任务ID");
                    return;
                }

                api.query(taskId, queryResp =>
                {
                    if (queryResp.isError)
                    {
                        tcs.TrySetResult("错误: " + (queryResp.ErrorInfo ?? "平面图生成任务失败"));
                        return;
                    }

                    string outputUrl = ToolHelpers.ExtractOutputUrl(queryResp);
                    if (string.IsNullOrEmpty(outputUrl))
                    {
                        tcs.TrySetResult("错误: 任务完成但未返回输出图片地址");
                        return;
                    }

                    string savePath = ToolHelpers.GetCachePath(".png");
                    // The result is reported as a success only when the download callback has no
                    // error and the file exists at the cache path.
                    api.downloadImg(outputUrl, savePath, dlResp =>
                    {
                        if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                            tcs.TrySetResult("平面图布局生成完成。结果图片已保存到: " + savePath);
                        else
                            tcs.TrySetResult("错误: 下载平面图结果失败");
                    });
                });
            });

            // Each run gets its own timeout, so in a batch the runs time out independently of each
            // other.
            return ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
        }
    }
}
