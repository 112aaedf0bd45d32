// Stand-in for CefSharp.Wpf (browser engine; not served by any registry): a plain control that lets the code run.
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : ContentControl
    {
    }
}
