/*
 * Records pull request counts for one repository together with the status of fetching them. Every
 * property is set once by the internal constructor, which rejects a null repository and stamps the
 * UTC creation time.
 */
using System;

namespace StartScreen.Models.DevHub
{
    /// <summary>Pull request counts fetched for one repository, with the fetch outcome.</summary>
    public sealed class DevHubRepoSummary
    {
        public RemoteRepoIdentifier RepoIdentifier { get; }

        /// <summary>
        /// Null unless the constructor is given a count, so a count of zero stays distinct from an
        /// unknown count.
        /// </summary>
        public int? OpenPullRequests { get; }

        public int? RequestedReviews { get; }

        public DevHubRepoSummaryStatus Status { get; }

        public string StatusMessage { get; }

        /// <summary>UTC instant the summary was created.</summary>
        public DateTime FetchedAt { get; }

        internal DevHubRepoSummary(RemoteRepoIdentifier repo, DevHubRepoSummaryStatus status, int? openPullRequests = null, int? requestedReviews = null, string statusMessage = null)
        {
            RepoIdentifier = repo ?? throw new ArgumentNullException(nameof(repo));
            Status = status;
            OpenPullRequests = openPullRequests;
            RequestedReviews = requestedReviews;
            StatusMessage = statusMessage;
            FetchedAt = DateTime.UtcNow;
        }
    }
}
