/*
 * Shows chat text read-only in an AvalonEdit editor. Setting ChatContent passes the new value to
 * SetMarkdownText, which displays only the first fenced code block, highlighted according to its
 * language tag, or the whole text unhighlighted when there is no block. Cut and paste are switched
 * off, and the context menu offers only copying.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using System.Xml;

namespace AIDesktopTools.Elements
{
    public class ChatTextBox : TextEditor
    {
        /// <summary>
        /// Defaults to empty; every change, including one to null, runs OnTextChanged and so
        /// replaces the displayed text.
        /// </summary>
        public static readonly DependencyProperty ChatContentProperty =
            DependencyProperty.Register("ChatContent", typeof(string), typeof(ChatTextBox),
            new PropertyMetadata(string.Empty, OnTextChanged));

        public string ChatContent
        {
            get { return (string)GetValue(ChatContentProperty); }
            set { SetValue(ChatContentProperty, value); }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textEditor = d as ChatTextBox;
            if (textEditor != null)
            {
                textEditor.SetMarkdownText(e.NewValue as string);
            }
        }

        public ChatTextBox()
        {
            this.FontFamily = new FontFamily("Consolas");
            this.FontSize = 14;
            this.ShowLineNumbers = false;
            this.IsReadOnly = true;
            this.WordWrap = true;
            this.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            this.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, CutCommand_Executed, CutCommand_CanExecute));
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, PasteCommand_Executed, PasteCommand_CanExecute));
            ContextMenu contextMenu = new ContextMenu();
            MenuItem copyMenuItem = new MenuItem { Command = ApplicationCommands.Copy, Header = "复制" };
            contextMenu.Items.Add(copyMenuItem);
            this.ContextMenu = contextMenu;
        }

        /// <summary>
        /// Reporting false makes Cut unavailable to its key gesture and any menu; Paste is disabled
        /// the same way below.
        /// </summary>
        private void CutCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = true;
        }

        private void CutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        private void PasteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = true;
        }

        private void PasteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        public void SetMarkdownText(string markdownText)
        {
            // Null or empty clears both the text and the highlighting.
            if (string.IsNullOrEmpty(markdownText))
            {
                this.Text = string.Empty;
                this.SyntaxHighlighting = null;
                return;
            }
            // Captures an optional word as the language, then one whitespace character, then
            // everything up to the nearest closing fence: a block opened with ```python and a
            // newline yields "python". Text outside the first block is dropped.
            var regex = new Regex(@"```(\w+)?\s([\s\S]+?)```");
            Match match = regex.Match(markdownText);
            if (match.Success)
            {
                // An untagged block gives an empty language, which SetSyntaxHighlighting turns
                // into no highlighting.
                string language = match.Groups[1].Value.ToLower();
                string codeContent = match.Groups[2].Value.Trim();

                this.Text = codeContent;
                SetSyntaxHighlighting(language);
            }
            else
            {
                this.Text = markdownText;
                this.SyntaxHighlighting = null;
            }
        }

        public void SetSyntaxHighlighting(string language)
        {
            if (string.IsNullOrEmpty(language))
            {
                this.SyntaxHighlighting = null;
                return;
            }
            try
            {
                // The lowercased tag names a definition file such as python-Mode.xshd, looked up
                // by relative path against the current working directory; otherwise the built-in
                // definition registered under that name is used.
                string xshdFileName = language + "-Mode.xshd";
                if (File.Exists(xshdFileName))
                {
                    // A null XmlResolver stops the reader from resolving external resources
                    // referenced by the file.
                    using (var reader = new XmlTextReader(xshdFileName) { XmlResolver = null })
                    {
                        this.SyntaxHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
                    }
                }
                else
                {
                    this.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition(language);
                }
            }
            catch
            {
                this.SyntaxHighlighting = null;
            }
        }
    }
}
