// Stand-in for ICSharpCode.AvalonEdit highlighting (not served by any registry): definitions read from .xshd files
// (name, named colours and rules as regular expressions). Loads without WPF.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
        IList<HighlightingRule> Rules { get; }
    }

    public class HighlightingColor
    {
        public string Name { get; set; }
        /// <summary>Colour text as written in the xshd, e.g. "Blue" or "#FF0000".</summary>
        public string Foreground { get; set; }
        public string FontWeight { get; set; }
    }

    public class HighlightingRule
    {
        public Regex Regex { get; set; }
        public HighlightingColor Color { get; set; }
    }

    class XshdDefinition : IHighlightingDefinition
    {
        public string Name { get; set; }
        public IList<HighlightingRule> Rules { get; } = new List<HighlightingRule>();
    }

    /// <summary>Holds the definitions loaded so far, by name (built-in definitions are not part of this stand-in).</summary>
    public class HighlightingManager
    {
        public static HighlightingManager Instance { get; } = new HighlightingManager();
        readonly Dictionary<string, IHighlightingDefinition> byName = new Dictionary<string, IHighlightingDefinition>();

        public IHighlightingDefinition GetDefinition(string name)
        {
            lock (byName) return name != null && byName.TryGetValue(name, out var d) ? d : null;
        }

        internal void Register(IHighlightingDefinition d)
        {
            lock (byName) byName[d.Name] = d;
        }
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        /// <summary>Reads an xshd (v2 "SyntaxDefinition" with Color, Keywords/Word, Span/Begin/End, Rule) and registers it in the manager.</summary>
        public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager resolver)
        {
            var root = XDocument.Load(reader).Root ?? throw new XmlException("Empty xshd document.");
            if (root.Name.LocalName != "SyntaxDefinition") throw new XmlException("Not an xshd SyntaxDefinition: " + root.Name.LocalName);
            var def = new XshdDefinition { Name = (string)root.Attribute("name") };
            var colors = root.Elements().Where(e => e.Name.LocalName == "Color").ToDictionary(
                e => (string)e.Attribute("name") ?? "",
                e => new HighlightingColor { Name = (string)e.Attribute("name"), Foreground = (string)e.Attribute("foreground"), FontWeight = (string)e.Attribute("fontWeight") });
            HighlightingColor ColorOf(XElement e)
            {
                string n = (string)e.Attribute("color");
                if (n != null) return colors.TryGetValue(n, out var c) ? c : null;
                return e.Attribute("foreground") == null ? null
                    : new HighlightingColor { Foreground = (string)e.Attribute("foreground"), FontWeight = (string)e.Attribute("fontWeight") };
            }
            string Child(XElement e, string name) => e.Elements().FirstOrDefault(c => c.Name.LocalName == name)?.Value;
            foreach (var set in root.Elements().Where(e => e.Name.LocalName == "RuleSet"))
                foreach (var e in set.Elements())
                {
                    string pattern = null;
                    switch (e.Name.LocalName)
                    {
                        case "Keywords":
                            var words = e.Elements().Where(w => w.Name.LocalName == "Word").Select(w => Regex.Escape(w.Value.Trim())).ToList();
                            if (words.Count > 0) pattern = @"\b(?>" + string.Join("|", words) + @")\b";
                            break;
                        case "Rule":
                            pattern = e.Value.Trim();
                            break;
                        case "Span":
                            string begin = (string)e.Attribute("begin") ?? Child(e, "Begin"), end = (string)e.Attribute("end") ?? Child(e, "End");
                            if (begin != null) pattern = "(?:" + begin + ")" + (end == null ? ".*" : @"[\s\S]*?(?:(?:" + end + @")|\z)");
                            break;
                    }
                    if (pattern == null) continue;
                    var opts = (string)root.Attribute("ignoreCase") == "true" || (string)set.Attribute("ignoreCase") == "true" ? RegexOptions.IgnoreCase : RegexOptions.None;
                    def.Rules.Add(new HighlightingRule { Regex = new Regex(pattern, opts | RegexOptions.Multiline), Color = ColorOf(e) });
                }
            if (!string.IsNullOrEmpty(def.Name)) resolver?.Register(def);
            return def;
        }
    }
}
