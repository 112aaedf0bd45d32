using AIDesktopTools.DataItems;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

using AIDesktopTools.Utils;

namespace AIDesktopTools.Elements
{
    public class TextLengthToWidthConverter : IValueConverter
    {
        /// <summary>
        /// Measures the header text in SimHei at size 13 and returns its width, scaled by the
        /// default DPI from SysUtils, for use as the item width.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            /*
             绑定： 当 MenuItem 的 Header属性变化时，调用 TextLengthToWidthConverter 
             传参： 将 Header 维度的内容传给 TextLengthToWidthConverter
             效果： 根据header 内容设定 MenuItem 的宽度
             */

            if (value is string text)
            {
                DPIScaleData dpiData = SysUtils.getDefaultDPI();
                // 获取当前文本的大小
                Typeface typeface = new Typeface("SimHei"); // 可根据需要设置字体
                // FormattedText 用于测算文本的大小
                FormattedText formattedText = new FormattedText(
                    text,
                    System.Globalization.CultureInfo.CurrentCulture, // 使用当前语言区域
                    FlowDirection.LeftToRight, // 文本流向
                    typeface, // 字体样式
                    /* 字体大小 */13, // 字体大小，可根据需要调整
                    Brushes.Black, // 字体颜色，可根据需要调整
                    dpiData.dpiX); // DPI 缩放因子
                return formattedText.Width;
            }
            // Returned when the value is not a string, including null.
            return 10; // 默认宽度
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
