using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Common helpers for adapting HttpUtils callbacks into async tool calls.
    /// </summary>
    public static class ToolHelpers
    {
        /// <summary>
        /// Default timeout for tool operations (3 minutes)
        /// </summary>
        public const int TOOL_TIMEOUT_MS = 180000;

        /// <summary>
        /// Await a task with a timeout. Returns an error message if the timeout expires.
        /// </summary>
        public static async Task<string> AwaitWithTimeout(Task<string> task, int timeoutMs = TOOL_TIMEOUT_MS)
        {
            var timeoutTask = Task.Delay(timeoutMs);
            // The losing task is not canceled; on timeout the original work keeps running and its
            // result is ignored.
            if (await Task.WhenAny(task, timeoutTask) == task)
                return await task;
            // The message says 3 minutes whatever timeoutMs was passed.
            return "错误: 操作超时（超过3分钟未完成），请稍后重试";
        }

        /// <summary>
        /// Extract task ID from response (supports msg.id, id)
        /// </summary>
        public static string ParseTaskId(ResponseData resp)
        {
            // msg.id is preferred; the top-level id is a fallback.
            var taskId = resp.GetString("msg.id");
            if (string.IsNullOrEmpty(taskId) || taskId == "") taskId = resp.GetString("id");
            if (string.IsNullOrEmpty(taskId) || taskId == "") return null;
            return taskId;
        }

        /// <summary>
        /// Extract output URL from task result (supports msg.output string/array, output string/array)
        /// </summary>
        public static string ExtractOutputUrl(ResponseData resp)
        {
            // Try msg.output as string, then msg.output[0]
            var output = resp.GetString("msg.output");
            // Order tried: msg.output string, msg.output[0], output string, output[0]; the first
            // non-empty one wins.
            if (string.IsNullOrEmpty(output) || output == "")
            {
                var outputArray = resp.GetArray("msg.output");
                if (outputArray != null && outputArray.Count > 0)
                    output = outputArray[0]?.ToString();
            }
            // Try output as string at top level
            if (string.IsNullOrEmpty(output) || output == "")
            {
                output = resp.GetString("output");
            }
            // Try output[0] as array at top level
            if (string.IsNullOrEmpty(output) || output == "")
            {
                var outputArray2 = resp.GetArray("output");
                if (outputArray2 != null && outputArray2.Count > 0)
                    output = outputArray2[0]?.ToString();
            }
            if (string.IsNullOrEmpty(output) || output == "") return null;
            return output;
        }

        /// <summary>
        /// Generate a cache file path with random suffix
        /// </summary>
        public static string GetCachePath(string ext)
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // The random 10-digit name keeps parallel downloads from overwriting each other in the
            // shared cache folder.
            return Path.Combine(dir, ComUtils.GenRandNumString(10) + ext);
        }

        /// <summary>
        /// Parse a string argument from a JSON args string.
        /// Returns null if parsing fails or key is missing.
        /// </summary>
        public static string ParseStringArg(string argsJson, string key)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(argsJson)) return null;
                var obj = JObject.Parse(argsJson);
                // A key holding an object or array comes back as its JSON text, not null.
                return obj?[key]?.ToString();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[ToolHelpers] ParseStringArg error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Parse the full args JSON and return the root JObject.
        /// Returns an empty JObject if parsing fails.
        /// </summary>
        public static JObject ParseArgs(string argsJson)
        {
            try
            {
                // Callers always get a JObject, never null, so missing keys read as null tokens
                // rather than throwing.
                if (string.IsNullOrWhiteSpace(argsJson)) return new JObject();
                return JObject.Parse(argsJson);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[ToolHelpers] ParseArgs error: " + ex.Message);
                return new JObject();
            }
        }

        /// <summary>
        /// Poll task status until succeeded/failed or max attempts reached.
        /// </summary>
        public static async Task<ResponseData> PollStatusAsync(Action<HttpUtils.ResponseEvent> queryAction,
            int intervalMs = 3000, int maxAttempts = 60)
        {
            // With defaults, at least 60 tries 3 s apart, about 3 minutes plus query time.
            for (int i = 0; i < maxAttempts; i++)
            {
                var tcs = new TaskCompletionSource<ResponseData>(TaskCreationOptions.RunContinuationsAsynchronously);
                queryAction(resp =>
                {
                    tcs.TrySetResult(resp);
                });

                // Wait for result or individual timeout (30s per query)
                var completed = await Task.WhenAny(tcs.Task, Task.Delay(30000));
                if (completed == tcs.Task)
                {
                    var result = await tcs.Task;
                    if (result != null && result.RawData != null)
                    {
                        var status = result.GetString("msg.status");
                        if (string.IsNullOrEmpty(status)) status = result.GetString("status");
                        // Status is compared exactly and case-sensitively; any other value,
                        // including none, keeps polling.
                        if (status == "succeeded")
                            return result;
                        if (status == "failed" || status == "canceled")
                        {
                            // Failed and canceled are returned as errors, using msg.error when
                            // present and a fixed message otherwise.
                            result.isError = true;
                            result.ErrorInfo = result.GetString("msg.error");
                            if (string.IsNullOrEmpty(result.ErrorInfo))
                                result.ErrorInfo = status == "failed" ? "任务失败" : "任务已取消";
                            return result;
                        }
                    }
                    // A null or empty reply also waits before the next try.
                    await Task.Delay(intervalMs);
                }
            }
            return new ResponseData { isError = true, ErrorInfo = "轮询超时" };
        }

        /// <summary>
        /// Download a file from URL and cache it locally.
        /// Returns the cached file path, or null if download fails.
        /// </summary>
        public static async Task<string> DownloadToCache(Action<string, string, HttpUtils.ResponseEvent> downloadAction,
            string url, string ext)
        {
            var savePath = GetCachePath(ext);
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            downloadAction(url, savePath, resp =>
            {
                // Success needs both a non-error reply and the file on disk at savePath.
                if (resp != null && !resp.isError && File.Exists(savePath))
                {
                    tcs.TrySetResult(savePath);
                }
                else
                {
                    tcs.TrySetResult(null);
                }
            });
            // On timeout this returns null, like any other failure.
            if (await Task.WhenAny(tcs.Task, Task.Delay(TOOL_TIMEOUT_MS)) == tcs.Task)
                return await tcs.Task;
            return null;
        }
    }
}
