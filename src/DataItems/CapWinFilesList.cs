/*
 * Holds a cropped image with its API type string; the ControlNet variant also carries an index
 * number.
 */
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class CapWinControlNetData
    {
        public int control_net_n { get; set; }
        public string api_type { get; set;} = "";
        public System.Windows.Media.Imaging.BitmapSource image;

        public CapWinControlNetData(string api_type, int control_net_n)
        {
            this.api_type = api_type;
            this.control_net_n = control_net_n;
        }
        
        public void setImage(System.Windows.Media.Imaging.BitmapSource crop_image)
        {
            // Stores the result of ImageUtils.CopyBitmapSource for the crop, not the argument
            // itself.
            this.image = ImageUtils.CopyBitmapSource(crop_image);
        }
    }

    public class CapWinInputImageData
    {
        public string api_type { get; set;} = "";
        public System.Windows.Media.Imaging.BitmapSource image;

        public CapWinInputImageData(string api_type)
        {
            this.api_type = api_type;
        }
        
        public void setImage(System.Windows.Media.Imaging.BitmapSource crop_image)
        {
            // Same storage rule as the ControlNet variant.
            this.image = ImageUtils.CopyBitmapSource(crop_image);
        }
    }
}
