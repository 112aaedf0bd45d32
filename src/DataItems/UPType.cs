/*
 * getTypeStr returns ProStr for any input, since pro is the only plan type defined.
 */
namespace AIDesktopTools.DataItems
{
    public class UPType
    {
        public const string Pro = "pro";
        public const string ProStr = "专业版";

        public static string getTypeStr(string type)
        {
            string retStr = ProStr;
            if (type == Pro)
            {
                retStr = ProStr;  
            }
            return retStr;
        }

    }
}
