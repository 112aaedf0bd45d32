/*
 * Bindable duration option whose Title and Duration raise PropertyChanged only when the new value
 * differs from the stored one.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// 图生视频时长选项：Duration 为秒数文本（如 "5"），Title 为显示文本（如 "5s"）。
    /// </summary>
    public class DurationItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling setter's name, so the setters call this without
        /// arguments.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private string title { get; set; }
        public string Title { get => title; set { if (title != value) { title = value; OnPropertyChanged(); } } }

        private string duration { get; set; }
        public string Duration { get => duration; set { if (duration != value) { duration = value; OnPropertyChanged(); } } }
    }
}
