/*
 * Routes room multi-angle generation through a RunpodAPI instance: run submits the form data to
 * its room_multi_angle_gen call, query tags the task record with this API's name and then polls
 * through the shared comfy_query, and downloadImg passes the URL and save path straight through.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// 空间多角度生成 API
    /// </summary>
    public class RoomMultiAngleGenAPI
    {

        private RunpodAPI runpodAPI;
        private HttpUtils httpUtils;

        public RoomMultiAngleGenAPI()
        {
            runpodAPI = new RunpodAPI();
        }

        /// <summary>
        /// 提交生成任务
        /// </summary>
        /// <param name="form_data">需要上传的数据,使用字典对象上传</param>
        /// <param name="responseEvent"></param>
        public void run(Dictionary<string, object> form_data, ResponseEvent responseEvent = null)
        {
            this.runpodAPI.room_multi_angle_gen(form_data, responseEvent);
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="taskQueueData">任务数据</param>
        /// <param name="responseEvent"></param>
        public void query(TaskQueueData taskQueueData, ResponseEvent responseEvent = null)
        {
            // Set on every poll; assigning the same key again replaces the earlier value rather
            // than adding a second one.
            taskQueueData.extra_data["api"] = JToken.FromObject("RoomMultiAngleGenAPI");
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
