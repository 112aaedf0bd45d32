// Stand-in for the HandyControl library (not served by any registry): only the members AIDesktopTools uses.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    public static class InfoElement
    {
        public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
            "Placeholder", typeof(string), typeof(InfoElement), new FrameworkPropertyMetadata(null));
        public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);
        public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);
    }

    public class TextBox : System.Windows.Controls.TextBox { }
    public class ScrollViewer : System.Windows.Controls.ScrollViewer { }
    public class SimplePanel : System.Windows.Controls.Grid { }

    public class PasswordBox : System.Windows.Controls.Control
    {
        public static readonly DependencyProperty ShowEyeButtonProperty = DependencyProperty.Register(
            nameof(ShowEyeButton), typeof(bool), typeof(PasswordBox), new PropertyMetadata(false));
        public bool ShowEyeButton { get => (bool)GetValue(ShowEyeButtonProperty); set => SetValue(ShowEyeButtonProperty, value); }
        public string Password { get; set; } = "";
    }

    public class CompareSlider : System.Windows.Controls.Slider
    {
        public static readonly DependencyProperty SourceContentProperty = DependencyProperty.Register(
            nameof(SourceContent), typeof(object), typeof(CompareSlider), new PropertyMetadata(null));
        public static readonly DependencyProperty TargetContentProperty = DependencyProperty.Register(
            nameof(TargetContent), typeof(object), typeof(CompareSlider), new PropertyMetadata(null));
        public object SourceContent { get => GetValue(SourceContentProperty); set => SetValue(SourceContentProperty, value); }
        public object TargetContent { get => GetValue(TargetContentProperty); set => SetValue(TargetContentProperty, value); }
    }

    public class Carousel : System.Windows.Controls.ItemsControl
    {
        public static readonly DependencyProperty AutoRunProperty = DependencyProperty.Register(
            nameof(AutoRun), typeof(bool), typeof(Carousel), new PropertyMetadata(false));
        public bool AutoRun { get => (bool)GetValue(AutoRunProperty); set => SetValue(AutoRunProperty, value); }
    }

    public class CircleProgressBar : System.Windows.Controls.ProgressBar { }

    public static class MessageBox
    {
        public static MessageBoxResult Error(string messageBoxText, string caption = null) =>
            System.Windows.MessageBox.Show(messageBoxText, caption ?? "", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
