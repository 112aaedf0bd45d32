// Stand-in for ICSharpCode.AvalonEdit highlighting (not served by any registry): definitions read from .xshd files
// by name only (TextEditor draws in one colour). Loads without WPF.
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    class XshdDefinition : IHighlightingDefinition
    {
        public string Name { get; set; }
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
        /// <summary>Reads an xshd (v2 "SyntaxDefinition") and registers it in the manager by its name.</summary>
        public static IHighlightingDefinition Load(XmlReader reader, HighlightingManager resolver)
        {
            var root = XDocument.Load(reader).Root ?? throw new XmlException("Empty xshd document.");
            if (root.Name.LocalName != "SyntaxDefinition") throw new XmlException("Not an xshd SyntaxDefinition: " + root.Name.LocalName);
            var def = new XshdDefinition { Name = (string)root.Attribute("name") };
            if (!string.IsNullOrEmpty(def.Name)) resolver?.Register(def);
            return def;
        }
    }
}
