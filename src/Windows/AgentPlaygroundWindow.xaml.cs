/*
 * Lets the user pick an agent provider from the shared app config, edit its model, base URL, API
 * key and round limit, and run a requirement through an AgentRunner whose rounds, text, tool calls
 * and errors stream into the output box. Edits live in configData, and SaveProviderEdits writes
 * the boxes back into it when the provider changes, a run starts or the window closes.
 * Window_Loaded must run first: it loads the config and creates a default agent config before the
 * provider list is bound. A run is either a mock that prints a fixed plan or a real call that can
 * be cancelled through runCts.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using AIDesktopTools.Agent;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Windows
{
    public partial class AgentPlaygroundWindow : Window
    {
        /// <summary>
        /// Shared config object; the combo box binds straight to its provider list, so edits here
        /// change the objects that Config saves.
        /// </summary>
        private ConfigData configData;
        /// <summary>
        /// Non-null only during a real run; Btn_Run_Click creates it and disposes it.
        /// </summary>
        private CancellationTokenSource runCts;
        private bool isRunning;
        /// <summary>
        /// Id of the provider whose values the edit boxes hold, so a selection change can save them
        /// to that provider before loading the new one; empty until the first selection.
        /// </summary>
        private string previousProviderId = "";

        public AgentPlaygroundWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            configData = Config.get();
            if (configData == null)
            {
                // Falls back to loading from storage when no config is held in memory yet.
                configData = Config.load();
            }

            // Must precede LoadProviderList, which reads Providers without a null check.
            EnsureAgentConfig();
            LoadProviderList();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (runCts != null && !runCts.IsCancellationRequested)
            {
                runCts.Cancel();
            }

            var provider = GetSelectedProvider();
            if (provider != null)
            {
                // Keeps whatever is in the boxes, saved to disk, under the selected provider.
                SaveProviderEdits(provider.ProviderId, persist: true);
            }
        }

        private void EnsureAgentConfig()
        {
            // A missing config, missing list or empty list each replace the whole agent config
            // with the default, which is saved at once.
            if (configData.AgentConfig == null ||
                configData.AgentConfig.Providers == null ||
                configData.AgentConfig.Providers.Count == 0)
            {
                configData.AgentConfig = AgentConfig.CreateDefault();
                Config.update(configData);
                Config.save();
            }
        }

        private void LoadProviderList()
        {
            // Clearing the source first makes the combo box rebuild its items even when the same
            // list object is assigned again.
            CB_Provider.ItemsSource = null;
            CB_Provider.ItemsSource = configData.AgentConfig.Providers;

            // Preselects the active provider, or the first one if the active id matches none;
            // setting SelectedItem below raises SelectionChanged, which fills the edit boxes.
            var initial = configData.AgentConfig.GetProvider(configData.AgentConfig.ActiveProviderId);
            if (initial == null)
            {
                initial = configData.AgentConfig.Providers.FirstOrDefault();
            }

            // A stored MaxRounds of 0 or less is shown as 20, the same default the run uses.
            TB_MaxRounds.Text = (configData.AgentConfig.MaxRounds > 0 ? configData.AgentConfig.MaxRounds : 20).ToString();
            CB_Provider.SelectedItem = initial;
        }

        private AgentProviderConfig GetSelectedProvider()
        {
            return CB_Provider.SelectedItem as AgentProviderConfig;
        }

        private void CB_Provider_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes raised before the window is loaded or the config is read.
            if (!IsLoaded || configData == null)
            {
                return;
            }

            // The boxes still hold the previous provider's values here, so they are saved under
            // its id before being overwritten; on the first selection the id is empty and nothing
            // is saved.
            if (!string.IsNullOrEmpty(previousProviderId))
            {
                SaveProviderEdits(previousProviderId, persist: true);
            }

            var provider = GetSelectedProvider();
            if (provider == null)
            {
                return;
            }

            previousProviderId = provider.ProviderId ?? "";
            TB_Model.Text = provider.Model ?? "";
            TB_BaseUrl.Text = provider.BaseUrl ?? "";
            // The early return skips the provider's own ApiKey for the provider whose id is cloud;
            // a null config, user info or token leaves the key box empty.
            if (provider.ProviderId == "cloud")
            {
                //使用当前APP配置的Token
                var token = Config.get()?.UserBaseInfo?.Token ?? "";
                PB_ApiKey.Password = token;
                return;
            }
            PB_ApiKey.Password = provider.ApiKey ?? "";
        }

        /// <summary>
        /// 把当前输入框的值写回 configData.AgentConfig 里对应的 provider 对象，
        /// 保证内存里的 configData 始终和屏幕一致。
        /// persist=true 时同时落盘。
        /// </summary>
        private void SaveProviderEdits(string providerId, bool persist)
        {
            // Does nothing without a config or id, or when the id matches no provider.
            if (configData == null || configData.AgentConfig == null || string.IsNullOrEmpty(providerId))
            {
                return;
            }

            var provider = configData.AgentConfig.GetProvider(providerId);
            if (provider == null)
            {
                return;
            }

            // Values are trimmed, so a key or URL typed with surrounding spaces is stored without
            // them.
            provider.Model = (TB_Model.Text ?? "").Trim();
            provider.BaseUrl = (TB_BaseUrl.Text ?? "").Trim();
            provider.ApiKey = (PB_ApiKey.Password ?? "").Trim();
            // The provider being saved becomes the active one and is preselected the next time the
            // list loads.
            configData.AgentConfig.ActiveProviderId = providerId;

            int maxRounds;
            // Non-numeric text leaves MaxRounds unchanged; numbers are clamped to 1..50, e.g. 75
            // becomes 50 and 0 or -3 becomes 1.
            if (int.TryParse(TB_MaxRounds.Text, out maxRounds))
            {
                configData.AgentConfig.MaxRounds = Math.Max(1, Math.Min(50, maxRounds));
            }

            if (persist)
            {
                Config.update(configData);
                Config.save();
            }
        }

        private async void Btn_Run_Click(object sender, RoutedEventArgs e)
        {
            // A second click during a real run is ignored; mock runs never set isRunning.
            if (isRunning)
            {
                return;
            }

            var requirement = (TB_Requirement.Text ?? "").Trim();
            if (requirement.Length == 0)
            {
                MessageBoxUtils.Warning("请先输入需求描述");
                return;
            }

            var provider = GetSelectedProvider();
            if (provider == null)
            {
                MessageBoxUtils.Warning("请先选择 Provider");
                return;
            }

            // Persists the boxes before the run, so the values used are also on disk even if the
            // run fails.
            SaveProviderEdits(provider.ProviderId, persist: true);
            //重新获取一次，确保使用的是本次会话最新填写的值
            provider = configData.AgentConfig.GetProvider(provider.ProviderId);

            var readOnlyMode = CB_ReadOnlySuggestion.IsChecked == true;
            TB_Output.Clear();
            AppendOutput(string.Format("[{0:HH:mm:ss}] Start running...", DateTime.Now) + Environment.NewLine);

            var enableRealLlm = CB_EnableRealLlm.IsChecked == true;

            // Mock mode returns before the try block, so the buttons and runCts are left
            // untouched.
            if (!enableRealLlm)
            {
                // Mock 模式：只输出示例内容，不调用模型
                AppendOutput(BuildMockOutput(requirement, readOnlyMode));
                return;
            }

            try
            {
                // Created fresh per run; the Cancel button and closing the window cancel it
                // through this field.
                runCts = new CancellationTokenSource();
                SetRunState(true);

                // Non-positive MaxTokens falls back to 4096 and non-positive MaxRounds to 20.
                var runner = new AgentRunner(
                    ProviderFactory.Create(provider),
                    new ToolRouter()
                ).WithModel(provider.Model)
                    .WithMaxTokens(provider.MaxTokens > 0 ? provider.MaxTokens : 4096)
                    .WithMaxRounds(configData.AgentConfig.MaxRounds > 0 ? configData.AgentConfig.MaxRounds : 20)
                    .WithSystemPrompt(BuildSystemPrompt(readOnlyMode));

                // Every callback goes through AppendOutput, which works from any thread;
                // whitespace-only thinking chunks are dropped.
                runner.OnRoundStart = new Action<int>((round) => AppendOutput(Environment.NewLine + string.Format("---- Round {0} ----", round) + Environment.NewLine));
                runner.OnTextChunk = new Action<string>((chunk) => { AppendOutput(chunk); });
                runner.OnThinkingChunk = new Action<string>((chunk) => { if (!string.IsNullOrWhiteSpace(chunk)) { AppendOutput(chunk); } });
                runner.OnToolCall = new Action<ToolCallInfo>((call) => { AppendOutput(Environment.NewLine + "[ToolCall] " + call.Name + Environment.NewLine); });
                runner.OnToolResult = new Action<string, string>((toolName, result) => { AppendOutput(Environment.NewLine + "[ToolResult] " + toolName + ": " + result + Environment.NewLine); });
                runner.OnError = new Action<string>((error) => { AppendOutput(Environment.NewLine + "[Error] " + error + Environment.NewLine); });

                // Awaited on the UI context, so the result line and the finally block run back on
                // the UI thread.
                var result = await runner.RunAsync(requirement, runCts.Token);
                AppendOutput(Environment.NewLine + string.Format("[Done] stop_reason={0}, rounds={1}", result.StopReason, result.RoundsUsed) + Environment.NewLine);
            }
            catch (OperationCanceledException)
            {
                // Reached when cancellation surfaces from RunAsync as an
                // OperationCanceledException.
                AppendOutput(Environment.NewLine + "[Cancelled]" + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Any other failure is printed to the output rather than rethrown from this async
                // void handler.
                AppendOutput(Environment.NewLine + "[Exception] " + ex.Message + Environment.NewLine);
            }
            finally
            {
                // Runs on every exit of a real run, resetting the buttons and disposing and
                // clearing the token source for the next run.
                SetRunState(false);
                if (runCts != null)
                {
                    runCts.Dispose();
                    runCts = null;
                }
            }
        }

        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (runCts != null && !runCts.IsCancellationRequested)
            {
                runCts.Cancel();
            }
        }

        private void Btn_Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A clipboard failure is reported in a message box rather than thrown.
                SysUtils.SetTextToClipboard(TB_Output.Text);
                MessageBoxUtils.Success("输出内容已复制", this);
            }
            catch (Exception ex)
            {
                MessageBoxUtils.OBJError("复制失败：" + ex.Message, this);
            }
        }

        private void SetRunState(bool running)
        {
            // Run and Cancel are always enabled opposite to each other.
            isRunning = running;
            Btn_Run.IsEnabled = !running;
            Btn_Cancel.IsEnabled = running;
        }

        private void AppendOutput(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Off the UI thread the append is marshalled with Dispatcher.Invoke, which blocks the
            // caller until the text is added.
            if (Dispatcher.CheckAccess())
            {
                TB_Output.AppendText(text);
                TB_Output.ScrollToEnd();
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    TB_Output.AppendText(text);
                    TB_Output.ScrollToEnd();
                });
            }
        }

        private string BuildSystemPrompt(bool readOnlyMode)
        {
            // Joins up to three prompt sections, each on its own line, in the order base,
            // read-only, language hint; null or empty sections are skipped, so the result can be
            // empty.
            var sb = new StringBuilder();
            var basePrompt = AgentPromptProvider.GetSection("playground_prompt");
            if (!string.IsNullOrEmpty(basePrompt))
            {
                sb.AppendLine(basePrompt);
            }
            if (readOnlyMode)
            {
                var modePrompt = AgentPromptProvider.GetSection("playground_readonly");
                if (!string.IsNullOrEmpty(modePrompt))
                {
                    sb.AppendLine(modePrompt);
                }
            }
            var langHint = AgentPromptProvider.GetSection("language_hint");
            if (!string.IsNullOrEmpty(langHint))
            {
                sb.AppendLine(langHint);
            }
            return sb.ToString();
        }

        private string BuildMockOutput(string requirement, bool readOnlyMode)
        {
            var sb = new StringBuilder();
            // Fixed sample plan echoing the requirement; no model is called and the provider
            // settings are not used.
            sb.AppendLine("[Mock Mode]");
            sb.AppendLine();
            sb.AppendLine("Requirement:");
            sb.AppendLine(requirement);
            sb.AppendLine();
            sb.AppendLine("1. Confirm impacted modules and data contracts.");
            sb.AppendLine("2. Implement smallest viable change with rollback path.");
            sb.AppendLine("3. Add validation and error handling.");
            sb.AppendLine("4. Verify with manual and regression checks.");
            if (readOnlyMode)
            {
                sb.AppendLine();
                sb.AppendLine("Read-only suggestion mode is enabled.");
            }
            return sb.ToString();
        }
    }
}
