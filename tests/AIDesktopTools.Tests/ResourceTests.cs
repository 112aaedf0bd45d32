/*
 * Checks that every string key, theme key, packed image and loose file the sources refer to really
 * exists. It does this by scanning the source tree with regular expressions and reading the XAML
 * dictionaries. Src is found by walking up from the test output folder. Files hands each .cs or
 * .xaml text to Grab, which returns the first capture group of each match. The gathered names are
 * checked against the language and theme dictionaries, against the compiled g.resources of the
 * built executable, and against files in the output folder. A third test parses each XAML tree for
 * mouse-handling elements that would draw nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

#pragma warning disable xUnit2029 // Assert.Empty(…Where) lists every missing item

namespace AIDesktopTools.Tests
{
    /// <summary>The strings, theme keys, images and files that src/ names exist in both languages/themes and in the build output.</summary>
    public class ResourceTests
    {
        /// <summary>
        /// The test run's base directory, which is also where the built executable and the loose
        /// files copied beside it are looked for.
        /// </summary>
        static readonly string Out = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Computed once when the type is first used, so if FindSrc throws, every test in the class
        /// fails with a TypeInitializationException.
        /// </summary>
        static readonly string Src = FindSrc();
        /// <summary>
        /// The XAML language namespace, needed to read the x:Key and x:Name attributes.
        /// </summary>
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        static string FindSrc()
        {
            // Climbs one parent at a time; a drive root's Parent is null, which ends the loop and
            // leads to the throw below.
            for (var d = new DirectoryInfo(Out); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "src", "App.xaml"))) return Path.Combine(d.FullName, "src");
            throw new DirectoryNotFoundException("src/App.xaml");
        }
        /// <summary>
        /// Paths with a bin or obj folder segment are dropped, on either separator style, so build
        /// copies are not scanned twice. Each call reads every file again.
        /// </summary>
        static IEnumerable<(string Path, string Text)> Files(string ext) => Directory
            .EnumerateFiles(Src, "*" + ext, SearchOption.AllDirectories)
            .Where(f => !Regex.IsMatch(f, @"[\\/](bin|obj)[\\/]")).Select(f => (f, File.ReadAllText(f)));
        /// <summary>
        /// Only group 1 is returned, so each pattern must put the wanted part in its first
        /// capturing group; (?:…) groups do not count.
        /// </summary>
        static IEnumerable<string> Grab(string s, string re) => Regex.Matches(s, re).Cast<Match>().Select(m => m.Groups[1].Value);
        /// <summary>
        /// Keys every top-level element by its x:Key. An element without one gives a null key and a
        /// duplicate key throws, so either makes the test fail in Dict itself.
        /// </summary>
        static Dictionary<string, XElement> Dict(string rel) =>
            XDocument.Load(Path.Combine(Src, rel)).Root.Elements().ToDictionary(e => (string)e.Attribute(X + "Key"));
        /// <summary>
        /// The index i must point just past an opening parenthesis. Depth counts nested parentheses
        /// until the matching close, and the returned text includes that closing one. Example: for
        /// s = "f(a(b))x" and i = 2, the result is "a(b))". If there is no matching close, the rest
        /// of the string is returned. Parentheses inside string literals are counted too.
        /// </summary>
        static string Args(string s, int i)
        {
            int depth = 1, start = i;
            for (; i < s.Length && depth > 0; i++) depth += s[i] == '(' ? 1 : s[i] == ')' ? -1 : 0;
            return s.Substring(start, i - start);
        }

        [Fact]
        public void LanguageDictionariesHoldEveryKeyTheCodeReads()
        {
            var zh = Dict("Resources/Languages/Strings.zh-CN.xaml");
            var en = Dict("Resources/Languages/Strings.en-US.xaml");
            // Both languages must define exactly the same keys. Comparing the sorted sequences
            // makes the failure message show the difference.
            Assert.Equal(zh.Keys.OrderBy(k => k), en.Keys.OrderBy(k => k));
            // For each key, the {n} placeholders must match as multisets: "{0} of {1}" and
            // "{1}/{0}" pass, "{0}" and "{0}{0}" fail. Only single-digit placeholders are
            // captured.
            Assert.Empty(zh.Keys.Where(k => !Grab(zh[k].Value, @"(\{\d\})").OrderBy(p => p).SequenceEqual(Grab(en[k].Value, @"(\{\d\})").OrderBy(p => p))));
            var keys = new HashSet<string>();
            foreach (var (_, s) in Files(".cs"))
            {
                keys.UnionWith(Grab(s, @"LanguageManager\s*\.\s*GetString\(\s*""([^""]+)"""));
                keys.UnionWith(Grab(s, @"\b(?:L|GetText)\(\s*""([A-Za-z]\w*)""\s*,"));
                // Quoted literals that begin with one of these prefixes are taken as string keys
                // even when they are not passed straight to a lookup call.
                keys.UnionWith(Grab(s, @"""((?:(?:EH|Room|Style|Python|Nav|Main|AgentHistory|AgentSidebar|ThreeD|Render)_|UserCenter_Plan)\w+)"""));
                // Code that builds skill keys from an interpolated suffix is checked through its
                // {"id", "Name"} pairs: each Name yields the key and its Desc variant.
                if (s.Contains("AgentSidebar_Skill_{suffix}"))
                    foreach (var x in Grab(s, @"\{\s*""[a-z_0-9]+""\s*,\s*""([A-Z]\w*)""\s*\}")) keys.UnionWith(new[] { "AgentSidebar_Skill_" + x, "AgentSidebar_Skill_" + x + "Desc" });
            }
            foreach (var (_, s) in Files(".xaml")) keys.UnionWith(Grab(s, @"\{u:Resource\s+(\w+)\}"));
            // Guards against a broken pattern: if the scan finds few keys, the test fails instead
            // of passing on an empty set.
            Assert.True(keys.Count > 400);
            // Checking zh alone is enough, because both dictionaries were already shown to hold
            // equal key sets.
            Assert.Empty(keys.Where(k => !zh.ContainsKey(k)));
        }

        [Fact]
        public void EveryResourceTheCodeNamesIsBuilt()
        {
            var light = Dict("Resources/Themes/Light.xaml");
            // Light and Dark must define the same keys, so switching themes never leaves a lookup
            // unresolved.
            Assert.Equal(light.Keys.OrderBy(k => k), Dict("Resources/Themes/Dark.xaml").Keys.OrderBy(k => k));
            // Defined names are the theme keys, the string keys, and below every x:Key declared in
            // any XAML file.
            var defined = new HashSet<string>(light.Keys.Concat(Dict("Resources/Languages/Strings.en-US.xaml").Keys));
            var used = new HashSet<string>();
            var packed = new List<string>();
            foreach (var (_, s) in Files(".xaml"))
            {
                defined.UnionWith(Grab(s, @"x:Key=""([^""]+)"""));
                used.UnionWith(Grab(s, @"\{(?:Static|Dynamic)Resource\s+(\w+)\}"));
                // Only absolute paths starting with '/' are collected. Values containing '{'
                // (bindings and markup extensions) are left out.
                packed.AddRange(Grab(s, @"(?:Source|UriSource)=""/([^""{]+)"""));
            }
            var themed = new List<string>();
            var beside = new List<string>();
            foreach (var (f, s) in Files(".cs"))
            {
                foreach (Match m in Regex.Matches(s, @"\b(?:FindResource|TryFindResource|getSolidColorBrush|getThickness|getColor|getBitmapImage|getBitmapPath|getStyle|SetResourceReference)\("))
                    used.UnionWith(Grab(Args(s, m.Index + m.Length), @"""(\w+)"""));
                used.UnionWith(Grab(s, @"""([\w-]+_(?:before|after))"""));
                // When getBitmapImage is called with a variable, the names come from the Image Tag
                // values in the sibling .xaml, each with a _selected variant.
                if (Regex.IsMatch(s, @"getBitmapImage\((tag|flag|new_tag|img_name)\)"))
                    foreach (var t in Grab(File.ReadAllText(f.Replace(".xaml.cs", ".xaml")), @"<Image Tag=""(\w+)""")) used.UnionWith(new[] { t, t + "_selected" });
                // PNG names on these lines exist once per theme; later they are expanded to both a
                // Light and a Dark path.
                foreach (var line in s.Split('\n').Where(l => Regex.IsMatch(l, @"FromResource\(|imageSrc \+=|var icon = ")))
                    themed.AddRange(Grab(line, @"""([\w-]+\.png)"""));
                foreach (var line in s.Split('\n').Where(l => l.Contains("icon_name = ")))
                    packed.AddRange(Grab(line, @"""(\w+)""").Select(n => "Resource/" + n + ".png"));
                // Matches literals written with escaped backslashes in the C# text, such as
                // "\\Resource\\x.png", and maps them to the packed Resource/ path.
                packed.AddRange(Grab(s, @"""\\\\Resource\\\\([\w-]+\.png)""").Select(n => "Resource/" + n));
                // The beside list holds files expected as loose files in the output folder, not
                // inside the assembly.
                if (f.EndsWith("CloudExampleMaps.cs") || f.EndsWith("CloudSceneItems.cs"))
                    beside.AddRange(Grab(s, @"""([\w-]+\.(?:png|jpg))""").Select(n => "sys/imgs/CloudService/examples/" + n));
                beside.AddRange(Grab(s, @"""(designtoolbox_\w+\.json)""").Select(n => "localrender/" + n));
                beside.AddRange(Grab(s, @"Assets\\{1,2}([\w-]+\.glb)").Select(n => "Resource/Assets/" + n));
                beside.AddRange(Grab(s, @"python\\{1,2}SDWebUIAPI\\{1,2}(config\.txt)").Select(n => "python/SDWebUIAPI/" + n));
                // The script files are only checked when node_modules/three exists next to src.
                if (f.EndsWith("ThreeJsHelper.cs") && Directory.Exists(Path.Combine(Src, "..", "node_modules", "three")))
                    beside.AddRange(Grab(s, @"basePath \+ ""([\w.]+\.js)""").Select(n => "threejs/" + n));
            }
            Assert.Empty(used.Where(k => !defined.Contains(k)));
            // Theme entries that carry a UriSource also name packed images; the leading slash is
            // removed to match the resource paths.
            packed.AddRange(light.Values.Select(e => (string)e.Attribute("UriSource")).Where(u => u != null).Select(u => u.TrimStart('/')));
            packed.AddRange(themed.SelectMany(n => new[] { "Resource/Light/" + n, "Resource/Dark/" + n }));
            // Loads the built executable only to read its compiled resources.
            var asm = Assembly.LoadFrom(Path.Combine(Out, "AIDesktopTools.exe"));
            var inAsm = new HashSet<string>();
            using (var reader = new ResourceReader(asm.GetManifestResourceStream("AIDesktopTools.g.resources")))
                foreach (DictionaryEntry e in reader) inAsm.Add((string)e.Key);
            Assert.True(themed.Count > 10 && beside.Count > 15);
            // Entries in g.resources are keyed by lower-case path, so each expected path is
            // lower-cased before the lookup.
            Assert.Empty(packed.Distinct().Where(p => !inAsm.Contains(p.ToLowerInvariant())));
            Assert.Empty(beside.Distinct().Where(p => !File.Exists(Path.Combine(Out, p))));
            // At least one *-Mode.xshd file must have been copied to the output folder.
            Assert.NotEmpty(Directory.GetFiles(Out, "*-Mode.xshd"));
        }

        [Fact]
        public void EveryClickableElementDrawsSomething()
        {
            // An Image with no Source, a Run with no Text, or a childless Border with no background (or no size in a
            // StackPanel) draws nothing and takes no clicks. Screens that nothing creates are left as they are.
            var unreached = new Regex(@"[\\/](AIAssist|WR_SDWebUI_\w*|TDM_Tripo3D|TDM_Runpod|TDM_StableFast3D|TDM_ReplicateMesh|TDM_FalTrellis2|MD_Top_PartMaskMod|MD_RoomMultiAngleGen|WR_CST_SoftDesign|WR_CST_APD_SuRender)\.xaml$");
            // Gets one "relative/path.xaml:line" entry for each element that handles mouse input
            // but would draw nothing.
            var bare = new List<string>();
            foreach (var (f, s) in Files(".xaml").Where(x => !unreached.IsMatch(x.Path)))
            {
                // The code-behind may be Name.xaml.cs or Name.cs; whichever exist are joined so
                // that a Source set in code is found.
                var code = string.Concat(new[] { f + ".cs", Path.ChangeExtension(f, ".cs") }.Where(File.Exists).Select(File.ReadAllText));
                // Attribute names such as MouseDown, MouseLeftButtonUp or
                // PreviewMouseLeftButtonDown pick out the elements that take clicks.
                foreach (var e in XDocument.Parse(s, LoadOptions.SetLineInfo).Descendants()
                    .Where(e => e.Attributes().Any(a => Regex.IsMatch(a.Name.LocalName, @"^(Preview)?Mouse(Left)?(Button)?(Down|Up)$"))))
                {
                    var name = (string)e.Attribute(X + "Name");
                    // An Image draws if Source is set as an attribute, as a property element, or
                    // by assignment in code. A Run draws if it has text. Any other non-Border
                    // element counts as drawing. A Border draws if it has children, or a
                    // Background together with a Width or a parent that is not a StackPanel.
                    bool draws = e.Name.LocalName == "Image" ? e.Attribute("Source") != null || e.Element(e.Name.Namespace + "Image.Source") != null
                            || name != null && Regex.IsMatch(code, @"\b" + name + @"\.Source\s*=")
                        : e.Name.LocalName == "Run" ? ((string)e.Attribute("Text") ?? e.Value).Length > 0
                        : e.Name.LocalName != "Border" || e.HasElements
                            || e.Attribute("Background") != null && (e.Attribute("Width") != null || e.Parent.Name.LocalName != "StackPanel");
                    // The line number comes from LoadOptions.SetLineInfo, and the path is cut
                    // relative to src.
                    if (!draws) bare.Add(f.Substring(Src.Length + 1) + ":" + ((System.Xml.IXmlLineInfo)e).LineNumber);
                }
            }
            Assert.Empty(bare);
        }
    }
}
