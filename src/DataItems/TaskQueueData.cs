/*
 * Describes one queued task: its id, render type, start time, retry counters and free-form JSON
 * extras.
 */
using Newtonsoft.Json.Linq;
using System;

namespace AIDesktopTools.DataItems
{
    public class TaskQueueData
    {
        public string task_id { get; set; } = "";
        public string renderType { get; set; } = "";
        public JObject extra_data { get; set; } = new JObject();
        public DateTime taskStartTime { get; set; } = DateTime.MinValue;
        public int requeue_count { get; set; }
        public int redown_count { get; set; }

        //设置额外信息
        public void AddExtraData(string key, string val)
        {
            // JObject.Add throws if the key already exists, so each key can be added only once.
            this.extra_data.Add(key, val);
        }


        public string GetExtraDataString(string key)
        {
            // A missing key gives a null token, hence the empty-string fallback.
            return extra_data[key]?.ToString() ?? "";
        }
    }
}
