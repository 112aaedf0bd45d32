/*
 * Inserts an image file into the slide currently shown in the running PowerPoint instance and
 * centers it, scaled down to fit within 80% of the slide. The COM work runs on its own STA thread,
 * and the method reports success as a bool instead of throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// PowerPoint 原生桥接 — 通过 COM 操作 PowerPoint，支持图片插入。
    /// </summary>
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        public static async Task<bool> InsertImageToSlideAsync(string imagePath)
        {
            // An empty path or a missing file returns false before any COM or thread work starts.
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                return false;

            var type = DetectOfficeType();
            if (type == OfficeType.None) return false;

            // A fresh STA thread is created for each call and disposed in the outer finally,
            // whatever the outcome.
            var sta = new StaComThread();
            sta.Start();

            try
            {
                return await sta.RunAsync(() =>
                {
                    dynamic app = TryGetActiveObject(type);
                    if (app == null) return false;
                    try
                    {
                        dynamic presentation = app.ActivePresentation;
                        dynamic slide = app.ActiveWindow.View.Slide;

                        float slideW = (float)presentation.PageSetup.SlideWidth;
                        float slideH = (float)presentation.PageSetup.SlideHeight;

                        // The arguments mean: do not link the file, save the picture with the
                        // document, place it at 0,0 and keep its native size.
                        dynamic pic = slide.Shapes.AddPicture(Path.GetFullPath(imagePath), 0, -1, 0, 0, -1, -1);

                        float picW = (float)pic.Width;
                        float picH = (float)pic.Height;
                        float maxW = slideW * 0.8f;
                        float maxH = slideH * 0.8f;
                        // For example, a 1200x600 picture on a 960x540 slide gives min(768/1200,
                        // 432/600) = 0.64, so it becomes 768x384. A scale of 1 or more is ignored,
                        // so small images are never enlarged.
                        float scale = Math.Min(maxW / picW, maxH / picH);
                        if (scale < 1) { picW *= scale; picH *= scale; }

                        pic.Width = picW;
                        pic.Height = picH;
                        // With the example above, the picture sits at left (960-768)/2 = 96 and
                        // top (540-384)/2 = 78.
                        pic.Left = (slideW - picW) / 2;
                        pic.Top = (slideH - picH) / 2;
                        return true;
                    }
                    catch { return false; }
                    finally
                    {
                        // The application reference is released on success and on failure, and any
                        // error from the release is swallowed.
                        try { Marshal.ReleaseComObject(app); } catch { }
                    }
                }, 30000);
            }
            finally
            {
                sta.Dispose();
            }
        }

        /// <summary>
        /// Wraps the message in a JSON object with a single "error" property.
        /// </summary>
        private string ErrorJson(string msg) => new JObject { ["error"] = msg }.ToString();
    }
}
