/*
 * Progress dialog whose title and message are stored before showing and applied when it loads, and
 * whose bar and message text can be updated from other threads through the dispatcher. The Cancel
 * button cancels the token exposed by Token, and running work must observe that token itself to
 * stop. On load, Run content takes precedence over plain text, and with neither set a localized
 * installing message with a green auto-close hint is shown.
 */
using AIDesktopTools.Utils;
using System.Threading;
using System.Windows;
using System.Windows.Documents;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// ProgressWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ProgressWindow : Window
    {
        private string title = "";
        private string content = "";
        Run[] run_contents;
        /// <summary>
        /// The token source belongs to this window; the button is disabled after the first cancel,
        /// so it is cancelled only once from the UI.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        public CancellationToken Token => _cts.Token;
        public ProgressWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The setters only store values; they take effect only if called before Window_Loaded
        /// runs.
        /// </summary>
        public void SetTitle(string title)
        {
            this.title = title;
        }

        public void SetContent(string content)
        {
            this.content = content;
        }

        public void EnableTopmost()
        {
            Topmost = true;
        }

        public void SetContent(Run[] run_contents)
        {
            this.run_contents = run_contents;
        }

        public void ReportPercent(int? percent)
        {
            // Invoke blocks the calling worker until the UI thread has applied the update.
            this.Dispatcher.Invoke(() => {
                // A null percent switches the bar to indeterminate mode; any value switches it
                // back to determinate.
                if (percent.HasValue)
                {
                    PB_Progress.IsIndeterminate = false;
                    PB_Progress.Value = percent.Value;
                }
                else
                {
                    // 切换为无限滚动
                    PB_Progress.IsIndeterminate = true;
                }
            });
        }

        public void SetMessage(string text)
        {
            // Setting Text replaces everything in the block, including Runs added at load.
            this.Dispatcher.Invoke(() => TB_Content.Text = text);
        }

        private void BTN_Cancel_Click(object sender, RoutedEventArgs e)
        {
            _cts.Cancel();
            BTN_Cancel.IsEnabled = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty title falls back to the localized default.
            this.Title = title.Length > 0 ? title : LanguageManager.GetString("Progress_Title");
            BTN_Cancel.Content = LanguageManager.GetString("Common_Cancel");
            if (run_contents != null && run_contents.Length > 0)
            {
                foreach(Run run in run_contents)
                {
                    TB_Content.Inlines.Add(run);
                }
            }
            else if(content.Length > 0)
            {
                TB_Content.Text = content;
            }
            else
            {
                Run run = new Run();
                run.Text = LanguageManager.GetString("Progress_Installing");
                TB_Content.Inlines.Add(run);
                TB_Content.Inlines.Add(new LineBreak());
                TB_Content.Inlines.Add(new LineBreak());

                Run tip_run = new Run();
                tip_run.Text = LanguageManager.GetString("Progress_AutoClose");
                tip_run.Foreground = System.Windows.Media.Brushes.Green;
                TB_Content.Inlines.Add(tip_run);
            }
            
        }
    }
}
