/*
 * Drives a settings sidebar that holds a history tab and a settings tab, covering an LLM provider
 * form, skill toggles and the status of the Blender, SketchUp, Rhino and PowerPoint tool
 * connections. doInit receives the AIAgentAssist, loads its config into the controls and starts a
 * 2.5-second UI timer that keeps repainting the three MCP status rows. Each row works through a
 * chain of checks (plugin installed, toggle on, app running, port listening, skill ready), and
 * where the last step fails it starts a throttled background reconnect. Cached nullable flags,
 * in-flight flags and last-attempt timestamps are kept in fields and shared between the timer, the
 * click handlers and the background tasks. Checkbox edits write straight into the agent config and
 * save it. At most one DCC toggle (Blender, SketchUp, Rhino) stays enabled at a time, and
 * switching between them rebuilds the skill manager.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AIDesktopTools.Agent;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using AIDesktopTools.Windows;

namespace AIDesktopTools.Modules.Components
{
    public partial class AIA_AgentSidebar : UserControl
    {
        /// <summary>
        /// Minimum gaps between automatic attempts. The timer ticks every 2.5 s, so a 45 s gap
        /// skips about 18 ticks after each Blender or SketchUp reconnect, and a 15 s gap skips
        /// about 6 after each Rhino legacy one. The 6 s value spaces out the background SketchUp
        /// health probes.
        /// </summary>
        private static readonly TimeSpan BlenderAutoReconnectInterval = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan SketchUpAutoReconnectInterval = TimeSpan.FromSeconds(45);
        private static readonly TimeSpan SketchUpHealthCheckInterval = TimeSpan.FromSeconds(6);
        private static readonly TimeSpan RhinoLegacyAutoReconnectInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Set once Panel_History.doInit has run, so later tab switches only refresh the history
        /// panel.
        /// </summary>
        private bool _historyInitialized;
        private AIAgentAssist agentAssist;
        /// <summary>
        /// Detection results cached from the background scan in LoadToolServersToUI or from install
        /// and connect clicks. Null means "not checked yet": the status rows treat it as unknown
        /// rather than missing, while the auto-reconnect guards require an explicit true.
        /// </summary>
        private bool? _rhinoBackendInstalled = null;
        private bool? _blenderAddonInstalled = null;
        private bool? _blenderUvxAvailable = null;
        private bool? _sketchUpAddonInstalled = null;
        /// <summary>
        /// UI-thread timer created once per control by EnsureRhinoStatusPoll. It repaints all three
        /// MCP rows, not only the Rhino row.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _rhinoStatusTimer;
        private bool _statusPollingPaused;
        /// <summary>
        /// Each in-flight flag is true while a reconnect for that app is awaiting. It blocks
        /// duplicate auto or manual attempts and makes the row show the "connecting" caption with a
        /// disabled button.
        /// </summary>
        private bool _blenderReconnectInFlight;
        private bool _sketchUpReconnectInFlight;
        private bool _rhinoLegacyReconnectInFlight;
        private bool _sketchUpHealthCheckInFlight;
        /// <summary>
        /// Result of the most recent SketchUp health probe. Null until a probe or connect click
        /// sets it; the "connected" state needs it to be exactly true.
        /// </summary>
        private bool? _sketchUpServerResponsive = null;
        /// <summary>
        /// Suppresses CB_ToolEnabled_Changed and CB_RhinoVersion_SelectionChanged while the code
        /// itself sets checkboxes or combo selection, so loading does not save settings or reset
        /// the skill manager.
        /// </summary>
        private bool _loadingToolUI;
        private bool isFirstInit = true;
        /// <summary>
        /// Time of the last manual Rhino connect that ended with the rhino_official_mcneel skill
        /// ready. For 10 minutes after it, the official row shows "attached" while Rhino is
        /// running, even if the skill reports not ready.
        /// </summary>
        private DateTime _mcpAttachOkUtc = DateTime.MinValue;
        /// <summary>
        /// MinValue makes the first comparison against the interval pass at once, because UtcNow
        /// minus MinValue is far larger than any interval.
        /// </summary>
        private DateTime _lastBlenderReconnectAttemptUtc = DateTime.MinValue;
        private DateTime _lastSketchUpReconnectAttemptUtc = DateTime.MinValue;
        private DateTime _lastSketchUpHealthCheckUtc = DateTime.MinValue;
        private DateTime _lastRhinoLegacyReconnectAttemptUtc = DateTime.MinValue;

        public AIA_AgentSidebar()
        {
            InitializeComponent();
        }

        public void doInit(AIAgentAssist agentAssist)
        {
            // A null assistant is ignored and leaves the control empty. Every later handler also
            // checks agentAssist before touching config.
            if (agentAssist == null) return;
            this.agentAssist = agentAssist;
            LoadSettingsFromConfig();
            HideLlmModeSection();
            EnsureRhinoStatusPoll();
            // Only the first call forces the settings tab. Later calls reload the values but keep
            // whichever tab the user has open.
            if (isFirstInit)
            {
                isFirstInit = false;
                ApplyTabState(showHistory: false);
            }
        }

        private void EnsureRhinoStatusPoll()
        {
            // The timer is created once; repeated doInit calls reuse it instead of stacking extra
            // Tick handlers.
            if (_rhinoStatusTimer != null) return;
            _rhinoStatusTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2.5)
            };
            _rhinoStatusTimer.Tick += (s, e) =>
            {
                // Skips work while polling is paused or the control is hidden, so the process and
                // port checks inside the row updates do not run for an unseen sidebar.
                if (_statusPollingPaused || !IsVisible) return;
                RefreshMcpStatusRows();
            };
            _rhinoStatusTimer.Start();
        }

        public void SetStatusPollingPaused(bool paused)
        {
            // Repeating the current state is a no-op. Unpausing while visible repaints at once
            // instead of waiting up to 2.5 s for the next tick.
            if (_statusPollingPaused == paused) return;
            _statusPollingPaused = paused;
            if (!paused && IsVisible)
            {
                RefreshMcpStatusRows();
            }
        }

        private void RefreshMcpStatusRows()
        {
            // Any exception from one row update is swallowed, and the rows after it are skipped
            // for that tick. The timer keeps running because the exception never leaves the Tick
            // handler.
            try
            {
                UpdateBlenderMcpStatusRow();
                UpdateSketchUpMcpStatusRow();
                UpdateRhinoMcpStatusRow();
            }
            catch { }
        }

        private void HideLlmModeSection()
        {
            // Besides collapsing the section, its size is forced to zero so it takes no layout
            // space. Each element is null-checked because this can run before the template parts
            // exist.
            if (G_LlmModeSection != null)
            {
                G_LlmModeSection.Visibility = Visibility.Collapsed;
                G_LlmModeSection.Width = 0;
                G_LlmModeSection.Height = 0;
            }
            if (B_LlmModeContent != null)
            {
                B_LlmModeContent.Visibility = Visibility.Collapsed;
            }
            if (SP_CustomProvider != null)
            {
                SP_CustomProvider.Visibility = Visibility.Collapsed;
            }
        }

        private void LoadSettingsFromConfig()
        {
            // Loads all three settings groups from the config in order: provider, tool servers,
            // skills.
            if (agentAssist == null) return;
            LoadProviderToUI();
            LoadToolServersToUI();
            LoadSkillsToUI();
        }

        public void ReloadSettingsFromConfig()
        {
            LoadSettingsFromConfig();
        }

        private void Btn_SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            // Pulls UI values into the config, persists them, then pushes the tool toggles to the
            // running skill manager so they apply without a restart.
            if (agentAssist == null) return;
            SyncProviderSettings();
            SyncToolCheckboxes();
            SyncSkillToggles();
            agentAssist.SaveAgentSettings();
            SyncToolsToLiveSkillManager();
            MessageBoxUtils.UCSuccess(GetText("AgentSidebar_SaveSuccess", "Saved"), this);
        }

        private void LoadProviderToUI()
        {
            var config = agentAssist?.GetAgentConfig();
            if (config == null) return;

            // The provider mode is forced to the built-in cloud setting on every load, whatever
            // was saved. The radio buttons and the custom section are locked to match.
            config.UseCustomProvider = false;
            config.ActiveProviderId = "cloud";

            // Raising this flag keeps CB_Provider_SelectionChanged from copying the password box
            // into the previous provider while ItemsSource and SelectedIndex are replaced.
            isLoadingProvider = true;
            try
            {
                var displayProviders = new List<AgentProviderConfig>();
                // Builds the dropdown from the preset list, minus the "cloud" entry. Where the
                // config already has a provider with the same id (case-insensitive), the saved
                // object is shown in place of the preset, so its key and model appear.
                foreach (var preset in LlmPresets.GetPresets())
                {
                    if (preset.ProviderId == "cloud") continue;

                    AgentProviderConfig matched = null;
                    if (config.Providers != null)
                    {
                        foreach (var p in config.Providers)
                        {
                            if (string.Equals(p.ProviderId, preset.ProviderId, StringComparison.OrdinalIgnoreCase))
                            {
                                matched = p;
                                break;
                            }
                        }
                    }
                    displayProviders.Add(matched ?? preset);
                }

                CB_Provider.ItemsSource = displayProviders;

                RB_Cloud.IsChecked = true;
                RB_Custom.IsChecked = false;
                SP_CustomProvider.Visibility = Visibility.Collapsed;

                // The loop selects the entry whose id matches the active id and keeps index 0 when
                // none does. ActiveProviderId was just forced to "cloud", and that preset is
                // skipped above, so normally the first provider is selected.
                string activeId = config.ActiveProviderId ?? "";
                int selectIdx = 0;
                for (int i = 0; i < displayProviders.Count; i++)
                {
                    if (string.Equals(displayProviders[i].ProviderId, activeId, StringComparison.OrdinalIgnoreCase))
                    {
                        selectIdx = i;
                        break;
                    }
                }
                CB_Provider.SelectedIndex = selectIdx;
                // Remembered so the next selection change knows which object should receive the
                // user's unsaved edits.
                previousProvider = CB_Provider.SelectedItem as AgentProviderConfig;
            }
            finally
            {
                isLoadingProvider = false;
            }

            PopulateProviderFields();
            HideLlmModeSection();
        }

        private void RB_Cloud_Checked(object sender, RoutedEventArgs e)
        {
            if (SP_CustomProvider != null) SP_CustomProvider.Visibility = Visibility.Collapsed;
        }

        private void RB_Custom_Checked(object sender, RoutedEventArgs e)
        {
            // The custom option cannot stay selected: checking it immediately checks the cloud
            // button again, whose handler collapses the custom section.
            if (SP_CustomProvider != null) SP_CustomProvider.Visibility = Visibility.Collapsed;
            if (RB_Cloud != null) RB_Cloud.IsChecked = true;
        }

        private bool isLoadingProvider = false;
        private AgentProviderConfig previousProvider = null;

        private void CB_Provider_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isLoadingProvider) return;

            // Before switching, the key, model and (for custom_openai only) base URL typed for the
            // old entry are written back into that entry. Edits are kept in memory when moving
            // between providers but are saved only by the Save button.
            if (previousProvider != null && PB_ApiKey != null)
            {
                previousProvider.ApiKey = PB_ApiKey.Password ?? "";
                previousProvider.Model = CB_Model.Text ?? "";
                if (previousProvider.ProviderId == "custom_openai" && TB_BaseUrl != null)
                    previousProvider.BaseUrl = TB_BaseUrl.Text ?? "";
            }

            PopulateProviderFields();
            previousProvider = CB_Provider.SelectedItem as AgentProviderConfig;
        }

        private void PopulateProviderFields()
        {
            var selected = CB_Provider.SelectedItem as AgentProviderConfig;
            if (selected == null) return;

            // The model list follows the provider id. A saved model is put into the editable text,
            // even if it is not in the list; with no saved model, the first option is selected;
            // with neither, the box is left as it was.
            var models = LlmPresets.GetModelOptions(selected.ProviderId);
            CB_Model.ItemsSource = models;

            string savedModel = selected.Model ?? "";
            if (!string.IsNullOrEmpty(savedModel))
            {
                CB_Model.Text = savedModel;
            }
            else if (models.Count > 0)
            {
                CB_Model.SelectedIndex = 0;
            }

            PB_ApiKey.Password = selected.ApiKey ?? "";

            // Only custom_openai shows the base URL row. Other providers keep their BaseUrl
            // untouched, and SyncProviderSettings also writes the URL only for this id.
            if (selected.ProviderId == "custom_openai")
            {
                G_BaseUrlRow.Visibility = Visibility.Visible;
                TB_BaseUrl.Text = selected.BaseUrl ?? "";
            }
            else
            {
                G_BaseUrlRow.Visibility = Visibility.Collapsed;
            }
        }

        private void SyncProviderSettings()
        {
            var config = agentAssist?.GetAgentConfig();
            if (config == null) return;

            // Repeats the forced cloud mode before saving, so a stale custom setting cannot be
            // persisted.
            config.UseCustomProvider = false;
            config.ActiveProviderId = "cloud";

            var selected = CB_Provider.SelectedItem as AgentProviderConfig;
            if (selected == null) return;

            // Writes the form into the selected provider object in place. The same object is what
            // the dropdown displays, so no separate copy is kept.
            selected.ApiKey = PB_ApiKey.Password ?? "";
            selected.Model = CB_Model.Text ?? "";

            if (selected.ProviderId == "custom_openai")
            {
                selected.BaseUrl = TB_BaseUrl.Text ?? "";
            }
        }

        private void Btn_History_Click(object sender, RoutedEventArgs e)
        {
            ShowHistoryTab();
        }

        private void Btn_Settings_Click(object sender, RoutedEventArgs e)
        {
            ShowSettingsTab();
        }

        private void TB_TabHistory_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ShowHistoryTab();
        }

        private void TB_TabSettings_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ShowSettingsTab();
        }

        public void ShowSettingsTab()
        {
            // Reloads from config every time the settings tab is shown, so changes made elsewhere
            // appear, and unsaved edits on the form are discarded.
            LoadSettingsFromConfig();
            ApplyTabState(showHistory: false);
        }

        private void ShowHistoryTab()
        {
            // EnsureHistoryInitialized returns true only on the call that ran the first init, so
            // refresh runs only when init did not just happen. With agentAssist still null, init
            // is skipped and refresh is called instead.
            if (!EnsureHistoryInitialized())
            {
                Panel_History?.RefreshHistory();
            }
            ApplyTabState(showHistory: true);
        }

        private bool EnsureHistoryInitialized()
        {
            // Returns false when init already ran or cannot run yet. The flag is set only after
            // doInit succeeds, so an exception leaves it false and the next call retries.
            if (_historyInitialized || agentAssist == null || Panel_History == null) return false;

            Panel_History.doInit(agentAssist);
            _historyInitialized = true;
            return true;
        }

        private void ApplyTabState(bool showHistory)
        {
            // Both panels must exist. Missing theme brushes fall back to fixed colors, so the tabs
            // stay readable without the resource dictionary.
            if (Panel_History == null || Panel_Settings == null) return;

            Brush activeBrush = TryFindResource("SCB_9") as Brush ?? Brushes.Black;
            Brush inactiveBrush = TryFindResource("SCB_3") as Brush ?? Brushes.Gray;
            Brush underlineActive = TryFindResource("SCB_11") as Brush ?? Brushes.LightGray;

            Panel_History.Visibility = showHistory ? Visibility.Visible : Visibility.Collapsed;
            Panel_Settings.Visibility = showHistory ? Visibility.Collapsed : Visibility.Visible;

            if (TB_TabHistory != null)
            {
                TB_TabHistory.Foreground = showHistory ? activeBrush : inactiveBrush;
                TB_TabHistory.FontWeight = showHistory ? FontWeights.Bold : FontWeights.Normal;
            }

            if (TB_TabSettings != null)
            {
                TB_TabSettings.Foreground = showHistory ? inactiveBrush : activeBrush;
                TB_TabSettings.FontWeight = showHistory ? FontWeights.Normal : FontWeights.Bold;
            }

            if (G_Underline_History != null)
            {
                G_Underline_History.Background = showHistory ? underlineActive : Brushes.Transparent;
            }

            if (G_Underline_Settings != null)
            {
                G_Underline_Settings.Background = showHistory ? Brushes.Transparent : underlineActive;
            }
        }

            /// <summary>
            /// Maps skill ids (case-insensitive) to resource-key suffixes. For example
            /// "modeling_3d" gives "AgentSidebar_Skill_Modeling3D" for the name and
            /// "AgentSidebar_Skill_Modeling3DDesc" for the description.
            /// </summary>
            private static readonly Dictionary<string, string> SkillKeyMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "image_processing", "ImageProcessing" },
                { "design_render", "DesignRender" },
                { "modeling_3d", "Modeling3D" },
                { "docx", "Docx" },
                { "xlsx", "Xlsx" },
                { "pptx", "Pptx" },
                { "pdf", "Pdf" },
                { "web_search", "WebSearch" },
                { "advanced_image", "AdvancedImage" },
                { "cloud_tools", "CloudTools" },
                { "dynamic_local", "DynamicLocal" },
            };

            private string GetText(string key, string fallback)
            {
                // Looks the key up in the application resources. If it is missing, or holds
                // something other than a string, the caller's fallback text is returned.
                string val = Application.Current?.TryFindResource(key) as string;
                return val ?? fallback;
            }

            private string GetSkillI18nName(string skillId, string fallback)
            {
                // Ids not in the map keep the skill manager's own display name without any
                // resource lookup.
                if (SkillKeyMap.TryGetValue(skillId, out string suffix))
                    return GetText($"AgentSidebar_Skill_{suffix}", fallback);
                return fallback;
            }

            private string GetSkillI18nDesc(string skillId, string fallback)
            {
                if (SkillKeyMap.TryGetValue(skillId, out string suffix))
                    return GetText($"AgentSidebar_Skill_{suffix}Desc", fallback);
                return fallback;
            }

            private void LoadToolServersToUI()
            {
                var config = agentAssist?.GetAgentConfig();
                if (config == null) return;

                // An empty or missing server list is replaced by the defaults, so the Blender,
                // SketchUp and PowerPoint checkboxes below have entries to bind to.
                if (config.McpServers == null || config.McpServers.Count == 0)
                    config.McpServers = AgentConfig.CreateDefault().McpServers;

                RhinoMcpBackends.EnsureDefaults(config);
                // Passing null lets the config choose which DCC server survives when more than one
                // was saved as enabled.
                config.EnforceSingleDccMcp(null);

                // Setting the checkboxes fires their Checked/Unchecked handlers. The guard keeps
                // those handlers from saving and resetting the skill manager during load, and
                // finally clears it even if a control throws.
                _loadingToolUI = true;
                try
                {
                CB_RhinoEnabled.IsChecked = config.RhinoMcpEnabled;
                RestoreRhinoSelection(config);
                // Checkboxes for ids not present in the list keep their previous state.
                foreach (var server in config.McpServers)
                {
                    if (string.Equals(server.Id, "blender", StringComparison.OrdinalIgnoreCase))
                    {
                        CB_BlenderEnabled.IsChecked = server.Enabled;
                    }
                    else if (string.Equals(server.Id, "sketchup", StringComparison.OrdinalIgnoreCase))
                    {
                        CB_SketchUpEnabled.IsChecked = server.Enabled;
                    }
                    else if (string.Equals(server.Id, "powerpoint", StringComparison.OrdinalIgnoreCase))
                    {
                        CB_PptEnabled.IsChecked = server.Enabled;
                    }
                }

                }
                finally
                {
                    _loadingToolUI = false;
                }

                // The first repaint uses the cached flags (possibly still null) so the rows appear
                // at once. The slower detection below fills them in later.
                UpdatePptStatus();
                UpdateBlenderMcpStatusRow();
                UpdateSketchUpMcpStatusRow();
                UpdateRhinoMcpStatusRow();

                // App path detection and install checks run on a worker thread. Their results are
                // marshalled back through the dispatcher before any control or cached flag is
                // touched, and the rows are repainted with the fresh values.
                System.Threading.Tasks.Task.Run(() =>
                {
                    string blenderStatus = GetBlenderStatusText(out bool blenderUvxOk);
                    bool blenderInstalled = BlenderAddonInstaller.IsAddonInstalled();
                    string sketchUpStatus = GetSketchUpStatusText();
                    bool sketchUpInstalled = SketchUpMcpInstaller.IsAddonInstalled();
                    string rhinoStatus = RhinoMcpBackends.GetStatusSummary(config);
                    bool rhinoInstalled = RhinoMcpBackends.IsActiveBackendInstalled(config);
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TB_BlenderStatus.Text = blenderStatus;
                        TB_SketchUpStatus.Text = sketchUpStatus;
                        TB_RhinoStatus.Text = rhinoStatus;
                        UpdateRhinoInstallButton(rhinoInstalled);
                        UpdateBlenderInstallButton(blenderInstalled);
                        UpdateSketchUpInstallButton(sketchUpInstalled);
                        _blenderAddonInstalled = blenderInstalled;
                        _blenderUvxAvailable = blenderUvxOk;
                        _sketchUpAddonInstalled = sketchUpInstalled;
                        _rhinoBackendInstalled = rhinoInstalled;
                        UpdateBlenderMcpStatusRow();
                        UpdateSketchUpMcpStatusRow();
                        UpdateRhinoMcpStatusRow();
                    }));
                });
            }

        private bool IsSkillReady(string skillId)
        {
            if (string.IsNullOrEmpty(skillId)) return false;
            try
            {
                // Ready if any registered skill with this id (case-insensitive) reports IsReady. A
                // missing manager, an unknown id or an exception all yield false.
                var skills = agentAssist?.GetSkillManager()?.GetAllSkills();
                if (skills != null)
                {
                    foreach (var s in skills)
                    {
                        if (s == null) continue;
                        if (!string.Equals(s.SkillId, skillId, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (s.IsReady) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        private bool IsRhinoSkillReady(string backendId)
        {
            return IsSkillReady(backendId);
        }

        private bool IsBlenderSkillReady()
        {
            return IsSkillReady("blender");
        }

        private bool IsSketchUpSkillReady()
        {
            // A ready SketchUp skill alone is not enough: the last health probe must also have
            // returned true. Null (no probe yet) counts as not ready.
            return IsSkillReady("sketchup") && _sketchUpServerResponsive == true;
        }

        /// <summary>
        /// Blender MCP 内置页状态行（状态点 + 连接按钮）。
        /// </summary>
        private void UpdateBlenderMcpStatusRow()
        {
            if (G_BlenderMcpStatus == null) return;

            // Starts from the default "Connect" state, or "Connecting" while a reconnect is in
            // flight. Each check below then overrides it and returns, so the first failing
            // condition decides what the row shows.
            G_BlenderMcpStatus.Visibility = Visibility.Visible;
            Btn_StartBlenderMcp.Visibility = Visibility.Visible;
            Btn_StartBlenderMcp.IsEnabled = !_blenderReconnectInFlight;
            Btn_StartBlenderMcp.Content = _blenderReconnectInFlight
                ? GetText("AgentSidebar_Connecting", "连接中…")
                : GetText("AgentSidebar_Connect", "连接");

            // Only a confirmed false shows the install prompt. Null (not scanned yet) falls
            // through to the later checks.
            if (_blenderAddonInstalled != null && !_blenderAddonInstalled.Value)
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_PluginNotInstalled", "未安装插件");
                Btn_StartBlenderMcp.IsEnabled = true;
                Btn_StartBlenderMcp.Content = GetText("AgentSidebar_Install", "安装");
                return;
            }
            if (CB_BlenderEnabled.IsChecked != true)
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_McpNotEnabled", "MCP 未启用");
                return;
            }
            // A missing MCP runtime shows a neutral state rather than an error, because the
            // connect click prepares the runtime itself.
            if (_blenderUvxAvailable != null && !_blenderUvxAvailable.Value)
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_UvxNotFound", "MCP runtime will be prepared automatically");
                return;
            }
            if (IsBlenderSkillReady())
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_McpConnected", "MCP 已连接");
                Btn_StartBlenderMcp.Visibility = Visibility.Collapsed;
                Btn_StartBlenderMcp.IsEnabled = true;
                return;
            }

            // The process check and the port check run on every repaint, which with the timer
            // means every 2.5 s while the sidebar is visible and polling is not paused.
            if (!BlenderAddonInstaller.IsBlenderRunning())
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_BlenderNotOpen", "Blender 未打开");
                return;
            }
            if (!BlenderAddonInstaller.IsAddonServerListening())
            {
                E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                TB_BlenderMcpState.Text = GetText("AgentSidebar_McpNotStarted", "MCP 未启动");
                return;
            }

            // Blender is running and its add-on port is listening, but the skill is not connected,
            // so an automatic reconnect is tried, subject to the throttle.
            E_BlenderMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
            TB_BlenderMcpState.Text = GetText("AgentSidebar_McpNotConnected", "MCP 未连接");
            TryStartBlenderAutoReconnect();
        }

        private void TryStartBlenderAutoReconnect()
        {
            if (_blenderReconnectInFlight || agentAssist == null) return;
            // Both flags must be explicitly true. Until the background scan has filled them, no
            // automatic reconnect is started.
            if (_blenderAddonInstalled != true || _blenderUvxAvailable != true) return;
            if (CB_BlenderEnabled.IsChecked != true) return;
            if (!BlenderAddonInstaller.IsBlenderRunning()) return;
            if (!BlenderAddonInstaller.IsAddonServerListening()) return;

            var now = DateTime.UtcNow;
            // Throttle example: an attempt at 12:00:00 blocks every tick until 12:00:45. The
            // timestamp is stored before the attempt starts, so a failed attempt also waits the
            // full 45 s.
            if ((now - _lastBlenderReconnectAttemptUtc) < BlenderAutoReconnectInterval) return;
            _lastBlenderReconnectAttemptUtc = now;
            _blenderReconnectInFlight = true;
            Btn_StartBlenderMcp.IsEnabled = false;
            Btn_StartBlenderMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");
            // Fire-and-forget: the returned task is discarded. The method below handles its own
            // exceptions and clears the in-flight flag when it ends.
            _ = AutoReconnectBlenderSkillAsync();
        }

        private async Task AutoReconnectBlenderSkillAsync()
        {
            try
            {
                var messages = await agentAssist.ReconnectSkillAsync("blender");
                if (messages != null)
                {
                    foreach (var msg in messages)
                    {
                        if (!string.IsNullOrWhiteSpace(msg))
                            System.Diagnostics.Trace.WriteLine("[Blender Auto Reconnect] " + msg);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[Blender Auto Reconnect] failed: " + ex.Message);
            }
            finally
            {
                // The flag is cleared on both success and failure. The repaint is posted to the
                // dispatcher because the code after the await may not be on the UI thread.
                _blenderReconnectInFlight = false;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => UpdateBlenderMcpStatusRow()));
            }
        }

        /// <summary>
        /// SketchUp MCP 内置页状态行（状态点 + 连接按钮）。
        /// </summary>
        private void UpdateSketchUpMcpStatusRow()
        {
            if (G_SketchUpMcpStatus == null) return;

            G_SketchUpMcpStatus.Visibility = Visibility.Visible;
            Btn_StartSketchUpMcp.Visibility = Visibility.Visible;
            Btn_StartSketchUpMcp.IsEnabled = !_sketchUpReconnectInFlight;
            Btn_StartSketchUpMcp.Content = _sketchUpReconnectInFlight
                ? GetText("AgentSidebar_Connecting", "连接中…")
                : GetText("AgentSidebar_Connect", "连接");

            // Follows the same check order as the Blender row. It also records
            // _sketchUpServerResponsive as false when the app is closed or the port is down, so a
            // stale true cannot show "connected" later.
            if (_sketchUpAddonInstalled != null && !_sketchUpAddonInstalled.Value)
            {
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_PluginNotInstalled", "未安装插件");
                Btn_StartSketchUpMcp.IsEnabled = true;
                Btn_StartSketchUpMcp.Content = GetText("AgentSidebar_Install", "安装");
                return;
            }
            if (CB_SketchUpEnabled.IsChecked != true)
            {
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_McpNotEnabled", "MCP 未启用");
                return;
            }
            if (!SketchUpMcpInstaller.IsSketchUpRunning())
            {
                _sketchUpServerResponsive = false;
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_SketchUpNotOpen", "SketchUp 未打开");
                return;
            }
            if (!SketchUpMcpInstaller.IsAddonServerListening())
            {
                _sketchUpServerResponsive = false;
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_McpNotStarted", "MCP 未启动");
                return;
            }

            // Before reading responsiveness, a background probe is started if 6 s have passed. Its
            // completion repaints this row, which may start the next probe only after a further 6
            // s, so the probe-and-repaint cycle cannot spin.
            QueueSketchUpHealthCheckIfDue();

            if (IsSketchUpSkillReady())
            {
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_McpConnected", "MCP 已连接");
                Btn_StartSketchUpMcp.Visibility = Visibility.Collapsed;
                Btn_StartSketchUpMcp.IsEnabled = true;
                return;
            }

            // A confirmed failed probe shows "not responding" and does not try to reconnect. Null
            // falls through to "not connected".
            if (_sketchUpServerResponsive != null && !_sketchUpServerResponsive.Value)
            {
                E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                TB_SketchUpMcpState.Text = GetText("AgentSidebar_McpNotResponding", "MCP 未响应");
                return;
            }

            E_SketchUpMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
            TB_SketchUpMcpState.Text = GetText("AgentSidebar_McpNotConnected", "MCP 未连接");
            TryStartSketchUpAutoReconnect();
        }

        private void TryStartSketchUpAutoReconnect()
        {
            if (_sketchUpReconnectInFlight || agentAssist == null) return;
            if (!_sketchUpAddonInstalled.GetValueOrDefault()) return;
            if (CB_SketchUpEnabled.IsChecked != true) return;
            if (!SketchUpMcpInstaller.IsSketchUpRunning()) return;
            if (!SketchUpMcpInstaller.IsAddonServerListening()) return;
            // Auto-reconnect needs a successful probe. While the probe result is null or false,
            // the timer keeps repainting without reconnecting.
            if (_sketchUpServerResponsive != true) return;

            var now = DateTime.UtcNow;
            if ((now - _lastSketchUpReconnectAttemptUtc) < SketchUpAutoReconnectInterval) return;
            _lastSketchUpReconnectAttemptUtc = now;
            _sketchUpReconnectInFlight = true;
            Btn_StartSketchUpMcp.IsEnabled = false;
            Btn_StartSketchUpMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");
            _ = AutoReconnectSketchUpSkillAsync();
        }

        private void QueueSketchUpHealthCheckIfDue(bool force = false)
        {
            // Skipped while polling is paused, or while another probe is running. The force
            // parameter skips only the interval check.
            if (_statusPollingPaused) return;
            if (_sketchUpHealthCheckInFlight) return;
            if (!force && (DateTime.UtcNow - _lastSketchUpHealthCheckUtc) < SketchUpHealthCheckInterval) return;

            // The timestamp is stored before the probe starts, so a slow probe still spaces the
            // next one 6 s from its start.
            _lastSketchUpHealthCheckUtc = DateTime.UtcNow;
            _sketchUpHealthCheckInFlight = true;
            Task.Run(() =>
            {
                var responsive = false;
                try
                {
                    // Any exception from the probe is turned into "not responsive".
                    responsive = SketchUpMcpInstaller.IsAddonServerResponsive(700);
                }
                catch
                {
                    responsive = false;
                }
                return responsive;
            }).ContinueWith(t =>
            {
                _sketchUpHealthCheckInFlight = false;
                _sketchUpServerResponsive = t.Status == TaskStatus.RanToCompletion && t.Result;
                if (!_statusPollingPaused)
                {
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => UpdateSketchUpMcpStatusRow()));
                }
            }, TaskScheduler.Default);
        }

        private async Task AutoReconnectSketchUpSkillAsync()
        {
            try
            {
                var messages = await agentAssist.ReconnectSkillAsync("sketchup");
                if (messages != null)
                {
                    foreach (var msg in messages)
                    {
                        if (!string.IsNullOrWhiteSpace(msg))
                            System.Diagnostics.Trace.WriteLine("[SketchUp Auto Reconnect] " + msg);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[SketchUp Auto Reconnect] failed: " + ex.Message);
            }
            finally
            {
                _sketchUpReconnectInFlight = false;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => UpdateSketchUpMcpStatusRow()));
            }
        }

        /// <summary>
        /// Rhino MCP 内置页状态行(状态点 + 连接按钮):
        /// 官方版可显示"已挂载";RhinoCodeLegacy 需要显示"复制指令"。
        /// </summary>
        private void UpdateRhinoMcpStatusRow()
        {
            // The row is driven by the selected version item's Tag: "official" maps to the
            // rhino_official_mcneel backend and "7" to rhino_legacy. Any other tag hides the row
            // and does no further checks.
            var pref = (CB_RhinoVersion.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
            bool isOfficial = string.Equals(pref, "official", StringComparison.OrdinalIgnoreCase);
            bool isLegacy7 = string.Equals(pref, "7", StringComparison.OrdinalIgnoreCase);
            bool showRow = isOfficial || isLegacy7;
            G_RhinoMcpStatus.Visibility = showRow ? Visibility.Visible : Visibility.Collapsed;
            if (!showRow) return;

            string expectedBackend = isOfficial
                ? "rhino_official_mcneel"
                : isLegacy7
                    ? ("rhino_legacy")
                    : null;
            bool skillReady = IsRhinoSkillReady(expectedBackend);
            // "Connectable" means the legacy bridge port is already listening, so the app can
            // attach without the user pasting the start command into Rhino.
            bool legacyConnectable = isLegacy7 && RhinoMcpBackends.IsLegacyBridgeListening();
            Btn_StartRhinoMcp.Visibility = Visibility.Visible;
            Btn_StartRhinoMcp.IsEnabled = true;

            bool rhinoRunning = RhinoCodeCli.IsRhinoRunning();
            bool attachProof = isOfficial && rhinoRunning && (DateTime.UtcNow - _mcpAttachOkUtc) < TimeSpan.FromMinutes(10);
            if (CB_RhinoEnabled.IsChecked != true)
            {
                E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_RhinoMcpState.Text = GetText("AgentSidebar_McpNotEnabled", "MCP 未启用");
                Btn_StartRhinoMcp.Content = GetText("AgentSidebar_Connect", "连接");
            }
            else if (skillReady || (attachProof && !skillReady))
            {
                E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                TB_RhinoMcpState.Text = attachProof && !skillReady ? GetText("AgentSidebar_McpAttached", "MCP 已挂载") : GetText("AgentSidebar_McpConnected", "MCP 已连接");
                Btn_StartRhinoMcp.Visibility = Visibility.Collapsed;
            }
            else if (_rhinoBackendInstalled != null && !_rhinoBackendInstalled.Value)
            {
                E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                TB_RhinoMcpState.Text = GetText("AgentSidebar_PluginNotInstalled", "未安装插件");
                Btn_StartRhinoMcp.Content = GetText("AgentSidebar_Install", "安装");
            }
            else
            {
                // For legacy with the port closed, the button offers to copy the start command. In
                // every other state it says "Connect", or "Connecting" while a legacy reconnect is
                // in flight.
                Btn_StartRhinoMcp.Content = _rhinoLegacyReconnectInFlight
                    ? GetText("AgentSidebar_Connecting", "连接中…")
                    : isLegacy7
                    ? (legacyConnectable ? GetText("AgentSidebar_Connect", "连接") : GetText("AgentSidebar_CopyCommand", "复制指令"))
                    : GetText("AgentSidebar_Connect", "连接");
                Btn_StartRhinoMcp.IsEnabled = !_rhinoLegacyReconnectInFlight;
                if (!rhinoRunning)
                {
                    E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C8C8C8"));
                    TB_RhinoMcpState.Text = GetText("AgentSidebar_RhinoNotOpen", "Rhino 未打开");
                }
                else
                {
                    // Rhino 已启动且插件已安装,但 MCP 尚未连接 → 橙色。
                    // 官方版 Rhino 关闭再重开后插件会丢失,必须重新在 Rhino 命令行运行 _MCPStart;
                    // 旧版 RhinoCodeLegacy 需要靠"复制指令"按钮手动贴命令。
                    E_RhinoMcpDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0A030"));
                    TB_RhinoMcpState.Text = isOfficial
                        ? GetText("AgentSidebar_McpNotRunning", "MCP 未挂载")
                            : legacyConnectable
                                ? GetText("AgentSidebar_McpNotConnected", "MCP 未连接")
                                : GetText("AgentSidebar_McpNotStarted", "MCP 未启动");
                        // Only the legacy path with a listening bridge triggers automatic
                        // reconnects. For official, legacyConnectable is always false, so official
                        // connects happen only on the button click.
                        if (legacyConnectable)
                        {
                            TryStartRhinoLegacyAutoReconnect();
                        }
                }
            }
        }

        private void TryStartRhinoLegacyAutoReconnect()
        {
            if (_rhinoLegacyReconnectInFlight || agentAssist == null) return;
            // Requires an explicit true install flag; null (not scanned) blocks the attempt.
            if (!_rhinoBackendInstalled.GetValueOrDefault()) return;
            if (CB_RhinoEnabled.IsChecked != true) return;
            if (!RhinoCodeCli.IsRhinoRunning()) return;
            if (!RhinoMcpBackends.IsLegacyBridgeListening()) return;

            var now = DateTime.UtcNow;
            if ((now - _lastRhinoLegacyReconnectAttemptUtc) < RhinoLegacyAutoReconnectInterval) return;
            _lastRhinoLegacyReconnectAttemptUtc = now;
            _rhinoLegacyReconnectInFlight = true;
            Btn_StartRhinoMcp.IsEnabled = false;
            Btn_StartRhinoMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");
            _ = AutoReconnectRhinoLegacySkillAsync();
        }

        private async Task AutoReconnectRhinoLegacySkillAsync()
        {
            try
            {
                // Failures are only traced (showFailure: false), so timer-driven attempts never
                // open a dialog.
                await ConnectRhinoLegacySkillAsync(showFailure: false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[Rhino Legacy Auto Reconnect] failed: " + ex.Message);
            }
            finally
            {
                _rhinoLegacyReconnectInFlight = false;
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => UpdateRhinoMcpStatusRow()));
            }
        }

        // ---------------------------------------------------------
        // Blender MCP 内置页事件
        // ---------------------------------------------------------
        private async void Btn_StartBlenderMcp_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            // Ignores clicks while an automatic or manual reconnect is running. The in-flight flag
            // is set further down, after the precondition dialogs.
            if (_blenderReconnectInFlight) return;
            if (btn != null) btn.IsEnabled = false;
            try
            {
                bool addonInstalled = BlenderAddonInstaller.IsAddonInstalled();
                _blenderAddonInstalled = addonInstalled;
                // The fresh install check replaces the cached flag. A missing add-on runs the
                // install handler directly instead of connecting.
                if (!addonInstalled)
                {
                    Btn_InstallBlenderAddon_Click(Btn_InstallBlenderAddon, new RoutedEventArgs());
                    return;
                }

                if (!BlenderAddonInstaller.IsBlenderRunning())
                {
                    MessageBoxUtils.HCInfo(GetText("AgentSidebar_BlenderNotOpenBody", "请先打开 Blender,再点「连接」。"), "Blender");
                    return;
                }
                if (!BlenderAddonInstaller.IsAddonServerListening())
                {
                    MessageBoxUtils.HCInfo(GetText("AgentSidebar_BlenderMcpNotStartedBody", "Blender 已打开,但 MCP 插件服务未启动。请确认 Blender MCP 插件已启用;必要时在 3D View 侧边栏 BlenderMCP 面板点击 Connect to MCP server。"), "Blender");
                    return;
                }

                // Remembered before preparing the runtime. A freshly prepared runtime triggers an
                // extra skill-manager reset so the new runtime is picked up.
                bool runtimeWasAvailable = BlenderAddonInstaller.IsBlenderMcpRuntimeAvailable();
                if (!runtimeWasAvailable)
                    Btn_StartBlenderMcp.Content = GetText("AgentSidebar_PreparingMcpRuntime", "准备 MCP 运行环境…");
                var (uvxOk, uvxInstallError) = await BlenderAddonInstaller.EnsureBlenderMcpRuntimeAsync();
                _blenderUvxAvailable = uvxOk;
                if (!uvxOk)
                {
                    MessageBoxUtils.HCInfo(GetText("AgentSidebar_UvxInstallFailed", "无法自动准备 Blender MCP 运行环境。请检查网络后重试。")
                        + (string.IsNullOrWhiteSpace(uvxInstallError) ? "" : "\n\n" + uvxInstallError), "Blender");
                    return;
                }
                if (!runtimeWasAvailable)
                {
                    agentAssist?.ResetSkillManager();
                }

                // Setting the flag before the awaits keeps timer-driven
                // TryStartBlenderAutoReconnect from starting a second reconnect while this one is
                // pending.
                _blenderReconnectInFlight = true;
                // Makes Blender the only enabled DCC, saves, and rebuilds the skill manager so the
                // reconnect below starts from the new configuration.
                ActivateSingleDccMcp("blender");
                agentAssist?.SaveAgentSettings();
                agentAssist?.ResetSkillManager();
                Btn_StartBlenderMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");

                List<string> initMessages = null;
                // Reconnect exceptions are swallowed. Success is judged only by
                // IsBlenderSkillReady, and the collected messages feed the failure dialog.
                try {
                    if (agentAssist != null)
                        initMessages = await agentAssist.ReconnectSkillAsync("blender");
                } catch { }

                if (!IsBlenderSkillReady())
                {
                    string detail = GetInitDetail(initMessages, "Blender");
                    MessageBoxUtils.HCInfo(GetText("AgentSidebar_BlenderConnectFailedBody", "连接失败。请确认 Blender 已打开、Blender MCP 插件已启用并启动,然后重试。")
                        + (string.IsNullOrWhiteSpace(detail) ? "" : "\n\n" + detail), "Blender");
                }
            }
            finally
            {
                _blenderReconnectInFlight = false;
                if (btn != null) btn.IsEnabled = true;
                UpdateBlenderMcpStatusRow();
            }
        }

        // ---------------------------------------------------------
        // SketchUp MCP 内置页事件
        // ---------------------------------------------------------
        private async void Btn_StartSketchUpMcp_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            if (_sketchUpReconnectInFlight) return;
            if (btn != null) btn.IsEnabled = false;
            try
            {
                bool addonInstalled = SketchUpMcpInstaller.IsAddonInstalled();
                _sketchUpAddonInstalled = addonInstalled;
                if (!addonInstalled)
                {
                    Btn_InstallSketchUpMcp_Click(Btn_InstallSketchUpMcp, new RoutedEventArgs());
                    return;
                }
                if (!SketchUpMcpInstaller.IsSketchUpRunning())
                {
                    MessageBoxUtils.InfoDialog(GetText("AgentSidebar_SketchUpNotOpenBody", "请先打开 SketchUp,再点「连接」。"), "SketchUp");
                    return;
                }
                if (!SketchUpMcpInstaller.IsAddonServerListening())
                {
                    MessageBoxUtils.InfoDialog(GetText("AgentSidebar_SketchUpMcpNotStartedBody", "SketchUp 已打开,但 MCP 插件服务未启动。请确认 DesignToolbox SketchUp MCP 插件已启用;刚安装后请重启 SketchUp。"), "SketchUp");
                    return;
                }

                // The health probe runs on a worker thread. Its result and time are stored so the
                // timer's periodic probe does not repeat it straight away.
                bool responsive = await Task.Run(() => SketchUpMcpInstaller.IsAddonServerResponsive(1500));
                _sketchUpServerResponsive = responsive;
                _lastSketchUpHealthCheckUtc = DateTime.UtcNow;
                if (!responsive)
                {
                    MessageBoxUtils.InfoDialog(GetText("AgentSidebar_SketchUpMcpNotRespondingBody", "SketchUp 的 MCP 端口已打开,但 DesignToolbox 插件没有响应健康检查。请在本应用中重新安装 SketchUp MCP 插件,然后重启 SketchUp。"), "SketchUp");
                    return;
                }

                _sketchUpReconnectInFlight = true;
                ActivateSingleDccMcp("sketchup");
                agentAssist?.SaveAgentSettings();
                agentAssist?.ResetSkillManager();
                Btn_StartSketchUpMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");

                List<string> initMessages = null;
                try {
                    if (agentAssist != null)
                        initMessages = await agentAssist.ReconnectSkillAsync("sketchup");
                } catch { }

                // After the reconnect, the earlier successful probe is treated as current, so
                // IsSketchUpSkillReady depends only on the skill's own readiness.
                _sketchUpServerResponsive = true;
                _lastSketchUpHealthCheckUtc = DateTime.UtcNow;
                if (!IsSketchUpSkillReady())
                {
                    string detail = GetInitDetail(initMessages, "SketchUp");
                    MessageBoxUtils.InfoDialog(GetText("AgentSidebar_SketchUpConnectFailedBody", "连接失败。请确认 SketchUp 已打开、DesignToolbox SketchUp MCP 插件已启用并启动,然后重试。")
                        + (string.IsNullOrWhiteSpace(detail) ? "" : "\n\n" + detail), "SketchUp");
                }
            }
            finally
            {
                _sketchUpReconnectInFlight = false;
                if (btn != null) btn.IsEnabled = true;
                UpdateSketchUpMcpStatusRow();
            }
        }

        private static string GetInitDetail(System.Collections.Generic.List<string> messages, string contains)
        {
            // Keeps only non-blank messages that contain the given text (case-insensitive). For
            // example ["init", "SketchUp: timeout"] with "SketchUp" gives "SketchUp: timeout".
            // When nothing matches, all messages are returned, blanks included, joined by
            // newlines.
            if (messages == null || messages.Count == 0) return "";
            var lines = new System.Collections.Generic.List<string>();
            foreach (var m in messages)
            {
                if (string.IsNullOrWhiteSpace(m)) continue;
                if (string.IsNullOrWhiteSpace(contains) || m.IndexOf(contains, StringComparison.OrdinalIgnoreCase) >= 0)
                    lines.Add(m);
            }
            if (lines.Count == 0) lines.AddRange(messages);
            return string.Join("\n", lines);
        }

        // ---------------------------------------------------------
        // Rhino MCP 内置页事件
        // ---------------------------------------------------------
        private async void Btn_StartRhinoMcp_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Button;
            if (btn != null) btn.IsEnabled = false;
            try
            {
                // Only a confirmed missing backend redirects to installation; null proceeds to
                // connect.
                if (_rhinoBackendInstalled != null && !_rhinoBackendInstalled.Value)
                {
                    Btn_InstallRhinoMcp_Click(Btn_InstallRhinoMcp, new RoutedEventArgs());
                    return;
                }
                var prefSel = (CB_RhinoVersion.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
                // Legacy path: with Rhino running and the bridge listening, connect directly and
                // show failures. Otherwise show the start command for the user to paste into
                // Rhino, because the bridge must be started inside Rhino each session.
                if (string.Equals(prefSel, "7", StringComparison.OrdinalIgnoreCase))
                {
                    if (RhinoCodeCli.IsRhinoRunning() && RhinoMcpBackends.IsLegacyBridgeListening())
                    {
                        Btn_StartRhinoMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");
                        _rhinoLegacyReconnectInFlight = true;
                        try
                        {
                            await ConnectRhinoLegacySkillAsync(showFailure: true);
                        }
                        finally
                        {
                            _rhinoLegacyReconnectInFlight = false;
                        }
                        return;
                    }
                    MessageBoxUtils.InfoWithCopy(
                        GetText("AgentSidebar_LegacyRunBody", "在 Rhino 命令行粘贴运行以下指令(每次开 Rhino 都要运行一次):"),
                        RhinoMcpBackends.GetLegacyStartCommand(),
                        RhinoDialogTitle(),
                        GetText("AgentSidebar_CopyCommand", "复制指令"));
                    return;
                }
                if (!RhinoCodeCli.IsRhinoRunning())
                {
                    MessageBoxUtils.HCInfo(GetText("AgentSidebar_RhinoNotOpenBody", "请先打开 Rhino 8,再点「连接」。"), RhinoDialogTitle());
                    return;
                }
                // Official path: force Rhino as the single DCC, write the selected backend into
                // the config, save, and reconnect all skills, not only the Rhino one.
                ActivateSingleDccMcp("rhino");
                var config = agentAssist?.GetAgentConfig();
                if (config != null)
                {
                    config.RhinoMcpEnabled = true;
                    ApplyRhinoSelectionToConfig(config);
                    RhinoMcpBackends.EnsureDefaults(config);
                    config.EnforceSingleDccMcp("rhino");
                    agentAssist?.SaveAgentSettings();
                }
                Btn_StartRhinoMcp.Content = GetText("AgentSidebar_Connecting", "连接中…");
                agentAssist?.ResetSkillManager();

                try {
                    if (agentAssist != null) await agentAssist.ReconnectSkillsAsync();
                } catch { }

                // Success records the attach time used by the 10-minute attached window in
                // UpdateRhinoMcpStatusRow. Failure shows the _MCPStart command for the user to run
                // inside Rhino.
                if (IsRhinoSkillReady("rhino_official_mcneel"))
                {
                    _mcpAttachOkUtc = DateTime.UtcNow;
                    return;
                }

                MessageBoxUtils.InfoWithCopy(
                    GetText("AgentSidebar_OfficialConnectFailedBody", "连接失败。请确认 Rhino 8 已打开(刚装完插件需先重启 Rhino),稍后再点「连接」重试。"),
                    "_MCPStart", RhinoDialogTitle(), GetText("AgentSidebar_CopyCommand", "复制指令"));
            }
            finally
            {
                if (btn != null) btn.IsEnabled = true;
                UpdateRhinoMcpStatusRow();
            }
        }

        private async Task ConnectRhinoLegacySkillAsync(bool showFailure)
        {
            // Shared by the manual and automatic legacy paths. It does the same config and reset
            // steps as the official click but reconnects only rhino_legacy. Exceptions from the
            // reconnect propagate to the caller.
            ActivateSingleDccMcp("rhino");
            var config = agentAssist?.GetAgentConfig();
            if (config != null)
            {
                config.RhinoMcpEnabled = true;
                ApplyRhinoSelectionToConfig(config);
                RhinoMcpBackends.EnsureDefaults(config);
                config.EnforceSingleDccMcp("rhino");
                agentAssist?.SaveAgentSettings();
            }
            agentAssist?.ResetSkillManager();

            List<string> initMessages = null;
            if (agentAssist != null)
                initMessages = await agentAssist.ReconnectSkillAsync("rhino_legacy");
            if (IsRhinoSkillReady("rhino_legacy")) return;

            // Failure details are traced in every case. The dialog with the start command appears
            // only for user-initiated attempts.
            string detail = GetInitDetail(initMessages, "Rhino");
            System.Diagnostics.Trace.WriteLine("[Rhino Legacy Connect] failed: " + detail);
            if (showFailure)
            {
                MessageBoxUtils.InfoWithCopy(
                    GetText("AgentSidebar_LegacyConnectFailedBody", "连接失败。Rhino MCP 1.0 端口已启动,但 app 无法完成 MCP 连接。请确认内置 Python 运行环境可用,然后重试。"),
                    RhinoMcpBackends.GetLegacyStartCommand(),
                    RhinoDialogTitle(), GetText("AgentSidebar_CopyCommand", "复制指令"));
            }
        }

        private McpServerConfig FindToolServer(string id)
        {
            var config = agentAssist?.GetAgentConfig();
            if (config?.McpServers == null) return null;
            foreach (var s in config.McpServers)
            {
                if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
            }
            return null;
        }

        private static string GetDccMcpIdForToggle(object sender)
        {
            // Maps a toggle to its DCC id by the control's Name; the PowerPoint toggle and unknown
            // senders give null.
            if (!(sender is System.Windows.Controls.CheckBox cb)) return null;
            if (string.Equals(cb.Name, "CB_BlenderEnabled", StringComparison.OrdinalIgnoreCase)) return "blender";
            if (string.Equals(cb.Name, "CB_SketchUpEnabled", StringComparison.OrdinalIgnoreCase)) return "sketchup";
            if (string.Equals(cb.Name, "CB_RhinoEnabled", StringComparison.OrdinalIgnoreCase)) return "rhino";
            return null;
        }

        private bool IsDccMcpChecked(string dccId)
        {
            // The id is normalized by the config first, so any spelling NormalizeDccMcpId accepts
            // resolves to one of the three checkboxes.
            string id = AgentConfig.NormalizeDccMcpId(dccId);
            if (string.Equals(id, "blender", StringComparison.OrdinalIgnoreCase))
                return CB_BlenderEnabled.IsChecked == true;
            if (string.Equals(id, "sketchup", StringComparison.OrdinalIgnoreCase))
                return CB_SketchUpEnabled.IsChecked == true;
            if (string.Equals(id, "rhino", StringComparison.OrdinalIgnoreCase))
                return CB_RhinoEnabled.IsChecked == true;
            return false;
        }

        private void EnforceSingleDccSelectionInUi(string preferredDccId = null)
        {
            string keep = AgentConfig.NormalizeDccMcpId(preferredDccId);
            string active = null;
            // The preferred DCC wins if it is checked. Otherwise the first checked box in the
            // order Blender, SketchUp, Rhino is kept. For example, with Blender and Rhino checked
            // and preference "rhino", Rhino stays on and Blender is cleared. With no preference,
            // Blender stays. With none checked, all stay off.
            if (!string.IsNullOrEmpty(keep) && IsDccMcpChecked(keep))
                active = keep;
            if (active == null)
            {
                if (CB_BlenderEnabled.IsChecked == true) active = "blender";
                else if (CB_SketchUpEnabled.IsChecked == true) active = "sketchup";
                else if (CB_RhinoEnabled.IsChecked == true) active = "rhino";
            }

            // The previous guard value is restored rather than cleared, so calling this from
            // inside LoadToolServersToUI's guarded block does not end that guard early.
            bool prevLoading = _loadingToolUI;
            _loadingToolUI = true;
            try
            {
                CB_BlenderEnabled.IsChecked = string.Equals(active, "blender", StringComparison.OrdinalIgnoreCase);
                CB_SketchUpEnabled.IsChecked = string.Equals(active, "sketchup", StringComparison.OrdinalIgnoreCase);
                CB_RhinoEnabled.IsChecked = string.Equals(active, "rhino", StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                _loadingToolUI = prevLoading;
            }
        }

        /// <summary>
        /// Unlike EnforceSingleDccSelectionInUi, this checks the requested DCC even if it was off,
        /// then copies the result into the config.
        /// </summary>
        private void ActivateSingleDccMcp(string dccId)
        {
            string keep = AgentConfig.NormalizeDccMcpId(dccId);
            bool prevLoading = _loadingToolUI;
            _loadingToolUI = true;
            try
            {
                CB_BlenderEnabled.IsChecked = string.Equals(keep, "blender", StringComparison.OrdinalIgnoreCase);
                CB_SketchUpEnabled.IsChecked = string.Equals(keep, "sketchup", StringComparison.OrdinalIgnoreCase);
                CB_RhinoEnabled.IsChecked = string.Equals(keep, "rhino", StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                _loadingToolUI = prevLoading;
            }
            SyncToolCheckboxes(keep);
        }

        private void SyncToolCheckboxes(string preferredDccId = null)
        {
            // The UI is reduced to one DCC first, so the config below receives at most one enabled
            // DCC.
            EnforceSingleDccSelectionInUi(preferredDccId);

            var blender = FindToolServer("blender");
            if (blender != null) blender.Enabled = CB_BlenderEnabled.IsChecked == true;

            var sketchup = FindToolServer("sketchup");
            if (sketchup != null) sketchup.Enabled = CB_SketchUpEnabled.IsChecked == true;

            var config = agentAssist?.GetAgentConfig();
            if (config != null)
            {
                config.RhinoMcpEnabled = CB_RhinoEnabled.IsChecked == true;
                // Rhino's enabled state lives on the config itself rather than in McpServers,
                // together with the backend chosen in the version dropdown.
                ApplyRhinoSelectionToConfig(config);
                RhinoMcpBackends.EnsureDefaults(config);
                config.EnforceSingleDccMcp(preferredDccId);
            }

            var ppt = FindToolServer("powerpoint");
            if (ppt != null) ppt.Enabled = CB_PptEnabled.IsChecked == true;
        }

        // 内置页 Rhino/Blender/SketchUp/PPT 状态区的启用开关实时生效,不必先按保存。
        private void CB_ToolEnabled_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingToolUI) return;
            bool isDccMcpToggle = sender == CB_RhinoEnabled || sender == CB_BlenderEnabled || sender == CB_SketchUpEnabled;
            // A preference is passed only when a DCC toggle was switched on. Switching one off
            // passes null, and the other boxes stay as they are.
            string preferredDcc = isDccMcpToggle && sender is System.Windows.Controls.CheckBox cb && cb.IsChecked == true
                ? GetDccMcpIdForToggle(sender)
                : null;
            SyncToolCheckboxes(preferredDcc);
            // Tool toggles save immediately, without the Save button.
            agentAssist?.SaveAgentSettings();
            if (isDccMcpToggle)
            {
                // 三个 DCC MCP 同时只能活一个,切换启用时从零重建 SkillManager,
                // 避免旧启用的 Rhino/Blender/SketchUp 还留在历史 SkillManager 里。
                agentAssist?.ResetSkillManager();
            }
            else
            {
                // Non-DCC toggles (PowerPoint) only update the enabled state inside the existing
                // skill manager.
                SyncToolsToLiveSkillManager();
            }
            if (isDccMcpToggle)
            {
                UpdateBlenderMcpStatusRow();
                UpdateSketchUpMcpStatusRow();
                UpdateRhinoMcpStatusRow();
            }
        }

        private void SyncToolsToLiveSkillManager()
        {
            var skillManager = agentAssist?.GetSkillManager();
            if (skillManager == null) return;
            // One Rhino toggle drives two skill ids: only the backend resolved as active is
            // enabled, and the other is forced off. The PowerPoint toggle likewise drives both
            // powerpoint and ppt_designer.
            skillManager.SyncEnabledFromExternal("blender", CB_BlenderEnabled.IsChecked == true);
            skillManager.SyncEnabledFromExternal("sketchup", CB_SketchUpEnabled.IsChecked == true);
            // Rhino 显式选择的后端优先承担内置页统一开关,
            // 避免"内置页已启用"但 SkillManager 仍只选中另一种后端。
            string activeBackend = RhinoMcpBackends.ResolveActiveBackendId(agentAssist?.GetAgentConfig());
            skillManager.SyncEnabledFromExternal("rhino_official_mcneel",
                CB_RhinoEnabled.IsChecked == true && string.Equals(activeBackend, "rhino_official_mcneel", StringComparison.OrdinalIgnoreCase));
            skillManager.SyncEnabledFromExternal("rhino_legacy",
                CB_RhinoEnabled.IsChecked == true && string.Equals(activeBackend, "rhino_legacy", StringComparison.OrdinalIgnoreCase));
            skillManager.SyncEnabledFromExternal("powerpoint", CB_PptEnabled.IsChecked == true);
            skillManager.SyncEnabledFromExternal("ppt_designer", CB_PptEnabled.IsChecked == true);
        }

        private void LoadSkillsToUI()
        {
            // 优先读 SkillManager 中已注册的 skill（包括 cloud skills），保证界面显示对齐实际可用的 skill 列表。
            var skillManager = agentAssist?.GetSkillManager();
            if (skillManager == null)
            {
                // skillManager 尚未初始化时回退到硬编码默认。
                var config = agentAssist?.GetAgentConfig();
                // Fallback list shown before a skill manager exists. Its enabled state comes from
                // saved config entries and defaults to on.
                var fallback = new List<SkillViewModel>
                {
                    new SkillViewModel { SkillId = "image_processing", DisplayName = GetText("AgentSidebar_Skill_ImageProcessing", "图像处理"), Description = GetText("AgentSidebar_Skill_ImageProcessingDesc", "去除背景、去除水印、替换背景、图片编辑、文生图、理解图像、高清放大、物体6视图"), IsEnabled = GetSkillEnabled(config, "image_processing", true) },
                    new SkillViewModel { SkillId = "docx", DisplayName = GetText("AgentSidebar_Skill_Docx", "Word 文档"), Description = GetText("AgentSidebar_Skill_DocxDesc", "创建和读取 Word (.docx) 文档"), IsEnabled = GetSkillEnabled(config, "docx", true) },
                    new SkillViewModel { SkillId = "xlsx", DisplayName = GetText("AgentSidebar_Skill_Xlsx", "Excel 表格"), Description = GetText("AgentSidebar_Skill_XlsxDesc", "创建和读取 Excel (.xlsx) 电子表格"), IsEnabled = GetSkillEnabled(config, "xlsx", true) },
                    new SkillViewModel { SkillId = "pdf", DisplayName = GetText("AgentSidebar_Skill_Pdf", "PDF 文档"), Description = GetText("AgentSidebar_Skill_PdfDesc", "读取、创建和合并 PDF 文档"), IsEnabled = GetSkillEnabled(config, "pdf", true) },
                    new SkillViewModel { SkillId = "web_search", DisplayName = GetText("AgentSidebar_Skill_WebSearch", "网络搜索"), Description = GetText("AgentSidebar_Skill_WebSearchDesc", "搜索互联网获取实时信息和参考资料"), IsEnabled = GetSkillEnabled(config, "web_search", true) },
                    new SkillViewModel { SkillId = "design_render", DisplayName = GetText("AgentSidebar_Skill_DesignRender", "设计渲染"), Description = GetText("AgentSidebar_Skill_DesignRenderDesc", "旧房改造、家具移除、立面迁移、AI重绘、材质替换、3D渲染"), IsEnabled = GetSkillEnabled(config, "design_render", true) },
                    new SkillViewModel { SkillId = "modeling_3d", DisplayName = GetText("AgentSidebar_Skill_Modeling3D", "3D建模"), Description = GetText("AgentSidebar_Skill_Modeling3DDesc", "图片转3D模型、快速3D建模、图片转视频"), IsEnabled = GetSkillEnabled(config, "modeling_3d", true) },
                    new SkillViewModel { SkillId = "advanced_image", DisplayName = GetText("AgentSidebar_Skill_AdvancedImage", "高级图像"), Description = GetText("AgentSidebar_Skill_AdvancedImageDesc", "专业文生图、图片分析、软装分析图、平面图布局生成"), IsEnabled = GetSkillEnabled(config, "advanced_image", true) },
                    new SkillViewModel { SkillId = "cloud_tools", DisplayName = GetText("AgentSidebar_Skill_CloudTools", "云端工具"), Description = GetText("AgentSidebar_Skill_CloudToolsDesc", "服务端托管的AI工具集"), IsEnabled = GetSkillEnabled(config, "cloud_tools", true) },
                };
                IC_Skills.ItemsSource = fallback;
                return;
            }

            var models = new List<SkillViewModel>();
            foreach (var skill in skillManager.GetAllSkills())
            {
                // Only builtin and cloud skills are listed. Tool-server skills such as the DCC
                // ones are controlled by the tool toggles instead.
                if (skill.Category != "builtin" && skill.Category != "cloud") continue;
                models.Add(new SkillViewModel
                {
                    SkillId = skill.SkillId,
                    DisplayName = GetSkillI18nName(skill.SkillId, skill.DisplayName),
                    Description = GetSkillI18nDesc(skill.SkillId, skill.Description),
                    IsEnabled = skillManager.IsEnabled(skill.SkillId),
                });
            }
            IC_Skills.ItemsSource = models;
        }

        private bool GetSkillEnabled(AgentConfig config, string skillId, bool fallback)
        {
            if (config?.Skills != null)
            {
                foreach (var s in config.Skills)
                {
                    if (string.Equals(s.SkillId, skillId, StringComparison.OrdinalIgnoreCase))
                        return s.Enabled;
                }
            }
            return fallback;
        }

        private void SyncSkillToggles()
        {
            var skillManager = agentAssist?.GetSkillManager();
            // Works only when the list came from LoadSkillsToUI; any other ItemsSource type makes
            // this a no-op.
            var skills = IC_Skills.ItemsSource as List<SkillViewModel>;
            if (skills == null) return;

            // Sync back to SkillManager (live)
            if (skillManager != null)
            {
                foreach (var skill in skills)
                {
                    skillManager.SetEnabled(skill.SkillId, skill.IsEnabled);
                }
            }

            // Also sync to AgentConfig
            var config = agentAssist?.GetAgentConfig();
            if (config != null)
            {
                // The saved skill list is rebuilt from the visible items, so config entries for
                // skills not in the list are dropped.
                config.Skills = new List<SkillConfig>();
                foreach (var skill in skills)
                {
                    config.Skills.Add(new SkillConfig
                    {
                        SkillId = skill.SkillId,
                        Enabled = skill.IsEnabled
                    });
                }
            }
        }

        private string GetBlenderStatusText(out bool uvxOk)
        {
            // Runs on the worker thread from LoadToolServersToUI. It reports the first detected
            // path and returns runtime availability through the out parameter for caching.
            var paths = BlenderAddonInstaller.DetectBlenderPaths();
            uvxOk = BlenderAddonInstaller.IsBlenderMcpRuntimeAvailable();

            string blenderText = paths.Count > 0
                ? GetText("AgentSidebar_BlenderDetected", "Blender detected: ") + paths[0]
                : GetText("AgentSidebar_BlenderNotDetected", "Blender not detected");

            if (!uvxOk)
                blenderText += "\n" + GetText("AgentSidebar_UvxNotFound", "MCP runtime will be prepared automatically");

            return blenderText;
        }

        private string GetSketchUpStatusText()
        {
            var versions = SketchUpMcpInstaller.DetectSketchUpVersions();
            if (versions.Count > 0)
                return GetText("AgentSidebar_SketchUpDetected", "SketchUp detected: ") + versions[0];
            return GetText("AgentSidebar_SketchUpNotDetected", "SketchUp not detected");
        }

        private void RestoreRhinoSelection(AgentConfig config)
        {
            // A config resolving to rhino_official_mcneel selects the "official" item; anything
            // else selects "7". Index 0 is used when no item has that tag.
            string prefer = string.Equals(
                RhinoMcpBackends.ResolveActiveBackendId(config),
                "rhino_official_mcneel",
                StringComparison.OrdinalIgnoreCase)
                ? "official"
                : "7";
            if (!SelectRhinoItemByTag(prefer))
            {
                CB_RhinoVersion.SelectedIndex = 0;
            }
        }

        private bool SelectRhinoItemByTag(string tag)
        {
            foreach (var o in CB_RhinoVersion.Items)
            {
                if (o is System.Windows.Controls.ComboBoxItem it &&
                    string.Equals(it.Tag as string, tag, StringComparison.OrdinalIgnoreCase))
                {
                    CB_RhinoVersion.SelectedItem = it;
                    return true;
                }
            }
            return false;
        }

        private string GetSelectedRhinoVersion()
        {
            return RhinoMcpBackends.NormalizeVersionPreference((CB_RhinoVersion.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string);
        }

        private string RhinoDialogTitle()
        {
            var prefSel = (CB_RhinoVersion.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
            if (string.Equals(prefSel, "official", StringComparison.OrdinalIgnoreCase)) return RhinoMcpBackends.GetDisplayName("rhino_official_mcneel");
            if (string.Equals(prefSel, "7", StringComparison.OrdinalIgnoreCase)) return RhinoMcpBackends.GetDisplayName("rhino_legacy");
            return "Rhino MCP";
        }

        private void ApplyRhinoSelectionToConfig(AgentConfig config)
        {
            if (config == null) return;
            // "official" stores major version "8" with the official backend; "7" stores "auto"
            // with the legacy backend; any other tag stores the normalized tag with backend
            // "auto".
            var pref = (CB_RhinoVersion.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
            if (string.Equals(pref, "official", StringComparison.OrdinalIgnoreCase))
            {
                config.PreferredRhinoMajorVersion = "8";
                config.ActiveRhinoBackendId = "rhino_official_mcneel";
                return;
            }
            if (string.Equals(pref, "7", StringComparison.OrdinalIgnoreCase))
            {
                config.PreferredRhinoMajorVersion = "auto";
                config.ActiveRhinoBackendId = "rhino_legacy";
                return;
            }

            config.PreferredRhinoMajorVersion = GetSelectedRhinoVersion();
            config.ActiveRhinoBackendId = "auto";
        }

        private void CB_RhinoVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while RestoreRhinoSelection sets the combo during load. A user change saves,
            // rebuilds the skill manager and reloads the tool section, which rereads the backend
            // and install status.
            if (_loadingToolUI) return;
            var config = agentAssist?.GetAgentConfig();
            if (config == null) return;
            ApplyRhinoSelectionToConfig(config);
            RhinoMcpBackends.EnsureDefaults(config);
            agentAssist?.SaveAgentSettings();
            agentAssist?.ResetSkillManager();
            LoadToolServersToUI();
        }

        private void UpdatePptStatus()
        {
            bool running = PptNativeBridge.IsAnyPresentationAppRunning();
            if (running)
            {
                // The presentation bridge only says some presentation app is running. A POWERPNT
                // process picks the PowerPoint caption; any other running app is reported with the
                // WPS caption.
                bool isPpt = System.Diagnostics.Process.GetProcessesByName("POWERPNT").Length > 0;
                TB_PptStatus.Text = isPpt ? GetText("AgentSidebar_PptDetected", "PowerPoint detected") : GetText("AgentSidebar_WpsDetected", "WPS detected");
            }
            else
            {
                TB_PptStatus.Text = GetText("AgentSidebar_PptNotRunning", "PowerPoint/WPS not running");
            }
        }

        private void Btn_InstallBlenderAddon_Click(object sender, RoutedEventArgs e)
        {
            var paths = BlenderAddonInstaller.DetectBlenderPaths();
            if (paths.Count == 0)
            {
                MessageBoxUtils.UCError(GetText("AgentSidebar_BlenderNotDetectedErr", "Blender not detected"), this);
                return;
            }
            // Installs into the first detected path only, and updates the cached flag either way
            // so the Blender row repaints correctly.
            if (BlenderAddonInstaller.InstallAddon(paths[0]))
            {
                _blenderAddonInstalled = true;
                UpdateBlenderInstallButton(true);
                UpdateBlenderMcpStatusRow();
                MessageBoxUtils.InfoDialog(GetText("AgentSidebar_AddonInstalled", "Addon installed. Please enable it in Blender Preferences > Add-ons."), "Blender");
            }
            else
            {
                _blenderAddonInstalled = false;
                UpdateBlenderMcpStatusRow();
                MessageBoxUtils.UCError(GetText("AgentSidebar_AddonInstallFailed", "Addon install failed"), this);
            }
        }

        private void UpdateBlenderInstallButton(bool installed)
        {
            if (Btn_InstallBlenderAddon == null) return;
            Btn_InstallBlenderAddon.Content = installed
                ? GetText("AgentSidebar_Installed", "已安装")
                : GetText("AgentSidebar_Install", "Install");
        }

        private void Btn_InstallSketchUpMcp_Click(object sender, RoutedEventArgs e)
        {
            var versions = SketchUpMcpInstaller.DetectSketchUpVersions();
            if (versions.Count == 0)
            {
                MessageBoxUtils.UCError(GetText("AgentSidebar_SketchUpNotDetectedErr", "SketchUp not detected"), this);
                return;
            }
            // Same pattern as Blender: the first detected version is used, and the cached flag
            // follows the result.
            if (SketchUpMcpInstaller.InstallAddon(versions[0]))
            {
                _sketchUpAddonInstalled = true;
                UpdateSketchUpInstallButton(true);
                UpdateSketchUpMcpStatusRow();
                MessageBoxUtils.UCSuccess(GetText("AgentSidebar_SketchUpAddonInstalled", "SketchUp MCP plugin installed. Restart SketchUp if it is already open."), this);
            }
            else
            {
                _sketchUpAddonInstalled = false;
                UpdateSketchUpMcpStatusRow();
                MessageBoxUtils.UCError(GetText("AgentSidebar_SketchUpAddonInstallFailed", "SketchUp MCP plugin install failed"), this);
            }
        }

        private void UpdateSketchUpInstallButton(bool installed)
        {
            if (Btn_InstallSketchUpMcp == null) return;
            Btn_InstallSketchUpMcp.Content = installed
                ? GetText("AgentSidebar_Installed", "已安装")
                : GetText("AgentSidebar_Install", "Install");
        }

        private void UpdateRhinoInstallButton(bool installed)
        {
            if (Btn_InstallRhinoMcp == null) return;
            Btn_InstallRhinoMcp.Content = installed
                ? GetText("AgentSidebar_Installed", "已安装")
                : GetText("AgentSidebar_Install", "Install");
        }

        private void Btn_InstallRhinoMcp_Click(object sender, RoutedEventArgs e)
        {
            var config = agentAssist?.GetAgentConfig();
            if (config == null) return;
            // Defaults are applied before installing so the active backend resolves.
            RhinoMcpBackends.EnsureDefaults(config);
            var rhinos = RhinoMcpInstaller.DetectRhinoVersions();
            if (rhinos.Count == 0) { MessageBoxUtils.HCInfo(GetText("AgentSidebar_RhinoNotDetected", "未检测到 Rhino，请先安装 Rhino 7/8/9。"), "Rhino"); return; }
            Btn_InstallRhinoMcp.IsEnabled = false;
            Btn_InstallRhinoMcp.Content = GetText("AgentSidebar_Installing", "Installing...");
            var win = new ProgressWindow();
            win.SetTitle(RhinoDialogTitle());
            win.SetContent("Configuring Rhino MCP...");
            win.Owner = Window.GetWindow(this);
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The progress window's token lets it cancel the install. Cancellation becomes a
            // failed result with a localized message instead of an exception.
            var cts = win.Token;
            Task.Run(async () =>
            {
                RhinoBackendInstallResult result = null;
                try
                {
                    result = await RhinoMcpBackends.InstallActiveBackendAsync(config, cts).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    result = new RhinoBackendInstallResult { Success = false, Message = LanguageManager.GetString("Python_Err_Cancelled") };
                }
                catch (PythonUnavailableException pex)
                {
                    result = new RhinoBackendInstallResult { Success = false, Message = LanguageManager.GetString(pex.MessageKey) };
                }
                catch (Exception ex)
                {
                    result = new RhinoBackendInstallResult { Success = false, Message = ex.Message };
                }
                // The status text is built on the worker thread from a snapshot whose backend is
                // the one just installed, then shown on the UI thread.
                string rhinoStatus = RhinoMcpBackends.GetStatusSummary(CreateRhinoStatusSnapshot(config, result));
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // This callback is queued while the click handler is still running, so it can
                    // run only after ShowDialog below has started pumping messages. The window is
                    // therefore always open when Close is called.
                    try { win.Close(); } catch { }
                    Btn_InstallRhinoMcp.IsEnabled = true;
                    // The cached install flag is rechecked from the config instead of trusting
                    // result.Success.
                    bool installed = RhinoMcpBackends.IsActiveBackendInstalled(config);
                    UpdateRhinoInstallButton(installed);
                    _rhinoBackendInstalled = installed;
                    UpdateRhinoMcpStatusRow();
                    if (result == null || !result.Success)
                    {
                        TB_RhinoStatus.Text = rhinoStatus;
                        MessageBoxUtils.HCInfo(GetText("AgentSidebar_RhinoInstallIncomplete", "安装未完成:") + "\n" + (result?.Message ?? "Unknown error"), RhinoDialogTitle());
                    }
                    else
                    {
                        RhinoMcpBackends.EnsureDefaults(config);
                        agentAssist?.SaveAgentSettings();
                        TB_RhinoStatus.Text = rhinoStatus;

                        // Reset skill manager so next session picks up the new native definitions and endpoints
                        agentAssist?.ResetSkillManager();

                        // 此处不立即尝试连接,只提示用户下一步该做什么。
                        string backend = RhinoMcpBackends.ResolveActiveBackendId(config);
                        // Only the legacy backend gets a start command to copy; the official
                        // backend gets a plain info dialog.
                        string copyCommand = string.Equals(backend, "rhino_legacy", StringComparison.OrdinalIgnoreCase)
                            ? RhinoMcpBackends.GetLegacyStartCommand()
                            : "";
                        string nextStep = result.ConnectionVerified
                            ? GetText("AgentSidebar_RhinoInstallSuccess", "Rhino MCP 安装成功！")
                            : GetText("AgentSidebar_RhinoInstallNeedsAction", "Rhino MCP 已安装，还需要在 Rhino 中启动连接。");
                        string successMsg = nextStep + "\n\n" + result.Message
                            + (string.IsNullOrWhiteSpace(result.NextStep) ? "" : "\n\n" + GetText("AgentSidebar_NextPrefix", "下一步:") + " " + result.NextStep);
                        if (string.Equals(backend, "rhino_official_mcneel", StringComparison.OrdinalIgnoreCase))
                        {
                            MessageBoxUtils.HCInfo(successMsg, RhinoDialogTitle());
                        }
                        else
                        {
                            MessageBoxUtils.InfoWithCopy(successMsg, copyCommand, RhinoDialogTitle(), GetText("AgentSidebar_CopyCommand", "复制指令"));
                        }
                    }
                }));
            });
            // Blocks this handler in a modal loop until the background callback closes the window.
            win.ShowDialog();
        }

        private static AgentConfig CreateRhinoStatusSnapshot(AgentConfig source, RhinoBackendInstallResult installResult)
        {
            // Copies only the fields the status summary needs. The McpServers list reference is
            // shared, not cloned. A successful install with a backend id overrides the saved one,
            // so an "auto" config is reported as the installed backend.
            var snapshot = new AgentConfig
            {
                RhinoMcpEnabled = source?.RhinoMcpEnabled == true,
                PreferredRhinoMajorVersion = source?.PreferredRhinoMajorVersion ?? "auto",
                ActiveRhinoBackendId = source?.ActiveRhinoBackendId ?? "auto",
                McpServers = source?.McpServers ?? new List<McpServerConfig>()
            };
            if (installResult != null && installResult.Success && !string.IsNullOrWhiteSpace(installResult.BackendId))
            {
                snapshot.ActiveRhinoBackendId = installResult.BackendId;
            }
            return snapshot;
        }

        private void Btn_RefreshPptStatus_Click(object sender, RoutedEventArgs e) { UpdatePptStatus(); }
        // Rhino MCP 也可能被系统防火墙拦截(被动出站连接仍受"应用"级规则控制)。
        // 给 Rhino 系、Yak.exe(设备授权)加一次性放行规则 —— 需管理员,会触发一次 UAC。
        private void Btn_RhinoFirewall_Click(object sender, RoutedEventArgs e)
        {
            var targets = new List<string>();
            try
            {
                foreach (var r in RhinoMcpInstaller.DetectRhinoVersions())
                {
                    if (string.IsNullOrWhiteSpace(r.InstallPath)) continue;
                    // Each detected install is checked for four candidate executables. Missing
                    // files, duplicates, and paths containing a double quote or percent sign are
                    // skipped, because a quote would end the quoted program= argument and cmd
                    // expands percent signs.
                    foreach (var rel in new[] { @"System\Rhino.exe", "Rhino.exe", @"System\Yak.exe", "Yak.exe" })
                    {
                        string full = System.IO.Path.Combine(r.InstallPath, rel);
                        if (System.IO.File.Exists(full) && !targets.Contains(full) && full.IndexOfAny(new[] { '"', '%' }) < 0) targets.Add(full);
                    }
                }
            }
            catch { }

            if (targets.Count == 0)
            {
                MessageBoxUtils.HCInfo("未检测到 Rhino 安装路径,无法自动放行。请手动在 Windows 防火墙放行 Rhino 8.exe + Yak.exe。", "防火墙");
                return;
            }

            var cmds = new List<string>();
            int i = 0;
            foreach (var p in targets)
            {
                // The numeric counter keeps rule names unique. Each target gets an inbound and an
                // outbound rule, so two targets give four netsh commands.
                string rule = "DesignToolbox RhinoMCP " + (i++);
                cmds.Add($"netsh advfirewall firewall add rule name=\"{rule} in\" dir=in action=allow program=\"{p}\" enable=yes profile=any");
                cmds.Add($"netsh advfirewall firewall add rule name=\"{rule} out\" dir=out action=allow program=\"{p}\" enable=yes profile=any");
            }
            try
            {
                var cmdExe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");
                // All commands are chained with " & " into one hidden cmd /c run through the
                // "runas" verb, so a single UAC prompt covers them. Process.Start does not wait,
                // so the message only says elevation was requested. Declining UAC makes
                // Process.Start throw, which lands in the catch.
                var psi = new System.Diagnostics.ProcessStartInfo(cmdExe, "/c " + string.Join(" & ", cmds))
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                };
                System.Diagnostics.Process.Start(psi);
                MessageBoxUtils.HCInfo("已请求管理员权限为以下程序添加防火墙放行规则(请在 UAC 弹窗点\"是\"):\n\n" + string.Join("\n", targets), "防火墙");
            }
            catch (Exception ex)
            {
                MessageBoxUtils.HCInfo("放行失败(可能未授予管理员权限):" + ex.Message, "防火墙");
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Reloads on every Loaded event once an assistant is set, for example when the control
            // is reattached to the visual tree.
            if (agentAssist != null) LoadSettingsFromConfig();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e) { }
        private void Header_LlmMode_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) { HideLlmModeSection(); }
        private void Header_Skills_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Toggles the skill list's visibility and switches the chevron to match; the tools
            // header below works the same way.
            bool show = IC_Skills.Visibility != Visibility.Visible;
            IC_Skills.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            Chevron_Skills.Text = show ? "▾" : "▸";
        }
        private void Header_Tools_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            bool show = SP_ToolsContent.Visibility != Visibility.Visible;
            SP_ToolsContent.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            Chevron_Tools.Text = show ? "▾" : "▸";
        }
    }
}
