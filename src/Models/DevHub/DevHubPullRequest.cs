using System;
using System.Collections.Generic;
using System.Globalization;

namespace StartScreen.Models.DevHub
{
    /// <summary>A pull request as a repository provider reports it.</summary>
    internal sealed class DevHubPullRequest
    {
        public string Number { get; set; }
        public string Title { get; set; }
        public string WebUrl { get; set; }
        public RemoteRepoIdentifier RepoIdentifier { get; set; }
        public string RepoDisplayName => RepoIdentifier?.DisplayName;

        /// <summary>Repository of the source branch; another one than <see cref="RepoIdentifier"/> for a fork.</summary>
        public RemoteRepoIdentifier SourceRepoIdentifier { get; set; }
        public string SourceBranch { get; set; }
        public string BranchDisplayText => string.IsNullOrEmpty(SourceBranch) ? null : "Branch: " + SourceBranch;

        /// <summary>The host's own state name, such as "open" or "draft".</summary>
        public string Status { get; set; }
        public bool IsOpen { get; set; }
        public bool IsMerged { get; set; }
        public bool IsApproved { get; set; }
        public bool HasChangesRequested { get; set; }

        /// <summary>Rollup of the checks: success, failure, pending, cancelled or skipped.</summary>
        public string CiStatus { get; set; }

        /// <summary>The commit the checks ran on, which may lag behind <see cref="HeadCommitId"/>.</summary>
        public string ChecksCommitId { get; set; }
        public string HeadCommitId { get; set; }

        /// <summary>Null when the host did not report discussions.</summary>
        public int? UnresolvedThreadCount { get; set; }

        /// <summary>Linked work items: URL to title.</summary>
        public IReadOnlyDictionary<string, string> LinkedWorkItems { get; set; }
        public string AuthorText { get; set; }
        public string AttentionReason { get; set; }
        public bool NeedsAttention => !string.IsNullOrEmpty(AttentionReason);
        public string StatusDetails { get; set; }
        public bool IsAuthoredByCurrentUser { get; set; }
        public bool IsAssignedToCurrentUser { get; set; }
        public bool IsReviewRequestedForCurrentUser { get; set; }

        /// <summary>UTC instant of the latest activity.</summary>
        public DateTime UpdatedAt { get; set; }

        public string StatusText =>
            IsMerged ? "Merged"
            : !IsOpen ? "Closed"
            : HasChangesRequested ? "Changes requested"
            : CiStatus == "failure" ? "Checks failing"
            : IsApproved ? "Approved"
            : "Open";

        /// <summary>
        /// The severity bucket of a status text, shared by every DevHub row: Error, Success,
        /// Warning, Muted, or Running for work still in progress and for unknown text.
        /// </summary>
        internal static string GetStatusCategory(string statusText)
        {
            var text = (statusText ?? string.Empty).ToLowerInvariant();
            bool Has(params string[] words) => Array.Exists(words, word => text.Contains(word));
            return Has("fail", "changes requested", "error") ? "Error"
                : Has("success", "approved", "merged", "completed", "resolved", "done") ? "Success"
                : Has("blocked", "waiting") ? "Warning"
                : Has("closed", "cancel", "skipped", "abandoned", "draft") ? "Muted"
                : "Running";
        }

        /// <summary>
        /// A compact age: "now", "5m", "3h", "2d", then the date. Empty for an unknown time.
        /// <paramref name="updatedAt"/> is UTC and <paramref name="now"/> local.
        /// </summary>
        internal static string FormatActivityDate(DateTime updatedAt, DateTime now)
        {
            if (updatedAt == default) return string.Empty;
            var local = updatedAt.ToLocalTime();
            var age = now - local;
            return age < TimeSpan.FromMinutes(1) ? "now"
                : age < TimeSpan.FromHours(1) ? ((int)age.TotalMinutes).ToString(CultureInfo.CurrentCulture) + "m"
                : age < TimeSpan.FromDays(1) ? ((int)age.TotalHours).ToString(CultureInfo.CurrentCulture) + "h"
                : age < TimeSpan.FromDays(7) ? ((int)age.TotalDays).ToString(CultureInfo.CurrentCulture) + "d"
                : local.ToString(local.Year == now.Year ? "MMM d" : "MMM d, yyyy", CultureInfo.CurrentCulture);
        }
    }
}
