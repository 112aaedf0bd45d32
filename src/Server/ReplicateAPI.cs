/*
 * Client for a generation service: predictions submits form fields or a single image file,
 * img2video submits a video job, and query polls a task every three seconds until it has output,
 * fails or is canceled. addToken puts the signed-in user's token into a form when one is
 * configured; img2video posts without it. outputToBitmap fetches a result URL synchronously and
 * decodes it into a BitmapImage.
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
    using System.Diagnostics;
    using System.Net;
    using System.Web;
    using System.Windows.Media.Imaging;

    using MessageBox = HandyControl.Controls.MessageBox;

    public class ReplicateAPI
    {
        private HttpUtils httpUtils;

        private const string API_BASE = "https://aiservice.example/api/replicate";

        public ReplicateAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Changes the dictionary it is given, so the token stays in the caller's form after the
        /// request.
        /// </summary>
        private void addToken(Dictionary<string, object> formData)
        {
            if (Config.get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                formData["token"] = Config.get().UserBaseInfo.Token;
            }
        }

        public void predictions(Dictionary<string, object> formData, HttpUtils.ResponseEvent? responseEvent)
        {
            addToken(formData);

            // 如果 formData 中的某个 key 的 值是 _FILE_ ，则说明是上传文件
            this.httpUtils.PostForm("/predictions", formData, (responseData) =>
            {
                Trace.WriteLine(responseData.RawData);

                responseEvent?.Invoke(responseData);

            });
        }

        /// <summary>
        /// The form ends up as {"token": ..., "_FILE_": {"img": img_file}}: the token goes in
        /// first, and the image path sits in a nested dictionary under "_FILE_".
        /// </summary>
        public void predictions(string img_file, HttpUtils.ResponseEvent? responseEvent)
        {
            Dictionary<string, object> form_data = new Dictionary<string, object>();
            addToken(form_data);

            Dictionary<string, object> formData = new Dictionary<string, object>();
            formData["img"] = img_file;
            form_data["_FILE_"] = formData;
            // 如果 formData 中的某个 key 的 值是 _FILE_ ，则说明是上传文件
            this.httpUtils.PostForm("/predictions", form_data, (responseData) =>
            {
                Trace.WriteLine(responseData.RawData);

                responseEvent?.Invoke(responseData);

            });
        }

        public void img2video(Dictionary<string, object> formData, HttpUtils.ResponseEvent? responseEvent)
        {
            this.httpUtils.PostForm("/img2video", formData, (responseData) =>
            {
                Trace.WriteLine(responseData.RawData);

                responseEvent?.Invoke(responseData);

            });
        }

        public void query(string id, HttpUtils.ResponseEvent? responseEvent = null)
        {
            Dictionary<string, string> formdata = new Dictionary<string, string> { { "id", id } };
            if (Config.get().UserBaseInfo != null && !String.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                formdata["token"] = Config.get().UserBaseInfo.Token;
            }
            this.httpUtils.Post("/query", formdata, (responseData) =>
            {
                Trace.WriteLine(responseData.RawData);
                var status = responseData.GetString("msg.status");
                // Output comes from msg.output as text, or else the first element of a msg.output
                // array; for example {"msg":{"output":["v.mp4"]}} gives "v.mp4".
                var output_url = responseData.GetString("msg.output");
                if (String.IsNullOrEmpty(output_url) || output_url.Equals(""))
                {
                    var output_array = responseData.GetArray("msg.output");
                    if (output_array != null && output_array.Count > 0)
                    {
                        output_url = output_array[0].ToString();
                    }
                }
                bool hasResult = !String.IsNullOrEmpty(output_url) && !output_url.Equals("");

                // A top-level status of 0 is checked first, so a server error outranks any task
                // status or output in the same reply.
                if (responseData.GetInt("status") == 0)
                {
                    responseData.isError = true;
                    responseData.ErrorInfo = responseData.GetErrorInfo();

                    responseEvent?.Invoke(responseData);
                }
                else if (hasResult || status.Equals("succeeded") || status.Equals("completed"))
                {
                    // 有 output URL 或状态为成功 → 可以使用了
                    responseEvent?.Invoke(responseData);
                }
                else if (status.Equals("failed") || status.Equals("canceled"))
                {
                    // Failed and canceled raise the same error dialog from the HTTP callback
                    // thread and get the same generic error text.
                    MessageBoxUtils.Error("失败，请重试", null);
                    responseData.isError = true;
                    responseData.ErrorInfo = "失败，请重试";
                    responseEvent?.Invoke(responseData);
                }
                else
                {
                    // 仍在处理中（starting / processing / pending）→ 继续轮询
                    ThreadUtils.StartGuarded(() =>
                    {
                        // Any other status, an empty one included, sleeps 3 s on a guarded thread
                        // before querying again, with no limit on attempts.
                        System.Threading.Thread.Sleep(3000);
                        this.query(id, responseEvent);
                    }, "Replicate");
                }
            });
        }

        /// <summary>
        /// Downloads the whole body with WebClient.DownloadData, blocking the calling thread, then
        /// converts the bytes; any exception shows an error message box and returns null.
        /// </summary>
        public BitmapImage? outputToBitmap(string imageUrl)
        {
            // 创建 WebClient 实例
            try
            {
                using (WebClient client = new WebClient())
                {
                    // 下载 PNG 图片数据
                    byte[] pngData = client.DownloadData(imageUrl);

                    // 加载图像
                    return ImageUtils.BytesToBitmapImage(pngData);

                }

            }
            catch (Exception ex)
            {
                MessageBox.Error(ex.Message);


            }
            return null;
        }


    }
}
