/*
 * Describes one generated 3D model file for a history list, reading its name, modification time
 * and an optional preview picture from disk when it is constructed. The constructor picks where
 * the preview image should sit beside the model file according to the model type, and loads it
 * only if that file exists. PreviewImagePath and PreviewImage raise change notifications so bound
 * views update when either is replaced. The other properties are plain and notify nothing.
 */
using AIDesktopTools.Utils;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.DataItems
{
    // 模型历史记录条目数据类
    public class HistoryModelItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        // 预览图路径属性
        private string previewImagePath { get; set; }
        /// <summary>
        /// Raises PropertyChanged only when the new path differs from the stored one, so assigning
        /// the same value again is silent.
        /// </summary>
        public string PreviewImagePath
        {
            get { return previewImagePath; }
            set
            {
                if (previewImagePath != value)
                {
                    previewImagePath = value;
                    OnPropertyChanged(nameof(PreviewImagePath));
                }
            }
        }
        public BitmapImage previewImage { get; set; }
        public BitmapImage PreviewImage
        {
            get { return previewImage; }
            set
            {
                if (previewImage != value)
                {
                    previewImage = value;
                    OnPropertyChanged(nameof(PreviewImage));
                }
            }
        }
        // 模型文件名（带扩展名）
        public string FileName { get; set; }

        // 模型文件名（不带扩展名）
        public string FileNameNoExt { get; set; }

        // 模型文件完整路径
        public string FilePath { get; set; }

        // 模型成品类型
        public string ModelType { get; set; }

        // 模型成品类型的标题
        public string ModelTypeTitle { get; set; } = "";

        // 模型文件的修改时间
        public DateTime ModifyTime { get; set; } = DateTime.Now;

        // 构造函数
        public HistoryModelItem(string file, string modelType)
        {
            FilePath = file;
            FileName = Path.GetFileName(file);
            FileNameNoExt = Path.GetFileNameWithoutExtension(file);
            // modelType must not be null, because the type checks below call Equals on it.
            ModelType = modelType;
            ModifyTime = File.GetLastWriteTime(file); // 获取文件最后修改时间
            // 根据模型类型确定预览图路径
            if (ModelType.Equals(ThreeDModelTypes.Tripo3D) || ModelType.Equals(ThreeDModelTypes.Runpod) || ModelType.Equals(ThreeDModelTypes.FalTrellis) || ModelType.Equals(ThreeDModelTypes.SamBody))
            {
                // For these four types the preview shares the model's base name: C:\out\m1.glb
                // gives C:\out\m1.png.
                PreviewImagePath = Path.GetDirectoryName(file) + "\\" + FileNameNoExt + ".png";
            }
            else if (ModelType.Equals(ThreeDModelTypes.RelicateMesh) || ModelType.Equals(ThreeDModelTypes.StableFast3D))
            {
                // For these two types the full file name, extension included, is kept: m1.glb
                // looks for m1.glb_thumb.png first and falls back to m1.glb.png.
                PreviewImagePath = Path.GetDirectoryName(file) + "\\" + FileName + "_thumb.png";
                if (!File.Exists(PreviewImagePath))
                {
                    PreviewImagePath = Path.GetDirectoryName(file) + "\\" + FileName + ".png";
                }
            }

            // For any other type PreviewImagePath stays null and File.Exists returns false, so
            // PreviewImage stays null; the same happens when the chosen picture is absent.
            if (File.Exists(PreviewImagePath))
            {
                PreviewImage = ImageUtils.getImageSource(PreviewImagePath);
            }
        }
    }

}
