/*
 * Declares an internal class that has no members.
 */
namespace AIDesktopTools.Server
{
    internal class Img2VideoAPI
    {
    }
}
