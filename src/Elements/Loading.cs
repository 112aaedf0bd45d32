/*
 * Spinner control drawn entirely in OnRender: a faint full ring plus a three-quarter arc. The arc
 * uses a shared RotateTransform that is animated one full turn per second while the control is
 * visible and stopped when it is hidden.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// 加载中的旋转圈，可见时转动，隐藏时停止。
    /// </summary>
    public class Loading : Control
    {
        private const double SIZE = 36;
        private readonly RotateTransform rotate = new RotateTransform();
        /// <summary>
        /// Static and frozen, so all instances share these pens and the pens cannot be modified.
        /// </summary>
        private static readonly Pen TrackPen = FrozenPen(Color.FromArgb(0x40, 0x80, 0x80, 0x80));
        private static readonly Pen ArcPen = FrozenPen(Color.FromRgb(0x09, 0x55, 0xF7));

        private static Pen FrozenPen(Color c)
        {
            var p = new Pen(new SolidColorBrush(c), 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            p.Freeze();
            return p;
        }

        public Loading()
        {
            // Not hit-testable, so clicks reach whatever lies underneath.
            IsHitTestVisible = false;
            IsVisibleChanged += (s, e) =>
            {
                // 只在可见时运行动画
                rotate.BeginAnimation(RotateTransform.AngleProperty, IsVisible
                    ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
                    : null);
            };
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Never larger than 36 in either direction; under an unbounded constraint it asks for
            // 36 x 36.
            return new Size(Math.Min(SIZE, constraint.Width), Math.Min(SIZE, constraint.Height));
        }

        protected override void OnRender(DrawingContext dc)
        {
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            // Radius is taken from the smaller side, capped at 36: a 36 x 36 control gives 36 / 2
            // - 3 = 15, which keeps the 4-wide stroke inside the bounds.
            double r = Math.Max(0, Math.Min(SIZE, Math.Min(ActualWidth, ActualHeight)) / 2 - 3);
            if (r <= 0) return;
            // The pivot is reset on every render, so after a resize the arc spins around the
            // current center.
            rotate.CenterX = center.X;
            rotate.CenterY = center.Y;
            dc.DrawEllipse(null, TrackPen, center, r, r);
            // 四分之三圆弧，随 rotate 转动
            var arc = new StreamGeometry();
            using (var ctx = arc.Open())
            {
                ctx.BeginFigure(new Point(center.X, center.Y - r), false, false);
                // Starting at the top, ending at the left and sweeping clockwise with the
                // large-arc flag covers three quarters of the circle.
                ctx.ArcTo(new Point(center.X - r, center.Y), new Size(r, r), 0, true, SweepDirection.Clockwise, true, false);
            }
            arc.Freeze();
            dc.PushTransform(rotate);
            dc.DrawGeometry(null, ArcPen, arc);
            dc.Pop();
        }
    }
}
