/*
 * File and dialog helpers: folder, open and save pickers that report the choice through a
 * callback, and reading of embedded resources. Others scan a folder with an extension filter,
 * read, write and replace text in whole files, build timestamp-based file names and save paths,
 * and copy or delete files. The rest open Explorer, take a name or extension from a path or an
 * http(s) URL, and delete files in bulk. Many methods catch exceptions, show the message in an
 * error box and return false or null instead of throwing. ReplaceText builds on ReadAllText and
 * WriteAllText, and the name generators all go through genFileName.
 */
using Newtonsoft.Json.Linq;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using HandyControl.Controls;

namespace AIDesktopTools.Utils
{
    public class FileUtils
    {
        /// <summary>
        /// Accepted values for the type parameter of ReadEmbeddedResource.
        /// </summary>
        public const string Type_String = "string";
        public const string Type_Stream = "stream";
        /// <summary>
        /// Passed as the format to genFileName, this selects a date-only stamp.
        /// </summary>
        public const string GenFile_Date = "date";

        public static void OpenFolderSelect(string helpTips, Action<bool, string> callback)
        {
            
            VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog()
            {
                Description = helpTips
            };
            // The callback always runs: with true and the chosen path on OK, otherwise with false
            // and an empty string.
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                string selectedFolder = dialog.SelectedPath;
                callback?.Invoke(true, selectedFolder);
            }
            else
            {
                callback?.Invoke(false, "");
            }
        }

        /// <summary>
        ///  检查一个目录是否存在,不存在就创建,不满足权限创建失败返回false
        /// </summary>
        /// <param name="path"></param>
        public static bool CreateDirectory(string path, bool isFile = false)
        {

            // With isFile set, the directory part of path is used. For a bare name such as "a.txt"
            // that part is empty, and the method returns false without creating anything.
            if (isFile)
            {
                path = Path.GetDirectoryName(path);
            }

            // Returns true only when a directory was actually created here. An existing directory,
            // an empty path and a failure all give false, so false does not mean the directory is
            // missing.
            if (path.Length > 0 && !Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);//创建不成功会抛出权限异常
                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Error(ex.Message, null);
                }
            }

            return false;
        }

        public static void OpenFileSelect(Action<bool, string> callback, string filter = "")
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Title = "选择文件";

            string fileTypeFilter = "所有文件(*.*)|*.*";
            // filter uses the dialog's "description|pattern" pairs. When it has no "*.*", an
            // all-files pair is appended, so "Images|*.png" becomes two entries with all files
            // last. An empty filter offers only all files.
            if (filter.Length > 0)
            {
                if (filter.IndexOf("*.*") < 0)
                {
                    filter += "|" + fileTypeFilter;
                }
            }
            else
            {
                filter = fileTypeFilter;
            }
            dialog.Filter = filter;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                callback?.Invoke(true, dialog.FileName);
            }
            else
            {
                callback?.Invoke(false, "");
            }
        }

        /// <summary>
        /// 选择多个文件
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="filter"></param>
        public static void OpenFileSelectMulti(Action<bool, string[]> callback, string filter = "")
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            dialog.Title = "选择文件";
            dialog.Multiselect = true;
            string fileTypeFilter = "所有文件(*.*)|*.*";

            if (filter.Length > 0)
            {
                if (filter.IndexOf("*.*") < 0)
                {
                    filter += "|" + fileTypeFilter;
                }
            }
            else
            {
                filter = fileTypeFilter;
            }
            dialog.Filter = filter;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Gives an empty array on cancel, never null.
                callback?.Invoke(true, dialog.FileNames);
            }
            else
            {
                callback?.Invoke(false, new string[] { });
            }
        }

        public static void SaveFileSelect(Action<bool, string> callback, string filter = "", string defaultFileName = "")
        {

            System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.Title = "选择保存位置";

            // A default name is applied only when it is non-empty, otherwise the dialog keeps its
            // own default.
            if (!string.IsNullOrEmpty(defaultFileName))
            {
                dialog.FileName = defaultFileName;
            }

            string fileTypeFilter = "所有文件(*.*)|*.*";
            // Same filter handling as OpenFileSelect.
            if (filter.Length > 0)
            {
                if (filter.IndexOf("*.*") < 0)
                {
                    filter += "|" + fileTypeFilter;
                }
            }
            else
            {
                filter = fileTypeFilter;
            }
            dialog.Filter = filter;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                callback?.Invoke(true, dialog.FileName);
            }
            else
            {
                callback?.Invoke(false, "");
            }
        }

        /// <summary>
        /// 获取内嵌资源的内容
        /// </summary>
        /// <param name="resourceName">默认的命名空间是项目默认的命名空间,如果文件不在根目录需要指明,简单写法:文件app\Cache\Cache.cs
        ///则命名空间要写为:app.Cache.Cache.cs
        ///例如读取内嵌xml资源,则参数要写为 Resources.data.xml
        ///其中Resources是个文件夹, data是个文件夹,xml是个文件类型,随着层级增加而窜多
        /// </param>
        /// <param name="Type_String"></param>
        /// <returns></returns>
        public static object ReadEmbeddedResource(string resourceName, string type = Type_String)
        {
            try
            {
                // 获取当前程序集
                Assembly assembly = Assembly.GetExecutingAssembly();

                // 拼接资源名称，包括命名空间
                resourceName = "AIDesktopTools." + resourceName;

                // 获取嵌入式资源的流
                Stream stream = assembly.GetManifestResourceStream(resourceName);

                // The name lookup is case-sensitive. An unknown name gives a null stream and a
                // null result without an error box.
                if (stream == null)
                {
                    return null;
                }

                //原样返回建议上层 using使用
                if (type == Type_Stream)
                {
                    // The stream is returned open, and the caller owns it and must dispose it.
                    return stream;
                }

                // For any type other than the two constants, the stream is disposed and the final
                // return gives null.
                using (stream)
                {
                    //转为字符串返回
                    if (type == Type_String)
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Error("读取内部资源失败: " + ex.Message, null);
                return null;
            }

            return null;
        }

        /// <summary>
        /// 扫描某个目录下的文件
        /// </summary>
        /// <param name="extFilter">示例：.json</param>
        /// <returns></returns>
        public static List<string> ScanFiles(string path, string[] extFilter = null)
        {
            List<string> filesPaths = new List<string>();

            try
            {

                if (Directory.Exists(path))
                {

                    // Only the top level of path is listed, and subfolders are not searched.
                    string[] files = Directory.GetFiles(path);
                    if (files != null)
                    {
                        System.IO.FileInfo[] tempFiles = (from file in files
                                                          select new System.IO.FileInfo(file) into fileInfo
                                                          orderby fileInfo.LastWriteTime descending
                                                          select fileInfo).ToArray();
                        if (tempFiles.Length > 0)
                        {
                            bool isTargetExt = false;
                            // Files are walked in the order Directory.GetFiles returned them.
                            foreach (string file in files)
                            {
                                isTargetExt = false;

                                //isExtFilter为真时且文件匹配扩展名时返回
                                if (extFilter != null)
                                {
                                    foreach (string ext in extFilter)
                                    {
                                        // The file's extension is lowercased but the filter entry
                                        // is not, so entries must be lowercase and include the
                                        // dot. For example, ".png" matches "A.PNG", while "png"
                                        // and ".PNG" match nothing.
                                        string fileExt = Path.GetExtension(file).ToLower();
                                        if (ext.Equals(fileExt))
                                        {
                                            isTargetExt = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    isTargetExt = true;
                                }

                                if (isTargetExt)
                                {
                                    filesPaths.Add(file);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {

                // An error such as denied access shows a message and returns whatever was
                // gathered, normally an empty list.
                MessageBox.Error("扫描文件路径时发生错误：" + ex.Message, null);
            }

            return filesPaths;
        }

        /// <summary>
        /// 扫描某个路径下的文件,不遍历子目录
        /// </summary>
        /// <param name="path">扫描路径</param>
        /// <param name="extFilter">例如：.json</param>
        /// <returns></returns>
        public static List<string> ScanFiles(string path, List<string> extFilter = null)
        {
            // A null list means no filtering, the same as with the array overload.
            return ScanFiles(path, extFilter != null ? extFilter.ToArray() : null);
        } 

        /// <summary>
        /// 扫描文件
        /// </summary>
        /// <param name="path">文件夹路径</param>
        /// <param name="extFilter">示例： ".png" ".jpg" ".bmp"  可以传入多个类型用逗号分割</param>
        /// <returns></returns>
        public static List<string> ScanFiles(string path, string extFilter = null)
        {
            string[] arr = null;
            // Comma-separated input is split and empty pieces are dropped, so ".png,.jpg," gives
            // [".png", ".jpg"]. Spaces are kept, so ".png, .jpg" yields " .jpg", which never
            // matches. Input made only of commas leaves arr null, and every file is returned.
            if (extFilter != null && extFilter.IndexOf(",") >= 0)
            {
                string[] args = extFilter.Split(',');
                List<string> list = new List<string>();
                foreach (string item in args)
                {
                    if (item.Length > 0)
                    {
                        list.Add(item);
                    }
                }

                if (list.Count > 0)
                {
                    arr = list.ToArray();
                }
            }
            else if (extFilter != null)
            {
                // A single extension without a comma is used as is. An empty string then matches
                // files that have no extension.
                arr = new string[] { extFilter };
            }

            return ScanFiles(path, arr);
        }

        /// <summary>
        /// 判断文件是否目标类型
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="extFilter"></param>
        /// <returns></returns>
        public static bool isTargetExtFile(string filePath, string extName)
        {
            string fileExt = Path.GetExtension(filePath).ToLower();
            // A missing leading dot is added, so "png" and ".png" behave alike. Only the file side
            // is lowercased, so isTargetExtFile("a.PNG", "png") is true but
            // isTargetExtFile("a.png", "PNG") is false.
            extName = extName.IndexOf(".") == 0 ? extName : "." + extName;

            return fileExt.Equals(extName);
        }

        /// <summary>
        /// 覆盖式写入文件内容 , 文件所在的文件夹必须已经存在
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="data"></param>
        public static bool WriteAllText(string filepath, string data)
        {
            try
            {
                // Replaces any existing content. A missing folder makes the write fail with an
                // error box and false.
                File.WriteAllText(filepath, data);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Error(ex.Message, null);
            }
            return false;
        }

        /// <summary>
        /// 读取文件
        /// </summary>
        /// <param name="filepath"></param>
        /// <returns></returns>
        public static string ReadAllText(string filepath)
        {
            try
            {
                // Null signals failure, which ReplaceText relies on to tell a read error apart
                // from an empty file.
                return File.ReadAllText(filepath);
            }
            catch (Exception ex)
            {
                MessageBox.Error(ex.Message, null);
            }

            return null;
        }

        /// <summary>
        /// 替换行内文本内容
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="old_str"></param>
        /// <param name="new_str"></param>
        /// <returns></returns>
        public static bool ReplaceTextLineStart(string filepath, string old_str, string new_str)
        {

            // Every line that starts with old_str is replaced whole by new_str, not just the
            // matching prefix.
            return FileUtils.ReplaceText(filepath, old_str, new_str, "LineStart");
        }

        /// <summary>
        /// 替换文件内全部匹配内容
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="old_str"></param>
        /// <param name="new_str"></param>
        /// <returns></returns>
        public static bool ReplaceTextAll(string filepath, string old_str, string new_str)
        {
            // Replaces every case-sensitive occurrence of old_str anywhere in the file.
            return FileUtils.ReplaceText(filepath, old_str, new_str, "TextAll");
        }

        /// <summary>
        /// 覆盖式替换文件文本数据 TextAll=全文替换，LineStart就寻找行的开头替换
        /// </summary>
        /// <param name="filepath"></param>
        /// <param name="old_str"></param>
        /// <param name="new_str"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        public static bool ReplaceText(string filepath, string old_str, string new_str, string method)
        {
            string src_data = FileUtils.ReadAllText(filepath);

            if (src_data == null)
            {
                return false;
            }

            // An empty file is left untouched and the method still reports success.
            if (src_data.Length > 0)
            {
                bool writeRealy = false;

                // An unknown method name also writes nothing and returns true.
                if (method.Equals("LineStart"))
                {
                    // Splits on "\r\n" or '\n'. The whole of each matching line is replaced, and
                    // the rejoin uses the platform newline, so line endings can change on every line.
                    string[] lines = src_data.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);

                    for (int i = 0; i < lines.Length; i++)
                    {
                        // Empty lines never match, so an empty old_str replaces every non-empty
                        // line. With old_str "port=" and new_str "port=80", the line "port=8080"
                        // becomes "port=80".
                        if (lines[i].Length > 0 && lines[i].StartsWith(old_str))
                        {
                            lines[i] = new_str;//负值不会影响原文本，只是将当前行的指针指向新的字符串
                        }
                    }
                    src_data = string.Join(Environment.NewLine, lines);
                    writeRealy = true;
                }
                else if (method.Equals("TextAll"))
                {
                    src_data = src_data.Replace(old_str, new_str);
                    writeRealy = true;
                }

                if (writeRealy)
                {
                    // WriteAllText has already shown an error box when this fails.
                    if (!FileUtils.WriteAllText(filepath, src_data))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 生成图片名
        /// </summary>
        /// <param name="ext">压缩类型</param>
        /// <param name="prefix">前缀</param>
        /// <param name="suffix">后缀</param>
        /// <returns></returns>
        public static string genImageName(string ext = ".png", string prefix = "", string suffix = "")
        {
            // The empty format selects genFileName's default millisecond stamp.
            return FileUtils.genFileName(ext, "", prefix, suffix);
        }

        /// <summary>
        /// 生成文件名
        /// </summary>
        /// <param name="ext">文件后缀 示例：.json</param>
        /// <param name="prefix">前缀</param>
        /// <param name="suffix">后缀</param>
        /// <returns></returns>
        public static string genFileName(string ext = ".json", string format = "", string prefix = "", string suffix = "")
        {
            // An empty format becomes a millisecond stamp, "date" becomes a day stamp, and any
            // other value is used as a DateTime format string. The output is prefix + stamp +
            // suffix + ext. Two calls within the same millisecond produce the same name.
            format = format.Length == 0 ? "yyyyMMdd_HHmmssfff" : format;
            if (format.Equals(FileUtils.GenFile_Date))
            {
                format = "yyyyMMdd";
            }
            return prefix + DateTime.Now.ToString(format) + suffix + ext;
        }

        /// <summary>
        /// 生成日期格式文件名 例如 20230102_112342342_xx.json
        /// </summary>
        /// <param name="ext">扩展名称 例如 .json</param>
        /// <param name="prefix">文件前缀</param>
        /// <param name="suffix">文件后缀</param>
        /// <returns></returns>
        public static string genDateTimeFormatFileName(string ext = ".json", string prefix = "", string suffix = "")
        {
            // Underscores are always added around the stamp, so an empty prefix and suffix give
            // "_" + stamp + "_" + ext.
            return FileUtils.genFileName(ext, "yyyyMMdd_HHmmssfff", prefix + "_", "_" + suffix);
        }

        /// <summary>
        /// 生成时分秒格式文件名 例如 142342342_xx.json
        /// </summary>
        /// <param name="ext">扩展名称 例如 .json</param>
        /// <param name="prefix">文件前缀</param>
        /// <param name="suffix">文件后缀</param>
        /// <returns></returns>
        public static string genTimeFormatFileName(string ext = ".json", string prefix = "", string suffix = "")
        {
            // The stamp holds only the time of day, so the same names can recur on different days.
            return FileUtils.genFileName(ext, "HHmmssfff", prefix, suffix);
        }
        /// <summary>
        /// 获取保存文件路径
        /// </summary>
        /// <param name="rel_path">相对路径</param>
        /// <param name="ext">扩展名</param>
        /// <param name="file_name">文件名</param>
        /// <returns></returns>
        public static string getSaveFilePath(string rel_path = "", string ext = ".png", string file_name = "")
        {

            // With no file_name, the default stamp is used, and ext is appended at the end either
            // way.
            file_name = file_name.Length == 0 ? FileUtils.genFileName("", "", "", "") : file_name;

            //相对于软件启动的目录来动态转换
            string save_path = Environment.CurrentDirectory;

            if (rel_path.Length > 0)
            {

                // rel_path is appended as is, so it needs a leading backslash. For a current
                // directory D, "\img" gives D\img while "img" gives Dimg. The next line collapses
                // a doubled backslash.
                save_path += rel_path;

                save_path = save_path.Replace("\\\\", "\\"); //双斜杠替换
                // A missing folder is created. A creation failure only shows an error box, and the
                // path is still returned.
                FileUtils.CreateDirectory(save_path);
            }
            return save_path + "\\" + file_name + ext;
        }

        /// <summary>
        /// 获取保存的文件路径(兼容了创建文件夹)
        /// </summary>
        /// <param name="abs_path">文件绝对路径</param>
        /// <returns></returns>
        public static string getSaveFilePath(string abs_path)
        {
            // For a bare name the directory part is empty, and CreateDirectory then does nothing.
            var dir = System.IO.Path.GetDirectoryName(abs_path);
            if (!System.IO.Directory.Exists(dir))
            {
                FileUtils.CreateDirectory(dir);
            }

            return abs_path;
        }

        /// <summary>
        /// 拷贝文件
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="overwrite"></param>
        /// <returns></returns>
        public static bool copyFile(string src, string dst, bool overwrite = true)
        {

            try
            {
                // An existing dst is overwritten by default. A missing destination folder makes
                // the copy fail with an error box.
                System.IO.File.Copy(src, dst, overwrite);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Error(ex.Message, null);
            }

            return false;
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static bool delFile(string file)
        {
            try
            {
                // File.Delete does not fail on a file that does not exist, so this returns true in
                // that case.
                File.Delete(file);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Error(ex.Message, null);
            }
            return false;
        }

        /// <summary>
        /// 打开文件夹
        /// </summary>
        /// <param name="filePath"></param>
        public static void OpenFolderAndSelectFile(string filePath)
        {
            if (System.IO.File.Exists(filePath))
            {

                // Explorer's /select switch opens the containing folder with the file highlighted.
                // The path is quoted so spaces in it survive.
                string arguments = $"/select, \"{filePath}\"";
                Process.Start("explorer.exe", arguments);

            }
            else
            {
                MessageBoxUtils.Error("文件不存在", null);
            }
            
        }
        /// <summary>
        /// 文件存在时打开文件夹,不存在时创建并选中
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <param name="autoCreateFolder">不存在时是否创建文件夹(可写文件路径)</param>
        public static void OpenFolder(string filePath, bool autoCreateFolder = false)
        {
            if (File.Exists(filePath))
            {
                OpenFolderAndSelectFile(filePath);
                return;
            }

            if (autoCreateFolder)
            {
                // filePath is treated as a directory here, so the whole path is created, not its
                // parent.
                CreateDirectory(filePath);
            }

            // Also reached for missing files. Unless the path names an existing directory, the
            // error box is shown.
            if (Directory.Exists(filePath))
            {
                Process.Start("explorer.exe", filePath);
            }
            else
            {
                MessageBoxUtils.Error("路径不存在", null);
            }
        }
      

        /// <summary>
        /// 获取带后缀名的文件名
        /// </summary>
        /// <param name="urlOrPath"></param>
        /// <returns></returns>
        public static string getFileName(string urlOrPath)
        {
            try
            {
                // 检查是否是有效的URL
                if (Uri.TryCreate(urlOrPath, UriKind.Absolute, out Uri uri))
                {
                    // 如果是URL，则返回文件名和后缀名部分
                    if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    {
                        // Only the URL's path part is used, so the query and fragment drop out.
                        // Other schemes, such as file, fall through to the plain path handling
                        // below.
                        return Path.GetFileName(uri.AbsolutePath);
                    }
                }
                // 否则（不是URL），返回文件名和后缀名部分
                return Path.GetFileName(urlOrPath);

            }
            catch (Exception) // 出现异常情况
            {
                // Any exception gives null instead of a name.
                return null;
            }

        }

        /// <summary>
        /// 清理一个目录下的所有文件
        /// </summary>
        /// <param name="directoryPath">目录路径</param>
        /// <param name="fileNameStartWith">文件名以什么开始</param>
        /// <param name="fileNameEndWith">文件名以什么结束</param>
        public static void ClearAllFiles(string directoryPath, string fileNameStartWith = null, string fileNameEndWith = null)
        {
            if (Directory.Exists(directoryPath))
            {
                string[] files = Directory.GetFiles(directoryPath);

                foreach (string file in files)
                {
                    // Only IOException is swallowed for each file. Other exceptions, such as
                    // UnauthorizedAccessException, leave the method and skip the remaining files.
                    try
                    {
                        if (File.Exists(file))
                        {
                            // The start filter wins, so when both filters are given the end filter
                            // is ignored. With neither filter, every file directly in the folder
                            // is deleted, and subfolders are not touched.
                            if (fileNameStartWith != null)
                            {
                                if (Path.GetFileName(file).StartsWith(fileNameStartWith))
                                {
                                    File.Delete(file);
                                }
                                continue;
                            }

                            if (fileNameEndWith != null)
                            {
                                if (Path.GetFileName(file).EndsWith(fileNameEndWith))
                                {
                                    File.Delete(file);
                                }
                                continue;
                            }

                            File.Delete(file);
                        }
                    }
                    catch (IOException)
                    {
                        // 这里hold
                    }

                }
            }
        }

        /// <summary>
        /// 获取文件名的后缀
        /// </summary>
        /// <param name="urlOrPath"></param>
        /// <returns>带点返回</returns>
        public static string GetFileExtension(string urlOrPath)
        {
            try
            {
                string fileName = null;

                // 检查是否是有效的URL
                if (Uri.TryCreate(urlOrPath, UriKind.Absolute, out Uri uri))
                {
                    // 如果是URL，则获取文件名部分
                    if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    {
                        // For http(s) URLs the extension comes from the path part, so a query
                        // string never ends up in it. Other input goes straight to
                        // Path.GetExtension, which returns the dot with the extension, or an empty
                        // string when there is none.
                        fileName = Path.GetFileName(uri.AbsolutePath);
                    }
                }

                // 如果是URL且包含文件名，则返回文件名的后缀名，否则直接返回路径的后缀名
                return  Path.GetExtension(fileName ?? urlOrPath);

            }
            catch (Exception) // 出现异常情况
            {
               
            }

            // Reached only when an exception was caught.
            return null;
        }



    }







}
