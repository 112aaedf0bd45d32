// Stand-in for the Windows.Graphics.Capture sample helpers and the WinRT types they pass (screen capture is a device;
// Windows SDK contracts are not served). No frames are delivered: the caller's timeout then runs its own fallback capture.
using System;
using System.Diagnostics;
using SharpDX.Direct3D11;

namespace Windows.System
{
    /// <summary>Owns a dispatcher queue for the thread that created it.</summary>
    public sealed class DispatcherQueueController
    {
        internal DispatcherQueueController() { }
    }
}

namespace Windows.Graphics.Capture
{
    /// <summary>A window chosen for capture.</summary>
    public sealed class GraphicsCaptureItem
    {
        internal GraphicsCaptureItem(IntPtr hwnd) { Hwnd = hwnd; }
        internal IntPtr Hwnd { get; }
    }
}

namespace WindowsRuntimeHelpers
{
    public static class CoreMessagingHelper
    {
        public static global::Windows.System.DispatcherQueueController CreateDispatcherQueueControllerForCurrentThread() =>
            new global::Windows.System.DispatcherQueueController();
    }
}

namespace Composition.WindowsRuntimeHelpers
{
    public static class CaptureHelper
    {
        /// <summary>A capture item for the window, or null when there is no window handle.</summary>
        public static global::Windows.Graphics.Capture.GraphicsCaptureItem CreateItemForWindow(IntPtr hwnd) =>
            hwnd == IntPtr.Zero ? null : new global::Windows.Graphics.Capture.GraphicsCaptureItem(hwnd);
    }
}

namespace CaptureSampleCore
{
    /// <summary>One capture session; chkFreq is the frame check interval in ms.</summary>
    public class BasicCapture
    {
        public int chkFreq = 1000;
    }

    public class BasicSampleApplication
    {
        public BasicCapture capture;

        /// <summary>Starts a session for the item. Graphics capture is not available in this build, so no frame arrives.</summary>
        public void StartCaptureFromItem(global::Windows.Graphics.Capture.GraphicsCaptureItem item, Action<Texture2D> onFrame)
        {
            capture = new BasicCapture();
            Trace.WriteLine("[WindowsCapture stand-in] no Windows.Graphics.Capture here: no frames for window 0x" + item.Hwnd.ToString("X"));
        }

        public void StopCapture() => capture = null;
    }
}
