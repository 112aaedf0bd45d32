/*
 * Lists the string identifiers of the three login methods as constant values.
 */
namespace AIDesktopTools.DataItems
{
    public class LoginType
    {
        // 微信登录
        public const string WeChat = "wechat";
        // 账号登录
        public const string Account = "account";
        // 企业账号登录
        public const string AccountCom = "account_com";

    }
}
