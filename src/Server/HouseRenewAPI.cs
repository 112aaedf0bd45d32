/*
 * Submits house-renovation render jobs and polls them until a terminal status, using one
 * CancellationTokenSource per polling chain. query cancels any running chain and starts a new one
 * with a fresh token. queryInternal counts the poll and sends the request on a Task.Run task. The
 * response callback either finishes the chain on the main thread or hands off to
 * scheduleNextQuery, which waits with Task.Delay on the same token and calls queryInternal again.
 * Cancelling the token therefore stops a chain at its next check, whether it is waiting in the
 * delay or about to send. queryCount is shared across chains and returns to zero only in
 * resetQueryCount.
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
using System.Threading.Tasks;

namespace AIDesktopTools.Server
{
    public class HouseRenewAPI : APIBase
    {
        private const string API_BASE = "https://render-service.example/api/winhouserenew";

        private HttpUtils httpUtils;
        /// <summary>
        /// Counts polls across chains; query does not reset it, only resetQueryCount does.
        /// </summary>
        private int queryCount;
        private const int MAX_QUERY_TIMES = 120;

        // 使用可取消的查询令牌,避免多个异步查询并发
        private CancellationTokenSource queryCts;
        /// <summary>
        /// Guards both creation and cancellation of queryCts, so a cancel never interleaves with
        /// the swap to a new source.
        /// </summary>
        private readonly object queryLock = new object();

        public HouseRenewAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Clears the count and cancels any live chain. A following query call then finds the
        /// source already cancelled and goes straight to creating a new one.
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
                // Sources that are already cancelled are skipped, so repeated calls do nothing
                // further.
                if (queryCts != null && !queryCts.IsCancellationRequested)
                {
                    queryCts.Cancel();
                }
            }
        }

        /// <summary>
        /// 提交预测任务
        /// </summary>
        public void predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                // The token is added to the caller's own dictionary, which keeps the key after the
                // call.
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            httpUtils.PostForm("/predictions", form_data, (resp) =>
            {
                Trace.WriteLine("HouseRenew predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 查询任务状态
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // 每次query()是一轮完整的轮询链, 先取消上一轮, 避免多轮链并发叠加
            CancelQuery();

            // 创建新的查询令牌
            CancellationToken token;
            lock (queryLock)
            {
                queryCts = new CancellationTokenSource();
                // The token is copied inside the lock, so this chain keeps its own token even
                // after a later query replaces queryCts.
                token = queryCts.Token;
            }

            // The first poll is sent immediately; only later polls wait.
            queryInternal(id, responseEvent, token);
        }

        /// <summary>
        /// 内部查询方法 - 使用异步轮询而不是Thread.Sleep
        /// </summary>
        private void queryInternal(string id, HttpUtils.ResponseEvent responseEvent, CancellationToken token)
        {
            // Checked before counting, so a cancelled chain neither uses up the budget nor reports
            // a timeout.
            if (token.IsCancellationRequested) return;

            queryCount++;
            // With 1 to 2 seconds between polls, 120 polls cover roughly two to four minutes plus
            // request time before the chain gives up.
            if (queryCount > MAX_QUERY_TIMES)
            {
                Trace.WriteLine("❌ HouseRenew query: 查询超时，已达到最大查询次数");
                sendStatus("任务出现异常，积分已经退还");

                var timeoutResp = new ResponseData
                {
                    isError = true,
                    ErrorInfo = "任务出现异常，积分已经退还"
                };
                SysUtils.RunOnMain(() =>
                {
                    MessageBoxUtils.Error("任务出现异常，积分已经退还");
                    responseEvent?.Invoke(timeoutResp);
                });
                return;
            }

            // 使用异步轮询而不是Thread.Sleep
            Task.Run(() =>
            {
                // Checked again because cancellation can arrive between scheduling this task and
                // running it.
                if (token.IsCancellationRequested) return;

                // The try covers building and issuing the request on this task. A thrown exception
                // ends the chain with the generic failure response delivered on the main thread.
                try
                {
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
                        // A response that arrives after cancellation is dropped silently: there is
                        // no status broadcast and no callback.
                        if (token.IsCancellationRequested) return;

                        Trace.WriteLine("HouseRenew query 响应: " + responseData.RawData);

                        // An empty body ends the chain at once with an error; unlike the status
                        // branches below, there is no retry.
                        if (responseData.RawData == null || responseData.RawData.Length == 0)
                        {
                            Trace.WriteLine("❌ HouseRenew query: 服务器无响应");
                            sendStatus("任务出现异常，积分已经退还");
                            responseData.isError = true;
                            responseData.ErrorInfo = "任务出现异常，积分已经退还";
                            SysUtils.RunOnMain(() =>
                            {
                                MessageBoxUtils.Error("任务出现异常，积分已经退还");
                                responseEvent?.Invoke(responseData);
                            });
                            return;
                        }

                        // 响应格式: {"msg": {"status": "succeeded|processing|failed|starting|canceled", ...}}
                        string status = responseData.GetString("msg.status");
                        // A missing status counts as processing, so the chain keeps polling.
                        if (string.IsNullOrEmpty(status))
                        {
                            status = "processing";
                        }

                        // 获取错误码和错误信息
                        int errCode = responseData.GetInt("msg.code");
                        string errMsg = responseData.GetString("msg.error");
                        // msg.code is read only for this trace line; the branching below depends
                        // on status alone.
                        Trace.WriteLine($"HouseRenew query: status={status}, code={errCode}, error={errMsg}");

                        // Each terminal branch broadcasts a status first, then calls responseEvent
                        // through RunOnMain with the result of GetMsgData.
                        if (status.Equals("succeeded"))
                        {
                            sendStatus("生成完成");
                            SysUtils.RunOnMain(() =>
                            {
                                responseEvent?.Invoke(GetMsgData(responseData));
                            });
                        }
                        else if (status.Equals("starting"))
                        {
                            sendStatus("任务服务器排队中，这可能需要几十秒，请稍后...");
                            // starting polls again after 1 second, while processing and
                            // unrecognised statuses wait 2 seconds; all of them reuse this chain's
                            // token.
                            scheduleNextQuery(id, responseEvent, token, 1000);
                        }
                        else if (status.Equals("processing"))
                        {
                            sendStatus("生成中，请稍后...");
                            scheduleNextQuery(id, responseEvent, token, 2000);
                        }
                        else if (status.Equals("failed"))
                        {
                            sendStatus("任务出现异常，积分已经退还");
                            responseData.isError = true;
                            // 如果有错误信息则显示,否则显示通用错误提示
                            responseData.ErrorInfo = !string.IsNullOrEmpty(errMsg) ? errMsg : "任务出现异常，积分已经退还";
                            SysUtils.RunOnMain(() =>
                            {
                                MessageBoxUtils.Error(responseData.ErrorInfo);
                                responseEvent?.Invoke(GetMsgData(responseData));
                            });
                        }
                        else if (status.Equals("canceled"))
                        {
                            sendStatus("任务已取消，积分已经退还");
                            responseData.isError = true;
                            responseData.ErrorInfo = "任务已取消，积分已经退还";
                            SysUtils.RunOnMain(() =>
                            {
                                MessageBoxUtils.Error("任务已取消，积分已经退还");
                                responseEvent?.Invoke(GetMsgData(responseData));
                            });
                        }
                        else
                        {
                            // Unrecognised statuses are treated as still in progress, so they keep
                            // polling until the count cap ends the chain.
                            sendStatus("处理中...");
                            scheduleNextQuery(id, responseEvent, token, 2000);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("❌ HouseRenew query 异常: " + ex.Message);
                    sendStatus("任务出现异常，积分已经退还");
                    var errorResp = new ResponseData
                    {
                        isError = true,
                        ErrorInfo = "任务出现异常，积分已经退还"
                    };
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务出现异常，积分已经退还");
                        responseEvent?.Invoke(errorResp);
                    });
                }
            });
        }

        /// <summary>
        /// 调度下一次查询 (使用异步延迟而不是Thread.Sleep)
        /// </summary>
        private void scheduleNextQuery(string id, HttpUtils.ResponseEvent responseEvent, CancellationToken token, int delayMs)
        {
            // Cancelling the token ends the delay early. The continuation still runs, but it sees
            // IsCanceled and does not poll again.
            Task.Delay(delayMs, token).ContinueWith(t =>
            {
                if (!t.IsCanceled)
                {
                    queryInternal(id, responseEvent, token);
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// 发送状态更新
        /// </summary>
        public void sendStatus(string msg)
        {
            // Same broadcast shape as the other API classes, tagged with this class's name.
            GeningStatusData data = new GeningStatusData
            {
                api_name = "HouseRenewAPI",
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
            // Passes straight through to HttpUtils.
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
