/*
 * Submits an AI redraw job and polls its status until it leaves the queued and processing states,
 * broadcasting progress text along the way. Both requests attach the user's token when one is
 * configured, and downloadImg saves a finished image to a path the caller chooses. Each query
 * sends its request from a thread-pool task and re-enters query for the next poll, with no poll
 * limit.
 */
namespace AIDesktopTools.Server
{
    using AIDesktopTools.DataItems;
    using AIDesktopTools.Extends;
    using AIDesktopTools.Utils;
    using System;
    using System.Collections.Generic;
    using System.Web;

    public class ReplicateAIRedrawAPI
    {
        private HttpUtils httpUtils;

        private const string API_BASE = "https://aiservice.example/api/replicateairedraw";
        private const string callback_url = "";

        public ReplicateAIRedrawAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// The token is written into the caller's form_data and stays there after the call.
        /// </summary>
        public void predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent? responseEvent)
        {
            if (Config.get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }
            this.httpUtils.PostForm("/predictions", form_data, (resp) =>
            {
                System.Diagnostics.Trace.WriteLine(resp.RawData);
                responseEvent?.Invoke(resp);

            });
        }

        public void query(string id, HttpUtils.ResponseEvent? responseEvent = null)
        {
            System.Threading.Tasks.Task.Run(() =>
            {

                Dictionary<string, string> formdata = new Dictionary<string, string> { { "id", id } };
                if (Config.get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
                {
                    formdata["token"] = Config.get().UserBaseInfo.Token;
                }
                this.httpUtils.Post("/query", formdata, (responseData) =>
                {

                    // A false result means msg.status is "succeeded"; only this path calls the
                    // handler on the main thread.
                    if (!responseData.IsError((resp) => !resp.GetString("msg.status").Equals("succeeded")))
                    {
                        // 成功，结果可以使用了
                        SysUtils.RunOnMain(() => responseEvent?.Invoke(responseData));

                    }
                    else
                    {
                        var status = responseData.GetString("msg.status");
                        // An empty status counts as processing and is polled again.
                        if (status.Length == 0) status = "processing";

                        if (status.Equals("starting"))
                        {
                            // "starting" pauses 1 s before the next poll, while "processing"
                            // re-queries at once; each poll starts on a new task.
                            System.Threading.Thread.Sleep(1000);
                            this.query(id, responseEvent);
                            sendStatus("任务服务器排队中，这可能需要几十秒，请稍后...");
                            return;
                        }
                        else if (status.Equals("processing"))
                        {
                            // 生成中
                            sendStatus("生成中，请稍后...");
                            this.query(id, responseEvent);
                            return;
                        }
                        else if (status.Equals("failed"))
                        {
                            // 生成失败，请稍后重试
                            sendStatus("生成失败，请稍后重试");
                            responseData.isError = true;
                            responseData.ErrorInfo = responseData.GetString("msg.error");
                            // Falls back to a generic message when msg.error is empty.
                            responseData.ErrorInfo = responseData.ErrorInfo.Length == 0 ? "生成失败，请稍后重试" : responseData.ErrorInfo;
                        }
                        else if (status.Equals("canceled"))
                        {
                            // 任务已经取消了
                            sendStatus("任务已经取消了");
                            responseData.isError = true;
                            responseData.ErrorInfo = "任务已经取消了";
                        }

                        // Failed, canceled and any unlisted status end polling here and reach the
                        // handler on the current thread; unlisted statuses are not marked as
                        // errors by this code.
                        responseEvent?.Invoke(responseData);
                    }

                });
            });
           
        }

        public void sendStatus(string msg)
        {

            GeningStatusData geningStatusData = new GeningStatusData();
            geningStatusData.api_name = nameof(ReplicateAIRedrawAPI);
            geningStatusData.status = msg;
            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData() { Action = MsgBroadcastAction.UpdateGeningStatus, ObjectData = geningStatusData });
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent? responseEvent = null)
        {
            this.httpUtils.DownloadFile(url, save_path, responseEvent);
        }

    }
}
