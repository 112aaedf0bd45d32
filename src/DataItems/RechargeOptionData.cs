/*
 * Bindable view model for one recharge plan card, holding score, price, currency, localized plan
 * text and the visuals that mark it as selected. Every setter raises PropertyChanged only when the
 * value changes, so the card redraws only on real changes. setChecked keeps a single card
 * selected: it resets every card in the given collection and then restyles this one. Plan name and
 * description are stored as language keys and resolved through LanguageManager each time they are
 * read.
 */
using AIDesktopTools.Utils;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    public class RechargeOptionData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Field initializers give an unselected, non-subscription card whose currency symbol is
        /// "￥" and whose score is 0.
        /// </summary>
        private int score = 0;
        private string scoreUnit;
        private double price;
        private double priceOld;
        private string currency = "￥";
        private bool isSubscriptionCard = false;
        private string planNameKey;
        private string planDescKey;
        private string planHash;
        /// <summary>
        /// Initial border brush and style use the same theme keys that reRenderForChecked(false)
        /// applies, so a new card already looks unselected.
        /// </summary>
        private SolidColorBrush borderBrush = ThemeUtils.getSolidColorBrush("SCB_23");
        private Style borderStyle = ThemeUtils.getStyle("BorderShadow3");
        private System.Windows.Media.Imaging.BitmapImage buyLimitImage = ThemeUtils.getBitmapImage("buy_limit");

        public int Score
        {
            get => score;
            set
            {
                if (score != value)
                {
                    score = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The getter reads the localized points label again on each access. Assigning a different
        /// value raises PropertyChanged, which makes bindings re-read that label.
        /// </summary>
        public string ScoreUnit
        {
            get => LanguageManager.GetString("UserCenter_Points");
            set
            {
                if (scoreUnit != value)
                {
                    scoreUnit = value;
                    OnPropertyChanged();
                }
            }
        }

        public double Price
        {
            get => price;
            set
            {
                if (price != value)
                {
                    price = value;
                    OnPropertyChanged();
                }
            }
        }

        public double PriceOld
        {
            get => priceOld;
            set
            {
                if (priceOld != value)
                {
                    priceOld = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Currency
        {
            get => currency;
            set
            {
                if (currency != value)
                {
                    currency = value;
                    OnPropertyChanged();
                }
            }
        }

        public SolidColorBrush BorderBrush
        {
            get => borderBrush;
            set
            {
                if (borderBrush != value)
                {
                    borderBrush = value;
                    OnPropertyChanged();
                }
            }
        }

        public Style BorderStyle
        {
            get => borderStyle;
            set
            {
                if (borderStyle != value)
                {
                    borderStyle = value;
                    OnPropertyChanged();
                }
            }
        }

        public System.Windows.Media.Imaging.BitmapImage BuyLimitImage
        {
            get => buyLimitImage;
            set
            {
                if (buyLimitImage != value)
                {
                    buyLimitImage = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Switches between the "buy_limit" and "buy_limit_empty" theme images. The BuyLimitImage
        /// setter then notifies the binding if the image instance differs.
        /// </summary>
        public void setShowBuyLimit(bool isShow)
        {
            BuyLimitImage = isShow ? ThemeUtils.getBitmapImage("buy_limit") : ThemeUtils.getBitmapImage("buy_limit_empty");
        }

        public bool IsSubscriptionCard
        {
            get => isSubscriptionCard;
            set
            {
                if (isSubscriptionCard != value)
                {
                    isSubscriptionCard = value;
                    OnPropertyChanged();
                }
            }
        }


        public void setScore(int score)
        {
            Score = score;
        }

        public void setPrice(double price, double price_old)
        {
            Price = price;
            PriceOld = price_old;
        }

        public void setScoreUnit(string score_unit)
        {
            ScoreUnit = score_unit;
        }

        public void setCurrency(string currency)
        {
            Currency = currency;
        }

        /// <summary>
        /// Returns an empty string when no key has been set, so LanguageManager is never queried
        /// with a null or empty key.
        /// </summary>
        public string PlanName
        {
            get => !string.IsNullOrEmpty(planNameKey) ? LanguageManager.GetString(planNameKey) : "";
        }

        public string PlanDesc
        {
            get => !string.IsNullOrEmpty(planDescKey) ? LanguageManager.GetString(planDescKey) : "";
        }

        public string PlanHash
        {
            get => planHash;
        }

        /// <summary>
        /// PlanName, PlanDesc and PlanHash have no setters. Their change events are raised here by
        /// name after the keys are stored, which makes bindings pick up the new localized text.
        /// </summary>
        public void setPlan(string nameKey, string descKey, string hash)
        {
            planNameKey = nameKey;
            planDescKey = descKey;
            planHash = hash;
            
            OnPropertyChanged("PlanName");
            OnPropertyChanged("PlanDesc");
            OnPropertyChanged("PlanHash");
        }

        /// <summary>
        /// Passing null restyles only this card. Passing the whole collection first unchecks every
        /// card in it, this one included, and then applies isChecked here, which leaves at most one
        /// card marked.
        /// </summary>
        public void setChecked(System.Collections.ObjectModel.ObservableCollection<RechargeOptionData> list, bool isChecked)
        {
            if (list == null)
            {
                reRenderForChecked(isChecked);
                return;
            }
            foreach (var item in list)
            {
                // The recursive call passes a null list, so each item only restyles itself and the
                // recursion goes no deeper.
                item.setChecked(null, false);
            }
            // This runs after the loop. If it ran first, the loop would reset this card again
            // whenever the card belongs to the collection.
            reRenderForChecked(isChecked);
        }

        /// <summary>
        /// Switches the theme brush and shadow style between their selected and unselected keys.
        /// The property setters raise the change events.
        /// </summary>
        private void reRenderForChecked(bool isChecked)
        {
            BorderBrush = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_22" : "SCB_23");
            BorderStyle = ThemeUtils.getStyle(isChecked ? "BorderShadow4" : "BorderShadow3");
        }

    }
}
