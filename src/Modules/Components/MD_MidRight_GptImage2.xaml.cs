/*
 * Offers resolution and quality pickers plus a run button for an image generation panel. The
 * constructor fills both combo boxes, doInit later hands over the MoreDetail owner, and the run
 * button forwards to that owner's doRun. The owner reads the picks through GetSelectedResolution
 * and GetSelectedQuality, which return each item's Tag. Trigger_Update_Btn_Run_Status switches the
 * panel between idle and running and mirrors that state into the owner's isAPIWorking flag.
 */
using AIDesktopTools.Utils;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MidRight_GptImage2.xaml 的交互逻辑
    /// </summary>
    public partial class MD_MidRight_GptImage2 : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private MoreDetail moreDetail;
        bool isFirstInit = true;
        public MD_MidRight_GptImage2()
        {
            InitializeComponent();
            this.DataContext = this;
            // Runs after InitializeComponent because CB_Resolution and CB_Quality exist only once
            // the XAML has been loaded.
            BuildItems();
        }

        public void doInit(MoreDetail moreDetail)
        {
            // The owner is stored before the first-init check, so every call rebinds the run
            // button and status updates to the latest MoreDetail.
            this.moreDetail = moreDetail;
            if (!isFirstInit) return;
            isFirstInit = false;
        }

        private void BuildItems()
        {
            // Clearing first keeps a repeated call from stacking duplicate entries; the tags carry
            // the values handed to callers, so the display text "Medium" yields "medium".
            CB_Resolution.Items.Clear();
            CB_Resolution.Items.Add(MakeItem("1K", "1K", true));
            CB_Resolution.Items.Add(MakeItem("2K", "2K"));
            CB_Resolution.Items.Add(MakeItem("4K", "4K"));
            CB_Resolution.SelectedIndex = 0;

            CB_Quality.Items.Clear();
            CB_Quality.Items.Add(MakeItem("Medium", "medium", true));
            CB_Quality.Items.Add(MakeItem("High", "high"));
            CB_Quality.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds a black 12-point item whose Tag is the value the getters return; isSelected only
        /// pre-marks the item, and BuildItems also sets SelectedIndex explicitly.
        /// </summary>
        private ComboBoxItem MakeItem(string content, string tag, bool isSelected = false)
        {
            var item = new ComboBoxItem
            {
                Content = content,
                Tag = tag,
                Foreground = System.Windows.Media.Brushes.Black,
                FontSize = 12
            };
            if (isSelected) item.IsSelected = true;
            return item;
        }

        public string GetSelectedResolution()
        {
            // Falls back to "1K", the first entry, when nothing is selected or the item has no
            // tag, so callers always get a resolution string.
            if (CB_Resolution.SelectedItem is ComboBoxItem item && item.Tag != null)
                return item.Tag.ToString();
            return "1K";
        }

        public string GetSelectedQuality()
        {
            // Falls back to "medium", lowercase like the stored tags.
            if (CB_Quality.SelectedItem is ComboBoxItem item && item.Tag != null)
                return item.Tag.ToString();
            return "medium";
        }

        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Does nothing until doInit has supplied an owner.
            moreDetail?.doRun();
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            // The whole update is handed to SysUtils.RunOnMain rather than touching the controls
            // directly, unlike the Layout panels' versions of this method.
            SysUtils.RunOnMain(() =>
            {
                if(isRunning)
                {
                    // While running, the run button and both pickers are locked so the selection
                    // read at start stays fixed, and the owner's isAPIWorking is set in the same
                    // step.
                    Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                    Btn_Run.IsEnabled = false;
                    CB_Resolution.IsEnabled = false;
                    CB_Quality.IsEnabled = false;
                    if (moreDetail != null)
                        moreDetail.isAPIWorking = true;
                }
                else
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                    Btn_Run.IsEnabled = true;
                    CB_Resolution.IsEnabled = true;
                    CB_Quality.IsEnabled = true;
                    if (moreDetail != null)
                        moreDetail.isAPIWorking = false;
                }
            });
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

        private void CB_Quality_DropDownOpened(object sender, EventArgs e)
        {
            Img_Quality_Arrow.Source = ModuleUtils.GetArrowImageDownUp(true);
        }

        private void CB_Quality_DropDownClosed(object sender, EventArgs e)
        {
            Img_Quality_Arrow.Source = ModuleUtils.GetArrowImageDownUp(false);
        }

        private void CB_Quality_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

    }
}
