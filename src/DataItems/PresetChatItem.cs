/*
 * Holds a preset chat prompt's title and description for WPF binding, with Title and Desc raising
 * change notifications when their values differ.
 */
using System.ComponentModel;

namespace AIDesktopTools.DataItems
{
    // 聊天样式类，继承自INotifyPropertyChanged接口，用于数据绑定和属性变更通知
    public class PresetChatItem : INotifyPropertyChanged
    {
        // 属性变更事件处理程序
        public event PropertyChangedEventHandler PropertyChanged;

        // 通知属性已更改
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 提示词标题属性
        public string title { get; set; }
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

        /// <summary>
        /// The lowercase title and desc are public too, so assigning them directly changes the
        /// value without any notification, and bound views show it only after another refresh.
        /// </summary>
        public string desc { get; set; }
        public string Desc
        {
            get { return desc; }
            set
            {
                if (desc != value)
                {
                    desc = value;
                    OnPropertyChanged(nameof(Desc));
                }
            }
        }

    }
}
