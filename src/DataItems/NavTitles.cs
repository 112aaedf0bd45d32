/*
 * Supplies the navigation captions in two forms: static T_ properties holding fixed Chinese
 * defaults, and instance D_ properties that look up the current language resource on every read.
 * Because the D_ properties are computed, bindings learn of a language change only when
 * RefreshAllTitles raises PropertyChanged for each of them. RefreshAllTitles must therefore be
 * called after the resource dictionaries are swapped.
 */
using System.ComponentModel;
using System.Windows;

namespace AIDesktopTools.DataItems
{
    public class NavTitles : INotifyPropertyChanged
    {
        // 导航标题实例（首页）
        public static string T_ExeNavs { get; set; } = "主页";

        // 导航标题实例（AI渲染）
        public static string T_WindowRender { get; set; } = "AI渲染";

        // 导航标题实例（提示词）
        public static string T_Img2Desc { get; set; } = "提示词";

        // 导航标题实例（AI改图）
        public static string T_MoreDetail { get; set; } = "AI改图";

        // 导航标题实例（3D建模）
        public static string T_ThreeDModel { get; set; } = "3D建模";

        // 导航标题实例（智能体）
        public static string T_AIAssist { get; set; } = "智能体";

        // 导航标题实例（图片保存）
        public static string T_SaveImages { get; set; } = "历史记录";

        // 导航标题实例（素材库）
        public static string T_MatLibs { get; set; } = "素材库";

        // 导航标题实例（设置中心）
        public static string T_SetCenter { get; set; } = "设置中心";

        // 导航标题实例（用户中心）
        public static string T_UserCenter { get; set; } = "用户中心";


        // 以下属性始终返回资源字典中的最新翻译
        public string D_ExeNavs => GetLocalizedString("Nav_Home");
        /// <summary>
        /// Each key falls back to itself when the resource is missing, is not a string, or no
        /// Application exists, so a missing Nav_AIRender shows that key text.
        /// </summary>
        public string D_WindowRender => GetLocalizedString("Nav_AIRender");
        public string D_Img2Desc => GetLocalizedString("Nav_Prompt");
        public string D_MoreDetail => GetLocalizedString("Nav_AIEdit");
        public string D_ThreeDModel => GetLocalizedString("Nav_3DModel");
        public string D_AIAssist => GetLocalizedString("Nav_AIAgent");
        public string D_SaveImages => GetLocalizedString("Nav_History");
        public string D_MatLibs => GetLocalizedString("Nav_Materials");
        public string D_SetCenter => GetLocalizedString("Nav_Settings");
        public string D_UserCenter => GetLocalizedString("Nav_UserCenter");

        // 核心方法：从资源字典获取最新翻译
        private string GetLocalizedString(string key)
        {
            // 直接从当前 WPF 应用的全局资源中查找 Key 对应的 Value
            // Application.Current：获取当前 WPF 应用实例
            // TryFindResource：从应用全局资源字典（含语言包）中查找资源
            // as string：将找到的资源转换为 string 类型，找不到时返回 Key 本身
            return Application.Current?.TryFindResource(key) as string ?? key;
        }

        // 切换语言后，调用此方法刷新所有导航标题
        public void RefreshAllTitles()
        {
            // Each name must match a D_ property exactly; a property left out of this list keeps
            // showing the old language until something else rebinds it.
            OnPropertyChanged(nameof(D_ExeNavs));
            OnPropertyChanged(nameof(D_WindowRender));
            OnPropertyChanged(nameof(D_Img2Desc));
            OnPropertyChanged(nameof(D_MoreDetail));
            OnPropertyChanged(nameof(D_ThreeDModel));
            OnPropertyChanged(nameof(D_AIAssist));
            OnPropertyChanged(nameof(D_SaveImages));
            OnPropertyChanged(nameof(D_MatLibs));
            OnPropertyChanged(nameof(D_SetCenter));
            OnPropertyChanged(nameof(D_UserCenter));
        }

        // 属性变更事件处理程序
        public event PropertyChangedEventHandler PropertyChanged;
        // 通知属性已更改
        protected void OnPropertyChanged(string propertyName)
        {
            // Raised for one name at a time; RefreshAllTitles is the only caller in this class.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
