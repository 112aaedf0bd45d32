/*
 * Offers a two-choice resolution drop-down and a run button that forwards to the owning
 * MoreDetail. doInit stores the owner and fills the drop-down once, so later calls keep the
 * current selection. SelectedResolution reads the chosen item's Tag. The run-status method swaps
 * the button text, locks or unlocks both controls and mirrors the state into
 * moreDetail.isAPIWorking.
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
    /// MD_MidRight_ObjReplace.xaml 的交互逻辑
    /// </summary>
    public partial class MD_MidRight_ObjReplace : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Set by doInit; the run handler and status update dereference it without a null check.
        /// </summary>
        private MoreDetail moreDetail;

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            // Called on every doInit but fills only once, so the user's choice survives
            // re-initialisation.
            InitResolutionItems();
            if (!isFirstInit)
            {
                return;
            }
            isFirstInit = false;
        }

        private bool isFirstInit = true;

        public MD_MidRight_ObjReplace()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// 获取当前选中的分辨率
        /// </summary>
        public string SelectedResolution
        {
            get
            {
                if (CB_Resolution.SelectedItem != null)
                {
                    // Returns the Tag, "1K" or "2K", not the localized display text.
                    return ((ComboBoxItem)CB_Resolution.SelectedItem).Tag.ToString();
                }
                // Default when no item is selected yet.
                return "1K";
            }
        }

        /// <summary>
        /// 初始化分辨率选项
        /// </summary>
        private void InitResolutionItems()
        {
            // Guards against repeated doInit calls appending duplicate 1K and 2K entries.
            if (CB_Resolution.Items.Count > 0)
            {
                return; // 已经初始化过了
            }

            // 添加分辨率选项
            CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_1K_10pts"), "1K", true));
            // Only two entries here; the selection never holds "4K".
            CB_Resolution.Items.Add(CreateResolutionItem(LanguageManager.GetString("Edit_2K_15pts"), "2K"));

            // 默认选中第一项
            CB_Resolution.SelectedIndex = 0;
        }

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
                item.IsSelected = true;
            return item;
        }

        /// <summary>
        /// 执行运行
        /// </summary>
        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Requires doInit to have run, because moreDetail is used directly.
            moreDetail.doRun();
        }

        private void CB_Resolution_DropDownOpened(object sender, EventArgs e)
        {
            // Swaps the arrow image to match the open or closed state of the list.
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
                    // Shared running flag on the owner, read elsewhere to gate actions while a
                    // request is active.
                    moreDetail.isAPIWorking = true;
                }
                else
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                    Btn_Run.IsEnabled = true;
                    // Both items stay selectable in every state, so the drop-down is re-enabled
                    // without conditions.
                    CB_Resolution.IsEnabled = true;
                    moreDetail.isAPIWorking = false;
                }
            });
        }
    }
}
