/*
 * Carries a broadcast message as text, object and time, and can split its text into a window
 * update.
 */
using AIDesktopTools.Utils;
using System;

namespace AIDesktopTools.DataItems
{
    // 消息广播数据类
    public class MsgBroadcastData
    {
        public string StringData { get; set; } = "";
        public object ObjectData { get; set; }
        public DateTime DateTimeData { get; set; } = DateTime.Now;
        public int Action = 0;

        // 获取更新窗口数据
        public UpdateWindowData GetUpdateWindowData()
        {
            // Expects "Window.action" text: "Main.close" gives WindowName Main and Action close.
            // Text without a dot throws IndexOutOfRangeException.
            string[] datas = StringData.Split('.');
            return new UpdateWindowData { Action = datas[1], WindowName = datas[0] };
        }
    }
}
