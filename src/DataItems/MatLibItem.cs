/*
 * Represents one downloadable material-library entry: a resource file, a thumbnail and a
 * description file, each fetched from a URL into a folder named after Title under the custom
 * config path. update must run first, since it fills the parallel arrays the download methods
 * read: index 0 is the resource, 1 the thumbnail and 2 the description. startDownload walks them
 * in order on background tasks and reports progress on the UI thread through bound properties.
 * Every file path goes through combineInside, which throws when a decoded name would leave the
 * entry's folder.
 */
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    // 素材库条目类，继承自INotifyPropertyChanged接口，用于数据绑定和属性变更通知
    public class MatLibItem : INotifyPropertyChanged
    {
        // 属性变更事件处理程序
        public event PropertyChangedEventHandler PropertyChanged;

        // 通知属性已更改
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 索引属性
        public int SelectedIdx { get; set; }

        // 排序属性
        public int Sort { get; set; }

        // 标题属性
        public string Title { get; set; } = "";

        // 预览图片属性
        public string Thumb { get; set; } = "";

        // 资源下载地址属性
        public string Res_Url { get; set; } = "";

        // 资源说明下载地址属性
        public string Desc_Url { get; set; } = "";

        // 标记
        public string Tag { get; set; } = "";
        /// <summary>
        /// For the Grasshopper tag, 0 makes getResFile point at the generated command.txt instead
        /// of the downloaded resource.
        /// </summary>
        public int Gh_Action { get; set; } = 0;

        // 下载进度属性
        public double downloadProgress { get; set; } = 0;
        public double DownloadProgress
        {
            get { return downloadProgress; }
            set
            {
                // Unlike the other notifying setters, this one raises PropertyChanged even when
                // the value is unchanged.
                downloadProgress = value;
                OnPropertyChanged("DownloadProgress");
            }
        }

        // 视图下载按钮可见属性
        public Visibility downIconVisible { get; set; } = Visibility.Visible;
        public Visibility DownIconVisible
        {
            get { return downIconVisible; }
            set
            {
                if (downIconVisible != value)
                {
                    downIconVisible = value;
                    OnPropertyChanged(nameof(DownIconVisible));
                }
            }
        }

        public Visibility downloadLayoutVisible { get; set; } = Visibility.Collapsed;
        public Visibility DownloadLayoutVisible
        {
            get { return downloadLayoutVisible; }
            set
            {
                if (downloadLayoutVisible != value)
                {
                    downloadLayoutVisible = value;
                    OnPropertyChanged(nameof(DownloadLayoutVisible));
                }
            }
        }


        // 边框厚度属性
        private Thickness borderThickness { get; set; }
        public Thickness BorderThickness
        {
            get { return borderThickness; }
            set
            {
                if (borderThickness != value)
                {
                    borderThickness = value;
                    OnPropertyChanged(nameof(BorderThickness));
                }
            }
        }

        // 边框颜色属性
        private SolidColorBrush borderColor { get; set; }
        public SolidColorBrush BorderColor
        {
            get { return borderColor; }
            set
            {
                if (borderColor != value)
                {
                    borderColor = value;
                    OnPropertyChanged(nameof(BorderColor));
                }
            }
        }

        // 设置选中状态
        public void SetSelected(bool isSelected, ObservableCollection<MatLibItem> matLibItems = null)
        {
            if (matLibItems != null)
            {
                foreach (var item in matLibItems)
                {
                    item.SetSelected(false);
                }
            }
            if (isSelected)
            {
                this.BorderThickness = new Thickness(3); // 选中状态下边框变粗
                this.BorderColor = ThemeUtils.getSolidColorBrush("SCB_17"); // 选中状态下的边框颜色
            }
            else
            {
                this.BorderThickness = ThemeUtils.getThickness("THI_2"); // 非选中状态下边框变细
                this.BorderColor = ThemeUtils.getSolidColorBrush("SCB_1");
            }
        }

        public MatLibItem() { }

        // 更新下载图标状态以及下载地址和保存路径
        public void update()
        {
            // isDownloaded uses getResFile with its tag check, so for a Grasshopper entry with
            // Gh_Action 0 it looks for command.txt, which doDownload writes only after all three
            // files are handled.
            DownIconVisible = isDownloaded() ? Visibility.Collapsed : Visibility.Visible;
            save_paths = new string[]{
                getResFile(),getThumbFile(),getDescFile(),
            };
            download_urls = new string[] { Res_Url, Thumb, Desc_Url };
        }

        // 存储下载文件路径
        private string[] save_paths;
        private string[] download_urls;
        private HttpUtils httpUtils = new HttpUtils("");

        // 开始下载资源
        public void startDownload(System.Action<bool, double> action)
        {
            // The whole chain runs off the UI thread. Each callback is marshalled back through
            // SysUtils.RunOnMain, where the progress layout is hidden once isFinished is true and
            // the caller's action then receives the same values.
            Task.Run(() =>
            {
                updateDownloadStatus(true, 0);
                doDownload(0, (isFinished, progress) =>
                {
                    SysUtils.RunOnMain(() =>
                    {
                        updateDownloadStatus(!isFinished, progress);
                        action?.Invoke(isFinished, progress);
                    });
                });
            });
        }
        private void updateDownloadStatus(bool isShow, double progress)
        {
            SysUtils.RunOnMain(() =>
            {
                this.DownloadLayoutVisible = isShow ? Visibility.Visible : Visibility.Collapsed;
                this.DownloadProgress = progress;
            });
        }

        // 开始下载资源
        public void downloadRes(string url, System.Action action)
        {
            // 查找索引
            int idx = -1;
            // url is matched against the current download_urls entries, which doDownload may
            // already have rewritten from relative to absolute. When no entry matches, nothing is
            // downloaded and action is never called.
            for (int i = 0; i < download_urls.Length; i++)
            {
                if (download_urls[i].Equals(url))
                {
                    idx = i;
                    break;
                }
            }

            // 已存在文件直接调用回调
            if (idx >= 0 && File.Exists(save_paths[idx]))
            {
                // Here any existing file counts, even an empty one, whereas doDownload also
                // requires a non-zero length.
                action?.Invoke();
            }
            else
            {
                if (idx >= 0)
                {
                    // On an error response the error text is written to the target path, and
                    // action is called either way.
                    httpUtils.DownloadFile(url, save_paths[idx], (resp) =>
                    {
                        // 失败内容
                        if (resp.IsError())
                        {
                            // 写入到文件
                            File.WriteAllText(save_paths[idx], resp.GetErrorInfo());
                        }
                        // 调用回调
                        action?.Invoke();
                    });
                }
            }
        }
        // 执行下载逻辑
        private void doDownload(int res_idx, System.Action<bool, double> action)
        {
            // 递归结束条件：所有资源均已处理
            if (res_idx > download_urls.Length - 1)
            {
                // Reached after the last index. For a Grasshopper entry a command.txt is written
                // holding -GrasshopperPlayer and the quoted path from getResFile(false), which
                // skips the tag check.
                if (this.Tag.Equals("Grasshopper"))
                {
                    // 写入到文件
                    File.WriteAllText(getResPath() + "\\command.txt", "-GrasshopperPlayer \"" + getResFile(false) + "\"");
                }
                // 所有资源下载完成，调用根回调
                action?.Invoke(true, 100);
                return; // 退出递归
            }
            // A non-HTTP URL is treated as relative and prefixed with the server base URL; the
            // array entry itself is replaced, so later calls see the absolute form.
            if (!HttpUtils.isHttpUrl(download_urls[res_idx]))
            {
                // 相对路径处理：拼接ServerAPI基础URL
                download_urls[res_idx] = ServerAPI.getServerBaseUrl() + download_urls[res_idx];
            }

            // 已存在文件直接调用回调
            if (File.Exists(save_paths[res_idx]) && (new FileInfo(save_paths[res_idx]).Length > 0))
            {
                // Files already present with content are skipped without a progress report, and
                // the next index is handled on a new task rather than by direct recursion.
                res_idx++;
                Task.Run(() => { doDownload(res_idx, action); });
            }
            else
            {
                httpUtils.DownloadFile(download_urls[res_idx],
                   save_paths[res_idx],
                   (resp) =>
                   {
                       // 失败内容
                       if (resp.IsError())
                       {
                           // 写入到文件
                           File.WriteAllText(save_paths[res_idx], resp.GetErrorInfo());
                       }
                       // res_idx is captured by the callback, so incrementing it here moves the
                       // walk on. With three URLs, the downloads report 33.3, 66.7 and 100 with
                       // isFinished false, and the end branch then reports 100 with isFinished
                       // true.
                       res_idx++;
                       action?.Invoke(false, (double)res_idx / download_urls.Length * 100);
                       // 一直下载后面的文件
                       Task.Run(() => { doDownload(res_idx, action); });
                   }
                );
            }
        }

        // 获取文件名称
        public string getFileName()
        {
            // Returns the URL-decoded file name of Res_Url, without any folder.
            return StringUtils.URLDecode(FileUtils.getFileName(this.Res_Url));
        }
        // 获得资源文件名
        public string getResFile(bool checkTagType = true)
        {
            if (checkTagType)
            {
                if (this.Tag.Equals("Grasshopper")) 
                {
                    if (Gh_Action == 0)
                    {
                        // 默认按照脚本方式打开
                        return getResPath() + "\\" + "command.txt";
                    }
                }
            }
            // Otherwise, or when checkTagType is false, the path is the entry folder plus the
            // URL-decoded file name of Res_Url.
            return combineInside(getResPath(), StringUtils.URLDecode(FileUtils.getFileName(this.Res_Url)));
        }
        // 是否下载文件
        public bool isDownloaded()
        {
            return File.Exists(getResFile());
        }
        // 获得预览图文件名
        public string getThumbFile()
        {
            return combineInside(getResPath(), StringUtils.URLDecode(FileUtils.getFileName(this.Thumb)));
        }
        // 获得说明文件名
        public string getDescFile()
        {
            return combineInside(getResPath(), StringUtils.URLDecode(FileUtils.getFileName(this.Desc_Url)));
        }

        // 获得资源存储路径
        public string getResPath()
        {
            // 素材库路径
            string libPath = combineInside(Config.get().CustomConfigPath + "\\matlibs", this.Title);
            // 创建目录
            FileUtils.CreateDirectory(libPath);
            // Every file getter goes through here, so each path lookup also calls
            // FileUtils.CreateDirectory for the entry folder, and a Title that leaves the matlibs
            // folder throws.
            return libPath;
        }

        // 拼接路径并确保结果位于指定目录之内
        private static string combineInside(string baseDir, string name)
        {
            // With base C:\cfg\matlibs, the name a.zip gives C:\cfg\matlibs\a.zip, while ..\x.zip
            // resolves to C:\cfg\x.zip and throws. The path returned is the plain concatenation,
            // not the resolved full path.
            string combined = baseDir + "\\" + name;
            string baseFull = Path.GetFullPath(baseDir + "\\").TrimEnd('\\');
            string full = Path.GetFullPath(combined).TrimEnd('\\');
            // Comparison ignores case, and the separator is appended before StartsWith so that a
            // sibling such as matlibs2 does not count as inside; an empty name resolves to the
            // base itself and is accepted.
            if (!full.Equals(baseFull, StringComparison.OrdinalIgnoreCase) &&
                !full.StartsWith(baseFull + "\\", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("路径超出素材库目录: " + name);
            }
            return combined;
        }
    }

}
