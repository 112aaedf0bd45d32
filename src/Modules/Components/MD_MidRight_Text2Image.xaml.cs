/*
 * Lets the user pick a resolution with three Border buttons and start a run. The choice is kept in
 * a string field, not a drop-down. doInit resets the choice to 2K, restyles the buttons and syncs
 * the run button with the owner's running flag. A click reads the Border's Tag, stores it and
 * re-highlights the matching button.
 */
using AIDesktopTools.Utils;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MidRight_Text2Image.xaml 的交互逻辑
    /// </summary>
    public partial class MD_MidRight_Text2Image : UserControl
    {
        private MoreDetail moreDetail;
        /// <summary>
        /// Reset to "2K" on every doInit, so an earlier pick does not survive re-initialisation.
        /// </summary>
        private string selectedResolution = "2K";

        public MD_MidRight_Text2Image()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            selectedResolution = "2K";
            UpdateResolutionButtonStyle("2K");
            // Syncs with a run already in progress; with a null owner this passes false, leaving
            // Run enabled.
            Trigger_Update_Btn_Run_Status(moreDetail != null && moreDetail.isAPIWorking);
        }

        private void Btn_Resolution_Click(object sender, MouseButtonEventArgs e)
        {
            // Any Tag string is stored; one other than 1K, 2K or 4K leaves every button
            // unhighlighted.
            if (sender is Border border && border.Tag != null)
            {
                string resolution = border.Tag.ToString();
                selectedResolution = resolution;
                UpdateResolutionButtonStyle(resolution);
            }
        }

        /// <summary>
        /// 更新分辨率按钮样式，选中项高亮，其余恢复为未选中样式。
        /// </summary>
        private void UpdateResolutionButtonStyle(string resolution)
        {
            // 重置所有按钮样式
            ResetButtonStyle(Btn_Resolution_1K);
            // Resetting all three first means at most one button ends up highlighted.
            ResetButtonStyle(Btn_Resolution_2K);
            ResetButtonStyle(Btn_Resolution_4K);

            // 设置选中按钮样式
            Border selectedButton = null;
            // An unmatched value leaves selectedButton null, so no highlight is applied.
            switch (resolution)
            {
                case "1K":
                    selectedButton = Btn_Resolution_1K;
                    break;
                case "2K":
                    selectedButton = Btn_Resolution_2K;
                    break;
                case "4K":
                    selectedButton = Btn_Resolution_4K;
                    break;
            }

            if (selectedButton != null)
            {
                selectedButton.Background = ThemeUtils.getSolidColorBrush("SCB_18");
                selectedButton.BorderBrush = ThemeUtils.getSolidColorBrush("SCB_18");
                // Only a TextBlock child is recoloured; other child types keep their colours.
                if (selectedButton.Child is TextBlock textBlock)
                {
                    textBlock.Foreground = ThemeUtils.getSolidColorBrush("SCB_2");
                }
            }
        }

        /// <summary>
        /// 重置按钮样式
        /// </summary>
        private void ResetButtonStyle(Border button)
        {
            button.Background = Brushes.Transparent;
            button.BorderBrush = ThemeUtils.getSolidColorBrush("SCB_3");
            if (button.Child is TextBlock textBlock)
            {
                textBlock.Foreground = ThemeUtils.getSolidColorBrush("SCB_3");
            }
        }

        /// <summary>
        /// 获取当前选中的分辨率
        /// </summary>
        public string GetSelectedResolution()
        {
            return selectedResolution;
        }

        private void Btn_Run_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional makes a click before doInit do nothing.
            moreDetail?.doRun();
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            SysUtils.RunOnMain(() =>
            {
                if (moreDetail != null)
                {
                    // The running flag reaches the owner only when one is attached; the button
                    // still updates.
                    moreDetail.isAPIWorking = isRunning;
                }

                // Only the run button is toggled here; the resolution borders are not disabled.
                Btn_Run.IsEnabled = !isRunning;
                Btn_Run.Content = isRunning ? LanguageManager.GetString("Edit_Running") : LanguageManager.GetString("Edit_StartRun");
            });
        }
    }
}
