/*
 * Exercises the developer-hub model: it splits pull requests, issues, CI runs and Copilot sessions
 * into a my-work list and an incoming list, then sorts and filters them. It also maps status words
 * to categories and ages to short labels, parses remote URLs into repository identifiers, and
 * stores pin and snooze preferences as JSON. The activity view model joins these pieces. Shared
 * factories build every fixture relative to one captured clock, so each age is a number of hours
 * before it. The view model test reads its clock through a closure, so moving a local variable
 * forward is enough to expire a snooze.
 */
using System;
using System.IO;
using System.Linq;
using StartScreen.Models;
using StartScreen.Models.DevHub;
using StartScreen.ToolWindows.Controls;
using Xunit;

namespace StartScreen.Tests
{
    public class DevHubModelTests
    {
        /// <summary>
        /// Captured once, so every fixture's age is an offset from the same instant and comparisons
        /// against it stay exact within a run.
        /// </summary>
        internal static readonly DateTime Now = DateTime.UtcNow;
        /// <summary>
        /// Shared GitHub and Azure DevOps identifiers; the equality test expects a reparsed
        /// upper-case SSH form of the GitHub remote to match this one.
        /// </summary>
        internal static RemoteRepoIdentifier GitHubRepo = RemoteRepoIdentifier.TryParse("https://github.com/contoso/app");
        internal static RemoteRepoIdentifier AdoRepo = RemoteRepoIdentifier.TryParse("https://dev.azure.com/fabrikam/web/_git/site");

        /// <summary>
        /// Builds a pull request updated hoursAgo before Now. It defaults to the GitHub repository,
        /// and its web URL follows the Azure DevOps pattern only when AdoRepo is passed.
        /// </summary>
        internal static DevHubPullRequest Pr(string number, double hoursAgo, RemoteRepoIdentifier repo = null, bool mine = false, bool review = false,
            bool open = true, bool merged = false, string attention = null) => new DevHubPullRequest
        {
            Number = number, Title = "PR " + number, RepoIdentifier = repo ?? GitHubRepo, IsOpen = open, IsMerged = merged,
            WebUrl = repo == AdoRepo ? "https://dev.azure.com/fabrikam/web/_git/site/pullrequest/" + number : "https://github.com/contoso/app/pull/" + number,
            IsAuthoredByCurrentUser = mine, IsReviewRequestedForCurrentUser = review, AttentionReason = attention, UpdatedAt = Now.AddHours(-hoursAgo)
        };

        /// <summary>
        /// Builds a Copilot session whose last activity is hoursAgo before Now; running sets
        /// IsResponding.
        /// </summary>
        internal static CopilotActivitySession Session(string id, double hoursAgo, bool running = false) => new CopilotActivitySession
        {
            Id = id, Title = "Session " + id, WorkingDirectory = "/src/" + id, IsResponding = running, LastActivity = new DateTimeOffset(Now.AddHours(-hoursAgo))
        };

        [Fact]
        public void GetMyWorkAndIncoming_SplitSortAndFilterTheActivity()
        {
            // PR 2 is neither authored nor review-requested, so it ends up in incoming. PR 3 is
            // merged and PR 5 closed without merging; the expected lists show the first as
            // completed and leave the second out.
            var pullRequests = new[]
            {
                Pr("1", 1, mine: true), Pr("2", 2, AdoRepo), Pr("3", 72, mine: true, open: false, merged: true),
                Pr("4", 3, AdoRepo, review: true, attention: "Review requested"), Pr("5", 4, open: false, mine: true),
            };
            var issues = new[]
            {
                new DevHubIssue { Number = "9", Title = "Bug", WebUrl = "https://github.com/contoso/app/issues/9", RepoIdentifier = GitHubRepo, IsAssignedToCurrentUser = true, StatusText = "OPEN", UpdatedAt = Now.AddHours(-5) },
                new DevHubIssue { Number = "8", Title = "Done", WebUrl = "https://github.com/contoso/app/issues/8", RepoIdentifier = GitHubRepo, IsAuthoredByCurrentUser = true, IsClosed = true, StatusText = "closed", UpdatedAt = Now.AddDays(-1) },
            };
            var builds = new[]
            {
                new DevHubCiRun { Name = "CI", WebUrl = "https://github.com/contoso/app/actions/runs/1", RepoIdentifier = GitHubRepo, Status = "failure", FailureSummary = "Tests failed", Branch = "main", IsTriggeredByCurrentUser = true, Timestamp = Now.AddHours(-6) },
                new DevHubCiRun { Name = "Nightly", WebUrl = "https://github.com/contoso/app/actions/runs/2", RepoIdentifier = GitHubRepo, Status = "success", Timestamp = Now },
            };
            // The running session is older than the idle one.
            var sessions = new[] { Session("old", 9), Session("live", 10, running: true) };

            // With includeCompleted the expected order starts with open items by age: PR 1 at 1h,
            // review-requested PR 4 at 3h, assigned issue 9 at 5h and the own failed CI run at 6h.
            // Both sessions follow, with the running one ahead of the newer idle one, then closed
            // issue 8 and merged PR 3. Owner and project prefixes are stripped before comparing,
            // and PR 2, PR 5 and the Nightly run are absent.
            var myWork = DevHubWorkItem.GetMyWork(pullRequests, issues, sessions, DevHubSortOrder.MostRecent, includeCompleted: true, builds);
            Assert.Equal(new[] { "app/1", "site/4", "app/9", "app", "live", "old", "app/8", "app/3" },
                myWork.Select(item => item.Detail.Replace("contoso/", "").Replace("web/", "").Replace(" / ", "/")));
            // The issue's raw status OPEN comes back as Open.
            Assert.Equal("Open", myWork[2].StatusText);
            Assert.True(myWork[3].IsFailedBuild);
            // The tooltip joins the branch line and the failure summary with Environment.NewLine.
            Assert.Equal("Branch: main" + Environment.NewLine + "Tests failed", myWork[3].DetailToolTip);
            // The closed issue is the first item of the completed section.
            Assert.Equal("Recently completed", myWork[6].Section);

            // Without includeCompleted, merged PR 3 drops out. Azure DevOps first puts PR 4 ahead
            // of the more recent GitHub PR 1.
            var adoFirst = DevHubWorkItem.GetMyWork(pullRequests, issues, sessions, DevHubSortOrder.AzureDevOpsFirst);
            Assert.Equal(new[] { "4", "1" }, adoFirst.Where(item => item.IsPullRequest).Select(item => item.Detail.Split('/').Last().Trim()));

            // Incoming holds the Nightly run and PR 2, the items left out of my work here. GitHub
            // first puts the run ahead of the Azure DevOps pull request.
            var incoming = DevHubWorkItem.GetIncoming(pullRequests, issues, builds, DevHubSortOrder.GitHubFirst);
            Assert.Equal(new[] { "Nightly", "PR 2" }, incoming.Select(item => item.Title));
            Assert.All(incoming, item => Assert.Equal("Repository activity", item.Section));

            // Among the pull requests, only PR 4 carries an attention reason.
            Assert.Equal(new[] { "PR 4" }, DevHubWorkItem.Filter(myWork, DevHubWorkItemKind.PullRequest, needsAttention: true).Select(item => item.Title));
            // The kind filter keeps both sessions, running or not.
            Assert.Equal(2, DevHubWorkItem.Filter(myWork, DevHubWorkItemKind.Copilot, needsAttention: false).Count);
        }

        [Fact]
        public void StatusCategoryAndActivityDate_FollowTheStatusWordsAndTheAge()
        {
            // A failure word or changes requested maps to Error, merged maps to Success, closed
            // maps to Muted, and a null status maps to Running.
            Assert.Equal("Error", DevHubPullRequest.GetStatusCategory("Build failure"));
            Assert.Equal("Error", DevHubPullRequest.GetStatusCategory(Pr("1", 0, open: true).StatusText.Replace("Open", "Changes requested")));
            Assert.Equal("Success", DevHubPullRequest.GetStatusCategory(Pr("1", 0, merged: true).StatusText));
            Assert.Equal("Muted", DevHubPullRequest.GetStatusCategory(Pr("1", 0, open: false).StatusText));
            Assert.Equal("Running", DevHubPullRequest.GetStatusCategory(null));
            // The reference time is local, while the inputs are passed as UTC.
            var now = new DateTime(2030, 6, 15, 12, 0, 0, DateTimeKind.Local);
            // A default date gives an empty label. Twenty seconds gives now, and minutes, hours
            // and days give 5m, 3h and 2d.
            Assert.Equal("", DevHubPullRequest.FormatActivityDate(default, now));
            Assert.Equal("now", DevHubPullRequest.FormatActivityDate(now.AddSeconds(-20).ToUniversalTime(), now));
            Assert.Equal("5m", DevHubPullRequest.FormatActivityDate(now.AddMinutes(-5).ToUniversalTime(), now));
            Assert.Equal("3h", DevHubPullRequest.FormatActivityDate(now.AddHours(-3).ToUniversalTime(), now));
            Assert.Equal("2d", DevHubPullRequest.FormatActivityDate(now.AddDays(-2).ToUniversalTime(), now));
            // At thirty days the label falls back to a month-and-day format of the local date.
            Assert.Equal(now.AddDays(-30).ToString("MMM d"), DevHubPullRequest.FormatActivityDate(now.AddDays(-30).ToUniversalTime(), now));
        }

        /// <summary>
        /// Each case gives a remote, its canonical ToString and its DisplayName. A trailing .git is
        /// removed and owner case is kept, and SSH forms give the same result as HTTPS. Azure
        /// DevOps remotes become dev.azure.com/organization/project/repo whether they use a user
        /// prefix, the v3 SSH form or the organization host with DefaultCollection. _git directly
        /// under the organization reuses the repo name as project, and an on-premises server keeps
        /// its host, port and collection path.
        /// </summary>
        [Theory]
        [InlineData("https://github.com/Contoso/App.git", "github.com/Contoso/App", "Contoso/App")]
        [InlineData("git@github.com:contoso/app.git", "github.com/contoso/app", "contoso/app")]
        [InlineData("ssh://git@github.com/contoso/app", "github.com/contoso/app", "contoso/app")]
        [InlineData("https://fabrikam@dev.azure.com/fabrikam/web/_git/site", "dev.azure.com/fabrikam/web/site", "web/site")]
        [InlineData("git@ssh.dev.azure.com:v3/fabrikam/web/site", "dev.azure.com/fabrikam/web/site", "web/site")]
        [InlineData("https://fabrikam.visualstudio.com/DefaultCollection/web/_git/site", "dev.azure.com/fabrikam/web/site", "web/site")]
        [InlineData("https://dev.azure.com/fabrikam/_git/web", "dev.azure.com/fabrikam/web/web", "web/web")]
        [InlineData("https://tfs.example.test:8080/tfs/Main/web/_git/site", "tfs.example.test:8080/tfs/Main/web/site", "web/site")]
        internal void TryParse_ReadsGitHubAndAzureDevOpsRemotes(string remote, string expected, string displayName)
        {
            var repository = RemoteRepoIdentifier.TryParse(remote);
            Assert.Equal(expected, repository.ToString());
            Assert.Equal(displayName, repository.DisplayName);
        }

        [Fact]
        public void TryParse_RefusesOtherRemotesAndComparesWithoutCase()
        {
            // Other hosts, a GitHub URL without a repository segment, a local path and null all
            // give null.
            Assert.Null(RemoteRepoIdentifier.TryParse("https://gitlab.com/contoso/app.git"));
            Assert.Null(RemoteRepoIdentifier.TryParse("https://github.com/contoso"));
            Assert.Null(RemoteRepoIdentifier.TryParse("C:\\src\\app"));
            Assert.Null(RemoteRepoIdentifier.TryParse(null));
            // For an on-premises server the base URL runs up to the collection, and the collection
            // name becomes the owner.
            var server = RemoteRepoIdentifier.TryParse("https://tfs.example.test/tfs/Main/web/_git/site");
            Assert.True(server.IsAzureDevOpsServer);
            Assert.Equal("https://tfs.example.test/tfs/Main", server.BaseUrl);
            Assert.Equal("Main", server.Owner);
            // Equality and hash codes ignore case and URL form.
            Assert.Equal(GitHubRepo, RemoteRepoIdentifier.TryParse("git@github.com:CONTOSO/APP.git"));
            Assert.Equal(GitHubRepo.GetHashCode(), RemoteRepoIdentifier.TryParse("git@github.com:CONTOSO/APP.git").GetHashCode());
            Assert.NotEqual(GitHubRepo, AdoRepo);
        }

        [Fact]
        public void Preferences_ExpireSnoozesRejectBadInputAndKeepTheirLimit()
        {
            var item = DevHubWorkItem.GetOwnPullRequests(new[] { Pr("1", 1, mine: true) }).Single();
            var copilot = DevHubWorkItem.GetCopilotItems(new[] { Session("s", 1) }, false).Single();
            var preferences = new DevHubItemPreferences();
            // Snooze refuses an end in the past, and also a future end of local kind, so ends are
            // expected in UTC.
            Assert.Throws<ArgumentException>(() => preferences.Snooze(item, Now.AddMinutes(-1), Now));
            Assert.Throws<ArgumentException>(() => preferences.Snooze(item, DateTime.Now.AddHours(1), Now));
            // Copilot items can't be pinned, and the refused pin leaves no trace.
            Assert.Throws<ArgumentException>(() => preferences.SetPinned(copilot, true, Now));
            Assert.False(preferences.IsPinned(copilot));

            preferences.Snooze(item, Now.AddHours(1), Now);
            Assert.Equal(Now.AddHours(1), preferences.NextExpiry(Now));
            // A JSON round trip keeps the snooze end. Serializing after that end has passed drops
            // the entry and leaves an empty object.
            var restored = DevHubItemPreferences.FromJson(preferences.ToJson(Now));
            Assert.Equal(Now.AddHours(1), restored.GetSnoozedUntil(item));
            Assert.Equal("{}", restored.ToJson(Now.AddHours(2)));

            // Loading rejects a null entry, a snooze time with no UTC designator, and a null
            // document.
            Assert.Throws<InvalidDataException>(() => DevHubItemPreferences.FromJson("{\"x\":null}"));
            Assert.Throws<InvalidDataException>(() => DevHubItemPreferences.FromJson("{\"x\":{\"SnoozedUntilUtc\":\"2030-01-01T00:00:00\"}}"));
            Assert.Throws<InvalidDataException>(() => DevHubItemPreferences.FromJson("null"));
            // Two thousand pinned entries load as a full store: pinning one more throws, and a
            // document with one extra entry fails to load.
            var full = "{" + string.Join(",", Enumerable.Range(0, 2000).Select(i => "\"k" + i + "\":{\"IsPinned\":true}")) + "}";
            Assert.Throws<InvalidOperationException>(() => DevHubItemPreferences.FromJson(full).SetPinned(item, true, Now));
            Assert.Throws<InvalidDataException>(() => DevHubItemPreferences.FromJson(full.Replace("{\"k0\"", "{\"extra\":{\"IsPinned\":true},\"k0\"")));
        }

        [Fact]
        public void ActivityViewModel_CountsAttentionAndHidesSnoozedItemsUntilTheyExpire()
        {
            // The clock lambda reads this local, so reassigning it later moves the view model's
            // time.
            var now = Now;
            var viewModel = new DevHubActivityViewModel(() => now);
            var pullRequests = new[] { Pr("1", 1, mine: true), Pr("2", 2, mine: true, attention: "Checks failing"), Pr("3", 3) };
            var preferences = new DevHubItemPreferences();
            viewModel.SetPreferences(preferences, showSnoozed: false);
            viewModel.UpdateRepositoryActivity(pullRequests, new DevHubIssue[0], new DevHubCiRun[0], new[] { Session("s", 1) }, DevHubSortOrder.MostRecent, false);

            // My work counts PR 1, PR 2 and the session. PR 3 is the single incoming item, and the
            // count text has a leading space; only PR 2 needs attention.
            Assert.Equal(3, viewModel.MyWorkCount);
            Assert.Equal(" 1", viewModel.IncomingCountText);
            Assert.Equal("Attention (1)", viewModel.AttentionFilterText);
            // Before an initial filter is chosen, the visible list holds just the session.
            Assert.Equal("s", viewModel.MyWorkItems.Single().CopilotSessionId);
            // The first call switches to the attention filter, which leaves PR 2; a second call
            // changes nothing.
            Assert.True(viewModel.TrySelectInitialFilter());
            Assert.Equal("PR 2", viewModel.MyWorkItems.Single().Title);
            Assert.False(viewModel.TrySelectInitialFilter());

            var first = viewModel.IncomingItems.Single();
            // A freshly built item for PR 1 is enough to pin the one the view model holds. The pin
            // raises the attention count, and the pinned item sorts first.
            preferences.SetPinned(DevHubWorkItem.GetOwnPullRequests(new[] { Pr("1", 1, mine: true) }).Single(), true, now);
            preferences.Snooze(first, now.AddHours(1), now);
            viewModel.SetMyWorkFilter(DevHubWorkItemKind.All, attention: false);
            // Refresh receives no pull requests, yet it reapplies preferences to the activity
            // already held. The snoozed PR 3 leaves incoming empty.
            viewModel.Refresh(new CopilotActivitySession[0], DevHubSortOrder.MostRecent, false);
            Assert.True(viewModel.IsIncomingEmpty);
            Assert.Equal("Attention (2)", viewModel.AttentionFilterText);
            Assert.Equal("Pinned to Attention", viewModel.MyWorkItems[0].PreferenceText);

            // Two hours later the one-hour snooze has lapsed, and PR 3 returns.
            now = now.AddHours(2);
            viewModel.Refresh(new CopilotActivitySession[0], DevHubSortOrder.MostRecent, false);
            Assert.False(viewModel.IsIncomingEmpty);
        }
    }
}
