/*
 * Edits a prompt that starts from the caller's text. Saving copies the editor text into PromptText
 * and sets a true dialog result, while reset only refills the editor with the default prompt.
 */
using System.Windows;

namespace AIDesktopTools.Modules.Dialogs
{
    /// <summary>
    /// Text2ImagePromptWindow.xaml 的交互逻辑
    /// </summary>
    public partial class Text2ImagePromptWindow : Window
    {
        private readonly string defaultPrompt;

        public string PromptText { get; private set; }

        public Text2ImagePromptWindow(string initialText, string defaultPrompt)
        {
            InitializeComponent();
            // Null arguments become empty strings, so the editor and caret code below never see
            // null.
            this.defaultPrompt = defaultPrompt ?? string.Empty;
            PromptText = initialText ?? string.Empty;
            TB_PromptEditor.Text = PromptText;
            TB_PromptEditor.CaretIndex = TB_PromptEditor.Text.Length;
            TB_PromptEditor.Focus();
        }

        private void Btn_ResetDefault_Click(object sender, RoutedEventArgs e)
        {
            // PromptText is left unchanged until Save.
            TB_PromptEditor.Text = defaultPrompt;
            TB_PromptEditor.Focus();
            TB_PromptEditor.CaretIndex = TB_PromptEditor.Text.Length;
        }

        private void Btn_Save_Click(object sender, RoutedEventArgs e)
        {
            PromptText = TB_PromptEditor.Text;
            DialogResult = true;
        }
    }
}
