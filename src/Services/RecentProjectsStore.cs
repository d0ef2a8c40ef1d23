using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.VisualStudio.Threading;
using StartScreen.Models;

namespace StartScreen.Services
{
    /// <summary>
    /// The recent projects list, kept as JSON in Options.ExtendedMruItems, newest first; pins are
    /// paths separated by ';' in Options.PinnedItems.
    /// </summary>
    internal static class RecentProjectsStore
    {
        internal const int MaximumCount = 100;

        /// <summary>Raised after Visual Studio or the start screen adds an entry.</summary>
        internal static event EventHandler Changed;

        internal sealed class Entry
        {
            public string Path { get; set; }
            public MruItemType Type { get; set; }
            public DateTime LastOpenedUtc { get; set; }
        }

        /// <summary>The entries of the stored list; an unreadable list reads as empty.</summary>
        internal static List<Entry> Read(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new List<Entry>();
            try
            {
                return (JsonSerializer.Deserialize<List<Entry>>(json) ?? new List<Entry>())
                    .Where(entry => !string.IsNullOrWhiteSpace(entry?.Path)).ToList();
            }
            catch (JsonException ex)
            {
                ex.LogAsync("The recent projects list could not be read.").Forget();
                return new List<Entry>();
            }
        }

        internal static string Write(IEnumerable<Entry> entries) => JsonSerializer.Serialize(entries.Take(MaximumCount).ToList());

        /// <summary>Puts the path at the top of the stored list.</summary>
        internal static void Add(Options options, string path, DateTime nowUtc)
        {
            var entries = Read(options.ExtendedMruItems);
            entries.RemoveAll(entry => string.Equals(entry.Path, path, StringComparison.OrdinalIgnoreCase));
            entries.Insert(0, new Entry { Path = path, Type = TypeOf(path), LastOpenedUtc = nowUtc });
            options.ExtendedMruItems = Write(entries);
            Changed?.Invoke(null, EventArgs.Empty);
        }

        internal static MruItemType TypeOf(string path) =>
            Directory.Exists(path) ? MruItemType.Folder
            : path.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase) ? MruItemType.Solution
            : MruItemType.Project;

        internal static HashSet<string> Pins(Options options) =>
            new HashSet<string>((options.PinnedItems ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
    }
}
