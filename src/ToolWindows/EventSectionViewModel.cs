using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using StartScreen.Helpers;
using StartScreen.Models;
using StartScreen.Services;

namespace StartScreen.ToolWindows
{
  /// <summary>
  /// Owns Events view state without retaining the tool window, while shell-bound
  /// cancellation and refresh dependencies remain injectable for tests.
  /// </summary>
  sealed class EventSectionViewModel : INotifyPropertyChanged, IDisposable
  {
    readonly Func<CancellationToken> _getLifetimeToken;
    readonly Func<JoinableTaskFactory> _getTaskFactory;
    readonly Func<bool, CancellationToken, Task<EventFeedResult>> _getEventsAsync;
    readonly Func<IReadOnlyList<ConferenceEvent>, CancellationToken, Task<int>> _loadThumbnailsAsync;
    CancellationTokenSource? _request;
    bool _isDisposed;
    bool _isRefreshingEvents;
    string? _eventsStatus;

    /// <summary>
    /// The currently rendered event rows. Callers must marshal access to the UI thread.
    /// </summary>
    public ObservableCollection<ConferenceEvent> Events { get; } = new();

    /// <summary>
    /// The outcome of the most recent attempted refresh. Callers must marshal
    /// access to the UI thread.
    /// </summary>
    internal SectionRefreshState RefreshState { get; } = new();

    internal EventSectionViewModel(
      Func<CancellationToken>? getLifetimeToken = null,
      Func<JoinableTaskFactory>? getTaskFactory = null,
      Func<bool, CancellationToken, Task<EventFeedResult>>? getEventsAsync = null,
      Func<IReadOnlyList<ConferenceEvent>, CancellationToken, Task<int>>? loadThumbnailsAsync = null)
    {
      // Each default binds to a package or service singleton. Tests pass their own delegates
      // instead.
      _getLifetimeToken = getLifetimeToken ?? (() => CancellationToken.None);
      _getTaskFactory = getTaskFactory ?? (() => StartScreenPackage.BackgroundTaskFactory);
      _getEventsAsync = getEventsAsync ?? EventService.Instance.GetAsync;
      _loadThumbnailsAsync = loadThumbnailsAsync ?? EventService.Instance.LoadThumbnailsAsync;
    }

    /// <summary>
    /// Indicates whether the main thread is currently refreshing events.
    /// Callers must marshal access to the UI thread.
    /// </summary>
    public bool IsRefreshingEvents => _isRefreshingEvents;

    /// <summary>
    /// The current status message for the events section, or null if no status is shown.
    /// Callers must marshal access to the UI thread.
    /// </summary>
    public string? EventsStatus => _eventsStatus;

    /// <summary>
    /// Loads or refreshes Events on the UI thread and marshals every state
    /// mutation back afterward. Disposal cancels the request.
    /// </summary>
    internal async Task ActivateTabAsync(bool force = false)
    {
      if (_isDisposed)
      {
        return;
      }

      JoinableTaskFactory factory = _getTaskFactory();
      CancellationToken lifetime = _getLifetimeToken();
      if (_isDisposed || lifetime.IsCancellationRequested)
      {
        return;
      }

      // Re-check after switching to the main thread so UI state is not
      // changed after the view model was disposed or a request is already running.
      await factory.SwitchToMainThreadAsync(lifetime);

      // A non-null _request means a refresh is in flight. Another activation returns without
      // queueing, even with force set.
      if (_isDisposed || _request != null)
      {
        return;
      }

      using CancellationTokenSource request = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
      _request = request;
      _isRefreshingEvents = true;
      RefreshState.IsLoading = true;
      OnPropertyChanged(nameof(IsRefreshingEvents));
      SetStatus(null);

      try
      {
        EventFeedResult result = await _getEventsAsync(force, request.Token);

        // The feed call may resume off the main thread. Switching with the request token throws
        // once the request is cancelled, so a result that is no longer wanted is never applied.
        await factory.SwitchToMainThreadAsync(request.Token);
        request.Token.ThrowIfCancellationRequested();
        Events.Synchronize(result.Events);
        RefreshState.HasRefreshed = true;
        RefreshState.IsCached = result.IsCached;
        RefreshState.IsStale = result.IsStale;
        RefreshState.IsUnavailable = result.IsUnavailable;
        // Cleared on every success and set again below only when thumbnails fail.
        RefreshState.IsPartial = false;
        RefreshState.LastSuccessfulRefreshUtc = result.LastSuccessfulRefreshUtc;
        SetStatus(result.Message);

        // Rows and status are published before thumbnails load, so the list shows while images are
        // still being fetched.
        int failures = await _loadThumbnailsAsync(result.Events, request.Token);

        await factory.SwitchToMainThreadAsync(request.Token);
        request.Token.ThrowIfCancellationRequested();

        if (failures > 0)
        {
          RefreshState.IsPartial = true;
          // TrimStart drops the leading space when the feed message is null or empty.
          SetStatus((result.Message + " Some event thumbnails could not be cached or loaded.")
            .TrimStart());
        }

        OutputLog.Refresh("Events", EventsStatus ?? "Events loaded.", RefreshState);
      }
      catch (Exception ex)
      {
        await ex.LogAsync();

        // None is used so the error branch still reaches the main thread after the request token
        // was cancelled. The check below then skips it.
        await factory.SwitchToMainThreadAsync(CancellationToken.None);

        // A cancelled or disposed request is not reported as a failure. Existing rows stay, and
        // the section counts as unavailable only when nothing is shown.
        if (!request.IsCancellationRequested && !_isDisposed)
        {
          RefreshState.HasRefreshed = true;
          RefreshState.IsStale = true;
          RefreshState.IsUnavailable = Events.Count == 0;
          SetStatus("Events could not be updated. Select Events again or use Refresh to retry.");
        }
      }
      finally
      {
        await factory.SwitchToMainThreadAsync(CancellationToken.None);

        // Cancel may have cleared _request, and a newer activation may own it now. Only the
        // request that is still current resets the loading state.
        if (ReferenceEquals(_request, request))
        {
          _request = null;
          _isRefreshingEvents = false;
          RefreshState.IsLoading = false;
          OnPropertyChanged(nameof(IsRefreshingEvents));
          OnPropertyChanged(nameof(RefreshState));
        }
      }
    }

    internal void Cancel()
    {
      // When idle this returns without raising property changes.
      if (_request == null && !_isRefreshingEvents)
      {
        return;
      }

      _request?.Cancel();
      _request = null;
      _isRefreshingEvents = false;
      RefreshState.IsLoading = false;
      OnPropertyChanged(nameof(IsRefreshingEvents));
    }

    /// <summary>
    /// Sets the text shown in the status line above the Events list. Pass null
    /// to leave the line blank.
    /// </summary>
    private void SetStatus(string? status)
    {
      _eventsStatus = status;
      RefreshState.Message = status;
      OnPropertyChanged(nameof(EventsStatus));
      OnPropertyChanged(nameof(RefreshState));
    }

    public void Dispose()
    {
      Cancel();
      // Set after Cancel so its IsRefreshingEvents notification still fires. OnPropertyChanged
      // stays silent after this.
      _isDisposed = true;
    }

    /// <summary>
    /// Raised when a bound property changes. Invokers must call
    /// OnPropertyChanged(propertyName) so the binding can refresh. Callers must
    /// marshal access to the UI thread.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises <see cref="PropertyChanged"/> so bound UI elements refresh.
    /// </summary>
    /// <param name="propertyName">Name of the property that changed.</param>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
      if (!_isDisposed)
      {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
