/*
 * Key string for the architecture plan design service type.
 */
namespace AIDesktopTools.DataItems
{
    public class CloudServiceArchTypes
    {
        public const string ArchPlanDesign = "ArchPlanDesign";
    }
}
