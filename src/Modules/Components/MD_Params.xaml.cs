/*
 * A WPF control that collects image-generation parameters and returns each one as a string, using
 * a fallback default when the field is empty. doInit runs once: it stores the MoreDetail reference
 * and fills the scheduler combo box, then selects its first entry. The Loaded handler puts the
 * seed buttons into random mode. The FIX and random buttons switch the seed box between editable
 * and disabled, and getSeed reads that state to pick between the typed seed and a newly generated
 * one.
 */
using AIDesktopTools.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_Params : UserControl
    {
        private MoreDetail moreDetail;
        /// <summary>
        /// Guards doInit so it runs once. A second call would otherwise add the scheduler list to
        /// the combo box again and duplicate every item.
        /// </summary>
        private bool isFirstInit = true;
        private bool isRandSeed = true;

        public MD_Params()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
            // Later calls return here, so the first MoreDetail reference is kept.
            if (!isFirstInit) return;
            isFirstInit = false;
            this.moreDetail = moreDetail;
            initList();
        }

        /// <summary>
        /// A shared handler for combo boxes. The arrow image is looked up by the sender's name and
        /// switched to its open state by passing true.
        /// </summary>
        private void CB_DropDownOpened(object sender, EventArgs e)
        {
            string cbName = ((ComboBox)sender).Name;
            Image cb_img = getCBArrowImageElement(cbName);
            if (cb_img != null)
            {
                cb_img.Source = ModuleUtils.GetArrowImageDownUp(true);
            }
        }

        /// <summary>
        /// Passes false to restore the closed arrow image.
        /// </summary>
        private void CB_DropDownClosed(object sender, EventArgs e)
        {
            string cbName = ((ComboBox)sender).Name;
            Image cb_img = getCBArrowImageElement(cbName);
            if (cb_img != null)
            {
                cb_img.Source = ModuleUtils.GetArrowImageDownUp(false);
            }
        }

        /// <summary>
        /// Only CB_Scheduler has an arrow image. Any other name gives null, and both dropdown
        /// handlers then do nothing.
        /// </summary>
        private Image getCBArrowImageElement(string cbName)
        {
            Image img = null;
            if (cbName.Equals(CB_Scheduler.Name))
            {
                img = Img_SchedulerArrow;
            }
            return img;
        }

        //随机种子按钮选择
        private void Seed_Checked(object sender, RoutedEventArgs e)
        {
            // The button's Content text picks the mode: "FIX" means a fixed seed, and any other
            // text means random.
            string btn_content = ((Button)sender).Content.ToString();
            setSeedChecked(btn_content);
        }
        /// <summary>
        /// Resets both buttons to the deselected colours with no border first, so only the chosen
        /// button ends up highlighted. In fixed mode the random button keeps every border edge
        /// except its left one, and in random mode the fixed button loses its right edge.
        /// </summary>
        private void setSeedChecked(string btn_content)
        {
            Btn_Seed_Fix.Background = Brushes.Transparent;
            Btn_Seed_Rand.Background = Brushes.Transparent;
            Brush deselected_FontBrush = ThemeUtils.getSolidColorBrush("SCB_3");
            Brush selected_FontBrush = ThemeUtils.getSolidColorBrush("SCB_12");
            Border fix_border = ElementController.FindChild<Border>(Btn_Seed_Fix);
            Border rand_border = ElementController.FindChild<Border>(Btn_Seed_Rand);
            Btn_Seed_Fix.Foreground = deselected_FontBrush;
            Btn_Seed_Rand.Foreground = deselected_FontBrush;
            fix_border.BorderBrush = deselected_FontBrush;
            rand_border.BorderBrush = deselected_FontBrush;
            fix_border.BorderThickness = new Thickness(0);
            rand_border.BorderThickness = new Thickness(0);
            if (btn_content.Equals("FIX"))
            {
                TB_Seed.IsEnabled = true;
                Btn_Seed_Fix.Foreground = selected_FontBrush;
                Btn_Seed_Fix.Foreground = selected_FontBrush;
                fix_border.BorderBrush = selected_FontBrush;
                fix_border.BorderThickness = new Thickness(1);
                rand_border.BorderThickness = new Thickness(0, 1, 1, 1);
            }
            else
            {
                TB_Seed.IsEnabled = false;
                // Shows a new 4-character value in the disabled box. getSeed never reads this
                // value while the box is disabled.
                setSeed();
                Btn_Seed_Rand.Foreground = selected_FontBrush;
                Btn_Seed_Rand.Foreground = selected_FontBrush;
                rand_border.BorderBrush = selected_FontBrush;
                fix_border.BorderThickness = new Thickness(1, 1, 0, 1);
                rand_border.BorderThickness = new Thickness(1);
            }
            // The background follows IsEnabled: white when a seed can be typed, light grey when it
            // cannot.
            if (TB_Seed.IsEnabled)
            {
                TB_Seed.Background = Brushes.White;
            }
            else
            {
                TB_Seed.Background = Brushes.LightGray;
            }
        }
        /// <summary>
        /// Writes the generated value to TB_Seed and returns that same string.
        /// </summary>
        public string setSeed()
        {
            string seed = ComUtils.GenRandNumString(4);
            TB_Seed.Text = seed;
            return seed;
        }

        public string getScale_Factor()
        {
            string scale_factor = TB_Scale_Factor.Text;
            // Only empty text is replaced, so "" gives "2", while "1.5" or non-numeric text is
            // returned unchanged.
            scale_factor = scale_factor.Length == 0 ? "2" : scale_factor;
            return scale_factor;
        }
        /// <summary>
        /// An enabled seed box means fixed mode, so the typed text is returned. In random mode
        /// every call builds a new 8-character value, so two calls give different seeds, and
        /// neither matches the 4-character value shown in the box.
        /// </summary>
        public string getSeed()
        {
            string num;
            //如果是可执行状态则为固定状态
            if (TB_Seed.IsEnabled)
            {
                num = TB_Seed.Text;
            }
            else
            {
                num = ComUtils.GenRandNumString(8);
            }
            return num;
        }
        public string getCreativity()
        {
            string creativity = TB_Creativity.Text;
            creativity = creativity.Length == 0 ? "0.25" : creativity;
            return creativity;
        }
        public string getResemblance()
        {
            string resemblance = TB_Resemblance.Text;
            resemblance = resemblance.Length == 0 ? "0.6" : resemblance;
            return resemblance;
        }
        public string getScheduler()
        {
            string scheduler = getComboBoxVal(CB_Scheduler);
            // Applies only when nothing is selected. initList selects index 0, so this default is
            // used before doInit or after the selection is cleared.
            scheduler = scheduler.Length == 0 ? "DPM++ 3M SDE Karras" : scheduler;
            return scheduler;
        }
        /// <summary>
        /// Returns "" rather than null, so callers can check Length safely.
        /// </summary>
        private string getComboBoxVal(ComboBox comboBox)
        {
            object selectedItem = comboBox.SelectedItem;
            if (selectedItem != null)
            {
                return selectedItem.ToString();
            }
            return "";
        }
        /// <summary>
        /// "Scheduler" is the only key recognised, and any other key does nothing. val must equal
        /// an item's text exactly, and the first match wins. With key "Scheduler" and val "Euler",
        /// index 5 is selected; if nothing matches, the selection stays as it was.
        /// </summary>
        public void setComboBoxSelectedIndexByKeyVal(string key, string val)
        {
            ComboBox comboBox = null;
            switch (key)
            {
                case "Scheduler":
                    comboBox = CB_Scheduler;
                    break;
            }
            if (comboBox != null)
            {
                for (int i = 0; i < comboBox.Items.Count; i++)
                {
                    if (comboBox.Items[i].ToString() == val)
                    {
                        comboBox.SelectedIndex = i;
                        break;
                    }
                }
            }
        }
        private void initList()
        {
            // The order matters: index 0, "DPM++ 2M Karras", becomes the initial selection.
            String[] sampling_method_list = { 
                "DPM++ 2M Karras",
                "DPM++ SDE Karras",
                "DPM++ 2M SDE Exponential",
                "DPM++ 2M SDE Karras",
                "Euler a",
                "Euler",
                "LMS",
                "Heun",
                "DPM2",
                "DPM2 a",
                "DPM++ 2S a",
                "DPM++ 2M",
                "DPM++ SDE",
                "DPM++ 2M SDE",
                "DPM++ 2M SDE Heun",
                "DPM++ 2M SDE Heun Karras",
                "DPM++ 2M SDE Heun Exponential",
                "DPM++ 3M SDE",
                "DPM++ 3M SDE Karras",
                "DPM++ 3M SDE Exponential",
                "DPM fast",
                "DPM adaptive",
                "LMS Karras",
                "DPM2 Karras",
                "DPM2 a Karras",
                "DPM++ 2S a Karras",
                "Restart",
                "DDIM",
                "PLMS",
                "UniPC",
            };
            foreach (String item in sampling_method_list)
            {
                CB_Scheduler.Items.Add(item);
            }
            if (CB_Scheduler.Items.Count > 0)
            {
                CB_Scheduler.SelectedIndex = 0;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Starts in random mode each time Loaded fires, which in WPF can happen again when the
            // control is re-added to the tree, resetting any fixed seed.
            setSeedChecked(Btn_Seed_Rand.Content.ToString());
        }
    }
}
