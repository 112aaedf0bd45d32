/*
 * Plain data holders for tool listings. Skill tools carry a name, a model-facing description and a
 * display name, native bridge tools carry only a name and description, and every field starts as
 * an empty string.
 */
namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 技能工具清单的一项：工具名、给模型看的描述、给用户看的显示名。
    /// </summary>
    public class SkillToolInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }

    /// <summary>
    /// 原生桥接器（PowerPoint/WPS、SketchUp）声明的工具。
    /// </summary>
    public class NativeToolDefinition
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
    }
}
