using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using StartScreen.Models.DevHub;

namespace StartScreen.ToolWindows.Controls
{
    /// <summary>
    /// Select one activity list without rebuilding items while switching between cached lists.
    /// </summary>
    internal sealed class DevHubActivityList
    {
        private readonly ItemsControl _original;
        /// <summary>
        /// Keyed by kind and attention flag, so each combination keeps its own collection and item
        /// containers across switches.
        /// </summary>
        private readonly Dictionary<(DevHubWorkItemKind kind, bool attention), ItemsControl> _lists = new();
        private ItemsControl _active;

        /// <summary>
        /// Own the current template and keep the first list in its original visual parent.
        /// </summary>
        public DevHubActivityList(ItemsControl original)
        {
            _original = original;
        }

        /// <summary>
        /// Release item containers referenced from hidden lists without clearing the visible binding.
        /// </summary>
        internal void ClearInactiveItems()
        {
            foreach (var list in _lists.Values)
            {
                // The visible list is skipped so its binding stays populated; hidden lists refill
                // on their next Show.
                if (!ReferenceEquals(list, _active))
                {
                    ((ObservableCollection<DevHubWorkItem>)list.ItemsSource).Clear();
                }
            }
        }

        /// <summary>
        /// Return the list for a work item kind after synchronizing its item source.
        /// </summary>
        public ItemsControl Show(
            DevHubWorkItemKind kind,
            bool attention,
            IReadOnlyList<DevHubWorkItem> items)
        {
            var key = (kind, attention);
            if (!_lists.TryGetValue(key, out var list))
            {
                // The first list ever requested reuses the original control in place; later lists
                // copy its template and layout settings and start collapsed so only one is shown.
                list = _lists.Count == 0 ? _original : new ItemsControl
                {
                    ItemTemplate = _original.ItemTemplate,
                    ItemsPanel = _original.ItemsPanel,
                    ItemContainerStyle = _original.ItemContainerStyle,
                    AlternationCount = _original.AlternationCount,
                    Tag = _original.Tag,
                    Margin = _original.Margin,
                    Focusable = _original.Focusable,
                    Visibility = System.Windows.Visibility.Collapsed,
                };
                list.ItemsSource = new ObservableCollection<DevHubWorkItem>();
                if (!ReferenceEquals(list, _original))
                {
                    var parent = (System.Windows.Controls.Panel)_original.Parent;
                    // Inserting at the original's index plus the current count places each new
                    // list after the earlier ones, keeping creation order among siblings; this
                    // assumes the original's parent is a Panel.
                    parent.Children.Insert(parent.Children.IndexOf(_original) + _lists.Count, list);
                }

                _lists.Add(key, list);
            }

            var source = (ObservableCollection<DevHubWorkItem>)list.ItemsSource;
            // Synchronizing into the existing collection rather than replacing ItemsSource lets
            // unchanged items keep their realized containers.
            DevHubActivityViewModel.SynchronizeItems(source, items);
            // Visibility only changes when the target list differs, so repeated calls for the same
            // key just resync items.
            if (!ReferenceEquals(_active, list))
            {
                if (_active is not null)
                {
                    _active.Visibility = System.Windows.Visibility.Collapsed;
                }

                list.Visibility = System.Windows.Visibility.Visible;
                _active = list;
            }

            return list;
        }
    }
}
