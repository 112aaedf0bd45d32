/*
 * Maps the plan duration codes year, season and month to their display strings.
 */
namespace AIDesktopTools.DataItems
{
    public class UPDurationType
    {
        public const string Year = "year";
        public const string YearStr = "年度";
        public const string Season = "season";
        public const string SeasonStr = "季度";
        public const string Month = "month";
        public const string MonthStr = "月度";
        /// <summary>
        /// Unknown codes and null fall through the switch to the initial YearStr, so "week" returns
        /// the yearly label.
        /// </summary>
        public static string getDurationTypeStr(string durationType)
        {
            string retStr = YearStr;
            switch (durationType)
            {
                case Year:
                    retStr = YearStr;
                    break;
                case Season:
                    retStr = SeasonStr;
                    break;
                case Month:
                    retStr = MonthStr;
                    break;
            }

            return retStr;
        }
    }
}
