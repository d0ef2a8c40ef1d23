/*
 * Matches pull requests to a recent workspace's current Git branch and formats them as a
 * multi-line summary. MatchBranch selects and orders the matches. Format uses it, with closed pull
 * requests excluded, and builds the text for at most two of them. Brief shortens titles and
 * linked-item names so the lines stay compact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using StartScreen.Models;
using StartScreen.Models.DevHub;

namespace StartScreen.Services
{
    internal static class WorkspaceActivity
    {
        /// <summary>
        /// Returns nothing when the remote URL cannot be parsed, when there is no branch, or when
        /// HEAD is detached. In those cases there is no branch to match on.
        /// </summary>
        static internal IReadOnlyList<DevHubPullRequest> MatchBranch(
            MruItem item,
            IEnumerable<DevHubPullRequest> pullRequests,
            bool includeClosed = false)
        {
            var repository = RemoteRepoIdentifier.TryParse(item.RemoteUrl);
            if (repository == null || !item.HasGitBranch || item.IsDetachedHead)
            {
                return Array.Empty<DevHubPullRequest>();
            }

            // The branch name must match exactly and case-sensitively. Duplicate pull requests
            // that share a WebUrl collapse to the first one seen, and the rest are ordered newest
            // update first.
            return pullRequests
                .Where(pr => (pr.IsOpen || includeClosed) && !string.IsNullOrEmpty(pr.WebUrl)
                          && repository.Equals(pr.SourceRepoIdentifier)
                          && string.Equals(pr.SourceBranch, item.GitBranch, StringComparison.Ordinal))
                .GroupBy(pr => pr.WebUrl, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderByDescending(pr => pr.UpdatedAt)
                .ToArray();
        }

        /// <summary>
        /// Returns null when no open pull request matches, so callers can skip showing anything.
        /// incomplete only picks the wording of the closing line.
        /// </summary>
        static internal string Format(MruItem item, IEnumerable<DevHubPullRequest> pullRequests, bool incomplete)
        {
            var matches = MatchBranch(item, pullRequests);
            if (matches.Count == 0)
            {
                return null;
            }

            var lines = new List<string>();
            foreach (var pr in matches.Take(2))
            {
                lines.Add($"Branch PR {pr.Number}: {Brief(pr.Title)}");
                lines.Add(pr.StatusText);
                if (!string.IsNullOrEmpty(pr.CiStatus))
                {
                    // Says whether the checks ran on the commit checked out locally; a missing
                    // checks commit is reported as unverified rather than as different.
                    var sameCommit = !string.IsNullOrEmpty(item.HeadCommitId)
                                  && !string.IsNullOrEmpty(pr.ChecksCommitId)
                                  && string.Equals(item.HeadCommitId, pr.ChecksCommitId, StringComparison.OrdinalIgnoreCase);
                    var commitText = sameCommit ? "local HEAD"
                                   : string.IsNullOrEmpty(pr.ChecksCommitId) ? "commit not verified"
                                   : "different commit";
                    lines.Add($"PR checks: {pr.CiStatus} ({commitText})");
                }
                // Only reported when both commit IDs are known, so missing data never produces a
                // false mismatch.
                if (!string.IsNullOrEmpty(item.HeadCommitId)
                    && !string.IsNullOrEmpty(pr.HeadCommitId)
                    && !string.Equals(item.HeadCommitId, pr.HeadCommitId, StringComparison.OrdinalIgnoreCase))
                {
                    lines.Add("Local HEAD differs from the PR head.");
                }
                if (pr.UnresolvedThreadCount > 0)
                {
                    lines.Add($"Unresolved discussions: {pr.UnresolvedThreadCount}");
                }
                if (pr.LinkedWorkItems != null)
                {
                    foreach (var linked in pr.LinkedWorkItems.Take(2))
                    {
                        // Shows the item's value, falling back to its key when the value is blank.
                        lines.Add("Linked: " + Brief(string.IsNullOrWhiteSpace(linked.Value) ? linked.Key : linked.Value));
                    }
                    if (pr.LinkedWorkItems.Count > 2)
                    {
                        lines.Add($"And {pr.LinkedWorkItems.Count - 2} more linked items.");
                    }
                }
            }
            if (matches.Count > 2)
            {
                lines.Add($"And {matches.Count - 2} more branch PRs in loaded activity.");
            }
            lines.Add(incomplete
                ? "Cached or incomplete activity. Refresh for current details."
                : "From loaded activity; not a complete PR inventory.");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Collapses every run of whitespace to one space and caps the result at 160 characters.
        /// For example, a 200-character title becomes its first 157 characters plus "...", which is
        /// 160.
        /// </summary>
        static private string Brief(string text)
        {
            var normalized = string.Join(" ",
                (text ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            return normalized.Length <= 160 ? normalized : normalized.Substring(0, 157) + "...";
        }
    }
}
