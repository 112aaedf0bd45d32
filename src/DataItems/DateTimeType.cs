/*
 * String keys for three date-range filters: today, yesterday and the last seven days.
 */
namespace AIDesktopTools.DataItems
{
    public class DateTimeType
    {
        public static string Today = "today";
        public static string Yesterday = "yesterday";
        public static string Last7days = "last7days";
    }
}
