/*
 * Serves files from a local folder to the embedded browser for a custom URL scheme.
 * ProcessRequestAsync returns ContinueAsync at once and does the work on a thread-pool task, which
 * ends the request with callback.Continue or callback.Cancel. GetRelativePath maps the URL to a
 * path under basePath. The MIME type comes from GetFallbackMimeType, with CefSharp's lookup tried
 * second. AddCorsHeaders is applied to both file and preflight responses.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System;
using CefSharp;

namespace AIDesktopTools.Handler
{
    public class CustomSchemeHandler : ResourceHandler
    {
        private readonly string basePath;

        public CustomSchemeHandler(string basePath) : base("text/html", null)
        {
            this.basePath = basePath;
        }

        public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            Task.Run(() =>
            {
                using (callback)
                {
                    try
                    {
                        // A CORS preflight is answered with an empty 204 and the CORS headers,
                        // without touching the file system.
                        if (string.Equals(request.Method, "OPTIONS", StringComparison.OrdinalIgnoreCase))
                        {
                            Stream = new MemoryStream(new byte[0]);
                            StatusCode = 204;
                            ResponseLength = 0;
                            AddCorsHeaders();
                            callback.Continue();
                            return;
                        }

                        var relativePath = GetRelativePath(request.Url);
                        // GetFullPath collapses .. segments, so the check below sees the real
                        // target.
                        var filePath = Path.GetFullPath(Path.Combine(basePath, relativePath));

                        var normalizedBase = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        // The trailing separator makes the prefix test match whole folder names.
                        // With a base of C:\web, the path C:\web2\a.js is rejected. An empty
                        // relative path resolves to the base folder itself and is cancelled,
                        // either here or at File.Exists.
                        var basePrefix = normalizedBase + Path.DirectorySeparatorChar;

                        if (filePath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase)
                            && File.Exists(filePath))
                        {
                            // The whole file is read into memory, so ResponseLength is its exact
                            // byte count.
                            var bytes = File.ReadAllBytes(filePath);
                            Stream = new MemoryStream(bytes);
                            MimeType = GetFallbackMimeType(filePath);
                            // Only extensions that the fallback table maps to octet-stream go to
                            // CefSharp's GetMimeType. For example, .glb keeps model/gltf-binary,
                            // while .js takes CefSharp's type when a non-blank one is returned.
                            if (string.Equals(MimeType, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
                            {
                                var cefSharpMimeType = GetMimeType(Path.GetExtension(filePath));
                                if (!string.IsNullOrWhiteSpace(cefSharpMimeType))
                                {
                                    MimeType = cefSharpMimeType;
                                }
                            }
                            ResponseLength = bytes.Length;
                            StatusCode = 200;
                            AddCorsHeaders();
                            callback.Continue();
                        }
                        else
                        {
                            // Missing files and paths outside basePath are cancelled rather than
                            // answered with a 404.
                            callback.Cancel();
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"[CustomSchemeHandler] 请求失败: {ex.Message}");
                        callback.Cancel();
                    }
                }
            });
            return CefReturnValue.ContinueAsync;
        }

        private static string GetRelativePath(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return "";
            }

            var host = Uri.UnescapeDataString(uri.Host ?? "").Trim('/', '\\');
            var path = Uri.UnescapeDataString(uri.AbsolutePath ?? "").TrimStart('/', '\\');

            if (string.Equals(host, "app", StringComparison.OrdinalIgnoreCase))
            {
                return path.Replace('/', Path.DirectorySeparatorChar);
            }

            if (string.IsNullOrWhiteSpace(host))
            {
                return path.Replace('/', Path.DirectorySeparatorChar);
            }

            return Path.Combine(host, path).Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Set on each response so that pages from any origin can fetch these files. GET and
        /// OPTIONS are the only methods advertised.
        /// </summary>
        private void AddCorsHeaders()
        {
            Headers["Access-Control-Allow-Origin"] = "*";
            Headers["Access-Control-Allow-Methods"] = "GET, OPTIONS";
            Headers["Access-Control-Allow-Headers"] = "*";
            Headers["Cross-Origin-Resource-Policy"] = "cross-origin";
        }

        private static string GetFallbackMimeType(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".glb":
                    return "model/gltf-binary";
                case ".gltf":
                    return "model/gltf+json";
                case ".bin":
                    return "application/octet-stream";
                case ".webp":
                    return "image/webp";
                default:
                    return "application/octet-stream";
            }
        }
    }
}
