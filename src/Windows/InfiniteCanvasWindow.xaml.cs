/*
 * Hosts a Nodify canvas of image cards and keeps its tiled dot-grid background in step with the
 * view model's zoom and grid size, and with every broadcast message. Keyboard shortcuts, file
 * drops and card clicks are passed to the CanvasViewModel. The prompt dialog returns text and a
 * resolution, which go to GenerateImage. The broadcaster subscription is made in the constructor,
 * the view-model subscription in Loaded, and both are removed in Unloaded. The title-bar handlers
 * cover dragging, pinning, minimize/maximize, closing and switching the theme.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIDesktopTools.DataItems;
using Nodify;

namespace AIDesktopTools.Windows
{
    public partial class InfiniteCanvasWindow : Window
    {
        /// <summary>
        /// The one view model, also set as DataContext, so XAML bindings and these handlers read
        /// and change the same state.
        /// </summary>
        private CanvasViewModel _viewModel;

        public InfiniteCanvasWindow()
        {
            InitializeComponent();
            _viewModel = new CanvasViewModel();
            this.DataContext = _viewModel;
            this.Loaded += InfiniteCanvasWindow_Loaded;
            this.Unloaded += InfiniteCanvasWindow_Unloaded;
            // 监听全局主题广播，以便在主题切换时实时更新底层 DotGrid 颜色
            AIDesktopTools.Extends.MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        private void InfiniteCanvasWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Gives the window keyboard focus on load, so Escape, Delete and the Ctrl shortcuts
            // reach the key handler without a click first.
            Keyboard.Focus(this);
            UpdateDotGridBackground();
            // Attached only after the first background is drawn, and detached again in Unloaded.
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these two properties lead to a redraw; other view-model changes leave the
            // background as it is.
            if (e.PropertyName == nameof(CanvasViewModel.ViewportZoom) || e.PropertyName == nameof(CanvasViewModel.GridCellSize))
            {
                UpdateDotGridBackground();
            }
        }

        /// <summary>
        /// Builds one square tile gridCell units wide: an SCB_2 fill with a dot of radius 1.5 at
        /// its center. For example, a GridCellSize of 20 gives a 20×20 tile with the dot at
        /// (10,10), and the brush repeats that tile across the whole canvas.
        /// </summary>
        private void UpdateDotGridBackground()
        {
            double gridCell = _viewModel.GridCellSize;
            // Keeps SCB_10's RGB but sets alpha to 80 of 255 so the dots stay faint. The Gray
            // fallback only covers a resource that is not a SolidColorBrush, because FindResource
            // throws when the key is missing.
            Color dotColor = (FindResource("SCB_10") as SolidColorBrush)?.Color ?? Colors.Gray;

            GeometryDrawing geometryDrawing = new GeometryDrawing()
            {
                Geometry = new EllipseGeometry(new Point(gridCell / 2.0, gridCell / 2.0), 1.5, 1.5),
                Brush = new SolidColorBrush(Color.FromArgb(80, dotColor.R, dotColor.G, dotColor.B))
            };

            // 叠加背板颜色 SCB_2
            SolidColorBrush scb2 = FindResource("SCB_2") as SolidColorBrush;
            DrawingGroup drawingGroup = new DrawingGroup();
            // The backing rectangle is added before the dot because a DrawingGroup draws its
            // children in order, so the dot lands on top.
            drawingGroup.Children.Add(new GeometryDrawing(scb2, null, new RectangleGeometry(new Rect(0, 0, gridCell, gridCell))));
            drawingGroup.Children.Add(geometryDrawing);

            // Absolute viewport units make each tile exactly gridCell device-independent pixels,
            // not a fraction of the canvas size.
            DrawingBrush finalBrush = new DrawingBrush()
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, gridCell, gridCell),
                ViewportUnits = BrushMappingMode.Absolute,
                Drawing = drawingGroup
            };

            // Each call swaps in a new brush, so resource colors changed by a theme switch show up
            // on the next redraw.
            DotGridCanvas.Background = finalBrush;
        }

        private void InfiniteCanvasWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            AIDesktopTools.Extends.MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
            _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        private void MsgBroadcaster_MsgReceived(object sender, AIDesktopTools.Extends.MsgBroadcaster.MsgEventArgs e)
        {
            // Any message, whatever its content, triggers a redraw. Invoke runs the redraw on the
            // UI thread and blocks the raising thread until it finishes.
            this.Dispatcher.Invoke(() =>
            {
                UpdateDotGridBackground();
            });
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
            else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
            {
                _viewModel.PasteImageCommand.Execute(null);
            }
            else if (e.Key == Key.Delete)
            {
                _viewModel.DeleteSelectedCommand.Execute(null);
            }
            else if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // 全选画布上的所有卡片
                foreach (var item in _viewModel.ImageItems)
                {
                    // Sets both the card flag and the collection; the Contains check keeps
                    // already-selected cards from being added twice.
                    item.IsSelected = true;
                    if (!_viewModel.SelectedItems.Contains(item))
                    {
                        _viewModel.SelectedItems.Add(item);
                    }
                }
            }
        }

        private void Canvas_DragEnter(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only for file lists. Marking the event handled stops other
            // drag handlers from overriding this effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Same rule as DragEnter, repeated because Effects is asked for again on every move.
        /// </summary>
        private void Canvas_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void Canvas_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // 计算拖拽落点在画布中的世界坐标 (Nodify Canvas 逻辑)
                    Point dropPosition = e.GetPosition(Canvas_Editor);
                    // Turns the screen point into a world point: divide by the zoom, then add the
                    // viewport origin. A drop at (200,100) with zoom 2 and location (50,-30) gives
                    // (150,20).
                    Point worldPos = new Point(
                        dropPosition.X / _viewModel.ViewportZoom + _viewModel.ViewportLocation.X,
                        dropPosition.Y / _viewModel.ViewportZoom + _viewModel.ViewportLocation.Y);

                    _viewModel.AddImagesFromDrop(files, worldPos);
                }
            }
            // Handled is set even for non-file data, so the drop never bubbles further.
            e.Handled = true;
        }

        private void ImageItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is CanvasImageItem item)
            {
                // Only a double-click on a card that is not loading is consumed. Single clicks
                // stay unhandled so other handlers can still select or drag.
                if (e.ClickCount >= 2 && !item.IsLoading)
                {
                    OpenPromptDialog(item);
                    e.Handled = true;
                }
            }
        }

        private void ImageItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is CanvasImageItem item)
            {
                // A new menu is built on each right-click. Its enabled states are worked out once,
                // when it opens, and the lambdas capture this particular card.
                var menu = new ContextMenu();

                var miGenerate = new MenuItem() { Header = AIDesktopTools.Utils.LanguageManager.GetString("Canvas_AIGenerate") };
                miGenerate.Click += (s, args) => OpenPromptDialog(item);
                // Generation needs an image path and no job already running on the card.
                miGenerate.IsEnabled = !item.IsLoading && !string.IsNullOrEmpty(item.ImagePath);
                menu.Items.Add(miGenerate);

                menu.Items.Add(new Separator());

                var miOpenFolder = new MenuItem() { Header = AIDesktopTools.Utils.LanguageManager.GetString("Canvas_OpenFolder") };
                miOpenFolder.Click += (s, args) =>
                {
                    if (!string.IsNullOrEmpty(item.ImagePath))
                    {
                        AIDesktopTools.Utils.FileUtils.OpenFolderAndSelectFile(item.ImagePath);
                    }
                };
                miOpenFolder.IsEnabled = !string.IsNullOrEmpty(item.ImagePath);
                menu.Items.Add(miOpenFolder);

                var miDelete = new MenuItem() { Header = AIDesktopTools.Utils.LanguageManager.GetString("Canvas_Delete") };
                miDelete.Click += (s, args) =>
                {
                    // The card is removed from both collections so the selection never keeps a
                    // deleted card.
                    _viewModel.ImageItems.Remove(item);
                    _viewModel.SelectedItems.Remove(item);
                };
                menu.Items.Add(miDelete);

                menu.IsOpen = true;
                e.Handled = true;
            }
        }

        private void OpenPromptDialog(CanvasImageItem item)
        {
            // Checked again because the card may have started loading after the menu or click
            // decided to call here.
            if (item == null || item.IsLoading) return;
            var dialog = new AIDesktopTools.Modules.Dialogs.CanvasPromptDialog();
            dialog.Owner = this;
            if (dialog.ShowDialog() == true)
            {
                string prompt = dialog.PromptText;
                string res = dialog.SelectedResolution;
                // If the prompt is empty or only whitespace, OK is treated like Cancel; the
                // resolution string is passed on unchecked.
                if (!string.IsNullOrWhiteSpace(prompt))
                {
                    _viewModel.GenerateImage(item, prompt, res);
                }
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
            }
            else
            {
                // DragMove only works while the left button is down, which holds inside this
                // handler.
                this.DragMove();
            }
        }

        private void TitleBar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) { }

        private void Btn_Pin_Click(object sender, RoutedEventArgs e)
        {
            this.Topmost = !this.Topmost;
        }

        private void Btn_Minimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void Btn_Maximize_Click(object sender, RoutedEventArgs e)
        {
            ToggleMaximize();
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ToggleMaximize()
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
            }
            else
            {
                this.WindowState = WindowState.Maximized;
            }
        }

        private void Btn_SwitchToMain_Click(object sender, RoutedEventArgs e)
        {
            // Switching back just closes this canvas window.
            Close();
        }

        private void PromptUploadImage_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            // Each filter entry is a label followed by its patterns. With multiselect on, every
            // chosen file becomes a prompt image, in the order the dialog returns them.
            ofd.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp|所有文件|*.*";
            ofd.Multiselect = true;
            ofd.Title = "选择图片";
            if (ofd.ShowDialog() == true)
            {
                foreach (string p in ofd.FileNames)
                {
                    _viewModel.AddPromptImage(p);
                }
            }
        }

        private void Btn_ThemeSwitch_Click(object sender, RoutedEventArgs e)
        {
            string currentTheme = AIDesktopTools.Utils.Config.get().Theme;
            // The comparison is case-sensitive: only the exact value "Dark" switches to Light, and
            // any other value switches to Dark.
            string nextTheme = currentTheme.Equals("Dark") ? "Light" : "Dark";
            AIDesktopTools.Utils.Config.get().Theme = nextTheme;
            // The choice is saved before it is applied, so the setting is kept even if UpdateTheme
            // fails.
            AIDesktopTools.Utils.Config.save();
            AIDesktopTools.Utils.SysUtils.UpdateTheme(nextTheme);
        }
    }
}
