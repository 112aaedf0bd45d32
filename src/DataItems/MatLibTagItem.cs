/*
 * Defines a selectable material-library tag whose title and background brushes change with its
 * checked state, plus the fixed set of tag names the library uses. setChecked clears every tag in
 * a passed collection before applying the new state, so at most one tag in that collection looks
 * selected. Tag is set equal to the title at construction. Both Tag and Title are plain
 * properties, so neither notifies bindings when changed later.
 */
using AIDesktopTools.Utils;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    // 标签样式类，继承自INotifyPropertyChanged接口，用于数据绑定和属性变更通知
    public class MatLibTagItem : INotifyPropertyChanged
    {
        // 属性变更事件处理程序
        public event PropertyChangedEventHandler PropertyChanged;

        // 通知属性已更改
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MatLibTagItem(string title)
        {
            // A new tag starts unchecked, with the same brushes that setChecked(null, false)
            // applies.
            this.Title = title;
            this.Tag = title;
            this.TitleColor = ThemeUtils.getSolidColorBrush("SCB_1");
            this.BackgroundColor = ThemeUtils.getSolidColorBrush("SCB_10");
        }
        // 选中状态属性
        private bool isChecked { get; set; } = false;
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        // 背景颜色属性
        private SolidColorBrush backgroundColor { get; set; }
        public SolidColorBrush BackgroundColor
        {
            get { return backgroundColor; }
            set
            {
                if (backgroundColor != value)
                {
                    backgroundColor = value;
                    OnPropertyChanged(nameof(BackgroundColor));
                }
            }
        }

        // 标签文本颜色属性
        private SolidColorBrush titleColor { get; set; }
        public SolidColorBrush TitleColor
        {
            get { return titleColor; }
            set
            {
                if (titleColor != value)
                {
                    titleColor = value;
                    OnPropertyChanged(nameof(TitleColor));
                }
            }
        }

        // 标签标题属性
        public string Title { get; set; } = "";

        // 标签标记
        public string Tag { get; set; } = "";

        // 设置选中状态
        public void setChecked(ObservableCollection<MatLibTagItem> items, bool isChecked)
        {
            // 处理集合中的其他项
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    // Reset calls pass a null collection, so the recursion goes only one level
                    // deep; this tag is reset too if it is in the list, then receives the
                    // requested state.
                    items[i].setChecked(null, false);
                }
            }
            this.TitleColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_16" : "SCB_1");
            this.BackgroundColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_12" : "SCB_10");
            // IsChecked is set last and notifies only when it changes, after the brushes have
            // already updated.
            this.IsChecked = isChecked;
        }
    }

    // 素材库标签
    public class MatLibTags
    {
        // 提示词
        public const string T_Prompts = "Prompts";
        // 二维绘图
        public const string T_2DImage = "2DImage";
        // 3D模型
        public const string T_3DModel = "3DModel";
        // ComfyUI
        public const string T_ComfyUI = "ComfyUI";
        // Grasshopper
        public const string T_Grasshopper = "Grasshopper";

        // 获得所有标签
        public static string[] getTags()
        {
            // Returns a new array on each call, in the order Prompts, ComfyUI, Grasshopper,
            // 3DModel; T_2DImage is defined but not included.
            return new string[] { T_Prompts, T_ComfyUI, T_Grasshopper, T_3DModel };
        }
    }
}
