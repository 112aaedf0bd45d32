/*
 * Hosts a WPF panel that collects a prompt and up to two reference images, submits them as a GPT
 * Image 2 generation job, polls for the result, downloads it and records it in local history.
 * Images arrive by drag-drop, a file dialog, the clipboard or the static
 * MoreDetail.from_selected_upfile, and every change to selectedImageFiles is followed by a rebuild
 * of the thumbnail grid. doGen preprocesses the images and calls predictions, then chains
 * queryTask and doDownImage through callbacks. Each run takes a number from currentRunId, and
 * every callback drops its response once CancelGen or a newer doGen has moved that counter on.
 * Progress and the run button are reported back through the owning MoreDetail.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_GptImage2.xaml 的交互逻辑
    /// </summary>
    public partial class MD_GptImage2 : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Owning detail view, set by doInit. UpdateImageGrid, doGen and the callbacks all call
        /// into it, so doInit must run before any image is added or a run starts.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// Upper bound on reference images. AddImages and the select and paste handlers all check
        /// it, and UpdateImageGrid pads the grid with empty cells up to this count.
        /// </summary>
        private const int MAX_IMAGES = 2;
        /// <summary>
        /// Long-side limit handed to ImageUploadPreprocessor.PrepareAsync for the reference images
        /// before upload.
        /// </summary>
        private const int MAX_LONG_SIDE = 1204;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool isFirstInit = true;
        /// <summary>
        /// Follows the first entry of selectedImageFiles after each non-empty grid rebuild; doInit
        /// and renGenToTop also set it directly.
        /// </summary>
        private string selected_upfile = "";
        /// <summary>
        /// Ordered reference images. A file's position in this list becomes its number badge in the
        /// grid and the index its delete button removes.
        /// </summary>
        private List<string> selectedImageFiles = new List<string>();
        private GptImage2API gptImage2API;
        /// <summary>
        /// Id of the submitted job. It is written in the predictions callback and read by
        /// queryTask, so queryTask is only called after it has been set.
        /// </summary>
        private string task_id = "";
        private string current_img_url = "";
        /// <summary>
        /// Prompt and first input image, captured when doGen starts. doDownImage reads them for the
        /// history entry, and only the current run can reach that read because stale callbacks
        /// return first.
        /// </summary>
        private string runPromptSnapshot = "";
        private string runOriginalInputSnapshot = "";
        private BitmapSource genImageCache;
        /// <summary>
        /// Run counter incremented by doGen and CancelGen; callbacks compare their captured value
        /// against it. Example: doGen takes 3, CancelGen makes it 4, and a later callback carrying
        /// 3 returns without touching the UI.
        /// </summary>
        private int currentRunId = 0;

        public MD_GptImage2()
        {
            InitializeComponent();
            // Makes the control its own binding source, so bindings in the XAML resolve against
            // this class.
            this.DataContext = this;
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            // The API client is created on the first doInit only and then reused, so CancelGen
            // always cancels through the same client.
            if (gptImage2API == null)
            {
                gptImage2API = new GptImage2API("/predictions", null);
            }

            // A non-empty static handoff path replaces the current selection with that single
            // file; for example, two listed images become just the handed-over one.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selectedImageFiles.Clear();
                selectedImageFiles.Add(MoreDetail.from_selected_upfile);
                selected_upfile = MoreDetail.from_selected_upfile;
                UpdateImageGrid();
            }

            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);
            HandyControl.Controls.InfoElement.SetPlaceholder(TB_Prompt, LanguageManager.GetString("Edit_PromptPlaceholder_GptImage2"));

            if (isFirstInit == false)
            {
                resetCompareImage();
            }
            else
            {
                isFirstInit = false;
                resetCompareImage();
            }
        }

        /// <summary>
        /// Hands two fixed keys to the owner's compare view; doInit calls this on every init.
        /// </summary>
        public void resetCompareImage()
        {
            moreDetail.C_MD_MoreDetail.updateCompareImage("nano_banana_before", "nano_banana_after");
        }

        #region 拖拽和文件选择功能

        private void G_UploadImage_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            // Only file drops get the copy effect; any other drag payload shows no-drop, and Drop
            // ignores it as well.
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
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                AddImages(files);
            }
        }

        /// <summary>
        /// Adds existing, not-yet-listed files in order until MAX_IMAGES is reached, then shows one
        /// notice and stops. Example: with one image listed and three files dropped, the first is
        /// added, the second hits the limit, the notice appears and the third is never checked.
        /// Missing files and exact duplicates are skipped silently; List.Contains compares strings
        /// ordinally, so the same path in different letter case counts as new. The grid is rebuilt
        /// even when nothing was added.
        /// </summary>
        private void AddImages(string[] files)
        {
            foreach (string file in files)
            {
                if (selectedImageFiles.Count >= MAX_IMAGES)
                {
                    MessageBoxUtils.Info(string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_MaxImagesReached"), MAX_IMAGES), null);
                    break;
                }

                if (File.Exists(file) && !selectedImageFiles.Contains(file))
                {
                    selectedImageFiles.Add(file);
                }
            }

            UpdateImageGrid();
        }

        /// <summary>
        /// Discards all cells and rebuilds them from selectedImageFiles. With no images, the
        /// placeholder text and the select and paste buttons show. Otherwise they hide, each file
        /// gets a numbered cell and empty cells fill the rest up to MAX_IMAGES; for example, one
        /// file yields cell "1" plus one empty cell. The first file then becomes selected_upfile
        /// and is passed to the owner's upload preview.
        /// </summary>
        private void UpdateImageGrid()
        {
            UG_ImageGrid.Children.Clear();
            if (selectedImageFiles.Count == 0)
            {
                UG_ImageGrid.Visibility = Visibility.Collapsed;
                G_SingleImagePreview.Visibility = Visibility.Collapsed;
                TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                Btn_Select_Image.Visibility = Visibility.Visible;
                Btn_Patse_Image.Visibility = Visibility.Visible;
            }
            else
            {
                UG_ImageGrid.Visibility = Visibility.Visible;
                G_SingleImagePreview.Visibility = Visibility.Collapsed;
                TBL_Select_Image_Desc.Visibility = Visibility.Collapsed;
                Btn_Select_Image.Visibility = Visibility.Collapsed;
                Btn_Patse_Image.Visibility = Visibility.Collapsed;

                for (int i = 0; i < selectedImageFiles.Count; i++)
                {
                    Border cell = CreateImageCell(selectedImageFiles[i], i);
                    UG_ImageGrid.Children.Add(cell);
                }

                for (int i = selectedImageFiles.Count; i < MAX_IMAGES; i++)
                {
                    Border emptyCell = CreateEmptyCell(i);
                    UG_ImageGrid.Children.Add(emptyCell);
                }

                if (selectedImageFiles.Count > 0)
                {
                    selected_upfile = selectedImageFiles[0];
                    moreDetail.showUploadPreview(selected_upfile);
                }
            }
        }

        /// <summary>
        /// Stacks, in order, an outline, the image, a centred badge showing index + 1 and a
        /// top-right delete button; later children draw over earlier ones.
        /// </summary>
        private Border CreateImageCell(string imagePath, int index)
        {
            Border cell = new Border
            {
                BorderThickness = new System.Windows.Thickness(0),
                CornerRadius = new System.Windows.CornerRadius(5),
                Margin = new System.Windows.Thickness(5),
                Background = ThemeUtils.getSolidColorBrush("SCB_2"),
            };

            Grid grid = new Grid();

            // The outline is not hit-testable, so clicks fall through it to the elements beneath.
            System.Windows.Shapes.Rectangle dashedBorder = new System.Windows.Shapes.Rectangle
            {
                Stroke = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                StrokeThickness = 0.75,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                RadiusX = 5,
                RadiusY = 5,
                IsHitTestVisible = false
            };
            grid.Children.Add(dashedBorder);

            System.Windows.Controls.Image img = new System.Windows.Controls.Image
            {
                Source = ImageUtils.getImageSource(imagePath),
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new System.Windows.Thickness(4),
            };
            grid.Children.Add(img);

            Border indexBadge = new Border
            {
                Width = 20,
                Height = 20,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(180, 50, 120, 255)),
                CornerRadius = new System.Windows.CornerRadius(10)
            };

            System.Windows.Controls.TextBlock indexText = new System.Windows.Controls.TextBlock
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

            Border deleteButton = new Border
            {
                Width = 20,
                Height = 20,
                Margin = new System.Windows.Thickness(0, 5, 5, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Background = new SolidColorBrush(Color.FromArgb(200, 80, 80, 80)),
                CornerRadius = new System.Windows.CornerRadius(10),
                Cursor = System.Windows.Input.Cursors.Hand,
            };

            System.Windows.Controls.Canvas deleteIcon = new System.Windows.Controls.Canvas
            {
                Width = 7,
                Height = 7,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                IsHitTestVisible = false
            };

            System.Windows.Shapes.Line line1 = new System.Windows.Shapes.Line
            {
                X1 = 0,
                Y1 = 0,
                X2 = 7,
                Y2 = 7,
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };

            System.Windows.Shapes.Line line2 = new System.Windows.Shapes.Line
            {
                X1 = 7,
                Y1 = 0,
                X2 = 0,
                Y2 = 7,
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };

            deleteIcon.Children.Add(line1);
            deleteIcon.Children.Add(line2);
            deleteButton.Child = deleteIcon;
            // DeleteImage_Click removes the position stored here. It stays valid because every
            // change to the list rebuilds the grid with fresh indexes.
            deleteButton.Tag = index;
            deleteButton.MouseLeftButtonDown += DeleteImage_Click;

            grid.Children.Add(deleteButton);

            cell.Child = grid;
            return cell;
        }

        /// <summary>
        /// Builds a placeholder cell with upload and paste buttons; a click anywhere else on the
        /// cell also opens the file dialog through EmptyCell_Click.
        /// </summary>
        private Border CreateEmptyCell(int index)
        {
            Border cell = new Border
            {
                BorderThickness = new System.Windows.Thickness(0),
                CornerRadius = new System.Windows.CornerRadius(5),
                Margin = new System.Windows.Thickness(5),
                Background = ThemeUtils.getSolidColorBrush("SCB_2"),
                Cursor = System.Windows.Input.Cursors.Hand // 设置整个格子的鼠标样式
            };

            Grid grid = new Grid();

            System.Windows.Shapes.Rectangle dashedBorder = new System.Windows.Shapes.Rectangle
            {
                Stroke = ThemeUtils.getSolidColorBrush("SCB_3"),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                RadiusX = 5,
                RadiusY = 5,
                Fill = ThemeUtils.getSolidColorBrush("SCB_2"),
                IsHitTestVisible = false
            };
            grid.Children.Add(dashedBorder);

            StackPanel panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            System.Windows.Controls.TextBlock referenceText = new System.Windows.Controls.TextBlock
            {
                Text = AIDesktopTools.Utils.LanguageManager.GetString("Edit_RefImageOptional"),
                FontSize = 13.5,
                Foreground = ThemeUtils.getSolidColorBrush("SCB_7"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 0, 15), // 文字和按钮组的垂直间距
            };
            panel.Children.Add(referenceText);

            // 创建包含两个按钮的水平面板
            StackPanel buttonPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            // --- 上传按钮 ---
            Border uploadButton = new Border
            {
                Width = 28,
                Height = 28,
                Margin = new System.Windows.Thickness(0, 0, 8, 0), // 两个图标之间的间距
                BorderBrush = ThemeUtils.getSolidColorBrush("SCB_3"),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(4),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = AIDesktopTools.Utils.LanguageManager.GetString("Edit_UploadImage"), // "上传图片"
                Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("HoverBorderStyle1")
            };
            System.Windows.Controls.Image uploadImage = new System.Windows.Controls.Image
            {
                Width = 14,
                Height = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Source = (System.Windows.Media.Imaging.BitmapImage)System.Windows.Application.Current.FindResource("upload_2")
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(uploadImage, System.Windows.Media.BitmapScalingMode.HighQuality);
            uploadButton.Child = uploadImage;

            // 事件处理挂载到点击的 uploadButton 上
            uploadButton.MouseLeftButtonDown += (s, e) =>
            {
                Btn_Select_Image_PreviewMouseLeftButtonDown(s, e);
                e.Handled = true; // 阻止事件冒泡给父级格子，防止触发两次打开
            };
            buttonPanel.Children.Add(uploadButton);

            // --- 粘贴按钮 ---
            Border pasteButton = new Border
            {
                Width = 28,
                Height = 28,
                BorderBrush = ThemeUtils.getSolidColorBrush("SCB_3"),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(4),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = AIDesktopTools.Utils.LanguageManager.GetString("Edit_PasteFromClipboard"), // "从剪贴板粘贴"
                Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("HoverBorderStyle1")
            };
            System.Windows.Controls.Image pasteImage = new System.Windows.Controls.Image
            {
                Width = 14,
                Height = 14,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Source = (System.Windows.Media.Imaging.BitmapImage)System.Windows.Application.Current.FindResource("clipboard")
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(pasteImage, System.Windows.Media.BitmapScalingMode.HighQuality);
            pasteButton.Child = pasteImage;

            // 事件处理挂载到点击的 pasteButton 上
            pasteButton.MouseLeftButtonDown += (s, e) =>
            {
                Btn_Patse_Image_PreviewMouseLeftButtonDown(s, e);
                e.Handled = true;
            };
            buttonPanel.Children.Add(pasteButton);

            panel.Children.Add(buttonPanel);

            // 底部提示文字
            System.Windows.Controls.TextBlock descText = new System.Windows.Controls.TextBlock
            {
                Width = 180,
                Margin = new System.Windows.Thickness(0, 10, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                FontSize = 11,
                Foreground = ThemeUtils.getSolidColorBrush("SCB_7"),
                Text = AIDesktopTools.Utils.LanguageManager.GetString("Edit_DragDropHint"), // "拖拽文件到此区域，也可以点击或粘贴上传"
                TextAlignment = System.Windows.TextAlignment.Center
            };
            panel.Children.Add(descText);

            grid.Children.Add(panel);
            cell.Child = grid;

            // 格子级别的点击事件，处理用户点击空白处
            cell.MouseLeftButtonDown += EmptyCell_Click;

            return cell;
        }

        /// <summary>
        /// Removes the file at the tag's position and rebuilds the grid; an out-of-range tag is
        /// ignored. The event is marked handled in every case, so the click stays on the delete
        /// button.
        /// </summary>
        private void DeleteImage_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag != null)
            {
                int index = (int)element.Tag;
                if (index >= 0 && index < selectedImageFiles.Count)
                {
                    selectedImageFiles.RemoveAt(index);
                    UpdateImageGrid();
                }
            }
            e.Handled = true;
        }

        private void EmptyCell_Click(object sender, MouseButtonEventArgs e)
        {
            Btn_Select_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        /// <summary>
        /// Refuses at the limit before the dialog opens. A chosen file goes through AddImages and
        /// is then also stored in the static MoreDetail.from_selected_upfile that doInit reads,
        /// whether or not AddImages kept it.
        /// </summary>
        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (selectedImageFiles.Count >= MAX_IMAGES)
            {
                MessageBoxUtils.Info(string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_MaxImagesReached"), MAX_IMAGES), null);
                return;
            }

            AIDesktopTools.Utils.FileUtils.OpenFileSelect((isSelected, filename) =>
            {
                if (isSelected == true)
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
                MessageBoxUtils.Info(string.Format(AIDesktopTools.Utils.LanguageManager.GetString("Edit_MaxImagesReached"), MAX_IMAGES), null);
                return;
            }

            // The SysUtils.PasteImage result is used only when it is non-null and names an
            // existing file; otherwise the click does nothing.
            string pastePath = SysUtils.PasteImage();
            if (pastePath != null && File.Exists(pastePath))
            {
                AddImages(new string[] { pastePath });
            }
        }

        /// <summary>
        /// A right-click here is consumed and forwarded, through ElementController, as a click on
        /// the paste button.
        /// </summary>
        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(this.Btn_Patse_Image);
        }

        #endregion

        private void Img_ClearText_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.TB_Prompt.Text = "";
        }

        /// <summary>
        /// Makes one file the only reference image and updates the field, the static handoff and
        /// the grid. The grid rebuild touches WPF controls, so it goes through SysUtils.RunOnMain.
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

        public BitmapSource getGenImage()
        {
            return genImageCache;
        }

        /// <summary>
        /// Reads the Tag of the selected compact aspect-ratio item. With no control, no selection
        /// or no Tag, it falls back to "auto".
        /// </summary>
        public string GetAspectRatio()
        {
            if (CB_AspectRatioCompact != null)
            {
                var selected = CB_AspectRatioCompact.SelectedItem as System.Windows.Controls.ComboBoxItem;
                if (selected != null && selected.Tag != null)
                {
                    return selected.Tag.ToString();
                }
            }
            return "auto";
        }

        public string GetPrompt()
        {
            // Null-safe and trimmed, so a prompt of only spaces comes back empty and doGen rejects
            // it.
            return TB_Prompt?.Text?.Trim() ?? "";
        }

        public List<string> GetSelectedImageFiles()
        {
            // Returns a new list, so callers can change it without altering the selection.
            return selectedImageFiles.ToList<string>();
        }

        /// <summary>
        /// The counter is bumped first, so any callback still in flight returns early even if
        /// CancelQuery does not stop it.
        /// </summary>
        public void CancelGen()
        {
            currentRunId++;
            gptImage2API?.CancelQuery();
        }

        // GPT Image 2 生图任务
        public async void doGen()
        {
            // An empty prompt ends the run before the counter or the progress timer are touched,
            // and resets the run button.
            string prompt = GetPrompt();
            if (string.IsNullOrWhiteSpace(prompt))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error(LanguageManager.GetString("Edit_PleaseEnterPrompt"), null);
                return;
            }

            // 从工具栏获取分辨率和质量设置
            string resolution_tier = moreDetail.GetGptImage2Resolution();
            string quality = moreDetail.GetGptImage2Quality();
            string aspect_ratio = GetAspectRatio();

            // The image list is copied, so changes made in the grid during the awaited
            // preprocessing do not alter what this run sends. The first copied image becomes the
            // before image of the result.
            var images_holder = selectedImageFiles.ToList<string>();
            runPromptSnapshot = prompt;
            runOriginalInputSnapshot = images_holder.Count > 0 ? images_holder[0] : "";

            // The run number is taken before the await, so a CancelGen or a new doGen during
            // preprocessing also makes this run's later callbacks stale.
            int submitRunId = ++currentRunId;
            // Progress starts before preprocessing, which is why the failure path below has to
            // stop it.
            moreDetail.C_MD_MoreDetail.startProgressTimer(150);
            Dictionary<string, object> _FILE_ = null;

            if (images_holder.Count > 0)
            {
                try
                {
                    // Each prepared item maps to a form key built from its Index, with its ready
                    // file path as the value; for example, Index 0 and 1 become "images[0]" and
                    // "images[1]".
                    var prepared = await ImageUploadPreprocessor.PrepareAsync(images_holder, MAX_LONG_SIDE, "temp_gpt_image2_img");
                    _FILE_ = prepared.ToDictionary(item => $"images[{item.Index}]", item => (object)item.ReadyPath);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("❌ GPT Image 2 预处理失败: " + ex.Message);
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    // An InvalidOperationException message is shown to the user as is. Any other
                    // failure shows a generic message, and its detail goes only to the trace.
                    MessageBoxUtils.Error(ex is InvalidOperationException ? ex.Message : "图片预处理失败，请稍后重试", null);
                    return;
                }
            }

            // "_FILE_" is present only when there are prepared images, so a prompt-only run sends
            // text fields alone. Resolution is fixed to "auto" and one image is requested, while
            // the tier and quality come from the owner's toolbar.
            var json_obj = new Dictionary<string, object>();
            if (_FILE_ != null && _FILE_.Count > 0)
                json_obj["_FILE_"] = _FILE_;
            json_obj["prompt"] = prompt;
            json_obj["resolution_tier"] = resolution_tier;
            json_obj["resolution"] = "auto";
            json_obj["quality"] = quality;
            json_obj["num_images"] = 1;
            json_obj["aspect_ratio"] = aspect_ratio;

            gptImage2API.resetQueryCount();

            gptImage2API.predictions(json_obj, (ResponseData respData) =>
            {
                // Stale-response guard, the same check that queryTask and doDownImage make.
                if (submitRunId != currentRunId)
                {
                    return;
                }

                Trace.WriteLine(respData.RawData);
                if (!respData.IsError())
                {
                    // The job id is read from msg.id and, when that is empty, from msg.request_id.
                    // If neither is present, the run ends with a task error.
                    task_id = respData.GetString("msg.id");
                    if (string.IsNullOrEmpty(task_id))
                        task_id = respData.GetString("msg.request_id");

                    if (!string.IsNullOrEmpty(task_id))
                    {
                        queryTask(submitRunId);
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
                    // Falls back to the generic task error text when the response carries no error
                    // info.
                    string errorInfo = respData.GetErrorInfo();
                    if (string.IsNullOrEmpty(errorInfo))
                        errorInfo = LanguageManager.GetString("Edit_TaskError");
                    MessageBoxUtils.Error(errorInfo, null);
                }
            });
        }

        // 查询任务状态
        private void queryTask(int submitRunId)
        {
            // Queries with the shared task_id field set by the predictions callback, and checks
            // each answer against the run number before acting on it.
            gptImage2API.query(task_id, (ResponseData respData) =>
            {
                if (submitRunId != currentRunId)
                {
                    return;
                }

                if (!respData.IsError())
                {
                    string imgUrl = ExtractResultUrl(respData);
                    if (!string.IsNullOrEmpty(imgUrl))
                    {
                        current_img_url = imgUrl;

                        // The download target is cache\images under the app root with a random
                        // 16-digit name and a .jpg extension. The directory is created first so
                        // the download has somewhere to write.
                        string prefix = SysUtils.GetAppRootPath() + "cache\\images";
                        FileUtils.CreateDirectory(prefix);
                        prefix = prefix + "\\" + ComUtils.GenRandNumString(16) + ".jpg";

                        doDownImage(imgUrl, prefix, submitRunId);
                    }
                    else
                    {
                        // A successful response with no usable URL ends the run and tells the
                        // user; the message box is shown through SysUtils.RunOnMain.
                        Trace.WriteLine("⚠ GPT Image 2 query: succeeded 但响应无可用 URL: " + respData.RawData);
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                        SysUtils.RunOnMain(() =>
                        {
                            MessageBoxUtils.Error("任务已完成但未取到结果链接，请稍后在历史中查看或联系客服", null);
                        });
                    }
                }
                else
                {
                    // An error response only resets the button and progress; no message is shown
                    // here.
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                }
            });
        }

        /// <summary>
        /// 从 query 响应里抽出结果图 URL。按优先级尝试: output → outputs[0] → all_images[0]，
        /// 返回第一个非空值。任一字段缺失或结构不符不会阻断其它候选的尝试。
        /// </summary>
        private string ExtractResultUrl(ResponseData respData)
        {
            // 1) msg.output 字符串
            string url = respData.GetString("msg.output");
            if (!string.IsNullOrEmpty(url))
                return url;

            // 2) msg.outputs / msg.all_images 数组首项
            var arrFields = new[] { "msg.outputs", "msg.all_images" };
            foreach (var field in arrFields)
            {
                try
                {
                    var arr = respData.GetArray(field);
                    if (arr != null && arr.Count > 0)
                    {
                        // The first element is turned into a string; an empty result moves on to
                        // the next field instead of returning.
                        var first = arr[0]?.ToString();
                        if (!string.IsNullOrEmpty(first))
                            return first;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"⚠ ExtractResultUrl 解析 {field} 异常: {ex.Message}");
                }
            }

            // An empty string means no candidate held a value, and queryTask treats it as the
            // no-URL case.
            return "";
        }

        // 下载生成的图片
        private void doDownImage(string img_url, string file_path, int submitRunId)
        {
            // The callback is async because writing history awaits a background task.
            gptImage2API.downloadImg(img_url, file_path, async (ResponseData respData) =>
            {
                if (submitRunId != currentRunId)
                {
                    return;
                }

                if (!respData.IsError())
                {
                    // The button and progress are reset before the history work, so the UI is
                    // released even if saving is slow or fails.
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();

                    // The snapshots are copied to locals before the await, so the history entry
                    // keeps this run's values even if a new doGen overwrites the fields in the
                    // meantime.
                    string promptSnapshot = runPromptSnapshot;
                    string originalInput = runOriginalInputSnapshot;

                    try
                    {
                        // The file copy runs on a worker thread. If the run had an input image
                        // that still exists, it is copied into cache\GptImage2 under a random name
                        // and the description points at that copy; otherwise the description uses
                        // the "无" placeholder.
                        string jsondesc = await Task.Run(() => 
                        {
                            var copyPath = "";
                            if (!string.IsNullOrEmpty(originalInput) && File.Exists(originalInput))
                            {
                                string originalHistoryDir = Path.Combine(SysUtils.GetAppRootPath(), "cache", "GptImage2");
                                FileUtils.CreateDirectory(originalHistoryDir);
                                copyPath = Path.Combine(originalHistoryDir, $"{ComUtils.GenRandNumString(16)}.jpg");
                                File.Copy(originalInput, copyPath);
                            }

                            var desc_json = new JObject
                            {
                                ["gen_type"] = "GptImage2API",
                                ["desc"] = "GPT Image 2\n\n原图:\n\n" + (copyPath.Length > 0 ? copyPath : "无") + "\n\n提示词: " + promptSnapshot
                            };
                            return desc_json.ToString();
                        });

                        // SaveImages receives the description that names the copy.
                        // EditHistoryStore receives the user's original input path, the result
                        // path and the prompt.
                        SaveImages.AddAndSaveImageItem(file_path, jsondesc);
                        AIDesktopTools.Utils.EditHistoryStore.AddHistory(
                            originalInput, file_path, promptSnapshot, "GptImage2API", "GPT Image 2");
                        Trace.WriteLine("✓ GPT Image 2 本地历史保存成功: " + file_path);
                    }
                    catch (Exception ex)
                    {
                        // If the copy throws, neither save runs. Errors are only traced, and the
                        // result below is still shown.
                        Trace.WriteLine("❌ GPT Image 2 历史记录保存失败: " + ex.Message);
                    }

                    // The downloaded file is cached for getGenImage and shown against the original
                    // input in the compare view, which also receives this control.
                    genImageCache = ImageUtils.getImageSource(file_path);
                    moreDetail.C_MD_MoreDetail.setCompareImages(originalInput, file_path, this);
                }
                else
                {
                    // A failed download shows the message first, then resets the button and
                    // progress.
                    MessageBoxUtils.Error(AIDesktopTools.Utils.LanguageManager.GetString("Edit_DownloadFailed"), null);
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                }
            });

        }
    }
}
