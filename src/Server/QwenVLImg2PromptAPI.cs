/*
 * Uploads an image file to the qwen_vl image-to-prompt service. The upload is either a single
 * request whose reply goes to the callback, or a stream. Stream mode adds stream=1 to the path and
 * gives UploadFileStream tag data with the name QwenVLImg2PromptAPI and the end flag event: done.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.Diagnostics;

namespace AIDesktopTools.Server
{
    public class QwenVLImg2PromptAPI
    {
        private HttpUtils httpUtils;
        private const string API_BASE = "https://service.example/api/winimage2prompt";

        public QwenVLImg2PromptAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void predictions(String img_file, HttpUtils.ResponseEvent responseEvent, bool ignoreToken = false, bool stream = false)
        {
            String path = "/predictions?provider=qwen_vl";
            if (stream)
            {
                path += "&stream=1";
                HttpStreamTagData tagData = new HttpStreamTagData();
                tagData.Name = "QwenVLImg2PromptAPI";
                tagData.EndFlag = "event: done";
                // ignoreToken puts an empty string instead of null in the same argument position
                // of both upload calls.
                httpUtils.UploadFileStream(path, "img", img_file, tagData, null, ignoreToken ? string.Empty : null, null);
            }
            else
            {
                httpUtils.UploadFile(path, "img", img_file, (ResponseData responseData) =>
                {
                    Trace.WriteLine(responseData.RawData);
                    responseEvent?.Invoke(responseData);
                }, ignoreToken ? string.Empty : null);
            }
        }
    }
}
