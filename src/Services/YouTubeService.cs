/*
 * Downloads one channel's Atom video feed, keeps it as a JSON snapshot on disk and in memory, and
 * loads thumbnails. ReadCachedVideosAsync loads the snapshot once into a shared list guarded by a
 * semaphore. RefreshAsync reads that list first and returns it when asked to accept a fresh cache.
 * Otherwise it downloads, parses and writes a new snapshot, then drops the in-memory list so the
 * next read reloads it. The fetch time drives IsStale and is also published to
 * Options.CurrentRefresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using StartScreen.Helpers;
using StartScreen.Models;

namespace StartScreen.Services
{
    /// <summary>
    /// Reads the Visual Studio YouTube channel's feed and keeps it in a disk cache. The cached list
    /// stays the same instance until the cache changes, and a refresh that the network or the disk
    /// fails hands back that instance, so a caller can tell cached content from fresh content by
    /// reference.
    /// </summary>
    internal sealed class YouTubeService
    {
        internal const string FeedUrl = "https://www.youtube.com/feeds/videos.xml?channel_id=UChqrDOwARrxdJF-ykAptc7w";
        internal static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(6);
        private static readonly HttpClient _defaultClient = EventService.CreateClient();
        private static readonly YouTubeService _default = new YouTubeService();
        private readonly HttpClient _client;
        private readonly string _cachePath;
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Guards _cached and _fetchedUtc; it is not held during the download or the file write.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Null until the first read, and null again after a saving refresh; otherwise every read
        /// returns this same instance.
        /// </summary>
        private List<YouTubeVideo> _cached;
        private DateTime? _fetchedUtc;

        internal YouTubeService(HttpClient client = null, string cacheFolder = null, Func<DateTime> utcNow = null)
        {
            _client = client ?? _defaultClient;
            _cachePath = Path.Combine(cacheFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "StartScreen", "FeedCache"), "videos.json");
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        internal static Task<List<YouTubeVideo>> GetCachedVideosAsync(CancellationToken token) => _default.ReadCachedVideosAsync(token);

        internal static Task<List<YouTubeVideo>> RefreshVideosAsync(bool acceptCache, CancellationToken token) => _default.RefreshAsync(acceptCache, token);

        internal static Task LoadThumbnailsAsync(List<YouTubeVideo> videos, CancellationToken token) => _default.LoadVideoThumbnailsAsync(videos, token);

        internal static bool IsCacheStale() => _default.IsStale();

        internal bool IsStale()
        {
            var now = _utcNow();
            // A fetch time later than now counts as stale. With a fetch at 08:00, the cache is
            // fresh at 13:59 and stale from 14:00.
            return !(_fetchedUtc is DateTime fetched) || fetched > now || now - fetched >= CacheLifetime;
        }

        internal async Task<List<YouTubeVideo>> ReadCachedVideosAsync(CancellationToken token)
        {
            await _gate.WaitAsync(token);
            try
            {
                if (_cached == null)
                {
                    Snapshot snapshot = null;
                    try
                    {
                        snapshot = await AtomicJsonCache.ReadAsync<Snapshot>(_cachePath, token);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                    {
                        await ex.LogAsync();
                    }

                    // An unreadable file, or a snapshot without videos, becomes an empty list.
                    // Without a snapshot the fetch time stays unset, so the cache reads as stale.
                    _cached = snapshot?.Videos ?? new List<YouTubeVideo>();
                    if (snapshot != null) Fetched(snapshot.FetchedUtc);
                }

                return _cached;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Downloads the feed and saves it. With <paramref name="acceptCache"/> a fresh cache is
        /// returned without a download; when the network or the disk fails, the cached list is.
        /// </summary>
        internal async Task<List<YouTubeVideo>> RefreshAsync(bool acceptCache, CancellationToken token)
        {
            // Reading the cache first loads the saved fetch time, which the freshness test needs
            // after a restart.
            var cached = await ReadCachedVideosAsync(token);
            if (acceptCache && !IsStale()) return cached;
            try
            {
                using var response = await _client.GetAsync(FeedUrl, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();
                var videos = Parse(await HttpResponseReader.ReadStringAsync(response, token));
                var fetched = _utcNow();
                // The file is written before memory is updated, so a failed write falls into the
                // catch below and the previous cached list is returned instead of the downloaded
                // one.
                await AtomicJsonCache.WriteAsync(_cachePath, new Snapshot { FetchedUtc = fetched, Videos = videos }, token);
                await _gate.WaitAsync(token);
                try
                {
                    // The next cache read makes a new list, since the cache has changed.
                    _cached = null;
                    Fetched(fetched);
                }
                finally
                {
                    _gate.Release();
                }

                // This list is a different instance from the one the next cache read builds from
                // the file, so it never matches the cached instance by reference.
                return videos;
            }
            // Only the network and the disk fall back to the cache; a feed that does not parse goes up to the caller.
            catch (Exception ex) when (!token.IsCancellationRequested && ex is HttpRequestException or OperationCanceledException or TimeoutException
                or IOException or UnauthorizedAccessException)
            {
                // An OperationCanceledException reaches this block only when the caller's token is
                // not cancelled, as with an HttpClient timeout; a cancelled token propagates.
                await ex.LogAsync();
                OutputLog.Info("Videos", "The video feed could not be refreshed. Showing cached videos.");
                // Normally this is the same instance that was read at the start, which tells the
                // caller that nothing new arrived.
                return await ReadCachedVideosAsync(token);
            }
        }

        private void Fetched(DateTime fetchedUtc)
        {
            _fetchedUtc = fetchedUtc;
            // Each fetch replaces Options.CurrentRefresh with a value that holds only the YouTube
            // time, as UTC.
            Options.CurrentRefresh = new Options.RefreshTimes { YouTube = new DateTimeOffset(fetchedUtc, TimeSpan.Zero) };
        }

        internal async Task LoadVideoThumbnailsAsync(List<YouTubeVideo> videos, CancellationToken token)
        {
            // Downloads one thumbnail at a time, skipping videos that already have a picture and
            // any thumbnail link that is not absolute https. Pictures are set on the video objects
            // themselves, so on the shared cached list they stay loaded until the cache is
            // rebuilt.
            foreach (var video in videos.Where(video => video.Thumbnail == null && Uri.TryCreate(video.ThumbnailUrl, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps))
            {
                try
                {
                    using var response = await _client.GetAsync(video.ThumbnailUrl, HttpCompletionOption.ResponseHeadersRead, token);
                    response.EnsureSuccessStatusCode();
                    video.Thumbnail = EventService.Decode(await HttpResponseReader.ReadBytesAsync(response, token));
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // A card without its picture keeps its placeholder.
                    await ex.LogAsync();
                }
            }
        }

        internal static List<YouTubeVideo> Parse(string xml)
        {
            XNamespace atom = "http://www.w3.org/2005/Atom", media = "http://search.yahoo.com/mrss/", yt = "http://www.youtube.com/xml/schemas/2015";
            var root = FeedService.LoadXml(xml).Root;
            // RefreshAsync does not catch the InvalidDataException thrown here, so it reaches the
            // caller.
            if (root.Name != atom + "feed") throw new InvalidDataException("The video feed is not an Atom feed.");
            // Url prefers the link whose rel is exactly "alternate", then a watch URL built from
            // yt:videoId; a missing published date becomes MinValue and sorts last. Entries
            // without a title or an absolute https URL are dropped, and the rest run newest first.
            return root.Elements(atom + "entry")
                .Select(entry => new YouTubeVideo
                {
                    Title = ((string)entry.Element(atom + "title"))?.Trim(),
                    Url = (string)entry.Elements(atom + "link").FirstOrDefault(link => (string)link.Attribute("rel") == "alternate")?.Attribute("href")
                        ?? (entry.Element(yt + "videoId") is XElement id ? "https://www.youtube.com/watch?v=" + Uri.EscapeDataString(id.Value) : null),
                    PublishDate = ((DateTimeOffset?)entry.Element(atom + "published"))?.UtcDateTime ?? DateTime.MinValue,
                    ThumbnailUrl = (string)entry.Element(media + "group")?.Element(media + "thumbnail")?.Attribute("url")
                })
                .Where(video => !string.IsNullOrWhiteSpace(video.Title) && Uri.TryCreate(video.Url, UriKind.Absolute, out var url) && url.Scheme == Uri.UriSchemeHttps)
                .OrderByDescending(video => video.PublishDate)
                .ToList();
        }

        internal sealed class Snapshot
        {
            public DateTime FetchedUtc { get; set; }
            public List<YouTubeVideo> Videos { get; set; }
        }
    }
}
