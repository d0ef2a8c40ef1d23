/*
 * Tracks failures and warning messages for one activity fetch through an ambient AsyncLocal scope,
 * and turns them into a status for the snapshot handed back to callers. RunAsync opens a fresh
 * scope, runs the fetch, restores the outer scope, then maps the failure and unauthorized counts,
 * plus whether data came back, to Success, Partial, Unauthorized or Unavailable. Code running
 * inside a fetch, such as HTTP handling through Observe, calls Warning and Failed to record
 * problems against whichever scope is current. Outside any scope those calls only log or do
 * nothing. FetchAsync dispatches by kind, ReadCategoryAsync folds per-category results into a
 * repository detail, and AggregateStatus combines the three category statuses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using StartScreen.Models.DevHub;

namespace StartScreen.Services.DevHub
{
    internal sealed class DevHubActivityRequest
    {
        /// <summary>
        /// The request for the current async flow. RunAsync sets it and restores the previous value
        /// in finally, so a nested RunAsync call records into its own instance and leaves the outer
        /// counts untouched.
        /// </summary>
        private static readonly AsyncLocal<DevHubActivityRequest> _current = new();
        /// <summary>
        /// Used as a concurrent set whose byte values are ignored. TryAdd drops a repeated message
        /// so each warning text appears once, and ordinal comparison keeps messages that differ
        /// only by case.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _messages = new(StringComparer.Ordinal);
        /// <summary>
        /// Both counters are changed only with Interlocked, so reports from tasks sharing one flow
        /// don't lose increments; _unauthorized never exceeds _failed because Failed bumps both
        /// together.
        /// </summary>
        private int _failed;
        private int _unauthorized;

        /// <summary>
        /// False outside any scope, because a null lifted int compared with &gt; 0 is false.
        /// </summary>
        internal static bool HasFailure => _current.Value?._failed > 0;

        /// <summary>
        /// Sends an interim pull request snapshot to the caller's progress callback, with the
        /// status and the ordinally sorted messages gathered so far in the current scope. It does
        /// nothing when no callback is set.
        /// </summary>
        internal static void ReportPullRequests(DevHubActivityOptions options, IEnumerable<DevHubPullRequest> pullRequests, RemoteRepoIdentifier repo = null)
        {
            if (options.ReportProgress == null) return;
            var request = _current.Value;
            options.ReportProgress(new DevHubActivitySnapshot
            {
                PullRequests = pullRequests.Select(pr =>
                {
                    var snapshot = pr.Clone();
                    if (snapshot.IsOpen)
                    {
                        // The summary page is only a flat list. It must never
                        // imply that mergeability was checked.
                        snapshot.CanMerge = null;
                        // Open items get a placeholder reason while details load; closed items
                        // keep their cloned values.
                        snapshot.MergeBlockReason = "Checking review and check details...";
                    }
                    return snapshot;
                }).ToList(),
                RepoIdentifier = repo,
                Status = HasFailure ? DevHubActivityStatus.Partial : DevHubActivityStatus.Success,
                Message = request != null && request._messages.Count > 0
                    ? string.Join(" ", request._messages.Keys.OrderBy(message => message, StringComparer.Ordinal))
                    : null
            });
        }
        /// <summary>
        /// Works like ReportPullRequests but for issues and CI runs. A null sequence becomes an
        /// empty list, so these two collections are never null in the snapshot.
        /// </summary>
        internal static void ReportInventory(DevHubActivityOptions options, IEnumerable<DevHubIssue> issues = null, IEnumerable<DevHubCiRun> runs = null, RemoteRepoIdentifier repo = null)
        {
            if (options.ReportProgress == null) return;
            var request = _current.Value;
            options.ReportProgress(new DevHubActivitySnapshot
            {
                Issues = issues?.Select(issue => issue.Clone()).ToList() ?? new List<DevHubIssue>(),
                CiRuns = runs?.Select(run => run.Clone()).ToList() ?? new List<DevHubCiRun>(),
                RepoIdentifier = repo,
                Status = HasFailure ? DevHubActivityStatus.Partial : DevHubActivityStatus.Success,
                Message = request != null && request._messages.Count > 0
                    ? string.Join(" ", request._messages.Keys.OrderBy(message => message, StringComparer.Ordinal))
                    : null
            });
        }

        /// <summary>
        /// Blank messages are ignored entirely. A nonblank message is always logged, but it is
        /// stored for the status message only when a scope is active.
        /// </summary>
        internal static void Warning(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            OutputLog.Info("Activity", message, refreshSummary: false);
            _current.Value?._messages.TryAdd(message, 0);
        }
        /// <summary>
        /// Records a failure only against the current scope. RunAsync reports Unauthorized only
        /// when failures exist, no usable data came back and at least one failure was flagged
        /// unauthorized.
        /// </summary>
        internal static void Failed(bool unauthorized = false)
        {
            var request = _current.Value;
            if (request == null) return;
            Interlocked.Increment(ref request._failed);
            if (unauthorized) Interlocked.Increment(ref request._unauthorized);
        }

        /// <summary>
        /// Returns the response unchanged so callers can wrap their send calls. A non-success code
        /// marks the scope failed, and a 401 also clears the cached account verification. A 404
        /// yields a warning naming host and path followed by "returned HTTP 404. Refresh to retry."
        /// </summary>
        internal static HttpResponseMessage Observe(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    DevHubCredentialHelper.InvalidateAccountVerification();
                Failed(response.StatusCode == HttpStatusCode.Unauthorized);
                var uri = response.RequestMessage?.RequestUri;
                // Only Host and AbsolutePath are used, so query parameters never appear in the
                // warning text.
                var source = uri == null ? "The activity service" : uri.Host + uri.AbsolutePath;
                Warning($"{source} returned HTTP {(int)response.StatusCode}. Refresh to retry.");
            }
            return response;
        }

        /// <summary>
        /// Runs one kind of fetch in its own scope and wraps the result in a snapshot. Providers
        /// that implement IDevHubActivityProvider receive the options; other providers fall back to
        /// the plain calls.
        /// </summary>
        internal static async Task<DevHubActivitySnapshot> FetchAsync(
            IDevHubProvider provider,
            DevHubActivityKind kind,
            DevHubActivityOptions options,
            RemoteRepoIdentifier repo,
            CancellationToken cancellationToken)
        {
            var activity = provider as IDevHubActivityProvider;
            switch (kind)
            {
                case DevHubActivityKind.Issues:
                {
                    // An empty list does not count as data, so a failed fetch that returns nothing
                    // is Unauthorized or Unavailable rather than Partial.
                    var result = await RunAsync(
                        () => activity != null
                            ? activity.GetUserIssuesAsync(options, cancellationToken)
                            : provider.GetUserIssuesAsync(cancellationToken),
                        items => items.Count > 0,
                        cancellationToken);
                    return new DevHubActivitySnapshot
                    {
                        Status = result.Status,
                        Message = result.Message,
                        Issues = result.Value?.ToList() ?? new List<DevHubIssue>()
                    };
                }
                case DevHubActivityKind.PullRequests:
                {
                    var result = await RunAsync(
                        () => activity != null
                            ? activity.GetUserPullRequestsAsync(options, cancellationToken)
                            : provider.GetUserPullRequestsAsync(cancellationToken),
                        items => items.Count > 0,
                        cancellationToken);
                    return new DevHubActivitySnapshot
                    {
                        Status = result.Status,
                        Message = result.Message,
                        PullRequests = result.Value?.ToList() ?? new List<DevHubPullRequest>()
                    };
                }
                case DevHubActivityKind.CiRuns:
                {
                    var result = await RunAsync(
                        () => activity != null
                            ? activity.GetUserCiRunsAsync(options, cancellationToken)
                            : provider.GetUserCiRunsAsync(cancellationToken),
                        items => items.Count > 0,
                        cancellationToken);
                    return new DevHubActivitySnapshot
                    {
                        Status = result.Status,
                        Message = result.Message,
                        CiRuns = result.Value?.ToList() ?? new List<DevHubCiRun>()
                    };
                }
                case DevHubActivityKind.Repository:
                {
                    var detailResult = await RunAsync(
                        async () =>
                        {
                            var value = activity != null
                                ? await activity.GetRepoDetailAsync(repo, options, cancellationToken)
                                : await provider.GetRepoDetailAsync(repo, options.MaxItems, cancellationToken);
                            // A warning with no per-category outcomes would otherwise leave the
                            // status at Success, so the scope is marked failed. When categories
                            // were recorded, their statuses already carry the failures.
                            if (!string.IsNullOrEmpty(value?.ActivityWarning) && !value.HasCategoryOutcomes)
                                Failed();
                            return value;
                        },
                        detail => detail.HasData,
                        cancellationToken);
                    var detail = detailResult.Value;
                    // Per-category statuses are used only if the detail recorded them and the
                    // outer run succeeded. Otherwise the run's status stands for the whole
                    // snapshot and for each category. The message prefers the detail's warning,
                    // which ReadCategoryAsync has already merged.
                    return new DevHubActivitySnapshot
                    {
                        Status = detail?.HasCategoryOutcomes == true && detailResult.Status == DevHubActivityStatus.Success
                            ? AggregateStatus(detail.PullRequestsStatus, detail.IssuesStatus, detail.CiRunsStatus, detail.HasData)
                            : detailResult.Status,
                        RepoIdentifier = repo,
                        HasCategoryOutcomes = detail?.HasCategoryOutcomes == true && detailResult.Status == DevHubActivityStatus.Success,
                        PullRequestsStatus = detail?.PullRequestsStatus ?? detailResult.Status,
                        IssuesStatus = detail?.IssuesStatus ?? detailResult.Status,
                        CiRunsStatus = detail?.CiRunsStatus ?? detailResult.Status,
                        FetchedAt = detail?.FetchedAt ?? default,
                        PullRequests = detail?.PullRequests ?? new List<DevHubPullRequest>(),
                        Issues = detail?.Issues ?? new List<DevHubIssue>(),
                        CiRuns = detail?.CiRuns ?? new List<DevHubCiRun>(),
                        Message = string.IsNullOrEmpty(detail?.ActivityWarning) ? detailResult.Message : detail.ActivityWarning
                    };
                }
                default:
                    throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        /// <summary>
        /// Returns Success only when all three categories succeed. With no data and no category at
        /// Success or Partial, it returns Unauthorized if any category is Unauthorized, else
        /// Unavailable; every other case is Partial. Example: (Success, Unavailable, Unavailable,
        /// false) gives Partial, while (Unauthorized, Unavailable, Unavailable, false) gives
        /// Unauthorized.
        /// </summary>
        internal static DevHubActivityStatus AggregateStatus(DevHubActivityStatus prs, DevHubActivityStatus issues, DevHubActivityStatus builds, bool hasData)
        {
            var statuses = new[] { prs, issues, builds };
            if (statuses.All(status => status == DevHubActivityStatus.Success)) return DevHubActivityStatus.Success;
            if (!hasData)
            {
                if (!statuses.Any(status => status == DevHubActivityStatus.Success || status == DevHubActivityStatus.Partial))
                {
                    return statuses.Any(status => status == DevHubActivityStatus.Unauthorized)
                        ? DevHubActivityStatus.Unauthorized
                        : DevHubActivityStatus.Unavailable;
                }
            }
            return DevHubActivityStatus.Partial;
        }

        /// <summary>
        /// Runs one category fetch in its own scope, records that category's status and message on
        /// the shared detail, then recomputes the detail's overall status. It returns an empty list
        /// instead of null.
        /// </summary>
        internal static async Task<List<T>> ReadCategoryAsync<T>(
            DevHubRepoDetail detail,
            DevHubActivityKind kind,
            Func<Task<List<T>>> fetch,
            CancellationToken cancellationToken)
        {
            var result = await RunAsync(fetch, items => items.Count > 0, cancellationToken);
            detail.HasCategoryOutcomes = true;
            if (!string.IsNullOrEmpty(result.Message))
                detail.ActivityWarning = string.Join(" ", new[] { detail.ActivityWarning, result.Message }.Where(message => !string.IsNullOrWhiteSpace(message)));
            switch (kind)
            {
                case DevHubActivityKind.PullRequests: detail.PullRequestsStatus = result.Status; break;
                case DevHubActivityKind.Issues: detail.IssuesStatus = result.Status; break;
                case DevHubActivityKind.CiRuns: detail.CiRunsStatus = result.Status; break;
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
            detail.Status = AggregateStatus(
                detail.PullRequestsStatus,
                detail.IssuesStatus,
                detail.CiRunsStatus,
                detail.HasData || result.Value?.Count > 0);
            return result.Value ?? new List<T>();
        }

        internal static async Task<DevHubActivityResult<T>> RunAsync<T>(
            Func<Task<T>> fetch,
            Func<T, bool> hasData,
            CancellationToken cancellationToken)
        {
            // A token already cancelled throws before the ambient scope is touched.
            cancellationToken.ThrowIfCancellationRequested();
            var previous = _current.Value;
            var request = new DevHubActivityRequest();
            _current.Value = request;
            T value = default;
            try
            {
                value = await fetch();
                // Cancellation after the fetch returns still throws. A null result counts as a
                // failure even without an exception.
                cancellationToken.ThrowIfCancellationRequested();
                if (value == null) Failed();
            }
            catch (Exception ex) when (!(ex is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
            {
                await ex.LogAsync();
                Failed();
            }
            finally
            {
                // Restored even when cancellation propagates, so the caller's own scope resumes.
                _current.Value = previous;
            }
            var messages = request._messages.Keys
                .OrderBy(message => message, StringComparer.Ordinal)
                .ToArray();
            // The checks run in order: no failures gives Success even for empty data; failures
            // with data give Partial; otherwise Unauthorized if any failure was a 401, else
            // Unavailable. Example: a 401 plus a 500 with an empty list gives failed 2 and
            // unauthorized 1, so the result is Unauthorized.
            return new DevHubActivityResult<T>
            {
                Value = value,
                Status = request._failed == 0 ? DevHubActivityStatus.Success
                    : value != null && hasData(value) ? DevHubActivityStatus.Partial
                    : request._unauthorized > 0 ? DevHubActivityStatus.Unauthorized
                    : DevHubActivityStatus.Unavailable,
                Message = messages.Length == 0 ? null : string.Join(" ", messages)
            };
        }
    }
}
