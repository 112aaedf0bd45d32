/*
 * String constants naming the image-to-image and text-to-image API request types.
 */
namespace AIDesktopTools.DataItems
{
    public class SDAPIType
    {
        public const string Image2Image = "Image2Image";
        public const string Text2Image = "Text2Image";
    }
}
