/*
 * Holds one chunk of a streamed HTTP response: its status code, its data as text or as an object,
 * and a tag naming the stream together with its end flag.
 */
namespace AIDesktopTools.DataItems
{
    // HTTP请求流数据类
    public class HttpStreamData
    {
        // 标签数据子类
        public HttpStreamTagData Tag { get; set; } = new HttpStreamTagData();
        public int Status { get; set; } = HttpStreamStatus.Success;  // 状态码
        public string StringData { get; set; } = "";  // 字符串形式的数据
        public object ObjectData { get; set; }        // 对象形式的数据

        // 设置标签数据的方法
        public void SetTag(string name, string endFlag)
        {
            // Overwrites the fields of the existing Tag object instead of replacing it.
            Tag.Name = name;
            Tag.EndFlag = endFlag;
        }
    }

    public class HttpStreamStatus
    {
        public const int Success = 1;    // 成功
        public const int Error = 2;      // 失败
        public const int Finished = 3;   // 完成
    }

    // HTTP流数据标签类
    public class HttpStreamTagData
    {
        public string Name { get; set; } = "";    // 标签名称
        public string EndFlag { get; set; } = ""; // 结束标志
    }
}
