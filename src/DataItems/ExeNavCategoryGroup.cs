/*
 * Groups ExeNavItem entries under a title; Items starts as an empty observable collection.
 */
using System.Collections.ObjectModel;

namespace AIDesktopTools.DataItems
{
    public class ExeNavCategoryGroup
    {
        public string Title { get; set; }
        public ObservableCollection<ExeNavItem> Items { get; set; } = new ObservableCollection<ExeNavItem>();
    }
}
