/*
 * Submits layout-render prediction jobs and then polls their status every five seconds until the
 * job succeeds, fails, is canceled, reaches the poll limit or is replaced by a newer query.
 * predictions adds the user token and sub_mode to the form before posting it. query cancels any
 * earlier polling chain, creates a fresh CancellationTokenSource and passes its token to
 * queryInternal, which schedules its own next poll through Task.Delay. The shared queryCount is
 * cleared only by resetQueryCount, so callers reset it before each new job; final results reach
 * the callback on the main thread through SysUtils.RunOnMain.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Server
{
    public class LayoutRenderAPI : APIBase
    {
        private const string API_BASE = "https://service.example/api/web8planfinder";
        private HttpUtils httpUtils;
        /// <summary>
        /// Counts polls across the whole chain; with MAX_QUERY_TIMES of 200 and a 5000 ms delay,
        /// the limit is reached after about 1000 seconds, roughly 16.7 minutes.
        /// </summary>
        private int queryCount = 0;
        private const int MAX_QUERY_TIMES = 200;
        /// <summary>
        /// Belongs to the current polling chain: query replaces it, and CancelQuery cancels,
        /// disposes and nulls it, always under queryLock.
        /// </summary>
        private CancellationTokenSource queryCts;
        private readonly object queryLock = new object();

        public LayoutRenderAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Clears the poll counter and stops any running chain, so the next query starts again from
        /// zero polls.
        /// </summary>
        public void resetQueryCount()
        {
            queryCount = 0;
            CancelQuery();
        }

        /// <summary>
        /// 取消当前查询
        /// </summary>
        public void CancelQuery()
        {
            lock (queryLock)
            {
                if (queryCts != null)
                {
                    if (!queryCts.IsCancellationRequested)
                        queryCts.Cancel();
                    queryCts.Dispose();
                    // Setting the field to null lets a later CancelQuery call skip the source that
                    // has already been disposed.
                    queryCts = null;
                }
            }
        }

        public void predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
                form_data["token"] = Config.get().UserBaseInfo.Token;
            // This overwrites any sub_mode the caller put in form_data; the caller's dictionary is
            // changed in place, as it is for the token.
            form_data["sub_mode"] = "layout-render";
            httpUtils.PostForm("/predictions", form_data, (ResponseData resp) =>
            {
                Trace.WriteLine("LayoutRender predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 开始查询任务（会自动取消之前的查询）
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // 取消之前的查询
            CancelQuery();
            
            // 创建新的取消令牌
            lock (queryLock)
            {
                queryCts = new CancellationTokenSource();
            }
            
            queryInternal(id, responseEvent, queryCts.Token);
        }

        /// <summary>
        /// Each call counts as one poll. The token is checked before the poll, inside the worker
        /// task and again when the reply arrives, so a superseded chain stops without calling back.
        /// </summary>
        private void queryInternal(string id, HttpUtils.ResponseEvent responseEvent, CancellationToken token)
        {
            if (token.IsCancellationRequested) return;
            
            queryCount++;
            // The 201st call ends the chain with a made-up error reply instead of sending another
            // request.
            if (queryCount > MAX_QUERY_TIMES)
            {
                ResponseData timeoutResp = new ResponseData();
                timeoutResp.isError = true;
                timeoutResp.ErrorInfo = "任务超时，积分已退还";
                SysUtils.RunOnMain(() => responseEvent?.Invoke(timeoutResp));
                return;
            }
            Task.Run(() =>
            {
                if (token.IsCancellationRequested) return;
                
                var req_data = new Dictionary<string, string> { { "id", id } };
                if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
                    req_data["token"] = Config.get().UserBaseInfo.Token;
                    
                httpUtils.Post("/query", req_data, (ResponseData responseData) =>
                {
                    if (token.IsCancellationRequested) return;
                    
                    Trace.WriteLine("LayoutRender query 响应: " + responseData.RawData);
                    string status = responseData.GetString("msg.status");
                    // A missing status is treated as still processing, so it leads to another
                    // poll.
                    if (string.IsNullOrEmpty(status)) status = "processing";
                    if (status.Equals("succeeded"))
                    {
                        SysUtils.RunOnMain(() => responseEvent?.Invoke(responseData));
                    }
                    else if (status.Equals("failed") || status.Equals("canceled"))
                    {
                        responseData.isError = true;
                        responseData.ErrorInfo = responseData.GetString("msg.error");
                        if (string.IsNullOrEmpty(responseData.ErrorInfo))
                            responseData.ErrorInfo = "生成失败，积分已退还";
                        SysUtils.RunOnMain(() => responseEvent?.Invoke(responseData));
                    }
                    else
                    {
                        // Any status other than succeeded, failed or canceled waits 5000 ms.
                        // Cancelling the token cancels the delay, and the continuation then skips
                        // the next poll.
                        Task.Delay(5000, token).ContinueWith(t =>
                        {
                            if (!t.IsCanceled)
                                queryInternal(id, responseEvent, token);
                        }, TaskScheduler.Default);
                    }
                }, null);
            });
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
