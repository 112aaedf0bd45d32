/*
 * Serializable per-user memory: a version, a language, a role profile, per-key tool usage counts
 * with last-used times, style preferences and free notes.
 */
using System.Collections.Generic;

namespace AIDesktopTools.DataItems
{
    public class UserMemory
    {
        public int Version { get; set; } = 1;

        public string Language { get; set; } = "";

        public UserProfile UserProfile { get; set; } = new UserProfile();

        /// <summary>
        /// All collections start empty rather than null, so callers can add to a new instance
        /// directly.
        /// </summary>
        public Dictionary<string, ToolUsageEntry> ToolUsage { get; set; } = new Dictionary<string, ToolUsageEntry>();

        public List<string> StylePreferences { get; set; } = new List<string>();

        public List<string> CustomNotes { get; set; } = new List<string>();

        public long UpdatedAt { get; set; }
    }

    public class UserProfile
    {
        public string Role { get; set; } = "";

        public string Specialization { get; set; } = "";
    }

    public class ToolUsageEntry
    {
        public int Count { get; set; }

        public long LastUsed { get; set; }
    }
}
