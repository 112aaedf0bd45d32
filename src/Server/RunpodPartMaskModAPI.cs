/*
 * Wraps a RunpodAPI instance for partial-mask replacement: comfy submits form data through the
 * generic comfy call, comfy_query marks the task record's cloud_service_type as "custom" before
 * polling, and downloadImg forwards the URL and save path. Each instance owns its own RunpodAPI.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// 图片智能局部换 API
    /// </summary>
    public class RunpodPartMaskModAPI
    {

        private RunpodAPI runpodAPI;

        public RunpodPartMaskModAPI()
        {
            this.runpodAPI = new RunpodAPI();
        }

        /// <summary>
        /// 提交生成任务
        /// </summary>
        /// <param name="form_data">需要上传的数据,使用字典对象上传</param>
        /// <param name="responseEvent"></param>
        public void comfy(Dictionary<string, object> form_data, ResponseEvent responseEvent = null)
        {
            this.runpodAPI.comfy(form_data, responseEvent);
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="taskQueueData">任务数据</param>
        /// <param name="responseEvent"></param>
        public void comfy_query(TaskQueueData taskQueueData, ResponseEvent responseEvent = null)
        {
            // The marker is written into extra_data just before every status query, replacing any
            // earlier value under that key.
            taskQueueData.extra_data["cloud_service_type"] = JToken.FromObject("custom");
            this.runpodAPI.comfy_query(taskQueueData, responseEvent);
        }

        /// <summary>
        /// 下载结果文件
        /// </summary>
        /// <param name="url"></param>
        /// <param name="responseEvent"></param>
        public void downloadImg(string url, string save_path, ResponseEvent responseEvent = null)
        {
            this.runpodAPI.downloadImg(url, save_path, responseEvent);
        }
    }
}
