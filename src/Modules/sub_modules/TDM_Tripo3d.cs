/*
 * Sub-module that only keeps the ThreeDModel window passed to its constructor and adds no members
 * beyond that reference.
 */
using AIDesktopTools.Utils;
using HandyControl.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;

namespace AIDesktopTools.Modules.sub_modules
{
    public class TDM_Tripo3d : SubModuleBase
    {
        /// <summary>
        /// Set once in the constructor and never reassigned here.
        /// </summary>
        ThreeDModel parentWindow;
        public TDM_Tripo3d(ThreeDModel threeDModel)
        {
            parentWindow = threeDModel;
        }
    }
}
