/*
 * Extends Button with CornerRadius and ShadowColor dependency properties for a style or template
 * to bind; this class itself never reads them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Elements
{
    public class CustomButton : Button
    {
        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(CustomButton),
                new PropertyMetadata(new CornerRadius(0)));

        /// <summary>
        /// The default color is read from ThemeUtils once, when the property is registered, so
        /// later theme changes do not alter it.
        /// </summary>
        public static readonly DependencyProperty ShadowColorProperty =
            DependencyProperty.Register("ShadowColor", typeof(Color), typeof(CustomButton),
                new PropertyMetadata(ThemeUtils.getColor("C_8")));

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        public Color ShadowColor
        {
            get { return (Color)GetValue(ShadowColorProperty); }
            set { SetValue(ShadowColorProperty, value); }
        }
    }
}
