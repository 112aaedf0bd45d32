/*
 * Shows the saved image-description history as a list. Init keeps the owning Img2Desc module and
 * fills HistoryItems from Img2DescHistoryStore; each refill rebuilds the collection and shows
 * TB_Empty when the collection ends up empty. While the control is loaded, it listens on
 * MsgBroadcaster and refills whenever Img2DescHistoryUpdated arrives. Clicking an item passes its
 * Content to the parent module, and clicking its copy image puts Content on the clipboard.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Img2DescHistory.xaml 的交互逻辑
    /// </summary>
    public partial class Img2DescHistory : UserControl, INotifyPropertyChanged
    {
        private Img2Desc parentModule;
        /// <summary>
        /// Records whether MsgReceived currently holds this handler. Repeated Loaded events then
        /// add it only once, and Unloaded removes it only if it was added.
        /// </summary>
        private bool isSubscribed;

        public ObservableCollection<Img2DescHistoryItem> HistoryItems { get; } =
            new ObservableCollection<Img2DescHistoryItem>();

        public Img2DescHistory()
        {
            InitializeComponent();
            DataContext = this;
        }

        public void Init(Img2Desc img2Desc)
        {
            parentModule = img2Desc;
            RefreshHistory();
        }

        private void RefreshHistory()
        {
            var items = Img2DescHistoryStore.GetHistoryItems();
            // Clears and re-adds the items instead of swapping the collection, because
            // HistoryItems is get-only and the bound list keeps watching this same instance.
            HistoryItems.Clear();
            foreach (var item in items)
            {
                HistoryItems.Add(item);
            }

            TB_Empty.Visibility = HistoryItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Img_Copy_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the mouse-down handled before any check, so the routed event stops bubbling to
            // ancestor handlers even when the sender is not a tagged Image.
            e.Handled = true;
            if (!(sender is Image image) || !(image.Tag is Img2DescHistoryItem item))
            {
                return;
            }

            if (SysUtils.TrySetTextToClipboard(item.Content))
            {
                MessageBoxUtils.UCSuccess("已复制到剪贴板", this);
            }
            else
            {
                MessageBoxUtils.UCError("复制失败，请重试", this);
            }
        }

        private void HistoryItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Border border) || !(border.DataContext is Img2DescHistoryItem item))
            {
                return;
            }

            // The null-conditional call means a click before Init has supplied the parent module
            // does nothing.
            parentModule?.ApplyHistoryResult(item.Content);
        }

        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action.Equals(MsgBroadcastAction.Img2DescHistoryUpdated))
            {
                // The refill changes the UI-bound collection and TB_Empty, which WPF allows only
                // on the UI thread, so it goes through RunOnMain.
                SysUtils.RunOnMain(RefreshHistory);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!isSubscribed)
            {
                MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
                isSubscribed = true;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (isSubscribed)
            {
                MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
                isSubscribed = false;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
