/*
 * Defines the data item behind one image on the canvas, either an uploaded picture or a generated
 * child image. It raises change notifications for WPF bindings. Each settable property with a
 * backing field compares the new value with the old one and raises PropertyChanged only when they
 * differ, so setting the same value again updates nothing. Two factory methods build the two kinds
 * of item, and a generated item links back to its source through ParentId.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.DataItems
{
    public class CanvasImageItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// The null-conditional call makes raising a no-op when nothing is subscribed, for example
        /// while an object initializer runs.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        // 唯一标识
        public string Id { get; set; } = Guid.NewGuid().ToString();
        
        // 位置和尺寸
        private Point location;
        public Point Location
        {
            get => location;
            // Point compares by value, so moving to the same X and Y raises no event.
            set { if (location != value) { location = value; OnPropertyChanged(nameof(Location)); } }
        }
        
        /// <summary>
        /// Width and Height both start at 300, so every item is 300 by 300 until set otherwise.
        /// </summary>
        private double width = 300;
        public double Width
        {
            get => width;
            set { if (width != value) { width = value; OnPropertyChanged(nameof(Width)); } }
        }
        
        private double height = 300;
        public double Height
        {
            get => height;
            set { if (height != value) { height = value; OnPropertyChanged(nameof(Height)); } }
        }
        
        // 图片路径
        private string imagePath;
        public string ImagePath
        {
            get => imagePath;
            set { if (imagePath != value) { imagePath = value; OnPropertyChanged(nameof(ImagePath)); } }
        }
        
        // 图片源（用于绑定）
        private BitmapSource imageSource;
        public BitmapSource ImageSource
        {
            get => imageSource;
            // BitmapSource is compared by reference, so assigning a different bitmap object with
            // the same pixels still notifies.
            set { if (imageSource != value) { imageSource = value; OnPropertyChanged(nameof(ImageSource)); } }
        }
        
        // 生成提示词
        private string prompt;
        public string Prompt
        {
            get => prompt;
            set { if (prompt != value) { prompt = value; OnPropertyChanged(nameof(Prompt)); } }
        }
        
        // 来源类型：upload（上传）、generated（生成的子图）
        private string sourceType = "upload";
        public string SourceType
        {
            get => sourceType;
            // IsGenerated is computed from SourceType, so its change event is raised here too;
            // without it, bindings on IsGenerated would go stale.
            set { if (sourceType != value) { sourceType = value; OnPropertyChanged(nameof(SourceType)); OnPropertyChanged(nameof(IsGenerated)); } }
        }
        
        /// <summary>
        /// Case-sensitive exact match: "generated" gives true, while "Generated", null or "upload"
        /// give false.
        /// </summary>
        public bool IsGenerated => SourceType == "generated";
        
        // 父图ID
        public string ParentId { get; set; }
        
        // 创建时间
        private DateTime createTime = DateTime.Now;
        public DateTime CreateTime
        {
            get => createTime;
            set { if (createTime != value) { createTime = value; OnPropertyChanged(nameof(CreateTime)); } }
        }
        
        // 选中状态
        private bool isSelected;
        public bool IsSelected
        {
            get => isSelected;
            set { if (isSelected != value) { isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }
        
        // 加载状态
        private bool isLoading;
        public bool IsLoading
        {
            get => isLoading;
            set { if (isLoading != value) { isLoading = value; OnPropertyChanged(nameof(IsLoading)); } }
        }
        
        private string loadingStatus;
        public string LoadingStatus
        {
            get => loadingStatus;
            set { if (loadingStatus != value) { loadingStatus = value; OnPropertyChanged(nameof(LoadingStatus)); } }
        }
        
        // 创建上传图片项
        public static CanvasImageItem CreateUpload(string imagePath, Point location)
        {
            // Uses the default size and leaves ImageSource unset; SourceType is assigned the value
            // it already holds.
            return new CanvasImageItem
            {
                ImagePath = imagePath,
                Location = location,
                SourceType = "upload",
                CreateTime = DateTime.Now
            };
        }
        
        // 创建生成中的占位项
        public static CanvasImageItem CreateGenerating(Point location, string parentId, string prompt)
        {
            // Builds a placeholder with no ImagePath or ImageSource, marked as loading with a
            // status text, and remembers the parent id and prompt that produced it.
            return new CanvasImageItem
            {
                Location = location,
                SourceType = "generated",
                ParentId = parentId,
                Prompt = prompt,
                IsLoading = true,
                LoadingStatus = "生成中...",
                CreateTime = DateTime.Now
            };
        }
    }
}
