/*
 * Hosts the cloud render panel: a combo box of cloud service types, a grid of example items for
 * the selected type, and a sub-module control chosen by the selected example. Selecting a type
 * rebuilds the examples and selects the first one. Selecting an example saves the positive prompt
 * text under the outgoing example, loads the matching cached sub-module, and restores the incoming
 * example's saved text or its default hint. doInit must run first to store the owning window,
 * which many handlers use. Loaded resets to the RoomSpaceDesign type, and a language change
 * rebuilds both lists while keeping each selection by name.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// WR_CloudService.xaml 的交互逻辑
    /// </summary>
    public partial class WR_CloudService : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by each bindable property setter below; the constructor makes the control its own
        /// DataContext, so XAML bindings to these properties listen to this event.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 为Service类型定义一个ObservableCollection
        private ObservableCollection<AIDesktopTools.DataItems.CloudServiceTypeItem> cloudServiceTypeItems = new ObservableCollection<AIDesktopTools.DataItems.CloudServiceTypeItem>();
        /// <summary>
        /// The setter notifies only when a different collection instance is assigned. The language
        /// refresh relies on this: it assigns a fresh collection so the bound combo box reloads its
        /// items.
        /// </summary>
        public ObservableCollection<AIDesktopTools.DataItems.CloudServiceTypeItem> CloudServiceTypeItems
        {
            get { return cloudServiceTypeItems; }
            set
            {
                if (value != cloudServiceTypeItems)
                {
                    cloudServiceTypeItems = value;
                    OnPropertyChanged("CloudServiceTypeItems");
                }
            }
        }

        // 为Example类型定义一个ObservableCollection
        private ObservableCollection<AIDesktopTools.DataItems.CloudExampleItem> cloudExampleItems = new ObservableCollection<AIDesktopTools.DataItems.CloudExampleItem>();
        /// <summary>
        /// Two update paths exist. initCloudExamples clears and refills this same instance, relying
        /// on ObservableCollection's own change events. RefreshCloudExamplesForLanguage assigns a
        /// new instance and relies on this setter's notification.
        /// </summary>
        public ObservableCollection<AIDesktopTools.DataItems.CloudExampleItem> CloudExampleItems
        {
            get { return cloudExampleItems; }
            set
            {
                if (cloudExampleItems != value)
                {
                    cloudExampleItems = value;
                    OnPropertyChanged("CloudExampleItems");
                }
            }
        }

        // 为 Example 定义一个double
        private double cloudExampleHeight { get; set; } = 300;
        /// <summary>
        /// Toggled between 300 (expanded) and 150 (collapsed) by the show-more handler and by
        /// setExamplesExpanded. It starts at 300, matching isExamplesShowMore starting as true.
        /// </summary>
        public double CloudExampleHeight
        {
            get { return cloudExampleHeight; }
            set
            {
                if (cloudExampleHeight != value)
                {
                    cloudExampleHeight = value;
                    OnPropertyChanged("CloudExampleHeight");
                }
            }
        }

        /// <summary>
        /// Maps an example name to its localized hint for the three examples that have one. Any
        /// other name, null or empty gives an empty string, which GetDefaultPrompt treats as a
        /// signal to fall back to the window's default prompt.
        /// </summary>
        private string GetExampleDefaultPrompt(string exampleName)
        {
            if (string.IsNullOrEmpty(exampleName))
            {
                return "";
            }

            if (exampleName.Equals(CloudExampleMaps.MaoPi))
            {
                return LanguageManager.GetString("Cloud_RenovationPromptHint");
            }

            // 自定义题块
            if (exampleName.Equals(CloudExampleMaps.TiKuai))
            {
                return LanguageManager.GetString("Cloud_TiKuaiPromptHint");
            }

            // 3D效果图高清出图
            if (exampleName.Equals(CloudExampleMaps.Render3DDetailed))
            {
                return LanguageManager.GetString("Cloud_Render3DPromptHint");
            }

            return "";
        }

        // 为子模块定义一个引用，用于导航到子模块
        private UserControl curSubModule { get; set; }
        /// <summary>
        /// Holds the sub-module control currently shown. loadSubModule sets it, and onModuleChanged
        /// then initializes whichever concrete type it holds.
        /// </summary>
        public UserControl CurSubModule
        {
            get { return curSubModule; }
            set
            {
                if (curSubModule != value)
                {
                    curSubModule = value;
                    OnPropertyChanged("CurSubModule");
                }
            }
        }

        /// <summary>
        /// Owning window, set once by doInit. Many handlers dereference it without a null check, so
        /// doInit must run before they fire.
        /// </summary>
        public WindowRender windowRender;
        /// <summary>
        /// Guards doInit, so repeated calls keep the first window reference and don't reload data.
        /// </summary>
        public bool isFirstInit = true;

        /// <summary>
        /// True while the example area is expanded; kept in step with CloudExampleHeight and the
        /// arrow icon.
        /// </summary>
        public bool isExamplesShowMore = true;

        // 当前的生图回调
        public bool isGening = false;
        public Action genCallback;

        // 当前的Cloud服务类型
        public string cloud_service_type = "";

        // 渲染配置文件
        string renderConfig;

        // 当前选择的云以图示例
        public CloudExampleItem curCloudExampleItem;

        // 当前选择的cloudservice类型
        private CloudServiceTypeItem curSelectedCloudServiceTypeItem;
        /// <summary>
        /// Set for the whole of a language refresh. It drops re-entrant LanguageChanged calls. It
        /// also makes CB_CloudTypes_SelectionChanged ignore the selection changes the refresh
        /// itself causes, so swapping the combo items doesn't reload examples or switch modules.
        /// </summary>
        private bool isLanguageRefreshing;
        /// <summary>
        /// Tracks whether OnLanguageChanged is attached. This lets doInit and Loaded both call
        /// EnsureLanguageSubscription without adding the handler twice, and lets Unloaded detach it
        /// only once.
        /// </summary>
        private bool languageSubscribed;

        // 缓存：每一种示例使用独立的提示词，避免互相覆盖
        private readonly Dictionary<string, string> examplePosPromptCache = new Dictionary<string, string>();

        // 管理所有子模块
        private Dictionary<string, UserControl> subModules = new Dictionary<string, UserControl>();
        /// <summary>
        /// Typed references to the cached sub-modules, filled by loadSubModule the first time each
        /// one is created. They stay null until then, which is why callers reach them with ?.
        /// </summary>
        private WR_CST_RoomSpaceDesign S_WR_CST_RoomSpaceDesign;
        private WR_CST_RSD_EmptyRoomNSoftDesign S_WR_CST_RSD_EmptyRoomNSoftDesign;
        private WR_CST_RSD_MaoPiAutoRender S_WR_CST_RSD_MaoPiAutoRender;
        private WR_CST_RSD_SuRender S_WR_CST_RSD_SuRender;
        private WR_CST_RSD_TiKuai S_WR_CST_RSD_TiKuai;

        /// <summary>
        /// The Unloaded hook pairs with the subscription made in doInit or Loaded, so the static
        /// LanguageChanged event stops referencing this control once it leaves the tree.
        /// </summary>
        public WR_CloudService()
        {
            InitializeComponent();
            DataContext = this;
            Unloaded += UserControl_Unloaded;
        }

        /// <summary>
        /// One-time setup: stores the window, fills the type list and the examples, then subscribes
        /// to language changes. Later calls return immediately.
        /// </summary>
        public void doInit(WindowRender windowRender)
        {
            if (!isFirstInit)
            {
                return;
            }
            // The window is assigned before initData because selecting the first combo item can
            // raise CB_CloudTypes_SelectionChanged, which uses windowRender.
            isFirstInit = false;
            this.windowRender = windowRender;

            initData();
            EnsureLanguageSubscription();
        }

        /// <summary>
        /// Because Loaded calls EnsureLanguageSubscription again, a control that is unloaded and
        /// later reloaded resubscribes.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (languageSubscribed)
            {
                LanguageManager.LanguageChanged -= OnLanguageChanged;
                languageSubscribed = false;
            }
        }

        /// <summary>
        /// Rebuilds the type list before the example list, because the example refresh reads
        /// curSelectedCloudServiceTypeItem and the type refresh updates it. It then refreshes the
        /// window tips for the selected type and calls RefreshLanguage on each sub-module created
        /// so far.
        /// </summary>
        private void OnLanguageChanged()
        {
            if (isLanguageRefreshing)
            {
                return;
            }

            // The flag is set before the work is queued and cleared in finally, so an exception
            // during the refresh still re-enables selection handling.
            isLanguageRefreshing = true;
            SysUtils.RunOnMain(() =>
            {
                try
                {
                    RefreshCloudServiceTypeItems();
                    RefreshCloudExamplesForLanguage();

                    // Prefers the combo's live selection and falls back to the remembered item
                    // when the combo is absent or has nothing selected.
                    var selectedCloudServiceType = CB_CloudTypes?.SelectedItem as CloudServiceTypeItem
                        ?? curSelectedCloudServiceTypeItem;
                    if (selectedCloudServiceType != null)
                    {
                        windowRender?.SetCloudServiceTypeTips(selectedCloudServiceType);
                    }

                    RefreshSubModulesLanguage();
                }
                finally
                {
                    isLanguageRefreshing = false;
                }
            });
        }

        private void EnsureLanguageSubscription()
        {
            if (!languageSubscribed)
            {
                LanguageManager.LanguageChanged += OnLanguageChanged;
                languageSubscribed = true;
            }
        }

        /// <summary>
        /// Keeps the selection by name across a language change. The name is read before the
        /// collection is replaced, because the old item objects are not in the new list. For
        /// example, if RoomSpaceDesign was selected, the new item with that Name is found and
        /// reselected; if no name matches, the first item is used. A null or empty source list
        /// leaves everything unchanged.
        /// </summary>
        private void RefreshCloudServiceTypeItems()
        {
            var latestTypeItems = CloudServiceTypeItem.GetCloudServiceTypeItems();
            if (latestTypeItems == null || latestTypeItems.Count == 0)
            {
                return;
            }

            string selectedName = (CB_CloudTypes?.SelectedItem as CloudServiceTypeItem)?.Name
                ?? curSelectedCloudServiceTypeItem?.Name
                ?? cloud_service_type;

            CloudServiceTypeItems = new ObservableCollection<CloudServiceTypeItem>(latestTypeItems);

            CloudServiceTypeItem matchingItem = null;
            if (!string.IsNullOrEmpty(selectedName))
            {
                matchingItem = CloudServiceTypeItems.FirstOrDefault(x => x.Name == selectedName);
            }

            if (matchingItem == null && CloudServiceTypeItems.Count > 0)
            {
                matchingItem = CloudServiceTypeItems[0];
            }

            if (CB_CloudTypes != null && matchingItem != null)
            {
                CB_CloudTypes.SelectedItem = matchingItem;
            }

            // If no item could be chosen, the previous selection is kept, so later fallbacks still
            // have a name.
            curSelectedCloudServiceTypeItem = matchingItem ?? curSelectedCloudServiceTypeItem;
            if (matchingItem != null)
            {
                cloud_service_type = matchingItem.Name;
            }
        }

        /// <summary>
        /// Resolves the type name from the remembered item, then the cached name, then
        /// RoomSpaceDesign. It rebuilds the examples so their titles are re-read in the new
        /// language, then marks the previously current example again by name, or the first one.
        /// </summary>
        private void RefreshCloudExamplesForLanguage()
        {
            var currentType = curSelectedCloudServiceTypeItem?.Name;
            if (string.IsNullOrEmpty(currentType))
            {
                currentType = cloud_service_type;
            }
            if (string.IsNullOrEmpty(currentType))
            {
                currentType = "RoomSpaceDesign";
            }

            var examples = CloudExampleMaps.getExamples(currentType);
            if (examples == null || examples.Count == 0)
            {
                return;
            }

            string selectedExampleName = curCloudExampleItem?.Name;

            // Each example dictionary must carry image, title, name and score keys; the indexer
            // throws KeyNotFoundException for a missing key.
            CloudExampleItems = new ObservableCollection<CloudExampleItem>(
                examples.Select(example => new CloudExampleItem(
                    example["image"],
                    example["title"],
                    example["name"],
                    example["score"])));

            if (CloudExampleItems.Count == 0)
            {
                return;
            }

            CloudExampleItem matchingItem = null;
            if (!string.IsNullOrEmpty(selectedExampleName))
            {
                matchingItem = CloudExampleItems.FirstOrDefault(x => x.Name == selectedExampleName);
            }

            if (matchingItem == null)
            {
                matchingItem = CloudExampleItems[0];
            }

            // Unlike setCloudExampleChecked, this only marks the item and updates
            // curCloudExampleItem. It does not save or restore prompts or load a sub-module, so a
            // language change leaves the prompt text and the shown sub-module as they are.
            matchingItem.setChecked(CloudExampleItems, true);
            curCloudExampleItem = matchingItem;
        }

        /// <summary>
        /// Only sub-modules created so far have a reference; ?. skips the rest.
        /// </summary>
        private void RefreshSubModulesLanguage()
        {
            S_WR_CST_RoomSpaceDesign?.RefreshLanguage();
            S_WR_CST_RSD_EmptyRoomNSoftDesign?.RefreshLanguage();
            S_WR_CST_RSD_MaoPiAutoRender?.RefreshLanguage();
            S_WR_CST_RSD_SuRender?.RefreshLanguage();
            S_WR_CST_RSD_TiKuai?.RefreshLanguage();
        }

        public void Dispose()
        {
            S_WR_CST_RoomSpaceDesign?.Dispose();
        }


        /// <summary>
        /// Caches the first type's name and selects it in the combo. It then loads examples with no
        /// type argument, so initCloudExamples uses RoomSpaceDesign.
        /// </summary>
        private void initData()
        {
            CloudServiceTypeItems = new ObservableCollection<CloudServiceTypeItem>(CloudServiceTypeItem.GetCloudServiceTypeItems());
            cloud_service_type = CloudServiceTypeItems[0].Name;
            CB_CloudTypes.SelectedIndex = 0;

            initCloudExamples();
        }

        // 获取combox对应的箭头元素
        private Image getCBArrowImageElement(string cbName)
        {
            Image img = null;
            if (cbName.Equals(CB_CloudTypes.Name)) img = Img_CloudTypesArrow;
            return img;
        }

        /// <summary>
        /// Both drop-down handlers find the arrow image by the sender's name, so another combo box
        /// sharing these handlers gets no icon change. The flag passed is true while the list is
        /// open and false once it closes.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            string cbName = (sender as ComboBox).Name;
            Image img = getCBArrowImageElement(cbName);
            if (img != null) img.Source = ModuleUtils.GetArrowImageDownUp(true);
        }
        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            string cbName = (sender as ComboBox).Name;
            Image img = getCBArrowImageElement(cbName);
            if (img != null) img.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        /// <summary>
        /// Clears and refills the existing collection instead of replacing it. It then routes the
        /// first example through setCloudExampleChecked, so prompt save and restore and the
        /// sub-module load happen as they do for a click. A null item falls back to
        /// RoomSpaceDesign.
        /// </summary>
        private void initCloudExamples(CloudServiceTypeItem _item = null)
        {
            string name = _item == null ? "" : _item.Name;
            name = (name.Length == 0) ? "RoomSpaceDesign" : name;
            List<Dictionary<string, string>> examples = CloudExampleMaps.getExamples(name);

            CloudExampleItems.Clear();
            for (int i = 0; i < examples.Count; i++)
            {
                Dictionary<string, string> _item2 = examples[i];
                CloudExampleItem item = new CloudExampleItem(_item2["image"], _item2["title"], _item2["name"], _item2["score"]);
                CloudExampleItems.Add(item);
            }
            if (CloudExampleItems.Count > 0) setCloudExampleChecked(CloudExampleItems[0]);
        }

        // 导出Render Config
        public void exportRenderConfig(string config_path)
        {
            File.WriteAllText(config_path + ".ini", renderConfig);
        }

        /// <summary>
        /// Reads the selected type by name; for RoomSpaceDesign it hands generation and the
        /// optional completion action to that sub-module.
        /// </summary>
        public void doGen(Action action = null)
        {
            string selectedName = (CB_CloudTypes.SelectedItem as CloudServiceTypeItem).Name;
            if (selectedName.Equals("RoomSpaceDesign")) S_WR_CST_RoomSpaceDesign.doGen(action);
        }


        // 增加父级模块的进度值
        public void incParentSimProgressVal()
        {
            // Resets the parent's per-step progress with a plain write, then bumps its step
            // counter with Interlocked.Increment, an atomic add.
            windowRender.sim_progress_sim_cur = 0;
            Interlocked.Increment(ref windowRender.sim_progress_step_cur);
        }

        public void startSimProgress()
        {
        }

        private void Img_CloudExampleItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The clicked image's DataContext is the bound example item; clicks on anything
            // without one are ignored.
            var image = sender as Image;
            if (image == null) return;
            var bindItem = image.DataContext as CloudExampleItem;
            if (bindItem == null) return;

            setCloudExampleChecked(bindItem);
        }

        public void setCloudExampleChecked(string name)
        {
            // 找到同名的cloudexampleitem
            CloudExampleItem _item = null;
            // A linear, exact and case-sensitive name match. An unknown name does nothing, so
            // asking for an example missing from the current list leaves the selection unchanged.
            foreach (CloudExampleItem _cItem in CloudExampleItems)
            {
                if (_cItem.Name.Equals(name))
                {
                    _item = _cItem;
                    break;
                }
            }
            if (_item != null) setCloudExampleChecked(_item);
        }

        public void setCloudExampleChecked(CloudExampleItem cloudExampleItem)
        {
            // 按“示例”保存/恢复提示词，避免不同示例共享同一输入混淆
            string previousExampleName = curCloudExampleItem?.Name;
            // Saves under the outgoing name before curCloudExampleItem changes; saving afterwards
            // would store the old text under the new example.
            SaveExamplePrompt(previousExampleName);

            // 保存当前滚动位置
            double? savedOffset = SV_Content?.VerticalOffset;

            cloudExampleItem.setChecked(CloudExampleItems, true);
            curCloudExampleItem = cloudExampleItem;
            var selectedType = CB_CloudTypes?.SelectedItem as CloudServiceTypeItem;
            // If the combo has items but nothing selected, the first type is selected so the
            // type-based branch below has a type. With no type at all, the method stops after
            // marking the item and skips the sub-module load and prompt restore.
            if (selectedType == null && CB_CloudTypes != null && CB_CloudTypes.SelectedIndex < 0 && CB_CloudTypes.Items.Count > 0)
            {
                CB_CloudTypes.SelectedIndex = 0;
                selectedType = CB_CloudTypes.SelectedItem as CloudServiceTypeItem;
            }
            if (selectedType == null) return;

            // Sub-modules are chosen by example name first, and EmptyRoomNSoftDesign and MaoPi
            // share one module. Only when no named example matches does the RoomSpaceDesign type
            // load the general design module. Each branch notifies the module after loading it.
            if (curCloudExampleItem.Name.Equals(CloudExampleMaps.EmptyRoomNSoftDesign) || curCloudExampleItem.Name.Equals(CloudExampleMaps.MaoPi))
            {
                loadSubModule("WR_CST_RSD_EmptyRoomNSoftDesign");
                S_WR_CST_RSD_EmptyRoomNSoftDesign?.OnCloudExampleItem_MouseDownEvent();
            }
            else if (curCloudExampleItem.Name.Equals(CloudExampleMaps.MaoPiAutoRender))
            {
                loadSubModule("WR_CST_RSD_MaoPiAutoRender");
                S_WR_CST_RSD_MaoPiAutoRender?.OnCloudExampleItem_MouseDownEvent();
            }
            else if (curCloudExampleItem.Name.Equals(CloudExampleMaps.SuRender))
            {
                loadSubModule("WR_CST_RSD_SuRender");
                S_WR_CST_RSD_SuRender?.OnCloudExampleItem_MouseDownEvent();
            }
            else if (curCloudExampleItem.Name.Equals(CloudExampleMaps.TiKuai))
            {
                loadSubModule("WR_CST_RSD_TiKuai");
                S_WR_CST_RSD_TiKuai?.OnCloudExampleItem_MouseDownEvent();
            }
            else if (selectedType.Name.Equals("RoomSpaceDesign"))
            {
                loadSubModule("WR_CST_RoomSpaceDesign");
                S_WR_CST_RoomSpaceDesign.OnCloudExampleItem_MouseDownEvent();
            }

            // 提示词按示例恢复（先保存旧示例，再恢复新示例）
            RestoreExamplePrompt(curCloudExampleItem?.Name);

            // 恢复滚动位置
            RestoreScrollOffset(savedOffset);
        }

        // 保存当前示例的提示词
        private void SaveExamplePrompt(string exampleName)
        {
            // Only real user text is cached. A placeholder neither overwrites nor removes an
            // earlier entry, so the last real text typed for an example survives. The stored value
            // is the untrimmed text.
            if (string.IsNullOrEmpty(exampleName) || windowRender?.TB_PosText == null) return;

            string currentText = windowRender.TB_PosText.Text ?? string.Empty;

            // 排除占位符文本，因为占位符不是用户输入
            if (IsValidUserPrompt(currentText, exampleName))
            {
                examplePosPromptCache[exampleName] = currentText;
            }
        }

        // 恢复示例的提示词
        private void RestoreExamplePrompt(string exampleName)
        {
            // Cached text is checked again here because the hint strings it is compared against
            // follow the current language. For example, text typed for TiKuai is cached when the
            // user leaves it and put back on return, while an example with no cache gets its hint
            // or the window default.
            if (string.IsNullOrEmpty(exampleName) || windowRender?.TB_PosText == null) return;

            string targetText;
            // 尝试恢复保存的提示词
            if (examplePosPromptCache.TryGetValue(exampleName, out targetText) &&
                IsValidUserPrompt(targetText, exampleName))
            {
                windowRender.TB_PosText.Text = targetText;
            }
            else
            {
                // 使用默认提示词：优先使用示例特定的提示词，然后使用窗口的默认提示词
                string defaultPrompt = GetDefaultPrompt(exampleName);
                windowRender.TB_PosText.Text = defaultPrompt;
            }
        }

        // 重置当前示例提示词到默认值
        public void ResetPromptToDefaultForCurrentExample(bool clearCache = true)
        {
            // With clearCache false, the cached text stays and returns on the next restore, while
            // the box shows the default for now.
            string exampleName = curCloudExampleItem?.Name;
            if (clearCache && !string.IsNullOrEmpty(exampleName))
            {
                examplePosPromptCache.Remove(exampleName);
            }

            string defaultPrompt = GetDefaultPrompt(exampleName);

            if (windowRender?.TB_PosText != null)
            {
                windowRender.TB_PosText.Text = defaultPrompt;
            }
        }

        // 判断是否为有效的用户输入（排除占位符和默认提示词）
        private bool IsValidUserPrompt(string text, string exampleName = null)
        {
            // Text counts as user input only if it is not blank and, once trimmed, equals none of
            // these: the window default prompt, any of the five localized hints in the current
            // language, or this example's own hint. All comparisons are exact and case-sensitive.
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string trimmedText = text.Trim();

            // 排除全局默认提示词
            if (!string.IsNullOrEmpty(windowRender?.defaultPosPrompt) &&
                trimmedText.Equals(windowRender.defaultPosPrompt))
            {
                return false;
            }

            // 排除所有可能的占位符示例（在多语言环境下，用户可能会看到不同语言的示例）
            string[] possiblePlaceholders =
            {
                LanguageManager.GetString("Cloud_Render3DPromptHint"),
                LanguageManager.GetString("Cloud_EnterPromptHint"),
                LanguageManager.GetString("Cloud_EnterContentHint"),
                LanguageManager.GetString("Cloud_RenovationPromptHint"),
                LanguageManager.GetString("Cloud_TiKuaiPromptHint")
            };

            foreach (string placeholder in possiblePlaceholders)
            {
                if (!string.IsNullOrEmpty(placeholder) && trimmedText.Equals(placeholder))
                {
                    return false;
                }
            }

            // 排除当前示例的 GetExampleDefaultPrompt（这些是空示例需要的默认提示词）
            string exampleDefaultPrompt = GetExampleDefaultPrompt(exampleName);
            if (!string.IsNullOrEmpty(exampleDefaultPrompt) && trimmedText.Equals(exampleDefaultPrompt))
            {
                return false;
            }

            return true;
        }

        // 获取示例的默认提示词
        private string GetDefaultPrompt(string exampleName)
        {
            // 优先使用示例特定的默认提示词（包括 3D效果重绘）
            if (!string.IsNullOrEmpty(exampleName))
            {
                // Example-specific hint first. For example, Render3DDetailed gets
                // Cloud_Render3DPromptHint, while an example without a hint, or a null name, falls
                // through to the window's defaultPosPrompt, and to empty if no window is set.
                string examplePrompt = GetExampleDefaultPrompt(exampleName);
                if (!string.IsNullOrEmpty(examplePrompt))
                {
                    return examplePrompt;
                }
            }

            // 最后使用全局默认提示词（对于没有特定提示词的示例）
            return windowRender?.defaultPosPrompt ?? string.Empty;
        }

        // 恢复滚动位置
        private void RestoreScrollOffset(double? offset)
        {
            if (!offset.HasValue || SV_Content == null) return;
            // Negative offsets become 0. The scroll is queued at Loaded priority so it runs after
            // the layout pass for the newly shown sub-module, when the content's extent reflects
            // it.
            double targetOffset = Math.Max(0, offset.Value);
            SV_Content.Dispatcher.BeginInvoke(
                (Action)(() => { SV_Content.ScrollToVerticalOffset(targetOffset); }),
                DispatcherPriority.Loaded);
        }

        // 控制example展开收起
        private void SP_ShowMore_Examples_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Flips between collapsed (150, down arrow) and expanded (300, up arrow), matching
            // setExamplesExpanded.
            if (isExamplesShowMore)
            {
                isExamplesShowMore = false;
                CloudExampleHeight = 150;
                Img_ShowExamplesMoreIcon.Source = ThemeUtils.getBitmapImage("thin_arrow_down_595959");
            }
            else
            {
                CloudExampleHeight = 300;
                isExamplesShowMore = true;
                Img_ShowExamplesMoreIcon.Source = ThemeUtils.getBitmapImage("thin_arrow_up_595959");
            }
        }

        // 使能通用prompt输入框
        public void enablePromotInput(bool isEnable, string placePosHolder = "", bool preserveText = false)
        {
            // Enables both prompt boxes. Unless preserveText is set, it then replaces the positive
            // text only when that text looks like a placeholder: empty, the window default, the
            // new placeholder, or the Render3D hint. For example, a box still showing the Render3D
            // hint is replaced by a passed TiKuai hint, while typed text stays. The negative box's
            // text is never changed.
            windowRender.TB_NegText.IsEnabled = isEnable;
            windowRender.TB_PosText.IsEnabled = isEnable;

            if (preserveText) return;

            // 选择示例后，如果文本框是空的或者是占位符，设置新的占位符
            string currentText = windowRender.TB_PosText.Text ?? "";
            // An empty placeholder argument becomes the window default prompt.
            if (string.IsNullOrEmpty(placePosHolder)) placePosHolder = windowRender.defaultPosPrompt;

            // 检查当前文本是否是占位符文本（示例默认值、全局默认值或渲染示例）
            bool isPlaceholderText = string.IsNullOrEmpty(currentText) ||
                                   currentText.Equals(windowRender.defaultPosPrompt) ||
                                   currentText.Equals(placePosHolder) ||
                                   currentText.Equals(LanguageManager.GetString("Cloud_Render3DPromptHint"));

            if (isPlaceholderText)
            {
                windowRender.TB_PosText.Text = placePosHolder;
            }
            // 如果文本框有内容且不是占位符，则保留用户输入的提示词
        }

        private void Img_BackSelectPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            windowRender.ShowAICloudRender(false);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Each load resubscribes, makes sure a type is selected, and resets to the
            // RoomSpaceDesign type with its Render3DDetailed example, so the control starts from
            // the default render example every time it is shown.
            EnsureLanguageSubscription();

            // 设置CB为第1个默认值
            // 进入后自动执行初始化操作
            if (CB_CloudTypes.SelectedIndex < 0) CB_CloudTypes.SelectedIndex = 0;
            // 默认值为效果图
            ResetToDefaultRender3DDetailed();

            // Expands the examples for RoomSpaceDesign, or when no type is remembered, and
            // collapses them for other types. If no sub-module is shown yet, the design module is
            // loaded here.
            if (CurSubModule != null)
            {
                // 如果当前设置子模块，则根据当前选择的模块来配置示例区域（包括 RoomSpaceDesign、MaoPiAutoRender、SuRender 等）
                if (curSelectedCloudServiceTypeItem == null || curSelectedCloudServiceTypeItem.Name.Equals("RoomSpaceDesign"))
                {
                    // RoomSpaceDesign 显示示例
                    setExamplesExpanded(true);
                }
                else
                {
                    // 其他模块默认隐藏示例
                    setExamplesExpanded(false);
                }
            }
            else
            {
                // 默认加载 RoomSpaceDesign（效果图表）
                if (curSelectedCloudServiceTypeItem == null || curSelectedCloudServiceTypeItem.Name.Equals("RoomSpaceDesign"))
                {
                    loadSubModule("WR_CST_RoomSpaceDesign");
                    setExamplesExpanded(true);
                }
            }

            // 如果是生图进度阶段，切换到生图进度阶段布局（如果图片已经生成了，就需要设置布局合适）
            if (windowRender != null)
            {
                // Uses the cloud layout when generated cloud images already exist and the default
                // layout otherwise, so returning mid-session shows existing results.
                if (windowRender.CloudGenImages.Count > 0)
                {
                    windowRender.switchImgPreviewLayout("cloud");
                }
                else
                {
                    windowRender.switchImgPreviewLayout("default");
                }
            }
        }

        private void CB_CloudTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the selection changes caused by a language refresh swapping the combo items.
            if (isLanguageRefreshing)
            {
                return;
            }

            var _item = (sender as ComboBox)?.SelectedItem as CloudServiceTypeItem;
            if (_item == null) return;


            // Arch items hand the window body to another component and return without touching
            // this control's type, examples or cached name.
            if (_item.FromArch)
            {
                // 设置当前的body为WR_CloudService_Arch
                windowRender.curSelectedCloudService = "WR_CloudService_Arch";
                windowRender.loadComponent(windowRender.curSelectedCloudService);
                windowRender.switchOpLayout(4);

                return;
            }


            // 保存当前选择的CloudServiceType
            curSelectedCloudServiceTypeItem = _item;

            // 初始化
            initCloudExamples(_item);

            // 设置默认提示词(窗口级别)：切换云类型
            windowRender.SetCloudServiceTypeTips(_item);

            // 缓存当前的cloud_service_type
            cloud_service_type = _item.Name;

            // 根据cloudService类型，判断是否隐藏Example
            if (_item.Name.Equals("RoomSpaceDesign")) setExamplesExpanded(true);
            else setExamplesExpanded(false);
        }

        // 默认设置为默认值：Render3DDetailed：效果图
        public void ResetToDefaultRender3DDetailed(bool selectExample = true)
        {
            // Assigning SelectedItem raises SelectionChanged when the item differs, which already
            // reloads examples. initCloudExamples is still called directly so the examples reload
            // even when the item was already selected and no event fires.
            var renderItem = CloudServiceTypeItems.FirstOrDefault(x => x.Name.Equals("RoomSpaceDesign"));
            if (renderItem != null)
            {
                if (CB_CloudTypes.SelectedItem != renderItem) CB_CloudTypes.SelectedItem = renderItem;
                curSelectedCloudServiceTypeItem = renderItem;
                initCloudExamples(renderItem);
            }

            // Then selects Render3DDetailed by name; if that example is not in the list, nothing
            // changes.
            if (selectExample)
            {
                // 选择cloudExample
                setCloudExampleChecked(CloudExampleMaps.Render3DDetailed);
            }
        }

        private void setExamplesExpanded(bool expanded)
        {
            if (expanded)
            {
                CloudExampleHeight = 300;
                isExamplesShowMore = true;
                Img_ShowExamplesMoreIcon.Source = ThemeUtils.getBitmapImage("thin_arrow_up_595959");
            }
            else
            {
                CloudExampleHeight = 150;
                isExamplesShowMore = false;
                Img_ShowExamplesMoreIcon.Source = ThemeUtils.getBitmapImage("thin_arrow_down_595959");
            }
        }

        private void TBL_Run_Tutorial_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the tutorial address from the app configuration in a browser.
            ProcessUtils.OpenBrowser(Config.get().TutorialUrl);
        }

        // 加载子模块
        public void loadSubModule(string subModuleName)
        {
            // Caches each sub-module by name, so switching back reuses the same instance and its
            // state. Both a cache hit and a new creation run onModuleChanged, so the module's
            // doInit runs on every switch. An unknown name leaves CurSubModule unchanged.
            if (string.IsNullOrEmpty(subModuleName)) return;

            if (subModules.ContainsKey(subModuleName))
            {
                CurSubModule = subModules[subModuleName];
                onModuleChanged();
                return;
            }

            UserControl subModule = null;
            if (subModuleName.Equals(typeof(WR_CST_RoomSpaceDesign).Name) || subModuleName.Equals("RoomSpaceDesign"))
            {
                var t_item = new WR_CST_RoomSpaceDesign();
                // The design module is stored under both names, so either one finds the same
                // instance.
                subModules["WR_CST_RoomSpaceDesign"] = t_item;
                subModules["RoomSpaceDesign"] = t_item;

                S_WR_CST_RoomSpaceDesign = t_item;
                subModule = t_item;
            }
            else if (subModuleName.Equals("WR_CST_RSD_EmptyRoomNSoftDesign"))
            {
                var t_item = new WR_CST_RSD_EmptyRoomNSoftDesign();
                subModules[subModuleName] = t_item;
                S_WR_CST_RSD_EmptyRoomNSoftDesign = t_item;
                subModule = t_item;
            }
            else if (subModuleName.Equals("WR_CST_RSD_MaoPiAutoRender"))
            {
                var t_item = new WR_CST_RSD_MaoPiAutoRender();
                subModules[subModuleName] = t_item;
                S_WR_CST_RSD_MaoPiAutoRender = t_item;
                subModule = t_item;
            }
            else if (subModuleName.Equals("WR_CST_RSD_SuRender"))
            {
                var t_item = new WR_CST_RSD_SuRender();
                subModules[subModuleName] = t_item;
                S_WR_CST_RSD_SuRender = t_item;
                subModule = t_item;
            }
            else if(subModuleName.Equals("WR_CST_RSD_TiKuai"))
            {
                var t_item = new WR_CST_RSD_TiKuai();
                subModules[subModuleName] = t_item;
                S_WR_CST_RSD_TiKuai = t_item;
                subModule = t_item;
            }

            if (subModule != null)
            {
                CurSubModule = subModule;
                onModuleChanged();
            }
        }

        private void onModuleChanged()
        {
            // Dispatches on the concrete type to call that sub-module's doInit with this control
            // as its parent. A new sub-module type needs a branch here as well as in
            // loadSubModule.
            if (CurSubModule is WR_CST_RoomSpaceDesign t_renderDesign)
            {
                t_renderDesign.doInit(this);
            }
            else if (CurSubModule is WR_CST_RSD_EmptyRoomNSoftDesign t_emptyRoomDesign)
            {
                t_emptyRoomDesign.doInit(this);
            }
            else if (CurSubModule is WR_CST_RSD_MaoPiAutoRender t_maoPiAutoRender)
            {
                t_maoPiAutoRender.doInit(this);
            }
            else if (CurSubModule is WR_CST_RSD_SuRender t_suRender)
            {
                t_suRender.doInit(this);
            }
            else if (CurSubModule is WR_CST_RSD_TiKuai t_tiKuai)
            {
                t_tiKuai.doInit(this);
            }
        }
    }
}
