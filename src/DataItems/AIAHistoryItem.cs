namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// 聊天记录表按轮次返回的条目，即一轮对话 AIAChatRoundItem；Title 为该轮第一条消息，存于 RoundTitle。
    /// </summary>
    public class AIAHistoryItem : AIAChatRoundItem
    {
        public string Title { get => RoundTitle; set => RoundTitle = value; }
    }
}
