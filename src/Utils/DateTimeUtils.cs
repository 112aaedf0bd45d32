/*
 * Converts between local DateTime values and Unix-second timestamps, and builds whole-day
 * TimeRange spans for today, yesterday, the five days before that, and a chosen weekday of the
 * current week. Each range is inclusive and ends one second before the next day starts.
 */
using AIDesktopTools.DataItems;
using System;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// 时间戳工具：时间戳均为 Unix 秒，按本地时间划分日期。
    /// </summary>
    public static class DateTimeUtils
    {
        private const long DaySeconds = 86400;

        private static long ToTimestamp(DateTime time)
        {
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }

        public static long GetNowTimestamp()
        {
            return ToTimestamp(DateTime.Now);
        }

        // 今天零点的时间戳
        public static long GetNowDayTimestamp()
        {
            return ToTimestamp(DateTime.Today);
        }

        // 格式化为日期，例如 2024-07-01
        public static string FormatDayTimestamp(long timestamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime.ToString("yyyy-MM-dd");
        }

        // 时间戳减去 time 的秒数，为负表示该时间戳已过去
        public static long TimeDiffSeconds(long timestamp, DateTime time)
        {
            return timestamp - ToTimestamp(time);
        }

        /// <summary>
        /// 今天、昨天、近7天（昨天之前的5天）三段互不重叠；未知类型按今天。
        /// </summary>
        public static TimeRange GetTimeRange(string dateTimeType)
        {
            long today = GetNowDayTimestamp();
            if (dateTimeType == DateTimeType.Yesterday)
                return new TimeRange { TimeStart = today - DaySeconds, TimeEnd = today - 1 };
            if (dateTimeType == DateTimeType.Last7days)
                return new TimeRange { TimeStart = today - 6 * DaySeconds, TimeEnd = today - DaySeconds - 1 };
            return new TimeRange { TimeStart = today, TimeEnd = today + DaySeconds - 1 };
        }

        /// <summary>
        /// 本周第 dayWhich 天（1=周一 … 7=周日）全天的时间范围。
        /// </summary>
        public static TimeRange GetWeekDayTimeRange(int dayWhich)
        {
            // DayOfWeek counts Sunday as 0, so adding 6 mod 7 makes Monday 0 and Sunday 6. On a
            // Wednesday sinceMonday is 2, so dayWhich 1 starts at midnight two days back.
            int sinceMonday = ((int)DateTime.Today.DayOfWeek + 6) % 7;
            long start = GetNowDayTimestamp() + (dayWhich - 1 - sinceMonday) * DaySeconds;
            return new TimeRange { TimeStart = start, TimeEnd = start + DaySeconds - 1 };
        }
    }
}
