/*
 * Image that loads a local file path, plays multi-frame GIFs by swapping decoder frames every 100
 * ms, and shows anything else as a frozen static bitmap. A missing file or a load failure clears
 * Source. Animation stops on Unloaded and restarts through a one-shot Loaded handler when the
 * control is loaded again.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace AIDesktopTools.Elements
{
    public class GifImage : Image
    {
        public static readonly DependencyProperty ImageSourcePathProperty =
            DependencyProperty.Register(nameof(ImageSourcePath), typeof(string), typeof(GifImage), new PropertyMetadata(null, OnImageSourcePathChanged));

        public string ImageSourcePath
        {
            get => (string)GetValue(ImageSourcePathProperty);
            set => SetValue(ImageSourcePathProperty, value);
        }

        private static void OnImageSourcePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is GifImage img)
            {
                img.LoadImage(e.NewValue as string);
            }
        }
        /// <summary>
        /// Only existing local files are accepted; any other string, including a URL, clears
        /// Source.
        /// </summary>
        private void LoadImage(string filePath)
        {
            StopAnimation();

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                Source = null;
                return;
            }

            try
            {
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // A decode failure is swallowed here so the file falls through to the static
                    // path, where BitmapImage gets a second try. A failure there reaches the outer
                    // catch.
                    try
                    {
                        _gifDecoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    }
                    catch (Exception)
                    {
                        _gifDecoder = null;
                    }
                    _frameCount = _gifDecoder?.Frames.Count ?? 0;

                    if (_frameCount > 1)
                    {
                        _frameIndex = 0;
                        Source = _gifDecoder.Frames[_frameIndex];
                        StartAnimation();
                        return;
                    }
                }

                // 如果 frameCount <= 1，当成静图处理
                _gifDecoder = null;
                // OnLoad caching reads the whole file during EndInit, so the file is not held
                // open. Freeze makes the bitmap immutable and usable across threads.
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(filePath, UriKind.RelativeOrAbsolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();

                Source = bmp;
            }
            catch
            {
                Source = null;
            }
        }

        private GifBitmapDecoder _gifDecoder;
        private int _frameIndex;
        private int _frameCount;
        private DispatcherTimer _animationTimer;

        /// <summary>
        /// Starts only for multi-frame content, never creates a second timer, and hooks Unloaded
        /// each time it starts.
        /// </summary>
        private void StartAnimation()
        {
            if (_frameCount > 1 && _animationTimer == null)
            {
                _animationTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                _animationTimer.Tick += OnAnimationTick;
                _animationTimer.Start();
                Unloaded += OnUnloaded;
            }
        }
        private void StopAnimation()
        {
            if (_animationTimer != null)
            {
                _animationTimer.Stop();
                _animationTimer.Tick -= OnAnimationTick;
                _animationTimer = null;
                Unloaded -= OnUnloaded;
            }
        }

        private void OnAnimationTick(object sender, EventArgs e)
        {
            if (_gifDecoder == null || _frameCount == 0)
                return;

            _frameIndex = (_frameIndex + 1) % _frameCount;
            Source = _gifDecoder.Frames[_frameIndex];
        }
        /// <summary>
        /// Removing before adding keeps exactly one OnLoadedRestart subscribed, even if Unloaded
        /// fires repeatedly.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            StopAnimation();
            Loaded -= OnLoadedRestart;
            Loaded += OnLoadedRestart;
        }

        /// <summary>
        /// Unsubscribes itself, so it runs once per unload; StartAnimation still requires more than
        /// one frame.
        /// </summary>
        private void OnLoadedRestart(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoadedRestart;
            if (Source != null)
                StartAnimation();
        }
    }
}
