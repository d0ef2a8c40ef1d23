/*
 * Caches repository summaries under a key built from the repository's identity and the current
 * account scope, so concurrent callers for the same key share one fetch task. GetSummaryAsync
 * prunes expired entries under the lock and, when no entry exists, starts FetchEntryAsync in the
 * background; each caller can stop waiting without cancelling the shared task. FetchEntryAsync
 * stores a result under the lock, or removes the entry on failure so the next call retries.
 * FetchAsync throttles fetches with a semaphore and a 60-second deadline. Every change to the
 * dictionary and the pending set is made while holding _gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using StartScreen.Models.DevHub;
using StartScreen.Services.DevHub.Providers;

namespace StartScreen.Services.DevHub
{
    /// <summary>Bounded, cancellable repository-summary cache with one in-flight request per repository and account.</summary>
    internal sealed class DevHubRepoSummaryService
    {
        /// <summary>
        /// One fetch attempt: its shared task, its stored result and a token source linked to
        /// shutdown. Either CancelPendingRequests or FetchEntryAsync takes Cancellation and sets it
        /// to null under the lock, so only one of them cancels or disposes it. LifetimeToken is
        /// captured at construction and stays readable after Cancellation is cleared.
        /// </summary>
        private sealed class CacheEntry
        {
            internal CacheEntry(CancellationToken shutdownToken)
            {
                Cancellation = CancellationTokenSource.CreateLinkedTokenSource(shutdownToken);
                LifetimeToken = Cancellation.Token;
            }

            internal Task<DevHubRepoSummary> Task { get; set; }
            internal DevHubRepoSummary Result { get; set; }
            internal CancellationTokenSource Cancellation { get; set; }
            internal CancellationToken LifetimeToken { get; }
        }

        private readonly object _gate = new object();
        private readonly SemaphoreSlim _concurrency;
        private readonly Func<RemoteRepoIdentifier, CancellationToken, Task<DevHubRepoSummary>> _fetch;
        private readonly Func<string> _accountScope;
        private readonly Dictionary<string, CacheEntry> _requests = new Dictionary<string, CacheEntry>();
        /// <summary>
        /// Tracks attempts that are still running, including ones already removed from _requests,
        /// so CancelPendingRequests can still reach them.
        /// </summary>
        private readonly HashSet<CacheEntry> _pending = new HashSet<CacheEntry>();
        private readonly TimeSpan _cacheLifetime;
        private readonly CancellationToken _shutdownToken;

        public DevHubRepoSummaryService()
            : this(CancellationToken.None)
        {
        }

        /// <summary>
        /// The account scope joins the GitHub account and the Azure DevOps authentication options,
        /// so changing either produces new keys rather than reusing old summaries.
        /// </summary>
        public DevHubRepoSummaryService(CancellationToken shutdownToken)
            : this(
                FetchFromProviderAsync,
                () => string.Format("{0}/{1}", Options.Instance.DevHubGitHubAccount, Options.Instance.DevHubAdoAuthentication),
                MruMetadataCache.Lifetime,
                maximumConcurrency: 4,
                shutdownToken)
        {
        }

        internal DevHubRepoSummaryService(
            Func<RemoteRepoIdentifier, CancellationToken, Task<DevHubRepoSummary>> fetch,
            Func<string> accountScope,
            TimeSpan cacheLifetime,
            int maximumConcurrency,
            CancellationToken shutdownToken = default(CancellationToken))
        {
            _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
            _accountScope = accountScope ?? throw new ArgumentNullException(nameof(accountScope));
            if (cacheLifetime < TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(cacheLifetime));

            _cacheLifetime = cacheLifetime;
            _shutdownToken = shutdownToken;
            // maximumConcurrency is both the initial and the maximum count; SemaphoreSlim rejects
            // a maximum below 1.
            _concurrency = new SemaphoreSlim(maximumConcurrency, maximumConcurrency);
        }

        /// <summary>
        /// Retrieves or begins retrieval of the summary for the specified repository.
        /// </summary>
        public async Task<DevHubRepoSummary> GetSummaryAsync(RemoteRepoIdentifier repo, CancellationToken cancellationToken)
        {
            if (repo == null)
                throw new ArgumentNullException(nameof(repo));

            cancellationToken.ThrowIfCancellationRequested();
            _shutdownToken.ThrowIfCancellationRequested();

            // The account scope is read once per call, outside the lock.
            var key = GetKey(repo, _accountScope());
            CacheEntry request;
            lock (_gate)
            {
                _shutdownToken.ThrowIfCancellationRequested();

                // Pending entries never count as expired, so they are never pruned here.
                foreach (var expiredKey in _requests.Where(pair => IsExpired(pair.Value)).Select(pair => pair.Key).ToArray())
                    _requests.Remove(expiredKey);

                // All keys are account-scoped and are pruned as completed requests expire.
                // Remove only an idle stale request when this unusually large bound is reached.
                if (_requests.Count >= 256)
                {
                    // IsCompleted is also true for faulted or cancelled tasks. If all 256 entries
                    // are still pending, nothing is removed and the new entry still takes the
                    // count to 257.
                    var staleKey = _requests.FirstOrDefault(pair => pair.Value.Task.IsCompleted);
                    if (staleKey.Key != null)
                        _requests.Remove(staleKey.Key);
                }

                if (!_requests.TryGetValue(key, out request))
                {
                    // The entry is added to _pending, started and added to _requests while _gate
                    // is held. The task's cleanup also needs _gate, so it cannot run until the
                    // entry is in _requests, and a failed attempt is always found and removed.
                    request = new CacheEntry(_shutdownToken);
                    var requestEntry = request;
                    _pending.Add(requestEntry);
                    request.Task = Task.Run(() => FetchEntryAsync(repo, requestEntry));
                    _requests.Add(key, request);
                }
            }

            // The request task may be shared; callers may stop waiting without affecting it.
            var task = request.Task;
            // A token that cannot be cancelled skips the registration and awaits the task
            // directly.
            if (!task.IsCompleted && cancellationToken.CanBeCanceled)
            {
                var canceled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (cancellationToken.Register(() => canceled.TrySetResult(true)))
                {
                    // WhenAny never throws. The next line throws only if the caller's token fired;
                    // otherwise the task has finished and the await below returns its result or
                    // rethrows its exception.
                    await Task.WhenAny(task, canceled.Task);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            var result = await task;
            cancellationToken.ThrowIfCancellationRequested();
            // Even after a successful fetch, callers get a cancellation once shutdown has been
            // requested.
            _shutdownToken.ThrowIfCancellationRequested();
            return result;
        }

        /// <summary>Invalidates cached summaries for a single repository across all account scopes.</summary>
        public void Invalidate(RemoteRepoIdentifier repo)
        {
            DevHubRepoSummaryFetcher.InvalidateSummaries();

            if (repo == null)
                throw new ArgumentNullException(nameof(repo));

            // With a null account the key ends in "/", so this prefix matches this repository
            // under every account scope. Because each field is length-prefixed, the prefix cannot
            // match a different repository. Removing entries does not cancel running tasks that
            // callers already hold.
            var prefix = GetKey(repo, account: null);
            lock (_gate)
            {
                foreach (var staleKey in _requests.Keys.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
                    _requests.Remove(staleKey);
            }
        }

        /// <summary>Cancels only requests which are still pending and cannot affect cached completed requests.</summary>
        public void CancelPendingRequests()
        {
            var sources = new List<CancellationTokenSource>();

            lock (_gate)
            {
                // Unfinished entries are dropped from the dictionary so later calls start a fresh
                // attempt instead of joining a cancelled one.
                foreach (var key in _requests.Where(pair => !pair.Value.Task.IsCompleted).Select(pair => pair.Key).ToArray())
                    _requests.Remove(key);

                foreach (var request in _pending)
                {
                    if (request.Cancellation != null)
                    {
                        sources.Add(request.Cancellation);
                        request.Cancellation = null;
                    }
                }
            }

            // Cancel runs outside the lock, so registered callbacks do not run while _gate is
            // held; each source is disposed right after it is cancelled.
            foreach (var source in sources)
                using (source)
                    source.Cancel();
        }

        /// <summary>Invalidates all cached summaries after a provider-setting change.</summary>
        public void InvalidateAll()
        {
            DevHubRepoSummaryFetcher.InvalidateSummaries();

            lock (_gate)
                _requests.Clear();
        }

        /// <summary>
        /// A failed attempt (null Result) expires at once, and so does any status other than
        /// Available or Unsupported. Otherwise a summary expires by age: with a 10-minute lifetime,
        /// one fetched 11 minutes ago is expired. A zero lifetime expires every completed entry on
        /// the next call.
        /// </summary>
        private bool IsExpired(CacheEntry request)
        {
            if (!request.Task.IsCompleted)
                return false;

            if (request.Result == null)
                return true;

            var summary = request.Result;
            return (summary.Status != DevHubRepoSummaryStatus.Available && summary.Status != DevHubRepoSummaryStatus.Unsupported)
                || DateTime.UtcNow - summary.FetchedAt >= _cacheLifetime;
        }

        private async Task<DevHubRepoSummary> FetchEntryAsync(RemoteRepoIdentifier repo, CacheEntry entry)
        {
            DevHubRepoSummary summary;
            try
            {
                summary = await FetchAsync(repo, entry.LifetimeToken);
                lock (_gate)
                {
                    // Checking the lifetime token under the lock means a cancelled attempt never
                    // stores a Result, so the cleanup below removes it.
                    entry.LifetimeToken.ThrowIfCancellationRequested();
                    entry.Result = summary;
                }

                return summary;
            }
            finally
            {
                CancellationTokenSource cancellationSource;
                lock (_gate)
                {
                    _pending.Remove(entry);
                    // Result is still null only when FetchAsync or the check above threw.
                    if (entry.Result == null)
                    {
                        // Only completions with a result are reusable. Failed/cancelled attempts must retry.
                        foreach (var key in _requests.Where(pair => object.ReferenceEquals(pair.Value, entry)).Select(pair => pair.Key).ToArray())
                            _requests.Remove(key);
                    }

                    // If CancelPendingRequests already took the source, this is null and that
                    // method disposes it.
                    cancellationSource = entry.Cancellation;
                    entry.Cancellation = null;
                }

                cancellationSource?.Dispose();
            }
        }

        private static string GetKey(RemoteRepoIdentifier repo, string account)
        {
            // Each field is written as its length, a colon and its lowercase value, so owner "a"
            // with repo "bc" gives "1:a2:bc" while owner "ab" with repo "c" gives "2:ab1:c", and
            // the two never collide. A null field becomes "0:".
            var repoPart = string.Concat(new[] { repo.Host, repo.Owner, repo.Project, repo.Repo, repo.BaseUrl, repo.IsAzureDevOpsServer.ToString() }
                .Select(part =>
                {
                    var value = part ?? string.Empty;
                    return string.Format("{0}:{1}", value.Length, value.ToLowerInvariant());
                }));

            return string.Concat(repoPart, "/", (account ?? string.Empty).Trim().ToLowerInvariant());
        }

        private async Task<DevHubRepoSummary> FetchAsync(RemoteRepoIdentifier repo, CancellationToken lifetimeToken)
        {
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken))
            {
                // The deadline also covers the time spent waiting for the semaphore.
                deadline.CancelAfter(TimeSpan.FromSeconds(60));
                var entered = false;
                try
                {
                    await _concurrency.WaitAsync(deadline.Token);
                    entered = true;
                    return await _fetch(repo, deadline.Token);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) || !lifetimeToken.IsCancellationRequested)
                {
                    await ex.LogAsync();
                    return new DevHubRepoSummary(repo, DevHubRepoSummaryStatus.Unavailable, message: "Repository summary is unavailable or timed out.");
                }
                finally
                {
                    // The semaphore is released only if it was acquired, since WaitAsync itself
                    // can be cancelled.
                    if (entered)
                        _concurrency.Release();
                }
            }
        }

        private static Task<DevHubRepoSummary> FetchFromProviderAsync(RemoteRepoIdentifier repo, CancellationToken cancellationToken)
        {
            var providers = DevHubProviderRegistry.GetEnabledProviders();
            // Each enabled provider is tested with an https URL built from the host and
            // DisplayName, and the first one that parses it is chosen.
            var provider = providers.FirstOrDefault(candidate => candidate.ParseRemoteUrl("https://" + repo.Host + "/" + repo.DisplayName) != null);
            // For an Azure DevOps Server repository, the first AzureDevOpsDevHubProvider replaces
            // any match found above.
            if (repo.IsAzureDevOpsServer)
                provider = providers.FirstOrDefault(candidate => candidate is AzureDevOpsDevHubProvider);

            // An Unsupported result counts as cacheable in IsExpired, so it is kept for the full
            // cache lifetime.
            if (provider == null)
                return Task.FromResult(new DevHubRepoSummary(repo, DevHubRepoSummaryStatus.Unsupported, message: "This repository host does not support summaries."));

            return provider.GetRepoSummaryAsync(repo, cancellationToken);
        }
    }
}
