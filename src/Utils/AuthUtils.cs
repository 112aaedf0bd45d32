using AIDesktopTools.Extends;
using System;

namespace AIDesktopTools.Utils
{
    public static class AuthUtils
    {
        /// <summary>
        /// 服务端返回 INVALID_TOKEN / TOKEN_EXPIRED 表示登录已失效（如被其他设备顶掉），
        /// 此时广播 AuthExpired，由主窗口提示并退出登录。
        /// </summary>
        public static bool IsAuthExpired(string msg)
        {
            // Case-insensitive. Every matching call broadcasts again, and null returns false.
            if (string.Equals(msg, "INVALID_TOKEN", StringComparison.OrdinalIgnoreCase)
                || string.Equals(msg, "TOKEN_EXPIRED", StringComparison.OrdinalIgnoreCase))
            {
                MsgBroadcaster.AuthExpired();
                return true;
            }
            return false;
        }
    }
}
