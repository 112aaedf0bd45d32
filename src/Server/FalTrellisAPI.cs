/*
 * Client for remote image-to-3D jobs in two forms. run and query handle a single image, while
 * runMulti and queryMulti handle several views of one object, and downloadModel saves a result URL
 * to disk. All calls go through one HttpUtils bound to API_BASE. When the user info holds a token,
 * it is added to the query string of each upload and to the posted fields of each query. A
 * response "code" of 1 counts as success and goes through APIBase.GetMsgData; anything else is
 * delivered as an error.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace AIDesktopTools.Server
{
    public class FalTrellisAPI : APIBase
    {
        private HttpUtils httpUtils;
        private readonly string API_BASE = "https://modelgen.example/api/winimage2model";

        public FalTrellisAPI()
        {
            httpUtils = new HttpUtils(this.API_BASE);
        }

        /// <summary>
        /// 提交单图建模任务（/trellis_run）
        /// </summary>
        public void run(string img_file, HttpUtils.ResponseEvent responseEvent = null)
        {
            string endpoint = "/trellis_run";
            // The token is only appended when user info exists and its token is non-empty.
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                endpoint += $"?token={Config.get().UserBaseInfo.Token}";
            }
            httpUtils.UploadFile(endpoint, "input_image", img_file, (ResponseData resp) =>
            {
                Trace.WriteLine("FalTrellis run 响应: " + resp.RawData);
                // Any "code" other than 1 counts as failure here.
                if (!resp.IsError((ResponseData resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent.Invoke(GetMsgData(resp));
                    return;
                }
                // Only the error text is forwarded; the raw reply goes only to the trace log
                // above.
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

            httpUtils.Post("/trellis_query", depDict, (ResponseData responseData) =>
            {
                if (!responseData.IsError((ResponseData resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent.Invoke(GetMsgData(responseData));
                    return;
                }
                // The error text is taken from the server's "msg" field, and the same object is
                // still passed through GetMsgData.
                responseData.isError = true;
                responseData.ErrorInfo = responseData.GetString("msg");
                responseEvent.Invoke(GetMsgData(responseData));
            });
        }


        /// <summary>
        /// 直接下载模型文件
        /// </summary>
        public void downloadModel(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            // The URL and save path are passed straight through, and the callback gets whatever
            // HttpUtils reports.
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }

        /// <summary>
        /// 多视图建模：提交至少 2 张多角度图片
        /// </summary>
        public void runMulti(List<string> img_files, HttpUtils.ResponseEvent responseEvent = null)
        {
            // A null list or one with fewer than 2 paths is rejected locally: the callback gets an
            // error and nothing is uploaded.
            if (img_files == null || img_files.Count < 2)
            {
                ResponseData errData = new ResponseData();
                errData.isError = true;
                errData.ErrorInfo = "多视图建模至少需要2张图片";
                responseEvent?.Invoke(errData);
                return;
            }
            string endpoint = "/trellis_multi_run";
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                endpoint += $"?token={Config.get().UserBaseInfo.Token}";
            }
            // Every path is sent under the one field name "input_images", in list order.
            httpUtils.UploadFiles(endpoint, "input_images", img_files, (ResponseData resp) =>
            {
                Trace.WriteLine("FalTrellis Multi run 响应: " + resp.RawData);
                if (!resp.IsError((ResponseData resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent.Invoke(GetMsgData(resp));
                    return;
                }
                ResponseData errData = new ResponseData();
                errData.isError = true;
                errData.ErrorInfo = resp.GetErrorInfo();
                // On failure the caller receives just the error text, not the raw response.
                responseEvent?.Invoke(errData);
            });
        }

        /// <summary>
        /// 查询多视图建模任务
        /// </summary>
        public void queryMulti(string task_id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> depDict = new Dictionary<string, string>
            {
                { "id", task_id }
            };

            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                // Sent as a posted field, unlike the uploads, which carry the token in the URL.
                depDict["token"] = Config.get().UserBaseInfo.Token;
            }

            httpUtils.Post("/trellis_multi_query", depDict, (ResponseData responseData) =>
            {
                if (!responseData.IsError((ResponseData resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent.Invoke(GetMsgData(responseData));
                    return;
                }
                // A failed multi-view query reports the server's "msg" text through GetMsgData,
                // the same way the single-image query does.
                responseData.isError = true;
                responseData.ErrorInfo = responseData.GetString("msg");
                responseEvent.Invoke(GetMsgData(responseData));
            });
        }
    }
}
