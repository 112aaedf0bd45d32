/*
 * Resolves a text key through LanguageManager when XAML is loaded; ConstructorArgument lets the
 * positional form set Key.
 */
using System;
using System.Windows.Markup;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// XAML 中取多语言文本：{u:Resource Key} 返回 LanguageManager.GetString(Key)。
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class ResourceExtension : MarkupExtension
    {
        [ConstructorArgument("key")]
        public string Key { get; set; }

        public ResourceExtension() { }

        public ResourceExtension(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The string is read once at load; switching language afterwards does not update text
            // already set this way.
            return LanguageManager.GetString(Key);
        }
    }
}
