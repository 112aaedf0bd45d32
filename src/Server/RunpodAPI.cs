/*
 * Client for a task-running service that submits jobs and polls them. run uploads an image; comfy,
 * softdesign and room_multi_angle_gen post forms; the query methods poll by id, with most replies
 * passed through GetMsgData before reaching the caller. download fetches up to three result files
 * in a fixed order on a guarded background thread. doDownload walks an ext/URL list recursively to
 * fill a RunpodData. One HttpUtils bound to the service base address carries every request.
 */
using System;
using System.Collections.Generic;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    public class RunpodAPI : APIBase
    {
        HttpUtils httpUtils;
        const string API_BASE =  "https://aiservice.example/api/runpod";
        public RunpodAPI() { 
            this.httpUtils = new HttpUtils(API_BASE);
        }

        public void run(string img_file, HttpUtils.ResponseEvent responseEvent = null) {
            this.httpUtils.UploadFile("/run", "img",img_file, (resp) => {
                // Success is code 1; on failure the caller gets a new ResponseData holding only
                // the error flag and error text, not the original reply.
                if (!resp.IsError((resp2) => resp2.GetInt("code") != 1)){
                    responseEvent?.Invoke(this.GetMsgData(resp));
                } else {
                    ResponseData errorData = new ResponseData();
                    errorData.isError = true;
                    errorData.ErrorInfo = resp.GetErrorInfo();
                    if (responseEvent != null)
                        responseEvent(errorData);
                }
            }, null);
        }

        public void query(Dictionary<string, string> param, HttpUtils.ResponseEvent responseEvent = null) {
            postQuery("/query", param, responseEvent);
        }

        /// <summary>
        /// Shared by both query overloads and softdesign_query: a code other than 1 is flagged with
        /// the server's msg, and both outcomes go through GetMsgData to the caller.
        /// </summary>
        private void postQuery(string path, Dictionary<string, string> param, HttpUtils.ResponseEvent responseEvent) {
            this.httpUtils.Post(path, param, (responseData) => {
                if (!responseData.IsError((resp2) => resp2.GetInt("code") != 1)){
                    responseEvent?.Invoke(this.GetMsgData(responseData));
                } else {
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg");
                    responseEvent?.Invoke(this.GetMsgData(responseData));
                }
            });

        }

        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> pars = new Dictionary<string, string>() { 
                {"id", id}
            };
            query(pars, responseEvent);
        }

        public void comfy_query(TaskQueueData taskQueueData, HttpUtils.ResponseEvent responseEvent = null) {
            Dictionary<string, string> pars = new Dictionary<string, string>() { 
                {"id", taskQueueData.task_id}
            };
            // Every extra_data value is sent as a string next to id; a key named id would replace
            // the task id.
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
                    // A failed poll is turned into a normal reply with status FAILED (upper case
                    // here), code 0 and msg.error, or a default message when that text is empty.
                    // isError is cleared so the caller treats it as a finished task.
                    JObject failed = new JObject();
                    failed["status"] = "FAILED";
                    failed["code"] = 0;
                    failed["error"] = responseData.GetString("msg.error");
                    failed["error"] = failed["error"] != null && failed["error"].ToString().Length == 0 ? "服务异常,请稍后重试" : failed["error"];
                    responseData.isError = false;
                    responseData.RawData = failed.ToString();
                    responseData.ParseJSON(failed.ToString());
                    responseEvent?.Invoke(this.GetMsgData(responseData));
                }
            });
        }

        public void download(JArray outputs, string save_path, Action<JObject> action = null)
        {
            ThreadUtils.StartGuarded(() =>
            {
                JObject result = new JObject();
                if (outputs == null || outputs.Count == 0)
                {
                    action?.Invoke(result);
                    return;
                }

                int count = outputs.Count;
                int index = 0;
                var isDownloading = false;
                // One string from GenRandNumString(8) is shared by every file name in this batch,
                // so the outputs differ only by extension, e.g. save_path + rand + ".glb".
                string rand = ComUtils.GenRandNumString(8);
                DateTime startTime = DateTime.Now;
                while (count > 0)
                {
                    // 总体超时防卡死：最长 20 分钟（视频/GLB 偏大）
                    if ((DateTime.Now - startTime).TotalSeconds > 1200)
                    {
                        System.Diagnostics.Trace.WriteLine("[Runpod-download] 下载总超时(1200s),放弃剩余并回调部分结果");
                        break;
                    }
                    if (!isDownloading)
                    {
                        isDownloading = true;
                        var output = outputs[index].ToString();
                        // An empty entry is skipped: count drops, index advances and isDownloading
                        // is cleared, so the next file is started.
                        if (output == null || output.Length == 0)
                        {
                            index++;
                            count--;
                            isDownloading = false;
                            continue;
                        }
                        string ext = "";
                        // Entry position fixes the extension: 0 is .mp4, 1 is .glb, 2 is .png; a
                        // later entry gets no extension and is not recorded in result.
                        if (index == 0)
                        {
                            ext = ".mp4";
                        }
                        else if (index == 1)
                        {
                            ext = ".glb";
                        }
                        else if (index == 2)
                        {
                            ext = ".png";
                        }
                        string _save_path = save_path + rand + ext;
                        this.httpUtils.DownloadFile(output, _save_path, (resp) =>
                        {
                            bool err = resp.IsError();
                            // With a single download in flight, index still points at this
                            // request's entry; a failed download is stored as "error" under its
                            // key.
                            if (index == 0)
                            {
                                result["mp4"] = err ? "error" : _save_path;
                            }
                            else if (index == 1)
                            {
                                result["glb"] = err ? "error" : _save_path;
                            }
                            else if (index == 2)
                            {
                                result["thumb"] = err ? "error" : _save_path;
                            }
                            index++;
                            count--;
                            isDownloading = false;
                        });
                    }
                    System.Threading.Thread.Sleep(500);
                }
                // The finished result goes to action through RunOnMain; the empty-list case above
                // calls action directly on the worker thread.
                SysUtils.RunOnMain(() => action?.Invoke(result));
            }, "Runpod-download");
        }

        /// <summary>
        /// urls holds ext/URL pairs: idx points at an extension and the URL follows it. Files land
        /// in BaseDirectory\modelcache\trellis\&lt;filename&gt;\&lt;filename&gt;.&lt;ext&gt;. E.g.
        /// ["mp4", u1, "glb", u2] from 0 saves mp4 from u1, and idx ends at 2. It then saves glb
        /// from u2, idx reaches 4, equal to the length, and responseEvent gets the RunpodData on
        /// the main thread.
        /// </summary>
        private void doDownload(string[] urls, int idx, RunpodData trellisData, HttpUtils.ResponseEvent responseEvent) { 
            string uuid = trellisData.filename;
            string ext = urls[idx];
            string url = urls[++idx];
            string save_path = AppDomain.CurrentDomain.BaseDirectory + "\\modelcache\\trellis\\" + uuid + "\\";
            FileUtils.CreateDirectory(save_path, false);
            string _save_path = save_path + uuid + "." + ext;
            this.httpUtils.DownloadFile(url, _save_path, (resp) => {
                if(!resp.IsError()) {
                    // On success save_path, the folder, is stored in the field matching the
                    // extension; a failed download ends the chain and responseEvent is never
                    // called.
                    if (ext.Equals("mp4"))
                        trellisData.mp4_path = save_path;
                    else if (ext.Equals("glb"))
                        trellisData.glb_path = save_path;
                    else if (ext.Equals("png"))
                        trellisData.png_path = save_path;

                    idx = idx + 1;
                    if (idx >= urls.Length) {
                        SysUtils.RunOnMain(()=> {
                            ResponseData _resp = new ResponseData();
                            _resp.isError = false;
                            _resp.RawDataObj = trellisData;
                            responseEvent?.Invoke(_resp);
                        });
                        return;
                    }
                    doDownload(urls, idx, trellisData, responseEvent);
                }
            });
        }

        /// <summary>
        /// comfy, softdesign and room_multi_angle_gen hand responseEvent straight to PostForm, so
        /// their replies reach the caller without a code check.
        /// </summary>
        public void comfy(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent = null) {
            this.httpUtils.PostForm("/comfy", form_data, responseEvent, null);
        }

        public void softdesign(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent = null) {
            this.httpUtils.PostForm("/softdesign", form_data, responseEvent, null);
        }

        /// <summary>
        /// softdesign_query also sends cloud_service_type and shares postQuery's success rule and
        /// GetMsgData step.
        /// </summary>
        public void softdesign_query(string task_id, string cloud_service_type, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> pars = new Dictionary<string, string>() {
                {"id", task_id},
                {"cloud_service_type", cloud_service_type}
            };
            postQuery("/softdesign_query", pars, responseEvent);
        }

        public void room_multi_angle_gen(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent = null) {
            this.httpUtils.PostForm("/room_multi_angle_gen", form_data, responseEvent, null);
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            this.httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
