/*
 * Wraps a workflow file for display, pairing it with a preview image found next to it or with a
 * bundled placeholder icon.
 */
using AIDesktopTools.Utils;
using System;
using System.Windows.Media.Imaging;


namespace AIDesktopTools.DataItems
{
    public class WorkFlowItem : System.Object
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string PreviewPath { get; set; }
        public bool CanPreview { get; set; }
        public System.Windows.Media.ImageSource FileNamePreview { get; set; }
  

        public WorkFlowItem(string file)
        {
            this.FileName = System.IO.Path.GetFileName(file);
            this.FilePath = file;
            // Keeps the folder and strips the extension, so C:\flows\a.json gives C:\flows\a.
            // GetImageFileWithMultiExt then resolves that base, and File.Exists on its result
            // decides which branch runs.
            this.PreviewPath = System.IO.Path.GetDirectoryName(file) + "\\" + System.IO.Path.GetFileNameWithoutExtension(file);
            this.PreviewPath = ImageUtils.GetImageFileWithMultiExt(this.PreviewPath);
            if (!System.IO.File.Exists(this.PreviewPath))
            {
                this.CanPreview = false;
                // CanPreview false marks this icon as a placeholder rather than a real preview.
                Uri uri = new Uri("\\Resource\\json.png", UriKind.Relative);
                this.FileNamePreview = new BitmapImage(uri);
            }
            else
            {
                this.CanPreview = true;
                this.FileNamePreview = ImageUtils.getImageSource(this.PreviewPath);
            }
        }
    }
}
