/*
 * Gives CefSharp a fresh CustomSchemeHandler for each request, all reading from the same basePath,
 * because each handler holds the stream and status of one response.
 */
using AIDesktopTools.Handler;
using CefSharp;

namespace AIDesktopTools.Factory
{
    public class CustomSchemeHandlerFactory : ISchemeHandlerFactory
    {
        private readonly string basePath;

        public CustomSchemeHandlerFactory(string basePath)
        {
            this.basePath = basePath;
        }

        public IResourceHandler Create(
            IBrowser browser,
            IFrame frame,
            string schemeName,
            IRequest request)
        {
            return new CustomSchemeHandler(basePath);
        }
    }
}
