/*
 * Carries a message from a model, tagged with the model name and a type such as show_image or
 * json_parser. The constructor sets all three to empty strings, so none of them starts null.
 */
using Newtonsoft.Json;

namespace AIDesktopTools.DataItems
{
    // 模型消息数据类（JSON序列化）
    public class ModelMsgData
    {
        public const string MsgType_ShowImage = "show_image";
        public const string MsgType_JsonParser = "json_parser";

        public string ModelName { get; set; }  // 模型名称
        public object Msg { get; set; }        // 消息内容
        public string MsgType { get; set; }    // 消息类型

        public ModelMsgData()
        {
            Msg = string.Empty;
            MsgType = string.Empty;
            ModelName = string.Empty;
        }


    }
}
