/*
 * Three string fields, api name, component name and title, all null until set.
 */
namespace AIDesktopTools.DataItems
{ 
    public class ThreeDModelServerData
    {
        public string api_name { get; set; }
        public string component_name { get; set; }
        public string title { get; set; }
    }

}
