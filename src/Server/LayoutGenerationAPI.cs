/*
 * Submits floor-plan layout generation jobs and polls their status until the service reports
 * success, failure or cancellation. It uses the same per-chain CancellationTokenSource pattern as
 * HouseRenewAPI. query cancels any running chain and starts queryInternal with a fresh token, each
 * poll runs on Task.Run, and an unfinished job is polled again after a 3-second Task.Delay on that
 * token. Unlike the other clients it broadcasts no status text and shows no message boxes. Results
 * reach the caller only through responseEvent on the main thread.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Documents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ookii.Dialogs.Wpf;

namespace AIDesktopTools.Server
{
    public class LayoutGenerationAPI : APIBase
    {
        private HttpUtils httpUtils;
        /// <summary>
        /// Shared by all chains and cleared only in resetQueryCount.
        /// </summary>
        private int queryCount;
        private const string API_BASE = "https://render-service.example/api/web8planfinder";
        private const int MAX_QUERY_TIMES = 120;

        // 使用可取消的查询令牌，避免多个异步查询并发
        private CancellationTokenSource queryCts;
        private readonly object queryLock = new object();

        public LayoutGenerationAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Clearing the count and cancelling together let the next query start a new chain with a
        /// full budget.
        /// </summary>
        public void resetQueryCount()
        {
            queryCount = 0;
            CancelQuery();
        }

        public void CancelQuery()
        {
            lock (queryLock)
            {
                // Sources that are already cancelled are left alone, so repeated calls do nothing
                // further.
                if (queryCts != null && !queryCts.IsCancellationRequested)
                {
                    queryCts.Cancel();
                }
            }
        }

        public void predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            // Jobs go to /layout_gen, not /predictions; the token is first added to the caller's
            // dictionary.
            httpUtils.PostForm("/layout_gen", form_data, (resp) =>
            {
                Trace.WriteLine("LayoutGen predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // 先取消上一轮轮询，再创建新的查询令牌
            CancelQuery();
            lock (queryLock)
            {
                queryCts = new CancellationTokenSource();
            }
            queryInternal(id, responseEvent, queryCts.Token);
        }

        private void queryInternal(string id, HttpUtils.ResponseEvent responseEvent, CancellationToken token)
        {
            if (token.IsCancellationRequested) return;

            queryCount++;
            // The 121st poll returns an error response to the caller on the main thread, with no
            // status broadcast and no message box.
            if (queryCount > MAX_QUERY_TIMES)
            {
                var timeoutResp = new ResponseData
                {
                    isError = true,
                    ErrorInfo = "任务超时，积分已退还"
                };
                SysUtils.RunOnMain(() => responseEvent?.Invoke(timeoutResp));
                return;
            }

            Task.Run(() =>
            {
                if (token.IsCancellationRequested) return;

                Dictionary<string, string> d = new Dictionary<string, string> { { "id", id } };
                if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
                {
                    d["token"] = Config.get().UserBaseInfo.Token;
                }
                httpUtils.Post("/layout_gen_query", d, (responseData) =>
                {
                    // Responses that arrive after cancellation are dropped without a callback.
                    if (token.IsCancellationRequested) return;

                    Trace.WriteLine("LayoutGen query 响应: " + responseData.RawData);
                    string status = responseData.GetString("msg.status");
                    // An empty or missing status counts as processing, so the chain keeps polling
                    // until the cap.
                    if (string.IsNullOrEmpty(status)) status = "processing";

                    if (status.Equals("succeeded"))
                    {
                        SysUtils.RunOnMain(() => responseEvent?.Invoke(responseData));
                    }
                    else if (status.Equals("failed") || status.Equals("canceled"))
                    {
                        responseData.isError = true;
                        // failed and canceled share this path: msg.error is used when present,
                        // otherwise a generic failure message.
                        responseData.ErrorInfo = responseData.GetString("msg.error");
                        if (string.IsNullOrEmpty(responseData.ErrorInfo))
                            responseData.ErrorInfo = "生成失败，积分已退还";
                        SysUtils.RunOnMain(() => responseEvent?.Invoke(responseData));
                    }
                    else
                    {
                        // 任务仍在进行：继续轮询
                        Task.Delay(3000, token).ContinueWith(t =>
                        {
                            // A cancelled delay ends the chain; otherwise the same token carries
                            // into the next poll.
                            if (!t.IsCanceled) queryInternal(id, responseEvent, token);
                        }, TaskScheduler.Default);
                    }
                });
            });
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Passes straight through to HttpUtils.
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
