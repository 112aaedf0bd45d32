/*
 * Holds one selectable example card for display binding: the constructor resolves a preview image
 * and a default look, and setChecked switches the whole set of visual properties between selected
 * and unselected values taken from ThemeUtils or fixed colours. Each bindable property raises
 * PropertyChanged only when its value really changes. Selection is single-choice when a caller
 * passes the collection into setChecked, because it first resets every item and then styles the
 * one it was called on. ForceUpdate re-runs that styling for each item using its stored IsChecked.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class CloudExampleItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private BitmapImage previewImage { get; set; }
        public BitmapImage PreviewImage
        {
            get => previewImage;
            set { if (previewImage != value) { previewImage = value; OnPropertyChanged("PreviewImage"); } }
        }
        private string title { get; set; }
        public string Title
        {
            get => title;
            set { if (title != value) { title = value; OnPropertyChanged("Title"); } }
        }
        private string name { get; set; }
        public string Name
        {
            get => name;
            set { if (name != value) { name = value; OnPropertyChanged("Name"); } }
        }
        private string scoreTitle { get; set; } = "0积分";

        public string ScoreTitle
        {
            get => scoreTitle;
            set { if (scoreTitle != value) { scoreTitle = value; OnPropertyChanged("ScoreTitle"); } }
        }

        private Style itemBorderShadow { get; set; }
        public Style ItemBorderShadow
        {
            get => itemBorderShadow;
            set { if (itemBorderShadow != value) { itemBorderShadow = value; OnPropertyChanged("ItemBorderShadow"); } }
        }

        private SolidColorBrush titleForeground { get; set; }
        public SolidColorBrush TitleForeground
        {
            get => titleForeground;
            // Brushes and styles compare by reference, so assigning a new SolidColorBrush instance
            // always raises a notification even when its colour is the same.
            set { if (titleForeground != value) { titleForeground = value; OnPropertyChanged("TitleForeground"); } }
        }

        private FontWeight titleFontWeight { get; set; } = FontWeights.Normal;
        public FontWeight TitleFontWeight
        {
            get => titleFontWeight;
            set { if (titleFontWeight != value) { titleFontWeight = value; OnPropertyChanged("TitleFontWeight"); } }
        }

        private SolidColorBrush backgroundColor { get; set; }
        public SolidColorBrush BackgroundColor
        {
            get => backgroundColor;
            set { if (backgroundColor != value) { backgroundColor = value; OnPropertyChanged("BackgroundColor"); } }
        }

        private SolidColorBrush borderBrush { get; set; }
        public SolidColorBrush BorderBrush
        {
            get => borderBrush;
            set { if (borderBrush != value) { borderBrush = value; OnPropertyChanged("BorderBrush"); } }
        }

        private Thickness borderThickness { get; set; } = new Thickness(0);
        public Thickness BorderThickness
        {
            get => borderThickness;
            set { if (borderThickness != value) { borderThickness = value; OnPropertyChanged("BorderThickness"); } }
        }

        /// <summary>
        /// Plain public field with no change notification; setChecked keeps it in step with the
        /// visual properties, and ForceUpdate reads it back.
        /// </summary>
        public bool IsChecked = false;

        public CloudExampleItem(string image,string title,string name, string score)
        {
            // An existing file path is loaded from disk; anything else is treated as a ThemeUtils
            // image key, and if that lookup gives null the "logo" key is used instead.
            if (System.IO.File.Exists(image))
            {
                PreviewImage = ImageUtils.getImageSource(image);
            }
            else
            {
                PreviewImage = ThemeUtils.getBitmapImage(image);
                if (PreviewImage == null)
                {
                    PreviewImage = ThemeUtils.getBitmapImage("logo");
                }
            }
            Title = title;
            Name = name;

            // Sets the unselected look; BackgroundColor and BorderBrush stay null until setChecked
            // runs.
            ItemBorderShadow = ThemeUtils.getStyle("BorderShadow7");
            TitleForeground = ThemeUtils.getSolidColorBrush("SCB_1");
            TitleFontWeight = FontWeights.Normal;

            ScoreTitle = score;
        }

        public void setChecked(ObservableCollection<CloudExampleItem> items,bool isChecked)
        {
            // Passing null skips the reset, which is how the loop below restyles every item
            // without recursing into the list again.
            if (items != null)
            {
                // The reset runs before this item's styling so that, if this item is in the list,
                // its new state is not overwritten; e.g. items[1].setChecked(items, true) on three
                // items unchecks all three, then leaves items[1] with BorderShadow4, a bold title
                // and a 3-unit border.
                for (int it = 0; it < items.Count; it += 1)
                {
                    items[it].setChecked(null, false);
                }
            }

            ItemBorderShadow = ThemeUtils.getStyle(isChecked ? "BorderShadow4" : "BorderShadow7");
            // The selected title and border share one fixed RGB colour, built as a new brush on
            // each call.
            TitleForeground = isChecked ? new SolidColorBrush(Color.FromRgb(94, 155, 255)) : ThemeUtils.getSolidColorBrush("SCB_1");
            BackgroundColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_25" : "SCB_2");
            TitleFontWeight = isChecked ? FontWeights.Bold : FontWeights.Normal;
            BorderBrush = isChecked ? new SolidColorBrush(Color.FromRgb(94, 155, 255)) : Brushes.Transparent;
            BorderThickness = isChecked ? new Thickness(3) : new Thickness(0);
            IsChecked = isChecked;
        }

        public static void ForceUpdate(ObservableCollection<CloudExampleItem> items)
        {
            // items must not be null; each item keeps its current IsChecked, and its ThemeUtils
            // lookups run again so styles and brushes are fetched fresh.
            for (int it = 0; it < items.Count; it += 1)
            {
                items[it].setChecked(null, items[it].IsChecked);
            }
        }
    }
}
