/*
 * Builds the personal ("my work") and team ("incoming") activity lists from loaded pull requests,
 * issues, CI runs and Copilot sessions. UpdateRepositoryActivity stores the raw lists and calls
 * Refresh, which rebuilds both lists through DevHubWorkItem, reuses earlier item objects whose
 * displayed fields are unchanged, and derives an attention list. UpdateProjections then filters by
 * the selected kinds and updates the bound observable collections in place. Change notifications
 * are raised only for values that actually changed. BeginVisit, TrySelectInitialFilter and
 * CancelInitialFilterSelection switch to the attention filter once per visit, unless the user
 * picks a filter first.
 */
using StartScreen.Helpers;
using StartScreen.Models;
using StartScreen.Models.DevHub;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace StartScreen.ToolWindows.Controls
{
    internal sealed class DevHubActivityViewModel : INotifyPropertyChanged
    {
        private readonly ObservableCollection<DevHubWorkItem> _visibleMyWork = new ObservableCollection<DevHubWorkItem>();
        private readonly ObservableCollection<DevHubWorkItem> _visibleIncoming = new ObservableCollection<DevHubWorkItem>();
        private readonly Func<DateTime> _utcNow;
        private IReadOnlyList<DevHubPullRequest> _pullRequests = Array.Empty<DevHubPullRequest>();
        private IReadOnlyList<DevHubIssue> _issues = Array.Empty<DevHubIssue>();
        private IReadOnlyList<DevHubCiRun> _builds = Array.Empty<DevHubCiRun>();
        private IReadOnlyList<DevHubWorkItem> _myWork = Array.Empty<DevHubWorkItem>();
        private IReadOnlyList<DevHubWorkItem> _incoming = Array.Empty<DevHubWorkItem>();
        private IReadOnlyList<DevHubWorkItem> _attention = Array.Empty<DevHubWorkItem>();
        /// <summary>
        /// Keyed by kind plus Copilot session id or web URL, and replaced wholesale on every
        /// Refresh, so states for items that are no longer returned are dropped.
        /// </summary>
        private Dictionary<string, ActivityItemState> _itemStates = new Dictionary<string, ActivityItemState>();
        /// <summary>
        /// Stays true until the user picks a filter or the attention filter has been auto-selected.
        /// </summary>
        private bool _initialFilterPending = true;
        private DevHubItemPreferences _preferences = new DevHubItemPreferences();
        private bool _showSnoozed;

        public DevHubActivityViewModel()
            : this(() => DateTime.UtcNow)
        {
        }

        /// <summary>
        /// The clock is read once per ReuseItems call and passed to ApplyPreferences for every
        /// item.
        /// </summary>
        internal DevHubActivityViewModel(Func<DateTime> utcNow)
        {
            _utcNow = utcNow;
            MyWorkItems = new ReadOnlyObservableCollection<DevHubWorkItem>(_visibleMyWork);
            IncomingItems = new ReadOnlyObservableCollection<DevHubWorkItem>(_visibleIncoming);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ReadOnlyObservableCollection<DevHubWorkItem> MyWorkItems { get; }
        public ReadOnlyObservableCollection<DevHubWorkItem> IncomingItems { get; }
        public DevHubWorkItemKind MyWorkKind { get; private set; } = DevHubWorkItemKind.Copilot;
        public bool MyWorkAttention { get; private set; }
        public DevHubWorkItemKind IncomingKind { get; private set; } = DevHubWorkItemKind.PullRequest;
        public int MyWorkCount => _myWork.Count;
        public int IncomingCount => _incoming.Count;
        public int AttentionCount => _attention.Count;
        public int LoadedActivityCount => _pullRequests.Count + _issues.Count + _builds.Count;
        /// <summary>
        /// Empty at zero so the label shows no count; a count of 3 gives " 3", with a leading space
        /// for appending to the label.
        /// </summary>
        public string MyWorkCountText => MyWorkCount == 0 ? string.Empty : $" {MyWorkCount}";
        public string IncomingCountText => IncomingCount == 0 ? string.Empty : $" {IncomingCount}";
        public string AttentionFilterText => $"Attention ({AttentionCount})";
        public bool IsMyWorkEmpty => MyWorkItems.Count == 0;
        public bool IsIncomingEmpty => IncomingItems.Count == 0;
        public string MyWorkEmptyText => MyWorkAttention
            ? "No items need your attention in this view."
            : "No matching personal work in the loaded activity.";
        public string IncomingEmptyText => "No matching team activity.";

        /// <summary>
        /// The new preferences and snooze visibility take effect at the next Refresh, not
        /// immediately.
        /// </summary>
        internal void SetPreferences(DevHubItemPreferences preferences, bool showSnoozed)
        {
            _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
            _showSnoozed = showSnoozed;
        }

        public void UpdateRepositoryActivity(
            IReadOnlyList<DevHubPullRequest> pullRequests,
            IReadOnlyList<DevHubIssue> issues,
            IReadOnlyList<DevHubCiRun> builds,
            IEnumerable<CopilotActivitySession> sessions,
            DevHubSortOrder sortOrder,
            bool includeCompleted)
        {
            // Captured before the swap so the notification fires only when the total actually
            // changes.
            int loadedActivityCount = LoadedActivityCount;
            _pullRequests = pullRequests;
            _issues = issues;
            _builds = builds;
            Refresh(sessions, sortOrder, includeCompleted);
            if (loadedActivityCount != LoadedActivityCount)
            {
                OnPropertyChanged(nameof(LoadedActivityCount));
            }
        }

        public void Refresh(IEnumerable<CopilotActivitySession> sessions, DevHubSortOrder sortOrder, bool includeCompleted)
        {
            // The old counts are kept so that notifications are raised only for lists whose size
            // changed.
            int myWorkCount = MyWorkCount;
            int incomingCount = IncomingCount;
            int attentionCount = AttentionCount;
            var nextItemStates = new Dictionary<string, ActivityItemState>();
            // Both calls write into the same nextItemStates dictionary; because the key includes
            // the kind, only entries with the same kind and id can collide.
            _myWork = ReuseItems(DevHubWorkItem.GetMyWork(_pullRequests, _issues, sessions, sortOrder, includeCompleted, _builds), nextItemStates);
            _incoming = ReuseItems(DevHubWorkItem.GetIncoming(_pullRequests, _issues, _builds, sortOrder), nextItemStates);
            // Takes my-work items that need attention or are pinned and still open, plus pinned
            // open incoming items; an unpinned incoming item is never included, even if it needs
            // attention.
            _attention = _myWork.Where(item =>
                    item.NeedsAttention || (item.IsPinned && !item.IsCompleted))
                .Concat(_incoming.Where(item => item.IsPinned && !item.IsCompleted))
                .ToArray();
            // The swap happens only after both lists are built, so every ReuseItems lookup sees
            // the states from the previous refresh.
            _itemStates = nextItemStates;
            UpdateProjections();
            if (myWorkCount != MyWorkCount)
            {
                OnPropertyChanged(nameof(MyWorkCount));
                OnPropertyChanged(nameof(MyWorkCountText));
            }

            if (incomingCount != IncomingCount)
            {
                OnPropertyChanged(nameof(IncomingCount));
                OnPropertyChanged(nameof(IncomingCountText));
            }

            if (attentionCount != AttentionCount)
            {
                OnPropertyChanged(nameof(AttentionCount));
                OnPropertyChanged(nameof(AttentionFilterText));
            }
        }

        public void SetMyWorkFilter(DevHubWorkItemKind kind, bool attention)
        {
            CancelInitialFilterSelection();
            ApplyMyWorkFilter(kind, attention);
        }

        /// <summary>
        /// Returns early when nothing changes, which avoids redundant notifications and a needless
        /// resynchronization.
        /// </summary>
        private void ApplyMyWorkFilter(DevHubWorkItemKind kind, bool attention)
        {
            if (MyWorkKind == kind && MyWorkAttention == attention)
            {
                return;
            }

            MyWorkKind = kind;
            MyWorkAttention = attention;
            OnPropertyChanged(nameof(MyWorkKind));
            OnPropertyChanged(nameof(MyWorkAttention));
            OnPropertyChanged(nameof(MyWorkEmptyText));
            UpdateProjections();
        }

        public void SetIncomingFilter(DevHubWorkItemKind kind)
        {
            if (IncomingKind == kind)
            {
                return;
            }

            IncomingKind = kind;
            OnPropertyChanged(nameof(IncomingKind));
            UpdateProjections();
        }

        public void BeginVisit()
        {
            // Resets the view to Copilot items and re-arms the one-time attention selection for
            // this visit.
            _initialFilterPending = true;
            ApplyMyWorkFilter(DevHubWorkItemKind.Copilot, attention: false);
        }

        public void CancelInitialFilterSelection()
        {
            _initialFilterPending = false;
        }

        public bool TrySelectInitialFilter()
        {
            // Returns false once the user has chosen a filter, once the selection has already been
            // made, or when nothing needs attention; on success, SetMyWorkFilter clears the
            // pending flag.
            if (!_initialFilterPending || AttentionCount == 0)
            {
                return false;
            }

            SetMyWorkFilter(DevHubWorkItemKind.All, attention: true);
            return true;
        }

        internal static DevHubWorkItemKind GetInitialMyWorkKind(IReadOnlyList<DevHubWorkItem> items)
        {
            // Uses the same test as the my-work part of the attention list: All if any item needs
            // attention or is pinned and open, otherwise Copilot.
            bool actionable = items.Any(item => item.NeedsAttention || (item.IsPinned && !item.IsCompleted));
            return actionable ? DevHubWorkItemKind.All : DevHubWorkItemKind.Copilot;
        }

        private void UpdateProjections()
        {
            bool myWorkWasEmpty = IsMyWorkEmpty;
            bool incomingWasEmpty = IsIncomingEmpty;
            // The attention list holds my-work items followed by incoming items, so it is
            // re-sorted newest first; the normal view keeps the order produced by GetMyWork.
            IReadOnlyList<DevHubWorkItem> filteredMyWork = MyWorkAttention
                ? DevHubWorkItem.Filter(_attention, MyWorkKind, false)
                    .OrderByDescending(item => item.UpdatedAt)
                    .ToArray()
                : DevHubWorkItem.Filter(_myWork, MyWorkKind, false);
            // OrderByDescending is a stable sort, so pinned items rise to the top while keeping
            // their existing relative order.
            SynchronizeItems(_visibleMyWork, filteredMyWork.OrderByDescending(item => item.IsPinned).ToArray());
            SynchronizeItems(_visibleIncoming, DevHubWorkItem.Filter(_incoming, IncomingKind, false).OrderByDescending(item => item.IsPinned).ToArray());
            if (myWorkWasEmpty != IsMyWorkEmpty)
            {
                OnPropertyChanged(nameof(IsMyWorkEmpty));
            }

            if (incomingWasEmpty != IsIncomingEmpty)
            {
                OnPropertyChanged(nameof(IsIncomingEmpty));
            }
        }

        private IReadOnlyList<DevHubWorkItem> ReuseItems(
            IReadOnlyList<DevHubWorkItem> items,
            Dictionary<string, ActivityItemState> nextStates)
        {
            DateTime nowUtc = _utcNow();
            var result = new List<DevHubWorkItem>(items.Count);
            foreach (DevHubWorkItem latest in items)
            {
                latest.ApplyPreferences(_preferences, nowUtc);
                // Copilot items are identified by session id; everything else falls back to the
                // web URL.
                string key = $"{latest.Kind}:{latest.CopilotSessionId ?? latest.WebUrl}";
                // Reusing the old instance when every displayed field matches keeps references
                // equal, so SynchronizeItems sees no change for that row; a change in pin or
                // snooze state fails Matches and produces a new instance.
                ActivityItemState next = _itemStates.TryGetValue(key, out ActivityItemState existing) && existing.Matches(latest)
                    ? existing
                    : new ActivityItemState(latest);
                nextStates[key] = next;
                // Snoozed items are still recorded in nextStates even when hidden, so their
                // instances can be reused once snoozed items are shown.
                if (_showSnoozed || !next.Item.IsSnoozed)
                {
                    result.Add(next.Item);
                }
            }

            return result;
        }

        internal static void SynchronizeItems(
            ObservableCollection<DevHubWorkItem> collection,
            IReadOnlyList<DevHubWorkItem> items)
        {
            // Counts the length difference plus each position whose reference differs; for
            // example, 3 visible rows against 5 new rows with one differing slot gives 2 + 1 = 3.
            int changed = Math.Abs(collection.Count - items.Count);
            for (int i = 0; i < Math.Min(collection.Count, items.Count); i++)
            {
                if (!ReferenceEquals(collection[i], items[i]))
                {
                    changed++;
                }
            }

            // An identical sequence of references needs no collection events at all.
            if (changed == 0)
            {
                return;
            }

            // Only when all three exceed 64 are the rows rebuilt with a clear and re-add; smaller
            // or mostly equal lists use the incremental synchronization.
            if (changed > 64 && collection.Count > 64 && items.Count > 64)
            {
                collection.Clear();
                foreach (DevHubWorkItem item in items)
                {
                    collection.Add(item);
                }

                return;
            }

            // Rows compare by reference, as DevHubWorkItem keeps the default equality.
            CollectionSynchronization.Synchronize(collection, items);
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// The item is paired with a copy of its labels made at construction, so later comparisons
        /// use those label values rather than the item's current label objects.
        /// </summary>
        private sealed class ActivityItemState
        {
            private readonly DevHubLabel[] _labels;

            public ActivityItemState(DevHubWorkItem item)
            {
                Item = item;
                _labels = item.Labels.Select(label => new DevHubLabel { Name = label.Name, Color = label.Color }).ToArray();
            }

            public DevHubWorkItem Item { get; }

            /// <summary>
            /// Any difference in a displayed field, the repository or the labels (by count, then
            /// name and colour in order) forces a new item instance.
            /// </summary>
            public bool Matches(DevHubWorkItem item)
            {
                return Item.Kind == item.Kind
                    && Item.Title == item.Title
                    && Item.Detail == item.Detail
                    && Item.StatusText == item.StatusText
                    && Item.DurationText == item.DurationText
                    && Item.AttentionReason == item.AttentionReason
                    && Item.NextActionText == item.NextActionText
                    && Item.AuthorText == item.AuthorText
                    && Item.IsAssignedToCurrentUser == item.IsAssignedToCurrentUser
                    && Item.StatusDetails == item.StatusDetails
                    && Item.CopilotStatus == item.CopilotStatus
                    && Item.CopilotStatusDetails == item.CopilotStatusDetails
                    && Item.UpdatedAt == item.UpdatedAt
                    && Item.BranchDisplayText == item.BranchDisplayText
                    && Item.IsCompleted == item.IsCompleted
                    && Item.IsPinned == item.IsPinned
                    && Item.IsSnoozed == item.IsSnoozed
                    && Item.SnoozedUntilUtc == item.SnoozedUntilUtc
                    && Item.Section == item.Section
                    && Equals(Item.RepoIdentifier, item.RepoIdentifier)
                    && _labels.Length == item.Labels.Count
                    && _labels.Zip(item.Labels, (left, right) => left.Name == right.Name && left.Color == right.Color).All(equal => equal);
            }
        }
    }
}
