/*
 * Keeps per-path details for recent-project items in memory and in a JSON file, so saved details
 * can be applied at once and refreshed later. Each entry has two timestamps: UpdatedUtc for local
 * details and SummaryUpdatedUtc for summary details tied to an activity context and remote URL.
 * IsStale and IsSummaryStale test these against a three-hour Lifetime using a replaceable clock.
 * LoadAsync fills the dictionary, Apply copies entries onto items, Update captures items back, and
 * SaveAsync writes the entries whose paths are still listed.
 */
using Microsoft.VisualStudio.Threading;
using StartScreen.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace StartScreen.Services
{
    /// <summary>
    /// A stale-while-revalidate cache for recent projects so cached details can be shown
    /// before filesystem/Git details are refreshed in the background.
    /// </summary>
    internal sealed class MruMetadataCache
    {
        /// <summary>
        /// Entries are stored as JSON, and LoadAsync keeps only those with a Path and Metadata.
        /// </summary>
        internal sealed class Entry
        {
            public string Path { get; set; }
            public MruItemType Type { get; set; }
            public DateTime UpdatedUtc { get; set; }
            public DateTime SummaryUpdatedUtc { get; set; }
            public string ActivityContext { get; set; }
            public MruItem.Metadata Metadata { get; set; }
        }

        /// <summary>
        /// An entry updated at 09:00 is fresh at 11:59 and stale from 12:00 on, because the tests
        /// use greater-or-equal.
        /// </summary>
        internal static readonly TimeSpan Lifetime = TimeSpan.FromHours(3);
        private readonly string _path;
        private readonly Func<DateTime> _utcNow;
        private readonly Dictionary<string, Entry> _entries =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        internal MruMetadataCache(string path = null, Func<DateTime> utcNow = null)
        {
            _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "StartScreen", "mru-metadata.json");
            // The clock can be replaced so staleness can be checked against a fixed time.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        internal async Task LoadAsync(CancellationToken cancellationToken)
        {
            Exception loadFailure = null;
            await TaskScheduler.Default.SwitchTo(true);
            try
            {
                var entries = await AtomicJsonCache.ReadAsync<Entry[]>(_path, cancellationToken);
                // The dictionary is cleared only after a successful read, so a failed load leaves
                // earlier entries in place. On duplicate paths, which match ignoring case, the
                // last entry wins.
                _entries.Clear();
                foreach (var entry in entries ?? Array.Empty<Entry>())
                    if (!string.IsNullOrWhiteSpace(entry?.Path) && entry.Metadata != null)
                        _entries[entry.Path] = entry;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception failure)
            {
                loadFailure = failure;
            }
            // Failures other than the caller's cancellation are logged and not rethrown. Items
            // without entries then count as stale and are rebuilt.
            if (loadFailure != null)
            {
                await loadFailure.LogAsync();
                OutputLog.Info("Workspace", "Cached recent-project details are unavailable. Rebuilding them in the background.");
            }
        }

        internal void Apply(IEnumerable<MruItem> items, string activityContext = null, bool includeLocal = true)
        {
            // An entry whose type differs from the item's is ignored. The summary part counts only
            // when both contexts are equal, and a null context never matches.
            foreach (var item in items)
                if (_entries.TryGetValue(item.Path, out var entry) && entry.Type == item.Type)
                    item.ApplyMetadata(entry.Metadata, activityContext != null &&
                        entry.ActivityContext == activityContext, includeLocal);
        }

        internal bool IsStale(MruItem item)
        {
            // An entry is stale when it is missing, of another type, never updated locally, or at
            // least Lifetime old.
            return !_entries.TryGetValue(item.Path, out var entry) || entry.Type != item.Type ||
                entry.UpdatedUtc == default || _utcNow() - entry.UpdatedUtc >= Lifetime;
        }

        internal bool IsSummaryStale(MruItem item, string activityContext)
        {
            // A changed activity context or remote URL also makes the summary stale, even when it
            // is recent.
            return activityContext == null || !_entries.TryGetValue(item.Path, out var entry) ||
                entry.Type != item.Type || entry.ActivityContext != activityContext ||
                entry.Metadata?.Git?.RemoteUrl != item.RemoteUrl ||
                entry.SummaryUpdatedUtc == default ||
                _utcNow() - entry.SummaryUpdatedUtc >= Lifetime;
        }

        internal void InvalidateSummaries()
        {
            // Only summary timestamps are reset, so every summary becomes stale while local
            // details stay fresh.
            foreach (var entry in _entries.Values)
                entry.SummaryUpdatedUtc = default;
        }

        internal void Update(IEnumerable<MruItem> items, bool local, string activityContext = null)
        {
            foreach (var item in items)
            {
                if (!_entries.TryGetValue(item.Path, out var entry) || entry.Type != item.Type)
                    _entries[item.Path] = entry = new Entry { Path = item.Path, Type = item.Type };
                // This comparison must run before Metadata is replaced, since it reads the old
                // remote URL.
                if (entry.Metadata?.Git?.RemoteUrl != item.RemoteUrl)
                    entry.SummaryUpdatedUtc = default;
                entry.Metadata = item.CaptureMetadata();
                // A local update refreshes only UpdatedUtc, while a summary update records its
                // context and refreshes SummaryUpdatedUtc.
                if (local)
                    entry.UpdatedUtc = _utcNow();
                else
                {
                    entry.ActivityContext = activityContext;
                    entry.SummaryUpdatedUtc = _utcNow();
                }
            }
        }

        internal async Task SaveAsync(IEnumerable<MruItem> items, CancellationToken cancellationToken)
        {
            // Entries for paths not in items are left out of the file but stay in memory.
            var retained = new HashSet<string>(items.Select(item => item.Path), StringComparer.OrdinalIgnoreCase);
            // The array is built before the write starts, so later Update calls do not change what
            // is written. The Metadata objects themselves are shared, not copied.
            var snapshot = _entries.Values.Where(entry => retained.Contains(entry.Path))
                .Select(entry => new Entry
                {
                    Path = entry.Path, Type = entry.Type, UpdatedUtc = entry.UpdatedUtc,
                    SummaryUpdatedUtc = entry.SummaryUpdatedUtc, ActivityContext = entry.ActivityContext,
                    Metadata = entry.Metadata
                }).ToArray();
            try
            {
                await AtomicJsonCache.WriteAsync(_path, snapshot, cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception failure)
            {
                await failure.LogAsync();
                OutputLog.Info("Workspace", "Could not save recent-project details. The previous cache is retained.");
            }
        }
    }
}
