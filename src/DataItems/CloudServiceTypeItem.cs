/*
 * Describes one entry in the list of cloud service categories, with a display title, a name key,
 * an index and the FromArch flag; each property notifies only on a real change.
 * GetCloudServiceTypeItems builds the fixed list, reading the current language once so titles are
 * set at creation time.
 */
using System.Collections.Generic;
using System.ComponentModel;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class CloudServiceTypeItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public string Title
        {
            get => title;
            set { if (title != value) { title = value; OnPropertyChanged("Title"); } }
        }
        public string Name
        {
            get => name;
            set { if (name != value) { name = value; OnPropertyChanged("Name"); } }
        }
        private string title { get; set; } = "";
        private string name { get; set; } = "";
        private bool fromArch { get; set; } // 来自设计方案页

        public bool FromArch
        {
            get => fromArch;
            set { if (fromArch != value) { fromArch = value; OnPropertyChanged("FromArch"); } }
        }

        private int idx { get; set; }
        public int Idx
        {
            get => idx;
            set { if (idx != value) { idx = value; OnPropertyChanged("Idx"); } }
        }

        public static List<CloudServiceTypeItem> GetCloudServiceTypeItems()
        {
            bool isEnglish = LanguageManager.CurrentLanguage == "en-US";
            List<CloudServiceTypeItem> res = new List<CloudServiceTypeItem>();
            // Idx records each item's position in the list: 0 for interior design, 1 for
            // architecture design.
            int idx = 0;
            var item = new CloudServiceTypeItem();
            item.Title = isEnglish ? "Interior Design" : "室内空间设计";
            // Same literal as CloudServiceTypes.RoomSpaceDesign, the key
            // CloudExampleMaps.getExamples matches.
            item.Name = "RoomSpaceDesign";
            item.Idx = idx;
            res.Add(item);
            ++idx;
            item = new CloudServiceTypeItem();
            item.Title = isEnglish ? "Architecture Design" : "建筑方案设计";
            item.Name = "ArchPlanDesign";
            // Only the architecture entry sets FromArch; the interior entry keeps the default
            // false.
            item.FromArch = true;
            item.Idx = idx;
            res.Add(item);
            ++idx;
            return res;
        }
    }
}
