/*
 * Shows one image, loaded from a path, filling the window. The window is its own DataContext and
 * exposes the image through a notifying property. Escape, the close button or a double-click
 * closes it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Windows
{
    public partial class LargeImageWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private BitmapImage image;
        /// <summary>
        /// Raises PropertyChanged only when a different reference is assigned, so the binding
        /// refreshes once per new image.
        /// </summary>
        public BitmapImage Image 
        {
            get => image;
            set
            {
                if (image != value)
                {
                    image = value;
                    OnPropertyChanged(nameof(Image));
                }
            }
        }

        public LargeImageWindow(string imagePath)
        {
            InitializeComponent();
            // Set before Image is assigned, so the binding already points at this window when the
            // first change notification is raised.
            this.DataContext = this;
            Image = ImageUtils.getImageSource(imagePath);
            // Focus on load lets Escape close the window straight away.
            this.Loaded += (s, e) => { Keyboard.Focus(this); };
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void Btn_CloseFull_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 双击关闭全屏查看
            if (e.ClickCount >= 2)
            {
                this.Close();
            }
        }
    }
}
