/*
 * Loads the recent projects from the stored options, groups them by pin and age, and keeps each
 * item's local Git details and activity summary in a metadata cache. RefreshWorkspaceActivityAsync
 * compares the loaded pull requests and issues with each workspace's snapshot from its last visit.
 * The project menu's actions read and write one options object through _getOptionsAsync and
 * _saveOptionsAsync, then update _recentItems and regroup on the main thread. The DevHub half
 * reads the same _recentItems to scope sessions and to choose chat folders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using StartScreen.Commands;
using StartScreen.Helpers;
using StartScreen.Models;
using StartScreen.Models.DevHub;
using StartScreen.Services;

namespace StartScreen.ToolWindows
{
    /// <summary>
    /// The recent projects: the list with pins and tags, local Git details kept in the metadata
    /// cache, what loaded DevHub activity says of each workspace, and the project menu's actions.
    /// </summary>
    internal sealed partial class StartScreenViewModel
    {
        /// <summary>Names the activity that workspace summaries and visit snapshots compare against.</summary>
        private const string ActivityContext = "DevHub";
        private readonly Func<string, Task> _openPathAsync;
        private readonly Action<string> _openInNewInstance;
        private readonly Action<string> _openContainingFolder;
        private readonly Action<string, string> _openTerminal;
        private readonly Action<IReadOnlyList<MruItem>, bool> _editTags;
        private readonly MruMetadataCache _metadataCache;
        private readonly GitWorktreeCache _worktreeCache;
        /// <summary>
        /// File that holds the per-workspace snapshots taken when a project is opened.
        /// </summary>
        private readonly string _visitHistoryFile;
        private readonly List<MruItem> _recentItems = new List<MruItem>();
        /// <summary>
        /// Paths with a pull or fetch in progress, compared without regard to case;
        /// SetRecentMenuAsync reads them to mark the menu busy.
        /// </summary>
        private readonly HashSet<string> _pulling = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _fetching = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced by the stored tags on load. If the stored JSON is invalid, the previous set is
        /// kept.
        /// </summary>
        private WorkspaceTagsService _tags = new WorkspaceTagsService();

        /// <summary>Pinned projects first, then by when they were last opened.</summary>
        public ObservableCollection<MruTimeGroup> RecentGroups { get; } = new ObservableCollection<MruTimeGroup>();

        /// <summary>
        /// Filled by BeginTagEdit just before the tag dialog opens.
        /// </summary>
        public IReadOnlyList<string> AvailableWorkspaceTags { get; private set; } = Array.Empty<string>();

        internal IReadOnlyList<MruItem> RecentItems => _recentItems;

        /// <summary>Shows the list with its cached details, then refreshes the stale details.</summary>
        private async Task LoadRecentProjectsAsync(CancellationToken token)
        {
            try
            {
                var options = await _getOptionsAsync();
                // Pins are read before the items are built, so each item's IsPinned is set as it
                // is created.
                var pins = RecentProjectsStore.Pins(options);
                try
                {
                    // Only a JsonException is absorbed here; any other failure ends the whole load
                    // in the outer catch.
                    _tags = WorkspaceTagsService.Deserialize(options.WorkspaceTagsJson);
                }
                catch (JsonException ex)
                {
                    await ex.LogAsync();
                }

                var items = RecentProjectsStore.Read(options.ExtendedMruItems).Select(entry => new MruItem
                {
                    Path = entry.Path, Type = entry.Type, LastOpenedUtc = entry.LastOpenedUtc,
                    IsPinned = pins.Contains(entry.Path), Tags = _tags.GetTags(entry.Path)
                }).ToList();
                // The cache must be loaded before Apply can give the items their last known Git
                // state and activity.
                await _metadataCache.LoadAsync(token);
                _metadataCache.Apply(items, ActivityContext);
                // _recentItems is replaced only on the main thread, where the other members read
                // it.
                await _getTaskFactory().SwitchToMainThreadAsync(token);
                _recentItems.Clear();
                _recentItems.AddRange(items);
                UpdateCopilotChatFlags();
                RegroupRecentItems();
                // Only items the cache reports as stale are read again; an empty list returns at
                // once.
                await RefreshLocalDetailsAsync(items.Where(_metadataCache.IsStale).ToList(), token);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                await ex.LogAsync();
                OutputLog.Info("Workspace", "Recent projects could not be loaded: " + ex.Message);
            }
        }

        private void RegroupRecentItems()
        {
            // Groups compare local calendar days. With today the 10th: the 10th is Today, the 9th
            // Yesterday, the 4th This week, and the 3rd This month; 30 or more days back is Older.
            // Future dates count as Today, and a pinned item goes to Pinned whatever its date.
            var today = _utcNow().ToLocalTime().Date;
            string GroupOf(MruItem item)
            {
                var day = item.LastOpenedUtc.ToLocalTime().Date;
                return item.IsPinned ? "Pinned" : day >= today ? "Today" : day == today.AddDays(-1) ? "Yesterday"
                    : day > today.AddDays(-7) ? "This week" : day > today.AddDays(-30) ? "This month" : "Older";
            }

            RecentGroups.Clear();
            // Sorting before GroupBy keeps pinned items first and the newest first inside each
            // group, because GroupBy orders groups by their first element.
            foreach (var group in _recentItems.OrderByDescending(item => item.IsPinned).ThenByDescending(item => item.LastOpenedUtc).GroupBy(GroupOf))
            {
                RecentGroups.Add(new MruTimeGroup { GroupName = group.Key, Items = new ObservableCollection<MruItem>(group) });
            }
        }

        /// <summary>Reads Git status and existence off the main thread, shows them and caches them.</summary>
        private async Task RefreshLocalDetailsAsync(IReadOnlyList<MruItem> items, CancellationToken token)
        {
            if (items.Count == 0) return;
            // alwaysYield moves the file system and Git reads onto a thread-pool thread even when
            // the caller is already on one.
            await TaskScheduler.Default.SwitchTo(alwaysYield: true);
            var details = new List<(GitStatus Git, bool Exists)>();
            foreach (var item in items)
            {
                var exists = item.Type == MruItemType.Folder ? Directory.Exists(item.Path) : File.Exists(item.Path);
                try
                {
                    // A missing path gets no Git status. Each item adds exactly one entry, even on
                    // a caught failure, so details stays aligned with items by index.
                    details.Add((exists ? GitStatusReader.Read(item.Folder) : null, exists));
                }
                catch (Exception ex) when (ex is LibGit2Sharp.LibGit2SharpException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    await ex.LogAsync();
                    details.Add((null, exists));
                }
            }

            await _getTaskFactory().SwitchToMainThreadAsync(token);
            // Pairing by index is valid because each item added one entry. Any uncaught failure
            // would have ended the method before this point.
            for (int i = 0; i < items.Count; i++) items[i].SetLocalDetails(details[i].Git, details[i].Exists);
            _metadataCache.Update(items, local: true);
            // Saves the whole current list, not just the refreshed items.
            await _metadataCache.SaveAsync(_recentItems, token);
        }

        private void UpdateCopilotChatFlags()
        {
            var sessions = CopilotSessions;
            // An item is flagged when any known session matches its folder; with no sessions every
            // flag clears.
            foreach (var item in _recentItems) item.HasCopilotChatSessions = sessions.Any(session => session.MatchesWorkspace(item.Folder));
        }

        /// <summary>What the loaded activity says of each workspace, and what changed since it was last opened.</summary>
        private async Task RefreshWorkspaceActivityAsync(CancellationToken token)
        {
            // Reading the history may leave the main thread, so the loop over _recentItems waits
            // until after the switch back.
            var history = await WorkspaceVisitHistory.ReadAsync(_visitHistoryFile, token);
            await _getTaskFactory().SwitchToMainThreadAsync(token);
            var now = _utcNow();
            foreach (var item in _recentItems)
            {
                var current = WorkspaceVisitHistory.Capture(item, _pullRequests, _issues, ActivityContext, now);
                // Paths match without regard to case. A workspace with no saved snapshot gives a
                // null previous entry.
                var previous = history.FirstOrDefault(entry => string.Equals(entry.Path, current.Path, StringComparison.OrdinalIgnoreCase));
                var summary = string.Join(Environment.NewLine, new[] { WorkspaceVisitHistory.Compare(previous, current, false), WorkspaceActivity.Format(item, _pullRequests, false) }
                    .Where(text => text != null));
                // The comparison and the activity text are joined on separate lines, skipping
                // nulls; when both are null, the summary is cleared.
                item.SetActivitySummary(summary.Length == 0 ? null : summary);
            }

            // Cached with local set to false under the DevHub context, unlike the Git details,
            // which are updated with local set to true.
            _metadataCache.Update(_recentItems, local: false, ActivityContext);
            await _metadataCache.SaveAsync(_recentItems, token);
        }

        /// <summary>Where a chat about a repository's item starts: a recent project of that repository, or the user's folder.</summary>
        private string FindWorkspaceFolder(RemoteRepoIdentifier repository) =>
            _recentItems.FirstOrDefault(item => item.Exists && repository != null && repository.Equals(RemoteRepoIdentifier.TryParse(item.RemoteUrl)))?.Folder
                ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        /// <summary>Makes the item, and the selection it belongs to, the subject of the project menu.</summary>
        internal async Task SetRecentMenuAsync(MruItem item, IReadOnlyList<MruItem> selection)
        {
            // Starts empty, so a missing folder or a failed lookup still leads to a menu, just
            // without worktrees.
            IReadOnlyList<GitWorktreeInfo> worktrees = Array.Empty<GitWorktreeInfo>();
            try
            {
                if (item.Exists) worktrees = await _worktreeCache.GetAsync(item.Path, _lifetime.Token);
            }
            catch (Exception ex) when (!_lifetime.IsCancellationRequested)
            {
                await ex.LogAsync();
            }

            await _getTaskFactory().SwitchToMainThreadAsync(_lifetime.Token);
            // The menu acts on the whole selection only when the clicked item is part of it. For
            // example, with A and B selected, right-clicking C acts on C alone.
            var menu = new MruItemMenu
            {
                Item = item,
                Selection = selection != null && selection.Contains(item) ? selection : new[] { item },
                Worktrees = worktrees,
                IsPulling = _pulling.Contains(item.Path),
                IsFetching = _fetching.Contains(item.Path)
            };
            // Set after construction because the lambda captures the menu itself.
            menu.ExecuteActionAsync = id => ExecuteRecentActionAsync(id, menu);
            // The menu's commands read Current, so it must be set before the control shows the
            // menu.
            MruItemMenu.Current = menu;
        }

        /// <summary>The card's own action: open the project.</summary>
        internal Task OpenRecentAsync(MruItem item) =>
            ExecuteRecentActionAsync(PackageIds.MruOpen, new MruItemMenu { Item = item, Selection = new[] { item } });

        private async Task ExecuteRecentActionAsync(int id, MruItemMenu menu)
        {
            var item = menu.Item;
            try
            {
                switch (id)
                {
                    // Opening records the visit and moves the project to the top of the list;
                    // opening its folder or a terminal does not.
                    case PackageIds.MruOpen: await _openPathAsync(item.Path); await RecordOpenedAsync(item); break;
                    case PackageIds.MruOpenNewInstance: _openInNewInstance(item.Path); await RecordOpenedAsync(item); break;
                    case PackageIds.MruOpenFolder: _openContainingFolder(item.Path); break;
                    case PackageIds.MruOpenTerminal: _openTerminal(item.Folder, null); break;
                    // --no-edit lets a pull that merges finish without waiting in an editor for a
                    // message.
                    case PackageIds.MruGitPull: await RunGitAsync(menu, "pull --no-edit", _pulling); break;
                    case PackageIds.MruGitFetch: await RunGitAsync(menu, "fetch", _fetching); break;
                    case PackageIds.MruCopyPath: _setClipboardText(item.Path); break;
                    // The new state is the opposite of the clicked item's, applied to every
                    // selected item. For example, clicking an unpinned item while a pinned one is
                    // also selected pins both.
                    case PackageIds.MruPin: await SetPinnedAsync(menu.Selection, !item.IsPinned); break;
                    case PackageIds.MruRemove: await RemoveRecentAsync(menu.Selection); break;
                    case PackageIds.MruAddTags: _editTags(menu.Selection, false); break;
                    case PackageIds.MruRemoveTags: _editTags(menu.Selection, true); break;
                    case PackageIds.MruNewChat: _startCopilotChat(item.Folder, null); break;
                    case PackageIds.MruPruneWorktrees:
                        // The cached worktrees are dropped after pruning, so the next menu reads
                        // them again.
                        await GitWorktreeService.PruneAsync(item.Path, _lifetime.Token);
                        _worktreeCache.Invalidate();
                        break;
                    case PackageIds.MruDeleteChats:
                        // Reaches the catch below, so the message is logged and shown.
                        throw new NotSupportedException("The store that keeps these Copilot chats is not known to Start Screen, so it cannot delete them.");
                    default: throw new ArgumentOutOfRangeException(nameof(id));
                }
            }
            catch (Exception ex)
            {
                await ex.LogAsync();
                await _showErrorAsync("Could not complete the project action. " + ex.Message);
            }
        }

        /// <summary>Runs Git in each selected workspace in turn; a failure is reported and the others still run.</summary>
        private async Task RunGitAsync(MruItemMenu menu, string arguments, HashSet<string> busy)
        {
            // Items run one after another. A failure is shown and the loop continues, unless the
            // lifetime has been cancelled, in which case the failure propagates and ends the loop.
            foreach (var item in menu.Selection)
            {
                try
                {
                    await RunGitAsync(menu, item, arguments, busy);
                }
                catch (Exception ex) when (!_lifetime.IsCancellationRequested)
                {
                    await ex.LogAsync();
                    await _showErrorAsync("Could not complete the project action. " + ex.Message);
                }
            }
        }

        /// <summary>Runs Git in the workspace without prompts, marked busy meanwhile, then reads its details again.</summary>
        private async Task RunGitAsync(MruItemMenu menu, MruItem item, string arguments, HashSet<string> busy)
        {
            // The busy set and the matching menu flag change together. Which flag changes is
            // decided by comparing the set with _pulling by reference.
            void Mark(bool running)
            {
                if (running) busy.Add(item.Path); else busy.Remove(item.Path);
                if (busy == _pulling) menu.IsPulling = running; else menu.IsFetching = running;
            }

            Mark(true);
            try
            {
                // Runs in the project's folder with no console window.
                var startInfo = new ProcessStartInfo("git", arguments) { WorkingDirectory = item.Folder, CreateNoWindow = true };
                GitHelper.SuppressCredentialPrompts(startInfo);
                // Waits at most two minutes. A timeout or a non-zero exit code becomes an
                // exception that the caller shows.
                var result = await OwnedProcess.RunAsync(startInfo, TimeSpan.FromMinutes(2), _lifetime.Token);
                if (result.TimedOut) throw new TimeoutException("git " + arguments + " timed out.");
                // The message uses standard error, or standard output when standard error is
                // blank.
                if (result.ExitCode != 0) throw new InvalidOperationException("git " + arguments + " failed. " + (string.IsNullOrWhiteSpace(result.Error) ? result.Output : result.Error).Trim());
                OutputLog.Info("Git", "git " + arguments + " finished in " + item.Folder + ".");
            }
            finally
            {
                // Runs on success and failure alike, so the busy mark is cleared and the Git
                // details are read again on the main thread either way.
                await _getTaskFactory().SwitchToMainThreadAsync();
                Mark(false);
                await RefreshLocalDetailsAsync(new[] { item }, _lifetime.Token);
            }
        }

        private async Task RecordOpenedAsync(MruItem item)
        {
            var now = _utcNow();
            // The snapshot is saved with the same time as the list entry, so the next summary
            // compares against the activity at the moment of opening.
            await WorkspaceVisitHistory.SaveAsync(_visitHistoryFile, WorkspaceVisitHistory.Capture(item, _pullRequests, _issues, ActivityContext, now), _lifetime.Token);
            var options = await _getOptionsAsync();
            RecentProjectsStore.Add(options, item.Path, now);
            await _saveOptionsAsync(options);
        }

        private async Task SetPinnedAsync(IReadOnlyList<MruItem> items, bool pinned)
        {
            var options = await _getOptionsAsync();
            var pins = RecentProjectsStore.Pins(options);
            foreach (var item in items)
            {
                item.IsPinned = pinned;
                if (pinned) pins.Add(item.Path); else pins.Remove(item.Path);
            }

            // Pins are stored as one string separated by semicolons.
            options.PinnedItems = string.Join(";", pins);
            await _saveOptionsAsync(options);
            await _getTaskFactory().SwitchToMainThreadAsync(_lifetime.Token);
            RegroupRecentItems();
        }

        private async Task RemoveRecentAsync(IReadOnlyList<MruItem> items)
        {
            // Paths compare without regard to case; the same set filters both the stored entries
            // and the pins.
            var removed = new HashSet<string>(items.Select(item => item.Path), StringComparer.OrdinalIgnoreCase);
            var options = await _getOptionsAsync();
            // The project is removed from both the stored list and the pins, so no pin is left
            // behind.
            options.ExtendedMruItems = RecentProjectsStore.Write(RecentProjectsStore.Read(options.ExtendedMruItems).Where(entry => !removed.Contains(entry.Path)));
            var pins = RecentProjectsStore.Pins(options);
            pins.ExceptWith(removed);
            options.PinnedItems = string.Join(";", pins);
            await _saveOptionsAsync(options);
            await _getTaskFactory().SwitchToMainThreadAsync(_lifetime.Token);
            _recentItems.RemoveAll(item => removed.Contains(item.Path));
            RegroupRecentItems();
            // The cache is saved with the shortened list.
            await _metadataCache.SaveAsync(_recentItems, _lifetime.Token);
        }

        /// <summary>Lists the known tags for the tag dialog that is about to open.</summary>
        internal void BeginTagEdit() => AvailableWorkspaceTags = _tags.AvailableTags.ToArray();

        /// <summary>False, with the reason shown, when the selection or the tags are not valid.</summary>
        internal async Task<bool> ChangeWorkspaceTagsAsync(IReadOnlyList<MruItem> items, string tagText, bool remove)
        {
            try
            {
                // ChangeTags throws ArgumentException for invalid input. In that case nothing is
                // saved, and false tells the caller that the change did not happen.
                _tags.ChangeTags(items.Select(item => item.Path), tagText, remove);
            }
            catch (ArgumentException ex)
            {
                await _showErrorAsync(ex.Message);
                return false;
            }

            // The items' Tags are refreshed from the service before saving, so the cards show the
            // change even if the save fails.
            foreach (var item in items) item.Tags = _tags.GetTags(item.Path);
            var options = await _getOptionsAsync();
            options.WorkspaceTagsJson = _tags.Serialize();
            await _saveOptionsAsync(options);
            return true;
        }

        private void OnRecentProjectsChanged(object sender, EventArgs e) =>
            _getTaskFactory().RunAsync(() => LoadRecentProjectsAsync(_lifetime.Token)).Task.Forget();
    }
}
