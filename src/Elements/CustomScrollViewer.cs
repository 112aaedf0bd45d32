/*
 * Replaces the default wheel scrolling with a fixed vertical move of ScrollStep per wheel event,
 * whatever the size of Delta, and stops the event from bubbling further.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Elements
{
    public class CustomScrollViewer : ScrollViewer
    {
        public static readonly DependencyProperty ScrollStepProperty =
            DependencyProperty.Register(nameof(ScrollStep), typeof(double), typeof(CustomScrollViewer), new PropertyMetadata(1.0));

        public double ScrollStep
        {
            get => (double)GetValue(ScrollStepProperty);
            set => SetValue(ScrollStepProperty, value);
        }

        /// <summary>
        /// Positive Delta scrolls up, negative scrolls down, and zero does nothing. The offset unit
        /// is pixels or logical items, depending on CanContentScroll.
        /// </summary>
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
            {
                ScrollToVerticalOffset(VerticalOffset - ScrollStep); // 每次滚动 ScrollStep 个单位
            }
            else if (e.Delta < 0)
            {
                ScrollToVerticalOffset(VerticalOffset + ScrollStep); // 每次滚动 ScrollStep 个单位
            }

            e.Handled = true; // 阻止默认行为
        }
    }
}
