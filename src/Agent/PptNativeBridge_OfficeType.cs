using System;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// PowerPoint / WPS PPT 原生操控桥（仅支持 Windows）。
    /// </summary>
    public partial class PptNativeBridge : INativeToolBridge, IDisposable
    {
        /// <summary>
        /// None covers the case where no supported presentation application is found.
        /// </summary>
        private enum OfficeType { None, MicrosoftPowerPoint, WpsPpt }
    }
}
