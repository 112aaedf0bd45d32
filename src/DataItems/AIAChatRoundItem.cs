/*
 * A bindable record for one chat round: its number, title, timestamp, id and date type, each
 * raising PropertyChanged only when the value changes, plus a pair of visibilities that
 * enableEditMode switches between preview and edit display of the title.
 */
using System.ComponentModel;
using System.Windows;

namespace AIDesktopTools.DataItems
{
    public class AIAChatRoundItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); }
        /// <summary>
        /// Starts at 0 like the timestamp and id, so setting any of them to 0 on a new item raises
        /// nothing.
        /// </summary>
        private long chatRound { get; set; } = 0;
        public long ChatRound { get => chatRound; set { if (chatRound != value) { chatRound = value; OnPropertyChanged(nameof(ChatRound)); } } }

        public string RoundTitle { get => roundTitle; set { if (roundTitle != value) { roundTitle = value; OnPropertyChanged(nameof(RoundTitle)); } } }
        private string roundTitle { get; set; } = "";
        private long chatTimestamp { get; set; } = 0;
        public long ChatTimestamp { get => chatTimestamp; set { if (chatTimestamp != value) { chatTimestamp = value; OnPropertyChanged(nameof(ChatTimestamp)); } } }
        private long id { get; set; } = 0;
        public long Id { get => id; set { if (id != value) { id = value; OnPropertyChanged(nameof(Id)); } } }

        private string dateTimeType { get; set; }
        public string DateTimeType { get => dateTimeType; set { if (dateTimeType != value) { dateTimeType = value; OnPropertyChanged(nameof(DateTimeType)); } } }


        /// <summary>
        /// Defaults put the item in preview mode: title preview Visible, editor Collapsed.
        /// </summary>
        private Visibility showPreviewRoundTitle { get; set; } = Visibility.Visible;
        public Visibility ShowPreviewRoundTitle { get => showPreviewRoundTitle; set { if (showPreviewRoundTitle != value) { showPreviewRoundTitle = value; OnPropertyChanged(nameof(ShowPreviewRoundTitle)); } } }

        private Visibility showEditRoundTitle { get; set; } = Visibility.Collapsed;
        public Visibility ShowEditRoundTitle { get => showEditRoundTitle; set { if (showEditRoundTitle != value) { showEditRoundTitle = value; OnPropertyChanged(nameof(ShowEditRoundTitle)); } } }
        /// <summary>
        /// Always leaves exactly one of the two title views Visible; calling it twice with the same
        /// flag raises nothing the second time, because the setters skip unchanged values.
        /// </summary>
        public void enableEditMode(bool isEditMode)
        {
            if (isEditMode)
            {
                ShowEditRoundTitle = Visibility.Visible;
                ShowPreviewRoundTitle = Visibility.Collapsed;
            }
            else
            {
                ShowEditRoundTitle = Visibility.Collapsed;
                ShowPreviewRoundTitle = Visibility.Visible;
            }
        }
    }
}
