/*
 * Shows user messages on the UI thread, sending every call through ui(), which runs the action
 * inline on the dispatcher thread and queues it with BeginInvoke from any other thread. Message
 * boxes and Toasts take their owner from window(). Pick and InfoWithCopy assemble small modal
 * windows in code with dialog() and button(). Called from a background thread, Ask and Pick return
 * at once and deliver the user's answer later through their callback.
 */
using AIDesktopTools.Windows;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// 消息提示。错误、信息、确认用系统消息框；成功和 UC 类的提示信息用自动消失的 Toast；Pick、InfoWithCopy 用代码生成的小窗口。
    /// owner 可为 Window、UserControl（取其所在窗口）或 null（取当前活动窗口）。可在任意线程调用，会转到 UI 线程显示。
    /// </summary>
    public static class MessageBoxUtils
    {
        /// <summary>
        /// Icon is text placed before Label on the option's first line. Subtitle adds a gray
        /// wrapped line only when it is non-empty.
        /// </summary>
        public class PickOption
        {
            public string Icon { get; set; } = "";
            public string Label { get; set; } = "";
            public string Subtitle { get; set; } = "";
        }

        /// <summary>
        /// The UC and OBJ variants forward to Error. The HC variants, InfoDialog and Warning pass
        /// no owner, so the active window is used.
        /// </summary>
        public static void Error(string msg, object owner = null) => show(msg, LanguageManager.GetString("Common_Tip"), MessageBoxImage.Error, owner);
        public static void UCError(string msg, object owner = null) => Error(msg, owner);
        public static void OBJError(string msg, object owner) => Error(msg, owner);
        public static void HCError(string msg, string caption = null) => show(msg, caption ?? LanguageManager.GetString("Common_Tip"), MessageBoxImage.Error, null);
        public static void Info(string msg, object owner = null) => show(msg, LanguageManager.GetString("Common_Tip"), MessageBoxImage.Information, owner);
        public static void HCInfo(string msg, string caption) => show(msg, caption, MessageBoxImage.Information, null);
        public static void InfoDialog(string msg, string caption) => show(msg, caption, MessageBoxImage.Information, null);
        public static void Warning(string msg) => show(msg, LanguageManager.GetString("Common_Tip"), MessageBoxImage.Warning, null);

        public static void Success(string msg, object owner = null) => toast(msg, Toast.ICON_SUCCESS, owner, 0, 0);
        public static void UCSuccess(string msg, object owner) => toast(msg, Toast.ICON_SUCCESS, owner, 0, 0);
        public static void UCInfo(string msg, object owner = null) => toast(msg, Toast.ICON_INFO, owner, 0, 0);
        // 相对居中位置偏移 x、y 显示
        public static void UCOffsetInfo(string msg, int x, int y, object owner) => toast(msg, Toast.ICON_INFO, owner, x, y);

        // 确认框：点确定回调 true，否则 false
        public static void Ask(string msg, string title, Action<bool> callback)
        {
            ui(() =>
            {
                // No owner can be passed here, so the box belongs to the active visible window, if
                // there is one.
                Window w = window(null);
                var result = w != null
                    ? MessageBox.Show(w, msg, title, MessageBoxButton.OKCancel, MessageBoxImage.Question)
                    : MessageBox.Show(msg, title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
                // Closing the box with its close button returns Cancel, so that also reports
                // false.
                callback?.Invoke(result == MessageBoxResult.OK);
            });
        }

        // 选项列表：点选某项后以其下标回调；关闭或取消不回调
        public static void Pick(string title, PickOption[] options, Action<int> callback)
        {
            ui(() =>
            {
                // Stays -1 when the dialog is closed by Cancel or by the title bar, which skips
                // the callback.
                int picked = -1;
                Window dlg = dialog(title, out StackPanel body);
                for (int i = 0; i < (options?.Length ?? 0); i++)
                {
                    // Copied so each click handler keeps its own index instead of the loop
                    // variable, which would equal options.Length by the time a button is clicked.
                    int idx = i;
                    var content = new StackPanel();
                    // Trim removes the gap left by an empty Icon.
                    content.Children.Add(new TextBlock { Text = (options[i].Icon + "  " + options[i].Label).Trim(), FontWeight = FontWeights.SemiBold });
                    if (!string.IsNullOrEmpty(options[i].Subtitle))
                        content.Children.Add(new TextBlock { Text = options[i].Subtitle, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 });
                    button(body, content, () => { picked = idx; dlg.Close(); }).HorizontalContentAlignment = HorizontalAlignment.Left;
                }
                button(body, LanguageManager.GetString("Common_Cancel"), dlg.Close);
                dlg.ShowDialog();
                // Runs after ShowDialog returns, so the callback fires once the window is already
                // closed.
                if (picked >= 0) callback?.Invoke(picked);
            });
        }

        // 带可复制文本（如命令）的信息窗口
        public static void InfoWithCopy(string msg, string copyText, string title, string copyBtn)
        {
            ui(() =>
            {
                Window dlg = dialog(title, out StackPanel body);
                body.Children.Add(new TextBlock { Text = msg, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Margin = new Thickness(0, 0, 0, 8) });
                body.Children.Add(new TextBox { Text = copyText, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, Margin = new Thickness(0, 0, 0, 8) });
                // Clipboard access can throw, for example when another program holds the
                // clipboard. The error is shown over this dialog.
                button(body, copyBtn, () => { try { Clipboard.SetText(copyText ?? ""); } catch (Exception ex) { Error(ex.Message, dlg); } });
                button(body, LanguageManager.GetString("Common_Confirm"), dlg.Close);
                dlg.ShowDialog();
            });
        }

        private static void show(string msg, string caption, MessageBoxImage icon, object owner)
        {
            ui(() =>
            {
                Window w = window(owner);
                if (w != null) MessageBox.Show(w, msg, caption, MessageBoxButton.OK, icon);
                else MessageBox.Show(msg, caption, MessageBoxButton.OK, icon);
            });
        }

        private static void toast(string msg, int icon, object owner, int x, int y)
        {
            ui(() =>
            {
                var t = new Toast(msg, icon, window(owner)) { SizeToContent = SizeToContent.Height };
                t.setOffset(x, y);
                t.Show();
            });
        }

        private static Window dialog(string title, out StackPanel body)
        {
            body = new StackPanel { Margin = new Thickness(16), MinWidth = 280 };
            body.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold, FontSize = 14, Margin = new Thickness(0, 0, 0, 10), TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
            var dlg = new Window
            {
                Title = title, Content = body, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Without a visible active window there is no owner, and CenterOwner would have
            // nothing to center on, so the dialog centers on the screen instead.
            Window owner = window(null);
            if (owner != null) dlg.Owner = owner;
            else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return dlg;
        }

        private static Button button(StackPanel panel, object content, Action onClick)
        {
            var b = new Button { Content = content, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 4, 0, 0) };
            b.Click += (s, e) => onClick();
            panel.Children.Add(b);
            return b;
        }

        // 须在 UI 线程调用；只返回已显示的窗口
        private static Window window(object owner)
        {
            // A UserControl or any other element resolves to its hosting window. Null,
            // non-elements and elements not yet in a window fall back to the active application
            // window.
            Window w = owner as Window ?? (owner is DependencyObject d ? Window.GetWindow(d) : null);
            if (w == null && Application.Current != null)
                w = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
            // An invisible candidate yields null, so callers show an unowned box instead.
            return w != null && w.IsVisible ? w : null;
        }

        private static void ui(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no Application.Current, the action runs directly on the calling thread. On the
            // UI thread it runs inline, so the modal calls block their caller there.
            if (dispatcher == null || dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }
    }
}
