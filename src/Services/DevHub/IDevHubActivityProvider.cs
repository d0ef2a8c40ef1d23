/*
 * Declares the contracts that DevHub code uses to load activity and signed-in users. One generic
 * fetch returns a snapshot for a chosen activity kind and an optional repository. Typed queries
 * return the user's pull requests, issues, CI runs and the detail of one repository. Three
 * separate interfaces supply authenticated users: directly with an optional forced refresh, from
 * cache given a known list, or in a refresh context. Every method is asynchronous and takes a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using StartScreen.Models.DevHub;

namespace StartScreen.Services.DevHub;

internal interface IDevHubActivitySource
{
    /// <summary>
    /// Returns a whole snapshot for one kind, unlike the typed lists returned by the provider
    /// methods below.
    /// </summary>
    Task<DevHubActivitySnapshot> FetchActivityAsync(
        DevHubActivityKind kind, DevHubActivityOptions options,
        RemoteRepoIdentifier? repo, CancellationToken cancellationToken);
}

internal enum DevHubActivityKind
{
    Issues,
    PullRequests,
    CiRuns,
    Repository
}

internal interface IDevHubActivityProvider
{
    Task<IReadOnlyList<DevHubPullRequest>> GetUserPullRequestsAsync(DevHubActivityOptions options, CancellationToken cancellationToken);
    Task<IReadOnlyList<DevHubIssue>> GetUserIssuesAsync(DevHubActivityOptions options, CancellationToken cancellationToken);
    Task<IReadOnlyList<DevHubCiRun>> GetUserCiRunsAsync(DevHubActivityOptions options, CancellationToken cancellationToken);
    Task<DevHubRepoDetail> GetRepoDetailAsync(RemoteRepoIdentifier repo, DevHubActivityOptions options, CancellationToken cancellationToken);
}

internal interface IDevHubAuthenticationProvider
{
    Task<IReadOnlyList<DevHubUser>> GetAuthenticatedUsersAsync(bool forceRefresh, CancellationToken cancellationToken);
}

internal interface IDevHubCachedAuthenticationProvider
{
    Task<IReadOnlyList<DevHubUser>> GetCachedAuthenticatedUsersAsync(
        IReadOnlyList<DevHubUser> users, DevHubRefreshContext context, CancellationToken cancellationToken);
}

internal interface IDevHubRefreshProvider
{
    Task<IReadOnlyList<DevHubUser>> GetAuthenticatedUsersAsync(
        DevHubRefreshContext context, CancellationToken cancellationToken);
}
