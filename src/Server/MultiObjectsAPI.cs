/*
 * Submits a multi-object image-to-3D job as a multipart form and polls its state, passing each
 * reply to the caller's callback. run builds text fields for the box prompts, the input size and
 * fixed model settings, attaches the image under a _FILE_ entry and posts the form. query posts
 * the task id. Both treat any reply whose code field is not 1 as an error and hand the caller the
 * result of GetMsgData.
 */
using AIDesktopTools.Utils;
using System.Collections.Generic;
using System.Diagnostics;
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;

namespace AIDesktopTools.Server
{
    public class MultiObjectsAPI : APIBase
    {
        private HttpUtils httpUtils;
        private const string API_BASE = "https://service.example/api/winimage2model";

        public MultiObjectsAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 提交多物体 3D 生成任务。box_prompts 是 JSON 字符串。
        /// </summary>
        public void run(string imgFile, string boxPromptsJson, int inputWidth, int inputHeight,
                        HttpUtils.ResponseEvent responseEvent = null)
        {
            var form_data = new Dictionary<string, object>();
            form_data["box_prompts"] = boxPromptsJson;
            form_data["input_width"] = inputWidth.ToString();
            form_data["input_height"] = inputHeight.ToString();
            form_data["model_type"] = "space";
            form_data["quality"] = "standard";
            form_data["export_textured_glb"] = "1";

            // 在 form-data 文本字段中传 token
            var token = (Config.get()?.UserBaseInfo?.Token) ?? "";
            if (!string.IsNullOrEmpty(token))
                form_data["token"] = token;

            var file_data = new Dictionary<string, object>();
            file_data["input_image"] = imgFile;
            // The nested dictionary under _FILE_ maps the form field input_image to the local file
            // path; PostForm receives it together with the text fields.
            form_data["_FILE_"] = file_data;

            string path = "/multiobjects_run";
            if (!string.IsNullOrEmpty(token))
                path += $"?token={token}";
            httpUtils.PostForm(path, form_data, (ResponseData resp) =>
            {
                Trace.WriteLine("MultiObjects run 响应: " + resp.RawData);
                // IsError is given an extra check that flags any code other than 1. On error, a
                // new ResponseData carries only the error flag and the text from GetErrorInfo.
                if (!resp.IsError((resp2) => { return resp2.GetInt("code") != 1; }))
                {
                    responseEvent?.Invoke(this.GetMsgData(resp));
                }
                else
                {
                    ResponseData errorResp = new ResponseData();
                    errorResp.isError = true;
                    errorResp.ErrorInfo = resp.GetErrorInfo();
                    responseEvent?.Invoke(errorResp);
                }
            });
        }

        public void query(string taskId, HttpUtils.ResponseEvent responseEvent = null)
        {
            var req_data = new Dictionary<string, string> { { "id", taskId } };
            var token = (Config.get()?.UserBaseInfo?.Token) ?? "";
            if (!string.IsNullOrEmpty(token)) req_data["token"] = token;
            httpUtils.Post("/multiobjects_query", req_data, (ResponseData responseData) =>
            {
                if (!responseData.IsError((resp) => { return resp.GetInt("code") != 1; }))
                {
                    responseEvent?.Invoke(this.GetMsgData(responseData));
                }
                else
                {
                    // On error the reply itself is flagged, its msg field becomes ErrorInfo, and
                    // it still passes through GetMsgData just as a success does.
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg");
                    responseEvent?.Invoke(this.GetMsgData(responseData));
                }
            });
        }

        public void downloadModel(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
