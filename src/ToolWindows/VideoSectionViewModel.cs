/*
 * Keeps the video section's full list of fetched videos and shows only the first
 * YouTubeColumnCount × 5 of them in YouTubeVideos. Existing video objects are reused by URL, so
 * thumbnails that are already loaded survive refreshes. Cache reads, downloads, thumbnail loads
 * and options access go through injected delegates that fall back to YouTubeService and Options.
 * Background work is linked to one shared cancellation source, which Cancel trips and Activate
 * replaces, and to the host lifetime token. LoadAsync renders cached content, RefreshAsync
 * downloads and records cached, stale or failed outcomes in RefreshState, and thumbnail loading
 * runs as a single looping task.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using StartScreen.Helpers;
using StartScreen.Models;
using StartScreen.Services;

namespace StartScreen.ToolWindows;

/// <summary>
/// Owns the independently scrolling YouTube surface, its refresh lifecycle,
/// and the copied card collections displayed by its provider’s template.
/// </summary>
internal sealed class VideoSectionViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>Captures services used by the default YouTubeService boundary without exposing them.</summary>
    private readonly Func<CancellationToken> _getLifetimeToken;
    private readonly Func<JoinableTaskFactory> _getTaskFactory;
    private readonly Func<CancellationToken, Task<List<YouTubeVideo>>> _getCachedVideosAsync;
    private readonly Func<bool, CancellationToken, Task<List<YouTubeVideo>>> _downloadAsync;
    private readonly Func<List<YouTubeVideo>, CancellationToken, Task> _loadThumbnailsAsync;
    private readonly Func<bool> _isCacheStale;
    private readonly Func<Task<Options>> _getOptionsAsync;
    private readonly Func<Options, Task> _saveOptionsAsync;

    /// <summary>
    /// Every video from the last update, in service order; YouTubeVideos holds only a leading slice
    /// of it.
    /// </summary>
    private readonly List<YouTubeVideo> _allYouTubeVideos = new List<YouTubeVideo>();
    private readonly object _sync = new object();
    /// <summary>
    /// Shared parent of every linked token made by CreateWorkCancellation; Cancel trips it and
    /// Activate swaps in a fresh one, both under _sync.
    /// </summary>
    private CancellationTokenSource _workCancellation = new CancellationTokenSource();
    /// <summary>
    /// Identifies the refresh that currently owns IsRefreshingYouTube; Cancel nulls it so a
    /// superseded RefreshAsync does not clear the flag in its finally block.
    /// </summary>
    private CancellationTokenSource _refreshCancellation;
    private bool _isDisposed;
    private bool _isRefreshingYouTube;
    private bool _isYouTubeUnavailable;
    private bool _hasNewVideos;
    private string _lastYouTubeRefreshText;
    private int _youTubeColumnCount = 1;
    /// <summary>
    /// Set by the first EnsureThumbnailsLoaded, so later list or column changes keep fetching art
    /// for newly visible cards.
    /// </summary>
    private bool _thumbnailsRequested;
    private bool _thumbnailsEnabled = true;
    private JoinableTask _thumbnailLoadTask;
    /// <summary>
    /// Bumped on each thumbnail request; the running load loop compares it before and after a pass
    /// to decide whether another pass is needed.
    /// </summary>
    private int _thumbnailRequestGeneration;

    public ObservableCollection<YouTubeVideo> YouTubeVideos { get; } = new ObservableCollection<YouTubeVideo>();
    internal SectionRefreshState RefreshState { get; } = new SectionRefreshState();

    /// <summary>Wires production services while keeping their static types out of the unit-test contract.</summary>
    internal VideoSectionViewModel(
        Func<CancellationToken> getLifetimeToken = null,
        Func<JoinableTaskFactory> getTaskFactory = null,
        Func<CancellationToken, Task<List<YouTubeVideo>>> getCachedVideosAsync = null,
        Func<CancellationToken, Task<List<YouTubeVideo>>> downloadAsync = null,
        Func<List<YouTubeVideo>, CancellationToken, Task> loadThumbnailsAsync = null,
        Func<bool> isCacheStale = null,
        Func<Task<Options>> getOptionsAsync = null,
        Func<Options, Task> saveOptionsAsync = null)
    {
        // Without a lifetime token, only the shared work source and caller tokens can cancel work.
        _getLifetimeToken = getLifetimeToken ?? (() => CancellationToken.None);
        _getTaskFactory = getTaskFactory ?? (() => StartScreenPackage.BackgroundTaskFactory);
        _getCachedVideosAsync = getCachedVideosAsync ?? YouTubeService.GetCachedVideosAsync;
        // An injected download delegate receives only the token; the flag RefreshAsync passes as
        // !force is dropped.
        _downloadAsync = downloadAsync == null
            ? YouTubeService.RefreshVideosAsync
            : (_, token) => downloadAsync(token);
        _loadThumbnailsAsync = loadThumbnailsAsync ?? YouTubeService.LoadThumbnailsAsync;
        _isCacheStale = isCacheStale ?? YouTubeService.IsCacheStale;
        _getOptionsAsync = getOptionsAsync ?? Options.GetLiveInstanceAsync;
        _saveOptionsAsync = saveOptionsAsync ?? (options => options.SaveAsync());
    }

    public bool IsRefreshingYouTube
    {
        get => _isRefreshingYouTube;
        set
        {
            if (_isDisposed || _isRefreshingYouTube == value) return;
            _isRefreshingYouTube = value;
            // RefreshState.IsLoading mirrors this flag, so both flip together and neither changes
            // once disposed.
            RefreshState.IsLoading = value;
            OnPropertyChanged();
        }
    }

    public bool IsYouTubeUnavailable
    {
        get => _isYouTubeUnavailable;
        set
        {
            if (_isDisposed || _isYouTubeUnavailable == value) return;
            _isYouTubeUnavailable = value;
            OnPropertyChanged();
        }
    }

    public string LastYouTubeRefreshText
    {
        get => _lastYouTubeRefreshText;
        set
        {
            if (_isDisposed || _lastYouTubeRefreshText == value) return;
            _lastYouTubeRefreshText = value;
            OnPropertyChanged();
        }
    }

    public bool HasNewVideos
    {
        get => _hasNewVideos;
        private set
        {
            // No disposal check here; OnPropertyChanged already suppresses the event after
            // Dispose.
            if (_hasNewVideos == value) return;
            _hasNewVideos = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Replacement row width settled by the host; one when YouTube is hidden.</summary>
    public int YouTubeColumnCount
    {
        get => _youTubeColumnCount;
        internal set
        {
            if (_isDisposed || _youTubeColumnCount == value) return;
            _youTubeColumnCount = value;
            OnPropertyChanged();
            // Widening the row enlarges the visible slice (columns × 5), and newly shown cards
            // need thumbnails if any were requested.
            UpdateYouTubeCollections();
            if (_thumbnailsRequested) EnsureThumbnailsLoaded();
        }
    }

    /// <summary>Preserves existing sidecar state and raises the new-video affordance once.</summary>
    internal void UpdateYouTubeVideos(IReadOnlyList<YouTubeVideo> videos, Options options)
    {
        if (_isDisposed) return;
        var latest = videos.Select(video =>
        {
            // Matching by URL keeps the existing object, and any thumbnail it already loaded, in
            // place of the incoming copy.
            var retained = _allYouTubeVideos.FirstOrDefault(item => item.Url == video.Url);
            if (retained == null) return video;
            retained.Title = video.Title;
            retained.PublishDate = video.PublishDate;
            // A retained image is replaced only when the thumbnail URL changed or nothing was
            // loaded yet, so a refresh returning the same URL without an image keeps the old art.
            if (retained.ThumbnailUrl != video.ThumbnailUrl || retained.Thumbnail == null)
                retained.Thumbnail = video.Thumbnail;
            retained.ThumbnailUrl = video.ThumbnailUrl;
            return retained;
        }).ToList();
        // The list is rebuilt in the incoming order; videos absent from the new batch are dropped.
        _allYouTubeVideos.Clear();
        _allYouTubeVideos.AddRange(latest);
        UpdateYouTubeCollections();
        if (_thumbnailsRequested) EnsureThumbnailsLoaded();
        // MinValue means videos were never marked seen, which shows no marker; with
        // LastNewsVideosSeen at 10:00 and one video published at 11:00, the flag becomes true.
        HasNewVideos = options.LastNewsVideosSeen != DateTime.MinValue &&
            _allYouTubeVideos.Any(video => video.PublishDate > options.LastNewsVideosSeen);
    }

    /// <summary>Clears the new marker only after acknowledging the visible surface.</summary>
    public async Task MarkVideosAsSeenAsync()
    {
        if (_isDisposed) return;
        // The marker clears before the options round trip, so the UI responds immediately.
        HasNewVideos = false;
        var options = await _getOptionsAsync();
        // Disposal can happen during the await, in which case the timestamp is not saved.
        if (_isDisposed) return;
        options.LastNewsVideosSeen = DateTime.UtcNow;
        await _saveOptionsAsync(options);
    }

    /// <summary>Cache-fresh activation: render first and leave network completion to the caller.</summary>
    internal async Task LoadAsync(CancellationToken cancellationToken, bool loadThumbnails = true)
    {
        // The linked source below ends the read if the caller, the shared work source or the host
        // lifetime cancels.
        if (IsWorkCanceled()) return;
        using (var work = CreateWorkCancellation(cancellationToken))
            try
            {
                var videos = await _getCachedVideosAsync(work.Token);
                // The cache read may finish off the UI thread; the visible collection and change
                // events are touched only after switching back.
                await _getTaskFactory().SwitchToMainThreadAsync(work.Token);
                work.Token.ThrowIfCancellationRequested();
                UpdateYouTubeVideos(videos, await _getOptionsAsync());
                SetRefreshState(cached: true, stale: _isCacheStale());
            }
            catch (Exception ex)
            {
                await ex.LogAsync();
                // Cancellations are logged too, but the retry hint is written only when the token
                // was not canceled.
                if (!work.IsCancellationRequested)
                    OutputLog.Info("Videos", "Video cache could not be read. Use Refresh to retry.");
            }
    }

    /// <summary>Renders quickly, loads visible art, then acknowledges only a completed activation.</summary>
    internal async Task ActivateTabAsync()
    {
        // The activation token is linked to the shared work source, so Cancel during activation
        // stops the load and skips the acknowledgement.
        if (IsWorkCanceled()) return;
        using (var activation = CreateWorkCancellation(default))
        {
            // Thumbnail loading starts before the cache read; cards that LoadAsync adds later
            // request thumbnails again, so they get them too.
            EnsureThumbnailsLoaded();
            // LoadAsync swallows its own read failures, so only cancellation keeps the videos from
            // being marked seen here.
            await LoadAsync(activation.Token);
            if (!activation.IsCancellationRequested) await MarkVideosAsSeenAsync();
        }
    }

    /// <summary>Loads only first-screen visible thumbnails and never waits on the whole list or network.</summary>
    internal void EnsureThumbnailsLoaded()
    {
        // The counter is bumped even when a load is already running, which gives a request made
        // mid-pass a follow-up pass instead of a second task.
        _thumbnailsRequested = true;
        _thumbnailsEnabled = true;
        _thumbnailRequestGeneration++;
        // At most one thumbnail task runs at a time; a request arriving while it runs is picked up
        // by its loop.
        if (IsWorkCanceled() || _thumbnailLoadTask?.IsCompleted == false) return;
        _thumbnailLoadTask = _getTaskFactory().RunAsync(async () =>
        {
            using (var work = CreateWorkCancellation(default))
                try
                {
                    int generation;
                    do
                    {
                        // Example: the pass starts at generation 3 and a column change during the
                        // load bumps it to 4, so the loop runs again for the newly visible cards.
                        generation = _thumbnailRequestGeneration;
                        await LoadVisibleThumbnailsAsync(work.Token);
                        await _getTaskFactory().SwitchToMainThreadAsync(work.Token);
                    }
                    while (generation != _thumbnailRequestGeneration);
                }
                catch (Exception ex)
                {
                    await ex.LogAsync();
                    // Activation remains usable with placeholders; do not fail/cache the section.
                    if (!work.IsCancellationRequested)
                        OutputLog.Info("Videos", "Some video thumbnails could not be loaded. Select Videos again to retry.");
                }
        });
        _thumbnailLoadTask.Task.Forget();
    }
    private async Task LoadVisibleThumbnailsAsync(CancellationToken token)
    {
        // Reading the ObservableCollection must occur on the main thread.
        await _getTaskFactory().SwitchToMainThreadAsync(token);
        // Only cards in the visible slice that still lack an image are fetched; hidden cards wait
        // until they become visible, and an empty result skips the service call.
        var visibleMissing = YouTubeVideos.Where(video => video.Thumbnail == null).ToList();
        if (visibleMissing.Count > 0)
            await _loadThumbnailsAsync(visibleMissing, token);
    }

    /// <summary>Manual refresh ignores cache TTL and logs captured cached/offline/failed categories.</summary>
    internal void StartRefresh(bool force = true)
    {
        if (IsWorkCanceled() || IsRefreshingYouTube) return;
        // The token source is made before scheduling, so a Cancel issued before the task starts is
        // already observed; the task disposes it.
        var request = CreateWorkCancellation(default);
        _getTaskFactory().RunAsync(async () =>
        {
            using (request)
                if (!request.IsCancellationRequested)
                    await RefreshAsync(request.Token, force);
        }).FileAndForget(nameof(VideoSectionViewModel));
    }

    /// <summary>Preserves the last sidecar and logs every captured offline/cache/stale outcome.</summary>
    internal async Task RefreshAsync(CancellationToken cancellationToken = default, bool force = true)
    {
        // IsRefreshingYouTube doubles as the guard against overlapping refreshes.
        if (IsWorkCanceled() || IsRefreshingYouTube) return;
        using (var request = CreateWorkCancellation(cancellationToken))
            try
            {
                // Recording the request lets the finally block tell whether this refresh still
                // owns the loading flag after a Cancel.
                using (_refreshCancellation = request)
                {
                    IsRefreshingYouTube = true;
                    IsYouTubeUnavailable = false;
                    LastYouTubeRefreshText = "";
                    var hasCachedVideos = (await _getCachedVideosAsync(request.Token)).Count > 0;
                    // Example: with force false and a fresh cache holding 12 videos, cached state
                    // with the last recorded refresh time is reported before the download begins.
                    var cacheShownBeforeDownload = !force && !_isCacheStale() && hasCachedVideos;
                    if (cacheShownBeforeDownload)
                        SetRefreshState(cached: true, stale: false,
                            successfulUtc: Options.CurrentRefresh?.YouTube);
                    var videos = await _downloadAsync(!force, request.Token);
                    // YouTubeService returns cached/placeholder content for offline,
                    // transient network, or file-system failures.
                    var cacheShown = cacheShownBeforeDownload || ReferenceEquals(videos,
                        await _getCachedVideosAsync(request.Token));
                    // When the cache was not shown up front, a stale cache after the download also
                    // counts as cached content being shown.
                    if (!cacheShownBeforeDownload) cacheShown = cacheShown || _isCacheStale();
                    // Returning here still runs the finally block, which resets the loading flag
                    // if this request still owns it.
                    if (request.IsCancellationRequested) return;
                    await UpdateOnUIThreadAsync(videos, request.Token);
                    var stale = _isCacheStale();
                    // A stale result, with no cache before the download but cached content shown,
                    // starts one more cache read in the background without waiting for it.
                    if (stale && !hasCachedVideos && cacheShown)
                        _getTaskFactory().RunAsync(() => _getCachedVideosAsync(default)).FileAndForget(nameof(VideoSectionViewModel));
                    LastYouTubeRefreshText = stale ? "Unable to refresh content. Showing cached content." :
                        force ? "" : "News is up to date.";
                    // Cached is true only when the download and a second cache read return the
                    // very same list instance; the last successful time is passed only when the
                    // cache is not stale.
                    SetRefreshState(cached: ReferenceEquals(videos, await _getCachedVideosAsync(request.Token)),
                        stale: stale,
                        successfulUtc: stale ? null : Options.CurrentRefresh?.YouTube);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                // Cancellation was rethrown to the caller above; other failures fall back to
                // cached or unavailable state unless the request was canceled meanwhile.
                if (!request.IsCancellationRequested) ReportFailure();
            }
            finally { if (ReferenceEquals(_refreshCancellation, request)) IsRefreshingYouTube = false; }
    }

    private void ReportFailure()
    {
        // Unavailable only when no videos at all are held; otherwise the shown cards stay and are
        // labelled as stale cached content.
        IsYouTubeUnavailable = _allYouTubeVideos.Count == 0;
        LastYouTubeRefreshText = IsYouTubeUnavailable ? "Feed unavailable. Use Refresh to retry." :
            "Showing cached content - refresh failed. Use Refresh to retry.";
        SetRefreshState(cached: !IsYouTubeUnavailable, stale: true,
            unavailable: IsYouTubeUnavailable);
    }

    private void SetRefreshState(bool cached = false, bool stale = false,
        bool unavailable = false, DateTimeOffset? successfulUtc = null)
    {
        // The message is copied from LastYouTubeRefreshText, so callers set the text before
        // calling.
        RefreshState.HasRefreshed = true;
        RefreshState.IsCached = cached;
        RefreshState.IsStale = stale;
        RefreshState.IsPartial = false;
        RefreshState.IsUnavailable = unavailable;
        RefreshState.Message = LastYouTubeRefreshText;
        // A null time leaves the earlier successful refresh time in place, so failures and stale
        // results keep the last good timestamp.
        if (successfulUtc.HasValue) RefreshState.LastSuccessfulRefreshUtc = successfulUtc;
        OutputLog.Refresh("Videos",
            $"{LastYouTubeRefreshText}; {_allYouTubeVideos.Count} videos.", RefreshState);
        OnPropertyChanged(nameof(RefreshState));
    }

    private async Task UpdateOnUIThreadAsync(List<YouTubeVideo> videos, CancellationToken token)
    {
        // Options are fetched before the thread switch; a cancellation after switching throws
        // instead of touching the collection.
        var options = await _getOptionsAsync();
        await _getTaskFactory().SwitchToMainThreadAsync(token);
        token.ThrowIfCancellationRequested();
        UpdateYouTubeVideos(videos, options);
    }

    /// <summary>Reuses visible cards by URL and keeps hidden existing cards reachable by scroll.</summary>
    private void UpdateYouTubeCollections()
    {
        // Example: three columns show the first 15 videos; the rest stay in _allYouTubeVideos.
        CollectionSynchronization.Synchronize(YouTubeVideos,
            _allYouTubeVideos.Take(YouTubeColumnCount * 5).ToList());
    }

    private CancellationTokenSource CreateWorkCancellation(CancellationToken token)
    {
        // The lifetime token is read outside the lock; once disposed, an already-canceled token
        // makes the returned source canceled at once instead of linking the disposed shared
        // source. Callers own and dispose the result.
        var lifetime = _getLifetimeToken();
        lock (_sync)
            return CancellationTokenSource.CreateLinkedTokenSource(_isDisposed ? new CancellationToken(true) : _workCancellation.Token, lifetime, token);
    }

    private bool IsWorkCanceled()
    {
        var lifetime = _getLifetimeToken();
        lock (_sync) return _isDisposed || _workCancellation.IsCancellationRequested || lifetime.IsCancellationRequested;
    }

    internal void Activate()
    {
        lock (_sync)
        {
            // A source that is not canceled is kept, so tokens already linked to it stay valid.
            if (_isDisposed || !_workCancellation.IsCancellationRequested) return;
            _workCancellation.Dispose();
            _workCancellation = new CancellationTokenSource();
        }
    }

    /// <summary>Revokes all fire-and-forget downloads and type writes. Visibility timing remains host-owned.</summary>
    internal void Cancel()
    {
        lock (_sync)
        {
            if (_isDisposed) return;
            // Canceling the shared source cancels every token linked from it, including a running
            // refresh and the thumbnail loop.
            _workCancellation.Cancel();
            _refreshCancellation = null;
        }
        IsRefreshingYouTube = false;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_isDisposed) return;
            // Cancel runs before _isDisposed is set because the IsRefreshingYouTube setter ignores
            // changes once disposed; the same thread re-enters the lock.
            Cancel();
            _isDisposed = true;
            _workCancellation.Dispose();
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        // Suppresses all notifications after Dispose, including those from work still completing.
        if (!_isDisposed) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
