/*
 * TextBox that refuses cut and paste but lets users select and copy text, and replaces the
 * built-in context menu with one holding only a Copy entry.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Elements
{
    public class CustomTextBox : TextBox
    {
        public CustomTextBox()
        {
            // 绑定剪切、粘贴命令
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, CutCommand_Executed, CutCommand_CanExecute));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, PasteCommand_Executed, PasteCommand_CanExecute));

            // 新建右键菜单
            var contextMenu = new ContextMenu();

            // 添加复制菜单项（系统已提供）
            var copyMenuItem = new MenuItem { Command = ApplicationCommands.Copy, Header = "复制" };
            contextMenu.Items.Add(copyMenuItem);
            // 将自定义菜单绑定到控件
            ContextMenu = contextMenu;
        }

        /// <summary>
        /// Reporting CanExecute as false and marking the query handled disables the command for
        /// keyboard gestures and menus alike, so the empty Executed handlers are not reached
        /// through normal command routing.
        /// </summary>
        private void CutCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = true; // 标记事件已处理，阻止高亮状态触发系统剪切
        }
        private void CutCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {// 禁止自定义逻辑
        }
        private void PasteCommand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            e.Handled = true; // 标记事件已处理，阻止高亮状态触发系统粘贴
        }

        private void PasteCommand_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // 禁止自定义逻辑
        }



    }
}
