/*
 * Dropdown item that holds only the localized title of a room style.
 */
namespace AIDesktopTools.DataItems
{
    // 空房间装修风格下拉选项，Title 为本地化显示文本
    public class EmptyRoomStyleItem
    {
        public string Title { get; set; } = "";
    }
}
