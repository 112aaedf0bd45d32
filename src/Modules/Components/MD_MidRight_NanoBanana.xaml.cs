/*
 * Shows a resolution drop-down and a run button whose choices depend on a V1 mode flag. doInit
 * stores the owning MoreDetail and calls ApplyModeSettings; SetMode instead pins the mode,
 * overriding what MoreDetail reports. ApplyModeSettings rebuilds the drop-down only on its first
 * call or when the mode flips, and otherwise just refreshes enabled, hit-test and arrow state. The
 * run-status method toggles the controls and writes the running flag into moreDetail.isAPIWorking,
 * which ApplyModeSettings reads back to keep the drop-down disabled during a run.
 */
using AIDesktopTools.Utils;
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MidRight_NanoBanana.xaml 的交互逻辑
    /// </summary>
    public partial class MD_MidRight_NanoBanana : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Owner panel set by doInit; the run handler and the status update dereference it, so
        /// doInit must come first.
        /// </summary>
        private MoreDetail moreDetail;
        /// <summary>
        /// The mode currently built into the drop-down; after a run it decides whether the
        /// drop-down is re-enabled.
        /// </summary>
        private bool isV1Mode;
        /// <summary>
        /// False until the first build; SetMode clears it to force a rebuild even when the mode is
        /// unchanged.
        /// </summary>
        private bool hasAppliedMode;
        /// <summary>
        /// Null means ask MoreDetail; once SetMode sets it, no code here sets it back to null.
        /// </summary>
        private bool? forcedMode;

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            // Runs on every doInit, so re-initialising after MoreDetail switches version rebuilds
            // the list.
            ApplyModeSettings();
            if (!isFirstInit)
            {
                return;
            }
            isFirstInit = false;
        }

        private bool isFirstInit = true;

        public MD_MidRight_NanoBanana()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public string GetSelectedResolution()
        {
            if (CB_Resolution.SelectedItem != null)
            {
                // Tag holds "1K", "2K" or "4K" from CreateResolutionItem; the cast holds because
                // only ComboBoxItems are added.
                return ((ComboBoxItem)CB_Resolution.SelectedItem).Tag.ToString();
            }
            // Fallback when nothing is selected, such as before the first ApplyModeSettings.
            return "1K";
        }

        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Fires on mouse press through the preview event rather than on Click.
            moreDetail.doRun();
        }

        public void triggerHideSaveImgBtn(bool isHide)
        {

        }

        private void CB_Resolution_DropDownOpened(object sender, EventArgs e)
        {
            Img_Resolution_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void CB_Resolution_DropDownClosed(object sender, EventArgs e)
        {
            Img_Resolution_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        private void CB_Resolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// 触发更新运行按钮状态
        /// </summary>
        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            SysUtils.RunOnMain(() =>
            {
                if (isRunning)
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                    Btn_Run.IsEnabled = false;
                    CB_Resolution.IsEnabled = false;
                    // Shared flag that ApplyModeSettings reads, so a mode refresh mid-run keeps
                    // the drop-down disabled.
                    moreDetail.isAPIWorking = true;
                }
                else
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                    Btn_Run.IsEnabled = true;
                    // V1 has a single fixed 1K item, so the drop-down is re-enabled only outside
                    // V1 mode.
                    CB_Resolution.IsEnabled = !isV1Mode;
                    moreDetail.isAPIWorking = false;
                }
            });
        }

        public void SetMode(bool isV1ModeValue)
        {
            forcedMode = isV1ModeValue;
            hasAppliedMode = false;
            ApplyModeSettings();
        }

        /// <summary>
        /// 下拉项
        /// </summary>
        private ComboBoxItem CreateResolutionItem(string content, string tag, bool isSelected = false)
        {
            var item = new ComboBoxItem
            {
                Content = content,
                Tag = tag,
                Foreground = Brushes.Black,
                FontSize = 12
            };
            if (isSelected)
            {
                item.IsSelected = true;
            }
            return item;
        }

        /// <summary>
        /// 版本选项
        /// </summary>
        private void ApplyModeSettings()
        {
            // Example: forcedMode null and moreDetail null gives false, three items; forcedMode
            // true gives V1 whatever MoreDetail says.
            var targetIsV1 = forcedMode ?? (moreDetail != null && moreDetail.IsCurrentNanoBananaV1());
            // A repeat call in the same mode skips the rebuild, keeping the user's selection.
            if (!hasAppliedMode || targetIsV1 != isV1Mode)
            {
                isV1Mode = targetIsV1;
                hasAppliedMode = true;

                // Clearing drops the selection, so SelectedIndex 0 re-selects the 1K item.
                CB_Resolution.Items.Clear();
                if (isV1Mode)
                {
                    CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_1K_8pts"), "1K", true));
                    CB_Resolution.SelectedIndex = 0;
                    CB_Resolution.IsEnabled = false;
                    Img_Resolution_Arrow.Visibility = Visibility.Hidden;
                    // Disabling alone is backed by turning off hit testing, so mouse input cannot
                    // reach the drop-down either.
                    CB_Resolution.IsHitTestVisible = false;
                }
                else
                {
                    CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_1K_15pts"), "1K", true));
                    CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_2K_15pts"), "2K"));
                    CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_4K_30pts"), "4K"));
                    CB_Resolution.SelectedIndex = 0;
                    CB_Resolution.IsEnabled = true;
                    CB_Resolution.IsHitTestVisible = true;
                    Img_Resolution_Arrow.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Same mode as before: only refresh state, keeping the drop-down disabled while a
                // run is in progress.
                CB_Resolution.IsEnabled = !isV1Mode && !moreDetail.isAPIWorking;
                CB_Resolution.IsHitTestVisible = !isV1Mode;
                Img_Resolution_Arrow.Visibility = isV1Mode ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }
}
