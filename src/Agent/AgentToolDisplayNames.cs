/*
 * Turns agent tool ids into short display labels, using a static table that holds one Chinese and
 * one English label per id. Get picks the label by the current LanguageManager language, while
 * GetZh always returns the Chinese one. Both return unknown, null or empty ids unchanged, so
 * callers can pass any id without checking it first.
 */
using System;
using System.Collections.Generic;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// Maps internal agent tool ids to user-facing labels (Chinese / English).
    /// </summary>
    public static class AgentToolDisplayNames
    {
        /// <summary>
        /// Lookups ignore case, so "Remove_Background" finds the remove_background entry. Labels
        /// are not unique: edit_image and ai_redraw both read "Image Edit" in English, so a label
        /// cannot be mapped back to an id.
        /// </summary>
        private static readonly Dictionary<string, (string zh, string en)> Names =
            new Dictionary<string, (string zh, string en)>(StringComparer.OrdinalIgnoreCase)
            {
                ["remove_background"] = ("去除背景", "Remove Background"),
                ["remove_watermark"] = ("去除水印", "Remove Watermark"),
                ["edit_image"] = ("图片编辑", "Image Edit"),
                ["text_to_image"] = ("文生图", "Text to Image"),
                ["describe_image"] = ("理解图像", "Image Understanding"),
                ["detail_enhance"] = ("高清放大", "Detail Enhance"),
                ["multi_angle_image"] = ("多角度生成", "Multi-Angle Generate"),
                ["generate_6view"] = ("6视图生成", "6-View Generate"),
                ["pro_text_to_image"] = ("专业文生图", "Pro Text to Image"),
                ["image_analysis"] = ("图片分析", "Image Analysis"),
                ["soft_decoration"] = ("软装分析", "Decor Analysis"),
                ["floor_plan"] = ("平面图布局", "Floor Plan"),
                ["room_design"] = ("旧房改造", "Room Redesign"),
                ["furniture_removal"] = ("家具移除", "Furniture Removal"),
                ["facade_transfer"] = ("立面迁移", "Facade Transfer"),
                ["ai_redraw"] = ("图片修改", "Image Edit"),
                ["nano_banana_pro"] = ("Nano Banana Pro", "Nano Banana Pro"),
                ["material_replace"] = ("材质替换", "Material Replace"),
                ["interior_render"] = ("3D渲染", "3D Render"),
                ["image_to_3d"] = ("图转3D", "Image to 3D"),
                ["fast_3d"] = ("快速3D", "Fast 3D"),
                ["image_to_video"] = ("图转视频", "Image to Video"),
                ["create_pptx"] = ("创建PPT", "Create PPT"),
                ["create_pptx_from_template"] = ("从模板创建PPT", "PPT from Template"),
                ["apply_pptx_template"] = ("应用PPT模板", "Apply PPT Template"),
                ["edit_pptx"] = ("编辑PPT", "Edit PPT"),
                ["create_docx"] = ("创建Word", "Create Word"),
                ["read_docx"] = ("读取Word", "Read Word"),
                ["create_xlsx"] = ("创建Excel", "Create Excel"),
                ["read_xlsx"] = ("读取Excel", "Read Excel"),
                ["create_pdf"] = ("创建PDF", "Create PDF"),
                ["read_pdf"] = ("读取PDF", "Read PDF"),
                ["merge_pdf"] = ("合并PDF", "Merge PDF"),
                ["get_selected_image"] = ("获取PPT选中图片", "Get PPT Image"),
                ["replace_image"] = ("替换PPT图片", "Replace PPT Image"),
                ["insert_images"] = ("插入PPT图片", "Insert PPT Images"),
                ["get_slide_info"] = ("获取幻灯片信息", "Get Slide Info"),
                ["get_presentation_info"] = ("获取演示文稿信息", "Get Presentation Info"),
                ["add_slide"] = ("添加幻灯片", "Add Slide"),
                ["set_text"] = ("设置文本", "Set Text"),
                ["export_slide"] = ("导出幻灯片", "Export Slide"),
                ["ppt_add_placeholder"] = ("添加占位符", "Add Placeholder"),
                ["ppt_replace_placeholder"] = ("替换占位符", "Replace Placeholder"),
                ["ppt_insert_beside"] = ("旁边插图", "Insert Beside"),
                ["web_search"] = ("网络搜索", "Web Search"),
            };

        public static string Get(string toolName)
        {
            // Null or empty input is returned as is, which also keeps TryGetValue from receiving a
            // null key, since it would throw on one.
            if (string.IsNullOrEmpty(toolName))
                return toolName;
            // An unknown id falls back to the raw id, so Get("my_tool") returns "my_tool".
            if (!Names.TryGetValue(toolName, out var pair))
                return toolName;
            // Only the exact string "en-US" selects English; any other value, including "en-GB" or
            // "en", shows Chinese.
            return LanguageManager.CurrentLanguage == "en-US" ? pair.en : pair.zh;
        }

        /// <summary>Chinese display name (stable for skill names broadcast over WebSocket in zh).</summary>
        public static string GetZh(string toolName)
        {
            if (string.IsNullOrEmpty(toolName))
                return toolName;
            // Same lookup as Get but independent of the current language, so the result is
            // identical whichever UI language is active.
            return Names.TryGetValue(toolName, out var pair) ? pair.zh : toolName;
        }
    }
}
