/*
 * Exposes seven image-editing tools to an agent's ToolRouter. Each handler checks its JSON
 * arguments, submits a remote job, waits for the result and downloads the output image to a local
 * cache file. Every handler builds a TaskCompletionSource and wires a chain of API callbacks to
 * it: submit, then either one query or a PollStatusAsync loop, then download. Each step finishes
 * the source with TrySetResult, and the handler awaits it under a 180000 ms cap. Failures come
 * back as strings starting with "错误: " instead of exceptions, so the caller always gets text. The
 * ai_redraw and nano_banana_pro tools share HandleAIRedrawPro and differ only in where resolution
 * and aspect ratio come from.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// Skill that groups the design tools. RegisterTools is its entry point. A registered tool name
    /// must also appear in ToolNames and GetToolDescriptions, or display-name lookup and listing
    /// will disagree with what is callable.
    /// </summary>
    public class DesignRenderSkill : BuiltinSkill
    {
        public override string SkillId => "design_render";
        public override string DisplayName => "设计渲染";
        public override string Description => "旧房改造、家具移除、立面迁移、AI重绘、材质替换、3D渲染";

        /// <summary>
        /// Case-insensitive set of the seven names this skill registers. GetToolDisplayName uses it
        /// to decide whether to look up a localized name, so a new tool has to be added here as
        /// well as in RegisterTools.
        /// </summary>
        private static readonly HashSet<string> ToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "room_design", "furniture_removal", "facade_transfer", "ai_redraw", "nano_banana_pro", "material_replace", "interior_render"
        };

        // Nano Banana Pro 支持的分辨率
        private static readonly HashSet<string> ValidResolutions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "1K", "2K", "4K"
        };

        /// <summary>
        /// Each Register* call adds one independent handler. No handler reads state set by another,
        /// and the only shared fields are the two static read-only sets, so the calls can be
        /// reordered.
        /// </summary>
        public override void RegisterTools(ToolRouter router)
        {
            RegisterRoomDesign(router);
            RegisterFurnitureRemoval(router);
            RegisterFacadeTransfer(router);
            RegisterAIRedraw(router);
            RegisterNanoBananaPro(router);
            RegisterMaterialReplace(router);
            RegisterInteriorRender(router);
        }

        /// <summary>
        /// Builds a new list on every call, so a caller can change the returned list without
        /// affecting later calls. Each Name must equal the string passed to
        /// RegisterWithServerSchema for that tool.
        /// </summary>
        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new SkillToolInfo { Name = "room_design", Description = "旧房改造/室内设计（需要图片和提示词）", DisplayName = "旧房改造" },
                new SkillToolInfo { Name = "furniture_removal", Description = "移除图片中的家具", DisplayName = "家具移除" },
                new SkillToolInfo { Name = "facade_transfer", Description = "建筑立面风格迁移（需要输入图和参考图）", DisplayName = "立面迁移" },
                new SkillToolInfo { Name = "ai_redraw", Description = "AI图片编辑/渲染效果图", DisplayName = "Image Edit" },
                new SkillToolInfo { Name = "nano_banana_pro", Description = "Nano Banana Pro 高质量图片重绘", DisplayName = "Nano Banana Pro" },
                new SkillToolInfo { Name = "material_replace", Description = "替换图片中的材质（需要原图和材质图）", DisplayName = "材质替换" },
                new SkillToolInfo { Name = "interior_render", Description = "3D模型截图渲染为真实效果图", DisplayName = "3D渲染" }
            };
        }

        public override string GetToolDisplayName(string toolName)
        {
            // Only names in ToolNames are passed to AgentToolDisplayNames.Get; any other name is
            // returned unchanged. The set ignores case, so "Room_Design" also passes, but Get
            // receives the caller's original casing.
            return ToolNames.Contains(toolName) ? AgentToolDisplayNames.Get(toolName) : toolName;
        }

        // ===== room_design: 旧房改造 =====
        private void RegisterRoomDesign(ToolRouter router)
        {
            // room_design handler. It needs image_path to exist on disk and a non-empty prompt;
            // space_type, design_style and ref_image_path are optional.
            RegisterWithServerSchema(router, "room_design", async (argsJson) =>
            {
                var jobj = ToolHelpers.ParseArgs(argsJson);
                string imagePath = jobj?["image_path"]?.ToString();
                string prompt = jobj?["prompt"]?.ToString();
                // The empty-string defaults let the IsNullOrEmpty checks below leave these keys
                // out of the request when they are absent.
                string spaceType = jobj?["space_type"]?.ToString() ?? "";
                string designStyle = jobj?["design_style"]?.ToString() ?? "";
                string refImagePath = jobj?["ref_image_path"]?.ToString();

                // The checks run in a fixed order, which decides the error reported first: missing
                // path, then missing file, then missing prompt.
                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;
                if (string.IsNullOrEmpty(prompt))
                    return "错误: 未提供设计描述 (prompt)";

                // RunContinuationsAsynchronously keeps the awaiting handler from resuming inline
                // on whichever API callback thread calls TrySetResult.
                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new HouseRenewAPI();
                // A fresh HouseRenewAPI is made per invocation, and resetQueryCount runs on it
                // before predictions and query use it.
                api.resetQueryCount();

                // _FILE_ holds a nested dictionary of local file paths, kept apart from plain
                // string parameters such as prompt.
                var parms = new Dictionary<string, object>
                {
                    { "prompt", prompt },
                    { "_FILE_", new Dictionary<string, object> { { "input_image", imagePath } } }
                };

                if (!string.IsNullOrEmpty(spaceType)) parms["space_type"] = spaceType;
                if (!string.IsNullOrEmpty(designStyle)) parms["design_style"] = designStyle;
                // The reference image is used only if its path exists. A missing ref file is
                // skipped without an error and without the enable_ref flag, whereas a missing main
                // image fails the tool.
                if (!string.IsNullOrEmpty(refImagePath) && File.Exists(refImagePath))
                {
                    // The cast holds because _FILE_ was built as a Dictionary<string, object> just
                    // above.
                    parms["enable_ref"] = "1";
                    ((Dictionary<string, object>)parms["_FILE_"])["ref_image"] = refImagePath;
                }

                // The chain is submit, then one query with the task id, then download. Each
                // failure branch completes tcs and returns, so the later steps never start.
                api.predictions(parms, (AIDesktopTools.DataItems.ResponseData resp) =>
                {
                    if (resp.isError)
                    {
                        // ErrorInfo is used when present; the fixed fallback text appears only
                        // when it is null.
                        tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交旧房改造任务失败"));
                        return;
                    }
                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        tcs.TrySetResult("错误: 未获取到任务ID");
                        return;
                    }
                    // Unlike furniture_removal, there is no PollStatusAsync loop here: the outcome
                    // comes from the single api.query callback.
                    api.query(taskId, (AIDesktopTools.DataItems.ResponseData queryResp) =>
                    {
                        if (queryResp.isError)
                        {
                            tcs.TrySetResult("错误: " + (queryResp.ErrorInfo ?? "旧房改造任务失败"));
                            return;
                        }
                        string outputUrl = ToolHelpers.ExtractOutputUrl(queryResp);
                        if (string.IsNullOrEmpty(outputUrl))
                        {
                            tcs.TrySetResult("错误: 任务完成但未返回输出图片地址");
                            return;
                        }
                        // The result is always saved with a .png extension, whatever the served
                        // image format is.
                        string savePath = ToolHelpers.GetCachePath(".png");
                        api.downloadImg(outputUrl, savePath, (AIDesktopTools.DataItems.ResponseData dlResp) =>
                        {
                            // Success requires a non-null, non-error response and the file
                            // actually present at savePath. Any other outcome gives the generic
                            // download error.
                            if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                tcs.TrySetResult("旧房改造完成。结果图片已保存到: " + savePath);
                            else
                                tcs.TrySetResult("错误: 下载结果图片失败");
                        });
                    });
                });

                // The 180000 ms (three minutes) cap covers submit, processing and download
                // together. A callback that fires after the cap still calls TrySetResult, which
                // then returns false and changes nothing.
                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
            });
        }

        // ===== furniture_removal: 家具移除 =====

        private void RegisterFurnitureRemoval(ToolRouter router)
        {
            // 提交家具移除任务 → 轮询状态 → 下载结果
            RegisterWithServerSchema(router, "furniture_removal", async (argsJson) =>
            {
                // furniture_removal takes only image_path; no prompt or other options are sent.
                string imagePath = ToolHelpers.ParseStringArg(argsJson, "image_path");

                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new RoomFurnRemoveAPI();

                var parms = new Dictionary<string, object>
                {
                    { "_FILE_", new Dictionary<string, object> { { "input_image", imagePath } } }
                };
                // Config.get(), UserBaseInfo and Token are each null-conditional. When there is no
                // stored user, the token field is left out instead of throwing.
                string userToken = AIDesktopTools.Utils.Config.get()?.UserBaseInfo?.Token ?? "";
                if (!string.IsNullOrEmpty(userToken))
                    parms["token"] = userToken;

                // After submission, the task id drives a polling loop on the thread pool rather
                // than a single query callback.
                api.roomFurnRemove(parms, (AIDesktopTools.DataItems.ResponseData resp) =>
                {
                    if (resp.isError)
                    {
                        tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交家具移除任务失败"));
                        return;
                    }

                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        tcs.TrySetResult("错误: 未获取到任务ID");
                        return;
                    }

                    // 轮询状态：最多 60 次，每 3 秒一次
                    Task.Run(async () =>
                    {
                        // The try/catch turns any exception from polling or URL extraction into a
                        // result string, because nothing else awaits or observes this Task.Run.
                        try
                        {
                            // Polls every 3000 ms for up to 60 attempts, about 180 s. That equals
                            // the outer 180000 ms cap, so once submission time is added, the outer
                            // wait can end before the poll gives up.
                            var data = await ToolHelpers.PollStatusAsync(
                                cb => api.Query(taskId, cb),
                                intervalMs: 3000, maxAttempts: 60);

                            // Any error result from polling ends the tool here, with ErrorInfo or
                            // the fallback text.
                            if (data.isError)
                            {
                                tcs.TrySetResult("错误: " + (data.ErrorInfo ?? "家具移除失败"));
                                return;
                            }

                            string outputUrl = ToolHelpers.ExtractOutputUrl(data);
                            if (string.IsNullOrEmpty(outputUrl))
                            {
                                tcs.TrySetResult("错误: 任务完成但未返回输出图片地址");
                                return;
                            }

                            // 下载结果到缓存
                            string savePath = ToolHelpers.GetCachePath(".png");
                            // downloadImg completes tcs from its own callback, which runs outside
                            // this try/catch. An exception raised inside that callback is
                            // therefore not turned into a result by the catch below.
                            api.downloadImg(outputUrl, savePath, (AIDesktopTools.DataItems.ResponseData dlResp) =>
                            {
                                if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                    tcs.TrySetResult("家具移除完成。结果图片已保存到: " + savePath);
                                else
                                    tcs.TrySetResult("错误: 下载结果图片失败");
                            });
                        }
                        catch (Exception ex)
                        {
                            // Only ex.Message is kept; the exception type and stack trace are
                            // dropped from the returned text.
                            tcs.TrySetResult("错误: 家具移除失败: " + ex.Message);
                        }
                    });
                });

                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
            });
        }
        // ===== facade_transfer: 立面迁移 =====

        private void RegisterFacadeTransfer(ToolRouter router)
        {
            // facade_transfer needs two existing files: the input image and a reference image.
            // mode defaults to "accurate" when absent.
            RegisterWithServerSchema(router, "facade_transfer", async (argsJson) =>
            {
                var jobj = ToolHelpers.ParseArgs(argsJson);
                string imagePath = jobj?["input_image_path"]?.ToString();
                string refPath = jobj?["reference_image_path"]?.ToString();
                string mode = jobj?["mode"]?.ToString() ?? "accurate";

                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供输入图片路径 (input_image_path)";
                if (!File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;
                // The reference path is checked only after the input path passes both of its
                // checks, so a call missing both reports the input path first.
                if (string.IsNullOrEmpty(refPath))
                    return "错误: 未提供参考图片路径 (reference_image_path)";
                if (!File.Exists(refPath))
                    return "错误: 文件不存在: " + refPath;

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new ArchFacadeTransferAPI();

                // Both images go into one _FILE_ dictionary under separate keys. The prompt is
                // fixed text and is never taken from the tool arguments.
                var parms = new Dictionary<string, object>
                {
                    { "_FILE_", new Dictionary<string, object> { { "input_image", imagePath }, { "reference_image", refPath } } },
                    { "mode", mode },
                    { "prompt", "图片2根据图片1的建筑设计立面，环境氛围和近景物体，变成一张真实的照片, MIR渲染风格，超多细节，最好的质量，4K高清" }
                };
                // Same optional token handling as furniture_removal.
                string userToken = AIDesktopTools.Utils.Config.get()?.UserBaseInfo?.Token ?? "";
                if (!string.IsNullOrEmpty(userToken)) parms["token"] = userToken;

                api.facadeTransfer(parms, (AIDesktopTools.DataItems.ResponseData resp) =>
                {
                    if (resp.isError)
                    {
                        tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交立面迁移任务失败"));
                        return;
                    }
                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        tcs.TrySetResult("错误: 未获取到任务ID");
                        return;
                    }
                    // Same thread-pool poll as furniture_removal: 60 attempts 3000 ms apart, with
                    // exceptions caught and turned into a result string.
                    Task.Run(async () =>
                    {
                        try
                        {
                            var data = await ToolHelpers.PollStatusAsync(
                                cb => api.Query(taskId, cb),
                                intervalMs: 3000, maxAttempts: 60);

                            if (data.isError)
                            {
                                tcs.TrySetResult("错误: " + (data.ErrorInfo ?? "立面迁移失败"));
                                return;
                            }
                            string outputUrl = ToolHelpers.ExtractOutputUrl(data);
                            if (string.IsNullOrEmpty(outputUrl))
                            {
                                tcs.TrySetResult("错误: 任务完成但未返回输出图片地址");
                                return;
                            }
                            string savePath = ToolHelpers.GetCachePath(".png");
                            api.downloadImg(outputUrl, savePath, (AIDesktopTools.DataItems.ResponseData dlResp) =>
                            {
                                if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                    tcs.TrySetResult("立面迁移完成。结果图片已保存到: " + savePath);
                                else
                                    tcs.TrySetResult("错误: 下载结果图片失败");
                            });
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetResult("错误: 立面迁移失败: " + ex.Message);
                        }
                    });
                });

                // Same 180000 ms cap as the other tools.
                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
            });
        }



        // ===== nano_banana_pro: Nano Banana Pro 高质量图片重绘 =====

        private void RegisterNanoBananaPro(ToolRouter router)
        {
            // nano_banana_pro handler. It reads resolution and aspect_ratio from the arguments and
            // forwards them to HandleAIRedrawPro.
            RegisterWithServerSchema(router, "nano_banana_pro", async (argsJson) =>
            {
                var jobj = ToolHelpers.ParseArgs(argsJson);
                string imagePath = jobj?["image_path"]?.ToString();
                string prompt = jobj?["prompt"]?.ToString() ?? "";
                // ToUpper turns "2k" into "2K", and a missing value becomes "1K". Anything outside
                // 1K/2K/4K, such as "8K", is replaced with "1K" below instead of failing.
                string resolution = jobj?["resolution"]?.ToString()?.ToUpper() ?? "1K";

                // 验证分辨率
                if (!ValidResolutions.Contains(resolution))
                    resolution = "1K";

                // aspect_ratio is passed through without validation; "auto" is used when it is
                // absent.
                string aspectRatio = jobj?["aspect_ratio"]?.ToString() ?? "auto";

                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供图片路径 (image_path)";
                if (!System.IO.File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;

                // HandleAIRedrawPro does not check the path itself, so the existence checks above
                // are the only guard.
                string result = await HandleAIRedrawPro(imagePath, prompt, resolution, aspectRatio);
                return result;
            });
        }

        // ===== ai_redraw: 图片编辑/渲染 =====

        private void RegisterAIRedraw(ToolRouter router)
        {
            // ai_redraw handler. It runs the same path checks but calls HandleAIRedrawPro with its
            // defaults, "1K" and "auto".
            RegisterWithServerSchema(router, "ai_redraw", async (argsJson) =>
            {
                var jobj = ToolHelpers.ParseArgs(argsJson);
                string imagePath = jobj?["image_path"]?.ToString();
                // An empty prompt is allowed here; HandleAIRedrawPro fills in a default
                // enhancement prompt.
                string prompt = jobj?["prompt"]?.ToString() ?? "";

                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;

                string result = await HandleAIRedrawPro(imagePath, prompt);
                return result;
            });
        }

        /// <summary>
        /// Fast 模式: su-render-fast 提交任务 → 轮询状态 → 下载结果
        /// </summary>
        private async Task<string> HandleAIRedrawFast(string imagePath, string prompt)
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // 1024×1024 is sent when the size cannot be read or is not positive. For example, a
            // 1920×1080 image sends width 1920 and height 1080.
            int width = 1024, height = 1024;
            try
            {
                var sz = ImageUtils.GetImageSize(imagePath);
                if (sz.Width > 0 && sz.Height > 0)
                {
                    // The cast truncates a fractional size, so 1023.7 becomes 1023.
                    width = (int)sz.Width;
                    height = (int)sz.Height;
                }
            }
            catch (Exception ex) { Trace.WriteLine("[ai_redraw Fast] GetImageSize error: " + ex.Message); }

            // A null or empty prompt is replaced with a fixed English enhancement prompt before
            // submission.
            if (string.IsNullOrEmpty(prompt))
                prompt = "Enhance this image with improved lighting and details, keeping the original composition unchanged.";

            var api = new WinLocalWindowRenderAPI();
            // "su-render-fast" selects the render mode, and the final argument is passed as null.
            api.Render(imagePath, prompt, "su-render-fast", width, height, (AIDesktopTools.DataItems.ResponseData resp) =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交AI重绘任务失败"));
                    return;
                }
                string taskId = ToolHelpers.ParseTaskId(resp);
                // When ParseTaskId finds nothing, msg.request_id is used as the task id, so both
                // response shapes are accepted.
                if (string.IsNullOrEmpty(taskId))
                {
                    string requestId = resp.GetString("msg.request_id");
                    if (!string.IsNullOrEmpty(requestId))
                        taskId = requestId;
                }
                if (string.IsNullOrEmpty(taskId))
                {
                    tcs.TrySetResult("错误: 未获取到任务ID");
                    return;
                }
                Task.Run(async () =>
                {
                    try
                    {
                        // Same polling budget as the other polled tools: up to 60 queries, 3000 ms
                        // apart.
                        var data = await ToolHelpers.PollStatusAsync(
                            cb => api.Query(taskId, cb),
                            intervalMs: 3000, maxAttempts: 60);

                        if (data.isError)
                        {
                            tcs.TrySetResult("错误: " + (data.ErrorInfo ?? "AI重绘任务失败"));
                            return;
                        }
                        string outputUrl = ToolHelpers.ExtractOutputUrl(data);
                        // The output URL is looked up in three places in order: ExtractOutputUrl,
                        // then msg.oss_url, then msg.fal_output. The first non-empty value wins.
                        if (string.IsNullOrEmpty(outputUrl))
                        {
                            outputUrl = data.GetString("msg.oss_url");
                            if (string.IsNullOrEmpty(outputUrl))
                                outputUrl = data.GetString("msg.fal_output");
                        }
                        if (string.IsNullOrEmpty(outputUrl))
                        {
                            tcs.TrySetResult("错误: 任务完成但未返回输出图片地址");
                            return;
                        }
                        string savePath = ToolHelpers.GetCachePath(".png");
                        api.DownloadImg(outputUrl, savePath, (AIDesktopTools.DataItems.ResponseData dlResp) =>
                        {
                            if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                tcs.TrySetResult("AI重绘完成。结果图片已保存到: " + savePath);
                            else
                                tcs.TrySetResult("错误: 下载结果图片失败");
                        });
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetResult("错误: AI重绘失败: " + ex.Message);
                    }
                });
            }, null);

            // Same 180000 ms cap as the registered handlers.
            return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
        }

        /// <summary>
        /// Pro 模式: Nano Banana Pro
        /// predictions → query 轮询 → 下载结果
        /// 分辨率: 1K (默认) / 2K / 4K
        /// </summary>
        private async Task<string> HandleAIRedrawPro(string imagePath, string prompt, string resolution = "1K", string aspectRatio = "auto")
        {
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A new API object is created per call with the "/predictions" path and a null second
            // argument, then its query count is reset before use.
            var api = new NanoBananaProAPI("/predictions", null);
            api.resetQueryCount();

            var parms = new Dictionary<string, object>
            {
                { "resolution", resolution },
                { "aspect_ratio", aspectRatio },
                { "_FILE_", new Dictionary<string, object> { { "input_image", imagePath } } }
            };
            // The request always carries a prompt: a null or empty prompt is replaced with a fixed
            // English enhancement prompt.
            if (!string.IsNullOrEmpty(prompt))
            {
                parms["prompt"] = prompt;
            }
            else
            {
                parms["prompt"] = "Enhance this image with improved quality, lighting and details, keeping the original composition and structure unchanged.";
            }

            // Same single-query chain as room_design: predictions, then one query, then download.
            api.predictions(parms, (AIDesktopTools.DataItems.ResponseData resp) =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交Banana 2 Edit任务失败"));
                    return;
                }
                string taskId = ToolHelpers.ParseTaskId(resp);
                if (string.IsNullOrEmpty(taskId))
                {
                    tcs.TrySetResult("错误: 未获取到任务ID");
                    return;
                }
                api.query(taskId, (AIDesktopTools.DataItems.ResponseData queryResp) =>
                {
                    if (queryResp.isError)
                    {
                        tcs.TrySetResult("错误: " + (queryResp.ErrorInfo ?? "Banana 2 Edit任务失败"));
                        return;
                    }
                    string outputUrl = ToolHelpers.ExtractOutputUrl(queryResp);
                    if (string.IsNullOrEmpty(outputUrl))
                    {
                        tcs.TrySetResult("错误: 任务完成但未返回输出图片地址");
                        return;
                    }
                    string savePath = ToolHelpers.GetCachePath(".png");
                    // The result goes to a new cache .png path, and the success text marks it as
                    // the Pro result.
                    api.downloadImg(outputUrl, savePath, (AIDesktopTools.DataItems.ResponseData dlResp) =>
                    {
                        if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                            tcs.TrySetResult("AI重绘完成（Pro高质量）。结果图片已保存到: " + savePath);
                        else
                            tcs.TrySetResult("错误: 下载结果图片失败");
                    });
                });
            });

            // Same 180000 ms cap covering submit, query and download.
            return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
        }

        // ===== material_replace: 替换图片中的材质 =====

        private void RegisterMaterialReplace(ToolRouter router)
        {
            // material_replace needs both the source image and the texture image to exist. prompt
            // may be empty. mask_path is optional and is passed on as given, null or not, without
            // an existence check.
            RegisterWithServerSchema(router, "material_replace", async (argsJson) =>
            {
                var jobj = ToolHelpers.ParseArgs(argsJson);
                string imagePath = jobj?["image_path"]?.ToString();
                string textureImagePath = jobj?["texture_image_path"]?.ToString();
                string prompt = jobj?["prompt"]?.ToString() ?? "";
                string maskPath = jobj?["mask_path"]?.ToString();

                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供原图路径 (image_path)";
                if (!File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;
                if (string.IsNullOrEmpty(textureImagePath))
                    return "错误: 未提供材质贴图路径 (texture_image_path)";
                if (!File.Exists(textureImagePath))
                    return "错误: 文件不存在: " + textureImagePath;

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new SolveLiaEditAPI();

                // The fourth argument is passed as null; the mask path goes in the fifth position.
                api.MaterialReplace(imagePath, textureImagePath, prompt, null, maskPath, (AIDesktopTools.DataItems.ResponseData resp) =>
                {
                    if (resp.isError)
                    {
                        tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交材质替换任务失败"));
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
                            // Same polling budget as the other polled tools: up to 60 queries,
                            // 3000 ms apart.
                            var data = await ToolHelpers.PollStatusAsync(
                                cb => api.Query(taskId, cb),
                                intervalMs: 3000, maxAttempts: 60);

                            if (data.isError)
                            {
                                tcs.TrySetResult("错误: " + (data.ErrorInfo ?? "材质替换失败"));
                                return;
                            }
                            string outputUrl = ToolHelpers.ExtractOutputUrl(data);
                            if (string.IsNullOrEmpty(outputUrl))
                            {
                                tcs.TrySetResult("错误: 任务完成但未返回输出图片地址");
                                return;
                            }
                            string savePath = ToolHelpers.GetCachePath(".png");
                            // This tool downloads through HttpUtils instead of an API download
                            // method. A second TaskCompletionSource turns that callback into
                            // something awaitable inside the try block.
                            var dlTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                            var dlClient = new HttpUtils("");
                            dlClient.DownloadFile(outputUrl, savePath, (AIDesktopTools.DataItems.ResponseData dlResp) =>
                            {
                                if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                    dlTcs.TrySetResult("材质替换完成。结果图片已保存到: " + savePath);
                                else
                                    dlTcs.TrySetResult("错误: 下载结果图片失败");
                            });
                            // Awaiting the download keeps the Task.Run body alive until the file
                            // is written or fails, then forwards that message to tcs. If the outer
                            // cap has already passed, TrySetResult does nothing.
                            string final = await dlTcs.Task;
                            tcs.TrySetResult(final);
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from polling, URL extraction or starting the download all
                            // land here as a single message.
                            tcs.TrySetResult("错误: 材质替换失败: " + ex.Message);
                        }
                    });
                });

                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
            });
        }

        // ===== interior_render: 3D渲染 =====

        private void RegisterInteriorRender(ToolRouter router)
        {
            // interior_render handler. It needs an existing image and a non-empty prompt; mode
            // defaults to "flux_2.0".
            RegisterWithServerSchema(router, "interior_render", async (argsJson) =>
            {
                var jobj = ToolHelpers.ParseArgs(argsJson);
                string imagePath = jobj?["image_path"]?.ToString();
                string prompt = jobj?["prompt"]?.ToString();
                string mode = jobj?["mode"]?.ToString() ?? "flux_2.0";

                if (string.IsNullOrEmpty(imagePath))
                    return "错误: 未提供图片路径 (image_path)";
                if (!File.Exists(imagePath))
                    return "错误: 文件不存在: " + imagePath;
                if (string.IsNullOrEmpty(prompt))
                    return "错误: 未提供渲染描述 (prompt)";

                var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                var api = new Interior3DDetailsAPI();
                // ResetQueryCount runs on the fresh instance before Predictions and Query use it,
                // as in the other single-query flows.
                api.ResetQueryCount();

                // predictions → query 轮询 → 下载单张结果
                var parms = new Dictionary<string, object>
                {
                    { "prompt", prompt },
                    { "mode", mode },
                    { "_FILE_", new Dictionary<string, object> { { "constraint_img", imagePath } } }
                };

                // The screenshot is uploaded under the constraint_img key rather than input_image,
                // alongside the prompt and mode.
                api.Predictions(parms, (AIDesktopTools.DataItems.ResponseData resp) =>
                {
                    if (resp.isError)
                    {
                        tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交3D渲染任务失败"));
                        return;
                    }
                    string taskId = ToolHelpers.ParseTaskId(resp);
                    if (string.IsNullOrEmpty(taskId))
                    {
                        tcs.TrySetResult("错误: 未获取到任务ID");
                        return;
                    }
                    // One Query call supplies the finished output; there is no PollStatusAsync
                    // loop in this tool.
                    api.Query(taskId, (AIDesktopTools.DataItems.ResponseData queryResp) =>
                    {
                        if (queryResp.isError)
                        {
                            tcs.TrySetResult("错误: " + (queryResp.ErrorInfo ?? "3D渲染任务失败"));
                            return;
                        }
                        string outputUrl = ToolHelpers.ExtractOutputUrl(queryResp);
                        if (string.IsNullOrEmpty(outputUrl))
                        {
                            tcs.TrySetResult("错误: 任务完成但未返回输出图片地址");
                            return;
                        }
                        string savePath = ToolHelpers.GetCachePath(".png");
                        // This download failure message differs from the other tools' wording, so
                        // callers matching on exact text should allow for it.
                        api.DownloadImg(outputUrl, savePath, (AIDesktopTools.DataItems.ResponseData dlResp) =>
                        {
                            if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                                tcs.TrySetResult("3D渲染完成。结果图片已保存到: " + savePath);
                            else
                                tcs.TrySetResult("错误: 下载渲染结果失败");
                        });
                    });
                });

                // Same 180000 ms cap as the other tools.
                return await ToolHelpers.AwaitWithTimeout(tcs.Task, 180000);
            });
        }
    }
}
