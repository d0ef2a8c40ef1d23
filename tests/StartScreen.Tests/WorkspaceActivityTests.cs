/*
 * Tests two things. WorkspaceActivity describes a workspace's branch pull requests as lines of
 * text. WorkspaceVisitHistory captures, saves, reads and compares snapshots of a workspace visit.
 * Workspace builds a folder item with local git details, and BranchPr builds a pull request whose
 * fields are set to produce the checks, head, discussion and linked-item lines. GitHubRepo and Now
 * come from DevHubModelTests through the static using.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using StartScreen.Models;
using StartScreen.Models.DevHub;
using StartScreen.Services;
using Xunit;
using static StartScreen.Tests.DevHubModelTests;

namespace StartScreen.Tests
{
    public class WorkspaceActivityTests
    {
        /// <summary>
        /// detached clears the branch name, which gives a workspace with no branch to match.
        /// </summary>
        private static MruItem Workspace(string branch = "feature", bool detached = false)
        {
            var item = new MruItem { Path = Path.Combine(Path.GetTempPath(), "app"), Type = MruItemType.Folder };
            item.SetLocalDetails(new GitStatus { BranchName = detached ? null : branch, IsDetachedHead = detached, HeadCommitId = "abc123", RemoteUrl = "git@github.com:contoso/app.git" }, true);
            return item;
        }

        /// <summary>
        /// ChecksCommitId differs from the workspace HEAD only in letter case, which gives the
        /// local HEAD checks line, while HeadCommitId differs outright. UpdatedAt moves back one
        /// hour per PR number, so "8" is older than "7". Of the three linked items, one has a blank
        /// title.
        /// </summary>
        private static DevHubPullRequest BranchPr(string number, bool open = true, string checks = "success", int? threads = 2) => new DevHubPullRequest
        {
            Number = number, Title = "Fix   the\nlogin", WebUrl = "https://github.com/contoso/app/pull/" + number, IsOpen = open, IsMerged = !open, Status = open ? "open" : "closed",
            RepoIdentifier = GitHubRepo, SourceRepoIdentifier = GitHubRepo, SourceBranch = "feature", CiStatus = checks,
            ChecksCommitId = "ABC123", HeadCommitId = "def456", UnresolvedThreadCount = threads, UpdatedAt = Now.AddHours(-int.Parse(number)),
            LinkedWorkItems = new Dictionary<string, string> { ["https://github.com/contoso/app/issues/1"] = "Login broken", ["https://github.com/contoso/app/issues/2"] = " ", ["https://github.com/contoso/app/issues/3"] = "Third" }
        };

        [Fact]
        public void Format_DescribesTheOpenPullRequestsOfTheBranch()
        {
            // PR 8 is closed, and PR 9 uses "Feature" and has no RepoIdentifier; the expected text
            // covers PR 7 alone.
            var pullRequests = new[] { BranchPr("7"), BranchPr("8", open: false), new DevHubPullRequest { Number = "9", IsOpen = true, WebUrl = "https://github.com/contoso/app/pull/9", SourceRepoIdentifier = GitHubRepo, SourceBranch = "Feature" } };

            var text = WorkspaceActivity.Format(Workspace(), pullRequests, incomplete: false).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

            // The title's runs of whitespace collapse to single spaces and the blank-titled link
            // shows its URL. Only two links are listed, followed by a count of the rest. The
            // inventory note appears even though incomplete is false.
            Assert.Equal(new[]
            {
                "Branch PR 7: Fix the login", "Open", "PR checks: success (local HEAD)", "Local HEAD differs from the PR head.",
                "Unresolved discussions: 2", "Linked: Login broken", "Linked: https://github.com/contoso/app/issues/2", "And 1 more linked items.",
                "From loaded activity; not a complete PR inventory."
            }, text);
            Assert.Null(WorkspaceActivity.Format(Workspace(detached: true), pullRequests, false));
            Assert.Null(WorkspaceActivity.Format(Workspace("main"), pullRequests, false));
            // With closed PRs included, PR 7 and PR 8 match, and PR 9 still does not.
            Assert.Equal(2, WorkspaceActivity.MatchBranch(Workspace(), pullRequests, includeClosed: true).Count);
        }

        [Fact]
        public async Task VisitHistory_ComparesLikeSnapshotsAndKeepsTheLatestVisit()
        {
            using var folder = new TempFolder();
            var file = Path.Combine(folder.Path, "visits.json");
            var issues = new[] { new DevHubIssue { WebUrl = "https://github.com/contoso/app/issues/1", StatusText = "Open" } };
            // The closed PR is merged, so its status is captured as Merged. The SSH remote URL is
            // stored in host/owner/repo form.
            var first = WorkspaceVisitHistory.Capture(Workspace(), new[] { BranchPr("7"), BranchPr("8", open: false) }, issues, "DevHub", Now.AddDays(-1));
            Assert.Equal(new[] { "open", "Merged" }, first.PullRequests.Select(pr => pr.Status));
            Assert.Equal("github.com/contoso/app", first.Repository);
            await WorkspaceVisitHistory.SaveAsync(file, first, CancellationToken.None);

            issues[0].StatusText = "Closed";
            // On the second visit PR 7's checks fail and it gains a discussion, PR 5 is new, PR 8
            // is absent and the issue is now closed.
            var second = WorkspaceVisitHistory.Capture(Workspace(), new[] { BranchPr("7", checks: "failure", threads: 3), BranchPr("5") }, issues, "DevHub", Now);
            var previous = (await WorkspaceVisitHistory.ReadAsync(file, CancellationToken.None)).Single();
            // incomplete: true appends the partial-comparison line, and the first line names when
            // the previous visit was opened.
            var changes = WorkspaceVisitHistory.Compare(previous, second, incomplete: true).Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.StartsWith("Since opened ", changes[0]);
            Assert.Equal(new[]
            {
                "PR 5 is newly present in loaded activity.", "PR 7 checks: success -> failure.", "PR 7 unresolved discussions: 2 -> 3.",
                "Linked work item: Open -> Closed (https://github.com/contoso/app/issues/1).", "Partial comparison: cached or incomplete activity."
            }, changes.Skip(1));
            // A snapshot for another area gives null, and so does comparing snapshots with the
            // same contents.
            Assert.Null(WorkspaceVisitHistory.Compare(previous, WorkspaceVisitHistory.Capture(Workspace(), new DevHubPullRequest[0], issues, "Other", Now), false));
            Assert.Null(WorkspaceVisitHistory.Compare(previous, first, false));

            // Saving the newer visit and then the older one still leaves a single entry for the
            // workspace, holding the newer time.
            await WorkspaceVisitHistory.SaveAsync(file, second, CancellationToken.None);
            await WorkspaceVisitHistory.SaveAsync(file, first, CancellationToken.None);
            Assert.Equal(Now, (await WorkspaceVisitHistory.ReadAsync(file, CancellationToken.None)).Single().VisitedAtUtc);
            // A blank area name is rejected when saving.
            await Assert.ThrowsAsync<ArgumentException>(() => WorkspaceVisitHistory.SaveAsync(file, WorkspaceVisitHistory.Capture(Workspace(), new DevHubPullRequest[0], issues, "", Now), CancellationToken.None));
        }
    }
}
