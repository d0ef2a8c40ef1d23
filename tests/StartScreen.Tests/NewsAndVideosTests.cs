/*
 * End-to-end tests for the news and video sections against local fakes. A LocalServer answers by
 * path for the RSS and Atom samples, and a StubHandler answers for the video feed. News flows
 * through FeedService into NewsSectionViewModel, and videos through YouTubeService into
 * VideoSectionViewModel, each with its cache in a temporary folder. The view models receive their
 * service methods as delegates. The tests drive their async methods to completion through a
 * private JoinableTaskContext's factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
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
    public class NewsAndVideosTests
    {
        /// <summary>
        /// Three RSS items. The older one has an HTML-escaped description, one has no link, and the
        /// newest has no description. The tests expect the linkless item to be dropped.
        /// </summary>
        private const string Rss = "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Blog</title>" +
            "<item><title>Older post</title><link>https://example.test/older</link><description>&lt;p&gt;Hello &amp;amp; welcome&lt;/p&gt;</description><pubDate>Sun, 06 Jan 2030 10:00:00 GMT</pubDate></item>" +
            "<item><title>No link</title></item>" +
            "<item><title>Newest post</title><link>https://example.test/newest</link><pubDate>Thu, 10 Jan 2030 10:00:00 +0000</pubDate></item>" +
            "</channel></rss>";
        /// <summary>
        /// Atom sample with one entry. It uses an alternate link and an updated time that falls
        /// between the two RSS dates, so it sorts between them.
        /// </summary>
        private const string Atom = "<feed xmlns=\"http://www.w3.org/2005/Atom\"><entry><title>Atom entry</title>" +
            "<link rel=\"alternate\" href=\"https://example.test/atom\"/><summary>Short</summary><updated>2030-01-08T00:00:00Z</updated></entry></feed>";
        /// <summary>
        /// The first entry has only a video id and a thumbnail, and the second has only a watch
        /// link. Together they exercise both ways of getting a video's URL.
        /// </summary>
        private const string Videos = "<feed xmlns=\"http://www.w3.org/2005/Atom\" xmlns:media=\"http://search.yahoo.com/mrss/\" xmlns:yt=\"http://www.youtube.com/xml/schemas/2015\">" +
            "<entry><yt:videoId>a1</yt:videoId><title>First video</title><published>2030-01-01T00:00:00+00:00</published><media:group><media:thumbnail url=\"https://i.example.test/a1.jpg\"/></media:group></entry>" +
            "<entry><title>Second video</title><link rel=\"alternate\" href=\"https://www.youtube.com/watch?v=b2\"/><published>2030-01-05T00:00:00+00:00</published></entry></feed>";

        /// <summary>
        /// The view models in every test schedule their async work through this context's factory.
        /// </summary>
        private readonly JoinableTaskContext _context = new JoinableTaskContext();
        /// <summary>
        /// Set partway through a test to make the Atom path fail while the RSS path keeps working.
        /// </summary>
        private bool _atomFails;

        /// <summary>
        /// Serves /rss and /atom with the samples. Every other path, including /atom once
        /// _atomFails is set, answers 500.
        /// </summary>
        private LocalServer Serve() => new LocalServer(path =>
            path == "/rss" ? (HttpStatusCode.OK, Rss)
            : path == "/atom" && !_atomFails ? (HttpStatusCode.OK, Atom)
            : (HttpStatusCode.InternalServerError, "down"));

        /// <summary>
        /// Four feeds: two that work, one whose path always answers 500, and one disabled feed that
        /// is left out of FeedCount.
        /// </summary>
        private static IReadOnlyList<FeedInfo> Feeds(LocalServer server) => new[]
        {
            new FeedInfo { Name = "Rss", Url = server.Url + "rss", Enabled = true },
            new FeedInfo { Name = "Atom", Url = server.Url + "atom", Enabled = true },
            new FeedInfo { Name = "Broken", Url = server.Url + "broken", Enabled = true },
            new FeedInfo { Name = "Off", Url = server.Url + "off", Enabled = false },
        };

        /// <summary>
        /// Posts from all feeds are merged newest first. The linkless RSS item is dropped, and the
        /// escaped description is reduced to plain text. Broken is reported as failed, and a
        /// successful download clears the stale flag.
        /// </summary>
        [Fact]
        public async Task DownloadAsync_MergesFeedsAndServesAFailedFeedFromTheCache()
        {
            using var server = Serve();
            using var folder = new TempFolder();
            var service = new FeedService(cacheFolder: folder.Path);
            Assert.True(service.IsStale());

            var first = await service.DownloadAsync(Feeds(server), force: true, CancellationToken.None);
            Assert.Equal(new[] { "Newest post", "Atom entry", "Older post" }, first.Posts.Select(post => post.Title));
            // The element holds escaped HTML with an escaped ampersand inside. XML parsing yields
            // the markup, and stripping tags and decoding the entity leaves the plain sentence.
            Assert.Equal("Hello & welcome", first.Posts[2].Summary);
            // The newest RSS item has no description element, so HasDescription is false.
            Assert.False(first.Posts[0].HasDescription);
            Assert.Equal(3, first.FeedCount);
            Assert.Equal(new[] { "Broken" }, first.FailedFeeds);
            Assert.Empty(first.CachedFeeds);
            Assert.False(service.IsStale());

            // With Atom failing, its entry still appears: the service falls back to the copy
            // cached by the first download and lists the feed under CachedFeeds. Broken was never
            // cached, so it stays failed.
            _atomFails = true;
            var second = await service.DownloadAsync(Feeds(server), force: true, CancellationToken.None);
            Assert.Contains("Atom entry", second.Posts.Select(post => post.Title));
            Assert.Equal(new[] { "Atom" }, second.CachedFeeds);
            Assert.Equal(new[] { "Broken" }, second.FailedFeeds);

            // A new instance on the same folder reads both the cached posts and the fresh state
            // from disk, so both survive a restart.
            var restarted = new FeedService(cacheFolder: folder.Path);
            Assert.Equal(3, (await restarted.ReadCachedPostsAsync(CancellationToken.None)).Count);
            Assert.False(restarted.IsStale());
        }

        /// <summary>
        /// The refresh reaches FeedService through the delegates. Pinning moves a post from the
        /// main list to the pinned list and into the saved options, and the pin outlives a forced
        /// refresh.
        /// </summary>
        [Fact]
        public void NewsSection_RefreshesThroughFeedServiceAndPinsAPost()
        {
            using var server = Serve();
            using var folder = new TempFolder();
            var service = new FeedService(cacheFolder: folder.Path);
            // This time lies between the older and newer post dates, so at least one post counts
            // as new and HasNewBlogs turns on.
            var options = new Options { LastNewsBlogsSeen = new DateTime(2030, 1, 9, 0, 0, 0, DateTimeKind.Utc) };
            var saves = 0;
            var news = new NewsSectionViewModel(() => CancellationToken.None, () => _context.Factory, service.ReadCachedPostsAsync,
                (force, token) => service.DownloadAsync(Feeds(server), force, token), service.IsStale,
                () => Task.FromResult(options), _ => { saves++; return Task.CompletedTask; });

            _context.Factory.Run(() => news.RefreshAsync(force: false));
            Assert.Equal(3, news.NewsPosts.Count);
            Assert.True(news.HasNewBlogs);
            // Only Broken fails, so the refresh counts as partial and the status text names that
            // feed.
            Assert.Equal("Partially refreshed - unavailable: Broken. Use Refresh to retry.", news.LastNewsRefreshText);
            Assert.True(news.RefreshState.IsPartial && !news.IsRefreshingNews);

            var post = news.NewsPosts.Single(item => item.Title == "Older post");
            // Pinning saves the options once, and PinnedArticles holds the post's link.
            _context.Factory.Run(() => news.ToggleNewsPinAsync(post));
            Assert.Same(post, news.PinnedNewsPosts.Single());
            Assert.DoesNotContain(post, news.NewsPosts);
            Assert.Equal("https://example.test/older", options.PinnedArticles);

            // The forced refresh rebuilds the posts but keeps the same pinned instance. It
            // triggers no further save, so saves stays at one.
            _context.Factory.Run(() => news.RefreshAsync(force: true));
            Assert.Same(post, news.PinnedNewsPosts.Single());
            Assert.Equal(1, saves);
        }

        /// <summary>
        /// The service gets a stub handler, a cache folder and a fixed clock. The test checks
        /// parsing and ordering, the refresh time recorded in Options.CurrentRefresh, and that
        /// cached reads share a single list instance.
        /// </summary>
        [Fact]
        public async Task YouTubeService_ParsesTheFeedAndFallsBackToTheSameCachedList()
        {
            using var folder = new TempFolder();
            var now = new DateTime(2030, 1, 6, 0, 0, 0, DateTimeKind.Utc);
            var online = true;
            // While online, the stub answers every request with the video feed, and otherwise with
            // 502. handler.Requests counts the requests it received.
            var handler = new StubHandler(_ => online ? StubHandler.Json(Videos) : new HttpResponseMessage(HttpStatusCode.BadGateway));
            var service = new YouTubeService(new HttpClient(handler), folder.Path, () => now);

            var fresh = await service.RefreshAsync(acceptCache: true, CancellationToken.None);
            Assert.Equal(new[] { "Second video", "First video" }, fresh.Select(video => video.Title));
            // The first entry had only an id, so its watch URL is built from that id.
            Assert.Equal("https://www.youtube.com/watch?v=a1", fresh[1].Url);
            Assert.Equal("https://i.example.test/a1.jpg", fresh[1].ThumbnailUrl);
            Assert.Equal(new DateTimeOffset(now), Options.CurrentRefresh.YouTube);

            var cached = await service.ReadCachedVideosAsync(CancellationToken.None);
            // The cached list is a different object from the refreshed one. Repeated reads, and a
            // refresh that accepts the cache, return that same instance without another request.
            Assert.NotSame(fresh, cached);
            Assert.Same(cached, await service.ReadCachedVideosAsync(CancellationToken.None));
            Assert.Same(cached, await service.RefreshAsync(acceptCache: true, CancellationToken.None));
            Assert.Equal(1, handler.Requests);

            online = false;
            // Even with acceptCache false, a failed request ends in the same cached list.
            Assert.Same(cached, await service.RefreshAsync(acceptCache: false, CancellationToken.None));
            Assert.Equal(2, cached.Count);
        }

        /// <summary>
        /// An unparseable answer marks the feed unavailable. A good answer clears every flag and
        /// the status text. A network failure seven hours later shows the cached videos, marked
        /// both cached and stale.
        /// </summary>
        [Fact]
        public void VideoSection_RefreshesThroughYouTubeServiceAndShowsStaleCacheOrAnUnreadableFeed()
        {
            using var folder = new TempFolder();
            var now = new DateTime(2030, 1, 6, 0, 0, 0, DateTimeKind.Utc);
            // An HTML page returned with a success status: the download works, but parsing fails.
            var answer = "<html>Not a feed</html>";
            var online = true;
            var service = new YouTubeService(new HttpClient(new StubHandler(_ => online ? StubHandler.Json(answer) : new HttpResponseMessage(HttpStatusCode.BadGateway))),
                folder.Path, () => now);
            var options = new Options();
            var videos = new VideoSectionViewModel(() => CancellationToken.None, () => _context.Factory, service.ReadCachedVideosAsync,
                token => service.RefreshAsync(false, token), (items, token) => Task.CompletedTask, service.IsStale,
                () => Task.FromResult(options), _ => Task.CompletedTask);

            _context.Factory.Run(() => videos.RefreshAsync());
            Assert.True(videos.IsYouTubeUnavailable);
            Assert.Equal("Feed unavailable. Use Refresh to retry.", videos.LastYouTubeRefreshText);

            answer = Videos;
            _context.Factory.Run(() => videos.RefreshAsync());
            Assert.Equal(2, videos.YouTubeVideos.Count);
            Assert.False(videos.IsYouTubeUnavailable || videos.RefreshState.IsCached || videos.RefreshState.IsStale || videos.IsRefreshingYouTube);
            Assert.Equal("", videos.LastYouTubeRefreshText);

            online = false;
            // Seven hours is enough for the cached list to count as stale, as the assertions below
            // show.
            now = now.AddHours(7);
            _context.Factory.Run(() => videos.RefreshAsync());
            Assert.Equal(2, videos.YouTubeVideos.Count);
            Assert.True(videos.RefreshState.IsCached && videos.RefreshState.IsStale);
            Assert.Equal("Unable to refresh content. Showing cached content.", videos.LastYouTubeRefreshText);

            var thumbnails = new List<YouTubeVideo>();
            // A second view model on the same service. Activating the tab hands exactly the loaded
            // videos to the thumbnail delegate.
            var reopened = new VideoSectionViewModel(() => CancellationToken.None, () => _context.Factory, service.ReadCachedVideosAsync,
                token => service.RefreshAsync(false, token), (items, token) => { thumbnails.AddRange(items); return Task.CompletedTask; },
                service.IsStale, () => Task.FromResult(options), _ => Task.CompletedTask);
            _context.Factory.Run(() => reopened.ActivateTabAsync());
            Assert.Equal(reopened.YouTubeVideos, thumbnails);
            Assert.Equal(2, thumbnails.Count);
        }
    }
}
