/*
 * Settings record pairing a skill id with an enabled flag, enabled by default.
 */
namespace AIDesktopTools.DataItems
{
    public class SkillConfig
    {
        public string SkillId { get; set; } = "";

        public bool Enabled { get; set; } = true;

        public SkillConfig() { }
    }
}
