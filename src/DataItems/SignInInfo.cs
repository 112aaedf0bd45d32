/*
 * Bindable model for one day's sign-in card: the day number, the points it awards, its sign-in
 * time window and the theme visuals that show its state. The constructor fetches the window for
 * the day and formats both labels from localized templates. It then applies the initial state
 * through setSigned without time checks. Later clicks call setSigned with isClick set, which
 * refuses to sign outside the window and otherwise restyles the card. Each property setter raises
 * PropertyChanged only when the value actually changes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    //签到信息模型

    public class SignInInfo : INotifyPropertyChanged
    {
        // 实现INotifyPropertyChanged接口
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private int dayWhich = 0;
        public int DayWhich
        {
            get { return dayWhich; }
            set
            {
                if (dayWhich != value)
                {
                    dayWhich = value;
                    OnPropertyChanged(nameof(DayWhich));
                }
            }
        }

        private string dayWhichStr = "";
        public string DayWhichStr
        {
            get { return dayWhichStr; }
            set
            {
                if (dayWhichStr != value)
                {
                    dayWhichStr = value;
                    OnPropertyChanged(nameof(DayWhichStr));
                }
            }
        }

        private int dayScore = 0;
        public int DayScore
        {
            get { return dayScore; }
            set
            {
                if (dayScore != value)
                {
                    dayScore = value;
                    OnPropertyChanged(nameof(DayScore));
                }
            }
        }

        private string dayScoreStr = "";
        public string DayScoreStr
        {
            get { return dayScoreStr; }
            set
            {
                if (dayScoreStr != value)
                {
                    dayScoreStr = value;
                    OnPropertyChanged(nameof(DayScoreStr));
                }
            }
        }

        private double dayScoreStrFontSize = 0;
        public double DayScoreStrFontSize
        {
            get { return dayScoreStrFontSize; }
            set
            {
                if (dayScoreStrFontSize != value)
                {
                    dayScoreStrFontSize = value;
                    OnPropertyChanged(nameof(DayScoreStrFontSize));
                }
            }
        }

        private TimeRange signTimeRange = new TimeRange();
        public TimeRange SignTimeRange
        {
            get { return signTimeRange; }
            set
            {
                // TimeRange doesn't override equality, so this compares references; assigning a
                // new range with equal timestamps still notifies.
                if (signTimeRange != value)
                {
                    signTimeRange = value;
                    OnPropertyChanged(nameof(SignTimeRange));
                }
            }
        }
        private Visibility showSignedImage = Visibility.Collapsed;
        public Visibility ShowSignedImage
        {
            get { return showSignedImage; }
            set
            {
                if (showSignedImage != value)
                {
                    showSignedImage = value;
                    OnPropertyChanged(nameof(ShowSignedImage));
                }
            }
        }

        private SolidColorBrush borderBrush;
        public SolidColorBrush BorderBrush
        {
            get => borderBrush;
            set
            {
                if (borderBrush != value)
                {
                    borderBrush = value;
                    OnPropertyChanged(nameof(BorderBrush));
                }
            }
        }

        private SolidColorBrush textColor;
        public SolidColorBrush TextColor
        {
            get => textColor;
            set
            {
                if (textColor != value)
                {
                    textColor = value;
                    OnPropertyChanged(nameof(TextColor));
                }
            }
        }

        private Style borderShadow;
        public Style BorderShadow
        {
            get => borderShadow;
            set
            {
                if (borderShadow != value)
                {
                    borderShadow = value;
                    OnPropertyChanged(nameof(BorderShadow));
                }
            }
        }

        /// <summary>
        /// Read by setSigned before it is overwritten; it stays false until the constructor's
        /// setSigned call stores the initial state.
        /// </summary>
        public bool isSigned;
        public SignInInfo(int dayScore, int dayWhich, bool isSigned)
        {

            SignTimeRange = DateTimeUtils.GetWeekDayTimeRange(dayWhich);




            DayScore = dayScore;
            // The template receives DayScore as its only argument; the label is built once here
            // and is not rebuilt if DayScore changes later.
            DayScoreStr = string.Format(LanguageManager.GetString("UserCenter_PlusPoints"), DayScore);

            DayWhich = dayWhich;
            DayWhichStr = string.Format(LanguageManager.GetString("UserCenter_DayN"), DayWhich);

            // isClick defaults to false here, so the time window is not checked and this call
            // always returns true.
            setSigned(isSigned);
        }

        /// <summary>
        /// Returns false and changes nothing only when a click tries to sign an unsigned card
        /// outside its window; otherwise it stores isSigned and restyles. A click on a card that is
        /// already signed skips the checks and applies whatever isSigned was passed.
        /// </summary>
        public bool setSigned(bool isSigned, bool isClick = false)
        {
            long nowTimestamp = DateTimeUtils.GetNowTimestamp();
            if (!this.isSigned & isClick)
            {
                // Both ends are inclusive: with TimeStart 1000 and TimeEnd 1999, a click at 1000
                // or 1999 passes, 999 reports not yet, and 2000 reports missed.
                if (nowTimestamp < SignTimeRange.TimeStart)
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("UserCenter_NotYetTime"));
                    return false;
                }
                else if (nowTimestamp > SignTimeRange.TimeEnd)
                {
                    MessageBoxUtils.Error(LanguageManager.GetString("UserCenter_MissedTime"));
                    return false;
                }
            }
            this.isSigned = isSigned;
            if (isSigned)
            {
                BorderShadow = ThemeUtils.getStyle("BorderShadow2");
                TextColor = ThemeUtils.getSolidColorBrush("SCB_10");
                ShowSignedImage = Visibility.Visible;
                DayScoreStrFontSize = 12;
                BorderBrush = ThemeUtils.getSolidColorBrush("SCB_13");
            }
            else
            {
                // Unsigned style: larger score text and no signed image, with theme keys that
                // differ from the signed branch.
                BorderShadow = ThemeUtils.getStyle("BorderShadow3");
                TextColor = ThemeUtils.getSolidColorBrush("SCB_1");
                ShowSignedImage = Visibility.Collapsed;
                DayScoreStrFontSize = 14;
                BorderBrush = ThemeUtils.getSolidColorBrush("SCB_22");
                // A day whose window has passed without signing takes the signed card's shadow,
                // colours and font size, but the signed image stays collapsed, so it reads as past
                // rather than signed. This check runs on every call, not only on clicks.
                if (nowTimestamp > SignTimeRange.TimeEnd)
                {
                    BorderShadow = ThemeUtils.getStyle("BorderShadow2");
                    TextColor = ThemeUtils.getSolidColorBrush("SCB_10");
                    DayScoreStrFontSize = 12;
                    BorderBrush = ThemeUtils.getSolidColorBrush("SCB_13");
                }
            }
            return true;
        }
    }
}
