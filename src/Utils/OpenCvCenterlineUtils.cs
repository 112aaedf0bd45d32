using netDxf;
using netDxf.Entities;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// OpenCV-based centerline extraction utility.
    /// Converts image to centerline DXF using OpenCvSharp for high-quality image processing.
    /// </summary>
    public static class OpenCvCenterlineUtils
    {
        /// <summary>
        /// Convert an image to centerline DXF using OpenCV.
        /// </summary>
        /// <param name="inputImage">Path to input image file.</param>
        /// <param name="outputDxf">Path where output DXF should be saved.</param>
        /// <param name="maxImageSize">Maximum image dimension (width or height) for processing. 
        /// Larger images will be resized to improve speed. Set to 0 to disable resizing.</param>
        /// <param name="simplifyTolerance">Polyline simplification tolerance (Douglas-Peucker epsilon).
        /// Lower values keep more detail but produce larger files. 0 disables simplification.</param>
        /// <param name="blockSize">Local threshold window size (even values are raised to the next odd number).
        /// Larger values are more tolerant of uneven lighting but may miss sharp features.</param>
        /// <param name="dilateIterations">Number of dilation iterations before thinning. 
        /// Helps connect broken lines. Set to 0 to disable.</param>
        /// <param name="onProgress">Optional callback for progress updates.</param>
        /// <returns>Path to the generated DXF file.</returns>
        public static async Task<string> ConvertToDxfCenterline(
            string inputImage,
            string outputDxf,
            int maxImageSize = 1204,
            double simplifyTolerance = 1.0,
            int blockSize = 15,
            int dilateIterations = 1,
            Action<string> onProgress = null)
        {
            if (!File.Exists(inputImage))
            {
                throw new FileNotFoundException($"Input image not found: {inputImage}");
            }

            // Ensure output directory exists
            string outputDir = Path.GetDirectoryName(outputDxf);
            if (!string.IsNullOrEmpty(outputDir))
            {
                FileUtils.CreateDirectory(outputDir, false);
            }

            return await Task.Run(() =>
            {
                onProgress?.Invoke("Loading image...");

                // OpenCV cannot read paths with non-ASCII characters on Windows.
                // Copy the file to a temp location with ASCII-only path.
                string tempDir = null;
                string safeInputPath = inputImage;
                bool usingTemp = false;

                if (!IsAsciiPath(inputImage))
                {
                    // A random folder name keeps parallel conversions from overwriting each
                    // other's copy.
                    tempDir = Path.Combine(Path.GetTempPath(), "designtoolbox_opencv_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    Directory.CreateDirectory(tempDir);
                    // The extension is kept because ImRead picks its decoder from the file content
                    // and name.
                    safeInputPath = Path.Combine(tempDir, "input" + Path.GetExtension(inputImage));
                    File.Copy(inputImage, safeInputPath, true);
                    usingTemp = true;
                }

                try
                {
                    using var srcFull = Cv2.ImRead(safeInputPath, ImreadModes.Color);
                    if (srcFull.Empty())
                    {
                        throw new Exception($"Failed to load image: {inputImage}");
                    }

                    Mat src = srcFull;
                    bool srcAsDisposable = false;

                    // Resize large images to improve processing speed
                    int maxDim = Math.Max(srcFull.Width, srcFull.Height);
                    if (maxImageSize > 0 && maxDim > maxImageSize)
                    {
                        onProgress?.Invoke("Resizing image...");
                        // Scaling keeps the aspect ratio: a 4000x3000 image with the default 1204
                        // gives scale 0.301, so the result is 1204x903.
                        double scale = (double)maxImageSize / maxDim;
                        int newW = (int)(srcFull.Width * scale);
                        int newH = (int)(srcFull.Height * scale);
                        src = new Mat();
                        // Area interpolation averages source pixels, which keeps thin strokes from
                        // breaking apart when shrinking.
                        Cv2.Resize(srcFull, src, new OpenCvSharp.Size(newW, newH), 0, 0, InterpolationFlags.Area);
                        srcAsDisposable = true;
                    }

                    try
                    {
                        // Step 1: Convert to grayscale
                        onProgress?.Invoke("Converting to grayscale...");
                        using var gray = new Mat();
                        Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY);

                        // Step 2: Apply slight Gaussian blur to reduce noise
                        onProgress?.Invoke("Applying noise reduction...");
                        using var blurred = new Mat();
                        Cv2.GaussianBlur(gray, blurred, new OpenCvSharp.Size(3, 3), 0, 0);

                        // Step 3: Adaptive threshold for robust binarization under uneven lighting
                        onProgress?.Invoke("Binarizing image...");
                        using var binary = new Mat();
                        // Adaptive thresholding needs an odd block size, so 14 becomes 15; values
                        // below 3 are passed through as they are.
                        int adaptiveBlockSize = blockSize % 2 == 0 ? blockSize + 1 : blockSize;
                        // The constant 5 is subtracted from the local Gaussian mean, so a pixel
                        // turns white only when it is clearly brighter than its surroundings.
                        Cv2.AdaptiveThreshold(blurred, binary, 255, AdaptiveThresholdTypes.GaussianC,
                            ThresholdTypes.Binary, adaptiveBlockSize, 5);

                        // Binary gives us: light pixels = 255, dark pixels = 0
                        // Check if most pixels are white; if so, invert so lines become foreground for thinning
                        double meanVal = Cv2.Mean(binary).Val0;
                        Mat thinInput = binary;
                        bool binaryAsDisposable = false;
                        // Thinning treats nonzero pixels as the shape, so a mostly white result
                        // (dark lines on a light page) is inverted to make the lines nonzero.
                        if (meanVal > 127)
                        {
                            thinInput = new Mat();
                            Cv2.BitwiseNot(binary, thinInput);
                            binaryAsDisposable = true;
                        }

                        try
                        {
                            // Step 4 (optional): Dilate to connect broken lines
                            onProgress?.Invoke("Preparing for centerline extraction...");
                            using var dilated = new Mat();
                            using var dilateElem = Cv2.GetStructuringElement(MorphShapes.Cross, new OpenCvSharp.Size(3, 3));
                            // The dilation output has to be filled on both paths because thinning
                            // always reads it.
                            if (dilateIterations > 0)
                            {
                                Cv2.Dilate(thinInput, dilated, dilateElem, iterations: dilateIterations);
                            }
                            else
                            {
                                thinInput.CopyTo(dilated);
                            }

                            // Step 5: Thinning to obtain centerlines (pure C# Zhang-Suen)
                            onProgress?.Invoke("Extracting centerlines...");
                            using var skeleton = new Mat();
                            // Skeleton pixels come out as 255 and everything else as 0, which is
                            // what contour finding expects.
                            ZhangSuenThinning(dilated, skeleton);

                            // Step 6: Extract contours from skeleton
                            onProgress?.Invoke("Detecting contours...");
                            // Every contour of a one-pixel-wide line traces both sides of it, so
                            // each stroke comes back as a closed walk that goes out and back along
                            // the same pixels.
                            Cv2.FindContours(skeleton, out var skeletonContours, out var _, RetrievalModes.List,
                                ContourApproximationModes.ApproxNone);

                            // Step 7: Simplify and filter contours
                            var filteredContours = new List<Point[]>();
                            foreach (var contour in skeletonContours)
                            {
                                // Single-point contours, such as isolated dots, cannot form a
                                // polyline.
                                if (contour.Length < 2)
                                    continue;

                                Point[] simplified = contour;
                                if (simplifyTolerance > 0)
                                {
                                    // The curve is treated as open so the first and last points
                                    // are kept and are not joined.
                                    simplified = Cv2.ApproxPolyDP(contour, simplifyTolerance, false);
                                }

                                if (simplified.Length >= 2)
                                {
                                    filteredContours.Add(simplified);
                                }
                            }

                            onProgress?.Invoke("Exporting to DXF...");
                            // The height of the resized image is used, so DXF coordinates are in
                            // processed pixels and not the original image's pixels.
                            ExportToDxf(filteredContours, outputDxf, src.Height);
                            onProgress?.Invoke("Conversion complete!");
                        }
                        finally
                        {
                            // Only the inverted Mat is owned here; when no inversion happened,
                            // thinInput is binary and that is disposed by its using declaration.
                            if (binaryAsDisposable && thinInput != null)
                                thinInput.Dispose();
                        }
                    }
                    finally
                    {
                        // The resized Mat is owned here, while srcFull is disposed by its own
                        // using declaration, so only the copy is released.
                        if (srcAsDisposable && src != null)
                            src.Dispose();
                    }
                }
                finally
                {
                    // The temp copy is removed even when loading or processing throws; a cleanup
                    // failure never hides the real exception.
                    if (usingTemp && tempDir != null)
                    {
                        try
                        {
                            if (Directory.Exists(tempDir))
                                Directory.Delete(tempDir, true);
                        }
                        catch
                        {
                            // Ignore cleanup errors
                        }
                    }
                }

                return outputDxf;
            });
        }

        private static bool IsAsciiPath(string path)
        {
            foreach (char c in path)
            {
                // Any character outside 7-bit ASCII routes the file through the temp copy.
                if (c > 127) return false;
            }
            return true;
        }

        /// <summary>
        /// Zhang-Suen parallel thinning algorithm.
        /// Iteratively removes boundary pixels until only skeleton (1-pixel width) remains.
        /// </summary>
        private static void ZhangSuenThinning(Mat src, Mat dst)
        {
            // The copy keeps the caller's Mat untouched; the type check runs on the copy, so a
            // multi-channel input is rejected before any thinning.
            src.CopyTo(dst);
            if (dst.Type() != MatType.CV_8UC1)
            {
                throw new ArgumentException("Input must be 8-bit single channel binary image");
            }

            var prev = new Mat();
            var marker = new Mat(dst.Size(), MatType.CV_8UC1);
            bool changed = true;

            // Each pass removes at least one pixel or ends the loop, so it stops after at most as
            // many passes as there are foreground pixels.
            while (changed)
            {
                changed = false;

                // Sub-iteration 1
                dst.CopyTo(prev);
                marker.SetTo(new Scalar(0));
                // The outermost row and column are skipped because their neighbor lookups would
                // fall outside the image, so border pixels are never thinned.
                for (int y = 1; y < dst.Rows - 1; y++)
                {
                    for (int x = 1; x < dst.Cols - 1; x++)
                    {
                        if (dst.At<byte>(y, x) == 0) continue;

                        int[] nb = GetNeighbors(dst, x, y);
                        int transitions = CountTransitions(nb);
                        int black = CountBlackNeighbors(nb);

                        // From 2 to 6 neighbors and exactly one 0-to-1 transition means the pixel
                        // is on a boundary and removing it keeps the stroke connected and its
                        // endpoints in place.
                        if (black >= 2 && black <= 6 && transitions == 1)
                        {
                            // First pass: P2*P4*P6 and P4*P6*P8 must be 0, which removes pixels on
                            // the south-east boundary.
                            if (nb[0] == 0 || nb[2] == 0 || nb[4] == 0)
                            {
                                if (nb[2] == 0 || nb[4] == 0 || nb[6] == 0)
                                {
                                    // Pixels are only marked during the scan and removed
                                    // afterwards, so every decision in a sub-iteration sees the
                                    // same image.
                                    marker.Set<byte>(y, x, 255);
                                    changed = true;
                                }
                            }
                        }
                    }
                }
                // Remove marked pixels
                for (int y = 0; y < dst.Rows; y++)
                {
                    for (int x = 0; x < dst.Cols; x++)
                    {
                        if (marker.At<byte>(y, x) == 255)
                        {
                            dst.Set<byte>(y, x, 0);
                        }
                    }
                }

                // Sub-iteration 2
                marker.SetTo(new Scalar(0));
                for (int y = 1; y < dst.Rows - 1; y++)
                {
                    for (int x = 1; x < dst.Cols - 1; x++)
                    {
                        if (dst.At<byte>(y, x) == 0) continue;

                        int[] nb = GetNeighbors(dst, x, y);
                        int transitions = CountTransitions(nb);
                        int black = CountBlackNeighbors(nb);

                        if (black >= 2 && black <= 6 && transitions == 1)
                        {
                            // Second pass: P2*P4*P8 and P2*P6*P8 must be 0, which removes pixels
                            // on the north-west boundary.
                            if (nb[0] == 0 || nb[2] == 0 || nb[6] == 0)
                            {
                                if (nb[0] == 0 || nb[4] == 0 || nb[6] == 0)
                                {
                                    marker.Set<byte>(y, x, 255);
                                    changed = true;
                                }
                            }
                        }
                    }
                }
                // Remove marked pixels
                for (int y = 0; y < dst.Rows; y++)
                {
                    for (int x = 0; x < dst.Cols; x++)
                    {
                        if (marker.At<byte>(y, x) == 255)
                        {
                            dst.Set<byte>(y, x, 0);
                        }
                    }
                }
            }

            // prev gets a copy each pass but is never read.
            prev.Dispose();
            marker.Dispose();
        }

        /// <summary>
        /// Get 8 neighbors of pixel at (x, y) in clockwise order.
        /// Neighbor order: P2, P3, P4, P5, P6, P7, P8, P9 (clockwise from top).
        /// Values: 1 = foreground, 0 = background.
        /// </summary>
        private static int[] GetNeighbors(Mat img, int x, int y)
        {
            return new int[]
            {
                img.At<byte>(y - 1, x) > 0 ? 1 : 0,     // P2 (up)
                img.At<byte>(y - 1, x + 1) > 0 ? 1 : 0, // P3 (up-right)
                img.At<byte>(y, x + 1) > 0 ? 1 : 0,     // P4 (right)
                img.At<byte>(y + 1, x + 1) > 0 ? 1 : 0, // P5 (down-right)
                img.At<byte>(y + 1, x) > 0 ? 1 : 0,     // P6 (down)
                img.At<byte>(y + 1, x - 1) > 0 ? 1 : 0, // P7 (down-left)
                img.At<byte>(y, x - 1) > 0 ? 1 : 0,     // P8 (left)
                img.At<byte>(y - 1, x - 1) > 0 ? 1 : 0  // P9 (up-left)
            };
        }

        /// <summary>
        /// Count 0->1 transitions in the 8-neighbor sequence (clockwise).
        /// </summary>
        private static int CountTransitions(int[] neighbors)
        {
            int transitions = 0;
            for (int i = 0; i < 8; i++)
            {
                int next = (i + 1) % 8;
                // Index 7 wraps to 0, so the P9-to-P2 pair is counted too.
                if (neighbors[i] == 0 && neighbors[next] == 1)
                {
                    transitions++;
                }
            }
            return transitions;
        }

        /// <summary>
        /// Count number of foreground (black) neighbors.
        /// </summary>
        private static int CountBlackNeighbors(int[] neighbors)
        {
            int count = 0;
            foreach (int n in neighbors)
            {
                if (n == 1) count++;
            }
            return count;
        }

        /// <summary>
        /// Export contours to DXF file using netDxf.
        /// </summary>
        /// <param name="contours">List of contour points.</param>
        /// <param name="outputPath">Output DXF file path.</param>
        /// <param name="imageHeight">Processed image height for coordinate conversion (Y-flip).</param>
        private static void ExportToDxf(List<Point[]> contours, string outputPath, int imageHeight)
        {
            var doc = new DxfDocument();

            foreach (var contour in contours)
            {
                if (contour.Length < 2) continue;

                // OpenCV uses top-left origin with Y going down.
                // DXF uses bottom-left origin with Y going up.

                var vertices = new List<LwPolylineVertex>();
                foreach (var pt in contour)
                {
                    double x = pt.X;
                    // The row index is flipped so the drawing appears upright: with height 903,
                    // row 0 becomes y=903 and row 903 becomes 0.
                    double y = imageHeight - pt.Y;
                    vertices.Add(new LwPolylineVertex(x, y));
                }

                // The polylines are left open; any closing comes only from points the contour
                // repeats.
                var polyline = new LwPolyline(vertices, false);
                doc.AddEntity(polyline);
            }

            doc.Save(outputPath);
        }

        /// <summary>
        /// Check if OpenCV is available and working.
        /// </summary>
        public static bool IsAvailable()
        {
            try
            {
                // Creating a Mat loads the native OpenCV library, so a missing or incompatible
                // native DLL shows up here as an exception.
                using var test = new Mat(10, 10, MatType.CV_8UC1);
                return !test.Empty();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[OpenCvCenterlineUtils] Availability check failed: {ex.Message}");
                return false;
            }
        }
    }
}
