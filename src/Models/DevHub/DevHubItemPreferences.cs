/*
 * Keeps pin and snooze state for work items in a dictionary keyed by kind and URL, dropping any
 * entry that is neither pinned nor snoozed into the future. Each setter prunes before touching an
 * entry, so expired snoozes free room before the entry cap is checked. It prunes again afterwards,
 * so an entry just unpinned or unsnoozed disappears. ToJson prunes and then serializes. FromJson
 * rebuilds the dictionary with size and UTC checks but does not prune, so stale entries stay until
 * the next prune.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace StartScreen.Models.DevHub
{
    /// <summary>
    /// Backend-neutral, per-work-item user preferences. Entries expire
    /// individually and use a UTC expiry; there is no whole-source countdown.
    /// </summary>
    internal sealed class DevHubItemPreferences
    {
        private const int _maxEntries = 2000;
        private const int _maxJsonLength = 1048576;
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>
        /// Backend-neutral: the item's stable WebURL identifies it, and the
        /// kind scopes one URL to a work item or a pull request.
        /// </summary>
        internal static string GetKey(DevHubWorkItem item)
        {
            if (item == null || item.IsCopilot || string.IsNullOrWhiteSpace(item.WebUrl))
            {
                throw new ArgumentException("A repository work item with a URL is required.", nameof(item));
            }
            // The same URL under two kinds produces two separate keys, and so two independent
            // entries.
            return $"{item.Kind}:{item.WebUrl}";
        }

        /// <summary>
        /// GetKey throws for Copilot items or a blank URL, so both readers test those cases first
        /// and return false or null instead of throwing.
        /// </summary>
        internal bool IsPinned(DevHubWorkItem item)
            => !item.IsCopilot
                && !string.IsNullOrWhiteSpace(item.WebUrl)
                && _entries.TryGetValue(GetKey(item), out var entry) && entry.IsPinned;

        internal DateTime? GetSnoozedUntil(DevHubWorkItem item)
            => item.IsCopilot || string.IsNullOrWhiteSpace(item.WebUrl)
                ? null
                : _entries.TryGetValue(GetKey(item), out var entry) ? entry.SnoozedUntilUtc : null;

        internal void SetPinned(DevHubWorkItem item, bool pinned, DateTime nowUtc)
        {
            Prune(nowUtc);
            var key = GetKey(item);
            GetOrCreate(key).IsPinned = pinned;
            Prune(nowUtc);
        }

        internal void Snooze(DevHubWorkItem item, DateTime? untilUtc, DateTime nowUtc)
        {
            // A null expiry clears the snooze. A non-UTC time, or one at or before nowUtc, is
            // rejected.
            if (untilUtc != null && (untilUtc.Value.Kind != DateTimeKind.Utc || untilUtc <= nowUtc))
            {
                throw new ArgumentException("Snooze expiry must be a future UTC time.", nameof(untilUtc));
            }
            Prune(nowUtc);
            GetOrCreate(GetKey(item)).SnoozedUntilUtc = untilUtc;
            Prune(nowUtc);
        }

        /// <summary>
        /// Only snoozes still in the future count, so pinned entries with no snooze are ignored.
        /// Min over nullable values returns null when nothing qualifies.
        /// </summary>
        internal DateTime? NextExpiry(DateTime nowUtc)
            => _entries.Values.Where(entry => entry.SnoozedUntilUtc > nowUtc)
                .Select(entry => entry.SnoozedUntilUtc)
                .Min();

        private Entry GetOrCreate(string key)
        {
            if (!_entries.TryGetValue(key, out var entry))
            {
                // The cap applies only when a new key is added, so an existing entry can still be
                // changed at 2000 entries.
                if (_entries.Count >= _maxEntries)
                {
                    throw new InvalidOperationException("The pin and snooze limit has been reached. Unpin or unsnooze an item first.");
                }
                _entries.Add(key, entry = new Entry());
            }
            return entry;
        }

        private void Prune(DateTime nowUtc)
        {
            // A null or past SnoozedUntilUtc makes the lifted comparison false, so such unpinned
            // entries are removed. ToArray copies the keys first so the dictionary is not modified
            // while it is being enumerated.
            foreach (var key in _entries
                .Where(pair => !pair.Value.IsPinned && !(pair.Value.SnoozedUntilUtc > nowUtc))
                .Select(pair => pair.Key)
                .ToArray())
            {
                _entries.Remove(key);
            }
        }

        internal string ToJson(DateTime nowUtc)
        {
            Prune(nowUtc);
            return JsonSerializer.Serialize(_entries);
        }

        internal static DevHubItemPreferences FromJson(string json)
        {
            var result = new DevHubItemPreferences();
            if (string.IsNullOrWhiteSpace(json))
            {
                return result;
            }
            // The length is checked before parsing, which bounds the work done on oversized input.
            if (json.Length > _maxJsonLength)
            {
                throw new InvalidDataException("Pin and snooze settings are too large.");
            }
            var entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(json);
            if (entries == null)
            {
                throw new InvalidDataException("Pin and snooze settings are invalid.");
            }
            if (entries.Count > _maxEntries)
            {
                throw new InvalidDataException("There are too many pin and snooze settings.");
            }
            foreach (var pair in entries)
            {
                // Non-UTC snooze times are refused so that later comparisons against nowUtc stay
                // consistent.
                if (string.IsNullOrWhiteSpace(pair.Key)
                    || pair.Value == null
                    || (pair.Value.SnoozedUntilUtc != null && pair.Value.SnoozedUntilUtc.Value.Kind != DateTimeKind.Utc))
                {
                    throw new InvalidDataException("Pin and snooze settings contain an invalid entry.");
                }
                result._entries.Add(pair.Key, pair.Value);
            }
            return result;
        }

        internal sealed class Entry
        {
            public bool IsPinned { get; set; }
            public DateTime? SnoozedUntilUtc { get; set; }
        }
    }
}
