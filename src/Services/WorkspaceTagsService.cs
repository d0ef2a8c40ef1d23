/*
 * Keeps a case-insensitive map from normalized workspace paths to sorted tag arrays and can
 * round-trip it through JSON. Tag text is comma-separated and always passes through ParseTags, so
 * stored arrays are trimmed, deduplicated and sorted. A workspace with no tags has no entry in the
 * map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace StartScreen.Services
{
    internal sealed class WorkspaceTagsService
    {
        internal sealed class TagData
        {
            public Dictionary<string, string[]> Workspaces { get; set; }
        }

        private readonly Dictionary<string, string[]> _workspaces = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Collects every tag used by any workspace, once each regardless of case, sorted
        /// alphabetically.
        /// </summary>
        public IEnumerable<string> AvailableTags => _workspaces.Values.SelectMany(tags => tags).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// For example, "b, A ,a,," gives ["A", "b"]: empty parts are dropped and the first
        /// spelling of a duplicate is kept.
        /// </summary>
        public static string[] ParseTags(string text)
        {
            return (text ?? "").Split(',').Select(tag => tag.Trim()).Where(tag => tag.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Trims, turns forward slashes into backslashes and removes trailing backslashes. A
        /// ".slnx" path loses its last letter, so "C:/x/a.slnx" and "c:\x\a.sln" share one entry.
        /// </summary>
        private static string Key(string path)
        {
            var key = (path ?? "").Trim().Replace('/', '\\').TrimEnd('\\');
            return key.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase) ? key.Substring(0, key.Length - 1) : key;
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the stored array.
        /// </summary>
        public string[] GetTags(string path) => _workspaces.TryGetValue(Key(path), out var tags) ? tags.ToArray() : Array.Empty<string>();

        public void SetTags(string path, string text)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Select a workspace first.", nameof(path));
            var tags = ParseTags(text);
            // Clearing every tag removes the entry instead of storing an empty array.
            if (tags.Length == 0) _workspaces.Remove(Key(path));
            else _workspaces[Key(path)] = tags;
        }

        public bool Matches(string path, string selection)
        {
            var required = ParseTags(selection);
            var tags = GetTags(path);
            // An empty selection has no required tags, so it matches every workspace.
            return required.All(tag => tags.Contains(tag, StringComparer.OrdinalIgnoreCase));
        }

        public void ChangeTags(IEnumerable<string> paths, string selection, bool remove)
        {
            var selected = paths?.ToArray() ?? throw new ArgumentNullException(nameof(paths));
            var tags = ParseTags(selection);
            // All arguments are checked before any workspace changes, so a bad path cannot leave
            // the batch half-applied.
            if (selected.Length == 0 || selected.Any(string.IsNullOrWhiteSpace) || tags.Length == 0)
                throw new ArgumentException("Select projects and at least one tag.");
            foreach (var path in selected)
            {
                var existing = GetTags(path);
                // The merged list is re-parsed by SetTags, which removes duplicates from added
                // tags and deletes the entry when removal empties it.
                SetTags(path, string.Join(", ", remove ? existing.Except(tags, StringComparer.OrdinalIgnoreCase) : existing.Concat(tags)));
            }
        }

        /// <summary>
        /// Keys are written in their normalized form.
        /// </summary>
        public string Serialize() => JsonSerializer.Serialize(new TagData { Workspaces = _workspaces });

        public static WorkspaceTagsService Deserialize(string json)
        {
            var service = new WorkspaceTagsService();
            if (string.IsNullOrWhiteSpace(json)) return service;
            // Entries go through SetTags, so keys are normalized again. Keys that normalize to the
            // same path collapse, with the later entry winning, and a stored tag containing a
            // comma splits into several tags.
            var data = JsonSerializer.Deserialize<TagData>(json);
            if (data?.Workspaces == null) throw new JsonException("Saved tags must contain a workspace tags object.");
            foreach (var entry in data.Workspaces)
            {
                ValidateEntry(entry);
                service.SetTags(entry.Key, string.Join(",", entry.Value));
            }
            return service;
        }

        private static void ValidateEntry(KeyValuePair<string, string[]> entry)
        {
            // Rejects blank paths, missing arrays and null tag elements, so ParseTags never sees a
            // malformed entry.
            if (string.IsNullOrWhiteSpace(entry.Key) || entry.Value == null || entry.Value.Any(tag => tag == null))
                throw new JsonException("Saved workspace tags must have names and arrays of tag strings.");
        }
    }
}
