/*
 * Request record carrying an API name, data ids, payload strings, an error flag and an attached
 * ModelMsgData. The constructor stamps it with the creation time in milliseconds. resetTime renews
 * that stamp, and isTimeout compares it with the current time to decide whether the request has
 * gone stale.
 */
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace AIDesktopTools.DataItems
{
    public class SDWebUIAPIData
    {
        public string api_name { get; set; } = "";
        public int data_id { get; set; }
        public int data_inner_id { get; set; }
        public bool lock_data_id { get; set; } = false;
        public string data { get; set; } = "";
        public string data_type { get; set; } = "";
        public string extra { get; set; } = "";
        public long createTime { get; set; } //记录创建时间，用以判断请求是否超时
        public bool is_error { get; set; }

        protected ModelMsgData modelMsgData { get; set;}

        public SDWebUIAPIData()
        {
            createTime = SysUtils.GetTimestampMS();
        }

        /// <summary>
        /// Uses a 5000 ms limit. For example, a record created at 1000 ms reads as timed out at
        /// 6001 ms but not at 6000 ms; Math.Abs makes a current time earlier than the stamp count
        /// as elapsed time too.
        /// </summary>
        public bool isTimeout()
        {
            return Math.Abs(SysUtils.GetTimestampMS() - createTime) > 5000;
        }

        public void resetTime()
        {
            createTime = SysUtils.GetTimestampMS();
        }

        public List<String> parseData(string _data)
        {
            return new List<string>();
        }

        /// <summary>
        /// Stores the reference as given; getModelMsgData returns that same object.
        /// </summary>
        public void setModelMsgData(ModelMsgData modelMsgData)
        {
            this.modelMsgData = modelMsgData;
        }

        public ModelMsgData getModelMsgData() { return this.modelMsgData; }

        public void SetError(bool is_error)
        {
            this.is_error = is_error;
        }

        public bool IsError() {
            return is_error;
        }
    }
}
