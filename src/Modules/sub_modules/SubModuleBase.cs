/*
 * Empty base class that sub-module classes such as the Tripo3d one derive from.
 */
using HandyControl.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Windows;
using Media = System.Windows.Media;

namespace AIDesktopTools.Modules.sub_modules
{
    public class SubModuleBase
    {
        public SubModuleBase() { }
    }
}
