/*
 * Thin client for a furniture-removal task: roomFurnRemove submits a form, Query polls by task id,
 * and downloadImg saves a result file. Each forwards responseEvent to HttpUtils unchanged, so the
 * caller receives raw replies with no success check.
 */
using AIDesktopTools.Utils;
using System.Collections.Generic;

namespace AIDesktopTools.Server
{
    public class RoomFurnRemoveAPI
    {
        const string API_BASE = "https://aiservice.example/api/runpod";
        const string callback_url = "";
        HttpUtils httpUtils;
        public RoomFurnRemoveAPI() { 
            this.httpUtils = new HttpUtils(API_BASE);
        }

        public void roomFurnRemove(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent = null) {
            this.httpUtils.PostForm("/room_furn_remove", form_data, responseEvent, null);
        }


        public void Query(string task_id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("id", task_id);
            // Query sends the id under the key id to its own query endpoint rather than a shared
            // /query path.
            this.httpUtils.Post("/room_furn_remove_query", param, responseEvent, null);
        }
        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            this.httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
