/*
 * Builds per-workspace snapshots of loaded pull-request and linked work-item state, compares a new
 * snapshot with the stored one to produce a short change summary, and keeps snapshots in one JSON
 * file. Capture turns an MruItem plus the loaded pull requests and issues into a Snapshot keyed by
 * normalized path. Compare then diffs that against the stored entry for the same workspace.
 * SaveAsync serializes writes through one shared semaphore: it reads the whole list, replaces that
 * workspace's entry and writes everything back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StartScreen.Models;
using StartScreen.Models.DevHub;

namespace StartScreen.Services
{
    /// <summary>
    /// Local record of verified workspace activity. One entry per workspace persists the previous normalized snapshot, so a
    /// later visit can report only the difference between two snapshots StartScreen actually loaded.
    /// </summary>
    internal static class WorkspaceVisitHistory
    {
        /// <summary>
        /// One permit, so only one SaveAsync in this process runs its read-modify-write at a time;
        /// ReadAsync on its own does not take the gate.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>Per-user history file. It never contains remote URLs, tokens, or credentials.</summary>
        internal static string DefaultFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StartScreen", "workspace-visits.json");

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible", Justification = "A public member always exposes named types declared in the type.")]
        internal sealed class Snapshot
        {
            public string Path { get; set; }
            public string Repository { get; set; }
            public string Branch { get; set; }
            public string Context { get; set; }
            public DateTime VisitedAtUtc { get; set; }
            public List<PullRequestState> PullRequests { get; set; } = new List<PullRequestState>();
            /// <summary>
            /// Maps a work item's web URL to its status text.
            /// </summary>
            public Dictionary<string, string> Issues { get; set; } = new Dictionary<string, string>();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible", Justification = "A public member always exposes named types declared in the type.")]
        internal sealed class PullRequestState
        {
            public string Url { get; set; }
            public string Number { get; set; }
            public string Status { get; set; }
            public string Review { get; set; }
            public string Checks { get; set; }
            public string Commit { get; set; }
            /// <summary>
            /// Nullable so an unknown count can be told apart from zero; Compare skips the thread
            /// line when either side is null.
            /// </summary>
            public int? Threads { get; set; }
        }

        /// <summary>
        /// Closed pull requests are included so a merge or close still shows as a status change.
        /// Pull requests and linked issues are each capped at 100.
        /// </summary>
        internal static Snapshot Capture(MruItem item, IEnumerable<DevHubPullRequest> pullRequests, IEnumerable<DevHubIssue> issues, string context, DateTime visitedAtUtc)
        {
            var matches = WorkspaceActivity.MatchBranch(item, pullRequests, includeClosed: true);
            // Collects linked work-item keys from every matched pull request, not just the first
            // 100. An issue is kept only when its WebUrl equals one of these keys, compared
            // case-sensitively.
            var links = new HashSet<string>(matches.SelectMany(pr => pr.LinkedWorkItems?.Keys ?? Enumerable.Empty<string>()), StringComparer.Ordinal);
            return new Snapshot
            {
                Path = NormalizePath(item.Path),
                Repository = RemoteRepoIdentifier.TryParse(item.RemoteUrl)?.ToString(),
                Branch = item.GitBranch,
                Context = context,
                VisitedAtUtc = visitedAtUtc,
                PullRequests = matches.Take(100).Select(pr => new PullRequestState
                {
                    Url = pr.WebUrl,
                    Number = pr.Number,
                    Status = pr.IsMerged ? "Merged" : pr.Status,
                    Review = pr.HasChangesRequested ? "Changes requested" : pr.IsApproved ? "Approved" : null,
                    Checks = pr.CiStatus,
                    Commit = pr.HeadCommitId,
                    Threads = pr.UnresolvedThreadCount
                }).ToList(),
                Issues = issues.Where(issue => !string.IsNullOrEmpty(issue.WebUrl) && links.Contains(issue.WebUrl))
                               .GroupBy(issue => issue.WebUrl, StringComparer.Ordinal)
                               .Take(100)
                               .ToDictionary(group => group.Key, group => group.First().StatusText, StringComparer.Ordinal)
            };
        }

        /// <summary>Returns null when the contexts are incomparable or no state change is visible.</summary>
        internal static string Compare(Snapshot previous, Snapshot current, bool incomplete)
        {
            // The snapshots are comparable only when path (case-insensitive), repository, branch
            // and a non-empty context all match. Because the contexts must be equal, the previous
            // context is non-empty too.
            if (previous == null || current == null || string.IsNullOrEmpty(current.Context) ||
                !string.Equals(previous.Path, current.Path, StringComparison.OrdinalIgnoreCase) ||
                previous.Repository != current.Repository || previous.Branch != current.Branch || previous.Context != current.Context)
                return null;
            var changes = new List<string>();
            foreach (var pr in current.PullRequests)
            {
                // Pull requests are paired by URL. Ones present only in the previous snapshot are
                // not reported.
                var old = previous.PullRequests.FirstOrDefault(candidate => candidate.Url == pr.Url);
                if (old == null) { changes.Add("PR " + pr.Number + " is newly present in loaded activity."); continue; }
                // Each field is reported only when both sides are non-empty and differ, so a value
                // that turns blank or appears for the first time yields no line.
                if (!string.IsNullOrEmpty(old.Status) && !string.IsNullOrEmpty(pr.Status) && old.Status != pr.Status) changes.Add("PR " + pr.Number + ": " + old.Status + " -> " + pr.Status + ".");
                if (!string.IsNullOrEmpty(old.Checks) && !string.IsNullOrEmpty(pr.Checks) && old.Checks != pr.Checks) changes.Add("PR " + pr.Number + " checks: " + old.Checks + " -> " + pr.Checks + ".");
                if (!string.IsNullOrEmpty(old.Review) && !string.IsNullOrEmpty(pr.Review) && old.Review != pr.Review) changes.Add("PR " + pr.Number + " review: " + old.Review + " -> " + pr.Review + ".");
                if (old.Threads != null && pr.Threads != null && old.Threads != pr.Threads) changes.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, "PR {0} unresolved discussions: {1} -> {2}.", pr.Number, old.Threads, pr.Threads));
                if (!string.IsNullOrEmpty(old.Commit) && !string.IsNullOrEmpty(pr.Commit) && old.Commit != pr.Commit) changes.Add("PR " + pr.Number + " has a different head commit.");
            }
            // Work items present only in the current snapshot, or missing a status on either side,
            // produce nothing.
            foreach (var issue in current.Issues)
                if (previous.Issues.TryGetValue(issue.Key, out var oldStatus) && !string.IsNullOrEmpty(oldStatus) && !string.IsNullOrEmpty(issue.Value) && oldStatus != issue.Value)
                    changes.Add("Linked work item: " + oldStatus + " -> " + issue.Value + " (" + issue.Key + ").");
            if (changes.Count == 0) return null;
            // The header shows the previous visit in local time using the general "g" format.
            var result = new List<string> { string.Format(System.Globalization.CultureInfo.CurrentCulture, "Since opened {0:g}:", previous.VisitedAtUtc.ToLocalTime()) };
            // At most four changes are shown. A change longer than 240 characters is cut to 237
            // plus "...", giving exactly 240.
            result.AddRange(changes.Take(4).Select(change => change.Length > 240 ? change.Substring(0, 237) + "..." : change));
            // For example, 7 changes give the header, four change lines and "And 3 more changes in
            // loaded activity."
            if (changes.Count > 4) result.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, "And {0} more changes in loaded activity.", changes.Count - 4));
            if (incomplete) result.Add("Partial comparison: cached or incomplete activity.");
            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// A null result from the cache becomes an empty list, so callers can always enumerate it.
        /// </summary>
        internal static async Task<List<Snapshot>> ReadAsync(string path, CancellationToken cancellationToken) => await AtomicJsonCache.ReadAsync<List<Snapshot>>(path, cancellationToken) ?? new List<Snapshot>();

        internal static async Task SaveAsync(string path, Snapshot snapshot, CancellationToken cancellationToken)
        {
            // Requires a non-empty Context, the same condition Compare needs before it will diff a
            // snapshot.
            if (snapshot == null || string.IsNullOrEmpty(snapshot.Context)) throw new ArgumentException("A verified workspace activity snapshot is required.", nameof(snapshot));
            await _gate.WaitAsync(cancellationToken);
            try
            {
                var all = await ReadAsync(path, cancellationToken);
                var existing = all.FirstOrDefault(entry => string.Equals(entry.Path, snapshot.Path, StringComparison.OrdinalIgnoreCase));
                // A snapshot older than the stored one is dropped so it cannot overwrite newer
                // state. An equal timestamp still replaces the stored entry.
                if (existing != null && existing.VisitedAtUtc > snapshot.VisitedAtUtc) return;
                // Removes every entry with the same path (case-insensitive), appends the new one,
                // sorts newest first and keeps 500, so the oldest workspaces fall off.
                var updated = all.Where(entry => !string.Equals(entry.Path, snapshot.Path, StringComparison.OrdinalIgnoreCase)).Append(snapshot).OrderByDescending(entry => entry.VisitedAtUtc).Take(500).ToArray();
                await AtomicJsonCache.WriteAsync(path, updated, cancellationToken);
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Resolves to an absolute path and strips trailing primary separators. For example,
        /// "C:\repo\" becomes "C:\repo", so both forms match the same entry.
        /// </summary>
        internal static string NormalizePath(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
    }
}
