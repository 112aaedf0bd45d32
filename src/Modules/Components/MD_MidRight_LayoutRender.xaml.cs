/*
 * Offers a plan-type picker and run button for a layout render panel. The owner reads the choice
 * via GetSelectedPlanType and starts work via the run button. Trigger_Update_Btn_Run_Status locks
 * or unlocks the panel and mirrors the state into the owner's isAPIWorking.
 */
using AIDesktopTools.Utils;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_MidRight_LayoutRender : UserControl
    {
        private MoreDetail moreDetail;

        public MD_MidRight_LayoutRender()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            // Runs on every doInit, clearing the list and resetting the pick to Residential.
            InitOptions();
        }

        private void InitOptions()
        {
            CB_PlanType.Items.Clear();
            CB_PlanType.Items.Add(new ComboBoxItem { Content = "Residential", Tag = "Residential" });
            CB_PlanType.Items.Add(new ComboBoxItem { Content = "Office", Tag = "Office" });
            CB_PlanType.Items.Add(new ComboBoxItem { Content = "Restaurant", Tag = "Restaurant" });
            CB_PlanType.Items.Add(new ComboBoxItem { Content = "Commercial", Tag = "Commercial" });
            // Custom carries an empty Tag, which GetSelectedPlanType returns as is rather than the
            // Residential fallback.
            CB_PlanType.Items.Add(new ComboBoxItem { Content = "Custom", Tag = "" });
            CB_PlanType.SelectedIndex = 0;
        }

        public string GetSelectedPlanType()
        {
            // The Tag is returned whenever it is a string, including the empty one; only a missing
            // selection or a non-string Tag falls back to "Residential".
            if (CB_PlanType.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is string tag)
            {
                return tag;
            }
            return "Residential";
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            // Button and picker are disabled together while running, and they are set directly, so
            // the call must come from the UI thread.
            if (isRunning)
            {
                Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                Btn_Run.IsEnabled = false;
                CB_PlanType.IsEnabled = false;
            }
            else
            {
                Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                Btn_Run.IsEnabled = true;
                CB_PlanType.IsEnabled = true;
            }

            if (moreDetail != null)
            {
                moreDetail.isAPIWorking = isRunning;
            }
        }

        private void Btn_Run_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicking before doInit does nothing.
            if (moreDetail != null)
            {
                moreDetail.doRun();
            }
        }

        private void CB_PlanType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
