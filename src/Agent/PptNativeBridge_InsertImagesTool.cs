/*
 * Registers an insert_images tool that places existing image files onto a PowerPoint or WPS slide
 * in an evenly spaced grid. The handler checks the connection first, then does all presentation
 * work inside _staThread.RunAsync. Inside that call it keeps only paths that exist, chooses the
 * requested slide or appends a blank one, sizes grid cells from the slide dimensions and adds one
 * picture per cell in order. It returns indented JSON with the slide index, the new shape names
 * and a count, or ErrorJson when anything throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        // ────── 5. Batch image insertion with auto grid layout ──────

        private void RegisterInsertImages(ToolRouter router)
        {
            // This anonymous object is the tool's function-calling schema, and only image_paths is
            // required.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "insert_images",
                    description = "Insert one or more images into a PowerPoint/WPS slide with automatic grid layout.",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            image_paths = new
                            {
                                type = "array",
                                items = new { type = "string" },
                                description = "List of image file paths to insert."
                            },
                            slide_index = new
                            {
                                type = "integer",
                                description = "Slide number to insert into (optional, creates new blank slide if omitted)."
                            }
                        },
                        required = new[] { "image_paths" }
                    }
                }
            };

            router.RegisterWithSchema("insert_images", async (argsJson) =>
            {
                if (!IsConnected) return ErrorJson("Not connected to PowerPoint/WPS.");
                return await _staThread.RunAsync(() =>
                {
                    try
                    {
                        var a = ParseArgs(argsJson);
                        var paths = a["image_paths"] as Newtonsoft.Json.Linq.JArray;
                        if (paths == null || paths.Count == 0) return ErrorJson("No image_paths provided.");

                        var validPaths = new List<string>();
                        // Missing files are skipped without notice, so the grid below is sized
                        // only for the files that exist.
                        foreach (var p in paths) { var s = p.ToString(); if (File.Exists(s)) validPaths.Add(s); }
                        if (validPaths.Count == 0) return ErrorJson("None of the provided image files exist.");

                        dynamic pr = ((dynamic)_pptApp).ActivePresentation;
                        // An omitted slide_index becomes 0, and so does 0 itself, and both take
                        // the new-slide branch, as any negative value does.
                        int slideIdx = a["slide_index"]?.Value<int>() ?? 0;

                        dynamic slide;
                        if (slideIdx > 0)
                            slide = pr.Slides[slideIdx];
                        else
                        {
                            // Insert a new blank slide at the end
                            slide = pr.Slides.Add(pr.Slides.Count + 1, 12); // 12 = ppLayoutBlank
                            // The index is read back from the new slide so the response can report
                            // where the images went.
                            slideIdx = (int)slide.SlideIndex;
                        }

                        float slideW = (float)pr.PageSetup.SlideWidth;
                        float slideH = (float)pr.PageSetup.SlideHeight;

                        // Calculate grid: up to 2 columns for 4 or fewer images, else 3; rows = ceil(n/cols)
                        int n = validPaths.Count;
                        // For example, 3 images give 2 columns and 2 rows, while 5 images give 3
                        // columns and 2 rows.
                        int cols = n <= 4 ? Math.Min(n, 2) : Math.Min(n, 3);
                        int rows = (n + cols - 1) / cols;
                        float margin = 20;
                        // There are cols+1 margins across the width, so a width of 960 with 2
                        // columns gives (960-60)/2 = 450 per cell.
                        float cellW = (slideW - margin * (cols + 1)) / cols;
                        float cellH = (slideH - margin * (rows + 1)) / rows;

                        var inserted = new Newtonsoft.Json.Linq.JArray();
                        for (int i = 0; i < validPaths.Count; i++)
                        {
                            int col = i % cols, row = i / cols;
                            // With cellW at 450, column 1 starts at 20+1*(450+20) = 490.
                            float x = margin + col * (cellW + margin);
                            float y = margin + row * (cellH + margin);

                            // The 0 and -1 arguments embed the picture rather than linking it, and
                            // each image is stretched to the full cell size. GetFullPath makes a
                            // relative path absolute against this process's working directory.
                            dynamic pic = slide.Shapes.AddPicture(Path.GetFullPath(validPaths[i]), 0, -1, x, y, cellW, cellH);
                            inserted.Add((string)pic.Name);
                        }

                        return new Newtonsoft.Json.Linq.JObject
                        {
                            ["success"] = true,
                            ["slide_index"] = slideIdx,
                            ["inserted_shapes"] = inserted,
                            ["count"] = inserted.Count
                        }.ToString(Newtonsoft.Json.Formatting.Indented);
                    }
                    catch (Exception ex) { return ErrorJson("Insert failed: " + ex.Message); }
                }, 30000);
            }, schema);
        }
    }
}
