/*
 * Defines two constant lowercase keys for payment channels; Payment holds no instance state.
 */
using ZXing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.DataItems
{
    public class Payment
    {
        //微信支付宝支付方式标识
        public const string WeChat = "wechat";
        public const string Alipay = "alipay";
    }


}
