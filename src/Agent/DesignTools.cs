/*
 * Exposes image-editing operations as handlers that take a JSON argument string and resolve to a
 * readable result or 错误 message, and registers them with a ToolRouter under either the schema the
 * server supplies or a local fallback. Most handlers follow one path: parse arguments, turn a URL
 * or local path into an existing local file, optionally shrink or re-encode it into the cache
 * folder, submit a job, poll with the returned task ID, then download the output image into the
 * same cache folder. Callback-based HTTP APIs are bridged to async code through
 * TaskCompletionSource objects that are completed with TrySetResult, so a late or second
 * completion is ignored. Waits are capped by AwaitWithTimeout or by per-step races against
 * Task.Delay. The batch tools submit sequentially, then poll and download concurrently, and
 * finally join the per-item lines into one summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 设计工具函数集合
    /// 封装多角度图片、去水印、去背景等能力，供 AI Agent 调用。
    /// </summary>
    public static class DesignTools
    {
        // ══════════════════ 速度模式 ══════════════════

        /// <summary>
        /// 速度模式：true = 快速(1次采样), false = 精致(2次采样)
        /// </summary>
        public static bool IsFastMode { get; set; } = true;

        // ══════════════════ 配置常量 ══════════════════

        // 通用超时上限，用于兜底：避免底层连接意外挂起时整个工具永远不返回。
        private const int TOOL_TIMEOUT_MS = 180000; // 3 分钟

        // ══════════════════ 注册入口 ══════════════════

        /// <summary>
        /// 获取工具处理器字典（name → handler）
        /// </summary>
        public static Dictionary<string, Func<string, Task<string>>> GetHandlers()
        {
            // Builds a fresh dictionary on each call. The keys are the tool names the agent calls,
            // and RegisterAll looks handlers up by these exact strings, so a key renamed here must
            // also be renamed in its list.
            return new Dictionary<string, Func<string, Task<string>>>
            {
                ["remove_background"]   = HandleRemoveBackground,
                ["remove_watermark"]    = HandleRemoveWatermark,
                ["multi_angle_image"]   = HandleMultiAngleImage,
                ["text_to_image"]       = HandleText2Image,
                ["describe_image"]      = HandleDescribeImage,
                ["detail_enhance"]      = HandleDetailEnhance,
                ["generate_6view"]      = HandleGenerate6View,
            };
        }

        /// <summary>
        /// 将全部设计工具注册到 ToolRouter
        /// 优先使用服务端提供的 schema；
        /// 若服务端无定义，则使用 LocalFallbackToolSchemas 中的本地 schema。
        /// </summary>
        public static void RegisterAll(ToolRouter router)
        {
            // Registration follows this fixed order. A name listed here without an entry in
            // GetHandlers is never registered, because both schema branches below require
            // handlers.ContainsKey.
            var toolNames = new[]
            {
                "remove_background",
                "remove_watermark",
                "multi_angle_image",
                "text_to_image",
                "describe_image",
                "detail_enhance",
                "generate_6view",
            };

            var handlers = GetHandlers();
            foreach (var name in toolNames)
            {
                // 1. 先尝试使用服务端动态 schema
                var serverSchema = LocalToolSchemaCache.GetSchema(name);
                // The server schema wins whenever LocalToolSchemaCache returns one. It is
                // deep-cloned so the router gets its own JObject, and any change the router makes
                // leaves the cached copy untouched.
                if (serverSchema != null && handlers.ContainsKey(name))
                {
                    router.RegisterWithSchema(name, handlers[name], (JObject)serverSchema.DeepClone());
                    Trace.WriteLine($"[DesignTools] '{name}' → server schema");
                    continue;
                }

                // 2. 使用本地 fallback schema
                if (handlers.ContainsKey(name))
                {
                    // Reached only when the cache has no schema for this name. If the local schema
                    // is also null, control drops through to the skip trace below and the tool
                    // stays unknown to the router.
                    var localSchema = LocalFallbackToolSchemas.GetSchema(name);
                    if (localSchema != null)
                    {
                        // The local schema is handed to the router as returned, without a clone.
                        router.RegisterWithSchema(name, handlers[name], localSchema);
                        Trace.WriteLine($"[DesignTools] '{name}' → local fallback schema");
                        continue;
                    }
                }

                // 3. 都没有则跳过
                Trace.WriteLine($"[DesignTools] '{name}' → 服务端无 schema，跳过注册");
            }
        }

        // ══════════════════ 去背景 HTTP ══════════════════

        private static async Task<string> HandleRemoveBackground(string argsJson)
        {
            // ParseStringArg yields null for empty or unparsable JSON and for a missing key, so
            // all three cases end in the same missing-argument message.
            var imagePath = ParseStringArg(argsJson, "image_path");
            if (string.IsNullOrEmpty(imagePath))
                return "错误: 未提供图片路径 (image_path)";

            // An http/https value is downloaded into the cache first, while a local path must
            // already exist. Either failure returns null, and the handler stops before any job is
            // submitted.
            var resolvedPath = await ResolveImagePathAsync(imagePath);
            if (string.IsNullOrEmpty(resolvedPath))
                return "错误: 图片不存在或下载失败: " + imagePath;
            imagePath = resolvedPath;

            // 使用 API: predictions 任务创建 → query 轮询
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var api = new RemoveBgAPI();

            // Two nested callbacks: predictions submits the image and yields a task ID, then query
            // follows that ID to completion. Each exit path calls TrySetResult once. The source
            // was created with RunContinuationsAsynchronously, so the awaiting code does not
            // resume inline on the HTTP callback thread.
            api.predictions(imagePath, resp =>
            {
                if (resp.isError)
                {
                    // The server's ErrorInfo is preferred, and the fixed Chinese text is used only
                    // when it is null.
                    tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交去背景任务失败"));
                    return;
                }
                var taskId = ParseTaskId(resp);
                if (string.IsNullOrEmpty(taskId))
                {
                    tcs.TrySetResult("错误: 未获取到任务ID");
                    return;
                }

                api.query(taskId, queryResp =>
                {
                    if (queryResp.isError)
                    {
                        tcs.TrySetResult("错误: " + (queryResp.ErrorInfo ?? "去背景任务失败"));
                        return;
                    }
                    // For this API, the finished query's RawData is read as the local path of the
                    // result file. Success therefore also requires that file to exist on disk, and
                    // an empty or missing path reports failure.
                    var outputPath = queryResp.RawData?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(outputPath) && File.Exists(outputPath))
                    {
                        tcs.TrySetResult("去背景完成。结果图片已保存到: " + outputPath);
                    }
                    else
                    {
                        tcs.TrySetResult("错误: 任务完成但未获取到结果文件");
                    }
                });
            });

            // Caps the whole submit-and-query chain at TOOL_TIMEOUT_MS (180000 ms). If that fires
            // first, the callbacks may still run later, but their TrySetResult calls then have no
            // effect.
            return await AwaitWithTimeout(tcs.Task);
        }

        // ══════════════════ 去水印 HTTP ══════════════════

        private static async Task<string> HandleRemoveWatermark(string argsJson)
        {
            var imagePath = ParseStringArg(argsJson, "image_path");
            if (string.IsNullOrEmpty(imagePath))
                return "错误: 未提供图片路径 (image_path)";

            var resolvedPath = await ResolveImagePathAsync(imagePath);
            if (string.IsNullOrEmpty(resolvedPath))
                return "错误: 图片不存在或下载失败: " + imagePath;
            imagePath = resolvedPath;

            // Same bridge as background removal, with a third stage: the query returns a remote
            // URL, which is downloaded into the cache before tcs completes.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var api = new RemoveWatermarkAPI();
            api.ResetQueryCount();

            // Entries nested under _FILE_ are the multipart file fields. Here the local path is
            // sent as the field named image.
            var form = new Dictionary<string, object>
            {
                ["_FILE_"] = new Dictionary<string, object> { ["image"] = imagePath },
            };

            api.Predictions(form, resp =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交去水印任务失败"));
                    return;
                }
                var taskId = ParseTaskId(resp);
                if (string.IsNullOrEmpty(taskId))
                {
                    tcs.TrySetResult("错误: 未获取到任务ID");
                    return;
                }

                // Query runs only after a task ID was found. A query error and a missing output
                // URL each complete tcs with a distinct message.
                api.Query(taskId, queryResp =>
                {
                    if (queryResp.isError)
                    {
                        tcs.TrySetResult("错误: " + (queryResp.ErrorInfo ?? "去水印任务失败"));
                        return;
                    }

                    // ExtractOutputUrl accepts either a string or the first element of an array
                    // under msg.output or output, so both response shapes reach the download step.
                    var remoteUrl = ExtractOutputUrl(queryResp);
                    if (string.IsNullOrEmpty(remoteUrl))
                    {
                        tcs.TrySetResult("错误: 去水印成功但未返回输出图片地址");
                        return;
                    }

                    // Each result gets a fresh random .png name in the cache folder, so repeated
                    // runs do not overwrite earlier results.
                    var savePath = GetCachePath(".png");
                    api.DownloadImg(remoteUrl, savePath, dlResp =>
                    {
                        // Success requires all three conditions: a non-null response, no error
                        // flag, and the file actually present at savePath.
                        if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                        {
                            tcs.TrySetResult("去水印完成。结果图片已保存到: " + savePath);
                        }
                        else
                        {
                            tcs.TrySetResult("错误: 下载去水印结果失败");
                        }
                    });
                });
            });

            return await AwaitWithTimeout(tcs.Task);
        }

        // ══════════════════ 多角度 HTTP ══════════════════

        private static async Task<string> HandleMultiAngleImage(string argsJson)
        {
            // ParseArgs returns an empty JObject instead of null, so the indexer lookups below
            // simply yield null for absent keys.
            var args = ParseArgs(argsJson);
            var imagePath = args?["image_path"]?.ToString();
            if (string.IsNullOrEmpty(imagePath))
                return "错误: 未提供图片路径 (image_path)";

            var resolvedPath = await ResolveImagePathAsync(imagePath);
            if (string.IsNullOrEmpty(resolvedPath))
                return "错误: 图片不存在或下载失败: " + imagePath;
            imagePath = resolvedPath;

            // ── 解析 angles 数组 ──
            var anglesList = new List<(double h, double v, double zoom)>();
            // A missing h or v defaults to 0 and a missing zoom defaults to 5; present values are
            // converted with Value<double>. An empty array, or an angles value that is not an
            // array, leaves the list empty and falls through to the defaults below.
            if (args?["angles"] is JArray anglesArr && anglesArr.Count > 0)
            {
                foreach (var item in anglesArr)
                {
                    double h = item["h"] is null ? 0 : item["h"].Value<double>();
                    double v = item["v"] is null ? 0 : item["v"].Value<double>();
                    double zoom = item["zoom"] is null ? 5 : item["zoom"].Value<double>();
                    anglesList.Add((h, v, zoom));
                }
            }
            // Example: angles absent or [] gives three jobs, (0,90,5), (315,0,5) and (45,0,5), so
            // the summary header reads n/3.
            if (anglesList.Count == 0)
            {
                // 未提供 angles 时，默认派发三个视角
                anglesList.Add((0, 90, 5));
                anglesList.Add((315, 0, 5));
                anglesList.Add((45, 0, 5));
            }

            // ── 准备图片（仅当超大(>1536)时缩小）──
            var uploadPath = PrepareImageForUpload(imagePath, 1536);

            // The same prepared upload file and login token are reused for every angle. An empty
            // token is simply left out of the form.
            var cfg = Config.get();
            var token = cfg?.UserBaseInfo?.Token ?? "";

            // ── ① 依次提交所有视角（POST），各视角提交之间间隔 1s ──
            var submitEntries = new List<(string desc, TaskCompletionSource<ResponseData> submitTcs)>();
            // Requests are fired in order without waiting for replies. Each reply is captured in
            // its own TaskCompletionSource and examined in the next loop, so apart from the 1 s
            // spacing all submissions are in flight at once.
            for (int i = 0; i < anglesList.Count; i++)
            {
                var (h, v, zoom) = anglesList[i];
                var desc = $"h={h}° v={v}° zoom={zoom}";

                if (i > 0)
                {
                    // The delay runs only between submissions: with three angles, the loop spends
                    // about 2 s in delays before the last request goes out.
                    await Task.Delay(1000);
                }

                // Angles are formatted with InvariantCulture so the decimal point stays a dot
                // whatever the system locale; for example, 22.5 is sent as "22.5", not "22,5".
                var form = new Dictionary<string, object>
                {
                    ["_FILE_"] = new Dictionary<string, object> { ["input_image"] = uploadPath },
                    ["horizontal_angle"]    = h.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["vertical_angle"]      = v.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["zoom"]                = zoom.ToString(System.Globalization.CultureInfo.InvariantCulture),
                };
                if (!string.IsNullOrEmpty(token))
                    form["token"] = token;

                var submitTcs = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Only the response callback completes submitTcs. If it never fires, the 30 s wait
                // in the next loop is what gives up on this angle.
                new HttpUtils("https://imaging-service.example/api/editfunctions").PostForm(
                    "/multi_angle_gen",
                    form,
                    resp => { submitTcs.TrySetResult(resp); },
                    null);

                submitEntries.Add((desc, submitTcs));
                Trace.WriteLine($"[DesignTools] multi_angle_gen 已发出请求 ({desc})");
            }

            // 收集每个视角的任务 ID。
            // 每个提交最长等待 30s；超时或失败会被记入 errors 且标签与视角序号对应。
            var tasks = new List<(string desc, string taskId)>();
            var errors = new List<string>();

            // Replies are awaited in submission order, and each 30 s Delay starts when its wait
            // begins, not when the request was sent. Later angles have therefore already had extra
            // time while earlier ones were being awaited.
            for (int i = 0; i < submitEntries.Count; i++)
            {
                var (desc, submitTcs) = submitEntries[i];
                // Labels number angles by submission order starting at 1, matching the order of
                // anglesList.
                var label = $"视角{i + 1}";

                ResponseData submitResp;
                // Whichever task finishes first wins. A reply that arrives after the Delay is
                // ignored, and this angle stays out of tasks.
                if (await Task.WhenAny(submitTcs.Task, Task.Delay(30000)) == submitTcs.Task)
                {
                    submitResp = await submitTcs.Task;
                }
                else
                {
                    errors.Add($"{label} 提交超时");
                    Trace.WriteLine($"[DesignTools] multi_angle_gen 提交超时: {desc}");
                    continue;
                }

                if (submitResp.isError)
                {
                    errors.Add($"{label} {submitResp.ErrorInfo ?? "提交失败"}");
                    Trace.WriteLine($"[DesignTools] multi_angle_gen 提交出错 ({desc})，ErrorInfo: {submitResp.ErrorInfo}，RawData: {submitResp.RawData}");
                    continue;
                }

                // Beyond the transport-level isError, a negative status field marks a business
                // failure. The server's msg is shown when present, otherwise a generic message.
                if (submitResp.GetInt("status") < 0)
                {
                    var msg = submitResp.GetString("msg");
                    errors.Add($"{label} {(string.IsNullOrEmpty(msg) || msg == "" ? "服务端返回错误" : msg)}");
                    Trace.WriteLine($"[DesignTools] multi_angle_gen 业务错误 ({desc})，RawData: {submitResp.RawData}");
                    continue;
                }

                // Even with a non-negative status, the reply must carry an ID under msg.id or id,
                // or the angle is recorded as an error and not polled.
                var taskId = ParseTaskId(submitResp);
                if (string.IsNullOrEmpty(taskId))
                {
                    errors.Add($"{label} 未获取到任务ID");
                    Trace.WriteLine($"[DesignTools] multi_angle_gen 未获取到任务ID ({desc})，RawData: {submitResp.RawData}");
                    continue;
                }

                tasks.Add((desc, taskId));
                Trace.WriteLine($"[DesignTools] multi_angle_gen 已提交 ({desc}) → taskId={taskId}");
            }

            // Polling starts only if at least one angle got a task ID. Otherwise every collected
            // error is joined with "; " into one message.
            if (tasks.Count == 0)
            {
                return "错误: 所有角度提交均失败。" + string.Join("; ", errors);
            }

            // ② 所有视角并发轮询 + 下载
            var results = await Task.WhenAll(
                tasks.Select((t, i) => PollAndDownloadSingle(i + 1, t.desc, t.taskId, token)).ToArray()
            );

            // ③ 汇总结果
            var sb = new System.Text.StringBuilder();
            // Task.WhenAll returns results in the order of tasks, so success and download lines
            // keep submission order, and submit errors are appended after them. Example: three
            // angles, one submit timeout and two good downloads give the header 2/3, two success
            // lines, then one 错误 line.
            int savedCount = 0;
            foreach (var (success, line) in results)
            {
                sb.AppendLine(line);
                if (success) savedCount++;
            }
            foreach (var e in errors)
                sb.AppendLine("错误: " + e);

            // The header is inserted at position 0 after the lines are built, because the count is
            // known only then. TrimEnd drops the newline left by the last AppendLine.
            sb.Insert(0, $"多角度生成完成: {savedCount}/{anglesList.Count} 个视角成功\n");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// 为单个角度执行：轮询 /query → 下载结果图片
        /// </summary>
        private static async Task<(bool Success, string Line)> PollAndDownloadSingle(
            int angleIndex, string angleDesc, string taskId, string token)
        {
            var label = $"视角{angleIndex}";
            // Catching everything turns any exception into a failed line for this angle, so it
            // cannot fault the shared Task.WhenAll in the caller.
            try
            {
                // 轮询 /query，间隔 3s，最多 60 次
                var r = await ToolHelpers.PollStatusAsync(
                    cb =>
                    {
                        // Each poll builds a new form and HttpUtils and hands the response to cb,
                        // the callback PollStatusAsync supplies. With an interval of 3000 ms and
                        // at most 60 attempts, polling can run for about 3 minutes.
                        var pollForm = new Dictionary<string, string> { { "id", taskId } };
                        if (!string.IsNullOrEmpty(token)) pollForm["token"] = token;
                        new HttpUtils("https://imaging-service.example/api/editfunctions")
                            .Post("/query", pollForm, cb, null);
                    },
                    3000, 60);

                if (r.isError)
                    return (false, label + " 错误: " + (r.ErrorInfo ?? "生成失败"));

                // The polled result is checked like a submit reply: error first, then the output
                // URL in either of its accepted shapes.
                var remoteUrl = ExtractOutputUrl(r);
                if (string.IsNullOrEmpty(remoteUrl))
                    return (false, label + " 错误: 任务完成但未返回输出图片地址");

                var savePath = GetCachePath(".png");

                // The download gets its own 60 s race. On timeout the line reports 下载超时, even if
                // the file arrives afterwards.
                var dlTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                new HttpUtils("").DownloadFile(remoteUrl, savePath, dlResp =>
                {
                    dlTcs.TrySetResult(dlResp != null && !dlResp.isError && File.Exists(savePath));
                });

                bool ok;
                if (await Task.WhenAny(dlTcs.Task, Task.Delay(60000)) == dlTcs.Task)
                    ok = await dlTcs.Task;
                else
                    return (false, label + " 错误: 下载超时");

                // ok is true only when the download callback saw no error and the file exists at
                // savePath.
                if (ok)
                    return (true, $"{label} 生成成功，已保存到: {savePath}");

                return (false, label + " 错误: 下载结果图片失败");
            }
            catch (Exception ex)
            {
                return (false, label + " 错误: " + ex.Message);
            }
        }

        // ══════════════════ 文生图 HTTP ══════════════════

        private static async Task<string> HandleText2Image(string argsJson)
        {
            // A missing width or height defaults to 1024. An empty aspect_ratio is passed to
            // WanImage as null rather than as an empty string.
            var args = ParseArgs(argsJson);
            var prompt = args?["prompt"]?.ToString() ?? "";
            var aspectRatio = args?["aspect_ratio"]?.ToString() ?? "";
            int width = args?["width"]?.Value<int>() ?? 1024;
            int height = args?["height"]?.Value<int>() ?? 1024;

            if (string.IsNullOrEmpty(prompt))
                return "错误: 未提供图片描述 (prompt)";

            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // 单次请求直接返回输出地址，随后下载到本地缓存
            var api = new Text2ImageAPI();
            // This API returns the output address in the same response, so there is no task-ID or
            // polling stage, only a download.
            api.WanImage(prompt, width, height, 1, string.IsNullOrEmpty(aspectRatio) ? null : aspectRatio, resp =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "文生图失败"));
                    return;
                }

                var remoteUrl = ExtractOutputUrl(resp);
                if (!string.IsNullOrEmpty(remoteUrl))
                {
                    var savePath = GetCachePath(".png");
                    api.DownloadImg(remoteUrl, savePath, dlResp =>
                    {
                        if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                        {
                            tcs.TrySetResult("图片生成完成。结果图片已保存到: " + savePath);
                        }
                        else
                        {
                            tcs.TrySetResult("错误: 图片生成成功但下载失败");
                        }
                    });
                }
                else
                {
                    // When no URL is found, the raw response is appended to the error so the
                    // unexpected shape is visible in the result.
                    tcs.TrySetResult("错误: 文生图未返回输出图片地址。原始响应: " + resp.RawData);
                }
            });

            return await AwaitWithTimeout(tcs.Task);
        }

        // ══════════════════ 图片描述生成 HTTP（QwenVL） ══════════════════

        private static async Task<string> HandleDescribeImage(string argsJson)
        {
            var imagePath = ParseStringArg(argsJson, "image_path");
            if (string.IsNullOrEmpty(imagePath))
                return "错误: 未提供图片路径 (image_path)";

            // 支持本地路径或 URL
            string tempDownloaded = null;
            // The URL case is handled here instead of through ResolveImagePathAsync so that the
            // downloaded copy is remembered in tempDownloaded and deleted after the request. A
            // local path is used in place and is never deleted.
            if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                tempDownloaded = await DownloadUrlToCacheAsync(imagePath);
                if (string.IsNullOrEmpty(tempDownloaded))
                    return $"错误: 图片下载失败: {imagePath}";
                imagePath = tempDownloaded;
            }
            else if (!File.Exists(imagePath))
            {
                return $"错误: 文件不存在: {imagePath}";
            }

            // — 图片准备：描述只需提取视觉信息，降到较低分辨率即可 —
            // 降分辨率可以减少 token、缩短推理时间
            var preparedImage = PrepareImageForAnalysis(imagePath);

            // The image sent is usually a smaller WebP or JPEG copy in the cache, or the original
            // path if preparation failed.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var api = new QwenVLImg2PromptAPI();

            api.predictions(preparedImage, resp =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "图片描述生成失败"));
                    return;
                }

                // 优先取 msg 字段（文本描述）
                var msg = resp.GetString("msg");
                // Fallback order is the msg string, then msg.content, then the whole RawData as
                // text. Some text is therefore reported whenever the response carries any at all.
                if (string.IsNullOrEmpty(msg) || msg == "")
                    msg = resp.GetString("msg.content");
                if (string.IsNullOrEmpty(msg) || msg == "")
                    msg = resp.RawData?.ToString() ?? "";

                if (!string.IsNullOrEmpty(msg) && msg != "")
                    tcs.TrySetResult("图片描述: " + msg);
                else
                    tcs.TrySetResult("错误: 未能获取到图片描述");
            }, false, false);

            // After this await, the temporary download is removed whether the description
            // succeeded, failed or timed out. A failed delete is swallowed, so it cannot change
            // the returned text.
            var result = await AwaitWithTimeout(tcs.Task);

            // 清理临时下载的图片
            try { if (tempDownloaded != null && File.Exists(tempDownloaded)) File.Delete(tempDownloaded); } catch { }

            return result;
        }

        /// <summary>
        /// 将远程 URL 下载到本地缓存目录（用于 describe_image 工具接收线上图片时转为本地文件）
        /// </summary>
        private static async Task<string> DownloadUrlToCacheAsync(string url)
        {
            try
            {
                // The extension comes from the URL path and falls back to .jpg; the 2–5 length
                // limit counts the dot. Examples: /img/a.png gives .png, /img/a.jpeg gives .jpeg,
                // and /img/a or a malformed URL (Uri throws, caught) gives .jpg.
                string ext = ".jpg";
                try
                {
                    var urlExt = Path.GetExtension(new Uri(url).AbsolutePath);
                    if (!string.IsNullOrEmpty(urlExt) && urlExt.Length >= 2 && urlExt.Length <= 5)
                        ext = urlExt;
                }
                catch { }

                var savePath = GetCachePath(ext);

                // The source completes with true only if the download reports no error and the
                // file exists. Any exception while starting the download ends in null through the
                // outer catch.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                new HttpUtils("").DownloadFile(url, savePath, resp =>
                {
                    tcs.TrySetResult(resp != null && !resp.isError && File.Exists(savePath));
                });
                var ok = await tcs.Task;
                return ok ? savePath : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 解析图片路径：支持本地路径、URL（自动下载到缓存）
        /// </summary>
        private static async Task<string> ResolveImagePathAsync(string imagePath)
        {
            // Null or empty input returns null immediately. The http/https prefixes are matched
            // case-insensitively, so an uppercase HTTPS address is downloaded too.
            if (string.IsNullOrEmpty(imagePath)) return null;
            if (imagePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                imagePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return await DownloadUrlToCacheAsync(imagePath);
            }
            return File.Exists(imagePath) ? imagePath : null;
        }

        // ══════════════════ 图像细节增强 HTTP ══════════════════

        private static async Task<string> HandleDetailEnhance(string argsJson)
        {
            var args = ParseArgs(argsJson);

            // Example: scale_factor 4 gives 4k, while 3, 1 or a missing value all become 2 and
            // give 2k.
            var scale = (int?)(args?["scale_factor"]?.Value<int>()) ?? 2; // 2x 或 4x
            // 仅支持 2 或 4，其余值按 2 处理
            if (scale != 2 && scale != 4) scale = 2;
            // scale_factor → target_resolution: 2 → "2k", 4 → "4k"
            var targetResolution = scale > 2 ? "4k" : "2k";

            // 收集所有待处理图片路径 (支持 image_paths 批量数组)
            var imagePaths = new List<string>();
            // Non-empty entries of image_paths are collected in their original order, and
            // duplicates inside the array are kept.
            if (args?["image_paths"] is JArray imgArr && imgArr.Count > 0)
            {
                foreach (var p in imgArr)
                {
                    var ps = p?.ToString();
                    if (!string.IsNullOrEmpty(ps)) imagePaths.Add(ps);
                }
            }
            // 向后兼容 image_path 单张
            var imagePath = ParseStringArg(argsJson, "image_path");
            // A separate image_path is placed first unless the array already holds the identical
            // string. Example: image_path a.png with image_paths [b.png, a.png] stays [b.png,
            // a.png], while with [b.png] it becomes [a.png, b.png].
            if (!string.IsNullOrEmpty(imagePath) && !imagePaths.Contains(imagePath))
                imagePaths.Insert(0, imagePath);

            if (imagePaths.Count == 0)
                return "错误: 未提供图片路径 (image_path 或 image_paths)";

            // 解析并校验每张图片路径
            for (int k = 0; k < imagePaths.Count; k++)
            {
                // Every path is resolved before any upload, and the first one that cannot be found
                // or downloaded aborts the whole call, so nothing is submitted for a partly valid
                // batch.
                var resolved = await ResolveImagePathAsync(imagePaths[k]);
                if (string.IsNullOrEmpty(resolved))
                    return $"错误: 图片不存在或下载失败: {imagePaths[k]}";
                imagePaths[k] = resolved;
            }

            // 单张：直接执行（向后兼容）
            if (imagePaths.Count == 1)
                return await DetailEnhanceSingle(imagePaths[0], targetResolution);

            // -- 批量：依次提交所有图片 --
            var token = Config.get()?.UserBaseInfo?.Token ?? "";
            // Batch mode mirrors multi-angle: sequential submits with a 3 s gap, then in-order
            // reply collection, then concurrent polling and download.
            var submitEntries = new List<(string fileName, TaskCompletionSource<ResponseData> submitTcs)>();
            var errors = new List<string>();

            for (int i = 0; i < imagePaths.Count; i++)
            {
                // 各图片提交之间保留 3s 间隔，避免请求过于集中
                if (i > 0) await Task.Delay(3000);

                // Each image is limited to a 2048 px long side and written to a .jpg cache file
                // when it is oversized or not JPEG. fileName comes from the resolved path, so for
                // URL inputs it is the random cache name.
                var upPath = PrepareImageForUpload(imagePaths[i], 2048);
                var fileName = Path.GetFileName(imagePaths[i]);
                var uploadForm = new Dictionary<string, object>
                {
                    ["target_resolution"] = targetResolution,
                    ["_FILE_"] = new Dictionary<string, object> { ["input_image"] = upPath },
                };
                if (!string.IsNullOrEmpty(token)) uploadForm["token"] = token;

                var submitTcs = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
                new HttpUtils("https://imaging-service.example/api/editfunctions").PostForm("/image_upscale", uploadForm,
                    resp => { submitTcs.TrySetResult(resp); }, null);

                submitEntries.Add((fileName, submitTcs));
                Trace.WriteLine($"[DesignTools] detail_enhance 批量已发出请求 ({i + 1}/{imagePaths.Count}) {fileName}");
            }

            // 收集每张任务 ID（超时/空响应记入 errors），每个提交最长等待 60s。
            var tasks = new List<(string fileName, string taskId)>();

            for (int i = 0; i < submitEntries.Count; i++)
            {
                var (fileName, submitTcs) = submitEntries[i];
                var label = $"图{i + 1}({fileName})";

                ResponseData submitResp;
                // Each reply wait is 60 s, counted from the start of that wait, not from when the
                // request was sent.
                if (await Task.WhenAny(submitTcs.Task, Task.Delay(60000)) == submitTcs.Task)
                    submitResp = await submitTcs.Task;
                else
                {
                    errors.Add($"{label} 提交超时");
                    continue;
                }

                if (submitResp == null || submitResp.isError)
                {
                    errors.Add($"{label} {(submitResp?.ErrorInfo ?? "提交失败")}");
                    continue;
                }

                // code 不为 1 时视为失败，记入错误后继续
                var code = submitResp.GetInt("code");
                // This endpoint signals success with code 1, unlike the negative-status check used
                // for multi-angle, so any other code counts as failure.
                if (code != 1)
                {
                    var msg = submitResp.GetString("msg");
                    errors.Add($"{label} {(!string.IsNullOrEmpty(msg) ? msg : "服务端返回错误")}");
                    continue;
                }

                var taskId = ParseTaskId(submitResp);
                if (string.IsNullOrEmpty(taskId))
                {
                    errors.Add($"{label} 未获取到任务ID");
                    Trace.WriteLine($"[DesignTools] detail_enhance 未获取到任务ID ({fileName})，RawData: {submitResp.RawData}");
                    continue;
                }

                tasks.Add((fileName, taskId));
                Trace.WriteLine($"[DesignTools] detail_enhance 已提交 ({fileName}) → taskId={taskId}");
            }

            if (tasks.Count == 0)
            {
                return $"错误: 所有图片提交均失败。{string.Join("; ", errors)}";
            }

            // -- 并发轮询 + 下载 --
            var dlTasks = tasks.Select((t, i) =>
                DetailEnhancePollAndDownload(i + 1, t.fileName, t.taskId, token, targetResolution)
            );
            // dlTasks is a lazy Select. Task.WhenAll enumerates it once, which is the moment every
            // poll-and-download unit starts, and all of them then run concurrently.
            var results = await Task.WhenAll(dlTasks);

            var sb = new System.Text.StringBuilder();
            int ok = 0;
            foreach (var (success, line) in results)
            {
                sb.AppendLine(line);
                if (success) ok++;
            }
            foreach (var e in errors) sb.AppendLine($"错误: {e}");
            // The denominator is imagePaths.Count, so images that failed at submit count against
            // the total. Example: three images at 2x, one rejected and two downloaded, gives 2/3
            // with 2K, since ToUpper turns 2k into 2K.
            sb.Insert(0, $"批量高清放大完成: {ok}/{imagePaths.Count} 张成功（{targetResolution.ToUpper()}）\n");

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// 单张图片细节增强
        /// </summary>
        private static async Task<string> DetailEnhanceSingle(string imagePath, string targetResolution)
        {
            // The single-image path uses the same 2048 px preparation and 60 s submit wait as the
            // batch. However, it returns one sentence, and each error returns immediately.
            var upPath = PrepareImageForUpload(imagePath, 2048);
            var token = Config.get()?.UserBaseInfo?.Token ?? "";

            var submitTcs = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
            var uploadForm = new Dictionary<string, object>
            {
                ["target_resolution"] = targetResolution,
                ["_FILE_"] = new Dictionary<string, object> { ["input_image"] = upPath },
            };
            if (!string.IsNullOrEmpty(token))
                uploadForm["token"] = token;

            new HttpUtils("https://imaging-service.example/api/editfunctions").PostForm("/image_upscale", uploadForm,
                resp => { submitTcs.TrySetResult(resp); }, null);

            ResponseData submitResp;
            if (await Task.WhenAny(submitTcs.Task, Task.Delay(60000)) == submitTcs.Task)
                submitResp = await submitTcs.Task;
            else
                return "错误: 提交细节增强任务超时";

            if (submitResp == null || submitResp.isError)
                return "错误: " + (submitResp?.ErrorInfo ?? "提交细节增强任务失败");

            // code 不为 1 时直接返回错误
            if (submitResp.GetInt("code") != 1)
            {
                var msg = submitResp.GetString("msg");
                return "错误: " + (!string.IsNullOrEmpty(msg) ? msg : "服务端返回错误");
            }

            var taskId = ParseTaskId(submitResp);
            if (string.IsNullOrEmpty(taskId))
            {
                Trace.WriteLine($"[DesignTools] detail_enhance 未获取到任务ID，RawData: {submitResp.RawData}");
                return "错误: 未获取到任务ID";
            }

            Trace.WriteLine($"[DesignTools] detail_enhance 任务已提交，taskId={taskId}");

            // Polls every 4000 ms for up to 75 attempts, about 5 minutes. This handler is not
            // wrapped in AwaitWithTimeout, so the 180 s cap does not apply here.
            var r = await ToolHelpers.PollStatusAsync(
                cb => {
                    var form = new Dictionary<string, string> { { "id", taskId } };
                    if (!string.IsNullOrEmpty(token)) form["token"] = token;
                    new HttpUtils("https://imaging-service.example/api/editfunctions")
                        .Post("/query", form, resp => cb(resp), null);
                }, 4000, 75);

            if (r == null || r.isError)
                return "错误: " + (r?.ErrorInfo ?? "细节增强任务失败");

            var outputUrl = ExtractOutputUrl(r);
            if (string.IsNullOrEmpty(outputUrl))
                return "错误: 任务完成但未返回输出图片地址";

            // ToolHelpers.DownloadToCache receives a delegate that performs the actual HttpUtils
            // download, plus the .png extension. Success is judged here by a non-empty path that
            // exists on disk.
            var dlPath = await ToolHelpers.DownloadToCache(
                (url, path, cb) => new HttpUtils("").DownloadFile(url, path, cb),
                outputUrl, ".png");

            if (!string.IsNullOrEmpty(dlPath) && File.Exists(dlPath))
                return $"细节增强完成（放大到{targetResolution.ToUpper()}）。结果图片已保存到: {dlPath}";
            return "错误: 下载结果图片失败";
        }

        /// <summary>
        /// 批量细节增强中单张图片的轮询 + 下载单元
        /// 复用 multi_angle 中的 PollAndDownloadSingle 模式
        /// </summary>
        private static async Task<(bool, string)> DetailEnhancePollAndDownload(
            int index, string fileName, string taskId, string token, string targetResolution)
        {
            // The label combines the 1-based position in the submitted task list with the file
            // name, for example 图2(b.png).
            var label = $"图{index}({fileName})";
            // Catching everything keeps one failing image from faulting the Task.WhenAll in
            // HandleDetailEnhance; the exception message becomes that image's line instead.
            try
            {
                var r = await ToolHelpers.PollStatusAsync(
                    cb =>
                    {
                        var form = new Dictionary<string, string> { { "id", taskId } };
                        if (!string.IsNullOrEmpty(token)) form["token"] = token;
                        new HttpUtils("https://imaging-service.example/api/editfunctions")
                            .Post("/query", form, cb, null);
                    }, 4000, 75);

                if (r == null || r.isError)
                    return (false, label + " 错误: " + (r?.ErrorInfo ?? "任务失败"));

                var outputUrl = ExtractOutputUrl(r);
                if (string.IsNullOrEmpty(outputUrl))
                    return (false, label + " 错误: 任务完成但未返回输出图片地址");

                var savePath = GetCachePath(".png");

                var dlTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                new HttpUtils("").DownloadFile(outputUrl, savePath, dlResp =>
                {
                    dlTcs.TrySetResult(dlResp != null && !dlResp.isError && File.Exists(savePath));
                });

                bool ok;
                // The download gets its own 60 s limit, counted from the end of polling.
                if (await Task.WhenAny(dlTcs.Task, Task.Delay(60000)) == dlTcs.Task)
                    ok = await dlTcs.Task;
                else
                    return (false, label + " 错误: 下载超时");

                if (ok)
                    return (true, $"{label} 放大到{targetResolution.ToUpper()}完成，已保存到: {savePath}");

                return (false, label + " 错误: 下载结果图片失败");
            }
            catch (Exception ex)
            {
                return (false, label + " 错误: " + ex.Message);
            }
        }

        // ══════════════════ obj_multiview 6视图生成 HTTP ══════════════════

        private static async Task<string> HandleGenerate6View(string argsJson)
        {
            var imagePath = ParseStringArg(argsJson, "image_path");
            if (string.IsNullOrEmpty(imagePath))
                return "错误: 未提供图片路径 (image_path)";

            var resolvedPath = await ResolveImagePathAsync(imagePath);
            if (string.IsNullOrEmpty(resolvedPath))
                return "错误: 图片不存在或下载失败: " + imagePath;
            imagePath = resolvedPath;

            // — 仅当超大(>1536)时缩小 —
            var upPath = PrepareImageForUpload(imagePath, 1536);

            // Six-view generation submits the prepared image, then polls and downloads in a
            // background task. tcs carries the single final message back to this caller.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            // _FILE_ 把 input_image 按 multipart 文件上传
            var form = new Dictionary<string, object>
            {
                ["_FILE_"] = new Dictionary<string, object> { ["input_image"] = upPath },
            };
            var token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                form["token"] = token;
            new HttpUtils("https://imaging-service.example/api/editfunctions").PostForm("/obj_multiview", form, resp =>
            {
                if (resp.isError)
                {
                    tcs.TrySetResult("错误: " + (resp.ErrorInfo ?? "提交6视图生成任务失败"));
                    return;
                }

                var taskId = ParseTaskId(resp);
                if (string.IsNullOrEmpty(taskId))
                {
                    tcs.TrySetResult("错误: 未获取到任务ID");
                    return;
                }

                // The HTTP callback is a plain lambda that cannot await, so polling is handed to
                // Task.Run. The discard means nothing awaits that task directly; only tcs reports
                // its outcome, including exceptions through the catch below.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // 3000 ms × 60 attempts is about 180 s, the same as TOOL_TIMEOUT_MS.
                        // Because submit time also falls inside that window, the outer timeout
                        // message can appear before the poller gives up.
                        var r = await ToolHelpers.PollStatusAsync(cb =>
                        {
                            var pollForm = new Dictionary<string, string> { { "id", taskId } };
                            // The token is re-read from Config on every poll rather than captured
                            // once, so a token that changes during the wait is picked up.
                            var authToken = Config.get()?.UserBaseInfo?.Token ?? "";
                            if (!string.IsNullOrEmpty(authToken)) pollForm["token"] = authToken;
                            new HttpUtils("https://imaging-service.example/api/editfunctions")
                                .Post("/query", pollForm, cb, null);
                        }, intervalMs: 3000, maxAttempts: 60); // 每 3s 轮询一次，最多 60 次

                        if (r.isError)
                        {
                            tcs.TrySetResult("错误: " + (r.ErrorInfo ?? "6视图生成失败"));
                            return;
                        }

                        var remoteUrl = ExtractOutputUrl(r);
                        if (string.IsNullOrEmpty(remoteUrl))
                        {
                            tcs.TrySetResult("错误: 任务完成但未返回输出图片地址");
                            return;
                        }

                        var savePath = GetCachePath(".png");
                        new HttpUtils("").DownloadFile(remoteUrl, savePath, dlResp =>
                        {
                            if (dlResp != null && !dlResp.isError && File.Exists(savePath))
                            {
                                tcs.TrySetResult("6视图生成完成。结果图片已保存到: " + savePath);
                            }
                            else
                            {
                                tcs.TrySetResult("错误: 下载6视图结果图片失败");
                            }
                        });
                    }
                    catch (Exception e)
                    {
                        tcs.TrySetResult("错误: 6视图生成失败: " + e.Message);
                    }
                });
            });

            return await AwaitWithTimeout(tcs.Task);
        }

        // ══════════════════ 内部辅助方法 ══════════════════

        /// <summary>
        /// 为长任务工具包一层超时（兜底防止意外挂起）
        /// </summary>
        private static async Task<string> AwaitWithTimeout(Task<string> task)
        {
            // Task.Delay(TOOL_TIMEOUT_MS) races the work. When the delay wins, the work task keeps
            // running unobserved, and this returns a fixed timeout message instead of throwing.
            var winner = await Task.WhenAny(task, Task.Delay(TOOL_TIMEOUT_MS));
            if (winner == task) return await task;
            return "错误: 操作超时（超过3分钟未完成），请稍后重试";
        }

        /// <summary>
        /// 从 HTTP 响应中提取任务 ID
        /// </summary>
        private static string ParseTaskId(ResponseData resp)
        {
            // Looks for the ID under msg.id first, then under a top-level id. If both are empty it
            // returns null, so callers can test with string.IsNullOrEmpty.
            var taskId = resp.GetString("msg.id");
            if (string.IsNullOrEmpty(taskId) || taskId == "")
                taskId = resp.GetString("id");
            if (string.IsNullOrEmpty(taskId) || taskId == "")
                return null;
            return taskId;
        }

        /// <summary>
        /// 从 HTTP 响应中提取输出 URL
        /// </summary>
        private static string ExtractOutputUrl(ResponseData resp)
        {
            // Four lookups run in order: msg.output as a string, the first element of msg.output
            // as an array, output as a string, then the first element of output. The first
            // non-empty value wins, and if none is found the method returns null.
            var url = resp.GetString("msg.output");
            if (string.IsNullOrEmpty(url) || url == "")
            {
                var arr = resp.GetArray("msg.output");
                if (arr != null && arr.Count > 0) url = arr[0]?.ToString();
            }
            if (string.IsNullOrEmpty(url) || url == "")
                url = resp.GetString("output");
            if (string.IsNullOrEmpty(url) || url == "")
            {
                var arr = resp.GetArray("output");
                if (arr != null && arr.Count > 0) url = arr[0]?.ToString();
            }
            if (string.IsNullOrEmpty(url) || url == "")
                return null;
            return url;
        }

        /// <summary>
        /// 获取缓存临时文件路径
        /// </summary>
        private static string GetCachePath(string ext)
        {
            // The folder is cache under the application base directory, created on first use. Each
            // file name is a 10-length string from ComUtils.GenRandNumString followed by ext.
            string cacheDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
            if (!Directory.Exists(cacheDir))
                Directory.CreateDirectory(cacheDir);
            return Path.Combine(cacheDir, ComUtils.GenRandNumString(10) + ext);
        }

        /// <summary>
        /// 上传前将图片缩放到 maxLongSide 以内，并统一转为 JPEG 以减小上传体积。
        /// <para/>
        /// 若缩放/转码失败，则回退返回原图。
        /// </summary>
        private static string PrepareImageForUpload(string imagePath, int maxLongSide)
        {
            try
            {
                // 读取原图尺寸
                var src = new System.Windows.Media.Imaging.BitmapImage();
                // BitmapImage is loaded only to read the pixel size. OnLoad reads the whole image
                // during EndInit, and Freeze makes the object read-only. UriKind.Absolute makes a
                // relative path throw, and the catch then returns the original path.
                src.BeginInit();
                src.UriSource = new Uri(imagePath, UriKind.Absolute);
                src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                src.EndInit();
                src.Freeze();

                int longSide = Math.Max(src.PixelWidth, src.PixelHeight);
                // 判断是否需要重编码：当尺寸超限，或当前后缀不是 JPEG 时则重编码
                string ext = Path.GetExtension(imagePath).ToLower();
                bool isJpeg = ext == ".jpg" || ext == ".jpeg";
                // Examples with maxLongSide 1536: a 1200×800 .jpg is returned untouched, a
                // 1200×800 .png is re-encoded, and a 3000×2000 file of any type is resized. The
                // extension check is case-insensitive through ToLower.
                if (longSide <= maxLongSide && isJpeg)
                    return imagePath; // 尺寸已足够小且已为 JPEG，直接使用原图

                // outPath has a .jpg name in both branches. The else branch passes longSide itself
                // as the limit, so the size stays the same and only the file written changes.
                string outPath = GetCachePath(".jpg");
                if (longSide > maxLongSide)
                {
                    ImageUtils.ResizeImageByMaxLenAndSave(imagePath, maxLongSide, outPath);
                }
                else
                {
                    // 尺寸不超限但格式非 JPEG（如 PNG/WebP）→ 按原尺寸重编码为 JPEG
                    ImageUtils.ResizeImageByMaxLenAndSave(imagePath, longSide, outPath);
                }
                // If ImageUtils wrote no file, control falls through to returning the original
                // path, just as it does after any exception.
                if (File.Exists(outPath))
                {
                    Trace.WriteLine($"[DesignTools] PrepareUpload: {src.PixelWidth}x{src.PixelHeight} → JPG max {maxLongSide}px ({new FileInfo(outPath).Length / 1024}KB)");
                    return outPath;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[DesignTools] PrepareUpload failed: {ex.Message}");
            }
            return imagePath;
        }

        /// <summary>
        /// 图片描述模式的图片准备 —— 仅降低分辨率（长边默认 960），优先输出 WebP，
        /// WebP 不可用时降级为 JPEG；失败则返回原图。
        /// </summary>
        private static string PrepareImageForAnalysis(string imagePath, int maxLongSide = 960)
        {
            try
            {
                var src = new System.Windows.Media.Imaging.BitmapImage();
                src.BeginInit();
                src.UriSource = new Uri(imagePath, UriKind.Absolute);
                src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                src.EndInit();
                src.Freeze();

                int origW = src.PixelWidth;
                int origH = src.PixelHeight;
                int longSide = Math.Max(origW, origH);

                // 计算缩放比例（仅缩小，不放大）
                double scale = longSide > maxLongSide ? (double)maxLongSide / longSide : 1.0;

                // WPF 原生缩放
                System.Windows.Media.Imaging.BitmapSource scaledBmp = src;
                // Example: a 1920×1080 image with the default 960 gives scale 0.5 and a 960×540
                // TransformedBitmap, while an 800×600 image keeps scale 1.0 and uses the source
                // bitmap itself.
                if (scale < 1.0)
                {
                    scaledBmp = new System.Windows.Media.Imaging.TransformedBitmap(
                        src, new System.Windows.Media.ScaleTransform(scale, scale));
                    scaledBmp.Freeze();
                }

                // -- 优先 WebP，不可用时降级 JPEG --
                // 先写 PNG 进 MemoryStream，再用 System.Drawing.Bitmap 转 WebP
                string savePath = GetCachePath(".webp");
                // WPF encodes the bitmap as PNG into memory so that System.Drawing.Bitmap can read
                // it. This is needed because the WebP attempt goes through GDI+ encoders, which
                // take a System.Drawing image.
                using (var ms = new System.IO.MemoryStream())
                {
                    var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaledBmp));
                    png.Save(ms);
                    ms.Position = 0;

                    using (var bmp = new System.Drawing.Bitmap(ms))
                    {
                        // 尝试 WebP 格式
                        var webpCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders()
                            .FirstOrDefault(c => c.MimeType == "image/webp");
                        // The WebP encoder is chosen by MIME type among the installed GDI+
                        // encoders, at quality 80. When none is found, execution leaves the using
                        // blocks and tries JPEG.
                        if (webpCodec != null)
                        {
                            var ep = new System.Drawing.Imaging.EncoderParameters(1);
                            ep.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                                System.Drawing.Imaging.Encoder.Quality, 80L);
                            bmp.Save(savePath, webpCodec, ep);
                            Trace.WriteLine($"[DesignTools] PrepareImage: {origW}x{origH} → {(int)(origW * scale)}x{(int)(origH * scale)} webp ({new System.IO.FileInfo(savePath).Length / 1024}KB)");
                            return savePath;
                        }
                    }
                }

                // JPEG 降级路径
                if (scale < 1.0)
                {
                    // The JPEG fallback runs only when downscaling is needed, so a small image
                    // with no WebP encoder returns the original path. ResizeImageByMaxLenAndSave
                    // works from the original file, not from scaledBmp.
                    string jpgPath = GetCachePath(".jpg");
                    ImageUtils.ResizeImageByMaxLenAndSave(imagePath, maxLongSide, jpgPath);
                    if (File.Exists(jpgPath))
                    {
                        Trace.WriteLine($"[DesignTools] PrepareImage: WebP不可用, 降级JPEG {origW}x{origH} → {maxLongSide}px");
                        return jpgPath;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[DesignTools] PrepareImage failed: {ex.Message}");
            }
            return imagePath; // 失败则返回原图
        }

        /// <summary>
        /// 从 JSON 参数中解析字符串参数
        /// </summary>
        private static string ParseStringArg(string argsJson, string key)
        {
            try
            {
                // Blank input returns null without parsing. Malformed JSON, or a top-level value
                // that is not an object, makes JObject.Parse throw, which is logged and also
                // yields null.
                if (string.IsNullOrWhiteSpace(argsJson)) return null;
                var jo = JObject.Parse(argsJson);
                return jo?[key]?.ToString();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[DesignTools] ParseStringArg error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Unlike ParseStringArg, this returns an empty JObject on blank or malformed input, so
        /// handlers can index the result without null checks.
        /// </summary>
        private static JObject ParseArgs(string argsJson)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(argsJson)) return new JObject();
                return JObject.Parse(argsJson);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[DesignTools] ParseArgs error: " + ex.Message);
                return new JObject();
            }
        }
    }
}
