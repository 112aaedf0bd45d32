/*
 * Wires a describe-image panel's two buttons to the MoreDetail owner's C_Img2Desc component: one
 * feeds it the currently selected upload and starts generation, the other copies its result.
 */
using AIDesktopTools.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// MD_MidRight_Img2Desc.xaml 的交互逻辑
    /// </summary>
    public partial class MD_MidRight_Img2Desc : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private MoreDetail moreDetail;
        bool isFirstInit = true;
        public MD_MidRight_Img2Desc()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        public void doInit(MoreDetail moreDetail)
        {
            // Only the first call stores the owner; later calls with a different MoreDetail are
            // ignored.
            if (!isFirstInit) return;
            this.moreDetail = moreDetail;

            isFirstInit = false;
        }

        private void Btn_Generate_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The input image is set from the shared MoreDetail.from_selected_upfile before
            // generation starts, so each click works on whatever upload is selected at that
            // moment; both calls are skipped while no owner or component exists.
            moreDetail?.C_Img2Desc?.SetInputImage(MoreDetail.from_selected_upfile);
            moreDetail?.C_Img2Desc?.GenerateExternally();
        }

        private void Btn_Copy_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            moreDetail?.C_Img2Desc?.CopyResult();
        }

    }
}
