/*
 * Lists version notices in a bound collection, with texts chosen by whether the current language
 * is "en-US". LoadUpdateInfo rebuilds the list from the cached update info in Config, then appends
 * an entry for the running version. Init runs it once, and an UpdateAppVersion broadcast reruns it
 * on the main thread while the control is loaded.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// 展示当前版本、发现新版本信息的简易面板。
    /// </summary>
    public partial class EN_NotificationPanel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps Loaded from subscribing twice when it fires again without an Unloaded in between.
        /// </summary>
        private bool isSubscribed = false;

        /// <summary>
        /// Get-only and edited in place, so the view follows it through collection notifications
        /// rather than PropertyChanged.
        /// </summary>
        public ObservableCollection<NotificationItem> NotificationItems { get; } = new ObservableCollection<NotificationItem>();

        public event PropertyChangedEventHandler? PropertyChanged;

        public EN_NotificationPanel()
        {
            InitializeComponent();
            this.DataContext = this;

            // The language is read once here, so the panel title does not follow later changes;
            // item texts are re-read on each load.
            bool isEN = LanguageManager.CurrentLanguage == "en-US";
            TB_Title.Text = isEN ? "Notification" : "通知";
        }

        /// <summary>
        /// 供外部调用的初始化方法：加载版本信息。
        /// </summary>
        public void Init()
        {
            LoadUpdateInfo();
        }

        private void LoadUpdateInfo()
        {
            // Cleared first so each load replaces the previous items instead of adding to them.
            NotificationItems.Clear();

            // 更新推送缓存中的版本信息
            string updateInfoJson = Config.get().AppUpdateInfo;
            if (!string.IsNullOrWhiteSpace(updateInfoJson))
            {
                try
                {
                    // Parse errors are swallowed by the empty catch, so bad cached data only drops
                    // the update entry.
                    var pack = new AppUpdatePackData();
                    pack.parse(updateInfoJson);
                    if (!string.IsNullOrWhiteSpace(pack.app_version))
                    {
                        string currentVersion = SysUtils.getAppVersion();
                        bool isEN = LanguageManager.CurrentLanguage == "en-US";
                        string title;
                        // Plain string equality: cached "1.2.0" against running "1.2.0" reads as
                        // current, while any difference, such as "1.2.1", reads as a new version.
                        if (pack.app_version.Equals(currentVersion))
                        {
                            title = isEN ? "Current Version" : "当前版本";
                        }
                        else
                        {
                            title = isEN ? "New Version Available" : "发现新版本";
                        }
                        // A package without a description gets a placeholder text instead.
                        NotificationItems.Add(new NotificationItem
                        {
                            Title = title,
                            Version = "v" + pack.app_version,
                            Description = string.IsNullOrWhiteSpace(pack.app_desc) ? (isEN ? "No description" : "暂无描述") : pack.app_desc,
                        });
                    }
                }
                catch { }
            }

            // 当前版本
            string version = SysUtils.getAppVersion();
            bool isEN2 = LanguageManager.CurrentLanguage == "en-US";
            // Appended after any update entry, so the running version is listed last.
            NotificationItems.Add(new NotificationItem
            {
                Title = isEN2 ? "Current Version" : "当前版本",
                Version = "v" + version,
                Description = isEN2 ? "You are running the latest version." : "当前为最新版本。"
            });

            TB_Empty.Visibility = NotificationItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// 版本信息广播回调 → 切回 UI 线程刷新。
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action == MsgBroadcastAction.UpdateAppVersion)
            {
                // RunOnMain moves the reload to the main thread, because NotificationItems is
                // bound to the view.
                SysUtils.RunOnMain(() => LoadUpdateInfo());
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

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
