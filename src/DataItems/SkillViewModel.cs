/*
 * Bindable row describing one skill. Only IsEnabled notifies, so changes to the id, name or
 * description after binding don't update the view.
 */
using System.ComponentModel;

namespace AIDesktopTools.DataItems
{
    public class SkillViewModel : INotifyPropertyChanged
    {
        public string SkillId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";

        private bool isEnabled = true;
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    // The name is a literal string, so renaming IsEnabled requires changing it
                    // here too.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEnabled"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
