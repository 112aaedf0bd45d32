/*
 * String constants naming the pro, easy and windows parameter modes.
 */
namespace AIDesktopTools.DataItems
{
    public class SDParamMode
    {
        public const string Pro = "pro";
        public const string Easy = "easy";
        public const string Windows = "windows";
    }
}
