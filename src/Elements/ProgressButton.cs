/*
 * Button drawn without a template. OnRender paints a pill-shaped track, then a fill clipped to
 * where Progress falls between Minimum and Maximum, then centered text. The text is the Content's
 * string or, when Content is null, the rounded percentage. All three values are dependency
 * properties registered with AffectsRender, so changing any of them redraws the button.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// 带进度的按钮：按 Progress 在 Minimum..Maximum 间的比例填充底色，中间显示内容或百分比。
    /// </summary>
    public class ProgressButton : Button
    {
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(nameof(Progress), typeof(double), typeof(ProgressButton),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(ProgressButton),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(ProgressButton),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
        public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

        private static readonly Brush TrackBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x99, 0x33, 0x33, 0x33)));
        private static readonly Brush FillBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x09, 0x55, 0xF7)));
        private static Brush Freeze(Brush b) { b.Freeze(); return b; }

        public ProgressButton()
        {
            // 不用按钮模板，整体由 OnRender 绘制
            Template = null;
            MinWidth = 120;
            MinHeight = 30;
            Foreground = Brushes.White;
            // The track color comes from Background, so setting Background in markup replaces it.
            Background = TrackBrush;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var rect = new Rect(0, 0, ActualWidth, ActualHeight);
            // Nothing is drawn until layout gives the control a size.
            if (rect.Width <= 0 || rect.Height <= 0) return;
            // A corner radius of half the height turns both ends into semicircles.
            double radius = rect.Height / 2;
            double range = Maximum - Minimum;
            // Clamped fraction of the range: Minimum 0, Maximum 200 and Progress 50 give 0.25; a
            // zero or negative range gives 0.
            double ratio = range > 0 ? Math.Max(0, Math.Min(1, (Progress - Minimum) / range)) : 0;

            dc.DrawRoundedRectangle(Background, null, rect, radius, radius);
            if (ratio > 0)
            {
                // The full pill is drawn but clipped to the filled width, so the rounded right end
                // appears only near completion.
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, rect.Width * ratio, rect.Height)));
                dc.DrawRoundedRectangle(FillBrush, null, rect, radius, radius);
                dc.Pop();
            }

            // Math.Round rounds halves to even by default, so a ratio of 0.125 shows "12%".
            string text = Content?.ToString() ?? ((int)Math.Round(ratio * 100)) + "%";
            var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Foreground ?? Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The text is centered both ways using its measured size.
            dc.DrawText(ft, new Point((rect.Width - ft.Width) / 2, (rect.Height - ft.Height) / 2));
        }
    }
}
