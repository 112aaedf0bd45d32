/*
 * Reads the name, slide index, position and size of the first selected shape from the connected
 * PowerPoint instance through late-bound COM calls, which run on the bridge's STA thread. The
 * result is null when the bridge is not connected, when the selection is not shapes, or when any
 * call fails.
 */
using System;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        /// <summary>
        /// 获取当前选中形状的详细信息（名称 + 位置 + 尺寸）
        /// </summary>
        public async Task<(string Name, int Index, float Left, float Top, float Width, float Height)?> GetSelectedShapeInfoAsync()
        {
            if (!IsConnected) return null;
            return await _staThread.RunAsync<(string Name, int Index, float Left, float Top, float Width, float Height)?>(() =>
            {
                // Any exception from the COM calls is swallowed and returned as null.
                try
                {
                    dynamic app = _pptApp;
                    dynamic sel = app.ActiveWindow.Selection;
                    // Text or slide selections return null here.
                    if ((int)sel.Type != 2 /* ppSelectionShapes */) return null;
                    // COM collections are 1-based, so only the first of several selected shapes is
                    // reported.
                    dynamic shape = sel.ShapeRange[1];
                    dynamic slide = sel.SlideRange[1];
                    string name = (string)shape.Name;
                    int idx = (int)slide.SlideIndex;
                    float left = (float)shape.Left;
                    float top = (float)shape.Top;
                    float width = (float)shape.Width;
                    float height = (float)shape.Height;
                    return (name, idx, left, top, width, height);
                }
                catch { return null; }
            }, 30000);
        }
    }
}
