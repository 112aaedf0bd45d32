/*
 * Shows the user's generated-image history in two tabs. The cloud tab pages results from the
 * server, downloads resized thumbnails into a local cache and appends them as they arrive. The
 * local tab scans the save folder. doInit builds the left sidebar and, on its first call, creates
 * the cache folder, server client and drag timer that later handlers rely on. A double-click swaps
 * the list for a large preview with the item's sidecar description, where arrow keys cycle items
 * and cloud originals replace thumbnails once downloaded. Cloud items are snapshotted so switching
 * back to the cloud tab restores them without refetching.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using AIDesktopTools.Modules.Components;
using Newtonsoft.Json.Linq;
using AIDesktopTools.Server;
using System.Threading.Tasks;
using System.ComponentModel;
namespace AIDesktopTools.Modules
{
    public partial class SaveImages : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Sidebar root built once by EnsureHistoryLeftRoot: the category list sits in the top row
        /// and historyLeftHost fills the stretching row below; ShowHistoryCategory swaps the host's
        /// content.
        /// </summary>
        private Grid historyLeftRoot;
        private ContentControl historyLeftHost;
        private FunctionListSidebar historyFuncList;
        private TDM_GenHistory tdmGenHistory;
        /// <summary>
        /// Set by doInit; before that it is null, and the 3D history panel would then be
        /// initialised with a null model panel.
        /// </summary>
        private MainWindow mainWindow;
        private SI_HistorySidebar historySidebar;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Replacing the whole collection raises PropertyChanged so bindings pick up the new
        /// instance; Add and Clear on the existing collection notify on their own through
        /// ObservableCollection.
        /// </summary>
        public ObservableCollection<ImageItem> ImageItems {
            get { return imageItems; }
            set { imageItems = value; OnPropertyChanged("ImageItems"); }
        }
        public ObservableCollection<ImageItem> imageItems = new ObservableCollection<ImageItem>();
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool isFirstInit = true;
        /// <summary>
        /// SelectedIdx of the item last clicked or reached by arrow keys; triggerKeyDown steps it
        /// and then looks for the item carrying that index.
        /// </summary>
        private int cur_selected_idx = -1;
        private int last_selected_idx = -1;
        private Dictionary<int, int> dbClickMap = new Dictionary<int, int>();
        private bool isDragging = false;
        /// <summary>
        /// Fires 300 ms after a mouse press on a thumbnail or the large preview. Releasing on a
        /// thumbnail before then stops it, so only a press held that long starts a file drag.
        /// </summary>
        private DispatcherTimer dragTimer;
        /// <summary>
        /// Image control whose pixels createFileDrag saves: a thumbnail after a click, or
        /// Img_LargePreview after arrow-key navigation.
        /// </summary>
        private System.Windows.Controls.Image curSelectedImage;
        /// <summary>
        /// Item currently selected or previewed. LoadCloudOriginalImage compares against it by
        /// reference to decide whether a finished download still belongs on screen.
        /// </summary>
        private ImageItem imageItem;
        private bool isLargePreview = false;
        /// <summary>
        /// Last cloud page requested. It is reset to 0 before a fresh load and incremented before
        /// each request, so the first request asks for page 1.
        /// </summary>
        private int cloudPageNo;
        /// <summary>
        /// Cleared when a page comes back empty or with fewer than 30 items; scroll-triggered loads
        /// stop after that.
        /// </summary>
        private bool hasMoreCloudData = true;
        /// <summary>
        /// Guards against overlapping page requests; set before a request and cleared when its
        /// callback finishes.
        /// </summary>
        private bool isSyncing = false;
        /// <summary>
        /// Folder under the save path holding downloaded thumbnails and originals, with file names
        /// keyed by task id.
        /// </summary>
        private string cloudCachePath;
        private ServerAPI serverAPI;
        private const string ThumbnailVersion = "v2";
        private bool cloudDataLoaded = false;

        /// <summary>
        /// Lets only one page of cloud items be processed at a time, so items from consecutive
        /// pages are appended in page order.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim cloudProcessSemaphore = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Snapshot of the cloud list kept while the local tab is shown;
        /// TryRestoreCloudItemsFromCache restores it instead of refetching.
        /// </summary>
        private List<ImageItem> cachedCloudItems = new List<ImageItem>();
        private enum ViewMode { Cloud, Local }
        /// <summary>
        /// Chooses which list ImageItems holds. ProcessCloudItemsAsync checks it per item to route
        /// late arrivals into the cache instead of the visible list.
        /// </summary>
        private ViewMode currentMode = ViewMode.Cloud;


        public SaveImages()
        {
            InitializeComponent();
            // Bindings in the XAML, such as the list bound to ImageItems, resolve against this
            // control.
            this.DataContext = this;
        }

        /// <summary>
        /// Opens a saved edit-history output directly in the large preview, outside the list. Files
        /// with a video extension play in the media element; anything else is shown as an image.
        /// </summary>
        public void RestoreHistoryItem(EditHistoryItem item)
        {
            if (item == null)
                return;
            string outputPath = item.OutputImagePath;
            // A missing or deleted output file shows an error and leaves the current view
            // unchanged.
            if (string.IsNullOrEmpty(outputPath) || !File.Exists(outputPath))
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("History_NoRecords"), null);
                return;
            }
            // isLargePreview is set so the back button and arrow keys treat this as an open
            // preview.
            isLargePreview = true;
            SV_List.Visibility = Visibility.Collapsed;
            G_LargePreview.Visibility = Visibility.Visible;
            TBL_ImgEmpty.Visibility = Visibility.Collapsed;

            // ToLower makes the check case-insensitive, so ".MP4" also counts as video.
            string ext = Path.GetExtension(outputPath).ToLower();
            if (ext == ".mp4" || ext == ".webm" || ext == ".avi" || ext == ".mov")
            {
                Img_LargePreview.Visibility = Visibility.Collapsed;
                ME_HistoryVideo.Visibility = Visibility.Visible;
                ME_HistoryVideo.Source = new Uri(outputPath);
                ME_HistoryVideo.Play();
            }
            else
            {
                // Stopping the player and clearing its source releases any video left from an
                // earlier call before the image is shown.
                ME_HistoryVideo.Visibility = Visibility.Collapsed;
                ME_HistoryVideo.Stop();
                ME_HistoryVideo.Source = null;
                Img_LargePreview.Visibility = Visibility.Visible;
                Img_LargePreview.Source = ImageUtils.getImageSource(outputPath);
            }

            // The description panel is rebuilt as a bold title, then the timestamp, then a prompt
            // block only when a non-blank prompt exists.
            TB_LargePreviewDesc.Inlines.Clear();

            Run titleRun = new Run();
            titleRun.Foreground = ThemeUtils.getSolidColorBrush("SCB_1");
            titleRun.Text = (item.ToolTitle ?? "Unknown") + "\n";
            titleRun.FontSize = 14;
            titleRun.FontWeight = FontWeights.Bold;
            TB_LargePreviewDesc.Inlines.Add(titleRun);

            Run timeRun = new Run();
            timeRun.Foreground = ThemeUtils.getSolidColorBrush("SCB_14");
            timeRun.Text = item.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss") + "\n\n";
            timeRun.FontSize = 12;
            TB_LargePreviewDesc.Inlines.Add(timeRun);

            if (!string.IsNullOrWhiteSpace(item.Prompt))
            {
                Run promptTitleRun = new Run();
                promptTitleRun.Foreground = ThemeUtils.getSolidColorBrush("SCB_1");
                promptTitleRun.Text = "Prompt:\n";
                promptTitleRun.FontSize = 12;
                promptTitleRun.FontWeight = FontWeights.Bold;
                TB_LargePreviewDesc.Inlines.Add(promptTitleRun);

                Run promptRun = new Run();
                promptRun.Foreground = ThemeUtils.getSolidColorBrush("SCB_9");
                promptRun.Text = item.Prompt + "\n";
                promptRun.FontSize = 12;
                TB_LargePreviewDesc.Inlines.Add(promptRun);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Handles a drop only when the data carries both a file list and a bitmap. The bitmap is
        /// re-encoded as PNG into the folder of the first dropped file, under a name stamped to the
        /// second; FileMode.Create replaces a file of the same name.
        /// </summary>
        private void Img_Drop(object sender, DragEventArgs e)
        {
            // 检查拖拽的数据格式是否为文件列表
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files != null && files.Length > 0)
            {
                string filePath = files[0];
                // 检查是否为图像
                BitmapSource bitmap = e.Data.GetData(DataFormats.Bitmap) as BitmapSource;
                if (bitmap != null)
                {
                    // 定义目标路径（文件名带时间戳）
                    string destinationPath = Path.Combine(Path.GetDirectoryName(filePath), "dragged_image_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".png");

                    // 创建文件流并保存图像
                    using (var fileStream = new FileStream(destinationPath, FileMode.Create))
                    {
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        encoder.Save(fileStream);
                    }
                    MessageBoxUtils.UCSuccess(string.Format(LanguageManager.GetString("History_ImageSavedTo"), destinationPath), this);
                }
            }
        }
        /// <summary>
        /// Advertises a copy only for drags carrying bitmap data. Marking the event handled keeps
        /// default handling from overriding the effect.
        /// </summary>
        private void Img_DragOver(object sender, DragEventArgs e)
        {
            // 检查是否为图像数据
            if (e.Data.GetDataPresent(DataFormats.Bitmap))
            {
                e.Effects = DragDropEffects.Copy; // 设置允许拖拽的效果
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true; // 标记事件已处理
        }

        /// <summary>
        /// Builds the sidebar once; later calls return early, so the same list and host are reused.
        /// The four keys added here are the ones ShowHistoryCategory dispatches on.
        /// </summary>
        private void EnsureHistoryLeftRoot()
        {
            if (historyLeftRoot != null) return;

            historyFuncList = new FunctionListSidebar { MaxHeight = 240 };
            var category = new FunctionListSidebar.FuncCategory { Title = "" };
            category.Items.Add(new FunctionListSidebar.FuncItem { Key = "image", Title = LanguageManager.GetString("History_Cat_Image") });
            category.Items.Add(new FunctionListSidebar.FuncItem { Key = "3d", Title = LanguageManager.GetString("History_Cat_3D") });
            category.Items.Add(new FunctionListSidebar.FuncItem { Key = "video", Title = LanguageManager.GetString("History_Cat_Video") });
            category.Items.Add(new FunctionListSidebar.FuncItem { Key = "i2p", Title = LanguageManager.GetString("History_Cat_ImageToPrompt") });

            historyFuncList.Setup(LanguageManager.GetString("History_LeftTitle"), new List<FunctionListSidebar.FuncCategory> { category }, key =>
            {
                ShowHistoryCategory(key);
            });

            historyLeftHost = new ContentControl();

            historyLeftRoot = new Grid();
            historyLeftRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            historyLeftRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(historyFuncList, 0);
            Grid.SetRow(historyLeftHost, 1);
            historyLeftRoot.Children.Add(historyFuncList);
            historyLeftRoot.Children.Add(historyLeftHost);
        }

        /// <summary>
        /// "3d" hosts the 3D generation history panel and re-initialises it on every selection.
        /// Every other key shares one SI_HistorySidebar whose filter is set from the key.
        /// </summary>
        private void ShowHistoryCategory(string key)
        {
            EnsureHistoryLeftRoot();
            historyFuncList?.SetSelected(key);

            if (key == "3d")
            {
                if (tdmGenHistory == null) tdmGenHistory = new TDM_GenHistory();
                tdmGenHistory.doInit(mainWindow?.M_ThreeDModel);
                historyLeftHost.Content = tdmGenHistory;
                return;
            }

            if (historySidebar == null)
            {
                historySidebar = new SI_HistorySidebar();
                historySidebar.doInit(this);
            }

            // "video" maps to Video and "i2p" to ImageToPrompt; "image" and any unrecognised key
            // fall to Images.
            var filter = key == "video"
                ? SI_HistorySidebar.HistoryFilter.Video
                : key == "i2p"
                    ? SI_HistorySidebar.HistoryFilter.ImageToPrompt
                    : SI_HistorySidebar.HistoryFilter.Images;
            historySidebar.SetFilter(filter);
            historyLeftHost.Content = historySidebar;
        }
        /// <summary>
        /// Called each time the module is shown. The sidebar must exist before the column content
        /// is set, and mainWindow must be assigned before ShowHistoryCategory. Only the first call
        /// creates the cache folder, the ServerAPI instance and the drag timer. serverAPI is
        /// created before initCloudImageItems because LoadCloudHistory uses it.
        /// </summary>
        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            if (historySidebar == null)
            {
                historySidebar = new SI_HistorySidebar();
                historySidebar.doInit(this);
            }

            EnsureHistoryLeftRoot();
            mainWindow.SetColWindowContent(historyLeftRoot);

            ShowHistoryCategory("image");

            // Repeat calls close any open preview, reset to the cloud tab and restore or reload
            // cloud items, skipping the one-time setup below.
            if (!isFirstInit)
            {
                toogleLargePreview();
                currentMode = ViewMode.Cloud;
                UpdateTabButtonStyle();
                initCloudImageItems();
                return;
            }
            isFirstInit = false;
            cloudCachePath = Path.Combine(AIDesktopTools.Utils.Config.get().SaveImgPath, "cloud_cache");
            if (!Directory.Exists(cloudCachePath))
            {
                Directory.CreateDirectory(cloudCachePath);
            }

            serverAPI = new ServerAPI();
            currentMode = ViewMode.Cloud;
            UpdateTabButtonStyle();
            initCloudImageItems();

            // The mouse handlers that start this timer need it to exist, so they only work after
            // this first call completes.
            dragTimer = new DispatcherTimer();
            dragTimer.Tick += (object ss, EventArgs ee) =>
            {
                // The timer is stopped first so a long hold produces a single drag rather than one
                // every 300 ms.
                dragTimer.Stop();
                createFileDrag();
            };
            dragTimer.Interval = TimeSpan.FromMilliseconds(300);
        }

        /// <summary>
        /// Writes the selected image into a DragAndDropImage folder in the working directory,
        /// emptying that folder first so only the current file remains. It then starts a FileDrop
        /// drag so the receiving application gets a real file path. DoDragDrop returns only when
        /// the drag operation ends.
        /// </summary>
        private void createFileDrag()
        {
            System.Windows.Controls.Image clickedImage = curSelectedImage;
            if (clickedImage != null && clickedImage.Source != null)
            {
                string destinationPath = Path.Combine(Environment.CurrentDirectory, $"DragAndDropImage");
                FileUtils.CreateDirectory(destinationPath, false);
                FileUtils.ClearAllFiles(destinationPath, null, null);
                // The file name comes from imageItem, so imageItem must describe the same item as
                // curSelectedImage.
                string filePath = Path.Combine(destinationPath, imageItem.getFileName());
                ImageUtils.saveImageFromBitmapImage(clickedImage.Source as BitmapSource, filePath);
                // 创建 DataObject 来存储文件数据
                DataObject data = new DataObject(DataFormats.FileDrop, new string[] { filePath });
                // 开始拖拽操作
                DragDrop.DoDragDrop(clickedImage, data, DragDropEffects.Copy);
            }
        }
        /// <summary>
        /// Hiding the spinner does not reveal the empty-state text; callers follow with
        /// ToggleImgList for that.
        /// </summary>
        private void showLoading(Boolean isShow)
        {
            if (isShow)
            {
                EL_Loading.Visibility = System.Windows.Visibility.Visible;
                TBL_ImgEmpty.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                EL_Loading.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Scans the save folder on a thread-pool task and orders the files newest first by an
        /// eight-character date prefix. The result is handed to the UI thread, where the collection
        /// is replaced in one step.
        /// </summary>
        private void initLocalImageItems()
        {
            // Clearing first and showing the spinner keeps the previous tab's items from showing
            // while the scan runs.
            ImageItems.Clear();
            showLoading(true);
            Task.Run(() =>
            {
               
                // 读取路径中的所有图像路径
                List<string> imagesPath = ImageUtils.ScanImageFiles(AIDesktopTools.Utils.Config.get().SaveImgPath);
                // 按时间戳降序排序（新文件在前）
                List<string> orderedImagesPath = imagesPath
                    .OrderByDescending(path =>
                    {
                        // 从文件名提取时间戳
                        string fileName = Path.GetFileName(path);
                        // 尝试解析时间
                        if (fileName.Length >= 8 && DateTime.TryParseExact(fileName.Substring(0, 8), "yyyyMMdd",
                                                   null, System.Globalization.DateTimeStyles.None, out DateTime timestamp))
                        {
                            return timestamp;
                        }
                        return DateTime.MinValue; // 解析失败则放最后
                    })
                    .ToList();
                List<ImageItem> _imgsItems = new List<ImageItem>();
                // The loop walks the sorted list backwards, so the collection holds the oldest
                // file first while each item keeps its sorted position as SelectedIdx. With paths
                // ordered A (newest), B, C (no date), i runs 2, 1, 0 and the list becomes C(2),
                // B(1), A(0).
                for (int i = orderedImagesPath.Count - 1; i >= 0; i--)
                {
                    _imgsItems.Add(new ImageItem(orderedImagesPath[i], i));
                }
                SysUtils.RunOnMain(() =>
                {
                    // Replacing the collection, rather than adding items one by one, raises a
                    // single PropertyChanged for the whole list.
                    ImageItems = new ObservableCollection<ImageItem>(_imgsItems);
                    showLoading(false);
                    ToggleImgList();
                });
            });
        }

        /// <summary>
        /// Parses the whole file name without its extension against the full timestamp pattern. Any
        /// name that does not match exactly returns DateTime.MinValue.
        /// </summary>
        private DateTime GetDateTimeFromFileName(string fileName)
        {
            // 文件名格式为: yyyyMMdd_HHmmssfff.<扩展名>
            if (DateTime.TryParseExact(
                Path.GetFileNameWithoutExtension(fileName),
                "yyyyMMdd_HHmmssfff",
                null,
                System.Globalization.DateTimeStyles.None,
                out DateTime parsedDate))
            {
                return parsedDate;
            }
            return DateTime.MinValue; // 默认返回最小时间（无效时间）
        }

        /// <summary>
        /// Appends a file on the calling thread with SelectedIdx 0, then refreshes list visibility.
        /// </summary>
        public void AddImageItem(string path)
        {
            ImageItems.Add(new ImageItem(path, 0));
            ToggleImgList();
        }

        /// <summary>
        /// Static so generators can record a result without a reference to this control. On a
        /// thread-pool task it copies the file into the save folder as
        /// &lt;yyyyMMdd&gt;_&lt;GenRandNumString(9)&gt;.jpg, with a sidecar &lt;name&gt;.jpg.ini
        /// holding ini_data. It then appends the file to the module's list on the UI thread when
        /// the main window has one.
        /// </summary>
        public static void AddAndSaveImageItem(string path, string ini_data = "")
        {
            Task.Run(() =>
            {
                string save_path = "";
                try 
                {
                    // The date prefix is what initLocalImageItems sorts on.
                    save_path = Path.Combine(AIDesktopTools.Utils.Config.get().SaveImgPath, DateTime.Now.ToString("yyyyMMdd") + "_" + AIDesktopTools.Utils.ComUtils.GenRandNumString(9) + ".jpg");
                    File.Copy(path, save_path, true);
                    File.WriteAllText(save_path + ".ini", ini_data);
                    var saveImages = MainWindow.Instance?.M_SaveImages;
                    if (saveImages != null)
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            saveImages.ImageItems.Add(new ImageItem(save_path, 0));
                            saveImages.ToggleImgList();
                        });
                    }
                } 
                catch (Exception ex) 
                {
                    // On failure the copy and sidecar are removed when present, so no half-written
                    // pair remains. save_path is empty only when building the path itself threw,
                    // and then nothing is deleted.
                    System.Diagnostics.Trace.WriteLine("❌ 保存历史记录失败: " + ex.Message);
                    // 尝试清理文件
                    if (!string.IsNullOrEmpty(save_path))
                    {
                        try
                        {
                            if (File.Exists(save_path)) File.Delete(save_path);
                            if (File.Exists(save_path + ".ini")) File.Delete(save_path + ".ini");
                        }
                        catch (Exception deleteEx)
                        {
                            System.Diagnostics.Trace.WriteLine("❌ 清理失败: " + deleteEx.Message);
                        }
                    }
                }
            });
        }
        /// <summary>
        /// While the spinner shows, only the empty text is hidden; list visibility is left for the
        /// next call after loading ends.
        /// </summary>
        public void ToggleImgList()
        {
            if (EL_Loading.Visibility == Visibility.Visible) { TBL_ImgEmpty.Visibility = System.Windows.Visibility.Collapsed; return; }
            if (ImageItems.Count > 0)
            {
                SV_List.Visibility = System.Windows.Visibility.Visible;
                TBL_ImgEmpty.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                SV_List.Visibility = System.Windows.Visibility.Collapsed;
                TBL_ImgEmpty.Visibility = System.Windows.Visibility.Visible;
            }
        }
        /// <summary>
        /// Selects the clicked item, records its index for arrow-key navigation and arms the drag
        /// timer. In large preview mode the preview also switches to this thumbnail and its
        /// description.
        /// </summary>
        private void Img_Preview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 获取被点击的 Image 控件
            System.Windows.Controls.Image clickedImage = sender as System.Windows.Controls.Image;
            if (clickedImage == null)
                return;
            imageItem = clickedImage.DataContext as ImageItem;
            if (imageItem == null)
                return;
            cur_selected_idx = imageItem.SelectedIdx;
            imageItem.SetSelected(true, ImageItems);
            curSelectedImage = clickedImage;

            if (dragTimer.IsEnabled == false)
            {
                dragTimer.Start();
            }
            if (isLargePreview)
            {
                Img_LargePreview.Source = clickedImage.Source;
                loadImageConfig(imageItem);
            }
        }
        /// <summary>
        /// Releasing before the timer fires cancels the drag, so a normal click only selects.
        /// </summary>
        private void Img_Preview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            dragTimer.Stop();
        }
        /// <summary>
        /// Closes the preview when it is open or when called without an image, so the no-argument
        /// calls from doInit and the back button always return to the list. Opening shows the
        /// thumbnail at once. For cloud items with a URL, the full-size original is then fetched in
        /// the background and swapped in.
        /// </summary>
        private void toogleLargePreview(System.Windows.Controls.Image image = null, AIDesktopTools.DataItems.ImageItem imageItem = null)
        {
            if (isLargePreview || image == null)
            {
                isLargePreview = false;

                // Stop video if playing
                if (ME_HistoryVideo.Visibility == Visibility.Visible)
                {
                    ME_HistoryVideo.Stop();
                    ME_HistoryVideo.Source = null;
                    ME_HistoryVideo.Visibility = Visibility.Collapsed;
                    Img_LargePreview.Visibility = Visibility.Visible;
                }

                // List and empty text are chosen from the item count, because the list may have
                // changed while the preview was open.
                SV_List.Visibility = ImageItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                G_LargePreview.Visibility = Visibility.Collapsed;
                TBL_ImgEmpty.Visibility = ImageItems.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                return;
            }
            isLargePreview = true;
            SV_List.Visibility = Visibility.Collapsed;
            G_LargePreview.Visibility = Visibility.Visible;
            TBL_ImgEmpty.Visibility = Visibility.Collapsed;

            // Both branches show the thumbnail immediately; only cloud items go on to fetch the
            // original.
            if (imageItem != null && imageItem.IsCloudImage && !string.IsNullOrEmpty(imageItem.CloudUrl))
            {
                Img_LargePreview.Source = image.Source;
                LoadCloudOriginalImage(imageItem);
            }
            else
            {
                Img_LargePreview.Source = image.Source;
            }

            loadImageConfig(imageItem);
        }

        /// <summary>
        /// Uses cloud_original_&lt;TaskId&gt;.jpg from the cache, downloading it with a 60-second
        /// timeout when absent. OriginalPath is set either way, so the view-large and open-file
        /// actions use the full image. Any failure leaves the thumbnail in place and OriginalPath
        /// unset.
        /// </summary>
        private void LoadCloudOriginalImage(ImageItem imageItem)
        {
            Task.Run(async () =>
            {
                try
                {
                    // 检查本地是否已有原图缓存
                    string originalFileName = $"cloud_original_{imageItem.TaskId}.jpg";
                    string originalPath = Path.Combine(cloudCachePath, originalFileName);

                    // When the cached original exists, the preview is replaced only while it
                    // still shows this item, as in the download path below.
                    if (File.Exists(originalPath))
                    {
                        // 本地已有原图，直接使用
                        SysUtils.RunOnMain(() =>
                        {
                            imageItem.OriginalPath = originalPath;
                            if (isLargePreview && this.imageItem == imageItem)
                                Img_LargePreview.Source = ImageUtils.getImageSource(originalPath);
                        });
                        return;
                    }

                    // 下载原图
                    using (HttpClient client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(60);
                        byte[] imageData = await client.GetByteArrayAsync(imageItem.CloudUrl);

                        // 保存原图到本地缓存
                        File.WriteAllBytes(originalPath, imageData);

                        // 更新图片源
                        SysUtils.RunOnMain(() =>
                        {
                            imageItem.OriginalPath = originalPath;
                            // 如果当前仍在显示大图预览，则更新
                            if (isLargePreview && this.imageItem == imageItem)
                            {
                                Img_LargePreview.Source = ImageUtils.getImageSource(originalPath);
                            }
                        });
                    }
                }
                catch (Exception)
                {
                    // 下载失败，保持缩略图
                }
            });
        }

        /// <summary>
        /// Prefers a downloaded original that still exists on disk; otherwise returns Path, which
        /// for cloud items is the cached thumbnail. Returns null for a null item.
        /// </summary>
        private string GetAvailableImagePath(ImageItem item)
        {
            if (item == null)
                return null;

            // 优先使用OriginalPath（在线图已下载时可用）
            if (!string.IsNullOrEmpty(item.OriginalPath) && File.Exists(item.OriginalPath))
            {
                return item.OriginalPath;
            }

            // 回退到Path
            return item.Path;
        }

        private void loadImageConfig(AIDesktopTools.DataItems.ImageItem imageItem)
        {
            string config = imageItem.Path + ".ini";
            string ini_data = "";
            TB_LargePreviewDesc.Inlines.Clear();

            Run run1 = new Run();
            run1.Foreground = ThemeUtils.getSolidColorBrush("SCB_1");
            run1.Text = LanguageManager.GetString("History_Information") + "\n";
            run1.FontSize = 14;
            run1.FontWeight = FontWeights.Bold;
            TB_LargePreviewDesc.Inlines.Add(run1);

            if (System.IO.File.Exists(config) == true)
            {
                try
                {
                    string jsonData = System.IO.File.ReadAllText(config);
                    AIDesktopTools.Utils.JSONParser _ceshi = new AIDesktopTools.Utils.JSONParser(jsonData);
                    string type = _ceshi.GetString("gen_type");
                    if (type.Equals("SDWebUI"))
                    {
                        // extra is set again from the value GetString returns for it before the
                        // builder reads the parser.
                        _ceshi.SetJObjectByKeyValue("extra", _ceshi.GetString("extra"));
                        ini_data = Components.WR_MainPanel.buildLargeImgDesc(_ceshi);
                    }
                    else if (type.Equals("API-SD3"))
                    {
                        ini_data = Components.WR_APISD3.buildLargeImgDesc(_ceshi);
                    }
                    else
                    {
                        ini_data = _ceshi.GetString("desc");
                        if (string.IsNullOrEmpty(ini_data))
                        {
                            ini_data = jsonData;
                        }
                    }
                }
                catch (Exception)
                {
                }               
            }
            else
            {
                ini_data = LanguageManager.GetString("History_NoDescription");
            }

            Run run = new Run();
            run.Text = ini_data;
            run.FontSize = 14;
            TB_LargePreviewDesc.Inlines.Add(run);
        }
        /// <summary>
        /// Arms the same 300 ms drag timer used by the thumbnails; the drag takes its pixels from
        /// curSelectedImage.
        /// </summary>
        private void Img_LargePreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            dragTimer.Start();
        }
        /// <summary>
        /// Acts only while the large preview is open. Right and Left step cur_selected_idx with
        /// wrap-around: with 5 items, Right from 4 gives 0 and Left from 0 gives 4. Other keys
        /// leave the index unchanged but still reload that item. The first item whose SelectedIdx
        /// matches is shown from its Path, selected and made the drag source.
        /// </summary>
        public void triggerKeyDown(KeyEventArgs key)
        {
            if (isLargePreview == true)
            {
                if (key.Key == Key.Right)
                {
                    cur_selected_idx++;
                    if (cur_selected_idx >= ImageItems.Count)
                        cur_selected_idx = 0;
                }
                else if (key.Key == Key.Left)
                {
                    cur_selected_idx--;
                    if (cur_selected_idx < 0)
                        cur_selected_idx = ImageItems.Count - 1;
                }

                foreach (ImageItem item in imageItems)
                {
                    if (item.SelectedIdx == cur_selected_idx)
                    {
                        Img_LargePreview.Source = ImageUtils.getImageSource(item.Path);
                        loadImageConfig(item);
                        item.SetSelected(true, ImageItems);
                        imageItem = item;
                        // Later drags then take the pixels from the preview control.
                        curSelectedImage = Img_LargePreview;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Opens the large preview for the double-clicked thumbnail. imageItem is stored first, so
        /// the preview and any original download refer to this item.
        /// </summary>
        private void Img_Preview_DoubleClick(object sender, EventArgs e)
        {
            System.Windows.Controls.Image clickedImage = sender as System.Windows.Controls.Image;
            if (clickedImage == null)
                return;
            imageItem = clickedImage.DataContext as ImageItem;
            if (imageItem == null)
                return;
            toogleLargePreview(clickedImage, imageItem);
        }
        /// <summary>
        /// Opens the best available file for the previewed item in a borderless, maximized window
        /// on black. A path that is missing or gone from disk shows an error instead.
        /// </summary>
        private void Img_LargePreview_DoubleClick(object sender, EventArgs e)
        {
            string imagePath = GetAvailableImagePath(imageItem);
            if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
            {
                var win = new AIDesktopTools.Windows.LargeImageWindow(imagePath);
                win.WindowState = WindowState.Maximized;
                win.WindowStyle = WindowStyle.None;
                win.ResizeMode = ResizeMode.NoResize;
                win.Background = Brushes.Black;
                win.Show();
                win.Activate();
            }
            else
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("History_ResourceNotFound"), this);
            }
        }

        /// <summary>
        /// Same behaviour as double-clicking the preview, started from its button.
        /// </summary>
        private void Img_ViewLarge_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string imagePath = GetAvailableImagePath(imageItem);
            if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
            {
                var win = new AIDesktopTools.Windows.LargeImageWindow(imagePath);
                win.WindowState = WindowState.Maximized;
                win.WindowStyle = WindowStyle.None;
                win.ResizeMode = ResizeMode.NoResize;
                win.Background = Brushes.Black;
                win.Show();
                win.Activate();
            }
            else
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("History_ResourceNotFound"), this);
            }
        }
        /// <summary>
        /// Reveals the file in the system file browser; only an empty path is skipped.
        /// </summary>
        private void Img_OpenFile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            string imagePath = GetAvailableImagePath(imageItem);
            if (!string.IsNullOrEmpty(imagePath))
            {
                AIDesktopTools.Utils.FileUtils.OpenFolderAndSelectFile(imagePath);
            }
        }
        private void Img_BackHistory_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toogleLargePreview();
        }
        private void Img_LargePreview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
        }
        /// <summary>
        /// Restores the cloud snapshot when one exists; otherwise starts a fresh load from page 1.
        /// </summary>
        private void initCloudImageItems()
        {
            if (TryRestoreCloudItemsFromCache())
            {
                showLoading(false);
                return;
            }
            cloudPageNo = 0;
            hasMoreCloudData = true;
            LoadCloudHistory(clearExisting: true);
        }

        /// <summary>
        /// Ignored when the cloud tab is already active. The preview is closed before the list is
        /// replaced, so it never shows an item from the other tab.
        /// </summary>
        private void BTN_CloudHistory_Click(object sender, MouseButtonEventArgs e)
        {
            if (currentMode == ViewMode.Cloud) return;
            if (isLargePreview) toogleLargePreview();
            currentMode = ViewMode.Cloud;
            UpdateTabButtonStyle();
            if (TryRestoreCloudItemsFromCache())
            {
                showLoading(false);
                return;
            }
            cloudPageNo = 0;
            hasMoreCloudData = true;
            LoadCloudHistory(clearExisting: true);
        }

        /// <summary>
        /// CacheCloudItems runs while currentMode is still Cloud, because it snapshots only in that
        /// mode; setting the mode first would skip the snapshot.
        /// </summary>
        private void BTN_LocalHistory_Click(object sender, MouseButtonEventArgs e)
        {
            if (currentMode == ViewMode.Local) return;
            if (isLargePreview) toogleLargePreview();
            CacheCloudItems();
            currentMode = ViewMode.Local;
            UpdateTabButtonStyle();
            initLocalImageItems();
        }
        /// <summary>
        /// Runs through RunOnMain so callers on any thread can use it.
        /// </summary>
        private void UpdateTabButtonStyle()
        {
            SysUtils.RunOnMain(() =>
            {
                if (currentMode == ViewMode.Cloud)
                {
                    Underline_CloudHistory.Visibility = Visibility.Visible;
                    TB_CloudHistory.FontWeight = FontWeights.Bold;
                    Underline_LocalHistory.Visibility = Visibility.Collapsed;
                    TB_LocalHistory.FontWeight = FontWeights.Normal;
                }
                else
                {
                    Underline_LocalHistory.Visibility = Visibility.Visible;
                    TB_LocalHistory.FontWeight = FontWeights.Bold;
                    Underline_CloudHistory.Visibility = Visibility.Collapsed;
                    TB_CloudHistory.FontWeight = FontWeights.Normal;
                }
            });
        }
        /// <summary>
        /// Requests the next cloud page when the bottom of the viewport comes within 100 px of the
        /// content end. With ExtentHeight 2000 and ViewportHeight 600, an offset of 1300 reaches
        /// 1900 and triggers; 1299 does not.
        /// </summary>
        private void SV_List_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (currentMode == ViewMode.Cloud &&
                e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 100 &&
                hasMoreCloudData &&
                !isSyncing)
            {
                LoadCloudHistory(clearExisting: false);
            }
        }

        /// <summary>
        /// Checks for a login token first and, without one, reports it and falls back to the local
        /// tab. Otherwise it requests page cloudPageNo+1 and handles the reply in a callback. Code
        /// 401 and unknown codes show errors; code 1 with an empty array ends paging; a non-empty
        /// array goes to ProcessCloudItemsAsync. isSyncing is cleared in finally on every path, so
        /// a failed page does not block later scrolls.
        /// </summary>
        private void LoadCloudHistory(bool clearExisting = false)
        {
            if (AIDesktopTools.Utils.Config.get().UserBaseInfo == null || string.IsNullOrEmpty(AIDesktopTools.Utils.Config.get().UserBaseInfo.Token))
            {
                SysUtils.RunOnMain(() =>
                {
                    MessageBoxUtils.UCError(LanguageManager.GetString("History_PleaseLogin"), this);
                    currentMode = ViewMode.Local;
                    UpdateTabButtonStyle();
                    initLocalImageItems();
                });
                return;
            }
            // A load already in flight or an exhausted history makes further calls no-ops. The
            // login check above runs before this guard.
            if (isSyncing || !hasMoreCloudData) return;
            isSyncing = true;

            if (clearExisting)
            {
                cloudPageNo = 0;
                hasMoreCloudData = true;
                // Both the visible list and the cloud snapshot are emptied, so neither keeps items
                // from the previous load.
                SysUtils.RunOnMain(() =>
                {
                    ImageItems.Clear();
                    cachedCloudItems.Clear();
                });
                cloudDataLoaded = false;
            }
            // Incremented before the request, so the status text and the empty-page check both see
            // the page just asked for.
            cloudPageNo++;
            SysUtils.RunOnMain(() =>
            {
                TXT_SyncStatus.Text = string.Format(LanguageManager.GetString("History_LoadingPage"), cloudPageNo);
                TBL_SyncStatus.Visibility = Visibility.Visible;
                if (clearExisting) showLoading(true);
            });

            serverAPI.get_sync_logs(cloudPageNo, (HttpUtils.ResponseEvent)((AIDesktopTools.DataItems.ResponseData resp) =>
            {
                try
                {
                    if (resp.isError)
                    {
                        SysUtils.RunOnMain(() =>
                        {
                            MessageBoxUtils.UCError(string.Format(LanguageManager.GetString("History_LoadFailed"), resp.ErrorInfo), this);
                            TBL_SyncStatus.Visibility = Visibility.Collapsed;
                            showLoading(false);
                        });
                        isSyncing = false;
                        return;
                    }
                    // responseCode stays 0 when code is missing or unreadable, which falls to the
                    // generic error block below.
                    int responseCode = 0;
                    try { responseCode = resp.GetInt("code"); }
                    catch (Exception) { }
                    if (responseCode == 401)
                    {
                        string errorMsg = LanguageManager.GetString("History_AuthFailed");
                        // A server message replaces the default text when present; failures
                        // reading it are ignored.
                        try { string msg = resp.GetString("msg"); if (!string.IsNullOrEmpty(msg)) errorMsg = msg; } catch { }
                        SysUtils.RunOnMain(() =>
                        {
                            MessageBoxUtils.UCError(string.Format(LanguageManager.GetString("History_LoadFailedRelogin"), errorMsg), this);
                            TBL_SyncStatus.Visibility = Visibility.Collapsed;
                            showLoading(false);
                        });
                        isSyncing = false;
                        return;
                    }
                    if (responseCode == 1)
                    {
                        JArray imagesArray = resp.GetArray("msg");
                        if (imagesArray == null || imagesArray.Count == 0)
                        {
                            hasMoreCloudData = false;
                            SysUtils.RunOnMain(() =>
                            {
                                // An empty first page means there is no cloud history at all; an
                                // empty later page only means the end was reached.
                                TXT_SyncStatus.Text = cloudPageNo == 1
                                    ? LanguageManager.GetString("History_NoCloudImages")
                                    : LanguageManager.GetString("History_NoMoreData");
                                showLoading(false);
                                ToggleImgList();
                                // The status line hides itself 2 seconds later without blocking
                                // the UI thread.
                                Task.Delay(2000).ContinueWith(_ => SysUtils.RunOnMain(() =>
                                {
                                    TBL_SyncStatus.Visibility = Visibility.Collapsed;
                                }));
                            });
                            cloudDataLoaded = true;
                            return;
                        }
                        // A page shorter than 30 items is treated as the last one: 30 items keep
                        // paging on, 29 stop it.
                        if (imagesArray.Count < 30)
                            hasMoreCloudData = false;
                        var rawItems = imagesArray.ToList();
                        // Each item's index is taken on the main thread when it is added, after
                        // any queued Clear and earlier adds have run.
                        ProcessCloudItemsAsync(rawItems, ImageItems.Count);
                        cloudDataLoaded = true;
                        return;
                    }
                    {
                        string errorMsg = LanguageManager.GetString("History_SyncFailed");
                        try { string msg = resp.GetString("msg"); if (!string.IsNullOrEmpty(msg)) errorMsg = msg; } catch { errorMsg = "服务器返回异常数据: " + resp.RawData; }
                        SysUtils.RunOnMain(() =>
                        {
                            MessageBoxUtils.UCError(string.Format(LanguageManager.GetString("History_LoadFailed"), errorMsg), this);
                            TBL_SyncStatus.Visibility = Visibility.Collapsed;
                            showLoading(false);
                        });
                    }
                }
                catch (Exception ex)
                {
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.UCError(string.Format(LanguageManager.GetString("History_LoadError"), ex.Message), this);
                        TBL_SyncStatus.Visibility = Visibility.Collapsed;
                        showLoading(false);
                    });
                }
                finally
                {
                    isSyncing = false;
                }
            }));
        }

        /// <summary>
        /// One client is shared by all thumbnail downloads, with a 30-second timeout per request.
        /// </summary>
        private static readonly HttpClient thumbnailHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// For OSS-hosted images, returns a resized-thumbnail URL: the host is switched to the
        /// acceleration domain, any query string is dropped, and a processing query is appended
        /// that fits the image within 600×600 at quality 85. Other URLs come back with only the
        /// host conversion. A path on .oss-cn-&lt;letters&gt;.aliyuncs.com with ?s=1 becomes the
        /// same path on .oss-accelerate.aliyuncs.com with ?s=1 replaced by that query.
        /// </summary>
        private string GetThumbnailUrl(string originalUrl)
        {
            if (string.IsNullOrEmpty(originalUrl))
                return originalUrl;

            string baseUrl = ConvertToOssAccelerateUrl(originalUrl);

            if (baseUrl.Contains("aliyuncs.com") || baseUrl.Contains("oss-"))
            {
                var uri = baseUrl.Split('?')[0];
                return $"{uri}?x-oss-process=image/resize,m_lfit,w_600,h_600/quality,q_85";
            }

            return baseUrl;
        }

        /// <summary>
        /// Rewrites a regional OSS host to the acceleration host. The region must be letters only:
        /// ".oss-cn-abc.aliyuncs.com" is replaced, while a region with digits or an extra hyphen
        /// does not match and the URL is returned unchanged. A second pass changes nothing, since
        /// the result no longer contains ".oss-cn-".
        /// </summary>
        private string ConvertToOssAccelerateUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            if (url.Contains(".oss-cn-") && url.Contains(".aliyuncs.com"))
            {
                url = System.Text.RegularExpressions.Regex.Replace(
                    url,
                    @"\.oss-cn-[a-z]+\.aliyuncs\.com",
                    ".oss-accelerate.aliyuncs.com");
            }

            return url;
        }

        /// <summary>
        /// Pages are processed one at a time under cloudProcessSemaphore, so items from page N are
        /// all added before page N+1 starts. Each item's index is the count of the list it joins
        /// when it is added on the main thread. Items whose thumbnail fails are skipped without
        /// leaving gaps. For example, with 30 items shown and the second of three items failing,
        /// the indexes are 30 and 31.
        /// </summary>
        private void ProcessCloudItemsAsync(List<JToken> rawItems, int startIndex)
        {
            // Runs on a thread-pool task, so waiting on the semaphore and downloading never block
            // the UI. The semaphore is released in finally even when the page fails.
            Task.Run(async () =>
            {
                await cloudProcessSemaphore.WaitAsync();
                int successCount = 0;
                int totalCount = rawItems.Count;
                int currentIndex = 0;

                try
                {
                    // The spinner is hidden before the first download, so thumbnails appear one by
                    // one as they finish.
                    SysUtils.RunOnMain(() =>
                    {
                        showLoading(false);
                        ToggleImgList();
                    });

                    foreach (var jToken in rawItems)
                    {
                        currentIndex++;
                        try
                        {
                            // Missing fields default to empty or 0. Items without an image URL are
                            // skipped; they count toward progress but not toward successCount.
                            string originUrl = jToken["img_url"]?.ToString() ?? "";
                            long addTime = jToken["add_time"]?.ToObject<long>() ?? 0;
                            string taskId = jToken["task_id"]?.ToString() ?? "";

                            if (string.IsNullOrEmpty(originUrl))
                                continue;

                            SysUtils.RunOnMain(() =>
                            {
                                TXT_SyncStatus.Text = string.Format(LanguageManager.GetString("History_LoadingProgress"), currentIndex, totalCount);
                            });

                            string convertedUrl = ConvertToOssAccelerateUrl(originUrl);

                            // A plain substring test, so a URL containing .mp4, .mov or .avi
                            // anywhere, even in a directory name or query, is marked as video.
                            bool isVideo = convertedUrl.Contains(".mp4") || convertedUrl.Contains(".mov") || convertedUrl.Contains(".avi");

                            string thumbnailUrl = GetThumbnailUrl(convertedUrl);
                            // Downloads run one after another within a page. A null result, from a
                            // failed request or an empty URL, drops the item.
                            string localPath = await DownloadThumbnailAsync(thumbnailUrl, taskId);
                            if (!string.IsNullOrEmpty(localPath))
                            {
                                successCount++;

                                SysUtils.RunOnMain(() =>
                                {
                                    // The item index is taken here, only for items that succeed,
                                    // from the list the item joins.
                                    bool inCloudView = currentMode == ViewMode.Cloud;
                                    ImageItem cloudItem = new ImageItem(convertedUrl, taskId, addTime, isVideo, inCloudView ? ImageItems.Count : cachedCloudItems.Count);
                                    cloudItem.Path = localPath;
                                    // After a switch to the local tab the item joins the cloud
                                    // cache only.
                                    if (!inCloudView)
                                    {
                                        cachedCloudItems.Add(cloudItem);
                                        return;
                                    }
                                    ImageItems.Add(cloudItem);
                                    // The cache snapshot is refreshed after every added item.
                                    // Switching to the local tab mid-load then still keeps
                                    // everything shown so far.
                                    cachedCloudItems = ImageItems.ToList();
                                    ToggleImgList();
                                });
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // Reports how many items of the page were added; skipped and failed ones are
                    // excluded.
                    SysUtils.RunOnMain(() =>
                    {
                        TXT_SyncStatus.Text = string.Format(LanguageManager.GetString("History_LoadedImages"), successCount);
                    });
                    // The summary stays visible for 2 seconds while the semaphore is still held,
                    // so the next page waits that long before starting.
                    await Task.Delay(2000);
                    SysUtils.RunOnMain(() =>
                    {
                        TBL_SyncStatus.Visibility = Visibility.Collapsed;
                    });
                }
                catch (Exception ex)
                {
                    SysUtils.RunOnMain(() =>
                    {
                        MessageBoxUtils.UCError(string.Format(LanguageManager.GetString("History_LoadError"), ex.Message), this);
                        TBL_SyncStatus.Visibility = Visibility.Collapsed;
                        showLoading(false);
                    });
                }
                finally
                {
                    cloudProcessSemaphore.Release();
                }
            });
        }

        /// <summary>
        /// Returns the cached file when cloud_&lt;taskId&gt;_v2.jpg already exists; otherwise
        /// downloads and writes it. Because the name depends only on taskId, items with equal or
        /// empty task ids resolve to the same file. Any exception, from the request or the write,
        /// returns null so the caller skips the item.
        /// </summary>
        private async Task<string> DownloadThumbnailAsync(string url, string taskId)
        {
            if (string.IsNullOrEmpty(url))
                return null;
            try
            {

                string fileName = $"cloud_{taskId}_v2.jpg";
                string localPath = Path.Combine(cloudCachePath, fileName);
                if (File.Exists(localPath))
                {
                    return localPath;
                }
                byte[] imageData = await thumbnailHttpClient.GetByteArrayAsync(url);

                await Task.Run(() => File.WriteAllBytes(localPath, imageData));
                return localPath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Snapshots the visible list only while the cloud tab is active, so a local list is never
        /// stored as cloud items.
        /// </summary>
        private void CacheCloudItems()
        {
            if (currentMode == ViewMode.Cloud)
            {
                cachedCloudItems = ImageItems.ToList();
            }
        }

        /// <summary>
        /// Reuses the snapshot as a new collection, which raises PropertyChanged, and marks cloud
        /// data as loaded. A null or empty snapshot returns false, so callers fall back to a fresh
        /// load from page 1. The paging position is left as it was.
        /// </summary>
        private bool TryRestoreCloudItemsFromCache()
        {
            if (cachedCloudItems != null && cachedCloudItems.Count > 0)
            {
                ImageItems = new ObservableCollection<ImageItem>(cachedCloudItems);
                ToggleImgList();
                TBL_SyncStatus.Visibility = Visibility.Collapsed;
                cloudDataLoaded = true;
                return true;
            }
            return false;
        }
    }
}
