/*
 * Lets the user choose one source image (by drag-and-drop, file dialog, paste, the static
 * MoreDetail.from_selected_upfile hand-off or a broadcast message), enter a prompt, and send both
 * to one of two remote generation clients. The result is downloaded into the app cache, shown as a
 * before/after pair on the parent MoreDetail, and recorded in saved images and edit history.
 * doInit must run before the other members, because it stores the MoreDetail they all use. On its
 * first call it also creates both API clients and starts the background queue thread. doGen either
 * chains predictions, query and download on the replicate client, or submits to the multi-angle
 * client and polls every 2 seconds until a result URL is found and downloaded. State shared across
 * these paths is selectedImageFiles (at most MAX_IMAGES entries), selected_upfile (which mirrors
 * its first entry) and gened_img_file (the last downloaded result).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using static AIDesktopTools.Utils.HttpUtils;
using Newtonsoft.Json.Linq;
using Image = System.Windows.Controls.Image;
using InfoElement = HandyControl.Controls.InfoElement;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_Top_ReplicateAIRedraw.xaml 的交互逻辑
    /// </summary>
    public partial class MD_Top_ReplicateAIRedraw : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for XAML bindings. The constructor sets DataContext to this
        /// control, so those bindings resolve against its own members.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Parent panel passed to doInit. It stays null until then, so UpdateImageGrid,
        /// resetCompareImage and doGen all depend on doInit having run first.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// With a limit of 1, AddImages and showUploadPreview refuse any new file once one is
        /// selected. The user has to delete the current image, or a caller has to clear the list,
        /// before another can be chosen.
        /// </summary>
        private const int MAX_IMAGES = 1; // 最大支持图片数量
        private const int MAX_LONG_SIDE = 1204; // 最大支持图片长边长度
        /// <summary>
        /// Both clients are created only on the first doInit call and are reused by every later
        /// generation.
        /// </summary>
        private ReplicateAIRedrawAPI replicateAIRedrawAPI;
        private AIMultiAngleGenAPI aiMultiAngleGenAPI;

        /// <summary>
        /// Guards doInit so the clients and the queue thread are created once. Later calls only
        /// refresh the sample comparison images.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Path of the most recently downloaded result. getGenImage reads it.
        /// </summary>
        private string gened_img_file = "";
        /// <summary>
        /// Set by UpdateImageGrid to selectedImageFiles[0]. Used as the "before" image in
        /// comparisons and as the source path in history records.
        /// </summary>
        public string selected_upfile = "";
        private List<string> selectedImageFiles = new();
        /// <summary>
        /// Drained by the thread built in initQueue. Tasks still in progress are put back at the
        /// tail, so each task cycles until it reaches a terminal status or runs out of retries.
        /// </summary>
        private Queue<TaskQueueData> taskQueue = new();
        /// <summary>
        /// Loop condition of the queue thread; once it is false, the thread exits after its current
        /// iteration.
        /// </summary>
        private bool taskQueueWorking = true;
        /// <summary>
        /// Created inside initQueue and started there.
        /// </summary>
        private Thread? taskQueueThread = null;
        private int requeueCount = 3;
        private int requeueCountCur = 0;
        /// <summary>
        /// Shared cap for two retry counters on TaskQueueData: requeue_count for failed queries and
        /// redown_count for failed downloads. With 3, a task gets up to three extra attempts of
        /// each kind.
        /// </summary>
        private int redownCount = 3;


        public MD_Top_ReplicateAIRedraw()
        {
            InitializeComponent();
            // Binding to this makes XAML bindings resolve against this control's own members.
            this.DataContext = this;
        }

        /**
         * 初始化
         */
        public void doInit(MoreDetail moreDetail)
        {
            // Must be stored first, because UpdateImageGrid below calls
            // moreDetail.showUploadPreview.
            this.moreDetail = moreDetail;

            InfoElement.SetPlaceholder(TB_Prompt, LanguageManager.GetString("Edit_AIRedraw_PromptHint"));

            // A non-empty static hand-off path replaces any current selection instead of being
            // added to it. This way the one-image limit never rejects it.
            if (MoreDetail.from_selected_upfile.Length > 0)
            {
                selectedImageFiles.Clear();
                selectedImageFiles.Add(MoreDetail.from_selected_upfile);
                selected_upfile = MoreDetail.from_selected_upfile;
                UpdateImageGrid();
            }


            MsgBroadcaster.MD_MoreDetail_ShowGoEdit(true);

            // On repeat calls, only the comparison images are refreshed and the method returns.
            // The existing clients and the already-started queue thread are kept; calling
            // Thread.Start again on a started thread would throw.
            if (!isFirstInit)
            {
                resetCompareImage();
                return;
            }
            replicateAIRedrawAPI = new ReplicateAIRedrawAPI();
            aiMultiAngleGenAPI = new AIMultiAngleGenAPI();
            isFirstInit = false;
            // resetCompareImage reads moreDetail.moreDetailServerData, so it has to run after
            // moreDetail is assigned above.
            resetCompareImage();
            initQueue();
        }

        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the copy cursor. Any other dragged data shows the no-drop cursor
            // and is ignored by the Drop handler.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // FileDrop data is an array of paths. AddImages filters out missing files and
                // duplicates.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                AddImages(files);
            }
        }

        /// <summary>
        /// Walks the files in order and stops at the first one that would exceed MAX_IMAGES,
        /// showing the limit message once. Missing or already-selected files are skipped silently.
        /// For example, with an empty selection, dropping [a.png, b.png] adds a.png and then shows
        /// the message on b.png. UpdateImageGrid always runs afterwards, even when nothing was
        /// added.
        /// </summary>
        private void AddImages(string[] files)
        {
            foreach (var file in files)
            {
                // The limit is checked before existence. Once one image is selected, even a bad
                // path triggers the limit message.
                if (selectedImageFiles.Count >= MAX_IMAGES)
                {
                    MessageBoxUtils.Info($"最多只能选择{MAX_IMAGES}张图片");
                    break;
                }

                if (File.Exists(file) && !selectedImageFiles.Contains(file))
                {
                    selectedImageFiles.Add(file);
                }
            }
            UpdateImageGrid();
        }

        /// <summary>
        /// Switches between two states: the empty state showing the picker buttons, and the
        /// single-preview state with a delete button. It also syncs selected_upfile and pushes the
        /// preview to the parent.
        /// </summary>
        private void UpdateImageGrid()
        {
            // In the empty state, selected_upfile is left as it is. Callers such as
            // Btn_DeleteImage_Click clear it themselves.
            if (selectedImageFiles.Count == 0)
            {
                G_SingleImagePreview.Visibility = Visibility.Hidden;
                Img_UploadPreview.Visibility = Visibility.Hidden;
                Btn_DeleteImage.Visibility = Visibility.Hidden;
                TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                Btn_Select_Image.Visibility = Visibility.Visible;
                Btn_Patse_Image.Visibility = Visibility.Visible;

                return;
            }

            G_SingleImagePreview.Visibility = Visibility.Visible;
            Img_UploadPreview.Visibility = Visibility.Visible;
            Btn_DeleteImage.Visibility = Visibility.Visible;

            TBL_Select_Image_Desc.Visibility = Visibility.Hidden;
            Btn_Select_Image.Visibility = Visibility.Hidden;
            Btn_Patse_Image.Visibility = Visibility.Hidden;

            // Only the first entry is shown, since the list holds at most MAX_IMAGES files.
            Img_UploadPreview.Source = ImageUtils.getImageSource(selectedImageFiles[0]);
            selected_upfile = selectedImageFiles[0];

            moreDetail.showUploadPreview(selected_upfile);
        }

        private void Btn_DeleteImage_Click(object sender, MouseButtonEventArgs e)
        {
            // Clears the list, the field and the static hand-off together. Otherwise a later
            // doInit would bring the deleted image back from MoreDetail.from_selected_upfile.
            selectedImageFiles.Clear();
            selected_upfile = "";
            MoreDetail.from_selected_upfile = "";
            UpdateImageGrid();
            // Marks the mouse event handled so it stops routing to the upload area behind the
            // delete button.
            e.Handled = true;
        }

        /// <summary>
        /// Public single-path version of AddImages. An empty or missing path is ignored without a
        /// message. Unlike AddImages, the limit check comes before the duplicate check, so
        /// re-showing the already-selected file shows the limit message. This is why the message
        /// handler clears the list before calling it.
        /// </summary>
        public void showUploadPreview(string filePath = "")
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return;
            }

            // 与添加流程一致
            if (selectedImageFiles.Count >= MAX_IMAGES)
            {
                MessageBoxUtils.Info($"最多只能选择{MAX_IMAGES}张图片");
                return;
            }
            if (!selectedImageFiles.Contains(filePath))
            {
                selectedImageFiles.Add(filePath);
            }

            UpdateImageGrid();
        }

        private void Img_ClearText_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TB_Prompt.Text = "";
        }

        /**
         * 重置比较图片
         */
        public void resetCompareImage()
        {
            string model_name = moreDetail.moreDetailServerData.api_name;
            string before = "ai_redraw_before";
            string after = "ai_redraw_after";

            if (model_name.Equals("AIMultiAngleGenAPI"))
            {
                before = "ai_multi_angle_gen_before";
                after = "ai_multi_angle_gen_after";
            }
            else if (model_name.Equals("ReplicateAIRedrawAPI"))
            {
                before = "fluxpro_before";
                after = "fluxpro_after";
            }
            moreDetail.C_MD_MoreDetail.updateCompareImage(before, after);
        }

        /**
         *  生成
         */
        public void doGen(string api_model)
        {
            // form_data2 holds the file-path fields and is nested under the "_FILE_" key of
            // form_data. This keeps the uploaded image apart from the plain prompt and api_model
            // fields.
            Dictionary<string, object> form_data = [];
            Dictionary<string, object> form_data2 = [];

            // Each failed check resets the parent's run button and shows an error before any
            // request is made.
            if (selectedImageFiles.Count == 0)
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请选择原图");
                return;
            }

            if (string.IsNullOrWhiteSpace(TB_Prompt.Text))
            {
                moreDetail.Update_Btn_Run_Status(false);
                MessageBoxUtils.Error("请输入提示词");
                return;
            }

            // 先压图
            string cacheDir = SysUtils.GetAppRootPath() + "cache";
            FileUtils.CreateDirectory(cacheDir);
            string resizedPath = cacheDir + "\\temp_ai_redraw_gen_original_img.png";
            ImageUtils.ResizeImageByMaxLenAndSave(selectedImageFiles[0], 1024, resizedPath);

            form_data2["input_image"] = resizedPath;
            form_data["_FILE_"] = form_data2;
            form_data["prompt"] = TB_Prompt.Text.Trim();
            form_data["api_model"] = api_model;

            // Starts the parent's progress timer before dispatch. The failure paths below end it
            // through stopGen or stopProgress.
            moreDetail.C_MD_MoreDetail.startProgressTimer(360);

            if (api_model.Equals("AIMultiAngleGenAPI"))
            {
                doGenAIMultiAngle(form_data);
            }
            else
            {
                // Replicate chain: predictions must return a task id at msg.id. query is then
                // called once with that id, and msg.output is taken as the image URL. There is no
                // polling loop here, so a query reply without output is reported as a failure.
                replicateAIRedrawAPI.predictions(form_data, resp =>
                {
                    System.Diagnostics.Trace.WriteLine(resp.RawData);
                    if (!resp.IsError())
                    {
                        string taskId = resp.GetString("msg.id");
                        if (taskId.Length == 0)
                        {
                            stopGen();
                            MessageBoxUtils.HCError("生成失败", "错误");
                            return;
                        }

                        replicateAIRedrawAPI.query(taskId, resp2 =>
                        {
                            if (!resp2.IsError())
                            {
                                string img_url = resp2.GetString("msg.output");
                                if (string.IsNullOrEmpty(img_url))
                                {
                                    stopGen();
                                    MessageBoxUtils.HCError("生成失败：未获取到图片", "错误");
                                    return;
                                }

                                // A random 16-character name under cache\images keeps each result
                                // from overwriting earlier ones.
                                string newFileName = ComUtils.GenRandNumString(16) + ".png";
                                string file_path = SysUtils.GetAppRootPath() + "cache\\images";
                                FileUtils.CreateDirectory(file_path);
                                file_path = file_path + "\\" + newFileName;

                                replicateAIRedrawAPI.downloadImg(img_url, file_path, resp3 =>
                                {
                                    // The run button and progress are reset before the download
                                    // result is checked, so they end on both success and failure.
                                    moreDetail.Update_Btn_Run_Status(false);
                                    moreDetail.C_MD_MoreDetail.stopProgress();
                                    if (!resp3.IsError())
                                    {
                                        gened_img_file = file_path;
                                        // Saving, setting the comparison and reading TB_Prompt all
                                        // touch WPF controls, so they are marshalled to the main
                                        // thread.
                                        SysUtils.RunOnMain(() =>
                                        {
                                            moreDetail.doSaveImage(false);
                                            moreDetail.C_MD_MoreDetail.setCompareImages(selected_upfile, file_path, this);

                                            // The saved image item carries JSON whose desc
                                            // includes the original source path. The history entry
                                            // records source, result and prompt.
                                            JObject json = new JObject
                                            {
                                                ["gen_type"] = "RoomMultiAngleGenAPI",
                                                ["desc"] = "AI改图智能体\n\n原效果图:\n\n" + selected_upfile
                                            };
                                            SaveImages.AddAndSaveImageItem(file_path, json.ToString());

                                            AIDesktopTools.Utils.EditHistoryStore.AddHistory(selected_upfile, file_path, TB_Prompt.Text, "AIMultiAngleGenAPI", "AI多角度生成");
                                        });
                                    }
                                    else
                                    {
                                        MessageBoxUtils.HCError("下载图片失败：" + resp3.GetErrorInfo(), "错误");
                                    }
                                });
                            }
                            else
                            {
                                stopGen();
                                string err = resp2.GetErrorInfo();
                                // An empty error text from the server is replaced by a generic
                                // retry message, so the dialog is never blank.
                                if (string.IsNullOrEmpty(err)) err = "生成失败，请稍后重试";
                                MessageBoxUtils.HCError(err, "错误");
                            }
                        });
                    }
                    else
                    {
                        stopGen();
                        string err = resp.GetErrorInfo();
                        if (string.IsNullOrEmpty(err)) err = "提交任务失败，请检查网络或稍后重试";
                        MessageBoxUtils.HCError(err, "错误");
                    }
                });
            }
        }

        /// <summary>
        /// Returns silently if doInit has not created the client yet. The task id is the first
        /// non-empty value among msg.request_id, msg.id, data.request_id and data.id. For example,
        /// a reply of {"data":{"id":"x"}} yields "x".
        /// </summary>
        private void doGenAIMultiAngle(Dictionary<string, object> form_data)
        {
            if (aiMultiAngleGenAPI == null) return;

            aiMultiAngleGenAPI.predictions(form_data, resp =>
            {
                if (resp.IsError())
                {
                    stopGen();
                    MessageBoxUtils.Error(resp.GetErrorInfo());
                    return;
                }

                Trace.WriteLine("[AIMultiAngle] predictions response: " + resp.RawData);

                string task_id = GetRespValue(resp, "msg.request_id", "msg.id", "data.request_id", "data.id");
                Trace.WriteLine("[AIMultiAngle] parsed task_id: " + task_id);
                if (string.IsNullOrEmpty(task_id))
                {
                    stopGen();
                    // With no task id, a server message is looked up under msg, data.msg or
                    // message, in that order. Only if none is found is the generic submit-failure
                    // text shown.
                    string errMsg = GetRespValue(resp, "msg", "data.msg", "message");
                    if (!string.IsNullOrEmpty(errMsg))
                    {
                        MessageBoxUtils.HCError(errMsg, "错误");
                    }
                    else
                    {
                        MessageBoxUtils.HCError("提交失败", "错误");
                    }
                    return;
                }

                Trace.WriteLine("[AIMultiAngle] starting poll for task_id: " + task_id);
                PollAIMultiAngleTask(task_id);
            });
        }

        /// <summary>
        /// Polls the task every 2 seconds by scheduling itself on a thread-pool task. retry only
        /// grows and is logged. Polling ends only on a query error, a success status or a failure
        /// status.
        /// </summary>
        private void PollAIMultiAngleTask(string taskId, int retry = 0)
        {
            Trace.WriteLine($"[AIMultiAngle] PollAIMultiAngleTask called, taskId={taskId}, retry={retry}");
            if (aiMultiAngleGenAPI == null) return;

            aiMultiAngleGenAPI.query(taskId, resp =>
            {
                Trace.WriteLine("[AIMultiAngle] query response: " + resp.RawData);
                if (resp.IsError())
                {
                    stopGen();
                    MessageBoxUtils.Error(resp.GetErrorInfo());
                    return;
                }

                string status = GetRespValue(resp, "msg.status", "data.status");
                Trace.WriteLine("[AIMultiAngle] parsed status: " + status);
                // A missing status is treated as processing and polling continues. Lowercasing
                // means "COMPLETED" and "completed" match alike.
                if (string.IsNullOrEmpty(status))
                {
                    status = "processing";
                }
                status = status.ToLower();

                // Any of these five in-progress statuses waits 2 seconds and polls again.
                if (status.Equals("processing") || status.Equals("starting") || status.Equals("pending") || status.Equals("in_queue") || status.Equals("in_progress"))
                {
                    Task.Run(async () => {
                        await Task.Delay(2000);
                        PollAIMultiAngleTask(taskId, retry + 1);
                    });
                    return;
                }

                // task status is completed (or succeeded)
                if (status.Equals("succeeded") || status.Equals("completed"))
                {
                    string ossUrl = GetRespValue(resp, "msg.oss_url", "data.oss_url");
                    Trace.WriteLine("[AIMultiAngle] oss_url: " + ossUrl);

                    if (string.IsNullOrEmpty(ossUrl))
                    {
                        ossUrl = GetRespValue(resp, "msg.output", "data.output");
                        Trace.WriteLine("[AIMultiAngle] output: " + ossUrl);
                    }

                    if (string.IsNullOrEmpty(ossUrl))
                    {
                        Trace.WriteLine("[AIMultiAngle] no output found, calling QueryAIMultiAngleOss");
                        QueryAIMultiAngleOss(taskId);
                        return;
                    }

                    downloadAIMultiAngleResult(ossUrl);
                    return;
                }

                // Failed or canceled tasks (both spellings accepted) stop the run and show the
                // server's error, or a generic one if none is given.
                if (status.Equals("failed") || status.Equals("canceled") || status.Equals("cancelled"))
                {
                    stopGen();
                    string errMsg = GetRespValue(resp, "msg.error", "data.error");
                    if (string.IsNullOrEmpty(errMsg)) errMsg = "生成失败，请稍后重试";
                    MessageBoxUtils.Error(errMsg);
                    return;
                }

                // Unrecognised statuses are treated like in-progress ones, so an unexpected status
                // string keeps polling rather than ending the run.
                Trace.WriteLine("[AIMultiAngle] unknown status '" + status + "', continue polling");
                Task.Run(async () => {
                    await Task.Delay(2000);
                    PollAIMultiAngleTask(taskId, retry + 1);
                });
            });
        }

        /// <summary>
        /// Succeeds only when oss_url is non-empty and status equals "completed", ignoring case.
        /// Error replies and incomplete ones are both retried. Starting at retry 0, it makes at
        /// most six queries with five 2-second waits between them (about 10 seconds) before giving
        /// up with an error.
        /// </summary>
        private void QueryAIMultiAngleOss(string taskId, int retry = 0)
        {
            aiMultiAngleGenAPI?.query_oss_status(taskId, resp =>
            {
                if (!resp.IsError())
                {
                    string status = GetRespValue(resp, "msg.status", "data.status");
                    string ossUrl = GetRespValue(resp, "msg.oss_url", "data.oss_url");
                    if (!string.IsNullOrEmpty(ossUrl) && status.Equals("completed", StringComparison.OrdinalIgnoreCase))
                    {
                        downloadAIMultiAngleResult(ossUrl);
                        return;
                    }
                }

                if (retry >= 5)
                {
                    stopGen();
                    MessageBoxUtils.Error("获取生成结果失败，请稍后重试");
                    return;
                }

                Task.Run(async () => {
                    await Task.Delay(2000);
                    QueryAIMultiAngleOss(taskId, retry + 1);
                });
            });
        }

        /// <summary>
        /// Each attempt writes to a new random file under cache\images. A failed download retries
        /// immediately with no delay while retry is below 3. That gives four attempts in total
        /// (retry 0 to 3) before the last error is shown.
        /// </summary>
        private void downloadAIMultiAngleResult(string imageUrl, int retry = 0)
        {
            Trace.WriteLine($"[AIMultiAngle] downloadAIMultiAngleResult called, imageUrl={imageUrl}, retry={retry}");
            if (string.IsNullOrEmpty(imageUrl))
            {
                Trace.WriteLine("[AIMultiAngle] imageUrl is empty, stopping");
                stopGen();
                MessageBoxUtils.Error("生成失败，未获取到图片链接");
                return;
            }

            string file_path = SysUtils.GetAppRootPath() + "cache\\images";
            FileUtils.CreateDirectory(file_path);
            string newFileName = ComUtils.GenRandNumString(16) + ".png";
            file_path = file_path + "\\" + newFileName;

            Trace.WriteLine("[AIMultiAngle] downloading to: " + file_path);
            aiMultiAngleGenAPI?.downloadImg(imageUrl, file_path, resp =>
            {
                Trace.WriteLine($"[AIMultiAngle] download response: isError={resp.IsError()}, RawData={resp.RawData}");
                if (!resp.IsError())
                {
                    Trace.WriteLine("[AIMultiAngle] download success!");
                    // On success, the button and progress are reset here directly. The failure
                    // path resets them through stopGen.
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();
                    gened_img_file = file_path;

                    SysUtils.RunOnMain(() =>
                    {
                        moreDetail.doSaveImage(false);
                        moreDetail.C_MD_MoreDetail.setCompareImages(selected_upfile, file_path, this);
                        // Called inside RunOnMain because SaveGeneratedHistory reads
                        // TB_Prompt.Text.
                        SaveGeneratedHistory(file_path, "AIMultiAngleGenAPI", "AI多角度生成");
                    });
                    return;
                }
                if (retry < 3)
                {
                    Trace.WriteLine($"[AIMultiAngle] download failed, retrying... ({retry + 1}/3)");
                    downloadAIMultiAngleResult(imageUrl, retry + 1);
                    return;
                }
                Trace.WriteLine("[AIMultiAngle] download failed after 3 retries");
                stopGen();
                MessageBoxUtils.Error(resp.GetErrorInfo());
            });
        }

        /// <summary>
        /// Does nothing if there is no source file. Otherwise it copies the source into
        /// cache\&lt;genType&gt; and saves the result with a description that points to that copy,
        /// not to the user's original. It then adds an edit-history entry with the current prompt.
        /// Any exception is swallowed, so a failed history save never affects the result already
        /// shown.
        /// </summary>
        private void SaveGeneratedHistory(string file_path, string genType, string descTitle)
        {
            try
            {
                if (!string.IsNullOrEmpty(selected_upfile) && File.Exists(selected_upfile))
                {
                    string previewCacheDir = SysUtils.GetAppRootPath() + "cache\\" + genType;
                    FileUtils.CreateDirectory(previewCacheDir);
                    string ext = Path.GetExtension(selected_upfile);
                    // The source extension is kept, with ".jpg" used when there is none. For
                    // example, a source of room.png under genType AIMultiAngleGenAPI is copied to
                    // cache\AIMultiAngleGenAPI\<16 random characters>.png.
                    string previewSourcePath = previewCacheDir + "\\" + ComUtils.GenRandNumString(16) + (ext.Length == 0 ? ".jpg" : ext);
                    File.Copy(selected_upfile, previewSourcePath, true);

                    JObject json = new JObject
                    {
                        ["gen_type"] = genType,
                        ["desc"] = descTitle + "\n\n原效果图:\n\n" + previewSourcePath
                    };
                    SaveImages.AddAndSaveImageItem(file_path, json.ToString());
                    AIDesktopTools.Utils.EditHistoryStore.AddHistory(selected_upfile, file_path, TB_Prompt.Text, genType, descTitle);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the first non-empty value among the given JSON paths, skipping empty path
        /// strings. It returns "" when nothing matches or when resp or paths is null, so callers
        /// only need to test for empty.
        /// </summary>
        private string GetRespValue(ResponseData resp, params string[] paths)
        {
            if (resp == null || paths == null) return "";
            foreach (var path in paths)
            {
                if (string.IsNullOrEmpty(path)) continue;
                string value = resp.GetString(path);
                if (!string.IsNullOrEmpty(value)) return value;
            }
            return "";
        }

        /**
         *  停止生成
         */
        private void stopGen()
        {
            moreDetail.Update_Btn_Run_Status(false);
            moreDetail.C_MD_MoreDetail.stopProgress();
        }

        /*
         * 初始化队列
         */
        private void initQueue()
        {
            if (taskQueueThread == null)
            {
                taskQueueThread = new(() =>
                {
                    while (taskQueueWorking)
                    {
                        if (taskQueue.Count > 0)
                        {
                            var taskQueueData = taskQueue.Dequeue();

                            replicateAIRedrawAPI.query(taskQueueData.task_id, resp =>
                            {
                                if (!resp.IsError())
                                {
                                    // This path reads an uppercase top-level "status" field,
                                    // unlike the msg.* and data.* paths used by the doGen chains.
                                    string task_status = resp.GetString("status");

                                    if (task_status.Equals("IN_PROGRESS") || task_status.Equals("IN_QUEUE"))
                                    {
                                        taskQueue.Enqueue(taskQueueData);
                                    }
                                    else if (task_status.Equals("FAILED") || task_status.Equals("TIMED_OUT"))
                                    {
                                        moreDetail.Update_Btn_Run_Status(false);
                                        moreDetail.C_MD_MoreDetail.stopProgress();
                                        string errMsg = resp.GetString("output.message");
                                        // The error text comes from output.message, falling back
                                        // to the top-level error field when that is empty.
                                        errMsg = errMsg.Length == 0 ? resp.GetString("error") : errMsg;
                                        MessageBoxUtils.Error(errMsg);
                                    }
                                    else if (task_status.Equals("COMPLETED"))
                                    {
                                        // A COMPLETED reply with no images array, or an empty one,
                                        // ends the run here with an error instead of attempting a
                                        // download.
                                        var images = resp.GetArray("output.images");
                                        if (images == null || images.Count == 0)
                                        {
                                            // A COMPLETED job with no images ends here after
                                            // resetting the run button and progress.
                                            stopGen();
                                            MessageBoxUtils.Error("服务器开小差了，已退还消耗积分");
                                            return;
                                        }
                                        // The first image's "image" field is passed to doDownImage
                                        // as its source argument, together with a new random path
                                        // under cache\images.
                                        var img = (images[0] as JObject);
                                        string img_base64 = img["image"].ToString();
                                        string filename = img["filename"].ToString();
                                        string file_path = SysUtils.GetAppRootPath() + "cache\\images";
                                        FileUtils.CreateDirectory(file_path);
                                        string newFileName = ComUtils.GenRandNumString(16) + ".png";
                                        file_path = file_path + "\\" + newFileName;

                                        doDownImage(taskQueueData, img_base64, file_path);
                                    }
                                }
                                else
                                {
                                    // A failed query is put back in the queue with requeue_count
                                    // incremented and taskStartTime reset, up to redownCount
                                    // times. After that, the run button and progress are reset
                                    // without a message.
                                    if (taskQueueData.requeue_count < this.redownCount)
                                    {
                                        taskQueueData.requeue_count++;
                                        taskQueueData.taskStartTime = DateTime.Now;
                                        taskQueue.Enqueue(taskQueueData);
                                        MessageBoxUtils.Error("出错，已重新加入队列...");
                                    }
                                    else
                                    {
                                        moreDetail.Update_Btn_Run_Status(false);
                                        moreDetail.C_MD_MoreDetail.stopProgress();
                                    }
                                }
                            });
                        }
                        else
                        {
                            Thread.Sleep(500);
                        }
                    }
                });
            }
            // Marked as background so the thread does not keep the process alive when the
            // application exits.
            taskQueueThread.IsBackground = true;
            taskQueueThread.Start();
        }

        /**
         * 加载及销毁
         */
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on Loaded and removed on Unloaded. Keeping these paired stops duplicate
            // handlers from piling up if the control is loaded again.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        /// <summary>
        /// Makes an existing file the single new source and also stores it in the static hand-off,
        /// so a later doInit restores it. A missing or empty path is ignored. The list changes run
        /// on the main thread because UpdateImageGrid updates controls.
        /// </summary>
        public void renGenToTop(string img_file)
        {
            if (string.IsNullOrEmpty(img_file) || !File.Exists(img_file))
            {
                return;
            }

            SysUtils.RunOnMain(() =>
            {
                selectedImageFiles.Clear();
                selectedImageFiles.Add(img_file);
                selected_upfile = img_file;
                MoreDetail.from_selected_upfile = img_file;
                UpdateImageGrid();
            });
        }
        /**
         * 获取生成的图片
         */
        public BitmapImage getGenImage()
        {
            // Returns null when nothing has been generated yet or the result file no longer
            // exists.
            if (string.IsNullOrEmpty(gened_img_file) || !File.Exists(gened_img_file))
            {
                return null;
            }
            return ImageUtils.getImageSource(gened_img_file);
        }
        /*
            * 消息接收
            */
        private void MsgBroadcaster_MsgReceived(object? sender, MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action.Equals(MsgBroadcastAction.UpdateGeningStatus))
            {
                GeningStatusData genStatus = (GeningStatusData)e.Data.ObjectData;
                if (genStatus.api_name.Equals("RemoveBgAPI"))
                {
                    bool isGening = !string.IsNullOrEmpty(genStatus.status);
                    SysUtils.RunOnMain(() =>
                    {

                    });
                }
            }
            else if (e.Data.Action.Equals(MsgBroadcastAction.MD_RegenToTop_AIRedraw))
            {
                // Requires the file named in the message to exist. Otherwise it prompts the user
                // to generate first and changes nothing.
                if (!File.Exists(e.Data.StringData))
                {
                    MessageBoxUtils.Error("请先生成");
                    return;
                }
                // selectedImageFiles is reset to the new file on the UI thread, so the preview
                // grid and the next run use it.
                selected_upfile = e.Data.StringData;

                // The static hand-off is also updated, so a later doInit keeps this image as the
                // source.
                MoreDetail.from_selected_upfile = selected_upfile;

                SysUtils.RunOnMain(() =>
                {
                    // The list is cleared first so that showUploadPreview's one-image limit check
                    // passes for the new file.
                    selectedImageFiles.Clear();
                    showUploadPreview(selected_upfile);
                });
            }
        }
        /*
            * 销毁
            */
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
        }


        /*
         * 下载图片
         */
        private void doDownImage(TaskQueueData taskQueueData, string img_url, string file_path)
        {
            replicateAIRedrawAPI.downloadImg(img_url, file_path, resp2 =>
            {
                if (!resp2.IsError())
                {
                    moreDetail.Update_Btn_Run_Status(false);
                    moreDetail.C_MD_MoreDetail.stopProgress();

                    try
                    {
                        string cachePath = SysUtils.GetAppRootPath() + "cache\\ReplicateAIRedraw";
                        FileUtils.CreateDirectory(cachePath);
                        cachePath = cachePath + "\\" + ComUtils.GenRandNumString(16) + ".jpg";
                        // Copies without overwrite. The random name keeps a collision with earlier
                        // copies unlikely.
                        File.Copy(selected_upfile, cachePath);

                        JObject json = new JObject
                        {
                            ["gen_type"] = "ReplicateAIRedrawAPI",
                            ["desc"] = "AI改图智能体\n\n原效果图:\n\n" + cachePath
                        };
                        SaveImages.AddAndSaveImageItem(file_path, json.ToString());
                        AIDesktopTools.Utils.EditHistoryStore.AddHistory(selected_upfile, file_path, "", "ReplicateAIRedrawAPI", "AI改图智能体");
                    } catch (Exception e) { }
                    moreDetail.C_MD_MoreDetail.setCompareImages(selected_upfile, file_path, this);
                }
                else
                {
                    if (taskQueueData.redown_count < this.redownCount)
                    {
                        taskQueueData.redown_count++;
                        MessageBoxUtils.Error("下载失败，正在重试...");
                        doDownImage(taskQueueData, img_url, file_path);
                    }
                    else
                    {
                        MessageBoxUtils.Error("下载失败");
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail.stopProgress();
                    }
                }
            });
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The dialog filter allows png, jpg and gif. The chosen path goes through AddImages,
            // so the limit and duplicate rules apply.
            FileUtils.OpenFileSelect((isSelected, filename) =>
            {
                if (isSelected)
                {
                    AddImages([filename]);
                }
            }, "*.png,*.jpg,*.gif|*.png;*.jpg;*.gif");
        }
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // PasteImage gives back a file path or null. Only a path that exists on disk is added.
            var filename = SysUtils.PasteImage();
            if (filename is not null && File.Exists(filename))
            {
                AddImages([filename]);
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The right-click is marked handled and forwarded to Btn_Patse_Image through
            // TriggerBorderClickEvent. A right-click on this border therefore acts like the paste
            // button.
            e.Handled = true;
            ElementController.TriggerBorderClickEvent(Btn_Patse_Image);
        }
    }
}
