/*
 * Shows a preview of one image: SetImage loads a file path through ImageUtils into the image
 * control. The load and close handlers register the window with WindowManager and remove it again,
 * and on load the window copies MainWindow.Toped into its Topmost setting.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using AIDesktopTools.Utils;

namespace AIDesktopTools
{
	/// <summary>
	/// ImgPreviewWindow.xaml 的交互逻辑
	/// </summary>
	public partial class ImgPreviewWindow : Window
    {
        public ImgPreviewWindow()
        {
            InitializeComponent();
        }
        public void SetImage(string path)
        {
            Img_Preview.Source = ImageUtils.getImageSource(path);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Read once when the window loads.
            this.Topmost = MainWindow.Toped;
            WindowManager.Add(this);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            WindowManager.Remove(this);
        }
    }
}
