/*
 * Keeps one title row per chat round in the ChatRound table, with titles stored as Base64 and rows
 * found by round number or id. Add inserts a round only when no row with that round number exists.
 * UpdateById and UpdateRoundTitleById rewrite columns of a single row. GetRoundHistory lists
 * rounds in a time range with the newest first, and deleteByChatRound removes a round's row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using AIDesktopTools.Utils;
using AIDesktopTools.DataItems;
using Microsoft.Win32;

namespace AIDesktopTools.DBTables
{
    public class ChatRoundTable : SQLiteHelper
    {
        private string table_name = "ChatRound";

        public void Add(AIAChatRoundItem item)
        {
            long timestamp = DateTimeUtils.GetNowDayTimestamp();
            string sql = string.Format("select * from {0} where ChatRound = {1}", table_name, item.ChatRound);
            System.Data.DataTable dt = __ExecuteQuery(sql);
            // A null query result is treated as failure, and nothing is inserted.
            if (dt == null)
                return;
            if (dt.Rows.Count == 0)
            {
                // Overwrites the caller's RoundTitle with its Base64 form, so the passed item
                // holds the encoded title afterward.
                item.RoundTitle = StringUtils.ToBase64(item.RoundTitle);
                string sql_RoundTitle = EscapeSql(item.RoundTitle);
                sql = string.Format("insert into {0}(ChatRound,RoundTitle,ChatTimestamp) values({1},'{2}',{3})", table_name, item.ChatRound, sql_RoundTitle, timestamp);
                __ExecuteNonQuery(sql);
            }
        }
        public void Add(long chatRound, string roundTitle)
        {
            AIAChatRoundItem item = new AIAChatRoundItem();
            item.ChatRound = chatRound;
            item.RoundTitle = roundTitle;
            this.Add(item);
        }

        /// <summary>
        /// Builds "update ChatRound set a = 'x',b = 'y'" from the dictionary, trims the trailing
        /// comma and limits the update to one id. Values are escaped, but keys are inserted as
        /// written and must be column names. Returns what __ExecuteNonQuery returns.
        /// </summary>
        public int UpdateById(long id, Dictionary<string, string> param)
        {
            string sql = "update " + this.table_name + " set ";
            foreach (var key in param.Keys)
            {
                sql += key + " = '" + EscapeSql(param[key]) + "',";
            }
            sql = sql.Substring(0, sql.Length - 1);
            sql = sql + string.Format(" where id={0}", id);
            return this.__ExecuteNonQuery(sql);
        }

        public int UpdateRoundTitleById(long id, string title)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            // Encoded here because UpdateById stores values exactly as given, and GetRoundHistory
            // decodes this column.
            param["RoundTitle"] = StringUtils.ToBase64(title);
            return this.UpdateById(id, param);
        }

        public List<AIAChatRoundItem> GetRoundHistory(string dateTimeType)
        {
            List<AIAChatRoundItem> result_list = new List<AIAChatRoundItem>();

            TimeRange timeRange = DateTimeUtils.GetTimeRange(dateTimeType);

            // Descending id order lists the most recently inserted rounds first.
            string sql = string.Format("select * from {0} where ChatTimestamp >= {1} and ChatTimestamp <= {2} order by id desc", table_name, timeRange.TimeStart, timeRange.TimeEnd);
            System.Data.DataTable dt = __ExecuteQuery(sql);
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (System.Data.DataRow dr in dt.Rows)
                {
                    AIAChatRoundItem item = new AIAChatRoundItem();
                    item.RoundTitle = StringUtils.FromBase64(dr["RoundTitle"].ToString());
                    // long.Parse throws if ChatRound, ChatTimestamp or id does not hold an integer
                    // string.
                    item.ChatRound = long.Parse(dr["ChatRound"].ToString());
                    item.ChatTimestamp = long.Parse(dr["ChatTimestamp"].ToString());
                    item.Id = long.Parse(dr["id"].ToString());
                    item.DateTimeType = dateTimeType;
                    result_list.Add(item);

                }
            }
            return result_list;
        }

        public void deleteByChatRound(AIAChatRoundItem item)
        {
            string sql = string.Format("delete from {0} where ChatRound = {1}", table_name, item.ChatRound);
            __ExecuteNonQuery(sql);
        }
    }
}
