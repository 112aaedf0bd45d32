/*
 * Wraps three user32 calls and one dwmapi call in yes/no checks, two of which ProcessUtils uses to
 * filter capture candidates. Each check treats a zero handle or a thrown exception, such as a
 * missing DLL entry point, as false.
 */
using System;
using System.Runtime.InteropServices;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// 窗口可捕获性检查（user32 / dwmapi）。
    /// </summary>
    public static class WindowEnumHelper
    {
        /// <summary>
        /// DWMWA_CLOAKED index of the DWMWINDOWATTRIBUTE enumeration, read back as a 4-byte
        /// integer.
        /// </summary>
        private const int DWMWA_CLOAKED = 14;

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool GetWindowDisplayAffinity(IntPtr hWnd, out uint dwAffinity);

        [DllImport("dwmapi.dll")]
        private static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

        /// <summary>
        /// 窗口设置了显示亲和性（WDA_MONITOR / WDA_EXCLUDEFROMCAPTURE）时截图为黑或被排除。
        /// </summary>
        public static bool IsCaptureExcludedByDisplayAffinity(IntPtr hwnd, out uint affinity)
        {
            affinity = 0;
            try
            {
                // affinity stays 0 (WDA_NONE) on a zero handle or a failed call, so the out value
                // is never stale; any nonzero affinity counts as excluded.
                return hwnd != IntPtr.Zero && GetWindowDisplayAffinity(hwnd, out affinity) && affinity != 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // 被 DWM 隐藏（如其他虚拟桌面、挂起的 UWP 应用）的窗口
        public static bool IsWindowCloaked(IntPtr hwnd)
        {
            try
            {
                // DwmGetWindowAttribute returns an HRESULT; only S_OK (0) together with a nonzero
                // cloak value counts, so a failed query reads as not cloaked.
                return hwnd != IntPtr.Zero && DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0 && cloaked != 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // 窗口仍存在且可见
        public static bool IsWindowValidForCapture(IntPtr hwnd)
        {
            try
            {
                return hwnd != IntPtr.Zero && IsWindow(hwnd) && IsWindowVisible(hwnd);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
