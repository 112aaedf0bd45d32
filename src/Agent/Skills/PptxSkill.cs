/*
 * Exposes four PowerPoint tools to the agent by registering each name on the ToolRouter with a
 * function schema and an async handler. create_pptx first tries the in-process PptTemplateEngine
 * with a built-in template, making sure the template is present locally. It falls back to the
 * create_pptx.py script when the template cannot be used or anything throws. The other three tools
 * hand their raw argument JSON straight to Python scripts through ScriptExecutor.
 * GetToolDescriptions and GetToolDisplayName describe the same four tool names.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AIDesktopTools.Agent;

namespace AIDesktopTools.Agent.Skills
{
    /// <summary>
    /// PowerPoint 演示文稿 Agent 技能
    /// </summary>
    public class PptxSkill : BuiltinSkill
    {
        public override string SkillId => "pptx";
        public override string DisplayName => "PowerPoint 演示文稿";
        public override string Description => "创建、编辑 PowerPoint (.pptx) 演示文稿，支持模板";

        /// <summary>
        /// Case-insensitive set of the four tool names registered below; GetToolDisplayName uses it
        /// to decide which names go to the shared display-name table, so a tool added in
        /// RegisterTools must be added here too or it shows under its raw name.
        /// </summary>
        private static readonly HashSet<string> ToolNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "create_pptx", "create_pptx_from_template", "apply_pptx_template", "edit_pptx"
        };

        /// <summary>
        /// Each helper uses the same literal for the router key and for the schema's function.name,
        /// so renaming a tool means changing both.
        /// </summary>
        public override void RegisterTools(ToolRouter router)
        {
            RegisterCreatePptx(router);
            RegisterCreatePptxFromTemplate(router);
            RegisterApplyTemplate(router);
            RegisterEditPptx(router);
        }

        private void RegisterCreatePptx(ToolRouter router)
        {
            // Only title and slides are required, and each slide item needs only title, so the
            // handler must cope with missing subtitle, template, type, image fields and
            // output_path.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "create_pptx",
                    description = "创建 PowerPoint 演示文稿。自动生成封面页 + 内容页。返回生成的文件路径。支持内置高质量模板。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            title = new { type = "string", description = "演示文稿标题（封面页大标题）" },
                            subtitle = new { type = "string", description = "副标题（可选，显示在封面标题下方）" },
                            template = new { type = "string", description = "PPT模板: beige_interior(暖色室内设计风) 或 cream_minimal(极简几何风，默认)。始终推荐使用内置模板" },
                            slides = new
                            {
                                type = "array",
                                description = "内容页数组，每页包含 title 和 content。封面页自动生成，无需包含。",
                                items = new
                                {
                                    type = "object",
                                    properties = new
                                    {
                                        title = new { type = "string", description = "幻灯片标题" },
                                        content = new { type = "string", description = "幻灯片文本内容。换行分段，行首 '- ' 变为项目符号列表" },
                                        type = new { type = "string", description = "布局: content(图文,默认), hero_image(全幅大图), comparison(前后对比), gallery(多图网格), section(章节页)" },
                                        image = new { type = "string", description = "单张图片路径（content/hero_image 布局用）" },
                                        images = new { type = "array", items = new { type = "string" }, description = "多张图片路径（comparison需2张, gallery需2-4张）" },
                                        image_labels = new { type = "array", items = new { type = "string" }, description = "图片标签（可选，如 ['改造前', '改造后']）" }
                                    },
                                    required = new[] { "title" }
                                }
                            },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" }
                        },
                        required = new[] { "title", "slides" }
                    }
                }
            };

            // The handler receives the raw argument JSON string and returns either the engine's
            // status message or, when that path is skipped or throws, whatever the Python script
            // returns.
            router.RegisterWithSchema("create_pptx", async (argsJson) =>
            {
                // Try template engine first
                try
                {
                    // A null argument string is treated as an empty object; malformed JSON throws
                    // here and is caught below, which sends the original text to the Python
                    // fallback.
                    var args = Newtonsoft.Json.Linq.JObject.Parse(argsJson ?? "{}");
                    // A missing or empty template becomes cream_minimal, so the engine path is
                    // attempted even when the model omits the field.
                    var template = args["template"]?.ToString() ?? "";
                    if (string.IsNullOrEmpty(template)) template = "cream_minimal";

                    // Ensure template is available (auto-download + extract if needed)
                    bool hadLocal = PptTemplateEngine.IsTemplateAvailable(template,
                        System.IO.Path.Combine(ScriptExecutor.GetSkillsDir(), "pptx", "templates")) ||
                        PptTemplateEngine.IsTemplateAvailable(template,
                        PptTemplateEngine.GetTemplateCacheDir());

                    // hadLocal is checked against the skills templates folder and the template
                    // cache before EnsureTemplateAsync runs, because afterwards the template would
                    // look local either way; that pre-check is what lets wasDownloaded tell a
                    // fresh fetch from a reuse.
                    var templateDir = await PptTemplateEngine.EnsureTemplateAsync(template);
                    // Example: a template absent from both folders, with EnsureTemplateAsync
                    // returning a directory, gives wasDownloaded true and the caching note in the
                    // result; if it was already in either folder, or the call returns null, no
                    // note is added.
                    bool wasDownloaded = !hadLocal && templateDir != null;

                    // Both a directory and a usable template inside it are needed; a non-null
                    // directory that fails the availability check falls through to Python without
                    // any trace message.
                    if (templateDir != null && PptTemplateEngine.IsTemplateAvailable(template, templateDir))
                    {
                        // Use template engine
                        var title = args["title"]?.ToString() ?? "演示文稿";
                        // The title falls back to a fixed default and the subtitle to empty, so
                        // CreateFromTemplate always gets non-null strings for both.
                        var subtitle = args["subtitle"]?.ToString() ?? "";
                        // The as-cast yields null when slides is absent or not a JSON array, and
                        // that null is passed on to CreateFromTemplate as is.
                        var slides = args["slides"] as Newtonsoft.Json.Linq.JArray;
                        var outputPath = args["output_path"]?.ToString() ?? "";

                        // A supplied output_path is used unchanged, with no check of its directory
                        // or extension; only an empty or absent one triggers a generated name.
                        if (string.IsNullOrEmpty(outputPath))
                        {
                            var cacheDir = System.IO.Path.Combine(
                                System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "cache");
                            System.IO.Directory.CreateDirectory(cacheDir);
                            // The generated name combines local time to the second with the first
                            // four of the GUID's 32 hex digits, so two files created in the same
                            // second differ unless those digits collide.
                            outputPath = System.IO.Path.Combine(cacheDir,
                                $"ppt_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 4)}.pptx");
                        }

                        // The returned count is reported in the message as including the cover
                        // page built from title and subtitle.
                        var totalSlides = PptTemplateEngine.CreateFromTemplate(
                            template, templateDir, title, subtitle, slides, outputPath);

                        var resultMsg = $"PowerPoint 演示文稿已创建，已保存到: {outputPath}\n共 {totalSlides} 张幻灯片（含封面）\n使用模板: {template}";
                        if (wasDownloaded) resultMsg += "\n（模板已缓存到本地，下次使用无需重新下载）";
                        return resultMsg;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception on the engine path, including JSON parse errors and template
                    // fetch or build failures, is only traced by message; control then drops to
                    // the Python script, which receives the original argsJson rather than the
                    // defaults filled in above.
                    System.Diagnostics.Trace.WriteLine($"[PptxSkill] Template engine error, fallback to Python: {ex.Message}");
                }

                // Fallback: Python script
                return await ScriptExecutor.RunPythonScriptAsync(
                    "pptx/create_pptx.py", argsJson, 180000);
            }, schema);
        }

        private void RegisterCreatePptxFromTemplate(ToolRouter router)
        {
            // Requires template_path besides title and slides; slide items carry an integer layout
            // index into the user's template instead of the named layouts create_pptx offers.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "create_pptx_from_template",
                    description = "从 .pptx 模板文件创建演示文稿，保留模板的母版、主题、配色方案。适合用户提供了模板文件的场景。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            template_path = new
                            {
                                type = "string",
                                description = "模板 .pptx 文件的绝对路径"
                            },
                            title = new { type = "string", description = "演示文稿标题（封面页）" },
                            subtitle = new { type = "string", description = "副标题（可选）" },
                            slides = new
                            {
                                type = "array",
                                description = "内容页数组",
                                items = new
                                {
                                    type = "object",
                                    properties = new
                                    {
                                        title = new { type = "string", description = "幻灯片标题" },
                                        content = new { type = "string", description = "幻灯片文本内容" },
                                        image = new { type = "string", description = "可选，要插入的图片文件绝对路径" },
                                        layout = new { type = "integer", description = "使用模板中的版式索引（默认 1，即第二个版式）" }
                                    },
                                    required = new[] { "title" }
                                }
                            },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" }
                        },
                        required = new[] { "template_path", "title", "slides" }
                    }
                }
            };

            router.RegisterWithSchema("create_pptx_from_template", async (argsJson) =>
            {
                // No field is parsed, validated or defaulted in C#; the script's return value
                // becomes the tool result as is.
                return await ScriptExecutor.RunPythonScriptAsync(
                    "pptx/create_pptx_from_template.py", argsJson, 180000);
            }, schema);
        }

        private void RegisterApplyTemplate(ToolRouter router)
        {
            // There is no slides array here, because the content is taken from source_path and
            // only the styling from template_path.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "apply_pptx_template",
                    description = "将已有 .pptx 文件的内容迁移到新模板样式。保留原有文本和图片内容，应用模板的主题、字体、配色、背景。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            source_path = new
                            {
                                type = "string",
                                description = "源 .pptx 文件路径（要迁移内容的文件）"
                            },
                            template_path = new
                            {
                                type = "string",
                                description = "模板 .pptx 文件路径（要应用的样式模板）"
                            },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认自动生成）" }
                        },
                        required = new[] { "source_path", "template_path" }
                    }
                }
            };

            router.RegisterWithSchema("apply_pptx_template", async (argsJson) =>
            {
                // Like the other script-backed tools, the handler neither parses nor checks
                // argsJson before calling the script.
                return await ScriptExecutor.RunPythonScriptAsync(
                    "pptx/apply_template.py", argsJson, 180000);
            }, schema);
        }

        private void RegisterEditPptx(ToolRouter router)
        {
            // Each operation is one flat object whose relevant fields depend on op, as the
            // bracketed prefixes show; only op and slide are required, so any op-specific field
            // may be absent when the script gets it.
            var schema = new
            {
                type = "function",
                function = new
                {
                    name = "edit_pptx",
                    description = "编辑已有 .pptx 文件：添加形状(矩形/圆/三角/箭头等)、文本框、图片，设置幻灯片背景，删除形状。默认覆盖原文件。",
                    parameters = new
                    {
                        type = "object",
                        properties = new
                        {
                            pptx_path = new { type = "string", description = "要编辑的 .pptx 文件路径" },
                            operations = new
                            {
                                type = "array",
                                description = "操作列表，按顺序执行",
                                items = new
                                {
                                    type = "object",
                                    properties = new
                                    {
                                        op = new { type = "string", description = "操作类型: add_shape, add_textbox, add_image, set_background, delete_shape" },
                                        slide = new { type = "integer", description = "目标幻灯片编号（1-based）" },
                                        shape = new { type = "string", description = "[add_shape] 形状类型: rectangle, oval, triangle, diamond, arrow_right, arrow_left, star_5, heart 等" },
                                        left = new { type = "number", description = "左边距（磅）" },
                                        top = new { type = "number", description = "上边距（磅）" },
                                        width = new { type = "number", description = "宽度（磅）" },
                                        height = new { type = "number", description = "高度（磅）" },
                                        fill = new { type = "string", description = "[add_shape] 填充颜色 (#RRGGBB)" },
                                        line = new { type = "string", description = "[add_shape] 边框颜色 (#RRGGBB)" },
                                        text = new { type = "string", description = "[add_textbox/add_shape] 文本内容" },
                                        font_size = new { type = "integer", description = "[add_textbox] 字体大小（磅）" },
                                        font_color = new { type = "string", description = "[add_textbox] 字体颜色 (#RRGGBB)" },
                                        font = new { type = "string", description = "[add_textbox] 字体名称" },
                                        bold = new { type = "boolean", description = "[add_textbox] 是否加粗" },
                                        align = new { type = "string", description = "[add_textbox] 对齐: left, center, right" },
                                        file = new { type = "string", description = "[add_image/set_background] 图片文件路径" },
                                        color = new { type = "string", description = "[set_background] 背景颜色 (#RRGGBB)" },
                                        name = new { type = "string", description = "[delete_shape] 要删除的形状名称" }
                                    },
                                    required = new[] { "op", "slide" }
                                }
                            },
                            output_path = new { type = "string", description = "输出文件路径（可选，默认覆盖原文件）" }
                        },
                        required = new[] { "pptx_path", "operations" }
                    }
                }
            };

            router.RegisterWithSchema("edit_pptx", async (argsJson) =>
            {
                return await ScriptExecutor.RunPythonScriptAsync(
                    "pptx/edit_pptx.py", argsJson, 180000);
            }, schema);
        }

        /// <summary>
        /// Builds a new list on every call; these DisplayName literals are independent of
        /// AgentToolDisplayNames, so the two sources can disagree for the same tool.
        /// </summary>
        public override List<SkillToolInfo> GetToolDescriptions() => new List<SkillToolInfo>
        {
            new SkillToolInfo { Name = "create_pptx", Description = "创建 PowerPoint 演示文稿", DisplayName = "创建PPT" },
            new SkillToolInfo { Name = "create_pptx_from_template", Description = "从模板创建演示文稿，保留模板样式", DisplayName = "从模板创建PPT" },
            new SkillToolInfo { Name = "apply_pptx_template", Description = "将已有PPT内容迁移到新模板样式", DisplayName = "应用PPT模板" },
            new SkillToolInfo { Name = "edit_pptx", Description = "编辑PPT：添加形状、文本、图片、背景", DisplayName = "编辑PPT" }
        };

        public override string GetToolDisplayName(string toolName)
        {
            // A name in ToolNames, matched ignoring case, is looked up with the caller's casing;
            // any other name comes back unchanged, and a null name is not in the set, so null is
            // returned.
            return ToolNames.Contains(toolName) ? AgentToolDisplayNames.Get(toolName) : toolName;
        }
    }
}
