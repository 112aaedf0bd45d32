/*
 * Exposes a "get_slide_info" tool that reports every shape on one PowerPoint/WPS slide as indented
 * JSON. The handler checks the connection, then does all COM work on the STA thread. It uses the
 * requested slide, or the active window's slide when none is given. For each shape it records
 * name, type, position, size and, when readable, text. Any failure comes back as an ErrorJson
 * string rather than an exception.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    // ==================== PowerPoint / WPS Information ====================
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        private void RegisterGetSlideInfo(ToolRouter router)
        {
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "get_slide_info",
                    description = "Get information about a PowerPoint/WPS slide, including all shapes and their properties.",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            slide_index = new { type = "integer", description = "Slide number (optional, defaults to active slide)." }
                        },
                        required = new string[0]
                    }
                }
            };

            router.RegisterWithSchema("get_slide_info", async argsJson =>
            {
                // Bails out before queueing work on the STA thread, so an unconnected bridge never
                // touches the COM objects.
                if (!IsConnected) return ErrorJson("Not connected to PowerPoint/WPS.");

                return await _staThread.RunAsync(() =>
                {
                    try
                    {
                        var args = ParseArgs(argsJson);
                        var pres = _pptApp.ActivePresentation;
                        // A missing or null slide_index becomes 0, and any value of 0 or below
                        // (e.g. -3) takes the active-slide path. A non-integer value throws and is
                        // reported by the outer catch.
                        int slideIndex = args["slide_index"]?.Value<int>() ?? 0;

                        dynamic slide;
                        if (slideIndex <= 0)
                        {
                            try
                            {
                                // Reading the active slide fails when no slide view is active, and
                                // that case gets its own error message.
                                slideIndex = (int)_pptApp.ActiveWindow.View.Slide.SlideIndex;
                            }
                            catch
                            {
                                return ErrorJson("No slide_index specified and no active slide.");
                            }
                        }

                        // An index past the slide count makes the COM call throw, and that message
                        // is returned through the outer catch.
                        slide = pres.Slides[slideIndex];
                        var shapes = new JArray();

                        int shapeCount = (int)slide.Shapes.Count;
                        // PowerPoint collections are 1-based, so with 3 shapes this visits indices
                        // 1, 2 and 3.
                        for (int i = 1; i <= shapeCount; i++)
                        {
                            var shape = slide.Shapes[i];
                            var shapeObj = new JObject
                            {
                                ["name"] = (string)shape.Name,
                                ["type"] = (int)shape.Type,
                                ["left"] = (float)shape.Left,
                                ["top"] = (float)shape.Top,
                                ["width"] = (float)shape.Width,
                                ["height"] = (float)shape.Height
                            };

                            // Try to get text if it's a text frame
                            try
                            {
                                // A shape with no text frame, or whose text cannot be read, is
                                // still listed, just without a "text" key.
                                if ((bool)shape.HasTextFrame)
                                {
                                    shapeObj["text"] = (string)shape.TextFrame.TextRange.Text;
                                }
                            }
                            catch { }

                            shapes.Add(shapeObj);
                        }

                        // Because every shape is added, shape_count always equals the slide's
                        // Shapes.Count.
                        return new JObject
                        {
                            ["slide_index"] = slideIndex,
                            ["shapes"] = shapes,
                            ["shape_count"] = shapes.Count
                        }.ToString(Formatting.Indented);
                    }
                    catch (Exception ex) { return ErrorJson(ex.Message); }
                }, 30000);
            }, schema);
        }
    }
}
