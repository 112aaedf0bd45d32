/*
 * TextBlock that raises DoubleClick when two mouse-downs of any button arrive less than 500 ms
 * apart.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;

namespace AIDesktopTools.Elements
{
    public class CustomTextBlock : TextBlock
    {
        private long lastClickTicks = 0;
        private const int DoubleClickTime = 500;

        public event EventHandler DoubleClick;

        public CustomTextBlock()
        {
            MouseDown += CustomTextBlock_MouseDown;
        }

        private void CustomTextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The window is 500 × 10,000 = 5,000,000 ticks. The timestamp updates on every press,
            // so a third quick press fires DoubleClick again.
            long nowTicks = DateTime.Now.Ticks;
            if (nowTicks - lastClickTicks < DoubleClickTime * 10000)
            {
                OnDoubleClick();
            }
            lastClickTicks = nowTicks;
        }

        protected virtual void OnDoubleClick()
        {
            DoubleClick?.Invoke(this, EventArgs.Empty);
        }
    }
}
