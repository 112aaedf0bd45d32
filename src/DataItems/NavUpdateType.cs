namespace AIDesktopTools.DataItems
{
    // 导航元素更新类型类，用于指定导航元素更新方式
    public class NavUpdateType
    {
        // 基于前一个导航元素进行左侧方向的更新
        public const int Left = 0;

        // 基于前一个导航元素进行当前位置的更新
        public const int Current = 1;

        // 基于前一个导航元素进行右侧方向的更新
        public const int Right = 2;

        // 基于用户选择的菜单进行左侧方向的更新
        public const int LeftSide = 3;

        // 基于用户选择的菜单进行右侧方向的更新
        public const int RightSide = 4;

        // 在侧边栏菜单中，从当前导航元素定位到左侧菜单项
        public const int Current_LeftSide = 5;

        // 在侧边栏菜单中，从当前导航元素定位到右侧菜单项
        public const int Current_RightSide =6;
    }
}
