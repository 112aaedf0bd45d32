/*
 * Shows the edit history list. Items from EditHistoryStore are fetched on a worker thread and
 * copied into EditHistoryItems on the UI dispatcher, and clicking a row hands its item to the
 * MoreDetail parent passed to Init. While loaded, the control reloads the list on an
 * EditHistoryUpdated broadcast or a language change, and it unsubscribes from both on Unloaded.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Modules;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_EditHistory : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        private MoreDetail? parentModule;

        /// <summary>
        /// PropertyChanged fires only when a different collection is assigned. LoadHistory clears
        /// and refills the existing collection, so bindings see collection-change events instead.
        /// </summary>
        public ObservableCollection<EditHistoryItem> EditHistoryItems
        {
            get => _editHistoryItems;
            set
            {
                if (_editHistoryItems != value)
                {
                    _editHistoryItems = value;
                    OnPropertyChanged("EditHistoryItems");
                }
            }
        }
        private ObservableCollection<EditHistoryItem> _editHistoryItems = new ObservableCollection<EditHistoryItem>();

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public MD_EditHistory()
        {
            InitializeComponent();
            // The control is its own data context, so XAML bindings resolve against
            // EditHistoryItems.
            this.DataContext = this;
            TB_Title.Text = LanguageManager.GetString("Edit_History");
        }

        /// <summary>
        /// Until Init runs, parentModule is null and row clicks do nothing. Init also starts the
        /// first load.
        /// </summary>
        public void Init(MoreDetail parent)
        {
            parentModule = parent;
            LoadHistory();
        }

        private void LoadHistory()
        {
            // The store is read off the UI thread, and the bound collection is only changed inside
            // the dispatcher callback. Overlapping loads each clear and refill it, so the last
            // callback to run wins.
            System.Threading.Tasks.Task.Run(() =>
            {
                var items = EditHistoryStore.GetHistoryItems();
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    EditHistoryItems.Clear();
                    foreach (var item in items)
                        EditHistoryItems.Add(item);
                }));
            });
        }

        private void B_HistoryItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each row is a Border whose DataContext is its history item. Any other sender or data
            // context is ignored.
            if (sender is not Border border) return;
            if (border.DataContext is not EditHistoryItem item) return;
            parentModule?.ApplyEditHistoryItem(item);
        }

        private void MsgBroadcaster_MsgReceived(object? sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action == MsgBroadcastAction.EditHistoryUpdated)
            {
                SysUtils.RunOnMain(() => { LoadHistory(); });
            }
        }

        private void OnLanguageChanged()
        {
            SysUtils.RunOnMain(() =>
            {
                TB_Title.Text = LanguageManager.GetString("Edit_History");
                LoadHistory();
            });
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribing in Loaded and removing in Unloaded keeps these static events from
            // holding the control after it leaves the tree.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
            LanguageManager.LanguageChanged += OnLanguageChanged;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
            LanguageManager.LanguageChanged -= OnLanguageChanged;
        }
    }
}
