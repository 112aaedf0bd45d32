/*
 * Static image helpers for a WPF app that also uses System.Drawing. They load pictures from files,
 * URLs, streams and themed resources into frozen BitmapImage objects, write BitmapSources to PNG
 * or JPEG files, and convert between GDI+ Bitmaps and WPF sources by encoding into a MemoryStream
 * and decoding again. The class also resizes images, reads dimensions, builds QR codes, produces
 * base64 strings, checks for a GIF header and checks aspect ratios. Most methods catch their own
 * exceptions and return null, false, 0 or an empty size, often after showing an error dialog.
 * Shared state is one lazily created HttpClient for downloads, and resource lookups depend on
 * Config.get().Theme.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HandyControl.Controls;
using AIDesktopTools.Server;
using System.Reflection;

namespace AIDesktopTools.Utils
{
    public class ImageUtils
    {
        // 懒加载共享HttpClient
        private static readonly Lazy<HttpClient> _lazyHttpClient = new Lazy<HttpClient>(() =>
        {
            var handler = new HttpClientHandler();
            return new HttpClient(handler);
        });
        
        private static HttpClient SharedHttpClient => _lazyHttpClient.Value;
        /// <summary>
        /// Local files that do not exist give null without an exception. Paths starting with "http"
        /// skip that check and are loaded by WPF from the URI. Any failure while decoding is
        /// swallowed and also gives null.
        /// </summary>
        public static BitmapImage getImageSource(string filePath)
        {
            try
            {
                // 如果不是网络地址，并且文件不存在，直接返回 null
                if (!string.IsNullOrEmpty(filePath) && !filePath.StartsWith("http") && !File.Exists(filePath))
                {
                    return null;
                }

                // 创建 BitmapImage
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // Skipping embedded color profiles avoids failures on images whose profile WPF
                // cannot read.
                bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                // A null path makes this Uri constructor throw, which the catch below turns into
                // null.
                bitmapImage.UriSource = new Uri(filePath, UriKind.RelativeOrAbsolute);
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad; // 立即加载
                bitmapImage.EndInit();
                bitmapImage.Freeze(); // 冻结对象，保证在 UI 线程安全使用
                return bitmapImage;
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        
        // 保存 Image 控件中的图片为 PNG 文件
        public static bool saveImageFromImageControl(System.Windows.Controls.Image image,string savePath)
        {
            try
            {
                // 创建位图编码器
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create((BitmapSource)image.Source));

                // 保存到指定路径
                using (var fileStream = new FileStream(savePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
                return true;
            }
            catch (Exception ex)
            {
                HandyControl.Controls.MessageBox.Error("保存图片失败，错误码：1，原因:" + ex.Message);
            }
            return false;
        }
        
        
         // 保存 BitmapSource 中的图片为 PNG 或 JPEG 文件
        public static bool saveImageFromBitmapImage(BitmapSource  bitmapSource,string savePath)
        {
            try
            {
                // The format comes from the text after the last '.', lowercased: "out.JPG" gives a
                // JPEG at quality 85, while "out.bmp" or a path with no dot still gets PNG bytes.
                string[] lst = savePath.Split('.');
                string img_type = lst[lst.Length - 1];
                img_type = img_type.ToLower();
                BitmapEncoder encoder = new PngBitmapEncoder();
                if (img_type.Equals("jpg") || img_type.Equals("jpeg"))
                {
                    encoder = new JpegBitmapEncoder
                    {
                        QualityLevel = 85
                    };
                }
                BitmapFrame bitmapFrame = BitmapFrame.Create(bitmapSource);
                
                encoder.Frames.Add(bitmapFrame);

                using (var fileStream = new FileStream(savePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
                return true;
            }
            catch (Exception ex)
            {
                HandyControl.Controls.MessageBox.Error("保存图片失败，错误码：2，原因:" + ex.Message);
            }
            return false;
        }
        
        // 保存图片，并转成PNG
        public static bool CopyImageFileToPng(string srcImage,string dstImage)
        {
            try
            {
                // 解码原始图片（保持原始格式）
                using (var srcStream = new FileStream(srcImage, FileMode.Open, FileAccess.Read))
                {
                    var originalDecoder = BitmapDecoder.Create(
                        srcStream,
                        BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.OnLoad);
                    
                    // 获取第一个图像帧（兼容多帧格式如GIF/TIFF）
                    BitmapFrame frame = originalDecoder.Frames[0];
                
                    // 创建PNG编码器（无损）
                    var pngEncoder = new PngBitmapEncoder();
                    pngEncoder.Frames.Add(frame);
                
                    // 写入PNG文件
                    using (var dstStream = new FileStream(dstImage, FileMode.Create, FileAccess.Write))
                    {
                        pngEncoder.Save(dstStream);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                HandyControl.Controls.MessageBox.Error("保存图片失败，错误码：3，原因:" + ex.Message);
            }
            return false;
        }


        // 保存 BitmapImage 中的图片为 PNG 文件
        public static bool saveImageFromBitmapImage(BitmapImage bitmapImage,string savePath)
        {
            try
            {
                BitmapEncoder encoder = new PngBitmapEncoder();
                BitmapFrame bitmapFrame = BitmapFrame.Create(bitmapImage);
                encoder.Frames.Add(bitmapFrame);

                using (var fileStream = new FileStream(savePath, FileMode.Create))
                {
                    encoder.Save(fileStream);
                }
                return true;
            }
            catch (Exception ex)
            {
                HandyControl.Controls.MessageBox.Error("保存图片失败，错误码：4，原因:" + ex.Message);
            }
            return false;
        }
        
        // 批量扫描图片
        public static List<string> ScanImageFiles(string path)
        {
            // Searches with the seven extensions from GetImageExts, all lowercase with a leading
            // dot.
            string[] exts = GetImageExts();
            return FileUtils.ScanFiles(path, exts);
        }
        
        public static bool IsImageFile(string filePath)
        {
            string[] imageExts = GetImageExts();
            // Lowercasing makes ".PNG" match, and a path without an extension yields "", which is
            // never in the list.
            string ext = Path.GetExtension(filePath).ToLower();  // 获取并转换为小写扩展名
            return imageExts.Contains(ext);  // 检查扩展名是否在图片扩展名数组中
        }
        
        public static string[] GetImageExts()
        {
            // A new array is returned on every call, so a caller can change it without affecting
            // other callers.
            return new string[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".jfif" };
        }
        /// <summary>
        /// Tries fileNoExt plus each extension in GetImageExts order. Without a hope it returns the
        /// first file that exists, so .jpg wins over .png. With a hope it returns only that
        /// extension: "C:\a\pic" with hope "png" becomes ".png" and returns "C:\a\pic.png" if it
        /// exists, otherwise "".
        /// </summary>
        public static string GetImageFileWithMultiExt(string fileNoExt, string hope = "")
        {
            string filepath = Path.GetDirectoryName(fileNoExt);
            string filename = Path.GetFileName(fileNoExt);
            string[] exts = GetImageExts();
            if (hope.Length > 0)
            {
                // The hope is normalized to start with a dot so it can be compared directly with
                // entries such as ".png".
                hope = hope.IndexOf(".") == 0 ? hope : "." + hope;
            }
            foreach (string ext in exts)
            {
                string f = filepath + "\\" + filename + ext;
                if (File.Exists(f))
                {
                    if (hope.Length > 0)
                    {
                        // The comparison is case-sensitive, so a hope of "PNG" never matches the
                        // lowercase list.
                        if (ext.Equals(hope))
                            return f;
                    }
                    else
                        return f;
                }
            }
            return "";
        }

        public static BitmapImage BytesToBitmapImage(byte[] data)
        {
            // The stream is disposed when this block ends, so OnLoad is what makes the image
            // decode fully before that; without it the image would try to read from a closed
            // stream later.
            using (var ms = new MemoryStream(data))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = ms;
                image.EndInit();
                image.Freeze(); // 如果需要跨线程使用
                return image;
            }
        }
        
        /// <summary>
        /// 将内存流转换为 BitmapImage
        /// </summary>
        /// <param name="ms">内存流</param>
        /// <returns>BitmapImage 对象</returns>
        public static BitmapImage MemoryStreamToBitmapImage(MemoryStream ms)
        {
            // 创建 BitmapImage 并加载内存流
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad; // 确保加载完成
            image.StreamSource = ms;
            image.EndInit();
            image.Freeze(); // 冻结后确保可以安全地跨线程使用
            return image;
        }
        public static BitmapImage StreamToBitmapImage(Stream ms)
        {
            // 创建 BitmapImage 并加载内存流
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad; // 确保加载完成
            image.StreamSource = ms;
            image.EndInit();
            image.Freeze(); // 冻结后确保可以安全地跨线程使用
            return image;
        }

        /// <summary>
        /// Converts by saving the GDI+ bitmap as PNG in memory and decoding it as a WPF frame.
        /// Rewinding, then loading with OnLoad and freezing before the stream is disposed, keeps
        /// the result usable on any thread.
        /// </summary>
        public static BitmapSource Bitmap2BitmapSource(Bitmap bitmap)
        {
            BitmapSource bitmapSource = null;//位图  
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Seek(0, SeekOrigin.Begin);
                bitmapSource = BitmapFrame.Create(ms, BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);//图片  
                bitmapSource.Freeze();
            }
            return bitmapSource;
        }

        /// <summary>
        /// 把文本（如支付链接）生成二维码图片
        /// </summary>
        public static ImageSource genQrCode(string content)
        {
            // The QR code is 300x300 pixels with a one-module margin, and its text is encoded as
            // UTF-8.
            var writer = new ZXing.BarcodeWriter
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new ZXing.QrCode.QrCodeEncodingOptions { Width = 300, Height = 300, Margin = 1, CharacterSet = "UTF-8" }
            };
            // Bitmap2BitmapSource decodes all pixels before returning, so disposing the GDI+
            // bitmap afterwards leaves the returned source usable.
            using (Bitmap bitmap = writer.Write(content))
            {
                return Bitmap2BitmapSource(bitmap);
            }
        }
        
        /// <summary>
        /// The file's bytes are encoded as they are, behind a PNG data-URI prefix, whatever the
        /// real format. A missing file shows an error dialog and returns only the prefix.
        /// </summary>
        public static string  Image2Base64(string imageFile)
        {
            string base64 = "data:image/png;base64,";
            if (File.Exists(imageFile))
            {
                byte[] imageBytes = File.ReadAllBytes(imageFile);
                string base64Now = Convert.ToBase64String(imageBytes);
                base64 += base64Now;
            }
            else
            {
                HandyControl.Controls.MessageBox.Error("图片文件不存在");
            }
            return base64;
        }

        /// <summary>
        /// 获取图片尺寸（快速读取，不加载像素）
        /// </summary>
        public static System.Windows.Size GetImageSize(string imagePath)
        {
            if (File.Exists(imagePath))
            {
                try
                {
                    using (var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var decoder = BitmapDecoder.Create(stream, 
                            BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                            BitmapCacheOption.None);
                        
                        if (decoder.Frames.Count > 0)
                        {
                            var frame = decoder.Frames[0];
                            return new System.Windows.Size(frame.PixelWidth, frame.PixelHeight);
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine("GetImageSize 读取失败: " + ex.Message);
                }
            }
            return new System.Windows.Size(0, 0);
        }
        
        /// <summary>
        /// 快速获取图片的长边（最大边）
        /// </summary>
        /// <param name="imagePath">图片路径</param>
        /// <returns>长边尺寸（pixel）</returns>
        public static int GetImageLongSide(string imagePath)
        {
            try
            {
                using (System.Drawing.Image img = System.Drawing.Image.FromFile(imagePath))
                {
                    return Math.Max(img.Width, img.Height);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("GetImageLongSide error: " + ex.Message);
                return 0;
            }
        }
        
        /// <summary>
        /// 获取BitmapSource的尺寸（快速，不重新解码）
        /// </summary>
        public static System.Windows.Size GetImageSize(BitmapSource image)
        {
            if (image != null)
            {
                return new System.Windows.Size(image.PixelWidth, image.PixelHeight);
            }
            return new System.Windows.Size(0, 0);
        }

        
        /// <summary>
        /// Stretches to exactly the requested size without keeping the aspect ratio. Each dimension
        /// is clamped to 1..16384, so -5 becomes 1 and 20000 becomes 16384. The caller owns both
        /// the original and the returned bitmap.
        /// </summary>
        public static System.Drawing.Bitmap ResizeImage(System.Drawing.Bitmap originalImage, int newWidth, int newHeight)
        {
            // 安全检查
            if (newWidth <= 0) newWidth = 1;
            if (newHeight <= 0) newHeight = 1;
            if (newWidth > 16384) newWidth = 16384;
            if (newHeight > 16384) newHeight = 16384;
            
            // 记录原始分辨率（保证输出图片 DPI 一致）
            float horizontalResolution = originalImage.HorizontalResolution;
            float verticalResolution = originalImage.VerticalResolution;

            // 创建一个新的 Bitmap
            var resizedBitmap = new System.Drawing.Bitmap(newWidth, newHeight);
            resizedBitmap.SetResolution(horizontalResolution, verticalResolution); // 关键！保持分辨率

            using (var graphics = System.Drawing.Graphics.FromImage(resizedBitmap))
            {
                
                // 设置高质量插值模式
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                // 绘制调整大小后的图像  
                graphics.DrawImage(originalImage, 0, 0, newWidth, newHeight);
            }

            return resizedBitmap;
        }
        
        /// <summary>
        /// 调整 BitmapImage 的大小，并返回一个新的 Bitmap 对象。
        /// </summary>
        /// <param name="originalImage">原始的 BitmapImage 对象。</param>
        /// <param name="newWidth">新图像的宽度。</param>
        /// <param name="newHeight">新图像的高度。</param>
        /// <returns>调整大小后的 Bitmap 对象。</returns>
        public static System.Drawing.Bitmap ResizeImage(BitmapImage originalImage, int newWidth, int newHeight)
        {
            // 首先将 BitmapImage 转换为 Bitmap
            var originalBitmap = BitmapImage2Bitmap(originalImage);

            // 调用通用的 Resize 方法来调整大小
            return ResizeImage(originalBitmap, newWidth, newHeight);
        }

        /// <summary>
        /// Scales uniformly so that the longer side equals maxLength, then saves the result. For
        /// example, 4000x3000 with maxLength 2048 gives scale = min(0.512, 0.683) = 0.512 and a
        /// 2048x1536 output. When both sides are already smaller, the scale is above 1. Any
        /// exception gives false.
        /// </summary>
        public static bool ResizeImageByMaxLenAndSave(BitmapImage source, int maxLength, string newImagePath, Dictionary<string, object> options = null)
        {
            try
            {

                // 原始尺寸
                int originalWidth = source.PixelWidth;
                int originalHeight = source.PixelHeight;
                // 按长边计算缩放比例
                double scale = Math.Min((double)maxLength / originalWidth, (double)maxLength / originalHeight);
                // Both dimensions are truncated toward zero, so the crop below can be up to one
                // pixel smaller than the transformed image.
                int newWidth = (int)(originalWidth * scale);
                int newHeight = (int)(originalHeight * scale);
                
                var scaledSource = new TransformedBitmap(source, new ScaleTransform(scale, scale));
                int moreWidth = 0;
                if(options!=null && options.ContainsKey("width_offset"))
                {
                    // An optional "width_offset" entry is parsed with int.Parse and widens the
                    // crop rectangle by that many pixels.
                    moreWidth = int.Parse(options["width_offset"].ToString());
                }
                CroppedBitmap croppedBitmap = new CroppedBitmap(scaledSource, new Int32Rect(0,0,newWidth+moreWidth, newHeight));
                

                // A CroppedBitmap is not a BitmapImage, so this calls the BitmapSource overload,
                // and the extension of newImagePath picks JPEG or PNG.
                saveImageFromBitmapImage(croppedBitmap, newImagePath);
                return true;
            }
            catch (Exception ex)
            {
                
            }
            return false;
        }

        /// <summary>
        /// Loads the file fully into a frozen BitmapImage and hands it to the overload above.
        /// UriKind.Absolute means a relative path throws here, and the catch returns false.
        /// </summary>
        public static bool ResizeImageByMaxLenAndSave(string imagePath, int maxLength, string newImagePath, Dictionary<string, object> options = null)
        {
            
            try
            {
                BitmapImage originalImage = new BitmapImage();
                originalImage.BeginInit();
                originalImage.UriSource = new Uri(imagePath, UriKind.Absolute);
                originalImage.CacheOption = BitmapCacheOption.OnLoad;
                originalImage.EndInit();
                originalImage.Freeze();

                return ResizeImageByMaxLenAndSave(originalImage, maxLength, newImagePath, options);

            }
            catch (Exception ex)
            {
                return false;
            }
        }
        
        /// <summary>
        /// 将 BitmapImage 转换为 Bitmap。
        /// </summary>
        /// <param name="bitmapImage">需要转换的 BitmapImage 对象。</param>
        /// <returns>转换后的 Bitmap 对象。</returns>
        public static System.Drawing.Bitmap BitmapImage2Bitmap(BitmapImage bitmapImage)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
                encoder.Save(outStream);
                using (var streamBitmap = new System.Drawing.Bitmap(outStream))
                {
                    var copy = new System.Drawing.Bitmap(streamBitmap);
                    copy.SetResolution(streamBitmap.HorizontalResolution, streamBitmap.VerticalResolution);
                    return copy;
                }
            }
        }

        /// <summary>
        /// Saves the GDI+ bitmap as BMP into memory and decodes it with OnLoad, so the frozen
        /// result no longer depends on the disposed stream.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapImage Bitmap2BitmapImage(System.Drawing.Bitmap bitmap)
        {
            BitmapImage bitmapImage = new BitmapImage();

            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                ms.Position = 0;

                bitmapImage.BeginInit();
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = ms;
                bitmapImage.EndInit();
                bitmapImage.Freeze();
            }

            return bitmapImage;
        }

        
        /// <summary>
        /// Uses the same copy-before-dispose pattern as BitmapImage2Bitmap, but goes through PNG.
        /// The cast throws if the control's Source is not a BitmapSource.
        /// </summary>
        public static System.Drawing.Bitmap ImageControlSourceToBitmap(System.Windows.Controls.Image imageControl)
        {
            // 获取 BitmapSource
            BitmapSource bitmapSource = (BitmapSource)imageControl.Source;

            // 将 BitmapSource 转换为 Bitmap
            using (MemoryStream outStream = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                encoder.Save(outStream);
                using (var streamBitmap = new System.Drawing.Bitmap(outStream))
                {
                    var copy = new System.Drawing.Bitmap(streamBitmap);
                    copy.SetResolution(streamBitmap.HorizontalResolution, streamBitmap.VerticalResolution);
                    return copy;
                }
            }
        }
        
        
         /// <summary>
         /// Draws the input into a targetWidth x targetHeight rectangle and renders it at 96 DPI,
         /// where one device-independent unit equals one pixel, so the image fills the whole
         /// target. The final crop covers the full render, which returns the resized image as a
         /// CroppedBitmap.
         /// </summary>
         public static CroppedBitmap ResizeCroppedBitmap(CroppedBitmap croppedBitmap, int targetWidth, int targetHeight)
        {
            if (croppedBitmap == null)
                throw new ArgumentNullException(nameof(croppedBitmap));

            // 创建缩放后的 DrawingVisual
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext context = drawingVisual.RenderOpen())
            {
                context.DrawImage(croppedBitmap, new Rect(0, 0, targetWidth, targetHeight));
            }

            // 渲染到 RenderTargetBitmap
            RenderTargetBitmap renderTargetBitmap = new RenderTargetBitmap(targetWidth, targetHeight, 96, 96, PixelFormats.Pbgra32);
            renderTargetBitmap.Render(drawingVisual);

            // 创建新的 CroppedBitmap（以 0,0 起始）
            CroppedBitmap result = new CroppedBitmap(renderTargetBitmap, new Int32Rect(0, 0, targetWidth, targetHeight));
            
            return result;

        }
        
        /// <summary>
        /// With no path, the file goes into the process's current directory under a name made from
        /// ComUtils.GenRandNumString(6). Unlike the other save helpers, exceptions here are not
        /// caught.
        /// </summary>
        public static void SaveCroppedBitmapAsPng(CroppedBitmap croppedBitmap, String filePath = null)
        {
            if (filePath == null || filePath.Length == 0)
            {
                filePath = Environment.CurrentDirectory + "\\" + ComUtils.GenRandNumString(6) + ".png";
            }
            PngBitmapEncoder  encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(croppedBitmap));
            using (FileStream  stream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Save(stream);
            }
        }
        
        // 图像下载
        public static void DownloadImage(string img_url, Action<BitmapImage> action)
        {
            // Fire-and-forget: the download runs on the thread pool and the callback runs on the
            // UI thread through the application dispatcher. The callback can receive null when the
            // download fails, and it is skipped when action is null.
            Task.Run(async () =>
            {
                BitmapImage img = await DownloadImage(img_url);
                if (action != null)
                    Application.Current.Dispatcher.Invoke(() => action(img));
            });
        }

        private static async Task<BitmapImage> DownloadImage(string img_url)
        {
            try
            {
                // Anything not starting with "http:" or "https" is treated as a server-relative
                // path: "img/a.png" becomes "/img/a.png" and is appended to
                // ServerAPI.getServerBaseUrl().
                if (!img_url.StartsWith("http:") && !img_url.StartsWith("https"))
                {
                    img_url = img_url.StartsWith("/") ? img_url : "/" + img_url;
                    img_url = ServerAPI.getServerBaseUrl() + img_url;
                }
                using (HttpResponseMessage response = await SharedHttpClient.GetAsync(img_url))
                {
                    // A non-success status returns null, and any exception, network errors
                    // included, is also turned into null.
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream imageStream = await response.Content.ReadAsStreamAsync())
                        {
                            var image = new BitmapImage();
                            image.BeginInit();
                            // OnLoad reads the whole response before the stream is disposed, and
                            // Freeze lets the image be passed from the pool thread to the UI
                            // thread.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.StreamSource = imageStream;
                            image.EndInit();
                            image.Freeze();
                            return image;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        
        public static System.Drawing.Bitmap GetBitmapFromResource(string resourceName)
        {
            try
            {
                // If the loader below throws, or the conversion fails, the error is shown with
                // code 1 and the method returns null.
                return BitmapImage2Bitmap(GetImageFromResource(resourceName));
            }
            catch (Exception ex)
            {
                MessageBoxUtils.Error("加载资源文件失败，错误码：1，原因：" + ex.Message);
            }
            return null;
        }
        
        public static BitmapImage GetImageFromResource(string resourceName)
        {
            try
            {
                return  new BitmapImage(new Uri(@"pack://application:,,,/Resource/" + Config.get().Theme + "/" + resourceName));
            }
            catch (Exception ex)
            {
                MessageBoxUtils.Error("加载资源文件失败，错误码：2，原因：" + ex.Message);
            }
            return null;
        }

        public static System.Drawing.Bitmap GetBitmapFromEmbeddedResource(string resourceName)
        {
            try
            {
                return BitmapImage2Bitmap(GetImageFromEmbeddedResource(resourceName));
            }
            catch (Exception ex)
            {
                MessageBoxUtils.Error("加载资源文件失败，错误码：3，原因：" + ex.Message);
            }
            return null;
        }
        
        public static BitmapImage GetImageFromEmbeddedResource(string resourceName)
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Manifest resource names use dots in place of folder separators, giving
                // AIDesktopTools.Resource.<Theme>.<resourceName>.
                string source = "AIDesktopTools.Resource." + Config.get().Theme + "." + resourceName;
                using (var stream = assembly.GetManifestResourceStream(source))
                {
                    if (stream == null)
                    {
                        // A resource name that is not found returns a null stream rather than
                        // throwing, so it gets its own error code 4.
                        MessageBoxUtils.Error("加载资源文件失败，错误码：4");
                        return null;
                    }
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad decodes the image before the resource stream is disposed at the end
                    // of the using block.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch (Exception ex)
            {
                MessageBoxUtils.Error("加载资源文件失败，错误码：5，原因："+ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Both dimensions are multiplied by scale and truncated, so a 1001x600 image at 0.5
        /// becomes 500x300. The result is a new bitmap and the input is left unchanged.
        /// </summary>
        public static System.Drawing.Bitmap ScaleImageByAnother(System.Drawing.Bitmap image, double scale)
        {
            // 计算宽度和高度
            int newWidth = (int)(image.Width * scale);
            int newHeight = (int)(image.Height * scale);

            // 等比缩放
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(image, new System.Drawing.Size(newWidth, newHeight));
            
            return bitmap;
        }

        /// <summary>
        /// Re-encodes as PNG and returns plain base64 with no data-URI prefix, because base64 is
        /// reset to "" before use. Null input shows a warning and returns "", while an encoding
        /// failure shows the message and returns null.
        /// </summary>
        public static string Image2Base64(BitmapImage bitmapImage)
        {
            if (bitmapImage == null)
            {
                MessageBoxUtils.Error("警告：无效资源,无法转换Base64");
                return "";
            }
            try
            {
                string base64 = "data:image/png;base64,";
                base64 = "";
                // 将 bitmapImage 转换为 Base64 字符串
                byte[] bytes;
                using (MemoryStream ms = new MemoryStream())
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmapImage));
                    encoder.Save(ms);
                    bytes = ms.ToArray();
                }
                var out_str = Convert.ToBase64String(bytes);
                // The whole encoded string is written to the trace output.
                System.Diagnostics.Trace.WriteLine("图像数据：" + base64 + out_str);
                return base64 + out_str;
            }
            catch (Exception ex)
            {
                MessageBoxUtils.Error(ex.Message);
                return null;
            }
        }
        
        public static System.Uri GetUriFromResource(string res)
        {
            // Builds a relative URI with backslashes from the current theme folder, in the form
            // \Resource\<Theme>\<res>.
            return new System.Uri(@"\Resource\" + Config.get().Theme + @"\" + res, UriKind.RelativeOrAbsolute);
        }
        
        
        public static string GenPngSavePath(string rel_path = "",string file_name = "")
        {
            // Delegates path generation to FileUtils with the extension fixed to ".png".
            return  FileUtils.getSaveFilePath(rel_path,".png", file_name);
        }
        
        
        public static BitmapSource CopyBitmapSource(BitmapSource original)
        {
            if (original == null) return null;

            // A WriteableBitmap built from the source holds its own pixel buffer, and freezing it
            // allows use from other threads.
            var copy = new WriteableBitmap(original); // 创建可写副本
            copy.Freeze(); // 冻结以跨线程使用
            return copy;
        }
        
        /// <summary>
        /// 判断给定的文件是否是GIF格式的图片。
        /// </summary>
        /// <param name="filePath">文件的路径。</param>
        /// <returns>如果文件是GIF格式，返回true；否则返回false。</returns>
        public static bool IsGif(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            byte[] gif87aSignature = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 }; // "GIF87a"
            byte[] gif89aSignature = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 }; // "GIF89a"

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] header = new byte[6];
                if (fs.Read(header, 0, header.Length) < 6)
                {
                    return false; // 文件太小，无法读取头部信息
                }

                return CompareArrays(header, gif87aSignature) || CompareArrays(header, gif89aSignature);
            }
        }

        /// <summary>
        /// Returns true only when both arrays have the same length and every byte matches in order.
        /// </summary>
        protected static bool CompareArrays(byte[] array1, byte[] array2)
        {
            if (array1.Length != array2.Length)
            {
                return false;
            }

            for (int i = 0; i < array1.Length; i++)
            {
                if (array1[i] != array2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares width/height against targetWidth/targetHeight and accepts an absolute
        /// difference below 0.01. For a 16:9 target (1.7778), 1920x1081 (1.7761) passes, while
        /// 1920x1200 (1.6) fails and shows a dialog with the actual size. A load failure also shows
        /// a dialog and returns false.
        /// </summary>
        public static bool CheckImageAspectRatio(string imagePath, int targetWidth, int targetHeight)
        {
            try
            {
                using (var image = System.Drawing.Image.FromFile(imagePath))
                {
                    int width = image.Width;
                    int height = image.Height;

                    double aspectRatio = (double)width / height;
                    double targetAspectRatio = (double)targetWidth / targetHeight;

                    // 允许1%的误差
                    if (Math.Abs(aspectRatio - targetAspectRatio) < 0.01)
                    {
                        return true;
                    }
                    else
                    {
                        MessageBoxUtils.HCError($"图片宽高为 {width}x{height}，不符合要求的比例 {targetWidth}:{targetHeight}，请调整后重试！", "图像比例错误");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxUtils.HCError($"加载图像失败：{ex.Message}", "错误");
                return false;
            }
        }
    }
    
    
}
