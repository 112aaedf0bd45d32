/*
 * Shows a grid of material library items fetched page by page from a server, with tag chips, a
 * keyword box, scroll-to-bottom loading, a large-preview mode with arrow-key browsing, resource
 * downloads and dragging downloaded files out. doInit must run before the other handlers, because
 * it creates serverAPI and dragTimer and loads the first page. get_matlibs builds each request
 * from loadMorePage, the checked tag and the keyword text. It appends the returned items, advances
 * the page and stores hasMore. The current selection lives in matLibItem and curSelectedImage,
 * which the preview, download, open-folder and drag handlers all share. Item size is recomputed
 * from the container width and a column count taken from Config or from broadcast messages.
 */
using AIDesktopTools;
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Modules;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// MatLibs.xaml 的交互逻辑
    /// </summary>
    public partial class MatLibs : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing values for ItemWidth and ItemHeight; they stay 96 until updateMatLibLayout first
        /// runs.
        /// </summary>
        private double itemWidth { get; set; } = 96d;
        private double itemHeight { get; set; } = 96d;

        private MainWindow mainWindow;
        /// <summary>
        /// Lets doInit do its one-time setup only once; later calls just leave the large preview.
        /// </summary>
        private bool isFirstInit = true;
        private bool isDragging = false;
        /// <summary>
        /// Makes SV_List_ScrollChanged ignore its first event, so the initial layout pass does not
        /// start a load-more request.
        /// </summary>
        private bool isMatFirstLoad = true;
        /// <summary>
        /// Fires after the mouse has been held on an image, and only then starts a file drag.
        /// </summary>
        private DispatcherTimer dragTimer;
        /// <summary>
        /// The element DoDragDrop drags from: a grid image after a press, or Img_LargePreview after
        /// arrow-key browsing.
        /// </summary>
        private Image curSelectedImage;
        /// <summary>
        /// The current selection, shared by the preview, download, open-folder, view-large and drag
        /// handlers.
        /// </summary>
        private MatLibItem matLibItem;
        private bool isLargePreview = false;
        private ServerAPI serverAPI;
        /// <summary>
        /// The last clicked tag chip; its IsChecked state decides whether get_matlibs sends a tag
        /// parameter.
        /// </summary>
        private MatLibTagItem curMatLibTagItem;

        public ObservableCollection<MatLibItem> matLibItems = new ObservableCollection<MatLibItem>();
        public ObservableCollection<MatLibItem> MatLibItems
        {
            get => matLibItems;
            // Raising the change lets bindings follow a replaced collection; Add and Clear notify
            // through the ObservableCollection itself.
            set { matLibItems = value; OnPropertyChanged(nameof(MatLibItems)); }
        }

        public ObservableCollection<MatLibTagItem> matLibTagItems = new ObservableCollection<MatLibTagItem>();
        public ObservableCollection<MatLibTagItem> MatLibTagItems
        {
            get => matLibTagItems;
            set { matLibTagItems = value; OnPropertyChanged(nameof(MatLibTagItems)); }
        }

        public double ItemWidth
        {
            get => itemWidth;
            // Raising PropertyChanged lets bindings on this DataContext pick up the width that
            // updateMatLibLayout computes.
            set { itemWidth = value; OnPropertyChanged(nameof(ItemWidth)); }
        }

        public double ItemHeight
        {
            get => itemHeight;
            set { itemHeight = value; OnPropertyChanged(nameof(ItemHeight)); }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public MatLibs()
        {
            InitializeComponent();
            // Bindings in the markup resolve against this control's own properties, such as
            // MatLibItems, MatLibTagItems and the item sizes.
            DataContext = this;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 用 ActualWidth 而不是 Width（Stretch 布局下 Width 可能为 NaN）
            Dispatcher.BeginInvoke(new Action(() => updateMatLibLayout(-1)), DispatcherPriority.Loaded);
        }
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Skips zero-width sizes, such as while the control is collapsed, which would only
            // produce the 60-pixel minimum.
            if (e.NewSize.Width <= 0) return;
            updateMatLibLayout(-1);
        }
        private void Img_Drop(object sender, DragEventArgs e)
        {
            // The cast yields null when the drop carries no file list; the next check handles
            // that.
            string[] filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (filePaths != null && filePaths.Length > 0)
            {
                string receivePath = filePaths[0];
                // A dropped file is replaced by its folder; a dropped folder path is used as it
                // is.
                if (File.Exists(receivePath)) receivePath = System.IO.Path.GetDirectoryName(receivePath);

                // The first path in the file drop, or the folder of a dropped file, is the target
                // folder for the bitmap. The file name has a timestamp with one-second resolution.
                if (e.Data.GetData(DataFormats.Bitmap) is BitmapSource bitmapSource)
                {
                    string savePath = System.IO.Path.Combine(receivePath, "dragged_image_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png");
                    // FileMode.Create replaces any existing file with the same name in that
                    // folder.
                    using (var fileStream = new FileStream(savePath, FileMode.Create))
                    {
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                        encoder.Save(fileStream);
                    }
                    MessageBoxUtils.UCSuccess("图像已保存到：" + savePath, this);
                }
            }
        }
        private void Img_DragOver(object sender, DragEventArgs e)
        {
            // 设置拖放效果
            if (e.Data.GetDataPresent(DataFormats.Bitmap))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        public void doInit(MainWindow mainWindow)
        {
            if (!isFirstInit)
            {
                // With a null image, toogleLargePreview always returns to list mode.
                toogleLargePreview(null, null);
                return;
            }
            isFirstInit = false;
            serverAPI = new ServerAPI();
            this.mainWindow = mainWindow;
            // Needs serverAPI, which is created on the line above.
            get_matlibs(1);
            dragTimer = new DispatcherTimer();
            dragTimer.Tick += (ss, ee) =>
            {
                // Stopping inside Tick makes one press start at most one drag.
                dragTimer.Stop();
                createFileDrag();
            };
            // A press must be held 300 ms before dragging begins. Mouse-up and double-click
            // handlers stop the timer first, so plain clicks do not drag.
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);


            // 添加标签过滤
            string[] tags = MatLibTags.getTags();
            foreach (string tag in tags)
            {
                MatLibTagItem mlt = new MatLibTagItem(tag);
                MatLibTagItems.Add(mlt);
            }
            // Subscribed only once, because the isFirstInit check returns early on later calls.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;

        }
        /// <summary>
        /// 监听通知
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action.Equals(MsgBroadcastAction.UpdateMatLibLayout))
            {
                // int.Parse throws on non-numeric data. A negative number falls back to the
                // configured layout.
                int layout = int.Parse(e.Data.StringData);
                updateMatLibLayout(layout);
            }
        }

        private void updateMatLibLayout(int layout = -1)
        {
            // A negative layout means the column count comes from Config.
            if (layout < 0)
            {
                layout = Config.get().MatLibLayout;
            }
            // 获取容器宽度（使用ListView实际宽度）
            double containerWidth = this.ActualWidth;
            // Uses the list's measured width when it has one, and the control's own width
            // otherwise.
            if (SV_List != null && SV_List.ActualWidth > 0)
            {
                containerWidth = SV_List.ActualWidth;
            }

            // 减去左右边距总和与滚动条宽度
            double leftRightMargin = 10;    // 左右边距（像素）
            double scrollbar = 20;          // 滚动条预留
            // Only the scrollbar reserve is taken off here; per-item margins are subtracted per
            // column below.
            double totalPadding = scrollbar;

            // 防止负值
            double availableWidth = Math.Max(0, containerWidth - totalPadding);

            // 固定间距和列数
            int columns = Math.Max(1, layout);
            // 修正的宽度计算：
            // 每个元素的总宽度 = itemWidth + Margin.Left + Margin.Right
            // 总共需要占的宽度 = columns * (itemWidth + leftRightMargin) = availableWidth
            // 所以：itemWidth = (availableWidth - columns * leftRightMargin) / columns
            double itemWidth = (availableWidth - columns * leftRightMargin) / columns;


            // Example: 480 px available and 10 columns gives (480 - 100) / 10 = 38, which is
            // raised to 60.
            if (itemWidth < 60) itemWidth = 60;  // 设定最小值

            SysUtils.RunOnMain(() =>
            {
                ItemWidth = itemWidth;
                // Items are always three units wide to four tall.
                ItemHeight = itemWidth * 4d / 3d;
            });
        }
        /// <summary>
        /// 拖拽生成到AE或者文件夹
        /// </summary>
        private void createFileDrag()
        {

            var image = curSelectedImage;
            if (image != null && image.Source != null)
            {
                // Only downloaded items can be dragged. The drag offers the file path from
                // getResFile(true) as a file drop.
                if (matLibItem.isDownloaded())
                {
                    var data = new DataObject(DataFormats.FileDrop, new string[] { matLibItem.getResFile(true) });
                    DragDrop.DoDragDrop(image, data, DragDropEffects.Copy);
                }
                else
                {
                    MessageBoxUtils.UCError("下载后可拖拽", null);
                }

            }
        }

        private void showLoading(bool isShow)
        {
            SysUtils.RunOnMain(() =>
            {
                EL_Loading.Visibility = isShow ? Visibility.Visible : Visibility.Collapsed;
            });
        }
        /// <summary>
        /// The next page number to request; each successful response increments it.
        /// </summary>
        private int loadMorePage = 1;
        private string searchKeyword = "";
        /// <summary>
        /// A page &gt; 0 starts a fresh query from that page. -1 loads the next page with the
        /// current loadMorePage and filters. The callback runs once the request finishes, or at
        /// once when hasMore is already false.
        /// </summary>
        private void get_matlibs(int page = -1, Action action = null)
        {
            // A positive page starts a fresh query: it resets the page counter and hasMore, and
            // shows the loading overlay.
            if (page > 0)
            {
                loadMorePage = page;
                hasMore = true;
                showLoading(true);
            }
            if (!hasMore)
            {
                // The callback still runs when there is nothing more to load, so
                // SV_List_ScrollChanged can clear isLoadingMore.
                action?.Invoke();
                return;
            }
            Dictionary<string, string> param = new Dictionary<string, string>();
            param["page"] = loadMorePage.ToString();
            // A tag that was clicked off stays in curMatLibTagItem, but unchecked it adds no
            // filter.
            if (curMatLibTagItem != null && curMatLibTagItem.IsChecked)
            {
                param["tag"] = curMatLibTagItem.Tag;
            }
            // The keyword is read from the text box on every call, including load-more calls.
            searchKeyword = TB_Keyword.Text;
            if (searchKeyword.Length > 0)
            {
                param["keyword"] = searchKeyword;
            }
            serverAPI.get_matlibs(param, (resp) =>
            {
                if (resp.IsError(new RespHasError((resp2) =>
                {
                    return (resp2.GetInt("msg.code") == 0);
                })) == false)
                {
                    // For a fresh query, the old list is cleared only when a successful response
                    // arrives.
                    if (page > 0)
                    {
                        MatLibItems.Clear();
                        showLoading(false);
                    }
                    // Example: after a fresh page 1 succeeds, the next scroll-to-bottom requests
                    // page 2.
                    loadMorePage++;
                    hasMore = resp.GetBool("msg.has_more");
                    JArray data = resp.GetArray("msg.data");
                    if (data.Count > 0)
                    {
                        for (int i = 0; i < data.Count; i++)
                        {
                            JObject item = (JObject)data[i];
                            MatLibItem matLibItem = new MatLibItem();
                            matLibItem.Title = item["title"].ToString();
                            matLibItem.Thumb = item["thumb"].ToString();
                            matLibItem.Res_Url = item["res_url"].ToString();
                            matLibItem.Desc_Url = item["desc_url"].ToString();
                            matLibItem.Tag = item["tag"].ToString();
                            // int.Parse throws if sort or gh_action is not a whole number.
                            matLibItem.Sort = int.Parse(item["sort"].ToString());
                            matLibItem.Gh_Action = int.Parse(item["gh_action"].ToString());
                            // SelectedIdx is the position within MatLibItems across all loaded
                            // pages. triggerKeyDown matches items by this value.
                            matLibItem.SelectedIdx = MatLibItems.Count;
                            matLibItem.update(); // 更新下载和缓存路径
                            MatLibItems.Add(matLibItem);
                        }
                    }
                    // The callback runs on both success and error, so the caller's busy flag
                    // always resets.
                    action?.Invoke();
                }
                else
                {
                    action?.Invoke();
                }
                // Refreshes the list-or-empty view after every response.
                ToggleImgList();
            });
        }

        public void AddItem(string path)
        {
            // Appends a blank item and refreshes the empty-state view.
            MatLibItems.Add(new MatLibItem());
            ToggleImgList();
        }
        public void ToggleImgList()
        {
            // Shows the list when it has items, otherwise the empty-state text.
            if (MatLibItems.Count > 0)
            {
                SV_List.Visibility = Visibility.Visible;
                TBL_ImgEmpty.Visibility = Visibility.Collapsed;
            }
            else
            {
                SV_List.Visibility = Visibility.Collapsed;
                TBL_ImgEmpty.Visibility = Visibility.Visible;
            }
        }

        private void Img_Preview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press selects the item, records its index for arrow navigation and arms the drag
            // timer. In preview mode it also swaps the large image and its description.
            var image = sender as Image;
            if (image == null) return;
            matLibItem = image.DataContext as MatLibItem;
            if (matLibItem == null) { return; }
            // Arrow-key browsing starts from this index.
            cur_selected_idx = matLibItem.SelectedIdx;
            matLibItem.SetSelected(true, MatLibItems);
            curSelectedImage = image;
            if (!dragTimer.IsEnabled)
            {
                dragTimer.Start();
            }
            if (isLargePreview)
            {
                this.Img_LargePreview.Source = image.Source;
                loadImageConfig(matLibItem);
            }
        }

        private void Img_Preview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            dragTimer.Stop();
        }

        private void toogleLargePreview(Image image = null, MatLibItem matLibItem = null)
        {
            // A null image, or a call while already previewing, returns to the list. The list or
            // the empty text reappears depending on the item count.
            if (isLargePreview || image == null)
            {
                isLargePreview = false;
                SV_List.Visibility = MatLibItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                G_LargePreview.Visibility = Visibility.Collapsed;
                TBL_ImgEmpty.Visibility = MatLibItems.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                G_MatLibTagItems.Visibility = Visibility.Visible;
                B_SearchArea.Visibility = Visibility.Visible;
            }
            else
            {
                // Preview mode hides the list, tag chips and search area.
                isLargePreview = true;
                SV_List.Visibility = Visibility.Collapsed;
                G_LargePreview.Visibility = Visibility.Visible;
                TBL_ImgEmpty.Visibility = Visibility.Collapsed;
                Img_LargePreview.Source = image.Source;
                G_MatLibTagItems.Visibility = Visibility.Collapsed;
                B_SearchArea.Visibility = Visibility.Collapsed;

                // The download icon shows only for items not yet downloaded.
                show_download_icon(!matLibItem.isDownloaded());

                loadImageConfig(matLibItem);
            }
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        /// <param name="matLibItem"></param>
        private void loadImageConfig(MatLibItem matLibItem)
        {
            string settingPath = matLibItem.getDescFile();
            string desc = "";
            // If the description file is missing, its download starts and a placeholder is shown.
            // When the download finishes, this method runs again on the main thread and reads the
            // file.
            if (!File.Exists(settingPath))
            {
                matLibItem.downloadRes(matLibItem.Desc_Url, () =>
                {
                    SysUtils.RunOnMain(() =>
                    {
                        loadImageConfig(matLibItem);
                    });
                });
                desc = "正在下载中材质说明，请稍后...";
            }
            else if (File.Exists(settingPath))
            {
                // A read error leaves the description empty.
                try
                {
                    desc = File.ReadAllText(settingPath);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                desc = "暂无图片说明";
            }
            TB_LargePreviewDesc.Text = desc;
        }

        /// <summary>
        /// Pressing the large image arms the same drag timer. curSelectedImage is whatever a grid
        /// press or arrow-key browsing last set.
        /// </summary>
        private void Img_LargePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragTimer.Start();
        }
        private int cur_selected_idx = -1;
        private int last_selected_idx = -1;
        public void triggerKeyDown(KeyEventArgs key)
        {
            // Keys do nothing outside preview mode.
            if (isLargePreview)
            {
                // 判断右键
                if (key.Key == Key.Right)
                {
                    cur_selected_idx++;
                    // Right wraps past the end. Example: with 5 items, index 4 becomes 0.
                    if (cur_selected_idx >= MatLibItems.Count)
                    {
                        cur_selected_idx = 0;
                    }
                }
                // 判断左键
                else if (key.Key == Key.Left)
                {
                    cur_selected_idx--;
                    // Left wraps below zero. Example: with 5 items, index 0 becomes 4.
                    if (cur_selected_idx < 0)
                    {
                        cur_selected_idx = MatLibItems.Count - 1;
                    }
                }
                // The item is found by its SelectedIdx, not its list position. Other keys leave
                // the index unchanged and redisplay the same item.
                foreach (MatLibItem mli in MatLibItems)
                {
                    if (mli.SelectedIdx == cur_selected_idx)
                    {
                        Img_LargePreview.Source = ImageUtils.getImageSource(mli.getThumbFile());
                        matLibItem = mli;
                        show_download_icon(!mli.isDownloaded());
                        loadImageConfig(mli);
                        mli.SetSelected(true, MatLibItems);
                        // Later drags start from the preview image.
                        curSelectedImage = Img_LargePreview;
                        break;
                    }
                }
            }
        }

        private Dictionary<int, int> dbClickMap = new Dictionary<int, int>();
        private void Img_Preview_DoubleClick(object sender, EventArgs e)
        {
            // Stops the pending drag so a double-click only opens the preview.
            dragTimer.Stop();
            var image = (sender as Image);
            if (image == null)
            {
                return;
            }
            matLibItem = image.DataContext as MatLibItem;
            if (matLibItem == null) { return; }
            toogleLargePreview(image, matLibItem);
        }

        private void Img_LargePreview_DoubleClick(object sender, EventArgs e)
        {
            dragTimer.Stop();
            toogleLargePreview();
        }

        private void Img_ViewLarge_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the thumbnail in its own window, but only if the file is on disk.
            if (matLibItem != null && File.Exists(matLibItem.getThumbFile()))
            {
                LargeImageWindow lw = new LargeImageWindow(matLibItem.getThumbFile());
                lw.Show();
            }
            else
            {
                MessageBoxUtils.UCError("资源不存在，请检查", this);
            }
        }

        private void Img_OpenFile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (matLibItem != null)
            {
                // Shows the resource file selected in its folder.
                FileUtils.OpenFolderAndSelectFile(matLibItem.getResFile(true));
            }
        }

        private void Img_BackMatLib_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toogleLargePreview();
        }

        private void Img_CopyDesc_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any clipboard or message error is reported as a copy failure.
            try
            {
                SysUtils.SetTextToClipboard(TB_LargePreviewDesc.Text);
                MessageBoxUtils.Success("已复制详情介绍");
            }
            catch (Exception)
            {
                MessageBoxUtils.UCError("复制失败，请重试", this);
            }
        }

        private void TB_Keyword_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter starts a fresh search from page 1.
            if (e.Key == Key.Return)
            {
                get_matlibs(1);
            }
        }

        private void TB_Keyword_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void Img_Search_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            get_matlibs(1);
        }

        private void update_download_progress(bool isShow, double progress)
        {
            // The overlay and progress bar are shared, so concurrent downloads all write to them.
            G_ResDownloadLayout.Visibility = isShow ? Visibility.Visible : Visibility.Collapsed;
            CPB_DownloadProgress.Value = progress;
        }
        private void Img_DownloadRes_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (matLibItem != null && !matLibItem.isDownloaded())
            {
                update_download_progress(true, 0);
                // The item is captured so later selection changes do not redirect the callback;
                // the icon is hidden only if this item is still selected.
                MatLibItem downloadItem = matLibItem;
                downloadItem.startDownload((isFinished, progress) =>
                {
                    if (isFinished)
                    {
                        if (downloadItem == matLibItem) show_download_icon(false);
                        update_download_progress(false, 100);
                        MessageBoxUtils.Success("下载完成");
                        // update runs after completion so the item's download state reflects the
                        // new file.
                        downloadItem.update(); // 保存到本地目录
                    }
                    else
                    {
                        update_download_progress(true, progress);
                    }
                });
            }
            else
            {
                MessageBoxUtils.Success("已经下载过了");
            }
        }

        private void Img_DownloadRes_DoubleClick(object sender, EventArgs e)
        {
            // A double-click on a grid download icon downloads that item directly, without the
            // progress overlay or a downloaded check.
            var image = (sender as CustomImage);
            if (image == null)
            {
                return;
            }
            MatLibItem matLibItem = image.DataContext as MatLibItem;
            if (matLibItem == null) { return; }
            matLibItem.startDownload((isFinished, progress) =>
            {
                if (isFinished)
                {
                    MessageBoxUtils.Success("下载完成");
                    matLibItem.update(); // 保存到本地目录
                }
            });
        }

        private void B_MatLibTagItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var image = sender as Border;
            if (image == null) return;
            curMatLibTagItem = image.DataContext as MatLibTagItem;
            if (curMatLibTagItem == null) { return; }
            // setChecked takes the whole tag list, and the query then restarts from page 1 with
            // the new tag state.
            curMatLibTagItem.setChecked(MatLibTagItems, !curMatLibTagItem.IsChecked);
            get_matlibs(1);
        }

        private void SV_List_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer scrollViewer = sender as ScrollViewer;
            if (scrollViewer != null)
            {
                // Loads the next page at the bottom when no load is already running. Both values
                // are 0 when content is shorter than the viewport, so any later scroll event also
                // triggers a load.
                if (scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight && !isLoadingMore && !isMatFirstLoad)
                {
                    // Cleared by the get_matlibs callback on success, on error, or when no pages
                    // remain.
                    isLoadingMore = true;
                    get_matlibs(-1, () =>
                    {
                        isLoadingMore = false;
                    });
                }
            }
            isMatFirstLoad = false;
        }
        private void show_download_icon(bool isShow)
        {
            if (isShow)
            {
                Img_DownloadRes.Visibility = Visibility.Visible;
            }
            else
            {
                Img_DownloadRes.Visibility = Visibility.Collapsed;
            }
        }
        private bool isLoadingMore = false;
        /// <summary>
        /// Set from the server's has_more field; reset to true by each fresh query.
        /// </summary>
        private bool hasMore = true;
        private void Img_LargePreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the mouse cancels a drag that has not started yet.
            dragTimer.Stop();
        }
    }
}
