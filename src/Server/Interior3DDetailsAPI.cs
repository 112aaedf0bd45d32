/*
 * Submits interior 3D render jobs, maps a render mode to the request's mode value, polls each job
 * until it ends and downloads the results. Predictions adds the user's token and traces every form
 * field, with the token masked and file entries checked on disk, before posting the form. Query
 * polls by id, sleeping 3 seconds on a guarded background thread between polls and then calling
 * itself again. The chain has no cancellation and stops only on a terminal status, an empty
 * response or the 120-poll cap. queryCount is shared by all polls and returns to zero only in
 * ResetQueryCount.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// 室内3D效果图渲染 API
    /// </summary>
    public class Interior3DDetailsAPI
    {
        // 渲染模式常量
        public const string MODE_FLUX_10 = "flux_1.0";
        /// <summary>
        /// The two mode values sent to the service; ConvertRenderModeToFluxMode chooses between
        /// them.
        /// </summary>
        public const string MODE_FLUX_20 = "flux_2.0";

        // API 基础 URL
        private const string API_BASE = "https://render-service.example/api/winbflabs";

        // 最大查询次数
        private const int MAX_QUERY_TIMES = 120;

        private HttpUtils httpUtils; // 异步HTTP工具类 (支持并发任务)
        /// <summary>
        /// Counts Query calls since the last ResetQueryCount; the 121st call ends the chain with a
        /// timeout.
        /// </summary>
        private int queryCount;

        public Interior3DDetailsAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 重置查询计数器
        /// </summary>
        public void ResetQueryCount()
        {
            // Only the counter is cleared; a poll chain already running keeps going and keeps
            // counting.
            queryCount = 0;
        }

        /// <summary>
        /// 将渲染模式转换为请求参数
        /// 接受 "interior1.0"/"interior2.0"，其余一律回落到 flux_2.0
        /// </summary>
        public static string ConvertRenderModeToFluxMode(string renderMode)
        {
            // Null or empty input falls back to flux_2.0.
            if (string.IsNullOrEmpty(renderMode))
                return MODE_FLUX_20;

            // ToLower makes the match case-insensitive: "Interior1.0" gives flux_1.0, while
            // "interior2.0" and any other value, such as "interior3.0", give flux_2.0.
            switch (renderMode.ToLower())
            {
                case "interior1.0":
                    return MODE_FLUX_10;
                case "interior2.0":
                default:
                    return MODE_FLUX_20;
            }
        }

        /// <summary>
        /// 提交预测任务
        /// </summary>
        public void Predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            // --- 自动附加登录 token ---
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                // The token goes into the caller's own dictionary, so the trace below lists it
                // too, masked.
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }

            Trace.WriteLine("=== Interior3DDetails predictions 请求数据 ===");
            foreach (var kv in form_data)
            {
                // A _FILE_ entry holding a Dictionary<string, object> is read as field name to
                // file path, and each path is logged with its existence and size. A _FILE_ value
                // of any other type is logged like an ordinary field.
                if (kv.Key == "_FILE_")
                {
                    var fileDict = kv.Value as Dictionary<string, object>;
                    if (fileDict != null)
                    {
                        Trace.WriteLine($"  {kv.Key} (文件字典):");
                        foreach (var fileKv in fileDict)
                        {
                            // A null path appears as the text "null" in the log.
                            string filePath = fileKv.Value?.ToString() ?? "null";
                            bool exists = File.Exists(filePath);
                            // The size is read only for files that exist; missing files report 0
                            // bytes.
                            long fileSize = exists ? new FileInfo(filePath).Length : 0;
                            Trace.WriteLine($"    - {fileKv.Key}: {filePath} (存在={exists}, 大小={fileSize} bytes)");
                        }
                        continue;
                    }
                }
                // Only the token value is masked; every other field is written as it is.
                Trace.WriteLine($"  {kv.Key}: {(kv.Key == "token" ? "***" : kv.Value)}");
            }
            Trace.WriteLine("==============================================");

            httpUtils.PostForm("/predictions", form_data, (resp) =>
            {
                Trace.WriteLine("Interior3DDetails predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 查询任务状态
        /// </summary>
        public void Query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            queryCount++;
            // With 3-second sleeps, 120 polls allow about six minutes plus request time.
            if (queryCount > MAX_QUERY_TIMES)
            {
                Trace.WriteLine("❌ Interior3DDetails query: 查询超时，已达到最大查询次数");
                SendStatus("任务出现异常，积分已经退还");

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

            Dictionary<string, string> d = new Dictionary<string, string>
            {
                { "id", id }
            };
            // --- 自动附加登录 token ---
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                d["token"] = Config.get().UserBaseInfo.Token;
            }
            httpUtils.Post("/query", d, (responseData) =>
            {
                Trace.WriteLine("Interior3DDetails query 响应: " + responseData.RawData);

                // 检查响应是否为空
                if (responseData.RawData == null || responseData.RawData.Length == 0)
                {
                    // An empty body ends the chain with an error straight away, without retrying.
                    Trace.WriteLine("❌ Interior3DDetails query: 服务器无响应");
                    SendStatus("任务出现异常，积分已经退还");
                    responseData.isError = true;
                    responseData.ErrorInfo = "任务出现异常，积分已经退还";
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务出现异常，积分已经退还");
                        responseEvent?.Invoke(responseData);
                    });
                    return;
                }

                // The predicate flags every status except succeeded. When IsError reports no
                // error, the response goes directly to the caller and polling stops.
                if (!responseData.IsError((resp) => !resp.GetString("msg.status").Equals("succeeded")))
                {
                    responseEvent?.Invoke(responseData);
                    return;
                }

                // 格式: {"msg": {"status": "processing"}}
                string status = responseData.GetString("msg.status");
                // A missing status is treated as processing, so polling continues.
                if (status.Length == 0)
                {
                    status = "processing";
                }

                if (status.Equals("starting"))
                {
                    SendStatus("任务服务器排队中，这可能需要几十秒，请稍后...");
                    // 3s 轮询; 后台线程避免阻塞主线程
                    ThreadUtils.StartGuarded(() =>
                    {
                        Thread.Sleep(3000);
                        // The next poll is started from this background thread. Only the cap or a
                        // terminal response ends the chain, since nothing here can cancel it.
                        Query(id, responseEvent);
                    }, "Interior3DDetails");
                    return;
                }
                else if (status.Equals("processing"))
                {
                    SendStatus("3D渲染生成中，请稍后...");
                    // 3s 轮询; 后台线程避免阻塞主线程
                    ThreadUtils.StartGuarded(() =>
                    {
                        Thread.Sleep(3000);
                        Query(id, responseEvent);
                    }, "Interior3DDetails");
                    return;
                }
                else if (status.Equals("failed"))
                {
                    // ErrorInfo 取后端 msg.error, 为空时使用通用提示
                    SendStatus("任务出现异常，积分已经退还");
                    responseData.isError = true;
                    string apiError = responseData.GetString("msg.error");
                    // The caller receives the server's msg.error text when present, while the
                    // message box always shows the generic failure text.
                    responseData.ErrorInfo = apiError.Length > 0 ? apiError : "任务出现异常，积分已经退还";
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务出现异常，积分已经退还");
                    });
                }
                else if (status.Equals("canceled"))
                {
                    SendStatus("任务已取消，积分已经退还");
                    responseData.isError = true;
                    responseData.ErrorInfo = "任务已取消，积分已经退还";
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务已取消，积分已经退还");
                    });
                }

                // failed and canceled reach this line with the error set. Any other unlisted
                // status also lands here unchanged and ends polling. The callback runs inside this
                // response handler, not through RunOnMain.
                responseEvent?.Invoke(responseData);
            });
        }

        /// <summary>
        /// 发送状态更新
        /// </summary>
        public void SendStatus(string msg)
        {
            GeningStatusData data = new GeningStatusData
            {
                api_name = "Interior3DDetailsAPI",
                status = msg
            };

            // api_name tags the broadcast with this class's name.
            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData
            {
                Action = MsgBroadcastAction.UpdateGeningStatus,
                ObjectData = data
            });
        }

        /// <summary>
        /// 下载图片
        /// </summary>
        public void DownloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Passes straight through to HttpUtils.
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
