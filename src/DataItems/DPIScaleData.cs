/*
 * Holds a pair of horizontal and vertical DPI scale factors, set together by the constructor.
 */
namespace AIDesktopTools.DataItems
{
    public class DPIScaleData
    {
        public double dpiX = 1;
        public double dpiY = 1;

        public DPIScaleData(double dpiX,double dpiY)
        {
            this.dpiX = dpiX;
            this.dpiY = dpiY;
        }
    }
}
