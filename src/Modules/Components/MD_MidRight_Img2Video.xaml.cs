/*
 * Drives an image-to-video panel whose duration and resolution pickers are filled from the price
 * table in APICost.Replicate_Img2VideoAPI. doInit stores the MoreDetail owner once and then builds
 * both lists. Every later pick is pushed straight into the owner's C_MD_Img2Video through
 * setDuration and setResolution. The generate button calls the owner's doRun, and
 * updateDoGenBtnStatus toggles that button between its idle and generating captions. Both lists
 * are ObservableCollections exposed as properties, with the control as its own DataContext so the
 * XAML can bind to them.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MidRight_Img2Video.xaml 的交互逻辑
    /// </summary>
    public partial class MD_MidRight_Img2Video : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each collection holds one entry per distinct value found in the price rows, in the order
        /// first seen.
        /// </summary>
        private ObservableCollection<DurationItem> durationItems = new ObservableCollection<DurationItem>();
        private ObservableCollection<ResolutionItem> resolutionItems = new ObservableCollection<ResolutionItem>();
        private MoreDetail moreDetail;
        bool isFirstInit = true;
        /// <summary>
        /// Set by init to the default picks.
        /// </summary>
        DurationItem curDurationItem;
        ResolutionItem curResolutionItem;
        public MD_MidRight_Img2Video()
        {
            InitializeComponent();
            this.DataContext = this;
        }



        public ObservableCollection<DurationItem> DurationItems
        {
            get => durationItems;
            set
            {
                durationItems = value;
                this.OnPropertyChanged("DurationItems");
            }
        }

        public ObservableCollection<ResolutionItem> ResolutionItems
        {
            get => resolutionItems;
            set
            {
                resolutionItems = value;
                this.OnPropertyChanged("ResolutionItems");
            }
        }

        public void doInit(MoreDetail moreDetail)
        {
            if (!isFirstInit) return;
            // The owner is stored before init runs because init sets SelectedIndex, which raises
            // the SelectionChanged handlers that call into moreDetail.
            this.moreDetail = moreDetail;

            isFirstInit = false;

            init();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            toggleCBArrawImage(cb.Name, true);
        }

        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox cb = sender as ComboBox;
            toggleCBArrawImage(cb.Name, false);
        }

        /// <summary>
        /// Shared by both combo boxes: the sender's Name suffix picks which arrow image to swap,
        /// and any other name leaves both unchanged.
        /// </summary>
        private void toggleCBArrawImage(string cb_name, bool isExpend)
        {
            BitmapImage arrowImg = ModuleUtils.GetArrowImageDownUp(isExpend);
            if (cb_name.EndsWith("Duration"))
            {
                Img_Duration_Arrow.Source = arrowImg;
                return;
            }
            if (cb_name.EndsWith("Resolution"))
            {
                Img_Resolution_Arrow.Source = arrowImg;
                return;
            }
        }
        private void init()
        {
            List<Dictionary<string, string>> datas = APICost.Replicate_Img2VideoAPI.getValues();
            foreach (Dictionary<string, string> data in datas)
            {
                // Rows missing either key, or whose trimmed resolution does not parse to 480, 720
                // or 1080, add nothing to either list.
                if (!data.ContainsKey("resolution") || !data.ContainsKey("duration")) continue;

                int resInt;
                if (!int.TryParse((data["resolution"] ?? "").Trim(), out resInt)) continue;

                switch (resInt)
                {
                    case 480:
                    case 720:
                    case 1080:
                        break;
                    default:
                        continue;
                }

                //3. 时间长度下拉框--------------------------------
                bool isThere = false;
                // Linear scan for an entry with the same duration text; for rows {480,5}, {720,5}
                // and {480,10} the list ends as "5" and "10", shown as "5s" and "10s".
                foreach (DurationItem dItem in DurationItems)
                {
                    if (dItem.Duration.Equals(data["duration"].ToString()))
                    {
                        isThere = true;
                        break;
                    }
                }

                if (!isThere)
                {
                    DurationItem durationItem = new DurationItem();
                    durationItem.Duration = data["duration"].ToString();
                    durationItem.Title = data["duration"].ToString() + "s";
                    DurationItems.Add(durationItem);
                }

                isThere = false;
                foreach (ResolutionItem rItem in ResolutionItems)
                {
                    if (rItem.Resolution.Equals(data["resolution"].ToString()))
                    {
                        isThere = true;
                        break;
                    }
                }
                //4. 画质下拉框  ---------------------------
                if (!isThere)
                {
                    ResolutionItem resolutionItem = new ResolutionItem();
                    // The stored value comes from the parsed integer, so a resolution of 720
                    // becomes Resolution "720" with the title "720P".
                    resolutionItem.Resolution = resInt.ToString();
                    resolutionItem.Title = resInt.ToString() + "P";
                    ResolutionItems.Add(resolutionItem);
                }
            }


            // Prefers the "5" entry and otherwise the first one; the index is applied to
            // CB_Duration directly, so it relies on the combo listing DurationItems in collection
            // order.
            if (DurationItems.Count > 0)
            {
                int defaultDurIndex = 0;
                for (int i = 0; i < DurationItems.Count; i++)
                {
                    if (DurationItems[i].Duration == "5")
                    {

                        defaultDurIndex = i;
                        break;
                    }
                }
                curDurationItem = DurationItems[defaultDurIndex];
                CB_Duration.SelectedIndex = defaultDurIndex;
            }

            // Same rule with "480" preferred; an empty price table leaves both pickers without a
            // selection.
            if (ResolutionItems.Count > 0)
            {
                int defaultResIndex = 0;
                for (int i = 0; i < ResolutionItems.Count; i++)
                {
                    if (ResolutionItems[i].Resolution == "480")
                    {
                        defaultResIndex = i;
                        break;
                    }
                }
                curResolutionItem = ResolutionItems[defaultResIndex];
                CB_Resolution.SelectedIndex = defaultResIndex;
            }
        }

        /// <summary>
        /// Touches the controls directly, so as WPF requires it must be called on the UI thread.
        /// </summary>
        public void updateDoGenBtnStatus(bool isGening)
        {
            if (isGening)
            {
                Btn_DoGen.IsEnabled = false;
                Btn_DoGen.Content = LanguageManager.GetString("Cloud_Generating");
            }
            else
            {
                Btn_DoGen.IsEnabled = true;
                Btn_DoGen.Content = LanguageManager.GetString("Edit_Img2Video_Run");
            }
        }

        private void Btn_DoGen_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Precondition: doInit has supplied the owner, as moreDetail is used here without a
            // check.
            moreDetail.doRun();
        }

        private void CB_Duration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The as-cast yields null if the selected item is not a DurationItem, and that null is
            // passed on to setDuration.
            DurationItem item = ((ComboBox)sender).SelectedItem as DurationItem;
            moreDetail.C_MD_Img2Video.setDuration(item);
        }

        private void CB_Resolution_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A direct cast, so the combo's items are expected to be ResolutionItem instances.
            ResolutionItem ri = (ResolutionItem)((ComboBox)sender).SelectedItem;
            moreDetail.C_MD_Img2Video.setResolution(ri);
        }

    }
}
