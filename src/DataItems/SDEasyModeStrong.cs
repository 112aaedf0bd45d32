/*
 * Bindable option for an easy-mode strength choice, carrying its title and the theme styling that
 * shows selection. The selection flow uses collections of these items: setChecked resets the whole
 * collection and then styles this item, so only one stays highlighted, and ForceUpdate re-runs the
 * styling from the stored IsChecked values. Property setters notify bindings only when a value
 * actually changes.
 */
using AIDesktopTools.Utils;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    public class SDEasyModeStrong : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Each lower-case private auto-property stores the value behind its public counterpart.
        /// </summary>
        private string strongTitle { get; set; }
        public string StrongTitle
        {
            get => strongTitle;
            set
            {
                if (strongTitle != value)
                {
                    strongTitle = value;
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

        private FontWeight strongTitleWeight { get; set; }
        public FontWeight StrongTitleWeight
        {
            get => strongTitleWeight;
            set
            {
                if (strongTitleWeight != value)
                {
                    strongTitleWeight = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The selection state lives in a public field with no change notification. Bindings rely
        /// on the styling properties rather than on this flag.
        /// </summary>
        public bool IsChecked = false;

        /// <summary>
        /// Applies the unselected border, text brush, thickness and weight. The background brush is
        /// left null until the first setChecked call.
        /// </summary>
        public SDEasyModeStrong(string strongTitle)
        {
            StrongTitle = strongTitle;
            BorderBrush = ThemeUtils.getSolidColorBrush("SCB_1");
            TitleForeground = ThemeUtils.getSolidColorBrush("SCB_1");
            BorderThickness = new Thickness(1);
            StrongTitleWeight = FontWeights.Normal;
        }

        /// <summary>
        /// Resetting the collection comes before styling this item. If the order were reversed, the
        /// loop would also clear this item whenever it sits in the same collection.
        /// </summary>
        public void setChecked(System.Collections.ObjectModel.ObservableCollection<SDEasyModeStrong> items, bool isChecked)
        {
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    items[i].setChecked(null, false);
                }
            }
            // Every visual depends only on isChecked: for example, true gives the SCB_17 border
            // and text, the SCB_25 background, a 3-unit border and bold text.
            BorderBrush = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_17" : "SCB_1");
            TitleForeground = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_17" : "SCB_1");
            BackgroundColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_25" : "SCB_2");
            BorderThickness = new Thickness(isChecked ? 3 : 1);
            StrongTitleWeight = isChecked ? FontWeights.Bold : FontWeights.Normal;
            // Stored last, after the visuals, so ForceUpdate can later reapply the same state.
            IsChecked = isChecked;
        }

        /// <summary>
        /// Refreshes every item's styling from its own IsChecked without changing the selection.
        /// The null list argument stops each call from unchecking the others.
        /// </summary>
        public static void ForceUpdate(System.Collections.ObjectModel.ObservableCollection<SDEasyModeStrong> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                items[i].setChecked(null, items[i].IsChecked);
            }
        }
    }
}
