/*
 * Bindable pair of a display title and a resolution string. Each public setter raises
 * PropertyChanged only when the new value differs, so assigning an equal value causes no UI
 * refresh. The private auto-properties of the same names in lower case serve as backing stores for
 * the public ones.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AIDesktopTools.DataItems
{
    public class ResolutionItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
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

        private string resolution { get; set; }
        /// <summary>
        /// The resolution is kept as plain text. This class does not parse or check its format.
        /// </summary>
        public string Resolution
        {
            get => resolution;
            set
            {
                if (resolution != value)
                {
                    resolution = value;
                    OnPropertyChanged();
                }
            }
        }
    }
}
