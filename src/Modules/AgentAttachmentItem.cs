/*
 * Holds a file path, file name and WPF image thumbnail, with no logic.
 */
using System.Windows.Media;

namespace AIDesktopTools.Modules
{
    public class AgentAttachmentItem
    {
        public string FilePath { get; set; }

        /// <summary>
        /// Set separately from FilePath; nothing here keeps the two consistent.
        /// </summary>
        public string FileName { get; set; }

        public ImageSource Thumbnail { get; set; }
    }
}
