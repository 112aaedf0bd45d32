/*
 * Adapts a raw window handle or a WPF window to the Windows Forms IWin32Window interface, so a WPF
 * window can be passed where a Forms owner window is expected.
 */
using System;
using System.Windows.Forms;
using System.Windows.Interop;

namespace AIDesktopTools.Utils
{
    public class WindowWrapper : System.Windows.Forms.IWin32Window
    {
        private IntPtr _hwnd;

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public WindowWrapper(System.Windows.Window window)
        {
            // The handle is read once here. For a window whose native handle does not exist yet it
            // is IntPtr.Zero, and it is never refreshed.
            _hwnd = new WindowInteropHelper(window).Handle;
        }

        public IntPtr Handle
        {
            get { return _hwnd; }
        }
    }
}
