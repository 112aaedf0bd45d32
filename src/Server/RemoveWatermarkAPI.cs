/*
 * Submits a watermark-removal job with a fixed mode, then polls its status every two seconds until
 * it succeeds, fails, is canceled or passes a poll limit. Predictions and Query both attach the
 * signed-in user's token when one exists. The poll counter is instance state shared by every Query
 * chain on this object, so ResetQueryCount must be called before polling a new task or the earlier
 * count carries over. Progress text goes out through SendStatus, and timeouts and failures also
 * raise an error dialog on the main thread.
 */
namespace AIDesktopTools.Server
{
    using AIDesktopTools.DataItems;
    using AIDesktopTools.Extends;
    using AIDesktopTools.Utils;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    /// <summary>
    /// 去除水印 API 客户端
    /// </summary>
    public class RemoveWatermarkAPI
    {
        private HttpUtils httpUtils;
        private const string API_BASE = "https://aiservice.example/api/winbflabs";

        // 轮询相关
        private int queryCount = 0;
        /// <summary>
        /// With the 2 s interval in Query, 60 polls cover about 120 s plus request time; the
        /// counter is raised before the check, so the 61st call times out.
        /// </summary>
        private const int MAX_QUERY_TIMES = 60; // 最多轮询60次（约2分钟）

        public RemoveWatermarkAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 重置查询计数
        /// </summary>
        public void ResetQueryCount()
        {
            queryCount = 0;
        }

        /// <summary>
        /// 提交去水印任务
        /// </summary>
        public void Predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent? responseEvent = null)
        {
            // 添加 token
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                // Writes into the caller's dictionary, so the token and mode stay in form_data
                // after the call.
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }

            // 默认使用 flux_1.0_fast 模式
            form_data["mode"] = "flux_1.0_fast";

            // 打印请求数据（调试用）
            System.Diagnostics.Trace.WriteLine("=== RemoveWatermark predictions 请求数据 ===");
            // Logs each field with the token masked as "***"; a "_FILE_" entry holding a
            // dictionary is listed file by file with whether the file exists and its size, 0 when
            // missing.
            foreach (var kv in form_data)
            {
                if (kv.Key == "_FILE_")
                {
                    var fileDict = kv.Value as Dictionary<string, object>;
                    if (fileDict != null)
                    {
                        System.Diagnostics.Trace.WriteLine($"  {kv.Key} (文件字典):");
                        foreach (var fileKv in fileDict)
                        {
                            string filePath = fileKv.Value?.ToString() ?? "null";
                            bool exists = System.IO.File.Exists(filePath);
                            long fileSize = exists ? new System.IO.FileInfo(filePath).Length : 0;
                            System.Diagnostics.Trace.WriteLine($"    - {fileKv.Key}: {filePath} (存在={exists}, 大小={fileSize} bytes)");
                        }
                        continue;
                    }
                }
                System.Diagnostics.Trace.WriteLine($"  {kv.Key}: {(kv.Key == "token" ? (object)"***" : kv.Value)}");
            }
            System.Diagnostics.Trace.WriteLine("==============================================");

            this.httpUtils.PostForm("/flux_1_fast", form_data, (responseData) =>
            {
                System.Diagnostics.Trace.WriteLine("RemoveWatermark predictions 响应: " + responseData.RawData);
                responseEvent?.Invoke(responseData);
            });
        }

        /// <summary>
        /// 查询任务状态
        /// </summary>
        public void Query(string id, HttpUtils.ResponseEvent? responseEvent = null)
        {
            queryCount++;
            
            // 超时检查
            if (queryCount > MAX_QUERY_TIMES)
            {
                System.Diagnostics.Trace.WriteLine("❌ RemoveWatermark query: 查询超时");
                SendStatus("任务超时，请重试");
                var timeoutResp = new ResponseData();
                timeoutResp.isError = true;
                timeoutResp.ErrorInfo = "任务超时，请重试";
                SysUtils.RunOnMain(() =>
                {
                    MessageBoxUtils.Error("任务超时，请重试", null);
                    responseEvent?.Invoke(timeoutResp);
                });
                return;
            }

            Dictionary<string, string> formdata = new Dictionary<string, string> { { "id", id } };
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                formdata["token"] = Config.get().UserBaseInfo.Token;
            }

            this.httpUtils.Post("/query", formdata, (responseData) =>
            {
                System.Diagnostics.Trace.WriteLine("RemoveWatermark query 响应: " + responseData.RawData);

                // 服务器无响应检查
                if (responseData.RawData == null || responseData.RawData.Length == 0)
                {
                    // An empty body is reported as an error on the main thread and polling stops.
                    System.Diagnostics.Trace.WriteLine("❌ RemoveWatermark query: 服务器无响应");
                    SendStatus("服务器无响应，请重试");
                    responseData.isError = true;
                    responseData.ErrorInfo = "服务器无响应，请重试";
                    SysUtils.RunOnMain(() => responseEvent?.Invoke(responseData));
                    return;
                }

                // The predicate flags any msg.status other than "succeeded", so a false result
                // means the task is done; this success path calls the handler on the HTTP
                // callback's thread, not through RunOnMain.
                if (!responseData.IsError((resp) => !resp.GetString("msg.status").Equals("succeeded")))
                {
                    // 成功，直接返回结果
                    responseEvent?.Invoke(responseData);
                    return;
                }

                var status = responseData.GetString("msg.status");
                // A missing status counts as still processing, so polling goes on until the limit.
                if (status.Length == 0) status = "processing";

                if (status.Equals("starting") || status.Equals("processing"))
                {
                    // 继续轮询
                    SendStatus("去水印处理中，请稍后...");
                    // Each retry sleeps 2 s on a guarded thread, then calls Query again, which
                    // raises queryCount; the handler is not called until a final state.
                    ThreadUtils.StartGuarded(() =>
                    {
                        Thread.Sleep(2000);  // 2秒轮询间隔
                        Query(id, responseEvent);
                    }, "RemoveWatermark");
                    return;
                }
                else if (status.Equals("failed"))
                {
                    SendStatus("处理失败");
                    responseData.isError = true;
                    // Prefers msg.error, with a generic text when it is empty; the dialog runs on
                    // the main thread while the handler below runs on the current one.
                    responseData.ErrorInfo = responseData.GetString("msg.error");
                    if (string.IsNullOrEmpty(responseData.ErrorInfo))
                    {
                        responseData.ErrorInfo = "处理失败，请重试";
                    }

                    // 显示错误提示
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error(responseData.ErrorInfo, null);
                    });
                }
                else if (status.Equals("canceled"))
                {
                    SendStatus("任务已取消");
                    responseData.isError = true;
                    responseData.ErrorInfo = "任务已取消";
                }

                // Failed, canceled and any unlisted status such as "pending" reach this call and
                // end polling; unlisted statuses are not marked as errors here.
                responseEvent?.Invoke(responseData);

            });
        }

        /// <summary>
        /// 发送状态消息
        /// </summary>
        public void SendStatus(string msg)
        {
            GeningStatusData geningStatusData = new GeningStatusData();
            geningStatusData.api_name = nameof(RemoveWatermarkAPI);
            geningStatusData.status = msg;
            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData() { Action = MsgBroadcastAction.UpdateGeningStatus, ObjectData = geningStatusData });
        }

        /// <summary>
        /// 下载图片
        /// </summary>
        public void DownloadImg(string url, string save_path, HttpUtils.ResponseEvent? responseEvent = null)
        {
            // Passes straight to HttpUtils.DownloadFile, saving url to save_path.
            this.httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
