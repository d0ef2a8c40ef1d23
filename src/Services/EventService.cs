/*
 * Loads a dated event catalog from a fixed JSON feed, keeps it in a seven-day disk cache, and
 * loads event thumbnails with their own seven-day cache. GetAsync reads the cached snapshot and
 * returns it untouched while it is fresh. Otherwise it revalidates with conditional headers, and
 * it falls back to the cached copy when the network or parsing fails. Feed and cache data both
 * pass through Validate, and Present turns a snapshot into the sorted list of current and upcoming
 * events. GetAsync calls on one instance run one at a time, while thumbnail downloads run two at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Microsoft.VisualStudio.Threading;
using StartScreen.Helpers;
using StartScreen.Models;

namespace StartScreen.Services
{
    /// <summary>The dated event catalog loader and bounded seven-day disk cache.</summary>
    sealed class EventService
    {
        /// <summary>The live event catalog feed.</summary>
        internal const string FeedUrl = "https://raw.githubusercontent.com/galdavan/StartScreen/master/events.json";

        /// <summary>
        /// Shared by the event snapshot and every thumbnail snapshot; IsFresh measures each fetch
        /// time against it.
        /// </summary>
        internal static readonly TimeSpan CacheLifetime = TimeSpan.FromDays(7);
        /// <summary>
        /// Applied to both the feed body and the events cache file, so both use the same
        /// case-insensitive camel-case mapping; thumbnail snapshots use default options.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        private static readonly HttpClient _defaultClient = CreateClient();
        private readonly HttpClient _client;
        private readonly string _cacheFolder;
        private readonly Func<DateTimeOffset> _utcNow;
        /// <summary>
        /// Lets only one GetAsync run per instance at a time, so concurrent refreshes cannot read
        /// and write events.json over each other.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);

        /// <summary>
        /// Each parameter is optional. A null value falls back to the shared client, the per-user
        /// LocalAppData folder or the real UTC clock.
        /// </summary>
        internal EventService(HttpClient client = null, string cacheFolder = null, Func<DateTimeOffset> utcNow = null)
        {
            _client = client ?? _defaultClient;
            _cacheFolder = cacheFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StartScreen", "FeedCache", "Events");
            _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        }

        internal static EventService Instance { get; } = new();

        internal static HttpClient CreateClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20),
                DefaultRequestHeaders = { { "User-Agent", "Start Screen for Visual Studio" } }
            };
        }

        /// <summary>Loads a still-fresh cache before touching the network or refreshes with ETag revalidation.</summary>
        internal async Task<EventFeedResult> GetAsync(bool force, CancellationToken token)
        {
            // Moves the rest of the work onto the thread pool even when it is already running
            // there, so the caller regains control before any disk or network work starts.
            await TaskScheduler.Default.SwitchTo(alwaysYield: true);
            await _gate.WaitAsync(token);
            try
            {
                var path = Path.Combine(_cacheFolder, "events.json");
                Snapshot cached = null;
                // A cache file that cannot be read, or that fails Validate, is logged and treated
                // as absent.
                try
                {
                    cached = await AtomicJsonCache.ReadAsync<Snapshot>(path, token, _jsonOptions);
                    if (cached != null)
                    {
                        Validate(cached.Catalog);
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
                {
                    await ex.LogAsync();
                    cached = null;
                }

                token.ThrowIfCancellationRequested();
                // The network is skipped only when the call is not forced and the cache is fresh;
                // a forced call still sends the cached validators.
                if (!force && cached != null && IsFresh(cached.FetchedAtUtc, _utcNow()))
                {
                    return Present(cached, true);
                }

                Snapshot refreshed;
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, FeedUrl);
                    // Sends If-Modified-Since and If-None-Match whenever a cache exists; an ETag
                    // string that does not parse is left out.
                    if (cached != null)
                    {
                        request.Headers.IfModifiedSince = cached.LastModified;
                        if (EntityTagHeaderValue.TryParse(cached.ETag, out var etag))
                        {
                            request.Headers.IfNoneMatch.Add(etag);
                        }
                    }

                    using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                    // A 304 is accepted only when a cached catalog exists and a validator was
                    // actually sent. The cached catalog is then kept but its fetch time is
                    // renewed, which restarts the seven-day window, and any validators returned by
                    // the server replace the old ones.
                    if (response.StatusCode == HttpStatusCode.NotModified && cached != null
                        && (request.Headers.IfNoneMatch.Count > 0 || request.Headers.IfModifiedSince.HasValue))
                    {
                        refreshed = new Snapshot
                        {
                            Catalog = cached.Catalog,
                            FetchedAtUtc = _utcNow(),
                            ETag = response.Headers.ETag?.ToString() ?? cached.ETag,
                            LastModified = response.Content?.Headers.LastModified ?? cached.LastModified
                        };
                    }
                    else
                    {
                        // Any other non-2xx status, including a 304 that cannot be accepted,
                        // throws here and goes to the stale path below.
                        response.EnsureSuccessStatusCode();
                        var json = await HttpResponseReader.ReadStringAsync(response, token);
                        var catalog = Parse(json);
                        refreshed = new Snapshot { Catalog = catalog, FetchedAtUtc = _utcNow(), ETag = response.Headers.ETag?.ToString(), LastModified = response.Content.Headers.LastModified };
                    }
                }
                catch (Exception ex)
                {
                    await ex.LogAsync();
                    token.ThrowIfCancellationRequested();
                    // With no cache, the result has no events and is flagged unavailable;
                    // otherwise the cached schedule is returned with IsStale set.
                    if (cached == null)
                    {
                        return new EventFeedResult { IsUnavailable = true, IsStale = true, Message = "Events are unavailable. Select Events again or use Refresh to retry." };
                    }

                    var staleResult = Present(cached, true);
                    staleResult.IsStale = true;
                    staleResult.Message = "Could not update events. Showing the cached schedule; select Events again or use Refresh to retry.";
                    return staleResult;
                }

                // Marked not cached even when a 304 reused the old catalog, since the server has
                // just confirmed it.
                var result = Present(refreshed, false);
                try
                {
                    // A failed write only replaces the message; the refreshed result is still
                    // returned.
                    await AtomicJsonCache.WriteAsync(path, refreshed, token, _jsonOptions);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    await ex.LogAsync();
                    result.Message = "Events updated, but the seven-day disk cache could not be saved.";
                }

                // Checked after the write, so a cancelled call throws instead of returning a
                // result.
                token.ThrowIfCancellationRequested();
                return result;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// For example, a fetch 6 days 23 hours ago is fresh, a fetch exactly 7 days ago is not,
        /// and a fetch time later than now counts as stale.
        /// </summary>
        internal static bool IsFresh(DateTimeOffset fetchedAtUtc, DateTimeOffset utcNow)
        {
            return fetchedAtUtc <= utcNow && utcNow - fetchedAtUtc < CacheLifetime;
        }

        /// <summary>
        /// Callers get either a validated catalog or an exception; a JSON null body yields a null
        /// catalog and fails the version check.
        /// </summary>
        internal static EventCatalog Parse(string json)
        {
            var catalog = JsonSerializer.Deserialize<EventCatalog>(json, _jsonOptions);
            Validate(catalog);
            return catalog;
        }

        /// <summary>
        /// Requires version 1, a non-null list of at most 250 events, and a name on every event.
        /// Undated events need nothing more, because Present filters them out. Dated events need
        /// midnight start and end times, an end no earlier than the start, a description, a
        /// location, HTTPS links and a unique URL. The first violation throws and rejects the whole
        /// catalog.
        /// </summary>
        private static void Validate(EventCatalog catalog)
        {
            if (catalog?.Version != 1 || catalog.Events == null || catalog.Events.Count > 250)
            {
                throw new InvalidDataException("The events feed has an unsupported version or invalid event list.");
            }

            var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in catalog.Events)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Name))
                {
                    throw new InvalidDataException("Every event needs a name.");
                }

                if (item.StartDate != null)
                {
                    if (item.StartDate.Value.TimeOfDay != TimeSpan.Zero ||
                        item.EndDate != null && item.EndDate.Value.TimeOfDay != TimeSpan.Zero ||
                        (item.EndDate != null && item.StartDate != null && item.EndDate < item.StartDate) ||
                        string.IsNullOrWhiteSpace(item.Description) || string.IsNullOrWhiteSpace(item.Location))
                    {
                        throw new InvalidDataException("A dated event needs a description, location, and a valid calendar date range: " + item.Name);
                    }

                    RequireHttps(item.Url);
                    RequireHttps(item.ThumbnailUrl);
                    if (item.HasSubscriberDiscount)
                    {
                        RequireHttps(item.SubscriberDiscountUrl);
                    }

                    // URLs compare case-insensitively, so links that differ only in letter case
                    // count as duplicates.
                    if (!identities.Add(item.Url))
                    {
                        throw new InvalidDataException("The events feed contains a duplicate event URL: " + item.Url);
                    }
                }
            }
        }

        /// <summary>
        /// Rejects null, relative and non-HTTPS values, and any URL that carries user info before
        /// the host.
        /// </summary>
        private static void RequireHttps(string value)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            {
                throw new InvalidDataException("Event links and thumbnails must use absolute HTTPS URLs.");
            }
        }

        /// <summary>
        /// Keeps dated events whose end date, or start date when there is no end, is today or
        /// later, then orders them by start date and name. For example, an event that started two
        /// days ago and ends tomorrow stays listed, while a one-day event from yesterday is
        /// dropped.
        /// </summary>
        private EventFeedResult Present(Snapshot snapshot, bool cached)
        {
            // The injected clock is converted to local time, so the cut-off follows the user's
            // calendar day rather than UTC.
            var today = _utcNow().LocalDateTime.Date;
            var events = snapshot.Catalog.Events
                .Where(item => item.StartDate != null && (item.EndDate ?? item.StartDate).Value.Date >= today)
                .OrderBy(item => item.StartDate)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return new EventFeedResult
            {
                Events = events,
                IsCached = cached,
                LastSuccessfulRefreshUtc = snapshot.FetchedAtUtc,
                Message = events.Length == 0 ? "No upcoming events with confirmed dates are listed yet." : null
            };
        }

        /// <summary>Loads up to two event thumbnails at a time and deduplicates repeated URLs.</summary>
        internal async Task<int> LoadThumbnailsAsync(IReadOnlyList<ConferenceEvent> events, CancellationToken token)
        {
            await TaskScheduler.Default.SwitchTo(alwaysYield: true);
            using var concurrency = new SemaphoreSlim(2);
            var failures = 0;
            // Only events that still have no image are included. Grouping by URL means each
            // distinct image is fetched and decoded once and then shared by every event in its
            // group. The return value counts groups that failed, plus groups whose image loaded
            // but could not be cached.
            await Task.WhenAll(events.Where(item => item.Thumbnail == null).GroupBy(item => item.ThumbnailUrl).Select(async group =>
            {
                var item = group.First();
                // The wait comes before the try, so a cancelled wait never releases a slot it did
                // not take.
                await concurrency.WaitAsync(token);
                try
                {
                    var key = ThumbnailKey(item.ThumbnailUrl);
                    var path = Path.Combine(_cacheFolder, "thumbnails", key + ".json");
                    ThumbnailSnapshot cachedThumbnail = null;
                    try
                    {
                        cachedThumbnail = await AtomicJsonCache.ReadAsync<ThumbnailSnapshot>(path, token);
                        // Missing bytes or an entry older than seven days lead to a new download,
                        // as do read and decode errors after they are logged.
                        if (cachedThumbnail?.Bytes != null && IsFresh(cachedThumbnail.FetchedAtUtc, _utcNow()))
                        {
                            var cachedImage = Decode(cachedThumbnail.Bytes);
                            token.ThrowIfCancellationRequested();
                            foreach (var conferenceEvent in group)
                            {
                                conferenceEvent.Thumbnail = cachedImage;
                            }

                            return;
                        }
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or FileFormatException or NotSupportedException or ArgumentException)
                    {
                        await ex.LogAsync();
                    }

                    using var response = await _client.GetAsync(item.ThumbnailUrl, HttpCompletionOption.ResponseHeadersRead, token);
                    response.EnsureSuccessStatusCode();
                    var bytes = await HttpResponseReader.ReadBytesAsync(response, token);
                    // Bytes are decoded before they are written, so bytes that are not a valid
                    // image throw and are never cached.
                    var image = Decode(bytes);
                    try
                    {
                        await AtomicJsonCache.WriteAsync(path, new ThumbnailSnapshot { FetchedAtUtc = _utcNow(), Bytes = bytes }, token);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        await ex.LogAsync();
                        // The image is still assigned below; the count only records the missing
                        // cache copy.
                        Interlocked.Increment(ref failures);
                    }

                    // A cancelled load throws here and leaves the events without the new image.
                    token.ThrowIfCancellationRequested();
                    foreach (var conferenceEvent in group)
                    {
                        conferenceEvent.Thumbnail = image;
                    }
                }
                catch (Exception ex)
                {
                    await ex.LogAsync();
                    token.ThrowIfCancellationRequested();
                    Interlocked.Increment(ref failures);
                }
                finally
                {
                    concurrency.Release();
                }
            }));
            return failures;
        }

        /// <summary>
        /// Returns the SHA-256 of the URL's UTF-8 bytes as 64 uppercase hex digits, so the file
        /// name has a fixed length and holds only hex digits whatever the URL contains.
        /// </summary>
        private static string ThumbnailKey(string url)
        {
            using var sha256 = SHA256.Create();
            return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", string.Empty);
        }

        /// <summary>
        /// OnLoad reads the whole stream inside EndInit, so the stream can be disposed on return.
        /// DecodePixelWidth decodes the image at 200 pixels wide, and Freeze lets threads other
        /// than the loading pool thread use it.
        /// </summary>
        internal static BitmapImage Decode(byte[] bytes)
        {
            var image = new BitmapImage();
            using var stream = new MemoryStream(bytes, false);
            image.BeginInit();
            image.StreamSource = stream;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 200;
            image.EndInit();
            image.Freeze();
            return image;
        }

        /// <summary>
        /// The persisted events cache entry: the catalog, the fetch time that decides freshness,
        /// and the validators sent on the next revalidation.
        /// </summary>
        internal sealed class Snapshot
        {
            public DateTimeOffset FetchedAtUtc { get; set; }
            public string ETag { get; set; }
            public DateTimeOffset? LastModified { get; set; }
            public EventCatalog Catalog { get; set; }
        }

        /// <summary>
        /// Keeps the raw downloaded bytes, so every cache hit decodes them again.
        /// </summary>
        internal sealed class ThumbnailSnapshot
        {
            public DateTimeOffset FetchedAtUtc { get; set; }
            public byte[] Bytes { get; set; }
        }
    }
}
