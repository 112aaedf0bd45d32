/*
 * Builds arrow icon paths under the current theme's resource folder and loads them as WPF bitmaps.
 * GetComboBoxArrow picks a file from a type string and an expanded flag, and each GetArrowImage
 * wrapper passes its fixed type and wraps the resulting Uri in a BitmapImage.
 */
using System;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Utils
{
    public class ModuleUtils
    {

        public static Uri GetComboBoxArrow(bool isExpend, string type)
        {
            // The theme is read from Config on every call, so a theme change affects the next icon
            // built.
            string imageSrc = @"\Resource\" + Config.get().Theme + @"\";
            // Matching is case-sensitive. An unknown type appends no file name, so the Uri points
            // at the theme folder itself. A null type throws here.
            if (type.Equals("UpDown"))
            {
                imageSrc += isExpend ? "arrow_up_0955f7.png" : "arrow_down_595959.png";
            }
            else if (type.Equals("UpDownWhite"))
            {
                imageSrc += isExpend ? "arrow_up_white.png" : "arrow_down_white.png";
            }
            else if (type.Equals("DownUpWhite"))
            {
                imageSrc += isExpend ? "arrow_down_white.png" : "arrow_up_white.png";
            }
            else if (type.Equals("DownUp"))
            {
                // The reversed types swap which direction shows when expanded: here true gives
                // arrow_down_0955f7.png, while UpDown gives arrow_up_0955f7.png.
                imageSrc += isExpend ? "arrow_down_0955f7.png" : "arrow_up_595959.png";
            }
            else if (type.Equals("LeftRight"))
            {
                imageSrc += isExpend ? "arrow_left_0955f7.png" : "arrow_right_595959.png";
            }
            else if (type.Equals("RightLeft"))
            {
                imageSrc += isExpend ? "arrow_right_0955f7.png" : "arrow_left_595959.png";
            }

            // RelativeOrAbsolute lets this scheme-less path be accepted without requiring an
            // absolute URI.
            return new Uri(imageSrc, UriKind.RelativeOrAbsolute);

        }

        public static BitmapImage GetArrowImageUpDown(bool isExpend)
        {
            // Each call builds a new BitmapImage; none is cached or shared between calls.
            BitmapImage image = new BitmapImage(ModuleUtils.GetComboBoxArrow(isExpend, "UpDown"));
            return image;
        }

        public static BitmapImage GetArrowImageUpDownWhite(bool isExpend)
        {
            BitmapImage image = new BitmapImage(ModuleUtils.GetComboBoxArrow(isExpend, "UpDownWhite"));
            return image;
        }

        public static BitmapImage GetArrowImageDownUpWhite(bool isExpend)
        {
            BitmapImage image = new BitmapImage(ModuleUtils.GetComboBoxArrow(isExpend, "DownUpWhite"));
            return image;
        }

        public static BitmapImage GetArrowImageDownUp(bool isExpend)
        {
            BitmapImage image = new BitmapImage(ModuleUtils.GetComboBoxArrow(isExpend, "DownUp"));
            return image;
        }

        public static BitmapImage GetArrowImageRightLeft(bool isExpend)
        {
            BitmapImage image = new BitmapImage(ModuleUtils.GetComboBoxArrow(isExpend, "RightLeft"));
            return image;
        }

        public static BitmapImage GetArrowImageLeftRight(bool isExpend)
        {
            BitmapImage image = new BitmapImage(ModuleUtils.GetComboBoxArrow(isExpend, "LeftRight"));
            return image;
        }
    }
}
