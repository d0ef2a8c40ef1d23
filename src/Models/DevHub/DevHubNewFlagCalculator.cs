using System;
using System.Collections.Generic;

namespace StartScreen.Models.DevHub
{
    /// <summary>
    /// Per-feed rule for flagging work items as new, so every backend marks
    /// freshly arrived items the same way and the first load never floods a
    /// feed with flags.
    /// </summary>
    internal static class DevHubNewFlagCalculator
    {
        /// <remarks>
        /// The comparison key must stay stable for a given work item across
        /// refreshes (never a positional index): if an unrelated item is added
        /// or removed between polls and the key shifts, every shifted item
        /// looks unknown and would wrongly be flagged new.
        /// </remarks>
        public static void Apply<T>(
            IReadOnlyList<T> newItems,
            IReadOnlyList<T> previousItems,
            DateTime lastSeen,
            Func<T, DateTime> getTimestamp,
            Func<T, string> getKey,
            Func<T, bool> getIsNew,
            Action<T, bool> setIsNew)
        {
            if (newItems == null || newItems.Count == 0)
            {
                return;
            }
            if (previousItems == null)
            {
                // First load of the feed: flag only what arrived since the
                // last visit, and nothing at all when the feed was never
                // visited before.
                bool neverVisited = lastSeen == DateTime.MinValue;
                foreach (var item in newItems)
                {
                    // DateTime.MinValue marks a feed that was never visited.
                    setIsNew(item, !neverVisited && getTimestamp(item) > lastSeen);
                }
                return;
            }

            var previousByKey = new Dictionary<string, T>(StringComparer.Ordinal);
            foreach (var previous in previousItems)
            {
                var key = getKey(previous);
                // Items without a key can't be matched and are skipped here.
                if (!string.IsNullOrEmpty(key))
                {
                    // If two previous items share a key, the later one's flag is used.
                    previousByKey[key] = previous;
                }
            }
            foreach (var item in newItems)
            {
                var key = getKey(item);
                if (!string.IsNullOrEmpty(key) && previousByKey.TryGetValue(key, out var previous))
                {
                    // A known item keeps its earlier flag, so a refresh neither sets nor clears
                    // it.
                    setIsNew(item, getIsNew(previous));
                }
                else
                {
                    // Unmatched or keyless items are always flagged new.
                    setIsNew(item, true);
                }
            }
        }
    }
}
