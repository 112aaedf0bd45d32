/*
 * Client for an image-to-prompt service. predictions uploads an image file, query polls a task by
 * id until it settles, and getOutput joins the output pieces into one string. GetStream opens a
 * stream that ends at an "event: done" line. Every call goes through one HttpUtils bound to the
 * service base address. While polling, query reports queueing, generation and failure states to
 * the rest of the app through sendStatus, which broadcasts them via MsgBroadcaster.
 */
using System;
using System.Collections.Generic;
using System.Text;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    public class ReplicateLlava13BAPI
    {
        HttpUtils httpUtils;
        const string API_BASE =  "https://aiservice.example/api/winimage2prompt";
        public ReplicateLlava13BAPI() { 
            this.httpUtils = new HttpUtils(API_BASE);
        }

        public void predictions(string img_file, HttpUtils.ResponseEvent responseEvent, bool ignoreToken = false) {
            // ignoreToken picks string.Empty instead of null as UploadFile's last argument; the
            // raw reply is traced, then passed on unchanged.
            this.httpUtils.UploadFile("/predictions", "img",img_file, (responseData) => {
                System.Diagnostics.Trace.WriteLine(responseData.RawData);
                if (responseEvent != null)
                    responseEvent(responseData);
            }, ignoreToken? string.Empty : null);
        }

        public string getOutput(ResponseData resp) {
            string msg = "";
            // Joins every element of msg.output in order, e.g. ["a cat", " on a mat"] gives "a cat
            // on a mat"; a missing or empty array yields "".
            var output = resp.GetArray("msg.output");
            if (output != null && output.Count > 0)
            {
                for (int i = 0; i < output.Count; i++) {
                    msg += output[i].ToString();
                }
            }
            return msg;
        }

        public void query(string id, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Runs on a worker task because the starting state sleeps one second and re-queries
            // from inside the callback.
            System.Threading.Tasks.Task.Run(() =>
            {
                Dictionary<string, string> pars = new Dictionary<string, string>() { 
                    {"id", id}
                };
                this.httpUtils.Post("/query", pars, (responseData) =>
                {
                    // The predicate is true for any status other than succeeded, so only a
                    // succeeded reply takes this branch and is delivered through RunOnMain.
                    if (!responseData.IsError((resp2) => !resp2.GetString("msg.status").Equals("succeeded")))
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            responseEvent?.Invoke(responseData);
                        });
                        return;
                    }

                    var status = responseData.GetString("msg.status");
                    if (status.Equals("starting"))
                    {
                        // While the task is starting, query recurses after one second and returns
                        // without calling responseEvent, so the caller hears nothing until a later
                        // status arrives.
                        System.Threading.Thread.Sleep(1000);
                        query(id, responseEvent);
                        sendStatus("任务服务器排队中，这可能需要几十秒，请稍后...");
                        return;
                    }
                    else if (status.Equals("processing"))
                        sendStatus("生成中，请稍后...");
                    else if (status.Equals("failed"))
                    {
                        sendStatus("生成失败，请稍后重试");
                        // failed and canceled replies are flagged as errors before reaching the
                        // callback; processing and unrecognised statuses pass through unflagged.
                        responseData.isError = true;
                        responseData.ErrorInfo = responseData.GetString("msg.error");
                    }
                    else if (status.Equals("canceled")) {
                        sendStatus("任务已经取消了");
                        responseData.isError = true;
                        responseData.ErrorInfo = "任务已经取消了";
                    }

                    responseEvent?.Invoke(responseData);
                });
            });
        }
        public void GetStream(string stream_url)
        {
            HttpStreamTagData tagData = new HttpStreamTagData();
            tagData.Name = "ReplicateLlava13BAPI";
            tagData.EndFlag = "event: done";
            this.httpUtils.GetStream(stream_url, tagData, null);
        }

        public void sendStatus(string msg)
        {
            GeningStatusData statusData = new GeningStatusData();
            statusData.api_name = "ReplicateLlava13BAPI";
            statusData.status = msg;

            MsgBroadcaster.UpdateGeningStatus(new MsgBroadcastData()
            {
                Action = MsgBroadcastAction.UpdateGeningStatus,
                ObjectData = statusData
            });
        }
    }
}
