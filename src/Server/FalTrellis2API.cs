/*
 * Client for a remote image-to-3D job on the same service, with run, query and downloadModel built
 * like the other job clients, plus downloadObjMtl for textured OBJ results. downloadObjMtl saves
 * up to three files into one folder in a fixed order: texture first, then MTL, then OBJ. A texture
 * larger than 2048 on its long side is first shrunk on a background task. Once the OBJ is saved,
 * its mtllib line and the MTL's map lines are rewritten to the local file names, and onDone
 * receives the OBJ path, or null if that download failed, together with the MTL path.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;

namespace AIDesktopTools.Server
{
    public class FalTrellis2API : APIBase
    {
        private HttpUtils httpUtils;
        private readonly string API_BASE = "https://modelgen.example/api/winimage2model";

        public FalTrellis2API()
        {
            httpUtils = new HttpUtils(this.API_BASE);
        }

        public void run(string img_file, HttpUtils.ResponseEvent responseEvent = null)
        {
            string endpoint = "/hunyuan_run";
            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                endpoint += $"?token={Config.get().UserBaseInfo.Token}";
            }
            httpUtils.UploadFile(endpoint, "input_image", img_file, (ResponseData resp) =>
            {
                Trace.WriteLine("FalTrellis2 run 响应: " + resp.RawData);
                if (!resp.IsError((ResponseData resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent.Invoke(GetMsgData(resp));
                    return;
                }
                ResponseData errData = new ResponseData();
                errData.isError = true;
                errData.ErrorInfo = resp.GetErrorInfo();
                responseEvent?.Invoke(errData);
            });
        }

        public void query(string task_id, HttpUtils.ResponseEvent responseEvent = null)
        {
            Dictionary<string, string> depDict = new Dictionary<string, string>
            {
                { "id", task_id }
            };

            if (Config.get().UserBaseInfo != null && !string.IsNullOrEmpty(Config.get().UserBaseInfo.Token))
            {
                depDict["token"] = Config.get().UserBaseInfo.Token;
            }

            httpUtils.Post("/hunyuan_query", depDict, (ResponseData responseData) =>
            {
                if (!responseData.IsError((ResponseData resp2) => resp2.GetInt("code") != 1))
                {
                    responseEvent.Invoke(GetMsgData(responseData));
                    return;
                }
                responseData.isError = true;
                responseData.ErrorInfo = responseData.GetString("msg");
                responseEvent.Invoke(GetMsgData(responseData));
            });
        }

        public void downloadModel(string url, string save_path, HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }

        public void downloadObjMtl(string dir, string objUrl, string objName, string mtlUrl, string mtlName,
                                   string texUrl, string texName,
                                   Action<string, string> onDone)
        {
            // If the folder can't be created, onDone gets (null, null) and nothing is downloaded.
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); } catch (Exception ex1) { Trace.WriteLine("[FalTrellis2] 创建模型目录失败: " + ex1.Message); onDone?.Invoke(null, null); return; }

            // dir is concatenated directly, so it must end with a separator: "C:\m\" gives
            // "C:\m\model.obj", but "C:\m" would give "C:\mmodel.obj". Empty names fall back to
            // fixed defaults.
            string objPath = dir + (string.IsNullOrEmpty(objName) ? "model.obj" : objName);
            // The MTL and texture paths stay null when their URL is empty, so later steps skip
            // them.
            string mtlPath = string.IsNullOrEmpty(mtlUrl) ? null : dir + (string.IsNullOrEmpty(mtlName) ? "model.mtl" : mtlName);
            string texPath = string.IsNullOrEmpty(texUrl) ? null : dir + (string.IsNullOrEmpty(texName) ? "texture.png" : texName);

            // Defined first but run last, after the optional texture and MTL steps.
            Action finishObj = () => httpUtils.DownloadFile(objUrl, objPath, (ResponseData objResp) =>
            {
                // OBJ 落盘后把 MTL 里的贴图引用/OBJ 里的 mtllib 改写成本地文件名，
                // 这样按同目录解析就能找到下载回来的文件。
                if (!objResp.IsError()) RewriteLocalObjMtlRefs(objPath, mtlPath, texPath);
                // The MTL path is passed whenever an MTL URL was given, whatever the result of its
                // download.
                onDone?.Invoke(objResp.IsError() ? null : objPath, mtlPath);
            });

            Action finishMtl = () =>
            {
                // The MTL download result is ignored, and the chain moves on to the OBJ either
                // way.
                if (!string.IsNullOrEmpty(mtlUrl)) httpUtils.DownloadFile(mtlUrl, mtlPath, (ResponseData r) => finishObj()); else finishObj();
            };

            if (!string.IsNullOrEmpty(texUrl))
                httpUtils.DownloadFile(texUrl, texPath, (ResponseData r) =>
                {
                    // 贴图下载完后在后台线程做长边降采样（>2048 缩到 2048），完成后再继续 MTL->OBJ 的链式下载。
                    System.Threading.Tasks.Task.Run(() => { DownscaleTextureIfLarger(texPath, 2048); finishMtl(); });
                });
            else finishMtl();
        }

        /// <summary>把 MTL 中对贴图的引用改成本地文件名、OBJ 中的 mtllib 改成本地 MTL 文件名。</summary>
        private void RewriteLocalObjMtlRefs(string objPath, string mtlPath, string texPath)
        {
            try
            {
                // Does nothing unless both the OBJ and the MTL exist on disk.
                if (string.IsNullOrEmpty(objPath) || !File.Exists(objPath)) return;
                if (string.IsNullOrEmpty(mtlPath) || !File.Exists(mtlPath)) return;

                string objText = File.ReadAllText(objPath);
                // Case-insensitive and per line: the keyword and its spacing are kept, and the
                // rest of the line is replaced, so "mtllib ../out/x.mtl" becomes "mtllib
                // model.mtl". The file is written only if something changed.
                string objFixed = Regex.Replace(objText, @"(?im)^(\s*mtllib\s+).+$", "${1}" + Path.GetFileName(mtlPath));
                if (objFixed != objText) File.WriteAllText(objPath, objFixed);

                if (!string.IsNullOrEmpty(texPath) && File.Exists(texPath))
                {
                    string mtlText = File.ReadAllText(mtlPath);
                    // The lazy match runs up to the last whitespace-separated token, so options
                    // are kept: "map_Kd -s 1 1 1 tex/a.png" becomes "map_Kd -s 1 1 1 texture.png".
                    // Every map, bump, disp, norm and refl line then points at the one downloaded
                    // texture.
                    string mtlFixed = Regex.Replace(mtlText,
                        @"(?im)^(\s*(?:map_\w+|bump|disp|norm|refl)\b.*?\s)(\S+)\s*$",
                        "${1}" + Path.GetFileName(texPath));
                    if (mtlFixed != mtlText) File.WriteAllText(mtlPath, mtlFixed);
                }
            }
            catch (Exception ex) { Trace.WriteLine("[FalTrellis2] 改写本地 OBJ/MTL 引用失败: " + ex.Message); }
        }

        /// <summary>
        /// 读 PNG 头判定长边是否超过 maxLen，若超过则用 ImageUtils.ResizeImageByMaxLenAndSave 等比缩到 maxLen 后
        /// 覆盖到 texPath，文件名不变。失败时忽略。
        /// </summary>
        private void DownscaleTextureIfLarger(string texPath, int maxLen)
        {
            try
            {
                if (string.IsNullOrEmpty(texPath) || !File.Exists(texPath)) return;
                // Only PNG headers are read, so textures in other formats are never resized.
                if (!TryGetPngSize(texPath, out int w, out int h)) return;          // 非 PNG/损坏则跳过
                // For example, 4096×2048 has a long side of 4096, which is over 2048, so it is
                // resized proportionally to 2048×1024. A texture of 2048×2048 is left alone.
                if (Math.Max(w, h) <= maxLen) return;                               // 已在限制内

                // The result goes to a separate temp file so the source is never written while it
                // is being read.
                string tmp = Path.Combine(Path.GetTempPath(), "dt_tex_" + Guid.NewGuid().ToString("N") + ".png");
                bool ok = ImageUtils.ResizeImageByMaxLenAndSave(texPath, maxLen, tmp, null);
                if (ok && File.Exists(tmp))
                {
                    // Copying over the original keeps the file name that the MTL refers to.
                    File.Copy(tmp, texPath, true);
                }
                // A failure to delete the temp file is ignored.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
            catch (Exception ex) { Trace.WriteLine("[FalTrellis2] 贴图降采样失败: " + ex.Message); }
        }

        /// <summary>仅读取 PNG 头（前 24 字节）即可判定尺寸，避免把整张纹理读进内存。</summary>
        private static bool TryGetPngSize(string path, out int width, out int height)
        {
            // Both outputs stay 0 whenever the method returns false.
            width = 0; height = 0;
            try
            {
                byte[] head = new byte[24];
                using (FileStream fs = File.OpenRead(path))
                {
                    // Files shorter than 24 bytes are rejected.
                    if (fs.Read(head, 0, 24) < 24) return false;
                }
                // PNG 签名 + IHDR 宽高（大端）
                if (head[0] != 0x89 || head[1] != 0x50 || head[2] != 0x4E || head[3] != 0x47) return false;
                // Each dimension is four big-endian bytes: 00 00 08 00 gives 2048. A first byte of
                // 0x80 or more yields a negative int, which the check below rejects.
                width  = (head[16] << 24) | (head[17] << 16) | (head[18] << 8) | head[19];
                height = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
                return width > 0 && height > 0;
            }
            catch { return false; }
        }
    }
}
