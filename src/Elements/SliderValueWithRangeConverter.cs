/*
 * Formats a slider's current value for display from the value, minimum and maximum bound in that
 * order, using the size of the range to choose the precision.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace AIDesktopTools.Elements
{
    public class SliderValueWithRangeConverter : IMultiValueConverter

    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // All three values must be doubles, otherwise an empty string is shown. A range of 1
            // or less, such as 0..1 with 0.62, shows one decimal as '0.6'. Wider ranges, such as
            // 0..100 with 42.7, show a whole number as '43'.
            if (values[0] is double value &&
              values[1] is double minimum &&
              values[2] is double maximum)
            {
                // 保持一位小数格式，只显示数字部分
                if (maximum - minimum <= 1)
                {
                    return value.ToString("F1");
                }
                else
                {
                    return value.ToString("F0");
                }
            }
            return string.Empty;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
