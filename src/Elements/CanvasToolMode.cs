namespace AIDesktopTools.Elements
{
    /// <summary>
    /// 画布工具模式
    /// </summary>
    public enum CanvasToolMode { Select, DrawRect, PlaceText }
}
