// Stand-in for CefSharp (browser engine; not served by any registry): resource handler, scheme registration
// and the browser extension methods. Without an engine, scripts do not run and report so.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading.Tasks;

namespace CefSharp
{
    public class ResourceHandler : IResourceHandler
    {
        public string MimeType { get; set; }
        public Stream Stream { get; set; }
        public int StatusCode { get; set; } = 200;
        public long? ResponseLength { get; set; }
        public NameValueCollection Headers { get; } = new NameValueCollection();

        public ResourceHandler(string mimeType = "text/html", Stream stream = null)
        {
            MimeType = mimeType;
            Stream = stream;
        }

        /// <summary>Called for each request; return ContinueAsync and call callback.Continue()/Cancel() when done.</summary>
        public virtual CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback) => CefReturnValue.Continue;

        /// <summary>MIME type for a file extension (".js" or "js"); application/octet-stream when unknown.</summary>
        public static string GetMimeType(string extension)
        {
            if (extension == null) throw new ArgumentNullException(nameof(extension));
            return System.Web.MimeMapping.GetMimeMapping("f." + extension.TrimStart('.'));
        }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }
        public string DomainName { get; set; }
        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public abstract class CefSettingsBase
    {
        public string CachePath { get; set; }
        public string Locale { get; set; }
        internal List<CefCustomScheme> CefCustomSchemes { get; } = new List<CefCustomScheme>();
        public void RegisterScheme(CefCustomScheme scheme) => CefCustomSchemes.Add(scheme);
    }

    public static class Cef
    {
        public static bool IsInitialized { get; private set; }
        /// <summary>There is no engine process to start; marks CEF as initialized.</summary>
        public static bool Initialize(CefSettingsBase settings)
        {
            if (IsInitialized) throw new InvalidOperationException("Cef.Initialize can only be called once.");
            return IsInitialized = settings != null;
        }
        public static void Shutdown() => IsInitialized = false;
    }

    public static class WebBrowserExtensions
    {
        const string NoEngine = "No browser engine in this build: the script was not run.";

        public static void ExecuteScriptAsync(this IWebBrowser browser, string script) =>
            System.Diagnostics.Trace.WriteLine("[CefSharp stand-in] " + NoEngine);

        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script, TimeSpan? timeout = null) =>
            Task.FromResult(new JavascriptResponse { Success = false, Message = NoEngine });

        public static bool LoadHtml(this IWebBrowser browser, string html, string url)
        {
            if (browser is Wpf.ChromiumWebBrowser b) b.Navigate(url, html); else browser.Load(url);
            return true;
        }

        public static void Reload(this IWebBrowser browser)
        {
            if (browser is Wpf.ChromiumWebBrowser b) b.Navigate(b.Address, b.Html);
        }
    }
}
