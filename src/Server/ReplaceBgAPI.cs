/*
 * Thin client for background replacement: replacebg posts the caller's form to /replacebg and
 * downloadImg saves a result URL to a given path, both passing the HttpUtils callback through
 * unchanged and adding no token.
 */
namespace AIDesktopTools.Server
{
    using AIDesktopTools.DataItems;
    using AIDesktopTools.Utils;
    using System.Collections.Generic;
    public class ReplaceBgAPI
    {
        private HttpUtils httpUtils;

        private const string API_BASE = "https://aiservice.example/api/runpod"; 

        private const string callback_url = "";

        public ReplaceBgAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        public void replacebg(Dictionary<string, object> form_data, HttpUtils.ResponseEvent? responseEvent = null)
        {
            this.httpUtils.PostForm("/replacebg", form_data, responseEvent);
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent? responseEvent = null)
        {
            this.httpUtils.DownloadFile(url, save_path, responseEvent);
        }

    }
}
