/*
 * Hosts one of three child panels (WR_Windows and the two SD WebUI panels) inside CC_Container and
 * keeps each panel it creates in a cache, so switching back reuses the same instance. It also
 * loads a saved render config from JSON and pushes it into the panels and the prompt boxes of the
 * owning WindowRender, and it saves the panels' settings plus prompts as per-tab JSON files with
 * copied images and one combined JSON file. doInit must run before switching, because switchPanel
 * and OnComponentChanged read windowRender. WR_RenderHistory lists render history items that are
 * read on a background thread and reloads them whenever a RenderHistoryUpdated broadcast arrives
 * while the control is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text;
using System.Threading.Tasks;
using AIDesktopTools.Elements;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;

namespace AIDesktopTools.Modules.Components
{
    public partial class WR_MainPanel : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The equality check means that selecting the panel already shown raises no notification
        /// and runs no OnComponentChanged. A new value first notifies bindings and then initializes
        /// the new panel.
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

        public WR_SDWebUI_EasyMode C_WR_SDWebUI_EasyMode { get; set; }
        public WR_SDWebUI_ProMode C_WR_SDWebUI_ProMode { get; set; }
        public WR_Windows C_WR_Windows { get; set; }
        /// <summary>
        /// Mode of the active panel. exportRenderConfig reads it, and the save handler writes it
        /// into the "extra" record. switchPanel and doInit set it to "windows".
        /// </summary>
        public string paramMode = "pro";
        /// <summary>
        /// Chooses which child getConfig reads from. Nothing in this class assigns it after
        /// initialization.
        /// </summary>
        public string configParamMode = "pro";
        /// <summary>
        /// Gate for OnComponentChanged: while it is 0, which is until doInit runs, changing
        /// CurrentComponent initializes nothing.
        /// </summary>
        int component_init_idx = 0;
        /// <summary>
        /// Nested config parsed by update_params: section ("easy", "pro", "extra"), then tab or
        /// "data", then string settings. It is assigned before the children's update_params are
        /// called.
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> curConfigdata;
        private UserControl currentComponent;
        public WindowRender windowRender;

        /// <summary>
        /// Cache keyed by the exact name passed to loadComponent.
        /// </summary>
        private Dictionary<string, UserControl> components = new Dictionary<string, UserControl>();

        public WR_MainPanel()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        private bool isFirstInit = true;

        /// <summary>
        /// Runs once, and later calls return at once. The counter is raised before loadComponent so
        /// that the setter's OnComponentChanged already initializes WR_Windows. The explicit call
        /// after it initializes the panel again, so a child's doInit must tolerate repeated calls.
        /// </summary>
        public void doInit(WindowRender windowRender)
        {
            if (!isFirstInit)
            {
                return;
            }
            isFirstInit = false;
            this.windowRender = windowRender;
            component_init_idx++;
            loadComponent(typeof(WR_Windows).Name);
            OnComponentChanged();
            paramMode = "windows";
        }

        public WR_SDWebUI_EasyMode get_WR_SDWebUI_EasyMode()
        {
            return C_WR_SDWebUI_EasyMode;
        }

        public WR_SDWebUI_ProMode get_WR_SDWebUI_ProMode()
        {
            return C_WR_SDWebUI_ProMode;
        }

        /// <summary>
        /// Checks the cache first. Otherwise it matches the name by suffix against the three panel
        /// types, then creates, caches, records and displays the panel. A name that matches none
        /// leaves the display unchanged. typeof(WR_Windows).Name equals the "WR_Windows" literal
        /// used by switchPanel, so both reach the same cache entry.
        /// </summary>
        private void loadComponent(string componentName)
        {
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }
            if (components.ContainsKey(componentName))
            {
                CurrentComponent = components[componentName];
                CC_Container.Content = CurrentComponent;
                return;
            }
            if (componentName.EndsWith(typeof(WR_SDWebUI_EasyMode).Name))
            {
                WR_SDWebUI_EasyMode easyMode = new WR_SDWebUI_EasyMode();
                components[componentName] = easyMode;
                // The setter runs OnComponentChanged here, so easyMode.doInit(this) is called
                // before C_WR_SDWebUI_EasyMode is assigned on the next line. The pro branch
                // assigns its property first.
                CurrentComponent = easyMode;
                C_WR_SDWebUI_EasyMode = easyMode;
                CC_Container.Content = CurrentComponent;
                return;
            }
            if (componentName.EndsWith(typeof(WR_SDWebUI_ProMode).Name))
            {
                WR_SDWebUI_ProMode proMode = new WR_SDWebUI_ProMode();
                components[componentName] = proMode;
                C_WR_SDWebUI_ProMode = proMode;
                CurrentComponent = proMode;
                CC_Container.Content = CurrentComponent;
                return;
            }
            if (componentName.EndsWith("WR_Windows"))
            {
                WR_Windows windows = new WR_Windows();
                components[componentName] = windows;
                C_WR_Windows = windows;
                CurrentComponent = windows;
                CC_Container.Content = CurrentComponent;
            }
        }

        /// <summary>
        /// Chooses the doInit call by concrete type: the SD WebUI panels receive this panel, while
        /// WR_Windows receives the WindowRender kept by doInit. It then syncs the save button and
        /// the tutorial hint.
        /// </summary>
        private void OnComponentChanged()
        {
            if (component_init_idx == 0)
            {
                return;
            }
            if (CurrentComponent is WR_SDWebUI_EasyMode)
            {
                ((WR_SDWebUI_EasyMode)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is WR_SDWebUI_ProMode)
            {
                ((WR_SDWebUI_ProMode)CurrentComponent).doInit(this);
            }
            else if (CurrentComponent is WR_Windows)
            {
                ((WR_Windows)CurrentComponent).doInit(windowRender);
            }
            UpdateBottomHintVisibility();
        }

        private void Switch_Panel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            switchPanel(sender);
        }

        public void switchEasyMode()
        {
            switchPanel(null);
        }

        public void switchProMode()
        {
            switchPanel(null);
        }

        public void switchWindows()
        {
            switchPanel(null);
        }

        /// <summary>
        /// Ignores sender and always shows WR_Windows, so every public switch method ends here. If
        /// loadComponent changed CurrentComponent, the setter has already run OnComponentChanged,
        /// and the explicit call runs it again.
        /// </summary>
        private void switchPanel(object sender)
        {
            loadComponent("WR_Windows");
            paramMode = "windows";
            windowRender.C_WR_Windows = C_WR_Windows;
            OnComponentChanged();
        }


        /// <summary>
        /// Delegates only when paramMode is "easy" or "pro". While it is "windows", nothing is
        /// exported.
        /// </summary>
        public void exportRenderConfig(string image_path)
        {
            if (paramMode == "easy")
            {
                C_WR_SDWebUI_EasyMode.exportRenderConfig(image_path);
            }
            else if (paramMode == "pro")
            {
                C_WR_SDWebUI_ProMode.exportRenderConfig(image_path);
            }
        }

        /// <summary>
        /// Static and driven by the parsed record's own param_mode, not by this panel's state. For
        /// any other mode it builds three lines, for example "Prompt:cat", then "Negative
        /// Prompt:blur", then "Base Model:m;LoRA:l;Module:x;Sampler:s;" followed on the same line
        /// by "Steps:20;Cfg:7;Seed:1;Size:512x768;".
        /// </summary>
        public static string buildLargeImgDesc(JSONParser parser)
        {
            string param_mode = parser.GetString("param_mode");
            if (param_mode.Equals("pro"))
            {
                return WR_SDWebUI_ProMode.buildLargeImgDesc(parser);
            }
            else if (param_mode.Equals("easy"))
            {
                return WR_SDWebUI_EasyMode.buildLargeImgDesc(parser);
            }
            else
            {
                StringBuilder img_desc_sb = new StringBuilder();
                // If a parser call throws, the catch keeps what was already appended, and that
                // partial text is returned.
                try
                {
                    img_desc_sb.Append("Prompt:").Append(parser.GetString("prompt"));
                    img_desc_sb.AppendLine();
                    img_desc_sb.Append("Negative Prompt:").Append(parser.GetString("negative_prompt"));
                    img_desc_sb.AppendLine();
                    img_desc_sb.Append("Base Model:").Append(parser.GetString("extra.base_model")).Append(";");
                    img_desc_sb.Append("LoRA:").Append(parser.GetString("extra.lora")).Append(";");
                    img_desc_sb.Append("Module:").Append(parser.GetString("module")).Append(";");
                    img_desc_sb.Append("Sampler:").Append(parser.GetString("sampler_index")).Append(";");
                    img_desc_sb.AppendLine();
                    img_desc_sb.Append("Steps:").Append(parser.GetString("steps")).Append(";");
                    img_desc_sb.Append("Cfg:").Append(parser.GetString("cfg")).Append(";");
                    img_desc_sb.Append("Seed:").Append(parser.GetString("seed")).Append(";");
                    img_desc_sb.Append("Size:").Append(parser.GetString("extra.size_width")).Append("x");
                    img_desc_sb.Append(parser.GetString("extra.size_height")).Append(";");

                }
                catch (Exception e)
                {

                }
                return img_desc_sb.ToString();
            }
        }

        /// <summary>
        /// Returns false on any exception, such as an unreadable file, malformed JSON, or a missing
        /// "data", "param_mode", "negText" or "posText" entry under "extra". Steps already done
        /// before the failure stay applied, including curConfigdata and the children's updates.
        /// </summary>
        public bool update_params(string configFile)
        {
            try
            {
                string json_text = FileUtils.ReadAllText(configFile);
                curConfigdata = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(json_text);
                if (C_WR_SDWebUI_EasyMode != null)
                {
                    C_WR_SDWebUI_EasyMode.update_params();
                }
                if (C_WR_SDWebUI_ProMode != null)
                {
                    C_WR_SDWebUI_ProMode.update_params();
                }

                if (curConfigdata.ContainsKey("extra"))
                {
                    // Reads the "data" record written by the save handler. Its param_mode replaces
                    // paramMode, but for both "pro" and "easy" switchPanel then shows WR_Windows
                    // and sets paramMode to "windows".
                    Dictionary<string, string> extraData = curConfigdata["extra"]["data"];
                    paramMode = extraData["param_mode"];
                    windowRender.TB_NegText.Text = extraData["negText"];
                    windowRender.TB_PosText.Text = extraData["posText"];
                    if (paramMode.Equals("pro"))
                    {
                        switchPanel(null);
                    }
                    else if (paramMode.Equals("easy"))
                    {
                        switchPanel(null);
                    }
                }

                return true;

            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the selected child's dictionary with the current prompt texts added, so negText
        /// and posText override any keys of the same name. If configParamMode is neither "pro" nor
        /// "easy", the result holds only param_mode and the two texts.
        /// </summary>
        public Dictionary<string, string> getConfig()
        {
            Dictionary<string, string> dataConfig = new Dictionary<string, string>();
            dataConfig["param_mode"] = configParamMode;
            if (configParamMode.Equals("pro"))
            {
                dataConfig = C_WR_SDWebUI_ProMode.getConfig(false);
            }
            else if (configParamMode.Equals("easy"))
            {
                dataConfig = C_WR_SDWebUI_EasyMode.getConfig(false);
            }

            string NegText = windowRender.TB_NegText.Text;
            string PosText = windowRender.TB_PosText.Text;
            dataConfig["negText"] = NegText;
            dataConfig["posText"] = PosText;
            return dataConfig;
        }

        /// <summary>
        /// The current panel handles the save first through handleSaveEvent. This panel's own
        /// dialog opens only when that returns false, or when the current panel is none of the
        /// three types.
        /// </summary>
        private void Btn_ShowSaveDialog_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bool saveEvent_handel = false;
            if (currentComponent is WR_Windows)
            {
                saveEvent_handel = ((WR_Windows)currentComponent).handleSaveEvent();
            }
            else if (currentComponent is WR_SDWebUI_ProMode)
            {
                saveEvent_handel = ((WR_SDWebUI_ProMode)currentComponent).handleSaveEvent();
            }
            else if (currentComponent is WR_SDWebUI_EasyMode)
            {
                saveEvent_handel = ((WR_SDWebUI_EasyMode)currentComponent).handleSaveEvent();
            }
            if (!saveEvent_handel)
            {
                showSaveFileDialog(true);
            }
        }

        /// <summary>
        /// In WR_Windows the save button is collapsed and the tutorial hint shown; other panels get
        /// the reverse. The null checks let this run even when those named elements are not set.
        /// </summary>
        private void UpdateBottomHintVisibility()
        {
            bool isWindowsMode = CurrentComponent is WR_Windows;
            if (Btn_ShowSaveDialog != null)
            {
                Btn_ShowSaveDialog.Visibility = isWindowsMode ? Visibility.Collapsed : Visibility.Visible;
            }
            if (TB_TutorialHint != null)
            {
                TB_TutorialHint.Visibility = isWindowsMode ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void TBL_Run_Tutorial_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ProcessUtils.OpenBrowser(Config.get().TutorialUrl);
        }

        private void showSaveFileDialog(bool isShow)
        {
            if (isShow)
            {
                B_SaveFileDialog.Visibility = Visibility.Visible;
            }
            else
            {
                B_SaveFileDialog.Visibility = Visibility.Collapsed;
            }
        }

        private void Btn_Cancel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            showSaveFileDialog(false);
        }

        /// <summary>
        /// Needs a connected backend. It collects the settings of each SD WebUI panel created so
        /// far under "easy" and "pro", adds an "extra" record with the prompts, api_type and
        /// paramMode, writes per-tab files with copied images, and finally writes the combined
        /// file.
        /// </summary>
        private void Btn_SaveConfig_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (windowRender.mainWindow.sdWebUIServer == null || !windowRender.mainWindow.sdWebUIServer.isConnected)
            {
                MessageBoxUtils.UCError("请先连接后台", this);
                return;
            }

            string saveFileName = TB_SaveFileName.Text;

            Dictionary<string, Dictionary<string, Dictionary<string, string>>> config_save = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
            if (C_WR_SDWebUI_EasyMode != null)
            {
                config_save["easy"] = C_WR_SDWebUI_EasyMode.getConfigSave(true);
            }
            if (C_WR_SDWebUI_ProMode != null)
            {
                config_save["pro"] = C_WR_SDWebUI_ProMode.getConfigSave(true);
            }

            string NegText = windowRender.TB_NegText.Text;
            string PosText = windowRender.TB_PosText.Text;

            string saveFilePath = "";
            string imgPath = "";
            string saveImgFilePath = "";

            Dictionary<string, Dictionary<string, string>> extraData = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> extraConfig = new Dictionary<string, string>();
            extraConfig["negText"] = NegText;
            extraConfig["posText"] = PosText;
            // api_type comes from the easy panel only when paramMode is "easy". Any other mode,
            // including "windows", reads it from the pro panel.
            extraConfig["api_type"] = paramMode.Equals("easy") ? C_WR_SDWebUI_EasyMode.getAPI_Type() : C_WR_SDWebUI_ProMode.getAPI_Type();
            extraConfig["param_mode"] = paramMode;
            extraData["data"] = extraConfig;
            config_save["extra"] = extraData;

            bool res_all_done = true;
            // Only the "easy" and "pro" sections produce tab files, and only their Text2Image and
            // Image2Image tabs do. The "extra" section goes only into the combined file.
            foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, string>>> kv1 in config_save)
            {
                var key = kv1.Key;
                if (key.Equals("pro") || key.Equals("easy"))
                {
                    foreach (KeyValuePair<string, Dictionary<string, string>> kv2 in kv1.Value)
                    {
                        saveFilePath = Config.get().SDWebUICustomConfigPath;
                        string tabType = kv2.Key;
                        if (tabType.Equals("Text2Image") || tabType.Equals("Image2Image"))
                        {
                            Dictionary<string, string> config = kv2.Value;
                            // Example with root R, name "foo", tab "Text2Image" and key "pro": the
                            // folder is R\Text2Image\foo\ and the file is
                            // R\Text2Image\foo\foo_pro.json. saveFilePath is reset from Config for
                            // each tab, so folders do not nest across tabs.
                            saveFilePath = saveFilePath + "\\" + tabType + "\\" + saveFileName + "\\";
                            string savaFilePath = saveFilePath + saveFileName + "_" + key + ".json";
                            FileUtils.getSaveFilePath(savaFilePath);
                            // This file is serialized before the image paths below are rewritten,
                            // so it keeps the original paths. config is the same dictionary held
                            // in config_save, so the rewritten paths appear only in the combined
                            // file. A failed write breaks the inner loop, and the check after it
                            // stops the outer loop.
                            if (!FileUtils.WriteAllText(savaFilePath, System.Text.Json.JsonSerializer.Serialize(config)))
                            {
                                res_all_done = false;
                                break;
                            }

                            // The entries ctrlnet1_img to ctrlnet3_img must all exist, or the
                            // indexer throws. A non-empty path such as C:\pics\a.png is copied to
                            // R\Text2Image\foo\a.png and stored as \Text2Image\foo\a.png, which is
                            // relative to the root.
                            for (int i = 1; i <= 3; i++)
                            {
                                imgPath = config[string.Format("ctrlnet{0}_img", i)];
                                if (imgPath.Length > 0)
                                {
                                    saveImgFilePath = saveFilePath + Path.GetFileName(imgPath);
                                    ImageUtils.CopyImageFileToPng(imgPath, saveImgFilePath);
                                    config[string.Format("ctrlnet{0}_img", i)] = saveImgFilePath.Replace(Config.get().SDWebUICustomConfigPath, "");
                                }
                            }

                            // "image" is optional and is handled the same way when present.
                            if (config.ContainsKey("image"))
                            {
                                imgPath = config["image"];
                                if (imgPath.Length > 0)
                                {
                                    saveImgFilePath = saveFilePath + Path.GetFileName(imgPath);
                                    ImageUtils.CopyImageFileToPng(imgPath, saveImgFilePath);
                                    config["image"] = saveImgFilePath.Replace(Config.get().SDWebUICustomConfigPath, "");
                                }
                            }
                        }
                    }
                }

                if (!res_all_done)
                {
                    break;
                }
            }
            if (!res_all_done)
            {
                MessageBoxUtils.UCError("保存失败", this);
                return;
            }
            // The combined file is R\foo.json. A failed write here leaves the dialog open and
            // shows no message. On success, updatePreConfigs lets windowRender refresh its saved
            // configs.
            saveFilePath = Config.get().SDWebUICustomConfigPath + "\\" + saveFileName + ".json";

            if (FileUtils.WriteAllText(saveFilePath, System.Text.Json.JsonSerializer.Serialize(config_save)))
            {
                showSaveFileDialog(false);
                MessageBoxUtils.UCSuccess("保存成功", this);
                windowRender.updatePreConfigs();
            }
        }
    }

    public partial class WR_RenderHistory : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Bound through DataContext = this. It is modified only on the UI thread, inside
        /// RefreshHistory's dispatcher callback.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<DataItems.RenderHistoryItem> HistoryItems { get; } = new System.Collections.ObjectModel.ObservableCollection<DataItems.RenderHistoryItem>();

        private WindowRender parentModule;
        private bool isSubscribed = false;

        public WR_RenderHistory()
        {
            InitializeComponent();
            this.DataContext = this;

            // The title is chosen once, at construction. Only the exact value "en-US" gives the
            // English title.
            bool isEn = Utils.LanguageManager.CurrentLanguage == "en-US";
            TB_Title.Text = isEn ? "Render History" : "生成历史";
        }

        public void Init(WindowRender parent)
        {
            this.parentModule = parent;
            RefreshHistory();
        }

        /// <summary>
        /// The items are read on the thread pool and then the whole collection is replaced on the
        /// dispatcher, because a bound ObservableCollection has to be changed on the UI thread. The
        /// empty label is shown when no items come back.
        /// </summary>
        private void RefreshHistory()
        {
            // Run on background to avoid stuttering UI during file reads
            System.Threading.Tasks.Task.Run(() =>
            {
                var historyFiles = Utils.RenderHistoryStore.GetHistoryItems();
                
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    HistoryItems.Clear();
                    foreach (var item in historyFiles)
                    {
                        HistoryItems.Add(item);
                    }
                    TB_Empty.Visibility = HistoryItems.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                }));
            });
        }

        /// <summary>
        /// Only a Border whose DataContext is a RenderHistoryItem counts. Before Init, parentModule
        /// is null and the click does nothing.
        /// </summary>
        private void HistoryItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.DataContext is DataItems.RenderHistoryItem item)
            {
                parentModule?.ApplyRenderHistoryItem(item);
            }
        }

        /// <summary>
        /// Moves to the main thread and calls RefreshHistory, which goes back to a background
        /// thread for the file reads.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object sender, Extends.MsgBroadcaster.MsgEventArgs e)
        {
            if (e.Data.Action == Extends.MsgBroadcastAction.RenderHistoryUpdated)
            {
                // Refresh when the stored history changes
                Utils.SysUtils.RunOnMain(() => RefreshHistory());
            }
        }

        /// <summary>
        /// MsgReceived is reached through the type, so the handler stays attached until Unloaded
        /// removes it. The flag stops a second subscription when Loaded fires again after the
        /// control is added back to the tree.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!isSubscribed)
            {
                Extends.MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
                isSubscribed = true;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (isSubscribed)
            {
                Extends.MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
                isSubscribed = false;
            }
        }
    }
}
