/*
 * Starts one cache-only DevHub dashboard read when it is constructed, so the first caller of
 * LoadAsync reuses that read instead of asking the service again. The constructor links a private
 * token source to the caller's token and runs the read on a background thread through the
 * JoinableTaskFactory, reporting one progress step. LoadAsync gives the startup task only to its
 * first caller. Later callers, and a first caller whose startup read was cancelled by this object,
 * fall through to the supplied reload delegate.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using StartScreen.Models;
using StartScreen.Models.DevHub;
using StartScreen.Services.DevHub;

namespace StartScreen.ToolWindows
{
  /// <summary>
  /// Coordinates the one main-window DevHub load so
  /// startup cached paint and visible tab activation do not issue duplicate provider requests.
  /// Startup registers cached-only load; the first DevHub tab activation consumes it.
  /// </summary>
  sealed class DevHubStartupLoad : IDisposable
  {
    /// <summary>
    /// Linked to the constructor's token, so cancelling either that token or this source stops the
    /// startup read.
    /// </summary>
    readonly CancellationTokenSource _cancellation;
    /// <summary>
    /// Stays 0 until LoadAsync first runs, then becomes 1. It is an int so that
    /// Interlocked.Exchange can claim it atomically.
    /// </summary>
    int _isConsumed;
    bool _isDisposed;

    internal DevHubStartupLoad(
      DevHubService service,
      JoinableTaskFactory taskFactory,
      CancellationToken cancellationToken,
      BackgroundProgress backgroundProgress,
      IProgress<DevHubDashboard>? progress)
    {
      Service = service;
      _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

      CancellationToken startupToken = _cancellation.Token;
      LoadTask = taskFactory.RunAsync(async () =>
      {
        await TaskScheduler.Default;

        using BackgroundProgress.Operation operation =
          backgroundProgress.Start(1, "Reading cached activity...");

        return await service.LoadFromCacheAsync(
          startupToken,
          session: null,
          progress: progress,
          progressOperation: operation,
          startupProgressOperation: operation);
      });
    }

    internal DevHubService Service { get; }

    internal JoinableTask<DevHubDashboard> LoadTask { get; }

    /// <summary>
    /// Gives the first explicit tab activation reuse of the startup load.
    /// </summary>
    internal async Task<DevHubDashboard> LoadAsync(
      CancellationToken cancellationToken,
      Func<Task<DevHubDashboard>> reload)
    {
      cancellationToken.ThrowIfCancellationRequested();

      // Only the call that swaps 0 to 1 awaits the startup task. Concurrent or later calls read 1
      // and go straight to reload.
      if (Interlocked.Exchange(ref _isConsumed, 1) == 0)
      {
        try
        {
          await LoadTask;
          cancellationToken.ThrowIfCancellationRequested();
          return Service.CurrentDashboard;
        }
        catch (OperationCanceledException ex)
        when (!cancellationToken.IsCancellationRequested
          && _cancellation.IsCancellationRequested)
        {
          // Reached only when the startup read was cancelled through the linked source while this
          // caller's token is still live. The cancellation is logged and the caller falls through
          // to a fresh reload. Other exceptions propagate to the caller.
          await ex.LogAsync();
        }
      }

      cancellationToken.ThrowIfCancellationRequested();
      return await reload();
    }

    internal void Cancel()
    {
      // Skips cancelling once Dispose has released the source.
      if (!_isDisposed)
      {
        _cancellation.Cancel();
      }
    }

    public void Dispose()
    {
      if (_isDisposed)
      {
        return;
      }

      // Cancels before disposing so a still-running startup read stops. The flag is set afterward
      // so that this Cancel call is not skipped.
      Cancel();
      _isDisposed = true;
      _cancellation.Dispose();
    }
  }
}
