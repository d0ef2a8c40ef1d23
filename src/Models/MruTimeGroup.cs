/*
 * Pairs a group name with an observable item list that starts empty, not null.
 */
using System.Collections.ObjectModel;

namespace StartScreen.Models
{
    public class MruTimeGroup
    {
        public string GroupName { get; set; }
        public ObservableCollection<MruItem> Items { get; set; } = new ObservableCollection<MruItem>();
    }
}
