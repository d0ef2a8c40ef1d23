/*
 * Builds the DevHub lists from repository activity and harness sessions, filtered by an optional
 * repository scope, and carries out the DevHub item menu's actions. LoadDevHubAsync reads the
 * stored pins, snoozes and sort order, applies them, starts a visit, draws the lists, and then
 * resolves a backend and follows its sessions. New activity, session changes, a scope change, a
 * saved preference and an expiring snooze all lead into RefreshDevHub. RefreshDevHub filters the
 * data, hands it to the DevHub view model, updates the recent projects' chat flags and reschedules
 * the snooze timer. Actions that reach outside the view model are held as delegate fields and
 * called through them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using StartScreen.Commands;
using StartScreen.Models;
using StartScreen.Models.DevHub;
using StartScreen.Services;
using StartScreen.ToolWindows.Controls;

namespace StartScreen.ToolWindows
{
    /// <summary>
    /// The DevHub list: Copilot sessions from Visual Studio's Copilot harness and the repository
    /// activity, with pins, snoozes, a repository scope and the item menu's actions.
    /// </summary>
    internal sealed partial class StartScreenViewModel
    {
        private readonly Func<object> _getCopilotBackends;
        private readonly Func<object> _getNavigatorRegistry;
        /// <summary>
        /// The clock for pins, snoozes and expiry waits. It is read once per action, so an action
        /// and its save share one time.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        private readonly Action<string> _openUrl;
        private readonly Action<string> _setClipboardText;
        private readonly Func<string, Task> _openPullRequestAsync;
        private readonly Func<string, CancellationToken, Task> _requestCopilotReviewAsync;
        private readonly Action<string, string> _startCopilotChat;
        private readonly Func<string, Task> _showErrorAsync;
        /// <summary>
        /// Null until a backend has been resolved. Until then CopilotSessions reads as empty, and
        /// opening a session by id throws.
        /// </summary>
        private CopilotHarnessAdapter _copilot;
        private DevHubItemPreferences _preferences = new DevHubItemPreferences();
        private DevHubSortOrder _sortOrder;
        /// <summary>
        /// Null means every repository is shown; otherwise items are compared with it through
        /// Equals.
        /// </summary>
        private RemoteRepoIdentifier _scope;
        /// <summary>
        /// Holds only the latest expiry wait; each reschedule cancels the one held before.
        /// </summary>
        private CancellationTokenSource _snoozeTimer;
        private string _devHubStatus;

        // The repository providers are not part of this source, so these lists stay empty until
        // something reports activity.
        private IReadOnlyList<DevHubPullRequest> _pullRequests = Array.Empty<DevHubPullRequest>();
        private IReadOnlyList<DevHubIssue> _issues = Array.Empty<DevHubIssue>();
        private IReadOnlyList<DevHubCiRun> _builds = Array.Empty<DevHubCiRun>();

        public DevHubActivityViewModel DevHub { get; }

        public string DevHubStatus { get => _devHubStatus; private set => Set(ref _devHubStatus, value); }

        /// <summary>The repository the DevHub lists are scoped to, or null for all of them.</summary>
        public string DevHubScope => _scope?.DisplayName;

        /// <summary>The Copilot sessions known so far.</summary>
        internal IReadOnlyList<CopilotActivitySession> CopilotSessions => _copilot?.Sessions ?? Array.Empty<CopilotActivitySession>();

        internal void UpdateRepositoryActivity(IReadOnlyList<DevHubPullRequest> pullRequests, IReadOnlyList<DevHubIssue> issues, IReadOnlyList<DevHubCiRun> builds)
        {
            // The three lists are replaced, not merged. RefreshDevHub runs at once, while the
            // per-workspace summaries are recomputed in the background.
            _pullRequests = pullRequests;
            _issues = issues;
            _builds = builds;
            RefreshDevHub();
            _getTaskFactory().RunAsync(() => RefreshWorkspaceActivityAsync(_lifetime.Token)).FileAndForget(nameof(StartScreenViewModel));
        }

        /// <summary>Reads pins, snoozes and the sort order, then follows the Copilot harness's sessions.</summary>
        private async Task LoadDevHubAsync(CancellationToken token)
        {
            try
            {
                var options = await _getOptionsAsync();
                _sortOrder = options.DevHubSortOrder;
                // If FromJson throws, _sortOrder is already updated while _preferences keeps its
                // earlier value.
                _preferences = DevHubItemPreferences.FromJson(options.DevHubItemPreferences);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // Unreadable pins and snoozes are dropped rather than blocking the list.
                await ex.LogAsync();
            }

            // Applying the preferences and drawing must happen on the main thread. Snoozed items
            // start hidden, and BeginVisit runs before the first refresh.
            await _getTaskFactory().SwitchToMainThreadAsync(token);
            DevHub.SetPreferences(_preferences, showSnoozed: false);
            DevHub.BeginVisit();
            RefreshDevHub();
            try
            {
                // Resolving the backend may leave the main thread, so the adapter is built and
                // started only after switching back. Its callbacks are brought back through
                // DispatchToMainThread.
                var backend = await CopilotHarnessAdapter.ResolveBackendAsync(_getCopilotBackends, token);
                await _getTaskFactory().SwitchToMainThreadAsync(token);
                _copilot = new CopilotHarnessAdapter(DispatchToMainThread, error =>
                {
                    error.LogAsync().Forget();
                    OutputLog.Info("Copilot", "Copilot activity could not be followed: " + error.Message);
                });
                // Every session change redraws the lists, and the redraw also refreshes the chat
                // flags on the recent projects.
                _copilot.Changed += (sender, e) => RefreshDevHub();
                _copilot.StartBackend(backend);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // Any failure here is logged and shown as the status text, not in an error dialog.
                // Cancellation skips this catch and propagates.
                await ex.LogAsync();
                await _getTaskFactory().SwitchToMainThreadAsync(token);
                DevHubStatus = "Copilot sessions are not available in this Visual Studio.";
            }
        }

        /// <summary>
        /// Runs the action on the main thread. If the lifetime token is cancelled before the
        /// switch, the action is skipped and Forget drops the cancellation.
        /// </summary>
        private void DispatchToMainThread(Action action) =>
            _getTaskFactory().RunAsync(async () =>
            {
                await _getTaskFactory().SwitchToMainThreadAsync(_lifetime.Token);
                action();
            }).Task.Forget();

        /// <summary>Hands the current activity, within the scope, to the DevHub lists.</summary>
        private void RefreshDevHub()
        {
            // With no scope every repository passes. A scoped session passes by its repository
            // name or through a recent project in its workspace.
            bool InScope(RemoteRepoIdentifier repository) => _scope == null || _scope.Equals(repository);
            DevHub.UpdateRepositoryActivity(
                _pullRequests.Where(pr => InScope(pr.RepoIdentifier)).ToArray(),
                _issues.Where(issue => InScope(issue.RepoIdentifier)).ToArray(),
                _builds.Where(build => InScope(build.RepoIdentifier)).ToArray(),
                CopilotSessions.Where(session => _scope == null || IsInScope(session)).ToArray(),
                _sortOrder, includeCompleted: false);
            DevHub.TrySelectInitialFilter();
            UpdateCopilotChatFlags();
            // Rescheduling on every refresh keeps the timer aimed at the nearest expiry after pins
            // or snoozes change.
            ScheduleSnoozeExpiry();
        }

        /// <summary>A session of the scoped repository, by its name or by the recent project it works in.</summary>
        private bool IsInScope(CopilotActivitySession session) =>
            string.Equals(session.Repository, _scope.DisplayName, StringComparison.OrdinalIgnoreCase) ||
            _recentItems.Any(item => session.MatchesWorkspace(item.Folder) && _scope.Equals(RemoteRepoIdentifier.TryParse(item.RemoteUrl)));

        /// <summary>Shows a snoozed item again when its snooze ends.</summary>
        private void ScheduleSnoozeExpiry()
        {
            // Cancels any earlier wait before a new one is planned.
            _snoozeTimer?.Cancel();
            var now = _utcNow();
            // No pending expiry, or an already cancelled lifetime, leaves no timer running.
            if (!(_preferences.NextExpiry(now) is DateTime expiry) || _lifetime.IsCancellationRequested) return;
            // Linked to the lifetime, so closing the view model also ends the wait.
            var timer = _snoozeTimer = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _getTaskFactory().RunAsync(async () =>
            {
                // A long snooze is checked daily, since Task.Delay takes at most about 24 days.
                await Task.Delay(expiry - now < TimeSpan.FromDays(1) ? expiry - now : TimeSpan.FromDays(1), timer.Token);
                // After a one-day step, if the expiry is still ahead, RefreshDevHub finds nothing
                // due and schedules the next step. For an expiry three days away, the wait is one
                // day, then one day again, then the rest. A cancelled wait throws, and Forget
                // drops it.
                await _getTaskFactory().SwitchToMainThreadAsync(timer.Token);
                RefreshDevHub();
            }).Task.Forget();
        }

        /// <summary>Makes the item the subject of the DevHub item menu.</summary>
        internal void SetDevHubMenu(DevHubWorkItem item)
        {
            // Current is a single static slot, so each right-click replaces the subject. The
            // menu's commands pass their command id to ExecuteActionAsync.
            DevHubWorkItemMenu.Current = new DevHubWorkItemMenu
            {
                Item = item,
                IsScoped = _scope != null,
                CopilotSessionId = item.CopilotSessionId,
                ExecuteActionAsync = id => ExecuteDevHubActionAsync(id, item)
            };
        }

        /// <summary>The card's own action: open the session, the pull request or the web page.</summary>
        internal Task OpenDevHubItemAsync(DevHubWorkItem item) =>
            ExecuteDevHubActionAsync(item.IsCopilot ? PackageIds.DevHubFixWithCopilot : item.IsPullRequest ? PackageIds.DevHubReviewInVisualStudio : PackageIds.DevHubOpenInBrowser,
                item);

        private async Task ExecuteDevHubActionAsync(int id, DevHubWorkItem item)
        {
            try
            {
                // Read once, so a pin or snooze and the save that follows it use the same time.
                var now = _utcNow();
                switch (id)
                {
                    case PackageIds.DevHubOpenInBrowser: _openUrl(item.WebUrl); break;
                    case PackageIds.DevHubCopyUrl: _setClipboardText(item.WebUrl); break;
                    case PackageIds.DevHubScopeToRepo: SetScope(item.RepoIdentifier); break;
                    case PackageIds.DevHubShowAllRepos: SetScope(null); break;
                    // Pull requests are opened by their web address.
                    case PackageIds.DevHubReviewInVisualStudio: await _openPullRequestAsync(item.WebUrl); break;
                    // A session with an id is reopened through the navigator. Without an id, the
                    // Fix action falls through to starting a new chat with a prompt built from the
                    // item.
                    case PackageIds.DevHubFixWithCopilot when item.CopilotSessionId != null:
                        // Throws into the catch below when no backend was started, so the user
                        // sees the reason.
                        var copilot = _copilot ?? throw new InvalidOperationException("Copilot activity is not connected.");
                        copilot.OpenSession(CopilotHarnessHost.FindNavigator(_getNavigatorRegistry()), item.CopilotSessionId);
                        break;
                    case PackageIds.DevHubFixWithCopilot:
                    case PackageIds.DevHubNewCopilotChat:
                        // The chat starts in an existing recent project of the same repository, or
                        // otherwise in the user's profile folder.
                        _startCopilotChat(FindWorkspaceFolder(item.RepoIdentifier), CopilotWorkItemPrompt.Build(item));
                        break;
                    case PackageIds.DevHubRequestCopilotReview:
                        await _requestCopilotReviewAsync(item.WebUrl, _lifetime.Token);
                        OutputLog.Info("DevHub", "Copilot review requested for " + item.WebUrl + ".");
                        break;
                    case PackageIds.DevHubPinItem: _preferences.SetPinned(item, !item.IsPinned, now); await SavePreferencesAsync(now); break;
                    // Works as a toggle. A snoozed item gets null, which clears the snooze; any
                    // other item is hidden for one hour, for example from 10:00 UTC until 11:00
                    // UTC.
                    case PackageIds.DevHubSnoozeItem: _preferences.Snooze(item, item.IsSnoozed ? (DateTime?)null : now.AddHours(1), now); await SavePreferencesAsync(now); break;
                    // Always sets a new expiry one day ahead, even when the item is already
                    // snoozed.
                    case PackageIds.DevHubSnoozeItemDay: _preferences.Snooze(item, now.AddDays(1), now); await SavePreferencesAsync(now); break;
                    // Unknown ids reach the catch and are shown like any other failure.
                    default: throw new ArgumentOutOfRangeException(nameof(id));
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a cancelled review request, is logged and shown instead
                // of being thrown back to the menu.
                await ex.LogAsync();
                await _showErrorAsync("The DevHub action could not be completed. " + ex.Message);
            }
        }

        private void SetScope(RemoteRepoIdentifier repository)
        {
            _scope = repository;
            // DevHubScope is computed from _scope and has no setter of its own, so its change
            // notice is raised here by hand.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(DevHubScope)));
            RefreshDevHub();
        }

        private async Task SavePreferencesAsync(DateTime now)
        {
            var options = await _getOptionsAsync();
            // The whole preference set is written back with the same time as the change. After the
            // save, the lists are redrawn on the main thread so the new pins and snoozes show.
            options.DevHubItemPreferences = _preferences.ToJson(now);
            await _saveOptionsAsync(options);
            await _getTaskFactory().SwitchToMainThreadAsync(_lifetime.Token);
            RefreshDevHub();
        }
    }
}
