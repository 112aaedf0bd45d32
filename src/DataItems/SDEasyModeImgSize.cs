/*
 * Bindable option for an image size choice in easy mode. It exposes a title together with the
 * theme brushes, border thickness and font weight that show whether it is selected. setChecked
 * unchecks every item in a collection and then styles this one, so a list keeps a single choice
 * marked. ForceUpdate reapplies each item's current state, fetching brushes from ThemeUtils again.
 * Every setter raises PropertyChanged only when the value changes.
 */
using AIDesktopTools.Utils;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    public class SDEasyModeImgSize : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The private auto-properties act only as backing stores for the public notifying
        /// properties with the same names in upper case.
        /// </summary>
        private string title { get; set; }
        public string Title
        {
            get => title;
            set
            {
                if (title != value)
                {
                    title = value;
                    OnPropertyChanged();
                }
            }
        }

        private SolidColorBrush titleForeground { get; set; }
        public SolidColorBrush TitleForeground
        {
            get => titleForeground;
            set
            {
                if (titleForeground != value)
                {
                    titleForeground = value;
                    OnPropertyChanged();
                }
            }
        }

        private SolidColorBrush borderBrush { get; set; }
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

        private Thickness borderThickness { get; set; }
        public Thickness BorderThickness
        {
            get => borderThickness;
            set
            {
                if (borderThickness != value)
                {
                    borderThickness = value;
                    OnPropertyChanged();
                }
            }
        }

        private FontWeight titleWeight { get; set; }
        public FontWeight TitleWeight
        {
            get => titleWeight;
            set
            {
                if (titleWeight != value)
                {
                    titleWeight = value;
                    OnPropertyChanged();
                }
            }
        }

        private SolidColorBrush backgroundColor { get; set; }
        public SolidColorBrush BackgroundColor
        {
            get => backgroundColor;
            set
            {
                if (backgroundColor != value)
                {
                    backgroundColor = value;
                    OnPropertyChanged();
                }
            }
        }



        /// <summary>
        /// A plain field, not a notifying property, so changing it does not update bindings.
        /// setChecked records the state here, and ForceUpdate reads it.
        /// </summary>
        public bool IsChecked = false;

        /// <summary>
        /// Sets up the unselected look. BackgroundColor is not set here and stays null until
        /// setChecked runs.
        /// </summary>
        public SDEasyModeImgSize(string title)
        {
            Title = title;
            BorderBrush = ThemeUtils.getSolidColorBrush("SCB_1");
            TitleForeground = ThemeUtils.getSolidColorBrush("SCB_1");
            BorderThickness = new Thickness(1);
            TitleWeight = FontWeights.Normal;
        }

        /// <summary>
        /// With a collection, every item in it is reset through a call with a null list before this
        /// item is styled. That order lets this item stay checked even when it belongs to the same
        /// collection.
        /// </summary>
        public void setChecked(System.Collections.ObjectModel.ObservableCollection<SDEasyModeImgSize> items,bool isChecked)
        {
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    items[i].setChecked(null, false);
                }
            }
            // Selected items get the SCB_17 border and text, the SCB_25 background, a 3-unit
            // border and bold text; unselected items get SCB_1, SCB_2, 1 unit and normal weight.
            BorderBrush = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_17" : "SCB_1");
            TitleForeground = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_17" : "SCB_1");
            BackgroundColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_25" : "SCB_2");
            BorderThickness = new Thickness(isChecked ? 3 : 1);
            TitleWeight = isChecked ? FontWeights.Bold : FontWeights.Normal;
            IsChecked = isChecked;
        }

        /// <summary>
        /// Calls setChecked(null, current state) on each item, which refreshes the visuals without
        /// changing which items are checked. Passing null keeps the items from resetting one
        /// another, and a null collection throws on Count.
        /// </summary>
        public static void ForceUpdate(System.Collections.ObjectModel.ObservableCollection<SDEasyModeImgSize> items)
        {
            for(int i = 0; i < items.Count; i++)
            {
                items[i].setChecked(null, items[i].IsChecked);
            }
        }
    }
}
