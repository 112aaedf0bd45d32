/*
 * Backs a WPF image canvas: viewport pan and zoom, the placed images and the current selection,
 * and a prompt box with attached reference images. Images reach the canvas through a file dialog,
 * the clipboard, drag and drop, or AI generation. The first three all go through AddImageFromFile,
 * and generation appends a placeholder item to ImageItems on the main thread. Automatic placement
 * shares the nextImageX and nextImageY cursor, which GetNextImagePosition advances and
 * ExecuteClearAll resets. Generation is a chain of callbacks: predictions returns a task id,
 * QueryGenerationResult reads the output URL, and DownloadAndUpdateImage saves the file and fills
 * the placeholder. Any failure leaves the placeholder in a failed state and clears IsGenerating.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class CanvasViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Viewport Properties

        private Point viewportLocation = new Point(0, 0);
        public Point ViewportLocation
        {
            get { return viewportLocation; }
            set
            {
                if (viewportLocation != value)
                {
                    viewportLocation = value;
                    OnPropertyChanged(nameof(ViewportLocation));
                }
            }
        }

        /// <summary>
        /// Starts at 1.8, while ResetViewCommand sets 1.0, so a fresh canvas and a reset canvas
        /// open at different scales.
        /// </summary>
        private double viewportZoom = 1.8;
        public double ViewportZoom
        {
            get { return viewportZoom; }
            set
            {
                if (viewportZoom != value)
                {
                    // The equality check uses the raw value, and the stored value is then clamped
                    // to 0.1–2.0: setting 3.0 stores 2.0, and setting 0.05 stores 0.1. ZoomPercent
                    // and GridCellSize are derived from this field, so both are announced as
                    // changed too.
                    viewportZoom = Math.Max(0.1, Math.Min(2.0, value));
                    OnPropertyChanged(nameof(ViewportZoom));
                    OnPropertyChanged(nameof(ZoomPercent));
                    OnPropertyChanged(nameof(GridCellSize));
                }
            }
        }

        /// <summary>
        /// Formats with P0 in the current culture, so the default 1.8 shows as 180 percent with no
        /// decimals.
        /// </summary>
        public string ZoomPercent => $"{viewportZoom:P0}";

        /// <summary>
        /// Grid spacing grows as the view zooms out: zoom 0.25 gives 200, 0.5 gives 100, 1.0 gives
        /// 50 and the default 1.8 gives 25. The checks run in order, so a zoom below 0.3 never
        /// reaches the 0.6 test.
        /// </summary>
        public double GridCellSize
        {
            get
            {
                double baseSize = 50;
                if (viewportZoom < 0.3) return baseSize * 4;
                if (viewportZoom < 0.6) return baseSize * 2;
                if (viewportZoom > 1.5) return baseSize / 2;
                return baseSize;
            }
        }

        #endregion

        #region Data Properties

        /// <summary>
        /// Every item placed on the canvas; additions made in this class go through
        /// SysUtils.RunOnMain so bound views see the change on the main thread.
        /// </summary>
        public ObservableCollection<CanvasImageItem> ImageItems { get; } = new ObservableCollection<CanvasImageItem>();

        /// <summary>
        /// Items chosen by the view; DeleteSelected removes each of these from both collections,
        /// and ClearAll empties both.
        /// </summary>
        public ObservableCollection<CanvasImageItem> SelectedItems { get; } = new ObservableCollection<CanvasImageItem>();

        private string canvasTitle = "Untitled";
        public string CanvasTitle
        {
            get { return canvasTitle; }
            set
            {
                if (canvasTitle != value)
                {
                    canvasTitle = value;
                    OnPropertyChanged(nameof(CanvasTitle));
                }
            }
        }

        #endregion

        #region Prompt Properties

        private string promptText = "";
        public string PromptText
        {
            get { return promptText; }
            set
            {
                if (promptText != value)
                {
                    promptText = value;
                    OnPropertyChanged(nameof(PromptText));
                }
            }
        }

        /// <summary>
        /// Reference images for the next prompt; ExecuteSendPrompt sends their paths and then
        /// clears the list.
        /// </summary>
        public ObservableCollection<PromptImageItem> PromptImages { get; } = new ObservableCollection<PromptImageItem>();

        /// <summary>
        /// Computed on every read; it has no setter, so its change notification comes only from the
        /// CollectionChanged handler hooked in the constructor.
        /// </summary>
        public bool HasPromptImages => PromptImages.Count > 0;

        private void UpdateHasPromptImages()
        {
            OnPropertyChanged(nameof(HasPromptImages));
        }

        /// <summary>
        /// True from the moment ExecuteSendPrompt starts a request until the download finishes or a
        /// failure handler runs; while true, CanExecuteSendPrompt returns false and
        /// ExecuteSendPrompt returns early.
        /// </summary>
        private bool isGenerating;
        public bool IsGenerating
        {
            get { return isGenerating; }
            set
            {
                if (isGenerating != value)
                {
                    isGenerating = value;
                    OnPropertyChanged(nameof(IsGenerating));
                }
            }
        }

        #endregion

        #region Welcome State

        /// <summary>
        /// Set to false by EnterCanvasCommand or by the first prompt send.
        /// </summary>
        private bool showWelcome = true;
        public bool ShowWelcome
        {
            get { return showWelcome; }
            set
            {
                if (showWelcome != value)
                {
                    showWelcome = value;
                    OnPropertyChanged(nameof(ShowWelcome));
                }
            }
        }

        #endregion

        #region Commands

        public ICommand AddImageCommand { get; }
        public ICommand PasteImageCommand { get; }
        public ICommand ResetViewCommand { get; }
        public ICommand DeleteSelectedCommand { get; }
        public ICommand ClearAllCommand { get; }
        public ICommand SendPromptCommand { get; }
        public ICommand EnterCanvasCommand { get; }
        public ICommand RemovePromptImageCommand { get; }

        /// <summary>
        /// Each command wraps a private handler; DeleteSelected, ClearAll and SendPrompt also get
        /// predicates, which WPF re-queries through CommandManager.
        /// </summary>
        public CanvasViewModel()
        {
            AddImageCommand = new RelayCommand(ExecuteAddImage);
            PasteImageCommand = new RelayCommand(ExecutePasteImage);
            ResetViewCommand = new RelayCommand(ExecuteResetView);
            DeleteSelectedCommand = new RelayCommand(ExecuteDeleteSelected, CanExecuteDeleteSelected);
            ClearAllCommand = new RelayCommand(ExecuteClearAll, CanExecuteClearAll);
            SendPromptCommand = new RelayCommand(ExecuteSendPrompt, CanExecuteSendPrompt);
            EnterCanvasCommand = new RelayCommand(ExecuteEnterCanvas);
            RemovePromptImageCommand = new RelayCommand(ExecuteRemovePromptImage);

            // Without this subscription HasPromptImages would never notify bindings.
            PromptImages.CollectionChanged += (s, e) => UpdateHasPromptImages();
        }

        /// <summary>
        /// Ignores empty paths and missing files without any message, and logs load failures to
        /// Trace instead of throwing.
        /// </summary>
        public void AddPromptImage(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            try
            {
                var item = new PromptImageItem
                {
                    FilePath = filePath,
                    FileName = Path.GetFileName(filePath)
                };

                var thumbnail = new BitmapImage();
                thumbnail.BeginInit();
                thumbnail.UriSource = new Uri(filePath);
                // Decoding at 40 pixels wide keeps the thumbnail small; the height follows the
                // aspect ratio.
                thumbnail.DecodePixelWidth = 40;
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards. Freeze then makes the bitmap usable from any thread.
                thumbnail.CacheOption = BitmapCacheOption.OnLoad;
                thumbnail.EndInit();
                thumbnail.Freeze();
                item.Thumbnail = thumbnail;

                // The item is built on the calling thread but added on the main thread, because
                // bound collections must change there.
                SysUtils.RunOnMain(() =>
                {
                    PromptImages.Add(item);
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"添加提示词图片失败: {ex.Message}");
            }
        }

        private void ExecuteRemovePromptImage(object parameter)
        {
            // A parameter of any other type is ignored.
            if (parameter is PromptImageItem item)
            {
                PromptImages.Remove(item);
            }
        }

        private void ExecuteEnterCanvas(object parameter)
        {
            ShowWelcome = false;
        }

        /// <summary>
        /// Multiselect lets one dialog add several files; each goes through AddImageFromFile and
        /// takes a layout slot in selection order.
        /// </summary>
        private void ExecuteAddImage(object parameter)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|所有文件|*.*",
                Multiselect = true,
                Title = "选择图片"
            };

            if (dialog.ShowDialog() == true)
            {
                foreach (var file in dialog.FileNames)
                {
                    AddImageFromFile(file);
                }
            }
        }

        /// <summary>
        /// Tries clipboard formats from richest to plainest: raw PNG, which keeps alpha, then a
        /// device-independent bitmap, then the Bitmap format, then the generic image getter. Each
        /// attempt swallows its own exceptions, so a bad format falls through to the next one.
        /// Copied files are considered only when no image was found.
        /// </summary>
        private void ExecutePasteImage(object parameter)
        {
            BitmapSource image = null;

            if (Clipboard.ContainsData("PNG"))
            {
                try
                {
                    var pngData = Clipboard.GetData("PNG") as System.IO.MemoryStream;
                    if (pngData != null)
                    {
                        // The stream may already have been read; rewinding lets the decoder start
                        // at the PNG signature.
                        pngData.Position = 0;
                        var decoder = new PngBitmapDecoder(pngData, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        if (decoder.Frames.Count > 0)
                        {
                            image = decoder.Frames[0];
                        }
                    }
                }
                catch { }
            }

            if (image == null && Clipboard.ContainsData(DataFormats.Dib))
            {
                try
                {
                    var dibData = Clipboard.GetData(DataFormats.Dib) as System.IO.MemoryStream;
                    if (dibData != null)
                    {
                        image = CreateBitmapSourceFromDib(dibData);
                    }
                }
                catch { }
            }

            if (image == null && Clipboard.ContainsData(DataFormats.Bitmap))
            {
                try
                {
                    var data = Clipboard.GetData(DataFormats.Bitmap);
                    if (data is System.Windows.Interop.InteropBitmap interopBmp)
                    {
                        image = interopBmp;
                    }
                }
                catch { }
            }

            // Last resort; GetImage can still return null, which falls through to the file list
            // check.
            if (image == null && Clipboard.ContainsImage())
            {
                image = Clipboard.GetImage();
            }

            if (image != null)
            {
                BitmapSource convertedImage = image;
                // Any image not already in a 32-bit BGRA layout is converted to Bgra32 before
                // encoding, so palette and 24-bit sources are saved in one format.
                if (image.Format != System.Windows.Media.PixelFormats.Bgra32 && 
                    image.Format != System.Windows.Media.PixelFormats.Pbgra32)
                {
                    convertedImage = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                }

                // A timestamp plus a GUID in N form (32 hex digits) keeps file names distinct even
                // for two pastes in the same second.
                var tempFile = System.IO.Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "cache",
                    "canvas",
                    $"paste_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}.png"
                );
                
                // Ensures the cache folder exists before FileStream creates the file.
                FileUtils.CreateDirectory(tempFile, true);
                using (var stream = new System.IO.FileStream(tempFile, System.IO.FileMode.Create))
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(convertedImage));
                    encoder.Save(stream);
                }
                
                AddImageFromFile(tempFile);
                // Returning here means copied files on the clipboard are skipped whenever an image
                // format was also present.
                return;
            }

            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                foreach (var file in files)
                {
                    if (ImageUtils.IsImageFile(file))
                    {
                        AddImageFromFile(file);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a BitmapSource from a clipboard DIB by parsing its BITMAPINFOHEADER by hand. Only
        /// uncompressed 24-bit and 32-bit data is handled. Data shorter than the header,
        /// compressed, of another depth or truncated yields null, and the caller then tries the
        /// next clipboard format.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource CreateBitmapSourceFromDib(System.IO.MemoryStream dibStream)
        {
            dibStream.Position = 0;
            var dibData = dibStream.ToArray();
            
            if (dibData.Length < 40)
                return null;

            // Offsets follow the BITMAPINFOHEADER layout: header size, width, signed height, bits
            // per pixel and compression code.
            int biSize = BitConverter.ToInt32(dibData, 0);
            int biWidth = BitConverter.ToInt32(dibData, 4);
            int biHeight = BitConverter.ToInt32(dibData, 8);
            short biBitCount = BitConverter.ToInt16(dibData, 14);
            int biCompression = BitConverter.ToInt32(dibData, 16);
            
            // Compression code 0 is BI_RGB, meaning plain uncompressed pixels.
            if (biCompression != 0 || (biBitCount != 24 && biBitCount != 32))
                return null;

            // A negative height marks rows stored top to bottom. A positive height means bottom-up
            // rows, which must be reversed for BitmapSource.
            bool topDown = biHeight < 0;
            biHeight = Math.Abs(biHeight);

            // Rows are padded to a multiple of 4 bytes: a 3-pixel 24-bit row holds 9 bytes of
            // pixels and takes (9 + 3) / 4 * 4 = 12 bytes.
            int rowSize = ((biWidth * (biBitCount / 8)) + 3) / 4 * 4;
            // The pixel data is taken to start directly after the header, so the header size
            // serves as the offset.
            int pixelOffset = biSize;
            int imageSize = rowSize * biHeight;
            
            // Rejects data too short to hold every row, which also keeps the Array.Copy below in
            // bounds.
            if (dibData.Length < pixelOffset + imageSize)
                return null;

            byte[] pixelData = new byte[imageSize];
            Array.Copy(dibData, pixelOffset, pixelData, 0, imageSize);

            if (!topDown)
            {
                byte[] flippedData = new byte[imageSize];
                for (int y = 0; y < biHeight; y++)
                {
                    // Output row y takes source row height - 1 - y; for a 3-row image, output rows
                    // 0, 1 and 2 come from source rows 2, 1 and 0. Whole padded rows are copied,
                    // so the stride stays rowSize.
                    int srcRow = (biHeight - 1 - y) * rowSize;
                    int dstRow = y * rowSize;
                    Array.Copy(pixelData, srcRow, flippedData, dstRow, rowSize);
                }
                pixelData = flippedData;
            }

            // 32-bit data is read as Bgra32, so the fourth byte of each pixel is used as alpha,
            // unless that byte is zero in every pixel, in which case it is read as Bgr32.
            bool alphaAllZero = biBitCount == 32;
            // Checks byte 3 of each 4-byte pixel and stops at the first nonzero one. For 24-bit
            // data the flag starts false, so the loop never runs.
            for (int i = 3; alphaAllZero && i < pixelData.Length; i += 4)
            {
                if (pixelData[i] != 0) alphaAllZero = false;
            }
            System.Windows.Media.PixelFormat format = biBitCount == 32 
                ? (alphaAllZero ? System.Windows.Media.PixelFormats.Bgr32 : System.Windows.Media.PixelFormats.Bgra32) 
                : System.Windows.Media.PixelFormats.Bgr24;

            // Uses 96 DPI on both axes, no palette, and the padded row size as the stride,
            // matching the buffer built above.
            return System.Windows.Media.Imaging.BitmapSource.Create(
                biWidth, biHeight,
                96, 96,
                format,
                null,
                pixelData,
                rowSize
            );
        }

        private void ExecuteResetView(object parameter)
        {
            ViewportLocation = new Point(0, 0);
            ViewportZoom = 1.0;
        }

        private void ExecuteDeleteSelected(object parameter)
        {
            // Copied to a list first, because removing items from SelectedItems while enumerating
            // it would throw.
            var toRemove = SelectedItems.ToList();
            foreach (var item in toRemove)
            {
                ImageItems.Remove(item);
                SelectedItems.Remove(item);
            }
        }

        private bool CanExecuteDeleteSelected(object parameter)
        {
            return SelectedItems.Count > 0;
        }

        /// <summary>
        /// Asks for confirmation using localized text. On Yes, it empties both collections and
        /// rewinds the layout cursor, so new images start again at the origin.
        /// </summary>
        private void ExecuteClearAll(object parameter)
        {
            var result = System.Windows.MessageBox.Show(
                LanguageManager.GetString("Canvas_ClearConfirm"),
                LanguageManager.GetString("Common_Confirm"),
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question
            );

            if (result == System.Windows.MessageBoxResult.Yes)
            {
                ImageItems.Clear();
                SelectedItems.Clear();
                nextImageX = 0;
                nextImageY = 0;
            }
        }

        private bool CanExecuteClearAll(object parameter)
        {
            return ImageItems.Count > 0;
        }

        private void ExecuteSendPrompt(object parameter)
        {
            // Repeats the CanExecuteSendPrompt checks because RelayCommand.Execute does not
            // consult the predicate itself.
            if (string.IsNullOrWhiteSpace(PromptText) || IsGenerating)
                return;

            IsGenerating = true;

            // The placeholder is a 400 by 400 square at the next layout slot, and the cursor
            // advances as if a 400-wide image had been placed.
            var placeholderPosition = GetNextImagePosition(MAX_IMAGE_WIDTH, MAX_IMAGE_WIDTH);
            var placeholderItem = CanvasImageItem.CreateGenerating(placeholderPosition, null, PromptText);
            placeholderItem.Width = MAX_IMAGE_WIDTH;
            placeholderItem.Height = MAX_IMAGE_WIDTH;

            SysUtils.RunOnMain(() =>
            {
                ImageItems.Add(placeholderItem);
                ShowWelcome = false;
            });

            var api = new NanoBananaProAPI("/predictions", null);
            api.resetQueryCount();

            // With reference images the output follows their aspect ratio; without them it is
            // square.
            var parameters = new Dictionary<string, object>
            {
                ["prompt"] = PromptText,
                ["resolution"] = "1K",
                ["aspect_ratio"] = PromptImages.Count > 0 ? "match_input_image" : "1:1"
            };

            if (PromptImages.Count > 0)
            {
                var fileData = new Dictionary<string, object>();
                // Keys use each image's index in PromptImages, so a missing file leaves a gap: if
                // the second of three files is gone, the keys are input_image[0] and
                // input_image[2].
                for (int i = 0; i < PromptImages.Count; i++)
                {
                    var promptImage = PromptImages[i];
                    if (File.Exists(promptImage.FilePath))
                    {
                        fileData[$"input_image[{i}]"] = promptImage.FilePath;
                    }
                }
                if (fileData.Count > 0)
                {
                    parameters["_FILE_"] = fileData;
                }
            }

            // Clearing happens after the parameters are built, so the request keeps the prompt and
            // paths while the input box is freed. Clearing PromptImages also refreshes
            // HasPromptImages.
            PromptText = "";
            PromptImages.Clear();

            // The callback reads the task id from msg.id and passes the same api instance to
            // QueryGenerationResult. A missing id or an error response marks the placeholder as
            // failed and clears IsGenerating.
            api.predictions(parameters, (resp) =>
            {
                if (!resp.IsError())
                {
                    string taskId = resp.GetString("msg.id");
                    if (!string.IsNullOrEmpty(taskId))
                    {
                        QueryGenerationResult(api, taskId, placeholderItem);
                    }
                    else
                    {
                        OnPromptGenerationFailed(placeholderItem, "无法获取任务ID");
                    }
                }
                else
                {
                    OnPromptGenerationFailed(placeholderItem, resp.ErrorInfo);
                }
            });
        }

        private bool CanExecuteSendPrompt(object parameter)
        {
            return !string.IsNullOrWhiteSpace(PromptText) && !IsGenerating;
        }

        /// <summary>
        /// Makes the same state changes as OnGenerationFailed; only the Trace message differs. The
        /// placeholder stays on the canvas with IsLoading off and the error in LoadingStatus.
        /// </summary>
        private void OnPromptGenerationFailed(CanvasImageItem placeholderItem, string error)
        {
            SysUtils.RunOnMain(() =>
            {
                IsGenerating = false;
                placeholderItem.IsLoading = false;
                placeholderItem.LoadingStatus = $"生成失败: {error}";
                System.Diagnostics.Trace.WriteLine($"提示词生成失败: {error}");
            });
        }

        /// <summary>
        /// Returns the created item, or null when the image cannot be loaded or any step throws.
        /// Images wider than 400 are scaled down with their aspect ratio kept: an 800 by 600 image
        /// becomes 400 by 300. A given location bypasses the layout cursor, which then stays where
        /// it was.
        /// </summary>
        public CanvasImageItem AddImageFromFile(string filePath, Point? location = null)
        {
            try
            {
                var bitmap = ImageUtils.getImageSource(filePath);
                if (bitmap == null) return null;

                double width = bitmap.PixelWidth;
                double height = bitmap.PixelHeight;

                if (width > MAX_IMAGE_WIDTH)
                {
                    double scale = MAX_IMAGE_WIDTH / width;
                    width = MAX_IMAGE_WIDTH;
                    height = bitmap.PixelHeight * scale;
                }

                var pos = location ?? GetNextImagePosition(width, height);

                var item = CanvasImageItem.CreateUpload(filePath, pos);
                item.ImageSource = bitmap;
                item.Width = width;
                item.Height = height;

                SysUtils.RunOnMain(() =>
                {
                    ImageItems.Add(item);
                });

                return item;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"添加图片失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Lays dropped images out in one row from the drop point, each placed IMAGE_SPACING to the
        /// right of the previous one. Non-image files and files that fail to load do not advance
        /// the offset. For example, two 400-wide images dropped at (100, 50) land at x 100 and x
        /// 520.
        /// </summary>
        public void AddImagesFromDrop(string[] files, Point dropPosition)
        {
            double offsetX = 0;
            foreach (var file in files)
            {
                if (ImageUtils.IsImageFile(file))
                {
                    var pos = new Point(dropPosition.X + offsetX, dropPosition.Y);
                    var item = AddImageFromFile(file, pos);
                    if (item != null)
                    {
                        offsetX += item.Width + IMAGE_SPACING;
                    }
                }
            }
        }

        /// <summary>
        /// Layout cursor shared by every caller of GetNextImagePosition; only ExecuteClearAll
        /// resets it.
        /// </summary>
        private double nextImageX = 0;
        private double nextImageY = 0;
        private const double IMAGE_SPACING = 20;
        private const double MAX_IMAGE_WIDTH = 400;

        /// <summary>
        /// Returns the current cursor, then advances x by the width plus 20. Once x passes 1500 it
        /// wraps to 0, and y moves down by this image's height plus 20. With 400-wide images the
        /// slots are x 0, 420, 840 and 1260, and the next image starts a new row. The row height
        /// comes only from the image that triggered the wrap.
        /// </summary>
        private Point GetNextImagePosition(double imageWidth, double imageHeight)
        {
            var pos = new Point(nextImageX, nextImageY);

            nextImageX += imageWidth + IMAGE_SPACING;
            if (nextImageX > 1500)
            {
                nextImageX = 0;
                nextImageY += imageHeight + IMAGE_SPACING;
            }

            return pos;
        }

        #endregion

        #region AI Generation

        /// <summary>
        /// 调用 AI 生成图片（使用 Nano Banana Pro API）
        /// </summary>
        public void GenerateImage(CanvasImageItem sourceItem, string prompt, string resolution = "1K")
        {
            // The placeholder sits IMAGE_SPACING to the right of the source, with the same top
            // edge and size, and records the source Id. It does not move the layout cursor.
            var placeholderPosition = new Point(
                sourceItem.Location.X + sourceItem.Width + IMAGE_SPACING,
                sourceItem.Location.Y
            );

            var placeholderItem = CanvasImageItem.CreateGenerating(placeholderPosition, sourceItem.Id, prompt);
            placeholderItem.Width = sourceItem.Width;
            placeholderItem.Height = sourceItem.Height;

            SysUtils.RunOnMain(() =>
            {
                ImageItems.Add(placeholderItem);
            });

            var api = new NanoBananaProAPI("/predictions", null);
            api.resetQueryCount();

            var parameters = new Dictionary<string, object>
            {
                ["prompt"] = prompt,
                ["resolution"] = resolution,
                ["aspect_ratio"] = "match_input_image"
            };

            // The source image is attached only when its path is set and the file is still on
            // disk; otherwise the request carries the prompt alone.
            if (!string.IsNullOrEmpty(sourceItem.ImagePath) && File.Exists(sourceItem.ImagePath))
            {
                parameters["_FILE_"] = new Dictionary<string, object>
                {
                    ["input_image[0]"] = sourceItem.ImagePath
                };
            }

            // Same callback chain as in ExecuteSendPrompt, but failures are reported through
            // OnGenerationFailed.
            api.predictions(parameters, (resp) =>
            {
                if (!resp.IsError())
                {
                    string taskId = resp.GetString("msg.id");
                    if (!string.IsNullOrEmpty(taskId))
                    {
                        QueryGenerationResult(api, taskId, placeholderItem);
                    }
                    else
                    {
                        OnGenerationFailed(placeholderItem, "无法获取任务ID");
                    }
                }
                else
                {
                    OnGenerationFailed(placeholderItem, resp.ErrorInfo);
                }
            });
        }

        /// <summary>
        /// Issues one query for the task and reads msg.output as the image URL. An empty URL or an
        /// error response marks the placeholder as failed.
        /// </summary>
        private void QueryGenerationResult(NanoBananaProAPI api, string taskId, CanvasImageItem placeholderItem)
        {
            api.query(taskId, (queryResp) =>
            {
                if (!queryResp.IsError())
                {
                    string imageUrl = queryResp.GetString("msg.output");
                    if (!string.IsNullOrEmpty(imageUrl))
                    {
                        DownloadAndUpdateImage(imageUrl, placeholderItem);
                    }
                    else
                    {
                        OnGenerationFailed(placeholderItem, "无法获取生成结果");
                    }
                }
                else
                {
                    OnGenerationFailed(placeholderItem, queryResp.ErrorInfo);
                }
            });
        }

        /// <summary>
        /// Saves into the same cache folder as pasted images, with a gen_ prefix. The download
        /// response is not inspected: success is judged only by whether the file exists, and the
        /// placeholder is updated on the main thread.
        /// </summary>
        private void DownloadAndUpdateImage(string imageUrl, CanvasImageItem placeholderItem)
        {
            var savePath = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "cache",
                "canvas",
                $"gen_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid():N}.png"
            );
            FileUtils.CreateDirectory(savePath, true);

            var http = new AIDesktopTools.Utils.HttpUtils("");
            http.DownloadFile(imageUrl, savePath, (dlResp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    // Cleared first, so every outcome below, failures included, leaves generation
                    // unlocked.
                    IsGenerating = false;

                    if (File.Exists(savePath))
                    {
                        try
                        {
                            var bitmap = ImageUtils.getImageSource(savePath);
                            if (bitmap != null)
                            {
                                placeholderItem.ImageSource = bitmap;
                                // Setting ImagePath lets the generated result serve as a source
                                // for GenerateImage, which attaches that path.
                                placeholderItem.ImagePath = savePath;
                                placeholderItem.IsLoading = false;
                                placeholderItem.LoadingStatus = null;
                            }
                            else
                            {
                                OnGenerationFailed(placeholderItem, "图片加载失败");
                            }
                        }
                        catch (Exception ex)
                        {
                            OnGenerationFailed(placeholderItem, ex.Message);
                        }
                    }
                    else
                    {
                        OnGenerationFailed(placeholderItem, "下载失败");
                    }
                });
            });
        }

        private void OnGenerationFailed(CanvasImageItem placeholderItem, string error)
        {
            SysUtils.RunOnMain(() =>
            {
                IsGenerating = false;
                placeholderItem.IsLoading = false;
                placeholderItem.LoadingStatus = $"生成失败: {error}";
                System.Diagnostics.Trace.WriteLine($"AI 生成失败: {error}");
            });
        }

        #endregion
    }

    /// <summary>
    /// Holds the path, display name and 40-pixel thumbnail of one reference image attached to a
    /// prompt.
    /// </summary>
    public class PromptImageItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string FilePath { get; set; }
        public string FileName { get; set; }
        public ImageSource Thumbnail { get; set; }
    }

    /// <summary>
    /// Adapts delegates to ICommand. A missing predicate makes the command always executable.
    /// CanExecuteChanged forwards to CommandManager.RequerySuggested, so WPF re-evaluates
    /// CanExecute on its own after input and focus changes.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object parameter) => _execute(parameter);
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
