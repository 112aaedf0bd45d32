/*
 * Client for a collage-render service: predictions posts a form to /collagerender, the two query
 * overloads poll a task, and downloadImg saves a result file, all through one shared HttpUtils.
 */
using System.Collections.Generic;
using System.Diagnostics;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    public class ReplitcolleagerenderAPI : APIBase
    {
        HttpUtils httpUtils;
        const string API_BASE =  "https://aiservice.example/api/webhfacollagerender";
        public ReplitcolleagerenderAPI() { 
            this.httpUtils = new HttpUtils(API_BASE);
        }

        public void predictions(Dictionary<string, object> formData, HttpUtils.ResponseEvent responseEvent)
        {
            this.httpUtils.PostForm("/collagerender", formData, (responseData) =>
            {
                // The raw reply is traced, then forwarded unchanged.
                Trace.WriteLine(responseData.RawData);
                if (responseEvent != null)
                    responseEvent(responseData);
            }, null);
        }

        public void query(Dictionary<string, string> param, HttpUtils.ResponseEvent responseEvent = null)
        {
            this.httpUtils.Post("/query", param, (responseData) =>
            {
                // code 1 means success; any other code is flagged as an error carrying the
                // server's msg text, and the reply is still handed to the caller.
                if (!responseData.IsError((resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent?.Invoke(responseData);
                }
                else {
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg");
                    responseEvent?.Invoke(responseData);
                }
            });
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            this.httpUtils.DownloadFile(url, save_path, responseEvent);
        }

        public void query(TaskQueueData taskQueueData, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> pars = new Dictionary<string, string>() { 
                {"id", taskQueueData.task_id}
            };
            // extra_data entries are sent as strings alongside id, and a key named id there would
            // replace the task id.
            foreach (var category in taskQueueData.extra_data)
            {
                pars[category.Key] = category.Value.ToString();
            }

            this.httpUtils.Post("/query", pars, (responseData) =>
            {
                if (!responseData.IsError((resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent?.Invoke(responseData);
                }
                else
                {
                    // A failed poll is rewritten into a normal reply with status failed, code 0
                    // and an error text, using a default message when data.error is empty. isError
                    // is cleared, so the caller handles it like any other finished task.
                    JObject failed = new JObject();
                    failed["status"] = "failed";
                    failed["code"] = 0;
                    failed["error"] = responseData.GetString("data.error");
                    failed["error"] = failed["error"] != null && failed["error"].ToString().Length == 0 ? "服务异常,请稍后重试" : failed["error"];
                    responseData.isError = false;
                    responseData.RawData = failed.ToString();
                    responseData.ParseJSON(failed.ToString());
                    responseEvent?.Invoke(responseData);
                }
            });
        }
    }
}
