// Stand-in for ICSharpCode.AvalonEdit (not served by any registry): only the members AIDesktopTools uses.
// TextEditor is a plain TextBox: it keeps the SyntaxHighlighting definition but draws the text in one colour.
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox
    {
        public static readonly DependencyProperty SyntaxHighlightingProperty = DependencyProperty.Register(
            nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor), new PropertyMetadata(null));
        public static readonly DependencyProperty WordWrapProperty = DependencyProperty.Register(
            nameof(WordWrap), typeof(bool), typeof(TextEditor), new PropertyMetadata(false,
                (d, e) => ((TextEditor)d).TextWrapping = (bool)e.NewValue ? TextWrapping.Wrap : TextWrapping.NoWrap));
        public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
            nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor), new PropertyMetadata(false));

        public IHighlightingDefinition SyntaxHighlighting { get => (IHighlightingDefinition)GetValue(SyntaxHighlightingProperty); set => SetValue(SyntaxHighlightingProperty, value); }
        public bool WordWrap { get => (bool)GetValue(WordWrapProperty); set => SetValue(WordWrapProperty, value); }
        /// <summary>Kept for callers; this stand-in has no line-number margin.</summary>
        public bool ShowLineNumbers { get => (bool)GetValue(ShowLineNumbersProperty); set => SetValue(ShowLineNumbersProperty, value); }

        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextWrapping = TextWrapping.NoWrap;
        }
    }
}
