/*
 * Sends NanoBanana image predictions and polls their status, reporting progress text to the UI
 * through MsgBroadcaster and ending each task with a callback. The constructor can replace both
 * the prediction path and the API base, which lets a subclass reuse the polling. query calls
 * itself again on a guarded background thread after a sleep: 3 s while the job is starting or
 * processing, and 5 s after a network failure. queryCount is cleared only by resetQueryCount, so
 * it must run before a new task. Failed, canceled and timeout outcomes also show an error message
 * box.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace AIDesktopTools.Server
{
    public class NanoBananaProAPI
    {
        private const string API_BASE = "https://service.example/api/winfalnano";
        private HttpUtils httpUtils;
        private const string callback_url = "";
        private int queryCount = 0;
        /// <summary>
        /// Counts consecutive failed replies; any reply that carries data resets it to zero.
        /// </summary>
        private int networkFailCount = 0;
        /// <summary>
        /// At 3 s between polls, 120 polls take about 6 minutes; network retries also count toward
        /// this limit.
        /// </summary>
        private const int MAX_QUERY_TIMES = 120;
        private const int MAX_NETWORK_FAIL_TIMES = 8; // 连续网络失败最大次数

        // 支持自定义endpoint
        private readonly string apiBase;
        private readonly string predictionEndpoint = "/predictions";

        public NanoBananaProAPI(string customEndpoint = "/predictions", string customApiBase = null)
        {
            apiBase = string.IsNullOrEmpty(customApiBase) ? API_BASE : customApiBase;
            httpUtils = new HttpUtils(apiBase);
            // A null or empty endpoint falls back to /predictions, so a subclass only passes the
            // path it changes.
            predictionEndpoint = string.IsNullOrEmpty(customEndpoint) ? "/predictions" : customEndpoint;
        }

        public void resetQueryCount()
        {
            queryCount = 0;
            networkFailCount = 0;
        }

        public void predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
                form_data["token"] = Config.get().UserBaseInfo.Token;
            httpUtils.PostForm(predictionEndpoint, form_data, (ResponseData resp) =>
            {
                Trace.WriteLine("NanoBanana predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            queryCount++;
            // The 121st call stops without sending a request. It broadcasts the status and runs
            // the message box and the callback together on the main thread.
            if (queryCount > MAX_QUERY_TIMES)
            {
                Trace.WriteLine("❌ NanoBanana query: 查询超时，已达到最大查询次数");
                sendStatus("任务出现异常，积分已经退还");
                var timeoutResp = new ResponseData();
                timeoutResp.isError = true;
                timeoutResp.ErrorInfo = "任务出现异常，积分已经退还";
                SysUtils.RunOnMain(() =>
                {
                    MessageBoxUtils.Error("任务出现异常，积分已经退还", null);
                    responseEvent?.Invoke(timeoutResp);
                });
                return;
            }

            var req_data = new Dictionary<string, string>() { { "id", id } };
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
                req_data["token"] = Config.get().UserBaseInfo.Token;
            httpUtils.Post("/query", req_data, (ResponseData responseData) =>
            {
                Trace.WriteLine("NanoBanana query 响应: " + responseData.RawData);
                
                // ═══════════════════════════════════════════════════════
                // 网络错误处理：区分网络错误和其他错误
                // ═══════════════════════════════════════════════════════
                if (responseData.RawData == null || responseData.RawData.Length == 0 || responseData.isError)
                {
                    networkFailCount++;
                    Trace.WriteLine($"❌ NanoBanana query: 网络异常，第 {networkFailCount}/{MAX_NETWORK_FAIL_TIMES} 次重试");
                    
                    // With MAX_NETWORK_FAIL_TIMES of 8, failures one to seven retry after 5000 ms,
                    // and the eighth ends the task with an error callback.
                    if (networkFailCount < MAX_NETWORK_FAIL_TIMES)
                    {
                        // 网络错误：发送提示，继续重试
                        sendStatus($"网络波动，正在重试 ({networkFailCount}/{MAX_NETWORK_FAIL_TIMES})...");
                        ThreadUtils.StartGuarded(() =>
                        {
                            Thread.Sleep(5000);
                            query(id, responseEvent);
                        }, "NanoBananaPro");
                    }
                    else
                    {
                        // 网络错误达到最大次数：提示网络问题
                        Trace.WriteLine("❌ NanoBanana query: 网络重试次数已用尽");
                        sendStatus("网络连接不稳定，任务出现异常，积分已经退还");
                        responseData.isError = true;
                        responseData.ErrorInfo = "网络连接不稳定，任务出现异常，积分已经退还";
                        SysUtils.RunOnMain(() =>
                        {
                            MessageBoxUtils.Error("网络连接不稳定，任务出现异常，积分已经退还", null);
                            responseEvent?.Invoke(responseData);
                        });
                    }
                    return;
                }
                
                // 成功响应，重置网络失败计数
                networkFailCount = 0;
                
                // IsError is given a check that flags every status other than succeeded. When it
                // reports no error, the reply goes to the callback on the current thread, not
                // through RunOnMain.
                if (!responseData.IsError((resp) => { return !resp.GetString("msg.status").Equals("succeeded"); }))
                {
                    responseEvent?.Invoke(responseData);
                    return;
                }
                string status = responseData.GetString("msg.status");
                // An empty status is polled again, as if it were processing.
                if (status.Length == 0) status = "processing";
                if (status.Equals("starting"))
                {
                    sendStatus("任务服务器排队中，这可能需要几十秒，请稍后...");
                    ThreadUtils.StartGuarded(() =>
                    {
                        Thread.Sleep(3000);
                        query(id, responseEvent);
                    }, "NanoBananaPro");
                }
                else if (status.Equals("processing"))
                {
                    sendStatus("生成中，请稍后...");
                    ThreadUtils.StartGuarded(() =>
                    {
                        Thread.Sleep(3000);
                        query(id, responseEvent);
                    }, "NanoBananaPro");
                }
                else if (status.Equals("failed"))
                {
                    sendStatus("任务出现异常，积分已经退还");
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg.error");
                    // The server's error text is kept when present, otherwise the refund message
                    // is used; the message box always shows the fixed text.
                    responseData.ErrorInfo = responseData.ErrorInfo.Length == 0 ? "任务出现异常，积分已经退还" : responseData.ErrorInfo;
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务出现异常，积分已经退还", null);
                    });
                    responseEvent?.Invoke(responseData);
                }
                else if (status.Equals("canceled"))
                {
                    sendStatus("任务已取消，积分已经退还");
                    responseData.isError = true;
                    responseData.ErrorInfo = "任务已取消，积分已经退还";
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务已取消，积分已经退还", null);
                    });
                    responseEvent?.Invoke(responseData);
                }
                else
                {
                    // Any other non-empty status is passed to the callback unchanged and without
                    // the error flag, and polling stops.
                    responseEvent?.Invoke(responseData);
                }
            });
        }

        /// <summary>
        /// Broadcasts msg as the generation status, tagged NanoBananaProAPI, even when a subclass
        /// sends it.
        /// </summary>
        public void sendStatus(string msg)
        {
            var geningStatus = new GeningStatusData();
            geningStatus.api_name = "NanoBananaProAPI";
            geningStatus.status = msg;
            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateGeningStatus,
                ObjectData = geningStatus
            });
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
