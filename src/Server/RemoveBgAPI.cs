/*
 * Submits an image for background removal, polls the task until it resolves, then downloads the
 * result PNG into the application's cache folder. predictions uploads the file and hands the raw
 * reply to the caller, who passes the task id on to query. query runs each poll on a background
 * task, reading status, output and error text through GetStatus, GetOutputUrl and GetErrorMessage,
 * which all fall back to TryParseMsgJson. On success query calls download, which reports the saved
 * file through the same callback, while sendStatus broadcasts progress text throughout.
 */
namespace AIDesktopTools.Server
{
    using AIDesktopTools.DataItems;
    using AIDesktopTools.Extends;
    using AIDesktopTools.Utils;
    using HandyControl.Controls;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Security.Policy;

    public class RemoveBgAPI
    {

        private HttpUtils httpUtils;

        private const string API_BASE = "https://aiservice.example/api/replicateremovebg";

        private const string callback_url = "";

        public RemoveBgAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Uploads img_file as the multipart field "img" to /predictions; the reply is forwarded
        /// unchanged, so pulling out the task id for query is left to responseEvent.
        /// </summary>
        public void predictions(string img_file, HttpUtils.ResponseEvent? responseEvent)
        {

            sendStatus("正在提交请求...");
            this.httpUtils.UploadFile("/predictions", "img", img_file, (responseData) =>
            {
                System.Diagnostics.Trace.WriteLine(responseData.RawData);

                responseEvent?.Invoke(responseData);

            });
        }

        /// <summary>
        /// Each call waits 0.5 s on a thread-pool task before posting, and every non-final status
        /// calls query again, so polling continues until a final state with no cap on attempts.
        /// </summary>
        public void query(string id, HttpUtils.ResponseEvent? responseEvent = null)
        {
            System.Threading.Tasks.Task.Run(() =>
            {

                 // 添加短暂延迟（0.5 秒）
                System.Threading.Thread.Sleep(500);

                Dictionary<string, string> formdata = new Dictionary<string, string> { { "id", id } };
                this.httpUtils.Post("/query", formdata, (responseData) =>
                {
                    bool shouldNotifyFailure = false;

                    string status = GetStatus(responseData);
                    string output_url = GetOutputUrl(responseData);
                    bool hasOutput = !string.IsNullOrEmpty(output_url);
                    System.Diagnostics.Trace.WriteLine($"[RemoveBgAPI] query status={status}, hasOutput={hasOutput}, outputUrl={output_url}");

                    // An error counts as failure only when no output URL was found; an error reply
                    // that still carries an output falls through to the download branch.
                    if (responseData.isError && !hasOutput)
                    {
                        responseData.ErrorInfo = string.IsNullOrEmpty(responseData.ErrorInfo)
                            ? "查询任务状态失败"
                            : responseData.ErrorInfo;
                        System.Diagnostics.Trace.WriteLine("[RemoveBgAPI] query 请求失败: " + responseData.ErrorInfo);
                        shouldNotifyFailure = true;
                    }
                    else if (hasOutput || status.Equals("succeeded") || status.Equals("completed"))
                    {
                        // An output URL counts as success whatever the status says; succeeded or
                        // completed without a URL is reported as a failure instead of polling
                        // again.
                        if (!hasOutput)
                        {
                            responseData.isError = true;
                            responseData.ErrorInfo = "生成成功，但未返回输出图片地址";
                            shouldNotifyFailure = true;
                        }
                        else
                        {
                            sendStatus("生成成功，正在下载生成的图片...");
                            this.download(output_url, responseEvent);
                        }
                    }
                    else if (status.Equals("starting"))
                    {
                        // "starting" waits an extra second on top of the 0.5 s inside query, so
                        // queue polls run about every 1.5 s; the status text is sent after the
                        // next poll is already scheduled.
                        System.Threading.Thread.Sleep(1000);
                        query(id, responseEvent);
                        sendStatus("任务服务器排队中，这可能需要几十秒，请稍后...");
                    }
                    else if (status.Equals("processing"))
                    {
                        sendStatus("生成中，请稍后...");
                        query(id, responseEvent);
                    }
                    else if (status.Equals("failed"))
                    {
                        // 生成失败，请稍后重试
                        sendStatus("生成失败，请稍后重试");
                        responseData.isError = true;
                        // Example: {"msg":{"status":"failed","error":"x"}} gives ErrorInfo "x";
                        // GetErrorMessage falls back through other fields before a generic text.
                        responseData.ErrorInfo = GetErrorMessage(responseData);
                        shouldNotifyFailure = true;
                    }
                    else if (status.Equals("canceled"))
                    {
                        // 任务已经取消了
                        sendStatus("任务已经取消了");
                        responseData.isError = true;
                        responseData.ErrorInfo = "任务已经取消了";
                        shouldNotifyFailure = true;
                    }
                    else if (status.Equals("pending"))
                    {
                        sendStatus("任务排队中，请稍后...");
                        query(id, responseEvent);
                    }
                    else
                    {
                        // Unknown statuses, including "" when no status field was found, keep
                        // polling rather than failing.
                        sendStatus("正在获取生成结果，请稍后...");
                        query(id, responseEvent);
                    }

                    // Only failures are delivered here, on the main thread; success is delivered
                    // later by download, and the polling branches deliver nothing.
                    if (shouldNotifyFailure)
                    {
                        SysUtils.RunOnMain(() => responseEvent?.Invoke(responseData));
                    }

                });
            });
           
        }

        /// <summary>
        /// Broadcasts msg as generating-status text tagged with this class's name, so listeners can
        /// tell which tool sent it.
        /// </summary>
        public void sendStatus(string msg)
        {

            GeningStatusData geningStatusData = new GeningStatusData();
            geningStatusData.api_name = nameof(RemoveBgAPI);
            geningStatusData.status = msg;
            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData() { Action = MsgBroadcastAction.UpdateGeningStatus, ObjectData = geningStatusData });
        }

        public void download(string url, HttpUtils.ResponseEvent? responseEvent = null)
        {
            // The target is the base directory plus "cache\" plus a 10-character random name and
            // ".png", fixed before the task starts.
            string save_path = AppDomain.CurrentDomain.BaseDirectory + @$"cache\{ComUtils.GenRandNumString(10)}.png";
            System.Threading.Tasks.Task.Run(() =>
            {
                // An empty URL returns a synthetic error response at once, without calling
                // HttpUtils.
                if (string.IsNullOrEmpty(url))
                {
                    ResponseData emptyResponse = new ResponseData();
                    emptyResponse.isError = true;
                    emptyResponse.ErrorInfo = "下载失败：输出图片地址为空";
                    responseEvent?.Invoke(emptyResponse);
                    return;
                }

                System.Diagnostics.Trace.WriteLine($"[RemoveBgAPI] 开始下载结果图: url={url}, save_path={save_path}");
                this.httpUtils.DownloadFile(url, save_path, (response) =>
                {
                    try
                    {
                        System.Diagnostics.Trace.WriteLine($"[RemoveBgAPI] 下载回调: isError={response?.isError}, raw={response?.RawData}, err={response?.ErrorInfo}");
                        if (response != null)
                        {
                            // RawDataObj is overwritten with the source URL, so the handler gets
                            // the remote address alongside the download result.
                            response.RawDataObj = url;
                        }
                        responseEvent?.Invoke(response!);
                    }
                    catch (Exception ex)
                    {
                        // If the caller's handler throws, the exception lands here and the handler
                        // is invoked a second time with an error response, so one download can
                        // produce two calls.
                        System.Diagnostics.Trace.WriteLine("[RemoveBgAPI] 下载回调转发异常: " + ex);
                        ResponseData errorResponse = new ResponseData();
                        errorResponse.isError = true;
                        errorResponse.ErrorInfo = "下载结果回调异常: " + ex.Message;
                        responseEvent?.Invoke(errorResponse);
                    }
                });
            });
        }

        /// <summary>
        /// Looks for status at "msg.status", then top-level "status", then inside a parsed msg; the
        /// result is trimmed and lower-cased, so " Succeeded " matches "succeeded", and nothing
        /// found yields "".
        /// </summary>
        private string GetStatus(ResponseData responseData)
        {
            string status = responseData.GetString("msg.status");
            if (string.IsNullOrEmpty(status) || status.Equals(""))
            {
                status = responseData.GetString("status");
            }

            if (string.IsNullOrEmpty(status) || status.Equals(""))
            {
                status = TryParseMsgJson(responseData)?["status"]?.ToString() ?? "";
            }

            return (status ?? "").Trim().ToLower();
        }

        /// <summary>
        /// Takes the first non-empty of five shapes: msg.output as text, first element of a
        /// msg.output array, output as text, first element of an output array, then output inside a
        /// parsed msg. Example: {"msg":{"output":["a.png","b.png"]}} returns "a.png"; no match
        /// returns "".
        /// </summary>
        private string GetOutputUrl(ResponseData responseData)
        {
            string output_url = responseData.GetString("msg.output");
            if (string.IsNullOrEmpty(output_url) || output_url.Equals(""))
            {
                var output_array = responseData.GetArray("msg.output");
                if (output_array != null && output_array.Count > 0)
                {
                    output_url = output_array[0]?.ToString() ?? "";
                }
            }

            if (string.IsNullOrEmpty(output_url) || output_url.Equals(""))
            {
                output_url = responseData.GetString("output");
            }

            if (string.IsNullOrEmpty(output_url) || output_url.Equals(""))
            {
                var output_array = responseData.GetArray("output");
                if (output_array != null && output_array.Count > 0)
                {
                    output_url = output_array[0]?.ToString() ?? "";
                }
            }

            if (string.IsNullOrEmpty(output_url) || output_url.Equals(""))
            {
                JObject? msgJson = TryParseMsgJson(responseData);
                JToken? outputToken = msgJson?["output"];
                if (outputToken != null)
                {
                    if (outputToken.Type == JTokenType.Array)
                    {
                        JArray outputArray = (JArray)outputToken;
                        if (outputArray.Count > 0)
                        {
                            output_url = outputArray[0]?.ToString() ?? "";
                        }
                    }
                    else if (outputToken.Type == JTokenType.String)
                    {
                        output_url = outputToken.ToString();
                    }
                }
            }

            return string.IsNullOrEmpty(output_url) || output_url.Equals("") ? "" : output_url;
        }

        /// <summary>
        /// Error text comes from msg.error, then top-level error, then the parsed msg, with
        /// ResponseData.GetErrorInfo() as the last resort.
        /// </summary>
        private string GetErrorMessage(ResponseData responseData)
        {
            string errorInfo = responseData.GetString("msg.error");
            if (string.IsNullOrEmpty(errorInfo) || errorInfo.Equals(""))
            {
                errorInfo = responseData.GetString("error");
            }
            if (string.IsNullOrEmpty(errorInfo) || errorInfo.Equals(""))
            {
                errorInfo = TryParseMsgJson(responseData)?["error"]?.ToString() ?? "";
            }
            if (string.IsNullOrEmpty(errorInfo) || errorInfo.Equals(""))
            {
                errorInfo = responseData.GetErrorInfo();
            }
            return errorInfo;
        }

        /// <summary>
        /// Returns msg when it is already a JSON object, or parses it when it is text starting with
        /// "{" and ending with "}"; parse errors are logged and yield null, so malformed text is
        /// treated like a missing field.
        /// </summary>
        private JObject? TryParseMsgJson(ResponseData responseData)
        {
            try
            {
                JObject? msgObj = responseData.GetJObject("msg");
                if (msgObj != null)
                {
                    return msgObj;
                }
                string? msgStr = responseData.GetString("msg");
                if (!string.IsNullOrEmpty(msgStr) && msgStr.StartsWith("{") && msgStr.EndsWith("}"))
                {
                    return JObject.Parse(msgStr);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[RemoveBgAPI] 解析 msg JSON 失败: " + ex.Message);
            }
            return null;
        }
    }
}
