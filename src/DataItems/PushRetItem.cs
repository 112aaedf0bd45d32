/*
 * Result of a push, holding a status string, extra text and a numeric progress, all starting out
 * empty or zero.
 */
namespace AIDesktopTools.DataItems
{
    public class PushRetItem
    {
        public string status { get; set; }
        public string extra { get; set; }
        public double progress { get; set; }

        public PushRetItem()
        {
            status = "";
            extra = "";
            progress = 0;
        }
    }
}
