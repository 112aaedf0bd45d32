/*
 * Hosts a set of image-to-3D generation panels behind one shared upload area and one shared pair
 * of Generate and Save buttons. A service list fills the combo box and the function sidebar, and
 * picking an entry loads that entry's panel. Each panel is created on first use, cached under its
 * type name and shown alone in the container. Lifecycle calls such as activate, pause and stop
 * reach panels by reflection. Generate and Save are routed to the active panel by name. doInit
 * must run first: it stores the main window, enables component initialisation and builds the
 * service list.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Modules;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Threading;
using AIDesktopTools.Extends;
using System.IO;

namespace AIDesktopTools.Modules
{
    /// <summary>
    /// ThreeDModel.xaml 的交互逻辑
    /// </summary>
    public partial class ThreeDModel : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Tracks whether the parameter column window is open; toggleColWindowStatus flips it and
        /// passes the new value to the main window.
        /// </summary>
        bool isColWindowOpen = false;
        MainWindow mainWindow;
        /// <summary>
        /// The service entry most recently chosen, set by the combo box selection handler and by
        /// the api-name overload of switchThreeDModelServer.
        /// </summary>
        ThreeDModelServerData threeDModelServerData;
        // 功能列表侧边栏
        private FunctionListSidebar functionSidebar;
        /// <summary>
        /// The record last passed to loadHistoryModel, stored before the matching panel is loaded
        /// and asked to reload.
        /// </summary>
        public HistoryModelItem historyModelItem;

        /// <summary>
        /// Each C_ property holds the single instance that loadComponent creates for its type; it
        /// stays null until that service is first loaded.
        /// </summary>
        private TDM_Tripo3D _c_TDM_Tripo3D;
        public TDM_Tripo3D C_TDM_Tripo3D
        {
            get { return _c_TDM_Tripo3D; }
            set { _c_TDM_Tripo3D = value; }
        }
        private TDM_ReplicateMesh _c_TDM_ReplicateMesh;
        public TDM_ReplicateMesh C_TDM_ReplicateMesh
        {
            get { return _c_TDM_ReplicateMesh; }
            set { _c_TDM_ReplicateMesh = value; }
        }
        private TDM_StableFast3D _c_TDM_StableFast3d;
        public TDM_StableFast3D C_TDM_StableFast3D
        {
            get { return _c_TDM_StableFast3d; }
            set { _c_TDM_StableFast3d = value; }
        }

        private TDM_GenHistory _c_TDM_GenHistory;
        public TDM_GenHistory C_TDM_GenHistory
        {
            get { return _c_TDM_GenHistory; }
            set { _c_TDM_GenHistory = value; }
        }

        private TDM_Runpod _c_TDM_Runpod;
        public TDM_Runpod C_TDM_Runpod
        {
            get { return _c_TDM_Runpod; }
            set { _c_TDM_Runpod = value; }
        }

        private TDM_FalSamBody _c_TDM_FalSamBody;
        public TDM_FalSamBody C_TDM_FalSamBody
        {
            get { return _c_TDM_FalSamBody; }
            set { _c_TDM_FalSamBody = value; }
        }
        private TDM_FalTrellis _c_TDM_FalTrellis;
        public TDM_FalTrellis C_TDM_FalTrellis
        {
            get { return _c_TDM_FalTrellis; }
            set { _c_TDM_FalTrellis = value; }
        }
        private TDM_FalTrellis2 _c_TDM_FalTrellis2;
        public TDM_FalTrellis2 C_TDM_FalTrellis2
        {
            get { return _c_TDM_FalTrellis2; }
            set { _c_TDM_FalTrellis2 = value; }
        }

        private TDM_HunyuanTurbo _c_TDM_HunyuanTurbo;
        public TDM_HunyuanTurbo C_TDM_HunyuanTurbo
        {
            get { return _c_TDM_HunyuanTurbo; }
            set { _c_TDM_HunyuanTurbo = value; }
        }

        private TDM_FalTrellisMulti _c_TDM_FalTrellisMulti;
        public TDM_FalTrellisMulti C_TDM_FalTrellisMulti
        {
            get { return _c_TDM_FalTrellisMulti; }
            set { _c_TDM_FalTrellisMulti = value; }
        }

        private TDM_ObjMultiView _c_TDM_ObjMultiView;
        public TDM_ObjMultiView C_TDM_ObjMultiView
        {
            get { return _c_TDM_ObjMultiView; }
            set { _c_TDM_ObjMultiView = value; }
        }

        private TDM_MultiObjects _c_TDM_MultiObjects;
        public TDM_MultiObjects C_TDM_MultiObjects
        {
            get { return _c_TDM_MultiObjects; }
            set { _c_TDM_MultiObjects = value; }
        }

        /// <summary>
        /// The panel currently shown in CC_Container; the history panel never becomes current
        /// because it goes to the main window's column area.
        /// </summary>
        private UserControl currentComponent;

        /// <summary>
        /// The setter does nothing when the same control is assigned, so lifecycle work runs only
        /// on a real switch; on a change it raises PropertyChanged and then OnComponentChanged,
        /// which initialises and activates the new panel.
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
        /// Raises PropertyChanged with the given name so bindings on this control refresh.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Wraps the public collection field; replacing the collection raises a notification, while
        /// Clear and Add inside initThreeDModelServerDataItems rely on the collection's own change
        /// events.
        /// </summary>
        public ObservableCollection<ThreeDModelServerData> ThreeDModelServerDataItems
        {
            get { return threeDModelServerDataItems; }
            set
            {
                threeDModelServerDataItems = value;
                OnPropertyChanged(nameof(ThreeDModelServerDataItems)); // 发送属性更改通知
            }
        }
        /// <summary>
        /// Path of the image used by every single-image service; empty means nothing is selected,
        /// and File.Exists on it guards generation.
        /// </summary>
        private String selected_upfile = "";

        /// <summary>
        /// Type name of the active panel, used as the dispatch key for Generate and Save;
        /// loadComponent sets it for every panel except the history one.
        /// </summary>
        private String curComponent = "";
        /// <summary>
        /// True until the first doInit finishes, so the service list, the language subscription and
        /// the first panel switch are set up only once.
        /// </summary>
        private bool isFirstInit = true;
        // 多图上传
        private string[] multiImagePaths = new string[4];
        // 多物体建模
        private string multiObjImagePath = "";

        /// <summary>
        /// Cache of created panels keyed by type name, so switching back to a service reuses its
        /// existing control and its state.
        /// </summary>
        private Dictionary<string, UserControl> components = new Dictionary<string, UserControl>();
        public ObservableCollection<ThreeDModelServerData> threeDModelServerDataItems = new ObservableCollection<ThreeDModelServerData>();

        public ThreeDModel()
        {
            InitializeComponent();
            // Bindings in the markup resolve against this control's own properties.
            this.DataContext = this;
        }

        /// <summary>
        /// Stays 0 until doInit increments it; while it is 0, OnComponentChanged returns early, so
        /// no panel is initialised before the main window has been handed in.
        /// </summary>
        private int component_init_idx = 0;

        // 组件切换时调用
        private void OnComponentChanged()
        {
            // Before doInit this gate blocks the whole switch, including the button reset and the
            // activation call.
            if (component_init_idx == 0)
            {
                return;
            }

            // Each switch re-enables the Generate button, so a disabled "running" state left by
            // another panel does not carry over.
            updateBtn_GenModel(true);
            // Hands this host to the new panel through its own doInit; the history panel has no
            // branch here and is initialised only from doInit of this control.
            if (CurrentComponent is TDM_Tripo3D)
            {
                (CurrentComponent as TDM_Tripo3D).doInit(this);
            }
            else if (CurrentComponent is TDM_ReplicateMesh)
            {
                (CurrentComponent as TDM_ReplicateMesh).doInit(this);
            }
            else if (CurrentComponent is TDM_StableFast3D)
            {
                (CurrentComponent as TDM_StableFast3D).doInit(this);
            }
            else if (CurrentComponent is TDM_Runpod)
            {
                (CurrentComponent as TDM_Runpod).doInit(this);
            }
            else if (CurrentComponent is TDM_FalSamBody)
            {
                (CurrentComponent as TDM_FalSamBody).doInit(this);
            }
            else if (CurrentComponent is TDM_FalTrellis)
            {
                (CurrentComponent as TDM_FalTrellis).doInit(this);
            }
            else if (CurrentComponent is TDM_FalTrellis2)
            {
                (CurrentComponent as TDM_FalTrellis2).doInit(this);
            }
            else if (CurrentComponent is TDM_HunyuanTurbo)
            {
                (CurrentComponent as TDM_HunyuanTurbo).doInit(this);
            }
            else if (CurrentComponent is TDM_FalTrellisMulti)
            {
                (CurrentComponent as TDM_FalTrellisMulti).doInit(this);
            }
            else if (CurrentComponent is TDM_ObjMultiView)
            {
                (CurrentComponent as TDM_ObjMultiView).doInit(this);
            }
            else if (CurrentComponent is TDM_MultiObjects)
            {
                (CurrentComponent as TDM_MultiObjects).doInit(this);
            }

            // Activation follows initialisation, so the panel's active method runs after doInit;
            // the panel may not be in CC_Container yet, because SetCurrentComponent adds it after
            // this returns.
            ActivateComponent(CurrentComponent);
        }

        /// <summary>
        /// Resumes rendering only for the current panel; cached panels that are not shown stay
        /// paused.
        /// </summary>
        public void ActivateThreeDModel()
        {
            ResumeComponentRendering(CurrentComponent);
        }

        /// <summary>
        /// Pauses rendering in every cached panel, the history panel included, whichever one is
        /// shown.
        /// </summary>
        public void DeactivateThreeDModel()
        {
            foreach (UserControl component in components.Values)
            {
                PauseComponentRendering(component);
            }
        }

        /// <summary>
        /// Sends stop to every cached panel; panels without a public parameterless stop method are
        /// skipped by InvokeComponentLifecycle.
        /// </summary>
        public void StopThreeDModel()
        {
            foreach (UserControl component in components.Values)
            {
                StopComponent(component);
            }
        }

        /// <summary>
        /// Finds or creates the panel for a type name and makes it current; a null or empty name
        /// does nothing, and a name with no branch below is ignored after curComponent has been
        /// set.
        /// </summary>
        private void loadComponent(string componentName)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }

            // The history panel is placed in the main window's column area instead of the panel
            // container, so mainWindow must already be set; it returns early and leaves
            // curComponent and CurrentComponent untouched.
            if (componentName.Equals(typeof(TDM_GenHistory).Name))
            {
                if (components.ContainsKey(componentName))
                {
                    // 已创建过则直接恢复
                    mainWindow.SetColWindowContent(components[componentName]);
                }
                else
                {
                    TDM_GenHistory item = new TDM_GenHistory();
                    components[componentName] = item;
                    C_TDM_GenHistory = item;
                    mainWindow.SetColWindowContent(item);
                }
                return;
            }
            // curComponent is updated before the cache lookup, so both reused and new panels
            // become the Generate and Save target.
            curComponent = componentName;
            // A cached panel goes straight to SetCurrentComponent, which either switches to it or
            // re-activates it if it is already current.
            if (components.ContainsKey(componentName))
            {
                SetCurrentComponent(components[componentName]);
                return;
            }
            // Each branch creates the panel, caches it under the same name, stores it in its typed
            // property for direct calls, then makes it current; the cache key is the type name, so
            // one instance exists per type.
            if (componentName.Equals(typeof(TDM_Tripo3D).Name))
            {
                TDM_Tripo3D item = new TDM_Tripo3D();
                components[componentName] = item;
                C_TDM_Tripo3D = item;
                SetCurrentComponent(item);
            }
            else if (componentName.Equals(typeof(TDM_ReplicateMesh).Name))
            {
                TDM_ReplicateMesh item = new TDM_ReplicateMesh();
                components[componentName] = item;
                C_TDM_ReplicateMesh = item;
                SetCurrentComponent(item);
            }
            else if (componentName.Equals(typeof(TDM_StableFast3D).Name))
            {
                TDM_StableFast3D item = new TDM_StableFast3D();
                components[componentName] = item;
                C_TDM_StableFast3D = item;
                SetCurrentComponent(item);
            }
            else if (componentName.Equals(typeof(TDM_Runpod).Name))
            {
                TDM_Runpod item = new TDM_Runpod();
                components[componentName] = item;
                C_TDM_Runpod = item;
                SetCurrentComponent(item);
            }
            else if (componentName.Equals(typeof(TDM_FalSamBody).Name))
            {
                TDM_FalSamBody item = new TDM_FalSamBody();
                components[componentName] = item;
                C_TDM_FalSamBody = item;
                SetCurrentComponent(item);
            }
            else if (componentName.Equals(typeof(TDM_FalTrellis).Name))
            {
                TDM_FalTrellis item = new TDM_FalTrellis();
                components[componentName] = item;
                C_TDM_FalTrellis = item;
                SetCurrentComponent(item);
            }
            else if (componentName.Equals(typeof(TDM_FalTrellis2).Name))
            {
                TDM_FalTrellis2 item = new TDM_FalTrellis2();
                components[componentName] = item;
                C_TDM_FalTrellis2 = item;
                SetCurrentComponent(item);
            }
            else if (componentName.Equals(typeof(TDM_HunyuanTurbo).Name))
            {
                TDM_HunyuanTurbo item = new TDM_HunyuanTurbo();
                components[componentName] = item;
                C_TDM_HunyuanTurbo = item;
                SetCurrentComponent(item);
            }
            else if (componentName.Equals(typeof(TDM_FalTrellisMulti).Name))
            {
                TDM_FalTrellisMulti item = new TDM_FalTrellisMulti();
                components[componentName] = item;
                C_TDM_FalTrellisMulti = item;
                SetCurrentComponent(item);
            }
            else if (componentName.Equals(typeof(TDM_ObjMultiView).Name))
            {
                TDM_ObjMultiView item = new TDM_ObjMultiView();
                components[componentName] = item;
                C_TDM_ObjMultiView = item;
                SetCurrentComponent(item);
            }
            else if (componentName.Equals(typeof(TDM_MultiObjects).Name))
            {
                TDM_MultiObjects item = new TDM_MultiObjects();
                components[componentName] = item;
                C_TDM_MultiObjects = item;
                SetCurrentComponent(item);
            }
        }

        /// <summary>
        /// 设置当前组件
        /// </summary>
        /// <param name="component"></param>
        private void SetCurrentComponent(UserControl component)
        {
            // A null panel is ignored, so an unmatched name can never clear the current one.
            if (component == null)
            {
                return;
            }

            // On a switch, the outgoing panel is deactivated before the property setter
            // initialises and activates the incoming one; choosing the same panel again only
            // repeats activation.
            if (CurrentComponent != component)
            {
                DeactivateComponent(CurrentComponent);
                CurrentComponent = component;
            }
            else
            {
                ActivateComponent(component);
            }

            // A panel is added to the container once and stays there afterwards; later switches
            // only change visibility.
            if (!CC_Container.Children.Contains(CurrentComponent))
            {
                CC_Container.Children.Add(CurrentComponent);
            }

            // 设置组件为当前组件
            foreach (UIElement child in CC_Container.Children)
            {
                // Exactly one child is visible: the current one is shown and every other cached
                // panel is collapsed but kept in the tree.
                child.Visibility = child == CurrentComponent ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// This and the four wrappers below map lifecycle steps to method names looked up on the
        /// panel at run time.
        /// </summary>
        private void ActivateComponent(UserControl component)
        {
            InvokeComponentLifecycle(component, "active");
        }

        private void DeactivateComponent(UserControl component)
        {
            InvokeComponentLifecycle(component, "deactive");
        }

        private void StopComponent(UserControl component)
        {
            InvokeComponentLifecycle(component, "stop");
        }

        private void PauseComponentRendering(UserControl component)
        {
            InvokeComponentLifecycle(component, "pauseRendering");
        }

        private void ResumeComponentRendering(UserControl component)
        {
            InvokeComponentLifecycle(component, "resumeRendering");
        }

        /// <summary>
        /// Calls a public parameterless method with the given name on the panel by reflection; a
        /// null panel or a missing method does nothing, and any exception is logged instead of
        /// propagating into the switch.
        /// </summary>
        private void InvokeComponentLifecycle(UserControl component, string methodName)
        {
            if (component == null)
            {
                return;
            }

            try
            {
                // Type.EmptyTypes restricts the lookup to an overload with no parameters, so a
                // same-named method that takes arguments is not matched.
                var method = component.GetType().GetMethod(methodName, Type.EmptyTypes);
                method?.Invoke(component, null);
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside an invoked method arrive wrapped by reflection, so the
                // inner message is preferred because it carries the panel's own error.
                var lifecycleError = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                Trace.WriteLine($"ThreeDModel {methodName} failed for {component.GetType().Name}: {lifecycleError}");
            }
        }

        // 模块初始化
        public void doInit(MainWindow mainWindow)
        {
            // mainWindow must be set before the history panel loads, since loadComponent places
            // that panel through it.
            this.mainWindow = mainWindow;

            // Runs on every doInit call: the history panel is created on the first call and reused
            // afterwards, and its doInit is repeated each time.
            loadComponent(typeof(TDM_GenHistory).Name);
            ((TDM_GenHistory)components[typeof(TDM_GenHistory).Name]).doInit(this);

            if (isFirstInit)
            {
                // Raising the counter opens the OnComponentChanged gate; the call that follows
                // only resets the button, because no panel is current yet.
                component_init_idx++;
                OnComponentChanged();
                isFirstInit = false;

                // 初始化3D服务器选项
                initThreeDModelServerDataItems();

                // 重新注册语言切换事件（避免重复注册）
                LanguageManager.LanguageChanged -= OnThreeDLanguageChanged;
                // Removing before adding keeps a single subscription even if this block were ever
                // run again.
                LanguageManager.LanguageChanged += OnThreeDLanguageChanged;

                // After the list is rebuilt, the first entry's panel is loaded and initialised; if
                // the combo box selection already switched to it, loadComponent re-activates the
                // cached instance and OnComponentChanged runs its doInit again.
                if (ThreeDModelServerDataItems.Count > 0)
                {
                    ThreeDModelServerData item = ThreeDModelServerDataItems[0];
                    loadComponent(item.component_name);
                    OnComponentChanged();
                }
            }

            // 参数设置窗口显示功能列表
            EnsureThreeDFunctionSidebar();
            // The sidebar replaces the history panel in the column window on every doInit, and its
            // highlight is synced to the combo box.
            mainWindow.SetColWindowContent(functionSidebar);
            SyncThreeDFunctionSelection();
        }

        // 创建功能列表侧边栏（仅创建一次）
        private void EnsureThreeDFunctionSidebar()
        {
            // The sidebar is built once; language changes rebuild its contents through Setup
            // instead of creating a new one.
            if (functionSidebar != null)
            {
                return;
            }

            functionSidebar = new FunctionListSidebar();
            // Sidebar keys are list indexes as strings, so choosing an item goes through the combo
            // box selection and follows the same switch path as the dropdown.
            functionSidebar.Setup(LanguageManager.GetString("ThreeD_FunctionsTitle"), BuildThreeDFunctionCategories(), key => SelectThreeDFunctionByKey(key));
        }

        // 根据3D服务器选项生成功能列表
        private List<FunctionListSidebar.FuncCategory> BuildThreeDFunctionCategories()
        {
            // Builds one untitled category whose items mirror ThreeDModelServerDataItems in order;
            // for example, the third item gets key "2" and the multi-image title.
            FunctionListSidebar.FuncCategory category = new FunctionListSidebar.FuncCategory { Title = "" };
            for (var i = 0; i < ThreeDModelServerDataItems.Count; i++)
            {
                category.Items.Add(new FunctionListSidebar.FuncItem { Key = i.ToString(), Title = ThreeDModelServerDataItems[i].title });
            }
            return new List<FunctionListSidebar.FuncCategory> { category };
        }

        private void SelectThreeDFunctionByKey(string key)
        {
            // Non-numeric or out-of-range keys are ignored; a valid key only sets SelectedIndex,
            // and the selection event does the actual switch.
            if (CB_ThreeDModelServer != null && int.TryParse(key, out int index) && index >= 0 && index < CB_ThreeDModelServer.Items.Count)
            {
                CB_ThreeDModelServer.SelectedIndex = index;
            }
        }

        // 同步功能列表的选中项
        private void SyncThreeDFunctionSelection()
        {
            if (functionSidebar == null || CB_ThreeDModelServer == null)
            {
                return;
            }

            int index = CB_ThreeDModelServer.SelectedIndex;
            // An index of -1 means nothing is selected, which is passed to the sidebar as a null
            // key.
            functionSidebar.SetSelected(index >= 0 ? index.ToString() : null);
        }


        /// <summary>
        /// Only "en-US" gets English text; every other language setting shows the Chinese labels.
        /// Disabling also shows the running label, and only true re-enables clicks.
        /// </summary>
        public void updateBtn_GenModel(bool isEnable)
        {
            // 检测当前语言
            bool isEnglish = AIDesktopTools.Utils.LanguageManager.CurrentLanguage == "en-US";

            // The same method is used to show a run as started and to restore the button after a
            // run, an abort or a failed dispatch.
            if (isEnable)
            {
                // 根据语言显示相应文字
                Btn_GenModel.Content = isEnglish ? "Run" : "进行生成";
                Btn_GenModel.IsEnabled = true;
            }
            else
            {
                // 根据语言显示相应文字
                Btn_GenModel.Content = isEnglish ? "Running..." : "生成中...";
                Btn_GenModel.IsEnabled = false;
            }
        }

        // 检查当前组件是否正在生成
        private bool CheckIfCurrentComponentIsGening()
        {
            // Reads the isGening flag of the active panel for six of the service types; any other
            // name, a panel not yet created, or an exception gives false.
            try
            {
                // 根据当前组件名称检查生成状态
                if (curComponent.Equals("TDM_FalTrellis") && C_TDM_FalTrellis != null)
                {
                    return C_TDM_FalTrellis.isGening;
                }
                if (curComponent.Equals("TDM_FalTrellis2") && C_TDM_FalTrellis2 != null)
                {
                    return C_TDM_FalTrellis2.isGening;
                }
                if (curComponent.Equals("TDM_HunyuanTurbo") && C_TDM_HunyuanTurbo != null)
                {
                    return C_TDM_HunyuanTurbo.isGening;
                }
                if (curComponent.Equals("TDM_FalSamBody") && C_TDM_FalSamBody != null)
                {
                    return C_TDM_FalSamBody.isGening;
                }
                if (curComponent.Equals("TDM_StableFast3D") && C_TDM_StableFast3D != null)
                {
                    return C_TDM_StableFast3D.isGening;
                }
                if (curComponent.Equals("TDM_MultiObjects") && C_TDM_MultiObjects != null)
                {
                    return C_TDM_MultiObjects.isGening;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"检查组件状态时出错: {ex.Message}");
            }

            return false;
        }

        // 强制重置当前组件的生成状态
        public void ForceResetCurrentComponentState()
        {
            // Only restores the Generate button; the flags inside the panels are left as they are.
            try
            {
                Trace.WriteLine("✓ ThreeDModel: 强制重置当前组件状态");

                // 直接重置按钮状态
                updateBtn_GenModel(true);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"⚠️ ThreeDModel: 重置组件状态时出错: {ex.Message}");
            }
        }

        /// <summary>
        /// Validates the input for the active mode, disables the button and hands the job to the
        /// active panel; each validation failure returns before the button is touched, and each
        /// null-panel failure re-enables it.
        /// </summary>
        private void Btn_GenModel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 多图建模使用特殊的图片路径和组件
            if (curComponent.Equals(typeof(TDM_FalTrellisMulti).Name))
            {
                // Only slots whose file still exists count, so with images in slots 1 and 4 the
                // list holds two paths in slot order and generation can start.
                var imgs = GetMultiImagePaths();
                if (imgs.Count < 2)
                {
                    MessageBoxUtils.UCError("请至少上传2张图片（前视图和后视图）", this);
                    return;
                }

                updateBtn_GenModel(false);
                if (C_TDM_FalTrellisMulti != null)
                {
                    C_TDM_FalTrellisMulti.doGenModel(imgs);
                }
                else
                {
                    updateBtn_GenModel(true);
                    MessageBoxUtils.UCError("组件未初始化，请重试", this);
                }
                return;
            }

            // 多物体建模
            if (curComponent.Equals(typeof(TDM_MultiObjects).Name))
            {
                // The multi-object mode uses its own image path and ignores selected_upfile;
                // File.Exists is false for an empty path, so nothing uploaded stops here.
                if (!File.Exists(multiObjImagePath))
                {
                    MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Multi_UploadFirst"), this);
                    return;
                }

                // At least one box drawn on the canvas is required; the boxes are read from the
                // canvas at the moment of the click.
                int boxCount = MultiObjBoxCanvas.GetBoxCount();
                if (boxCount < 1)
                {
                    MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Multi_NeedSelectBox"), this);
                    return;
                }

                // The button is disabled before the call, so a second click cannot start a
                // parallel run while the panel works.
                updateBtn_GenModel(false);

                if (C_TDM_MultiObjects != null)
                {
                    C_TDM_MultiObjects.doGenModel(multiObjImagePath, MultiObjBoxCanvas.GetBoxes());
                }
                else
                {
                    updateBtn_GenModel(true);
                    MessageBoxUtils.UCError("组件未初始化，请重试", this);
                }
                return;
            }

            // All remaining services share the single-image path, so one check covers every branch
            // below.
            if (!File.Exists(selected_upfile))
            {
                MessageBoxUtils.UCError("请先选择图片", this);
                return;
            }

            updateBtn_GenModel(false);

            // The Tripo3D, ReplicateMesh, StableFast3D and Runpod branches call their panel
            // directly; curComponent carries their name only after loadComponent has created that
            // panel.
            if (curComponent.Equals(typeof(TDM_Tripo3D).Name))
            {
                C_TDM_Tripo3D.doGenModel(selected_upfile);
            }
            else if (curComponent.Equals(typeof(TDM_ReplicateMesh).Name))
            {
                C_TDM_ReplicateMesh.doGenModel(selected_upfile);
            }
            else if (curComponent.Equals(typeof(TDM_StableFast3D).Name))
            {
                C_TDM_StableFast3D.doGenModel(selected_upfile);
            }
            else if (curComponent.Equals(typeof(TDM_Runpod).Name))
            {
                C_TDM_Runpod.doGenModel(selected_upfile);
            }
            else if (curComponent.Equals(typeof(TDM_FalSamBody).Name))
            {
                if (C_TDM_FalSamBody != null)
                {
                    C_TDM_FalSamBody.doGenModel(selected_upfile);
                }
                else
                {
                    updateBtn_GenModel(true);
                    MessageBoxUtils.UCError("组件未初始化，请重试", this);
                }
            }
            else if (curComponent.Equals(typeof(TDM_FalTrellis).Name))
            {
                if (C_TDM_FalTrellis != null)
                {
                    C_TDM_FalTrellis.doGenModel(selected_upfile);
                }
                else
                {
                    updateBtn_GenModel(true);
                    MessageBoxUtils.UCError("组件未初始化，请重试", this);
                }
            }
            else if (curComponent.Equals(typeof(TDM_FalTrellis2).Name))
            {
                if (C_TDM_FalTrellis2 != null)
                {
                    C_TDM_FalTrellis2.doGenModel(selected_upfile);
                }
                else
                {
                    updateBtn_GenModel(true);
                    MessageBoxUtils.UCError("组件未初始化，请重试", this);
                }
            }
            else if (curComponent.Equals(typeof(TDM_HunyuanTurbo).Name))
            {
                if (C_TDM_HunyuanTurbo != null)
                {
                    C_TDM_HunyuanTurbo.doGenModel(selected_upfile);
                }
                else
                {
                    updateBtn_GenModel(true);
                    MessageBoxUtils.UCError("组件未初始化，请重试", this);
                }
            }
            else if (curComponent.Equals(typeof(TDM_ObjMultiView).Name))
            {
                if (C_TDM_ObjMultiView != null)
                {
                    // The 6-view panel receives the path through a setter and then starts with its
                    // own doGen method, unlike the other panels.
                    C_TDM_ObjMultiView.set_selected_upfile(selected_upfile);
                    C_TDM_ObjMultiView.doGen();
                }
                else
                {
                    updateBtn_GenModel(true);
                    MessageBoxUtils.UCError("组件未初始化，请重试", this);
                }
            }
            else
            {
                // 所有情况都没匹配到
                updateBtn_GenModel(true);
                // An unmatched name, including an empty one before any service was chosen,
                // re-enables the button and shows the current name in the error.
                Trace.WriteLine($"[ThreeDModel] curComponent={curComponent}, 无法匹配任何组件");
                MessageBoxUtils.UCError($"请先选择生成模型 (当前: {curComponent})", this);
            }
        }

        /// <summary>
        /// Routes Save to the active panel by name; names without a branch here, such as
        /// TDM_ObjMultiView, lead to no save call.
        /// </summary>
        private void Btn_SaveModel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (curComponent.Equals(typeof(TDM_Tripo3D).Name))
            {
                C_TDM_Tripo3D.saveModel();
            }
            else if (curComponent.Equals(typeof(TDM_ReplicateMesh).Name))
            {
                C_TDM_ReplicateMesh.saveModel();
            }
            else if (curComponent.Equals(typeof(TDM_StableFast3D).Name))
            {
                C_TDM_StableFast3D.saveModel();
            }
            else if (curComponent.Equals(typeof(TDM_Runpod).Name))
            {
                C_TDM_Runpod.saveModel();
            }
            else if (curComponent.Equals(typeof(TDM_FalSamBody).Name))
            {
                C_TDM_FalSamBody.saveModel();
            }
            else if (curComponent.Equals(typeof(TDM_FalTrellis).Name))
            {
                C_TDM_FalTrellis.saveModel();
            }
            else if (curComponent.Equals(typeof(TDM_FalTrellis2).Name))
            {
                C_TDM_FalTrellis2.saveModel();
            }
            else if (curComponent.Equals(typeof(TDM_HunyuanTurbo).Name))
            {
                C_TDM_HunyuanTurbo.saveModel();
            }
            else if (curComponent.Equals(typeof(TDM_FalTrellisMulti).Name))
            {
                C_TDM_FalTrellisMulti.saveModel();
            }
            else if (curComponent.Equals(typeof(TDM_MultiObjects).Name))
            {
                C_TDM_MultiObjects?.saveModel();
            }
        }

        /// <summary>
        /// 语言切换时刷新下拉框列表
        /// </summary>
        private void OnThreeDLanguageChanged()
        {
            // The handler is queued on this control's dispatcher, so the list and the combo box
            // are rebuilt on the UI thread wherever the event is raised.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The index is kept because the rebuild sets SelectedIndex to 0; for example, a
                // user on the 6-view entry (index 4) briefly switches to index 0 and is then moved
                // back to index 4.
                var currentIdx = CB_ThreeDModelServer.SelectedIndex;
                initThreeDModelServerDataItems();
                // The saved index is applied again only when it still exists in the rebuilt list;
                // otherwise the rebuild's selection of index 0 stays.
                if (currentIdx >= 0 && currentIdx < ThreeDModelServerDataItems.Count)
                {
                    CB_ThreeDModelServer.SelectedIndex = currentIdx;
                }

                // 刷新功能列表
                if (functionSidebar != null)
                {
                    // Setup is called again on the existing sidebar so item titles follow the new
                    // language, and the highlight is then resynced.
                    functionSidebar.Setup(LanguageManager.GetString("ThreeD_FunctionsTitle"), BuildThreeDFunctionCategories(), key => SelectThreeDFunctionByKey(key));
                    SyncThreeDFunctionSelection();
                }
            }));
        }
        /// <summary>
        /// 显示支持的3D模型
        /// </summary>
        private void initThreeDModelServerDataItems()
        {
            // The list order fixes the combo box indexes, the sidebar keys and the fixed indexes 0
            // and 3 used in loadHistoryModel.
            ThreeDModelServerDataItems.Clear();

            // 判断当前语言
            bool isEnglish = AIDesktopTools.Utils.LanguageManager.CurrentLanguage == "en-US";
            // Titles embed a cost with a unit chosen by language; for example, the first entry
            // reads "Trellis.1 Single(10pts)" in English and "Trellis.1 单图建模(10积分)" otherwise.
            string ptsUnit = isEnglish ? "pts" : "积分";

            ThreeDModelServerData data = new ThreeDModelServerData();
            string trellis1Single = isEnglish ? "Single" : "单图建模";
            data.title = "Trellis.1 " + trellis1Single + $"(10{ptsUnit})";
            data.api_name = "FalTrellisAPI";
            data.component_name = nameof(TDM_FalTrellis);
            ThreeDModelServerDataItems.Add(data);

            data = new ThreeDModelServerData();
            data.title = $"hunyuan-3d Turbo(40{ptsUnit})";
            data.api_name = "FalHunyuanTurboAPI";
            data.component_name = nameof(TDM_HunyuanTurbo);
            ThreeDModelServerDataItems.Add(data);

            data = new ThreeDModelServerData();
            string trellis1Multi = isEnglish ? "Multi" : "多图建模";
            data.title = "Trellis.1 " + trellis1Multi + $"(10{ptsUnit})";
            data.api_name = "FalTrellisMultiAPI";
            data.component_name = nameof(TDM_FalTrellisMulti);
            ThreeDModelServerDataItems.Add(data);

            data = new ThreeDModelServerData();
            string samBody = isEnglish ? "Body" : "人体建模";
            // This cost comes from APICost.FalSamBodyAPI instead of a literal, unlike the other
            // entries.
            data.title = $"SAM-body {samBody} ({APICost.FalSamBodyAPI}{ptsUnit})";
            data.api_name = "FalSamBodyAPI";
            data.component_name = nameof(TDM_FalSamBody);
            ThreeDModelServerDataItems.Add(data);

            data = new ThreeDModelServerData();
            string objMultiView = isEnglish ? "6 Views" : "物体6视图";
            data.title = $"{objMultiView} (10{ptsUnit})";
            data.api_name = "ObjMultiViewAPI";
            data.component_name = nameof(TDM_ObjMultiView);
            ThreeDModelServerDataItems.Add(data);

            data = new ThreeDModelServerData();
            string multiObjects = isEnglish ? "Multi-Objects" : "多物体建模";
            // The cost is stated per drawn box, and the box label elsewhere caps the display at 6.
            data.title = $"{multiObjects} (10{ptsUnit}/box)";
            data.api_name = "MultiObjectsAPI";
            data.component_name = nameof(TDM_MultiObjects);
            ThreeDModelServerDataItems.Add(data);

            // Resetting to index 0 after every rebuild is what OnThreeDLanguageChanged works
            // around by saving and restoring the previous index.
            CB_ThreeDModelServer.SelectedIndex = 0;
        }

        /// <summary>
        /// Always shows a placeholder success message and opens no panel.
        /// </summary>
        private void Btn_OpenParamPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MessageBoxUtils.UCSuccess("敬请期待", this);
        }

        private void Btn_Select_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a confirmed choice replaces the path; cancelling keeps the current image and
            // preview.
            FileUtils.OpenFileSelect(delegate (bool isSelected, string filename)
            {
                if (isSelected)
                {
                    this.selected_upfile = filename;
                    showUploadPreview(true);
                }
            }, "*.png;*.jpg|*.png;*.jpg");
        }

        // 保存用户上传的图片（跨组件持久化）
        private static string s_persistedUpload = "";

        private void showUploadPreview(bool isShow = true)
        {
            // Hiding the preview also forgets both the local and the shared path, so the next
            // Generate click asks for an image.
            if (isShow == false)
            {
                Btn_Select_Image.Visibility = Visibility.Visible;
                Btn_Patse_Image.Visibility = Visibility.Visible;
                TBL_Select_Image_Desc.Visibility = Visibility.Visible;
                Img_UploadPreview.Visibility = Visibility.Collapsed;
                Img_ClearUploadPreview.Visibility = Visibility.Collapsed;
                selected_upfile = "";
                s_persistedUpload = "";
                return;
            }

            // Showing the preview hides the select and paste prompts, loads the image from
            // selected_upfile and records the path in the shared static field.
            Btn_Select_Image.Visibility = Visibility.Collapsed;
            Btn_Patse_Image.Visibility = Visibility.Collapsed;
            TBL_Select_Image_Desc.Visibility = Visibility.Collapsed;
            Img_UploadPreview.Source = ImageUtils.getImageSource(this.selected_upfile);
            Img_UploadPreview.Visibility = Visibility.Visible;
            Img_ClearUploadPreview.Visibility = Visibility.Visible;

            // 保存副本用于切换组件后恢复预览
            s_persistedUpload = selected_upfile;
        }

        /// <summary>
        /// Called when switching into single-image mode: a remembered path that still exists is
        /// shown again, otherwise the area is reset to its empty state.
        /// </summary>
        private void restoreUploadPreview()
        {
            // s_persistedUpload is static, so the remembered image is shared across all instances
            // of this control and survives panel switches.
            if (!string.IsNullOrEmpty(s_persistedUpload) && System.IO.File.Exists(s_persistedUpload))
            {
                selected_upfile = s_persistedUpload;
                showUploadPreview(true);
            }
            else
            {
                showUploadPreview(false);
            }
        }

        /// <summary>
        /// Only file drops show the copy cursor; any other data shows the no-drop cursor.
        /// </summary>
        private void G_UploadImage_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy; // 显示复制光标
            }
            else
            {
                e.Effects = DragDropEffects.None; // 显示禁止光标
            }
        }

        private void G_UploadImage_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first dropped path is used, however many files are dropped.
                this.selected_upfile = files[0];
                showUploadPreview(true);
            }
        }

        /// <summary>
        /// 选择3D生成模型的选择改变事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CB_ThreeDModelServer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox comboBox = sender as ComboBox;
            // A selection that is not a service entry, such as the empty selection during a Clear,
            // is ignored.
            if (comboBox.SelectedItem is not ThreeDModelServerData selectedItem)
            {
                return;
            }

            // Stores the choice, then switches panel and upload area through the data overload.
            threeDModelServerData = selectedItem;
            switchThreeDModelServer(threeDModelServerData);
        }

        /// <summary>
        /// Looks up a service by api_name; if the combo box is not on it yet, changing
        /// SelectedIndex lets the selection handler do the switch, otherwise the switch is called
        /// directly. An unknown name does nothing.
        /// </summary>
        public void switchThreeDModelServer(String api_name)
        {
            ThreeDModelServerData? item = null;
            int targetIndex = -1;
            // The first entry with a matching api_name wins, so duplicate api names would always
            // resolve to the earlier index.
            for (var i = 0; i < ThreeDModelServerDataItems.Count; i++)
            {
                if (ThreeDModelServerDataItems[i].api_name.Equals(api_name))
                {
                    item = ThreeDModelServerDataItems[i];
                    targetIndex = i;
                    break;
                }
            }

            if (item != null)
            {
                threeDModelServerData = item;
                if (targetIndex >= 0 && CB_ThreeDModelServer.SelectedIndex != targetIndex)
                {
                    CB_ThreeDModelServer.SelectedIndex = targetIndex;
                }
                else
                {
                    // Passes the field, which is the data-typed overload, so this is not a
                    // recursive call to the string version.
                    switchThreeDModelServer(threeDModelServerData);
                }
            }
        }

        /// <summary>
        /// Loads the panel for the entry, syncs the sidebar, then shows the one upload area the
        /// mode needs; a null entry does nothing.
        /// </summary>
        public void switchThreeDModelServer(ThreeDModelServerData threeDModelServerData)
        {
            if (threeDModelServerData is null)
            {
                return;
            }

            this.loadComponent(threeDModelServerData.component_name);
            // All three upload areas are collapsed first, so exactly one is visible after the
            // branch below.
            SyncThreeDFunctionSelection();

            // 根据3d生成服务器的选择切换相应界面元素
            G_UploadImage.Visibility = Visibility.Collapsed;
            G_MultiImageUpload.Visibility = Visibility.Collapsed;
            G_MultiObjectUpload.Visibility = Visibility.Collapsed;

            if (threeDModelServerData.component_name == typeof(TDM_FalTrellisMulti).Name)
            {
                // 多图建模：显示多图上传区域
                G_MultiImageUpload.Visibility = Visibility.Visible;
            }
            else if (threeDModelServerData.component_name == typeof(TDM_MultiObjects).Name)
            {
                // 多物体建模：显示多物体建模上传区域
                G_MultiObjectUpload.Visibility = Visibility.Visible;
            }
            else
            {
                // 单图上传：显示单图模式下的上传区域
                G_UploadImage.Visibility = Visibility.Visible;
                // Only the single-image mode brings back the remembered image; the multi-image
                // slots and the multi-object image keep their own state.
                restoreUploadPreview();
            }
        }

        /// <summary>
        /// Swaps the arrow icon to its open state; the closed handler restores it.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            Img_ThreeDModelServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        /// <summary>
        /// Reattaches the sidebar to the column window before toggling it, since the history panel
        /// may have replaced it there.
        /// </summary>
        private void Btn_OpenPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            EnsureThreeDFunctionSidebar();
            mainWindow.SetColWindowContent(functionSidebar);
            SyncThreeDFunctionSelection();
            toggleColWindowStatus();
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            Img_ThreeDModelServer_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        /// <summary>
        /// The panel hides and the preference is saved half a second after the box is checked; the
        /// wait runs on the thread pool, and the UI and config work are passed back to the main
        /// thread.
        /// </summary>
        private void CB_DisTips_Checked(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                Thread.Sleep(500);
                SysUtils.RunOnMain(() =>
                {
                    B_DragHelpPanel.Visibility = Visibility.Collapsed;
                    Config.get().IsShowThreeDDragHelp = false;
                    Config.save();
                });
            });
        }

        /// <summary>
        /// The drag help panel follows the saved preference each time the control loads, and the
        /// broadcast handler is attached here.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            B_DragHelpPanel.Visibility = Config.get().IsShowThreeDDragHelp ? Visibility.Visible : Visibility.Collapsed;
            MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
        }

        /// <summary>
        /// An abort broadcast re-enables the Generate button; all other actions are ignored here.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object? sender, MsgBroadcaster.MsgEventArgs e)
        {
            // 如果监听到终止了任务，则重置按钮状态
            if (e.Data.Action.Equals(MsgBroadcastAction.GeningAbort))
            {
                updateBtn_GenModel(true);
            }
        }


        /// <summary>
        /// 历史生成记录的再次转到指定界面
        /// </summary>
        public void loadHistoryModel(HistoryModelItem historyModelItem)
        {
            // Each known ModelType makes its panel current, then either reloads it directly or
            // moves the combo box so the selection handler performs the switch.
            this.historyModelItem = historyModelItem;
            // The comparison uses "RelicateMesh" as the ModelType value for the TDM_ReplicateMesh
            // panel.
            if (historyModelItem.ModelType.Equals("RelicateMesh"))
            {
                loadComponent(nameof(TDM_ReplicateMesh));
                // If the combo already sits at this index, or the service is not in the list,
                // the component reloads directly. Otherwise the index change triggers the
                // switch.
                int replicateIdx = FindServerIndex(nameof(TDM_ReplicateMesh));
                // TDM_ReplicateMesh is not in the service list, so FindServerIndex returns -1 and
                // the loaded panel reloads at once without moving the combo box.
                if (replicateIdx < 0 || CB_ThreeDModelServer.SelectedIndex == replicateIdx)
                {
                    C_TDM_ReplicateMesh.reloadModel(true);
                }
                else
                {
                    CB_ThreeDModelServer.SelectedIndex = replicateIdx;
                }
            }
            else if (historyModelItem.ModelType.Equals("Tripo3D"))
            {
                loadComponent(nameof(TDM_Tripo3D));
                int tripoIdx = FindServerIndex(nameof(TDM_Tripo3D));
                if (tripoIdx < 0 || CB_ThreeDModelServer.SelectedIndex == tripoIdx)
                {
                    C_TDM_Tripo3D.reloadModel(true);
                }
                else
                {
                    CB_ThreeDModelServer.SelectedIndex = tripoIdx;
                }
            }
            else if (historyModelItem.ModelType.Equals("StableFast3D"))
            {
                loadComponent(nameof(TDM_StableFast3D));
                int stableFast3DIdx = FindServerIndex(nameof(TDM_StableFast3D));
                if (stableFast3DIdx < 0 || CB_ThreeDModelServer.SelectedIndex == stableFast3DIdx)
                {
                    C_TDM_StableFast3D.reloadModel(true);
                }
                else
                {
                    CB_ThreeDModelServer.SelectedIndex = stableFast3DIdx;
                }
            }
            else if (historyModelItem.ModelType.Equals("Runpod"))
            {
                loadComponent(nameof(TDM_Runpod));
                int runpodIdx = FindServerIndex(nameof(TDM_Runpod));
                if (runpodIdx < 0 || CB_ThreeDModelServer.SelectedIndex == runpodIdx)
                {
                    C_TDM_Runpod.reloadModel(true);
                }
                else
                {
                    CB_ThreeDModelServer.SelectedIndex = runpodIdx;
                }
            }
            else if (historyModelItem.ModelType.Equals("SamBody"))
            {
                loadComponent(nameof(TDM_FalSamBody));
                OnComponentChanged();
                // Index 3 is the SAM-body entry in the order built by
                // initThreeDModelServerDataItems; if that list is reordered, this number must
                // change with it.
                if (CB_ThreeDModelServer.SelectedIndex == 3)
                {
                    C_TDM_FalSamBody.reloadModel(true);
                }
                else
                {
                    CB_ThreeDModelServer.SelectedIndex = 3;
                }
            }
            else if (historyModelItem.ModelType.Equals("FalTrellis"))
            {
                loadComponent(nameof(TDM_FalTrellis));
                OnComponentChanged();
                // Index 0 is the Trellis single-image entry in the service list order.
                if (CB_ThreeDModelServer.SelectedIndex == 0)
                {
                    C_TDM_FalTrellis.reloadModel(true);
                }
                else
                {
                    CB_ThreeDModelServer.SelectedIndex = 0;
                }
                // Returning here skips the final OnComponentChanged, which this branch has already
                // run before checking the index.
                return;
            }

            // Reached by the first four branches, by SamBody, and by any unrecognised ModelType,
            // which only re-initialises whatever panel is current.
            OnComponentChanged();
        }

        // 查找组件在服务列表中的位置，不存在时返回 -1
        private int FindServerIndex(string componentName)
        {
            // Matches on component_name, not api_name; the first match wins and -1 means the panel
            // has no entry in the list.
            for (var i = 0; i < ThreeDModelServerDataItems.Count; i++)
            {
                if (ThreeDModelServerDataItems[i].component_name == componentName)
                {
                    return i;
                }
            }
            return -1;
        }

        private void toggleColWindowStatus()
        {
            // Only this local flag is flipped, so the first call opens the column window, the
            // second closes it, and so on.
            isColWindowOpen = !isColWindowOpen;
            mainWindow.openParamPanel(isColWindowOpen, true);
        }

        /// <summary>
        /// Set by enterFullScreen and cleared by exitFullScreen; toggleFullScreen and the Escape
        /// key read it.
        /// </summary>
        bool isFullScreen = false;

        public void enterFullScreen()
        {
            // Collapsing the first two rows of MainContent to zero height leaves the later rows as
            // the full-screen view.
            MainContent.RowDefinitions[0].Height = new GridLength(0);
            MainContent.RowDefinitions[1].Height = new GridLength(0);
            mainWindow.moduleEnterFullScreen();
            isFullScreen = true;
        }

        public void exitFullScreen()
        {
            // Restores the first row to fill the remaining space and the second to 50 units.
            MainContent.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            MainContent.RowDefinitions[1].Height = new GridLength(50);
            mainWindow.moduleExitFullScreen();
            isFullScreen = false;
        }

        public void toggleFullScreen()
        {
            if (isFullScreen)
            {
                exitFullScreen();
            }
            else
            {
                enterFullScreen();
            }
        }

        /// <summary>
        /// Only Escape is handled, and only to leave full screen; in normal view the key does
        /// nothing here.
        /// </summary>
        public void triggerKeyDown(KeyEventArgs key)
        {
            if (key.Key == Key.Escape)
            {
                if (isFullScreen)
                {
                    exitFullScreen();
                }
            }
        }
        private void Btn_Patse_Image_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled keeps the click from reaching the upload area underneath,
            // which would open the file picker.
            e.Handled = true;

            Border border = (Border)sender;
            var filename = SysUtils.PasteImage();
            String boderTag = border.Tag.ToString();
            // Only a border tagged "Constraint" accepts the pasted image, and only when the paste
            // produced a file that exists.
            if (filename is not null && File.Exists(filename) && boderTag.Equals("Constraint"))
            {
                selected_upfile = filename;
                this.showUploadPreview(true);
            }
        }


        private void B_PasteImage_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Right-click reuses the left-click paste handler with the same sender, so the tag
            // check applies to both.
            e.Handled = true;
            Btn_Patse_Image_PreviewMouseLeftButtonDown(sender, e);
        }


        /// <summary>
        /// Clears the single-image preview and forgets both stored paths.
        /// </summary>
        private void Img_ClearUploadPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showUploadPreview(false);
        }

        #region 多图上传处理
        /// <summary>
        /// Shared drag-enter handler for the four multi-image slots; marking it handled keeps the
        /// parent area from overriding the cursor.
        /// </summary>
        private void MultiImageBox_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        private void SetMultiImage(int index, string filePath)
        {
            // Slots run from 0 to 3; any other index is ignored, matching the four-element path
            // array.
            if (index < 0 || index >= 4) return;

            // The path is stored even when the file is missing or null; GetMultiImagePaths filters
            // such entries out later.
            multiImagePaths[index] = filePath;

            Image previewImg = null;
            Image clearBtn = null;
            StackPanel placeholder = null;

            // Each index maps to its own preview, clear button and placeholder; for example, index
            // 2 drives the third set of controls.
            switch (index)
            {
                case 0:
                    previewImg = Img_MultiPreview1;
                    clearBtn = Img_MultiClear1;
                    placeholder = SP_MultiPlaceholder1;
                    break;
                case 1:
                    previewImg = Img_MultiPreview2;
                    clearBtn = Img_MultiClear2;
                    placeholder = SP_MultiPlaceholder2;
                    break;
                case 2:
                    previewImg = Img_MultiPreview3;
                    clearBtn = Img_MultiClear3;
                    placeholder = SP_MultiPlaceholder3;
                    break;
                case 3:
                    previewImg = Img_MultiPreview4;
                    clearBtn = Img_MultiClear4;
                    placeholder = SP_MultiPlaceholder4;
                    break;
            }

            if (previewImg != null && clearBtn != null && placeholder != null)
            {
                // With an existing file the preview and clear button show and the placeholder
                // hides; a null, empty or missing path resets the slot to its placeholder.
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    previewImg.Source = ImageUtils.getImageSource(filePath);
                    previewImg.Visibility = Visibility.Visible;
                    clearBtn.Visibility = Visibility.Visible;
                    placeholder.Visibility = Visibility.Collapsed;
                }
                else
                {
                    previewImg.Source = null;
                    previewImg.Visibility = Visibility.Collapsed;
                    clearBtn.Visibility = Visibility.Collapsed;
                    placeholder.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Opens the file picker for one slot; cancelling leaves the slot as it was.
        /// </summary>
        private void SelectMultiImage(int index)
        {
            FileUtils.OpenFileSelect(delegate (bool isSelected, string filename)
            {
                if (isSelected)
                {
                    SetMultiImage(index, filename);
                }
            }, "*.png;*.jpg|*.png;*.jpg");
        }

        /// <summary>
        /// The four click and drop handlers differ only in the slot index, 0 to 3, that they pass
        /// on.
        /// </summary>
        private void MultiImageBox1_Click(object sender, MouseButtonEventArgs e)
        {
            SelectMultiImage(0);
        }

        private void MultiImageBox2_Click(object sender, MouseButtonEventArgs e)
        {
            SelectMultiImage(1);
        }

        private void MultiImageBox3_Click(object sender, MouseButtonEventArgs e)
        {
            SelectMultiImage(2);
        }

        private void MultiImageBox4_Click(object sender, MouseButtonEventArgs e)
        {
            SelectMultiImage(3);
        }

        /// <summary>
        /// Only the first dropped file is used, and the event is marked handled whether or not it
        /// carried files.
        /// </summary>
        private void MultiImageBox1_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    SetMultiImage(0, files[0]);
                }
            }
            e.Handled = true;
        }

        private void MultiImageBox2_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    SetMultiImage(1, files[0]);
                }
            }
            e.Handled = true;
        }

        private void MultiImageBox3_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    SetMultiImage(2, files[0]);
                }
            }
            e.Handled = true;
        }

        private void MultiImageBox4_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.Length > 0)
                {
                    SetMultiImage(3, files[0]);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Marked handled so clearing a slot does not also open the file picker on the slot
        /// underneath; passing null resets the slot.
        /// </summary>
        private void ClearMultiImage1_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SetMultiImage(0, null);
        }

        private void ClearMultiImage2_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SetMultiImage(1, null);
        }

        private void ClearMultiImage3_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SetMultiImage(2, null);
        }

        private void ClearMultiImage4_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            SetMultiImage(3, null);
        }

        /// <summary>
        /// Returns paths in slot order, skipping empty slots and files that no longer exist, so the
        /// count reflects only usable images.
        /// </summary>
        public List<string> GetMultiImagePaths()
        {
            var result = new List<string>();
            foreach (var path in multiImagePaths)
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    result.Add(path);
                }
            }
            return result;
        }
        #endregion

        #region 多物体建模极图处理
        /// <summary>
        /// A confirmed choice replaces the multi-object image; showing it also wipes any boxes
        /// drawn on the previous image.
        /// </summary>
        private void Btn_MultiObj_UploadImage_Click(object sender, MouseButtonEventArgs e)
        {
            FileUtils.OpenFileSelect(delegate (bool isSelected, string filename)
            {
                if (isSelected)
                {
                    multiObjImagePath = filename;
                    ShowMultiObjPreview();
                }
            }, "*.png;*.jpg|*.png;*.jpg");
        }

        /// <summary>
        /// Mirrors the canvas drawing state so the image button can flip it; the toggle handlers
        /// and the image click all go through SetDrawBoxMode.
        /// </summary>
        private bool isDrawBoxMode = false;

        private void TB_DrawBox_Checked(object sender, RoutedEventArgs e)
        {
            SetDrawBoxMode(true);
        }

        private void TB_DrawBox_Unchecked(object sender, RoutedEventArgs e)
        {
            SetDrawBoxMode(false);
        }

        /// <summary>
        /// Flips the mode from the current flag instead of reading the toggle button.
        /// </summary>
        private void Img_DrawBox_Click(object sender, MouseButtonEventArgs e)
        {
            // 切换绘制框状态
            SetDrawBoxMode(!isDrawBoxMode);
        }

        /// <summary>
        /// Applies the mode to the canvas, its cursor and tooltip, and the toolbar icon; the null
        /// checks let it run before those controls exist.
        /// </summary>
        private void SetDrawBoxMode(bool enabled)
        {
            isDrawBoxMode = enabled;

            if (MultiObjBoxCanvas != null)
            {
                MultiObjBoxCanvas.SetDrawingMode(enabled);
                MultiObjBoxCanvas.Cursor = enabled ? Cursors.Cross : Cursors.Arrow;

                bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
                MultiObjBoxCanvas.ToolTip = enabled ? (isEnglish ? "Draw a box around the object" : "在图片中框选物体") : null;
            }

            // 更新图标：选中状态使用 kuangxuan_selected，未选中状态使用 kuangxuan
            if (Img_DrawBox != null)
            {
                // The resource keys kuangxuan_selected and kuangxuan are looked up at call time; a
                // missing key would make FindResource throw.
                Img_DrawBox.Source = enabled ? FindResource("kuangxuan_selected") as System.Windows.Media.ImageSource : FindResource("kuangxuan") as System.Windows.Media.ImageSource;
            }
        }

        /// <summary>
        /// After deleting the selected box the label is rewritten as count/6, showing 0/6 if the
        /// canvas is absent.
        /// </summary>
        private void Btn_MultiObj_DeleteBox_Click(object sender, MouseButtonEventArgs e)
        {
            MultiObjBoxCanvas?.DeleteSelected();
            TB_BoxCount.Text = $"{MultiObjBoxCanvas?.GetBoxCount() ?? 0}/6";
        }

        /// <summary>
        /// Clears every box and resets the label to 0/6 directly.
        /// </summary>
        private void Btn_MultiObj_ClearAll_Click(object sender, MouseButtonEventArgs e)
        {
            MultiObjBoxCanvas?.ClearAll();
            TB_BoxCount.Text = "0/6";
        }

        // 多物体建模上传区域：拖拽事件
        private void G_MultiObj_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Takes the first dropped path and shows it; ShowMultiObjPreview ignores a path whose file
        /// does not exist.
        /// </summary>
        private void G_MultiObj_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    multiObjImagePath = files[0];
                    ShowMultiObjPreview();
                }
            }
        }

        /// <summary>
        /// Resizing the preview changes where the image is drawn, so the canvas bounds are
        /// recomputed.
        /// </summary>
        private void Img_MultiObjPreview_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMultiObjCanvasRect();
        }

        /// <summary>
        /// Returns the multi-object area to its empty state, clears boxes and turns drawing off, so
        /// Generate will ask for an image again.
        /// </summary>
        private void Img_MultiObjClear_Click(object sender, MouseButtonEventArgs e)
        {
            multiObjImagePath = "";
            Img_MultiObjPreview.Source = null;
            Img_MultiObjPreview.Visibility = Visibility.Collapsed;
            SP_MultiObj_EmptyState.Visibility = Visibility.Visible;
            SP_MultiObj_Toolbar.Visibility = Visibility.Collapsed;
            Img_MultiObjClose.Visibility = Visibility.Collapsed;
            MultiObjBoxCanvas.Visibility = Visibility.Collapsed;
            MultiObjBoxCanvas.ClearAll();
            TB_BoxCount.Text = "0/6";

            // 关闭绘制框模式
            SetDrawBoxMode(false);
        }

        /// <summary>
        /// Marked handled so the click does not fall through to the upload area; a paste that
        /// yields no existing file changes nothing.
        /// </summary>
        private void Btn_MultiObj_PasteImage_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var filename = SysUtils.PasteImage();
            if (filename != null && File.Exists(filename))
            {
                multiObjImagePath = filename;
                ShowMultiObjPreview();
            }
        }

        /// <summary>
        /// Right-click reuses the left-click paste handler.
        /// </summary>
        private void B_MultiObj_PasteImage_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Btn_MultiObj_PasteImage_Click(sender, e);
        }

        private void ShowMultiObjPreview()
        {
            // Nothing happens for an empty or missing path, so the previous preview stays.
            if (string.IsNullOrEmpty(multiObjImagePath) || !File.Exists(multiObjImagePath))
                return;

            Img_MultiObjPreview.Source = ImageUtils.getImageSource(multiObjImagePath);
            Img_MultiObjPreview.Visibility = Visibility.Visible;
            SP_MultiObj_EmptyState.Visibility = Visibility.Collapsed;
            SP_MultiObj_Toolbar.Visibility = Visibility.Visible;
            Img_MultiObjClose.Visibility = Visibility.Visible;
            MultiObjBoxCanvas.Visibility = Visibility.Visible;
            // Boxes are cleared on every new image, because their positions belong to the old
            // picture.
            MultiObjBoxCanvas.ClearAll();
            TB_BoxCount.Text = "0/6";

            // Removing before adding keeps exactly one count subscription, however many images are
            // loaded.
            MultiObjBoxCanvas.BoxCountChanged -= OnMultiObjBoxCountChanged;
            MultiObjBoxCanvas.BoxCountChanged += OnMultiObjBoxCountChanged;

            // 延迟更新画布矩形，确保图片已渲染完成
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // The bounds are computed at Loaded priority, after layout has given the preview
                // its ActualWidth; computing them sooner would return early on a zero width.
                UpdateMultiObjCanvasRect();
            }));
        }

        /// <summary>
        /// Fits the canvas to the preview control and tells it where the image is drawn inside it;
        /// it returns early until there is a source and a laid-out width.
        /// </summary>
        private void UpdateMultiObjCanvasRect()
        {
            if (Img_MultiObjPreview.Source == null || Img_MultiObjPreview.ActualWidth <= 0)
                return;

            var imageWidth = Img_MultiObjPreview.Source.Width;
            var imageHeight = Img_MultiObjPreview.Source.Height;
            var controlWidth = Img_MultiObjPreview.ActualWidth;
            var controlHeight = Img_MultiObjPreview.ActualHeight;

            // 计算图片在 Image 控件中的实际渲染区域（Uniform 模式）
            var scale = Math.Min(controlWidth / imageWidth, controlHeight / imageHeight);
            // Uniform fit scales by the smaller ratio; for a 1000×500 image in a 400×400 control
            // the scale is min(0.4, 0.8) = 0.4, giving a 400×200 image area.
            var renderWidth = imageWidth * scale;
            var renderHeight = imageHeight * scale;
            // The drawn image is centred, so in that example it starts at x = 0 and y = (400 −
            // 200) / 2 = 100.
            var renderX = (controlWidth - renderWidth) / 2;
            var renderY = (controlHeight - renderHeight) / 2;

            // The canvas covers the whole control, while boxes are limited to the image area
            // passed in below.
            MultiObjBoxCanvas.Width = controlWidth;
            MultiObjBoxCanvas.Height = controlHeight;
            MultiObjBoxCanvas.SetImageRenderRect(renderX, renderY, renderWidth, renderHeight);
        }

        private void OnMultiObjBoxCountChanged(int count)
        {
            // The count callback is run through the dispatcher, so the label is updated on the UI
            // thread whichever thread raised it.
            Dispatcher.Invoke(() =>
            {
                TB_BoxCount.Text = $"{count}/6";
            });
        }
        #endregion

    }
}
