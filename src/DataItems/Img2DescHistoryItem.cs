/*
 * Stores one image-to-prompt history record with its text, Unix-seconds timestamp and optional
 * image path, plus display-only values derived from them that the JSON serializer skips.
 */
using Newtonsoft.Json;
using System;

namespace AIDesktopTools.DataItems
{
    // 图生提示词历史记录数据模型类
    public class Img2DescHistoryItem
    {
        // 记录唯一标识（使用文件名中的ID）
        public string Id { get; set; }

        // 生成的提示词内容
        public string Content { get; set; }

        // 记录创建时间（使用Unix时间戳，便于JSON序列化）
        public long Timestamp { get; set; }

        // 关联的图像文件路径（可选，存储缩略图）
        public string ImagePath { get; set; }

        // 将Unix时间戳转换为本地DateTime类型
        [JsonIgnore] // 序列化时忽略
        public DateTime CreatedAt =>
            DateTimeOffset.FromUnixTimeSeconds(Timestamp).LocalDateTime;
        // 时间格式化显示属性（只读属性 + 输出格式化）
        [JsonIgnore] // 序列化时忽略
        public string DisplayTime
        {
            // Shows local time on a 24-hour clock with minutes and no seconds.
            get { return CreatedAt.ToString("yyyy-MM-dd HH:mm"); }
        }

        // 预览文本（截取内容前80个字符）
        [JsonIgnore] // 序列化时忽略
        public string PreviewText
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Content))
                    return string.Empty;
                // Line breaks are flattened, so "a\r\nb" becomes "a b". Text longer than 80
                // characters is cut to 80 plus "...", giving at most 83 characters, and text of
                // exactly 80 stays whole.
                string cleanContent = Content.Replace("\r", "").Replace("\n", " ");
                return cleanContent.Length > 80
                    ? cleanContent.Substring(0, 80) + "..."
                    : cleanContent;
            }
        }
    }

    public class Img2DescServerData
    {
        public string api_name { get; set; }
        public string title { get; set; }
    }
}
