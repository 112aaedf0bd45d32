/*
 * Window that only loads its XAML layout; its Loaded handler does nothing.
 */
using System.Windows;

namespace AIDesktopTools
{
    /// <summary>
    /// TabTest.xaml 的交互逻辑
    /// </summary>
    public partial class TabTest : Window
    {
        public TabTest()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
