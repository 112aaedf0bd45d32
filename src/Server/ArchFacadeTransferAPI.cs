/*
 * Thin client for a facade restyling service. facadeTransfer posts the form to the predictions
 * endpoint, Query posts a task id, and downloadImg saves a result file. Each hands the caller's
 * callback straight to the shared HttpUtils and adds no user token to the form.
 */
using AIDesktopTools.Utils;
using System.Collections.Generic;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// AI 立面重绘API客户端
    /// </summary>
    public class ArchFacadeTransferAPI
    {
        // API基础路径
        private const string API_BASE = "https://api.service.example/api/Winstyletransfer";

        /// <summary>
        /// Default prompt text for callers to send; this class does not use it itself.
        /// </summary>
        public const string DefaultPrompt = "图片2根据图片1的建筑设计立面，环境氛围和近景物体，变成一张真实的照片, MIR渲染风格，超多细节，最好的质量，4K高清";

        private HttpUtils httpUtils;

        public ArchFacadeTransferAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void facadeTransfer(Dictionary<string, object> form_data, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.PostForm("/predictions", form_data, responseEvent);
        }

        public void Query(string task_id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> form_data = new Dictionary<string, string>();
            form_data["id"] = task_id;
            // The value is sent under the key id, even though the parameter is named task_id.
            httpUtils.Post("/query", form_data, responseEvent);
        }

        public void downloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }

    }
}
