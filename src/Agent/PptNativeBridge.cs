/*
 * Connects to a running Microsoft PowerPoint or WPS Presentation instance over COM and exposes it
 * as a native tool bridge. The running app is found by process name, with PowerPoint checked
 * first. ConnectAsync starts an StaComThread, attaches to the live COM object on it and stores it
 * in _pptApp. Any error result tears that thread down again and resets the state, so a later call
 * starts fresh. Shutdown releases the COM object on the same thread and then disposes the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Native bridge for Microsoft PowerPoint and WPS Presentation.
    /// Both apps share the same object model with minor ProgID differences.
    /// All COM interaction runs on a dedicated STA thread.
    /// </summary>
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        /// <summary>
        /// Created fresh by each ConnectAsync attempt; _pptApp is assigned and released inside
        /// delegates run on this thread.
        /// </summary>
        private StaComThread _staThread;
        private dynamic _pptApp;
        private bool _connected;
        /// <summary>
        /// Holds None until a connect attempt detects an app, and is set back to None when that
        /// attempt fails.
        /// </summary>
        private OfficeType _officeType;

        public string BridgeId => "powerpoint";

        public string DisplayName
        {
            get
            {
                // Before a connection this falls back to live process detection, so the name can
                // change between calls; with only a wpp process running it returns "WPS".
                var type = _officeType != OfficeType.None ? _officeType : DetectOfficeType();
                return GetAppName(type);
            }
        }

        /// <summary>
        /// Both values must hold, so once Shutdown clears _connected the bridge reports
        /// disconnected even if the release on the STA thread has not finished.
        /// </summary>
        public bool IsConnected => _connected && _pptApp != null;

        /// <summary>Check if any PowerPoint or WPS presentation process is running.</summary>
        public static bool IsAnyPresentationAppRunning()
        {
            return DetectOfficeType() != OfficeType.None;
        }

        /// <summary>Auto-detect which presentation app is running. MS PowerPoint takes priority.</summary>
        private static OfficeType DetectOfficeType()
        {
            // The check order sets the priority: if POWERPNT and wpp processes both exist, the
            // result is MicrosoftPowerPoint.
            if (Process.GetProcessesByName("POWERPNT").Length > 0)
                return OfficeType.MicrosoftPowerPoint;
            if (Process.GetProcessesByName("wpp").Length > 0)
                return OfficeType.WpsPpt;
            return OfficeType.None;
        }

        private static string GetProgId(OfficeType type)
        {
            // Any type other than WpsPpt, including None, maps to the PowerPoint ProgID.
            return type == OfficeType.WpsPpt ? "KWPP.Application" : "PowerPoint.Application";
        }

        private static string GetAppName(OfficeType type)
        {
            return type == OfficeType.WpsPpt ? "WPS" : "PowerPoint";
        }

        /// <summary>
        /// Try to get an already-running COM object via GetActiveObject,
        /// trying each known ProgID in turn.
        /// </summary>
        private static object TryGetActiveObject(OfficeType type)
        {
            // The IDs are tried in array order, and the first one that returns an active object is
            // used.
            var progIds = type == OfficeType.WpsPpt
                ? new[] { "KWPP.Application", "Kwpp.Application", "WPP.Application" }
                : new[] { "PowerPoint.Application" };
            foreach (var id in progIds)
            {
                // GetActiveObject throws when no running instance is registered under the ID, so
                // the exception is swallowed and the next ID is tried. The method returns null
                // once all IDs fail.
                try { return Marshal.GetActiveObject(id); } catch { }
            }
            return null;
        }

        public bool IsApplicationAvailable()
        {
            return DetectOfficeType() != OfficeType.None;
        }

        public string GetStatusText()
        {
            if (_connected)
                return GetAppName(_officeType) + " connected";

            var detected = DetectOfficeType();
            if (detected != OfficeType.None)
                return GetAppName(detected) + " detected";
            return "PowerPoint/WPS not running";
        }

        public async Task<string> ConnectAsync(CancellationToken cancellationToken)
        {
            if (_connected)
                return "Already connected to " + GetAppName(_officeType) + ".";

            // The type is fixed here and used for the ProgID, the attach attempt and every status
            // message for the rest of the connection.
            _officeType = DetectOfficeType();
            if (_officeType == OfficeType.None)
                return "ERROR: PowerPoint/WPS is not running.";

            // Start dedicated STA thread
            _staThread = new StaComThread();
            _staThread.Start();

            // The name is computed on the calling thread and captured by the delegate, which keeps
            // string lookups out of the COM call.
            var appNameCapture = GetAppName(_officeType);

            var result = await _staThread.RunAsync<string>(() =>
            {
                var progId = GetProgId(_officeType);
                // The type is used only to check that the ProgID is registered; the application
                // object itself comes from the running instance and is never created.
                var pptType = Type.GetTypeFromProgID(progId);
                if (pptType == null)
                    return "ERROR: " + appNameCapture + " is not installed.";

                _pptApp = TryGetActiveObject(_officeType);
                if (_pptApp == null)
                    return "ERROR: Cannot attach to " + appNameCapture + ". Is it running with a file open?";

                // This is set before the version is read, so a failure reading Version does not
                // undo the connection.
                _connected = true;

                // Try to get version
                string version = "unknown";
                // If the property read throws, the message reports "unknown".
                try { version = (string)_pptApp.Version; } catch { }

                return "Connected to " + appNameCapture + " (version " + version + ")";
            }, 30000);

            // A null result or any result starting with "ERROR" disposes the thread and resets the
            // flags, leaving the bridge unconnected.
            if (result == null || result.StartsWith("ERROR"))
            {
                _staThread?.Dispose();
                _staThread = null;
                _connected = false;
                _officeType = OfficeType.None;
            }

            return result;
        }

        /// <summary>
        /// Each call adds one tool handler to the router; the eight names match the entries in
        /// GetToolDescriptions.
        /// </summary>
        public void RegisterTools(ToolRouter router)
        {
            RegisterGetPresentationInfo(router);
            RegisterGetSlideInfo(router);
            RegisterGetSelectedImage(router);
            RegisterReplaceImage(router);
            RegisterInsertImages(router);
            RegisterAddSlide(router);
            RegisterSetText(router);
            RegisterExportSlide(router);
        }

        /// <summary>
        /// Returns a new list on each call, so callers may change it without affecting the bridge.
        /// </summary>
        public List<NativeToolDefinition> GetToolDescriptions()
        {
            return new List<NativeToolDefinition>
            {
                new NativeToolDefinition
                {
                    Name = "get_presentation_info",
                    Description = "Get overview of the active PowerPoint/WPS presentation"
                },
                new NativeToolDefinition
                {
                    Name = "get_slide_info",
                    Description = "Get information about a slide including all shapes"
                },
                new NativeToolDefinition
                {
                    Name = "get_selected_image",
                    Description = "Get the currently selected image in PowerPoint/WPS"
                },
                new NativeToolDefinition
                {
                    Name = "replace_image",
                    Description = "Replace an image in PowerPoint/WPS keeping position and size"
                },
                new NativeToolDefinition
                {
                    Name = "insert_images",
                    Description = "Insert images into a slide with automatic grid layout"
                },
                new NativeToolDefinition
                {
                    Name = "add_slide",
                    Description = "Add a new slide to the presentation"
                },
                new NativeToolDefinition
                {
                    Name = "set_text",
                    Description = "Set the text content of a shape"
                },
                new NativeToolDefinition
                {
                    Name = "export_slide",
                    Description = "Export a slide as a PNG image"
                }
            };
        }

        public void Shutdown()
        {
            _connected = false;
            // The release is queued only while the thread runs, and the caller waits at most 3000
            // ms. Exceptions, including those surfaced by Wait, are swallowed so that thread
            // disposal still happens.
            if (_staThread != null && _staThread.IsRunning)
            {
                try
                {
                    // Release COM object on STA thread
                    _staThread.RunAsync(() =>
                    {
                        if (_pptApp != null)
                        {
                            // The release runs on the STA thread where the object was obtained,
                            // and it drops this bridge's reference to the running application.
                            Marshal.ReleaseComObject(_pptApp);
                            _pptApp = null;
                        }
                    }, 30000).Wait(3000);
                }
                catch { }
            }
            // The thread is disposed even when the release did not finish within the wait.
            _staThread?.Dispose();
            _staThread = null;
        }

        public void Dispose()
        {
            // A second call finds _staThread null and only clears _connected again.
            Shutdown();
        }
    }
}
