/*
 * A start and end timestamp pair, both zero by default; SignInInfo treats both ends as inclusive.
 */
namespace AIDesktopTools.DataItems
{
    //时间范围

    public class TimeRange
    {
        public long TimeStart { get; set; }
        public long TimeEnd { get; set; }
    }
}
