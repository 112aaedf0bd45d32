/*
 * Lets the user pick an image, sends a resized copy to a remote job for six-view generation, and
 * shows the result beside the input. doGen writes the resized input into the cache, starts a
 * simulated progress bar and submits the job. QueryTaskStatus then polls every few seconds until a
 * final status arrives. On success, DownloadAndShowResult stores the image locally, displays it
 * and records it in history through SaveToLocalHistory. stopGen ends the progress display and
 * re-enables the owner's generate button. The methods share selected_upfile, gened_img_file, the
 * poll timer and the progress value.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Elements;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// TDM_ObjMultiView.xaml 的交互逻辑
    /// 使用物体6视图API
    /// </summary>
    public partial class TDM_ObjMultiView : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the before and after images that the XAML binds to.
        /// </summary>
        private BitmapSource sourceImage, targetImage;

        /// <summary>
        /// Each setter raises PropertyChanged so the bound image refreshes on every assignment.
        /// </summary>
        public BitmapSource SourceImage { get => sourceImage; set { sourceImage = value; OnPropertyChanged("SourceImage"); } }
        public BitmapSource TargetImage { get => targetImage; set { targetImage = value; OnPropertyChanged("TargetImage"); } }

        /// <summary>
        /// doInit creates the API object only on its first call; later calls only store the owner
        /// and reset the images.
        /// </summary>
        private bool isFirstInit = true;
        private ThreeDModel threeDModel;
        private SolveLiaEditAPI solveLiaEditAPI;
        /// <summary>
        /// Path of the current input image; empty until set, and doGen checks that the file exists
        /// before using it.
        /// </summary>
        private string selected_upfile = "";
        /// <summary>
        /// Set only after a result downloads successfully; the regenerate and download buttons
        /// check that this file exists.
        /// </summary>
        private string gened_img_file = "";

        // 轮询相关
        private Timer queryTimer;

        /// <summary>
        /// Fake progress counter: it starts at 0 and rises 0.5 every 500 ms until it reaches 95,
        /// which takes 190 ticks or about 95 seconds, then waits for stopGen to set 100.
        /// </summary>
        private System.Timers.Timer progressTimer;
        private double progress = 0;
        
        public TDM_ObjMultiView()
        {
            InitializeComponent();
            // Binding to the control itself lets the XAML read SourceImage and TargetImage
            // directly.
            this.DataContext = this;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="threeDModel"></param>
        public void doInit(ThreeDModel threeDModel)
        {
            // The owner reference is updated on every call, including repeat calls, so button and
            // full-screen calls reach the latest model.
            this.threeDModel = threeDModel;
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            isFirstInit = false;

            solveLiaEditAPI = new SolveLiaEditAPI();

            resetCompareImage();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 重置对比图
        /// </summary>
        public void resetCompareImage()
        {
            // Themed placeholder images shown before any input is chosen or any result exists.
            SourceImage = ThemeUtils.getBitmapImage("multiview_before");
            TargetImage = ThemeUtils.getBitmapImage("multiview_after");
        }

        public string get_selected_upfile()
        {
            return selected_upfile;
        }

        public void set_selected_upfile(string filePath)
        {
            // The path is stored even if the file is missing; only the preview depends on the file
            // existing.
            selected_upfile = filePath;

            if (File.Exists(filePath))
                SourceImage = ImageUtils.getImageSource(filePath);
        }

        public void doGen()
        {
            // With no valid input, the owner's generate button is re-enabled at once because no
            // job will run to do it later.
            if (!File.Exists(selected_upfile))
            {
                threeDModel.updateBtn_GenModel(true);
                MessageBoxUtils.Error("请先选择图片", null);
                return;
            }

            // The input is resized with a maximum length of 1536 into one fixed cache file name,
            // so every run reuses the same upload path.
            string cachePath = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cachePath, false);
            string img_path = cachePath + "\\temp_objmultiview_input.jpg";
            ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 1536, img_path);
            startProgressTimer();
            
            Trace.WriteLine($"[TDM_ObjMultiView] 开始调用 obj_multiview 接口");
            
            var json = new Dictionary<string, object>();
            
            // 添加token
            var userConfig = Config.get();
            // The token is optional; the field is left out entirely when it is empty.
            string token = userConfig?.UserBaseInfo?.Token ?? "";
            if (!string.IsNullOrEmpty(token))
            {
                json["token"] = token;
            }
            
            // _FILE_参数
            var fileDict = new Dictionary<string, object>();
            fileDict["input_image"] = img_path;
            // The nested _FILE_ entry holds the file field name and local path, kept apart from
            // the plain form fields.
            json["_FILE_"] = fileDict;
            
            // 提交任务
            var httpUtils = new HttpUtils("https://service.example/api/winfaleditfunctions");
            // A transport error or a missing task id ends the progress display at once; only a
            // returned id starts polling.
            httpUtils.PostForm("/obj_multiview", json, (ResponseData resp) =>
            {
                if (resp.IsError())
                {
                    stopGen();
                    MessageBoxUtils.Error(resp.GetErrorInfo());
                    return;
                }

                string taskId = resp.GetString("msg.id");
                string status = resp.GetString("msg.status");

                if (string.IsNullOrEmpty(taskId))
                {
                    stopGen();
                    MessageBoxUtils.Error("任务提交失败：未返回任务ID");
                    return;
                }

                Trace.WriteLine($"[TDM_ObjMultiView] 任务提交成功，task_id: {taskId}");
                
                // 开始轮询查询任务状态
                QueryTaskStatus(taskId);
            }, null);
        }

        /// <summary>
        /// 轮询查询任务状态
        /// </summary>
        private void QueryTaskStatus(string taskId)
        {
            // Any pending poll is cancelled first, so at most one poll timer waits at a time.
            if (queryTimer != null)
            {
                queryTimer.Stop();
                queryTimer.Dispose();
                queryTimer = null;
            }

            // One-shot 3-second timer; each response schedules the next poll by calling this
            // method again. Polls are therefore 3 s plus request time apart, with no attempt
            // limit. A timer that is still waiting can be cancelled by stop().
            queryTimer = new Timer(3000);
            queryTimer.AutoReset = false;
            queryTimer.Elapsed += (sender, e) =>
            {
                // The timer clears itself when it fires, so stop() will not dispose a timer that
                // has already run.
                queryTimer?.Dispose();
                queryTimer = null;

                var httpUtils = new HttpUtils("https://service.example/api/winfaleditfunctions");
                
                var data = new Dictionary<string, string> { { "id", taskId } };
                var userConfig = Config.get();
                string token = userConfig?.UserBaseInfo?.Token ?? "";
                if (!string.IsNullOrEmpty(token))
                {
                    data["token"] = token;
                }

                httpUtils.Post("/query", data, (ResponseData resp) =>
                {
                    // A failed query counts as transient and is retried rather than ending the
                    // job.
                    if (resp.IsError())
                    {
                        Trace.WriteLine($"[TDM_ObjMultiView] 查询失败，继续重试...");
                        QueryTaskStatus(taskId);
                        return;
                    }

                    string status = resp.GetString("msg.status");

                    // Only the exact strings succeeded, failed and canceled are final states.
                    if (status == "succeeded")
                    {
                        string output = resp.GetString("msg.output");
                        if (!string.IsNullOrEmpty(output))
                        {
                            Trace.WriteLine($"[TDM_ObjMultiView] 任务完成，图片URL: {output}");
                            // The progress display stays up until the download callback calls
                            // stopGen.
                            DownloadAndShowResult(output);
                        }
                        else
                        {
                            stopGen();
                            MessageBoxUtils.Error("生成失败：未返回图片URL");
                        }
                    }
                    else if (status == "failed" || status == "canceled")
                    {
                        stopGen();
                        string error = resp.GetString("msg.error");
                        if (string.IsNullOrEmpty(error))
                        {
                            // Fallback message when the service reports failure without an error
                            // text.
                            error = "任务失败，请重试";
                        }
                        MessageBoxUtils.Error(error);
                    }
                    else
                    {
                        // Any other status, including null or empty, keeps polling.
                        Trace.WriteLine($"[TDM_ObjMultiView] 任务状态: {status}，继续轮询...");
                        QueryTaskStatus(taskId);
                    }
                });
            };
            queryTimer.Start();
        }

        /// <summary>
        /// 下载结果图片并显示
        /// </summary>
        private void DownloadAndShowResult(string img_url)
        {
            // A tick-based file name gives each run its own cached result instead of overwriting
            // earlier ones.
            string cachePath = SysUtils.GetAppRootPath() + "cache\\images";
            FileUtils.CreateDirectory(cachePath, false);
            string fileName = "objmultiview_" + DateTime.Now.Ticks.ToString() + ".jpg";
            string file_path = cachePath + "\\" + fileName;

            // Empty base address, because DownloadFile receives the full result URL.
            var httpUtils = new HttpUtils("");
            httpUtils.DownloadFile(img_url, file_path, (ResponseData resp) =>
            {
                // The progress display ends first, whether or not the download succeeded.
                stopGen();
                if (!resp.IsError())
                {
                    gened_img_file = file_path;
                    // The image and the message are marshalled to the UI thread; the history save
                    // below runs on the callback's thread.
                    SysUtils.RunOnMain(() =>
                    {
                        TargetImage = ImageUtils.getImageSource(file_path);
                        MessageBoxUtils.Success("6视图生成完成");
                    });

                    // 保存到本地历史
                    SaveToLocalHistory(file_path);
                }
                else
                {
                    MessageBoxUtils.Error("图片下载失败：" + resp.GetErrorInfo());
                }
            });
        }

        /// <summary>
        /// 保存到本地历史
        /// </summary>
        private void SaveToLocalHistory(string imagePath)
        {
            // Failures are only traced, so a history error never affects the result already shown.
            try
            {
                var itemInfo = new JObject();
                itemInfo["gen_type"] = "ObjMultiViewAPI";
                itemInfo["desc"] = "物体6视图生成\n\n生成时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                
                // The history JSON includes the input path only if that file still exists, while
                // EditHistoryStore always receives selected_upfile, even when empty.
                if (!string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
                {
                    itemInfo["input_image"] = selected_upfile;
                }

                SaveImages.AddAndSaveImageItem(imagePath, itemInfo.ToString());
                AIDesktopTools.Utils.EditHistoryStore.AddHistory(selected_upfile, imagePath, "", "ObjMultiViewAPI", "物体6视图");
                Trace.WriteLine($"✓ 物体6视图已保存到本地历史: {imagePath}");
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"保存本地历史记录失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 显示 loading
        /// </summary>
        public void startProgressTimer()
        {
            // The timer and its handler are created once and reused for every run, so the handler
            // is never attached twice.
            if (progressTimer == null)
            {
                progressTimer = new System.Timers.Timer(500);
                progressTimer.Elapsed += (s, e) =>
                {
                    // Example: after 10 ticks (5 s) the bar shows 5; it stops rising at 95.
                    if (progress < 95)
                    {
                        progress += 0.5;
                        SysUtils.RunOnMain(() =>
                        {
                            PB_Status.Progress = progress;
                        });
                    }
                };
            }

            // The counter resets on each run so a second generation starts from 0.
            progress = 0;
            SysUtils.RunOnMain(() =>
            {
                PB_Status.Progress = 0;
                G_Processing.Visibility = Visibility.Visible;
            });

            progressTimer.Start();
        }

        /// <summary>
        /// 停止 loading 动画
        /// </summary>
        public void stopGen()
        {
            // The bar jumps to 100, and after 500 ms the overlay hides and the button is
            // re-enabled. The delay runs on a worker thread so the caller is not blocked.
            progressTimer?.Stop();
            SysUtils.RunOnMain(() =>
            {
                PB_Status.Progress = 100;
            });
            Task.Run(() =>
            {
                System.Threading.Thread.Sleep(500);
                SysUtils.RunOnMain(() =>
                {
                    G_Processing.Visibility = Visibility.Hidden;
                    threeDModel?.updateBtn_GenModel(true);
                });
            });
        }

        public void stop()
        {
            // Cancels a poll that is still waiting, then clears the progress display.
            if (queryTimer != null)
            {
                queryTimer.Stop();
                queryTimer.Dispose();
                queryTimer = null;
            }
            stopGen();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private void B_RegenToTop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The last result becomes the new input and the output reverts to the placeholder.
            // gened_img_file is kept, so the result can still be downloaded.
            if (File.Exists(gened_img_file))
            {
                selected_upfile = gened_img_file;
                SourceImage = ImageUtils.getImageSource(gened_img_file);
                TargetImage = ThemeUtils.getBitmapImage("multiview_after");
                MessageBoxUtils.Success("已将6视图设为新的输入图片，可以继续生成");
            }
            else
            {
                MessageBoxUtils.Info("请先生成6视图");
            }
        }

        private void B_DownloadImg_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A downloaded result is copied byte for byte. Otherwise TargetImage is re-encoded,
            // which before any generation is the placeholder image.
            if (File.Exists(gened_img_file))
            {
                FileUtils.SaveFileSelect((isOK, filePath) =>
                {
                    if (isOK)
                    {
                        try
                        {
                            // The third argument lets the copy overwrite an existing file the user
                            // chose in the dialog.
                            File.Copy(gened_img_file, filePath, true);
                            MessageBoxUtils.Success("保存成功");
                        }
                        catch (Exception ex)
                        {
                            MessageBoxUtils.Error("保存失败: " + ex.Message);
                        }
                    }
                }, "JPEG图片(*.jpg)|*.jpg", "objmultiview_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg");
            }
            else if (TargetImage != null)
            {
                string fileName = "multiview_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg";
                FileUtils.SaveFileSelect((isOK, savePath) =>
                {
                    if (isOK)
                    {
                        try
                        {
                            if (ImageUtils.saveImageFromBitmapImage(TargetImage, savePath))
                            {
                                MessageBoxUtils.Success("保存成功");
                            }
                            else
                            {
                                MessageBoxUtils.Error("保存失败");
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBoxUtils.Error("保存失败: " + ex.Message);
                        }
                    }
                }, "JPEG图片(*.jpg)|*.jpg", fileName);
            }
        }

        private void TBL_FullScreen_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Full-screen handling belongs to the owning model; nothing happens before doInit has
            // set it.
            threeDModel?.toggleFullScreen();
        }
    }
}
