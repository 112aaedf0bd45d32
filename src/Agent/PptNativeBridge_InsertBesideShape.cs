/*
 * Inserts a picture beside a named shape on one slide of the active presentation and returns the
 * new shape's name and geometry, or null. Connection and file checks run first; all COM work then
 * runs on the STA thread, and any exception there becomes null. Placement tries the right of the
 * reference shape, falls back to below it, then shrinks proportionally if the bottom still
 * overflows.
 */
using System;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 通过 OLE COM 自动化控制 WPS/Office 演示文稿的实时桥接。
    /// 使用 dynamic 避免编译期强依赖。
    /// </summary>
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        /// <summary>
        /// 在指定幻灯片中参考形状的右侧（或下方）插入图片，并返回实际坐标和尺寸。
        /// </summary>
        public Task<(string ShapeName, float Left, float Top, float Width, float Height)?> InsertImageBesideShapeAsync(
            string imagePath, string refShapeName, int slideIndex, float gap = 10f)
        {
            // Returns null at once when not connected or the file is missing, so no COM call is
            // made.
            if (!IsConnected || string.IsNullOrEmpty(imagePath) || !System.IO.File.Exists(imagePath))
                return Task.FromResult<(string, float, float, float, float)?>(null);

            return _staThread.RunAsync<(string, float, float, float, float)?>(() =>
            {
                try
                {
                    dynamic presentation = _pptApp.ActivePresentation;
                    dynamic slide = presentation.Slides[slideIndex];

                    // 获取幻灯片尺寸（磅）
                    float slideW = (float)presentation.PageSetup.SlideWidth;
                    float slideH = (float)presentation.PageSetup.SlideHeight;

                    // 查找参考形状
                    float refLeft = 0, refTop = 0, refW = 0, refH = 0;
                    bool found = false;
                    int shapeCount = (int)slide.Shapes.Count;
                    // COM shape collections are 1-based; the first shape whose name matches wins
                    // because of the break.
                    for (int i = 1; i <= shapeCount; i++)
                    {
                        dynamic shape = slide.Shapes[i];
                        string n = (string)shape.Name;
                        if (n == refShapeName)
                        {
                            refLeft = (float)shape.Left;
                            refTop = (float)shape.Top;
                            refW = (float)shape.Width;
                            refH = (float)shape.Height;
                            found = true;
                            break;
                        }
                    }
                    if (!found) return null;

                    // 默认布局：右侧
                    float imgW = refW;
                    float imgH = refH;
                    float newLeft = refLeft + refW + gap;
                    float newTop = refTop;

                    // 如果右侧放不下，改为下方
                    if (newLeft + imgW > slideW - gap)
                    {
                        newLeft = refLeft;
                        newTop = refTop + refH + gap;
                    }

                    // 若仍超出底部，适当缩小高度直到装得下（保留至少 20pt）
                    if (newTop + imgH > slideH - gap)
                    {
                        // Example: height 540, gap 10, newTop 400, imgH 200 gives available 130,
                        // scale 0.65, so 300x200 becomes 195x130; at 20 or less the size is kept.
                        float available = slideH - gap - newTop;
                        if (available > 20f)
                        {
                            // 保持宽高比缩放
                            float scale = available / imgH;
                            imgW = imgW * scale;
                            imgH = available;
                        }
                        // 如果还是超出，仍然插入（会被裁剪掉下方的部分）
                    }

                    // The 0 and -1 arguments are the Office false and true flags for linking and
                    // embedding.
                    dynamic picture = slide.Shapes.AddPicture(System.IO.Path.GetFullPath(imagePath), 0, -1, newLeft, newTop, imgW, imgH);
                    string shapeName = (string)picture.Name;
                    // Geometry is read back from the created picture, so callers get what the
                    // application applied.
                    float finalLeft = (float)picture.Left;
                    float finalTop = (float)picture.Top;
                    float finalWidth = (float)picture.Width;
                    float finalHeight = (float)picture.Height;

                    return (shapeName, finalLeft, finalTop, finalWidth, finalHeight);
                }
                catch
                {
                    // Any COM failure, such as an invalid slideIndex, yields null.
                    return null;
                }
            }, 30000);
        }
    }
}
