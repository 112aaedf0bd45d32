/*
 * Right-hand run panel for the facade transfer mode. It exposes the constraint mode chosen in its
 * combo box, forwards the Run click to the owning MoreDetail, and locks its controls while a run
 * is in progress.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MidRight_ArchFacadeTransfer.xaml 的交互逻辑
    /// </summary>
    public partial class MD_MidRight_ArchFacadeTransfer : UserControl, INotifyPropertyChanged
    {
        private MoreDetail moreDetail;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool isFirstInit = true;

        /// <summary>
        /// Only the first call stores moreDetail, and later calls are ignored. The Run click and
        /// the status update both dereference it, so this must run before either.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            if (!isFirstInit) return;
            this.moreDetail = moreDetail;
            isFirstInit = false;
        }

        public MD_MidRight_ArchFacadeTransfer()
        {
            InitializeComponent();
            this.DataContext = this;
        }
        /// <summary>
        /// 获取选中的约束模式
        /// </summary>
        public string GetSelectedConstraintMode()
        {
            // The mode is the Tag of the selected ComboBoxItem converted to a string. With no
            // selection the method falls back to "accurate".
            if (CB_ConstraintMode.SelectedItem is ComboBoxItem selectedItem)
            {
                return selectedItem.Tag.ToString();
            }
            return "accurate"; // 默认返回accurate
        }

        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            moreDetail.doRun();
        }

        public void triggerHideSaveImgBtn(bool isHide)
        {
            // 无保存按钮需要控制
        }

        // 下拉框箭头动画
        private void CB_ConstraintMode_DropDownOpened(object sender, EventArgs e)
        {
            // Swaps the arrow image so it matches whether the drop-down is open.
            Img_ConstraintMode_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void CB_ConstraintMode_DropDownClosed(object sender, EventArgs e)
        {
            Img_ConstraintMode_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        // 下拉框选择改变事件
        private void CB_ConstraintMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// 更新按钮状态
        /// </summary>
        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            // Switches to the main thread, then disables Run and the mode combo while a run is
            // active and re-enables both when it ends. The same state is copied into
            // moreDetail.isAPIWorking.
            SysUtils.RunOnMain(() =>
            {
                if (isRunning)
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                    Btn_Run.IsEnabled = false;
                    CB_ConstraintMode.IsEnabled = false;
                    moreDetail.isAPIWorking = true;
                }
                else
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                    Btn_Run.IsEnabled = true;
                    CB_ConstraintMode.IsEnabled = true;
                    moreDetail.isAPIWorking = false;
                }
            });
        }
    }
}
