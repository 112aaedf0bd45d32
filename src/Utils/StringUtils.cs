/*
 * Static string helpers for UTF-8 Base64 round-trips, URL decoding that applies only to text that
 * is already cleanly encoded, and first-letter capitalisation.
 */
using System;
using System.Net;
using System.Text;

namespace AIDesktopTools.Utils
{
    public class StringUtils
    {
        public static string ToBase64(string str)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(str));
        }

        public static string FromBase64(string base64str)
        {
            byte[] data = Convert.FromBase64String(base64str);
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Returns the decoded text only when the input is exactly the encoded form of its own
        /// decoding. For example, "a+b%26c" decodes to "a b&amp;c", which re-encodes to "a+b%26c",
        /// so "a b&amp;c" is returned. Plain "abc" decodes and re-encodes to itself and is returned
        /// unchanged.
        /// </summary>
        public static string URLDecode(string input)
        {
            string decodedOnce = WebUtility.UrlDecode(input);
            string encodedAgain = WebUtility.UrlEncode(decodedOnce);

            if (input.Equals(encodedAgain) && !decodedOnce.Equals(encodedAgain))
            {
                return decodedOnce;
            }
            else
            {
                return input;
            }
        }

        /// <summary>
        /// 把字符串的第一个字母变为大写
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string CapFirstLetter(string input)
        {
            // Null or empty input comes back unchanged; char.ToUpper uses the current culture.
            if (string.IsNullOrEmpty(input)) return input;

            return char.ToUpper(input[0]) + input.Substring(1);
        }
    }
}
