/*
 * Client for an image-to-3D mesh service. predictions uploads an image and, on success, hands the
 * GetMsgData result to the caller; on failure it aborts the generation state and shows an error
 * box instead. query polls a task id and cancelTask posts a cancel request. download fetches the
 * finished output files one at a time on a guarded background thread, then renames the thumbnail
 * after the model file. Every request goes through one HttpUtils bound to the service base
 * address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    public class ReplicateMeshAPI : APIBase
    {
        HttpUtils httpUtils;
        const string API_BASE =  "https://aiservice.example/api/replicatemesh";
        public ReplicateMeshAPI() { 
            this.httpUtils = new HttpUtils(API_BASE);
        }

        public void predictions(string img_file, HttpUtils.ResponseEvent responseEvent) {
            this.httpUtils.UploadFile("/predictions", "img",img_file, (responseData) => {
                // Nothing happens at all when responseEvent is null, error handling included; a
                // failed upload (code other than 0) is not forwarded to the caller.
                if (responseEvent != null) {
                    if (!responseData.IsError((resp2) => resp2.GetInt("code") == 0)){
                        responseEvent(this.GetMsgData(responseData));
                    } else {
                        responseData.isError = true;
                        responseData.ErrorInfo = responseData.GetString("msg");
                        MsgBroadcaster.GeningAbortEvent("ReplicateMeshAPI");
                        MessageBoxUtils.Error(responseData.GetErrorInfo());
                    }
                }
            }, null);
        }

        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> pars = new Dictionary<string, string>() { 
                {"id", id}
            };
            this.httpUtils.Post("/query", pars, (responseData) =>
            {
                // Success here is status 0; on any other value the error fields are set but
                // responseEvent is not invoked.
                if (!responseData.IsError((resp2) => resp2.GetInt("status") == 0))
                {
                    responseEvent?.Invoke(this.GetMsgData(responseData));
                }
                else {
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetString("msg");
                }
            });
        }

        public void cancelTask(string url, HttpUtils.ResponseEvent responseEvent = null) {
            Dictionary<string, string> pars = new Dictionary<string, string>();
            pars["url"] = url;

            this.httpUtils.Post("/cancel_task", pars, (responseData) => {
                responseEvent?.Invoke(responseData);
            });
        }

        public void download(JArray outputs, string save_path, Action<JObject> action = null) {
            ThreadUtils.StartGuarded(() =>
            {
                JObject result = new JObject();
                // A null or empty list calls action at once with an empty object, on the worker
                // thread rather than the dispatcher.
                if (outputs == null || outputs.Count == 0)
                {
                    action?.Invoke(result);
                    return;
                }

                // Sequential download: count is the number of entries still to finish, and
                // isDownloading keeps a single request in flight while the loop polls every 500
                // ms.
                int count = outputs.Count;
                int index = 0;
                var isDownloading = false;
                DateTime startTime = DateTime.Now;
                while (count > 0)
                {
                    // 总体超时防卡死：最长 20 分钟（3D 模型偏大）
                    if ((DateTime.Now - startTime).TotalSeconds > 1200)
                    {
                        Trace.WriteLine("[ReplicateMesh-download] 下载总超时(1200s),放弃剩余并回调部分结果");
                        break;
                    }
                    if (!isDownloading)
                    {
                        isDownloading = true;
                        var output = outputs[index].ToString();
                        // An empty entry is counted as done and skipped; the next entry starts on
                        // the following pass of the loop.
                        if (output == null || output.Length == 0)
                        {
                            index++;
                            count--;
                            isDownloading = false;
                            continue;
                        }
                        // save_path is used as a prefix, so it must end with a directory
                        // separator; the URL's own file name is kept.
                        string _save_path = save_path + Path.GetFileName(output);
                        this.httpUtils.DownloadFile(output, _save_path, (resp) =>
                        {
                            bool err = resp.IsError();
                            // Only one download is in flight, so index still names the entry that
                            // started this request: 0 thumb, 1 mp4, 2 obj, 3 mtl. Later entries
                            // are downloaded but not recorded, and a failed entry is stored as
                            // "error".
                            if (index == 0)
                            {
                                result["thumb"] = err ? "error" : _save_path;
                            }
                            else if (index == 1)
                            {
                                result["mp4"] = err ? "error" : _save_path;
                            }
                            else if (index == 2)
                            {
                                result["obj"] = err ? "error" : _save_path;
                            }
                            else if (index == 3)
                            {
                                result["mtl"] = err ? "error" : _save_path;
                            }
                            index++;
                            count--;
                            isDownloading = false;
                        });
                    }
                    Thread.Sleep(500);
                }
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // Renames the thumbnail after the model file, keeping the thumbnail's
                        // extension. For example, thumb C:\m\preview.png with obj C:\m\model.obj
                        // becomes C:\m\model.obj.png. A missing key or a failed move is only
                        // traced, and action still runs on the UI thread.
                        string thumb = result["thumb"].ToString();
                        string newName = Path.GetFileName(result["obj"].ToString());
                        string thumbExtName = Path.GetExtension(thumb);
                        string thumbPath = Path.GetDirectoryName(thumb);
                        string thumbNFilePath = Path.Combine(thumbPath, newName + thumbExtName);
                        File.Move(thumb, thumbNFilePath);
                        result["thumb"] = thumbNFilePath;
                    }
                    catch (Exception ex) { Trace.WriteLine(ex.Message); }
                    action?.Invoke(result);
                });
            }, "ReplicateMesh-download");
        }
    }
}
