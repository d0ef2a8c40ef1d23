/*
 * Reads the news feed list from the Visual Studio user settings, where it is stored as JSON under
 * the StartScreen collection. The list is reduced to the enabled feeds that have a URL, and
 * built-in defaults are used when nothing is stored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.VisualStudio.Settings;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Settings;
using StartScreen.Models;

namespace StartScreen.Services
{
    /// <summary>The news feeds, kept as a JSON list of <see cref="FeedInfo"/> in the Visual Studio user settings.</summary>
    internal static class FeedStore
    {
        internal const string CollectionPath = "StartScreen";
        internal const string PropertyName = "NewsFeeds";

        /// <summary>The Visual Studio news feeds used while no list is stored.</summary>
        internal static readonly IReadOnlyList<FeedInfo> DefaultFeeds = new[]
        {
            new FeedInfo { Name = "Visual Studio Blog", Url = "https://devblogs.microsoft.com/visualstudio/feed/", Enabled = true },
            new FeedInfo { Name = ".NET Blog", Url = "https://devblogs.microsoft.com/dotnet/feed/", Enabled = true },
        };

        /// <summary>The enabled feeds.</summary>
        internal static IReadOnlyList<FeedInfo> GetFeeds() => ThreadHelper.JoinableTaskFactory.Run(async () =>
        {
            // The settings store is read after switching to the main thread; a missing property
            // reads as null and therefore yields the defaults.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var store = new ShellSettingsManager(ServiceProvider.GlobalProvider).GetReadOnlySettingsStore(SettingsScope.UserSettings);
            var json = store.PropertyExists(CollectionPath, PropertyName) ? store.GetString(CollectionPath, PropertyName) : null;
            return Enabled(json);
        });

        /// <summary>
        /// Blank JSON means the defaults, but a stored empty list "[]" means no feeds, and the JSON
        /// literal null also yields none. Malformed JSON throws JsonException to the caller.
        /// Entries that are null, disabled or have a blank URL are dropped.
        /// </summary>
        internal static IReadOnlyList<FeedInfo> Enabled(string json) =>
            (string.IsNullOrWhiteSpace(json) ? DefaultFeeds : JsonSerializer.Deserialize<List<FeedInfo>>(json) ?? new List<FeedInfo>())
                .Where(feed => feed != null && feed.Enabled && !string.IsNullOrWhiteSpace(feed.Url)).ToList();
    }
}
