/*
 * Window whose code-behind only loads its XAML layout, adding no behavior of its own.
 */
using AIDesktopTools.Elements;
using AIDesktopTools.Utils;
using System.Windows;
using System.Windows.Controls;

namespace AIDesktopTools
{
    /// <summary>
    /// TestWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TestWindow : Window
    {
        public TestWindow()
        {
            InitializeComponent();
        }
    }
}
