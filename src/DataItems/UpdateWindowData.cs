/*
 * Pairs a window name with an action string, both null by default.
 */
namespace AIDesktopTools.DataItems
{
    public class UpdateWindowData
    {
        public string WindowName { get; set; }

        public string Action { get; set; }
    }
}
