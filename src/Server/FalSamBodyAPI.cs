/*
 * Client for a remote body job on the same service, built like the other job clients here. run
 * uploads one image as "input_image" to start a task, query posts its id, and downloadModel saves
 * a result URL to disk, all through one HttpUtils bound to API_BASE. When the user info holds a
 * token, it is added to the upload's query string and to the query's posted fields. Every callback
 * call uses ?., so a null responseEvent is accepted on all paths.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace AIDesktopTools.Server
{
    public class FalSamBodyAPI : APIBase
    {
        private readonly HttpUtils httpUtils;
        private readonly string API_BASE = "https://modelgen.example/api/winimage2model";

        public FalSamBodyAPI()
        {
            this.httpUtils = new HttpUtils(this.API_BASE);
        }

        public void run(string img_file, HttpUtils.ResponseEvent responseEvent = null)
        {
            string endpoint = "/sam3_body_run";
            // The token is only added when user info exists and the token is non-empty. Otherwise
            // the request goes out without one.
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                endpoint += $"?token={Config.get().UserBaseInfo.Token}";
            }
            httpUtils.UploadFile(endpoint, "input_image", img_file, (ResponseData resp) =>
            {
                Trace.WriteLine("FalSamBody run 响应: " + resp.RawData);
                // A "code" of 1 counts as success. Any other code, or an error that HttpUtils
                // reports, takes the error path below.
                if (!resp.IsError((ResponseData resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent?.Invoke(GetMsgData(resp));
                    return;
                }
                // Only the error text is forwarded; the server's raw reply stays in the trace log
                // written above.
                ResponseData errData = new ResponseData
                {
                    isError = true,
                    ErrorInfo = resp.GetErrorInfo()
                };
                responseEvent?.Invoke(errData);
            });
        }

        public void query(string task_id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> depDict = new Dictionary<string, string>
            {
                { "id", task_id }
            };

            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                depDict["token"] = Config.get().UserBaseInfo.Token;
            }

            httpUtils.Post("/sam3_body_query", depDict, (ResponseData responseData) =>
            {
                if (!responseData.IsError((ResponseData resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent?.Invoke(GetMsgData(responseData));
                    return;
                }
                // The error text comes from the server's "msg" field, and the object still passes
                // through GetMsgData before delivery.
                responseData.isError = true;
                responseData.ErrorInfo = responseData.GetString("msg");
                responseEvent?.Invoke(GetMsgData(responseData));
            });
        }

        public void downloadModel(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
