/*
 * Offers a newer version to the user and installs it by replacing the running program's files. The
 * Update button starts a download through HttpUtils. Progress comes back as MsgBroadcaster events,
 * and the handler keeps only events whose tag matches from_tag. When the download reaches 100, a
 * worker waits until the file can be opened, then the UI thread checks the package and
 * StartUpdateProcess unpacks it. StartUpdateProcess then writes a PowerShell script and a batch
 * fallback, launches one of them, and closes the main window so the script can copy files over the
 * install folder and restart the program. Window_Loaded must run before the button is used,
 * because it creates httpUtils and subscribes to the broadcaster; isReadyDownload later decides
 * what Window_Closing reports.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using AIDesktopTools.Extends;

namespace AIDesktopTools.Windows {
    public partial class UpdateWindow : Window {

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        /// <summary>
        /// Tag sent with the download request and compared with the tag on each progress event; an
        /// empty or blank tag turns the filter off, so every progress event is accepted.
        /// </summary>
        private string from_tag = "";
        private bool tophead_area = false;
        private HttpUtils httpUtils;
        private AppUpdatePackData updatePackData;
        /// <summary>
        /// Full path of the zip for the current download attempt; each attempt builds a new name,
        /// and verification, extraction and both generated scripts all read this field.
        /// </summary>
        private string update_pack_file;
        private MainWindow mainWindow;
        /// <summary>
        /// Becomes true once the package has passed verification, is reset to false on any download
        /// or update failure, and is checked by Window_Closing to decide whether to broadcast that
        /// no update happened.
        /// </summary>
        private bool isReadyDownload;
        /// <summary>
        /// Reset to 0 by the Update button and incremented before each comparison in
        /// HandleDownloadError, so with a limit of 3 the sequence is: failure 1 → retry, failure 2
        /// → retry, failure 3 → give up, giving three download attempts in total.
        /// </summary>
        private int downloadRetryCount = 0;
        private const int MAX_DOWNLOAD_RETRY = 3;
        private const int DOWNLOAD_RETRY_DELAY_MS = 2000;

        /// <summary>
        /// Install folder of the running program, set in Window_Loaded; it is the copy destination,
        /// the script working directory and the folder where the relaunched exe is expected.
        /// </summary>
        private string app_path;
        /// <summary>
        /// Cache for GetUpdateWorkDir; an empty string means both candidate folders failed, and
        /// callers test for blank before using it.
        /// </summary>
        private string update_work_dir;


        /// <summary>
        /// Only stores the arguments; nothing touches controls or the network until Window_Loaded.
        /// </summary>
        public UpdateWindow(AppUpdatePackData updatePackData, string from_tag, MainWindow mainWindow) {
            InitializeComponent();
            this.DataContext = this;

            this.from_tag = from_tag;
            this.updatePackData = updatePackData;
            this.mainWindow = mainWindow;
        }

        /// <summary>
        /// 获取更新工作目录 - 优先使用LocalAppData，失败时退到Temp
        /// </summary>
        private string GetUpdateWorkDir() {
            if (!string.IsNullOrWhiteSpace(update_work_dir) && Directory.Exists(update_work_dir)) {
                return update_work_dir;
            }

            string preferredDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DesignToolbox", "update_cache");

            if (TryCreateDirectory(preferredDir)) {
                update_work_dir = preferredDir;
                return update_work_dir;
            }

            string fallbackDir = Path.Combine(Path.GetTempPath(), "DesignToolbox", "update_cache");
            if (TryCreateDirectory(fallbackDir)) {
                update_work_dir = fallbackDir;
                return update_work_dir;
            }

            NotifyUpdateWorkDirError(preferredDir, fallbackDir);
            update_work_dir = "";
            return update_work_dir;
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder already exists, so this also reports true for
        /// an existing folder; the Exists recheck and the catch both turn any problem into false
        /// instead of an exception.
        /// </summary>
        private static bool TryCreateDirectory(string path) {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try {
                Directory.CreateDirectory(path);
                return Directory.Exists(path);
            } catch {
                return false;
            }
        }

        private void NotifyUpdateWorkDirError(string primaryDir, string fallbackDir) {
            // Marshalled to the UI thread because GetUpdateWorkDir is also reached from the worker
            // thread in StartUpdateProcess and from WriteUpdateLog.
            SysUtils.RunOnMain(() => {
                MessageBoxUtils.Error($"无法创建更新缓存目录：\n{primaryDir}\n\n已尝试备用目录：\n{fallbackDir}\n\n请检查磁盘权限或剩余空间后重试。");
            });
        }


        //窗口移动
        private void topheadWindowMove(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) {
                tophead_area = true;
                // DragMove throws if the left button is no longer pressed when it runs, so the
                // exception is swallowed instead of crashing the handler.
                try { DragMove(); } catch (Exception) { }
            }
        }
        private void topheadWindowStopMove(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left && tophead_area) {
                tophead_area = false;
            }
        }

        //按状态更新UI
        private void updateStatus(bool isUpdating) {
            if (isUpdating) {
                Btn_Update.IsEnabled = false;
                Btn_Cancel.IsEnabled = false;
                Btn_Update.Content = LanguageManager.GetString("Update_Updating");
                SP_DownloadStatus.Visibility = Visibility.Visible;
                SP_OpBtn.Visibility = Visibility.Collapsed;
            } else {
                Btn_Update.IsEnabled = true;
                Btn_Update.Content = LanguageManager.GetString("Update_Now");
                SP_DownloadStatus.Visibility = Visibility.Collapsed;
                SP_OpBtn.Visibility = Visibility.Visible;
                Btn_Cancel.IsEnabled = !updatePackData.is_force;
            }
        }

        //立即更新
        private void Btn_Update_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            updateStatus(true);
            // The counter is cleared before the first attempt so a new click always gets the full
            // number of retries, even after an earlier run ran out of them.
            downloadRetryCount = 0;
            StartDownloadUpdatePack();
        }

        /// <summary>
        /// 开始下载更新包（支持重试）
        /// </summary>
        private void StartDownloadUpdatePack() {
            // A work-folder failure goes through HandleDownloadError, so it uses up a retry like a
            // network error and is retried after the delay.
            string tempDir = GetUpdateWorkDir();
            if (string.IsNullOrWhiteSpace(tempDir)) {
                HandleDownloadError("无法创建更新缓存目录，请检查磁盘权限或空间后重试。");
                return;
            }
            string update_pack_path = Path.Combine(tempDir, "up_pack");
            FileUtils.CreateDirectory(update_pack_path);
            // Runs before the new file name is chosen, so zips and extract folders left by earlier
            // attempts are removed and only the current attempt's files remain.
            CleanupOldUpdateFiles(update_pack_path);
            // Ticks keep every attempt's name unique; for app_version "2.1.0" the file becomes
            // "up_pack\2.1.0_<ticks>.zip", so a retry never writes into a file a previous attempt
            // may still hold open.
            string update_pack_name = DateTime.Now.Ticks.ToString();
            update_pack_file = Path.Combine(update_pack_path, updatePackData.app_version + "_" + update_pack_name + ".zip");
            // Returns before the download finishes; completion and failure arrive later as
            // UpdateDownloadProgress broadcasts carrying from_tag, which
            // MsgBroadcaster_MsgReceived filters on.
            httpUtils.DownloadFileProgress(updatePackData.app_url, update_pack_file, from_tag);
        }

        /// <summary>
        /// Each delete has its own catch so one locked file or folder does not stop the rest; the
        /// outer catch covers a missing up_pack folder or an enumeration error.
        /// </summary>
        private void CleanupOldUpdateFiles(string updatePackPath) {
            try {
                foreach (var file in Directory.GetFiles(updatePackPath, "*.zip")) {
                    try { File.Delete(file); } catch { }
                }
                string tempRoot = GetUpdateWorkDir();
                if (string.IsNullOrWhiteSpace(tempRoot) || !Directory.Exists(tempRoot)) return;
                foreach (var dir in Directory.GetDirectories(tempRoot, "up_extract_*")) {
                    try { Directory.Delete(dir, true); } catch { }
                }
            } catch { }
        }

        /// <summary>
        /// 处理下载错误，支持重试
        /// </summary>
        private void HandleDownloadError(string errorMessage) {
            // Logged on every failure, including the retried ones, so the log file keeps the full
            // history even when a later attempt succeeds.
            downloadRetryCount++;
            WriteUpdateLog($"下载失败：{errorMessage}");

            if (downloadRetryCount < MAX_DOWNLOAD_RETRY) {
                SysUtils.RunOnMain(() => {
                    // The count shown is the number of failures so far, for example "(1/3)" after
                    // the first failure.
                    TBL_Speed.Text = $"下载失败，正在重试 ({downloadRetryCount}/{MAX_DOWNLOAD_RETRY})...";
                });

                // The continuation runs on a thread-pool thread after 2000 ms, so the restart is
                // marshalled back to the UI thread, where StartDownloadUpdatePack builds a fresh
                // file name.
                Task.Delay(DOWNLOAD_RETRY_DELAY_MS).ContinueWith(_ => {
                    SysUtils.RunOnMain(() => {
                        StartDownloadUpdatePack();
                    });
                });
            } else {
                SysUtils.RunOnMain(() => {
                    isReadyDownload = false;
                    updateStatus(false);
                    MessageBoxUtils.Error($"下载失败，已重试 {MAX_DOWNLOAD_RETRY} 次。\n\n错误信息：{errorMessage}\n\n您可以稍后重试，或从官网下载最新版本覆盖安装。");
                });
            }
        }

        //取消更新
        private void Btn_Cancel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Stores the time of this dismissal so the next automatic update check can be timed
            // from it; the skipped version is left unchanged.
            Config.get().lastUpdateCheck = DateTimeUtils.GetNowTimestamp();
            Config.save();
            Close();
        }

        //跳过此版本
        private void Btn_SkipVersion_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Records this version as the one to skip and also stamps the check time before
            // closing.
            Config.get().SkipUpdateVersion = updatePackData.app_version;
            Config.get().lastUpdateCheck = DateTimeUtils.GetNowTimestamp();
            Config.save();
            Close();
        }

        //Loaded
        private void Window_Loaded(object sender, RoutedEventArgs e) {

            // Created here rather than in the constructor, so the Update button depends on Loaded
            // having already run.
            httpUtils = new HttpUtils("");

            // Removed again in both Window_Unloaded and Window_Closing; removing a handler that is
            // no longer attached is a no-op, so the double removal is harmless.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;   //消息广播

            app_path = AppDomain.CurrentDomain.BaseDirectory;
            // Called early so a folder error is shown when the window opens, and so later calls
            // find the cached folder.
            GetUpdateWorkDir();

            TBL_NewVersion.Text = updatePackData.app_version;
            if (updatePackData.app_desc != null && updatePackData.app_desc.Length > 0) {
                SetDescText(updatePackData.app_desc);
            }

            //强制更新
            if (updatePackData.is_force) {
                Btn_Cancel.IsEnabled = false;
                Btn_SkipVersion.IsEnabled = false;
                Topmost = true;
                Btn_Cancel.Visibility = Visibility.Collapsed;
                Btn_SkipVersion.Visibility = Visibility.Collapsed;
            }
        }

        //消息事件收发
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e) {
            if (e.Data.Action.Equals(MsgBroadcastAction.UpdateDownloadProgress)) {
                // Only the UpdateDownloadProgress action is handled; its payload is cast to
                // DownloadProgressData and ignored when null.
                DownloadProgressData? dpd_data = (DownloadProgressData?)e.Data.ObjectData;
                if (dpd_data != null) {
                    // 忽略其他窗口/流程的进度，防止串台
                    if (!string.IsNullOrWhiteSpace(from_tag) &&
                        !string.Equals(dpd_data.tag, from_tag, StringComparison.OrdinalIgnoreCase)) {
                        return;
                    }
                    // All handling, including error handling and completion, moves onto the UI
                    // thread because the broadcast may be raised from a download thread.
                    SysUtils.RunOnMain(() => {
                        // A negative progress value is the download failure signal and goes into
                        // the retry logic instead of the progress bar.
                        if (dpd_data.progress < 0) {
                            HandleDownloadError("网络连接失败或服务器无响应");
                            return;
                        }

                        PB_DownloadProgress.Value = dpd_data.progress;
                        TBL_Speed.Text = dpd_data.GetSpeedString();

                        // Reaching 100 starts verification; the bar and speed text have already
                        // been updated with this final event.
                        if (dpd_data.progress >= 100) {
                            OnDownloadComplete();
                        }
                    });
                }
            }
        }

        /// <summary>
        /// 下载完成处理
        /// </summary>
        private void OnDownloadComplete() {
            // A missing path or missing file counts as a download failure and goes through the
            // same retry logic.
            if (string.IsNullOrWhiteSpace(update_pack_file) || !File.Exists(update_pack_file)) {
                HandleDownloadError("更新包文件不存在");
                return;
            }

            // 下载完成后在后台等待文件解除占用，避免 UI 主线程被阻塞
            string packFile = update_pack_file;
            Task.Run(() => {
                // At most 20 tries 300 ms apart, about 6 seconds; if the file is still locked
                // after that, verification runs anyway and its own reads report the error.
                WaitFileReadable(packFile, 20, 300);
                // Invoke blocks the worker until verification, which touches controls and fields,
                // has run on the UI thread.
                Application.Current.Dispatcher.Invoke(VerifyPackAndStart);
            });
        }

        /// <summary>
        /// 校验更新包并启动更新流程
        /// </summary>
        private void VerifyPackAndStart() {
            // Checks run from cheapest to most specific: size, then a text sniff for small files,
            // then the zip signature; the first failure is routed to HandleDownloadError with a
            // message built from the file size.
            var fileInfo = new FileInfo(update_pack_file!);

            // Anything under 1024 bytes is treated as an incomplete download without reading its
            // content.
            if (fileInfo.Length < 1024) {
                HandleDownloadError($"更新包文件过小({fileInfo.Length}字节)，下载可能不完整");
                return;
            }

            // 检查文件是否为HTML或XML（OSS错误页面）
            if (fileInfo.Length < 1024 * 1024) {
                string contentType = DetectFileContentType(update_pack_file!);
                if (contentType == "HTML" || contentType == "XML") {
                    // Dividing by 1024 gives the size in KB, for example 20480 bytes is shown as
                    // 20KB.
                    HandleDownloadError($"下载的文件不是更新包({contentType}内容，{(fileInfo.Length / 1024):0}KB)，请检查网络或稍后重试");
                    return;
                }
            }

            string? zipError = ValidateZipFileWithDetails(update_pack_file!);
            if (!string.IsNullOrEmpty(zipError)) {
                HandleDownloadError($"更新包验证失败：{zipError}（文件大小：{(fileInfo.Length / 1024 / 1024):0.##}MB）");
                return;
            }

            // Set before extraction starts; if extraction or script launch fails,
            // HandleUpdateFailure sets it back to false.
            isReadyDownload = true;
            StartUpdateProcess();
        }

        /// <summary>
        /// 等待文件解除独占占用（下载完成后杀软可能仍在扫描）
        /// </summary>
        private static void WaitFileReadable(string path, int attempts, int delayMs) {
            for (int i = 0; i < attempts; i++) {
                try {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { }
                    return;
                } catch (IOException) {
                    Thread.Sleep(delayMs);
                } catch {
                    return;
                }
            }
        }

        /// <summary>
        /// 检测文件内容类型（根据文件头部特征，而非文本匹配）
        /// </summary>
        private string DetectFileContentType(string filePath) {
            // Decodes up to the first 256 bytes as UTF-8 and trims leading whitespace so markup
            // preceded by blank lines is still recognised. The comparisons ignore case. The result
            // is "HTML", "XML", "ZIP" or "Other", and a read error also gives "Other".
            try {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                byte[] buffer = new byte[256];
                int bytesRead = fs.Read(buffer, 0, buffer.Length);

                if (bytesRead > 0) {
                    string header = Encoding.UTF8.GetString(buffer, 0, bytesRead).TrimStart();

                    // 检测HTML特征
                    if (header.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) ||
                        header.StartsWith("<html", StringComparison.OrdinalIgnoreCase) ||
                        header.StartsWith("<HTML", StringComparison.OrdinalIgnoreCase)) {
                        return "HTML";
                    }

                    // 检测XML特征
                    if (header.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ||
                        header.StartsWith("<Error", StringComparison.OrdinalIgnoreCase)) {
                        return "XML";
                    }

                    // 检测ZIP特征
                    if (buffer[0] == 0x50 && buffer[1] == 0x4B) {
                        return "ZIP";
                    }
                }
            } catch {
                // 忽略读取错误
            }

            return "Other";
        }

        /// <summary>
        /// 验证ZIP文件完整性（返回详细的错误信息）
        /// </summary>
        private string? ValidateZipFileWithDetails(string zipPath) {
            // Returns null when the package looks valid, and otherwise returns a message that
            // HandleDownloadError shows to the user. Only the first four bytes decide validity, so
            // the entries and the end of the archive are not checked here.
            try {
                using var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);

                // 读取文件头部（ZIP文件以 PK\x03\x04 开头）
                byte[] header = new byte[4];
                if (fs.Read(header, 0, 4) != 4) {
                    return "无法读取文件头";
                }

                // 检查ZIP文件签名
                if (header[0] == 0x50 && header[1] == 0x4B) {
                    if (header[2] == 0x03 && header[3] == 0x04) {
                        return null; // ZIP文件有效
                    } else if (header[2] == 0x05 && header[3] == 0x06) {
                        return "ZIP文件为空";
                    } else {
                        return $"不支持的ZIP格式(0x{header[2]:X2}{header[3]:X2})";
                    }
                }

                // 检查是否为HTML（常见的下载失败情况）
                fs.Position = 0;
                byte[] textBuffer = new byte[200];
                int bytesRead = fs.Read(textBuffer, 0, textBuffer.Length);
                string fileHeader = Encoding.UTF8.GetString(textBuffer, 0, bytesRead).TrimStart();

                // Any '<' and '>' in the first 200 bytes counts as markup; the AccessDenied and
                // NoSuchKey markers pick out a storage error page and produce a more specific
                // message.
                if (fileHeader.Contains("<") && fileHeader.Contains(">")) {
                    if (fileHeader.Contains("AccessDenied") || fileHeader.Contains("NoSuchKey")) {
                        return "OSS文件不存在或已过期，请联系客服更新下载链接";
                    }
                    return "下载的是HTML/XML页面而非ZIP文件，可能是下载链接已失效";
                }

                // Reports the four header bytes in hex; a file starting with 0x41 0x42 0x43 0x44
                // is reported as "0x41424344".
                return $"不是ZIP文件(头部: 0x{header[0]:X2}{header[1]:X2}{header[2]:X2}{header[3]:X2})";
            } catch (IOException ex) {
                return $"文件读取IO错误: {ex.Message}";
            } catch (Exception ex) {
                return $"文件验证失败: {ex.Message}";
            }
        }

        /// <summary>
        /// 验证ZIP文件完整性（简化版，向后兼容）
        /// </summary>
        private bool ValidateZipFile(string zipPath) {
            string? error = ValidateZipFileWithDetails(zipPath);
            return string.IsNullOrEmpty(error);
        }

        /// <summary>
        /// 开始更新流程（解压和脚本执行）
        /// </summary>
        private void StartUpdateProcess() {
            // The whole body runs on a thread-pool thread; every control update is marshalled with
            // RunOnMain, and any failure, including exceptions that escape, ends in
            // HandleUpdateFailure.
            Task.Run(() => {
                try {
                    SysUtils.RunOnMain(() => {
                        TBL_Speed.Text = LanguageManager.GetString("Update_Extracting");
                    });

                    string tempDir = GetUpdateWorkDir();
                    if (string.IsNullOrWhiteSpace(tempDir)) {
                        HandleUpdateFailure("无法创建更新缓存目录，请检查磁盘权限或空间后重试。");
                        return;
                    }
                    // The tick suffix makes the name unique, so the existence check and delete
                    // only matter if two runs land on the same tick.
                    string unzipFolder = Path.Combine(tempDir, "up_extract_" + DateTime.Now.Ticks.ToString());

                    // 清理旧解压目录
                    if (Directory.Exists(unzipFolder)) {
                        Directory.Delete(unzipFolder, true);
                    }
                    Directory.CreateDirectory(unzipFolder);

                    // 解压更新包
                    try {
                        ZipFile.ExtractToDirectory(update_pack_file!, unzipFolder);
                        WriteUpdateLog($"解压完成：{unzipFolder}");
                    } catch (Exception ex) {
                        HandleUpdateFailure($"解压更新包失败：{ex.Message}");
                        return;
                    }

                    // 找到实际的应用程序目录（有些压缩包会嵌套一层目录）
                    string sourceDir = unzipFolder;
                    // If the archive holds exactly one folder and no loose files, that folder is
                    // used as the source: a zip holding only "App\" copies the contents of App,
                    // while "App\" plus "readme.txt" copies the archive root.
                    string[] subDirs = Directory.GetDirectories(unzipFolder);
                    string[] subFiles = Directory.GetFiles(unzipFolder);
                    if (subDirs.Length == 1 && subFiles.Length == 0) {
                        // 只有一个子目录，可能是嵌套结构
                        sourceDir = subDirs[0];
                    }

                    // 校验更新包内主程序存在
                    string expectedName = "设计师AI工具箱.exe";
                    // IsExePresent also searches subfolders, so the check passes even when the exe
                    // sits deeper in sourceDir than the root that gets copied.
                    if (!IsExePresent(sourceDir, expectedName)) {
                        HandleUpdateFailure($"更新包内未找到主程序文件：{expectedName}");
                        return;
                    }


                    SysUtils.RunOnMain(() => {
                        TBL_Speed.Text = LanguageManager.GetString("Update_PreparingScript");
                    });

                    string batPath = Path.Combine(tempDir, "do_update.ps1");
                    string exeFilePath = Path.Combine(app_path, expectedName);
                    // The scripts receive this process id and wait until it is gone before
                    // copying, so files in use by this program are released first.
                    int currentPid = Process.GetCurrentProcess().Id;

                    // AppDomain.BaseDirectory normally ends with a separator; trimming stops a
                    // quoted path from ending in \" inside the script commands, which command-line
                    // parsing would read as an escaped quote.
                    string sourceDirPath = sourceDir.TrimEnd('\\');
                    string destDirPath = app_path.TrimEnd('\\');
                    string tempPath = unzipFolder.TrimEnd('\\');
                    // Same file that WriteUpdateLog appends to, so the log covers this program's
                    // steps and the PowerShell script's steps together.
                    string logFile = Path.Combine(tempDir, "update_log.txt");

                    // 创建简化的 PowerShell 脚本 - 避免 WPF 窗口可能的问题
                    string psScript = GenerateSimplePsScript(
                        currentPid,
                        sourceDirPath,
                        destDirPath,
                        tempPath,
                        update_pack_file!,
                        exeFilePath,
                        logFile);

                    // 创建备用批处理脚本
                    string batPath2 = Path.Combine(tempDir, "do_update.bat");
                    string batScriptContent = GenerateBatScript(currentPid, sourceDirPath, destDirPath, tempPath, update_pack_file!, exeFilePath);

                    // Written as UTF-8 with a byte-order mark; Windows PowerShell reads a BOM-less
                    // script in the system code page, which would garble the Chinese text in it.
                    File.WriteAllText(batPath, psScript, new UTF8Encoding(true));
                    File.WriteAllText(batPath2, batScriptContent, Encoding.GetEncoding("GBK"));

                    WriteUpdateLog($"生成更新脚本：{batPath}");
                    WriteUpdateLog($"生成备用脚本：{batPath2}");

                    SysUtils.RunOnMain(() => {
                        TBL_Speed.Text = LanguageManager.GetString("Update_Starting");
                    });

                    // 尝试启动 PowerShell 脚本
                    bool scriptStarted = false;
                    // PowerShell counts as started only if it is still running 500 ms after
                    // launch; a script that exits or fails within that window is treated as not
                    // started, and the batch script is then launched as well.
                    try {
                        var psi = new ProcessStartInfo {
                            FileName = "powershell.exe",
                            Arguments = $"-ExecutionPolicy Bypass -NoProfile -WindowStyle Hidden -File \"{batPath}\"",
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            WorkingDirectory = app_path
                        };
                        var process = Process.Start(psi);
                        if (process != null) {
                            Thread.Sleep(500);
                            if (!process.HasExited) {
                                scriptStarted = true;
                                WriteUpdateLog("PowerShell 更新脚本启动成功");
                            }
                        }
                    } catch {
                        // PowerShell 启动失败，尝试批处理
                    }

                    // 如果 PowerShell 失败，使用批处理脚本
                    if (!scriptStarted) {
                        try {
                            var psi = new ProcessStartInfo {
                                FileName = "cmd.exe",
                                Arguments = $"/c \"{batPath2}\"",
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden,
                                WorkingDirectory = app_path
                            };
                            // For cmd, a Start call that does not throw is enough to count as
                            // started; there is no wait or exit check.
                            Process.Start(psi);
                            scriptStarted = true;
                            WriteUpdateLog("CMD 更新脚本启动成功");
                        } catch {
                            // 批处理脚本也失败
                        }
                    }

                    if (!scriptStarted) {
                        HandleUpdateFailure("无法启动更新脚本，请尝试以管理员身份运行程序");
                        return;
                    }

                    // Gives the launched script a moment before the main window closes.
                    Thread.Sleep(1000);

                    SysUtils.RunOnMain(() => {
                        // Set again on the UI thread so Window_Closing skips its "nothing"
                        // broadcast while the update is under way.
                        isReadyDownload = true;
                        mainWindow.Close();
                    });
                } catch (Exception ex) {
                    HandleUpdateFailure($"更新过程出错：{ex.Message}");
                }
            });
        }

        /// <summary>
        /// 生成简化的 PowerShell 更新脚本（无 GUI，仅控制台显示）
        /// </summary>
        private string GenerateSimplePsScript(
            int pid,
            string sourceDir,
            string destDir,
            string tempDir,
            string zipFile,
            string exeFilePath,
            string logFilePath) {
            var script = new System.Text.StringBuilder();

            // 基本设置
            script.AppendLine("[Console]::OutputEncoding = [System.Text.Encoding]::UTF8");
            script.AppendLine("$ErrorActionPreference = 'Continue'");
            script.AppendLine("$host.UI.RawUI.WindowTitle = '设计师AI工具箱 - 更新程序'");
            script.AppendLine();

            // 变量定义
            script.AppendLine($"$targetPid = {pid}");
            script.AppendLine($"$sourceDir = '{EscapePsSingleQuoted(sourceDir)}'");
            script.AppendLine($"$destDir = '{EscapePsSingleQuoted(destDir)}'");
            script.AppendLine($"$tempDir = '{EscapePsSingleQuoted(tempDir)}'");
            script.AppendLine($"$zipFile = '{EscapePsSingleQuoted(zipFile)}'");
            script.AppendLine($"$exePath = '{EscapePsSingleQuoted(exeFilePath)}'");
            script.AppendLine($"$logFile = '{EscapePsSingleQuoted(logFilePath)}'");
            // Captured at the start because it is needed both to relaunch this same file elevated
            // and to delete the file at the end.
            script.AppendLine("$scriptPath = $MyInvocation.MyCommand.Path");
            script.AppendLine();

            // 日志函数
            script.AppendLine("function Write-Log {");
            script.AppendLine("    param([string]$msg)");
            script.AppendLine("    $timestamp = Get-Date -Format 'yyyy-MM-dd HH:mm:ss'");
            script.AppendLine("    $logLine = \"[$timestamp] $msg\"");
            script.AppendLine("    Write-Host $msg");
            script.AppendLine("    Add-Content -Path $logFile -Value $logLine -ErrorAction SilentlyContinue");
            script.AppendLine("}");
            script.AppendLine();

            // 管理员权限检查
            script.AppendLine("function Test-IsAdmin {");
            script.AppendLine("    $identity = [Security.Principal.WindowsIdentity]::GetCurrent()");
            script.AppendLine("    $principal = New-Object Security.Principal.WindowsPrincipal($identity)");
            script.AppendLine("    return $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)");
            script.AppendLine("}");
            script.AppendLine();

            // Decides whether elevation is needed by trying to write a randomly named probe file
            // into the target folder; any write failure returns true.
            script.AppendLine("function Test-NeedsAdmin {");
            script.AppendLine("    param([string]$path)");
            script.AppendLine("    $testFile = Join-Path $path ('_test_' + [guid]::NewGuid().ToString('N').Substring(0,8) + '.tmp')");
            script.AppendLine("    try {");
            script.AppendLine("        [System.IO.File]::WriteAllText($testFile, 'test')");
            script.AppendLine("        Remove-Item $testFile -Force -ErrorAction SilentlyContinue");
            script.AppendLine("        return $false");
            script.AppendLine("    } catch { return $true }");
            script.AppendLine("}");
            script.AppendLine();

            // 显示简单进度
            script.AppendLine("Write-Host '========================================' -ForegroundColor Cyan");
            script.AppendLine("Write-Host '       设计师AI工具箱 更新程序         ' -ForegroundColor Cyan");
            script.AppendLine("Write-Host '========================================' -ForegroundColor Cyan");
            script.AppendLine("Write-Host ''");
            script.AppendLine();

            // 记录开始
            script.AppendLine("Write-Log '更新脚本开始执行'");
            script.AppendLine("Write-Log \"源目录: $sourceDir\"");
            script.AppendLine("Write-Log \"目标目录: $destDir\"");
            script.AppendLine();

            // 管理员权限检查
            script.AppendLine("$isAdmin = Test-IsAdmin");
            script.AppendLine("$needsAdmin = Test-NeedsAdmin -path $destDir");
            // The non-elevated copy relaunches the same script with RunAs and exits 0 at once, so
            // only the elevated copy carries out the update; if the elevation request is refused,
            // the script waits 5 seconds and exits 1 without copying.
            script.AppendLine("if ($needsAdmin -and -not $isAdmin) {");
            script.AppendLine("    Write-Host '需要管理员权限，正在请求...' -ForegroundColor Yellow");
            script.AppendLine("    try {");
            script.AppendLine("        Start-Process -FilePath 'powershell.exe' -ArgumentList \"-ExecutionPolicy Bypass -NoProfile -WindowStyle Hidden -File `\"$scriptPath`\"\" -Verb RunAs");
            script.AppendLine("        exit 0");
            script.AppendLine("    } catch {");
            script.AppendLine("        Write-Host '请求管理员权限失败' -ForegroundColor Red");
            script.AppendLine("        Start-Sleep -Seconds 5");
            script.AppendLine("        exit 1");
            script.AppendLine("    }");
            script.AppendLine("}");
            script.AppendLine();

            script.AppendLine("if ($isAdmin) { Write-Host '[管理员模式]' -ForegroundColor Yellow }");
            script.AppendLine();

            // 等待主进程退出
            script.AppendLine("Write-Host '正在等待程序退出...' -ForegroundColor Cyan");
            script.AppendLine("$waited = 0");
            // Polls once a second for at most 60 checks, about a minute, then carries on even if
            // the process is still alive.
            script.AppendLine("while ($waited -lt 60) {");
            script.AppendLine("    $proc = Get-Process -Id $targetPid -ErrorAction SilentlyContinue");
            script.AppendLine("    if (-not $proc) { break }");
            script.AppendLine("    Start-Sleep -Seconds 1");
            script.AppendLine("    $waited++");
            script.AppendLine("}");
            script.AppendLine("Write-Host ''");
            script.AppendLine();

            // 检查源目录
            script.AppendLine("if (-not (Test-Path $sourceDir)) {");
            script.AppendLine("    Write-Host '错误：源目录不存在！' -ForegroundColor Red");
            script.AppendLine("    Write-Host \"路径: $sourceDir\" -ForegroundColor Red");
            script.AppendLine("    Start-Sleep -Seconds 5");
            script.AppendLine("    exit 1");
            script.AppendLine("}");
            script.AppendLine();

            script.AppendLine("Write-Host '正在复制更新文件...' -ForegroundColor Cyan");
            script.AppendLine("$copySuccess = $false");
            script.AppendLine();

            // 方案1: robocopy
            script.AppendLine("# 方案1: robocopy");
            script.AppendLine("Write-Host '尝试 robocopy...' -ForegroundColor Gray");
            script.AppendLine("$null = robocopy \"$sourceDir\" \"$destDir\" /E /R:3 /W:2 /MT:4 /NFL /NDL /NJH /NJS 2>&1");
            // robocopy exit codes 0 to 7 mean success or harmless differences, and 8 or above
            // means a failure; /E includes subfolders, /R:3 /W:2 retries locked files, and /MT:4
            // copies with four threads.
            script.AppendLine("if ($LASTEXITCODE -le 7) { $copySuccess = $true; Write-Host 'robocopy 完成' -ForegroundColor Green }");
            script.AppendLine();

            // 方案2: xcopy
            script.AppendLine("# 方案2: xcopy");
            // xcopy runs only when robocopy failed and counts as successful only on exit code 0.
            script.AppendLine("if (-not $copySuccess) {");
            script.AppendLine("    Write-Host '尝试 xcopy...' -ForegroundColor Gray");
            script.AppendLine("    $null = xcopy \"$sourceDir\" \"$destDir\" /E /Y /I /Q 2>&1");
            script.AppendLine("    if ($LASTEXITCODE -eq 0) { $copySuccess = $true; Write-Host 'xcopy 完成' -ForegroundColor Green }");
            script.AppendLine("}");
            script.AppendLine();

            // 方案3: Copy-Item
            script.AppendLine("# 方案3: Copy-Item");
            script.AppendLine("if (-not $copySuccess) {");
            script.AppendLine("    Write-Host '尝试 Copy-Item...' -ForegroundColor Gray");
            script.AppendLine("    try {");
            // Last resort; -ErrorAction Stop turns any copy error into the catch so $copySuccess
            // stays false.
            script.AppendLine("        Copy-Item -Path \"$sourceDir\\*\" -Destination $destDir -Recurse -Force -ErrorAction Stop");
            script.AppendLine("        $copySuccess = $true");
            script.AppendLine("        Write-Host 'Copy-Item 完成' -ForegroundColor Green");
            script.AppendLine("    } catch { Write-Host \"Copy-Item 失败: $_\" -ForegroundColor Yellow }");
            script.AppendLine("}");
            script.AppendLine();

            script.AppendLine("if (-not $copySuccess) {");
            script.AppendLine("    Write-Host '更新失败：无法复制文件' -ForegroundColor Red");
            script.AppendLine("    Start-Sleep -Seconds 5");
            script.AppendLine("    exit 1");
            script.AppendLine("}");
            script.AppendLine();

            // 清理和启动
            script.AppendLine("Write-Host '正在清理临时文件...' -ForegroundColor Cyan");
            // $tempDir holds the extract folder passed in, not the whole cache folder; it and the
            // zip are removed before the new exe starts.
            script.AppendLine("if (Test-Path $tempDir) { Remove-Item $tempDir -Recurse -Force -ErrorAction SilentlyContinue }");
            script.AppendLine("if (Test-Path $zipFile) { Remove-Item $zipFile -Force -ErrorAction SilentlyContinue }");
            script.AppendLine();

            script.AppendLine("Write-Host '正在启动程序...' -ForegroundColor Cyan");
            // The program is restarted only if the exe exists at the install root; if it does not,
            // the script still reports completion.
            script.AppendLine("if (Test-Path $exePath) {");
            script.AppendLine("    Start-Process -FilePath $exePath");
            script.AppendLine("    Write-Host '程序已启动！' -ForegroundColor Green");
            script.AppendLine("}");
            script.AppendLine();

            script.AppendLine("Write-Host ''");
            script.AppendLine("Write-Host '========================================' -ForegroundColor Green");
            script.AppendLine("Write-Host '           更新完成！                   ' -ForegroundColor Green");
            script.AppendLine("Write-Host '========================================' -ForegroundColor Green");
            script.AppendLine("Write-Host '窗口将在3秒后关闭...' -ForegroundColor Gray");
            script.AppendLine("Start-Sleep -Seconds 3");
            script.AppendLine();

            // The script deletes its own file as the last step.
            script.AppendLine("Remove-Item -Path $scriptPath -Force -ErrorAction SilentlyContinue");

            return script.ToString();
        }

        /// <summary>
        /// 生成带 WPF 窗口的 PowerShell 更新脚本（完全独立，不依赖主进程）
        /// </summary>
        private string GenerateWpfUpdateScript(
            int pid,
            string sourceDir,
            string destDir,
            string tempDir,
            string zipFile,
            string exeFilePath,
            string logFilePath) {
            var script = new System.Text.StringBuilder();

            // 导入必要的 .NET 程序集
            script.AppendLine("Add-Type -AssemblyName PresentationFramework");
            script.AppendLine("Add-Type -AssemblyName PresentationCore");
            script.AppendLine("Add-Type -AssemblyName WindowsBase");
            script.AppendLine("[Console]::OutputEncoding = [System.Text.Encoding]::UTF8");
            script.AppendLine();

            // 设置变量
            script.AppendLine($"$targetPid = {pid}");
            script.AppendLine($"$sourceDir = '{EscapePsSingleQuoted(sourceDir)}'");
            script.AppendLine($"$destDir = '{EscapePsSingleQuoted(destDir)}'");
            script.AppendLine($"$tempDir = '{EscapePsSingleQuoted(tempDir)}'");
            script.AppendLine($"$zipFile = '{EscapePsSingleQuoted(zipFile)}'");
            script.AppendLine($"$exePath = '{EscapePsSingleQuoted(exeFilePath)}'");
            script.AppendLine($"$logFile = '{EscapePsSingleQuoted(logFilePath)}'");
            script.AppendLine("$scriptPath = $MyInvocation.MyCommand.Path");
            script.AppendLine();

            // 日志函数
            script.AppendLine("function Write-Log {");
            script.AppendLine("    param([string]$msg)");
            script.AppendLine("    $timestamp = Get-Date -Format 'yyyy-MM-dd HH:mm:ss'");
            script.AppendLine($"    Add-Content -Path $logFile -Value \"[$timestamp] $msg\" -ErrorAction SilentlyContinue");
            script.AppendLine("}");
            script.AppendLine();

            // 管理员权限检查
            script.AppendLine("function Test-IsAdmin {");
            script.AppendLine("    $identity = [Security.Principal.WindowsIdentity]::GetCurrent()");
            script.AppendLine("    $principal = New-Object Security.Principal.WindowsPrincipal($identity)");
            script.AppendLine("    return $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)");
            script.AppendLine("}");
            script.AppendLine();

            script.AppendLine("function Test-NeedsAdmin {");
            script.AppendLine("    param([string]$path)");
            script.AppendLine("    $testFile = Join-Path $path (\"_test_\" + [guid]::NewGuid().ToString('N').Substring(0,8) + \".tmp\")");
            script.AppendLine("    try {");
            script.AppendLine("        [System.IO.File]::WriteAllText($testFile, 'test')");
            script.AppendLine("        Remove-Item $testFile -Force -ErrorAction SilentlyContinue");
            script.AppendLine("        return $false");
            script.AppendLine("    } catch { return $true }");
            script.AppendLine("}");
            script.AppendLine();

            // 生成 GUI 窗口
            script.AppendLine("$xaml = @\"");
            script.AppendLine("<Window xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"");
            script.AppendLine("        xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"");
            script.AppendLine("        Title=\"设计师AI工具箱 - 更新中\" Height=\"220\" Width=\"450\"");
            script.AppendLine("        WindowStartupLocation=\"CenterScreen\" ResizeMode=\"NoResize\"");
            script.AppendLine("        WindowStyle=\"None\" AllowsTransparency=\"True\" Background=\"Transparent\">");
            script.AppendLine("    <Border Background=\"#FF1E1E2E\" CornerRadius=\"12\" BorderBrush=\"#FF3E3E5E\" BorderThickness=\"1\">");
            script.AppendLine("        <Border.Effect>");
            script.AppendLine("            <DropShadowEffect BlurRadius=\"20\" ShadowDepth=\"0\" Opacity=\"0.5\"/>");
            script.AppendLine("        </Border.Effect>");
            script.AppendLine("        <Grid Margin=\"25\">");
            script.AppendLine("            <Grid.RowDefinitions>");
            script.AppendLine("                <RowDefinition Height=\"Auto\"/>");
            script.AppendLine("                <RowDefinition Height=\"Auto\"/>");
            script.AppendLine("                <RowDefinition Height=\"Auto\"/>");
            script.AppendLine("                <RowDefinition Height=\"Auto\"/>");
            script.AppendLine("            </Grid.RowDefinitions>");
            script.AppendLine("            <TextBlock Grid.Row=\"0\" Text=\"设计师AI工具箱\" FontSize=\"20\" FontWeight=\"Bold\"");
            script.AppendLine("                       Foreground=\"#FF89B4FA\" HorizontalAlignment=\"Center\" Margin=\"0,0,0,5\"/>");
            script.AppendLine("            <TextBlock Grid.Row=\"1\" Text=\"正在更新，请稍候...\" FontSize=\"14\"");
            script.AppendLine("                       Foreground=\"#FFCDD6F4\" HorizontalAlignment=\"Center\" Margin=\"0,0,0,20\"/>");
            script.AppendLine("            <ProgressBar Grid.Row=\"2\" Name=\"Progress\" Height=\"8\" Margin=\"0,0,0,15\"");
            script.AppendLine("                         Background=\"#FF313244\" Foreground=\"#FF89B4FA\" BorderThickness=\"0\" Value=\"0\"/>");
            script.AppendLine("            <TextBlock Grid.Row=\"3\" Name=\"Status\" Text=\"正在初始化...\" FontSize=\"12\"");
            script.AppendLine("                       Foreground=\"#FFA6ADC8\" HorizontalAlignment=\"Center\"/>");
            script.AppendLine("        </Grid>");
            script.AppendLine("    </Border>");
            script.AppendLine("</Window>");
            script.AppendLine("\"@");
            script.AppendLine();
            script.AppendLine("$reader = [System.Xml.XmlReader]::Create([System.IO.StringReader]::new($xaml))");
            script.AppendLine("$window = [Windows.Markup.XamlReader]::Load($reader)");
            script.AppendLine("$progressBar = $window.FindName('Progress')");
            script.AppendLine("$statusText = $window.FindName('Status')");
            script.AppendLine();

            // 更新 UI 的函数
            script.AppendLine("function Update-UI {");
            script.AppendLine("    param([int]$progress, [string]$status)");
            script.AppendLine("    $window.Dispatcher.Invoke([Action]{");
            script.AppendLine("        $progressBar.Value = $progress");
            script.AppendLine("        $statusText.Text = $status");
            script.AppendLine("    }, [System.Windows.Threading.DispatcherPriority]::Background)");
            script.AppendLine("}");
            script.AppendLine();

            // 显示错误并退出
            script.AppendLine("function Show-Error {");
            script.AppendLine("    param([string]$msg)");
            script.AppendLine("    $window.Dispatcher.Invoke([Action]{");
            script.AppendLine("        $statusText.Text = $msg");
            script.AppendLine("        $statusText.Foreground = [System.Windows.Media.Brushes]::Red");
            script.AppendLine("    }, [System.Windows.Threading.DispatcherPriority]::Background)");
            script.AppendLine("    Write-Log \"[ERROR] $msg\"");
            script.AppendLine("    Start-Sleep -Seconds 5");
            script.AppendLine("}");
            script.AppendLine();

            // 检查管理员权限
            script.AppendLine("$isAdmin = Test-IsAdmin");
            script.AppendLine("$needsAdmin = Test-NeedsAdmin -path $destDir");
            script.AppendLine();
            script.AppendLine("if ($needsAdmin -and -not $isAdmin) {");
            script.AppendLine("    try {");
            script.AppendLine("        Start-Process -FilePath 'powershell.exe' -ArgumentList \"-ExecutionPolicy Bypass -NoProfile -WindowStyle Hidden -File `\"$scriptPath`\"\" -Verb RunAs");
            script.AppendLine("        exit 0");
            script.AppendLine("    } catch {");
            script.AppendLine("        [System.Windows.MessageBox]::Show('需要管理员权限才能更新。请右键以管理员身份运行程序后重试。', '权限不足', 'OK', 'Warning')");
            script.AppendLine("        exit 1");
            script.AppendLine("    }");
            script.AppendLine("}");
            script.AppendLine();

            // 更新进度函数
            script.AppendLine("function Set-Status { param([int]$p, [string]$s)");
            script.AppendLine("    $progressBar.Value = $p");
            script.AppendLine("    $statusText.Text = $s");
            script.AppendLine("    $window.Dispatcher.Invoke([Action]{}, 'Background')");
            script.AppendLine("}");
            script.AppendLine();

            // 显示窗口
            script.AppendLine("$window.Show()");
            script.AppendLine();
            script.AppendLine("try {");
            script.AppendLine("    Set-Status 5 '正在等待程序退出...'");
            script.AppendLine();
            script.AppendLine("    # 等待主程序退出");
            script.AppendLine("    $waited = 0");
            script.AppendLine("    while ($waited -lt 60) {");
            script.AppendLine("        $proc = Get-Process -Id $targetPid -ErrorAction SilentlyContinue");
            script.AppendLine("        if (-not $proc) { break }");
            script.AppendLine("        Start-Sleep -Seconds 1");
            script.AppendLine("        $waited++");
            script.AppendLine("        Set-Status (5 + [int]($waited / 60 * 10)) \"正在等待程序退出... ($waited 秒)\"");
            script.AppendLine("    }");
            script.AppendLine();
            script.AppendLine("    Set-Status 15 '正在检查文件...'");
            script.AppendLine("    Start-Sleep -Milliseconds 300");
            script.AppendLine();
            script.AppendLine("    # 检查源目录");
            script.AppendLine("    Write-Log \"源目录: $sourceDir\"");
            script.AppendLine("    Write-Log \"目标目录: $destDir\"");
            script.AppendLine("    if (-not (Test-Path $sourceDir)) {");
            script.AppendLine("        $statusText.Text = \"错误：更新文件不存在`n$sourceDir\"");
            script.AppendLine("        $statusText.Foreground = [System.Windows.Media.Brushes]::Red");
            script.AppendLine("        Start-Sleep -Seconds 5");
            script.AppendLine("        $window.Close()");
            script.AppendLine("        exit 1");
            script.AppendLine("    }");
            script.AppendLine();
            script.AppendLine("    Set-Status 20 '正在复制更新文件...'");
            script.AppendLine();
            script.AppendLine("    # 使用 robocopy");
            script.AppendLine("    $copySuccess = $false");
            script.AppendLine("    $robocopyOutput = robocopy \"$sourceDir\" \"$destDir\" /E /R:3 /W:2 /MT:4 /NFL /NDL /NJH /NJS 2>&1");
            script.AppendLine("    if ($LASTEXITCODE -le 7) { $copySuccess = $true }");
            script.AppendLine();
            script.AppendLine("    if (-not $copySuccess) {");
            script.AppendLine("        Set-Status 30 '尝试备用方案...'");
            script.AppendLine("        $xcopyOutput = xcopy \"$sourceDir\" \"$destDir\" /E /Y /I /Q 2>&1");
            script.AppendLine("        if ($LASTEXITCODE -eq 0) { $copySuccess = $true }");
            script.AppendLine("    }");
            script.AppendLine();
            script.AppendLine("    if (-not $copySuccess) {");
            script.AppendLine("        Set-Status 35 '尝试 PowerShell 复制...'");
            script.AppendLine("        try {");
            script.AppendLine("            Copy-Item -Path \"$sourceDir\\*\" -Destination $destDir -Recurse -Force -ErrorAction Stop");
            script.AppendLine("            $copySuccess = $true");
            script.AppendLine("        } catch { }");
            script.AppendLine("    }");
            script.AppendLine();
            script.AppendLine("    if (-not $copySuccess) {");
            script.AppendLine("        $statusText.Text = '更新失败：无法复制文件'");
            script.AppendLine("        $statusText.Foreground = [System.Windows.Media.Brushes]::Red");
            script.AppendLine("        Start-Sleep -Seconds 5");
            script.AppendLine("        $window.Close()");
            script.AppendLine("        exit 1");
            script.AppendLine("    }");
            script.AppendLine();
            script.AppendLine("    Set-Status 80 '正在清理临时文件...'");
            script.AppendLine("    Start-Sleep -Milliseconds 300");
            script.AppendLine();
            script.AppendLine("    # 清理临时文件");
            script.AppendLine("    if (Test-Path $tempDir) { Remove-Item $tempDir -Recurse -Force -ErrorAction SilentlyContinue }");
            script.AppendLine("    if (Test-Path $zipFile) { Remove-Item $zipFile -Force -ErrorAction SilentlyContinue }");
            script.AppendLine();
            script.AppendLine("    Set-Status 90 '正在启动程序...'");
            script.AppendLine("    Start-Sleep -Milliseconds 500");
            script.AppendLine();
            script.AppendLine("    # 启动主程序");
            script.AppendLine("    if (Test-Path $exePath) { Start-Process -FilePath $exePath }");
            script.AppendLine();
            script.AppendLine("    Set-Status 100 '更新完成！'");
            script.AppendLine("    Start-Sleep -Seconds 2");
            script.AppendLine("    $window.Close()");
            script.AppendLine();
            script.AppendLine("} catch {");
            script.AppendLine("    $statusText.Text = \"更新出错: $_\"");
            script.AppendLine("    $statusText.Foreground = [System.Windows.Media.Brushes]::Red");
            script.AppendLine("    Write-Log \"[ERROR] $_\"");
            script.AppendLine("    Start-Sleep -Seconds 5");
            script.AppendLine("    $window.Close()");
            script.AppendLine("}");
            script.AppendLine();
            script.AppendLine("Remove-Item -Path $MyInvocation.MyCommand.Path -Force -ErrorAction SilentlyContinue");

            return script.ToString();
        }

        /// <summary>
        /// 生成批处理更新脚本
        /// </summary>
        private string GenerateBatScript(int pid, string sourceDir, string destDir, string tempDir, string zipFile, string exeFilePath) {
            var script = new System.Text.StringBuilder();

            script.AppendLine("@echo off");
            script.AppendLine("chcp 65001 >nul 2>&1");
            script.AppendLine("title 设计师AI工具箱 - 更新程序");
            script.AppendLine("color 0A");
            script.AppendLine("echo ========================================");
            script.AppendLine("echo        设计师AI工具箱 更新程序");
            script.AppendLine("echo ========================================");
            script.AppendLine("echo.");
            script.AppendLine("echo 正在等待程序退出...");
            script.AppendLine();
            script.AppendLine($"set TARGET_PID={pid}");
            script.AppendLine("set /a WAIT_COUNT=0");
            script.AppendLine(":WAIT_LOOP");
            // find fails with errorlevel 1 when tasklist no longer lists the pid, which ends the
            // wait; otherwise the loop sleeps one second, up to 60 times, before giving up and
            // continuing.
            script.AppendLine("tasklist /FI \"PID eq %TARGET_PID%\" 2>nul | find \"%TARGET_PID%\" >nul");
            script.AppendLine("if errorlevel 1 goto WAIT_DONE");
            script.AppendLine("set /a WAIT_COUNT+=1");
            script.AppendLine("if %WAIT_COUNT% geq 60 goto WAIT_DONE");
            script.AppendLine("timeout /t 1 /nobreak >nul");
            script.AppendLine("goto WAIT_LOOP");
            script.AppendLine(":WAIT_DONE");
            script.AppendLine("echo.");
            script.AppendLine("echo 程序已退出，开始复制文件...");
            script.AppendLine();
            script.AppendLine($"set \"SOURCE_DIR={sourceDir}\"");
            script.AppendLine($"set \"DEST_DIR={destDir}\"");
            script.AppendLine();
            script.AppendLine("echo 源目录: %SOURCE_DIR%");
            script.AppendLine("echo 目标目录: %DEST_DIR%");
            script.AppendLine();
            script.AppendLine("if not exist \"%SOURCE_DIR%\" (");
            script.AppendLine("    echo 错误：源目录不存在！");
            script.AppendLine("    echo 路径: %SOURCE_DIR%");
            script.AppendLine("    timeout /t 5 /nobreak >nul");
            script.AppendLine("    exit /b 1");
            script.AppendLine(")");
            script.AppendLine();
            script.AppendLine("echo 正在复制文件...");
            script.AppendLine("echo 尝试方案1: robocopy");
            script.AppendLine("robocopy \"%SOURCE_DIR%\" \"%DEST_DIR%\" /E /R:3 /W:2 /MT:4 /NFL /NDL /NJH /NJS");
            // Same robocopy rule as in the PowerShell script: an exit level of 7 or less counts as
            // success and jumps to the cleanup label.
            script.AppendLine("if %errorlevel% leq 7 (");
            script.AppendLine("    echo 文件复制完成！");
            script.AppendLine("    goto COPY_SUCCESS");
            script.AppendLine(")");
            script.AppendLine();
            script.AppendLine("echo robocopy 失败，尝试方案2: xcopy");
            // Reached only when robocopy reported 8 or above; a failed xcopy falls through to the
            // failure text and exit /b 1, so cleanup and restart are skipped.
            script.AppendLine("xcopy \"%SOURCE_DIR%\\*\" \"%DEST_DIR%\" /E /Y /I /Q");
            script.AppendLine("if %errorlevel% equ 0 (");
            script.AppendLine("    echo 文件复制完成！");
            script.AppendLine("    goto COPY_SUCCESS");
            script.AppendLine(")");
            script.AppendLine();
            script.AppendLine("echo.");
            script.AppendLine("echo ========================================");
            script.AppendLine("echo            更新失败");
            script.AppendLine("echo ========================================");
            script.AppendLine("echo.");
            script.AppendLine("echo 可能的原因：");
            script.AppendLine("echo 1. 文件被杀毒软件拦截");
            script.AppendLine("echo 2. 目标目录权限不足");
            script.AppendLine("echo 3. 文件被其他程序占用");
            script.AppendLine("echo.");
            script.AppendLine("echo 解决方案：");
            script.AppendLine("echo 1. 暂时关闭杀毒软件后重试");
            script.AppendLine("echo 2. 以管理员身份运行程序");
            script.AppendLine("echo 3. 从官网下载完整安装包覆盖安装");
            script.AppendLine("echo.");
            script.AppendLine("timeout /t 5 /nobreak >nul");
            script.AppendLine("exit /b 1");
            script.AppendLine();
            script.AppendLine(":COPY_SUCCESS");
            script.AppendLine("echo.");
            script.AppendLine("echo 正在清理临时文件...");
            // Removes the extract folder and zip only after a successful copy, before the program
            // is restarted.
            script.AppendLine($"if exist \"{tempDir}\" rd /s /q \"{tempDir}\" 2>nul");
            script.AppendLine($"if exist \"{zipFile}\" del /f /q \"{zipFile}\" 2>nul");
            script.AppendLine();
            script.AppendLine("echo 正在启动程序...");
            script.AppendLine($"if exist \"{exeFilePath}\" (");
            script.AppendLine($"    start \"\" \"{exeFilePath}\"");
            script.AppendLine("    echo 程序已启动！");
            script.AppendLine(") else (");
            script.AppendLine("    echo 警告：找不到主程序");
            script.AppendLine(")");
            script.AppendLine();
            script.AppendLine("echo.");
            script.AppendLine("echo ========================================");
            script.AppendLine("echo            更新完成！");
            script.AppendLine("echo ========================================");
            script.AppendLine("echo 窗口将在3秒后关闭...");
            script.AppendLine("timeout /t 3 /nobreak >nul");
            script.AppendLine();
            script.AppendLine("rem 删除自身脚本");
            // %~f0 expands to the full path of the running batch file, so the script deletes
            // itself at the end.
            script.AppendLine("del /f /q \"%~f0\" 2>nul");

            return script.ToString();
        }

        /// <summary>
        /// 处理更新失败
        /// </summary>
        private void HandleUpdateFailure(string reason) {
            WriteUpdateLog($"更新失败：{reason}");
            SysUtils.RunOnMain(() => {
                isReadyDownload = false;
                updateStatus(false);
                MessageBoxUtils.Error($"更新失败：{reason}\n\n您可以稍后重试，或从官网下载最新版本覆盖安装。");
            });
        }

        /// <summary>
        /// 窗口卸载时清理资源
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e) {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
        }

        /// <summary>
        /// 写入更新日志
        /// </summary>
        private void WriteUpdateLog(string message) {
            try {
                string tempRoot = GetUpdateWorkDir();
                if (string.IsNullOrWhiteSpace(tempRoot)) return;
                string logFile = Path.Combine(tempRoot, "update_log.txt");
                string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                File.AppendAllText(logFile, logEntry);
            } catch { }
        }

        /// <summary>
        /// Checks the root of searchRoot first, then searches every subfolder; a blank argument or
        /// any enumeration error gives false.
        /// </summary>
        private static bool IsExePresent(string searchRoot, string exeName) {
            if (string.IsNullOrWhiteSpace(searchRoot) || string.IsNullOrWhiteSpace(exeName)) return false;
            try {
                string directPath = Path.Combine(searchRoot, exeName);
                if (File.Exists(directPath)) return true;
                return Directory.EnumerateFiles(searchRoot, exeName, SearchOption.AllDirectories).Any();
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Inside a single-quoted PowerShell string the only special character is the apostrophe,
        /// which is written twice; null or empty becomes "".
        /// </summary>
        private static string EscapePsSingleQuoted(string value) {
            return string.IsNullOrEmpty(value) ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Unsubscribes so no further progress events reach a closing window; when no update was
        /// launched (cancel, skip, failure or plain close) it broadcasts the literal "nothing"
        /// through UpdateAppVersion.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
            if (!isReadyDownload) {
                MsgBroadcaster.UpdateAppVersion("nothing");
            }
        }

        //设置更新说明（支持Markdown链接）
        private void SetDescText(string desc) {
            TBL_Desc.Inlines.Clear();
            if (string.IsNullOrEmpty(desc)) return;
            var matches = new System.Text.RegularExpressions.Regex(@"\[([^\]]+)\]\((https?://[^\s)]+)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Matches(desc);
            int cur = 0;
            foreach (System.Text.RegularExpressions.Match m in matches) {
                // Text before a match is added only when it is non-empty; cur then moves past the
                // match, so text after the last link is added once at the end.
                if (m.Index > cur) AppendPlainText(desc.Substring(cur, m.Index - cur));
                string txt = m.Groups[1].Value;
                string url = m.Groups[2].Value;
                var link = new Hyperlink(new Run(txt)) { NavigateUri = new Uri(url), Style = (Style)FindResource("UpdateDescLink") };
                link.RequestNavigate += Hyperlink_RequestNavigate;
                TBL_Desc.Inlines.Add(link);
                cur = m.Index + m.Length;
            }
            if (cur < desc.Length) AppendPlainText(desc.Substring(cur));
        }
        /// <summary>
        /// Each line break in the text becomes a LineBreak inline; "a\nb" gives Run "a", LineBreak,
        /// Run "b", and a trailing newline leaves an empty Run after the break.
        /// </summary>
        private void AppendPlainText(string text) {
            string[] lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++) {
                TBL_Desc.Inlines.Add(new Run(lines[i]));
                if (i < lines.Length - 1) TBL_Desc.Inlines.Add(new LineBreak());
            }
        }
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            // Opens the address through the shell so the default browser handles it; launch errors
            // are ignored and the event is marked handled in either case.
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
            e.Handled = true;
        }
    }
}
