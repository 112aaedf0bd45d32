/*
 * Popup whose native window is made non-topmost each time it opens. It can also be moved in screen
 * pixels through Win32 SetWindowPos, with WPF's own offsets kept in step.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// 不置顶的 Popup：WPF 的 Popup 窗口默认是 Topmost，会盖住其它程序的窗口；
    /// 打开后把它的窗口设为 HWND_NOTOPMOST，位置由 UpdateWindow 以屏幕像素直接设置。
    /// </summary>
    public class PopupNonTopmost : Popup
    {
        private static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        /// <summary>
        /// Standard SetWindowPos flags: keep the position, keep the size, do not activate, and
        /// leave the owner's z-order alone.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010, SWP_NOOWNERZORDER = 0x0200;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            // The handle comes from the child's presentation source; with no child there is no
            // handle and nothing is changed.
            IntPtr hwnd = GetHwnd();
            if (hwnd != IntPtr.Zero)
                SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
        }

        /// <summary>
        /// 把弹出窗口移到屏幕像素坐标 (left, top)，并保持不置顶。
        /// </summary>
        public void UpdateWindow(double left, double top)
        {
            var source = Child == null ? null : PresentationSource.FromVisual(Child) as HwndSource;
            if (source == null) return;
            // 同步 WPF 的偏移（设备像素换算为 WPF 单位），使之后的布局不会把窗口挪回原处
            Point dip = source.CompositionTarget.TransformFromDevice.Transform(new Point(left, top));
            HorizontalOffset = dip.X;
            VerticalOffset = dip.Y;
            // The double coordinates are truncated to whole pixels for the native call.
            SetWindowPos(source.Handle, HWND_NOTOPMOST, (int)left, (int)top, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
        }

        private IntPtr GetHwnd()
        {
            return Child == null ? IntPtr.Zero : (PresentationSource.FromVisual(Child) as HwndSource)?.Handle ?? IntPtr.Zero;
        }
    }
}
