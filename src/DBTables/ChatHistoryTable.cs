/*
 * Stores chat messages in the ChatHistory table and reads them back, grouped by the round number
 * each message carries. Add Base64-encodes the message text and writes any attached images as PNG
 * files in a date-named subfolder of ImagePath. It then stores the images' relative paths as one
 * '|'-joined, Base64-encoded string. GetHistory reverses both steps, resolving each path against
 * the same ImagePath. GetRoundHistory lists one entry per round within a time range, and
 * deleteByChatRound removes only the database rows of a round.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Linq;


namespace AIDesktopTools.DBTables
{
    public class ChatHistoryTable : SQLiteHelper
    {
        private string table_name = "ChatHistory";
        /// <summary>
        /// Root folder for saved chat images. Stored paths are relative to it, so a different
        /// working directory makes GetHistory skip older images as missing files.
        /// </summary>
        private string ImagePath = Environment.CurrentDirectory + "\\aiachche\\";

        public void Add(AIAChatMsgItem item) 
        {
            // Stored as ChatTimestamp, the column that GetRoundHistory compares against the range
            // from DateTimeUtils.GetTimeRange.
            long timestamp = DateTimeUtils.GetNowDayTimestamp();
            string base64ChatMsg = StringUtils.ToBase64(item.ChatMsg);
            string base64ChatImages = "";
            // 储存 img 图片
            if(item.Images.Count> 0)
            {
                // The subfolder name comes from the current time formatted with this pattern. The
                // same string is kept in each stored path so GetHistory can rebuild the full path
                // from ImagePath.
                string dirstr = System.DateTime.Now.ToString("yyyy\\dd");
                string dir = this.ImagePath + "\\" + dirstr + "\\";
                if (!System.IO.Directory.Exists(dir) )
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }catch(Exception e)
                    {
                        // A failed folder creation only shows a warning, and the loop below still
                        // tries to save images into that folder.
                        MessageBoxUtils.Error("警告：图片资源目录创建失败");
                    }
                }
                // 拼接输出图片的名称
                foreach(var r in item.Images)
                {
                    // Each image is named with an 8-character string from
                    // ComUtils.GenRandNumString plus .png.
                    string uuid = ComUtils.GenRandNumString(8) + ".png";
                    // Appends 'folder\name.png|' for each image. For two images the string ends
                    // 'a.png|b.png|', and the trailing bar is removed after the loop.
                    base64ChatImages = base64ChatImages + dirstr + "\\" + uuid + "|";
                    ImageUtils.saveImageFromBitmapImage(r ,  dir + uuid);
                }
                // 去掉最后一个 "|"
                base64ChatImages = base64ChatImages.Substring(0 , base64ChatImages.Length - 1);
            }


            // Encoded whether or not there are images, so GetHistory always decodes this column
            // before splitting it.
            base64ChatImages = StringUtils.ToBase64(base64ChatImages);
            string sql_base64ChatMsg = EscapeSql(base64ChatMsg);
            string sql_ChatRole = EscapeSql(item.ChatRole);
            string sql_ChatImages = EscapeSql(base64ChatImages);

            // Text values are escaped with EscapeSql and quoted, while the numeric timestamp and
            // round are formatted in directly.
            string sql = string.Format("insert into {0}(ChatMsg,ChatTimestamp,ChatRole,ChatRound,ChatImages) values('{1}',{2},'{3}',{4},'{5}')", table_name, sql_base64ChatMsg, timestamp, sql_ChatRole, item.chatRound, sql_ChatImages);
            __ExecuteNonQuery(sql);
        }


        /// <summary>
        /// Returns one AIAHistoryItem per ChatRound within the range for dateTimeType. Rows come in
        /// ascending id order and later rows of an already seen round are skipped, so each title is
        /// the decoded text of that round's first message in the range.
        /// </summary>
        public List<AIAHistoryItem> GetRoundHistory(string dateTimeType)
        {
            Dictionary<string, string> keyDistinct = new Dictionary<string, string>();
            List<AIAHistoryItem> result_list = new List<AIAHistoryItem>();

            TimeRange timeRange = DateTimeUtils.GetTimeRange(dateTimeType);

            string sql = string.Format("select * from {0} where ChatTimestamp >= {1} and ChatTimestamp <= {2} order by id asc", table_name , timeRange.TimeStart , timeRange.TimeEnd);
            System.Data.DataTable dt = __ExecuteQuery(sql);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    // keyDistinct is used only as a set of round numbers already added.
                    if(keyDistinct.ContainsKey(dr["ChatRound"].ToString()))
                    {
                        continue;
                    }
                    AIAHistoryItem item = new AIAHistoryItem();
                    item.Title = StringUtils.FromBase64(dr["ChatMsg"].ToString());
                    // long.Parse throws if the ChatRound column does not hold an integer string.
                    item.ChatRound = long.Parse(dr["ChatRound"].ToString());
                    item.DateTimeType = dateTimeType;
                    result_list.Add(item);

                    keyDistinct[dr["ChatRound"].ToString()] = dr["ChatRound"].ToString();
                }
            }
            return result_list;
        }


        public List<AIAChatMsgItem> GetHistory(AIAChatMsgItem aiaChatMsgItem)
        {
            return this.GetHistory(aiaChatMsgItem.ChatRound);
        }
        public List<AIAChatMsgItem> GetHistory(AIAChatRoundItem roundHistoryItem)
        {
            return this.GetHistory(roundHistoryItem.ChatRound);
        }

        /// <summary>
        /// Rebuilds a round's messages in insertion order, decoding the text and reloading the
        /// images. Each message is flagged as raw Markdown and has UpdateData called before it is
        /// added to the list.
        /// </summary>
        public List<AIAChatMsgItem> GetHistory(long chatRound)
        {
            List<AIAChatMsgItem> list = new List<AIAChatMsgItem>();

            string sql = string.Format("select * from {0} where ChatRound = {1} order by id asc", table_name, chatRound);
            System.Data.DataTable dt = __ExecuteQuery(sql);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    AIAChatMsgItem item = new AIAChatMsgItem();
                    item.ChatMsg = StringUtils.FromBase64(dr["ChatMsg"].ToString());
                    item.ChatRole = dr["ChatRole"].ToString();
                    item.ChatMsgDisplay = item.ChatMsg;
                    item.IsRawMarkdown = true; // 从历史记录读取的消息是原始 Markdown

                    // 判断是否含有 .png 图片
                    string images = dr["ChatImages"].ToString();
                    images = StringUtils.FromBase64(images);
                    // Short decoded strings are treated as having no images. A path written by Add
                    // is always longer than five characters, since it is a folder, a separator and
                    // a name ending in '.png'.
                    if(images.Length > 5)
                    {
                        string[] arr_png = images.Split(new char[] { '|' });
                        foreach(var r_png in arr_png)
                        {
                            string fullpath = ImagePath + r_png;
                            // Empty pieces and files that no longer exist are skipped instead of
                            // failing the whole message.
                            if (r_png.Length == 0 || !System.IO.File.Exists(fullpath))
                                continue;
                            item.Images.Add(ImageUtils.getImageSource(fullpath));
                        }
                    }


                    item.UpdateData();
                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// Deletes every message row of the round. Image files written by Add stay on disk.
        /// </summary>
        public void deleteByChatRound(AIAChatRoundItem item)
        {
            string sql = string.Format("delete from {0} where ChatRound = {1}", table_name , item.ChatRound);
            __ExecuteNonQuery(sql);
        }

    }
}
