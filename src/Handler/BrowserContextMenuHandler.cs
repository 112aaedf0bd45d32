/*
 * Removes the browser's right-click menu. OnBeforeContextMenu empties the menu model, and the
 * other callbacks return false, so CEF goes on with its default handling of a model that has no
 * items.
 */
using CefSharp;

namespace AIDesktopTools.Handler
{
    public class BrowserContextMenuHandler : IContextMenuHandler
    {
        /// <summary>
        /// Called before every menu is shown, so the clearing applies to every right-click whatever
        /// was clicked.
        /// </summary>
        public void OnBeforeContextMenu(IWebBrowser browser, IBrowser ibrowser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // 清空所有默认菜单项（复制/粘贴/刷新等）
            model.Clear();
        }

        public bool OnContextMenuCommand(IWebBrowser browser, IBrowser ibrowser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false; // 不处理命令，交由默认逻辑
        }

        public void OnContextMenuDismissed(IWebBrowser browser, IBrowser ibrowser, IFrame frame)
        {
        }

        public bool RunContextMenu(IWebBrowser browser, IBrowser ibrowser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return false; // 不覆盖默认菜单渲染
        }
    }
}
