/*
 * Exposes a "replace_image" tool that swaps a picture on a PowerPoint/WPS slide for an image file
 * on disk. The handler runs its work through _staThread.RunAsync and uses the connected _pptApp
 * through late-bound COM calls. Any missing shape name or slide number is taken from the current
 * shape selection. The picture is added at the old shape's position and size, and only then is the
 * old shape deleted. Results and failures both come back as JSON strings.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    public partial class PptNativeBridge
    {
        private void RegisterReplaceImage(ToolRouter router)
        {
            // The anonymous object is handed to the router with the handler, so only image_path is
            // declared required; shape_name and slide_index may be absent.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "replace_image",
                    description = "Replace an image in PowerPoint/WPS. By default replaces the currently selected image, keeping the same position and size.",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            image_path = new { type = "string", description = "Path to the new image file." },
                            shape_name = new { type = "string", description = "Name of the shape to replace (optional, defaults to currently selected)." },
                            slide_index = new { type = "integer", description = "Slide number (optional, defaults to currently selected slide)." }
                        },
                        required = new[] { "image_path" }
                    }
                }
            };

            router.RegisterWithSchema("replace_image", async (argsJson) =>
            {
                if (!IsConnected) return ErrorJson("Not connected to PowerPoint/WPS.");

                return await _staThread.RunAsync(() =>
                {
                    try
                    {
                        var args = ParseArgs(argsJson);
                        var imagePath = args["image_path"]?.ToString();
                        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
                            return ErrorJson("Image file not found: " + imagePath);

                        var shapeName = args["shape_name"]?.ToString();
                        // 0 marks "no slide given", because PowerPoint slide numbers start at 1.
                        int slideIndex = args["slide_index"]?.Value<int>() ?? 0;

                        // 尝试获取当前选中的图片
                        float left = 0, top = 0, width = -1, height = -1;

                        // The selection is read only when something is missing, and it fills only
                        // the missing values. Its geometry is copied whenever a shape is selected.
                        if (string.IsNullOrEmpty(shapeName) || slideIndex <= 0)
                        {
                            try
                            {
                                dynamic selection = _pptApp.ActiveWindow.Selection;
                                // Only a shape selection has a ShapeRange, and only the first
                                // selected shape is used. Any COM error here, such as having no
                                // active window, is swallowed so that the explicit arguments can
                                // still be used.
                                if ((int)selection.Type == 2 /* ppSelectionShapes */)
                                {
                                    dynamic shape = selection.ShapeRange[1];
                                    if (string.IsNullOrEmpty(shapeName))
                                        shapeName = (string)shape.Name;
                                    if (slideIndex <= 0)
                                        slideIndex = (int)selection.SlideRange[1].SlideIndex;
                                    left = (float)shape.Left;
                                    top = (float)shape.Top;
                                    width = (float)shape.Width;
                                    height = (float)shape.Height;
                                }
                            }
                            catch { }
                        }

                        // Reached with 0 when slide_index was omitted and no shape was selected,
                        // so there is no slide to work on.
                        if (slideIndex <= 0)
                            return ErrorJson("No slide_index specified and no image selected.");

                        dynamic pres = _pptApp.ActivePresentation;
                        dynamic pptSlide = pres.Slides[slideIndex];

                        dynamic oldShape = null;
                        // 记录旧 shape 的位置大小（如果有同名）
                        if (!string.IsNullOrEmpty(shapeName))
                        {
                            int shapeCount = (int)pptSlide.Shapes.Count;
                            // The loop walks from the highest index down, so if several shapes
                            // share the name, the one with the largest index is replaced.
                            for (int i = shapeCount; i >= 1; i--)
                            {
                                dynamic s = pptSlide.Shapes[i];
                                if ((string)s.Name == shapeName)
                                {
                                    // Geometry taken from the selection is kept. A (0,0) position
                                    // is treated as "not yet set", so a selected shape sitting
                                    // exactly at the top-left corner gets the matched shape's
                                    // geometry instead.
                                    if (left == 0 && top == 0)
                                    {
                                        left = (float)s.Left;
                                        top = (float)s.Top;
                                        width = (float)s.Width;
                                        height = (float)s.Height;
                                    }
                                    // The old shape is deleted only after the new picture is added,
                                    // so if AddPicture throws, the old image stays on the slide.
                                    oldShape = s;
                                    break;
                                }
                            }
                        }

                        // Arguments are LinkToFile = 0 (false) and SaveWithDocument = -1 (true),
                        // so the image is embedded in the presentation. Passing -1 for width or
                        // height keeps the picture's native size. For example, with no selection
                        // and no matching name, the picture lands at (0,0) at its own size. The
                        // path is made absolute against this process's current directory before it
                        // is handed to PowerPoint.
                        dynamic newShape = pptSlide.Shapes.AddPicture(
                            Path.GetFullPath(imagePath), 0, -1, left, top,
                            width > 0 ? width : -1, height > 0 ? height : -1
                        );
                        if (oldShape != null)
                            oldShape.Delete();

                        // new_shape_name is read from the inserted shape, so callers learn the
                        // name PowerPoint gave it.
                        var resultObj = new JObject
                        {
                            ["success"] = true,
                            ["new_shape_name"] = (string)newShape.Name,
                            ["slide_index"] = slideIndex
                        };
                        return resultObj.ToString(Formatting.Indented);
                    }
                    catch (Exception ex)
                    {
                        // Errors from parsing, a bad slide index or COM calls are all returned as
                        // error JSON instead of being thrown to the router.
                        return ErrorJson("Replace failed: " + ex.Message);
                    }
                }, 30000);
            }, schema);
        }
    }
}
