/*
 * Bindable model option whose checked state changes only through SetChecked, which can clear a
 * whole list so that a single item stays checked. The other fields raise nothing when set, so
 * UpdateData refreshes the bindings once they are filled.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace AIDesktopTools.DataItems
{
    // AI助理模型选项类：Name 为 Ollama 模型名，Title 为列表显示名（可截断），TitleFull 为完整名
    public class AIAModelItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        public string TitleFull { get; set; } = "";
        // 1 表示本机已安装
        public int IsInstall { get; set; } = 0;
        public bool IsChecked { get; private set; } = false;

        public bool IsInstalled()
        {
            // Only the exact value 1 counts as installed; 0 or any other number is treated as not
            // installed.
            return IsInstall == 1;
        }

        /// <summary>
        /// 选中本项；传入列表时先取消列表中其他项的选中，列表里只留一个选中项。
        /// </summary>
        public void SetChecked(bool isChecked, ObservableCollection<AIAModelItem> items = null)
        {
            if (items != null)
            {
                foreach (var item in items)
                {
                    item.SetChecked(false);
                }
            }
            IsChecked = isChecked;
            OnPropertyChanged(nameof(IsChecked));
        }

        /// <summary>
        /// 字段一次性赋值后调用，通知界面刷新全部绑定。
        /// </summary>
        public void UpdateData()
        {
            // An empty property name tells WPF bindings that every property changed.
            OnPropertyChanged(string.Empty);
        }
    }
}
