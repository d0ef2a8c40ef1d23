/*
 * Builds the opening chat prompt for a DevHub work item. The prompt is a request chosen by the
 * item's kind, then its detail and title, then an attention reason and failure text when they are
 * present, and finally a link.
 */
using System;
using StartScreen.Models.DevHub;

namespace StartScreen.Services
{
    /// <summary>The first prompt of a Copilot chat about a DevHub work item.</summary>
    internal static class CopilotWorkItemPrompt
    {
        /// <summary>A chat needs a repository item with a title and a web link to point Copilot at.</summary>
        internal static bool CanStartChat(DevHubWorkItem item) =>
            item != null && item.IsRepositoryItem && !string.IsNullOrWhiteSpace(item.Title) &&
            Uri.TryCreate(item.WebUrl, UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp);

        internal static string Build(DevHubWorkItem item)
        {
            if (!CanStartChat(item)) throw new ArgumentException("A repository work item with a link is required.", nameof(item));
            // The failed-build test comes before the build test so that a failed build gets its
            // own request. For an issue with Detail "D", DisplayTitle "T" and no attention reason,
            // the result is "Fix this issue. Issue D: T. Link: " followed by WebUrl.
            var request = item.IsFailedBuild ? "Investigate why this build failed and fix the cause."
                : item.IsBuild ? "Look into this build."
                : item.IsPullRequest ? "Help me finish this pull request and address its open feedback."
                : "Fix this issue.";
            // The kind label depends only on IsBuild and IsPullRequest, and anything else is
            // called an issue, so a failed build is labelled "Build".
            var kind = item.IsBuild ? "Build" : item.IsPullRequest ? "Pull request" : "Issue";
            return request + " " + kind + " " + item.Detail + ": " + item.DisplayTitle + ". " +
                (string.IsNullOrEmpty(item.AttentionReason) ? "" : "Needs attention: " + item.AttentionReason + ". ") +
                (item.IsFailedBuild && !string.IsNullOrEmpty(item.NextActionText) ? "Failure: " + item.NextActionText + ". " : "") +
                "Link: " + (item.IsFailedBuild && !string.IsNullOrEmpty(item.FailureUrl) ? item.FailureUrl : item.WebUrl);
        }
    }
}
