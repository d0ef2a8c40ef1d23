/*
 * Enumerations shared by the DevHub activity code: outcome states for an activity fetch and a
 * repository summary, plus the choices for the default tab, sort order and work item filter.
 */
namespace StartScreen.Models.DevHub;

public enum DevHubActivityStatus
{
    Success,
    Partial,
    Unavailable,
    Unauthorized
}

public enum DevHubDefaultTab
{
    Issues,
    PullRequests,
    Builds,
    Overview,
    NeedsYou,
    MyWork,
    Incoming
}

public enum DevHubRepoSummaryStatus
{
    Ready,
    Unsupported,
    Unauthorized,
    Unavailable
}

public enum DevHubSortOrder
{
    MostRecent,
    GitHubFirst,
    AzureDevOpsFirst
}

internal enum DevHubWorkItemKind
{
    All,
    PullRequest,
    Issue,
    Copilot,
    Build
}
