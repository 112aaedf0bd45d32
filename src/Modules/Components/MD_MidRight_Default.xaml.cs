/*
 * Default right-hand action panel whose Run and Save buttons delegate to the owning MoreDetail.
 * SetDxfSaveMode redirects Save to a caller-supplied DXF action, and ResetSaveMode restores it.
 * triggerHideSaveImgBtn reshapes the two-column button grid when saving is not offered.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MidRight_Default.xaml 的交互逻辑
    /// </summary>
    public partial class MD_MidRight_Default : UserControl, INotifyPropertyChanged
    {
        private MoreDetail moreDetail;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool isFirstInit = true;

        /// <summary>
        /// Only the first call stores moreDetail; both button handlers dereference it.
        /// </summary>
        public void doInit(MoreDetail moreDetail)
        {
            if (!isFirstInit) return;
            this.moreDetail = moreDetail;
            isFirstInit = false;
        }

        public MD_MidRight_Default()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        /// <summary>
        /// When set, this overrides the default image save. SetDxfSaveMode sets it and
        /// ResetSaveMode clears it.
        /// </summary>
        private Action dxfSaveAction;

        private void Btn_SaveImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (dxfSaveAction != null)
            {
                dxfSaveAction();
                return;
            }
            moreDetail.doSaveImage(true);
        }

        /// <summary>
        /// Also relabels the button so its text matches the action it will run.
        /// </summary>
        public void SetDxfSaveMode(Action saveAction)
        {
            dxfSaveAction = saveAction;
            Btn_SaveImage.Content = LanguageManager.GetString("Img2DXF_SaveDxf");
        }

        public void ResetSaveMode()
        {
            dxfSaveAction = null;
            Btn_SaveImage.Content = LanguageManager.GetString("Edit_SaveImage");
        }

        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            moreDetail.doRun();
        }

        /// <summary>
        /// 是否隐藏保存按钮
        /// </summary>
        /// <param name="isHide"></param>
        public void triggerHideSaveImgBtn(bool isHide)
        {
            //是否隐藏保存按钮
            if (isHide)
            {
                // Hiding gives column 0 all the width (star) and column 1 zero width, so Run
                // stretches across the whole row.
                G_OpBtn.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                G_OpBtn.ColumnDefinitions[1].Width = new GridLength(0);

                Btn_Run.HorizontalAlignment = HorizontalAlignment.Stretch;

                return;
            }

            // Showing restores two fixed 110-unit columns, with Run centred in its own column.
            G_OpBtn.ColumnDefinitions[0].Width = new GridLength(110);
            G_OpBtn.ColumnDefinitions[1].Width = new GridLength(110);
            Btn_Run.HorizontalAlignment = HorizontalAlignment.Center;
        }

        /// <summary>
        /// 更新按钮状态
        /// </summary>
        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            // Runs on the main thread. It disables Run while a job is active, re-enables it
            // afterwards, and copies the state into moreDetail.isAPIWorking.
            SysUtils.RunOnMain(() =>
            {
                if (isRunning)
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                    Btn_Run.IsEnabled = false;
                    moreDetail.isAPIWorking = true;
                }
                else
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                    Btn_Run.IsEnabled = true;
                    moreDetail.isAPIWorking = false;
                }
            });
        }
    }
}
