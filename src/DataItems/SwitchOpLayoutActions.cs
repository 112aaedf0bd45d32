/*
 * Integer codes 0 to 4 for the layout panels that can be switched to; the class holds constants
 * only.
 */
namespace AIDesktopTools.DataItems
{
    public class SwitchOpLayoutActions
    {
        public const int WR_CloudService = 0;
        public const int WR_MainPanel = 1;
        public const int WR_AILocalRender_Selector = 2;
        public const int WR_AICloudRender_Selector = 3;
        public const int WR_CloudService_Arch = 4;
    }
}
