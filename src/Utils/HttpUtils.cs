/*
 * Sends API requests through one shared HttpClient. Every request method ends in exec, which
 * applies the timer and cancellation, adds headers, and either buffers the whole body or hands the
 * open response to a reader. Most methods build the request inside Task.Run and deliver the
 * ResponseData through onCaller and answer; streaming and download paths also push partial data
 * through MsgBroadcaster. Every URL passes through fullUrl and serviceBase, and ownToken decides
 * whether the login token is attached. Bodies come from any object turned into a JObject and
 * flattened by fields() into text values, plus file parts for multipart.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// 云端接口的 HTTP 客户端。path 拼在 apiBase 之后，完整的 http(s) 地址原样使用。
    /// 每个请求在工作线程执行，结果以 ResponseData 回调（RawData 为响应文本并按 JSON 解析），失败时 isError=true、ErrorInfo 为原因；
    /// 回调在发起请求时的同步上下文上执行（界面线程发起的在界面线程），没有上下文时在工作线程上。
    /// 已登录时发往本接口主机的请求头带 token。设置环境变量 AIDT_SERVICE_BASE（如 http://127.0.0.1:5055）时，所有请求改发到该地址，路径和参数不变。
    /// 表单约定：Post 为 urlencoded；PostForm 为 multipart，其中 "_FILE_" 项是 字段名→本地文件路径（或路径数组）的表，按文件上传。
    /// </summary>
    public class HttpUtils
    {
        public delegate void ResponseEvent(ResponseData resp);

        /// <summary>
        /// fields() leaves out both reserved keys. formRequest turns _FILE_ into file parts and
        /// copies _TIMEOUT_ into the request's Properties, where exec reads it.
        /// </summary>
        private const string FileKey = "_FILE_";
        private const string TimeoutKey = "_TIMEOUT_";  // 表单里的本次请求超时（毫秒）
        /// <summary>
        /// The timeout is infinite on the static client because each call enforces its own limit
        /// with a linked token in exec. All instances share this one client.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string apiBase;
        private int timeoutSeconds = 100;
        /// <summary>
        /// Replaced rather than reset on cancel: running requests keep the old token and stop,
        /// while later ones pick up the fresh source.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        public HttpUtils(string apiBase)
        {
            this.apiBase = apiBase ?? "";
        }

        // 超时（秒），对之后的请求生效；流式和下载只限制到收到响应头
        public void SetTimeout(int seconds)
        {
            timeoutSeconds = seconds;
        }

        // 取消本实例所有进行中的请求
        public void CancelRequest()
        {
            // Exchange installs the fresh source before the old one is cancelled, so requests
            // started after this call are unaffected.
            Interlocked.Exchange(ref cts, new CancellationTokenSource()).Cancel();
        }

        public static bool isHttpUrl(string url)
        {
            return url != null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        }

        public void Get(string path, ResponseEvent responseEvent)
        {
            Get(path, null, responseEvent);
        }

        // data 的字段作为查询参数
        public void Get(string path, object data, ResponseEvent responseEvent)
        {
            run(() =>
            {
                var pairs = new List<string>();
                // Keys and values are escaped with EscapeDataString; for example, {q:"a b", n:2}
                // becomes q=a%20b&n=2.
                foreach (var kv in fields(toJObject(data)))
                {
                    pairs.Add(Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value));
                }
                string query = string.Join("&", pairs);
                string url = fullUrl(path);
                // A path that already has a query gets &, so 'list?x=1' plus page=2 yields
                // 'list?x=1&page=2'.
                if (query.Length > 0) url += (url.Contains("?") ? "&" : "?") + query;
                return new HttpRequestMessage(HttpMethod.Get, url);
            }, responseEvent, null, ownToken(path));
        }

        public void Post(string path, object data, ResponseEvent responseEvent, Dictionary<string, string> header = null)
        {
            run(() => new HttpRequestMessage(HttpMethod.Post, fullUrl(path)) { Content = new FormUrlEncodedContent(fields(toJObject(data))) }, responseEvent, header, ownToken(path));
        }

        public void PostForm(string path, object data, ResponseEvent responseEvent, Dictionary<string, string> header = null)
        {
            run(() => formRequest(path, data, null, null), responseEvent, header, ownToken(path));
        }

        public Task<ResponseData> PostJSON(string path, string json)
        {
            // Returns the task instead of calling back, so no context switch happens. exec runs
            // build synchronously on the caller's thread up to its first await.
            return exec(() => jsonRequest(path, json), null, ownToken(path));
        }

        /// <summary>
        /// Ollama 式的流式聊天：响应每行一个 JSON 片段，逐行经 MsgBroadcaster.UpdateChatStream 发给聊天界面；
        /// 每行前询问 cancelEvent，返回 true 即停止。请求失败时发一个带错误文本、done=true 的片段结束这次回复（主动取消除外）。
        /// </summary>
        public void PostJSONChatStream(string path, string json, AIAssitAPI.ChatCancelEventHandler cancelEvent)
        {
            // Captured at the call so that a later CancelRequest, which cancels this source,
            // suppresses the error chunk below.
            CancellationToken ct = cts.Token;
            string token = ownToken(path);
            Task.Run(async () =>
            {
                // When cancelEvent returns true, readLines ends normally, so the result is not an
                // error and no error chunk follows.
                ResponseData resp = await exec(() => jsonRequest(path, json), null, token, (res, rct) => readLines(res, rct, line =>
                {
                    if (cancelEvent != null && cancelEvent(this)) return false;
                    MsgBroadcaster.UpdateChatStream(line);
                    return true;
                }));
                // A user cancel sends nothing more. A timeout, network failure or HTTP error
                // status still ends the reply with its error text.
                if (resp.isError && !ct.IsCancellationRequested)
                {
                    // Uses the same shape as a streamed line, with message.content and done, so
                    // the listener treats it as the final piece of the reply.
                    var chunk = new JObject { ["message"] = new JObject { ["role"] = "assistant", ["content"] = resp.GetErrorInfo() }, ["done"] = true };
                    MsgBroadcaster.UpdateChatStream(chunk.ToString(Formatting.None));
                }
            });
        }

        // 下载到 savePath（自动建目录），成功时 RawData 为 savePath；失败时删除不完整的文件
        public void DownloadFile(string url, string savePath, ResponseEvent responseEvent)
        {
            string token = ownToken(url);
            responseEvent = onCaller(responseEvent);
            Task.Run(async () => answer(responseEvent, await download(url, savePath, token, null)));
        }

        /// <summary>
        /// 下载并经 MsgBroadcaster.UpdateDownloadProgressEvent 报告进度（百分比、KB/s、fromTag）：
        /// 文件写完后报 100，失败报 -1。
        /// </summary>
        public void DownloadFileProgress(string url, string savePath, string fromTag)
        {
            string token = ownToken(url);
            Task.Run(async () =>
            {
                // A non-null tag switches on progress reporting inside download, so an empty
                // string still reports.
                ResponseData resp = await download(url, savePath, token, fromTag ?? "");
                // Success needs no report here because download itself sends 100 once the file is
                // closed.
                if (resp.isError)
                    MsgBroadcaster.UpdateDownloadProgressEvent(-1, 0, fromTag ?? "");
            });
        }

        /// <summary>
        /// 读取文本流（如 SSE），逐行经 MsgBroadcaster.HttpStringStreamEvent 以 tag 发出（Success）；
        /// 遇到以 tag.EndFlag 开头的行或流结束时发 Finished，出错时发 Error（StringData 为原因）。回调收到全部文本。
        /// </summary>
        public void GetStream(string url, HttpStreamTagData tag, ResponseEvent responseEvent)
        {
            string token = ownToken(url);
            responseEvent = onCaller(responseEvent);
            Task.Run(async () => answer(responseEvent, await stream(() => new HttpRequestMessage(HttpMethod.Get, fullUrl(url)), tag, null, token)));
        }

        // 上传文件（multipart，字段名 field），响应按 GetStream 的方式逐行发出
        public void UploadFileStream(string path, string field, string file, HttpStreamTagData tag, ResponseEvent responseEvent, string token, Dictionary<string, string> header)
        {
            // Only null falls back to the login token. An empty string sends no token, since
            // addHeaders skips empty tokens.
            token = token ?? ownToken(path);
            responseEvent = onCaller(responseEvent);
            Task.Run(async () => answer(responseEvent, await stream(() => formRequest(path, null, field, new[] { file }), tag, header, token)));
        }

        /// <summary>
        /// 上传一个文件（multipart，字段名 field）。token 为 null 时用登录 token，为空串时不带 token。
        /// </summary>
        public void UploadFile(string path, string field, string file, ResponseEvent responseEvent, string token = null)
        {
            run(() => formRequest(path, null, field, new[] { file }), responseEvent, null, token ?? ownToken(path));
        }

        // 多个文件用同一字段名上传
        public void UploadFiles(string path, string field, List<string> files, ResponseEvent responseEvent)
        {
            run(() => formRequest(path, null, field, files), responseEvent, null, ownToken(path));
        }

        private void run(Func<HttpRequestMessage> build, ResponseEvent responseEvent, Dictionary<string, string> header, string token)
        {
            responseEvent = onCaller(responseEvent);
            Task.Run(async () => answer(responseEvent, await exec(build, header, token)));
        }

        // 回调回到发起请求的线程上下文（界面线程发起的请求在界面线程回调）；没有上下文时在工作线程回调
        private static ResponseEvent onCaller(ResponseEvent responseEvent)
        {
            // Read here on the calling thread, before Task.Run, because Current is null inside a
            // pool task. The wrapper then posts each result back to that context.
            SynchronizationContext ctx = SynchronizationContext.Current;
            if (responseEvent == null || ctx == null) return responseEvent;
            // The posted call goes through answer again, so an exception from the callback on the
            // UI thread is logged rather than escaping to the dispatcher.
            return resp => ctx.Post(_ => answer(responseEvent, resp), null);
        }

        private static void answer(ResponseEvent responseEvent, ResponseData resp)
        {
            try
            {
                responseEvent?.Invoke(resp);
            }
            catch (Exception ex)
            {
                CrashLogger.Log("HttpUtils 回调异常", ex);
            }
        }

        /// <summary>
        /// 发送请求。read 为 null 时读取整个响应文本；否则在收到成功的响应头后交给 read 处理响应流。
        /// </summary>
        private async Task<ResponseData> exec(Func<HttpRequestMessage> build, Dictionary<string, string> header, string token,
            Func<HttpResponseMessage, CancellationToken, Task<ResponseData>> read = null)
        {
            CancellationToken ct = cts.Token;
            var resp = new ResponseData();
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                try
                {
                    // For example, after SetTimeout(30) the timer fires at 30 s, but it only
                    // guards SendAsync. A reader gets ct, not timeout.Token, so body reads have no
                    // time limit.
                    timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                    using (HttpRequestMessage req = build())
                    {
                        addHeaders(req, header, token);
                        // A _TIMEOUT_ value from formRequest restarts the timer with its own
                        // length, so 5000 means five seconds whatever timeoutSeconds is.
                        if (req.Properties.TryGetValue(TimeoutKey, out object ms)) timeout.CancelAfter((int)ms);
                        // ResponseHeadersRead returns once headers arrive, so a reader can consume
                        // the body as it streams. Otherwise the full body is buffered before
                        // SendAsync completes.
                        var option = read == null ? HttpCompletionOption.ResponseContentRead : HttpCompletionOption.ResponseHeadersRead;
                        using (HttpResponseMessage res = await client.SendAsync(req, option, timeout.Token).ConfigureAwait(false))
                        {
                            if (read != null && res.IsSuccessStatusCode)
                            {
                                // Disposing the response on cancel unblocks a read waiting on the
                                // network, since ReadLineAsync takes no token. The resulting
                                // exception is then reported as cancelled.
                                using (ct.Register(res.Dispose))
                                    return await read(res, ct).ConfigureAwait(false);
                            }
                            // Error statuses on the reader path also land here, so their body is
                            // read whole and kept in RawData beside the error.
                            string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                            resp.RawData = body;
                            resp.ParseJSON(body);
                            if (!res.IsSuccessStatusCode)
                            {
                                resp.isError = true;
                                resp.ErrorInfo = $"HTTP {(int)res.StatusCode} {res.ReasonPhrase}";
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // exec reports every failure in the returned ResponseData instead of throwing,
                    // so callers only check isError.
                    resp.isError = true;
                    // Checked first because a user cancel also surfaces as
                    // OperationCanceledException. Any other cancellation here comes from the
                    // linked timer and is reported as a timeout.
                    if (ct.IsCancellationRequested)
                    {
                        resp.ErrorInfo = "请求已取消";
                    }
                    else if (ex is OperationCanceledException)
                    {
                        resp.ErrorInfo = "请求超时，请检查网络后重试";
                    }
                    else
                    {
                        // GetBaseException gives the innermost cause, such as the socket error
                        // wrapped inside an HttpRequestException.
                        resp.ErrorInfo = "网络请求失败：" + ex.GetBaseException().Message;
                    }
                    Trace.WriteLine("[HttpUtils] " + resp.ErrorInfo);
                }
            }
            return resp;
        }

        private Task<ResponseData> download(string url, string savePath, string token, string progressTag)
        {
            return exec(() => new HttpRequestMessage(HttpMethod.Get, fullUrl(url)), null, token, async (res, ct) =>
            {
                // GetFullPath makes a bare file name resolve against the current directory, so it
                // still yields a directory to create.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(savePath)));
                // total is -1 when there is no Content-Length header, which turns off intermediate
                // reports but not the final 100.
                long total = res.Content.Headers.ContentLength ?? -1, done = 0, lastReport = 0;
                var watch = Stopwatch.StartNew();
                Func<double> speed = () => done / 1024.0 / Math.Max(0.001, watch.Elapsed.TotalSeconds);
                try
                {
                    using (Stream src = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream dst = File.Create(savePath))
                    {
                        var buffer = new byte[81920];
                        int n;
                        while ((n = await src.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await dst.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                            done += n;
                            // At most one report per 200 ms, capped at 99.9 so that 100 only comes
                            // after the loop. For example, 5,242,880 of 10,485,760 bytes reports
                            // 50.
                            if (progressTag != null && total > 0 && watch.ElapsedMilliseconds - lastReport >= 200)
                            {
                                lastReport = watch.ElapsedMilliseconds;
                                MsgBroadcaster.UpdateDownloadProgressEvent(Math.Min(99.9, done * 100.0 / total), speed(), progressTag);
                            }
                        }
                    }
                }
                catch
                {
                    // The using blocks have already closed the file. The delete has its own try so
                    // a delete failure cannot replace the original exception, which exec turns
                    // into an error result.
                    try { File.Delete(savePath); } catch { }
                    throw;
                }
                if (progressTag != null)
                    MsgBroadcaster.UpdateDownloadProgressEvent(100, speed(), progressTag);
                return new ResponseData { RawData = savePath };
            });
        }

        private async Task<ResponseData> stream(Func<HttpRequestMessage> build, HttpStreamTagData tag, Dictionary<string, string> header, string token)
        {
            ResponseData resp = await exec(build, header, token, (res, ct) => readLines(res, ct, line =>
            {
                // The end-marker line stops reading without being broadcast, though readLines has
                // already added it to RawData.
                if (!string.IsNullOrEmpty(tag.EndFlag) && line.StartsWith(tag.EndFlag)) return false;
                MsgBroadcaster.HttpStringStreamEvent(line, tag, HttpStreamStatus.Success);
                return true;
            })).ConfigureAwait(false);
            // One closing event always follows the lines: Finished with empty text, or Error with
            // the reason.
            MsgBroadcaster.HttpStringStreamEvent(resp.isError ? resp.GetErrorInfo() : "", tag, resp.isError ? HttpStreamStatus.Error : HttpStreamStatus.Finished);
            return resp;
        }

        // 逐行读取响应（跳过空行），onLine 返回 false 时停止；结果 RawData 为读到的全部行
        private static async Task<ResponseData> readLines(HttpResponseMessage res, CancellationToken ct, Func<string, bool> onLine)
        {
            var all = new StringBuilder();
            using (var reader = new StreamReader(await res.Content.ReadAsStreamAsync().ConfigureAwait(false), Encoding.UTF8))
            {
                string line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    // Cancellation is checked only after a line arrives. A read still waiting is
                    // ended by the response disposal registered in exec.
                    ct.ThrowIfCancellationRequested();
                    // Blank lines, such as the separators between SSE events, never reach RawData
                    // or onLine.
                    if (line.Length == 0) continue;
                    all.AppendLine(line);
                    if (!onLine(line)) break;
                }
            }
            return new ResponseData { RawData = all.ToString() };
        }

        private HttpRequestMessage jsonRequest(string path, string json)
        {
            return new HttpRequestMessage(HttpMethod.Post, fullUrl(path)) { Content = new StringContent(json ?? "{}", Encoding.UTF8, "application/json") };
        }

        // multipart 表单：data 的普通字段为文本，data["_FILE_"] 与 field/files 为文件（空路径跳过）
        private HttpRequestMessage formRequest(string path, object data, string field, IEnumerable<string> files)
        {
            JObject obj = toJObject(data);
            var form = new MultipartFormDataContent();
            foreach (var kv in fields(obj))
                form.Add(new StringContent(kv.Value), quote(kv.Key));
            var fileParts = new List<KeyValuePair<string, string>>();
            if (files != null)
            {
                foreach (var f in files)
                {
                    fileParts.Add(new KeyValuePair<string, string>(field, f));
                }
            }
            // _FILE_ may map a name to one path or to an array; for example, {img:[a.png,b.png]}
            // yields two parts named img. A _FILE_ value that is not an object is ignored.
            if (obj[FileKey] is JObject fileMap)
            {
                foreach (var p in fileMap.Properties())
                {
                    if (p.Value is JArray arr)
                    {
                        foreach (var t in arr)
                        {
                            fileParts.Add(new KeyValuePair<string, string>(p.Name, t.ToString()));
                        }
                    }
                    else
                    {
                        fileParts.Add(new KeyValuePair<string, string>(p.Name, p.Value.ToString()));
                    }
                }
            }
            try
            {
                foreach (var part in fileParts.Where(kv => !string.IsNullOrEmpty(kv.Value)))
                {
                    // A missing or locked file throws here. The catch disposes the form, and with
                    // it the parts already added, before rethrowing to exec.
                    var content = new StreamContent(File.OpenRead(part.Value));
                    content.Headers.ContentType = new MediaTypeHeaderValue(System.Web.MimeMapping.GetMimeMapping(part.Value));
                    content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = quote(part.Key), FileName = quote(asciiName(part.Value)) };
                    form.Add(content);
                }
            }
            catch
            {
                form.Dispose();
                throw;
            }
            var formReq = new HttpRequestMessage(HttpMethod.Post, fullUrl(path)) { Content = form };
            // Copied onto the request because exec only sees the built message, not the data
            // object.
            if (obj[TimeoutKey] != null) formReq.Properties[TimeoutKey] = obj.Value<int>(TimeoutKey);
            return formReq;
        }

        // 文件名里的非 ASCII 字符换成 _（保留扩展名），避免服务端收到 MIME 编码的文件名
        private static string asciiName(string file)
        {
            // For example, a name made of two Chinese characters followed by .pdf becomes __.pdf.
            // Double quotes are replaced too, so quote() cannot be broken.
            return new string(Path.GetFileName(file).Select(c => c < 128 && c != '"' ? c : '_').ToArray());
        }

        private static string quote(string s)
        {
            return "\"" + s + "\"";
        }

        private static JObject toJObject(object data)
        {
            if (data == null) return new JObject();
            return data as JObject ?? JObject.FromObject(data);
        }

        // 普通字段（不含 _FILE_）：嵌套对象/数组转为 JSON 文本，null 为空串
        private static IEnumerable<KeyValuePair<string, string>> fields(JObject obj)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (var p in obj.Properties())
            {
                if (p.Name == FileKey || p.Name == TimeoutKey)
                {
                    continue;
                }
                string value;
                if (p.Value is JValue v)
                {
                    // Invariant culture keeps numbers culture-neutral, so 1.5 is sent as 1.5 and
                    // never as 1,5. A JSON null becomes an empty string.
                    value = Convert.ToString(v.Value, CultureInfo.InvariantCulture) ?? "";
                }
                else
                {
                    value = p.Value.ToString(Formatting.None);
                }
                list.Add(new KeyValuePair<string, string>(p.Name, value));
            }
            return list;
        }

        private static void addHeaders(HttpRequestMessage req, Dictionary<string, string> header, string token)
        {
            if (!string.IsNullOrEmpty(token))
                req.Headers.TryAddWithoutValidation("token", token);
            if (header == null) return;
            foreach (var kv in header)
            {
                // Headers that the request refuses, such as Content-Type, are retried on the
                // content. Without content they are dropped.
                if (!req.Headers.TryAddWithoutValidation(kv.Key, kv.Value))
                    req.Content?.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            }
        }

        /// <summary>
        /// 登录 token 只发给本接口的主机（相对路径，或与 apiBase 同主机的完整地址），不发给 CDN、第三方等其他地址。
        /// </summary>
        private string ownToken(string path)
        {
            // A relative path always counts as own. An absolute URL counts only if its host
            // matches apiBase's host, ignoring scheme and port; no absolute URL counts when
            // apiBase is not absolute.
            bool own = !isHttpUrl(path) || (Uri.TryCreate(path, UriKind.Absolute, out Uri url) && Uri.TryCreate(apiBase, UriKind.Absolute, out Uri api)
                && string.Equals(url.Host, api.Host, StringComparison.OrdinalIgnoreCase));
            return own ? Config.get()?.UserBaseInfo?.Token : null;
        }

        private string fullUrl(string path)
        {
            // apiBase and path are joined as plain text, so one of them must supply the slash
            // between them.
            return serviceBase(isHttpUrl(path) ? path : apiBase + path);
        }

        /// <summary>
        /// AIDT_SERVICE_BASE 设置时，把 http(s) 地址的协议、主机和端口换成它，保留路径和查询参数；未设置时原样返回。
        /// </summary>
        private static string serviceBase(string url)
        {
            string target = Environment.GetEnvironmentVariable("AIDT_SERVICE_BASE");
            if (string.IsNullOrWhiteSpace(target) || !isHttpUrl(url)) return url;
            // start points past the scheme, and end points at the first /, ? or # after the host.
            // A path and query of /v1/chat?x=1 are kept behind the target; a URL without them
            // keeps only the target.
            int start = url.IndexOf("://", StringComparison.Ordinal) + 3;
            int end = url.IndexOfAny(new[] { '/', '?', '#' }, start);
            return target.TrimEnd('/') + (end < 0 ? "" : url.Substring(end));
        }
    }
}
