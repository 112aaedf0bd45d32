/*
 * Displays an image from a local path, an http(s) URL, a server-relative path starting with "/",
 * or a ready BitmapImage, and animates multi-frame GIFs by swapping decoder frames on a timer.
 * Remote and "/" images go through a disk cache keyed by the MD5 of the address. A missing cache
 * file is downloaded and then loaded on the UI dispatcher, but the result is ignored if
 * ImageSourcePath has changed meanwhile. When enabled, the mouse wheel zooms around the cursor by
 * editing a mutable MatrixTransform. ResetZoom, also triggered by a broadcast message, restores
 * the first captured matrix. With UniformToFill, measure, arrange and render are overridden so the
 * image fills the control, clipped to CornerRadius.
 */
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
namespace AIDesktopTools.Elements
{
    public class CustomImage : Image
    {
        /// <summary>
        /// Transform restored by ResetZoom. It is written once, guarded by _initialCaptured, from
        /// whatever RenderTransform holds at that moment.
        /// </summary>
        private Matrix _initialMatrix = Matrix.Identity;

        /// <summary>
        /// Off by default, so wheel events pass through untouched unless a caller opts in.
        /// </summary>
        public static readonly DependencyProperty IsWheelZoomEnabledProperty =
            DependencyProperty.Register(nameof(IsWheelZoomEnabled), typeof(bool), typeof(CustomImage), new PropertyMetadata(false));

        /// <summary>
        /// Multiplier per wheel notch; the wheel handler replaces values of 1 or less with 1.1.
        /// </summary>
        public static readonly DependencyProperty ZoomStepProperty =
            DependencyProperty.Register(nameof(ZoomStep), typeof(double), typeof(CustomImage), new PropertyMetadata(1.1));

        /// <summary>
        /// MinZoom and MaxZoom bound the matrix M11 value directly; there is no separate zoom
        /// counter.
        /// </summary>
        public static readonly DependencyProperty MinZoomProperty =
            DependencyProperty.Register(nameof(MinZoom), typeof(double), typeof(CustomImage), new PropertyMetadata(0.1));

        public static readonly DependencyProperty MaxZoomProperty =
            DependencyProperty.Register(nameof(MaxZoom), typeof(double), typeof(CustomImage), new PropertyMetadata(10.0));


        /// <summary>
        /// Used both by the Clip set in ApplyCornerRadius and by the clip pushed in OnRender for
        /// UniformToFill.
        /// </summary>
        public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(CustomImage),
            new PropertyMetadata(0.0, OnCornerRadiusChanged));

        /// <summary>
        /// Typed as object. A BitmapImage is shown directly and a string is loaded by LoadImage;
        /// any other value reaches LoadImage as null and clears Source.
        /// </summary>
        public static readonly DependencyProperty ImageSourcePathProperty =
            DependencyProperty.Register(nameof(ImageSourcePath), typeof(object), typeof(CustomImage), new PropertyMetadata(null, OnImageSourcePathChanged));

        public static readonly DependencyProperty StretchModeProperty =
    DependencyProperty.Register(nameof(StretchMode), typeof(Stretch), typeof(CustomImage), new PropertyMetadata(Stretch.Uniform, OnStretchModeChanged));


        public bool IsWheelZoomEnabled
        {
            get => (bool)GetValue(IsWheelZoomEnabledProperty);
            set => SetValue(IsWheelZoomEnabledProperty, value);
        }

        public double ZoomStep
        {
            get => (double)GetValue(ZoomStepProperty);
            set => SetValue(ZoomStepProperty, value);
        }

        public double MinZoom
        {
            get => (double)GetValue(MinZoomProperty);
            set => SetValue(MinZoomProperty, value);
        }

        public double MaxZoom
        {
            get => (double)GetValue(MaxZoomProperty);
            set => SetValue(MaxZoomProperty, value);
        }

        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public object ImageSourcePath
        {
            get => GetValue(ImageSourcePathProperty) is string ? (string)GetValue(ImageSourcePathProperty) : (BitmapImage)GetValue(ImageSourcePathProperty);
            set => SetValue(ImageSourcePathProperty, value);
        }

        public Stretch StretchMode
        {
            get => (Stretch)GetValue(StretchModeProperty);
            set => SetValue(StretchModeProperty, value);
        }

        /// <summary>
        /// Wraps RenderTransform in a MatrixTransform immediately, so the reset snapshot can be
        /// taken before the control is ever loaded.
        /// </summary>
        public CustomImage()
        {
            MouseDown += CustomImage_MouseDown;
            Loaded += CustomImage_Loaded;
            Unloaded += CustomImage_Unloaded;
            EnsureMatrixTransform();
            PreviewMouseWheel += CustomImage_PreviewMouseWheel;
        }

        /// <summary>
        /// Paired with the subscription in CustomImage_Loaded. MsgReceived is static and would
        /// otherwise keep a reference to this control; the pairing also keeps one subscription per
        /// load cycle.
        /// </summary>
        private void CustomImage_Unloaded(object sender, RoutedEventArgs e)
        {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
        }

        /// <summary>
        /// Only the first call records the matrix. Later calls, including each Loaded, leave the
        /// snapshot alone even if the transform has since been zoomed.
        /// </summary>
        private void CaptureInitialTransformIfNeeded()
        {
            if (_initialCaptured)
                return;

            var current = RenderTransform != null ? RenderTransform.Value : Matrix.Identity;
            _initialMatrix = current;
            _initialCaptured = true;
        }

        /// <summary>
        /// Forwards StretchMode to the base Stretch, which base layout and rendering use outside
        /// the UniformToFill overrides.
        /// </summary>
        private static void OnStretchModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CustomImage img)
            {
                img.Stretch = (Stretch)e.NewValue;
            }
        }

        /// <summary>
        /// Time of the previous mouse-down of any button, in DateTime ticks of 100 ns.
        /// </summary>
        private long lastClickTicks = 0;
        private const int DoubleClickTime = 500;

        public event EventHandler DoubleClick;

        /// <summary>
        /// 500 ms times 10,000 ticks per millisecond gives a 5,000,000-tick window. Presses 300 ms
        /// apart differ by 3,000,000 ticks and raise DoubleClick. The timestamp is updated on every
        /// press, so each further quick press is measured against the one just before it.
        /// </summary>
        private void CustomImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            long nowTicks = DateTime.Now.Ticks;
            if (nowTicks - lastClickTicks < DoubleClickTime * 10000)
            {
                OnDoubleClick();
            }
            lastClickTicks = nowTicks;
        }

        protected virtual void OnDoubleClick()
        {
            DoubleClick?.Invoke(this, EventArgs.Empty);
        }

        private void CustomImage_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyCornerRadius();
            EnsureMatrixTransform();
            CaptureInitialTransformIfNeeded();

            // Reset broadcasts therefore reach only instances that are currently loaded.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
            // Unloaded stopped a playing GIF; it resumes here.
            StartGif();
        }

        /// <summary>
        /// Every loaded CustomImage reacts to this action, not one chosen instance.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action == MsgBroadcastAction.ResetCustomImageScale)
            {
                ResetZoom();
            }
        }

        private static void OnImageSourcePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CustomImage img)
            {
                if (e.NewValue is BitmapImage)
                {
                    img.StopGif();
                    // Clearing the frame count keeps StartGif, which runs again on the next
                    // Loaded, from resuming an earlier GIF over this bitmap.
                    img._frameCount = 0;
                    img.Source = ((BitmapImage)e.NewValue);
                }
                else
                {
                    img.LoadImage(e.NewValue as string);
                }
                
            }
        }

        private static void OnCornerRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CustomImage img)
            {
                img.ApplyCornerRadius();
            }
        }

        /// <summary>
        /// The clip is sized from ActualWidth and ActualHeight, so it is rebuilt on load, on resize
        /// and on radius change. With no Source, the existing Clip is left unchanged.
        /// </summary>
        private void ApplyCornerRadius()
        {
            if (Source == null) return;
            double radius = CornerRadius;
            Clip = new RectangleGeometry(
                new Rect(0, 0, ActualWidth, ActualHeight),
                radius, radius);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            ApplyCornerRadius();
        }

        // UniformToFill 模式下让图片撑满控件区域
        protected override Size MeasureOverride(Size constraint)
        {
            // 让 Image 在 UniformToFill 下能请求更大的尺寸，撑开父容器
            if (StretchMode == Stretch.UniformToFill && Source != null)
            {
                // An unbounded constraint side falls back to the source size in that direction; a
                // bounded side claims all the offered space.
                double srcW = Source.Width;
                double srcH = Source.Height;

                // 返回一个足够大的尺寸，让布局系统分配更大空间给 Image
                double desiredWidth = double.IsInfinity(constraint.Width) ? srcW : constraint.Width;
                double desiredHeight = double.IsInfinity(constraint.Height) ? srcH : constraint.Height;

                return new Size(desiredWidth, desiredHeight);
            }
            return base.MeasureOverride(constraint);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // UniformToFill 下 arrangeSize 就是控件区域大小，不做额外处理，让基类按 Stretch 渲染即可
            if (StretchMode == Stretch.UniformToFill && Source != null)
            {
                // Returns the full arranged size so OnRender gets the whole area to fill.
                return arrangeSize;
            }
            return base.ArrangeOverride(arrangeSize);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // 对于 UniformToFill，手动覆盖渲染以支持圆角裁剪（基类 Stretch.UniformToFill 无法直接裁圆角）
            double actualWidth = ActualWidth;
            double actualHeight = ActualHeight;

            // Other stretch modes, a missing source and zero sizes fall back to base rendering.
            // The size checks also keep the ratio below free of division by zero.
            if (StretchMode != Stretch.UniformToFill || Source == null || actualWidth <= 0 || actualHeight <= 0 ||
                Source.Width <= 0 || Source.Height <= 0)
            {
                base.OnRender(dc);
                return;
            }

            // 计算 UniformToFill 下每边各需放大的倍数（保持短边铺满，长边超出裁剪）
            double srcW = Source.Width;
            double srcH = Source.Height;
            // Taking the larger ratio covers both sides. For example, a 400 by 400 source in a 200
            // by 100 control gives max(0.5, 0.25) = 0.5, which draws a 200 by 200 image at x = 0,
            // y = -50; the clip cuts 50 units off the top and the bottom.
            double ratio = Math.Max(actualWidth / srcW, actualHeight / srcH);

            double scaledW = srcW * ratio;
            double scaledH = srcH * ratio;

            double x = (actualWidth - scaledW) / 2;
            double y = (actualHeight - scaledH) / 2;

            // 先画圆角遮罩
            double r = CornerRadius;
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, actualWidth, actualHeight), r, r));

            // 再画按比例放大的图片
            dc.DrawImage(Source, new Rect(x, y, scaledW, scaledH));

            dc.Pop(); // 弹出圆角遮罩
        }
        /// <summary>
        /// Called from the constructor and on every load. An existing MatrixTransform is kept, or
        /// cloned when frozen, and its origin and the snapshot are left as they are.
        /// </summary>
        private void EnsureMatrixTransform()
        {
            // 如果 RenderTransform 已经是可写的矩阵变换，就直接使用，不重新创建
            if (RenderTransform is MatrixTransform mt)
            {
                if (mt.IsFrozen)
                {
                    RenderTransform = mt = mt.Clone(); // 变为可修改
                }
                return;
            }

            // 首次初始化：从当前 RenderTransform 取初始快照
            var currentMatrix = RenderTransform != null ? RenderTransform.Value : Matrix.Identity;
            RenderTransform = new MatrixTransform(currentMatrix);
            // Origin (0,0) keeps the matrix, including the ScaleAt centre used by the wheel
            // handler, in the control's own coordinates.
            RenderTransformOrigin = new Point(0, 0);
            CaptureInitialTransformIfNeeded();
        }

        /// <summary>
        /// Installs a new MatrixTransform built from the snapshot instead of editing the current
        /// one. The preceding EnsureMatrixTransform call takes the snapshot if none exists yet, so
        /// _initialMatrix is not read before capture.
        /// </summary>
        public void ResetZoom()
        {
            // 必须先确保是可写的 MatrixTransform
            EnsureMatrixTransform();
            RenderTransform = new MatrixTransform(_initialMatrix);
        }

        /// <summary>
        /// Does the same wrapping as EnsureMatrixTransform but leaves RenderTransformOrigin and the
        /// snapshot alone. It runs on every wheel step because ResetZoom or other code may have
        /// replaced RenderTransform.
        /// </summary>
        private MatrixTransform GetMutableMatrixTransform()
        {
            if (RenderTransform is MatrixTransform mt)
            {
                if (mt.IsFrozen)
                {
                    mt = mt.Clone();
                    RenderTransform = mt;
                }
                return mt;
            }

            var mt2 = new MatrixTransform(RenderTransform != null ? RenderTransform.Value : Matrix.Identity);
            RenderTransform = mt2;
            return mt2;
        }

        private void CustomImage_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without a Source the event stays unhandled, so ancestors can still scroll.
            if (!IsWheelZoomEnabled || Source == null) return;

            var mt = GetMutableMatrixTransform();
            Matrix m = mt.Matrix;

            // A step of 1 or less would not zoom in on wheel-up, so it falls back to 1.1.
            // Wheel-down uses the reciprocal, for example 1/1.1 ≈ 0.909.
            double step = ZoomStep <= 1 ? 1.1 : ZoomStep;
            double scaleFactor = e.Delta > 0 ? step : 1 / step;

            // M11 is taken as the current scale. With M11 = 9.5, step 1.1 and MaxZoom 10, the
            // product 10.45 exceeds the limit, so the factor becomes 10 / 9.5 ≈ 1.053 and the
            // scale lands exactly on 10.
            double newScale = m.M11 * scaleFactor;
            if (newScale > MaxZoom)
                scaleFactor = MaxZoom / m.M11;
            else if (newScale < MinZoom)
                scaleFactor = MinZoom / m.M11;

            Point position = e.GetPosition(this);
            // Scaling at the cursor position keeps the image point under the pointer in place
            // while zooming.
            m.ScaleAt(scaleFactor, scaleFactor, position.X, position.Y);

            mt.Matrix = m;
            // Marking the event handled stops ancestors such as scroll viewers from also
            // scrolling.
            e.Handled = true;
        }


        private bool _initialCaptured = false;


        /// <summary>
        /// Stops any running GIF, then picks a route. Empty or unusable input clears Source. http
        /// URLs and paths starting with "/" go through the disk cache. Other paths are existing
        /// local files and are loaded as a GIF or a static image.
        /// </summary>
        private void LoadImage(string filePath)
        {
            StopGif();
            _frameCount = 0;
            // The unmodified value is kept so the download callback can compare it with the
            // current ImageSourcePath after filePath has been rewritten.
            string requestedPath = filePath;
            string urlFile = null;
            // A path starting with "/" is accepted without a file check because it is treated as
            // server-relative below.
            if (string.IsNullOrEmpty(filePath) || (!File.Exists(filePath) && !HttpUtils.isHttpUrl(filePath) && !filePath.StartsWith("/")))
            {
                Source = null;
                return;
            }
            try
            {
                string extension = FileUtils.GetFileExtension(filePath);
                if (HttpUtils.isHttpUrl(filePath) || filePath.StartsWith("/"))
                {
                    if (HttpUtils.isHttpUrl(filePath))
                    {
                        filePath = ConvertToOssAccelerateUrl(filePath);
                    }
                    // The cache name is the MD5 of the address after OSS rewriting, but before a
                    // "/" path gets the server prefix, plus the original extension. The same
                    // address therefore reuses one cache file across runs.
                    urlFile = AppDomain.CurrentDomain.BaseDirectory+"\\cache\\imgscache\\"+SecureUtils.getMD5(filePath)+extension;
                    FileUtils.CreateDirectory(urlFile, true);
                    if (File.Exists(urlFile))
                    {
                        if (ImageUtils.IsGif(urlFile))
                        {
                            LoadGif(urlFile);
                        }
                        else
                        {
                            LoadStaticImage(urlFile);
                        }
                    }else{
                        //文件不存在，则进行下载
                        if(!HttpUtils.isHttpUrl(filePath)){
                            // A relative path is prefixed with the server base URL only here, for
                            // the download itself.
                            filePath = ServerAPI.getServerBaseUrl() + filePath;
                        }
                        HttpUtils utils = new HttpUtils("");
                       utils.DownloadFile(filePath, urlFile, (ResponseData resp) =>
                        {
                            // The callback is marshalled to the UI dispatcher, because Source and
                            // the dependency properties may only be touched on that thread.
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // A download for a path that has since been replaced is ignored.
                                if (!Equals(ImageSourcePath, requestedPath)) return;
                                // Both failure cases clear the image, and so does a file that
                                // cannot be decoded. A download that has not finished leaves the
                                // previous Source visible until then.
                                if (resp.IsError() || !File.Exists(urlFile))
                                {
                                    Source = null;
                                    return;
                                }
                                try
                                {
                                    if (ImageUtils.IsGif(urlFile))
                                    {
                                        LoadGif(urlFile);
                                    }
                                    else
                                    {
                                        LoadStaticImage(urlFile);
                                    }
                                }
                                catch
                                {
                                    Source = null;
                                }
                            }));

                        });
                    }
                }
                else
                {
                    // Local files are read directly, without the cache.
                    if (ImageUtils.IsGif(filePath))
                    {
                        LoadGif(filePath);
                    }
                    else
                    {
                        LoadStaticImage(filePath);
                    }
                }

            }
            catch
            {
                // Catches only synchronous failures from the steps above; the download callback
                // handles its own.
                Source = null;
            }
        }

        /// <summary>
        /// Decodes with OnLoad caching, so the stream can be closed when the using block ends.
        /// Decoder errors are not caught here; they propagate to the catch in LoadImage.
        /// </summary>
        private void LoadGif(string filePath)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                _gifDecoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                _frameCount = _gifDecoder.Frames.Count;

                // A single-frame GIF is not animated. The decoder is dropped and the file is
                // reopened as a static image.
                if (_frameCount > 1)
                {
                    _frameIndex = 0;
                    Source = _gifDecoder.Frames[_frameIndex];
                    StartGif();
                    return;
                }
            }

            // 如果 frameCount <= 1，当成静图处理
            _gifDecoder = null;
            LoadStaticImage(filePath);
        }

        private void LoadStaticImage(string imageSource)
        {
           

            // Absolute URIs are fetched asynchronously, and Source is set later in the ImageUtils
            // callback. Other strings are converted synchronously by ImageUtils.getImageSource.
            if (Uri.IsWellFormedUriString(imageSource, UriKind.Absolute))
            {
                ImageUtils.DownloadImage(imageSource, bitmapImage =>
                {
                    Source = bitmapImage;
                });
            }
            else
            {
                Source = ImageUtils.getImageSource(imageSource);
            }
            // The base Stretch is set again from StretchMode after each load.
            Stretch = StretchMode;
        }


        /// <summary>
        /// Rewrites a regional OSS host, matched as oss-cn- followed by lowercase letters, to the
        /// accelerate host. URLs lacking either marker, and null or empty ones, pass through
        /// unchanged.
        /// </summary>
        private string ConvertToOssAccelerateUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            // 匹配官方OSS域名
            if (url.Contains(".oss-cn-") && url.Contains(".aliyuncs.com"))
            {
                // 替换为加速域名
                url = Regex.Replace(url, @"\.oss-cn-[a-z]+\.aliyuncs\.com", ".oss-accelerate.aliyuncs.com");
            }

            return url;
        }
        private GifBitmapDecoder _gifDecoder;
        private int _frameIndex;
        private int _frameCount;
        /// <summary>
        /// Swaps frames at a fixed 100 ms, about 10 frames per second; it is null whenever no GIF
        /// is animating.
        /// </summary>
        private DispatcherTimer _animationTimer;

        /// <summary>
        /// Starts only for multi-frame content and never creates a second timer. It also hooks
        /// Unloaded, so leaving the visual tree stops the animation.
        /// </summary>
        private void StartGif()
        {
            if (_frameCount > 1 && _animationTimer == null)
            {
                _animationTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                _animationTimer.Tick += OnGifTick;
                _animationTimer.Start();
                Unloaded += OnUnloaded;
            }
        }

        /// <summary>
        /// Removing OnUnloaded together with the timer keeps repeated StartGif and StopGif calls
        /// from stacking handler subscriptions.
        /// </summary>
        private void StopGif()
        {
            if (_animationTimer != null)
            {
                _animationTimer.Stop();
                _animationTimer.Tick -= OnGifTick;
                _animationTimer = null;
                Unloaded -= OnUnloaded;
            }
        }

        private void OnGifTick(object sender, EventArgs e)
        {
            if (_gifDecoder == null || _frameCount == 0)
                return;

            // The index wraps modulo the frame count; with 3 frames it runs 0, 1, 2, 0.
            _frameIndex = (_frameIndex + 1) % _frameCount;
            Source = _gifDecoder.Frames[_frameIndex];
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopGif();
        }
    }
}
