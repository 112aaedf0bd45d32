/*
 * Hex-encodes an MD5 digest: each of the 16 hash bytes becomes two lowercase digits through x2,
 * giving 32 characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace AIDesktopTools.Utils
{
    public static class SecureUtils
    {
        // 字符串（UTF-8）的 MD5，32 位小写十六进制
        public static string getMD5(string str)
        {
            using (var md5 = MD5.Create())
            {
                // null is treated as the empty string, so getMD5(null) equals getMD5("").
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(str ?? ""));
                var sb = new StringBuilder(32);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
