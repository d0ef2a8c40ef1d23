/*
 * Downloads RSS 2.0 and Atom feeds in parallel, turns their items into plain-text entries and
 * keeps them per feed URL in one JSON file. DownloadAsync runs one call at a time and reads the
 * cache first. It skips the network when the cache is fresh and covers every enabled feed.
 * Otherwise it downloads each feed, falls back to that feed's cached entries when the download
 * fails, and saves when any download succeeded. The refresh time lives in memory, is loaded on
 * each cache read and is advanced by each saving refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.VisualStudio.Threading;
using StartScreen.Helpers;
using StartScreen.Models;

namespace StartScreen.Services
{
    /// <summary>
    /// Downloads RSS 2.0 and Atom news feeds and keeps each feed's posts in a disk cache, which
    /// stands in for a feed that fails to download.
    /// </summary>
    internal sealed class FeedService
    {
        internal static readonly TimeSpan CacheLifetime = TimeSpan.FromHours(4);
        /// <summary>
        /// Matches any text between angle brackets, and PlainText replaces each match with a space;
        /// the one-second timeout bounds each replace.
        /// </summary>
        private static readonly Regex _htmlTags = new Regex("<[^>]+>", RegexOptions.None, TimeSpan.FromSeconds(1));
        private static readonly HttpClient _defaultClient = EventService.CreateClient();
        private static readonly FeedService _default = new FeedService();
        private readonly HttpClient _client;
        private readonly string _cachePath;
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// Lets one DownloadAsync run at a time, so that two refreshes cannot interleave their
        /// cache reads and writes.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Time of the last successful refresh, loaded from the cache file by ReadCacheAsync and
        /// set by DownloadAsync; it stays null until either has happened.
        /// </summary>
        private DateTime? _refreshedUtc;

        internal FeedService(HttpClient client = null, string cacheFolder = null, Func<DateTime> utcNow = null)
        {
            _client = client ?? _defaultClient;
            _cachePath = Path.Combine(cacheFolder ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "StartScreen", "FeedCache"), "news.json");
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        internal static Task<List<NewsPost>> GetCachedPostsAsync(CancellationToken token) => _default.ReadCachedPostsAsync(token);

        internal static Task<FeedRefreshResult> DownloadFeedsAsync(IReadOnlyList<FeedInfo> feeds, CancellationToken token, bool force = false) =>
            _default.DownloadAsync(feeds, force, token);

        internal static bool IsCacheStale() => _default.IsStale();

        internal async Task<List<NewsPost>> ReadCachedPostsAsync(CancellationToken token) =>
            Merge((await ReadCacheAsync(token)).Feeds.Values.SelectMany(feed => feed.Entries));

        /// <summary>Stale until a refresh succeeded, and again once it is older than <see cref="CacheLifetime"/>.</summary>
        internal bool IsStale()
        {
            var now = _utcNow();
            // A refresh time later than now also counts as stale, so a clock that moved back
            // forces a refresh. With a refresh at 10:00, the cache is fresh at 13:59 and stale at
            // 14:00.
            return !(_refreshedUtc is DateTime refreshed) || refreshed > now || now - refreshed >= CacheLifetime;
        }

        /// <summary>
        /// Downloads the enabled feeds and merges their posts newest first. A feed that fails is served
        /// from the cache when it has one (CachedFeeds) and reported otherwise (FailedFeeds). Without
        /// <paramref name="force"/>, a fresh cache that holds every feed is returned as it is.
        /// </summary>
        internal async Task<FeedRefreshResult> DownloadAsync(IReadOnlyList<FeedInfo> feeds, bool force, CancellationToken token)
        {
            // Leaves the caller's thread before any disk or network work; alwaysYield makes the
            // switch happen even when the code already runs on a pool thread.
            await TaskScheduler.Default.SwitchTo(alwaysYield: true);
            await _gate.WaitAsync(token);
            try
            {
                // Reading the cache first also loads its refresh time, so the freshness test below
                // sees a refresh saved in an earlier session.
                var cache = await ReadCacheAsync(token);
                var enabled = feeds.Where(feed => feed.Enabled).ToList();
                // The new cache holds enabled feeds only, so a disabled feed's entries leave the
                // file at the next saving refresh.
                var updated = new FeedCache { RefreshedUtc = cache.RefreshedUtc };
                var failed = new List<string>();
                var cached = new List<string>();
                // With no enabled feeds, All is true, so a fresh cache yields an empty list
                // without any download.
                if (!force && !IsStale() && enabled.All(feed => cache.Feeds.ContainsKey(feed.Url)))
                {
                    return new FeedRefreshResult(Merge(enabled.SelectMany(feed => cache.Feeds[feed.Url].Entries)), enabled.Count, failed, cached);
                }

                // Each download returns null instead of throwing unless the token is cancelled, so
                // every feed is awaited and only cancellation ends the wait early.
                var downloads = await Task.WhenAll(enabled.Select(feed => DownloadFeedAsync(feed, force, token)));
                // Keeps a cancellation that arrived after the last download from saving or
                // returning a partial refresh.
                token.ThrowIfCancellationRequested();
                for (int i = 0; i < enabled.Count; i++)
                {
                    // For each feed, fresh entries win, then the previous cached entries, and
                    // otherwise the feed counts as failed. For feed A downloaded, feed B failed
                    // but cached, and feed C failed and not cached, the posts come from A and B,
                    // cached is [B] and failed is [C].
                    if (downloads[i] != null) updated.Feeds[enabled[i].Url] = downloads[i];
                    else if (cache.Feeds.TryGetValue(enabled[i].Url, out var previous))
                    {
                        updated.Feeds[enabled[i].Url] = previous;
                        cached.Add(enabled[i].Name);
                    }
                    else failed.Add(enabled[i].Name);
                }

                // When every download failed, nothing is saved and the refresh time is not
                // advanced, so the next call tries again.
                if (downloads.Any(download => download != null))
                {
                    updated.RefreshedUtc = _utcNow();
                    _refreshedUtc = updated.RefreshedUtc;
                    // A failed save is only logged. The refresh time in memory has already moved
                    // on, so this process treats the feeds as fresh while the file keeps its older
                    // contents.
                    try
                    {
                        await AtomicJsonCache.WriteAsync(_cachePath, updated, token);
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        await ex.LogAsync();
                        OutputLog.Info("News", "The news cache could not be saved. The downloaded posts are still shown.");
                    }
                }

                return new FeedRefreshResult(Merge(updated.Feeds.Values.SelectMany(feed => feed.Entries)), enabled.Count, failed, cached);
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Returns the feed's parsed entries, or null when the feed is held back, refused,
        /// unreadable or unparsable; cancellation is the only exception that escapes.
        /// </summary>
        private async Task<CachedFeed> DownloadFeedAsync(FeedInfo feed, bool force, CancellationToken token)
        {
            try
            {
                // A server's retry delay holds back automatic refreshes only.
                if (!force && HttpRetryBackoff.IsDeferred(feed.Url))
                    throw new HttpRequestException("The feed asked for a retry delay.");
                using var response = await _client.GetAsync(feed.Url, HttpCompletionOption.ResponseHeadersRead, token);
                // Observed before the status check, so a failing response is recorded too.
                HttpRetryBackoff.Observe(feed.Url, response);
                response.EnsureSuccessStatusCode();
                return new CachedFeed { Name = feed.Name, Entries = Parse(await HttpResponseReader.ReadStringAsync(response, token), feed.Name) };
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                await ex.LogAsync();
                OutputLog.Info("News", $"{feed.Name} could not be downloaded: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Always returns a usable cache: a file that cannot be read or parsed is logged and
        /// treated as an empty cache.
        /// </summary>
        private async Task<FeedCache> ReadCacheAsync(CancellationToken token)
        {
            FeedCache cache = null;
            try
            {
                cache = await AtomicJsonCache.ReadAsync<FeedCache>(_cachePath, token);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                await ex.LogAsync();
            }

            cache ??= new FeedCache();
            cache.Feeds ??= new Dictionary<string, CachedFeed>();
            // A default time means no refresh was ever saved, so it leaves the in-memory time
            // alone.
            if (cache.RefreshedUtc != default) _refreshedUtc = cache.RefreshedUtc;
            return cache;
        }

        /// <summary>One post per URL, newest first.</summary>
        private static List<NewsPost> Merge(IEnumerable<FeedCacheEntry> entries) => entries
            .Where(entry => entry != null)
            .GroupBy(entry => entry.Url, StringComparer.Ordinal).Select(group => group.First())
            .OrderByDescending(entry => entry.PublishDate)
            .Select(entry => new NewsPost
            {
                Title = entry.Title, Summary = entry.Summary, Url = entry.Url, PublishDate = entry.PublishDate,
                Source = entry.Source, HasDescription = entry.HasDescription,
                ToolTip = entry.HasDescription ? entry.Summary : entry.Title
            })
            .ToList();

        internal static XDocument LoadXml(string xml)
        {
            // Feeds never need a DTD, and resolving one would reach out to other servers.
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            return XDocument.Load(reader);
        }

        internal static List<FeedCacheEntry> Parse(string xml, string source)
        {
            // RSS 2.0 elements carry no namespace, while Atom elements are all in this one, so the
            // root name tells the two formats apart.
            XNamespace atom = "http://www.w3.org/2005/Atom";
            var root = LoadXml(xml).Root;
            // In Atom, the first link with no rel or with rel "alternate" is the item's link;
            // summary is preferred to content, and published to updated. Any other root throws,
            // which DownloadFeedAsync reports as a failed feed.
            IEnumerable<FeedCacheEntry> entries = root.Name == "rss"
                ? root.Elements("channel").Elements("item").Select(item => Entry(source, (string)item.Element("title"),
                    (string)item.Element("link"), (string)item.Element("description"), (string)item.Element("pubDate")))
                : root.Name == atom + "feed"
                    ? root.Elements(atom + "entry").Select(entry => Entry(source, (string)entry.Element(atom + "title"),
                        (string)entry.Elements(atom + "link").FirstOrDefault(link => (string)link.Attribute("rel") is null or "alternate")?.Attribute("href"),
                        (string)(entry.Element(atom + "summary") ?? entry.Element(atom + "content")),
                        (string)(entry.Element(atom + "published") ?? entry.Element(atom + "updated"))))
                    : throw new InvalidDataException("The feed is neither RSS 2.0 nor Atom.");
            return entries.Where(entry => entry != null).ToList();
        }

        /// <summary>Null for an item without a title or an http(s) link, which could not be shown or opened.</summary>
        private static FeedCacheEntry Entry(string source, string title, string link, string description, string date)
        {
            // The link is trimmed first. A relative link, or one with a scheme other than http or
            // https, drops the item.
            if (string.IsNullOrWhiteSpace(title) || !Uri.TryCreate(link?.Trim(), UriKind.Absolute, out var url) ||
                (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
                return null;
            // HasDescription rests on the cleaned text, so a description made only of markup
            // counts as none and the tooltip falls back to the title.
            var summary = PlainText(description);
            return new FeedCacheEntry
            {
                Title = PlainText(title),
                Summary = summary,
                HasDescription = summary.Length > 0,
                Url = url.AbsoluteUri,
                Source = source,
                // Dates that do not parse sort last.
                PublishDate = DateTimeOffset.TryParse(date?.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var published)
                    ? published.UtcDateTime : DateTime.MinValue
            };
        }

        /// <summary>Markup removed, entities decoded, white space collapsed, cut to 300 characters.</summary>
        private static string PlainText(string html)
        {
            // Tags become spaces before entities are decoded, so text written as &lt;b&gt; stays
            // visible as "<b>" instead of being stripped. For example, "<p>A&amp;B</p>\n<b>c</b>"
            // becomes "A&B c".
            var text = string.Join(" ", WebUtility.HtmlDecode(_htmlTags.Replace(html ?? string.Empty, " "))
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            // A 301-character text becomes its first 297 characters plus "...", which is 300
            // characters in all.
            return text.Length <= 300 ? text : text.Substring(0, 297) + "...";
        }

        /// <summary>
        /// The shape of news.json; a default RefreshedUtc means no refresh has been saved. Feeds is
        /// keyed by feed URL, the key DownloadAsync uses to look feeds up.
        /// </summary>
        internal sealed class FeedCache
        {
            public DateTime RefreshedUtc { get; set; }
            public Dictionary<string, CachedFeed> Feeds { get; set; } = new Dictionary<string, CachedFeed>();
        }

        internal sealed class CachedFeed
        {
            public string Name { get; set; }
            public List<FeedCacheEntry> Entries { get; set; } = new List<FeedCacheEntry>();
        }
    }
}
