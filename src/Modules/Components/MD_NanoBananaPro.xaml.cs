/*
 * Collects up to MAX_IMAGES reference images and a prompt, sends them to a Nano Banana image API,
 * waits for the result, downloads it and records it in the local history. doInit must run before
 * the other members, because it binds the owning MoreDetail that most methods dereference, and it
 * picks the API client for the current mode. Images arrive by drag-drop, file picker, clipboard
 * paste, doInit or renGenToTop. All of them land in selectedImageFiles, and UpdateImageGrid
 * redraws the cells and keeps selected_upfile on the first image. doGen preprocesses the images
 * and submits the request, then the chain continues through callbacks: predictions, then
 * queryTask, then doDownImage, with task_id shared between them. The downloaded file is saved with
 * a JSON description, added to the edit history, cached for getGenImage and shown in the compare
 * view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using HandyControl.Controls;
using InfoElement = HandyControl.Controls.InfoElement;
using MessageBox = HandyControl.Controls.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextBlock = System.Windows.Controls.TextBlock;
using System.ComponentModel;
using System.Diagnostics;
using ComboBox = System.Windows.Controls.ComboBox;
using System.Windows.Media;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using Border = System.Windows.Controls.Border;

namespace AIDesktopTools.Modules.Components

{
    /// <summary>
    /// MD_NanoBananaPro.xaml 的交互逻辑
    /// </summary>
    public partial class MD_NanoBananaPro : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised through OnPropertyChanged; bindings can use it because the constructor makes this
        /// control its own DataContext.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Owning detail view, set by doInit and used for run-button state, progress, previews and
        /// compare images, so calling most methods before doInit dereferences null.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Cleared by the first doInit; whatever its value, doInit ends by calling
        /// resetCompareImage.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Cap on reference images, enforced by AddImages and the select and paste handlers; it is
        /// also the total number of cells UpdateImageGrid draws (filled plus empty).
        /// </summary>
        private const int MAX_IMAGES = 2;
        /// <summary>
        /// First selected image path, or empty when there is none; it is the "original" recorded in
        /// history and passed to the compare view.
        /// </summary>
        private string selected_upfile = "";
        /// <summary>
        /// Long-side pixel limit handed to ImageUploadPreprocessor.PrepareAsync.
        /// </summary>
        private const int MAX_LONG_SIDE = 1204;
        private List<string> selectedImageFiles = new List<string>();
        /// <summary>
        /// Either "banana1" or "banana2" as set by doInit; it chooses the placeholder and the
        /// compare demo images, and it is sent as the "mode" field.
        /// </summary>
        private string currentNanoMode = "banana2";
        /// <summary>
        /// Client for submit, query and download, kept across doInit calls unless the mode changes.
        /// </summary>
        private NanoBananaProAPI nanoBananaProAPI;
        /// <summary>
        /// Set to true by doInit, which lets doGen submit with no image selected.
        /// </summary>
        private bool isTextToImageMode = false;
        /// <summary>
        /// Bitmap of the last downloaded result, returned by getGenImage; it is null until the
        /// first successful download.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource genImageCache;

        public MD_NanoBananaPro()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public void doInit(MoreDetail moreDetail)
        {
            // Stored before anything else, because UpdateImageGrid and resetCompareImage below
            // both read moreDetail.
            this.moreDetail = moreDetail;

            bool isV1 = moreDetail.IsCurrentNanoBananaV1();
            string newMode = isV1 ? "banana1" : "banana2";
            
            // Builds a new client on the first call or on a mode switch; the V1 client is cast to
            // the base type, so the rest of the file calls the same members either way. Example: a
            // call in Pro mode and then another in Pro mode reuses one instance, while a later
            // call in V1 mode replaces it.
            if (nanoBananaProAPI == null || currentNanoMode != newMode)
            {
                nanoBananaProAPI = isV1
                    ? (NanoBananaProAPI)new NanoBananaV1API()
                    : new NanoBananaProAPI("/predictions", null);
            }
            currentNanoMode = newMode;

            isTextToImageMode = true;

            // A file handed over through the shared static replaces the whole selection with that
            // one file, without going through AddImages, so no cap message or existence check
            // applies.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selectedImageFiles.Clear();
                selectedImageFiles.Add(MoreDetail.from_selected_upfile);
                selected_upfile = MoreDetail.from_selected_upfile;
                UpdateImageGrid();
            }

            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);

            updatePromptPlaceholder();

            if (isFirstInit == false)
            {
                resetCompareImage();
                return;
            }
            isFirstInit = false;

            resetCompareImage();
        }
        
        /// <summary>
        /// Sets the prompt box hint from a localized string that depends on the current mode.
        /// </summary>
        private void updatePromptPlaceholder()
        {
            string placeholder = currentNanoMode == "banana1" 
                ? LanguageManager.GetString("Edit_PromptPlaceholder_V1") 
                : LanguageManager.GetString("Edit_PromptPlaceholder_Pro");
            InfoElement.SetPlaceholder(TB_Prompt, placeholder);
        }

        /// <summary>
        /// Shows the copy cursor only when files are being dragged; any other data shows the
        /// not-allowed cursor.
        /// </summary>
        private void G_UploadImage_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                e.Effects = System.Windows.DragDropEffects.Copy;
            }
            else
            {
                e.Effects = System.Windows.DragDropEffects.None;
            }
        }

        private void G_UploadImage_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                // Every dropped path goes to AddImages, which filters missing files and duplicates
                // and enforces the cap.
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                AddImages(files);
            }
        }

        /// <summary>
        /// Appends files in order until the cap is hit, then shows the message once and drops the
        /// rest. Example: with one image selected and valid files a, b and c dropped, a is added
        /// (count 2), b triggers the message and the loop stops, so c is never checked. The grid is
        /// redrawn even when nothing was added.
        /// </summary>
        private void AddImages(string[] files)
        {
            foreach (string f in files)
            {
                if (selectedImageFiles.Count >= MAX_IMAGES)
                {
                    MessageBoxUtils.Info(string.Format(LanguageManager.GetString("Edit_MaxImagesReached"), MAX_IMAGES), null);
                    break;
                }
                // Skips missing files and paths already present; Contains compares strings
                // ordinally, so the same file written with a different case or path form counts as
                // new.
                if (File.Exists(f) && !selectedImageFiles.Contains(f))
                {
                    selectedImageFiles.Add(f);
                }
            }
            UpdateImageGrid();
        }

        /// <summary>
        /// Rebuilds every cell from the list. With images, it adds numbered cells and then empty
        /// cells up to MAX_IMAGES, so one image gives cell "1" plus one upload cell. With no
        /// images, it hides the grid and shows the original select and paste controls.
        /// </summary>
        private void UpdateImageGrid()
        {
            // Clearing first drops old cells whose delete buttons carry indices that would no
            // longer match the list.
            UG_ImageGrid.Children.Clear();
            
            if (selectedImageFiles.Count == 0)
            {
                UG_ImageGrid.Visibility = System.Windows.Visibility.Collapsed;
                G_SingleImagePreview.Visibility = System.Windows.Visibility.Collapsed;
                TBL_Select_Image_Desc.Visibility = System.Windows.Visibility.Visible;
                Btn_Select_Image.Visibility = System.Windows.Visibility.Visible;
                Btn_Patse_Image.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                UG_ImageGrid.Visibility = System.Windows.Visibility.Visible;
                G_SingleImagePreview.Visibility = System.Windows.Visibility.Collapsed;
                TBL_Select_Image_Desc.Visibility = System.Windows.Visibility.Collapsed;
                Btn_Select_Image.Visibility = System.Windows.Visibility.Collapsed;
                Btn_Patse_Image.Visibility = System.Windows.Visibility.Collapsed;
                
                for (int i = 0; i < selectedImageFiles.Count; i++)
                {
                    var borderWithImage = CreateImageCell(selectedImageFiles[i], i);
                    UG_ImageGrid.Children.Add(borderWithImage);
                }
                for (int i = selectedImageFiles.Count; i < MAX_IMAGES; i++)
                {
                    var emptyBorder = CreateEmptyCell(i);
                    UG_ImageGrid.Children.Add(emptyBorder);
                }

                if (selectedImageFiles.Count > 0)
                {
                    // Keeps selected_upfile on the first image, so deleting image 1 promotes the
                    // former image 2 to be the input shown in the preview. The empty branch leaves
                    // selected_upfile untouched, so callers reset it themselves.
                    selected_upfile = selectedImageFiles[0];
                    moreDetail.showUploadPreview(selected_upfile);
                }
            }
        }

        /// <summary>
        /// Builds one filled cell: a dashed rounded outline, the image scaled to fit, a centred
        /// badge showing index + 1, and a top-right delete button.
        /// </summary>
        private Border CreateImageCell(string imagePath, int index)
        {
            var border = new Border
            {
                BorderThickness = new System.Windows.Thickness(0),
                CornerRadius = new System.Windows.CornerRadius(5),
                Margin = new System.Windows.Thickness(5),
                Background = ThemeUtils.getSolidColorBrush("SCB_2")
            };

            var grid = new Grid();

            // Hit testing is off on the outline and the icon shapes, so they never take mouse
            // events meant for the controls beneath or around them.
            var borderRect = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                StrokeThickness = 0.75,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                RadiusX = 5,
                RadiusY = 5,
                IsHitTestVisible = false
            };
            grid.Children.Add(borderRect);

            var img = new System.Windows.Controls.Image
            {
                Source = ImageUtils.getImageSource(imagePath),
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new System.Windows.Thickness(4)
            };
            grid.Children.Add(img);

            var indexBadge = new Border
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(180, 50, 120, 255)),
                CornerRadius = new System.Windows.CornerRadius(10)
            };
            var indexText = new TextBlock
            {
                Text = (index + 1).ToString(),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            indexBadge.Child = indexText;
            grid.Children.Add(indexBadge);

            var deleteBtn = new Border
            {
                Width = 20,
                Height = 20,
                Margin = new System.Windows.Thickness(0, 5, 5, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromArgb(200, 80, 80, 80)),
                CornerRadius = new System.Windows.CornerRadius(10),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // A 7×7 canvas with two crossing white lines draws the X; with hit testing off, clicks
            // fall through to the delete Border, which holds the handler.
            var closeIcon = new Canvas
            {
                Width = 7,
                Height = 7,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            var line1 = new Line
            {
                X1 = 0, Y1 = 0, X2 = 7, Y2 = 7,
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
            var line2 = new Line
            {
                X1 = 7, Y1 = 0, X2 = 0, Y2 = 7,
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
            closeIcon.Children.Add(line1);
            closeIcon.Children.Add(line2);
            deleteBtn.Child = closeIcon;
            // The Tag holds the list position at build time; it stays correct because every change
            // to the list is followed by a full grid rebuild.
            deleteBtn.Tag = index;
            deleteBtn.MouseLeftButtonDown += DeleteImage_Click;
            grid.Children.Add(deleteBtn);

            border.Child = grid;
            return border;
        }

        /// <summary>
        /// Builds a placeholder cell with upload and paste buttons and a drag-drop hint; a click
        /// anywhere else on the cell opens the file picker through EmptyCell_Click.
        /// </summary>
        private Border CreateEmptyCell(int index)
        {
            var emptyBorder = new Border
            {
                BorderThickness = new System.Windows.Thickness(0),
                CornerRadius = new System.Windows.CornerRadius(5),
                Margin = new System.Windows.Thickness(5),
                Background = ThemeUtils.getSolidColorBrush("SCB_2"),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var emptyGrid = new Grid();

            var rect = new Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                StrokeThickness = 0.75,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                RadiusX = 5,
                RadiusY = 5,
                Fill = ThemeUtils.getSolidColorBrush("SCB_2"),
                IsHitTestVisible = false
            };
            emptyGrid.Children.Add(rect);

            var contentStack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            var tipText = new TextBlock
            {
                Text = LanguageManager.GetString("Edit_RefImageOptional"),
                FontSize = 13.5,
                Foreground = ThemeUtils.getSolidColorBrush("SCB_7"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 15)
            };
            contentStack.Children.Add(tipText);

            var buttonsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            var uploadButton = new Border
            {
                Width = 28,
                Height = 28,
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                BorderBrush = ThemeUtils.getSolidColorBrush("SCB_3"),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(4),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = LanguageManager.GetString("Edit_UploadImage"),
                Style = (Style)Application.Current.FindResource("HoverBorderStyle1")
            };
            var uploadIcon = new System.Windows.Controls.Image
            {
                Width = 14,
                Height = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Source = (System.Windows.Media.Imaging.BitmapImage)Application.Current.FindResource("upload_2")
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(uploadIcon,
                System.Windows.Media.BitmapScalingMode.HighQuality);
            uploadButton.Child = uploadIcon;
            // Marking the event handled stops it from bubbling to the cell's own EmptyCell_Click
            // handler, which would otherwise open a second file picker.
            uploadButton.MouseLeftButtonDown += (s, e) =>
            {
                Btn_Select_Image_PreviewMouseLeftButtonDown(s, e);
                e.Handled = true;
            };
            buttonsPanel.Children.Add(uploadButton);

            var pasteButton = new Border
            {
                Width = 28,
                Height = 28,
                BorderBrush = ThemeUtils.getSolidColorBrush("SCB_3"),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(4),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = LanguageManager.GetString("Edit_PasteFromClipboard"),
                Style = (Style)Application.Current.FindResource("HoverBorderStyle1")
            };
            var pasteIcon = new System.Windows.Controls.Image
            {
                Width = 14,
                Height = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Source = (System.Windows.Media.Imaging.BitmapImage)Application.Current.FindResource("clipboard")
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(pasteIcon,
                System.Windows.Media.BitmapScalingMode.HighQuality);
            pasteButton.Child = pasteIcon;
            // Handled here for the same reason: without it, a paste would be followed by the file
            // picker opening from the parent cell.
            pasteButton.MouseLeftButtonDown += (s, e) =>
            {
                Btn_Patse_Image_PreviewMouseLeftButtonDown(s, e);
                e.Handled = true;
            };
            buttonsPanel.Children.Add(pasteButton);

            contentStack.Children.Add(buttonsPanel);

            var descText = new TextBlock
            {
                Width = 180,
                Margin = new System.Windows.Thickness(0, 10, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontSize = 11,
                Foreground = ThemeUtils.getSolidColorBrush("SCB_7"),
                Text = LanguageManager.GetString("Edit_DragDropHint"),
                TextAlignment = System.Windows.TextAlignment.Center
            };
            contentStack.Children.Add(descText);

            emptyGrid.Children.Add(contentStack);
            emptyBorder.Child = emptyGrid;
            emptyBorder.MouseLeftButtonDown += EmptyCell_Click;

            return emptyBorder;
        }

        /// <summary>
        /// Removes the image at the index stored in the clicked button's Tag, after a bounds check.
        /// When the last image goes, it also clears the shared from_selected_upfile, so the next
        /// doInit does not bring that image back.
        /// </summary>
        private void DeleteImage_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag != null)
            {
                int index = (int)fe.Tag;
                if (index >= 0 && index < selectedImageFiles.Count)
                {
                    selectedImageFiles.RemoveAt(index);
                    if (selectedImageFiles.Count == 0)
                    {
                        selected_upfile = "";
                        MoreDetail.from_selected_upfile = "";
                    }
                    UpdateImageGrid();
                }
            }
            e.Handled = true;
        }

        private void EmptyCell_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Btn_Select_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        /// <summary>
        /// With true, re-adds selected_upfile through AddImages, which skips it if already present.
        /// With false, empties the selection and the grid but leaves
        /// MoreDetail.from_selected_upfile as it was.
        /// </summary>
        private void showUploadPreview(bool isShow = true)
        {
            if (isShow)
            {
                if (!string.IsNullOrEmpty(selected_upfile))
                {
                    if (File.Exists(selected_upfile))
                    {
                        AddImages(new string[] { selected_upfile });
                    }
                }
            }
            else
            {
                selectedImageFiles.Clear();
                UpdateImageGrid();
                selected_upfile = "";
            }
        }

        private void Img_ClearText_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TB_Prompt.Text = "";
        }

        /// <summary>
        /// Picks the before/after demo pair for the compare view by mode; it needs moreDetail, so
        /// it runs only after doInit.
        /// </summary>
        public void resetCompareImage()
        {
            if (currentNanoMode == "banana1")
            {
                moreDetail.C_MD_MoreDetail.updateCompareImage("nano_banana1_before", "nano_banana1_after");
            }
            else
            {
                moreDetail.C_MD_MoreDetail.updateCompareImage("nano_banana_before", "nano_banana_after");
            }
        }
        
        /// <summary>
        /// Validates the input, gathers the settings, preprocesses the images and submits the
        /// request; the rest of the work runs in the API callbacks. Each exit after a failure
        /// resets the run button, and each exit after the progress timer starts also stops it.
        /// </summary>
        public async void doGen()
        {
            // Once doInit has run, isTextToImageMode is true, so this passes without an image and
            // the reference images become optional.
            if (isTextToImageMode == false && !File.Exists(selected_upfile))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(LanguageManager.GetString("Edit_PleaseSelectImage"), null);
                return;
            }

            if (string.IsNullOrWhiteSpace(TB_Prompt.Text))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(LanguageManager.GetString("Edit_PleaseEnterPrompt"), null);
                return;
            }

            string resolution = moreDetail.GetNanoBananaResolution();
            // Stays "auto" unless the compact combo box has a selected item with a Tag, whose text
            // is then sent as is.
            string aspect_ratio = "auto";

            if (CB_AspectRatioCompact != null)
            {
                var selectedAR = CB_AspectRatioCompact.SelectedItem as ComboBoxItem;
                if (selectedAR != null && selectedAR.Tag != null)
                {
                    aspect_ratio = selectedAR.Tag.ToString();
                }
            }

            // A copy, so changes to the selection during the await below do not alter what gets
            // uploaded.
            List<string> imagesForProcess = selectedImageFiles.ToList();
            Dictionary<string, object> image_input = null;

            // Started before the await, so the catch below and every callback failure path stop it
            // explicitly.
            moreDetail.C_MD_MoreDetail.startProgressTimer(200);

            if (imagesForProcess.Count > 0)
            {
                try
                {
                    var preprocessResults = await ImageUploadPreprocessor.PrepareAsync(
                        imagesForProcess,
                        MAX_LONG_SIDE,
                        "temp_nano_banana_img"
                    );
                    // Keys such as input_image[0] and input_image[1] come from each result's Index
                    // and map to the prepared file path; a repeated Index makes ToDictionary
                    // throw, which lands in the catch.
                    image_input = preprocessResults
                        .ToDictionary(item => $"input_image[{item.Index}]", item => (object)item.ReadyPath);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("❌ NanoBanana 预处理失败: " + ex.Message);
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    // Shows an InvalidOperationException message to the user as it is; any other
                    // exception gets a fixed generic message.
                    MessageBoxUtils.Error(ex is InvalidOperationException ? ex.Message : "图片预处理失败，请稍后重试", null);
                    return;
                }
            }

            Dictionary<string, object> post_data = new Dictionary<string, object>();
            if (image_input != null && image_input.Count > 0)
            {
                // The file map goes under its own "_FILE_" key, apart from the plain text fields,
                // and only when at least one image was prepared.
                post_data["_FILE_"] = image_input;
            }
            post_data["prompt"] = TB_Prompt.Text.Trim();
            post_data["resolution"] = resolution;
            post_data["aspect_ratio"] = aspect_ratio;
            post_data["safety_filter_level"] = "block_only_high";
            post_data["mode"] = currentNanoMode;

            // Called before every submission, ahead of the query chain that queryTask starts.
            nanoBananaProAPI.resetQueryCount();
            nanoBananaProAPI.predictions(post_data, resp1 =>
            {
                Trace.WriteLine(resp1.RawData);
                if (resp1.IsError(null) == false)
                {
                    // Uses msg.id and falls back to msg.request_id. With neither present, the run
                    // ends with the generic task error instead of querying.
                    task_id = resp1.GetString("msg.id");
                    if (string.IsNullOrEmpty(task_id))
                    {
                        task_id = resp1.GetString("msg.request_id");
                    }
                    if (!string.IsNullOrEmpty(task_id))
                    {
                        queryTask();
                    }
                    else
                    {
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        MessageBoxUtils.Error(LanguageManager.GetString("Edit_TaskError"), null);
                    }
                }
                else
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    string error = resp1.GetErrorInfo();
                    if (string.IsNullOrEmpty(error))
                    {
                        error = LanguageManager.GetString("Edit_TaskError");
                    }
                    MessageBoxUtils.Error(error, null);
                }
            });
        }

        /// <summary>
        /// Written by the predictions callback and read by queryTask; each new run overwrites it.
        /// </summary>
        private string task_id = "";
        /// <summary>
        /// Output URL from the most recent successful query.
        /// </summary>
        private string current_img_url = "";

        /// <summary>
        /// Issues one query for task_id. Only a non-error response with a non-empty msg.output goes
        /// on to download; an error response ends the run.
        /// </summary>
        private void queryTask()
        {
            nanoBananaProAPI.query(task_id, resp2 =>
            {
                if (resp2.IsError(null) == false)
                {
                    string img_url = resp2.GetString("msg.output");
                    if (!string.IsNullOrEmpty(img_url))
                    {
                        current_img_url = img_url;
                        string newPath = SysUtils.GetAppRootPath() + "cache\\images";
                        FileUtils.CreateDirectory(newPath, false);
                        // A random 16-digit name under cache\images, always with a .jpg extension;
                        // the plain string join relies on GetAppRootPath ending with a separator.
                        newPath = newPath + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                        doDownImage(img_url, newPath);
                    }
                }
                else
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                }
            });
        }

        /// <summary>
        /// Downloads the result to file_path. On success, it ends the progress, writes the history
        /// entries, caches the bitmap and shows the before/after comparison; on failure, it reports
        /// the error and resets the UI state.
        /// </summary>
        private void doDownImage(string img_url, string file_path)
        {
            nanoBananaProAPI.downloadImg(img_url, file_path, async resp2 =>
            {
                if (resp2.IsError(null) == false)
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();

                    // Prompt and input path are captured on the calling thread before Task.Run, so
                    // edits made meanwhile do not change what gets recorded.
                    string promptSnapshot = TB_Prompt.Text;
                    string originalInput = selected_upfile;

                    try
                    {
                        // Copies the original input into cache\NanoBananaPro and builds the JSON
                        // off the UI thread, so the description refers to a copy that is separate
                        // from the user's file.
                        string json_string = await Task.Run(() =>
                        {
                            string local_original_file = "";
                            if (!string.IsNullOrEmpty(originalInput) && System.IO.File.Exists(originalInput))
                            {
                                string cacheDir = System.IO.Path.Combine(SysUtils.GetAppRootPath(), "cache", "NanoBananaPro");
                                FileUtils.CreateDirectory(cacheDir, false);
                                local_original_file = System.IO.Path.Combine(cacheDir, ComUtils.GenRandNumString(16) + ".jpg");
                                File.Copy(originalInput, local_original_file);
                            }

                            // The JSON records the generator type and a text naming the copied
                            // original (or a "none" word when there is no input) and the prompt.
                            return new JObject()
                            {
                                ["gen_type"] = "NanoBananaProAPI",
                                ["desc"] = "Nano Banana Pro\n\n原图:\n\n" + 
                                    (local_original_file.Length > 0 ? local_original_file : "无") + 
                                    "\n\n提示词: " + promptSnapshot
                            }.ToString();
                        });

                        SaveImages.AddAndSaveImageItem(file_path, json_string);
                        
                        EditHistoryStore.AddHistory(
                            originalInput,
                            file_path,
                            promptSnapshot,
                            "NanoBananaProAPI",
                            "Nano Banana Pro"
                        );
                        Trace.WriteLine("✓ 本地历史记录保存成功: " + file_path);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("❌ 保存历史记录失败: " + ex.Message);
                        Trace.WriteLine("   堆栈: " + ex.StackTrace);
                    }

                    genImageCache = AIDesktopTools.Utils.ImageUtils.getImageSource(file_path);
                    // Reads selected_upfile again at this point instead of the snapshot, so the
                    // comparison uses whatever image is first at this moment.
                    moreDetail.C_MD_MoreDetail.setCompareImages(selected_upfile, file_path, this);
                }
                else
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("Edit_DownloadFailed"), null);
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                }
            });
        }

        #region 选择图片/粘贴图片
        /// <summary>
        /// Refuses at the cap. On a pick, it adds the file and also stores it as
        /// from_selected_upfile, which the next doInit turns into the sole selection.
        /// </summary>
        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (selectedImageFiles.Count >= MAX_IMAGES)
            {
                MessageBoxUtils.Info(string.Format(LanguageManager.GetString("Edit_MaxImagesReached"), MAX_IMAGES), null);
                return;
            }

            FileUtils.OpenFileSelect((isSelected, filename) =>
            {
                if (isSelected)
                {
                    AddImages(new string[] { filename });
                    MoreDetail.from_selected_upfile = filename;
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (selectedImageFiles.Count >= MAX_IMAGES)
            {
                MessageBoxUtils.Info(string.Format(LanguageManager.GetString("Edit_MaxImagesReached"), MAX_IMAGES), null);
                return;
            }

            // PasteImage gives a file path or null, and only an existing file is added; unlike the
            // picker, this does not update from_selected_upfile.
            string file = SysUtils.PasteImage();
            if (file != null && File.Exists(file))
            {
                AddImages(new string[] { file });
            }
        }

        /// <summary>
        /// A right-click on the paste area is consumed and replayed as a click on the paste button.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }
        #endregion

        /// <summary>
        /// Makes the given image the only input and stores it in the shared static too; the list
        /// changes on the caller's thread, while the grid rebuild is sent to the UI thread through
        /// RunOnMain.
        /// </summary>
        public void renGenToTop(string img_file)
        {
            selectedImageFiles.Clear();
            selectedImageFiles.Add(img_file);
            selected_upfile = img_file;
            MoreDetail.from_selected_upfile = img_file;
            
            SysUtils.RunOnMain(() =>
            {
                UpdateImageGrid();
            });
        }
        
        /// <summary>
        /// Returns the cached bitmap of the last download, or null before any result exists.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapSource getGenImage()
        {
            return genImageCache;
        }
    }
}
