/*
 * Shows a topmost feedback window titled from the language resources that exposes a QR code
 * address through the bindable QRCode property. The window is its own DataContext, so setting
 * QRCode on load notifies the binding.
 */
using AIDesktopTools.Utils;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// ContactWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ContactWindow : Window, INotifyPropertyChanged
    {
        private MainWindow mainWindow;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private object qrcode;

        public object QRCode
        {
            get { return qrcode; }
            set
            {
                // Both sides are object, so this compares references; an equal but different
                // string instance still raises PropertyChanged.
                if (qrcode != value)
                {
                    qrcode = value;
                    OnPropertyChanged(nameof(QRCode));
                }
            }
        }

        public ContactWindow(MainWindow mainWindow)
        {
            InitializeComponent();
            this.DataContext = this;
            this.mainWindow = mainWindow;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Topmost = true;
            this.Title = LanguageManager.GetString("Contact_FeedbackTitle");
            init();
        }

        private void init()
        {
            QRCode = "https://cdn.example/WechatQRcode/contact_me.png";
        }

        private void Btn_Paid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking this element simply closes the window.
            Close();
        }

        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // Passes the window to Config on every move.
            Config.initWinParam(this);
        }
    }
}
