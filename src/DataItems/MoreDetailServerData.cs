/*
 * Describes one image-editing service entry by API name and title, with default component names
 * for the mid-right and top areas.
 */
namespace AIDesktopTools.DataItems
{
    public class MoreDetailServerData
    {
        public string api_name { get; set; }
        public string title { get; set; }
        public string componentName { get; set; }
        public string midRightComponentName { get; set; } = "MD_MidRight_Default";
        public string topComponent { get; set; } = "MD_Top_Default";
        public MoreDetailServerData() 
        { }
    }
}
