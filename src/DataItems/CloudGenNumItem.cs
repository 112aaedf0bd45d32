/*
 * Bindable option for a cloud generation count. Title and IsChecked notify only on real changes,
 * and setChecked clears every item in the given list before checking this one.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace AIDesktopTools.DataItems
{
    // 云端生成数量选项类，同一列表里只有一项选中
    public class CloudGenNumItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        public int Num { get; set; }

        private string title { get; set; }
        public string Title { get => title; set { if (title != value) { title = value; OnPropertyChanged(nameof(Title)); } } }

        private bool isChecked { get; set; }
        /// <summary>
        /// Raised only when the value differs, so clearing items that are already unchecked fires
        /// no events.
        /// </summary>
        public bool IsChecked { get => isChecked; set { if (isChecked != value) { isChecked = value; OnPropertyChanged(nameof(IsChecked)); } } }

        // 设置选中状态：先把集合中所有项（含本项）取消选中，再设置本项
        public void setChecked(ObservableCollection<CloudGenNumItem> items, bool isChecked)
        {
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    // Passing null stops the recursion, so each item clears only itself.
                    items[i].setChecked(null, false);
                }
            }
            this.IsChecked = isChecked;
        }
    }
}
