/*
 * Exercises the DevHub work-item context menu and the actions behind it. Query makes a throwaway
 * OleMenuCommand and lets DevHubWorkItemMenu.Update set its visibility, enabled state and text
 * from DevHubWorkItemMenu.Current. The handler tests select an item through the view model's
 * SetDevHubMenu before ExecuteAsync runs a command on it. View models come from
 * StartScreenViewModelTests.Create with recording delegates, an HTTP stub and the harness fakes.
 * The tests check that pins, snoozes, scoping, Copilot chats, review requests, session rows and
 * git credential lookup reach the options, view model or fakes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using StartScreen.Commands;
using StartScreen.Helpers;
using StartScreen.Models.DevHub;
using StartScreen.Services;
using StartScreen.ToolWindows;
using Xunit;
using static StartScreen.Tests.DevHubModelTests;

namespace StartScreen.Tests
{
    public class DevHubMenuTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own context; Factory.Run
        /// blocks on the async calls so the tests stay synchronous.
        /// </summary>
        private readonly JoinableTaskContext _context = new JoinableTaskContext();

        /// <summary>
        /// The handler does nothing; only what Update writes onto the command is read, and each
        /// query builds a new command so no state carries over.
        /// </summary>
        private static OleMenuCommand Query(int id)
        {
            var command = new OleMenuCommand((sender, e) => { }, new CommandID(PackageGuids.StartScreen, id));
            DevHubWorkItemMenu.Update(command, id);
            return command;
        }

        [Fact]
        public void Update_ShowsAndNamesTheCommandsThatFitTheItem()
        {
            // With no current item the commands are hidden.
            DevHubWorkItemMenu.Current = null;
            Assert.False(Query(PackageIds.DevHubOpenInBrowser).Visible);
            // Pr and Session come from DevHubModelTests through the using static; Pr("7", 1, mine:
            // true) is the user's own pull request 7 in contoso/app.
            var gitHub = DevHubWorkItem.GetOwnPullRequests(new[] { Pr("7", 1, mine: true) }).Single();
            DevHubWorkItemMenu.Current = new DevHubWorkItemMenu { Item = gitHub };
            // For the user's own pull request the browser command is worded as a review.
            Assert.Equal("Review on the web", Query(PackageIds.DevHubOpenInBrowser).Text);
            Assert.True(Query(PackageIds.DevHubFixWithCopilot).Visible && Query(PackageIds.DevHubFixWithCopilot).Enabled);
            Assert.Equal("Fix with Copilot", Query(PackageIds.DevHubFixWithCopilot).Text);
            Assert.False(Query(PackageIds.DevHubNewCopilotChat).Visible);
            Assert.True(Query(PackageIds.DevHubReviewInVisualStudio).Visible && Query(PackageIds.DevHubRequestCopilotReview).Visible);
            // The scope label uses the repository's short name, app for contoso/app, and Show all
            // repos stays hidden while no scope is set.
            Assert.Equal("Scope to app", Query(PackageIds.DevHubScopeToRepo).Text);
            Assert.False(Query(PackageIds.DevHubShowAllRepos).Visible);
            // Pin and the default snooze carry fixed labels, the snooze lasting one hour.
            Assert.Equal("Pin to Attention", Query(PackageIds.DevHubPinItem).Text);
            Assert.Equal("Snooze for 1 hour", Query(PackageIds.DevHubSnoozeItem).Text);

            // Scoped, with a known Copilot session: Fix becomes Continue, New Copilot chat
            // appears, and Show all repos replaces Scope to app.
            DevHubWorkItemMenu.Current = new DevHubWorkItemMenu { Item = gitHub, IsScoped = true, CopilotSessionId = "s" };
            Assert.Equal("Continue in Copilot", Query(PackageIds.DevHubFixWithCopilot).Text);
            Assert.True(Query(PackageIds.DevHubNewCopilotChat).Visible && Query(PackageIds.DevHubShowAllRepos).Enabled);
            Assert.False(Query(PackageIds.DevHubScopeToRepo).Visible);

            // A pull request in AdoRepo keeps Review in Visual Studio but hides Request Copilot
            // review.
            var azure = DevHubWorkItem.GetOwnPullRequests(new[] { Pr("2", 1, AdoRepo, mine: true) }).Single();
            DevHubWorkItemMenu.Current = new DevHubWorkItemMenu { Item = azure };
            Assert.True(Query(PackageIds.DevHubReviewInVisualStudio).Visible);
            Assert.False(Query(PackageIds.DevHubRequestCopilotReview).Visible);

            // A Copilot session row hides Fix with Copilot and shows Open in browser disabled,
            // with pinning and scoping disabled too.
            var session = DevHubWorkItem.GetCopilotItems(new[] { Session("s", 1) }, false).Single();
            DevHubWorkItemMenu.Current = new DevHubWorkItemMenu { Item = session, CopilotSessionId = "s" };
            Assert.False(Query(PackageIds.DevHubFixWithCopilot).Visible);
            Assert.True(Query(PackageIds.DevHubOpenInBrowser).Visible);
            Assert.False(Query(PackageIds.DevHubOpenInBrowser).Enabled || Query(PackageIds.DevHubPinItem).Enabled || Query(PackageIds.DevHubScopeToRepo).Enabled);
        }

        [Fact]
        public void Handler_PinsSnoozesScopesStartsChatsAndRequestsReviews()
        {
            // The view model writes item preferences into this Options object's
            // DevHubItemPreferences string, which the assertions read directly.
            var options = new Options();
            var chats = new List<(string Folder, string Prompt)>();
            var errors = new List<string>();
            var opened = new List<string>();
            HttpRequestMessage request = null;
            string body = null;
            // The stub captures status, so changing it later changes the response to the next
            // request; the credential lookup yields a token only for github.com.
            var status = HttpStatusCode.Created;
            var review = new CopilotReviewService(new HttpClient(new StubHandler(sent =>
            {
                request = sent;
                body = sent.Content.ReadAsStringAsync().Result;
                return new HttpResponseMessage(status);
            })), (host, _) => Task.FromResult(host == "github.com" ? "secret" : null));
            // Opening URLs, starting chats and showing errors are recorded in lists instead of
            // reaching Visual Studio.
            var viewModel = StartScreenViewModelTests.Create(_context, options, openUrl: opened.Add, requestCopilotReviewAsync: review.RequestReviewAsync,
                startCopilotChat: (folder, prompt) => chats.Add((folder, prompt)), showErrorAsync: message => { errors.Add(message); return Task.CompletedTask; });
            _context.Factory.Run(viewModel.LoadAsync);
            // Pull request 7 is the user's own and lands in My work; pull request 2 in AdoRepo is
            // incoming. The All filter with attention off keeps both listed.
            viewModel.UpdateRepositoryActivity(new[] { Pr("7", 1, mine: true), Pr("2", 2, AdoRepo) }, new DevHubIssue[0], new DevHubCiRun[0]);
            viewModel.DevHub.SetMyWorkFilter(DevHubWorkItemKind.All, attention: false);
            // Runs a command the way the menu would: select the item first, then execute by id.
            void Run(int id, DevHubWorkItem item)
            {
                viewModel.SetDevHubMenu(item);
                _context.Factory.Run(() => DevHubWorkItemMenu.ExecuteAsync(id));
            }

            // The pin is stored in the options as JSON text.
            Run(PackageIds.DevHubPinItem, viewModel.DevHub.MyWorkItems.Single());
            Assert.True(viewModel.DevHub.MyWorkItems.Single().IsPinned);
            Assert.Contains("\"IsPinned\":true", options.DevHubItemPreferences);
            // Scoping to contoso/app hides the incoming pull request, which lives in AdoRepo.
            Run(PackageIds.DevHubScopeToRepo, viewModel.DevHub.MyWorkItems.Single());
            Assert.Equal("contoso/app", viewModel.DevHubScope);
            Assert.True(viewModel.DevHub.IsIncomingEmpty);
            Run(PackageIds.DevHubShowAllRepos, viewModel.DevHub.MyWorkItems.Single());
            Assert.Null(viewModel.DevHubScope);
            // A snoozed item leaves its list; the day-long snooze records a SnoozedUntilUtc time
            // in the preferences.
            Run(PackageIds.DevHubSnoozeItem, viewModel.DevHub.IncomingItems.Single());
            Assert.True(viewModel.DevHub.IsIncomingEmpty);
            Run(PackageIds.DevHubSnoozeItemDay, viewModel.DevHub.MyWorkItems.Single());
            Assert.True(viewModel.DevHub.IsMyWorkEmpty);
            Assert.Contains("SnoozedUntilUtc", options.DevHubItemPreferences);

            // The chat prompt opens with an instruction and ends with the pull request's link.
            var item = DevHubWorkItem.GetOwnPullRequests(new[] { Pr("7", 1, mine: true) }).Single();
            Run(PackageIds.DevHubFixWithCopilot, item);
            Assert.StartsWith("Help me finish this pull request", chats.Single().Prompt);
            Assert.EndsWith("Link: https://github.com/contoso/app/pull/7", chats.Single().Prompt);

            // The request goes to the requested_reviewers endpoint for pull 7, with the github.com
            // token as a Bearer header and the Copilot reviewer bot as the only reviewer.
            Run(PackageIds.DevHubRequestCopilotReview, item);
            Assert.Equal("https://api.github.com/repos/contoso/app/pulls/7/requested_reviewers", request.RequestUri.AbsoluteUri);
            Assert.Equal("Bearer secret", request.Headers.Authorization.ToString());
            Assert.Equal("{\"reviewers\":[\"copilot-pull-request-reviewer[bot]\"]}", body);
            Assert.Empty(errors);
            // An HTTP 422 response becomes a single error message naming the status, shown through
            // showErrorAsync.
            status = (HttpStatusCode)422;
            Run(PackageIds.DevHubRequestCopilotReview, item);
            Assert.Equal("The DevHub action could not be completed. GitHub could not request a Copilot review (HTTP 422).", errors.Single());

            // Open in browser passes the item's WebUrl to openUrl unchanged.
            Run(PackageIds.DevHubOpenInBrowser, item);
            Assert.Equal(item.WebUrl, opened.Single());
        }

        [Fact]
        public void CopilotSessions_ReachTheDevHubListAndOpenThroughTheNavigator()
        {
            var backend = new FakeBackend();
            var session = new FakeSession("Fix login", "/src/app", DateTimeOffset.UtcNow);
            backend.SessionList.Add(session);
            var navigator = new FakeNavigator();
            // The two delegates hand the view model the fake harness backend and navigator.
            var viewModel = StartScreenViewModelTests.Create(_context, new Options(), () => backend, () => navigator);

            _context.Factory.Run(viewModel.LoadAsync);
            var row = viewModel.DevHub.MyWorkItems.Single();
            Assert.Equal("Fix login", row.Title);
            // When the harness loads, no DevHub status message is set.
            Assert.Null(viewModel.DevHubStatus);

            // A title pushed on the session updates the existing row without a reload.
            session.TitleSubject.OnNext("Fix logout");
            Assert.Equal("Fix logout", viewModel.DevHub.MyWorkItems.Single().Title);
            _context.Factory.Run(() => viewModel.OpenDevHubItemAsync(row));
            Assert.Same(session, navigator.Opened.Single().Session);

            // Removing the session from the backend empties My work.
            backend.SessionList.Remove(session);
            Assert.True(viewModel.DevHub.IsMyWorkEmpty);

            // A backend object lacking the harness interfaces yields a status message rather than
            // an exception.
            var missing = StartScreenViewModelTests.Create(_context, new Options(), () => new object());
            _context.Factory.Run(missing.LoadAsync);
            Assert.Equal("Copilot sessions are not available in this Visual Studio.", missing.DevHubStatus);
        }

        [Fact]
        public async Task Credentials_ComeFromGitsHelperWithoutPrompting()
        {
            // In a throwaway repository, the lookup gives null without a credential helper; with
            // one that prints a username and password, it returns the password.
            using var folder = new TempFolder();
            var repository = GitWorktreeTests.CreateRepository(folder.Path);
            Assert.Null(await GitHelper.GetCredentialAsync("github.com", CancellationToken.None, repository));
            GitWorktreeTests.Git(repository, "config credential.helper \"!f() { echo username=me; echo password=secret; }; f\"");
            Assert.Equal("secret", await GitHelper.GetCredentialAsync("github.com", CancellationToken.None, repository));

            // Only GitHub pull request URLs with a positive number qualify; pull 0 and a
            // dev.azure.com URL do not.
            Assert.True(CopilotReviewService.Supports("https://github.com/contoso/app/pull/7"));
            Assert.False(CopilotReviewService.Supports("https://github.com/contoso/app/pull/0"));
            Assert.False(CopilotReviewService.Supports("https://dev.azure.com/fabrikam/web/_git/site/pullrequest/2"));
            // With no token for the host, RequestReviewAsync throws UnauthorizedAccessException.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new CopilotReviewService(new HttpClient(new StubHandler(_ => null)),
                (host, _) => Task.FromResult<string>(null)).RequestReviewAsync("https://github.com/contoso/app/pull/7", CancellationToken.None));
        }
    }
}
