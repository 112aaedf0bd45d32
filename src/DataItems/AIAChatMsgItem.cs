/*
 * A WPF view model for one chat message. Every settable property compares the new value with its
 * backing value and raises PropertyChanged only when it differs. Each computed Visibility
 * (HasImages, ThinkingVisibility, ToolCallVisibility, RunningVisibility, HasModel3D, HasVideo) is
 * re-announced by the setter of the value it is derived from. ChatRole drives the layout
 * properties and UpdateData, which fills Avatar, RoleTitle and ShowOpPanel, so the role must be
 * assigned before UpdateData is called.
 */
using AIDesktopTools.Utils;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.DataItems
{
    public class AIAChatMsgItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts empty rather than null, and ChatMsg compares with string equality, so assigning
        /// identical text raises no notification.
        /// </summary>
        private string chatMsg { get; set; } = "";
        private string chatMsgDisplay { get; set; } = "";
        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
        public string ChatMsg { get => chatMsg; set { if (chatMsg != value) { chatMsg = value; OnPropertyChanged(nameof(ChatMsg)); } } }
        private bool isRawMarkdown { get; set; }
        public bool IsRawMarkdown { get => isRawMarkdown; set { if (isRawMarkdown != value) { isRawMarkdown = value; OnPropertyChanged(nameof(IsRawMarkdown)); } } }
        /// <summary>
        /// Unlike its neighbours this setter has no equality check, so every assignment raises
        /// ChatMsgDisplay, even with unchanged text.
        /// </summary>
        public string ChatMsgDisplay { get => chatMsgDisplay; set { chatMsgDisplay = value; OnPropertyChanged(nameof(ChatMsgDisplay)); } }
        /// <summary>
        /// ChatRole raises no change notification, so IsHuman, MessageAlignment and both avatar
        /// visibilities are read as they stand whenever the view asks, and UpdateData branches on
        /// it.
        /// </summary>
        public string ChatRole { get; set; }
        public long chatRound { get; set; }
        public long ChatRound { get => chatRound; set { if (chatRound != value) { chatRound = value; OnPropertyChanged(nameof(ChatRound)); } } }

        private string roleTitle { get; set; }
        public string RoleTitle { get => roleTitle; set { if (roleTitle != value) { roleTitle = value; OnPropertyChanged(nameof(RoleTitle)); } } }

        public BitmapImage? avatar { get; set; }
        public BitmapImage? Avatar { get => avatar; set { if (avatar != value) { avatar = value; OnPropertyChanged(nameof(Avatar)); } } }

        /// <summary>
        /// Starts Collapsed; UpdateData makes it Visible only for AI messages and collapses it for
        /// every other role.
        /// </summary>
        public Visibility showOpPanel { get; set; } = Visibility.Collapsed;
        public Visibility ShowOpPanel
        {
            get => showOpPanel;
            set { if (showOpPanel != value) { showOpPanel = value; OnPropertyChanged(nameof(ShowOpPanel)); } }
        }

        /// <summary>
        /// Created non-null so AddImage works without setup; HasImages still checks for null
        /// because the Images setter accepts null.
        /// </summary>
        private ObservableCollection<BitmapImage> images = new ObservableCollection<BitmapImage>();
        public ObservableCollection<BitmapImage> Images
        {
            get => images;
            // Swapping in a new collection also re-raises HasImages, since the count it reads now
            // comes from a different instance.
            set { if (images != value) { images = value; OnPropertyChanged(nameof(Images)); OnPropertyChanged(nameof(HasImages)); } }
        }

        /// <summary>
        /// For example, a collection with 0 items gives Collapsed and one with 1 item gives
        /// Visible; a null collection also gives Collapsed.
        /// </summary>
        public Visibility HasImages => (images != null && images.Count > 0) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// A second image list, kept apart from images, with its own setter, visibility and add
        /// method that mirror the images trio.
        /// </summary>
        private ObservableCollection<BitmapImage> imagesSend = new ObservableCollection<BitmapImage>();
        public ObservableCollection<BitmapImage> ImagesSend
        {
            get => imagesSend;
            set { if (imagesSend != value) { imagesSend = value; OnPropertyChanged(nameof(ImagesSend)); OnPropertyChanged(nameof(HasImagesSend)); } }
        }

        public Visibility HasImagesSend => (imagesSend != null && imagesSend.Count > 0) ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// 是否处于等待 AI 回复状态（显示思考中动画）
        /// </summary>
        private bool _isThinking = false;
        public bool IsThinking
        {
            get => _isThinking;
            // Raises ThinkingVisibility as well, because that property is computed from
            // _isThinking and has no setter of its own.
            set { if (_isThinking != value) { _isThinking = value; OnPropertyChanged(nameof(IsThinking)); OnPropertyChanged(nameof(ThinkingVisibility)); } }
        }

        private string _thinkingHint = "Thinking...";
        /// <summary>
        /// 思考中提示文字，如 "正在调用工具 create_object..." 或 "正在接收数据 (298B)..."或 "正在输出内容..."
        /// </summary>
        public string ThinkingHint
        {
            get => _thinkingHint;
            set { if (_thinkingHint != value) { _thinkingHint = value; OnPropertyChanged(nameof(ThinkingHint)); } }
        }

        /// <summary>
        /// 思考中可见性
        /// </summary>
        public Visibility ThinkingVisibility => _isThinking ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Starts null, so ToolCallVisibility stays Collapsed until a non-empty status is set;
        /// assigning null or "" hides it again.
        /// </summary>
        private string _toolCallStatus = null;
        /// <summary>
        /// 执行中/工具调用状态提示，如 "Executing: sandbox_exec…"
        /// </summary>
        public string ToolCallStatus
        {
            get => _toolCallStatus;
            set { if (_toolCallStatus != value) { _toolCallStatus = value; OnPropertyChanged(nameof(ToolCallStatus)); OnPropertyChanged(nameof(ToolCallVisibility)); } }
        }

        private string _toolCallElapsed = "";
        /// <summary>
        /// 工具调用已用时间，如 "12.3s"
        /// </summary>
        public string ToolCallElapsed
        {
            get => _toolCallElapsed;
            // Has no visibility of its own and raises only its own name, so it appears only where
            // the view shows it next to the tool call status.
            set { if (_toolCallElapsed != value) { _toolCallElapsed = value; OnPropertyChanged(nameof(ToolCallElapsed)); } }
        }

        /// <summary>
        /// 工具调用状态可见性
        /// </summary>
        public Visibility ToolCallVisibility => string.IsNullOrEmpty(_toolCallStatus) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// An independent flag from _isThinking; both may be true at once, each controlling its own
        /// visibility.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// 是否正在执行代码或 MCP 工具（final 阶段持续可见）
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            set { if (_isRunning != value) { _isRunning = value; OnPropertyChanged(nameof(IsRunning)); OnPropertyChanged(nameof(RunningVisibility)); } }
        }

        /// <summary>
        /// 执行中可见性
        /// </summary>
        public Visibility RunningVisibility => _isRunning ? Visibility.Visible : Visibility.Collapsed;

        private string _runningHint = "";
        /// <summary>
        /// 执行中提示文字，如 "Executing: sandbox_exec…" 或 "Running code: sandbox_exec…"
        /// </summary>
        public string RunningHint
        {
            get => _runningHint;
            set { if (_runningHint != value) { _runningHint = value; OnPropertyChanged(nameof(RunningHint)); } }
        }

        /// <summary>
        /// HasModel3D looks only at whether this string is non-empty; it does not check that the
        /// file exists.
        /// </summary>
        private string _model3DPath = null;
        /// <summary>
        /// 3D 模型文件路径（.obj），非空时在 Agent 模式下内嵌渲染 3D 预览
        /// </summary>
        public string Model3DPath
        {
            get => _model3DPath;
            set { if (_model3DPath != value) { _model3DPath = value; OnPropertyChanged(nameof(Model3DPath)); OnPropertyChanged(nameof(HasModel3D)); } }
        }

        /// <summary>
        /// 是否包含 3D 模型
        /// </summary>
        public Visibility HasModel3D => string.IsNullOrEmpty(_model3DPath) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Assigning the element changes no visibility; whether it is shown still depends on
        /// Model3DPath through HasModel3D.
        /// </summary>
        private FrameworkElement _model3DBrowser = null;
        /// <summary>
        /// 3D 模型预览浏览器（运行时创建），非 XAML 属性
        /// </summary>
        public FrameworkElement Model3DBrowser
        {
            get => _model3DBrowser;
            set { if (_model3DBrowser != value) { _model3DBrowser = value; OnPropertyChanged(nameof(Model3DBrowser)); } }
        }

        private string _videoPath = null;
        /// <summary>
        /// 视频文件路径（.mp4），非空时在 Agent 模式下内嵌渲染视频播放器
        /// </summary>
        public string VideoPath
        {
            get => _videoPath;
            // Also raises HasVideo, which, like HasModel3D, only tests the path for null or empty.
            set { if (_videoPath != value) { _videoPath = value; OnPropertyChanged(nameof(VideoPath)); OnPropertyChanged(nameof(HasVideo)); } }
        }

        /// <summary>
        /// 是否包含视频
        /// </summary>
        public Visibility HasVideo => string.IsNullOrEmpty(_videoPath) ? Visibility.Collapsed : Visibility.Visible;

        private FrameworkElement _videoElement = null;
        /// <summary>
        /// 视频预览元素（运行时创建），非 XAML 属性
        /// </summary>
        public FrameworkElement VideoElement
        {
            get => _videoElement;
            set { if (_videoElement != value) { _videoElement = value; OnPropertyChanged(nameof(VideoElement)); } }
        }

        // MessageAlignment：Human 右对齐，AI 左对齐
        public bool IsHuman => ChatRole == AIAChatRole.Human;

        /// <summary>
        /// Right for the human role and Left for every other value, including a null ChatRole.
        /// </summary>
        public HorizontalAlignment MessageAlignment =>
            IsHuman ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        // AI 消息时显示左侧头像；Human 消息时显示右侧头像
        public Visibility AvatarLeftVisibility =>
            IsHuman ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Always the inverse of AvatarLeftVisibility, so exactly one of the two avatar slots is
        /// shown.
        /// </summary>
        public Visibility AvatarRightVisibility =>
            IsHuman ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// The ObservableCollection announces its own change, but HasImages is computed and must be
        /// raised by hand; adding through Images directly would not refresh it.
        /// </summary>
        public void AddImage(BitmapImage img)
        {
            images.Add(img);
            OnPropertyChanged(nameof(HasImages));
        }

        /// <summary>
        /// Same pattern as AddImage, for the send list and HasImagesSend.
        /// </summary>
        public void AddImageSend(BitmapImage img)
        {
            imagesSend.Add(img);
            OnPropertyChanged(nameof(HasImagesSend));
        }

        public void UpdateData()
        {
            // Only the exact AI string takes this branch; Human, null or any other value falls
            // through to the user branch.
            if (ChatRole == AIAChatRole.AI)
            {
                Avatar = AIAChatRole.AIAvatar;
                RoleTitle = "AI";
                ShowOpPanel = Visibility.Visible;
            }
            else
            {
                // Reads the config on each call; if the stored avatar path is null or the file is
                // missing, the built-in human avatar is used instead.
                var userAvatar = AIDesktopTools.Utils.Config.get().UserBaseInfo.Avatar;
                if (userAvatar != null && File.Exists(userAvatar))
                {
                    Avatar = ImageUtils.getImageSource(userAvatar);
                }
                else
                {
                    Avatar = AIAChatRole.HumanAvatar;
                }
                RoleTitle = "You";
                ShowOpPanel = Visibility.Collapsed;
            }
        }
    }
}
