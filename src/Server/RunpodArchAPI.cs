/*
 * Client for an architecture task service: comfy submits a form, query and comfy_query poll by id,
 * and downloadImg saves a result, all through one shared HttpUtils.
 */
using System.Collections.Generic;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    public class RunpodArchAPI : APIBase
    {
        HttpUtils httpUtils;
        const string API_BASE =  "https://aiservice.example/api/runpodarch";
        public RunpodArchAPI() { 
            this.httpUtils = new HttpUtils(API_BASE);
        }

        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> pars = new Dictionary<string, string>() { 
                {"id", id}
            };

            this.httpUtils.Post("/query", pars, (responseData) => {
                // code 1 is success; any other code is flagged with the server's msg, and both
                // outcomes reach the caller through GetMsgData.
                if (!responseData.IsError((resp2) => resp2.GetInt("code") != 1)){
                    responseEvent?.Invoke(this.GetMsgData(responseData));
                } else {
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg");
                    responseEvent?.Invoke(this.GetMsgData(responseData));
                }
            });
        }

        public void comfy_query(TaskQueueData taskQueueData, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> pars = new Dictionary<string, string>() { 
                {"id", taskQueueData.task_id}
            };
            // extra_data values are sent as strings with id, and a key named id overwrites the
            // task id.
            foreach (var category in taskQueueData.extra_data)
            {
                pars[category.Key] = category.Value.ToString();
            }

            this.httpUtils.Post("/comfy_query", pars, (responseData) =>
            {
                if (!responseData.IsError((resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent?.Invoke(this.GetMsgData(responseData));
                }
                else
                {
                    // A failed poll is rewritten as a normal reply with status FAILED, code 0 and
                    // msg.error, or a default message when that is empty, and isError is cleared.
                    // Unlike the success branch, this reply is passed on without GetMsgData.
                    JObject failed = new JObject();
                    failed["status"] = "FAILED";
                    failed["code"] = 0;
                    failed["error"] = responseData.GetString("msg.error");
                    failed["error"] = failed["error"] != null && failed["error"].ToString().Length == 0 ? "服务异常,请稍后重试" : failed["error"];
                    responseData.isError = false;
                    responseData.RawData = failed.ToString();
                    responseData.ParseJSON(failed.ToString());
                    responseEvent?.Invoke(responseData);
                }
            });
        }

        /// <summary>
        /// comfy forwards responseEvent to PostForm unchanged, so no code check is applied to the
        /// submit reply.
        /// </summary>
        public void comfy(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent = null) {
            this.httpUtils.PostForm("/comfy", form_data, responseEvent, null);
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            this.httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
