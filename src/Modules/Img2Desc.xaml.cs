/*
 * Turns one chosen image into a text prompt. It writes a copy scaled to at most 960 px on its
 * longest side, sends that copy to a vision API and shows the text in TB_DescResult. The image
 * comes from the file picker, drag-and-drop, paste or SetInputImage. doImg2Desc picks the request
 * by the selected entry's api_name. Text then arrives in one of two ways: through the prediction
 * callback, or through MsgBroadcaster stream events that MsgBroadcaster_MsgReceived appends,
 * finishes and saves to history. The methods share selected_upfile, the selected server entry, the
 * retry counter, the guest-mode flags and the progress timer. doInit must run before the history
 * panel can open, and the broadcaster subscriptions live between Loaded and Unloaded.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using AIDesktopTools.Elements;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// Img2Desc.xaml 的交互逻辑
    /// </summary>
    public partial class Img2Desc : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// The setter raises PropertyChanged so bindings notice a replaced collection; assigning
        /// this public field directly skips that notification.
        /// </summary>
        public ObservableCollection<Img2DescServerData> img2DescItems = new ObservableCollection<Img2DescServerData>();
        public ObservableCollection<Img2DescServerData> Img2DescItems
        {
            get => img2DescItems;
            set { img2DescItems = value; OnPropertyChanged(nameof(Img2DescItems)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Lets doInit rebuild the layout on every call but build the server list only on the first
        /// call.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Path of the image to process; an empty string means nothing is selected. doImg2Desc
        /// replaces it with the compressed temporary copy, so retries, the Qwen fallback and saved
        /// history all use that copy.
        /// </summary>
        private string selected_upfile = "";   

        /// <summary>作为子工具嵌入其他容器时为 true</summary>
        public bool HostedAsSubTool;

        /// <summary>
        /// Entry whose api_name decides which request doImg2Desc sends; it is set by
        /// initImg2DescServers and by the combo box selection handler.
        /// </summary>
        private Img2DescServerData img2DescServerData;
        
        // 历史记录相关字段
        private bool isHistoryPanelOpen = false;
        /// <summary>
        /// Stored by doInit; toggleHistoryPanel does nothing while this is still null.
        /// </summary>
        private MainWindow mainWindow;
        /// <summary>
        /// Created lazily by ensureHistoryPanel and then reused, so the panel keeps its instance
        /// across opens.
        /// </summary>
        private Components.Img2DescHistory historyPanel;


        // Replicate LLaVA 反推接口
        private ReplicateLlava13BAPI replicateLlava13BAPI;
        /// <summary>Qwen 反推 Prompt 接口</summary>
        private QwenVLImg2PromptAPI qwenVLImg2PromptAPI;

        // 登录凭据失效时降级为 guest 模式
        private bool img2DescForceGuestMode;
        /// <summary>
        /// Fixed at the start of each non-retry run and passed to every request of that run. Once
        /// img2DescForceGuestMode is set by a token error, it stays true, so every later run starts
        /// as guest.
        /// </summary>
        private bool img2DescGuestModeThisRun;

        public Img2Desc()
        {
            InitializeComponent();
            // Makes this control the binding source, so XAML bindings resolve against properties
            // such as Img2DescItems.
            DataContext = this;
        }

        /// <summary>由 MainWindow.SetTool 在进入反推视图时调用</summary>
        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;

            // 作为子工具嵌入编辑器等容器时：纯文生文，无参考图与历史记录
            if (HostedAsSubTool)
            {
                // Hosted mode zeroes the first two grid rows to remove the image input area. The
                // count check prevents an index error if the grid has fewer rows.
                if (G_Img2DescRoot != null && G_Img2DescRoot.RowDefinitions.Count >= 2)
                {
                    G_Img2DescRoot.RowDefinitions[0].Height = new GridLength(0);
                    G_Img2DescRoot.RowDefinitions[1].Height = new GridLength(0);
                }
                if (G_UploadImage != null)
                {
                    G_UploadImage.Visibility = Visibility.Collapsed;
                }
                if (G_Img2DescOpBar != null)
                {
                    G_Img2DescOpBar.Visibility = Visibility.Collapsed;
                }
            }
            else if (mainWindow.isParamPanelOpen)
            {
                // When the main window's side panel is already open, the history panel is placed
                // in it right away and marked open, so the next toggle closes it.
                ensureHistoryPanel();
                mainWindow.SetColWindowContent(historyPanel);
                historyPanel.Init(this);
                isHistoryPanelOpen = true;
            }

            // Everything above runs on each doInit call; the server list below is built only once.
            if (!isFirstInit)
            {
                return;
            }
            isFirstInit = false;
            initImg2DescServers();
        }
        
        private void Btn_OpenHistoryPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            toggleHistoryPanel();
        }
        
        private void toggleHistoryPanel()
        {
            // Does nothing before doInit has stored the main window, and never shows history in
            // hosted mode.
            if (mainWindow == null || HostedAsSubTool) return;
            
            ensureHistoryPanel();
            mainWindow.SetColWindowContent(historyPanel);
            
            // The flag flips before Init, so the panel is only initialised when it opens. For
            // example, closed becomes true, Init runs, then openParamPanel(true, true).
            isHistoryPanelOpen = !isHistoryPanelOpen;
            
            if (isHistoryPanelOpen)
            {
                historyPanel.Init(this);
            }
            
            mainWindow.openParamPanel(isHistoryPanelOpen, true);
        }

        private void ensureHistoryPanel()
        {
            if (historyPanel != null) return;
            historyPanel = new Components.Img2DescHistory();
        }

        private void initImg2DescServers()
        {
            // Clearing first lets a language change rebuild the single localised entry instead of
            // adding a duplicate. img2DescServerData is assigned after Clear, so a selection
            // change caused by Clear cannot leave it stale.
            Img2DescItems.Clear();
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            img2DescServerData = new Img2DescServerData();
            img2DescServerData.title = isEn ? "Qwen Prompt Reverse (Limited Free)" : "Qwen-提示词反推(限免)";
            img2DescServerData.api_name = "QwenVLImg2PromptAPI";
            Img2DescItems.Add(img2DescServerData);
            // Selecting index 0 raises SelectionChanged, which stores the same entry again in
            // img2DescServerData.
            CB_Img2DescServer.SelectedIndex = 0;
        }

        private void Btn_CopyDesc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CopyResult();
        }

        private void Btn_GenDesc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GenerateExternally();
        }

        // ========== 编辑功能模块专用方法 ==========
        
        /// <summary>
        /// 外部设置输入图片（由编辑器等工具调用）
        /// </summary>
        public void SetInputImage(string path)
        {
            // A blank or missing path is ignored and the previous selection stays. The preview is
            // not refreshed here.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                selected_upfile = path;
            }
        }

        /// <summary>
        /// 外部触发生成反推结果（由编辑器等工具调用）
        /// </summary>
        public void GenerateExternally()
        {
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            // File.Exists returns false for the empty string, so having no selected image ends in
            // the error message.
            if (File.Exists(selected_upfile))
            {
                doImg2Desc();
            }
            else
            {
                MessageBoxUtils.UCError(isEn ? "Please select an image" : "请选择上传图片", this);
            }
        }

        /// <summary>
        /// 复制反推结果到剪贴板（供复制按钮及编辑器等工具调用）
        /// </summary>
        public void CopyResult()
        {
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            string desc = TB_DescResult.Text;
            // Any non-empty text is copied, including the hint text from initDefaultHintText.
            if (desc.Length > 0)
            {
                SysUtils.SetTextToClipboard(desc);
                MessageBoxUtils.UCSuccess(isEn ? "Copied" : "复制成功", this);
            }
            else
            {
                MessageBoxUtils.UCError(isEn ? "Please upload an image first" : "请先上传图片生成内容", this);
            }
        }

        private void CB_Img2DescServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = (ComboBox)sender;
            // SelectedItem is null while the list is cleared, so the field can be null until an
            // item is selected again.
            img2DescServerData = ((Img2DescServerData)comboBox.SelectedItem);
        }

        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            Img_Img2DescServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            Img_Img2DescServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }
        
        // 历史记录相关方法
        
        /// <summary>
        /// 应用历史记录结果（由历史记录面板调用）
        /// </summary>
        internal void ApplyHistoryResult(string content)
        {
            // Blank history content is ignored so the current result is not wiped.
            if (string.IsNullOrWhiteSpace(content)) return;
            TB_DescResult.Text = content;
        }

        private void showUploadPreview(bool isShow = true)
        {
            if (!isShow)
            {               
                // Closing the preview also resets selected_upfile to empty, so Generate then
                // reports that no image is selected.
                Img_UploadPreview.Visibility = Visibility.Collapsed;
                G_Select_Image.Visibility = Visibility.Visible;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                selected_upfile = "";
                return;
            }
            
            Img_UploadPreview.Source = ImageUtils.getImageSource(selected_upfile);
            Img_UploadPreview.Visibility = Visibility.Visible;
            G_Select_Image.Visibility = Visibility.Collapsed;
            Img_ClearUploadPreview.Visibility = Visibility.Visible;
        }

        /// <summary>内嵌模式：结果写入编辑 AI 历史存储；否则走本工具反推历史格。</summary>
        private void SaveHistoryText(string text, string imagePath = null)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // Without an explicit path, the current selected_upfile is recorded; after a run this
            // is the compressed temporary copy.
            string imgPath = imagePath ?? selected_upfile;
            if (HostedAsSubTool)
            {
                // Hosted mode passes the same path as both of the first two arguments and labels
                // the entry with the Qwen API name and a localised title.
                EditHistoryStore.AddHistory(
                    imgPath,
                    imgPath,
                    text,
                    "QwenVLImg2PromptAPI",
                    LanguageManager.GetString("Edit_ReversePrompt"));
                return;
            }
            Img2DescHistoryStore.AddHistory(text, imgPath);
        }

        /// <summary>
        /// 开始生成
        /// </summary>
        private void startGening()
        {
            // Clearing the output last leaves an empty box for streamed chunks to append to.
            startProgressTimer();
            updateGenStatus("gening");
            TBL_GenHint.Visibility = Visibility.Visible;
            Img2Descing(true);    //按钮后台加载动画    
            TB_DescResult.Text = "";  //清空输出框
        }

        /// <summary>
        /// 生成结束
        /// </summary>
        private void stopGening()
        {
            // Runs on the UI thread because it is called from API callbacks and broadcaster
            // events. It forces the bar to 100 and stops the timer that startGening started.
            SysUtils.RunOnMain(() =>
            {
                Img2Descing(false);
                PB_Status.Progress = 100;
                progressTimer.Stop();
                updateGenStatus("end");
                TBL_GenHint.Visibility = Visibility.Collapsed;

            });
        }

        /// <summary>
        /// Counts retries within one run. Trace of repeated retryable failures: counter 0, fail to
        /// 1, retry; fail to 2, retry; fail to 3, then doImg2Desc(true) sees 3 &gt;= 3 and shows
        /// "too many failures". That makes three requests in total.
        /// </summary>
        int error_retry_count = 3;
        int cur_error_retry_count = 0;

        private void doImg2Desc(bool isRetryCall = false)
        {
            if (!isRetryCall)
            {
                // Only a fresh run resets the counter and re-reads the token. Retries keep the
                // guest mode, including a switch to guest made by HasReplicatePredictionError
                // during the run.
                cur_error_retry_count = 0;
                string token = Config.get()?.UserBaseInfo?.Token ?? "";
                img2DescGuestModeThisRun = img2DescForceGuestMode || string.IsNullOrEmpty(token);
            }

            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            // Enforces the retry limit that HandleReplicateFailure counts toward, and resets the
            // counter so the next manual run starts at zero.
            if (isRetryCall && cur_error_retry_count >= error_retry_count)
            {
                MessageBoxUtils.UCError(isEn ? "Too many failures, please try again later" : "失败次数过多，请稍后重试", this);
                cur_error_retry_count = 0;
                return;
            }
            
            string api_name = img2DescServerData.api_name;
            // "Not_Select" is treated as a placeholder entry that means no program was chosen.
            if (api_name.Equals("Not_Select"))
            {
                MessageBoxUtils.UCError(isEn ? "Please select a labeling program" : "请选择打标签的程序", this);
                return;
            }

            // 预处理，裁剪成960最大边
            string compressedPic = Environment.CurrentDirectory + "\\img2desc_tmp.jpg";
            // The copy is written to a fixed file in the working directory and overwritten on
            // every run. Success is judged only by the file existing afterward.
            ImageUtils.ResizeImageByMaxLenAndSave(selected_upfile, 960,compressedPic);
            if (File.Exists(compressedPic))
            {
                // From here on the selection points at the compressed copy, so retries and the
                // fallback read the copy rather than the original.
                selected_upfile = compressedPic;
            }
            else
            {
                MessageBoxUtils.UCError(isEn ? "Error processing image file, please check permissions" : "预处理图片文件时发生了意外，请检查权限", this);
                return;
            }
           
            if (api_name.Equals("ReplicateLlava13BAPI"))
            {
                startGening();
                if (replicateLlava13BAPI == null)
                    replicateLlava13BAPI = new ReplicateLlava13BAPI();
                // The callback checks the response, refreshes the score, resets the retry counter
                // and starts the stream. Streamed text then comes back as HttpStreamEvent messages
                // tagged with this API's name.
                replicateLlava13BAPI.predictions(compressedPic, (resp) =>
                {
                    string status = GetPredictionStatus(resp);
                    string errorMessage;
                    bool retryable;
                    if (HasReplicatePredictionError(resp, status, out errorMessage, out retryable))
                    {
                        // Progress is stopped before a retry so that the retry's startGening
                        // restarts the bar from zero.
                        stopGening();
                        HandleReplicateFailure(errorMessage, retryable);
                        return;
                    }

                    // 显示积分变动动画
                    MsgBroadcaster.UpdateScoreEvent();
                    cur_error_retry_count = 0;
                    string streamUrl = GetStreamUrl(resp);
                    if (string.IsNullOrEmpty(streamUrl))
                    {
                        stopGening();
                        bool isEn2 = LanguageManager.CurrentLanguage == "en-US";
                        // A response with no stream URL is treated as retryable.
                        HandleReplicateFailure(isEn2 ? "Server did not return stream URL" : "服务器未返回任务流地址", true);
                        return;
                    }

                    // 获取流
                    replicateLlava13BAPI.GetStream(streamUrl);


                }, img2DescGuestModeThisRun);
            }
            else if (api_name.Equals("QwenVLImg2PromptAPI"))
            {
                startGening();
                TB_DescResult.Text = "";
                if (qwenVLImg2PromptAPI == null)
                    qwenVLImg2PromptAPI = new QwenVLImg2PromptAPI();
                // This callback stops progress at once and shows msg.output. The Qwen path has no
                // retry loop; triggerQwenVlFallback makes the same call with false as the last
                // argument.
                qwenVLImg2PromptAPI.predictions(compressedPic, (resp) =>
                {
                    stopGening();
                    bool isEn2 = LanguageManager.CurrentLanguage == "en-US";
                    // Counts as failed when the predicate sees a code other than 1. The server's
                    // msg is preferred as the error text, with ErrorInfo as the fallback.
                    if (resp.IsError(r => r.GetInt("code") != 1))
                    {
                        string errMsg = resp.GetString("msg");
                        if (string.IsNullOrEmpty(errMsg))
                            errMsg = resp.ErrorInfo;
                        MessageBoxUtils.UCError((isEn2 ? "Generation failed: " : "生成失败：") + errMsg, this);
                        return;
                    }

                    MsgBroadcaster.UpdateScoreEvent();
                    cur_error_retry_count = 0;
                    // The text is read from msg.output. If it is empty, an error is shown and the
                    // result box stays empty.
                    string genText = resp.GetString("msg.output");
                    if (string.IsNullOrEmpty(genText))
                    {
                        MessageBoxUtils.UCError(isEn2 ? "No result, please try again later" : "未获取到生成结果，请稍后重试", this);
                        return;
                    }

                    TB_DescResult.Text = genText;
                    SaveHistoryText(genText);
                }, img2DescGuestModeThisRun, true);
            }
            else
            {
                // Any other api_name shows an error without starting progress.
                MessageBoxUtils.UCError(isEn ? "Only configured prompt APIs are supported" : "当前仅支持已配置的提示词接口", this);
            }
            

        }

        /// <summary>
        /// 反推中状态
        /// </summary>
        /// <param name="isDescing"></param>
        private void Img2Descing(bool isDescing)
        {
            // Disabling the button while a request is running prevents a second overlapping run.
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            if (isDescing)
            {
                Btn_GenDesc.Content = isEn ? "Generating..." : "生成中...";
                Btn_GenDesc.IsEnabled = false;
            }
            else
            {
                Btn_GenDesc.Content = isEn ? "Generate" : "提示词生成";
                Btn_GenDesc.IsEnabled = true;
            }
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a confirmed selection replaces the current image; cancelling keeps the previous
            // one.
            FileUtils.OpenFileSelect((isSelected, filename) =>
            {
                if (isSelected)
                {
                    selected_upfile = filename;
                    showUploadPreview();
                }
            }, "*.png|*.png|*.jpg|*.jpg|*.gif|*.gif");
          
        }

        // 鼠标进入时显示提示
        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            // 检查拖放内容是否为文件
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy; // 显示"复制"光标
            }
            else
            {
                e.Effects = DragDropEffects.None; // 禁止拖放
            }
        }

        // 文件拖拽到区域后触发
        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            // 获取拖入的文件路径
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // 获取文件路径数组
                string[] uploadFiles = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is used, and unlike the picker no extension filter
                // applies here.
                selected_upfile = uploadFiles[0]; //获取第一个文件

                showUploadPreview();
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // These subscriptions are removed in UserControl_Unloaded, so each load adds exactly
            // one handler of each.
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
            LanguageManager.LanguageChanged += OnLanguageChanged;

            initDefaultHintText();  //显示提示信息
        }
        
    /// <summary>语言切换回调：刷新下拉列表和提示</summary>
    private void OnLanguageChanged()
    {
        // A language change rebuilds the server list and replaces the result box with the hint
        // text, discarding any shown result.
        initImg2DescServers();
        initDefaultHintText();
    }
  
        //初始化提示信息
        private void initDefaultHintText()
        {
            bool isEn = LanguageManager.CurrentLanguage == "en-US";
            if (isEn)
            {
                // The hint sits in the result box itself, so CopyResult copies it when nothing has
                // been generated yet.
                TB_DescResult.Text = "Please upload or capture an image in the upload area above, then select a vision model from the list below, click \"Generate\", and wait 10-20 seconds to get results like below\n\n\"The image features a spacious living room with a large dining table in the center. The table is surrounded by several chairs, with some placed on each side and others positioned around the table. Above the dining table, there is a chandelier hanging from the ceiling, adding a touch of elegance to the room. In addition to the dining area, there is a kitchen space with a refrigerator visible in the background. A potted plant can be seen in the room, placed near the dining table, and a vase is also present on the table, adding to the room's decoration.\"";
            }
            else
            {
                TB_DescResult.Text = "请在传图窗口上传或截图一张图片，然后在下方功能列表中选择对应的视觉模型，点击\"提示词生成\"，等到10-20秒即可得到类似下方的结果\n\n\"The image features a spacious living room with a large dining table in the center. The table is surrounded by several chairs, with some placed on each side and others positioned around the table. Above the dining table, there is a chandelier hanging from the ceiling, adding a touch of elegance to the room. In addition to the dining area, there is a kitchen space with a refrigerator visible in the background. A potted plant can be seen in the room, placed near the dining table, and a vase is also present on the table, adding to the room's decoration.\"";
            }
        }

        /// <summary>
        /// AI生成消息监听
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e)
        {
            if(e.Data.Action.Equals(MsgBroadcastAction.UpdateGeningStatus))
            {
                GeningStatusData data = (GeningStatusData)e.Data.ObjectData;
                // For the Replicate API, each status update replaces the whole result text.
                if (data.api_name.Equals("ReplicateLlava13BAPI"))
                {
                    SysUtils.RunOnMain(() => { TB_DescResult.Text = data.status; });
                }
                
            }
            else if (e.Data.Action.Equals(MsgBroadcastAction.HttpStreamEvent))
            {
                HttpStreamData streamData = (HttpStreamData)e.Data.ObjectData;
                if (streamData != null)
                {
                    //正在接收中Streaming
                    if (streamData.Status == 1)
                    {
                        // Only lines starting with "data: " are appended. Substring(5) drops
                        // "data:" but keeps the space, so "data: abc" appends " abc".
                        if (streamData.Tag.Name.Equals("ReplicateLlava13BAPI"))
                        {
                            string stream_data = streamData.StringData;
                            //如果是流的格式，就获取流的格式数据并追加
                            if (stream_data.StartsWith("data: "))
                            {
                                stream_data = stream_data.Substring(5);
                                SysUtils.RunOnMain(() => { TB_DescResult.Text += stream_data; });
                            }

                        }
                        else if (streamData.Tag.Name.Equals("QwenVLImg2PromptAPI"))
                        {
                            // Qwen chunks are parsed separately because each line carries JSON
                            // rather than plain text.
                            HandleQwenVLStream(streamData.StringData);
                        }

                    }

                    //发生错误Error
                    else if (streamData.Status == 2 && IsOwnStream(streamData))
                    {
                        MessageBoxUtils.Error(streamData.StringData);
                        stopGening();
                        
                    }
                    //传输结束Finished
                    else if (streamData.Status == 3 && IsOwnStream(streamData))
                    {
                        // A finished Qwen stream that produced no text triggers one non-stream
                        // request as a fallback. Any other finish saves the accumulated text, and
                        // SaveHistoryText skips blank text.
                        stopGening();
                        SysUtils.RunOnMain(() =>
                        {
                            if (streamData.Tag.Name.Equals("QwenVLImg2PromptAPI")
                                && string.IsNullOrWhiteSpace(TB_DescResult.Text))
                            {
                                triggerQwenVlFallback();
                            }
                            else
                            {
                                SaveHistoryText(TB_DescResult.Text);
                            }
                        });
                    }
                }
            }
            
        }

        /// <summary>
        /// Strips an optional "data:" prefix and ignores "[DONE]". It then tries three JSON shapes
        /// in order: choices[0].delta.content, choices[0].message.content, and
        /// output.choices[0].message.content[0].text.
        /// </summary>
        private void HandleQwenVLStream(string rawLine)
        {
            if (string.IsNullOrWhiteSpace(rawLine)) return;

            string payload = rawLine;
            if (payload.StartsWith("data:"))
            {
                payload = payload.Substring(5).Trim();
            }
            if (payload.Equals("[DONE]", StringComparison.OrdinalIgnoreCase)) return;

            string append = "";
            try
            {
                JObject json = JObject.Parse(payload);
                // HasValues is true only for containers with children, so a content value that is
                // a plain string is skipped. For example, content [{"text":"A"},{"text":"B"}]
                // appends "AB".
                var delta = json["choices"]?[0]?["delta"]?["content"];
                if (delta != null && delta.HasValues)
                {
                    foreach (var item in delta)
                    {
                        string text = item["text"]?.ToString();
                        if (!string.IsNullOrEmpty(text)) append += text;
                    }
                }
                if (append.Length == 0)
                {
                    var message = json["choices"]?[0]?["message"]?["content"];
                    if (message != null && message.HasValues)
                    {
                        foreach (var item in message)
                        {
                            string text = item["text"]?.ToString();
                            if (!string.IsNullOrEmpty(text)) append += text;
                        }
                    }
                }
                if (append.Length == 0)
                {
                    string fallback = json["output"]?["choices"]?[0]?["message"]?["content"]?[0]?["text"]?.ToString();
                    if (!string.IsNullOrEmpty(fallback)) append = fallback;
                }
            }
            catch
            {
                // A line that fails to parse or index as JSON is appended as raw text. Valid JSON
                // that matches none of the shapes appends nothing.
                append = payload;
            }

            if (append.Length > 0)
            {
                SysUtils.RunOnMain(() => { TB_DescResult.Text += append; });
            }
        }

        private bool IsOwnStream(HttpStreamData streamData)
        {
            // A missing Tag or name counts as not owned.
            string name = streamData.Tag?.Name;
            return name != null && (name.Equals("ReplicateLlava13BAPI") || name.Equals("QwenVLImg2PromptAPI"));
        }

        /// <summary>
        /// Re-sends the compressed image with false as the last argument and takes the whole answer
        /// from msg.output. Progress is not restarted because stopGening has already run.
        /// </summary>
        private void triggerQwenVlFallback()
        {
            if (qwenVLImg2PromptAPI == null)
                qwenVLImg2PromptAPI = new QwenVLImg2PromptAPI();
            // The callback switches to the UI thread because it writes to TB_DescResult and shows
            // messages.
            qwenVLImg2PromptAPI.predictions(selected_upfile, (resp) =>
            {
                SysUtils.RunOnMain(() =>
                {
                    bool isEn = LanguageManager.CurrentLanguage == "en-US";
                    if (resp.IsError(r => r.GetInt("code") != 1))
                    {
                        string errMsg = resp.GetString("msg");
                        if (string.IsNullOrEmpty(errMsg))
                            errMsg = resp.ErrorInfo;
                        MessageBoxUtils.UCError((isEn ? "Generation failed: " : "生成失败：") + errMsg, this);
                        return;
                    }
                    string genText = resp.GetString("msg.output");
                    if (string.IsNullOrEmpty(genText))
                    {
                        MessageBoxUtils.UCError(isEn ? "No result, please try again later" : "未获取到生成结果，请稍后重试", this);
                        return;
                    }
                    TB_DescResult.Text = genText;
                    SaveHistoryText(genText);
                });
            }, img2DescGuestModeThisRun, false);
        }

        private void updateGenStatus(string status)
        {
            SysUtils.RunOnMain(() =>
            {
                bool isEn = LanguageManager.CurrentLanguage == "en-US";
                // Both known states keep TBL_GenStatus collapsed; "gening" only updates its text.
                // Any other status is ignored.
                if(status.Equals("gening"))
                {
                    TBL_GenStatus.Visibility = Visibility.Collapsed;
                    TBL_GenStatus.Text = isEn ? "Generating..." : "生成中...";
                }
                else if (status.Equals("end"))
                {
                    TBL_GenStatus.Visibility = Visibility.Collapsed;

                }
            });
        }

        /// <summary>
        /// Created once with a one-second tick, so the Tick handler is attached only once however
        /// often a run starts.
        /// </summary>
        DispatcherTimer progressTimer;
        int progress = 0;
        int progress_max = 100;
        private void startProgressTimer()
        {
            if(progressTimer == null)
            {
                progressTimer = new DispatcherTimer();                 
                progressTimer.Interval = TimeSpan.FromSeconds(1);   
                progressTimer.Tick += (ss, ee) =>  
                {
                    progress++;
                    // The bar only moves while progress is below 95 (100 * 0.95). From tick 95 on
                    // it stays at 94 until stopGening sets 100.
                    if (progress < (int)(progress_max * 0.95))
                    {
                        SysUtils.RunOnMain(() => { PB_Status.Progress = progress; });
                    }      
                    
                };
            }

            // Stopping and resetting progress to 0 lets a new run restart the bar even if the
            // previous run's timer was still ticking.
            if (progressTimer.IsEnabled) //还在倒计时中
            {
                progressTimer.Stop();                                       
            }

            G_Processing.Visibility = Visibility.Visible;
            progress = 0;

            progressTimer.Start();                    
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
            LanguageManager.LanguageChanged -= OnLanguageChanged;
        }

        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The sender must be a Border, and its Tag must read "Constraint" for a pasted image
            // to be accepted. A null or missing paste path is ignored.
            Border clickedBtn = (Border)sender;
            string pic_url = SysUtils.PasteImage();
            string tag = clickedBtn.Tag.ToString();

            if (pic_url != null
                && File.Exists(pic_url)
                && tag.Equals("Constraint"))
            {
               selected_upfile = pic_url;
               showUploadPreview();
            }
        }

        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // A right-click pastes the same way as a left-click by reusing that handler with the
            // right-button event.
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }

        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }

        /// <summary>
        /// Returns the first path that exists with non-blank text, otherwise an empty string, never
        /// null. For example, with no msg.status but "status":"Succeeded", GetPredictionStatus
        /// yields "succeeded".
        /// </summary>
        private string GetResponseValue(ResponseData resp, params string[] paths)
        {
            foreach (string path in paths)
            {
                if (resp.IsPathExists(path))
                {
                    string value = resp.GetString(path);
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            return string.Empty;
        }

        private string GetPredictionStatus(ResponseData resp)
        {
            return GetResponseValue(resp, "msg.status", "status", "data.status")
                ?.Trim().ToLowerInvariant() ?? string.Empty;
        }

        private string GetStreamUrl(ResponseData resp)
        {
            // Several response layouts are tried; an empty result means no stream URL was found.
            return GetResponseValue(resp, "msg.urls.stream", "msg.stream", "msg.stream_url", "data.urls.stream", "data.stream");
        }

        /// <summary>
        /// Checks run in order: a transport error is retryable; a code of 0 is a server failure,
        /// and a missing code counts as 1; a "failed" or "canceled" status is final; having neither
        /// a status nor a stream URL is retryable. Anything else passes.
        /// </summary>
        private bool HasReplicatePredictionError(ResponseData resp, string status, out string message, out bool retryable)
        {
            message = "";
            retryable = false;
            bool isEn = LanguageManager.CurrentLanguage == "en-US";

            if (resp.IsError())
            {
                message = resp.GetErrorInfo();
                retryable = true;
                return true;
            }

            // A missing code is treated as 1, so only an explicit 0 counts as a server failure
            // here.
            if ((resp.IsPathExists("code") ? resp.GetInt("code") : 1) == 0)
            {
                string serverMsg = resp.IsPathExists("msg") ? resp.GetString("msg") : "";
                if (!string.IsNullOrWhiteSpace(serverMsg) &&
                    (serverMsg.Equals("INVALID_TOKEN", StringComparison.OrdinalIgnoreCase) ||
                     serverMsg.Equals("TOKEN_EXPIRED", StringComparison.OrdinalIgnoreCase)))
                {
                    // The first token error in a non-guest run switches both flags to guest and
                    // returns an empty message marked retryable, so HandleReplicateFailure retries
                    // quietly. That retry still counts toward the limit.
                    if (!img2DescGuestModeThisRun)
                    {
                        // Token 无效不是真凭据错误：强制降级为 guest 模式，后台静默重试一次
                        img2DescForceGuestMode = true;
                        img2DescGuestModeThisRun = true;
                        message = "";
                        retryable = true;
                    }
                    else
                    {
                        // 已是 guest 模式还收到 INVALID_TOKEN，属于额度上限，引导登录
                        message = isEn ? "Login may have expired, please login again" : "登录状态可能已失效，请先点击头像重新登录后再试";
                        retryable = false;
                    }
                    return true;
                }
                // Other server failures are not retryable and show the server's msg, or a generic
                // message if it is blank.
                message = string.IsNullOrWhiteSpace(serverMsg)
                    ? (isEn ? "Server returned failure" : "服务器返回失败")
                    : serverMsg;
                return true;
            }

            if (status.Equals("failed") || status.Equals("canceled"))
            {
                // The error text comes from msg.error or error, with a generic message if both are
                // blank.
                message = GetResponseValue(resp, "msg.error", "error");
                if (string.IsNullOrWhiteSpace(message))
                {
                    message = isEn ? "Server returned failure status" : "服务器返回失败状态";
                }
                return true;
            }

            if (string.IsNullOrEmpty(status) && string.IsNullOrEmpty(GetStreamUrl(resp)))
            {
                message = isEn ? "Server returned invalid data format" : "服务器返回数据格式异常";
                retryable = true;
                return true;
            }

            return false;
        }

        private void HandleReplicateFailure(string message, bool retryable)
        {
            // A retryable failure under the limit increments the counter and re-enters doImg2Desc,
            // which compresses the current selection again and starts progress over.
            if (retryable && cur_error_retry_count < error_retry_count)
            {
                // 请求重试
                cur_error_retry_count++;
                doImg2Desc(true);
                return;
            }

            cur_error_retry_count = 0;
            if (string.IsNullOrWhiteSpace(message))
            {
                // A blank message, such as one left by a non-retryable failure, is replaced with a
                // generic one. The retry limit itself is reported at the top of doImg2Desc.
                message = LanguageManager.CurrentLanguage == "en-US" ? "Prompt generation failed, please try again later" : "提示词生成失败，请稍后重试";
            }
            MessageBoxUtils.UCError(message, this);
        }
    }
}
