/*
 * Uploads a local image directly to object storage and returns its public URL, or null on any
 * failure. UploadAsync first shrinks the image into a temporary JPEG. It then calls PostFormAsync
 * to reserve a presigned PUT address, uploads the bytes itself to that address, and calls
 * PostFormAsync again to commit the reservation and read finalUrl. Both form calls carry the token
 * in an AppToken header and share one HttpClient per upload. The temporary file is removed in
 * finally, whether the upload worked or not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// 智能体图生图/编辑：把本地图片按 Upload-Reservations 流程上传到 OSS（不经服务器），
    /// 拿到云端 URL 后走常规 APP 任务流程。
    /// 第1步 POST /upload_presign  表单 source=windows_app, size_bytes, content_type -> {putUrl, reservationId, contentType}
    /// 第2步 PUT putUrl 直传原始字节（Content-Type: 响应里的 contentType）
    /// 第3步 POST /upload_commit   表单 reservation_id -> {finalUrl}
    /// </summary>
    public class AgentImageUploadAPI
    {
        private static readonly string BASE = "https://api.service.example/api/apptools";

        /// <summary>上传前先缩到长边 ≤ 960。缩放失败则回退用原图。</summary>
        public async Task<string> UploadAsync(string localImagePath, string authToken)
        {
            // Declared outside the try so that finally can see the temp path after an early return
            // or an exception.
            string resized = null;
            try
            {
                // A missing file or token returns null before any temp path is chosen, so finally
                // has nothing to delete.
                if (string.IsNullOrEmpty(localImagePath) || !File.Exists(localImagePath)) return null;
                if (string.IsNullOrEmpty(authToken)) return null;

                string contentType = "image/jpeg";
                resized = Path.Combine(Path.GetTempPath(), "dtai_agentimg_" + Guid.NewGuid().ToString("N") + ".jpg");
                // On success the content type stays image/jpeg, because the resized copy is a
                // .jpg. If resizing fails, the original file is sent and its type comes from the
                // extension: png, webp and gif map to their types, and anything else, e.g. ".bmp"
                // or no extension, becomes image/jpeg.
                if (!ImageUtils.ResizeImageByMaxLenAndSave(localImagePath, 960, resized, null))
                {
                    // Setting resized to the input path also makes the equality check in finally
                    // leave the user's file alone.
                    resized = localImagePath;
                    string ext = (Path.GetExtension(localImagePath) ?? "").TrimStart('.').ToLowerInvariant();
                    contentType = ext == "png" ? "image/png" : (ext == "webp" ? "image/webp" : (ext == "gif" ? "image/gif" : "image/jpeg"));
                }

                byte[] bytes = File.ReadAllBytes(resized);
                if (bytes.Length == 0) return null;

                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(120);

                    // 1) 申请预签名 PUT 地址
                    var presign = await PostFormAsync(client, "/upload_presign", new Dictionary<string, string>
                    {
                        { "source", "windows_app" },
                        { "size_bytes", bytes.Length.ToString() },
                        { "content_type", contentType }
                    }, authToken);
                    // Success is signalled by code 1. A missing code casts to null and, like any
                    // other value, ends the upload with null.
                    if (presign == null || (int?)presign["code"] != 1) return null;
                    var data = presign["data"];
                    if (data == null) return null;
                    string putUrl = (string)data["putUrl"];
                    string reservationId = (string)data["reservationId"];
                    string putCT = (string)data["contentType"];
                    if (string.IsNullOrEmpty(putUrl) || string.IsNullOrEmpty(reservationId)) return null;
                    // When the reply omits contentType, the type chosen locally is used for the
                    // PUT header.
                    if (string.IsNullOrEmpty(putCT)) putCT = contentType;

                    // 2) PUT 原始字节到 OSS（不带额外鉴权头 —— 预签名 URL 自带签名）
                    var content = new ByteArrayContent(bytes);
                    // A malformed type string throws here and is caught below, which turns it into
                    // a null result.
                    content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(putCT);
                    var put = await client.PutAsync(putUrl, content);
                    if (!put.IsSuccessStatusCode)
                    {
                        Trace.WriteLine("[AgentImageUpload] PUT 失败: " + (int)put.StatusCode);
                        return null;
                    }

                    // 3) 确认上传，得到可访问的 finalUrl
                    var commit = await PostFormAsync(client, "/upload_commit", new Dictionary<string, string>
                    {
                        { "reservation_id", reservationId }
                    }, authToken);
                    if (commit == null || (int?)commit["code"] != 1) return null;
                    var cdata = commit["data"];
                    string finalUrl = cdata != null ? (string)cdata["finalUrl"] : null;
                    return string.IsNullOrEmpty(finalUrl) ? null : finalUrl;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[AgentImageUpload] 上传异常: " + ex.Message);
                return null;
            }
            finally
            {
                // 清理缩放产生的临时文件（不动原始输入 localImagePath）
                try { if (resized != null && resized != localImagePath && File.Exists(resized)) File.Delete(resized); } catch { }
            }
        }

        /// <summary>
        /// Posts a URL-encoded form to BASE plus path with the token in an AppToken header. It
        /// returns the parsed object, or null when the body is empty or is not a JSON object. The
        /// HTTP status code is not checked, so any JSON object body is returned regardless of
        /// status.
        /// </summary>
        private async Task<JObject> PostFormAsync(HttpClient client, string path, Dictionary<string, string> form, string authToken)
        {
            using (var content = new FormUrlEncodedContent(form))
            using (var req = new HttpRequestMessage(HttpMethod.Post, BASE + path))
            {
                req.Content = content;
                req.Headers.TryAddWithoutValidation("AppToken", authToken);
                var resp = await client.SendAsync(req);
                string body = await resp.Content.ReadAsStringAsync();
                if (string.IsNullOrEmpty(body)) return null;
                try { return JObject.Parse(body); } catch { return null; }
            }
        }
    }
}
