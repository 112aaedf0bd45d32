/*
 * Width and height offsets sent with an adorner update, both starting at zero.
 */
namespace AIDesktopTools.DataItems
{
    public class RectAdornerUpdateData
    {
        public double offsetWidth { get; set; } = 0;
        public double offsetHeight { get; set; } = 0;

        public RectAdornerUpdateData()
        {
            offsetWidth = 0;
            offsetHeight = 0;
        }
    }
}
