/*
 * Turns a batch of input image paths into upload-ready files, working on a thread-pool task so the
 * caller's thread is not blocked. Each path is checked for existence and measured with
 * ImageUtils.GetImageLongSide. A file is rewritten as a JPEG in the application's cache folder
 * through ImageUtils.ResizeImageByMaxLenAndSave only when its extension is not .jpg/.jpeg or its
 * long side exceeds the limit; otherwise the original path is passed through. Any missing,
 * unreadable or unconvertible file throws and ends the whole batch, so a caller gets either a
 * result for every input or none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// 单张图片预处理结果
    /// </summary>
    public class ImageUploadPreprocessResult
    {
        /// <summary>
        /// Position of the image in the input list, so results can be matched back to sourceFiles.
        /// </summary>
        public int Index { get; set; }
        public string OriginalPath { get; set; }
        /// <summary>
        /// Either the untouched OriginalPath or a newly written JPEG under the cache folder.
        /// </summary>
        public string ReadyPath { get; set; }
        /// <summary>
        /// True only when ReadyPath was generated in the cache folder by this preprocessor.
        /// </summary>
        public bool IsTempFile { get; set; }
    }

    /// <summary>
    /// 新接口图片输入预处理器
    /// 将非JPEG或长边超限的输入图片转换为JPEG格式，并按长边上限缩放
    /// </summary>
    public static class ImageUploadPreprocessor
    {
        /// <summary>
        /// 预处理图片列表：转换为JPEG，调整尺寸
        /// </summary>
        /// <param name="sourceFiles">原始图片路径列表</param>
        /// <param name="maxLongSide">最大长边</param>
        /// <param name="cacheFilePrefix">临时文件名前缀</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>预处理结果列表</returns>
        public static Task<List<ImageUploadPreprocessResult>> PrepareAsync(IList<string> sourceFiles, int maxLongSide, string cacheFilePrefix, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Passing the token to Task.Run lets a token that is already cancelled stop the task
            // before any file is touched.
            return Task.Run(() =>
            {
                var results = new List<ImageUploadPreprocessResult>();
                // The cache folder sits under the application root and is created once, before the
                // loop, so every converted file in the batch has somewhere to go.
                string cacheRoot = Path.Combine(SysUtils.GetAppRootPath(), "cache");
                FileUtils.CreateDirectory(cacheRoot);

                for (int i = 0; i < sourceFiles.Count; i++)
                {
                    // Cancellation is only checked between images, so a conversion that has
                    // already started runs to completion.
                    cancellationToken.ThrowIfCancellationRequested();
                    string originalPath = sourceFiles[i];
                    
                    if (!File.Exists(originalPath))
                    {
                        throw new FileNotFoundException("图片不存在", originalPath);
                    }

                    // 获取图片长边
                    int longSide = ImageUtils.GetImageLongSide(originalPath);
                    // GetImageLongSide reports any load failure as 0, so a non-positive value
                    // means the file could not be decoded.
                    if (longSide <= 0)
                    {
                        throw new InvalidOperationException("无法获取图片尺寸: " + originalPath);
                    }

                    // 判断是否需要转换
                    string ext = Path.GetExtension(originalPath).ToLower();
                    // The format is judged by the lowercased extension only, so a file's contents
                    // are never inspected here.
                    bool isJpeg = (ext == ".jpg" || ext == ".jpeg");
                    bool needResize = longSide > maxLongSide;
                    // Example with maxLongSide 2048: a 3000x2000 .jpg is rewritten because of its
                    // size, a 1000x800 .png is rewritten because of its format, and a 1000x800
                    // .JPG is used as is.
                    bool needConvert = !isJpeg || needResize;

                    string readyPath = originalPath;
                    bool isTemp = false;

                    if (needConvert)
                    {
                        // 生成临时文件路径
                        readyPath = Path.Combine(cacheRoot, string.Format("{0}_{1}_{2}.jpg", 
                            cacheFilePrefix, i, ComUtils.GenRandNumString(6)));

                        // 调用ImageUtils的方法进行转换和缩放
                        if (!ImageUtils.ResizeImageByMaxLenAndSave(originalPath, maxLongSide, readyPath))
                        {
                            // A false return from the resize call becomes an exception, so no
                            // result entry ever points at a file that was not written.
                            throw new InvalidOperationException("图片预处理失败，请检查原图后再试");
                        }

                        isTemp = true;
                        System.Diagnostics.Trace.WriteLine(string.Format("✓ ImagePreprocessor: 图片已转换为JPEG - {0} → {1} (原格式: {2}, 需要缩放: {3})",
                            Path.GetFileName(originalPath), Path.GetFileName(readyPath), ext, needResize));
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("✓ ImagePreprocessor: 图片无需处理 - " + Path.GetFileName(originalPath) + " (已是JPEG且尺寸合适)");
                    }

                    // Results are appended in input order, so each result's Index equals its
                    // position in the returned list.
                    results.Add(new ImageUploadPreprocessResult
                    {
                        Index = i,
                        OriginalPath = originalPath,
                        ReadyPath = readyPath,
                        IsTempFile = isTemp
                    });
                }

                return results;
            }, cancellationToken);
        }
    }
}
