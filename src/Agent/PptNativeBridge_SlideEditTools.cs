/*
 * Registers two router tools, add_slide and set_text, that edit the active presentation through
 * COM. Each handler first checks IsConnected, then runs its COM work on _staThread with a
 * 30-second timeout. Inside, it parses the JSON arguments and returns either an indented JSON
 * success object or an ErrorJson message. Exceptions raised inside that work are caught and
 * returned as error strings rather than thrown to the router. The anonymous schema object passed
 * with each handler describes the arguments a caller may send.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Agent;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Direct PowerPoint/WPS COM automation bridge.
    /// </summary>
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        /// <summary>
        /// Adds the add_slide handler and its schema to the router, so callers can insert a slide
        /// with a chosen layout at a chosen position.
        /// </summary>
        private void RegisterAddSlide(ToolRouter router)
        {
            router.RegisterWithSchema("add_slide", async argsJson =>
            {
                if (!IsConnected) return ErrorJson("Not connected to PowerPoint/WPS.");

                // All access to _pptApp and the objects it returns happens inside this delegate,
                // so it runs on the STA thread rather than on the caller's thread.
                return await _staThread.RunAsync<string>(() =>
                {
                    try
                    {
                        var args = ParseArgs(argsJson);
                        // A missing key falls back to the default layout, while a present value
                        // must convert to int or the catch below reports the failure.
                        int layoutIndex = args["layout_index"]?.Value<int>() ?? 12; // 12 = ppLayoutBlank
                        int insertIndex = args["insert_at"]?.Value<int>() ?? 0;

                        dynamic presentation = _pptApp.ActivePresentation;
                        int count;
                        // Only a positive insert_at is used as the position; zero, a negative
                        // value or a missing key appends after the last slide. For example, with 5
                        // slides and no insert_at, Slides.Add receives 6.
                        if (insertIndex > 0) count = insertIndex;
                        else count = (int)presentation.Slides.Count + 1;

                        // The reported index is read back from the new slide rather than echoing
                        // the requested position.
                        dynamic slide = presentation.Slides.Add(count, layoutIndex);
                        return new JObject
                        {
                            ["success"] = true,
                            ["slide_index"] = (int)slide.SlideIndex
                        }.ToString(Formatting.Indented);
                    }
                    catch (Exception ex)
                    {
                        return ErrorJson("Add slide failed: " + ex.Message);
                    }
                }, timeoutMs: 30000);
            }, new
            {
                type = "function",
                function = new
                {
                    name = "add_slide",
                    description = "Add a new slide to the PowerPoint/WPS presentation.",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            layout_index = new { type = "integer", description = "Slide layout index (default 12 = blank). Common: 1=Title, 2=Title+Content, 12=Blank." },
                            insert_at = new { type = "integer", description = "Position to insert the slide (optional, appends to end if omitted)." }
                        },
                        required = new string[0]
                    }
                }
            });
        }

        /// <summary>
        /// Adds the set_text handler and its schema to the router; it replaces the text of one
        /// named shape on one slide.
        /// </summary>
        private void RegisterSetText(ToolRouter router)
        {
            router.RegisterWithSchema("set_text", async argsJson =>
            {
                if (!IsConnected) return ErrorJson("Not connected to PowerPoint/WPS.");

                return await _staThread.RunAsync<string>(() =>
                {
                    try
                    {
                        var args = ParseArgs(argsJson);
                        // A missing slide_index defaults to 0 so that the check below rejects it.
                        int slideIndex = args["slide_index"]?.Value<int>() ?? 0;
                        string shapeName = args["shape_name"]?.ToString();
                        // A missing text value becomes an empty string, which clears the shape's
                        // text instead of failing.
                        string text = args["text"]?.ToString() ?? "";

                        if (slideIndex <= 0 || string.IsNullOrEmpty(shapeName))
                            return ErrorJson("slide_index and shape_name are required.");

                        dynamic presentation = _pptApp.ActivePresentation;
                        // An index above the slide count makes this COM lookup throw, and the
                        // catch below reports it.
                        dynamic slide = presentation.Slides[slideIndex];

                        // Find shape by name
                        int shapeCount = (int)slide.Shapes.Count;
                        // COM collections here are 1-based, so the loop runs from 1 through Count
                        // inclusive.
                        for (int i = 1; i <= shapeCount; i++)
                        {
                            dynamic shape = slide.Shapes[i];
                            // The name comparison is exact and case-sensitive, and the first
                            // matching shape wins; any later shape with the same name is never
                            // reached.
                            if ((string)shape.Name == shapeName)
                            {
                                if ((bool)shape.HasTextFrame)
                                {
                                    shape.TextFrame.TextRange.Text = text;
                                    return new JObject
                                    {
                                        ["success"] = true,
                                        ["shape_name"] = shapeName
                                    }.ToString(Formatting.Indented);
                                }
                                // Returns at the first name match even without a text frame, so a
                                // later same-named shape that has text is not tried.
                                return ErrorJson($"Shape '{shapeName}' has no text frame.");
                            }
                        }
                        // Reached only when no shape on the slide has the requested name.
                        return ErrorJson($"Shape '{shapeName}' not found on slide {slideIndex}.");
                    }
                    catch (Exception ex)
                    {
                        return ErrorJson("Set text failed: " + ex.Message);
                    }
                }, timeoutMs: 30000);
            }, new
            {
                type = "function",
                function = new
                {
                    name = "set_text",
                    description = "Set the text content of a shape in PowerPoint/WPS.",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            slide_index = new { type = "integer", description = "Slide number." },
                            shape_name = new { type = "string", description = "Name of the shape to set text on." },
                            text = new { type = "string", description = "The text content to set." }
                        },
                        required = new[] { "slide_index", "shape_name", "text" }
                    }
                }
            });
        }
    }
}
