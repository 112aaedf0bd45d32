/*
 * Inserts an image into, or deletes a named shape from, a slide of PowerPoint's active
 * presentation, running each COM call on the bridge's STA thread with a 30000 ms limit. Both
 * methods return a failure value (null or false) when not connected, on bad input, or when any COM
 * call throws.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// PPT 原生工具桥 — 基于 PowerPoint COM Interop 直接操作已打开的 PPT 原生对象。
    /// 使用 dynamic 后期绑定调用避免硬编译依赖（PIA 未安装时也可运行）。
    /// </summary>
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        public async Task<(string Name, float X, float Y, float Width, float Height)?> InsertImageAtPositionAsync(string imagePath, int slideIndex, float left, float top, float width, float height)
        {
            if (!IsConnected || string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return null;

            return await _staThread.RunAsync<(string Name, float X, float Y, float Width, float Height)?>(() =>
            {
                try
                {
                    var pres = ((dynamic)_pptApp).ActivePresentation;
                    // Slide indexes are 1-based in PowerPoint, so 0 or a number past the slide
                    // count throws and ends up as null.
                    var slide = pres.Slides[slideIndex];
                    // LinkToFile = msoFalse (0), SaveWithDocument = msoTrue (-1)
                    var shape = slide.Shapes.AddPicture(Path.GetFullPath(imagePath), 0, -1, left, top, width, height);
                    // The geometry is read back from the inserted shape rather than echoing the
                    // requested values.
                    return ((string)shape.Name, (float)shape.Left, (float)shape.Top, (float)shape.Width, (float)shape.Height);
                }
                catch { return null; }
            }, 30000);
        }

        public async Task<bool> DeleteShapeByNameAsync(int slideIndex, string shapeName)
        {
            if (!IsConnected || string.IsNullOrEmpty(shapeName)) return false;

            return await _staThread.RunAsync<bool>(() =>
            {
                try
                {
                    var pres = ((dynamic)_pptApp).ActivePresentation;
                    var slide = pres.Slides[slideIndex];
                    // Shapes are 1-based and scanned from the last to the first, so when names
                    // repeat only the highest-indexed match is deleted.
                    for (int i = (int)slide.Shapes.Count; i >= 1; i--)
                    {
                        var shape = slide.Shapes[i];
                        if ((string)shape.Name == shapeName)
                        {
                            shape.Delete();
                            return true;
                        }
                    }
                    return false;
                }
                catch { return false; }
            }, 30000);
        }
    }
}
