using System.Windows.Media;

namespace AIDesktopTools.Utils
{
    public static class ColorUtils
    {
        /// <summary>
        /// "#RRGGBB"/"#AARRGGBB" 或颜色名转画刷（已冻结，可跨线程使用）；无法解析时为透明。
        /// </summary>
        public static Brush getBrush(string hex)
        {
            try
            {
                // Input that cannot be converted throws and falls through to transparent.
                var brush = (Brush)new BrushConverter().ConvertFromString(hex);
                // Freezing makes the brush usable from other threads.
                brush.Freeze();
                return brush;
            }
            catch
            {
                return Brushes.Transparent;
            }
        }
    }
}
