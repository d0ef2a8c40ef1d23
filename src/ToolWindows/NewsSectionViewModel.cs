/*
 * Drives a news section that shows cached posts first, then refreshes feeds in the background and
 * merges the results into one master list. The master list is split into a pinned collection and a
 * capped unpinned collection for binding. Pins and the "last seen" time are stored through the
 * options delegates. Every piece of work runs under a linked token built from the current work
 * source, the lifetime token and the caller's token, so Cancel, Activate and Dispose control all
 * loads and refreshes together. Each load or refresh ends by updating the status text and
 * RefreshState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using StartScreen.Helpers;
using StartScreen.Models;
using StartScreen.Services;

namespace StartScreen.ToolWindows
{
    internal sealed class NewsSectionViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Master list in feed order; NewsPosts and PinnedNewsPosts are always rebuilt from it and
        /// never edited directly.
        /// </summary>
        private readonly List<NewsPost> _allNewsPosts = new List<NewsPost>();
        /// <summary>
        /// These delegates let the constructor swap in other services; each one falls back to the
        /// real service when its argument is null.
        /// </summary>
        private readonly Func<CancellationToken> _getLifetimeToken;
        private readonly Func<JoinableTaskFactory> _getTaskFactory;
        private readonly Func<CancellationToken, Task<List<NewsPost>>> _getCachedPostsAsync;
        private readonly Func<bool, CancellationToken, Task<FeedRefreshResult>> _downloadAsync;
        private readonly Func<bool> _isCacheStale;
        private readonly Func<Task<Options>> _getOptionsAsync;
        private readonly Func<Options, Task> _saveOptionsAsync;
        /// <summary>
        /// Guards _workCancellation and _isDisposed so that Cancel, Activate, Dispose and token
        /// creation do not interleave.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Source of the refresh in flight; a new RefreshAsync cancels it so that only the latest
        /// refresh applies its results.
        /// </summary>
        private CancellationTokenSource _refreshCancellation;
        /// <summary>
        /// Every work token is linked to this source; Cancel trips it and Activate replaces it once
        /// it has been cancelled.
        /// </summary>
        private CancellationTokenSource _workCancellation = new();
        private bool _isDisposed;
        private bool _isRefreshingNews;
        private bool _isNewsUnavailable;
        private bool _hasNewBlogs;
        private string _lastNewsRefreshText;
        /// <summary>
        /// The unpinned list holds ten posts per column, so the default shows 20.
        /// </summary>
        private int _newsColumnCount = 2;

        public ObservableCollection<NewsPost> NewsPosts { get; } = new();
        public ObservableCollection<NewsPost> PinnedNewsPosts { get; } = new();
        internal SectionRefreshState RefreshState { get; } = new();

        internal NewsSectionViewModel(Func<CancellationToken> getLifetimeToken = null, Func<JoinableTaskFactory> getTaskFactory = null,
            Func<CancellationToken, Task<List<NewsPost>>> getCachedPostsAsync = null,
            Func<bool, CancellationToken, Task<FeedRefreshResult>> downloadAsync = null, Func<bool> isCacheStale = null,
            Func<Task<Options>> getOptionsAsync = null, Func<Options, Task> saveOptionsAsync = null)
        {
            _getLifetimeToken = getLifetimeToken ?? (() => CancellationToken.None);
            _getTaskFactory = getTaskFactory ?? (() => StartScreenPackage.BackgroundTaskFactory);
            _getCachedPostsAsync = getCachedPostsAsync ?? FeedService.GetCachedPostsAsync;
            _downloadAsync = downloadAsync ?? DownloadAsync;
            _isCacheStale = isCacheStale ?? FeedService.IsCacheStale;
            _getOptionsAsync = getOptionsAsync ?? Options.GetLiveInstanceAsync;
            _saveOptionsAsync = saveOptionsAsync ?? (options => options.SaveAsync());
        }

        /// <summary>
        /// Also mirrors the flag into RefreshState.IsLoading; writes after disposal are ignored.
        /// </summary>
        public bool IsRefreshingNews { get => _isRefreshingNews; set { if (_isDisposed || _isRefreshingNews == value) return; _isRefreshingNews = value; RefreshState.IsLoading = value; OnPropertyChanged(); } }
        public bool IsNewsUnavailable { get => _isNewsUnavailable; set { if (_isDisposed || _isNewsUnavailable == value) return; _isNewsUnavailable = value; OnPropertyChanged(); } }
        public string LastNewsRefreshText { get => _lastNewsRefreshText; set { if (_isDisposed || _lastNewsRefreshText == value) return; _lastNewsRefreshText = value; OnPropertyChanged(); } }
        /// <summary>
        /// Unlike the other setters this one has no disposal check, but OnPropertyChanged still
        /// suppresses the event after disposal.
        /// </summary>
        public bool HasNewBlogs { get => _hasNewBlogs; private set { if (_hasNewBlogs == value) return; _hasNewBlogs = value; OnPropertyChanged(); } }
        /// <summary>
        /// A new column count changes the unpinned cap, so the collections are rebuilt.
        /// </summary>
        public int NewsColumnCount { get => _newsColumnCount; internal set { if (_isDisposed || _newsColumnCount == value) return; _newsColumnCount = value; OnPropertyChanged(); UpdateNewsCollections(); } }

        internal void UpdateNewsPosts(IReadOnlyList<NewsPost> posts, Options options)
        {
            if (_isDisposed) return;

            // Posts are matched by Url against the current list, and a match is updated in place
            // so bound views keep the same object. Unmatched incoming posts are used as they are,
            // and old posts missing from the input are dropped.
            var merged = posts.Select(post =>
            {
                var existing = _allNewsPosts.FirstOrDefault(item => item.Url == post.Url);
                if (existing == null)
                    return post;

                existing.Title = post.Title;
                existing.Summary = post.Summary;
                existing.PublishDate = post.PublishDate;
                existing.Source = post.Source;
                existing.ToolTip = post.ToolTip;
                existing.HasDescription = post.HasDescription;
                return existing;
            }).ToList();

            _allNewsPosts.Clear();
            _allNewsPosts.AddRange(merged);

            // PinnedArticles is a semicolon-separated URL list compared without case; null counts
            // as empty and empty entries are skipped. For example "a;;B" gives {a, B}, so a post
            // with Url "b" is pinned.
            var pinned = new HashSet<string>((options.PinnedArticles ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            foreach (var post in _allNewsPosts)
                post.IsPinned = pinned.Contains(post.Url);

            UpdateNewsCollections();
            // DateTime.MinValue means blogs were never marked seen, so nothing counts as new.
            // Otherwise any post published after the stored time sets the flag.
            HasNewBlogs = options.LastNewsBlogsSeen != DateTime.MinValue && _allNewsPosts.Any(post => post.PublishDate > options.LastNewsBlogsSeen);
        }

        public async Task MarkBlogsAsSeenAsync()
        {
            if (_isDisposed) return;

            // Cleared before awaiting the options so the indicator disappears at once; the
            // disposal check is repeated after each await.
            HasNewBlogs = false;
            var options = await _getOptionsAsync();
            if (_isDisposed) return;

            options.LastNewsBlogsSeen = DateTime.UtcNow;
            await _saveOptionsAsync(options);
        }

        public async Task ToggleNewsPinAsync(NewsPost post)
        {
            if (_isDisposed || post == null) return;

            // The pin is flipped before saving, and the saved string is rebuilt only from posts in
            // the master list. Pins for URLs not currently loaded are therefore not kept.
            post.IsPinned = !post.IsPinned;

            var options = await _getOptionsAsync();
            if (_isDisposed) return;

            options.PinnedArticles = string.Join(";", _allNewsPosts.Where(item => item.IsPinned).Select(item => item.Url));
            await _saveOptionsAsync(options);
            // The collections move only after the save completes.
            if (!_isDisposed) UpdateNewsCollections();
        }

        internal async Task LoadAsync(CancellationToken cancellationToken)
        {
            // The linked source is disposed when the load ends, whichever path it takes.
            using var work = CreateWorkCancellation(cancellationToken);
            var token = work.Token;

            try
            {
                var cached = await _getCachedPostsAsync(token);
                await UpdateOnUIThreadAsync(cached, token);
                // With no arguments, all state flags are cleared and the current status text is
                // recorded.
                SetRefreshState();
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the status untouched.
                return;
            }
            catch
            {
                ReportFailure();
            }
        }

        internal void RefreshIfStale()
        {
            // Skips the check when work is cancelled or a refresh is already running.
            if (!IsWorkCanceled() && !IsRefreshingNews && _isCacheStale())
                StartRefresh();
        }

        internal void StartRefresh(bool force = false)
        {
            if (IsWorkCanceled() || IsRefreshingNews) return;

            // The token is created before the task is queued, so a Cancel that comes before the
            // task starts is seen by the check inside it.
            var request = CreateWorkCancellation(default);

            // Fire-and-forget: faults are not returned to the caller.
            _getTaskFactory().RunAsync(async () =>
            {
                using (request)
                {
                    if (!request.IsCancellationRequested)
                        await RefreshAsync(force, request.Token);
                }
            }).FileAndForget(nameof(NewsSectionViewModel));
        }

        internal async Task RefreshAsync(bool force, CancellationToken cancellationToken = default)
        {
            if (_isDisposed) return;

            // Newest request wins: any earlier refresh is cancelled before this one is registered.
            _refreshCancellation?.Cancel();
            var request = _refreshCancellation = CreateWorkCancellation(cancellationToken);

            var token = request.Token;
            var factory = _getTaskFactory();

            // The busy flag is raised on the main thread, then the download continues on the
            // thread pool.
            await factory.SwitchToMainThreadAsync(token);
            token.ThrowIfCancellationRequested();
            IsRefreshingNews = true;
            await TaskScheduler.Default;

            try
            {
                token.ThrowIfCancellationRequested();
                var result = await _downloadAsync(force, token);
                token.ThrowIfCancellationRequested();
                await UpdateOnUIThreadAsync(result.Posts, token);
                // Switches back explicitly so the status update runs on the main thread.
                await factory.SwitchToMainThreadAsync(token);
                token.ThrowIfCancellationRequested();
                UpdateNewsRefreshStatus(result);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                // If cancellation arrives here, the OperationCanceledException thrown from this
                // catch leaves the method.
                await factory.SwitchToMainThreadAsync(token);
                token.ThrowIfCancellationRequested();
                ReportFailure();
            }
            finally
            {
                // A cancelled refresh does not clear the flag, because Cancel clears it itself or
                // a newer refresh owns it.
                if (!_isDisposed && !token.IsCancellationRequested)
                    IsRefreshingNews = false;

                // The field is cleared only if it still belongs to this request, since a newer
                // refresh may already have replaced it.
                if (_refreshCancellation?.Token == token)
                    _refreshCancellation = null;
                request.Dispose();
            }
        }

        internal void UpdateNewsRefreshStatus(FeedRefreshResult result)
        {
            if (_isDisposed) return;

            // Content counts as shown if this result brought posts or earlier posts remain in the
            // list.
            var hasDisplayableContent = result.Posts.Count > 0 || _allNewsPosts.Count > 0;
            IsNewsUnavailable = !result.Success && !hasDisplayableContent;

            if (!result.Success)
            {
                // For example, 1 of 3 feeds failing gives "Partially refreshed"; 3 of 3 gives
                // "Refresh failed".
                string prefix = result.FailedFeeds.Count < result.FeedCount ? "Partially refreshed" : "Refresh failed";
                // Named cached feeds are listed first. The generic note appears only when this
                // result brought no posts but older ones are still shown.
                string cache = result.CachedFeeds.Count > 0 ? $" Showing cached content from {string.Join(", ", result.CachedFeeds)}."
                    : hasDisplayableContent && result.Posts.Count == 0 ? " Showing cached content." : string.Empty;
                LastNewsRefreshText = $"{prefix} - unavailable: {string.Join(", ", result.FailedFeeds)}.{cache} Use Refresh to retry.";
            }
            else if (result.FeedCount == 0)
                LastNewsRefreshText = "No news feeds enabled";
            else if (result.CachedFeeds.Count > 0)
                LastNewsRefreshText = $"Showing cached content from {string.Join(", ", result.CachedFeeds)}";
            else
                LastNewsRefreshText = "Updated just now";

            // A success time is recorded only for a live success with at least one feed; a null
            // value leaves the previous timestamp in place.
            SetRefreshState(cached: result.CachedFeeds.Count > 0 || (!result.Success && hasDisplayableContent),
                stale: !result.Success, partial: !result.Success && result.FailedFeeds.Count < result.FeedCount,
                unavailable: IsNewsUnavailable, successfulUtc: result.Success
                && result.FeedCount > 0 && result.CachedFeeds.Count == 0 ? DateTimeOffset.UtcNow : null);
        }

        private void ReportFailure()
        {
            // Used when a load or refresh throws: the feed counts as unavailable only if nothing
            // is left to show.
            IsNewsUnavailable = _allNewsPosts.Count == 0;
            LastNewsRefreshText = IsNewsUnavailable
                ? "Feed unavailable. Use Refresh to retry."
                : "Showing cached content - refresh failed. Use Refresh to retry.";
            SetRefreshState(cached: !IsNewsUnavailable, stale: true, unavailable: IsNewsUnavailable);
        }

        private void SetRefreshState(bool cached = false, bool stale = false, bool partial = false,
            bool unavailable = false, DateTimeOffset? successfulUtc = null)
        {
            // Every call marks the section as refreshed and replaces all flags, so any flag not
            // passed is reset to false.
            RefreshState.HasRefreshed = true;
            RefreshState.IsCached = cached;
            RefreshState.IsStale = stale;
            RefreshState.IsPartial = partial;
            RefreshState.IsUnavailable = unavailable;
            RefreshState.Message = LastNewsRefreshText;
            if (successfulUtc != null)
                RefreshState.LastSuccessfulRefreshUtc = successfulUtc;
            // Logs the status with the article count, then notifies listeners that the shared
            // state object changed.
            OutputLog.Refresh("News", $"{LastNewsRefreshText}; {_allNewsPosts.Count} articles.", RefreshState);
            OnPropertyChanged(nameof(RefreshState));
        }

        private async Task UpdateOnUIThreadAsync(List<NewsPost> posts, CancellationToken token)
        {
            // Options are read before the switch, and the token is checked after it so a cancelled
            // request never touches the collections.
            var options = await _getOptionsAsync();
            await _getTaskFactory().SwitchToMainThreadAsync(token);
            token.ThrowIfCancellationRequested();
            UpdateNewsPosts(posts, options);
        }

        private static async Task<FeedRefreshResult> DownloadAsync(bool force, CancellationToken token) =>
            await FeedService.DownloadFeedsAsync(FeedStore.GetFeeds(), token, force: force);

        /// <summary>
        /// The pinned list has no limit; the unpinned list keeps feed order and takes the first
        /// NewsColumnCount × 10 posts.
        /// </summary>
        private void UpdateNewsCollections()
        {
            CollectionSynchronization.Synchronize(PinnedNewsPosts, _allNewsPosts.Where(post => post.IsPinned).ToList());
            CollectionSynchronization.Synchronize(NewsPosts, _allNewsPosts.Where(post => !post.IsPinned).Take(NewsColumnCount * 10).ToList());
        }

        /// <summary>
        /// After disposal the linked token starts out cancelled, so new work stops at once. The
        /// caller owns the returned source and must dispose it.
        /// </summary>
        private CancellationTokenSource CreateWorkCancellation(CancellationToken token)
        {
            var lifetime = _getLifetimeToken();
            lock (_sync)
            {
                return CancellationTokenSource.CreateLinkedTokenSource(_isDisposed ? new CancellationToken(true) : _workCancellation.Token, lifetime, token);
            }
        }

        private bool IsWorkCanceled()
        {
            var lifetime = _getLifetimeToken();
            lock (_sync)
                return _isDisposed || _workCancellation.IsCancellationRequested || lifetime.IsCancellationRequested;
        }

        /// <summary>
        /// Replaces the work source only when it has been cancelled, so tokens already handed out
        /// stay valid while the section is active.
        /// </summary>
        internal void Activate()
        {
            lock (_sync)
            {
                if (_isDisposed || !_workCancellation.IsCancellationRequested)
                    return;

                _workCancellation.Dispose();
                _workCancellation = new();
            }
        }

        /// <summary>
        /// Cancels every linked token. The refresh source is only dropped here, because
        /// RefreshAsync disposes it in its finally block. The busy flag is cleared outside the
        /// lock.
        /// </summary>
        internal void Cancel()
        {
            lock (_sync)
            {
                if (_isDisposed)
                    return;

                _workCancellation.Cancel();
                _refreshCancellation = null;
            }

            IsRefreshingNews = false;
        }

        /// <summary>
        /// Cancel runs before _isDisposed is set because Cancel returns early once disposed. The
        /// Monitor lock is re-entrant, so the nested lock inside Cancel does not block.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_isDisposed)
                    return;

                Cancel();
                _isDisposed = true;
                _workCancellation.Dispose();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Events stop after disposal, so bindings no longer see changes.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (!_isDisposed)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
