/*
 * Draws selection marks over a displayed base image and turns them into bitmaps for further
 * processing. A transparent child canvas takes the mouse input: a press starts a freehand Path or
 * a Rectangle according to OpMethod, moves extend it, and release closes it; earlier marks are
 * cleared first unless EnableMultiCount is set. On resize, marks are remapped from the image's old
 * on-screen box to its new one. After SetBaseImage, the export methods map canvas coordinates to
 * image pixels to build a crop, a black-and-white mask, or the image with outlines, keeping the
 * latest crop and mask in fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using AIDesktopTools.Elements;
using AIDesktopTools.Utils;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace AIDesktopTools.Elements
{
    /// <summary>
    /// Derives from Canvas and holds a single child of its own, the overlay canvas, which in turn
    /// holds every drawn mark; the base Image is only referenced through SetBaseImage.
    /// </summary>
    public class CustomCanvasControl : Canvas
    {
        /// <summary>
        /// Child canvas that receives all mouse input and holds every drawn Path and Rectangle, so
        /// clearing its children removes all marks at once.
        /// </summary>
        private Canvas _overlayCanvas;
        /// <summary>
        /// Overlay position where the current drag began; rectangle drags measure from it, and the
        /// resize remap moves it along with the marks.
        /// </summary>
        private Point _startPoint;
        /// <summary>
        /// Freehand path being drawn or, after mouse up, the last one drawn; the export methods
        /// read it in Random mode.
        /// </summary>
        private Path _currentPath;
        /// <summary>
        /// Points of the freehand stroke in progress, in overlay coordinates; the path figure is
        /// rebuilt from them on every move and again on mouse up.
        /// </summary>
        private List<Point> _points = new List<Point>();
        /// <summary>
        /// Fill applied to finished marks unless OutlineOnly is set; alpha 128 of 255 keeps the
        /// image visible underneath.
        /// </summary>
        private Brush _fillBrush = new SolidColorBrush(Color.FromArgb(128, 15, 158, 213));
        private Brush _strokeBrush =  ColorUtils.getBrush("#0f9ed5");
        /// <summary>
        /// Rectangle being dragged or, after mouse up, the last one drawn; the export methods read
        /// it in Rect mode.
        /// </summary>
        private Rectangle _currentRect;

        /// <summary>
        /// Displayed image the marks refer to; its Source supplies pixel sizes and its layout
        /// supplies the mapping from canvas to image coordinates.
        /// </summary>
        private Image _baseImage;

        /// <summary>
        /// Read at mouse up when a mark is finished, so changing it later does not alter marks that
        /// already have their fill.
        /// </summary>
        public static readonly DependencyProperty OutlineOnlyProperty =
            DependencyProperty.Register(
                nameof(OutlineOnly),
                typeof(bool),
                typeof(CustomCanvasControl),
                new PropertyMetadata(false)); // 默认 false=填充模式


        public bool OutlineOnly
        {
            get { return (bool)GetValue(OutlineOnlyProperty); }
            set { SetValue(OutlineOnlyProperty, value); }
        }


        /// <summary>
        /// Selects which shape a drag creates and which marks the export methods read; the default
        /// Random means freehand paths.
        /// </summary>
        public static readonly DependencyProperty OpMethodProperty =
            DependencyProperty.Register(
                "OpMethod",
                typeof(OperationMethod),
                typeof(CustomCanvasControl),
                new PropertyMetadata(OperationMethod.Random));

        public OperationMethod OpMethod
        {
            get => (OperationMethod)GetValue(OpMethodProperty);
            set => SetValue(OpMethodProperty, value);
        }


        /// <summary>
        /// Read on each mouse down: when false the overlay is cleared before a new mark starts, so
        /// only one mark exists at a time.
        /// </summary>
        public static readonly DependencyProperty EnableMultiCountProperty =
            DependencyProperty.Register(
                "EnableMultiCount",
                typeof(bool),
                typeof(CustomCanvasControl),
                new PropertyMetadata(false));

        /// <summary>
        /// 是否允许多选Mask
        /// </summary>
        public bool EnableMultiCount
        {
            get => (bool)GetValue(EnableMultiCountProperty);
            set => SetValue(EnableMultiCountProperty, value);
        }


        /// <summary>
        /// Random draws a freehand closed path, Rect draws an axis-aligned rectangle.
        /// </summary>
        public enum OperationMethod
        {
            Random,
            Rect
        }

        // 跟踪画布尺寸变化：用于在改变窗口大小后重新映射已绘制的选区
        private double _prevWidth;
        /// <summary>
        /// Both stay zero until the first valid size is seen; a zero value marks that first call,
        /// when nothing is remapped.
        /// </summary>
        private double _prevHeight;

        /// <summary>
        /// Input is hooked to the overlay rather than to this canvas, so all marks live in overlay
        /// coordinates; the overlay has no size until the first SizeChanged sets it.
        /// </summary>
        public CustomCanvasControl()
        {
            _overlayCanvas = new Canvas();
            this.Children.Add(_overlayCanvas);

            // A transparent brush, unlike a null background, makes the empty overlay hit-testable,
            // so presses on blank areas still raise mouse events.
            _overlayCanvas.Background = Brushes.Transparent;

            // 事件绑定到_overlayCanvas
            _overlayCanvas.MouseDown += OnMouseDown;
            _overlayCanvas.MouseMove += OnMouseMove;
            _overlayCanvas.MouseUp += OnMouseUp;

            // 监听尺寸变化
            this.SizeChanged += OnCanvasSizeChanged;
        }

        /// <summary>
        /// Keeps the overlay the same size as the control and remaps marks when the size really
        /// changes. The previous size is stored on every valid call, so each remap goes from the
        /// last seen size to the current one.
        /// </summary>
        private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            var newW = this.ActualWidth;
            var newH = this.ActualHeight;
            // Collapsed or unmeasured sizes are ignored; they would otherwise collapse marks to a
            // point or store a zero previous size.
            if (double.IsNaN(newW) || double.IsNaN(newH) || newW <= 0 || newH <= 0) return;

            // 让覆盖Canvas尺寸跟随
            _overlayCanvas.Width = newW;
            _overlayCanvas.Height = newH;

            // 首次记录，不做映射
            if (_prevWidth <= 0 || _prevHeight <= 0)
            {
                _prevWidth = newW;
                _prevHeight = newH;
                return;
            }

            var oldW = _prevWidth;
            var oldH = _prevHeight;
            // Example: growing from 800×600 to 1000×600 gives scaleX 1.25 and scaleY 1; scaleX is
            // not within 1e-6 of 1, so marks are remapped. These ratios only decide whether to
            // skip.
            var scaleX = newW / oldW;
            var scaleY = newH / oldH;

            // 尺寸几乎没变（例如只触发了微小抖动）则跳过
            if (Math.Abs(scaleX - 1.0) < 1e-6 && Math.Abs(scaleY - 1.0) < 1e-6)
            {
                _prevWidth = newW;
                _prevHeight = newH;
                return;
            }

            // 坐标按 底图旧显示区域→底图新显示区域 映射，
            // 而不是把整张画布当图片做均匀缩放
            ScaleExistingShapes(oldW, oldH, newW, newH);

            _prevWidth = newW;
            _prevHeight = newH;
        }

        /// <summary>
        /// 按"上矩形→下矩形"把已绘制形状的坐标从 oldW×oldH 映射到 newW×newH。
        /// 上矩形 = 底图在旧尺寸下按 Uniform 显示的实际包围盒，
        /// 下矩形 = 底图在新尺寸下按 Uniform 显示的实际包围盒，图形随底图一起移动和缩放
        /// </summary>
        private void ScaleExistingShapes(double oldW, double oldH, double newW, double newH)
        {
            // With a bitmap source the matrix follows the image's Uniform box; without one it
            // scales width and height independently.
            var m = ComputeRemapMatrix(oldW, oldH, newW, newH, (_baseImage?.Source as System.Windows.Media.Imaging.BitmapSource));

            // 遍历Overlay上的图形，同步更新坐标
            foreach (UIElement child in _overlayCanvas.Children)
            {
                // 路径
                if (child is Path path)
                {
                    // Only PathGeometry data is remapped, and within it only LineSegment points,
                    // the only segment kind this control creates.
                    var pathGeo = path.Data as PathGeometry;
                    if (pathGeo != null)
                    {
                        foreach (var fig in pathGeo.Figures)
                        {
                            // Figure points are changed in place, so the displayed path moves
                            // without being rebuilt.
                            fig.StartPoint = m.Transform(fig.StartPoint);
                            foreach (var seg in fig.Segments)
                            {
                                if (seg is LineSegment ls)
                                {
                                    ls.Point = m.Transform(ls.Point);
                                }
                            }
                        }
                    }
                }
                // 矩形
                else if (child is Rectangle rect)
                {
                    // Rectangles are remapped through two opposite corners; the matrix has no
                    // rotation, so the transformed corners still give an axis-aligned box, and
                    // negative sizes are clamped to zero.
                    var left = Canvas.GetLeft(rect);
                    var top = Canvas.GetTop(rect);
                    if (!double.IsNaN(left) && !double.IsNaN(top) && !double.IsNaN(rect.Width) && !double.IsNaN(rect.Height))
                    {
                        var p1 = m.Transform(new Point(left, top));
                        var p2 = m.Transform(new Point(left + rect.Width, top + rect.Height));
                        Canvas.SetLeft(rect, p1.X);
                        Canvas.SetTop(rect, p1.Y);
                        rect.Width = Math.Max(0, p2.X - p1.X);
                        rect.Height = Math.Max(0, p2.Y - p1.Y);
                    }
                }
            }

            // 同步更新正在拖动中的临时点坐标（如果有）
            _startPoint = m.Transform(_startPoint);
            // The stored drag points are remapped too, because a move during a drag rebuilds the
            // path figure from _points and would otherwise snap the path back to the old
            // coordinates.
            for (int i = 0; i < _points.Count; i++)
            {
                _points[i] = m.Transform(_points[i]);
            }
        }

        /// <summary>
        /// 计算"上矩形→下矩形"的坐标映射矩阵
        /// 上矩形 = 底图在 oldW×oldH 格子里按 Uniform 显示的包围盒
        /// 下矩形 = 底图在 newW×newH 格子里按 Uniform 显示的包围盒
        /// baseImg 为 null 时退化为按宽高分别缩放
        /// </summary>
        private static System.Windows.Media.Matrix ComputeRemapMatrix(double oldW, double oldH, double newW, double newH, System.Windows.Media.Imaging.BitmapSource baseImg)
        {
            System.Windows.Media.Matrix m = System.Windows.Media.Matrix.Identity;
            // Identity is returned for non-positive sizes, so marks are left where they are.
            if (oldW <= 0 || oldH <= 0 || newW <= 0 || newH <= 0) return m;
            if (baseImg == null || baseImg.PixelWidth <= 0 || baseImg.PixelHeight <= 0)
            {
                // 没有底图：上下矩形就是各自格子本身，按宽高分别缩放标注
                m.Scale(newW / oldW, newH / oldH);
                return m;
            }
            // The aspect comes from the pixel size, the same ratio GetContentRect uses to find the
            // Uniform box.
            double imgAspect = (double)baseImg.PixelWidth / baseImg.PixelHeight;
            double oldOffX, oldOffY, oldContentW, oldContentH;
            GetContentRect(oldW, oldH, imgAspect, out oldOffX, out oldOffY, out oldContentW, out oldContentH);
            double newOffX, newOffY, newContentW, newContentH;
            GetContentRect(newW, newH, imgAspect, out newOffX, out newOffY, out newContentW, out newContentH);
            if (oldContentW <= 0 || oldContentH <= 0 || newContentW <= 0 || newContentH <= 0)
            {
                m.Scale(newW / oldW, newH / oldH);
                return m;
            }
            // 上矩形 → 下矩形：先平移到上矩形原点，再缩放，再平移到下矩形原点
            m.Translate(-oldOffX, -oldOffY);
            // Matrix.Translate and Scale append, so points are shifted, then scaled, then shifted.
            // Example: image 1600×900, canvas 800×600 shrinking to 400×600; the old box is 800×450
            // at (0,75), the new one 400×225 at (0,187.5); the canvas centre (400,300) goes to
            // (400,225), then (200,112.5), then (200,300), the new centre.
            m.Scale(newContentW / oldContentW, newContentH / oldContentH);
            m.Translate(newOffX, newOffY);
            return m;
        }

        /// <summary>
        /// 返回底图在 Stretch="Uniform" 下真正显示的包围盒
        /// </summary>
        private static void GetContentRect(double cellW, double cellH, double imgAspect, out double offsetX, out double offsetY, out double contentW, out double contentH)
        {
            // Comparing aspects picks the limiting side. Example: cell 800×600 (aspect 1.33) with
            // image aspect 1.78: the image is wider, so the content is 800×450 at offset (0,75). A
            // square image in the same cell gives 600×600 at (100,0).
            double cellAspect = cellW / cellH;
            if (imgAspect >= cellAspect)
            {
                // 图比格子更宽 → 等宽、上下留黑边
                contentW = cellW;
                contentH = cellW / imgAspect;
            }
            else
            {
                // 图比格子更高/更窄 → 等高、左右留黑边
                contentH = cellH;
                contentW = cellH * imgAspect;
            }
            offsetX = (cellW - contentW) / 2.0;
            offsetY = (cellH - contentH) / 2.0;
        }




        public void SetBaseImage(Image baseImage)
        {
            // Only stores the reference; its Source and layout are read later, when an export
            // method runs or the control is resized.
            _baseImage = baseImage;
        }

        /// <summary>
        /// Starts a new mark at the press position; any mouse button starts one, while moves extend
        /// it only when the left button is held.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!EnableMultiCount)
            {
                this.ResetCanvas();
            }

            // Positions are taken relative to the overlay, the same coordinate space the resize
            // remap and the export methods use.
            _startPoint = e.GetPosition(_overlayCanvas);
            _points.Clear();
            _points.Add(_startPoint);

            // The new shape is added at once, so a press without a move leaves an empty path or an
            // unsized rectangle in the overlay.
            if (OpMethod == OperationMethod.Random)
            {
                _currentPath = new Path
                {
                    Stroke = _strokeBrush,
                    StrokeThickness = 2,
                    Data = new PathGeometry()
                };
                _overlayCanvas.Children.Add(_currentPath);
            }
            else if (OpMethod == OperationMethod.Rect)
            {
                _currentRect = new Rectangle
                {
                    Stroke = _strokeBrush,
                    StrokeThickness = 2,
                    Fill = Brushes.Transparent
                };
                Canvas.SetLeft(_currentRect, _startPoint.X);
                Canvas.SetTop(_currentRect, _startPoint.Y);
                _overlayCanvas.Children.Add(_currentRect);
            }
        }

        /// <summary>
        /// Extends the current mark while the left button is held; when no mark of the current mode
        /// has been started, the move is ignored.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var currentPoint = e.GetPosition(_overlayCanvas);

                if (OpMethod == OperationMethod.Random)
                {
                    if (_currentPath == null) return;

                    _points.Add(currentPoint);
                    var pathGeometry = (PathGeometry)_currentPath.Data;
                    // The whole figure is rebuilt from all points on each move, so the cost grows
                    // with stroke length; it stays open until mouse up.
                    var figure = new PathFigure
                    {
                        StartPoint = _points[0],
                        IsClosed = false
                    };

                    for (int i = 1; i < _points.Count; i++)
                    {
                        figure.Segments.Add(new LineSegment(_points[i], true));
                    }

                    pathGeometry.Figures.Clear();
                    pathGeometry.Figures.Add(figure);
                }
                else if (OpMethod == OperationMethod.Rect)
                {
                    if (_currentRect == null) return;

                    // Min and Abs normalise the box so dragging up or left still gives a positive
                    // size. Example: start (100,80), current (60,120) gives left 60, top 80, width
                    // 40, height 40.
                    var left = Math.Min(_startPoint.X, currentPoint.X);
                    var top = Math.Min(_startPoint.Y, currentPoint.Y);
                    var width = Math.Abs(currentPoint.X - _startPoint.X);
                    var height = Math.Abs(currentPoint.Y - _startPoint.Y);

                    _currentRect.Width = width;
                    _currentRect.Height = height;
                    Canvas.SetLeft(_currentRect, left);
                    Canvas.SetTop(_currentRect, top);
                }
            }
        }

        /// <summary>
        /// Finishes the current mark: the freehand figure is closed and filled unless OutlineOnly,
        /// and a rectangle gets its fill. A freehand mark with a single point is left unclosed and
        /// unfilled.
        /// </summary>
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (OpMethod == OperationMethod.Random)
            {
                if (_currentPath != null && _points.Count > 1)
                {
                    var endPoint = e.GetPosition(_overlayCanvas);

                    var pathGeometry = (PathGeometry)_currentPath.Data;
                    var figure = new PathFigure
                    {
                        StartPoint = _points[0],
                        IsClosed = true
                    };

                    // Segments follow the recorded points in order; IsClosed together with the
                    // final segment back to the start closes the outline.
                    foreach (var point in _points)
                    {
                        figure.Segments.Add(new LineSegment(point, true));
                    }

                    // 关闭路径
                    figure.Segments.Add(new LineSegment(_points[0], true));

                    pathGeometry.Figures.Clear();
                    pathGeometry.Figures.Add(figure);

                    if (!OutlineOnly) _currentPath.Fill = _fillBrush;
                }
            }
            else if (OpMethod == OperationMethod.Rect)
            {
                if (_currentRect != null)
                {
                    // Outline-only rectangles keep a transparent fill rather than none, which
                    // keeps their interior hit-testable.
                    _currentRect.Fill = OutlineOnly ? Brushes.Transparent : _fillBrush;
                }
            }
        }

        /// <summary>
        /// Removes every mark from the overlay; the fields holding the current mark are not reset
        /// here.
        /// </summary>
        public void ResetCanvas()
        {
            _overlayCanvas.Children.Clear();
        }


        /// <summary>
        /// Crops the base image to the current mark and stores the result in selectedBitmap. A
        /// freehand mark is cropped to its bounding box and pixels outside the shape are made
        /// transparent; a rectangle is cropped as drawn. If any check fails, selectedBitmap keeps
        /// its previous value.
        /// </summary>
        public void CropSelectedArea()
        {
            if (_baseImage.Source == null) return;

            BitmapSource source = _baseImage.Source as BitmapSource;
            if (source == null) return;

            SysUtils.getDefaultDPI();
            // Canvas pixels are mapped to image pixels through the area the image occupies under
            // uniform stretch, so letterbox margins are taken into account.
            double offX, offY, contentW, contentH;
            GetContentRect(this.ActualWidth, this.ActualHeight, (double)source.PixelWidth / source.PixelHeight, out offX, out offY, out contentW, out contentH);
            // Pixels per displayed unit inside the Uniform box. Example: a 1600×900 image in an
            // 800×600 canvas gives content 800×450 at (0,75) and scale 2 both ways, so canvas
            // point (100,100) maps to pixel (200,50).
            double scaleX = source.PixelWidth / contentW;
            double scaleY = source.PixelHeight / contentH;

            Int32Rect cropRect = Int32Rect.Empty;

            if (OpMethod == OperationMethod.Random && _currentPath != null)
            {
                var pathGeometry = (PathGeometry)_currentPath.Data;
                var bounds = pathGeometry.Bounds;
                if (bounds.IsEmpty) return;

                // The offset is subtracted before scaling, and casting truncates toward zero, so
                // each edge may lose a fraction of a pixel.
                cropRect = new Int32Rect(
                    (int)((bounds.X - offX) * scaleX),
                    (int)((bounds.Y - offY) * scaleY),
                    (int)(bounds.Width * scaleX),
                    (int)(bounds.Height * scaleY));
                if (cropRect.Width <= 0 || cropRect.Height <= 0) return;

                var croppedBitmap = new CroppedBitmap(source, cropRect);

                // The crop is copied into a writable Pbgra32 bitmap so ApplyMask can edit its
                // pixels; 4 bytes per pixel matches the converted pixel array.
                var writeableBitmap = new WriteableBitmap(
                    croppedBitmap.PixelWidth,
                    croppedBitmap.PixelHeight,
                    croppedBitmap.DpiX,
                    croppedBitmap.DpiY,
                    PixelFormats.Pbgra32,
                    null);

                writeableBitmap.Lock();
                writeableBitmap.WritePixels(
                    new Int32Rect(0, 0, croppedBitmap.PixelWidth, croppedBitmap.PixelHeight),
                    GetPixelsFromBitmapSource(croppedBitmap),
                    croppedBitmap.PixelWidth * 4,
                    0);
                writeableBitmap.Unlock();
                
                // 调整Path数据坐标，使其与裁剪后的图像对齐，然后缩放到修改后的图片比例
                var scaledPathGeometry = ScalePathGeometry(pathGeometry, scaleX, scaleY);
                ApplyMask(writeableBitmap, scaledPathGeometry);

                SaveCroppedImage(writeableBitmap);
            }
            else if (OpMethod == OperationMethod.Rect && _currentRect != null)
            {
                // Position and size come from the attached Left and Top and the rectangle's own
                // Width and Height, which the drag and resize code keep current.
                var left = Canvas.GetLeft(_currentRect);
                var top = Canvas.GetTop(_currentRect);
                var width = _currentRect.Width;
                var height = _currentRect.Height;

                cropRect = new Int32Rect(
                    (int)((left - offX) * scaleX),
                    (int)((top - offY) * scaleY),
                    (int)(width * scaleX),
                    (int)(height * scaleY));

                if (cropRect.Width > 0 && cropRect.Height > 0)
                {
                    var croppedBitmap = new CroppedBitmap(source, cropRect);
                    SaveCroppedImage(croppedBitmap);
                }
            }
        }

        /// <summary>
        /// 缩放路径图形坐标
        /// </summary>
        private PathGeometry ScalePathGeometry(PathGeometry originalGeometry, double scaleX, double scaleY, bool isZeroAlign = true)
        {
            // Returns a scaled copy and leaves the displayed path untouched. Matrix calls append,
            // so points are scaled first, then shifted. Example: bounds left 50 and scaleX 2 map
            // x=50 to 100, then to 0 with isZeroAlign; without it x=50 stays at 100, a pure scale
            // from the canvas origin.
            var scaledGeometry = originalGeometry.Clone();
            var bounds = originalGeometry.Bounds;

            Matrix transformMatrix = new Matrix();
            transformMatrix.Scale(scaleX, scaleY);

            // 平移到新原点
            if (isZeroAlign)
            {
                transformMatrix.Translate(-bounds.Left * scaleX, -bounds.Top * scaleY);
            }

            // The change is applied through Transform rather than by editing points; Bounds and
            // FillContains on the result take the transform into account.
            scaledGeometry.Transform = new MatrixTransform(transformMatrix);
            return scaledGeometry;
        }


        /// <summary>
        /// Returns the pixels top row first, each as B, G, R, A bytes.
        /// </summary>
        private byte[] GetPixelsFromBitmapSource(BitmapSource source)
        {
            // The pixels are read as premultiplied 32-bit, whatever the source format is, so the
            // row stride is 4 bytes per pixel.
            source = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            int stride = source.PixelWidth * 4;
            byte[] pixels = new byte[source.PixelHeight * stride];
            source.CopyPixels(pixels, stride, 0);
            return pixels;
        }

        /// <summary>
        /// Latest crop from CropSelectedArea; GetSelectedAreaImage and GetSelectedBitmap return it.
        /// </summary>
        BitmapImage selectedBitmap;

        /// <summary>
        /// Latest mask from GetMaskImage or GetMaskImageRTB; a call that produces no mask leaves it
        /// as it was.
        /// </summary>
        BitmapImage maskBitmap;

        private void SaveCroppedImage(BitmapSource bitmap)
        {
            SaveImage(bitmap, 1);
        }

        private void SaveMaskImage(BitmapSource bitmap)
        {
            SaveImage(bitmap, 2);
        }

        /// <summary>
        /// Encodes the bitmap as PNG in memory and decodes it into a new BitmapImage stored in the
        /// field chosen by type: 1 for selectedBitmap, 2 for maskBitmap; callers pass only these
        /// two.
        /// </summary>
        private void SaveImage(BitmapSource bitmap, int type)
        {
            BitmapImage bImage = null;

            if (type == 1)
            {
                selectedBitmap = new BitmapImage();
                bImage = selectedBitmap;
            }
            else if (type == 2)
            {
                maskBitmap = new BitmapImage();
                bImage = maskBitmap;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(ms);

                ms.Position = 0;

                bImage.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the image stays valid after
                // the stream is disposed at the end of the using block.
                bImage.CacheOption = BitmapCacheOption.OnLoad;
                bImage.StreamSource = ms;
                bImage.EndInit();
                // Freezing makes the image read-only and usable from other threads.
                bImage.Freeze();
            }
        }


        /// <summary>
        /// Makes every pixel whose integer coordinate lies outside the filled shape fully
        /// transparent, with one geometry test per pixel, so the cost grows with the crop area. The
        /// geometry must already be in the bitmap's pixel space.
        /// </summary>
        private void ApplyMask(WriteableBitmap bitmap, PathGeometry pathGeometry)
        {
            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            int stride = width * 4;
            byte[] pixels = new byte[height * stride];
            bitmap.CopyPixels(pixels, stride, 0);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Point point = new Point(x, y);
                    if (!pathGeometry.FillContains(point))
                    {
                        int pixelIndex = (y * stride) + (x * 4);
                        pixels[pixelIndex] = 255;     // B
                        pixels[pixelIndex + 1] = 255; // G
                        pixels[pixelIndex + 2] = 255; // R
                        pixels[pixelIndex + 3] = 0;   // A
                    }
                }
            }

            bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        }

        /// <summary>
        /// Builds a bitmap of the source's size whose bytes all start at zero, transparent in
        /// Pbgra32, then sets the pixels inside cropRect to opaque white. Only the source's size
        /// and DPI are used; its pixels are not read.
        /// </summary>
        private BitmapSource ApplyMaskRect(BitmapSource source, Int32Rect cropRect)
        {
            var bitmap = new WriteableBitmap(
                source.PixelWidth,
                source.PixelHeight,
                source.DpiX,
                source.DpiY,
                PixelFormats.Pbgra32,
                null);

            int stride = bitmap.PixelWidth * 4;
            byte[] pixels = new byte[stride * bitmap.PixelHeight];

            for (int y = cropRect.Y; y < cropRect.Y + cropRect.Height; y++)
            {
                for (int x = cropRect.X; x < cropRect.X + cropRect.Width; x++)
                {
                    int index = y * stride + x * 4;
                    // The index check keeps writes inside the buffer when the rectangle reaches
                    // past the bottom edge.
                    if (index + 3 < pixels.Length)
                    {
                        pixels[index] = 255;     // B
                        pixels[index + 1] = 255; // G
                        pixels[index + 2] = 255; // R
                        pixels[index + 3] = 255; // A
                    }
                }
            }

            bitmap.WritePixels(new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight), pixels, stride, 0);

            return bitmap;
        }

        /// <summary>
        /// 以图片选择控件左上角为(0,0)坐标点，提取选择的区域并生成一张新的图片，供AI处理
        /// </summary>
        /// <returns></returns>
        public BitmapImage GetSelectedAreaImage()
        {
            // If CropSelectedArea returns early, the previously stored crop, or null, is returned.
            CropSelectedArea();
            return this.selectedBitmap;
        }


        /// <summary>
        /// 按底图像素尺寸生成选区的Mask图片（选区为白色），供AI处理
        /// </summary>
        /// <returns></returns>
        public BitmapImage GetMaskImage()
        {
            // Builds a full-size mask by testing each pixel against the mark rather than by
            // rendering. Any exception is swallowed and gives null, as do a missing bitmap source,
            // no current mark, or an empty rectangle.
            try
            {
                BitmapSource source = _baseImage.Source as BitmapSource;
                if (source == null) return null;

                Int32Rect cropRect = Int32Rect.Empty;
                // Pixels per displayed unit from the Image element's laid-out size. Example: a
                // 1600-pixel-wide image shown 800 wide gives scaleX 2.
                double scaleX = source.PixelWidth / _baseImage.ActualWidth;
                double scaleY = source.PixelHeight / _baseImage.ActualHeight;
                // The image sits centred in the canvas, so canvas points are taken relative to its top-left.
                Point origin = _baseImage.TranslatePoint(new Point(0, 0), _overlayCanvas);

                if (OpMethod == OperationMethod.Random && _currentPath != null)
                {
                    var bounds = ((PathGeometry)_currentPath.Data).Bounds;
                    cropRect = new Int32Rect(
                        (int)(bounds.X * scaleX),
                        (int)(bounds.Y * scaleY),
                        (int)(bounds.Width * scaleX),
                        (int)(bounds.Height * scaleY));

                    var scaledPathGeometry = ScalePathGeometry((PathGeometry)(_currentPath.Data), scaleX, scaleY, false);

                    int width = source.PixelWidth;
                    int height = source.PixelHeight;
                    double dpiX = source.DpiX;
                    double dpiY = source.DpiY;

                    var bitmap = new WriteableBitmap(
                        (int)width,
                        (int)height,
                        dpiX,
                        dpiY,
                        PixelFormats.Pbgra32,
                        null);

                    int stride = width * 4;
                    byte[] pixels = new byte[bitmap.PixelHeight * stride];

                    // 填充黑色
                    uint val = 0xFF000000;
                    // Viewing the bytes as 32-bit values fills every pixel at once; on
                    // little-endian systems 0xFF000000 lays out as bytes 0, 0, 0, 255, opaque
                    // black in B, G, R, A order.
                    MemoryMarshal.Cast<byte, uint>(pixels).Fill(val);

                    bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);

                    for (int y = 0; y < height; y++)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            Point point = new Point(x + origin.X * scaleX, y + origin.Y * scaleY);
                            if (scaledPathGeometry.FillContains(point))
                            {
                                int pixelIndex = y * stride + x * 4;
                                pixels[pixelIndex] = 255;     // B
                                pixels[pixelIndex + 1] = 255; // G
                                pixels[pixelIndex + 2] = 255; // R
                                pixels[pixelIndex + 3] = 255;   // A
                            }
                        }
                    }

                    // The white pixels reach the bitmap only with this second write, and the saved
                    // copy is taken after it.
                    bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);

                    SaveMaskImage(bitmap);

                    return this.maskBitmap;
                }
                else if (OpMethod == OperationMethod.Rect && _currentRect != null)
                {
                    var left = Canvas.GetLeft(_currentRect);
                    var top = Canvas.GetTop(_currentRect);
                    var width = _currentRect.Width;
                    var height = _currentRect.Height;

                    // The rectangle is made relative to the image's top-left before scaling.
                    // Example: left 150, origin.X 50 and scaleX 2 give pixel x 200.
                    cropRect = new Int32Rect(
                        (int)((left - origin.X) * scaleX),
                        (int)((top - origin.Y) * scaleY),
                        (int)(width * scaleX),
                        (int)(height * scaleY));


                    if (cropRect.Width > 0 && cropRect.Height > 0)
                    {
                        var bg = ApplyMaskRect(source, cropRect);
                        SaveMaskImage(bg);

                        return maskBitmap;
                    }
                }

            }
            catch (Exception)
            {
            }
            return null;
        }



        /// <summary>
        /// Returns the stored crop without recomputing it; null until CropSelectedArea has
        /// succeeded once.
        /// </summary>
        public BitmapImage GetSelectedBitmap()
        {
            return this.selectedBitmap;
        }

        /// <summary>
        /// Renders a mask the size of the image in pixels, opaque black with white where marks are.
        /// With EnableMultiCount every mark of the current mode is drawn; otherwise only the
        /// current path or rectangle. If nothing is drawn, the previous maskBitmap, possibly null,
        /// is returned.
        /// </summary>
        public BitmapImage GetMaskImageRTB()
        {
            var source = _baseImage.Source as BitmapSource;
            if (source == null) return null;

            double scaleX = source.PixelWidth / _baseImage.ActualWidth;
            double scaleY = source.PixelHeight / _baseImage.ActualHeight;
            // The image sits centred in the canvas, so the marks are shifted by its top-left.
            Point origin = _baseImage.TranslatePoint(new Point(0, 0), _overlayCanvas);
            // Marks are scaled into pixel units first; this transform then subtracts the image's
            // top-left, also in pixels.
            var toImage = new TranslateTransform(-origin.X * scaleX, -origin.Y * scaleY);

            Rect cropRect;
            
            double dpi = source.DpiX / 96.0;
            double dpiY = source.DpiY / 96.0;



            // The target size is the pixel size of the image. The target uses 96 DPI so that
            // drawing units equal pixels.
            int width = source.PixelWidth;
            int height = source.PixelHeight;



            // 创建渲染目标
            var renderTarget = new RenderTargetBitmap(
                width,
                height,
                96,
                96,
                PixelFormats.Pbgra32);


            if (EnableMultiCount)
            {
                // 多个Mask块的支持
                if (OpMethod == OperationMethod.Random && this._overlayCanvas.Children.Count > 0)
                {
                    DrawingVisual drawingVisual = new DrawingVisual();

                    using (DrawingContext dc = drawingVisual.RenderOpen())
                    {
                        // 先渲染一层黑色背景
                        dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
                        // The transform is pushed after the background, so the black fill covers
                        // the whole target while only the marks are shifted.
                        dc.PushTransform(toImage);

                        foreach (var child in this._overlayCanvas.Children)
                        {
                            // The overlay only holds Path and Rectangle children. In Random mode
                            // only the Path children are drawn.
                            var path = child as Path;
                            if (path == null) continue;

                            var scaledPathGeometry = ScalePathGeometry((PathGeometry)(path.Data), scaleX, scaleY, false);

                            // 绘制纯白色选区
                            dc.DrawGeometry(Brushes.White, null, scaledPathGeometry);
                        }
                    }
                    // 将绘制结果渲染到RenderTargetBitmap
                    renderTarget.Render(drawingVisual);

                    SaveMaskImage(renderTarget);
                }
                else if (OpMethod == OperationMethod.Rect && _currentRect != null)
                {
                    DrawingVisual drawingVisual = new DrawingVisual();

                    using (DrawingContext dc = drawingVisual.RenderOpen())
                    {
                        // 先渲染一层黑色背景
                        dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
                        dc.PushTransform(toImage);

                        foreach (var child in this._overlayCanvas.Children)
                        {
                            var r = child as Rectangle;
                            if (r == null) continue;

                            // Corners are scaled and truncated to whole pixels before drawing, so
                            // edges fall on pixel boundaries.
                            var left = (int)(Canvas.GetLeft(r) * scaleX);
                            var top = (int)(Canvas.GetTop(r) * scaleY);
                            var w = (int)(r.Width * scaleX);
                            var h = (int)(r.Height * scaleY);

                            cropRect = new Rect(left, top, w, h);

                            if (cropRect.Width > 0 && cropRect.Height > 0)
                            {
                                dc.DrawRectangle(
                                Brushes.White,
                                null, // 无边框
                                cropRect
                                );
                            }
                        }
                    }
                    // 将绘制结果渲染到RenderTargetBitmap
                    renderTarget.Render(drawingVisual);

                    SaveMaskImage(renderTarget);
                }


            }
            else if (OpMethod == OperationMethod.Random && _currentPath != null)
            {
                var pathGeometry = (PathGeometry)_currentPath.Data;
                // 创建绘制上下文

                var scaledPathGeometry = ScalePathGeometry(pathGeometry, scaleX, scaleY, false);

                DrawingVisual drawingVisual = new DrawingVisual();
                using (DrawingContext dc = drawingVisual.RenderOpen())
                {
                    // 先渲染一层黑色背景
                    dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
                    dc.PushTransform(toImage);
                    // 绘制纯白色选区
                    dc.DrawGeometry(Brushes.White, null, scaledPathGeometry);
                }

                // 将绘制结果渲染到RenderTargetBitmap
                renderTarget.Render(drawingVisual);

                SaveMaskImage(renderTarget);
            }
            else if (OpMethod == OperationMethod.Rect && _currentRect != null)
            {
                var left = (int)(Canvas.GetLeft(_currentRect) * scaleX);
                var top = (int)(Canvas.GetTop(_currentRect) * scaleY);
                var width1 = (int)(_currentRect.Width * scaleX);
                var height1 = (int)(_currentRect.Height * scaleY);

                // The rectangle is built in scaled canvas coordinates; the pushed transform then
                // shifts it by the image origin.
                cropRect = new Rect(left, top, width1, height1);

                if (cropRect.Width > 0 && cropRect.Height > 0)
                {
                    DrawingVisual drawingVisual = new DrawingVisual();

                    using (DrawingContext dc = drawingVisual.RenderOpen())
                    {
                        // 先渲染一层黑色背景
                        dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
                        dc.PushTransform(toImage);

                        dc.DrawRectangle(
                        Brushes.White,
                        null, // 无边框
                        cropRect
                        );
                    }
                    // 将绘制结果渲染到RenderTargetBitmap
                    renderTarget.Render(drawingVisual);

                    SaveMaskImage(renderTarget);
                }
            }


            // Returns the shared field, so a call that drew nothing returns the previous mask.
            return this.maskBitmap;
        }

        /// <summary>
        /// 底图上叠加所有标注的轮廓线
        /// </summary>
        /// <returns></returns>
        public BitmapImage GetMergedImageWithOutline()
        {
            // Draws the base image at its pixel size and strokes every mark of the current mode on
            // top in blue, returning a new image each call without storing it. Returns null when
            // there is no bitmap source or no mark.
            if (_baseImage?.Source == null) return null;

            var source = _baseImage.Source as BitmapSource;
            if (source == null) return null;

            if (_overlayCanvas.Children.Count == 0) return null; // 没有标注时返回空

            // 获取缩放比例：标注坐标（Canvas坐标系）=> 图像像素坐标
            double scaleX = source.PixelWidth / _baseImage.ActualWidth;
            double scaleY = source.PixelHeight / _baseImage.ActualHeight;
            // The image sits centred in the canvas, so the marks are shifted by its top-left.
            Point origin = _baseImage.TranslatePoint(new Point(0, 0), _overlayCanvas);

            // 创建渲染目标，大小等于底图的像素大小
            int targetWidth = source.PixelWidth;
            int targetHeight = source.PixelHeight;
            // At 96 DPI one drawing unit is one pixel, so the image fills the target exactly.
            var renderTarget = new RenderTargetBitmap(
                targetWidth,
                targetHeight,
                96,  // DPI默认96
                96,
                PixelFormats.Pbgra32);

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // 先绘制底图
                dc.DrawImage(source, new Rect(0, 0, targetWidth, targetHeight));

                // 绘制所有标注
                // 标注坐标转换为图像坐标
                // 设置轮廓线颜色与粗细，按图像大小动态计算线宽
                double lineThickness = Math.Max(4, Math.Min(targetWidth, targetHeight) / 200.0);
                var pen = new Pen(Brushes.Blue, lineThickness);  // 可自定义颜色和线宽
                // Pushed after DrawImage, so only the marks are shifted, not the image.
                dc.PushTransform(new TranslateTransform(-origin.X * scaleX, -origin.Y * scaleY));

                if (OpMethod == OperationMethod.Random)
                {
                    foreach (var child in _overlayCanvas.Children)
                    {
                        var path = child as Path;
                        if(path != null)
                        {
                            var scaledPathGeometry = ScalePathGeometry((PathGeometry)(path.Data), scaleX, scaleY, false);

                            // 只画轮廓线
                            dc.DrawGeometry(null, pen, scaledPathGeometry);
                        }
                        
                    }
                }
                else if(OpMethod == OperationMethod.Rect)
                {
                    foreach (var child in _overlayCanvas.Children)
                    {
                        var rect = child as Rectangle;
                        if (rect != null)
                        {
                            // 获取矩形在Canvas上的位置和大小
                            double x = Canvas.GetLeft(rect);
                            double y = Canvas.GetTop(rect);
                            double width = rect.Width;
                            double height = rect.Height;

                            // 转换为图像坐标系
                            var rectangle = new Rect(x * scaleX, y * scaleY, width * scaleX, height * scaleY);
                            // 只画轮廓线
                            dc.DrawRectangle(null, pen, rectangle);
                        }
                    }
                }
                
            }

            // 渲染绘图内容到RenderTargetBitmap
            renderTarget.Render(visual);

            // 转换为BitmapImage
            var bmpImage = new BitmapImage();
            // Same PNG round trip as SaveImage, so the returned image is frozen and independent of
            // the render target.
            using (var stream = new MemoryStream())
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderTarget));
                encoder.Save(stream);

                stream.Seek(0, SeekOrigin.Begin);
                bmpImage.BeginInit();
                bmpImage.CacheOption = BitmapCacheOption.OnLoad;
                bmpImage.StreamSource = stream;
                bmpImage.EndInit();
                bmpImage.Freeze();
            }
            return bmpImage;
        }
    }
}
