/*
 * Tests the event feed service with a StubHandler, a temporary cache folder and a settable clock.
 * One test follows a download, a cached hit that sends nothing, and a forced ETag revalidation
 * answered with 304. The other shows an unsupported feed version reported as unavailable when
 * there is no cache, and as stale cached data once a cache exists.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using StartScreen.Services;
using Xunit;

namespace StartScreen.Tests
{
    public class EventServiceTests
    {
        /// <summary>
        /// A version 1 feed with an upcoming event, a past event and an undated entry; the tests
        /// expect only the upcoming one to survive.
        /// </summary>
        internal const string Catalog = "{\"version\":1,\"events\":[" +
            "{\"name\":\"Build\",\"description\":\"Developer conference\",\"location\":\"Seattle\",\"url\":\"https://example.test/build\"," +
            "\"thumbnailUrl\":\"https://example.test/build.png\",\"startDate\":\"2030-05-01T00:00:00\",\"endDate\":\"2030-05-03T00:00:00\"}," +
            "{\"name\":\"Past\",\"description\":\"Over\",\"location\":\"Oslo\",\"url\":\"https://example.test/past\"," +
            "\"thumbnailUrl\":\"https://example.test/past.png\",\"startDate\":\"2029-01-01T00:00:00\"}," +
            "{\"name\":\"Undated\"}]}";

        /// <summary>
        /// A mutable clock read through the service's lambda, so advancing it ages the cache.
        /// </summary>
        private DateTimeOffset _now = new DateTimeOffset(2030, 1, 10, 12, 0, 0, TimeSpan.Zero);

        [Fact]
        public async Task GetAsync_DownloadsThenUsesFreshCacheAndRevalidatesWithETag()
        {
            using var folder = new TempFolder();
            HttpRequestMessage revalidation = null;
            var handler = new StubHandler(request =>
            {
                // A request without If-None-Match gets the feed plus an ETag. A request that
                // carries one is recorded and answered with 304.
                if (request.Headers.IfNoneMatch.Count == 0)
                {
                    var response = StubHandler.Json(Catalog);
                    response.Headers.ETag = new System.Net.Http.Headers.EntityTagHeaderValue("\"v1\"");
                    return response;
                }

                revalidation = request;
                return new HttpResponseMessage(HttpStatusCode.NotModified);
            });
            var service = new EventService(new HttpClient(handler), folder.Path, () => _now);

            var downloaded = await service.GetAsync(false, CancellationToken.None);
            Assert.Equal(new[] { "Build" }, downloaded.Events.Select(item => item.Name));
            Assert.False(downloaded.IsCached);

            // The second call is answered from cache, and the handler still counts only one
            // request.
            var cached = await service.GetAsync(false, CancellationToken.None);
            Assert.True(cached.IsCached);
            Assert.Equal(1, handler.Requests);

            _now = _now.AddDays(1);
            // A forced call a day later sends the stored ETag. The 304 keeps the cached events,
            // clears staleness and moves the last refresh time to now.
            var revalidated = await service.GetAsync(true, CancellationToken.None);
            Assert.Equal("\"v1\"", revalidation.Headers.IfNoneMatch.Single().ToString());
            Assert.Equal("Build", revalidated.Events.Single().Name);
            Assert.False(revalidated.IsStale);
            Assert.Equal(_now, revalidated.LastSuccessfulRefreshUtc);
        }

        [Fact]
        public async Task GetAsync_BadFeedFallsBackToStaleCacheOrUnavailable()
        {
            using var folder = new TempFolder();
            var serveGood = false;
            // A version 2 feed is not accepted, so with no cache the result is unavailable and
            // empty.
            var handler = new StubHandler(_ => serveGood ? StubHandler.Json(Catalog) : StubHandler.Json("{\"version\":2,\"events\":[]}"));
            var service = new EventService(new HttpClient(handler), folder.Path, () => _now);

            var unavailable = await service.GetAsync(false, CancellationToken.None);
            Assert.True(unavailable.IsUnavailable);
            Assert.Empty(unavailable.Events);

            serveGood = true;
            await service.GetAsync(false, CancellationToken.None);
            serveGood = false;
            // Eight days later the bad feed leaves the cached events in place, marked stale and
            // cached, with a could-not-update message.
            _now = _now.AddDays(8);
            var stale = await service.GetAsync(false, CancellationToken.None);
            Assert.True(stale.IsStale);
            Assert.True(stale.IsCached);
            Assert.False(stale.IsUnavailable);
            Assert.Equal("Build", stale.Events.Single().Name);
            Assert.StartsWith("Could not update events.", stale.Message);
        }
    }
}
