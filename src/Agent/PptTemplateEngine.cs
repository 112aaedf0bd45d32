using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Agent
{
    /// <summary>
    /// create_pptx 的内置模板：模板是放在模板目录里的 &lt;名称&gt;.pptx（随包的 skills\pptx\templates，
    /// 或本地缓存目录）。生成时沿用模板的母版与主题，封面 + 每项一页内容页。
    /// </summary>
    public static class PptTemplateEngine
    {
        public static bool IsTemplateAvailable(string template, string dir)
        {
            return GetTemplateFile(template, dir) != null;
        }

        public static string GetTemplateCacheDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesignToolbox", "pptx_templates");
        }

        /// <summary>返回含该模板的目录：先随包目录、再缓存目录；都没有时为 null（调用方回退到 Python 脚本）。</summary>
        public static Task<string> EnsureTemplateAsync(string template)
        {
            foreach (var dir in new[] { Path.Combine(ScriptExecutor.GetSkillsDir(), "pptx", "templates"), GetTemplateCacheDir() })
            {
                if (IsTemplateAvailable(template, dir)) return Task.FromResult(dir);
            }
            return Task.FromResult<string>(null);
        }

        /// <summary>
        /// 用模板生成演示文稿，返回总页数（含封面）。由 pptx/create_pptx_from_template.py 完成 OOXML 填充；
        /// 失败时抛出，PptxSkill 随即回退到 create_pptx.py。
        /// </summary>
        public static int CreateFromTemplate(string template, string dir, string title, string subtitle, JArray slides, string outputPath)
        {
            var file = GetTemplateFile(template, dir) ?? throw new FileNotFoundException("PPT template not found: " + template);
            var args = new JObject
            {
                ["template_path"] = file,
                ["title"] = title ?? "",
                ["subtitle"] = subtitle ?? "",
                ["slides"] = slides ?? new JArray(),
                ["output_path"] = outputPath
            };
            var output = ScriptExecutor.RunPythonScriptAsync("pptx/create_pptx_from_template.py", args.ToString(), 180000)
                .ConfigureAwait(false).GetAwaiter().GetResult();
            if (!File.Exists(outputPath))
                throw new InvalidOperationException("PPT template fill failed: " + output);
            var m = Regex.Match(output ?? "", @"共\s*(\d+)\s*张");
            return m.Success ? int.Parse(m.Groups[1].Value) : 1 + (slides?.Count ?? 0);
        }

        private static string GetTemplateFile(string template, string dir)
        {
            if (string.IsNullOrWhiteSpace(template) || string.IsNullOrWhiteSpace(dir)) return null;
            if (template.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
            var file = Path.Combine(dir, template + ".pptx");
            return File.Exists(file) ? file : null;
        }
    }
}
