/*
 * Shows a filterable, newest-first list of past results and lets the user restore one through the
 * parent SaveImages module. LoadHistory merges EditHistoryStore and RenderHistoryStore on a worker
 * thread, filters by the current tab, sorts, and refills the bound collection on the dispatcher.
 * It runs on doInit, on SetFilter, and when the broadcaster reports either history changed.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// 保存图片模块的历史记录栏
    /// </summary>
    public partial class SI_HistorySidebar : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Tabs are told apart by ToolApiName: Video and ImageToPrompt keep one API name each,
        /// Images keeps every other name, and All keeps everything.
        /// </summary>
        public enum HistoryFilter { All, Images, Video, ImageToPrompt }

        private SaveImages parentModule;
        private HistoryFilter filter = HistoryFilter.All;

        public void SetFilter(HistoryFilter f) { filter = f; LoadHistory(); }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private ObservableCollection<EditHistoryItem> editHistoryItems = new ObservableCollection<EditHistoryItem>();

        /// <summary>
        /// The setter raises PropertyChanged only for a new instance; LoadHistory refills the
        /// existing collection, whose own change events update the view.
        /// </summary>
        public ObservableCollection<EditHistoryItem> EditHistoryItems
        {
            get => editHistoryItems;
            set
            {
                if (editHistoryItems != value)
                {
                    editHistoryItems = value;
                    OnPropertyChanged(nameof(EditHistoryItems));
                }
            }
        }

        public SI_HistorySidebar()
        {
            InitializeComponent();

            this.DataContext = this;

            TB_Title.Text = LanguageManager.GetString("Edit_History") ?? "编辑历史";
        }

        public void doInit(SaveImages parent)
        {
            parentModule = parent;
            LoadHistory();
        }

        private void LoadHistory()
        {
            Task.Run(() =>
            {
                var merged = new List<EditHistoryItem>();

                var editItems = EditHistoryStore.GetHistoryItems();
                merged.AddRange(editItems);

                // 🆕 渲染历史记录
                var renderItems = RenderHistoryStore.GetHistoryItems();
                // Render entries get ToolApiName "RenderHistory", so they show under All and
                // Images, never under Video or ImageToPrompt.
                foreach (var item in renderItems)
                {
                    // 将渲染历史转换为编辑历史格式显示
                    merged.Add(new EditHistoryItem
                    {
                        Id = item.Id,
                        OutputImagePath = item.OutputImagePath,
                        ThumbnailPath = item.ThumbnailPath,
                        Prompt = item.Prompt,
                        ToolTitle = item.ModelName,
                        ToolApiName = "RenderHistory",
                        Timestamp = item.Timestamp
                    });
                }
                // 按 tab 过滤
                if (filter == HistoryFilter.Images)
                {
                    merged = merged.FindAll(x => x.ToolApiName != "ReplicateImg2VideoAPI" && x.ToolApiName != "QwenVLImg2PromptAPI");
                }
                else if (filter == HistoryFilter.Video)
                {
                    merged = merged.FindAll(x => x.ToolApiName == "ReplicateImg2VideoAPI");
                }
                else if (filter == HistoryFilter.ImageToPrompt)
                {
                    merged = merged.FindAll(x => x.ToolApiName == "QwenVLImg2PromptAPI");
                }

                // 按时间排序（最新的在前）
                merged.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));

                // The bound collection is changed only on the dispatcher; clearing first makes
                // overlapping loads replace rather than append, with the last one dispatched
                // winning.
                Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                {
                    EditHistoryItems.Clear();
                    foreach (var item in merged)
                    {
                        EditHistoryItems.Add(item);
                    }
                    // The empty label follows the filtered count, so a tab with no matches shows
                    // it even when other tabs have items.
                    TB_Empty.Visibility = EditHistoryItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                }));
            });
        }

        private void B_HistoryRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The row's Border carries its EditHistoryItem as DataContext; any other sender or
            // context is ignored, as is a click before doInit.
            var border = sender as Border;
            if (border == null) return;
            var item = border.DataContext as EditHistoryItem;
            if (item == null) return;
            parentModule?.RestoreHistoryItem(item);
        }

        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action == MsgBroadcastAction.EditHistoryUpdated || e.Data.Action == MsgBroadcastAction.RenderHistoryUpdated)
            {
                SysUtils.RunOnMain(() =>
                {
                    LoadHistory();
                });
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // MsgReceived is reached through the type, so the subscription is paired with Unloaded
            // to drop this control's handler and stop reloads while it is unloaded.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
        }
    }
}
