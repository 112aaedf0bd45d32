/*
 * Groups six image tools under one skill and hands their registration entirely to
 * DesignTools.RegisterAll. The tool list and labels shown to the user are defined here instead.
 * The six names are kept in two places, ToolNames and GetToolDescriptions, so adding a tool means
 * updating both.
 */
using System.Collections.Generic;

namespace AIDesktopTools.Agent.Skills
{
    // 图像处理 Skill — 复用 DesignTools.RegisterAll(router)
    public class ImageProcessingSkill : BuiltinSkill
    {
        /// <summary>
        /// Case-insensitive filter: only these names are sent to AgentToolDisplayNames for a label.
        /// </summary>
        private static readonly HashSet<string> ToolNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "remove_background", "remove_watermark", "edit_image",
            "text_to_image", "describe_image", "detail_enhance"
        };

        public override string SkillId { get { return "image_processing"; } }
        public override string DisplayName { get { return "图像处理"; } }
        public override string Description { get { return "去除背景、去除水印、图片编辑、文生图、理解图像、高清放大"; } }

        public override void RegisterTools(ToolRouter router)
        {
            // The router receives whatever DesignTools.RegisterAll registers, and nothing here
            // filters it against ToolNames.
            DesignTools.RegisterAll(router);
        }

        public override List<SkillToolInfo> GetToolDescriptions()
        {
            return new List<SkillToolInfo>
            {
                new SkillToolInfo { Name = "remove_background", Description = "去除图片背景", DisplayName = "去除背景" },
                new SkillToolInfo { Name = "remove_watermark", Description = "去除图片水印", DisplayName = "去除水印" },
                new SkillToolInfo { Name = "edit_image", Description = "AI图片编辑（生成线稿、风格转换、修改图片等，无需先分析图片）", DisplayName = "图片编辑" },
                new SkillToolInfo { Name = "text_to_image", Description = "根据文字描述生成图片（文生图）", DisplayName = "文生图" },
                new SkillToolInfo { Name = "describe_image", Description = "描述图片内容（仅当用户明确要求描述/分析图片时使用）", DisplayName = "理解图像" },
                new SkillToolInfo { Name = "detail_enhance", Description = "图片高清放大/细节增强（2倍或4倍放大）", DisplayName = "高清放大" },
            };
        }

        public override string GetToolDisplayName(string toolName)
        {
            // Example: "Edit_Image" matches edit_image here and is looked up in
            // AgentToolDisplayNames, while "crop" is returned unchanged.
            if (ToolNames.Contains(toolName))
                return AgentToolDisplayNames.Get(toolName);
            return toolName;
        }
    }
}
