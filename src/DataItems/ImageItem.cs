/*
 * Represents one image thumbnail in a bindable list, either a local file given by path or a cloud
 * result given by URL, task ID and add time. Most settable properties raise PropertyChanged only
 * when the value actually changes, so WPF bindings refresh without redundant updates. Selection is
 * shown only through border thickness and brush. SetSelected can clear every item of a collection
 * before marking one, which leaves a single highlighted item. Border styles come from theme
 * resources looked up by key through ThemeUtils.
 */
using AIDesktopTools.Utils;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    // 图像项编辑器类，继承自INotifyPropertyChanged接口，用于数据绑定和属性变更通知
    public class ImageItem : INotifyPropertyChanged
    {
        // 属性变更事件处理程序
        public event PropertyChangedEventHandler PropertyChanged;

        // 通知属性已更改
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 据路径图像项构造函数，初始化路径和选中索引
        public ImageItem(string path = "", int selectedIdx = 0)
        {
            // The local constructor leaves CloudUrl, TaskId and AddTime unset; path defaults to an
            // empty string, for which getFileName returns an empty string.
            Path = path;
            SelectedIdx = selectedIdx;
            // 默认数据源为local
            Source = "local";
            // 设置边框样式
            BorderColor = ThemeUtils.getSolidColorBrush("SCB_1");
            BorderThickness = ThemeUtils.getThickness("THI_2");
        }

        // 云端图像项构造函数
        public ImageItem(string cloudUrl, string taskId, long addTime, bool isVideo = false, int selectedIdx = 0)
        {
            // The cloud constructor leaves Path null, so getFileName returns null for cloud items
            // until Path is assigned.
            CloudUrl = cloudUrl;
            TaskId = taskId;
            AddTime = addTime;
            IsVideo = isVideo;
            // Source starts as "local", so this assignment differs from it and takes the change
            // branch, notifying both Source and IsCloudImage.
            Source = "cloud";
            SelectedIdx = selectedIdx;
            // 设置边框样式
            BorderColor = ThemeUtils.getSolidColorBrush("SCB_1");
            BorderThickness = ThemeUtils.getThickness("THI_2");
        }
        // 图像路径属性
        private string path { get; set; }
        /// <summary>
        /// SelectedIdx is a plain property and raises no change notification.
        /// </summary>
        public int SelectedIdx { get; set; }  // 选中状态的索引
        public string Path
        {
            get { return path; }
            set
            {
                // Comparison is by string value, so setting the same path again raises nothing.
                if (path != value)
                {
                    path = value;
                    OnPropertyChanged(nameof(Path)); // 属性值改变时触发通知
                }
            }
        }

        // 原始路径字段
        private string originalPath { get; set; }
        public string OriginalPath
        {
            get { return originalPath; }
            set
            {
                if (originalPath != value)
                {
                    originalPath = value;
                    OnPropertyChanged(nameof(OriginalPath));
                }
            }
        }

        private string source { get; set; } = "local";

        // 数据源属性（本地/云端）
        public string Source
        {
            get { return source; }
            set
            {
                if (source != value)
                {
                    source = value;
                    OnPropertyChanged(nameof(Source));
                    // 通知图片源是否为云端的属性
                    OnPropertyChanged(nameof(IsCloudImage));
                }
            }
        }

        // 判断是否为云端图片的属性
        public bool IsCloudImage => Source == "cloud";


        // 云端图片URL属性
        private string cloudUrl { get; set; }
        public string CloudUrl
        {
            get { return cloudUrl; }
            set
            {
                if (cloudUrl != value)
                {
                    cloudUrl = value;
                    OnPropertyChanged(nameof(CloudUrl));
                }
            }
        }

        // 云端任务ID属性
        private string taskId { get; set; }
        public string TaskId
        {
            get { return taskId; }
            set
            {
                if (taskId != value)
                {
                    taskId = value;
                    OnPropertyChanged(nameof(TaskId));
                }
            }
        }

        // 云端添加时间属性
        private long addTime { get; set; }
        public long AddTime
        {
            get { return addTime; }
            set
            {
                if (addTime != value)
                {
                    addTime = value;
                    OnPropertyChanged(nameof(AddTime));
                }
            }
        }

        // 是否为视频的属性
        private bool isVideo { get; set; }
        public bool IsVideo
        {
            get { return isVideo; }
            set
            {
                if (isVideo != value)
                {
                    isVideo = value;
                    OnPropertyChanged(nameof(IsVideo));
                }
            }
        }

        // 边框厚度属性
        private Thickness borderThickness { get; set; }
        public Thickness BorderThickness
        {
            get { return borderThickness; }
            set
            {
                // Thickness compares by its four side values, so assigning an equal Thickness
                // raises nothing.
                if (borderThickness != value)
                {
                    borderThickness = value;
                    OnPropertyChanged(nameof(BorderThickness));
                }
            }
        }

        // 边框颜色属性
        private SolidColorBrush borderColor { get; set; }
        public SolidColorBrush BorderColor
        {
            get { return borderColor; }
            set
            {
                // Brushes compare by reference here, so a different SolidColorBrush instance of
                // the same colour still counts as a change.
                if (borderColor != value)
                {
                    borderColor = value;
                    OnPropertyChanged(nameof(BorderColor));
                }
            }
        }

        // 获取文件名
        public string getFileName()
        {
            return System.IO.Path.GetFileName(Path);
        }

        // 设置选中状态
        public void SetSelected(bool isSelected, ObservableCollection<ImageItem> imageItems = null)
        {
            // When a collection is passed, every item in it is first reset to the unselected look,
            // this one too if it is in the list. Each reset is a call with no collection, so the
            // recursion stops after one level. This item then gets the requested state.
            if (imageItems != null)
            {
                foreach (ImageItem item in imageItems)
                {
                    item.SetSelected(false);
                }
            }

            if (isSelected)
            {
                // The selected thickness is a fixed 3 on all sides, while the unselected one comes
                // from the theme.
                this.BorderThickness = new Thickness(3); // 选中状态下边框变粗
                this.BorderColor = ThemeUtils.getSolidColorBrush("SCB_17"); // 选中状态下的边框颜色
            }
            else
            {
                this.BorderThickness = ThemeUtils.getThickness("THI_2"); // 非选中状态下边框变细
                this.BorderColor = ThemeUtils.getSolidColorBrush("SCB_1");
            }
        }
    }
}
