using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// 本地工具的兜底 schema：服务端（LocalToolSchemaCache）没有给出定义时，
    /// DesignTools / BuiltinSkill / DynamicLocalSkill 用这里的定义注册本地 handler。
    /// 参数名与各 handler 读取的键一致。
    /// </summary>
    public static class LocalFallbackToolSchemas
    {
        private const string Img = "图片的本地绝对路径";

        private static readonly Dictionary<string, JObject> Schemas = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase)
        {
            ["remove_background"] = FunctionSchema("remove_background", "去除图片背景，返回透明背景 PNG 的保存路径。", Required("image_path"), Property("image_path", "string", Img)),
            ["remove_watermark"] = FunctionSchema("remove_watermark", "去除图片中的水印，返回结果图片路径。", Required("image_path"), Property("image_path", "string", Img)),
            ["multi_angle_image"] = FunctionSchema("multi_angle_image", "根据一张图片生成其它视角的图片。未给 angles 时默认生成三个视角。", Required("image_path"),
                Property("image_path", "string", Img + "或 URL"),
                Property("angles", "array", "视角列表，每项 {h: 水平角度, v: 垂直角度, zoom: 缩放(默认5)}", new JObject { ["type"] = "object" })),
            ["text_to_image"] = FunctionSchema("text_to_image", "根据文字描述生成图片（文生图），返回图片保存路径。", Required("prompt"),
                Property("prompt", "string", "图片描述"), Property("aspect_ratio", "string", "宽高比，如 16:9（可选）"),
                Property("width", "integer", "宽度，默认 1024"), Property("height", "integer", "高度，默认 1024")),
            ["describe_image"] = FunctionSchema("describe_image", "描述图片内容（仅当用户明确要求描述/分析图片时使用）。", Required("image_path"), Property("image_path", "string", Img + "或 URL")),
            ["detail_enhance"] = FunctionSchema("detail_enhance", "图片高清放大/细节增强（2倍或4倍放大）。", Required(),
                Property("image_path", "string", Img), Property("image_paths", "array", "批量处理的图片路径", new JObject { ["type"] = "string" }),
                Property("scale_factor", "integer", "放大倍数：2 或 4，默认 2")),
            ["generate_6view"] = FunctionSchema("generate_6view", "根据物体图片生成 6 视图（前后左右顶底）。", Required("image_path"), Property("image_path", "string", Img + "或 URL")),
            ["pro_text_to_image"] = FunctionSchema("pro_text_to_image", "Banana Pro 纯文生图（无输入图片时使用）。", Required("prompt"),
                Property("prompt", "string", "图片描述"), Property("resolution", "string", "分辨率：1K、2K 或 4K，默认 1K"), Property("aspect_ratio", "string", "宽高比（可选）")),
            ["image_analysis"] = FunctionSchema("image_analysis", "AI 深度分析图片内容并返回详细描述。", Required("image_path"), Property("image_path", "string", Img)),
            ["soft_decoration"] = FunctionSchema("soft_decoration", "软装分析图：分析室内软装并标注。", Required("image_path"),
                Property("image_path", "string", Img), Property("analysis_mode", "string", "with_text（带文字标注，默认）或其它模式")),
            ["floor_plan"] = FunctionSchema("floor_plan", "根据描述生成室内平面图布局（户型图）。", Required("image_path", "prompt"),
                Property("image_path", "string", "原户型图路径"), Property("prompt", "string", "布局描述"), Property("aspect_ratio", "string", "宽高比，默认 auto"),
                Property("keep_layout", "boolean", "是否保持原有房间结构，默认 true"), Property("count", "integer", "生成数量 1-8，默认 1")),
            ["room_design"] = FunctionSchema("room_design", "旧房改造：按描述重新设计房间图片。", Required("image_path", "prompt"),
                Property("image_path", "string", Img), Property("prompt", "string", "设计描述"), Property("space_type", "string", "空间类型，如客厅、卧室"),
                Property("design_style", "string", "设计风格"), Property("ref_image_path", "string", "参考图路径（可选）")),
            ["furniture_removal"] = FunctionSchema("furniture_removal", "移除房间图片中的家具，得到空房间。", Required("image_path"), Property("image_path", "string", Img)),
            ["facade_transfer"] = FunctionSchema("facade_transfer", "立面迁移：把参考图的建筑立面风格迁移到输入图。", Required("input_image_path", "reference_image_path"),
                Property("input_image_path", "string", "输入建筑图路径"), Property("reference_image_path", "string", "参考立面图路径"), Property("mode", "string", "模式，默认 accurate")),
            ["nano_banana_pro"] = FunctionSchema("nano_banana_pro", "Nano Banana Pro 图片编辑/重绘。", Required("image_path"),
                Property("image_path", "string", Img), Property("prompt", "string", "修改要求"), Property("resolution", "string", "1K、2K 或 4K，默认 1K"), Property("aspect_ratio", "string", "宽高比，默认 auto")),
            ["ai_redraw"] = FunctionSchema("ai_redraw", "图片修改：按要求重绘或编辑图片。", Required("image_path"), Property("image_path", "string", Img), Property("prompt", "string", "修改要求")),
            ["material_replace"] = FunctionSchema("material_replace", "把图片中的材质替换为给定贴图。", Required("image_path", "texture_image_path"),
                Property("image_path", "string", "原图路径"), Property("texture_image_path", "string", "材质贴图路径"), Property("prompt", "string", "替换说明（可选）"), Property("mask_path", "string", "蒙版路径（可选）")),
            ["interior_render"] = FunctionSchema("interior_render", "3D 渲染：把室内模型截图或草图渲染成效果图。", Required("image_path", "prompt"),
                Property("image_path", "string", Img), Property("prompt", "string", "渲染描述"), Property("mode", "string", "渲染模式，默认 flux_2.0")),
            ["image_to_3d"] = FunctionSchema("image_to_3d", "根据图片生成 3D 模型。", Required("image_path"), Property("image_path", "string", Img)),
            ["fast_3d"] = FunctionSchema("fast_3d", "根据图片快速生成 3D 模型。", Required("image_path"), Property("image_path", "string", Img)),
            ["image_to_video"] = FunctionSchema("image_to_video", "根据图片生成视频。", Required("image_path"),
                Property("image_path", "string", Img), Property("prompt", "string", "视频描述（可选）"), Property("resolution", "string", "480 或 720，默认 480")),
        };

        /// <summary>返回一份副本，调用方可以放心交给 ToolRouter；未知工具返回 null。</summary>
        public static JObject GetSchema(string toolName)
        {
            if (string.IsNullOrEmpty(toolName)) return null;
            return Schemas.TryGetValue(toolName, out var schema) ? (JObject)schema.DeepClone() : null;
        }

        public static SkillToolInfo GetToolInfo(string toolName)
        {
            if (string.IsNullOrEmpty(toolName) || !Schemas.TryGetValue(toolName, out var schema)) return null;
            return new SkillToolInfo
            {
                Name = toolName,
                Description = schema["function"]?["description"]?.ToString() ?? "",
                DisplayName = AgentToolDisplayNames.Get(toolName)
            };
        }

        private static string[] Required(params string[] required) => required;

        private static JProperty Property(string name, string type, string description, JObject items = null)
        {
            var p = new JObject { ["type"] = type, ["description"] = description };
            if (items != null) p["items"] = items;
            return new JProperty(name, p);
        }

        private static JObject FunctionSchema(string name, string description, string[] required, params JProperty[] properties)
        {
            return new JObject
            {
                ["type"] = "function",
                ["function"] = new JObject
                {
                    ["name"] = name,
                    ["description"] = description,
                    ["parameters"] = new JObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JObject(properties),
                        ["required"] = new JArray(required)
                    }
                }
            };
        }
    }
}
