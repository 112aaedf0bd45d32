using System;
using System.Text;
using System.Text.RegularExpressions;

namespace AIDesktopTools.Utils
{
    public static class ComUtils
    {
        private static readonly Random random = new Random();

        // 生成指定位数的随机数字串，用于临时文件名等
        public static string GenRandNumString(int len = 6)
        {
            var sb = new StringBuilder(len);
            // Random is not thread-safe, so calls are serialized.
            lock (random)
            {
                for (int i = 0; i < len; i++)
                    sb.Append((char)('0' + random.Next(10)));
            }
            return sb.ToString();
        }

        // 中国大陆手机号
        public static bool isMobile(string str)
        {
            // 11 digits, starting with 1, then 3 to 9.
            return str != null && Regex.IsMatch(str, @"^1[3-9]\d{9}$");
        }

        public static bool isEMail(string str)
        {
            return str != null && Regex.IsMatch(str, @"^[\w.+-]+@[\w-]+(\.[\w-]+)+$");
        }
    }
}
