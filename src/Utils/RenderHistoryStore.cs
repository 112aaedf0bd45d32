/*
 * Keeps render results in memory, loaded lazily from a JSON file on first use and rewritten in
 * full after each addition. A new entry gets a GUID id, a JPEG thumbnail named after that id and a
 * Unix-seconds timestamp, then goes to the front. Readers get a snapshot copy, and listeners are
 * notified through MsgBroadcaster after the lock is released.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// AI渲染历史：新的在前，最多 MaxHistoryCount 条，存于图片保存目录下 RenderHistory\render_history.json，
    /// 缩略图按条目 id 存于 thumbs 子目录。所有对 cache 的访问都在 locker 内。
    /// </summary>
    public static class RenderHistoryStore
    {
        private static readonly object locker = new object();
        private static readonly int MaxHistoryCount = 200;

        /// <summary>
        /// These paths are fixed when the class is first used, from SaveImgPath at that moment;
        /// changing the setting later does not move the history.
        /// </summary>
        private static readonly string historyDir = Path.Combine(Config.get().SaveImgPath, "RenderHistory");
        private static readonly string thumbDir = Path.Combine(historyDir, "thumbs");
        private static readonly string historyFile = Path.Combine(historyDir, "render_history.json");

        /// <summary>
        /// null means not loaded yet; every path that reads it calls EnsureLoaded first.
        /// </summary>
        private static List<RenderHistoryItem> cache = null;

        // 返回副本，调用方遍历时不受其他线程插入影响
        public static List<RenderHistoryItem> GetHistoryItems()
        {
            lock (locker)
            {
                EnsureLoaded();
                return cache.ToList();
            }
        }

        /// <summary>
        /// 渲染结果文件不存在时不记录。
        /// </summary>
        public static void AddHistory(string savedPath, string prompt, string modelName)
        {
            if (string.IsNullOrEmpty(savedPath) || !File.Exists(savedPath)) return;
            lock (locker)
            {
                EnsureLoaded();
                string id = Guid.NewGuid().ToString("N");
                cache.Insert(0, new RenderHistoryItem
                {
                    Id = id,
                    OutputImagePath = savedPath,
                    ThumbnailPath = SaveThumbnail(savedPath, id),
                    Prompt = prompt ?? "",
                    ModelName = modelName ?? "",
                    Timestamp = DateTimeOffset.Now.ToUnixTimeSeconds()
                });
                // With 200 entries plus one insert the count is 201, so RemoveRange(200, 1) drops
                // the single oldest entry at the end.
                if (cache.Count > MaxHistoryCount)
                    cache.RemoveRange(MaxHistoryCount, cache.Count - MaxHistoryCount);
                // Saving inside the lock keeps two writers from interleaving file writes; a failed
                // write is ignored, so the entry lives only in memory until a later save succeeds.
                Save();
            }
            // 在锁外广播，监听方可立即调用 GetHistoryItems
            MsgBroadcaster.RenderHistoryUpdated();
        }

        // 长边 160 的 JPEG 缩略图；失败返回 null
        private static string SaveThumbnail(string sourceImagePath, string itemId)
        {
            try
            {
                Directory.CreateDirectory(thumbDir);
                string thumbPath = Path.Combine(thumbDir, itemId + ".jpg");
                using (Image img = Image.FromFile(sourceImagePath))
                {
                    // Scales the longer side to 160: a 1920x1080 image gives scale 1/12 and a
                    // 160x90 thumbnail, and smaller images are enlarged. Math.Max(1, ...) keeps a
                    // very thin image from getting a zero-pixel side.
                    double scale = 160.0 / Math.Max(img.Width, img.Height);
                    using (var thumb = new Bitmap(img, Math.Max(1, (int)(img.Width * scale)), Math.Max(1, (int)(img.Height * scale))))
                    {
                        thumb.Save(thumbPath, ImageFormat.Jpeg);
                    }
                }
                return thumbPath;
            }
            catch
            {
                // The entry is still recorded, with a null ThumbnailPath, when the image cannot be
                // read or the thumbnail cannot be written.
                return null;
            }
        }

        // 须在锁内调用；文件损坏时按空历史加载，下次保存覆盖
        private static void EnsureLoaded()
        {
            if (cache != null) return;
            Directory.CreateDirectory(historyDir);
            try
            {
                // A file holding the JSON literal null deserializes to null and is replaced by an
                // empty list.
                cache = File.Exists(historyFile)
                    ? JsonConvert.DeserializeObject<List<RenderHistoryItem>>(File.ReadAllText(historyFile)) ?? new List<RenderHistoryItem>()
                    : new List<RenderHistoryItem>();
            }
            catch
            {
                cache = new List<RenderHistoryItem>();
            }
        }

        private static void Save()
        {
            try
            {
                File.WriteAllText(historyFile, JsonConvert.SerializeObject(cache, Formatting.Indented));
            }
            catch
            {
            }
        }
    }
}
