/*
 * Client for a 3D detail refinement service. Predictions submits a form with the user's token and
 * traces the reply. Query polls a task until it succeeds, fails or runs out of tries. While the
 * status is starting or processing, Query calls itself every 3 seconds from a background thread.
 * Every call counts in queryCount, which belongs to the instance and is cleared only by
 * ResetQueryCount, so without a reset, polls for an earlier task count toward the 120-call limit.
 * Timeouts, empty replies and failed or canceled tasks show an error box and report an error
 * response.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Windows.Media.Animation;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// AI 3D 细化API客户端
    /// </summary>
    public class Arch3DDetailsAPI
    {
        // 模式常量
        public const string MODE_FLUX_20 = "flux_2.0";

        // API基础路径 - 新增的3D细化动态引擎
        private const string API_BASE = "https://api.service.example/api/winbflabs";

        // 加载状态查询最大次数（防止死循环）
        private const int MAX_QUERY_TIMES = 120;

        private readonly HttpUtils httpUtils;

        // 当前查询次数（用于防止死循环）
        private int queryCount = 0;

        /// <summary>
        /// 构造函数
        /// </summary>
        public Arch3DDetailsAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 重置查询计数器
        /// </summary>
        public void ResetQueryCount()
        {
            queryCount = 0;
        }

        /// <summary>
        /// 提交3D细化预测请求
        /// </summary>
        /// <param name="form_data">表单数据</param>
        /// <param name="responseEvent">响应回调</param>
        public void Predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            // The token is added to the caller's dictionary itself, replacing any token already
            // there. With no user or an empty token the form goes out as given.
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }

            httpUtils.PostForm("/predictions", form_data, (resp) =>
            {
                System.Diagnostics.Trace.WriteLine("Arch3DDetails predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 查询任务状态（带轮询自动重试，最大MAX_QUERY_TIMES次）
        /// </summary>
        /// <param name="id">任务ID</param>
        /// <param name="responseEvent">响应回调</param>
        public void Query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // The count rises before the check, so the 121st call is the first to time out. With 3
            // s between polls that is about 360 s of waiting, plus request time.
            queryCount++;

            if (queryCount > MAX_QUERY_TIMES)
            {
                System.Diagnostics.Trace.WriteLine("❌ Arch3DDetails query: 查询超时，已达到最大查询次数");
                ResponseData timeoutResp = new ResponseData();
                timeoutResp.isError = true;
                timeoutResp.ErrorInfo = "任务出现异常，积分已经退还";

                // Here both the message box and the callback run through RunOnMain. In the
                // failed/canceled branch below, only the box does and the callback is invoked
                // directly.
                SysUtils.RunOnMain(() =>
                {
                    MessageBoxUtils.Error("任务出现异常，积分已经退还");
                    responseEvent?.Invoke(timeoutResp);
                });
                return;
            }

            Dictionary<string, string> form_data = new Dictionary<string, string>();
            form_data["id"] = id;
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }

            httpUtils.Post("/query", form_data, (ResponseData responseData) =>
            {
                System.Diagnostics.Trace.WriteLine("Arch3DDetails query 响应: " + responseData.RawData);

                // An empty reply is treated as a final failure and is not retried.
                if (responseData.RawData == null || responseData.RawData.Length == 0)
                {
                    responseData.isError = true;
                    responseData.ErrorInfo = "任务出现异常，积分已经退还";

                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务出现异常，积分已经退还");
                        responseEvent?.Invoke(responseData);
                    });
                    return;
                }
                // Only the status "succeeded" counts as success. Every other status, in-progress
                // ones included, falls through to the branches below.
                bool isError = responseData.IsError(resp =>
                {
                    if (resp.GetString("msg.status").Equals("succeeded"))
                    {
                        return false;
                    }
                    return true;
                }
                );
                if (!isError)
                {
                    responseEvent?.Invoke(responseData);
                    return;
                }

                string status = responseData.GetString("msg.status");
                if (string.IsNullOrEmpty(status))
                {
                    // A missing status is treated as still running, so polling continues until the
                    // call limit.
                    status = "processing";
                }

                // 状态为 starting 或 processing 时，延迟3秒后继续查询
                if (status.Equals("starting") || status.Equals("processing"))
                {
                    // The 3 s wait happens on a thread started by ThreadUtils.StartGuarded, not
                    // inside the response callback. The repeated Query call raises queryCount
                    // again.
                    ThreadUtils.StartGuarded(() =>
                    {
                        System.Threading.Thread.Sleep(3000);
                        Query(id, responseEvent);
                    }, "Arch3DDetails");
                }
                // 错误或取消状态，提示用户并返回
                else if (status.Equals("failed") || status.Equals("canceled"))
                {
                    responseData.isError = true;
                    // The callback gets the server's msg.error text when present, while the
                    // message box always shows the fixed refund text.
                    responseData.ErrorInfo = responseData.GetString("msg.error");
                    responseData.ErrorInfo = string.IsNullOrEmpty(responseData.ErrorInfo) ? "任务出现异常，积分已经退还" : responseData.ErrorInfo;

                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.Error("任务出现异常，积分已经退还");
                    });
                    responseEvent?.Invoke(responseData);
                }
                // 其他状态，直接回调
                else
                {
                    // Any other status, such as an unknown value, ends polling and passes the
                    // response to the caller with its error flag as the IsError check left it.
                    responseEvent?.Invoke(responseData);
                }
            });
        }

        /// <summary>
        /// 下载生成图片
        /// </summary>
        /// <param name="url">图片URL</param>
        /// <param name="save_path">保存路径</param>
        /// <param name="responseEvent">响应回调</param>
        public void DownloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
