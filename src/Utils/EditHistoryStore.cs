/*
 * Keeps a newest-first list of image edit records in memory and mirrors it to a JSON file in an
 * EditHistory folder under the configured image save path. AddHistory makes a 160-pixel thumbnail
 * and a copy of the input image, both named after a fresh id, then puts the record first, trims
 * the list to 200 and rewrites the file. GetHistoryItems returns a copy of the list. Both methods
 * load the cache on first use, and every access to the cache happens under one lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using Newtonsoft.Json;

namespace AIDesktopTools.Utils
{
    public static class EditHistoryStore
    {
        /// <summary>
        /// Guards cache and the history file. EnsureLoaded and Save assume the caller already holds
        /// it.
        /// </summary>
        private static readonly object locker = new object();
        private static readonly int MaxHistoryCount = 200;

        /// <summary>
        /// These paths are built once, when the class is first used, so a later change to the
        /// configured save path is not picked up.
        /// </summary>
        private static readonly string historyDir = Path.Combine(Config.get().SaveImgPath, "EditHistory");
        private static readonly string thumbDir = Path.Combine(historyDir, "thumbs");
        private static readonly string inputDir = Path.Combine(historyDir, "inputs");
        private static readonly string historyFile = Path.Combine(historyDir, "edit_history.json");

        /// <summary>
        /// Null until EnsureLoaded runs and never null after that. Index 0 holds the newest record.
        /// </summary>
        private static List<EditHistoryItem> cache = null;

        public static IReadOnlyList<EditHistoryItem> GetHistoryItems()
        {
            lock (locker)
            {
                EnsureLoaded();

                // A new list comes back, so callers cannot add to or remove from the cache, but
                // the record objects are shared with it.
                return cache
                    .Select(item => item)
                    .ToList();
            }
        }

        public static void AddHistory(string inputPath, string outputPath, string prompt, string toolApiName, string toolTitle)
        {
            // If the output file is missing, nothing is recorded and no update is broadcast.
            if (string.IsNullOrEmpty(outputPath) || !File.Exists(outputPath))
            {
                return;
            }

            bool changed = false;

            lock (locker)
            {
                EnsureLoaded();

                // The id names both the thumbnail and the input copy, which ties those files to
                // this record.
                string id = Guid.NewGuid().ToString("N");
                string thumbnailPath = SaveThumbnail(outputPath, id);
                // Falls back to the input image when the output cannot be turned into a thumbnail.
                // If both fail, the record keeps a null thumbnail.
                if (thumbnailPath == null && !string.IsNullOrEmpty(inputPath) && File.Exists(inputPath))
                {
                    thumbnailPath = SaveThumbnail(inputPath, id);
                }

                string storedInputPath = null;
                if (!string.IsNullOrEmpty(inputPath) && File.Exists(inputPath))
                {
                    storedInputPath = CopyInputImage(inputPath, id);
                }

                EditHistoryItem item = new EditHistoryItem()
                {
                    Id = id,
                    InputImagePath = storedInputPath,
                    OutputImagePath = outputPath,
                    ThumbnailPath = thumbnailPath,
                    Prompt = prompt ?? "",
                    ToolApiName = toolApiName ?? "",
                    ToolTitle = toolTitle ?? "",
                    Timestamp = DateTimeOffset.Now.ToUnixTimeSeconds()
                };

                cache.Insert(0, item);

                // With 201 records, RemoveRange(200, 1) drops the last one, which is the oldest.
                if (cache.Count > MaxHistoryCount)
                {
                    cache.RemoveRange(MaxHistoryCount, cache.Count - MaxHistoryCount);
                }

                // Save swallows write errors, so the in-memory list is updated even when the file
                // is not.
                Save();
                changed = true;
            }

            if (changed)
            {
                // Raised after the lock is released, so subscribers run without holding it.
                MsgBroadcaster.EditHistoryUpdated();
            }
        }

        private static string SaveThumbnail(string sourceImagePath, string itemId)
        {
            try
            {
                if (!Directory.Exists(thumbDir))
                {
                    Directory.CreateDirectory(thumbDir);
                }

                string thumbPath = Path.Combine(thumbDir, itemId + ".jpg");

                // Image.FromFile keeps the source file open until disposal, and the using block
                // ensures that disposal.
                using (Image img = Image.FromFile(sourceImagePath))
                {
                    // The longer side becomes 160 and the other side keeps the aspect ratio. For
                    // example, 1920x1080 gives 160x90, 1080x1920 gives 90x160, and a square takes
                    // the else branch as 160x160.
                    int thumbSize = 160;
                    int newWidth, newHeight;

                    if (img.Width > img.Height)
                    {
                        newWidth = thumbSize;
                        newHeight = (int)((double)img.Height / (double)img.Width * thumbSize);
                    }
                    else
                    {
                        newHeight = thumbSize;
                        newWidth = (int)((double)img.Width / (double)img.Height * thumbSize);
                    }

                    // A very thin image such as 4000x10 yields a height of (int)0.4 = 0, which the
                    // Bitmap constructor rejects, and the catch then returns null.
                    using (Bitmap thumb = new Bitmap(newWidth, newHeight))
                    {
                        using (Graphics g = Graphics.FromImage(thumb))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.DrawImage(img, 0, 0, newWidth, newHeight);
                        }

                        thumb.Save(thumbPath, ImageFormat.Jpeg);
                    }
                }

                return thumbPath;
            }
            catch
            {
                return null;
            }
        }

        private static string CopyInputImage(string sourcePath, string itemId)
        {
            try
            {
                if (!Directory.Exists(inputDir))
                {
                    Directory.CreateDirectory(inputDir);
                }

                string ext = Path.GetExtension(sourcePath);
                string fileName = itemId + ext;
                string destPath = Path.Combine(inputDir, fileName);

                // The copy keeps the source extension and overwrites any file with the same
                // id-based name.
                File.Copy(sourcePath, destPath, true);
                return destPath;
            }
            catch
            {
                // Any failure here leaves the record with a null InputImagePath instead of
                // aborting AddHistory.
                return null;
            }
        }

        private static void EnsureLoaded()
        {
            if (cache != null)
            {
                return;
            }

            // Created here so that Save can later write the history file into an existing folder.
            if (!Directory.Exists(historyDir))
            {
                Directory.CreateDirectory(historyDir);
            }

            if (File.Exists(historyFile))
            {
                try
                {
                    string json = File.ReadAllText(historyFile);
                    // A file that holds the JSON literal null deserializes to null, so the
                    // fallback is needed.
                    cache = JsonConvert.DeserializeObject<List<EditHistoryItem>>(json) ?? new List<EditHistoryItem>();
                }
                catch
                {
                    // Unreadable or malformed JSON starts an empty history, and the next Save
                    // overwrites the old file.
                    cache = new List<EditHistoryItem>();
                }
            }
            else
            {
                cache = new List<EditHistoryItem>();
            }
        }

        private static void Save()
        {
            // The whole list is rewritten on every call, and any serialization or IO error is
            // swallowed.
            try
            {
                string json = JsonConvert.SerializeObject(cache, Formatting.Indented);
                File.WriteAllText(historyFile, json);
            }
            catch
            {
            }
        }
    }
}
