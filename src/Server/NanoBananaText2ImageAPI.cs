/*
 * Starts NanoBanana text-to-image tasks, then polls /query with GET every two seconds until it
 * gets a final status, reaches a limit or is cancelled. text2image adds the user token and posts
 * the form. query cancels any earlier chain under queryLock, starts a new token source and enters
 * queryInternal, which schedules its own next poll through scheduleNextQuery. The chain shares
 * queryCount and networkFailCount; resetQueryCount clears both, and a usable reply also clears the
 * failure count.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// NanoBanana 通用文生图 API
    /// </summary>
    public class NanoBananaText2ImageAPI
    {
        private const string API_BASE = "https://service.example/api/winfalnano";
        private HttpUtils httpUtils;
        private int queryCount = 0;
        private int networkFailCount = 0;
        /// <summary>
        /// At 2 second polls, 120 polls give about 4 minutes; reaching it ends the chain and
        /// calls back with the last reply.
        /// </summary>
        private const int MAX_QUERY_TIMES = 120;
        private const int MAX_NETWORK_FAIL_TIMES = 8;

        private readonly string apiBase;
        /// <summary>
        /// Each query call replaces this source. CancelQuery only cancels it and leaves it in place
        /// until the next query replaces it.
        /// </summary>
        private CancellationTokenSource queryCts;
        private readonly object queryLock = new object();

        public NanoBananaText2ImageAPI(string customApiBase = null)
        {
            apiBase = string.IsNullOrEmpty(customApiBase) ? API_BASE : customApiBase;
            httpUtils = new HttpUtils(apiBase);
        }

        public void resetQueryCount()
        {
            queryCount = 0;
            networkFailCount = 0;
            CancelQuery();
        }

        public void CancelQuery()
        {
            lock (queryLock)
            {
                if (queryCts != null && !queryCts.IsCancellationRequested)
                    queryCts.Cancel();
            }
        }

        /// <summary>
        /// 发起文生图任务
        /// </summary>
        public void text2image(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
                form_data["token"] = Config.get().UserBaseInfo.Token;

            httpUtils.PostForm("/text2image", form_data, (ResponseData resp) =>
            {
                Trace.WriteLine("NanoBanana Text2Image 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 查询任务状态（轮询）
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Cancelling first ensures that the earlier chain's pending delay and any reply still
            // in flight are ignored once the new token is issued.
            CancelQuery();
            CancellationToken token;
            lock (queryLock)
            {
                queryCts = new CancellationTokenSource();
                // The token is copied inside the lock, so this chain keeps its own token even if
                // another query replaces queryCts right afterwards.
                token = queryCts.Token;
            }
            queryInternal(id, responseEvent, token);
        }

        private void queryInternal(string id, HttpUtils.ResponseEvent responseEvent, CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return;

            queryCount++;
            // A call past the limit stops here, before any request is sent.
            if (queryCount > MAX_QUERY_TIMES)
            {
                Trace.WriteLine($"❌ 查询超时：已查询 {queryCount} 次，超过最大限制 {MAX_QUERY_TIMES}");
                return;
            }

            var req_data = new Dictionary<string, string>();
            req_data["id"] = id;
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
                req_data["token"] = Config.get().UserBaseInfo.Token;

            httpUtils.Get("/query", req_data, (ResponseData resp) =>
            {
                if (token.IsCancellationRequested)
                    return;

                // An error from IsError with no extra check counts as a network failure. With a
                // limit of 8, the first seven failures retry after 2000 ms, and the eighth, or any
                // failure once 120 polls are reached, passes the failing reply to the callback.
                if (resp.IsError(null))
                {
                    networkFailCount++;
                    Trace.WriteLine($"⚠ 网络请求失败 ({networkFailCount}/{MAX_NETWORK_FAIL_TIMES}): {resp.GetErrorInfo()}");
                    
                    // 网络失败达到最大次数，退出查询
                    if (networkFailCount >= MAX_NETWORK_FAIL_TIMES || queryCount >= MAX_QUERY_TIMES)
                    {
                        Trace.WriteLine($"❌ 网络连续失败 {networkFailCount} 次，停止查询");
                        responseEvent?.Invoke(resp);
                        return;
                    }
                    
                    // 网络失败但未达到最大次数，允许继续重试
                    scheduleNextQuery(id, responseEvent, token, 2000);
                    return;
                }

                // A usable reply resets the failure count, so only consecutive failures can reach
                // the limit.
                networkFailCount = 0;
                
                var status = resp.GetString("msg.status");
                Trace.WriteLine($"📊 查询状态 (第{queryCount}次): {status}");
                // Only succeeded and failed end the chain; every other status, including empty,
                // keeps polling until the poll limit is reached.
                if (status == "succeeded")
                {
                    Trace.WriteLine("✅ 任务完成");
                    responseEvent?.Invoke(resp);
                    return;
                }
                else if (status == "failed")
                {
                    Trace.WriteLine("❌ 任务失败");
                    responseEvent?.Invoke(resp);
                    return;
                }

                // The reply object itself is flagged and given the timeout text before it is
                // returned.
                if (queryCount >= MAX_QUERY_TIMES)
                {
                    Trace.WriteLine($"❌ 查询超时：已查询 {queryCount} 次，达到最大限制 {MAX_QUERY_TIMES}");
                    resp.isError = true;
                    resp.ErrorInfo = "查询超时";
                    responseEvent?.Invoke(resp);
                    return;
                }

                // 任务还在进行中，继续轮询
                scheduleNextQuery(id, responseEvent, token, 2000);
            });
        }

        /// <summary>
        /// Waits delayMs on the thread pool, then enters queryInternal again. Cancelling the token
        /// cancels the delay, so t.IsCanceled skips the next poll.
        /// </summary>
        private void scheduleNextQuery(string id, HttpUtils.ResponseEvent responseEvent, CancellationToken token, int delayMs)
        {
            Task.Delay(delayMs, token).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                    queryInternal(id, responseEvent, token);
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// 下载生成的图像
        /// </summary>
        public void downloadImg(string img_url, string file_path, HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.DownloadFile(img_url, file_path, responseEvent);
        }
    }
}
