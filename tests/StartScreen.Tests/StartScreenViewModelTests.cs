/*
 * Drives StartScreenViewModel end to end. Every section loader is a delegate, so the tests feed it
 * stubbed services, canned lists or throwing tasks and then inspect the bound properties.
 * LoadAsync runs synchronously through JoinableTaskFactory.Run, while the News and Videos
 * refreshes it starts are observed separately through TaskCompletionSources. One test checks a
 * full successful load and that the work-views default is applied and saved once. The other checks
 * that each failing section shows its own message while the rest still load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using StartScreen.Models;
using StartScreen.Models.DevHub;
using StartScreen.Services;
using StartScreen.ToolWindows;
using Xunit;

namespace StartScreen.Tests
{
    public class StartScreenViewModelTests
    {
        /// <summary>
        /// A fixed clock for EventService, so the catalog's events are judged against the same
        /// instant on every run.
        /// </summary>
        private static readonly DateTimeOffset EventsNow = new DateTimeOffset(2030, 1, 10, 12, 0, 0, TimeSpan.Zero);
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets a new context, and its
        /// Factory is what the view model and the section view models run on.
        /// </summary>
        private readonly JoinableTaskContext _context = new JoinableTaskContext();

        /// <summary>
        /// Stamps the feed with the current time so that the result is Healthy rather than stale.
        /// </summary>
        private static Task<ServiceHealthStatus> Healthy(System.Threading.CancellationToken token) =>
            ServiceHealthService.GetStatusAsync(new HttpClient(new StubHandler(_ => StubHandler.Json(
                "{\"queriedTimestamp\":\"" + DateTimeOffset.UtcNow.ToString("o") + "\",\"services\":[{\"name\":\"Boards\",\"state\":\"healthy\"}]}"))), token);

        /// <summary>A view model whose sections other than DevHub load quietly from local input.</summary>
        internal static StartScreenViewModel Create(JoinableTaskContext context, Options options, Func<object> getCopilotBackends = null,
            Func<object> getNavigatorRegistry = null, Func<DateTime> utcNow = null, Action<string> openUrl = null,
            Func<string, System.Threading.CancellationToken, Task> requestCopilotReviewAsync = null, Action<string, string> startCopilotChat = null,
            Func<string, Task> showErrorAsync = null, string folder = null, Func<string, Task> openPathAsync = null,
            Action<IReadOnlyList<MruItem>, bool> editTags = null)
        {
            // The same list instance is returned from every cached-news call, and it stays empty
            // because nothing here adds to it.
            var empty = new List<NewsPost>();
            // A fresh GUID-named folder per call keeps the metadata cache and visit history of one
            // view model apart from another's.
            folder ??= Path.Combine(Path.GetTempPath(), "startscreen-tests", Guid.NewGuid().ToString("N"));
            // Health comes back Unknown with empty text, feedback as a snapshot with no tickets
            // and events as an empty result, so only the optional delegates a caller passes change
            // what the sections do.
            return new StartScreenViewModel(() => context.Factory, getHealthAsync: _ => Task.FromResult(new ServiceHealthStatus(ServiceHealthState.Unknown, "", DateTimeOffset.UtcNow, null)),
                getCachedFeedbackAsync: _ => Task.FromResult<FeedbackSnapshot>(null),
                getFeedbackAsync: (force, _) => Task.FromResult(new FeedbackSnapshot(1, new FeedbackTicket[0], DateTime.UtcNow)),
                getEventsAsync: (force, _) => Task.FromResult(new EventFeedResult()), loadEventThumbnailsAsync: (items, _) => Task.FromResult(0),
                getOptionsAsync: () => Task.FromResult(options), saveOptionsAsync: _ => Task.CompletedTask,
                news: new NewsSectionViewModel(null, () => context.Factory, _ => Task.FromResult(empty), null, () => false, () => Task.FromResult(options), _ => Task.CompletedTask),
                videos: new VideoSectionViewModel(null, () => context.Factory, _ => Task.FromResult(new List<YouTubeVideo>()), null, null, () => false, () => Task.FromResult(options), _ => Task.CompletedTask),
                getCopilotBackends: getCopilotBackends ?? (() => null), getNavigatorRegistry: getNavigatorRegistry, utcNow: utcNow, openUrl: openUrl,
                setClipboardText: _ => { }, openPullRequestAsync: _ => Task.CompletedTask, requestCopilotReviewAsync: requestCopilotReviewAsync,
                startCopilotChat: startCopilotChat, showErrorAsync: showErrorAsync ?? (_ => Task.CompletedTask),
                openPathAsync: openPathAsync, editTags: editTags, metadataCache: new MruMetadataCache(Path.Combine(folder, "mru-metadata.json"), utcNow),
                visitHistoryFile: Path.Combine(folder, "visits.json"));
        }

        /// <summary>
        /// Wraps the two News delegates with a fresh Options and a no-op save, so each test
        /// supplies only the cached read and the download.
        /// </summary>
        private NewsSectionViewModel News(Func<System.Threading.CancellationToken, Task<List<NewsPost>>> cached,
            Func<bool, System.Threading.CancellationToken, Task<FeedRefreshResult>> download) =>
            new NewsSectionViewModel(null, () => _context.Factory, cached, download, () => true, () => Task.FromResult(new Options()), _ => Task.CompletedTask);

        /// <summary>
        /// Does the same for Videos, and its thumbnail loader completes at once.
        /// </summary>
        private VideoSectionViewModel Videos(Func<System.Threading.CancellationToken, Task<List<YouTubeVideo>>> cached,
            Func<System.Threading.CancellationToken, Task<List<YouTubeVideo>>> download) =>
            new VideoSectionViewModel(null, () => _context.Factory, cached, download, (items, token) => Task.CompletedTask, () => true,
                () => Task.FromResult(new Options()), _ => Task.CompletedTask);

        [Fact]
        public void LoadAsync_FillsEverySectionAndAppliesTheWorkViewsDefaultOnce()
        {
            // Events and feedback use the real services over stub handlers, so their parsing is
            // exercised as part of the load.
            using var folder = new TempFolder();
            var events = new EventService(new HttpClient(new StubHandler(_ => StubHandler.Json(EventServiceTests.Catalog))), folder.Path, () => EventsNow);
            var feedback = new FeedbackService(new HttpClient(new StubHandler(FeedbackServiceTests.Serve)), FeedbackServiceTests.Token, () => FeedbackServiceTests.Now);
            // Overview is the value the load is expected to replace: the assertions expect Issues
            // afterwards and the applied flag set.
            var options = new Options { DevHubDefaultTab = DevHubDefaultTab.Overview };
            var saves = 0;
            var newsRefreshed = new TaskCompletionSource<bool>();
            var videosRefreshed = new TaskCompletionSource<bool>();
            List<NewsPost> Posts() => new List<NewsPost> { new NewsPost { Title = "Cached post", Url = "https://example.test/c" } };
            List<YouTubeVideo> Clips() => new List<YouTubeVideo> { new YouTubeVideo { Title = "Cached video", Url = "https://example.test/v" } };
            // The download records the force flag it was given, and the assertions expect the
            // background refresh after a load to be unforced.
            var news = News(_ => Task.FromResult(Posts()),
                (force, _) => { newsRefreshed.TrySetResult(force); return Task.FromResult(new FeedRefreshResult(Posts(), 1, new string[0], new string[0])); });
            var videos = Videos(_ => Task.FromResult(Clips()), _ => { videosRefreshed.TrySetResult(true); return Task.FromResult(Clips()); });
            var viewModel = new StartScreenViewModel(() => _context.Factory, getHealthAsync: Healthy, news: news, videos: videos,
                getCachedFeedbackAsync: feedback.GetCachedTicketsAsync, getFeedbackAsync: feedback.GetTicketsAsync,
                getEventsAsync: events.GetAsync, loadEventThumbnailsAsync: (items, token) => Task.FromResult(0),
                getOptionsAsync: () => Task.FromResult(options), saveOptionsAsync: _ => { saves++; return Task.CompletedTask; });

            // Loading twice shows the default is applied only once: the second run sees
            // HasAppliedOverviewDefault already set, so saves stays at 1.
            _context.Factory.Run(viewModel.LoadAsync);
            _context.Factory.Run(viewModel.LoadAsync);

            Assert.Equal(new HardCodedTipProvider().GetTipOfTheDay(), viewModel.TipOfTheDay);
            Assert.Equal(ServiceHealthState.Healthy, viewModel.HealthStatus.State);
            // No What's New reader is passed here, yet the test expects the two shipped areas and
            // no status message.
            Assert.Equal(new[] { "Recent projects", "DevHub" }, viewModel.WhatsNewAreas.Select(area => area.Area));
            Assert.Null(viewModel.WhatsNewStatus);
            // Ids 1 and 2 are the tickets the feedback stub serves.
            Assert.Equal(new long[] { 1, 2 }, viewModel.FeedbackTickets.Select(ticket => ticket.Id));
            Assert.Null(viewModel.FeedbackStatus);
            Assert.Equal("Build", viewModel.Events.Events.Single().Name);
            Assert.Equal(DevHubDefaultTab.Issues, options.DevHubDefaultTab);
            Assert.True(options.HasAppliedOverviewDefault);
            Assert.Equal(1, saves);
            // The cached post and video are what the sections show after the load.
            Assert.Equal("Cached post", viewModel.News.NewsPosts.Single().Title);
            Assert.Equal("Cached video", viewModel.Videos.YouTubeVideos.Single().Title);
            // The refreshes may finish after LoadAsync returns, so each completion source is
            // waited on for up to ten seconds. The news result must be false, which means the
            // refresh was unforced.
            Assert.True(newsRefreshed.Task.Wait(10000) && !newsRefreshed.Task.Result);
            Assert.True(videosRefreshed.Task.Wait(10000));
        }

        [Fact]
        public void LoadAsync_LeavesAFailingSectionWithItsMessageAndTheOthersLoaded()
        {
            // The only cached ticket; the assertions check that the view model keeps this same
            // instance when the refresh fails.
            var ticket = new FeedbackTicket { Id = 9, Title = "Cached", Type = FeedbackTicketType.Problem, Url = "https://developercommunity.visualstudio.com/t/9" };
            // The exception depends on force. An ordinary load gets HttpRequestException, so it
            // keeps the cached tickets and shows a retry message. A forced refresh gets
            // UnauthorizedAccessException and a sign-in prompt.
            var viewModel = new StartScreenViewModel(() => _context.Factory, getHealthAsync: Healthy,
                getWhatsNewAsync: _ => Task.FromException<WhatsNewContent>(new FileNotFoundException("index.yml")),
                getCachedFeedbackAsync: _ => Task.FromResult(new FeedbackSnapshot(1, new[] { ticket }, DateTime.UtcNow)),
                getFeedbackAsync: (force, _) => Task.FromException<FeedbackSnapshot>(force ? new UnauthorizedAccessException() : new HttpRequestException()),
                getEventsAsync: (force, _) => Task.FromException<EventFeedResult>(new HttpRequestException()),
                getOptionsAsync: () => Task.FromException<Options>(new InvalidOperationException("no settings store")),
                news: News(_ => Task.FromException<List<NewsPost>>(new IOException()), (force, _) => Task.FromException<FeedRefreshResult>(new IOException())),
                videos: Videos(_ => Task.FromResult(new List<YouTubeVideo>()), _ => Task.FromException<List<YouTubeVideo>>(new IOException())));

            _context.Factory.Run(viewModel.LoadAsync);

            // Options also failed to load, yet health and the other sections are expected to load
            // regardless.
            Assert.Equal(ServiceHealthState.Healthy, viewModel.HealthStatus.State);
            Assert.Equal("What's New could not be loaded. Reopen the Start Screen to retry.", viewModel.WhatsNewStatus);
            Assert.Empty(viewModel.WhatsNewAreas);
            Assert.Same(ticket, viewModel.FeedbackTickets.Single());
            Assert.Equal("Feedback could not be refreshed. Showing earlier tickets; use Refresh to retry.", viewModel.FeedbackStatus);
            // A failed event fetch leaves the Events section marked unavailable, with its own
            // retry text.
            Assert.True(viewModel.Events.RefreshState.IsUnavailable);
            Assert.Equal("Events could not be updated. Select Events again or use Refresh to retry.", viewModel.Events.EventsStatus);

            Assert.Equal("Feed unavailable. Use Refresh to retry.", viewModel.News.LastNewsRefreshText);

            // The expected sign-in prompt shows this call asks for a forced fetch, which the stub
            // answers with UnauthorizedAccessException.
            _context.Factory.Run(viewModel.RefreshFeedbackAsync);
            Assert.StartsWith("Sign in to Visual Studio", viewModel.FeedbackStatus);
        }
    }
}
