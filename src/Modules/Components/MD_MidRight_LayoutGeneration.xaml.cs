/*
 * Provides a render-style picker and run button for a layout generation panel. The chosen style's
 * tag reaches the MoreDetail owner through GetSelectedStyle, and run state comes back through
 * Trigger_Update_Btn_Run_Status.
 */
using AIDesktopTools.Utils;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AIDesktopTools.Modules.Components
{
    public partial class MD_MidRight_LayoutGeneration : UserControl
    {
        private MoreDetail moreDetail;

        public MD_MidRight_LayoutGeneration()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;

            // Called on every doInit, so each call rebuilds the list and resets the pick to the
            // first style.
            InitStyleOptions();
        }

        private void InitStyleOptions()
        {
            CB_Style.Items.Clear();
            // Content is localized text while Tag holds a fixed English value, so the value
            // returned to callers does not change with the UI language.
            var lineItem = new ComboBoxItem { Content = LanguageManager.GetString("Edit_LayoutGen_LineRender"), Tag = "Line Drawing" };
            CB_Style.Items.Add(lineItem);

            var realisticItem = new ComboBoxItem { Content = LanguageManager.GetString("Edit_LayoutGen_RealisticRender"), Tag = "Realistic Render" };
            CB_Style.Items.Add(realisticItem);

            CB_Style.SelectedIndex = 0;
        }

        public string GetSelectedStyle()
        {
            if (CB_Style.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag is string tag)
            {
                return tag;
            }
            // Fallback when no item is selected or its Tag is not a string, matching the first
            // entry.
            return "Line Drawing";
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            // Controls are set directly without dispatching, so callers must be on the UI thread;
            // the owner's isAPIWorking then mirrors isRunning.
            if (isRunning)
            {
                Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                Btn_Run.IsEnabled = false;
                CB_Style.IsEnabled = false;
            }
            else
            {
                Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                Btn_Run.IsEnabled = true;
                CB_Style.IsEnabled = true;
            }

            if (moreDetail != null)
            {
                moreDetail.isAPIWorking = isRunning;
            }
        }

        private void Btn_Run_Click(object sender, MouseButtonEventArgs e)
        {
            if (moreDetail != null)
            {
                moreDetail.doRun();
            }
        }

        private void CB_Style_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}
