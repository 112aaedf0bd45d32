/*
 * Registers an "export_slide" tool that renders one slide of the active PowerPoint/WPS
 * presentation to a PNG and answers with JSON. The handler first checks the connection, then does
 * all COM work inside the STA thread runner with a 30000 ms limit. It reads arguments through
 * ParseArgs, so missing or malformed JSON leads to the "slide_index is required" error rather than
 * an exception.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        private void RegisterExportSlide(ToolRouter router)
        {
            router.RegisterWithSchema("export_slide",
                async (argsJson) => {
                    if (!IsConnected) return ErrorJson("Not connected to PowerPoint/WPS.");
                    return await _staThread.RunAsync(() => {
                    try
                    {
                        var args = ParseArgs(argsJson);
                        // A missing slide_index gives null, which falls back to 0 and is rejected
                        // below.
                        int slideIndex = Convert.ToInt32(args["slide_index"]?.Value<int>() ?? 0);
                        string outputPath = args["output_path"]?.ToString();

                        // Slide numbers in the PowerPoint collection start at 1, so 0 and
                        // negatives are refused before any COM call.
                        if (slideIndex <= 0) return ErrorJson("slide_index is required.");
                        dynamic pres = _pptApp.ActivePresentation;
                        dynamic slide = pres.Slides[slideIndex];

                        // Export slide as PNG
                        if (string.IsNullOrEmpty(outputPath))
                        {
                            string tempDir = Path.Combine(Path.GetTempPath(), "ppt_native");
                            Directory.CreateDirectory(tempDir);
                            // The name depends only on the index, so exporting slide 3 twice
                            // overwrites temp/ppt_native/slide_3.png.
                            outputPath = Path.Combine(tempDir, $"slide_{slideIndex}.png");
                        }

                        // A relative path is resolved against the process's current directory, so
                        // the caller always gets an absolute path back.
                        outputPath = Path.GetFullPath(outputPath);
                        // The slide is exported as a 1920 by 1080 PNG.
                        slide.Export(outputPath, "PNG", 1920, 1080);

                        return new JObject {
                            ["success"] = true,
                            ["output_path"] = outputPath
                        }.ToString(Newtonsoft.Json.Formatting.Indented);
                    }
                    catch (Exception ex)
                    {
                        // Any COM or IO failure, such as an out-of-range index, becomes an error
                        // JSON string instead of propagating.
                        return ErrorJson("Export failed: " + ex.Message);
                    }
                    }, 30000);
                },
                new
                {
                    type = "function",
                    function = new
                    {
                        name = "export_slide",
                        description = "Export a PowerPoint/WPS slide as a PNG image.",
                        parameters = new
                        {
                            type = "object",
                            properties = new
                            {
                                slide_index = new { type = "integer", description = "Slide number to export." },
                                output_path = new { type = "string", description = "Output file path (optional, uses temp directory if omitted)." }
                            },
                            required = new string[] { "slide_index" }
                        }
                    }
                }
            );
        }
        /// <summary>
        /// Returns an empty object for blank or unparsable input, so callers see missing keys
        /// rather than an exception.
        /// </summary>
        private static JObject ParseArgs(string argsJson)
        {
            if (string.IsNullOrWhiteSpace(argsJson)) return new JObject();
            try { return JObject.Parse(argsJson); } catch { return new JObject(); }
        }
    }
}
