/*
 * Submits image-to-video jobs and polls their status every three seconds until output appears, the
 * task fails or is canceled, or the server returns an error. Both requests add the signed-in
 * user's token when one is configured. Results and errors go straight to the caller's handler from
 * the HTTP callback; only the wait before the next poll runs on a separate guarded thread.
 */
namespace AIDesktopTools.Server
{
    using AIDesktopTools.DataItems;
    using AIDesktopTools.Extends;
    using AIDesktopTools.Utils;
    using HandyControl.Controls;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Web;

    using MessageBox = HandyControl.Controls.MessageBox;

    /// <summary>
    /// Replicate 图生视频服务端接口封装
    /// </summary>
    public class ReplicateImg2VideoAPI
    {
        private HttpUtils httpUtils;

        private const string API_BASE = "https://aiservice.example/api/replitimg2video";

        public ReplicateImg2VideoAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        private void addToken(Dictionary<string, object> formData)
        {
            if (Config.get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                formData["token"] = Config.get().UserBaseInfo.Token;
            }
        }

        /// <summary>
        /// 提交图生视频任务: POST {API_BASE}/img2video
        /// </summary>
        public void img2video(Dictionary<string, object> formData, HttpUtils.ResponseEvent? responseEvent)
        {
            // The token is written into the caller's formData, which keeps it after the call.
            addToken(formData);
            this.httpUtils.PostForm("/img2video", formData, (responseData) =>
            {
                Trace.WriteLine(responseData.RawData);
                responseEvent?.Invoke(responseData);
            });
        }

        /// <summary>
        /// 轮询任务状态: POST {API_BASE}/query，直至 succeeded/failed
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent? responseEvent = null)
        {
            Dictionary<string, string> formdata = new Dictionary<string, string> { { "id", id } };
            if (Config.get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                formdata["token"] = Config.get().UserBaseInfo.Token;
            }
            this.httpUtils.Post("/query", formdata, (responseData) =>
            {
                Trace.WriteLine(responseData.RawData);
                // The output URL is msg.output as text or the first element of a msg.output array;
                // either counts as success even before the status reads succeeded.
                var status = responseData.GetString("msg.status");
                var output_url = responseData.GetString("msg.output");
                if (String.IsNullOrEmpty(output_url) || output_url.Equals(""))
                {
                    var output_array = responseData.GetArray("msg.output");
                    if (output_array != null && output_array.Count > 0)
                    {
                        output_url = output_array[0].ToString();
                    }
                }
                bool hasResult = !String.IsNullOrEmpty(output_url) && !output_url.Equals("");

                // A top-level status of 0 marks a server error and is reported before any task
                // status is considered.
                if (responseData.GetInt("status") == 0)
                {
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetErrorInfo();

                    responseEvent?.Invoke(responseData);
                }
                else if (hasResult || status.Equals("succeeded") || status.Equals("completed"))
                {
                    // 有 output URL 或状态为成功 → 可以使用了
                    responseEvent?.Invoke(responseData);
                }
                else if (status.Equals("failed") || status.Equals("canceled"))
                {
                    // Failed and canceled share one generic message, shown in a dialog and set as
                    // ErrorInfo.
                    MessageBoxUtils.Error("失败，请重试", null);
                    responseData.isError = true;
                    responseData.ErrorInfo = "失败，请重试";
                    responseEvent?.Invoke(responseData);
                }
                else
                {
                    // 仍在处理中（starting / processing / pending）→ 继续轮询
                    ThreadUtils.StartGuarded(() =>
                    {
                        // Any other status, empty included, waits 3 s and polls again with no
                        // attempt limit, so the handler is called only once, at the final state.
                        System.Threading.Thread.Sleep(3000);
                        this.query(id, responseEvent);
                    }, "ReplicateImg2Video");
                }
            });
        }
    }
}
