/*
 * Lets concurrent callers with the same key share one refresh task, run on the thread pool with
 * its own 90-second deadline rather than any caller's token. A completed task is reused until its
 * retry time passes or a caller forces a new one, while a running task is shared even when forced.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

namespace StartScreen.Services
{
    /// <summary>Shares one refresh per key, keeps successful results for a set lifetime and retries failed results after a minute.</summary>
    internal sealed class SharedRefresh<T>
    {
        private sealed class Entry { internal Task<T> Task { get; set; } = null!; internal DateTime RetryUtc { get; set; } }
        private readonly Func<DateTime> _utcNow;
        private readonly TimeSpan _successLifetime;
        private readonly object _gate = new();
        private readonly Dictionary<string, Entry> _entries = new();

        /// <summary>
        /// With the default zero lifetime, a successful result is stale as soon as it completes.
        /// </summary>
        internal SharedRefresh(Func<DateTime>? utcNow = null, TimeSpan successLifetime = default) { _utcNow = utcNow ?? (() => DateTime.UtcNow); _successLifetime = successLifetime; }

        internal async Task<T> RunAsync(string key, bool force, Func<CancellationToken, Task<T>> refresh, Func<T, bool> successful, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Task<T> work;
            lock (_gate)
            {
                if (!_entries.TryGetValue(key, out var entry) || (entry.Task.IsCompleted && (force || _utcNow() >= entry.RetryUtc)))
                {
                    entry = new Entry();
                    _entries[key] = entry;
                    var currentEntry = entry;
                    entry.Task = Task.Run(async () =>
                    {
                        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                        try
                        {
                            var result = await refresh(deadline.Token);
                            // RetryUtc is set before the task completes, so the IsCompleted check
                            // under the lock never sees an unset time; rejected results and
                            // exceptions retry one minute later.
                            lock (_gate) currentEntry.RetryUtc = successful(result) ? _utcNow().Add(_successLifetime) : _utcNow().AddMinutes(1);
                            return result;
                        }
                        catch (Exception ex) { await ex.LogAsync(); lock (_gate) currentEntry.RetryUtc = _utcNow().AddMinutes(1); throw; }
                    });
                    // Removes completed entries other than this key, working from a copied key
                    // list, until 256 remain; running entries are kept, so the count can stay
                    // above 256.
                    if (_entries.Count > 256) foreach (var existing in new List<string>(_entries.Keys)) { if (existing != key && _entries[existing].Task.IsCompleted) _entries.Remove(existing); if (_entries.Count <= 256) break; }
                }
                work = entry.Task;
            }
            // Cancelling only ends this caller's wait; the shared refresh keeps running for the
            // others.
            var result = await work.WithCancellation(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }
    }
}
