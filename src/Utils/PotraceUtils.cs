/*
 * Converts raster images into DXF vector drawings by running external tracing tools that ship in a
 * tools folder beside the application. There are two pipelines. The filled one writes a possibly
 * downscaled BMP, runs mkbitmap to get a PBM, then runs potrace. The centerline one does
 * grayscale, Otsu thresholding, neighbour filtering and morphological closing in process, writes
 * its own PBM, then runs autotrace with several argument styles. Both work in a private temp
 * folder that is deleted afterwards, copy the tool's DXF to the caller's path, and can write a
 * Douglas-Peucker simplified copy next to it. Tool paths come from a lazily built, lock-guarded
 * static directory, and every tool runs through RunProcessAsync, which finishes with the exit code
 * and captured error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// Local tool utilities for image-to-DXF vectorization.
    /// Supports potrace (filled/outline) and autotrace (centerline/stroke).
    /// </summary>
    public class PotraceUtils
    {
        // Thread-safe lock for ToolDir initialization
        private static readonly object _toolDirLock = new object();
        /// <summary>
        /// Cached tool directory: null until ToolDir is first read, then assigned once under the
        /// lock and reused for the rest of the process.
        /// </summary>
        private static string _toolDir;

        /// <summary>
        /// Original tool directory path (may contain non-ASCII characters).
        /// </summary>
        private static string OriginalToolDir =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");

        /// <summary>
        /// Tool directory for Process.Start. If the original path contains non-ASCII
        /// characters (e.g. Chinese), copies tools to an ASCII-safe location because
        /// Process.Start with UseShellExecute=false can fail with non-ASCII paths.
        /// </summary>
        private static string ToolDir
        {
            get
            {
                // Lock-free fast path once the directory is known; the lock is only entered during
                // first use.
                if (_toolDir != null)
                    return _toolDir;

                lock (_toolDirLock)
                {
                    // Checked again inside the lock because another thread may have finished setup
                    // while this one waited, which would otherwise repeat the copy.
                    if (_toolDir != null)
                        return _toolDir;

                    var originalDir = OriginalToolDir;
                    // If the copy throws, _toolDir is never assigned, so the exception reaches the
                    // caller and the next read of ToolDir tries the whole setup again.
                    if (ContainsNonAscii(originalDir))
                    {
                        var asciiSafeDir = GetAsciiSafeToolDir();
                        EnsureToolsCopied(originalDir, asciiSafeDir);
                        _toolDir = asciiSafeDir;
                    }
                    else
                    {
                        _toolDir = originalDir;
                    }

                    return _toolDir;
                }
            }
        }

        /// <summary>
        /// Each of these three paths reads ToolDir, so evaluating any of them can trigger the
        /// one-time resolution and file copy.
        /// </summary>
        private static string PotracePath => Path.Combine(ToolDir, "potrace.exe");

        private static string MkbitmapPath => Path.Combine(ToolDir, "mkbitmap.exe");

        private static string AutotracePath => Path.Combine(ToolDir, "autotrace.exe");

        /// <summary>
        /// Check if required tools are available in the original tools directory.
        /// Checks the original path (ToolDir may be a temp-copied directory).
        /// </summary>
        public static bool IsToolsAvailable()
        {
            // Looks only at the original folder, so checking availability never triggers the copy;
            // both tools are required because the filled pipeline runs both.
            var origDir = OriginalToolDir;
            return File.Exists(Path.Combine(origDir, "potrace.exe"))
                && File.Exists(Path.Combine(origDir, "mkbitmap.exe"));
        }

        /// <summary>
        /// Check if autotrace is available in the original tools directory.
        /// Checks the original path (ToolDir may be a temp-copied directory).
        /// </summary>
        public static bool IsAutotraceAvailable()
        {
            var origDir = OriginalToolDir;
            // If autotrace is missing from the original folder, the check falls back to
            // AutotracePath; reading it resolves ToolDir, which may start the copy, and it
            // succeeds when the file is present in whichever folder ToolDir ends up being.
            return File.Exists(Path.Combine(origDir, "autotrace.exe"))
                || File.Exists(AutotracePath);
        }

        /// <summary>
        /// Check if a string contains any non-ASCII characters (value > 127).
        /// </summary>
        private static bool ContainsNonAscii(string path)
        {
            // Any UTF-16 code unit above 127 counts, so a base directory under a folder with
            // Chinese characters returns true.
            return path.Any(c => c > 127);
        }

        /// <summary>
        /// Returns an ASCII-safe directory for tools:
        /// %LOCALAPPDATA%\DesignToolbox\tools
        /// Falls back to C:\DesignToolbox_tools if even that path is non-ASCII.
        /// </summary>
        private static string GetAsciiSafeToolDir()
        {
            // Local application data folder with two fixed subfolders appended; used only when the
            // resulting path is itself pure ASCII.
            var localAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesignToolbox", "tools");

            if (!ContainsNonAscii(localAppData))
                return localAppData;

            // Fixed drive-root fallback; EnsureToolsCopied creates it if it does not exist.
            return @"C:\DesignToolbox_tools";
        }

        /// <summary>
        /// Copy tools to the ASCII-safe directory. Only copies if files don't
        /// exist or the source is newer.
        /// </summary>
        private static void EnsureToolsCopied(string sourceDir, string destDir)
        {
            // Does nothing if the folder already exists, so repeated runs reuse the earlier copy.
            Directory.CreateDirectory(destDir);

            // The list can hold a name twice, for example if a DLL name repeats with different
            // case; the loop below removes repeats case-insensitively.
            var filesToCopy = new List<string>();

            // Well-known tool executables
            filesToCopy.AddRange(new[] { "potrace.exe", "mkbitmap.exe", "autotrace.exe" });

            // Discover bundled DLLs dynamically from source directory
            if (Directory.Exists(sourceDir))
            {
                // If the DLL scan fails, the failure is only traced and copying goes on with just
                // the three executables.
                try
                {
                    var sourceDlls = Directory.GetFiles(sourceDir, "*.dll")
                        .Select(Path.GetFileName);
                    filesToCopy.AddRange(sourceDlls);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[PotraceUtils] DLL scan failed: {ex.Message}");
                }
            }

            // Windows file names ignore case, so "Foo.dll" and "foo.dll" are copied once.
            foreach (var fileName in filesToCopy.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var sourcePath = Path.Combine(sourceDir, fileName);
                var destPath = Path.Combine(destDir, fileName);

                // Names with no file in the source, such as an autotrace.exe that was never
                // bundled, are skipped without error.
                if (File.Exists(sourcePath))
                {
                    var shouldCopy = false;

                    if (!File.Exists(destPath))
                    {
                        shouldCopy = true;
                    }
                    else
                    {
                        var sourceInfo = new FileInfo(sourcePath);
                        var destInfo = new FileInfo(destPath);
                        // Recopies when the sizes differ or the source is newer; a destination of
                        // the same size that is as new or newer is kept as is.
                        if (sourceInfo.Length != destInfo.Length || sourceInfo.LastWriteTimeUtc > destInfo.LastWriteTimeUtc)
                        {
                            shouldCopy = true;
                        }
                    }

                    // overwrite is true so a stale copy is replaced in place.
                    if (shouldCopy)
                        File.Copy(sourcePath, destPath, overwrite: true);
                }
            }
        }

        /// <summary>
        /// Convert image to filled vector DXF using potrace (for clean binary silhouettes).
        /// Best for: logos with clear filled regions, clean edges, large flat areas.
        /// </summary>
        /// <param name="inputImage">Path to input image (JPG/PNG/BMP, etc.)</param>
        /// <param name="outputDxf">Path for output DXF file</param>
        /// <param name="turdsize">Filter speckles smaller than this size (default: 10)</param>
        /// <param name="alphamax">Corner threshold 0-1.3333 (default: 1.0)</param>
        /// <param name="opttolerance">Optimize curve tolerance (default: 0.2)</param>
        /// <param name="unit">DXF unit scale factor 1-4 (default: 3 for high precision)</param>
        /// <param name="simplifyTolerance">Douglas-Peucker tolerance for point
        /// simplification. 0 = disabled. Reduces vertex count while preserving shape.
        /// Recommended range: 0.5-2.0 for typical noisy traces.</param>
        /// <param name="maxImageSize">Maximum image dimension in pixels (default: 1204).
        /// Images larger than this are downscaled before tracing. Downsampling averages
        /// pixels, eliminating scanner jpeg artifacts and noise. Set to 0 to disable.</param>
        /// <param name="onProgress">Progress callback</param>
        /// <returns>Output DXF path</returns>
        public static async Task<string> ConvertToDxf(
            string inputImage,
            string outputDxf,
            int turdsize = 10,
            double alphamax = 1.0,
            double opttolerance = 0.2,
            int unit = 3,
            double simplifyTolerance = 0,
            int maxImageSize = 1204,
            Action<string> onProgress = null)
        {
            // Checked before the temp folder is created, so a missing tool leaves nothing to clean
            // up.
            if (!IsToolsAvailable())
                throw new FileNotFoundException("potrace.exe or mkbitmap.exe not found in tools/ directory.");

            if (!File.Exists(inputImage))
                throw new FileNotFoundException($"Input image not found: {inputImage}");

            // Step 1: Create temp directory
            var tempDir = Path.Combine(Path.GetTempPath(), "potrace_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // The folder name is "potrace_" plus the first 8 hex digits of a new GUID, so
            // concurrent conversions never share input.bmp, input.pbm or output.dxf.
            Directory.CreateDirectory(tempDir);

            // Every step inside may throw; the finally block still removes the temp folder, and
            // the exception then reaches the caller.
            try
            {
                // Step 2: Convert input to BMP
                onProgress?.Invoke("Converting image to BMP...");
                // Downscaling happens here, before mkbitmap, so every later step works on at most
                // maxImageSize pixels per side.
                var bmpFile = ConvertToBmp(inputImage, tempDir, maxImageSize);

                // Step 3: Run mkbitmap (bitmap -> PBM with preprocessing)
                onProgress?.Invoke("Running mkbitmap preprocessing...");
                // mkbitmap gets only the input and output paths, so it runs with its default
                // filtering and threshold.
                var pbmFile = await RunMkbitmap(bmpFile, tempDir);

                // Step 4: Run potrace (PBM -> DXF)
                onProgress?.Invoke("Running potrace vectorization...");
                // RunPotrace copies its result to outputDxf and returns that path, so tempDxf
                // actually names the caller's file, which survives deletion of the temp folder.
                var tempDxf = await RunPotrace(pbmFile, outputDxf, turdsize, alphamax, opttolerance, unit);

                // Step 5: Optional post-processing
                if (simplifyTolerance > 0)
                {
                    onProgress?.Invoke("Simplifying DXF...");
                    // For "out\logo.dxf" this gives "out\logo_simplified.dxf"; the unsimplified
                    // potrace output stays at outputDxf.
                    var simplifiedDxf = Path.Combine(Path.GetDirectoryName(outputDxf), Path.GetFileNameWithoutExtension(outputDxf) + "_simplified.dxf");
                    SimplifyDxf(tempDxf, simplifiedDxf, simplifyTolerance);
                    // The simplified path is returned in place of outputDxf.
                    return simplifiedDxf;
                }

                onProgress?.Invoke("Conversion complete!");
                return tempDxf;
            }
            finally
            {
                // Cleanup temp files
                try
                {
                    // Cleanup errors are only traced, so they never replace the returned path or
                    // the exception already in flight.
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, recursive: true);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[PotraceUtils] Temp cleanup error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Convert image to centerline vector DXF using autotrace.
        /// Best for: engraving purchased templates, decorative borders, patterns where
        /// only the lines matter (not filled regions).
        /// </summary>
        /// <param name="inputImage">Path to input image (JPG/PNG/BMP, etc.)</param>
        /// <param name="outputDxf">Path for output DXF file</param>
        /// <param name="simplifyTolerance">Douglas-Peucker tolerance for point
        /// simplification. 0 = disabled.</param>
        /// <param name="onProgress">Progress callback</param>
        /// <returns>Output DXF path</returns>
        public static async Task<string> ConvertToDxfCenterline(
            string inputImage,
            string outputDxf,
            int denoise = 10,
            int closeIterations = 3,
            double simplifyTolerance = 0,
            int maxImageSize = 1204,
            Action<string> onProgress = null)
        {
            // Unlike the filled pipeline, only autotrace is needed, because all bitmap
            // preprocessing here runs in process.
            if (!IsAutotraceAvailable())
                throw new FileNotFoundException("autotrace.exe not found in tools/ directory.");

            if (!File.Exists(inputImage))
                throw new FileNotFoundException($"Input image not found: {inputImage}");

            // Same per-call temp folder scheme as the filled pipeline, with an "autotrace_"
            // prefix.
            var tempDir = Path.Combine(Path.GetTempPath(), "autotrace_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tempDir);

            try
            {
                onProgress?.Invoke("Preprocessing for centerline...");
                // denoise sets the strength of the neighbour filter, and closeIterations is
                // reduced to 1–3 closing passes.
                var pbmFile = PreprocessCenterlineToPbm(inputImage, tempDir, maxImageSize, denoise, closeIterations);

                onProgress?.Invoke("Running autotrace centerline...");
                // Like RunPotrace, this returns the caller's outputDxf path after copying the tool
                // output there.
                var tempDxf = await RunAutotrace(pbmFile, outputDxf);

                if (simplifyTolerance > 0)
                {
                    onProgress?.Invoke("Simplifying DXF...");
                    var simplifiedDxf = Path.Combine(Path.GetDirectoryName(outputDxf), Path.GetFileNameWithoutExtension(outputDxf) + "_simplified.dxf");
                    SimplifyDxf(tempDxf, simplifiedDxf, simplifyTolerance);
                    return simplifiedDxf;
                }

                onProgress?.Invoke("Conversion complete!");
                return tempDxf;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(tempDir))
                        Directory.Delete(tempDir, recursive: true);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[PotraceUtils] Temp cleanup error: {ex.Message}");
                }
            }
        }

        // ========== Private helper methods ==========

        private static string ConvertToBmp(string input, string tempDir, int maxImageSize)
        {
            // A fixed name is safe because the folder is unique to this call.
            var bmpFile = Path.Combine(tempDir, "input.bmp");
            // Disposing in using releases the source image file once the BMP has been saved.
            using (var original = new Bitmap(input))
            {
                // working points at the original unless a resized copy is made; disposeWorking
                // records that this method owns the copy, so the original is only disposed by the
                // using block.
                Bitmap working = original;
                bool disposeWorking = false;

                // Downsample if image exceeds maxImageSize
                int maxDim = Math.Max(original.Width, original.Height);
                // Scales by the longer side and keeps the aspect ratio; for 3000×2000 with a limit
                // of 1204 the scale is 0.4013, giving 1204×802 after truncation. A limit of 0 or
                // less turns this off.
                if (maxImageSize > 0 && maxDim > maxImageSize)
                {
                    double scale = (double)maxImageSize / maxDim;
                    int newW = (int)(original.Width * scale);
                    int newH = (int)(original.Height * scale);

                    var resized = new Bitmap(newW, newH);
                    using (var g = Graphics.FromImage(resized))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(original, 0, 0, newW, newH);
                    }
                    working = resized;
                    disposeWorking = true;
                }

                // Saved before either bitmap is released; mkbitmap reads this file next.
                working.Save(bmpFile, ImageFormat.Bmp);

                if (disposeWorking)
                    working.Dispose();
            }
            return bmpFile;
        }

        /// <summary>
        /// Treats both a nonzero exit code and a missing output file as failure, and puts any
        /// captured tool text in the exception message.
        /// </summary>
        private static async Task<string> RunMkbitmap(string bmpFile, string tempDir)
        {
            var pbmFile = Path.Combine(tempDir, "input.pbm");
            // Both paths are wrapped in double quotes so temp paths that contain spaces stay
            // single arguments.
            var arguments = $"\"{bmpFile}\" -o \"{pbmFile}\"";

            var (exitCode, stderr) = await RunProcessAsync(MkbitmapPath, arguments);
            if (exitCode != 0)
                throw new Exception($"mkbitmap failed with exit code: {exitCode}" + (string.IsNullOrEmpty(stderr) ? "" : "\n" + stderr));

            if (!File.Exists(pbmFile))
                throw new FileNotFoundException($"mkbitmap did not produce output file: {pbmFile}");

            return pbmFile;
        }

        /// <summary>
        /// Output goes into the temp folder first and is then copied to the caller's path, so a
        /// failed run never touches an existing outputDxf.
        /// </summary>
        private static async Task<string> RunPotrace(string pbmFile, string outputDxf, int turdsize, double alphamax, double opttolerance, int unit)
        {
            // Ensure output directory exists
            FileUtils.CreateDirectory(Path.GetDirectoryName(outputDxf), false);

            // potrace writes DXF to a temp location first
            var tempDxf = Path.Combine(Path.GetDirectoryName(pbmFile), "output.dxf");

            // InvariantCulture keeps '.' as the decimal separator on every locale, so opttolerance
            // 0.2 is always "0.2" and alphamax 1.0 is written as "1".
            var arguments = string.Format(
                CultureInfo.InvariantCulture,
                "\"{0}\" -b dxf -t {1} -a {2} -O {3} -u {4} -o \"{5}\"",
                pbmFile,
                turdsize,
                alphamax,
                opttolerance,
                unit,
                tempDxf);

            // A nonzero exit throws with the tool's text attached; a zero exit without a file is
            // caught by the next check.
            var (exitCode, stderr) = await RunProcessAsync(PotracePath, arguments);
            if (exitCode != 0)
                throw new Exception($"potrace failed with exit code: {exitCode}" + (string.IsNullOrEmpty(stderr) ? "" : "\n" + stderr));

            if (!File.Exists(tempDxf))
                throw new FileNotFoundException($"potrace did not produce output file: {tempDxf}");

            // Copy to final output location
            File.Copy(tempDxf, outputDxf, overwrite: true);

            // Returns the caller's path, not the temp one, because the temp folder is deleted once
            // the conversion returns.
            return outputDxf;
        }

        /// <summary>
        /// Tries each command-line form in turn and returns after the first that both exits with 0
        /// and leaves a DXF behind.
        /// </summary>
        private static async Task<string> RunAutotrace(string pbmFile, string outputDxf)
        {
            FileUtils.CreateDirectory(Path.GetDirectoryName(outputDxf), false);

            // Shares the temp folder that PreprocessCenterlineToPbm wrote to, so output.dxf sits
            // beside the PBM.
            var tempDxf = Path.Combine(Path.GetDirectoryName(pbmFile), "output.dxf");

            // Try several argument styles, since autotrace builds differ in
            // which option syntax they accept (single-dash or double-dash).
            var argumentCandidates = new[]
            {
                string.Format(
                    CultureInfo.InvariantCulture,
                    "-input-format INVALID -centerline -output-format dxf -output-file \"{0}\" \"{1}\"",
                    tempDxf,
                    pbmFile),
                string.Format(
                    CultureInfo.InvariantCulture,
                    "--input-format INVALID --centerline --output-format dxf --output-file \"{0}\" \"{1}\"",
                    tempDxf,
                    pbmFile),
                string.Format(
                    CultureInfo.InvariantCulture,
                    "\"{0}\" -centerline -output-format dxf -output-file \"{1}\"",
                    pbmFile,
                    tempDxf),
                string.Format(
                    CultureInfo.InvariantCulture,
                    "\"{0}\" --centerline --output-format dxf --output-file \"{1}\"",
                    pbmFile,
                    tempDxf),
                string.Format(
                    CultureInfo.InvariantCulture,
                    "-centerline -output-format dxf -output-file \"{0}\" \"{1}\"",
                    tempDxf,
                    pbmFile),
                string.Format(
                    CultureInfo.InvariantCulture,
                    "--centerline --output-format dxf --output-file \"{0}\" \"{1}\"",
                    tempDxf,
                    pbmFile)
            };

            // Only the last attempt's error is kept, so the final exception describes the last
            // candidate tried.
            string lastError = "";
            // Candidates run in array order; the first two put an explicit input-format option
            // before the output options, and the rest leave it out and differ in argument order
            // and single or double dashes.
            foreach (var arguments in argumentCandidates)
            {
                // A file left by an earlier attempt is removed so it cannot count as this
                // attempt's output; if the delete fails it is ignored and the old file stays.
                if (File.Exists(tempDxf))
                {
                    try { File.Delete(tempDxf); } catch { }
                }

                var (exitCode, stderr) = await RunProcessAsync(AutotracePath, arguments);
                // Both conditions are required, so a tool that prints usage and exits with 0
                // without writing a file moves on to the next candidate.
                if (exitCode == 0 && File.Exists(tempDxf))
                {
                    File.Copy(tempDxf, outputDxf, overwrite: true);
                    return outputDxf;
                }

                // The stderr value already falls back to stdout inside RunProcessAsync; when both
                // are empty the message becomes "exitCode=N".
                lastError = string.IsNullOrEmpty(stderr) ? $"exitCode={exitCode}" : stderr;
            }

            // Reached only after all six argument forms have failed.
            throw new Exception($"autotrace failed: {lastError}");
        }

        /// <summary>
        /// Produces a binary PBM from the image with the steps in this order: downscale, 24bpp RGB,
        /// grayscale, Otsu threshold, neighbour filter, closing, then write.
        /// </summary>
        private static string PreprocessCenterlineToPbm(string inputImage, string tempDir, int maxImageSize, int denoise, int closeIterations)
        {
            // The name differs from the filled pipeline's input.pbm, although each pipeline
            // already has its own temp folder.
            var pbmFile = Path.Combine(tempDir, "input_centerline.pbm");

            using (var original = new Bitmap(inputImage))
            {
                Bitmap working = original;
                bool disposeWorking = false;

                // Downsample if image exceeds maxImageSize
                int maxDim = Math.Max(original.Width, original.Height);
                // Same downscale rule as ConvertToBmp, but the copy is created directly as 24bpp
                // RGB, so the reformat step below is skipped for resized images.
                if (maxImageSize > 0 && maxDim > maxImageSize)
                {
                    double scale = (double)maxImageSize / maxDim;
                    int newW = (int)(original.Width * scale);
                    int newH = (int)(original.Height * scale);

                    var resized = new Bitmap(newW, newH, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(resized))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(original, 0, 0, newW, newH);
                    }
                    working = resized;
                    disposeWorking = true;
                }

                // Ensure 24bpp RGB format for LockBits
                if (working.PixelFormat != PixelFormat.Format24bppRgb)
                {
                    // Images that were not resized keep their own format, such as 32bpp ARGB or
                    // indexed; redrawing into 24bpp lets the loop below read exactly 3 bytes per
                    // pixel.
                    var reformatted = new Bitmap(working.Width, working.Height, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(reformatted))
                    {
                        g.DrawImage(working, 0, 0, working.Width, working.Height);
                    }
                    // Disposes only a resized copy this method owns, never the original, which the
                    // using block owns.
                    if (disposeWorking)
                        working.Dispose();
                    working = reformatted;
                    disposeWorking = true;
                }

                int w = working.Width;
                int h = working.Height;

                // Lock bits for fast pixel access
                var gray = new byte[w * h];
                var rect = new Rectangle(0, 0, w, h);
                // The lock format matches the bitmap's format, so no conversion takes place and
                // the buffer layout is fixed at B, G, R per pixel.
                var bmpData = working.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

                try
                {
                    // Rows are padded to a multiple of 4 bytes, so a 5-pixel row holds 15 pixel
                    // bytes and has a stride of 16; rows are therefore indexed by stride, not by
                    // w*3.
                    int stride = bmpData.Stride;
                    var pixels = new byte[stride * h];
                    // Copies the whole locked buffer at once, padding included; the indexing below
                    // never reads the padding bytes.
                    Marshal.Copy(bmpData.Scan0, pixels, 0, pixels.Length);

                    int idx = 0;
                    for (int y = 0; y < h; y++)
                    {
                        int rowStart = y * stride;
                        for (int x = 0; x < w; x++)
                        {
                            // 24bpp GDI+ pixels are stored blue first, then green, then red.
                            int px = rowStart + x * 3;
                            byte b = pixels[px];
                            byte gr = pixels[px + 1];
                            byte r = pixels[px + 2];
                            // Integer luma with weights 30/59/11 that add up to 100; pure red
                            // (255,0,0) gives 7650/100 = 76, and white gives 255.
                            gray[idx++] = (byte)((r * 30 + gr * 59 + b * 11) / 100);
                        }
                    }
                }
                finally
                {
                    // Unlocked in finally so the bitmap is released even if the copy throws.
                    working.UnlockBits(bmpData);
                }

                // Otsu adaptive threshold
                int threshold = ComputeOtsuThreshold(gray);

                // Binarize: dark = foreground (true)
                var black = new bool[w * h];
                // Only values strictly below the threshold become foreground; a pixel exactly at
                // the threshold gray level counts as background.
                for (int i = 0; i < gray.Length; i++)
                    black[i] = gray[i] < threshold;

                // Majority filter for anti-aliasing removal
                if (denoise > 0)
                {
                    // Skipped when denoise is 0 or less; otherwise the count needed to set a pixel
                    // grows with denoise.
                    black = MajorityFilter(black, w, h, denoise);
                }

                // Close operation: dilate then erode (bridge small gaps)
                // closeIterations is mapped to 1-3 passes
                int closePasses = NormalizeCloseIterations(closeIterations);
                // closePasses is never below 1, so at least one close pass runs even when
                // closeIterations is 0 or negative.
                for (int pass = 0; pass < closePasses; pass++)
                {
                    // Dilating first, then eroding, bridges gaps up to two pixels wide in a
                    // one-pixel line: "##..##" becomes continuous, and the line's width returns to
                    // one pixel.
                    black = Dilate(black, w, h);
                    black = Erode(black, w, h);
                }

                // Write PBM (P4, binary bitmap format)
                WritePbm(pbmFile, black, w, h);

                // Releases the owned 24bpp copy; the original is released by the using block.
                if (disposeWorking)
                    working.Dispose();
            }

            return pbmFile;
        }

        /// <summary>
        /// Normalize close iterations parameter.
        /// 
        /// 语义:
        /// 0-3 -> 1 pass (smallest gap closing, preserves thin lines)
        /// 4-6 -> 2 passes (gentle bridging for screen drawings)
        /// 7-10 -> 3 passes (full bridging for scanned prints with wider gaps)
        /// </summary>
        private static int NormalizeCloseIterations(int closeIterations)
        {
            // For example, 0 or negatives give 1 pass, 5 gives 2, and 10 or 50 give 3.
            if (closeIterations <= 3) return 1;
            if (closeIterations <= 6) return 2;
            return 3;
        }

        /// <summary>
        /// Builds a 256-bin histogram and picks the t that maximizes between-class variance, with
        /// the background being values ≤ t. If no t gives positive variance, 128 is returned: a
        /// uniform image of gray 200 reaches wF = 0 at t = 200 first, and an empty array never gets
        /// wB above 0.
        /// </summary>
        private static int ComputeOtsuThreshold(byte[] gray)
        {
            var histogram = new int[256];
            for (int i = 0; i < gray.Length; i++)
                histogram[gray[i]]++;

            int total = gray.Length;
            double sum = 0;
            for (int t = 0; t < 256; t++)
                sum += t * histogram[t];

            double sumB = 0;
            int wB = 0, wF = 0;
            double maxVariance = 0;
            int threshold = 128;

            for (int t = 0; t < 256; t++)
            {
                wB += histogram[t];
                if (wB == 0) continue;
                wF = total - wB;
                // Once every pixel is in the background class, no higher t can split the image, so
                // the scan stops.
                if (wF == 0) break;

                sumB += t * histogram[t];
                double mB = sumB / wB;
                double mF = (sum - sumB) / wF;
                // Left unnormalized, which picks the same t; the double cast keeps wB*wF from
                // overflowing int, since a 1204×1204 image has 1.45M pixels and the product can
                // reach about 5.2e11.
                double variance = (double)wB * wF * (mB - mF) * (mB - mF);

                if (variance > maxVariance)
                {
                    maxVariance = variance;
                    threshold = t;
                }
            }

            return threshold;
        }

        /// <summary>
        /// A pixel becomes foreground when at least minNeighbors pixels in its 3×3 window are
        /// foreground, counting itself and ignoring positions outside the image. With a threshold
        /// of 1 this spreads foreground like a dilation; with 2 a lone dark pixel disappears, but a
        /// light pixel next to two dark ones turns dark.
        /// </summary>
        private static bool[] MajorityFilter(bool[] src, int w, int h, int denoise)
        {
            // For example, denoise 3 gives 1, the default 10 gives 2, and 20 gives 3.
            int minNeighbors = denoise <= 5 ? 1 : (denoise <= 15 ? 2 : 3);
            var dst = new bool[src.Length];

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int count = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= h) continue;
                        int rowOff = ny * w;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int nx = x + dx;
                            if (nx < 0 || nx >= w) continue;
                            if (src[rowOff + nx]) count++;
                        }
                    }
                    // The window count includes the centre pixel, so at a threshold of 2 a
                    // foreground pixel needs only one foreground neighbour to stay.
                    dst[y * w + x] = count >= minNeighbors;
                }
            }

            return dst;
        }

        /// <summary>
        /// Sets a pixel if any pixel in its 3×3 window is set; positions outside the image are
        /// ignored, so the edges grow only inward.
        /// </summary>
        private static bool[] Dilate(bool[] src, int w, int h)
        {
            var dst = new bool[src.Length];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    bool found = false;
                    // Stops scanning rows once a set pixel is found; the inner break ends the
                    // current row.
                    for (int dy = -1; dy <= 1 && !found; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= h) continue;
                        int rowOff = ny * w;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int nx = x + dx;
                            if (nx < 0 || nx >= w) continue;
                            if (src[rowOff + nx]) { found = true; break; }
                        }
                    }
                    dst[y * w + x] = found;
                }
            }
            return dst;
        }

        /// <summary>
        /// Keeps a pixel only if all nine pixels in its 3×3 window lie inside the image and are
        /// set, so every pixel on the outer border always comes out cleared.
        /// </summary>
        private static bool[] Erode(bool[] src, int w, int h)
        {
            var dst = new bool[src.Length];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    bool allBlack = true;
                    for (int dy = -1; dy <= 1 && allBlack; dy++)
                    {
                        int ny = y + dy;
                        // A window row outside the image counts as background.
                        if (ny < 0 || ny >= h) { allBlack = false; break; }
                        int rowOff = ny * w;
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int nx = x + dx;
                            if (nx < 0 || nx >= w) { allBlack = false; break; }
                            if (!src[rowOff + nx]) { allBlack = false; break; }
                        }
                    }
                    dst[y * w + x] = allBlack;
                }
            }
            return dst;
        }

        /// <summary>
        /// Writes binary PBM (P4): an ASCII header "P4\n{w} {h}\n", then each row packed 8 pixels
        /// per byte with the most significant bit first, where 1 means black, as the format
        /// requires.
        /// </summary>
        private static void WritePbm(string path, bool[] black, int w, int h)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                byte[] header = Encoding.ASCII.GetBytes($"P4\n{w} {h}\n");
                fs.Write(header, 0, header.Length);

                // Each row rounds up to whole bytes; w = 10 needs 2 bytes, and pixel 9 lands in
                // byte 1, bit 6.
                var rowBytes = new byte[(w + 7) / 8];
                for (int y = 0; y < h; y++)
                {
                    // The row buffer is reused, so it must be zeroed or bits from the previous row
                    // would carry over.
                    Array.Clear(rowBytes, 0, rowBytes.Length);
                    for (int x = 0; x < w; x++)
                    {
                        if (black[y * w + x])
                        {
                            int byteIdx = x / 8;
                            int bitIdx = 7 - (x % 8);
                            rowBytes[byteIdx] |= (byte)(1 << bitIdx);
                        }
                    }
                    fs.Write(rowBytes, 0, rowBytes.Length);
                }
            }
        }

        /// <summary>
        /// Starts the process and returns a task that completes from the Exited event with the exit
        /// code and the trimmed stderr text, or the stdout text if stderr was empty.
        /// </summary>
        private static Task<(int exitCode, string stderr)> RunProcessAsync(string filePath, string arguments)
        {
            // The result is set only in the Exited handler; TrySetResult lets a second completion
            // be ignored.
            var tcs = new TaskCompletionSource<(int exitCode, string stderr)>();

            var stderrBuilder = new StringBuilder();
            var stdoutBuilder = new StringBuilder();

            // UseShellExecute must be false for stream redirection and for the
            // EnvironmentVariables changes below; the working directory is the tool's own folder.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(filePath)
                },
                EnableRaisingEvents = true
            };

            // With redirected streams, the parameterless WaitForExit also waits for both output
            // readers to finish, so the builders are complete before they are read.
            process.Exited += (s, e) =>
            {
                process.WaitForExit();
                var exitCode = process.ExitCode;
                var stderr = stderrBuilder.ToString().Trim();
                // Some tools write errors or usage text only to stdout; falling back keeps that
                // text for the caller's exception message.
                if (string.IsNullOrEmpty(stderr))
                    stderr = stdoutBuilder.ToString().Trim();
                process.Dispose();
                tcs.TrySetResult((exitCode, stderr));
            };

            process.OutputDataReceived += (s, e) =>
            {
                // Skips empty lines and the null Data that marks the end of the stream.
                if (!string.IsNullOrEmpty(e.Data))
                {
                    Trace.WriteLine($"[PotraceUtils] stdout: {e.Data}");
                    stdoutBuilder.AppendLine(e.Data);
                }
            };

            process.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                {
                    Trace.WriteLine($"[PotraceUtils] stderr: {e.Data}");
                    stderrBuilder.AppendLine(e.Data);
                }
            };

            // Prepend the tool directory and the original tools/ directory to PATH
            // so native DLLs beside the exe are found reliably.
            var toolDir = Path.GetDirectoryName(filePath);
            // PATH becomes the tool folder, then the original tools folder if it is different,
            // then the existing PATH; with an ASCII copy, DLLs are found in the copy first and in
            // the application's tools folder second.
            if (!string.IsNullOrEmpty(toolDir))
            {
                var origToolDir = OriginalToolDir;
                var existingPath = process.StartInfo.EnvironmentVariables["PATH"] ?? "";
                var pathParts = new List<string> { toolDir };
                if (!string.IsNullOrEmpty(origToolDir) &&
                    !pathParts.Contains(origToolDir, StringComparer.OrdinalIgnoreCase))
                {
                    pathParts.Add(origToolDir);
                }
                process.StartInfo.EnvironmentVariables["PATH"] =
                    string.Join(";", pathParts.Where(p => !string.IsNullOrEmpty(p)).Concat(new[] { existingPath }));
            }

            // Handlers are attached before Start, and the asynchronous reads start after it, which
            // is the order Process requires; Start throws if the executable cannot be launched.
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Returned at once; the caller's await resumes only after the Exited handler sets the
            // result.
            return tcs.Task;
        }

        /// <summary>
        /// Simplify DXF polylines using Douglas-Peucker algorithm.
        /// Processes POLYLINE entities to reduce points while preserving shape.
        /// </summary>
        /// <param name="inputDxf">Input DXF file path</param>
        /// <param name="outputDxf">Output DXF file path</param>
        /// <param name="tolerance">Douglas-Peucker tolerance</param>
        public static void SimplifyDxf(string inputDxf, string outputDxf, double tolerance)
        {
            // DXF text alternates group-code lines and value lines; lines are matched after
            // trimming, and everything outside POLYLINE blocks is copied unchanged.
            var lines = File.ReadAllLines(inputDxf, Encoding.UTF8);
            var result = new List<string>();

            int i = 0;
            while (i < lines.Length)
            {
                // Look for POLYLINE section start
                if (lines[i].Trim() == "POLYLINE")
                {
                    // Copy POLYLINE header entry up to the first VERTEX or SEQEND
                    var polylineEntry = new List<string>();
                    // The "0" code line before POLYLINE was already copied by the else branch;
                    // this block starts at the entity name.
                    polylineEntry.Add(lines[i]); // code 0
                    i++;
                    while (i < lines.Length)
                    {
                        var tag = lines[i].Trim();
                        if (tag == "VERTEX" || tag == "SEQEND")
                            break;
                        polylineEntry.Add(lines[i]);
                        i++;
                    }

                    // Read all VERTEX entries
                    var vertices = new List<(double x, double y, List<string> rawLines)>();
                    // Each vertex chunk runs from its "VERTEX" line up to, and including, the "0"
                    // code line of the next entity, so dropping whole chunks keeps code and value
                    // lines correctly paired.
                    while (i < lines.Length && lines[i].Trim() == "VERTEX")
                    {
                        var vertexLines = new List<string>();
                        vertexLines.Add(lines[i]); // code 0
                        i++;
                        double x = 0, y = 0;

                        while (i < lines.Length)
                        {
                            var tag = lines[i].Trim();
                            if (tag == "VERTEX" || tag == "SEQEND")
                                break;
                            vertexLines.Add(lines[i]);
                            // Group codes 10 and 20 hold X and Y, with the value on the following
                            // line; a value that fails to parse leaves the coordinate at 0.
                            if (tag == "10" && i + 1 < lines.Length)
                            {
                                double.TryParse(lines[i + 1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x);
                            }
                            else if (tag == "20" && i + 1 < lines.Length)
                            {
                                double.TryParse(lines[i + 1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out y);
                            }
                            i++;
                        }

                        vertices.Add((x, y, vertexLines));
                    }

                    // Apply Douglas-Peucker
                    if (vertices.Count > 2)
                    {
                        var coords = new List<(double x, double y)>();
                        foreach (var v in vertices)
                            coords.Add((v.x, v.y));

                        // DouglasPeucker always keeps the first and last points, so the polyline
                        // never loses its endpoints.
                        var simplified = DouglasPeucker(coords, tolerance);

                        // Map back to original vertices (keep ones that survived simplification)
                        var simplifiedSet = new HashSet<int>();
                        int searchFrom = 0;
                        // Kept points are matched back, in order, to the next vertex with the same
                        // coordinates, within 1e-9. The original raw lines, including any bulge or
                        // flags, are then written instead of regenerated ones.
                        foreach (var sp in simplified)
                        {
                            // The search only moves forward, so duplicate coordinates map in
                            // order; in a closed polyline whose last vertex equals the first, the
                            // final kept point matches the last vertex, not index 0 again.
                            for (int j = searchFrom; j < vertices.Count; j++)
                            {
                                if (Math.Abs(vertices[j].x - sp.x) < 1e-9 && Math.Abs(vertices[j].y - sp.y) < 1e-9)
                                {
                                    simplifiedSet.Add(j);
                                    searchFrom = j + 1;
                                    break;
                                }
                            }
                        }

                        // Write POLYLINE header
                        result.AddRange(polylineEntry);

                        // Write kept vertices
                        for (int j = 0; j < vertices.Count; j++)
                        {
                            if (simplifiedSet.Contains(j))
                            {
                                result.AddRange(vertices[j].rawLines);
                            }
                        }
                    }
                    else
                    {
                        // Too few vertices, keep all
                        result.AddRange(polylineEntry);
                        foreach (var v in vertices)
                            result.AddRange(v.rawLines);
                    }

                    // Write SEQEND
                    if (i < lines.Length && lines[i].Trim() == "SEQEND")
                    {
                        result.Add(lines[i]);
                        i++;
                        // Copy remaining entries until next POLYLINE or end
                        while (i < lines.Length)
                        {
                            var tag = lines[i].Trim();
                            if (tag == "POLYLINE" || tag == "LINE" || tag == "ENDSEC" || tag == "EOF")
                                break;
                            result.Add(lines[i]);
                            i++;
                        }
                    }
                }
                else
                {
                    result.Add(lines[i]);
                    i++;
                }
            }

            // Written as UTF-8 without a byte-order mark.
            File.WriteAllLines(outputDxf, result, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }

        /// <summary>
        /// Douglas-Peucker line simplification algorithm.
        /// </summary>
        private static List<(double x, double y)> DouglasPeucker(List<(double x, double y)> points, double tolerance)
        {
            // Lists of fewer than three points are returned as a copy, since there is no middle
            // point to test.
            if (points.Count < 3)
                return new List<(double x, double y)>(points);

            double maxDist = 0;
            int maxIndex = 0;
            var start = points[0];
            var end = points[points.Count - 1];

            for (int i = 1; i < points.Count - 1; i++)
            {
                double dist = PerpendicularDistance(points[i], start, end);
                if (dist > maxDist)
                {
                    maxDist = dist;
                    maxIndex = i;
                }
            }

            // Splits at the farthest point and simplifies both halves. For (0,0),(1,0.1),(2,0),
            // tolerance 0.5 keeps only the ends, while 0.05 keeps all three; a distance exactly
            // equal to the tolerance is dropped.
            if (maxDist > tolerance)
            {
                var left = DouglasPeucker(points.GetRange(0, maxIndex + 1), tolerance);
                var right = DouglasPeucker(points.GetRange(maxIndex, points.Count - maxIndex), tolerance);

                var result = new List<(double x, double y)>(left);
                // The split point ends the left half and starts the right half, so one copy is
                // removed before joining.
                result.RemoveAt(result.Count - 1);
                result.AddRange(right);
                return result;
            }
            else
            {
                return new List<(double x, double y)> { start, end };
            }
        }

        /// <summary>
        /// Distance from a point to the infinite line through two points, using the cross-product
        /// form; for the line (0,0)–(2,0) and the point (1,1) this is |0 − 2·1 + 0 − 0| / 2 = 1.
        /// </summary>
        private static double PerpendicularDistance(
            (double x, double y) point,
            (double x, double y) lineStart,
            (double x, double y) lineEnd)
        {
            double dx = lineEnd.x - lineStart.x;
            double dy = lineEnd.y - lineStart.y;

            double lenSq = dx * dx + dy * dy;
            // When start and end coincide, as in a closed polyline, this falls back to the plain
            // distance from the start point, avoiding a division by zero.
            if (lenSq < 1e-12)
            {
                double ddx = point.x - lineStart.x;
                double ddy = point.y - lineStart.y;
                return Math.Sqrt(ddx * ddx + ddy * ddy);
            }

            return Math.Abs(dy * point.x - dx * point.y + lineEnd.x * lineStart.y - lineEnd.y * lineStart.x) / Math.Sqrt(lenSq);
        }
    }
}
