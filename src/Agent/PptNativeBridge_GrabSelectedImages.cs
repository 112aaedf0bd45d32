/*
 * Exports the shapes selected in the running Office application's active window as PNG files in a
 * temp "ppt_native" folder and returns their paths. Each method detects the Office type, starts a
 * fresh StaComThread and runs all COM calls on it through RunAsync. Afterwards it releases the
 * application object and disposes the thread. The single version exports only the first selected
 * shape and the multi version exports up to maxCount. Errors yield null or whatever paths were
 * gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// PowerPoint 原生桥接
    /// </summary>
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        /// <summary>
        /// 抓取 PPT 中当前选中的图片，返回保存路径
        /// 需要 PowerPoint 已打开且有图片被选中
        /// 使用 STA 线程安全访问 COM 对象
        /// </summary>
        public static async Task<string?> GrabSelectedImageAsync()
        {
            // With no detected Office type, return null before any thread is created.
            var type = DetectOfficeType();
            if (type == OfficeType.None) return null;

            var staThread = new StaComThread();
            staThread.Start();
            try
            {
                return await staThread.RunAsync(() =>
                {
                    dynamic? app = TryGetActiveObject(type);
                    if (app == null) return null;

                    try
                    {
                        dynamic sel = app.ActiveWindow.Selection;
                        int selType = (int)sel.Type;
                        // Selection type 2 is PowerPoint's shape selection; text or slide
                        // selections yield null, while any selected shape passes, not only
                        // pictures.
                        if (selType != 2) return null;

                        // ShapeRange is 1-based, so this is the first selected shape and any
                        // others are ignored.
                        dynamic shapeRange = sel.ShapeRange[1];
                        string dir = Path.Combine(Path.GetTempPath(), "ppt_native");
                        Directory.CreateDirectory(dir);
                        string file = Path.Combine(dir, $"grab_{DateTime.Now:yyyyMMdd_HHmmss}.png");

                        // 输出格式 2 = ppShapeFormatPNG
                        shapeRange.Export(file, 2);

                        // The path is returned only if Export actually wrote the file.
                        return File.Exists(file) ? file : null;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"[PptNativeBridge] 抓取图片失败: {ex.Message}");
                        return null;
                    }
                    finally
                    {
                        // Runs on every path once app is obtained, including the early return on
                        // selection type; release errors are swallowed so they cannot replace the
                        // result.
                        try { Marshal.ReleaseComObject(app); } catch { }
                    }
                }, 30000);
            }
            finally
            {
                // Runs after RunAsync completes or throws, so every call gets its own STA thread.
                staThread.Dispose();
            }
        }

        /// <summary>
        /// 抓取 PPT 中所有选中的图片（多图版本）
        /// </summary>
        public static async Task<List<string>> GrabSelectedImagesAsync(int maxCount)
        {
            // Created before detection so every exit returns a list, possibly empty, never null.
            var result = new List<string>();
            var type = DetectOfficeType();
            if (type == OfficeType.None) return result;

            var staThread = new StaComThread();
            staThread.Start();
            try
            {
                return await staThread.RunAsync(() =>
                {
                    dynamic? app = TryGetActiveObject(type);
                    if (app == null) return result;

                    try
                    {
                        dynamic sel = app.ActiveWindow.Selection;
                        int selType = (int)sel.Type;
                        if (selType != 2) return result;

                        int shapeCount = (int)sel.ShapeRange.Count;
                        string dir = Path.Combine(Path.GetTempPath(), "ppt_native");
                        Directory.CreateDirectory(dir);
                        // One timestamp serves the whole batch, and the shape index suffix keeps
                        // names distinct within a call.
                        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

                        // Stops at shapeCount or once maxCount files are saved, so maxCount of
                        // zero or less exports nothing. With 3 shapes and maxCount 2, if shape 2
                        // fails then shape 3 is tried and saved with suffix _3.
                        for (int i = 1; i <= shapeCount && result.Count < maxCount; i++)
                        {
                            try
                            {
                                dynamic shapeRange = sel.ShapeRange[i];
                                string file = Path.Combine(dir, $"grab_{timestamp}_{i}.png");
                                shapeRange.Export(file, 2); // ppShapeFormatPNG

                                if (File.Exists(file))
                                    result.Add(file);
                            }
                            catch (Exception ex)
                            {
                                // A failed shape is only logged, and the loop moves on to the next
                                // index.
                                Debug.WriteLine($"[PptNativeBridge] 抓取第{i}个图片失败: {ex.Message}");
                            }
                        }

                        return result;
                    }
                    catch (Exception ex)
                    {
                        // Errors outside the per-shape handler, such as reading the selection,
                        // still return the paths already added.
                        Debug.WriteLine($"[PptNativeBridge] 多图抓取失败: {ex.Message}");
                        return result;
                    }
                    finally
                    {
                        try { Marshal.ReleaseComObject(app); } catch { }
                    }
                }, 30000);
            }
            finally
            {
                staThread.Dispose();
            }
        }
    }
}
