/*
 * Pairs an API name with a status string, both unset by default.
 */
namespace AIDesktopTools.DataItems
{
    public class GeningStatusData
    {
        public string api_name { get; set; }
        public string status { get; set; }
    }
}
