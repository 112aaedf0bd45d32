/*
 * Topmost window that previews one generated image and can be resized from its corners and edges,
 * keeping the image's aspect ratio and a minimum size. SetPreviewImage copies the image and its
 * rendered size from an Image control and derives the ratio and the minimum width and height that
 * every resize handler clamps to. The copy, generate and save buttons act on the image or forward
 * to the owning MainWindow's M_WindowRender. Escape or a double-click shows the main window again
 * and closes this one. setMainWindow must be called before SetPreviewImage or any button, because
 * all of them dereference mainWindow.
 */
using AIDesktopTools.Elements;
using AIDesktopTools.Utils;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// PreviewSingleWindow.xaml 的交互逻辑
    /// </summary>
    public partial class PreviewSingleWindow : Window
    {
        private MainWindow mainWindow;
        /// <summary>
        /// Stays 1 until SetPreviewImage computes the real width-to-height ratio.
        /// </summary>
        private double aspectRatio = 1;
        private double initWidth = 1;
        // 顶部栏按下标记
        private bool tophead_area = false;
        private bool isFullScreen = false;
        private double initHeight;
        public PreviewSingleWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Registered on the whole window, so releasing the left button anywhere in it ends the
            // top-bar drag and saves the position.
            Mouse.AddMouseUpHandler(this, topheadWindowStopMove);
            Topmost = true;
        }

        /// <summary>
        /// 顶部栏MouseDown事件 - 窗口移动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void topheadWindowMove(object sender, MouseButtonEventArgs e)
        {
            //判断按下的按键是不是鼠标左键
            if (e.ChangedButton == MouseButton.Left)
            {
                tophead_area = true;
                //调用DragMove方法
                try
                {
                    DragMove();
                }
                catch(Exception)
                {}
            }
        }

        /// <summary>
        /// 顶部栏MouseUp事件 - 结束窗口移动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void topheadWindowStopMove(object sender, MouseButtonEventArgs e)
        {
            //判断按下的按键是不是鼠标左键
            if (e.ChangedButton == MouseButton.Left && tophead_area)
            {
                tophead_area = false;
                Config.initWinParam(this);
            }
        }

        public void setMainWindow(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
        }
        public void SetPreviewImage(System.Windows.Controls.Image image)
        {
            Img_Preview.Source = image.Source;
            this.Width = image.RenderSize.Width;
            this.Height = image.RenderSize.Height;
            // Example: a 512x256 image gives ratio 2, a minimum width capped at 156 and a minimum
            // height of 78; a 300x600 image gives ratio 0.5, minimum width 156 and minimum height
            // 312.
            this.aspectRatio = this.Width / this.Height;
            this.initWidth = this.Width;
            // Images narrower than 156 keep their own width as the minimum.
            this.initWidth = this.initWidth > 156.0 ? 156.0 : this.initWidth;
            this.initHeight = this.initWidth / this.aspectRatio;
            // When the render queue is already running, the generate button starts with the pause
            // icon.
            if (mainWindow.M_WindowRender.IsSubmitQueueWorking())
            {
                updateDoGenIcon(true);
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                gotoMainWindow();
            }
        }

        private void gotoMainWindow()
        {
            mainWindow.Show();
            this.Close();
        }

        private void Img_CopyImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The displayed source goes through a Bitmap and back to a BitmapSource before it is
            // put on the clipboard; the result is reported in a message box owned by this window.
            if(SysUtils.TrySetImageToClipboard(ImageUtils.Bitmap2BitmapSource(ImageUtils.ImageControlSourceToBitmap(Img_Preview))))
            {
                MessageBoxUtils.Success("图像已复制到剪贴板",this);
            }
            else
            {
                MessageBoxUtils.Error("复制图片失败，请重试", this);
            }
        }

        private void Img_DoGen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mainWindow.M_WindowRender.doRun();
        }

        public void updateDoGenIcon(bool isRunning)
        {
            String icon_name = isRunning ? "pause_2_transparent_white" : "arrow_left_white";
            // Auto-render forces the pause icon whatever isRunning says.
            icon_name = mainWindow.M_WindowRender.auto_render ? "pause_2_transparent_white" : icon_name;
            Img_DoGen.Source = new BitmapImage(new Uri("\\Resource\\"+ icon_name + ".png", UriKind.RelativeOrAbsolute));
        }

        private void Img_SaveImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mainWindow.M_WindowRender.doSaveImage(true, null, false);
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // A single handler serves all four corner thumbs and tells them apart by reference
            // comparison.
            Thumb thumb = sender as Thumb;
            if (thumb != null)
            {
                double newWidth = Width;
                double newHeight = Height;

                // 获取鼠标移动的增量
                double horizontalChange = e.HorizontalChange;
                double verticalChange = e.VerticalChange;

                // 获取窗口右下角位置
                double windowRight = Left + Width;
                double windowBottom = Top + Height;

                // 根据拖动的手柄调整宽度和高度
                if (thumb == TopLeftThumb || thumb == BottomLeftThumb)
                {
                    // On left-side thumbs, dragging left (a negative change) widens the window.
                    newWidth -= horizontalChange;
                }
                else
                {
                    newWidth += horizontalChange;
                }

                if (thumb == TopLeftThumb || thumb == TopRightThumb)
                {
                    newHeight -= verticalChange;
                }
                else
                {
                    newHeight += verticalChange;
                }

                // 设置最小宽度和高度，保持缩放比例
                newWidth = Math.Max(newWidth, initWidth);
                // Both candidate sizes are clamped to the minimum computed in SetPreviewImage.
                newHeight = Math.Max(newHeight, initHeight);

                // 根据长宽比调整窗口大小
                if (aspectRatio >= 1) // 横大于竖
                {
                    // Landscape or square images let width drive the resize, so a purely vertical
                    // drag has no effect. Example: ratio 2, width 300, right thumb dragged +20
                    // gives 320x160.
                    Width = newWidth;
                    Height = newWidth / aspectRatio;
                }
                else // 竖大于横
                {
                    // Portrait images let height drive the resize, and width follows from the
                    // ratio.
                    Height = newHeight;
                    Width = newHeight * aspectRatio;
                }

                // 调整窗口的位置，确保左上角或右上角不变
                if (thumb == TopLeftThumb)
                {
                    // The top-left thumb keeps the bottom-right corner fixed by moving Left and
                    // Top by the change in size.
                    Left = windowRight - Width;
                    Top = windowBottom - Height;
                }
                else if (thumb == BottomLeftThumb)
                {
                    // The bottom-left handle anchors the top-right corner, so the window grows
                    // down and to the left.
                    Left = windowRight - Width;
                }
                else if (thumb == TopRightThumb)
                {
                    // The top-right thumb keeps the bottom-left corner fixed, so only Top moves.
                    Top = windowBottom - Height;
                }

            }
        }

        private void LeftGrip_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // The left grip moves Left and Top by the same raw change, so the window shifts
            // diagonally. Width is clamped at initWidth when shrinking, but the position still
            // moves by the full change.
            double change = e.HorizontalChange;
            double tempWidth = this.ActualWidth - change;


            if (change > 0) // 缩小
            {
                this.Width = tempWidth <= this.initWidth ? this.initWidth : tempWidth;
                this.Left += change;
                this.Top += change;
            }
            else
            {
                // Growing has no upper bound.
                this.Width = tempWidth;
                this.Left +=  change;
                this.Top +=  change;
            }

            // 保持宽高比
            this.Height = this.Width / this.aspectRatio;
        }

        private void RightGrip_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Left stays put, so only the right edge moves. Example: ActualWidth 200 and change
            // -60 give a temporary width of 140, which is below 156 and is clamped to 156.
            double change = e.HorizontalChange;
            double tempWidth = this.ActualWidth + change;

            if (change < 0) // 缩小
            {
                this.Width = tempWidth <= this.initWidth ? this.initWidth : tempWidth;
            }
            else
            {
                this.Width = tempWidth;
            }

            // 保持宽高比
            this.Height = this.Width / this.aspectRatio;
        }

        private void TopGrip_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Top is not adjusted, so the size change appears at the bottom edge, and width
            // follows the new height.
            double change = e.VerticalChange;
            double tempHeight = this.ActualHeight - change;

            if (change > 0) // 缩小
            {
                this.Height = tempHeight <= this.initHeight ? this.initHeight : tempHeight;
            }
            else
            {
                this.Height = tempHeight;
            }

            // 保持宽高比
            this.Width = this.Height * this.aspectRatio;
        }

        private void BottomGrip_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Mirrors the top grip: dragging down (a positive change) grows the window, and
            // shrinking stops at initHeight.
            double change = e.VerticalChange;
            double tempHeight = this.ActualHeight + change;

            if (change < 0) // 缩小
            {
                this.Height = tempHeight <= this.initHeight ? this.initHeight : tempHeight;
            }
            else
            {
                this.Height = tempHeight;
            }

            // 保持宽高比
            this.Width = this.Height * this.aspectRatio;
        }

        private void Img_Preview_DoubleClick(object sender, EventArgs e)
        {
            gotoMainWindow();
        }
    }
}
