/*
 * Looks up named resources in the application's resource tree with TryFindResource. Reference-type
 * lookups return null when the key is missing or the resource has another type. getThickness and
 * getColor unbox the result directly, so a missing key or a wrong type throws instead.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Utils
{
    public class ThemeUtils
    {
        public static SolidColorBrush getSolidColorBrush(string key)
        {
            return GetResource<SolidColorBrush>(key);
        }

        public static Thickness getThickness(string key)
        {
            return (Thickness)Application.Current.TryFindResource(key);
        }

        public static Color getColor(string key)
        {
            return (Color)Application.Current.TryFindResource(key);
        }

        public static BitmapImage getBitmapImage(string key)
        {
            return GetResource<BitmapImage>(key);
        }

        /// <summary>
        /// Returns the UriSource of a BitmapImage resource as text; the result is null both when
        /// the resource is absent and when the image was not created from a URI.
        /// </summary>
        public static string getBitmapPath(string key)
        {
            BitmapImage bitmapImage = GetResource<BitmapImage>(key);
            if (bitmapImage != null)
            {
                var imagePath = bitmapImage.UriSource;
                if (imagePath != null)
                {
                    return imagePath.ToString();
                }
            }
            return null;
        }

        public static Style getStyle(string key)
        {
            return GetResource<Style>(key);
        }

        /// <summary>
        /// Because of the as cast, a resource of the wrong type comes back as null, just like a
        /// missing one.
        /// </summary>
        private static T GetResource<T>(string key) where T : class
        {
            return Application.Current.TryFindResource(key) as T;
        }
    }
}
