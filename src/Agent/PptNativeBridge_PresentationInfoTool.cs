/*
 * Registers a get_presentation_info tool on the router with a parameterless function schema. The
 * tool reads the active presentation's name, full path, slide count and slide dimensions, and
 * returns them as indented JSON. Work with the PowerPoint/WPS object runs through _staThread, and
 * any exception comes back as ErrorJson text instead of propagating.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    public partial class PptNativeBridge : INativeToolBridge, System.IDisposable
    {
        private void RegisterGetPresentationInfo(ToolRouter router)
        {
            var schema = new { type = "function", function = new { name = "get_presentation_info", description = "Get overview information about the active PowerPoint/WPS presentation (name, path, slide count, dimensions).", parameters = new { type = "object", properties = new object(), required = System.Array.Empty<string>() } } };
            router.RegisterWithSchema("get_presentation_info", async argsJson =>
            {
                // The connection check runs before anything is queued on _staThread, so a
                // disconnected bridge answers at once.
                if (!IsConnected) return ErrorJson("Not connected to PowerPoint/WPS.");
                return await _staThread.RunAsync(() =>
                {
                    try
                    {
                        // Late binding resolves ActivePresentation and its properties at runtime,
                        // so a missing presentation or member throws here and ends up in the catch
                        // below.
                        dynamic app = _pptApp;
                        dynamic pres = app.ActivePresentation;
                        var info = new JObject
                        {
                            ["name"] = (string)pres.Name,
                            ["path"] = (string)pres.FullName,
                            ["slide_count"] = (int)pres.Slides.Count,
                            ["slide_width"] = (float)pres.PageSetup.SlideWidth,
                            ["slide_height"] = (float)pres.PageSetup.SlideHeight
                        };
                        return info.ToString(Formatting.Indented);
                    }
                    catch (System.Exception ex) { return ErrorJson(ex.Message); }
                }, 30000);
            }, schema);
        }
    }
}
