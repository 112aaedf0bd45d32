/*
 * Describes a preset configuration entry by title, path and type. The type defaults to file, and
 * action entries use named constants such as API-SD3.
 */
using Newtonsoft.Json;

namespace AIDesktopTools.DataItems
{
    // 预配置数据类
    public class PreConfigData
    {
        public const string TYPE_FILE = "file";
        public const string TYPE_ACTION = "action";

        public const string ACTION_APISD3 = "API-SD3";

        public string title { get; set; }
        public string path { get; set; }
        public string type { get; set; }

        public PreConfigData()
        {
            this.type = TYPE_FILE;
        }
    }
}
