using System;
using System.Collections.Generic;
using System.Linq;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using StartScreen.Helpers;

namespace StartScreen.Models.DevHub
{
    /// <summary>
    /// A single row in the DevHub work list: a pull request, an issue, a build, or a
    /// local Copilot session.
    /// </summary>
    internal sealed class DevHubWorkItem
    {
        public string Title { get; private set; }

        /// <summary>True for local Copilot session rows (as opposed to repository rows).</summary>
        public bool IsCopilot => CopilotSessionId != null;

        /// <summary>Title with whitespace runs, including newlines, collapsed to single spaces.</summary>
        public string DisplayTitle => string.Join(" ", (Title ?? string.Empty).Split((string[])null, StringSplitOptions.RemoveEmptyEntries));

        /// <summary>
        /// Holds "repo / number" for pull requests and issues, the repository for builds, and the
        /// workspace for Copilot rows.
        /// </summary>
        public string Detail { get; private set; }

        /// <summary>Build rows reuse <see cref="Detail"/> for the repository, so the tooltip
        /// shows the build's status detail instead; pull request rows show the branch.</summary>
        public string DetailToolTip =>
            IsBuild && !string.IsNullOrEmpty(StatusDetails) ? StatusDetails
            : !string.IsNullOrEmpty(BranchDisplayText) ? Detail + Environment.NewLine + BranchDisplayText
            : Detail;
        public string StatusText { get; private set; }

        /// <summary>Severity bucket of <see cref="StatusText"/> — drives the row icon
        /// (shared with the pull request list via <see cref="DevHubPullRequest.GetStatusCategory"/>).</summary>
        public string StatusCategory => DevHubPullRequest.GetStatusCategory(StatusText);

        /// <summary>Status glyph for the row, chosen by <see cref="StatusCategory"/>.</summary>
        public ImageMoniker StatusMoniker => StatusCategory switch
        {
            "Error" => KnownMonikers.StatusError,
            "Success" => KnownMonikers.StatusOK,
            "Warning" => KnownMonikers.StatusWarning,
            "Muted" => KnownMonikers.StatusStopped,
            _ => KnownMonikers.StatusRunning
        };

        /// <summary>
        /// A non-empty value is what makes NeedsAttention true. For Copilot rows, it is the session
        /// status.
        /// </summary>
        public string AttentionReason { get; private set; }

        /// <summary>Short recommended follow-up shown with an attention reason.</summary>
        public string NextActionText { get; private set; }
        /// <summary>Pull request author (pull requests only).</summary>
        public string AuthorText { get; private set; }
        public string AssigneeText { get; private set; }

        /// <summary>Duration of a CI run.</summary>
        public string DurationText { get; private set; }

        public string StatusDetails { get; private set; }

        /// <summary>True for closed or merged pull requests and closed issues.</summary>
        public bool IsCompleted { get; private set; }

        /// <summary>
        /// False once the pull request or issue is no longer open. Builds and Copilot rows never
        /// set it.
        /// </summary>
        public bool IsAssignedToCurrentUser { get; private set; }
        public bool NeedsAttention => !string.IsNullOrEmpty(AttentionReason);

        /// <summary>Source/grouping bucket shown when rows are flattened into one sortable list.</summary>
        public string Section { get; private set; }

        public RemoteRepoIdentifier RepoIdentifier { get; private set; }
        public string BranchDisplayText { get; private set; }

        /// <summary>Work type used for unified filtering and iconography.</summary>
        public DevHubWorkItemKind Kind =>
            IsCopilot ? DevHubWorkItemKind.Copilot
            : IsPullRequest ? DevHubWorkItemKind.PullRequest
            : IsBuild ? DevHubWorkItemKind.Build
            : DevHubWorkItemKind.Issue;

        /// <summary>True for CI-run rows.</summary>
        public bool IsBuild { get; private set; }

        /// <summary>True for a build whose status is failure.</summary>
        public bool IsFailedBuild { get; private set; }

        /// <summary>Failure link reported by the build.</summary>
        public string FailureUrl { get; private set; }

        /// <summary>
        /// Builds count as repository items too.
        /// </summary>
        public bool IsRepositoryItem => !IsCopilot;

        /// <summary>Labels of issue rows; empty for other rows.</summary>
        public IReadOnlyList<DevHubLabel> Labels { get; private set; } = Array.Empty<DevHubLabel>();

        /// <summary>Co-Pilot activity status badge, e.g. "Running".</summary>
        public string CopilotStatus { get; private set; }

        /// <summary>Full Co-Pilot activity status text.</summary>
        public string CopilotStatusDetails { get; private set; }

        /// <summary>Date and workspace caption for Copilot rows; empty otherwise.</summary>
        public string ActivityText => IsCopilot ? string.Format("{0:MMM d} in {1}", UpdatedAt.ToLocalTime(), Detail) : string.Empty;

        /// <summary>Relative activity date shown at the far right of the row.</summary>
        public string ActivityDateText => DevHubPullRequest.FormatActivityDate(UpdatedAt, DateTime.Now);

        /// <summary>Local timestamp detail behind the compact relative date.</summary>
        public string ActivityDateToolTip => UpdatedAt == default(DateTime) ? string.Empty : UpdatedAt.ToLocalTime().ToString("f");

        /// <summary>Action label for the row.</summary>
        public string ActionText => IsCopilot ? "Open in " + CopilotSession.OriginName
            : IsPullRequest ? "Open pull request"
            : "Open in browser";

        /// <summary>Local Co-Pilot session this row represents (null for repository rows).</summary>
        public string CopilotSessionId { get; private set; }

        /// <summary>
        /// Set together with CopilotSessionId. ActionText dereferences it whenever IsCopilot is
        /// true.
        /// </summary>
        public CopilotActivitySession CopilotSession { get; private set; }

        /// <summary>Where the session runs — "Terminal" stands in for the internal "CLI" origin name.</summary>
        public string CopilotSourceName => CopilotSession?.Origin == CopilotSessionOrigin.Cli
            ? "Terminal"
            : CopilotSession?.OriginName;

        /// <summary>
        /// Rows without a session fall back to the Visual Studio origin icon.
        /// </summary>
        public ImageMoniker CopilotMoniker => CopilotMonikers.ForOrigin(CopilotSession?.Origin ?? CopilotSessionOrigin.VisualStudio);

        /// <summary>Link opened for repository rows.</summary>
        public string WebUrl { get; private set; }

        public bool IsPullRequest { get; private set; }

        /// <summary>UTC instant of the work's most recent remote or local activity.</summary>
        public DateTime UpdatedAt { get; private set; }

        /// <summary>
        /// Pin and snooze flags stay false until ApplyPreferences runs.
        /// </summary>
        public bool IsPinned { get; private set; }

        public bool IsSnoozed { get; private set; }

        public DateTime? SnoozedUntilUtc { get; private set; }

        /// <summary>
        /// Snooze takes precedence over pin. SnoozedUntilUtc.Value is safe here because IsSnoozed
        /// is only true when it has a value.
        /// </summary>
        public string PreferenceText =>
            IsSnoozed ? $"Snoozed until {SnoozedUntilUtc.Value.ToLocalTime():g}" :
            IsPinned ? "Pinned to Attention" :
            null;

        /// <summary>
        /// Recomputes pin and snooze state in place and must be called again as time passes. The
        /// preferences argument must not be null.
        /// </summary>
        internal void ApplyPreferences(DevHubItemPreferences preferences, DateTime nowUtc)
        {
            IsPinned = preferences.IsPinned(this);
            SnoozedUntilUtc = preferences.GetSnoozedUntil(this);
            // A null or past snooze time compares false, so an expired snooze shows as not snoozed
            // without being cleared.
            IsSnoozed = SnoozedUntilUtc > nowUtc;
        }

        /// <summary>Local Co-Pilot sessions whose attention state matches
        /// <paramref name="needsAttention"/>, running sessions first, then most recent activity.
        /// Without attention, only the ten most recent sessions that are not running follow
        /// the running ones.</summary>
        internal static IReadOnlyList<DevHubWorkItem> GetCopilotItems(IEnumerable<CopilotActivitySession> sessions, bool needsAttention)
        {
            // Running sessions first, then latest activity.
            var ordered = sessions
                .Where(session => session.NeedsAttention == needsAttention)
                .OrderByDescending(session => session.IsRunning)
                .ThenByDescending(session => session.LastActivity);

            // The limit of ten applies only to non-running sessions. Every running session is
            // always kept, so this list can exceed ten rows.
            var selected = needsAttention
                ? ordered
                : ordered.Where(session => session.IsRunning)
                    .Concat(ordered.Where(session => !session.IsRunning).Take(10));

            // TrimEnd drops a trailing separator so the folder name survives. For example,
            // "C:\src\app\" gives "app" rather than an empty string.
            return selected
                .Select(session => new DevHubWorkItem
                {
                    Title = session.Title,
                    Detail = session.Origin == CopilotSessionOrigin.GitHub ? session.Repository :
                        string.IsNullOrEmpty(session.WorkingDirectory) ? "Workspace not yet known" :
                        System.IO.Path.GetFileName(session.WorkingDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar)),
                    CopilotStatus = session.StatusBadge,
                    CopilotStatusDetails = session.Status,
                    CopilotSessionId = session.Id,
                    CopilotSession = session,
                    AttentionReason = session.NeedsAttention ? session.Status : null,
                    Section = "Copilot sessions",
                    UpdatedAt = session.LastActivity.UtcDateTime
                })
                .ToArray();
        }

        /// <summary>Pull requests needing attention, review requests for the current user
        /// first, then most recent activity.</summary>
        internal static IReadOnlyList<DevHubWorkItem> GetNeedsYou(IEnumerable<DevHubPullRequest> pullRequests) =>
            (pullRequests ?? Enumerable.Empty<DevHubPullRequest>())
            .Where(pr => pr.NeedsAttention)
            .OrderByDescending(pr => pr.IsReviewRequestedForCurrentUser)
            .ThenByDescending(pr => pr.UpdatedAt)
            .Select(FromPullRequest)
            .ToList();

        /// <summary>Work belonging to the user: open pull requests they authored, are assigned
        /// to or are asked to review, open issues they authored or are assigned to, builds they
        /// triggered, and local Copilot sessions; optionally followed by work completed in the
        /// last two weeks.</summary>
        internal static IReadOnlyList<DevHubWorkItem> GetMyWork(
            IEnumerable<DevHubPullRequest> pullRequests,
            IEnumerable<DevHubIssue> issues,
            IEnumerable<CopilotActivitySession> sessions,
            DevHubSortOrder order = DevHubSortOrder.MostRecent,
            bool includeCompleted = false,
            IEnumerable<DevHubCiRun> builds = null)
        {
            // Sessions and pull requests are read more than once below, so each source is
            // materialized here to enumerate it only once.
            var copilotSessions = (sessions ?? Enumerable.Empty<CopilotActivitySession>()).ToArray();
            var pullRequestRows = (pullRequests ?? Enumerable.Empty<DevHubPullRequest>()).ToArray();
            var issueRows = (issues ?? Enumerable.Empty<DevHubIssue>()).ToArray();

            // Each repository source is sorted on its own; Copilot sessions follow, running first.
            var myPullRequests = Sort(pullRequestRows
                .Where(pr => pr.IsOpen && (pr.IsAuthoredByCurrentUser || pr.IsAssignedToCurrentUser || pr.IsReviewRequestedForCurrentUser) && !string.IsNullOrEmpty(pr.WebUrl))
                .Select(FromPullRequest), order);
            var myIssues = Sort(issueRows
                .Where(issue => !issue.IsClosed && (issue.IsAuthoredByCurrentUser || issue.IsAssignedToCurrentUser) && !string.IsNullOrEmpty(issue.WebUrl))
                .Select(FromIssue), order);
            // Builds have no open or closed state, so every build the user triggered is listed.
            var myBuilds = Sort((builds ?? Enumerable.Empty<DevHubCiRun>())
                .Where(build => build.IsTriggeredByCurrentUser && !string.IsNullOrEmpty(build.WebUrl))
                .Select(FromBuild), order);

            // Copilot rows are re-sorted as one block after the repository rows. Rows whose badge
            // reads "Running" come first, then newest activity, so attention and non-attention
            // sessions interleave.
            var work = myPullRequests.Concat(myIssues).Concat(myBuilds).Concat(
                GetCopilotItems(copilotSessions, needsAttention: true)
                    .Concat(GetCopilotItems(copilotSessions, needsAttention: false))
                    .OrderByDescending(item => item.CopilotStatus == "Running")
                    .ThenByDescending(item => item.UpdatedAt))
                .ToArray();

            if (!includeCompleted)
            {
                return work;
            }

            // Merged pull requests and closed issues from the last two weeks, appended
            // under their own "Recently completed" section heading.
            var since = DateTime.UtcNow.AddDays(-14);
            // Only merged pull requests count as completed, so pull requests closed without
            // merging never appear. This list ignores the sort order and is always newest first.
            var completed = pullRequestRows
                .Where(pr => (pr.IsAuthoredByCurrentUser || pr.IsAssignedToCurrentUser) &&
                    pr.IsMerged && !pr.IsOpen && pr.UpdatedAt >= since && !string.IsNullOrEmpty(pr.WebUrl))
                .Select(FromPullRequest)
                .Concat(issueRows
                    .Where(issue => issue.IsClosed && (issue.IsAuthoredByCurrentUser || issue.IsAssignedToCurrentUser) &&
                        issue.UpdatedAt >= since && !string.IsNullOrEmpty(issue.WebUrl))
                    .Select(FromIssue))
                .OrderByDescending(item => item.UpdatedAt)
                .ToArray();
            // Overwrites the source-specific section that FromPullRequest or FromIssue set, so
            // completed rows group under their own heading.
            foreach (var item in completed)
            {
                item.Section = "Recently completed";
            }

            // Completed rows always come after all active work, including Copilot sessions.
            return work.Concat(completed).ToArray();
        }

        /// <summary>Repository activity not involving the current user: open pull requests and
        /// issues they neither authored nor are assigned to, and builds triggered by others.</summary>
        internal static IReadOnlyList<DevHubWorkItem> GetIncoming(IEnumerable<DevHubPullRequest> pullRequests, IEnumerable<DevHubIssue> issues, IEnumerable<DevHubCiRun> builds, DevHubSortOrder order = DevHubSortOrder.MostRecent)
        {
            // These filters are the complement of the ones in GetMyWork. An open pull request or
            // issue with a link lands in exactly one of the two lists.
            var items = Sort(
                (pullRequests ?? Enumerable.Empty<DevHubPullRequest>())
                    .Where(pr => pr.IsOpen && !pr.IsAuthoredByCurrentUser && !pr.IsAssignedToCurrentUser && !pr.IsReviewRequestedForCurrentUser && !string.IsNullOrEmpty(pr.WebUrl))
                    .Select(FromPullRequest)
                    .Concat((issues ?? Enumerable.Empty<DevHubIssue>())
                        .Where(issue => !issue.IsClosed && !issue.IsAuthoredByCurrentUser && !issue.IsAssignedToCurrentUser && !string.IsNullOrEmpty(issue.WebUrl))
                        .Select(FromIssue))
                    .Concat((builds ?? Enumerable.Empty<DevHubCiRun>())
                        .Where(build => !build.IsTriggeredByCurrentUser && !string.IsNullOrEmpty(build.WebUrl))
                        .Select(FromBuild)), order)
                .ToArray();
            // Replaces the per-source section so incoming rows group together.
            foreach (var item in items)
            {
                item.Section = "Repository activity";
            }

            return items;
        }

        /// <summary>Unified-list filtering: kind selection and Needs You narrowing over any
        /// item list, activity-sorted when narrowed.</summary>
        internal static IReadOnlyList<DevHubWorkItem> Filter(IEnumerable<DevHubWorkItem> items, DevHubWorkItemKind kind, bool needsAttention)
        {
            // Kind All matches every row. Items must not be null.
            var matching = items.Where(item => (kind == DevHubWorkItemKind.All || item.Kind == kind) &&
                (!needsAttention || item.NeedsAttention));
            // Without narrowing, the input order is kept. When narrowing, ties in UpdatedAt keep
            // their input order because OrderByDescending is stable.
            return (needsAttention ? matching.OrderByDescending(item => item.UpdatedAt) : matching).ToArray();
        }

        private static IEnumerable<DevHubWorkItem> Sort(IEnumerable<DevHubWorkItem> items, DevHubSortOrder order) => DevHubItemSorter.Sort(items, order, item => item.RepoIdentifier, item => item.UpdatedAt);

        /// <summary>
        /// Any casing of "open" is shown as "Open"; other statuses pass through unchanged. A
        /// missing label list becomes empty.
        /// </summary>
        private static DevHubWorkItem FromIssue(DevHubIssue issue) => new DevHubWorkItem
        {
            Title = issue.Title,
            Detail = issue.RepoDisplayName + " / " + issue.Number,
            StatusText = string.Equals(issue.StatusText, "open", StringComparison.OrdinalIgnoreCase)
                ? "Open"
                : issue.StatusText,
            AssigneeText = string.IsNullOrWhiteSpace(issue.AssignedTo) ? null : issue.AssignedTo.Trim(),
            AttentionReason = issue.AttentionReason,
            // Only needs-attention blocked rows get the hint.
            NextActionText = issue.IsBlocked && issue.NeedsAttention ? "Unblock this task" : null,
            StatusDetails = issue.StatusDetails,
            IsCompleted = issue.IsClosed,
            IsAssignedToCurrentUser = issue.IsAssignedToCurrentUser && !issue.IsClosed,
            RepoIdentifier = issue.RepoIdentifier,
            Labels = issue.Labels ?? new List<DevHubLabel>(),
            Section = "Issues and tasks",
            WebUrl = issue.WebUrl,
            UpdatedAt = issue.UpdatedAt
        };

        /// <summary>
        /// With a branch, the tooltip reads "Branch: main" followed by the failure summary on a new
        /// line when there is one. Without a branch, it is just the summary.
        /// </summary>
        private static DevHubWorkItem FromBuild(DevHubCiRun build)
        {
            return new DevHubWorkItem
            {
                Title = build.Name,
                Detail = build.RepoDisplayName,
                StatusText = "Build " + build.Status,
                DurationText = build.DurationText,
                NextActionText = string.Equals(build.Status, "failure", StringComparison.OrdinalIgnoreCase) ? build.FailureSummary : null,
                StatusDetails = string.IsNullOrWhiteSpace(build.Branch) ? build.FailureSummary :
                    string.Join(Environment.NewLine, new[] { "Branch: " + build.Branch, build.FailureSummary }
                        .Where(value => !string.IsNullOrWhiteSpace(value))),
                RepoIdentifier = build.RepoIdentifier,
                WebUrl = build.WebUrl,
                IsBuild = true,
                IsFailedBuild = string.Equals(build.Status, "failure", StringComparison.OrdinalIgnoreCase),
                FailureUrl = build.FailureUrl,
                Section = "Builds",
                UpdatedAt = build.Timestamp
            };
        }

        /// <summary>All open pull requests authored by the current user, most recent
        /// first.</summary>
        internal static IReadOnlyList<DevHubWorkItem> GetOwnPullRequests(IEnumerable<DevHubPullRequest> pullRequests) =>
            (pullRequests ?? Enumerable.Empty<DevHubPullRequest>())
            .Where(pr => pr.IsAuthoredByCurrentUser && pr.IsOpen && !string.IsNullOrEmpty(pr.WebUrl))
            .OrderByDescending(pr => pr.UpdatedAt)
            .Select(FromPullRequest)
            .ToArray();

        /// <summary>
        /// Section defaults to "Pull requests". GetMyWork and GetIncoming may overwrite it
        /// afterwards.
        /// </summary>
        private static DevHubWorkItem FromPullRequest(DevHubPullRequest pr) => new DevHubWorkItem
        {
            Title = pr.Title,
            Detail = pr.RepoDisplayName + " / " + pr.Number,
            StatusText = pr.StatusText,
            AttentionReason = pr.AttentionReason,
            AuthorText = pr.AuthorText,
            StatusDetails = pr.StatusDetails,
            IsCompleted = !pr.IsOpen,
            RepoIdentifier = pr.RepoIdentifier,
            BranchDisplayText = pr.BranchDisplayText,
            Section = "Pull requests",
            WebUrl = pr.WebUrl,
            IsPullRequest = true,
            IsAssignedToCurrentUser = pr.IsAssignedToCurrentUser && pr.IsOpen,
            UpdatedAt = pr.UpdatedAt
        };
    }
}
