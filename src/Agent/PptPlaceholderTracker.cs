/*
 * Keeps the position and size of image placeholders on slides, each keyed by a short random ID.
 * Add creates the ID and stores the entry, and callers later pass that ID to Get or Remove.
 */
using System;
using System.Collections.Generic;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// PPT 占位图跟踪器。
    /// 用于管理 PPT 中的图片占位符，支持后续替换操作。
    /// </summary>
    public class PptPlaceholderTracker
    {
        /// <summary>
        /// Keys are compared case-insensitively, so "ab12cd34" and "AB12CD34" find the same entry.
        /// </summary>
        private readonly Dictionary<string, PlaceholderInfo> _placeholders = new Dictionary<string, PlaceholderInfo>(StringComparer.OrdinalIgnoreCase);

        public class PlaceholderInfo
        {
            public string PlaceholderId { get; set; }
            public string ShapeName { get; set; }
            public int SlideIndex { get; set; }
            public float Left { get; set; }
            public float Top { get; set; }
            public float Width { get; set; }
            public float Height { get; set; }
        }

        /// <summary>
        /// 添加一个新的占位图。
        /// </summary>
        public string Add(string shapeName, int slideIndex, float left, float top, float width, float height)
        {
            // "N" format gives 32 hex digits with no hyphens, and this keeps the first 8.
            var id = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Assigning through the indexer replaces any entry already stored under this ID
            // instead of throwing.
            _placeholders[id] = new PlaceholderInfo
            {
                PlaceholderId = id,
                ShapeName = shapeName,
                SlideIndex = slideIndex,
                Left = left,
                Top = top,
                Width = width,
                Height = height
            };
            return id;
        }

        /// <summary>
        /// 获取占位图信息。
        /// </summary>
        public PlaceholderInfo Get(string placeholderId)
        {
            // Checking for null first avoids TryGetValue throwing on a null key.
            if (!string.IsNullOrEmpty(placeholderId) && _placeholders.TryGetValue(placeholderId, out var info))
            {
                return info;
            }
            return null;
        }

        /// <summary>
        /// 移除一个占位图记录。
        /// </summary>
        public bool Remove(string placeholderId)
        {
            // Returns false for a null, empty or unknown ID.
            return !string.IsNullOrEmpty(placeholderId) && _placeholders.Remove(placeholderId);
        }
    }
}
