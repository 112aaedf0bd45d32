/*
 * Represents one selectable image aspect-ratio option whose border, title and background brushes
 * and border thickness are bound in WPF and redrawn through change notifications. setChecked gives
 * radio-style selection by first resetting every option in a collection, and setEnabled lays a
 * disabled palette over the current look. Enabling does not restore colours, so ForceUpdate
 * reapplies the checked look and then the enabled state to each item; DisabledItems calls it after
 * changing availability. IsChecked is a plain field that holds the remembered selection used when
 * redrawing.
 */
using AIDesktopTools.Utils;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    // 图像尺寸比例选项类，继承自INotifyPropertyChanged接口，用于数据绑定和属性变更通知
    public class ImgSizeRateItem : INotifyPropertyChanged
    {
        // 属性变更事件处理程序
        public event PropertyChangedEventHandler PropertyChanged;

        // 通知属性已更改
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        // 边框颜色
        private SolidColorBrush borderColor { get; set; }
        public SolidColorBrush BorderColor
        {
            get { return borderColor; }
            set
            {
                if (borderColor != value)
                {
                    borderColor = value;
                    OnPropertyChanged(nameof(BorderColor));
                }
            }
        }
        // 标题颜色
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
        // 选项的边框厚度
        private Thickness borderThickness { get; set; }
        public Thickness BorderThickness
        {
            get { return borderThickness; }
            set
            {
                if (borderThickness != value)
                {
                    borderThickness = value;
                    OnPropertyChanged(nameof(BorderThickness));
                }
            }
        }

        // 选项的标题
        private string title { get; set; }
        public string Title
        {
            get { return title; }
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        // 选项是否可用
        private bool isEnabled { get; set; } = true;
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }

        // 背景颜色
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



        // 构造函数
        public ImgSizeRateItem(string title)
        {
            // A new option starts with the unchecked look and a 1-unit border, the same values
            // setChecked(false) applies.
            Title = title;
            TitleColor = ThemeUtils.getSolidColorBrush("SCB_1");
            BorderColor = ThemeUtils.getSolidColorBrush("SCB_1");
            BackgroundColor = ThemeUtils.getSolidColorBrush("SCB_2");
            BorderThickness = new Thickness(1);
        }
        public RateItem GetRateItem()
        {
            // Builds a fresh RateItem from the title on each call; nothing links it back to this
            // option.
            return new RateItem(Title);
        }
        // 设置选中状态
        public void setChecked(ObservableCollection<ImgSizeRateItem> items, bool isChecked)
        {
            // 处理集合中的其他项
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    // Each option, this one too if it is in the list, is reset with a null
                    // collection, so the recursion goes only one level deep; this option then gets
                    // the requested look.
                    items[i].setChecked(null, false);
                }
            }

            // These lines overwrite any disabled palette, so calling setChecked on a disabled
            // option makes it look active until setEnabled(false) runs again.
            this.BorderColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_17" : "SCB_1");
            this.TitleColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_17" : "SCB_1");
            this.BackgroundColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_25" : "SCB_2");
            this.BorderThickness = new Thickness(isChecked ? 3 : 1);
            this.IsChecked = isChecked;
        }

        public bool IsChecked;
        // 设置是否可用
        public void setEnabled(bool isEnabled = true)
        {
            this.IsEnabled = isEnabled;
            // Enabling only sets the flag and leaves the current brushes as they are, so a
            // previously disabled option keeps the disabled brushes until setChecked repaints it.
            if (!this.IsEnabled)
            {
                this.BorderColor = ThemeUtils.getSolidColorBrush("SCB_15");
                this.TitleColor = ThemeUtils.getSolidColorBrush("SCB_30");
                this.BackgroundColor = ThemeUtils.getSolidColorBrush("SCB_15");
                this.BorderThickness = new Thickness(1);
            }
        }
        // 处理集合中的其他项，设置成不可用状态
        public static void DisabledItems(ObservableCollection<ImgSizeRateItem> items,bool isEnabled = false)
        {
            // items must not be null. The default disables every option; passing true enables them
            // all, and ForceUpdate then repaints each one.
            for (int i = 0; i < items.Count; i++)
            {
                items[i].setEnabled(isEnabled);
            }
            ForceUpdate(items);
        }
        // 强制刷新
        public static void ForceUpdate(ObservableCollection<ImgSizeRateItem> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                // Order matters: setChecked restores the checked or unchecked brushes first, then
                // setEnabled lays the disabled palette over them where IsEnabled is false.
                items[i].setChecked(null, items[i].IsChecked);
                items[i].setEnabled(items[i].IsEnabled);
            }   
        }
    }
}
