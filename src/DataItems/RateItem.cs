/*
 * Aspect ratio stored as X:Y, built from numbers or strings, that converts a width to the matching
 * height and a height to the matching width.
 */
using System;

namespace AIDesktopTools.DataItems
{
    public class RateItem
    {
        public double X { get; set; }
        public double Y { get; set; }

        public RateItem(string x, string y)
        {
            X = double.Parse(x);
            Y = double.Parse(y);
        }

        public RateItem(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Expects "X:Y" text, such as "16:9", which gives X=16 and Y=9. Text with no colon throws
        /// when index 1 is read, and double.Parse follows the current culture.
        /// </summary>
        public RateItem(string rateDesc)
        {
            string[] rates = rateDesc.Split(':');
            X = double.Parse(rates[0]);
            Y = double.Parse(rates[1]);
        }

        /// <summary>
        /// Scales the width by Y/X. With a 16:9 ratio, width 1920 gives 9/16·1920 = 1080;
        /// calcWidth(1080) gives 1920 back.
        /// </summary>
        public double calcHeight(double width)
        {
            return (Y / X) * width;
        }

        public double calcWidth(double height)
        {
            return (X / Y) * height;
        }
    }
}
