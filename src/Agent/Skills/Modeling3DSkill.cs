/*
 * Exposes three image-based generation tools to the agent: two turn an image into a GLB model
 * through FalTrellisAPI, and one turns an image into an MP4 through ReplicateImg2VideoAPI. Each
 * handler checks the image path, submits a job whose callback yields a task ID, then follows that
 * task until a file is downloaded to the cache path. Callback results are funneled into a
 * TaskCompletionSource, which the handler awaits with a 180000 ms limit. The agent therefore gets
 * one string: either a success message with the saved path or a text starting with "错误:". The two
 * GLB tools share the same submit, poll and download sequence and differ only in their message
 * texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AIDesktopTools.DataItems;
using AIDesktopTools.Server;

namespace AIDesktopTools.Agent.Skills
{
    public class Modeling3DSkill : BuiltinSkill
    {
        /// <summary>
        /// Case-insensitive set of the tool names this skill owns. GetToolDisplayName uses it to
        /// decide which names get a shared display name, so "Image_To_3D" matches too.
        /// </summary>
        private static readonly HashSet<string> ToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "image_to_3d","fast_3d","image_to_video"
        };

        public override string SkillId { get { return "modeling_3d"; } }
        public override string DisplayName { get { return "3D建模"; } }
        public override string Description { get { return "图片转3D模型、快速3D建模、图片转视频"; } }

        public override void RegisterTools(ToolRouter router)
        {
            RegisterImageTo3D(router);
            RegisterFast3D(router);
            RegisterImageToVideo(router);
        }

        /// <summary>
        /// The names here match ToolNames and the registered handler names, so adding a tool means
        /// updating all three places.
        /// </summary>
        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new SkillToolInfo { Name = "image_to_3d", Description = "图片转3D模型(GLB)，高质量", DisplayName = "图转3D" },
                new SkillToolInfo { Name = "fast_3d", Description = "图片快速转3D模型(GLB)", DisplayName = "快速3D" },
                new SkillToolInfo { Name = "image_to_video", Description = "图片生成视频动画", DisplayName = "图转视频" }
            };
        }

        public override string GetToolDisplayName(string toolName)
        {
            // Names outside ToolNames are returned unchanged, so "read_pdf" comes back as
            // "read_pdf". Names inside the set are resolved through AgentToolDisplayNames, with
            // case-insensitive matching.
            return ToolNames.Contains(toolName) ? AgentToolDisplayNames.Get(toolName) : toolName;
        }

        private void RegisterImageTo3D(ToolRouter router)
        {
            // The handler receives the raw argument JSON and resolves to a single result string.
            // It returns early with an error text, before any remote call, if the path is missing
            // or the file does not exist.
            RegisterWithServerSchema(router, "image_to_3d", async (argsJson) =>
            {
                string imagePath = ToolHelpers.ParseStringArg(argsJson, "image_path");
                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;

                // Collects the one final result from whichever callback finishes the job.
                // TrySetResult ignores every call after the first, and
                // RunContinuationsAsynchronously keeps the awaiting handler from resuming inline
                // on the API's callback thread.
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                var api = new FalTrellisAPI();
                // Submission is callback-based, so the handler does not wait here and falls
                // straight through to the timed await at the end.
                api.run(imagePath, (resp) =>
                {
                    if (resp.isError)
                    {
                        tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交图转3D任务失败"));
                        return;
                    }

                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        tcs.TrySetResult("错误: 未获取到任务ID");
                        return;
                    }

                    // Polling runs on a thread-pool task, discarded with _, so the submit callback
                    // returns at once. All its outcomes, including exceptions, reach the handler
                    // only through tcs.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Runs up to 60 rounds, each starting with a 3 s pause. 60 × 3000 ms
                            // already adds up to 180 s, the same span as the outer wait, before
                            // any query time is counted.
                            for (int i = 0; i < 60; i++)
                            {
                                await Task.Delay(3000);

                                var queryTcs = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
                                api.query(taskId, (qResp) =>
                                {
                                    queryTcs.TrySetResult(qResp);
                                });

                                // Each query gets 30 s. If its callback has not fired by then, the
                                // round is skipped and the next one starts; a late callback only
                                // sets the abandoned queryTcs.
                                var queryResult = await Task.WhenAny(queryTcs.Task, Task.Delay(30000));
                                if (queryResult != queryTcs.Task) continue;

                                var queryResp = await queryTcs.Task;
                                // A null response is treated like a pending one, and polling goes
                                // on.
                                if (queryResp == null) continue;

                                string status = queryResp.GetString("status");
                                // Both success spellings are accepted. Any other status, including
                                // a pending one or none at all, falls through to the next round.
                                if (status == "succeeded" || status == "completed")
                                {
                                    string glbUrl = queryResp.GetString("glb_url");
                                    // Only URLs starting with "http", which includes "https", are
                                    // downloaded. A completed task without such a URL ends with an
                                    // error instead of further polling.
                                    if (!string.IsNullOrEmpty(glbUrl) && glbUrl.StartsWith("http"))
                                    {
                                        string savePath = ToolHelpers.GetCachePath(".glb");
                                        // The download result is reported from its callback. The
                                        // loop returns right after starting the download, and tcs
                                        // stays open until the file is written or the download
                                        // fails.
                                        api.downloadModel(glbUrl, savePath, (dlResp) =>
                                        {
                                            // Success requires a non-error response and the file
                                            // actually present at savePath.
                                            if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                                tcs.TrySetResult("图转3D完成。3D模型已保存到: " + savePath);
                                            else
                                                tcs.TrySetResult("错误: 下载3D模型失败");
                                        });
                                    }
                                    else
                                    {
                                        tcs.TrySetResult("错误: 任务完成但未返回模型地址");
                                    }
                                    return;
                                }
                                if (status == "failed" || status == "canceled")
                                {
                                    // The error text falls back from ErrorInfo, to the response's
                                    // "error" field, to a fixed message. With neither set, the
                                    // result is "错误: 任务失败".
                                    string err = queryResp.ErrorInfo ?? queryResp.GetString("error") ?? "任务失败";
                                    tcs.TrySetResult("错误: " + err);
                                    return;
                                }
                            }
                            // Reached only after all 60 rounds pass without a final status.
                            tcs.TrySetResult("错误: 图转3D任务超时");
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetResult("错误: 图转3D失败: " + ex.Message);
                        }
                    });
                });

                // Waits for whichever result tcs receives first, bounded by 180000 ms through
                // ToolHelpers.AwaitWithTimeout.
                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
            });
        }

        /// <summary>
        /// Uses the same FalTrellisAPI submit, poll and download sequence as RegisterImageTo3D.
        /// Only the tool name and message texts differ, so a change to one flow usually applies to
        /// both.
        /// </summary>
        private void RegisterFast3D(ToolRouter router)
        {
            RegisterWithServerSchema(router, "fast_3d", async (argsJson) =>
            {
                string imagePath = ToolHelpers.ParseStringArg(argsJson, "image_path");
                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                var api = new FalTrellisAPI();
                api.run(imagePath, (resp) =>
                {
                    if (resp.isError)
                    {
                        tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交Trellis 3D任务失败"));
                        return;
                    }

                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        tcs.TrySetResult("错误: 未获取到任务ID");
                        return;
                    }

                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // Same bounds as the image_to_3d loop: 60 rounds with 3 s pauses and
                            // 30 s per query.
                            for (int i = 0; i < 60; i++)
                            {
                                await Task.Delay(3000);

                                var queryTcs = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
                                api.query(taskId, (qResp) =>
                                {
                                    queryTcs.TrySetResult(qResp);
                                });

                                var queryResult = await Task.WhenAny(queryTcs.Task, Task.Delay(30000));
                                if (queryResult != queryTcs.Task) continue;

                                var queryResp = await queryTcs.Task;
                                if (queryResp == null) continue;

                                string status = queryResp.GetString("status");
                                if (status == "succeeded" || status == "completed")
                                {
                                    string glbUrl = queryResp.GetString("glb_url");
                                    if (!string.IsNullOrEmpty(glbUrl) && glbUrl.StartsWith("http"))
                                    {
                                        string savePath = ToolHelpers.GetCachePath(".glb");
                                        api.downloadModel(glbUrl, savePath, (dlResp) =>
                                        {
                                            if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                                tcs.TrySetResult("3D建模完成。3D模型已保存到: " + savePath);
                                            else
                                                tcs.TrySetResult("错误: 下载3D模型失败");
                                        });
                                    }
                                    else
                                    {
                                        tcs.TrySetResult("错误: 任务完成但未返回模型地址");
                                    }
                                    return;
                                }
                                if (status == "failed" || status == "canceled")
                                {
                                    string err = queryResp.ErrorInfo ?? queryResp.GetString("error") ?? "任务失败";
                                    tcs.TrySetResult("错误: " + err);
                                    return;
                                }
                            }
                            tcs.TrySetResult("错误: 3D建模任务超时");
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetResult("错误: 3D建模失败: " + ex.Message);
                        }
                    });
                });

                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
            });
        }

        /// <summary>
        /// Unlike the GLB tools, this handler reads several arguments and issues a single query
        /// after submission instead of running a polling loop.
        /// </summary>
        private void RegisterImageToVideo(ToolRouter router)
        {
            RegisterWithServerSchema(router, "image_to_video", async (argsJson) =>
            {
                // The null-conditional reads let a null args object fall through to the
                // missing-path error below.
                var args = ToolHelpers.ParseArgs(argsJson);
                string imagePath = args?["image_path"]?.ToString();
                string prompt = args?["prompt"]?.ToString() ?? "";
                string resolution = args?["resolution"]?.ToString() ?? "480";

                // Only "480" and "720" are accepted. Any other value, such as "1080", is replaced
                // by "480" instead of being rejected.
                if (resolution != "480" && resolution != "720")
                    resolution = "480";

                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

                var api = new ReplicateImg2VideoAPI();
                // The "_FILE_" entry nests the local image path under "img". Duration is fixed at
                // 5, and mode carries the normalized resolution.
                var submitParams = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "_FILE_", new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "img", imagePath }
                        }
                    },
                    { "duration", 5 },
                    { "mode", resolution }
                };
                // An empty prompt is left out of the request rather than sent as an empty string.
                if (!string.IsNullOrEmpty(prompt))
                    submitParams["prompt"] = prompt;
                // This 300000 ms request timeout is longer than the 180000 ms the handler waits,
                // so the handler can give up first.
                submitParams["_TIMEOUT_"] = 300000;

                api.img2video(submitParams, (resp) =>
                {
                    if (resp.isError)
                    {
                        tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交图转视频任务失败"));
                        return;
                    }

                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        tcs.TrySetResult("错误: 未获取到任务ID");
                        return;
                    }

                    // Issues one query per task. Its callback either reports an error or downloads
                    // the output URL, and a response without an output URL ends with an error
                    // rather than a retry.
                    api.query(taskId, (queryResp) =>
                    {
                        if (queryResp.isError)
                        {
                            tcs.TrySetResult("错误: " + (queryResp.ErrorInfo ?? "图转视频任务失败"));
                            return;
                        }

                        string outputUrl = ToolHelpers.ExtractOutputUrl(queryResp);
                        if (string.IsNullOrEmpty(outputUrl))
                        {
                            tcs.TrySetResult("错误: 任务完成但未返回视频地址");
                            return;
                        }

                        string savePath = ToolHelpers.GetCachePath(".mp4");
                        var http = new Utils.HttpUtils("");
                        http.DownloadFile(outputUrl, savePath, (dlResp) =>
                        {
                            // As with the GLB download, success needs a non-error response and the
                            // file present on disk at savePath.
                            if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                tcs.TrySetResult("图转视频完成。视频已保存到: " + savePath);
                            else
                                tcs.TrySetResult("错误: 下载视频失败");
                        });
                    });
                });

                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
            });
        }
    }
}
