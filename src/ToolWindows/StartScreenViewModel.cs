/*
 * Builds the state the start screen binds to. The constructor fills each service delegate from its
 * argument or from a Visual Studio default, creates the event, news, video and DevHub sections,
 * and subscribes to RecentProjectsStore.Changed. LoadAsync then starts every load at once under
 * one lifetime token. The health, What's New and feedback loads first await their data, then
 * switch to the main thread, and only then set a bound property, which raises PropertyChanged
 * through Set. Dispose undoes the setup: it unsubscribes, cancels the token and disposes the
 * sections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using StartScreen.Helpers;
using StartScreen.Models;
using StartScreen.Services;
using StartScreen.ToolWindows.Controls;

namespace StartScreen.ToolWindows
{
    /// <summary>
    /// Joins the start screen's sections: creates each one, starts its load and holds what the view
    /// binds. Services come in as delegates, so the sections can run without Visual Studio.
    /// </summary>
    internal sealed partial class StartScreenViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// This is the one source of the lifetime token. LoadAsync, RefreshFeedbackAsync and each
        /// section (through the () =&gt; _lifetime.Token delegates) all use it, so the single
        /// Cancel in Dispose stops every pending load and every pending switch to the main thread.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        /// <summary>
        /// Kept as a delegate and called at each use, so the default reads
        /// StartScreenPackage.BackgroundTaskFactory when a load runs rather than when the view
        /// model is built.
        /// </summary>
        private readonly Func<JoinableTaskFactory> _getTaskFactory;
        private readonly Func<CancellationToken, Task<ServiceHealthStatus>> _getHealthAsync;
        private readonly Func<CancellationToken, Task<WhatsNewContent>> _getWhatsNewAsync;
        private readonly Func<CancellationToken, Task<FeedbackSnapshot>> _getCachedFeedbackAsync;
        /// <summary>
        /// The bool is the force flag: false for the first load, true when called from
        /// RefreshFeedbackAsync.
        /// </summary>
        private readonly Func<bool, CancellationToken, Task<FeedbackSnapshot>> _getFeedbackAsync;
        private readonly Func<Task<Options>> _getOptionsAsync;
        private readonly Func<Options, Task> _saveOptionsAsync;
        private ServiceHealthStatus _healthStatus;
        /// <summary>
        /// Starts as an empty array so the view binds to an empty list, not null, until What's New
        /// has loaded.
        /// </summary>
        private IReadOnlyList<WhatsNewArea> _whatsNewAreas = Array.Empty<WhatsNewArea>();
        private string _whatsNewStatus;
        /// <summary>
        /// Null means there is no message to show; ShowFeedbackAsync sets it back to null whenever
        /// tickets exist.
        /// </summary>
        private string _feedbackStatus;

        /// <summary>
        /// Every argument is optional, and a null one falls back to the Visual Studio default, so a
        /// test supplies only the fakes it needs. The order of assignments matters: the option
        /// delegates are set before News and Videos are built so those sections share them, and
        /// _utcNow is set before DevHub takes it.
        /// </summary>
        internal StartScreenViewModel(
            Func<JoinableTaskFactory> getTaskFactory = null,
            ITipProvider tipProvider = null,
            Func<CancellationToken, Task<ServiceHealthStatus>> getHealthAsync = null,
            Func<CancellationToken, Task<WhatsNewContent>> getWhatsNewAsync = null,
            Func<CancellationToken, Task<FeedbackSnapshot>> getCachedFeedbackAsync = null,
            Func<bool, CancellationToken, Task<FeedbackSnapshot>> getFeedbackAsync = null,
            Func<bool, CancellationToken, Task<EventFeedResult>> getEventsAsync = null,
            Func<IReadOnlyList<ConferenceEvent>, CancellationToken, Task<int>> loadEventThumbnailsAsync = null,
            Func<Task<Options>> getOptionsAsync = null,
            Func<Options, Task> saveOptionsAsync = null,
            NewsSectionViewModel news = null,
            VideoSectionViewModel videos = null,
            Func<object> getCopilotBackends = null,
            Func<object> getNavigatorRegistry = null,
            Func<DateTime> utcNow = null,
            Action<string> openUrl = null,
            Action<string> setClipboardText = null,
            Func<string, Task> openPullRequestAsync = null,
            Func<string, CancellationToken, Task> requestCopilotReviewAsync = null,
            Action<string, string> startCopilotChat = null,
            Func<string, Task> showErrorAsync = null,
            Func<string, Task> openPathAsync = null,
            Action<string> openInNewInstance = null,
            Action<string> openContainingFolder = null,
            Action<string, string> openTerminal = null,
            Action<IReadOnlyList<MruItem>, bool> editTags = null,
            MruMetadataCache metadataCache = null,
            GitWorktreeCache worktreeCache = null,
            string visitHistoryFile = null)
        {
            _getTaskFactory = getTaskFactory ?? (() => StartScreenPackage.BackgroundTaskFactory);
            TipOfTheDay = (tipProvider ?? new HardCodedTipProvider()).GetTipOfTheDay();
            _getHealthAsync = getHealthAsync ?? ServiceHealthService.GetStatusAsync;
            // The default reads the WhatsNew folder next to the extension's own assembly, for the
            // current UI culture.
            _getWhatsNewAsync = getWhatsNewAsync ?? (token => WhatsNewService.ReadAsync(
                Path.Combine(Path.GetDirectoryName(typeof(StartScreenViewModel).Assembly.Location), "WhatsNew"), CultureInfo.CurrentUICulture, token));
            _getCachedFeedbackAsync = getCachedFeedbackAsync ?? FeedbackService.Instance.GetCachedTicketsAsync;
            _getFeedbackAsync = getFeedbackAsync ?? FeedbackService.Instance.GetTicketsAsync;
            _getOptionsAsync = getOptionsAsync ?? Options.GetLiveInstanceAsync;
            _saveOptionsAsync = saveOptionsAsync ?? (options => options.SaveAsync());
            // The event delegates go to the section exactly as passed, null included. Unlike news
            // and videos, there is no parameter for supplying a ready-made events section.
            Events = new EventSectionViewModel(() => _lifetime.Token, _getTaskFactory, getEventsAsync, loadEventThumbnailsAsync);
            // A news or video section passed in is used as it is and gets none of the delegates
            // built here.
            News = news ?? new NewsSectionViewModel(() => _lifetime.Token, _getTaskFactory,
                getOptionsAsync: _getOptionsAsync, saveOptionsAsync: _saveOptionsAsync);
            Videos = videos ?? new VideoSectionViewModel(() => _lifetime.Token, _getTaskFactory,
                getOptionsAsync: _getOptionsAsync, saveOptionsAsync: _saveOptionsAsync);
            _getCopilotBackends = getCopilotBackends ?? (() => CopilotHarnessHost.GetExport(CopilotHarnessAdapter.BackendsContract));
            _getNavigatorRegistry = getNavigatorRegistry ?? (() => CopilotHarnessHost.GetExport(CopilotHarnessAdapter.NavigatorRegistryContract));
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _openUrl = openUrl ?? VsCommandService.OpenUrl;
            _setClipboardText = setClipboardText ?? (text => System.Windows.Clipboard.SetText(text));
            _openPullRequestAsync = openPullRequestAsync ?? PullRequestNavigationService.OpenAsync;
            _requestCopilotReviewAsync = requestCopilotReviewAsync ?? CopilotReviewService.Instance.RequestReviewAsync;
            _startCopilotChat = startCopilotChat ?? VsCommandService.StartCopilotChat;
            _showErrorAsync = showErrorAsync ?? (message => Community.VisualStudio.Toolkit.VS.MessageBox.ShowErrorAsync(Vsix.Name, message));
            DevHub = new DevHubActivityViewModel(_utcNow);
            _openPathAsync = openPathAsync ?? VsCommandService.OpenPathAsync;
            _openInNewInstance = openInNewInstance ?? VsCommandService.OpenInNewInstance;
            _openContainingFolder = openContainingFolder ?? VsCommandService.OpenContainingFolder;
            _openTerminal = openTerminal ?? VsCommandService.OpenTerminal;
            _editTags = editTags ?? ((items, remove) => new WorkspaceOrganizationDialog(this, items, remove).ShowModal());
            _metadataCache = metadataCache ?? new MruMetadataCache();
            _worktreeCache = worktreeCache ?? new GitWorktreeCache();
            _visitHistoryFile = visitHistoryFile ?? WorkspaceVisitHistory.DefaultFile;
            // The store's event is static, so it keeps this view model reachable until Dispose
            // removes the handler.
            RecentProjectsStore.Changed += OnRecentProjectsChanged;
        }

        /// <summary>
        /// Read once here, so the tip stays the same while the window is open.
        /// </summary>
        public string TipOfTheDay { get; }

        /// <summary>Null until the status feed has been read.</summary>
        public ServiceHealthStatus HealthStatus { get => _healthStatus; private set => Set(ref _healthStatus, value); }

        public IReadOnlyList<WhatsNewArea> WhatsNewAreas { get => _whatsNewAreas; private set => Set(ref _whatsNewAreas, value); }

        public string WhatsNewStatus { get => _whatsNewStatus; private set => Set(ref _whatsNewStatus, value); }

        /// <summary>
        /// One collection serves for the life of the view model and is changed in place by
        /// ShowFeedbackAsync, so the view's binding never needs replacing.
        /// </summary>
        public ObservableCollection<FeedbackTicket> FeedbackTickets { get; } = new ObservableCollection<FeedbackTicket>();

        public string FeedbackStatus { get => _feedbackStatus; private set => Set(ref _feedbackStatus, value); }

        public EventSectionViewModel Events { get; }

        public NewsSectionViewModel News { get; }

        public VideoSectionViewModel Videos { get; }

        /// <summary>Starts every section; each one reports its own failure and leaves the others alone.</summary>
        internal async Task LoadAsync()
        {
            var token = _lifetime.Token;
            // Task.WhenAll waits for every load to finish and then rethrows if any of them faulted
            // or was cancelled. LoadHealthAsync has no catch, and after Dispose the What's New and
            // feedback filters let cancellation pass, so both kinds of exception reach the caller
            // here.
            await Task.WhenAll(ApplyOptionsDefaultsAsync(), LoadHealthAsync(token), LoadWhatsNewAsync(token),
                LoadFeedbackAsync(false, token), Events.ActivateTabAsync(), LoadNewsAsync(token), LoadVideosAsync(token), LoadDevHubAsync(token), LoadRecentProjectsAsync(token));
        }

        /// <summary>Cached posts first, then a refresh when the cache is due.</summary>
        private async Task LoadNewsAsync(CancellationToken token)
        {
            await News.LoadAsync(token);
            News.RefreshIfStale();
        }

        /// <summary>Cached videos and their pictures first, then a refresh when the cache is due.</summary>
        private async Task LoadVideosAsync(CancellationToken token)
        {
            await Videos.LoadAsync(token);
            // The thumbnail and refresh-state calls that follow run on the main thread, after the
            // cached videos have loaded.
            await _getTaskFactory().SwitchToMainThreadAsync(token);
            Videos.EnsureThumbnailsLoaded();
            // Example: on a first start HasRefreshed is false, so a refresh starts whatever
            // IsStale says; after a refresh has happened, only a stale cache starts another.
            if (!Videos.RefreshState.HasRefreshed || Videos.RefreshState.IsStale)
            {
                Videos.StartRefresh(force: false);
            }
        }

        /// <summary>
        /// Passing true skips the cache read and asks the feedback source for a forced fetch.
        /// </summary>
        internal Task RefreshFeedbackAsync() => LoadFeedbackAsync(true, _lifetime.Token);

        /// <summary>Moves an old default DevHub tab to the work views once, and remembers that it did.</summary>
        private async Task ApplyOptionsDefaultsAsync()
        {
            try
            {
                var options = await _getOptionsAsync();
                // The flag is set before saving, so later starts find it true and skip this block.
                if (!options.HasAppliedOverviewDefault)
                {
                    options.ApplyWorkViewsDefault();
                    options.HasAppliedOverviewDefault = true;
                    await _saveOptionsAsync(options);
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed, so it never fails LoadAsync.
                await ex.LogAsync();
            }
        }

        private async Task LoadHealthAsync(CancellationToken token)
        {
            // With no catch, a failure here leaves HealthStatus null and surfaces through
            // LoadAsync.
            var status = await _getHealthAsync(token);
            // Switching before the assignment makes Set raise PropertyChanged on the main thread
            // for the binding.
            await _getTaskFactory().SwitchToMainThreadAsync(token);
            HealthStatus = status;
        }

        private async Task LoadWhatsNewAsync(CancellationToken token)
        {
            try
            {
                var content = await _getWhatsNewAsync(token);
                await _getTaskFactory().SwitchToMainThreadAsync(token);
                WhatsNewAreas = content.Areas;
                WhatsNewStatus = content.Status;
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                await ex.LogAsync();
                await _getTaskFactory().SwitchToMainThreadAsync(token);
                // The areas are left as they were, which on this first load is the empty array.
                WhatsNewStatus = "What's New could not be loaded. Reopen the Start Screen to retry.";
            }
        }

        /// <summary>Shows cached tickets first, then the refreshed ones.</summary>
        private async Task LoadFeedbackAsync(bool force, CancellationToken token)
        {
            try
            {
                // The pattern also skips a null cache result. With force set to true, the cache is
                // not read at all.
                if (!force && await _getCachedFeedbackAsync(token) is FeedbackSnapshot cached)
                {
                    await ShowFeedbackAsync(cached, token);
                }

                // The fetch always follows, so tickets shown from the cache are replaced by fresh
                // ones. If the fetch throws, the cached tickets stay on screen.
                await ShowFeedbackAsync(await _getFeedbackAsync(force, token), token);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                await ex.LogAsync();
                await _getTaskFactory().SwitchToMainThreadAsync(token);
                // Sign-in errors get their own message; otherwise the text depends on what is
                // already shown. Example: the cache showed four tickets and then the fetch failed,
                // so Count is 4 and the text says earlier tickets are shown. With no cache and a
                // failure, Count is 0 and the text says feedback could not be loaded.
                FeedbackStatus = ex is UnauthorizedAccessException || ex is Azure.Identity.AuthenticationFailedException
                    ? "Sign in to Visual Studio to see the feedback you created or upvoted on Developer Community."
                    : FeedbackTickets.Count == 0
                        ? "Feedback could not be loaded. Use Refresh to retry."
                        : "Feedback could not be refreshed. Showing earlier tickets; use Refresh to retry.";
            }
        }

        private async Task ShowFeedbackAsync(FeedbackSnapshot snapshot, CancellationToken token)
        {
            // The bound ObservableCollection and the status must be changed on the main thread, so
            // the switch comes first.
            await _getTaskFactory().SwitchToMainThreadAsync(token);
            FeedbackTickets.Synchronize(snapshot.Tickets);
            // Null clears any earlier error message once tickets arrive.
            FeedbackStatus = snapshot.Tickets.Count == 0 ? "You have not created or upvoted any feedback yet." : null;
        }

        public void Dispose()
        {
            // The handler is removed first, so no store change reaches a view model that is being
            // torn down. The token is cancelled before the sections are disposed, so their pending
            // work sees cancellation. _copilot is disposed only when it exists.
            RecentProjectsStore.Changed -= OnRecentProjectsChanged;
            _lifetime.Cancel();
            Events.Dispose();
            News.Dispose();
            Videos.Dispose();
            _copilot?.Dispose();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // No event is raised when the value is unchanged. For the list property this uses the
            // default Equals, which for arrays is reference equality, so a new array with the same
            // items still raises the event.
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            // CallerMemberName supplies the property's name, so setting WhatsNewStatus raises
            // PropertyChanged for "WhatsNewStatus".
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
