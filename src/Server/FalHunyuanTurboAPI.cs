/*
 * Client for one remote image-to-3D job type. run uploads an image to start a job, query posts a
 * task id to check on it, and downloadModel fetches a result file, all through one HttpUtils bound
 * to API_BASE. When the user info carries a token, it is sent with each request: in the query
 * string for the upload, and as a posted "token" field for the query. A response whose "code" is 1
 * is passed through APIBase.GetMsgData to the callback, and any other result is delivered as an
 * error.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace AIDesktopTools.Server
{
    public class FalHunyuanTurboAPI : APIBase
    {
        private HttpUtils httpUtils;
        private readonly string API_BASE = "https://modelgen.example/api/winimage2model";

        public FalHunyuanTurboAPI()
        {
            // Every endpoint below is relative and resolves against this one HttpUtils instance.
            httpUtils = new HttpUtils(this.API_BASE);
        }

        public void run(string img_file, HttpUtils.ResponseEvent responseEvent = null)
        {
            string endpoint = "/hunyuan3dturbo_run";
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                endpoint += $"?token={Config.get().UserBaseInfo.Token}";
            }
            httpUtils.UploadFile(endpoint, "input_image", img_file, (ResponseData resp) => 
            {
                Trace.WriteLine("FalHunyuanTurbo run 响应: " + resp.RawData);
                // The predicate treats any "code" other than 1 as failure.
                if (!resp.IsError((ResponseData resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent.Invoke(GetMsgData(resp));
                    return;
                }
                // A fresh object carries only the error text, so the caller does not receive the
                // raw response on failure.
                ResponseData errData = new ResponseData();
                errData.isError = true;
                errData.ErrorInfo = resp.GetErrorInfo();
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

            httpUtils.Post("/hunyuan3dturbo_query", depDict, (ResponseData responseData) =>
            {
                if (!responseData.IsError((ResponseData resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent.Invoke(GetMsgData(responseData));
                    return;
                }
                // Unlike run, the error text comes from the response's "msg" field, and the same
                // object still goes through GetMsgData.
                responseData.isError = true;
                responseData.ErrorInfo = responseData.GetString("msg");
                responseEvent.Invoke(GetMsgData(responseData));
            });
        }

        public void downloadModel(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
