/*
 * Keeps a newest-first list of image-to-description results, capped at 200 entries, in a JSON file
 * under the configured image save folder, with an optional 80-pixel JPEG thumbnail for each entry.
 * The list is loaded from disk on first use and then held in memory as the cache. Each insert
 * rewrites the whole file. One lock guards both reads and adds. Reads return a copy of the list,
 * and adds call MsgBroadcaster after the lock is released.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace AIDesktopTools.Utils
{
    public static class Img2DescHistoryStore
    {
        /// <summary>
        /// Guards cache and the file writes; both public methods take it, and EnsureLoaded and Save
        /// are only called while it is held.
        /// </summary>
        private static readonly object locker = new object();
        private static readonly int MaxHistoryCount = 200;

        /// <summary>
        /// These paths are computed once, from Config.get().SaveImgPath as it stands when the class
        /// is first used, so a later change to that setting does not move the store.
        /// </summary>
        private static readonly string historyDir = Path.Combine(Config.get().SaveImgPath, "PromptHistory");
        private static readonly string thumbDir = Path.Combine(Config.get().SaveImgPath, "PromptHistory", "thumbs");
        private static readonly string historyFile = Path.Combine(historyDir, "img2desc_history.json");

        /// <summary>
        /// Null until EnsureLoaded runs and never null afterwards; index 0 holds the newest entry.
        /// </summary>
        private static List<Img2DescHistoryItem> cache = null;

        public static IReadOnlyList<Img2DescHistoryItem> GetHistoryItems()
        {
            lock (locker)
            {
                EnsureLoaded();
                // Copies the list so callers can enumerate it while other threads add; the items
                // themselves are the same objects as in the cache.
                return cache.Select(item => item).ToList();
            }
        }

        public static void AddHistory(string content, string sourceImagePath = null)
        {
            if (string.IsNullOrWhiteSpace(content)) return;
            bool added = false;
            lock (locker)
            {
                EnsureLoaded();
                string trimmed = content.Trim();
                // Only the newest entry is compared, so repeating the last result is ignored but a
                // copy of an older one is stored again; returning here also skips the broadcast
                // because added stays false.
                if (cache.Count > 0 && cache[0].Content == trimmed) return;
                string id = Guid.NewGuid().ToString("N");
                string thumbPath = null;
                if (!string.IsNullOrEmpty(sourceImagePath) && File.Exists(sourceImagePath))
                {
                    thumbPath = SaveThumbnail(sourceImagePath, id);
                }
                var item = new Img2DescHistoryItem
                {
                    Id = id,
                    Content = trimmed,
                    Timestamp = DateTimeOffset.Now.ToUnixTimeSeconds(),
                    ImagePath = thumbPath,
                };
                // Newest goes first, so trimming from index MaxHistoryCount drops the oldest
                // entries; with 201 entries the single item at index 200 is removed.
                cache.Insert(0, item);
                if (cache.Count > MaxHistoryCount)
                {
                    cache.RemoveRange(MaxHistoryCount, cache.Count - MaxHistoryCount);
                }
                Save();
                added = true;
            }
            // The notification happens outside the lock and only when an item was actually
            // inserted.
            if (added)
            {
                MsgBroadcaster.Img2DescHistoryUpdated();
            }
        }

        private static string SaveThumbnail(string sourceImagePath, string itemId)
        {
            try
            {
                if (!Directory.Exists(thumbDir))
                    Directory.CreateDirectory(thumbDir);
                string thumbPath = Path.Combine(thumbDir, itemId + ".jpg");
                using (Image original = Image.FromFile(sourceImagePath))
                {
                    // Scales the longer side to 80 pixels and keeps the aspect ratio: a 1920x1080
                    // image gives 80x45 and a square one gives 80x80. Truncation can give 0 for
                    // very narrow images; the Bitmap constructor then throws and the catch returns
                    // null.
                    int maxSize = 80;
                    int w, h;
                    if (original.Width > original.Height)
                    {
                        w = maxSize;
                        h = (int)((double)original.Height / original.Width * maxSize);
                    }
                    else
                    {
                        h = maxSize;
                        w = (int)((double)original.Width / original.Height * maxSize);
                    }
                    using (Bitmap thumb = new Bitmap(w, h))
                    {
                        using (Graphics g = Graphics.FromImage(thumb))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(original, 0, 0, w, h);
                        }
                        thumb.Save(thumbPath, ImageFormat.Jpeg);
                    }
                }
                return thumbPath;
            }
            catch
            {
                // Any failure, such as an unreadable image or a disk error, leaves the entry
                // without an ImagePath instead of stopping the add.
                return null;
            }
        }

        private static void EnsureLoaded()
        {
            if (cache != null) return;
            // Creating the directory here is what lets Save write the file later, because Save
            // does not create it.
            if (!Directory.Exists(historyDir)) Directory.CreateDirectory(historyDir);
            if (File.Exists(historyFile))
            {
                try
                {
                    // A file that holds JSON null gives an empty list through ??. Unparsable
                    // content also becomes an empty list, and the next Save writes over the old
                    // file.
                    cache = JsonConvert.DeserializeObject<List<Img2DescHistoryItem>>(File.ReadAllText(historyFile)) ?? new List<Img2DescHistoryItem>();
                }
                catch
                {
                    cache = new List<Img2DescHistoryItem>();
                }
            }
            else
            {
                cache = new List<Img2DescHistoryItem>();
            }
        }

        private static void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(cache, Formatting.Indented);
                // Errors are swallowed, so the in-memory cache keeps the new entry even when the
                // file write fails.
                File.WriteAllText(historyFile, json);
            }
            catch { }
        }

    }
}
