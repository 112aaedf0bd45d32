/*
 * Bindable easy-mode style option with a preview image, title, type string and selection styling.
 * The constructor loads the preview from a disk file when the path exists and otherwise treats the
 * string as a theme image key. setChecked resets a collection of these options and then highlights
 * this one, and ForceUpdate reapplies each item's stored state. Notifying setters skip assignments
 * that do not change the value.
 */
using AIDesktopTools.Utils;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace AIDesktopTools.DataItems
{
    public class SDEasyModeStyle : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Private auto-properties with lower-case names back the public notifying properties.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapImage previewImage { get; set; }
        public System.Windows.Media.Imaging.BitmapImage PreviewImage
        {
            get => previewImage;
            set
            {
                if (previewImage != value)
                {
                    previewImage = value;
                    OnPropertyChanged();
                }
            }
        }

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

        private string type { get; set; }
        public string Type
        {
            get => type;
            set
            {
                if (type != value)
                {
                    type = value;
                    OnPropertyChanged("type");
                }
            }
        }

        private Style itemBorderShadow { get; set; }
        public Style ItemBorderShadow
        {
            get => itemBorderShadow;
            set
            {
                if (itemBorderShadow != value)
                {
                    itemBorderShadow = value;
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

        private FontWeight titleFontWeight { get; set; } = FontWeights.Normal;
        public FontWeight TitleFontWeight
        {
            get => titleFontWeight;
            set
            {
                if (titleFontWeight != value)
                {
                    titleFontWeight = value;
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
        /// A public field without change notification. setChecked writes it and ForceUpdate reads
        /// it back.
        /// </summary>
        public bool IsChecked = false;

        /// <summary>
        /// If image names an existing file, it is loaded from disk. Otherwise it is looked up as a
        /// theme image, and when that lookup returns null the "logo" theme image is used instead.
        /// </summary>
        public SDEasyModeStyle(string image, string title, string type)
        {
            if (File.Exists(image))
            {
                PreviewImage = ImageUtils.getImageSource(image);
            }
            else
            {
                PreviewImage = ThemeUtils.getBitmapImage(image);
                if(PreviewImage==null) PreviewImage = ThemeUtils.getBitmapImage("logo");
            }
            Title = title;
            Type = type;

            // Starts with the BorderShadow7 style and normal text. BackgroundColor is not assigned
            // and stays null until setChecked runs.
            ItemBorderShadow = ThemeUtils.getStyle("BorderShadow7");
            TitleForeground = ThemeUtils.getSolidColorBrush("SCB_1");
            TitleFontWeight = FontWeights.Normal;
        }

        /// <summary>
        /// Every item in the collection is unchecked before this item is styled, so calling this
        /// with true on one item leaves only that item highlighted.
        /// </summary>
        public void setChecked(System.Collections.ObjectModel.ObservableCollection<SDEasyModeStyle> items, bool isChecked)
        {
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    items[i].setChecked(null, false);
                }
            }

            // Selection is shown by the BorderShadow4 style instead of BorderShadow7, the SCB_25
            // background instead of SCB_2, and bold text.
            ItemBorderShadow = ThemeUtils.getStyle(isChecked ? "BorderShadow4" : "BorderShadow7");
            TitleForeground = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_1" : "SCB_1");
            BackgroundColor = ThemeUtils.getSolidColorBrush(isChecked ? "SCB_25" : "SCB_2");
            TitleFontWeight = isChecked ? FontWeights.Bold : FontWeights.Normal;
            IsChecked = isChecked;
        }

        /// <summary>
        /// Re-runs setChecked with each item's own IsChecked and a null list, which refreshes theme
        /// lookups without moving the selection.
        /// </summary>
        public static void ForceUpdate(System.Collections.ObjectModel.ObservableCollection<SDEasyModeStyle> items)
        {
            for(int i = 0; i < items.Count; i++)
            {
                items[i].setChecked(null, items[i].IsChecked);
            }
        }



    }
}
