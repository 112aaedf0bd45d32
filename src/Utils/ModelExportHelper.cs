/*
 * Turns the JSON bundle returned by a page script into files. The exporter JavaScript from
 * ThreeJsHelper and an exportObjBundle call are joined into one script. Its result is parsed for
 * obj, mtl, error and textures fields, and each part is written beside the target file.
 */
using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace AIDesktopTools.Utils
{
    public static class ModelExportHelper
    {
        /// <summary>
        /// 从 3D 预览页导出当前模型为 OBJ + MTL + PNG 贴图，写到 file 所在目录（MTL、贴图与 OBJ 同名前缀）。
        /// 页面里的模型变量是 currentModel，导出脚本读 model，所以先对齐。页面无模型、没有 OBJExporter 或脚本失败时返回 false。
        /// </summary>
        public static async Task<bool> ExportObjBundleAsync(ChromiumWebBrowser browser, string file)
        {
            if (browser == null || string.IsNullOrEmpty(file)) return false;
            try
            {
                string baseName = Path.GetFileNameWithoutExtension(file);
                // JsonConvert.SerializeObject quotes and escapes baseName, so a name containing
                // quotes or backslashes still becomes a valid JavaScript string literal instead of
                // breaking the script.
                string script = ThreeJsHelper.GetCachedOBJExporterJs() + ThreeJsHelper.GetExportObjBundleJs()
                    + ";if(typeof currentModel!=='undefined'&&currentModel){window.model=currentModel;}"
                    + "exportObjBundle(" + JsonConvert.SerializeObject(baseName) + ");";
                JavascriptResponse resp = await browser.EvaluateScriptAsync(script);
                if (resp == null || !resp.Success || resp.Result == null)
                {
                    Trace.WriteLine("[ModelExportHelper] 导出脚本失败: " + resp?.Message);
                    return false;
                }
                // resp.Result must be a JSON string here; a non-JSON result throws and is caught
                // below as a failure.
                JObject bundle = JObject.Parse(resp.Result.ToString());
                string obj = bundle.Value<string>("obj");
                if (string.IsNullOrEmpty(obj))
                {
                    Trace.WriteLine("[ModelExportHelper] 无导出内容: " + bundle.Value<string>("error"));
                    return false;
                }
                string dir = Path.GetDirectoryName(Path.GetFullPath(file));
                Directory.CreateDirectory(dir);
                File.WriteAllText(file, obj);
                // A missing mtl field still writes an empty .mtl file rather than none.
                File.WriteAllText(Path.Combine(dir, baseName + ".mtl"), bundle.Value<string>("mtl") ?? "");
                foreach (var tex in bundle["textures"] as JArray ?? new JArray())
                {
                    // Path.GetFileName drops any folder part of a texture name, so every texture
                    // lands directly in dir. A texture whose name or b64 is missing or invalid
                    // throws, which leaves the files already written in place and returns false.
                    File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(tex.Value<string>("name"))), Convert.FromBase64String(tex.Value<string>("b64")));
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[ModelExportHelper] 导出失败: " + ex.Message);
                return false;
            }
        }
    }
}
