using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using AIDesktopTools.Agent;
using AIDesktopTools.Agent.Skills;
using AIDesktopTools.DataItems;
using AIDesktopTools.DBTables;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using MessageBox = AIDesktopTools.Utils.MessageBoxUtils;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// 智能体 tab：对话经 AgentRunner 交给当前 AgentProviderConfig 对应的 Provider，工具由 SkillManager
    /// 注册到 ToolRouter；设置与历史在侧栏 AIA_AgentSidebar。每轮对话存入 ChatRound/ChatHistory 表。
    /// </summary>
    public partial class AIAgentAssist : UserControl, INotifyPropertyChanged, IAIAChatHost
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }

        private ObservableCollection<AIAChatMsgItem> aiaChatMsgItems = new ObservableCollection<AIAChatMsgItem>();
        public ObservableCollection<AIAChatMsgItem> AiaChatMsgItems
        {
            get { return aiaChatMsgItems; }
            set { if (aiaChatMsgItems != value) { aiaChatMsgItems = value; OnPropertyChanged(nameof(AiaChatMsgItems)); } }
        }

        public ObservableCollection<BitmapImage> AttachImages { get; } = new ObservableCollection<BitmapImage>();

        private GridLength attachAreaHeight = new GridLength(0);
        public GridLength AttachAreaHeight
        {
            get { return attachAreaHeight; }
            set { if (attachAreaHeight != value) { attachAreaHeight = value; OnPropertyChanged(nameof(AttachAreaHeight)); } }
        }

        private double chatAreaHeight;
        public double ChatAreaHeight
        {
            get { return chatAreaHeight; }
            set { if (chatAreaHeight != value) { chatAreaHeight = value; OnPropertyChanged(nameof(ChatAreaHeight)); } }
        }

        private MainWindow mainWindow;
        private AIA_AgentSidebar C_AgentSidebar;
        private bool isFirstInit = true;
        private bool isHistoryWindowOpen = false;
        private bool isMouseScrolling = false;
        private bool isTypingAutoScroll = true;
        private ScrollViewer chatListScrollViewer = null;
        /// <summary>本轮会话的时间戳，把同一会话的消息归为一组（新会话或载入历史时替换）。</summary>
        private long chatRound;
        private ChatHistoryTable chatHistoryTable = new ChatHistoryTable();
        private ChatRoundTable chatRoundTable = new ChatRoundTable();
        /// <summary>附件图片的本地路径，与 AttachImages 一一对应，随请求交给工具。</summary>
        private readonly List<string> attachPaths = new List<string>();
        private SkillManager skillManager;
        /// <summary>当前 SkillManager 的全部启用技能初始化（每个 SkillManager 只跑一次）。</summary>
        private Task<List<string>> skillInitTask;
        private CancellationTokenSource runCts;

        public AIAgentAssist()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public void doInit(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
            if (C_AgentSidebar == null) C_AgentSidebar = new AIA_AgentSidebar();
            mainWindow.SetColWindowContent(C_AgentSidebar);
            // Only the first call creates the session, fetches prompts and starts skill
            // initialization. Later calls only reattach the sidebar.
            if (isFirstInit)
            {
                isFirstInit = false;
                chatRound = DateTimeUtils.GetNowTimestamp();
                // Not awaited here. RunAgentAsync awaits the fetch again before each run.
                _ = AgentPromptProvider.FetchAsync();
                EnsureSkillManager();
                _ = EnsureSkillsInitializedAsync();
            }
            C_AgentSidebar.doInit(this);
        }

        #region 供侧栏调用

        public AgentConfig GetAgentConfig()
        {
            var config = Config.get();
            // Replaced with defaults when missing or without providers. It is only written to disk
            // by SaveAgentSettings.
            if (config.AgentConfig == null || config.AgentConfig.Providers == null || config.AgentConfig.Providers.Count == 0)
                config.AgentConfig = AgentConfig.CreateDefault();
            return config.AgentConfig;
        }

        public void SaveAgentSettings()
        {
            GetAgentConfig();
            Config.save();
        }

        public SkillManager GetSkillManager()
        {
            return skillManager;
        }

        /// <summary>关闭所有技能（含 MCP 子进程）并按当前配置重建，连接留到下次使用或重连时。</summary>
        public void ResetSkillManager()
        {
            var old = skillManager;
            skillManager = null;
            // Cleared so the next EnsureSkillsInitializedAsync initializes the new manager instead
            // of returning the old manager's task.
            skillInitTask = null;
            old?.Dispose();
            EnsureSkillManager();
        }

        public async Task<List<string>> ReconnectSkillAsync(string skillId)
        {
            var sm = EnsureSkillManager();
            // Waits for any full initialization still running before reconnecting one skill. Its
            // failure is ignored because this call returns its own result.
            if (skillInitTask != null)
            {
                try { await skillInitTask; } catch { }
            }
            sm.ResetFailedConnections();
            return await sm.InitializeSkillAsync(skillId, CancellationToken.None);
        }

        public async Task ReconnectSkillsAsync()
        {
            var sm = EnsureSkillManager();
            sm.ResetFailedConnections();
            // Replaces the shared task so later sends await this initialization.
            skillInitTask = sm.InitializeEnabledSkillsAsync(CancellationToken.None);
            await skillInitTask;
        }

        /// <summary>窗口拖动/缩放期间暂停侧栏的状态轮询。</summary>
        public void SetWindowChangeSuspended(bool suspended)
        {
            C_AgentSidebar?.SetStatusPollingPaused(suspended);
        }

        public void Shutdown()
        {
            // Cancels a running reply before the skills, and their child processes, are disposed.
            runCts?.Cancel();
            skillManager?.Dispose();
            skillManager = null;
            skillInitTask = null;
        }

        public void SeedText(string text)
        {
            TB_ChatMsg.Text = text ?? "";
            TB_ChatMsg.CaretIndex = TB_ChatMsg.Text.Length;
            TB_ChatMsg.Focus();
        }

        public void SeedAndSend(string text)
        {
            SeedText(text);
            SendMsg();
        }

        public void LoadHistory(AIAChatRoundItem item)
        {
            // Stops any running reply. Later messages join the loaded session through its
            // chatRound.
            runCts?.Cancel();
            AiaChatMsgItems = new ObservableCollection<AIAChatMsgItem>(chatHistoryTable.GetHistory(item));
            chatRound = item.ChatRound;
            if (AiaChatMsgItems.Count > 0)
                updateChatScrollViewer();
        }

        #endregion

        #region 技能

        private SkillManager EnsureSkillManager()
        {
            // Cached. Config changes only take effect after ResetSkillManager or Shutdown.
            if (skillManager != null) return skillManager;
            var config = GetAgentConfig();
            RhinoMcpBackends.EnsureDefaults(config);

            var sm = new SkillManager();
            // 先注册 DynamicLocalSkill：它初始化时填充 LocalToolSchemaCache，后面的内置技能注册时使用。
            var localHandlers = DesignTools.GetHandlers();
            // Advanced image handlers overwrite design-tool handlers that share a key.
            foreach (var kv in AdvancedImageSkill.GetHandlers()) localHandlers[kv.Key] = kv.Value;
            sm.Register(new DynamicLocalSkill(localHandlers));
            sm.Register(new ImageProcessingSkill());
            sm.Register(new DesignRenderSkill());
            sm.Register(new Modeling3DSkill());
            sm.Register(new AdvancedImageSkill());
            sm.Register(new DocxSkill());
            sm.Register(new XlsxSkill());
            sm.Register(new PptxSkill());
            sm.Register(new PdfSkill());
            sm.Register(new WebSearchSkill());
            sm.Register(new CloudToolSkill());

            foreach (var server in config.McpServers ?? new List<McpServerConfig>())
            {
                ISkill skill;
                if (string.Equals(server.Id, AgentConfig.BlenderMcpId, StringComparison.OrdinalIgnoreCase))
                {
                    // Works on a copy, so whatever ConfigureBlenderMcpServer sets stays off the
                    // stored config entry.
                    var blender = CloneServer(server);
                    BlenderAddonInstaller.ConfigureBlenderMcpServer(blender);
                    skill = new McpSkill(blender);
                }
                else if (string.Equals(server.Id, AgentConfig.SketchUpMcpId, StringComparison.OrdinalIgnoreCase))
                {
                    // 未配置命令时直接经 TCP 与 SketchUp 插件通信。
                    skill = string.IsNullOrWhiteSpace(server.Command)
                        ? new NativeBridgeSkill(new SketchUpNativeBridge(), "操作已打开的 SketchUp 模型：场景信息、选择、创建/变换/删除组件、材质、导出", ToolDisplayNames(new SketchUpNativeBridge()))
                        : (ISkill)new McpSkill(CloneServer(server));
                }
                else if (string.Equals(server.Id, "powerpoint", StringComparison.OrdinalIgnoreCase))
                {
                    var ppt = new PptNativeBridge();
                    skill = new NativeBridgeSkill(ppt, "操作已打开的 PowerPoint / WPS 演示文稿：读取、插图、添加幻灯片、设置文字、导出", ToolDisplayNames(ppt));
                }
                else continue;
                sm.Register(skill);
                sm.SyncEnabledFromExternal(skill.SkillId, server.Enabled);
            }

            // Rhino 只注册当前选中的后端，启用状态取 RhinoMcpEnabled。
            var rhino = RhinoMcpBackends.GetActiveServer(config, false);
            if (rhino != null)
            {
                sm.Register(new McpSkill(rhino));
                sm.SyncEnabledFromExternal(rhino.Id, rhino.Enabled);
            }

            sm.LoadConfig(config.Skills);
            skillManager = sm;
            return sm;
        }

        private Task<List<string>> EnsureSkillsInitializedAsync()
        {
            var sm = EnsureSkillManager();
            // A single task is shared, so every caller awaits the same initialization until it is
            // reset.
            if (skillInitTask == null)
                skillInitTask = sm.InitializeEnabledSkillsAsync(CancellationToken.None);
            return skillInitTask;
        }

        private static Dictionary<string, string> ToolDisplayNames(INativeToolBridge bridge)
        {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var tool in bridge.GetToolDescriptions())
                names[tool.Name] = AgentToolDisplayNames.Get(tool.Name);
            return names;
        }

        private static McpServerConfig CloneServer(McpServerConfig s)
        {
            // Args and Env are copied so changes to the clone leave the original untouched. Env
            // keys compare case-insensitively.
            return new McpServerConfig
            {
                Id = s.Id, Name = s.Name, Command = s.Command, Enabled = s.Enabled,
                Args = s.Args?.ToArray(),
                Env = s.Env == null ? null : new Dictionary<string, string>(s.Env, StringComparer.OrdinalIgnoreCase)
            };
        }

        #endregion

        #region 对话

        private async void SendMsg()
        {
            // A non-null runCts means a run is in progress. This blocks a second send from
            // SeedAndSend or the Enter key.
            if (runCts != null) return;
            var msg = (TB_ChatMsg.Text ?? "").Trim();
            if (msg.Length == 0)
            {
                MessageBox.UCError("请输入对话内容", this);
                return;
            }

            // History is built before the new human message is added, so this message is not sent
            // twice. It goes separately as the requirement.
            var history = BuildHistory();
            // Copied because attachPaths and AttachImages are cleared below, before the run
            // starts.
            var paths = new List<string>(attachPaths);
            var human = new AIAChatMsgItem { ChatMsg = msg, ChatMsgDisplay = msg, ChatRole = AIAChatRole.Human, ChatRound = chatRound };
            human.Images = new ObservableCollection<BitmapImage>(AttachImages);
            human.UpdateData();
            AiaChatMsgItems.Add(human);
            chatRoundTable.Add(chatRound, msg);
            chatHistoryTable.Add(human);

            TB_ChatMsg.Text = "";
            AttachImages.Clear();
            attachPaths.Clear();
            updateAttachAreaHeight();

            var ai = new AIAChatMsgItem { ChatRole = AIAChatRole.AI, ChatRound = chatRound, IsThinking = true, ThinkingHint = "思考中..." };
            ai.UpdateData();
            AiaChatMsgItems.Add(ai);
            isTypingAutoScroll = true;
            updateChatScrollViewer();

            runCts = new CancellationTokenSource();
            updateSendStatus(true);
            try
            {
                var result = await RunAgentAsync(msg, paths, history, ai, runCts.Token);
                // Cancellation can arrive as a StopReason or as an exception, and both add the
                // same marker.
                if (result.StopReason == "cancelled") ai.ChatMsgDisplay += "\n[已取消]";
            }
            catch (OperationCanceledException)
            {
                ai.ChatMsgDisplay += "\n[已取消]";
            }
            catch (Exception ex)
            {
                ai.ChatMsgDisplay += "\n[错误] " + ex.Message;
            }
            finally
            {
                // Always runs, so the AI message is stored even after an error or cancel. ChatMsg
                // takes the displayed text, markers included. runCts is cleared last, which brings
                // back the Send state.
                ai.IsThinking = false;
                ai.IsRunning = false;
                ai.ToolCallStatus = null;
                ai.ChatMsg = ai.ChatMsgDisplay;
                chatHistoryTable.Add(ai);
                MsgBroadcaster.UpdateAIAHisDataEvent();
                runCts.Dispose();
                runCts = null;
                updateSendStatus(false);
            }
        }

        /// <summary>与 AgentPlaygroundWindow 相同的组装：Provider + ToolRouter + AgentRunner，回调在 UI 线程更新 AI 消息。</summary>
        private async Task<AgentRunResult> RunAgentAsync(string msg, List<string> paths, List<ConversationMessage> history, AIAChatMsgItem ai, CancellationToken ct)
        {
            ai.ThinkingHint = "正在准备工具...";
            await AgentPromptProvider.FetchAsync(ct);
            await EnsureSkillsInitializedAsync();
            // Checked here because the skill-initialization wait above does not take the token.
            ct.ThrowIfCancellationRequested();
            var sm = EnsureSkillManager();
            var config = GetAgentConfig();
            var active = config.GetProvider(config.ActiveProviderId);
            // A copy of the active provider, so the cloud ApiKey override below is never written
            // into the saved config.
            var provider = new AgentProviderConfig
            {
                ProviderId = active.ProviderId, DisplayName = active.DisplayName, BaseUrl = active.BaseUrl,
                ApiKey = active.ApiKey, Model = active.Model, MaxTokens = active.MaxTokens
            };
            // 云模式使用当前登录 Token。
            var token = Config.get().UserBaseInfo?.Token ?? "";
            // Cloud mode authenticates with the login token, which is empty when there is no user
            // info.
            if (provider.ProviderId == "cloud") provider.ApiKey = token;

            var router = new ToolRouter();
            sm.RegisterEnabledTools(router);
            // AgentContext is static and shared. Resetting it per run stops the previous run's
            // token and costs from carrying over.
            AgentContext.Reset();
            AgentContext.CancellationToken = ct;
            AgentContext.ToolCosts = ParseToolCosts(AgentPromptProvider.GetToolCosts());
            AgentContext.UserScore = Config.get().UserBaseInfo?.LevelScore ?? 0;

            List<string> imageUrls = null;
            // Images are uploaded only for the cloud provider. Uploads that return an empty URL
            // are dropped without notice.
            if (provider.ProviderId == "cloud" && paths.Count > 0)
            {
                imageUrls = new List<string>();
                foreach (var p in paths)
                {
                    var url = await new AgentImageUploadAPI().UploadAsync(p, token);
                    if (!string.IsNullOrEmpty(url)) imageUrls.Add(url);
                }
            }
            // Local paths are always appended so tools can open the files. Example: "resize this"
            // with one file becomes "resize this\n\n[attached images]\n<path>".
            var requirement = paths.Count == 0 ? msg : msg + "\n\n[附件图片]\n" + string.Join("\n", paths);

            // MaxTokens falls back to 4096 and MaxRounds to 20 when they are zero or negative.
            var runner = new AgentRunner(ProviderFactory.Create(provider, router), router)
                .WithModel(provider.Model)
                .WithMaxTokens(provider.MaxTokens > 0 ? provider.MaxTokens : 4096)
                .WithMaxRounds(config.MaxRounds > 0 ? config.MaxRounds : 20)
                .WithSystemPrompt(BuildSystemPrompt(sm))
                .WithConversationHistory(history)
                .WithConversationId("conv_" + chatRound)
                .WithImageUrls(imageUrls);

            ai.ThinkingHint = "思考中...";
            // The first text chunk ends the thinking indicator.
            runner.OnTextChunk = chunk => Ui(() => { ai.IsThinking = false; ai.ChatMsgDisplay += chunk; });
            runner.OnToolCallPreparing = name => Ui(() => { ai.IsThinking = true; ai.ThinkingHint = "正在调用工具 " + sm.GetToolDisplayName(name) + "..."; });
            runner.OnToolCall = call => Ui(() =>
            {
                ai.IsRunning = true;
                ai.ToolCallStatus = "正在执行: " + sm.GetToolDisplayName(call.Name) + "…";
                ai.ChatMsgDisplay += "\n[调用工具] " + sm.GetToolDisplayName(call.Name) + "\n";
            });
            runner.OnToolResult = (name, result) => Ui(() =>
            {
                var text = result ?? "";
                // Only the displayed text is cut to 500 characters. Image paths are searched in
                // the full result.
                ai.ChatMsgDisplay += "[工具结果] " + sm.GetToolDisplayName(name) + ": " + (text.Length > 500 ? text.Substring(0, 500) + "..." : text) + "\n";
                AddResultImages(ai, text);
                ai.IsRunning = false;
                ai.ToolCallStatus = null;
                ai.IsThinking = true;
                ai.ThinkingHint = "思考中...";
            });
            runner.OnError = error => Ui(() => { ai.ChatMsgDisplay += "\n[错误] " + error + "\n"; });

            return await runner.RunAsync(requirement, ct);
        }

        /// <summary>提示词各段 + 当前启用技能的工具清单。</summary>
        private static string BuildSystemPrompt(SkillManager sm)
        {
            var sb = new StringBuilder();
            // Sections are appended in this fixed order. Only one of fast_mode or pro_mode is
            // used, and missing or empty sections are skipped.
            var keys = new[] { "role_intro", "usage_rules", "file_path_rules", "efficiency_rules", "credit_rules", DesignTools.IsFastMode ? "fast_mode" : "pro_mode", "language_hint" };
            foreach (var key in keys)
            {
                var section = AgentPromptProvider.GetSection(key);
                if (!string.IsNullOrEmpty(section)) sb.AppendLine(section);
            }
            var skills = sm.BuildSkillsPromptSection();
            if (!string.IsNullOrWhiteSpace(skills))
            {
                sb.AppendLine();
                sb.AppendLine("可用工具:");
                sb.Append(skills);
            }
            return sb.ToString();
        }

        /// <summary>当前会话此前的消息（最多 20 条），Human → user，AI → assistant。</summary>
        private List<ConversationMessage> BuildHistory()
        {
            // Reverse, Take, Reverse keeps the last 20 messages in their original order. Example:
            // 25 messages give messages 6 to 25. Items with an empty ChatMsg are left out, which
            // includes an AI reply whose run is still going.
            return AiaChatMsgItems
                .Where(m => !string.IsNullOrWhiteSpace(m.ChatMsg))
                .Select(m => new ConversationMessage { Role = m.ChatRole == AIAChatRole.Human ? "user" : "assistant", Content = m.ChatMsg })
                .Reverse().Take(20).Reverse().ToList();
        }

        private static ConcurrentDictionary<string, int> ParseToolCosts(Dictionary<string, string> costs)
        {
            var result = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in costs)
            {
                // Values that are not integers are dropped.
                if (int.TryParse(kv.Value, out var cost)) result[kv.Key] = cost;
            }
            return result;
        }

        /// <summary>
        /// Matches a drive-letter or slash-rooted path ending in png, jpg, jpeg or webp. It stops
        /// at the first such extension and at quotes, angle brackets and line breaks.
        /// </summary>
        private static readonly Regex ImagePathRegex = new Regex(@"(?:[A-Za-z]:[\\/]|/)[^\r\n""'<>|*?]+?\.(?:png|jpe?g|webp)\b", RegexOptions.IgnoreCase);

        /// <summary>工具结果里出现的本地图片显示在 AI 消息下方。</summary>
        private static void AddResultImages(AIAChatMsgItem ai, string result)
        {
            foreach (Match m in ImagePathRegex.Matches(result))
            {
                // Matches that are not existing files are skipped.
                if (!File.Exists(m.Value)) continue;
                var img = ImageUtils.getImageSource(m.Value);
                if (img != null) ai.AddImage(img);
            }
        }

        /// <summary>回调可能来自后台线程，统一排到 UI 线程并跟随滚动。</summary>
        private void Ui(Action action)
        {
            // BeginInvoke does not block the runner's thread. Queued updates run in the order they
            // were posted.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                action();
                if (isTypingAutoScroll) updateChatScrollViewer();
            }));
        }

        #endregion

        #region 界面

        private void updateSendStatus(bool running)
        {
            Btn_Send.Content = running ? "停止" : "发送";
        }

        private void updateChatScrollViewer()
        {
            // Looked up lazily because the ScrollViewer exists only after the list template is
            // applied. After that it is cached.
            if (chatListScrollViewer == null)
                chatListScrollViewer = ElementController.FindChild<ScrollViewer>(LB_ChatList);
            chatListScrollViewer?.ScrollToBottom();
        }

        private void updateAttachAreaHeight()
        {
            AttachAreaHeight = new GridLength(AttachImages.Count > 0 ? 40 : 0);
        }

        private void Btn_Send_Click(object sender, RoutedEventArgs e)
        {
            // 执行中再点即停止。
            if (runCts != null)
            {
                runCts.Cancel();
                return;
            }
            SendMsg();
        }

        private void TB_ChatMsg_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            if (runCts != null)
            {
                MessageBox.UCInfo("智能体正在执行，可点击「停止」结束当前任务", this);
                return;
            }
            SendMsg();
        }

        private void Btn_Attach_Click(object sender, RoutedEventArgs e)
        {
            FileUtils.OpenFileSelect((isSelected, filePath) =>
            {
                if (!isSelected) return;
                // The image and its path are added together so their indexes stay aligned.
                AttachImages.Add(ImageUtils.getImageSource(filePath));
                attachPaths.Add(filePath);
                updateAttachAreaHeight();
            }, "*.png;*.jpg;*.jpeg|*.png;*.jpg;*.jpeg");
        }

        private void Img_Del_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var bi = (sender as FrameworkElement)?.DataContext as BitmapImage;
            int idx = bi == null ? -1 : AttachImages.IndexOf(bi);
            if (idx < 0) return;
            // The same index is removed from both lists to keep the image-to-path pairing.
            AttachImages.RemoveAt(idx);
            attachPaths.RemoveAt(idx);
            updateAttachAreaHeight();
        }

        private void TBL_ChatCopy_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as AIAChatMsgItem;
            if (item == null) return;
            try
            {
                SysUtils.SetTextToClipboard(item.ChatMsg);
                MessageBox.UCSuccess("已复制", this);
            }
            catch (Exception ex)
            {
                MessageBox.UCError("复制失败:" + ex.Message, this);
            }
        }

        private void Btn_History_Click(object sender, RoutedEventArgs e)
        {
            isHistoryWindowOpen = !isHistoryWindowOpen;
            mainWindow?.openParamPanel(isHistoryWindowOpen, true);
        }

        private void Btn_NewSession_Click(object sender, RoutedEventArgs e)
        {
            // 旧消息留在表里，可从历史载入。
            AiaChatMsgItems.Clear();
            // A new timestamp starts a new group. Earlier messages stay in the tables.
            chatRound = DateTimeUtils.GetNowTimestamp();
            MsgBroadcaster.UpdateAIAHisDataEvent();
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (mainWindow != null)
                ChatAreaHeight = Math.Max(100, mainWindow.Height - 255);
        }

        private void LB_ChatList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marks the next scroll change as user-caused.
            isMouseScrolling = true;
        }

        private void LB_ChatList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // 用户用滚轮离开底部后停止自动滚动，下次发送时恢复。
            if (isMouseScrolling)
            {
                isMouseScrolling = false;
                isTypingAutoScroll = false;
            }
        }

        #endregion
    }
}
