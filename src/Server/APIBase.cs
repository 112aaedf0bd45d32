/*
 * Saves the preview image to the render folder under a name made from the configured model and a
 * generated image name, returning the full path or null if saving fails. GetMsgData unwraps a
 * response's "msg" JSON into a new ResponseData that keeps the original error flag.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System.Windows.Controls;

namespace AIDesktopTools.Server
{
    public class APIBase
    {
        public static string saveRenderCache(Image Img_CapImgPreview)
        {
            string render_name = Config.get().GenModel + "_" + FileUtils.genImageName();
            // The parts are joined with a backslash, so RenderImgPath is used as given, without a
            // trailing separator.
            string image_save_path = Config.get().RenderImgPath + "\\" + render_name;
            if (ImageUtils.saveImageFromImageControl(Img_CapImgPreview, image_save_path))
            {
                return image_save_path;
            }
            return null;
        }

        public ResponseData GetMsgData(ResponseData resp)
        {
            ResponseData msgData = new ResponseData();
            string msgObjStr = resp.GetJSONString("msg");
            msgData.ParseJSON(msgObjStr);
            msgData.RawData = msgObjStr;
            msgData.isError = resp.isError;
            return msgData;
        }
    }
}
