/*
 * Wraps several remote image-editing, image-generation and 3D-generation endpoints as thin client
 * classes. Each class holds an HttpUtils built from its own base address. Every call fills a
 * dictionary of form fields, adds the signed-in user's token from Config when one is present, and
 * passes the dictionary and the caller's callback to HttpUtils, so no method returns a result
 * directly. Several classes pair their submit calls with a query method that takes a task id, and
 * a download method that saves a URL to a local path. Only Tripo3dAPI inspects responses before
 * forwarding them; the other classes forward every response as is, or after tracing it.
 */
using AIDesktopTools.Utils;
using System.Collections.Generic;
using System.Diagnostics;
namespace AIDesktopTools.Server
{
    /// <summary>
    /// Text-to-image client; every method except BananaProText2Image and QueryBananaPro goes
    /// through the shared httpUtils field and its base address.
    /// </summary>
    public class Text2ImageAPI
    {

        private const string API_BASE = "https://ai-service.example/api/wintext2image";

        private readonly HttpUtils httpUtils;

        public Text2ImageAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// The prompt is always sent, even when null or empty, while negative_prompt is added only
        /// when it has non-whitespace text.
        /// </summary>
        public void Banana1Text2Image(string prompt, string negative_prompt, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "prompt", prompt }
            };

            if (!string.IsNullOrWhiteSpace(negative_prompt))
                formData["negative_prompt"] = negative_prompt;

            // Config.get() and UserBaseInfo are dereferenced without null checks here, so a
            // missing config throws NullReferenceException instead of just omitting the token as
            // the SolveLiaEditAPI and WinLocalWindowRenderAPI calls do.
            var token = Config.get().UserBaseInfo.Token ?? "";
            if (!string.IsNullOrWhiteSpace(token))
                formData["token"] = token;

            this.httpUtils.Post("/banana1_text2image", formData, responseEvent);
        }

        /// <summary>
        /// Z-Image-Turbo 文生图
        /// 尺寸范围 512~2048
        /// </summary>
        public void ZImageTurbo(string prompt, string negative_prompt, int width, int height, int num_outputs, string aspect_ratio = null, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Out-of-range sizes are silently replaced, not rejected: width 300 is sent as 512,
            // height 4096 as 2048, and 1024 is sent unchanged.
            width  = ClampSize(width);
            height = ClampSize(height);
            // Any count outside 1..4 falls back to 1 rather than to the nearest bound, so 0 and 5
            // are both sent as 1, while 3 is kept.
            num_outputs = (num_outputs >= 1 && num_outputs <= 4) ? num_outputs : 1;

            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "prompt",      prompt },
                { "width",       width.ToString() },
                { "height",      height.ToString() },
                { "num_outputs", num_outputs.ToString() }
            };

            // aspect_ratio is sent in addition to the clamped width and height, never instead of
            // them.
            if (!string.IsNullOrWhiteSpace(aspect_ratio))
                formData["aspect_ratio"] = aspect_ratio;

            if (!string.IsNullOrWhiteSpace(negative_prompt))
                formData["negative_prompt"] = negative_prompt;

            var token = Config.get().UserBaseInfo.Token ?? "";
            if (!string.IsNullOrWhiteSpace(token))
                formData["token"] = token;

            httpUtils.Post("/z_image_turbo", formData, responseEvent);
        }

        /// <summary>
        /// Uses the shared httpUtils, whose base address is the wintext2image one.
        /// </summary>
        public void DownloadImg(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }

        /// <summary>
        /// 通义万相（阿里 Wan）文生图 API
        /// 尺寸范围 512~2048
        /// </summary>
        public void WanImage(string prompt, int width, int height, int num_outputs, string aspect_ratio = null, HttpUtils.ResponseEvent responseEvent = null)
        {
            // Applies the same size and count rules as ZImageTurbo, but takes no negative prompt,
            // so none is ever sent.
            width  = ClampSize(width);
            height = ClampSize(height);
            num_outputs = (num_outputs >= 1 && num_outputs <= 4) ? num_outputs : 1;

            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "prompt",      prompt },
                { "width",       width.ToString() },
                { "height",      height.ToString() },
                { "num_outputs", num_outputs.ToString() }
            };

            if (!string.IsNullOrWhiteSpace(aspect_ratio))
                formData["aspect_ratio"] = aspect_ratio;

            var token = Config.get().UserBaseInfo.Token ?? "";
            if (!string.IsNullOrWhiteSpace(token))
                formData["token"] = token;

            httpUtils.Post("/wan_image", formData, responseEvent);
        }

        /// <summary>
        /// fal-ai/nano-banana-pro/edit 文生图接口（图片转指定比例）
        /// </summary>
        public void BananaProText2Image(string prompt, string resolution = "2K", string aspect_ratio = null, HttpUtils.ResponseEvent responseEvent = null)
        {
            // This local instance shadows the field and is built with a different base address on
            // every call, so requests go to the winfalnano service instead.
            var httpUtils = new HttpUtils("https://ai-service.example/api/winfalnano");

            // Output count, format and the two flags are fixed, and resolution is passed through
            // as given without checking, defaulting to "2K".
            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "prompt", prompt },
                { "resolution", resolution },
                { "num_images", "1" },
                { "output_format", "jpeg" },
                { "limit_generations", "true" },
                { "enable_web_search", "true" }
            };

            if (!string.IsNullOrWhiteSpace(aspect_ratio))
                formData["aspect_ratio"] = aspect_ratio;

            var token = Config.get().UserBaseInfo.Token ?? "";
            if (!string.IsNullOrWhiteSpace(token))
                formData["token"] = token;

            httpUtils.Post("/text2image", formData, responseEvent);
        }

        public void QueryBananaPro(string taskId, HttpUtils.ResponseEvent responseEvent = null)
        {
            // A fresh client on the same winfalnano base as BananaProText2Image; this query uses
            // GET with only the id and sends no token.
            var httpUtils = new HttpUtils("https://ai-service.example/api/winfalnano");
            Dictionary<string, string> query_data = new Dictionary<string, string> { { "id", taskId } };
            httpUtils.Get("/query", query_data, responseEvent);
        }

        /// <summary>
        /// Both bounds are inclusive, so 512 and 2048 come back unchanged.
        /// </summary>
        private int ClampSize(int val)
        {
            if (val < 512) return 512;
            if (val > 2048) return 2048;
            return val;
        }
    }

    /// <summary>
    /// 3D task client whose wrapped callbacks filter error responses, show the server's msg and
    /// stop before the caller's callback runs.
    /// </summary>
    public class Tripo3dAPI : APIBase
    {
        private const string API_BASE = "https://ai-service.example/api/tripo3dapi";

        private HttpUtils httpUtils;
        public Tripo3dAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// Takes an object dictionary because it goes through PostForm, and counts any code other
        /// than 1 as an error.
        /// </summary>
        public void upload(Dictionary<string, object> formData, HttpUtils.ResponseEvent responseEvent)
        {
            this.httpUtils.PostForm("/upload", formData, (responseData) => {
                Trace.WriteLine(responseData.RawData);
                if (responseEvent != null)
                {
                    // The check runs only when a callback was given; with a null callback the
                    // response is just traced and no error is shown.
                    if (responseData.IsError((resp) => {
                        return resp.GetInt("code") != 1;
                    }) == true)
                    {
                        // Broadcasts the abort before the message box, so listeners leave the
                        // generating state even while the error is still shown.
                        Extends.MsgBroadcaster.GeningAbortEvent(string.Empty);
                        MessageBoxUtils.Error(responseData.GetString("msg"));
                        return;
                    }
                    // Only the part returned by GetMsgData from APIBase reaches the caller, not
                    // the whole response.
                    responseEvent(GetMsgData(responseData));
                }
                return;
            });
        }

        /// <summary>
        /// Here only code 0 counts as an error, so code 2 would pass as success, whereas upload
        /// would reject it.
        /// </summary>
        public void create_task(Dictionary<string, string> param, HttpUtils.ResponseEvent responseEvent)
        {
            this.httpUtils.Post("/create_task", param, (responseData) => {
                Trace.WriteLine(responseData.RawData);
                if (responseEvent != null)
                {
                    if (responseData.IsError((resp) => {
                        return resp.GetInt("code") == 0;
                    }) == true)
                    {
                        Extends.MsgBroadcaster.GeningAbortEvent(string.Empty);
                        MessageBoxUtils.Error(responseData.GetString("msg"));
                        return;
                    }
                    responseEvent(GetMsgData(responseData));
                }
                return;
            });
        }

        /// <summary>
        /// A status of 0 is treated as an error, which shows the message but broadcasts no abort
        /// and never calls the callback, so a caller that waits for the callback before polling
        /// again stops there.
        /// </summary>
        public void query_task(string task_id, HttpUtils.ResponseEvent responseEvent)
        {
            Dictionary<string, string> param = new Dictionary<string, string> { };
            param["task_id"] = task_id;

            this.httpUtils.Post("/query_task", param, (responseData) => {
                Trace.WriteLine(responseData.RawData);
                if (responseEvent != null)
                {
                    if (responseData.IsError((resp) => {
                        return resp.GetInt("status") == 0;
                    }) == true)
                    {
                        MessageBoxUtils.Error(responseData.GetString("msg"));
                        return;
                    }
                    responseEvent(GetMsgData(responseData));
                }
                return;
            });
        }

        /// <summary>
        /// Passes the caller's callback straight through, with no tracing or error filtering.
        /// </summary>
        public void download(string url, string save_path, HttpUtils.ResponseEvent responseEvent)
        {
            this.httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }

    /// <summary>
    /// SolveLia Nano Banana Edit API (材质替换 / 物件替换 / 软装推荐)
    /// </summary>
    public class SolveLiaEditAPI
    {
        /// <summary>
        /// Every call on this class uses this base address, and responses reach the caller
        /// unfiltered, so the caller has to detect error payloads itself.
        /// </summary>
        private const string API_BASE = "https://ai-service.example/api/winfaleditfunctions";

        private readonly HttpUtils httpUtils;

        public SolveLiaEditAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 材质替换 API
        /// </summary>
        public void MaterialReplace(string inputImagePath, string textureImagePath, string prompt, string inpaintMode, string maskPath, HttpUtils.ResponseEvent responseEvent)
        {
            // The values are objects because the file map is nested inside the same dictionary as
            // the string fields.
            Dictionary<string, object> formData = new Dictionary<string, object>();

            // 添加提示词
            if (!string.IsNullOrEmpty(prompt))
                formData["prompt"] = prompt;

            // 添加修改模式
            if (!string.IsNullOrEmpty(inpaintMode))
                formData["inpaint_mode"] = inpaintMode;

            // Null-conditional access means a missing config or user info just drops the token
            // instead of throwing.
            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                formData["token"] = token;

            // 添加文件
            var fileMap = new Dictionary<string, object>();
            // Both image paths are always added, even when null or empty, while the mask is added
            // only when a path is given.
            fileMap["input_image"] = inputImagePath;
            fileMap["texture_image"] = textureImagePath;
            if (!string.IsNullOrEmpty(maskPath))
                fileMap["mask"] = maskPath;

            // File paths are kept under the "_FILE_" key, apart from the plain text fields, inside
            // the one dictionary handed to PostForm.
            formData["_FILE_"] = fileMap;

            // The wrapper only traces the raw body and then forwards the whole response; with a
            // null callback the trace is the only effect.
            this.httpUtils.PostForm("/material_replace", formData, (resp) =>
            {
                Trace.WriteLine("SolveLiaEdit MaterialReplace 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 物件替换 API
        /// </summary>
        public void ObjectReplace(string inputImagePath, string objectImagePath, string prompt, string modelKey, string resolution, HttpUtils.ResponseEvent responseEvent)
        {
            // Unlike MaterialReplace, there is no mask or inpaint mode here, and the text fields
            // are sent under the names the server expects rather than the parameter names.
            Dictionary<string, object> formData = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(prompt))
                formData["prompt"] = prompt;

            // fal服务器要求将字段名从 "model_key" 改为 "model"，旧字段会导致报错
            if (!string.IsNullOrEmpty(modelKey))
                formData["model"] = modelKey;

            // fal服务器要求将字段名从 "output_resolution" 改为 "resolution"，后者为有效参数
            if (!string.IsNullOrEmpty(resolution))
                formData["resolution"] = resolution;

            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                formData["token"] = token;

            // Both image paths are added whether or not they are empty.
            var fileMap = new Dictionary<string, object>();
            fileMap["input_image"] = inputImagePath;
            fileMap["object_image"] = objectImagePath;

            formData["_FILE_"] = fileMap;

            this.httpUtils.PostForm("/object_replace", formData, (resp) =>
            {
                Trace.WriteLine("SolveLiaEdit ObjectReplace 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// AI软装推荐 API
        /// </summary>
        public void SoftDecorationDiagram(string inputImagePath, string analysisMode, HttpUtils.ResponseEvent responseEvent)
        {
            // Sends one image and an optional analysis mode, and no prompt.
            Dictionary<string, object> formData = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(analysisMode))
                formData["analysis_mode"] = analysisMode;

            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                formData["token"] = token;

            // input_image is the only file, and it is added even when the path is empty.
            var fileMap = new Dictionary<string, object>();
            fileMap["input_image"] = inputImagePath;
            formData["_FILE_"] = fileMap;

            this.httpUtils.PostForm("/soft_decoration_diagram", formData, (resp) =>
            {
                Trace.WriteLine("SolveLiaEdit SoftDecorationDiagram 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 智能高清增强 API
        /// </summary>
        public void ImageUpscale(string inputImagePath, string targetResolution, HttpUtils.ResponseEvent responseEvent)
        {
            // The target resolution string is passed through unchecked and is left out when empty.
            Dictionary<string, object> formData = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(targetResolution))
                formData["target_resolution"] = targetResolution;

            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                formData["token"] = token;

            var fileMap = new Dictionary<string, object>();
            fileMap["input_image"] = inputImagePath;
            formData["_FILE_"] = fileMap;

            this.httpUtils.PostForm("/image_upscale", formData, (resp) =>
            {
                Trace.WriteLine("SolveLiaEdit ImageUpscale 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }

        /// <summary>
        /// 查询任务状态
        /// </summary>
        public void Query(string taskId, HttpUtils.ResponseEvent responseEvent)
        {
            // Uses Post with a string dictionary and sends the token, unlike QueryBananaPro, which
            // uses Get without one.
            Dictionary<string, string> formData = new Dictionary<string, string>
            {
                { "id", taskId }
            };

            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
                formData["token"] = token;

            this.httpUtils.Post("/query", formData, (resp) =>
            {
                Trace.WriteLine("SolveLiaEdit Query 响应: " + resp.RawData);
                responseEvent?.Invoke(resp);
            });
        }
    }

    /// <summary>
    /// WinLocalWindowRender API (局部改窗功能)
    /// </summary>
    public class WinLocalWindowRenderAPI
    {
        /// <summary>
        /// The window-render client sends file paths and sizes through PostForm, and hands
        /// callbacks over directly without tracing them.
        /// </summary>
        private const string API_BASE = "https://ai-service.example/api/winlocalwindowrender";

        private readonly HttpUtils httpUtils;

        public WinLocalWindowRenderAPI()
        {
            this.httpUtils = new HttpUtils(API_BASE);
        }

        /// <summary>
        /// 窗景AI修改接口
        /// </summary>
        /// <param name="imagePath">原图（窗景区域大图）路径</param>
        /// <param name="prompt">生成图片的提示词</param>
        /// <param name="mode">调整方向 (norm, light, dim, color)</param>
        /// <param name="originalWidth">原图宽度（用于后端缩放基准）</param>
        /// <param name="originalHeight">原图高度（用于后端缩放基准）</param>
        /// <param name="responseEvent">回调</param>
        /// <param name="refImagePath">参考图片路径（可选）</param>
        public void Render(string imagePath, string prompt, string mode, int originalWidth, int originalHeight, HttpUtils.ResponseEvent responseEvent, string refImagePath = null)
        {
            // input_image is always present; ref_image joins it only when a reference path is
            // given.
            var fileMap = new Dictionary<string, object>
            {
                { "input_image", imagePath }
            };

            if (!string.IsNullOrEmpty(refImagePath))
                fileMap["ref_image"] = refImagePath;

            // Sizes go as strings, while the "_TIMEOUT_" entry is an int placed beside the text
            // fields and the file map, which is why the values are objects.
            var formData = new Dictionary<string, object>
            {
                { "prompt", prompt },
                { "mode", mode },
                { "original_width", originalWidth.ToString() },
                { "original_height", originalHeight.ToString() },
                { "_FILE_", fileMap },
                { "_TIMEOUT_", 120000 }
            };

            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            // A whitespace-only token is dropped here, whereas the SolveLiaEditAPI calls drop only
            // null or empty tokens.
            if (!string.IsNullOrWhiteSpace(token))
                formData["token"] = token;

            // The caller's callback is passed through directly, so nothing is traced or filtered
            // here.
            this.httpUtils.PostForm("/render", formData, responseEvent);
        }

        /// <summary>
        /// Posts the task id together with the token when the token has non-whitespace text, using
        /// the same whitespace rule as Render.
        /// </summary>
        public void Query(string taskId, HttpUtils.ResponseEvent responseEvent)
        {
            var query_data = new Dictionary<string, string>
            {
                { "id", taskId }
            };

            string token = Config.get()?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrWhiteSpace(token))
                query_data["token"] = token;

            this.httpUtils.Post("/query", query_data, responseEvent);
        }

        /// <summary>
        /// Downloads through this class's own client rather than the one in Text2ImageAPI, passing
        /// the callback through unchanged.
        /// </summary>
        public void DownloadImg(string url, string savePath, HttpUtils.ResponseEvent responseEvent)
        {
            this.httpUtils.DownloadFile(url, savePath, responseEvent);
        }
    }
}
