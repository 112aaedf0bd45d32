/*
 * Collects a trimmed, non-empty prompt and a resolution choice of 1K, 2K or 4K, then closes with a
 * true dialog result, while cancel closes with false. The caller reads PromptText and
 * SelectedResolution after the dialog returns true.
 */
using AIDesktopTools.Utils;
using System;
using System.Windows;

namespace AIDesktopTools.Modules.Dialogs
{
    /// <summary>
    /// CanvasPromptDialog.xaml 的交互逻辑
    /// </summary>
    public partial class CanvasPromptDialog : Window
    {
        public string PromptText { get; private set; }
        /// <summary>
        /// Stays 2K when none of the three radio buttons is checked at generate time.
        /// </summary>
        public string SelectedResolution { get; private set; } = "2K";

        public CanvasPromptDialog()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                TB_Prompt.Focus();
            };
        }

        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Btn_Generate_Click(object sender, RoutedEventArgs e)
        {
            PromptText = TB_Prompt.Text?.Trim();

            // Whitespace-only input trims to empty, so it is rejected here and the dialog stays
            // open.
            if (string.IsNullOrEmpty(PromptText))
            {
                MessageBox.Show(LanguageManager.GetString("Canvas_InputPrompt"), LanguageManager.GetString("Common_Hint"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                TB_Prompt.Focus();
                return;
            }

            // 获取选中的分辨率
            if (RB_1K.IsChecked == true) SelectedResolution = "1K";
            else if (RB_2K.IsChecked == true) SelectedResolution = "2K";
            else if (RB_4K.IsChecked == true) SelectedResolution = "4K";

            DialogResult = true;
            Close();
        }
    }
}
