/*
 * Runs a local chat panel that sends messages to a model server, streams the replies into a list
 * and stores each message in history tables. updateModelInfo merges installed models with
 * configured ones. A DispatcherTimer repeats that merge every 10 seconds. SendMsg checks the
 * server and model, then AddChatMsg adds the user message and an AI placeholder (item_ai) and
 * starts the request. MsgBroadcaster_MsgReceived appends streamed chunks to item_ai until a chunk
 * reports done. isSending and isCancelGening connect the send button, Enter key, cancel poll and
 * stream handler. doInit must run once with the main window before other members that use
 * mainWindow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AIDesktopTools.DataItems;
using AIDesktopTools.DBTables;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;
using Application = System.Windows.Application;
using Config = AIDesktopTools.Utils.Config;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = AIDesktopTools.Utils.MessageBoxUtils;
using Path = System.IO.Path;
using RadioButton = System.Windows.Controls.RadioButton;
using Screen = System.Windows.Forms.Screen;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace AIDesktopTools.Modules
{
    public partial class AIAssist : UserControl,INotifyPropertyChanged,IAIAChatHost
    {
        /// <summary>
        /// Set by a mouse wheel on the chat list so the next scroll change is known to come from
        /// the user, not from code.
        /// </summary>
        private bool isMouseScrolling=false;

        /// <summary>
        /// While true, incoming text scrolls the chat to the bottom. A user wheel scroll clears it,
        /// and each SendMsg sets it again.
        /// </summary>
        private bool isTypingAutoScroll = true;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Merged model list: configured models marked as installed or not, plus installed models
        /// missing from the config, with installed ones sorted first.
        /// </summary>
        private ObservableCollection<AIAModelItem> aiaModelItems = new ObservableCollection<AIAModelItem>();

        public ObservableCollection<AIAModelItem> AiaModelItems
        {
            get { return aiaModelItems; }
            set
            {
                if (aiaModelItems != value)
                {
                    aiaModelItems = value;
                    OnPropertyChanged(nameof(AiaModelItems));
                }
            }
        }

        /// <summary>
        /// What the model panel shows: a copy of AiaModelItems, or the subset matching the search
        /// box.
        /// </summary>
        private ObservableCollection<AIAModelItem> aiaModelItemsDisplay = new ObservableCollection<AIAModelItem>();

        public ObservableCollection<AIAModelItem> AiaModelItemsDisplay
        {
            get { return aiaModelItemsDisplay; }
            set
            {
                if (aiaModelItemsDisplay != value)
                {
                    aiaModelItemsDisplay = value;
                    OnPropertyChanged(nameof(AiaModelItemsDisplay));
                }
            }
        }


        /// <summary>
        /// Only the models the server reports as installed, or one placeholder item with an empty
        /// Name when there are none.
        /// </summary>
        private ObservableCollection<AIAModelItem> aiaModelItemsed = new ObservableCollection<AIAModelItem>();

        public ObservableCollection<AIAModelItem> AiaModelItemsed
        {
            get { return aiaModelItemsed; }
            set
            {
                if (aiaModelItemsed != value)
                {
                    aiaModelItemsed = value;
                    OnPropertyChanged(nameof(AiaModelItemsed));
                }
            }
        }


        private ObservableCollection<AIAModelItem> aiaModelItemsedDisplay = new ObservableCollection<AIAModelItem>();

        public ObservableCollection<AIAModelItem> AiaModelItemsedDisplay
        {
            get { return aiaModelItemsedDisplay; }
            set
            {
                if (aiaModelItemsedDisplay != value)
                {
                    aiaModelItemsedDisplay = value;
                    OnPropertyChanged(nameof(AiaModelItemsedDisplay));
                }
            }
        }

        /// <summary>
        /// Images attached to the next message. AddChatMsg copies them into the message before
        /// SendMsg clears this list.
        /// </summary>
        private ObservableCollection<BitmapImage> attachImages= new ObservableCollection<BitmapImage>();

        public ObservableCollection<BitmapImage> AttachImages
        {
            get { return attachImages; }
            set
            {
                if (attachImages != value)
                {
                    attachImages = value;
                    OnPropertyChanged(nameof(AttachImages));
                }
            }
        }

        private ObservableCollection<PresetChatItem> presetChatItems= new ObservableCollection<PresetChatItem>();

        public ObservableCollection<PresetChatItem> PresetChatItems
        {
            get { return presetChatItems; }
            set
            {
                if (presetChatItems != value)
                {
                    presetChatItems = value;
                    OnPropertyChanged(nameof(PresetChatItems));
                }
            }
        }

        /// <summary>
        /// Messages of the current chat round as shown in LB_ChatList. LoadHistory replaces the
        /// whole collection.
        /// </summary>
        private ObservableCollection<AIAChatMsgItem> aiaChatMsgItems= new ObservableCollection<AIAChatMsgItem>();

        public ObservableCollection<AIAChatMsgItem> AiaChatMsgItems
        {
            get { return aiaChatMsgItems; }
            set
            {
                if (aiaChatMsgItems != value)
                {
                    aiaChatMsgItems = value;
                    OnPropertyChanged(nameof(AiaChatMsgItems));
                }
            }
        }

        private int itemHeight { get; set; }

        public int ItemHeight
        {
            get { return itemHeight; }
            set
            {
                if (itemHeight != value)
                {
                    itemHeight = value;
                    OnPropertyChanged(nameof(ItemHeight));
                }
            }
        }
        /// <summary>
        /// Height of the attachment row: 0 with no images, 40 when any image is attached.
        /// </summary>
        private GridLength attachAreaHeight { get; set; } = new GridLength(0);

        public GridLength AttachAreaHeight
        {
            get { return attachAreaHeight; }
            set
            {
                if(attachAreaHeight != value)
                {
                    attachAreaHeight = value;
                    OnPropertyChanged(nameof(AttachAreaHeight));
                }

            }
        }

        /// <summary>
        /// Bottom margin of the preset list. It grows from 60 to 100 together with the 40-pixel
        /// attachment row, so the list stays above it.
        /// </summary>
        private Thickness presetChatListThiness { get; set; }= new Thickness(0, 0, 0, 60);

        public Thickness PresetChatListThiness
        {
            get { return presetChatListThiness; }
            set
            {
                if (presetChatListThiness != value)
                {
                    presetChatListThiness = value;
                    OnPropertyChanged(nameof(PresetChatListThiness));
                }

            }
        }

        private Visibility isPresetChatListVisible { get; set; }

        public Visibility IsPresetChatListVisible
        {
            get { return isPresetChatListVisible; }
            set
            {
                if (isPresetChatListVisible != value)
                {
                    isPresetChatListVisible = value;
                    OnPropertyChanged(nameof(IsPresetChatListVisible));
                }
            }
        }

        /// <summary>
        /// Only IsSwitchModelOn is read. It records whether toggleSwitchModel last left the model
        /// panel open.
        /// </summary>
        private bool IsSwitchModeledOn = false;
        private bool IsSwitchModelOn = false;
        /// <summary>
        /// Model used for sending. A null value or an empty Name means no usable model, and SendMsg
        /// refuses to send.
        /// </summary>
        private AIAModelItem? curAIAModelItemed = null;
        private DispatcherTimer? runningModelTimer = null;


        private bool isFirstInit = true;
        /// <summary>
        /// True from the start of a send until the reply finishes or is cancelled. It decides
        /// whether the send icon and Enter send or cancel.
        /// </summary>
        private bool isSending = false;
        private bool isCancelGening = false;
        private UserControl currentComponent;
        private AIAssitAPI assitAPI = new AIAssitAPI();
        /// <summary>
        /// AI reply currently being streamed. Chunks are appended to its ChatMsgDisplay, and it is
        /// saved to history when done or cancelled.
        /// </summary>
        private AIAChatMsgItem item_ai;
        private ScrollViewer chatListScrollViewer=null;
        /// <summary>
        /// Timestamp that keys the current session. It is stored with every message and replaced by
        /// a new session or a loaded history round.
        /// </summary>
        private long chatRound;
        private ChatHistoryTable chatHistoryTable= new ChatHistoryTable();
        private ChatRoundTable chatRoundTable = new ChatRoundTable();
        private MainWindow mainWindow;
        private double chatAreaHeight { get;  set; }
        public double ChatAreaHeight
        {
            get { return chatAreaHeight; }
            set
            {
                if (chatAreaHeight != value)
                {
                    chatAreaHeight = value;
                    OnPropertyChanged(nameof(ChatAreaHeight));
                }
            }
        }

        /// <summary>
        /// Setting a different component runs OnComponentChanged. Assigning the same instance again
        /// does nothing.
        /// </summary>
        public UserControl CurrentComponent
        {
            get { return currentComponent; }
            set
            {
                if (currentComponent != value)
                {
                    currentComponent = value;
                    OnPropertyChanged(nameof(CurrentComponent));
                    OnComponentChanged();
                }
            }
        }

        /// <summary>
        /// This control's own record of whether it last asked the main window to open the side
        /// panel.
        /// </summary>
        private bool isHistoryWindowOpen=false;

        public AIA_History? C_AIA_History { get; set; }
        /// <summary>
        /// Components keyed by type name, so each side-panel component is built once and reused.
        /// </summary>
        private Dictionary<string, UserControl> components = new Dictionary<string, System.Windows.Controls.UserControl>();
        /// <summary>
        /// Stays 0 until doInit runs. OnComponentChanged does not initialise a component before
        /// then.
        /// </summary>
        private int component_init_idx = 0;

        public AIAssist()
        {
            InitializeComponent();
            // The XAML binds directly to this control's properties, which raise PropertyChanged.
            this.DataContext = this;
        }

        /// <summary>
        /// Later calls only show the cached history component again. The first call stores
        /// mainWindow before loadComponent, which uses it. It raises component_init_idx so the
        /// history component is initialised with this host. It then starts the timed model refresh
        /// and subscribes to the cancel poll.
        /// </summary>
        public void doInit(MainWindow mainWindow)
        {
            if(!isFirstInit)
            {
                loadComponent(typeof(AIA_History).Name);
                return;
            }
                
            this.mainWindow = mainWindow;
            this.isFirstInit = false;
            component_init_idx++;

            loadComponent(typeof(AIA_History).Name);
 
            chatRound = DateTimeUtils.GetNowTimestamp();

            if (runningModelTimer == null)
            {
                runningModelTimer = new DispatcherTimer();
                runningModelTimer.Tick += (ss, ee) =>
                {
                    // The "install first" placeholder has an empty Name. While it is selected the
                    // list is still refreshed, so a newly installed model can replace it.
                    if(curAIAModelItemed==null|| curAIAModelItemed.Name.Length==0) 
                    {
                        updateModelInfo();
                        return;
                    }
                    updateModelInfo();
                };

                // The list is refreshed every 10 seconds. The error in SendMsg tells the user to
                // wait for that refresh.
                runningModelTimer.Interval = TimeSpan.FromSeconds(10);
            }
              
            // Start runs on every first-time init. The refresh right after it fills the lists at
            // once, without waiting 10 seconds for the first tick.
            runningModelTimer.Start();
            updateModelInfo();
            updateChatScrollViewer();
            initPresetChatItems();
            // Subscribed only on the first init, because later calls return early above.
            assitAPI.ChatCancelEvent += AssitAPI_ChatCancelEvent;
        }

        /// <summary>
        /// The chat API polls this to decide whether to stop generating. It reports isCancelGening,
        /// which doCancelChat sets and each new request clears.
        /// </summary>
        private bool AssitAPI_ChatCancelEvent(object sender)
        {
            return this.isCancelGening;
        }

        /// <summary>
        /// Handles broadcast messages. Dispatcher.Invoke moves the work to the UI thread, because
        /// the bound items and the scroll viewer may only be touched there.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object? sender, MsgBroadcaster.MsgEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (e.Data.Action == MsgBroadcastAction.UpdateChatContent)
                {
                    if (item_ai == null)
                    {
                        return;
                    }

                    // The first chunk replaces the thinking placeholder set in AddChatMsg rather
                    // than being appended after it.
                    if (item_ai.ChatMsgDisplay.Equals("思考中..."))
                    {
                        item_ai.ChatMsgDisplay = "";
                    }

                    var str = e.Data.StringData;

                    // Each broadcast carries one JSON chunk. Its message.content is the next piece
                    // of reply text, and its done flag marks the last chunk.
                    var jsonParser = new JSONParser();
                    jsonParser.Parse(str);
                    str = jsonParser.GetString("message.content");
                    item_ai.ChatMsgDisplay += str;

                    if(isTypingAutoScroll)
                        updateChatScrollViewer();

                    // On the last chunk, the streamed text becomes the stored ChatMsg. Both flags
                    // are reset, the icon returns to idle, and the reply is saved to history.
                    if (jsonParser.GetBool("done"))
                    {
                        item_ai.ChatMsg = item_ai.ChatMsgDisplay;
                        this.isCancelGening=false;
                        this.isSending = false;
                        updateSendIconStatus();
                        chatHistoryTable.Add(item_ai);
                    }
                    return;
                }
                else
                {
                    // Scroll requests from elsewhere are honoured only while auto-scroll is on.
                    if (e.Data.Action.Equals(MsgBroadcastAction.AIChatScrollBottom))
                    {
                        if(isTypingAutoScroll)
                            updateChatScrollViewer();
                    }
                }
            });
        }

        /// <summary>
        /// Fills the preset prompts shown under an empty chat. Clicking one copies its Title into
        /// the input box.
        /// </summary>
        private void initPresetChatItems()
        {
            PresetChatItem item;

            item = new PresetChatItem();  
            item.Title = "Create a Midjourney prompt";
            item.Desc = "写一段Midjourney提示词";
            PresetChatItems.Add(item);

            item = new PresetChatItem();  
            item.Title = "Create a SDXL/SD3.0 prompt";
            item.Desc = "写一段Stable Diffusion提示词";
            PresetChatItems.Add(item);

            item = new PresetChatItem();  
            item.Title = "Create a prompt from image";
            item.Desc = "根据图像反推提示词";
            PresetChatItems.Add(item);
        }

        /// <summary>
        /// Rebuilds the model lists from the server's installed-model response and the configured
        /// model list. Runs in the list_local_models callback on each timer tick, from doInit and
        /// from the install button.
        /// </summary>
        private void updateModelInfo()
        {
            assitAPI.list_local_models((resp) =>
            {
                Trace.WriteLine(resp.RawData);
                // The installed list is rebuilt from scratch on each refresh, so removed models
                // disappear.
                AiaModelItemsed.Clear();
                var models = resp.GetArray("models");
                if (models.Count > 0)
                {
                    foreach (var item in models)
                    {
                        var aiaModelItem = new AIAModelItem();

                        aiaModelItem.Title = item["name"].ToString();
                        // Titles longer than 15 characters are cut to 12 plus "...". A
                        // 20-character name becomes 15 characters. TitleFull keeps the whole name
                        // for search and the info popup.
                        aiaModelItem.Title = aiaModelItem.Title.Length > 15 ? aiaModelItem.Title.Substring(0, 12) + "..." : aiaModelItem.Title;

                        aiaModelItem.TitleFull = item["name"].ToString();
                        aiaModelItem.Name = item["name"].ToString();
                        aiaModelItem.IsInstall = 1;
                        aiaModelItem.UpdateData();
                        AiaModelItemsed.Add(aiaModelItem);
                    }
                }
                else
                {
                    // The placeholder keeps the installed list from being empty, so
                    // AiaModelItemsed[0] below always exists. Its empty Name blocks sending.
                    var aiaModelItem = new AIAModelItem();
                    aiaModelItem.Title = "-请先安装模块-";
                    aiaModelItem.Name = "";
                    aiaModelItem.UpdateData();
                    AiaModelItemsed.Add(aiaModelItem);
                }

                // A default is picked when nothing or the placeholder is selected. Otherwise
                // curAIAModelItemed keeps pointing at the item chosen earlier, not at the rebuilt one.
                if (curAIAModelItemed == null || curAIAModelItemed.Name.Length == 0)
                {
                    curAIAModelItemed = AiaModelItemsed[0];
                    TBL_CurAIAModeled.Text = curAIAModelItemed.Title;
                    AiaModelItemsed[0].SetChecked(true);
                }

                AiaModelItems.Clear();

                // AIChatModels is a JSON array text. Only objects with is_show equal to "1" are
                // listed, and each is marked installed when its name matches an installed model.
                var aia_ai_models = Config.get().AIChatModels;
                if (aia_ai_models.Length > 0)
                {
                    var aia_ai_models_array = JArray.Parse(aia_ai_models);;

                    for (int i = 0; i < aia_ai_models_array.Count; i++)
                    {
                        var array_item = (JObject)aia_ai_models_array[i];
                        if (array_item["is_show"].ToString().Equals("1"))
                        {
                            var aiaModelItem = new AIAModelItem();
                            aiaModelItem.Name = array_item["name"].ToString();
                            aiaModelItem.Title = array_item["title"].ToString();

                            aiaModelItem.TitleFull = aiaModelItem.Title;
                            foreach (var item in AiaModelItemsed)
                            {
                                if (item.Name.Equals(aiaModelItem.Name))
                                {
                                    aiaModelItem.IsInstall = 1;
                                    break;
                                }
                            }

                            aiaModelItem.Title = aiaModelItem.Title.Length > 15 ? aiaModelItem.Title.Substring(0, 12) + "..." : aiaModelItem.Title;
                            aiaModelItem.UpdateData();

                            AiaModelItems.Add(aiaModelItem);
                        }
                    }
                }

                // Installed models missing from the config are appended, so every installed model
                // can be chosen. The empty-named placeholder can be appended this way as well.
                foreach(var aiaModel in AiaModelItemsed)
                {
                    bool isFind = false;
                    foreach(var item in AiaModelItems)
                    {
                        if(aiaModel.Name.Equals(item.Name))
                        {
                            isFind = true;
                            break;
                        }
                    }
                    if(!isFind)
                        AiaModelItems.Add(aiaModel);
                }


                // OrderByDescending is a stable sort, so installed items (IsInstall 1) come first
                // and keep their relative order. The collection is refilled in place so existing
                // bindings see the change.
                var tempAiaModelItems = AiaModelItems.OrderByDescending(item => item.IsInstall).ToList();
                // 清空集合
                AiaModelItems.Clear();
                // 添加重新排序后的项
                foreach (var item in tempAiaModelItems)
                {
                    AiaModelItems.Add(item);
                }
                // The display list is not reset while the panel is open with search text, so a
                // running filter survives the 10-second refresh.
                if (!G_AiaModelItems.IsVisible || TB_AiaModelItems_Search.Text.Length==0)
                    AiaModelItemsDisplay=new ObservableCollection<AIAModelItem>(AiaModelItems);
            });
        }

        /// <summary>
        /// The first call only finds the ScrollViewer inside LB_ChatList and caches it. Only later
        /// calls scroll to the bottom.
        /// </summary>
        private void updateChatScrollViewer()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (chatListScrollViewer == null)
                    chatListScrollViewer = ElementController.FindChild<ScrollViewer>(LB_ChatList);
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        chatListScrollViewer.ScrollToBottom();
                    });
                   
                }
            });
        }

        /// <summary>
        /// Records the message under the current round and adds it to the list and to history. A
        /// human message also creates the AI placeholder and starts the request. An AI message is
        /// typed out locally.
        /// </summary>
        private void AddChatMsg(string msg,string role)
        {
            chatRoundTable.Add(chatRound, msg);

            var item=new AIAChatMsgItem();
            item.ChatMsg= msg;
            item.ChatRole = role;
            item.ChatRound= chatRound;
            // Both collections are new copies, so clearing AttachImages after sending does not
            // empty the message's images.
            item.Images = new ObservableCollection<BitmapImage>(AttachImages);
            item.ImagesSend = new ObservableCollection<BitmapImage>(AttachImages);
            item.UpdateData();
            AiaChatMsgItems.Add(item);

            chatHistoryTable.Add(item);

            if (role.Equals(AIAChatRole.AI))
                doTypingMsg(item);
            else
            {
                item.ChatMsgDisplay = item.ChatMsg;
                // The placeholder reply that MsgBroadcaster_MsgReceived fills. It is added to the
                // list right after the user message, so the reply appears below it.
                item_ai = new AIAChatMsgItem();
                item_ai.ChatMsg = "思考中...";
                item_ai.ChatMsgDisplay= item_ai.ChatMsg;
                item_ai.ChatRound = chatRound;
                item_ai.ChatRole = AIAChatRole.AI;
                item_ai.UpdateData();
                AiaChatMsgItems.Add(item_ai);
                // Cleared before the request starts, otherwise the cancel poll would stop the new
                // reply at once.
                this.isCancelGening = false;
                // curAIAModelItemed is checked for null and an empty Name in SendMsg before this
                // call.
                assitAPI.Chat(item,curAIAModelItemed.Name);
            }
            
            updateChatScrollViewer();
        }

        /// <summary>
        /// Typewriter effect: shows the message one more character every 50 ms. A 100-character
        /// message takes about 5 seconds.
        /// </summary>
        private void doTypingMsg(AIAChatMsgItem item)
        {
            Task.Run(async() =>
            {
                // The loop runs to Length inclusive, so the last step shows the whole text.
                for (int i = 0; i <= item.ChatMsg.Length; i++)
                {
                    var content = item.ChatMsg.Substring(0, i);

                    // BeginInvoke posts the update to the UI thread without blocking the loop.
                    // Each closure captures its own content value.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        item.ChatMsgDisplay = content;

                        if (isTypingAutoScroll)
                            updateChatScrollViewer();
                    }));

                    await Task.Delay(50).ConfigureAwait(false);
                }
            });
        }

        /// <summary>
        /// Checks whether anything listens on port 11434. If not, it replaces the model label and
        /// shows a message telling the user to install and start Ollama. Returns whether the server
        /// is up.
        /// </summary>
        private bool IsServerRunning()
        {
            if (!ProcessUtils.IsPortLisening(11434))
            {
                TBL_CurAIAModeled.Text = "---服务未启动---";
                MessageBox.UCOffsetInfo("Ollama后台服务未启动\n\n可能的解决方案：\n\n1、下载安装Ollama\n2、启动Ollama"
                    , (int)(-80 * Config.dpiM22), 0, this);
                return false;
            }
            return true;
        }

        private void doCancelChat()
        {
            // The flag stays set until the next request, so the cancel poll stops this reply.
            this.isCancelGening = true;
            assitAPI.CancelChat();

            isSending = false;
            updateSendIconStatus();
            // The partial reply streamed so far becomes the stored text and is saved to history,
            // so a cancelled answer is kept as far as it got.
            item_ai.ChatMsg = item_ai.ChatMsgDisplay;
            chatHistoryTable.Add(item_ai);
        }

        /// <summary>
        /// The same button sends or cancels. While a reply is running, a click stops it instead of
        /// sending.
        /// </summary>
        private void Img_Send_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (this.isSending)
            {
                doCancelChat();
                return;
            }              
                
            // The history panel is told to refresh after each send attempt, even when SendMsg
            // rejected it.
            SendMsg();
            MsgBroadcaster.UpdateAIAHisDataEvent();
        }

        /// <summary>
        /// Checks run in order: server up, usable model, not already sending, non-empty text. Any
        /// failure shows a message and sends nothing. Exceptions are shown to the user rather than
        /// thrown.
        /// </summary>
        private void  SendMsg()
        {
            try
            {
                if (!IsServerRunning())
                    return;

                if (curAIAModelItemed == null || curAIAModelItemed.Name.Length == 0)
                {
                    MessageBox.UCError("未找到可用模型，请先安装,如已安装请等待10秒待程序更新", this);
                    return;
                }

                if (isSending)
                {
                    return;
                }

                // Sets isSending and the busy icon before the text is checked. An empty message
                // then turns both back off.
                updateSendIconStatus(true);

                var msg = TB_ChatMsg.Text;
                if (msg.Length == 0)
                {
                    updateSendIconStatus(false);
                    MessageBox.UCError("请输入对话内容", this);
                    return;
                }
                
                // A new message turns auto-scroll back on, even if the user scrolled away during
                // the last reply.
                isTypingAutoScroll = true;
                AddChatMsg(msg, AIAChatRole.Human);
                TB_ChatMsg.Text = "";
                // Runs after AddChatMsg, which has already copied the attachments into the
                // message.
                AttachImages.Clear();
                updateAttachAreaHeight();
                hidePresetChatList();
            }
            catch (Exception ex)
            {
                MessageBox.UCError("异常:"+ex.Message, this);
            }
        }

        /// <summary>
        /// Defaults to hiding. Pass false to show the preset list again, as a new session does.
        /// </summary>
        private void hidePresetChatList(bool isHide=true)
        {
            IsPresetChatListVisible = isHide ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The picked PNG or JPEG file is loaded and added as an attachment, and the attachment row
        /// opens.
        /// </summary>
        private void Img_Attach_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect((IsSelected, file_path) =>
            {
                if (IsSelected)
                {
                    AttachImages.Add(ImageUtils.getImageSource(file_path));
                    updateAttachAreaHeight();
                }
            },"*.png;*.jpg;*.jpeg|*.png;*.jpg;*.jpeg");
        }

        /// <summary>
        /// Keeps the attachment row and the preset list margin in step with whether any image is
        /// attached.
        /// </summary>
        private void updateAttachAreaHeight()
        {
            if(AttachImages.Count>0)
            {
                AttachAreaHeight = new GridLength(40);
                PresetChatListThiness = new Thickness(0, 0, 0, 100);
            }
            else
            {
                AttachAreaHeight = new GridLength(0);
                PresetChatListThiness = new Thickness(0, 0, 0, 60);
            }
        }

        private void TBL_AiaModel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Handling the preview stops the matching bubbling mouse-down events, so
            // UserControl_MouseDown does not also run for this click.
            e.Handled = true;
         
            var tb =sender as TextBlock;
            if (tb == null) return;

            var mode_item = tb.DataContext as AIAModelItem;
            if (mode_item == null) return;

            if (mode_item.IsInstalled())
            {
                // Only installed models can be chosen. Clicks on models that are not installed are
                // ignored.
                mode_item.SetChecked(true, AiaModelItemsed);
                // The header label cuts at 20 characters plus "...", a different limit from the
                // 15/12 rule of the list.
                TBL_CurAIAModeled.Text = mode_item.TitleFull.Length > 20 ? mode_item.TitleFull.Substring(0, 20) + "..." : mode_item.TitleFull;
                this.curAIAModelItemed = mode_item;
                toggleSwitchModel(false);
            }
        }

        /// <summary>
        /// With isHide true the panel is always closed. Otherwise IsSwitchModelOn flips and the
        /// panel follows it.
        /// </summary>
        private void toggleSwitchModel(bool isHide = false) 
        {
            if (isHide)
                this.IsSwitchModelOn = false;
            else
                this.IsSwitchModelOn = !this.IsSwitchModelOn;
            if (this.IsSwitchModelOn)
                this.G_AiaModelItems.Visibility = Visibility.Visible;
            else
                this.G_AiaModelItems.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Closes the panel directly without changing IsSwitchModelOn. The next
        /// toggleSwitchModel(false) flips from whatever that flag still holds.
        /// </summary>
        private void Img_AIModeledSwitch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            closeModelListPanels();
        }

        private void closeModelListPanels()
        {
            this.G_AiaModelItems.Visibility = Visibility.Collapsed;
        }

   

        /// <summary>
        /// Offers to download a model that is not installed by running "ollama run" with its name.
        /// The refresh timer later adds the model to the installed list.
        /// </summary>
        private void Img_DownloadModel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var img =sender as Image;
            if (img == null) return;

            var modelItem = img.DataContext as AIAModelItem;
            if (modelItem == null) return;

            if (!modelItem.IsInstalled())
            {
                // The name must be one or more letters, digits or . _ : / - characters before it
                // goes into the command line. Null or empty names fail the pattern.
                if (!Regex.IsMatch(modelItem.Name ?? "", @"^[A-Za-z0-9._:/\-]+$"))
                {
                    MessageBox.UCError("模型名称无效", this);
                    return;
                }

                MessageBox.Ask($"确定下载模型[{modelItem.Title}]吗?","提示",(IsOK) =>
                {
                    if(IsOK)
                        ProcessUtils.RunCmd($"ollama run {modelItem.Name}");
                });
            }
            else
            {
                MessageBox.UCSuccess("模型已经安装了", this);
            }
        }

        /// <summary>
        /// Copies the stored ChatMsg, not ChatMsgDisplay, of the clicked message to the clipboard.
        /// </summary>
        private void Img_ChatCopy_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var img = sender as Image;
                if (img == null) return;

                var item = img.DataContext as AIAChatMsgItem;
                if (item == null) return;

                SysUtils.SetTextToClipboard(item.ChatMsg);
                MessageBox.UCSuccess("已复制", this);
            }
            catch(Exception ex)
            {
                MessageBox.UCError("复制失败:"+ex.Message, this);
            }
        }

        /// <summary>
        /// Sets isSending and the send icon together. Called with no argument, it returns both to
        /// idle.
        /// </summary>
        private void updateSendIconStatus(bool isSending=false)
        {
            this.isSending = isSending;
            var icon = isSending ? "gening.png" : "up_circle_4b72e7.png";
            Img_Send.Source = ImageUtils.GetImageFromResource(icon);
        }

        /// <summary>
        /// Releasing the button sets isSending back to false and shows the idle icon.
        /// </summary>
        private void Img_Send_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            updateSendIconStatus();
        }

        /// <summary>
        /// Enter sends. While a reply is running, Enter asks first, and on yes cancels the reply
        /// and sends the new message.
        /// </summary>
        private void TB_ChatMsg_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (this.isSending)
                {
                    MessageBox.Ask("AI正在生成中，继续将终止上一个任务，继续吗?"
                        , "提示",(IsOK) =>{
                            if(IsOK) {
                                // doCancelChat clears isSending first, so the SendMsg after it is
                                // not rejected as busy.
                                doCancelChat();
                                SendMsg();
                           }
                        });

                    return;
                }

                SendMsg();
            }
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var top_size = SysUtils.getDefaultDPIScale(this);
            // The chat area takes the main window height less a fixed 255 for the surrounding
            // parts.
            this.ChatAreaHeight= mainWindow.Height- 255;
             
        }

        /// <summary>
        /// The delete icon's DataContext is the attached bitmap itself, so removing that object
        /// drops the attachment.
        /// </summary>
        private void Img_Del_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var img = sender as Image;
            if (img == null) return;

            var bi = img.DataContext as BitmapImage;
            if (bi == null) return;

            AttachImages.Remove(bi);
            updateAttachAreaHeight();
        }

        private void Img_AIAModelInstall_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marked handled for the same reason as the model click: the control-wide mouse-down
            // must not run for this click.
            e.Handled = true;

            if (!IsServerRunning())
                return;

            closeModelListPanels();
            toggleSwitchModel(false);
            updateModelInfo();
        }

     

        private void Img_History_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            toggleColWindowStatus();
        }

        /// <summary>
        /// Flips the local flag and asks the main window to open or close its side panel to match.
        /// </summary>
        private void toggleColWindowStatus()
        {
            isHistoryWindowOpen = !isHistoryWindowOpen;
            mainWindow.openParamPanel(isHistoryWindowOpen, true);
        }

        /// <summary>
        /// Shows a component in the main window's side panel. Cached instances are reused. Only
        /// AIA_History is built on first use, and any other name not in the cache does nothing.
        /// </summary>
        private void loadComponent(string componentName)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }

            // The cached instance is only re-shown. CurrentComponent does not change, so
            // OnComponentChanged does not initialise it again.
            if (components.ContainsKey(componentName))
            {
                CurrentComponent = components[componentName];
                mainWindow.SetColWindowContent(CurrentComponent);
            }
            else
            {
                if (componentName.Equals(typeof(AIA_History).Name))
                {
                    var ih = new AIA_History();
                    components[componentName] = ih;
                    this.C_AIA_History = ih;
                    CurrentComponent = ih;
                    mainWindow.SetColWindowContent(CurrentComponent);
                }
            }
        }

        /// <summary>
        /// Initialises the newly shown history component with this control as host, once doInit has
        /// run.
        /// </summary>
        private void OnComponentChanged()
        {
            if (component_init_idx == 0) return;

            if (CurrentComponent is AIA_History)
                ((AIA_History)CurrentComponent).doInit(this);
        }

        /// <summary>
        /// Puts the preset's Title into the input box for the user to edit or send. Nothing is sent
        /// here.
        /// </summary>
        private void G_PresetItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var g = sender as Grid;
            if(g==null) return;

            var item= g.DataContext as PresetChatItem;
            if(item==null) return; 

            TB_ChatMsg.Text = item.Title;
        }

        /// <summary>
        /// The label ends with "..." only when it was shortened, so the full model name is shown on
        /// click.
        /// </summary>
        private void TBL_CurAIAModeled_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (TBL_CurAIAModeled.Text.EndsWith("..."))
            {
                MessageBox.UCInfo(curAIAModelItemed.TitleFull,this);
            }
        }

        /// <summary>
        /// Offers a copy effect only for dragged files, so other drag data gets no drop cursor.
        /// </summary>
        private void TB_ChatMsg_PreviewDragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Handling the preview drag-over stops the TextBox's own drag handling, so dropped files
        /// reach PreviewDrop instead of being treated as text.
        /// </summary>
        private void TB_ChatMsg_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void TB_ChatMsg_PreviewDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var filePaths = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped file is attached.
                AttachImages.Add(ImageUtils.getImageSource(filePaths[0]));
                updateAttachAreaHeight();
            }
        }

        /// <summary>
        /// Only marks the scroll as user-driven. LB_ChatList_ScrollChanged reads the flag.
        /// </summary>
        private void LB_ChatList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            isMouseScrolling=true;
        }

        private void Img_AiaModelItems_Search_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            doSearchAiaModelItems();
        }

        /// <summary>
        /// Case-insensitive substring match on TitleFull: "qw" matches "Qwen2:7b". Empty search
        /// text shows a fresh copy of the full list.
        /// </summary>
        private void doSearchAiaModelItems()
        {
            var searchStr= TB_AiaModelItems_Search.Text;
            AiaModelItemsDisplay.Clear();
            if (searchStr.Length>0)
            {
                foreach(var item in AiaModelItems)
                {
                    if(item.TitleFull.IndexOf(searchStr, StringComparison.OrdinalIgnoreCase) >= 0)
                        AiaModelItemsDisplay.Add(item);
                }
            }
            else
            {
                // A new collection replaces the cleared one and raises PropertyChanged so the
                // binding switches to it.
                AiaModelItemsDisplay = new ObservableCollection<AIAModelItem>(AiaModelItems);
            }
        }

        private void TB_AiaModelItems_Search_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                doSearchAiaModelItems();
            }
        }

        /// <summary>
        /// Checks the server at once so a missing service is reported on load. Subscribes to
        /// broadcasts only while the control is loaded, and Unloaded removes the handler.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            IsServerRunning();
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
        }

        /// <summary>
        /// Starts a new session: clears the visible messages, takes a new round timestamp and shows
        /// the presets again. Stored history stays, and the history panel is told to refresh.
        /// </summary>
        private void Img_NewSession_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AiaChatMsgItems.Clear();
            this.chatRound = DateTimeUtils.GetNowTimestamp();
            this.hidePresetChatList(false);
            MsgBroadcaster.UpdateAIAHisDataEvent();
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.toggleSwitchModel(true);
        }

        /// <summary>
        /// Grows the input box with its text. Height is FontSize × 1.2 × line count, clamped to
        /// MinHeight..MaxHeight. A 14-unit font with 3 lines gives 50.4.
        /// </summary>
        private void TB_ChatMsg_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb=sender as TextBox;
            if (tb != null)
            {
                int currentLineCount = tb.LineCount;
                var targetHeight = tb.FontSize * 1.2 * currentLineCount;
                if (targetHeight < tb.MinHeight)
                    targetHeight = tb.MinHeight;
                else if (targetHeight > tb.MaxHeight)
                    targetHeight = tb.MaxHeight;
                tb.Height = targetHeight;
                // Once the box is taller than 60, the preset list is hidden so it does not cover
                // the input.
                if (tb.Height > 60)
                    hidePresetChatList();
            }
        }

        /// <summary>
        /// Shows a stored round. Taking its ChatRound means new messages continue that round
        /// instead of the previous session.
        /// </summary>
        public void LoadHistory(AIAChatRoundItem item)
        {
            AiaChatMsgItems.Clear();
            // A new collection is assigned and PropertyChanged is raised, so the chat list binds
            // to the loaded messages.
            AiaChatMsgItems = new ObservableCollection<AIAChatMsgItem>(chatHistoryTable.GetHistory(item));
            chatRound=item.ChatRound;
            if (AiaChatMsgItems.Count > 0)
                updateChatScrollViewer();
            hidePresetChatList();
        }

        /// <summary>
        /// A scroll change that follows a wheel event turns auto-scroll off, so incoming text no
        /// longer pulls the view down. Scrolls made by code leave it on.
        /// </summary>
        private void LB_ChatList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (isMouseScrolling) 
            {
                isMouseScrolling = false;
                this.isTypingAutoScroll = false;
            }    
        }
    }
}
