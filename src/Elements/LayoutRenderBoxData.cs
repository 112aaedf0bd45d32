/*
 * Plain mutable data holder for one render box: target ObjectId, Name, four coordinate values,
 * border color and CameraAngle. The parameterless constructor sets nothing beyond the defaults.
 */
using AIDesktopTools.Utils;
using System.Windows;

namespace AIDesktopTools.Elements
{
    public class LayoutRenderBoxData
    {
        // 标识将哪个对象生成到该位置
        public int ObjectId { get; set; }

        // 元素名称
        public string Name { get; set; } = "";

        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }

        // 渲染框边框颜色

        public System.Windows.Media.Color BoxColor { get; set; }

        public int CameraAngle { get; set; }

        public LayoutRenderBoxData()
        {
        }
    }

}
