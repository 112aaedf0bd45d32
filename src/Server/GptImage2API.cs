/*
 * Submits image-generation jobs to a remote render service, polls each job by id until it
 * finishes, fails, times out or is cancelled, and downloads result files. predictions posts the
 * form with the user's token added. The caller then drives query with the returned id, and each
 * poll schedules the next one on a guarded background thread after a sleep. queryCount,
 * networkFailCount, isCancelled and queryGeneration live on the instance and are shared by the
 * whole chain. Calling resetQueryCount before polling a new job restores both budgets and orphans
 * any retry still sleeping from an earlier chain.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace AIDesktopTools.Server
{
    public class GptImage2API
    {
        private const string API_BASE = "https://render-service.example/api/winhfgptimg";

        private HttpUtils httpUtils;
        /// <summary>
        /// Counts query calls since the last resetQueryCount, network retries included; the 121st
        /// call ends the chain with a timeout.
        /// </summary>
        private int queryCount;
        /// <summary>
        /// Counts consecutive failed polls; any usable response sets it back to zero.
        /// </summary>
        private int networkFailCount;
        /// <summary>
        /// Volatile so that a flag written on one thread is seen by the sleeping poll threads that
        /// read it.
        /// </summary>
        private volatile bool isCancelled;
        /// <summary>
        /// Bumped by resetQueryCount so that retries scheduled by an earlier chain do not resume.
        /// </summary>
        private volatile int queryGeneration;
        private const int MAX_QUERY_TIMES = 120;
        private const int MAX_NETWORK_FAIL_TIMES = 8;

        private readonly string predictionEndpoint;
        private readonly string apiBase;

        /// <summary>
        /// 构造 GPT-Image-2 API 实例
        /// </summary>
        /// <param name="customEndpoint">预测端点路径，空值/null 时回退 "/predictions"。</param>
        /// <param name="customApiBase">API 基础 URL，空值/null 时回退到 API_BASE。</param>
        public GptImage2API(string customEndpoint = "/predictions", string customApiBase = null)
        {
            // Null or empty arguments fall back to the defaults, and the chosen base is the one
            // handed to HttpUtils.
            apiBase = string.IsNullOrEmpty(customApiBase) ? API_BASE : customApiBase;
            httpUtils = new HttpUtils(apiBase);
            predictionEndpoint = string.IsNullOrEmpty(customEndpoint) ? "/predictions" : customEndpoint;
        }

        /// <summary>
        /// Restores both budgets, clears the cancel flag and advances queryGeneration. A retry
        /// still sleeping from an earlier chain then sees a different generation and does not call
        /// query again.
        /// </summary>
        public void resetQueryCount()
        {
            queryCount = 0;
            networkFailCount = 0;
            queryGeneration++;
            isCancelled = false;
        }

        /// <summary>
        /// Only sets a flag. A request already in flight still completes and its callback still
        /// runs, but the next scheduled retry or query call stops without invoking responseEvent.
        /// </summary>
        public void CancelQuery()
        {
            isCancelled = true;
        }

        /// <summary>
        /// 提交预测任务
        /// </summary>
        public void predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            // The token is written into the caller's own dictionary, so form_data still holds a
            // token key after the call.
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            httpUtils.PostForm(predictionEndpoint, form_data, (resp) =>
            {
                Trace.WriteLine("GptImage2 predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 查询任务状态
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            if (isCancelled)
            {
                Trace.WriteLine("⚠ GptImage2 query: 已被取消，跳过本轮轮询, task_id=" + id);
                return;
            }

            // Captured before the request so that both retry paths below can tell whether
            // resetQueryCount ran while this poll was outstanding.
            int generation = queryGeneration;
            queryCount++;
            // With 3-second sleeps between polls, the cap of 120 allows about six minutes of
            // waiting plus request time before the user is told to check the history later.
            if (queryCount > MAX_QUERY_TIMES)
            {
                Trace.WriteLine("❌ GptImage2 query: 客户端轮询超时, task_id=" + id);
                string timeoutMsg = "客户端等待超时，任务可能仍在云端处理。请稍后到历史中查看结果，或联系客服核对扣分";
                sendStatus(timeoutMsg);
                var timeoutResp = new ResponseData
                {
                    isError = true,
                    ErrorInfo = timeoutMsg
                };
                // Both the message box and the callback run through RunOnMain, so on this path the
                // caller receives the synthetic timeout response on the main thread.
                SysUtils.RunOnMain(() =>
                {
                    MessageBoxUtils.Error(timeoutMsg);
                    responseEvent?.Invoke(timeoutResp);
                });
                return;
            }

            Dictionary<string, string> d = new Dictionary<string, string>
            {
                { "id", id }
            };
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                d["token"] = Config.get().UserBaseInfo.Token;
            }
            httpUtils.Post("/query", d, (responseData) =>
            {
                Trace.WriteLine("GptImage2 query 响应: " + responseData.RawData);

                // An empty body or an error flag from the HTTP layer is counted as a network
                // failure, not as a job result.
                if (responseData.RawData == null || responseData.RawData.Length == 0 || responseData.isError)
                {
                    networkFailCount++;
                    Trace.WriteLine($"❌ GptImage2 query: 网络异常 {networkFailCount}/{MAX_NETWORK_FAIL_TIMES}");
                    // Failures 1 to 7 each wait 5 seconds and poll again, and the 8th ends the
                    // chain with an error. Each retry goes back through query, so it also uses up
                    // one of the 120 query calls.
                    if (networkFailCount < MAX_NETWORK_FAIL_TIMES)
                    {
                        sendStatus($"网络波动，正在重试 ({networkFailCount}/{MAX_NETWORK_FAIL_TIMES})...");
                        ThreadUtils.StartGuarded(() =>
                        {
                            Thread.Sleep(5000);
                            // A retry proceeds only when the chain was not cancelled and no reset
                            // happened since this poll began.
                            if (!isCancelled && generation == queryGeneration)
                            {
                                query(id, responseEvent);
                            }
                        }, "GptImage2");
                        return;
                    }

                    Trace.WriteLine("❌ GptImage2 query: 网络重试次数用尽, task_id=" + id);
                    string netFailMsg = "网络连接不稳定，无法获取任务状态。请检查网络，稍后到历史中查看结果，或联系客服核对扣分";
                    sendStatus(netFailMsg);
                    // The failed response object is reused and relabelled with the user-facing
                    // message before it reaches the caller on the main thread.
                    responseData.isError = true;
                    responseData.ErrorInfo = netFailMsg;
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error(netFailMsg);
                        responseEvent?.Invoke(responseData);
                    });
                    return;
                }
                // Resetting the counter here makes the 8-failure limit apply to consecutive
                // failures, not to the whole chain.
                networkFailCount = 0;

                // The predicate flags every status except succeeded. When IsError reports no
                // error, the response goes straight to the caller and polling stops; only other
                // statuses continue below.
                if (!responseData.IsError((resp) => !resp.GetString("msg.status").Equals("succeeded")))
                {
                    responseEvent?.Invoke(responseData);
                    return;
                }

                // 格式: {"msg": {"status": "processing"}}
                string status = responseData.GetString("msg.status");
                // A missing status is treated as still processing, so polling continues.
                if (status.Length == 0)
                {
                    status = "processing";
                }

                // For failed and canceled, the message box is posted to the main thread, while
                // responseEvent is invoked directly in this callback rather than through
                // RunOnMain.
                if (status.Equals("failed"))
                {
                    string apiError = responseData.GetString("msg.error");
                    // The server's msg.error text is shown when present; otherwise a generic
                    // failure message is used.
                    string msg = string.IsNullOrEmpty(apiError)
                        ? "任务失败，请稍后重试或联系客服核对扣分"
                        : apiError;
                    sendStatus(msg);
                    responseData.isError = true;
                    responseData.ErrorInfo = msg;
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error(msg);
                    });
                    responseEvent?.Invoke(responseData);
                    return;
                }
                else if (status.Equals("canceled"))
                {
                    sendStatus("任务已取消");
                    responseData.isError = true;
                    responseData.ErrorInfo = "任务已取消";
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务已取消");
                    });
                    responseEvent?.Invoke(responseData);
                    return;
                }

                // Every status other than failed or canceled lands here, unrecognised ones
                // included. starting gets a queue message, everything else a generic in-progress
                // message, and the next poll follows after 3 seconds.
                sendStatus(status.Equals("starting") ? "任务服务器排队中，这可能需要几十秒，请稍后..." : "生成中，请稍后...");

                ThreadUtils.StartGuarded(() =>
                {
                    Thread.Sleep(3000);
                    if (!isCancelled && generation == queryGeneration)
                    {
                        query(id, responseEvent);
                    }
                }, "GptImage2");
            });
        }

        /// <summary>
        /// 发送状态更新
        /// </summary>
        public void sendStatus(string msg)
        {
            // api_name tags the broadcast with this class's name, so status updates from different
            // API classes can be told apart.
            GeningStatusData data = new GeningStatusData
            {
                api_name = "GptImage2API",
                status = msg
            };

            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData
            {
                Action = MsgBroadcastAction.UpdateGeningStatus,
                ObjectData = data
            });
        }

        /// <summary>
        /// 下载图片
        /// </summary>
        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Delegates to HttpUtils and passes responseEvent through unchanged.
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
