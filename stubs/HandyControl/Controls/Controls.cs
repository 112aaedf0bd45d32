// Stand-in for the HandyControl library (not served by any registry): only the members AIDesktopTools uses.
// Each control derives from the nearest WPF control; visuals are built in code (no theme dictionary needed).
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using WC = System.Windows.Controls;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    /// <summary>Attached hint text shown while a TextBox or PasswordBox is empty.</summary>
    public static class InfoElement
    {
        /// <summary>
        /// In HandyControl the placeholder is shown by its theme's control templates; in this stub
        /// an adorner draws it at half opacity, only on TextBox and PasswordBox, and the
        /// HandyControl PasswordBox passes it to its inner boxes.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
            "Placeholder", typeof(string), typeof(InfoElement), new FrameworkPropertyMetadata(null, OnPlaceholderChanged));
        static readonly DependencyProperty AdornerProperty = DependencyProperty.RegisterAttached(
            "PlaceholderAdorner", typeof(PlaceholderAdorner), typeof(InfoElement));
        public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);
        public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);

        static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PasswordBox hp)
            {
                SetPlaceholder(hp.ActualPasswordBox, (string)e.NewValue);
                SetPlaceholder(hp.PlainTextBox, (string)e.NewValue);
                return;
            }
            if (!(d is WC.TextBox || d is WC.PasswordBox)) return;
            var box = (WC.Control)d;
            if (box.GetValue(AdornerProperty) is PlaceholderAdorner old) { old.InvalidateVisual(); return; }
            var a = new PlaceholderAdorner(box);
            box.SetValue(AdornerProperty, a);
            box.Loaded += (s, _) => a.Attach();
            box.Unloaded += (s, _) => a.Detach();
            box.IsVisibleChanged += (s, _) => a.InvalidateVisual();
            if (box is WC.TextBox t) t.TextChanged += (s, _) => a.InvalidateVisual();
            else ((WC.PasswordBox)box).PasswordChanged += (s, _) => a.InvalidateVisual();
            if (box.IsLoaded) a.Attach();
        }
    }

    sealed class PlaceholderAdorner : Adorner
    {
        public PlaceholderAdorner(WC.Control box) : base(box) { IsHitTestVisible = false; }
        public void Attach() { if (VisualParent == null) AdornerLayer.GetAdornerLayer(AdornedElement)?.Add(this); }
        public void Detach() => (VisualParent as AdornerLayer)?.Remove(this);

        protected override void OnRender(DrawingContext dc)
        {
            var box = (WC.Control)AdornedElement;
            string hint = InfoElement.GetPlaceholder(box);
            bool empty = box is WC.TextBox t ? t.Text.Length == 0 : ((WC.PasswordBox)box).SecurePassword.Length == 0;
            if (!empty || string.IsNullOrEmpty(hint) || !box.IsVisible) return;
            double x = box.BorderThickness.Left + box.Padding.Left + 3, y = box.BorderThickness.Top + box.Padding.Top + 1;
            var ft = new FormattedText(hint, CultureInfo.CurrentUICulture, box.FlowDirection,
                new Typeface(box.FontFamily, box.FontStyle, box.FontWeight, box.FontStretch), box.FontSize,
                box.Foreground ?? Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = Math.Max(1, box.ActualWidth - 2 * x),
                MaxTextHeight = Math.Max(1, box.ActualHeight - y),
                Trimming = TextTrimming.CharacterEllipsis
            };
            if (box.VerticalContentAlignment == VerticalAlignment.Center) y = Math.Max(0, (box.ActualHeight - ft.Height) / 2);
            dc.PushOpacity(0.5);
            dc.DrawText(ft, new Point(x, y));
            dc.Pop();
        }
    }

    public class TextBox : WC.TextBox { }
    /// <summary>
    /// Adds nothing to WPF's ScrollViewer in this stub, while HandyControl's ScrollViewer adds
    /// options such as inertial scrolling.
    /// </summary>
    public class ScrollViewer : WC.ScrollViewer { }
    /// <summary>Lays every child over the whole area, like a Grid without rows or columns.</summary>
    public class SimplePanel : WC.Grid { }

    /// <summary>A real PasswordBox with a TextBox for plain view, toggled by the eye button.</summary>
    public class PasswordBox : WC.Control
    {
        public static readonly DependencyProperty ShowEyeButtonProperty = DependencyProperty.Register(
            nameof(ShowEyeButton), typeof(bool), typeof(PasswordBox), new PropertyMetadata(false, (d, e) =>
            {
                var p = (PasswordBox)d;
                p.eye.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
                if (!(bool)e.NewValue) p.eye.IsChecked = false;
            }));
        public bool ShowEyeButton { get => (bool)GetValue(ShowEyeButtonProperty); set => SetValue(ShowEyeButtonProperty, value); }
        internal WC.PasswordBox ActualPasswordBox { get; } = new WC.PasswordBox();
        internal WC.TextBox PlainTextBox { get; } = new WC.TextBox { Visibility = Visibility.Collapsed };
        readonly ToggleButton eye = new ToggleButton { Content = "👁", Width = 28, Focusable = false, Visibility = Visibility.Collapsed };
        readonly WC.Grid root = new WC.Grid();

        static PasswordBox() =>
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(typeof(PasswordBox)));

        public PasswordBox()
        {
            Focusable = false;
            root.ColumnDefinitions.Add(new WC.ColumnDefinition());
            root.ColumnDefinitions.Add(new WC.ColumnDefinition { Width = GridLength.Auto });
            WC.Grid.SetColumn(eye, 1);
            root.Children.Add(ActualPasswordBox);
            root.Children.Add(PlainTextBox);
            root.Children.Add(eye);
            eye.Checked += (s, e) => ShowPlain(true);
            eye.Unchecked += (s, e) => ShowPlain(false);
            AddVisualChild(root);
        }

        // The plain text exists only while the eye is pressed.
        void ShowPlain(bool plain)
        {
            if (plain) PlainTextBox.Text = ActualPasswordBox.Password;
            else { ActualPasswordBox.Password = PlainTextBox.Text; PlainTextBox.Clear(); }
            PlainTextBox.Visibility = plain ? Visibility.Visible : Visibility.Collapsed;
            ActualPasswordBox.Visibility = plain ? Visibility.Collapsed : Visibility.Visible;
        }

        public string Password
        {
            get => eye.IsChecked == true ? PlainTextBox.Text : ActualPasswordBox.Password;
            set
            {
                ActualPasswordBox.Password = value ?? "";
                if (eye.IsChecked == true) PlainTextBox.Text = value ?? "";
            }
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => root;
        protected override Size MeasureOverride(Size constraint) { root.Measure(constraint); return root.DesiredSize; }
        protected override Size ArrangeOverride(Size size) { root.Arrange(new Rect(size)); return size; }
    }

    /// <summary>Shows SourceContent with TargetContent over it, clipped to the left Value percent; click or drag to move the split.</summary>
    public class CompareSlider : WC.Slider
    {
        public static readonly DependencyProperty SourceContentProperty = DependencyProperty.Register(
            nameof(SourceContent), typeof(object), typeof(CompareSlider), new PropertyMetadata(null, (d, e) => ((CompareSlider)d).source.Content = e.NewValue));
        public static readonly DependencyProperty TargetContentProperty = DependencyProperty.Register(
            nameof(TargetContent), typeof(object), typeof(CompareSlider), new PropertyMetadata(null, (d, e) => ((CompareSlider)d).target.Content = e.NewValue));
        public object SourceContent { get => GetValue(SourceContentProperty); set => SetValue(SourceContentProperty, value); }
        public object TargetContent { get => GetValue(TargetContentProperty); set => SetValue(TargetContentProperty, value); }
        readonly WC.Grid root = new WC.Grid { Background = Brushes.Transparent, ClipToBounds = true };
        readonly WC.ContentPresenter source = new WC.ContentPresenter(), target = new WC.ContentPresenter();
        readonly WC.Border line = new WC.Border { Width = 2, Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false };

        static CompareSlider()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CompareSlider), new FrameworkPropertyMetadata(typeof(CompareSlider)));
            MaximumProperty.OverrideMetadata(typeof(CompareSlider), new FrameworkPropertyMetadata(100d));
        }

        public CompareSlider()
        {
            Cursor = Cursors.SizeWE;
            root.Children.Add(source);
            root.Children.Add(target);
            root.Children.Add(line);
            AddVisualChild(root);
        }

        void UpdateSplit()
        {
            double range = Maximum - Minimum, x = range > 0 ? root.ActualWidth * (Value - Minimum) / range : 0;
            target.Clip = new RectangleGeometry(new Rect(0, 0, x, root.ActualHeight));
            line.Margin = new Thickness(x - 1, 0, 0, 0);
        }

        void MoveSplitTo(MouseEventArgs e) =>
            Value = Minimum + (Maximum - Minimum) * e.GetPosition(root).X / Math.Max(1, root.ActualWidth);

        protected override void OnValueChanged(double oldValue, double newValue) { base.OnValueChanged(oldValue, newValue); UpdateSplit(); }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) { CaptureMouse(); MoveSplitTo(e); e.Handled = true; }
        protected override void OnMouseMove(MouseEventArgs e) { if (IsMouseCaptured) MoveSplitTo(e); }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();
        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => root;
        protected override Size MeasureOverride(Size constraint) { root.Measure(constraint); return root.DesiredSize; }
        protected override Size ArrangeOverride(Size size) { root.Arrange(new Rect(size)); UpdateSplit(); return size; }
    }

    /// <summary>Shows the first item; AutoRun is kept for XAML (no timer, no paging).</summary>
    public class Carousel : WC.ItemsControl
    {
        /// <summary>
        /// HandyControl's Carousel uses this to advance pages on a timer and also offers paging
        /// buttons.
        /// </summary>
        public static readonly DependencyProperty AutoRunProperty = DependencyProperty.Register(
            nameof(AutoRun), typeof(bool), typeof(Carousel), new PropertyMetadata(false));
        public bool AutoRun { get => (bool)GetValue(AutoRunProperty); set => SetValue(AutoRunProperty, value); }

        static Carousel()
        {
            var panel = new WC.ItemsPanelTemplate(new FrameworkElementFactory(typeof(WC.Grid)));
            panel.Seal();
            ItemsPanelProperty.OverrideMetadata(typeof(Carousel), new FrameworkPropertyMetadata(panel));
        }

        public Carousel()
        {
            ItemContainerGenerator.StatusChanged += (s, e) => ShowCurrent();
        }

        void ShowCurrent()
        {
            for (int i = 0; i < Items.Count; i++)
                if (ItemContainerGenerator.ContainerFromIndex(i) is UIElement c)
                    c.Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            ShowCurrent();
        }
    }

    /// <summary>Draws a ring arc for Value between Minimum and Maximum.</summary>
    public class CircleProgressBar : WC.ProgressBar
    {
        static CircleProgressBar() =>
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CircleProgressBar), new FrameworkPropertyMetadata(typeof(CircleProgressBar)));

        protected override void OnValueChanged(double oldValue, double newValue) { base.OnValueChanged(oldValue, newValue); InvalidateVisual(); }
        protected override void OnMinimumChanged(double oldMinimum, double newMinimum) { base.OnMinimumChanged(oldMinimum, newMinimum); InvalidateVisual(); }
        protected override void OnMaximumChanged(double oldMaximum, double newMaximum) { base.OnMaximumChanged(oldMaximum, newMaximum); InvalidateVisual(); }

        /// <summary>
        /// HandyControl's CircleProgressBar also shows the percentage as text and takes the ring
        /// width from ArcThickness; this stub draws no text and makes the ring a tenth of the
        /// smaller side, at least 2.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            double size = Math.Min(ActualWidth, ActualHeight), thick = Math.Max(2, size / 10), r = (size - thick) / 2;
            if (r <= 0) return;
            var c = new Point(ActualWidth / 2, ActualHeight / 2);
            dc.DrawEllipse(null, new Pen(Background ?? new SolidColorBrush(Color.FromArgb(60, 128, 128, 128)), thick), c, r, r);
            bool ownColor = DependencyPropertyHelper.GetValueSource(this, ForegroundProperty).BaseValueSource > BaseValueSource.Inherited;
            var pen = new Pen(ownColor ? Foreground : Brushes.DodgerBlue, thick) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            double f = Maximum > Minimum ? (Value - Minimum) / (Maximum - Minimum) : 0;
            if (f >= 1) { dc.DrawEllipse(null, pen, c, r, r); return; }
            if (f <= 0) return;
            double a = f * 2 * Math.PI;
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(new Point(c.X, c.Y - r), false, false);
                ctx.ArcTo(new Point(c.X + r * Math.Sin(a), c.Y - r * Math.Cos(a)), new Size(r, r), 0, a > Math.PI, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, pen, g);
        }
    }

    /// <summary>
    /// HandyControl's MessageBox.Error returns a MessageBoxResult and shows its own styled window;
    /// here it returns nothing and shows the standard WPF box with an error icon and a fixed
    /// default caption.
    /// </summary>
    public static class MessageBox
    {
        // void with no WPF type in the signature, so callers' non-UI code loads without WPF
        public static void Error(string messageBoxText, string caption = null) => Show(messageBoxText, caption ?? "错误");
        static void Show(string text, string caption) =>
            System.Windows.MessageBox.Show(text, caption, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
