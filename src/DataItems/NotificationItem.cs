/*
 * Holds one notification's title, version text and description as plain strings.
 */
using System;

namespace AIDesktopTools.DataItems
{
    public class NotificationItem
    {
        public string Title { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
    }
}
