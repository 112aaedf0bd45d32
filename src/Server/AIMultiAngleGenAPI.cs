/*
 * Client for a multi-angle image generation service, sharing one HttpUtils bound to the base path.
 * predictions submits a form with the logged-in user's token when one exists and traces the raw
 * reply. query asks for a task's state by id under the same token rule. query_oss_status asks for
 * a task's storage status without a token. downloadImg saves a result file. Results go to optional
 * callbacks.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System.Collections.Generic;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// AI 多角度生图API客户端
    /// </summary>
    public class AIMultiAngleGenAPI
    {
        // API基础路径
        private const string API_BASE = "https://api.service.example/api/winfaleditfunctions";

        private HttpUtils httpUtils;

        public AIMultiAngleGenAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void predictions(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent)
        {
            // The token is written into the caller's own dictionary, which replaces any token key
            // already there. When there is no user or the token is empty, the form is sent
            // unchanged.
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }

            httpUtils.PostForm("/multi_angle_gen", form_data, (resp) =>
            {
                System.Diagnostics.Trace.WriteLine("AIMultiAngle predictions 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> form_data = new Dictionary<string, string>();
            form_data["id"] = id;

            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                form_data["token"] = Config.get().UserBaseInfo.Token;
            }

            httpUtils.Post("/query", form_data, (resp) =>
            {
                responseEvent?.Invoke(resp);
            });
        }

        public void query_oss_status(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> form_data = new Dictionary<string, string>();
            // This endpoint takes the key task_id rather than id, and no token is added.
            form_data["task_id"] = id;

            httpUtils.Post("/query_oss_status", form_data, (resp) =>
            {
                responseEvent?.Invoke(resp);
            });
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
