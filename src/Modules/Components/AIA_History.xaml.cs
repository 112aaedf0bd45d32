/*
 * Shows the user's recent chat rounds in a searchable list and lets them resume, rename or delete
 * one. History is read on a background task from the round table for today, yesterday and the last
 * seven days, then handed to the UI dispatcher, which stores the full list and applies the search
 * keyword to rebuild RecentHistoryItems. doInit must run first: it stores the chat host and starts
 * the first load, and until then RefreshHistory and broadcast messages do nothing. Opening an
 * item's menu sets _curSelectedItem, which the rename, save, cancel and delete handlers then act
 * on.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.DBTables;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static AIDesktopTools.Extends.MsgBroadcaster;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// AIA_History.xaml 的交互逻辑
    /// </summary>
    public partial class AIA_History : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by OnPropertyChanged so that bindings on this control, which is its own
        /// DataContext, pick up a replaced RecentHistoryItems.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Bound list shown in the view; each filter pass replaces it with a new collection rather
        /// than editing it, so the setter is what tells the view.
        /// </summary>
        private ObservableCollection<AIAChatRoundItem> recentHistoryItems = new ObservableCollection<AIAChatRoundItem>();
        /// <summary>
        /// 存储数据条目的可观察集合
        /// </summary>
        public ObservableCollection<AIAChatRoundItem> RecentHistoryItems
        {
            get => recentHistoryItems;
            set
            {
                // Same-reference assignments are skipped; since ApplySearchFilter builds a new
                // collection each time, each filter pass does raise the notice.
                if (recentHistoryItems != value)
                {
                    recentHistoryItems = value;
                    OnPropertyChanged(nameof(RecentHistoryItems));
                }
            }
        }


        /// <summary>
        /// Round whose menu was opened last; set by Img_Menu_MouseLeftButtonDown and read by the
        /// rename, delete, save and cancel handlers.
        /// </summary>
        private AIAChatRoundItem? _curSelectedItem;
        /// <summary>
        /// Stays true until doInit first runs; RefreshHistory and the broadcast handler check it so
        /// no load starts before the host is set.
        /// </summary>
        private bool isFirstInit = true;
        private ChatHistoryTable chatHistoryTable = new ChatHistoryTable();
        private ChatRoundTable chatRoundTable = new ChatRoundTable();
        private IAIAChatHost aiAssist;
        /// <summary>
        /// Unfiltered result of the last load; ApplySearchFilter derives the shown list from it, so
        /// typing in the search box never queries the tables again.
        /// </summary>
        private List<AIAChatRoundItem> _allHistoryItems = new List<AIAChatRoundItem>();

        public AIA_History()
        {
            InitializeComponent();
            // Binding the control to itself lets the XAML reach RecentHistoryItems directly.
            this.DataContext = this;
        }

        /// <summary>
        /// The host is replaced on every call, but the history is loaded only on the first one.
        /// </summary>
        public void doInit(IAIAChatHost aiAssist)
        {
            this.aiAssist = aiAssist;
            if (isFirstInit)
            {
                isFirstInit = false;
                initHistory();
            }
        }

        public void RefreshHistory()
        {
            // Before doInit there is no host and no first load, so a refresh request is ignored.
            if (isFirstInit) return;
            initHistory();
        }

        /// <summary>
        /// 获取本地历史消息
        /// </summary>
        private void initHistory(string dateTimeType = "")
        {
            // Table queries run off the UI thread; results are gathered in a local list and
            // assigned to shared state only on the dispatcher.
            Task.Run(() =>
            {
                var allItems = new List<AIAChatRoundItem>();
                
                // The ranges are appended in order, so the merged list runs today, then yesterday,
                // then the last seven days; a null result is simply skipped.
                var todayHistory = chatRoundTable.GetRoundHistory(DateTimeType.Today);
                if (todayHistory != null) allItems.AddRange(todayHistory);

                var yesterdayHistory = chatRoundTable.GetRoundHistory(DateTimeType.Yesterday);
                if (yesterdayHistory != null) allItems.AddRange(yesterdayHistory);

                var last7DaysHistory = chatRoundTable.GetRoundHistory(DateTimeType.Last7days);
                if (last7DaysHistory != null) allItems.AddRange(last7DaysHistory);

                // BeginInvoke queues the assignment and filtering on the UI thread, because
                // RecentHistoryItems is bound to the view.
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    _allHistoryItems = allItems;
                    ApplySearchFilter();
                }));
            });
        }

        /// <summary>
        /// 根据搜索框中的关键字筛选历史记录并更新 RecentHistoryItems
        /// </summary>
        private void ApplySearchFilter()
        {
            // The null-conditionals cover a missing search box; a missing or blank box counts as
            // no keyword and shows everything.
            string keyword = TB_Search?.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(keyword))
            {
                RecentHistoryItems = new ObservableCollection<AIAChatRoundItem>(_allHistoryItems);
            }
            else
            {
                // Matches titles containing the keyword anywhere, ignoring case: keyword "plan"
                // matches "Weekly PLAN review". Rounds without a title never match.
                var filtered = _allHistoryItems
                    .Where(item => item.RoundTitle != null &&
                                   item.RoundTitle.IndexOf(keyword, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
                RecentHistoryItems = new ObservableCollection<AIAChatRoundItem>(filtered);
            }
        }

        /// <summary>
        /// 搜索框输入变化事件
        /// </summary>
        private void TB_Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            // 控制占位符显示
            if (TBL_SearchPlaceholder != null)
            {
                // The placeholder shows only when the box is truly empty; spaces alone hide it,
                // though the filter treats them as no keyword.
                TBL_SearchPlaceholder.Visibility = string.IsNullOrEmpty(TB_Search.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            ApplySearchFilter();
        }

        /// <summary>
        /// 继续会话
        /// </summary>
        private void TBL_RoundItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a TextBlock whose DataContext is a round can resume a session; other senders
            // are ignored.
            if (sender is not TextBlock tbl) return;
            if (tbl.DataContext is not AIAChatRoundItem selectedItem) return;

            //继续选中的会话
            aiAssist.LoadHistory(selectedItem);
        }

        /// <summary>
        /// 菜单选择
        /// </summary>
        private void ContextMenu_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Each menu entry carries its action in Tag, "Rename" or "Delete".
            string selectIndex = ((StackPanel)sender).Tag.ToString();

            if (selectIndex.Equals("Rename"))
            {
                // Rename only switches the item into edit mode; the save and cancel buttons below
                // end it.
                _curSelectedItem.enableEditMode(true);
                return;
            }

            if (selectIndex.Equals("Delete"))
            {
                // The menu is hidden before the confirmation dialog opens.
                B_HisItemMenu.Visibility = Visibility.Hidden;
                MessageBoxUtils.Ask(GetText("AgentHistory_ConfirmDelete", "确认删除吗?"), GetText("AgentHistory_Hint", "提示"), delegate (bool IsConfirm)
                {
                    if (IsConfirm)
                    {
                        // The round is removed from the round table and its messages from the
                        // history table, then the list is reloaded from the tables.
                        chatRoundTable.deleteByChatRound(_curSelectedItem);
                        chatHistoryTable.deleteByChatRound(_curSelectedItem);
                        MessageBoxUtils.UCSuccess(GetText("AgentHistory_Deleted", "已删除"), this);

                        initHistory(_curSelectedItem.DateTimeType);
                    }
                });
            }
        }

        /// <summary>
        /// 菜单呼出
        /// </summary>
        private void Img_Menu_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not Image img) return;

            _curSelectedItem = img.DataContext as AIAChatRoundItem;
            if (_curSelectedItem == null) return;

            // The menu is placed just below the clicked row: the row's bottom edge, translated
            // into this control's coordinates, becomes the top margin, so a row ending at 120 px
            // gives a margin top of 120.
            ListBoxItem? listItem = ElementController.FindParent<ListBoxItem>(img);
            if (listItem != null)
            {
                double listHeight = listItem.TranslatePoint(new Point(0, listItem.ActualHeight), this).Y;
                B_HisItemMenu.Visibility = Visibility.Visible;
                B_HisItemMenu.Margin = new Thickness(0, listHeight, 10, 0);
                // Marking the click handled keeps it from bubbling to
                // UserControl_MouseLeftButtonDown, which would hide the menu at once.
                e.Handled = true;
            }
        }

        /// <summary>
        /// 控件内事件
        /// </summary>
        private void UserControl_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Any other click inside the control closes the item menu.
            if(B_HisItemMenu.IsVisible)
            {
                B_HisItemMenu.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// 保存标题修改
        /// </summary>
        private void Btn_Update_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Button showBut = (Button)sender;

            // The title TextBox sits inside the Border just before the save button, so it is found
            // by a sibling lookup and then a child lookup.
            Border? border = ElementController.FindPreviousSibling<Border>(showBut);
            TextBox? tb = ElementController.FindChild<TextBox>(border);
            if (tb != null)
            {
                string newText = tb.Text;
                // Only an empty title is rejected; a title of spaces passes.
                if (newText.Length == 0)
                {
                    MessageBoxUtils.UCError(GetText("AgentHistory_EmptyTitle", "标题不能为空"), this);
                    return;
                }

                // The table is updated first, then the in-memory item, so the list shows the new
                // title without a reload.
                chatRoundTable.UpdateRoundTitleById(_curSelectedItem.Id, newText);

                _curSelectedItem.RoundTitle = newText;
                _curSelectedItem.enableEditMode(false);
                MessageBoxUtils.UCSuccess(GetText("AgentHistory_Modified", "已修改"), this);
            }
        }

        /// <summary>
        /// 取消标题修改
        /// </summary>
        private void Btn_CancelUpdate_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Cancelling leaves RoundTitle and the table unchanged and just leaves edit mode.
            _curSelectedItem.enableEditMode(false);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Paired with the removal in Unloaded, so the handler is attached only while the
            // control is loaded.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
        }

        private string GetText(string key, string fallback)
        {
            // Looks up a localized string in the application resources; the fallback is used when
            // there is no application, the key is missing or the resource isn't a string.
            return Application.Current?.TryFindResource(key) as string ?? fallback;
        }

        private void MsgBroadcaster_MsgReceived(object sender, MsgEventArgs e)
        {
            // Broadcasts before doInit are ignored; the first load comes from doInit itself.
            if (!isFirstInit)
            {
                if (e.Data.Action == MsgBroadcastAction.UpdateAIAHisDataEvent)
                {
                    // The reload refills the full list from the tables and reapplies whatever is
                    // in the search box.
                    initHistory();
                }
            }
        }

    }
}
