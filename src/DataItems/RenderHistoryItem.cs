/*
 * One record in the render history: output and thumbnail paths, prompt, model name and a Unix
 * timestamp in seconds. Newtonsoft skips the display helpers marked JsonIgnore, so serialized JSON
 * holds only the stored fields.
 */
using System;
using Newtonsoft.Json;

namespace AIDesktopTools.DataItems
{
    public class RenderHistoryItem
    {
        public string Id { get; set; }
        public string OutputImagePath { get; set; }
        public string ThumbnailPath { get; set; }
        public string Prompt { get; set; }
        public string ModelName { get; set; }
        public long Timestamp { get; set; }

        [JsonIgnore]
        public DateTime CreatedAt => DateTimeOffset.FromUnixTimeSeconds(Timestamp).LocalDateTime;
        [JsonIgnore]
        public string DisplayTime => CreatedAt.ToString("MM-dd HH:mm");
        [JsonIgnore]
        public string PromptPreview
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Prompt)) return "";
                string preview = Prompt.Replace("\r", "").Replace("\n", " ");
                return preview.Length > 40 ? preview.Substring(0, 40) + "..." : preview;
            }
        }
    }
}
