/*
 * Drives the events tab view model on a JoinableTaskContext in two setups. One uses a real
 * EventService fed through a StubHandler; the other uses a fetch that only ends when cancelled.
 * The tests check the rows and refresh state after activation and that a second activation is
 * served from cache. They also check that cancellation and disposal leave the model untouched and
 * stop further fetches.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using StartScreen.Models;
using StartScreen.Services;
using StartScreen.ToolWindows;
using Xunit;

namespace StartScreen.Tests
{
    public class EventSectionViewModelTests
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own context and
        /// factory.
        /// </summary>
        private readonly JoinableTaskContext _context = new JoinableTaskContext();

        [Fact]
        public void ActivateTabAsync_ShowsRowsAndTheRefreshState()
        {
            using var folder = new TempFolder();
            var service = new EventService(new HttpClient(new StubHandler(_ => StubHandler.Json(EventServiceTests.Catalog))),
                folder.Path, () => new DateTimeOffset(2030, 1, 10, 12, 0, 0, TimeSpan.Zero));
            // The last delegate reports the row count. With this setup the refresh ends as partial
            // and shows the thumbnail warning.
            var viewModel = new EventSectionViewModel(() => CancellationToken.None, () => _context.Factory, service.GetAsync, (items, token) => Task.FromResult(items.Count));

            _context.Factory.Run(() => viewModel.ActivateTabAsync());

            Assert.Equal("Build", viewModel.Events.Single().Name);
            Assert.False(viewModel.IsRefreshingEvents);
            Assert.True(viewModel.RefreshState.HasRefreshed && viewModel.RefreshState.IsPartial);
            Assert.False(viewModel.RefreshState.IsCached || viewModel.RefreshState.IsLoading);
            Assert.Equal("Some event thumbnails could not be cached or loaded.", viewModel.EventsStatus);

            // The second activation finds the cache written by the first.
            _context.Factory.Run(() => viewModel.ActivateTabAsync());
            Assert.True(viewModel.RefreshState.IsCached);
        }

        [Fact]
        public void ActivateTabAsync_CancelledChangesNothing()
        {
            var calls = 0;
            // This fetch never completes on its own; only cancelling its token ends it.
            var viewModel = new EventSectionViewModel(() => CancellationToken.None, () => _context.Factory, (force, token) =>
            {
                calls++;
                var pending = new TaskCompletionSource<EventFeedResult>();
                token.Register(() => pending.TrySetCanceled());
                return pending.Task;
            }, (items, token) => Task.FromResult(0));

            _context.Factory.Run(async () =>
            {
                var activation = viewModel.ActivateTabAsync();
                // The busy flag is already set when the activation hands back its task.
                Assert.True(viewModel.IsRefreshingEvents);
                // A forced activation during a running refresh completes without starting a second
                // fetch, since calls stays at one.
                await viewModel.ActivateTabAsync(force: true);
                viewModel.Cancel();
                await activation;
            });

            Assert.Equal(1, calls);
            Assert.Empty(viewModel.Events);
            // Cancellation leaves no rows, no status and no refreshed or loading state.
            Assert.False(viewModel.RefreshState.HasRefreshed || viewModel.IsRefreshingEvents || viewModel.RefreshState.IsLoading);
            Assert.Null(viewModel.EventsStatus);

            viewModel.Dispose();
            // After disposal, activation starts no fetch.
            _context.Factory.Run(() => viewModel.ActivateTabAsync());
            Assert.Equal(1, calls);
        }
    }
}
