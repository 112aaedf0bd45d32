/*
 * Exposes the currently selected PowerPoint/WPS picture as the argument-free tool
 * get_selected_image. On each call it first requires a live connection, then runs the COM work on
 * _staThread. It requires a shape selection whose first shape is a picture, linked picture or
 * placeholder, exports that shape as a PNG into a temp folder and returns its path, name, slide
 * index and geometry as indented JSON. Every failure comes back through ErrorJson instead of being
 * thrown.
 */
using System;
using System.IO;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Native bridge for PowerPoint/WPS PPT.
    /// Connects to the running PPT instance to get the selected image.
    /// </summary>
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        // ════════════════════════════════════════════════════════════
        // 1. get_selected_image (PowerPoint/WPS)
        // ════════════════════════════════════════════════════════════
        private void RegisterGetSelectedImage(ToolRouter router)
        {
            // The empty properties object and empty required array mean the tool takes no
            // arguments, so argsJson is never read.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "get_selected_image",
                    description = "Get the currently selected image in PowerPoint/WPS. Returns the image file path, shape name, slide index, and position/size info.",
                    parameters = new
                    {
                        type = "object",
                        properties = new { },
                        required = new string[0]
                    }
                }
            };

            router.RegisterWithSchema("get_selected_image", async argsJson =>
            {
                // Checked before queuing work on the STA thread, so a disconnected call returns at
                // once.
                if (!IsConnected)
                    return ErrorJson("Not connected to PowerPoint/WPS.");

                return await _staThread.RunAsync(() =>
                {
                    try
                    {
                        // Check what is currently selected
                        dynamic selection = ((dynamic)_pptApp).ActiveWindow.Selection;
                        dynamic sel;

                        // Text or slide selections have other Type values and are rejected here.
                        if ((int)selection.Type != 2) // ppSelectionShapes
                            return ErrorJson("No shape selected in PowerPoint/WPS. Please select an image first.");

                        // ShapeRange is 1-based; with several shapes selected, only the first is
                        // used.
                        sel = selection.ShapeRange[1];
                        int shapeType = (int)sel.Type;

                        // msoPicture = 13, msoLinkedPicture = 11, msoPlaceholder = 14
                        if (shapeType != 13 && shapeType != 11 && shapeType != 14)
                            return ErrorJson("Selected shape is not an image.");

                        // The slide is taken from the selection's first slide, not looked up from
                        // the shape.
                        dynamic slide = selection.SlideRange[1];
                        int slideIndex = (int)slide.SlideIndex;

                        // Export the image
                        string imageDir = Path.Combine(Path.GetTempPath(), "ppt_native");
                        Directory.CreateDirectory(imageDir);
                        // The file name comes from the shape name, so shapes sharing a name
                        // overwrite each other's export.
                        string imagePath = Path.Combine(imageDir, string.Format("selected_{0}.png", sel.Name));
                        sel.Export(imagePath, 2); // ppShapeFormatPNG = 2

                        var output = new JObject
                        {
                            ["image_path"] = imagePath,
                            ["shape_name"] = (string)sel.Name,
                            ["slide_index"] = slideIndex,
                            ["left"] = (float)sel.Left,
                            ["top"] = (float)sel.Top,
                            ["width"] = (float)sel.Width,
                            ["height"] = (float)sel.Height,
                        };
                        return output.ToString(Formatting.Indented);
                    }
                    catch (Exception ex)
                    {
                        // COM errors, such as no active window, become error JSON strings for the
                        // caller.
                        return ErrorJson(ex.Message);
                    }
                }, 30000);
            }, schema);
        }
    }
}
