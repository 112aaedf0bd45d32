/*
 * Dropdown item that holds only the localized title of a room type.
 */
namespace AIDesktopTools.DataItems
{
    // 空房间类型下拉选项（客厅、卧室等），Title 为本地化显示文本
    public class EmptyRoomTypeItem
    {
        public string Title { get; set; } = "";
    }
}
