/*
 * Hosts the architecture branch of cloud rendering as a WPF control: a combo box of cloud service
 * types, a list of example items and a hosted sub-module exposed through CurSubModule. doInit must
 * be called with the parent WindowRender before handlers that use windowRender run; it loads the
 * type and example lists and subscribes to language changes, which Unloaded removes again.
 * Choosing a type either hands control back to the parent for non-architecture types or loads the
 * matching sub-module and its examples. Choosing an example asks the ArchPlanDesign sub-module to
 * switch its inner module. Generation is delegated to that sub-module, while startSimProgress
 * advances the parent's simulated progress on a background task until isGening is cleared.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;

using AIDesktopTools.Utils;
using AIDesktopTools.DataItems;

namespace AIDesktopTools.Modules.Components
{
   public partial class WR_CloudService_Arch : UserControl, INotifyPropertyChanged, IComponentConnector
    {
        /// <summary>
        /// Raised by OnPropertyChanged so bindings against this control pick up replaced
        /// collections, the examples height and the current sub-module.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        
        /// <summary>
        /// Bound list of service types. The setter notifies only when a different collection
        /// instance is assigned, which is why RefreshCloudServiceTypeItems replaces the whole
        /// collection instead of editing it.
        /// </summary>
        public ObservableCollection<CloudServiceTypeItem> CloudServiceTypeItems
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

        /// <summary>
        /// Example items shown in the examples panel, with the same reference check as
        /// CloudServiceTypeItems. initCloudExamples refills the existing instance, while the
        /// language refresh assigns a new one.
        /// </summary>
        public ObservableCollection<CloudExampleItem> CloudExampleItems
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

        /// <summary>
        /// Height of the examples area, switched between 150 when collapsed and 300 when expanded.
        /// It starts at 300 from the backing initializer until Loaded collapses it.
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

        private UserControl curSubModule { get; set; }
        /// <summary>
        /// The sub-module currently displayed. loadSubModule sets it from the subModules cache, and
        /// loadSubModuleForExample reads it to forward example clicks.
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
        /// Guards doInit so that windowRender is captured and the data is loaded only on the first
        /// call.
        /// </summary>
        public bool isFirstInit = true;
        public WindowRender windowRender;
        /// <summary>
        /// Name of the active service type. It is the last fallback when neither the combo
        /// selection nor the remembered item gives a name.
        /// </summary>
        public String cloud_service_type = "";

        public bool isExamplesShowMore = false;

        private ObservableCollection<CloudServiceTypeItem> cloudServiceTypeItems = new ObservableCollection<CloudServiceTypeItem>();
        private ObservableCollection<CloudExampleItem> cloudExampleItems = new ObservableCollection<CloudExampleItem>();
        private double cloudExampleHeight { get; set; } = 300;

        /// <summary>
        /// While true, the loop started by startSimProgress keeps running; ResetGeningState clears
        /// it.
        /// </summary>
        public bool isGening = false;
        public Action genCallback = null;

        private String renderConfig;
        public CloudExampleItem curCloudExampleItem = null;

        /// <summary>
        /// Cache of created sub-modules keyed by name. WR_CST_ArchPlanDesign is stored under both
        /// its type name and "ArchPlanDesign", so either key returns the same instance.
        /// </summary>
        private Dictionary<string, UserControl> subModules = new Dictionary<string, UserControl>();
        /// <summary>
        /// Stays null until loadSubModule creates the design module; loadSubModuleForExample and
        /// RefreshSubModulesLanguage do nothing while it is null.
        /// </summary>
        private WR_CST_ArchPlanDesign S_WR_CST_ArchPlanDesign;
        private CloudServiceTypeItem curSelectedCloudServiceTypeItem;
        /// <summary>
        /// Set while a language refresh runs, so nested language events and the SelectionChanged
        /// raised by reselecting the combo item are ignored.
        /// </summary>
        private bool isLanguageRefreshing = false;
        /// <summary>
        /// Tracks whether OnLanguageChanged is attached, so doInit and Loaded can both call
        /// EnsureLanguageSubscription without subscribing twice.
        /// </summary>
        private bool languageSubscribed = false;

        public WR_CloudService_Arch()
        {
            InitializeComponent();
            // The control binds to itself. Unloaded detaches the language handler, and Loaded
            // attaches it again if the control comes back.
            DataContext = this;
            Unloaded += UserControl_Unloaded;
        }

        public void doInit(WindowRender windowRender)
        {
            // Later calls return at once, even when they pass a different windowRender.
            if (!isFirstInit) return;
            isFirstInit = false;

            // Assigned before initData because setting the combo selection there can raise
            // CB_CloudTypes_SelectionChanged, which dereferences windowRender.
            this.windowRender = windowRender;

            initData();
            EnsureLanguageSubscription();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (languageSubscribed)
            {
                LanguageManager.LanguageChanged -= OnLanguageChanged;
                languageSubscribed = false;
            }
        }

        /// <summary>
        /// Reloads the type list, then the examples for the chosen type, updates the parent's tips
        /// for the selected type and lets the design sub-module relabel itself. The flag is set
        /// before the work is handed to SysUtils.RunOnMain, so language events that arrive
        /// meanwhile are dropped; finally clears it even when a step throws.
        /// </summary>
        private void OnLanguageChanged()
        {
            if (isLanguageRefreshing) return;
            isLanguageRefreshing = true;
            SysUtils.RunOnMain(() =>
            {
                try
                {
                    RefreshCloudServiceTypeItems();
                    RefreshCloudExamplesForLanguage();
                    // Prefers the combo's live selection and falls back to the remembered item
                    // when the combo has none.
                    var selectedItem = (CB_CloudTypes?.SelectedItem as CloudServiceTypeItem) ?? curSelectedCloudServiceTypeItem;
                    if (selectedItem != null)
                    {
                        windowRender?.SetCloudServiceTypeTips(selectedItem);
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
        /// Reloads the type items and restores the previous selection by Name, because the reloaded
        /// items are new objects. For example, if "ArchPlanDesign" was selected and is still in the
        /// new list, it is selected again; if it is gone, the first item is chosen. A null or empty
        /// result leaves the current list untouched.
        /// </summary>
        private void RefreshCloudServiceTypeItems()
        {
            List<CloudServiceTypeItem> loadedItems = CloudServiceTypeItem.GetCloudServiceTypeItems();
            if (loadedItems == null || loadedItems.Count == 0) return;

            // Captured before the collection is replaced, since a new ItemsSource can clear the
            // combo's selection.
            string selectedName = (CB_CloudTypes?.SelectedItem as CloudServiceTypeItem)?.Name
                ?? curSelectedCloudServiceTypeItem?.Name
                ?? cloud_service_type;

            CloudServiceTypeItems = new ObservableCollection<CloudServiceTypeItem>(loadedItems);

            CloudServiceTypeItem targetItem = null;
            if (!string.IsNullOrEmpty(selectedName))
            {
                targetItem = CloudServiceTypeItems.FirstOrDefault(x => x.Name == selectedName);
            }
            if (targetItem == null && CloudServiceTypeItems.Count > 0)
            {
                targetItem = CloudServiceTypeItems[0];
            }

            if (CB_CloudTypes != null && targetItem != null)
            {
                // Runs while isLanguageRefreshing is true, so the SelectionChanged it raises does
                // not reload the sub-module or the examples.
                CB_CloudTypes.SelectedItem = targetItem;
            }
            curSelectedCloudServiceTypeItem = targetItem ?? curSelectedCloudServiceTypeItem;
            if (targetItem != null)
            {
                cloud_service_type = targetItem.Name;
            }
        }

        /// <summary>
        /// Picks the service type from the remembered item, then cloud_service_type, then
        /// "ArchPlanDesign". It rebuilds the examples, keeps the previously chosen example by Name
        /// or else takes the first, and reruns loadSubModuleForExample so the sub-module matches
        /// the selection.
        /// </summary>
        private void RefreshCloudExamplesForLanguage()
        {
            string serviceType = curSelectedCloudServiceTypeItem?.Name;
            if (string.IsNullOrEmpty(serviceType))
            {
                serviceType = cloud_service_type;
            }
            if (string.IsNullOrEmpty(serviceType))
            {
                serviceType = "ArchPlanDesign";
            }

            var examples = CloudExampleArchMaps.getExamples(serviceType);
            // A null or empty result keeps the old examples and the current selection.
            if (examples == null || examples.Count == 0) return;

            string selectedName = curCloudExampleItem?.Name;
            CloudExampleItems = new ObservableCollection<CloudExampleItem>(
                examples.Select(example => new CloudExampleItem(
                    example["image"],
                    example["title"],
                    example["name"],
                    example["score"]
                ))
            );

            if (CloudExampleItems.Count == 0) return;

            CloudExampleItem targetExample = null;
            if (!string.IsNullOrEmpty(selectedName))
            {
                targetExample = CloudExampleItems.FirstOrDefault(x => x.Name == selectedName);
            }
            if (targetExample == null)
            {
                targetExample = CloudExampleItems[0];
            }

            targetExample.setChecked(CloudExampleItems, true);
            curCloudExampleItem = targetExample;
            loadSubModuleForExample(curCloudExampleItem);
        }

        private void RefreshSubModulesLanguage()
        {
            S_WR_CST_ArchPlanDesign?.RefreshLanguage();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Prefers "ArchPlanDesign" as the initial type. Otherwise it takes the first entry, or
        /// leaves no selection and an empty type name when the list is empty.
        /// </summary>
        private void initData()
        {
            CloudServiceTypeItems = new ObservableCollection<CloudServiceTypeItem>(CloudServiceTypeItem.GetCloudServiceTypeItems());
            var firstItem = CloudServiceTypeItems.FirstOrDefault(x => x.Name.Equals("ArchPlanDesign"));
            if (firstItem != null)
            {
                CB_CloudTypes.SelectedItem = firstItem;
                curSelectedCloudServiceTypeItem = firstItem;
                cloud_service_type = firstItem.Name;
            }
            else
            {
                cloud_service_type = CloudServiceTypeItems.Count > 0 ? CloudServiceTypeItems[0].Name : "";
                CB_CloudTypes.SelectedIndex = CloudServiceTypeItems.Count > 0 ? 0 : -1;
            }

            // Called without an argument, so it loads the "ArchPlanDesign" examples whichever type
            // the branch above selected.
            initCloudExamples();
        }

        /// <summary>
        /// Maps a combo box name to its arrow image. Only CB_CloudTypes has one; any other name
        /// gives null, and the drop-down handlers then skip it.
        /// </summary>
        private Image getCBArrowImageElement(String cbName)
        {
            Image imgArrow = null;
            if (cbName.Equals(CB_CloudTypes.Name)) imgArrow = Img_CloudTypesArrow;
            return imgArrow;
        }


        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            Image imgArrow = getCBArrowImageElement(cb.Name);
            if (imgArrow != null)
            {
                // Shows the arrow for the opened state; CB_DropDownClosed passes false to switch
                // it back.
                imgArrow.Source = ModuleUtils.GetArrowImageDownUp(true);
            }
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            Image imgArrow = getCBArrowImageElement(cb.Name);
            if (imgArrow != null)
            {
                imgArrow.Source = ModuleUtils.GetArrowImageDownUp(false);
            }
        }

        // 初始化所有渲染示例
        private void initCloudExamples(String cloud_service_type = "")
        {
            // An empty argument defaults to "ArchPlanDesign". Unlike the language refresh, this
            // clears and refills the existing collection and always selects the first example.
            // Each dictionary needs the image, title, name and score keys, or its indexer throws
            // KeyNotFoundException.
            cloud_service_type = cloud_service_type.Length == 0 ? "ArchPlanDesign" : cloud_service_type;
            List<Dictionary<String, String>> examples = CloudExampleArchMaps.getExamples(cloud_service_type);

            CloudExampleItems.Clear();
            for (int i = 0; i < examples.Count; i++)
            {

                Dictionary<String, String> example = examples[i];
                CloudExampleItem itemModel = new CloudExampleItem(
                    example["image"],
                    example["title"],
                    example["name"],
                    example["score"]
                );
                CloudExampleItems.Add(itemModel);
            }

            // 选中第一个案例
            if (CloudExampleItems.Count > 0)
            {
                CloudExampleItems[0].setChecked(CloudExampleItems, true);
                curCloudExampleItem = CloudExampleItems[0];

                // 立即预加载对应示例的子模块，确保UI状态同步
                loadSubModuleForExample(curCloudExampleItem);
            }
        }

        // 根据示例项加载对应的子模块
        private void loadSubModuleForExample(CloudExampleItem exampleItem)
        {
            // Does nothing until the design sub-module exists. For example, FormRefine and
            // MatRefine examples both load "WR_CST_APD_FormRefine", HighModRender loads
            // "WR_CST_APD_HighModRender", and any other name leaves the inner module unchanged.
            if (exampleItem == null || S_WR_CST_ArchPlanDesign == null) return;

            if (exampleItem.Name.Equals(CloudExampleArchMaps.FormRefine) || exampleItem.Name.Equals(CloudExampleArchMaps.MatRefine))
            {
                S_WR_CST_ArchPlanDesign.loadSubModule("WR_CST_APD_FormRefine");
            }
            else if (exampleItem.Name.Equals(CloudExampleArchMaps.HighModRender))
            {
                S_WR_CST_ArchPlanDesign.loadSubModule("WR_CST_APD_HighModRender");
            }

            // 调用子模块的状态更新方法
            if (CurSubModule is WR_CST_APD_FormRefine formRefineModule)
            {
                // The notification goes only to a CurSubModule of one of these two types; with any
                // other sub-module nothing is forwarded.
                formRefineModule.OnCloudExampleItem_MouseDownEvent();
            }
            else if (CurSubModule is WR_CST_APD_HighModRender highModRenderModule)
            {
                highModRenderModule.OnCloudExampleItem_MouseDownEvent();
            }
        }


        // 导出渲染配置文件
        public void exportRenderConfig(String config_path)
        {
            // Appends ".ini" to the given path, so "out/plan" becomes "out/plan.ini".
            // File.WriteAllText overwrites any existing file.
            File.WriteAllText(config_path + ".ini", renderConfig);
        }



        // 开始生成方案
        public void doGen(Action action = null)
        {
            // Generation is forwarded only when "ArchPlanDesign" is selected; for other types
            // nothing happens and the action is never invoked.
            if (((CloudServiceTypeItem)CB_CloudTypes.SelectedItem).Name.Equals("ArchPlanDesign"))
            {

                S_WR_CST_ArchPlanDesign.doGen(action);
            }
        }

        /// <summary>
        /// Moves the parent to the next progress step. It resets the simulated fraction within the
        /// step to 0 and increments the step counter atomically through Interlocked.
        /// </summary>
        public void incParentSimProgressVal()
        {
            windowRender.sim_progress_sim_cur = 0;
            Interlocked.Increment(ref windowRender.sim_progress_step_cur);
        }

        /// <summary>
        /// The caller must set isGening to true first, or the loop exits at once. Every second,
        /// while the parent's curProgress is below 95, it adds 0.002 to the simulated fraction, so
        /// 100 seconds add 0.2. After 300 seconds it queues ResetGeningState and a notice on the
        /// main thread and then stops.
        /// </summary>
        public void startSimProgress()
        {
            Task.Run(() =>
            {
                var startTime = DateTime.Now;

                while (isGening)
                {
                    // 防止卡死 - 超过5分钟自动重置
                    if ((DateTime.Now - startTime).TotalSeconds > 300)
                    {
                        System.Diagnostics.Trace.WriteLine("⚠️ WR_CloudService_Arch: startSimProgress 检测到超时");

                        SysUtils.RunOnMain(() =>
                        {
                            ResetGeningState();
                            MessageBoxUtils.Info("任务超时，已自动取消");
                        });
                        break;
                    }

                    if (windowRender.curProgress < 95)
                    {
                        windowRender.sim_progress_sim_cur += 0.002;
                    }
                    Thread.Sleep(1000);
                }
            });
        }

        /// <summary>
        /// 强制重置生成状态 - 用于异常恢复
        /// </summary>
        public void ResetGeningState()
        {
            // Clearing the flag ends the progress loop on its next check, within about a second.
            // The parent is then asked to reset with an empty string.
            isGening = false;
            windowRender?.ResetGenerationState("");
            System.Diagnostics.Trace.WriteLine("✓ WR_CloudService_Arch: 状态已重置");
        }


        /// <summary>
        /// 外部调用：根据示例名称选中对应的案例
        /// </summary>
        public void SelectCloudExample(string exampleName)
        {
            // Matches by exact Name; an unknown name leaves the selection unchanged. The
            // sub-module is updated only when the selected type is "ArchPlanDesign", and a null
            // combo selection skips that step.
            CloudExampleItem targetItem = CloudExampleItems.FirstOrDefault(x => x.Name.Equals(exampleName));
            if (targetItem == null) return;

            targetItem.setChecked(CloudExampleItems, true);
            curCloudExampleItem = targetItem;

            // 立即加载子模块，确保UI状态同步
            CloudServiceTypeItem item = (CloudServiceTypeItem)CB_CloudTypes.SelectedItem;
            if (item != null && item.Name.Equals("ArchPlanDesign"))
            {
                loadSubModuleForExample(curCloudExampleItem);
            }
        }

        // 案例项鼠标点击事件
        private void Img_CloudExampleItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Expects the clicked Image's DataContext to be a CloudExampleItem; any other sender
            // or context is ignored.
            Image img = sender as Image;
            if (img == null) return;
            CloudExampleItem itemModel = img.DataContext as CloudExampleItem;
            if (itemModel == null) return;

            // 更新选中状态
            itemModel.setChecked(CloudExampleItems, true);
            curCloudExampleItem = itemModel;

            // 根据选中的案例类型加载对应的子模块
            CloudServiceTypeItem item = (CloudServiceTypeItem)CB_CloudTypes.SelectedItem;
            if (item.Name.Equals("ArchPlanDesign"))
            {
                loadSubModuleForExample(curCloudExampleItem);
            }
        }


        // 展开/收起 更多列表
        private void SP_ShowMore_Examples_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            // Toggles between collapsed (150, down arrow) and expanded (300, up arrow). These are
            // the same two states that setExamplesExpanded sets.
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

        // 隐藏 AI渲染界面
        private void Img_BackSelectPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            windowRender.ShowAICloudRender(false);

        }



        // 设置提示词框是否可用
        public void enablePromotInput(Boolean isEnable, String placePosHolder = "")
        {

            // Enables or disables both of the parent's prompt boxes and always overwrites the
            // positive text. An empty argument substitutes the parent's defaultPosPrompt.
            windowRender.TB_NegText.IsEnabled = isEnable;
            windowRender.TB_PosText.IsEnabled = isEnable;

            if (placePosHolder.Length == 0) placePosHolder = windowRender.defaultPosPrompt;
            windowRender.TB_PosText.Text = placePosHolder;
        }


        /*****************
         * 公共事件
         *****************/
        // 首次加载
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // If nothing is selected yet, prefers "ArchPlanDesign", otherwise the first item. The
            // design module is loaded when no type is remembered or the remembered one is
            // "ArchPlanDesign". The examples are then collapsed, and the parent uses the "cloud"
            // preview layout when it already has generated cloud images, otherwise "default".
            EnsureLanguageSubscription();
            if (CB_CloudTypes.SelectedIndex < 0)
            {
                var firstItem = CloudServiceTypeItems.FirstOrDefault(x => x.Name.Equals("ArchPlanDesign"));
                if (firstItem != null)
                {
                    CB_CloudTypes.SelectedItem = firstItem;
                }
                else if (CB_CloudTypes.Items.Count > 0)
                {
                    CB_CloudTypes.SelectedIndex = 0;
                }
            }

            if (curSelectedCloudServiceTypeItem == null || curSelectedCloudServiceTypeItem.Name.Equals("ArchPlanDesign"))
            {
                loadSubModule(typeof(WR_CST_ArchPlanDesign).Name);
            }

            setExamplesExpanded(false);

            // Without windowRender, which doInit supplies, the layout switch is skipped.
            if (windowRender == null) return;

            if (windowRender.CloudGenImages.Count > 0)
            {
                windowRender.switchImgPreviewLayout("cloud");
            }
            else
            {
                windowRender.switchImgPreviewLayout("default");
            }
        }


        // 云服务大类发生改变
        private void CB_CloudTypes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored during a language refresh, where the selection is set from code.
            // Non-architecture types (FromArch false) hand over to the parent's WR_CloudService
            // component and operation layout 0, leaving this control's fields unchanged.
            // Architecture types record the selection, load the sub-module named after the type,
            // rebuild its examples, update the parent's tips and collapse the list.
            if (isLanguageRefreshing) return;

            ComboBox cb = (ComboBox)sender;
            CloudServiceTypeItem cloudServiceTypeItem = (CloudServiceTypeItem)cb.SelectedItem;

            // 云服务类型不属于建筑云服务，则加载原渲染界面
            if (!cloudServiceTypeItem.FromArch)
            {
                windowRender.curSelectedCloudService = typeof(WR_CloudService).Name;
                windowRender.loadComponent(windowRender.curSelectedCloudService);
                windowRender.switchOpLayout(0);
                return;
            }

            curSelectedCloudServiceTypeItem = cloudServiceTypeItem;
            cloud_service_type = cloudServiceTypeItem.Name;

            // loadSubModule can create only the design module, so another uncached type name
            // leaves CurSubModule as it was.
            loadSubModule(cloudServiceTypeItem.Name);
            initCloudExamples(cloudServiceTypeItem.Name);
            windowRender.SetCloudServiceTypeTips(cloudServiceTypeItem);
            setExamplesExpanded(false);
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

        // 生图帮助文档
        private void TBL_Run_Tutorial_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Opens the tutorial address from the application config in the browser.
            ProcessUtils.OpenBrowser(Config.get().TutorialUrl);
        }



        // 加载子模块
        public void loadSubModule(String subModuleName)
        {

            // A cached name just shows that module again. An uncached name creates a module only
            // for the two design-module keys, and both keys are cached together. onModuleChanged
            // then passes this control to the design module's doInit every time it is shown,
            // whether cached or new.
            if (string.IsNullOrEmpty(subModuleName)) return;

            // 已经加载过，直接显示
            if (subModules.ContainsKey(subModuleName))
            {
                CurSubModule = subModules[subModuleName];
                onModuleChanged();
                return;
            }


            UserControl subModule = null;

            // 建筑方案设计
            if (subModuleName.Equals(typeof(WR_CST_ArchPlanDesign).Name) || subModuleName.Equals("ArchPlanDesign"))
            {
                WR_CST_ArchPlanDesign m = new WR_CST_ArchPlanDesign();
                subModules[typeof(WR_CST_ArchPlanDesign).Name] = m;
                subModules["ArchPlanDesign"] = m;
                S_WR_CST_ArchPlanDesign = m;
                subModule = m;
            }

            if (subModule != null)
            {
                CurSubModule = subModule;
                onModuleChanged();
            }
        }

        private void onModuleChanged()
        {
            if (CurSubModule is WR_CST_ArchPlanDesign a)
            {
                a.doInit(this);
            }
        }

    }
}
