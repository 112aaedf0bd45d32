/*
 * Fixes the NanoBananaPro client to the /banana1_t2i prediction endpoint and keeps the inherited
 * polling unchanged.
 */
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// NanoBanana V1 API
    /// </summary>
    public class NanoBananaV1API : NanoBananaProAPI
    {
        public NanoBananaV1API() : base("/banana1_t2i", "https://service.example/api/winfalnano")
        {
        }
    }
}
