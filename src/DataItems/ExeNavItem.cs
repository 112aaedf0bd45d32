/*
 * Bindable card data for the home page. Every setter except Action raises PropertyChanged only
 * when the value changes, so hover handlers can set BorderColor repeatedly without triggering
 * redundant refreshes.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    // 首页工具卡片数据类，BorderColor 随鼠标悬停变化
    public class ExeNavItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        private string title;
        public string Title { get => title; set { if (title != value) { title = value; OnPropertyChanged(nameof(Title)); } } }
        private string desc;
        public string Desc { get => desc; set { if (desc != value) { desc = value; OnPropertyChanged(nameof(Desc)); } } }
        private string thumb;
        public string Thumb { get => thumb; set { if (thumb != value) { thumb = value; OnPropertyChanged(nameof(Thumb)); } } }
        // 点击卡片时执行的动作名，见 ExeNavs.triggerExeNavItem
        public string Action { get; set; }
        /// <summary>
        /// Brushes are compared by reference, so assigning a different brush object with the same
        /// color still counts as a change and notifies.
        /// </summary>
        private Brush bg;
        public Brush Bg { get => bg; set { if (bg != value) { bg = value; OnPropertyChanged(nameof(Bg)); } } }
        private Brush borderColor;
        public Brush BorderColor { get => borderColor; set { if (borderColor != value) { borderColor = value; OnPropertyChanged(nameof(BorderColor)); } } }
    }
}
