/*
 * Bindable model for one purchasable plan card: duration and plan type codes with their display
 * strings, current and old price, and theme visuals for border, shadow and a buy-limit badge. The
 * set methods map codes to labels and store prices. setChecked gives single selection across a
 * card list by restyling every card as unchecked before restyling the chosen one. No field records
 * which card is checked; the selection exists only as the applied border brush and style.
 */
using AIDesktopTools.Utils;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.DataItems
{
    public class UserPlan : INotifyPropertyChanged
    {
        // 实现INotifyPropertyChanged接口
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The defaults match setDurationType("year") and setUserPlanType("pro"), so a new card
        /// shows a yearly professional plan.
        /// </summary>
        private string durationType = "year";
        public string DurationType
        {
            get { return durationType; }
            set
            {
                if (durationType != value)
                {
                    durationType = value;
                    OnPropertyChanged(nameof(DurationType));
                }
            }
        }

        private string durationTypeStr = "年度";
        public string DurationTypeStr
        {
            get { return durationTypeStr; }
            set
            {
                if (durationTypeStr != value)
                {
                    durationTypeStr = value;
                    OnPropertyChanged(nameof(DurationTypeStr));
                }
            }
        }
        private string userPlanType = "pro";
        public string UserPlanType
        {
            get { return userPlanType; }
            set
            {
                if (userPlanType != value)
                {
                    userPlanType = value;
                    OnPropertyChanged(nameof(UserPlanType));
                }
            }
        }

        private string userPlanTypeStr = "专业版";
        public string UserPlanTypeStr
        {
            get { return userPlanTypeStr; }
            set
            {
                if (userPlanTypeStr != value)
                {
                    userPlanTypeStr = value;
                    OnPropertyChanged(nameof(UserPlanTypeStr));
                }
            }
        }

        private double userPlanPrice = 0;
        public double UserPlanPrice
        {
            get { return userPlanPrice; }
            set
            {
                if (userPlanPrice != value)
                {
                    userPlanPrice = value;
                    OnPropertyChanged(nameof(UserPlanPrice));
                }
            }
        }

        private double userPlanPriceOld = 0;
        public double UserPlanPriceOld
        {
            get { return userPlanPriceOld; }
            set
            {
                if (userPlanPriceOld != value)
                {
                    userPlanPriceOld = value;
                    OnPropertyChanged(nameof(UserPlanPriceOld));
                }
            }
        }

        /// <summary>
        /// Field initializers call ThemeUtils, so each new card starts in the same unchecked look
        /// that reRenderForChecked(false) applies.
        /// </summary>
        private SolidColorBrush borderBrush = ThemeUtils.getSolidColorBrush("SCB_23");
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


        private Style borderStyle = ThemeUtils.getStyle("BorderShadow3");
        public Style BorderStyle
        {
            get => borderStyle;
            set
            {
                if (borderStyle != value)
                {
                    borderStyle = value;
                    OnPropertyChanged(nameof(BorderStyle));
                }
            }
        }

        private BitmapImage buyLimitImage = ThemeUtils.getBitmapImage("buy_limit");
        public BitmapImage BuyLimitImage
        {
            get => buyLimitImage;
            set
            {
                if (buyLimitImage != value)
                {
                    buyLimitImage = value;
                    OnPropertyChanged(nameof(BuyLimitImage));
                }
            }
        }

        /// <summary>
        /// Hiding the badge swaps in an empty theme image rather than collapsing the element.
        /// </summary>
        public void setShowBuyLimit(bool isShow)
        {
            if (isShow)
            {
                BuyLimitImage = ThemeUtils.getBitmapImage("buy_limit");
            }
            else
            {
                BuyLimitImage = ThemeUtils.getBitmapImage("buy_limit_empty");
            }
        }

        /// <summary>
        /// Only "pro" is recognized; any other string leaves both properties unchanged, and null
        /// throws on Equals.
        /// </summary>
        public void setUserPlanType(string upType)
        {
            if (upType.Equals("pro"))
            {
                this.UserPlanType = "pro";
                this.UserPlanTypeStr = "专业版";
            }
        }


        public void setPlanPrice(double price, double price_old)
        {
            this.UserPlanPrice = price;
            this.UserPlanPriceOld = price_old;
        }

        /// <summary>
        /// Accepts year, season and month, the same codes and labels as UPDurationType but written
        /// out here. Any other value, such as "week", leaves the card unchanged, and null throws.
        /// </summary>
        public void setDurationType(string durationType)
        {
            if (durationType.Equals("year"))
            {
                this.DurationType = "year";
                this.DurationTypeStr = "年度";
            }
            else if (durationType.Equals("season"))
            {
                this.DurationType = "season";
                this.DurationTypeStr = "季度";
            }
            else if (durationType.Equals("month"))
            {
                this.DurationType = "month";
                this.DurationTypeStr = "月度";
            }
        }

        /// <summary>
        /// Passing the list enforces a single selection: for cards A, B and C, B.setChecked(list,
        /// true) first restyles A, B and C as unchecked, then B as checked. Passing null restyles
        /// only this card, which also keeps the recursion one level deep.
        /// </summary>
        public void setChecked(ObservableCollection<UserPlan> list, bool isChecked)
        {
            if (list == null)
            {
                reRenderForChecked(isChecked);
                return;
            }
            foreach (UserPlan userPlan in list)
            {
                // This includes the current card if it is in the list; its final look comes from
                // the call after the loop.
                userPlan.setChecked(null, false);
            }
            reRenderForChecked(isChecked);
        }

        /// <summary>
        /// The unchecked values here must stay equal to the field initializers, or new cards and
        /// deselected cards would look different.
        /// </summary>
        private void reRenderForChecked(bool isChecked)
        {
            if (isChecked)
            {
                this.BorderBrush = ThemeUtils.getSolidColorBrush("SCB_22");
                this.BorderStyle = ThemeUtils.getStyle("BorderShadow4");
            }
            else
            {
                this.BorderBrush = ThemeUtils.getSolidColorBrush("SCB_23");
                this.BorderStyle = ThemeUtils.getStyle("BorderShadow3");
            }
        }
    }
}
