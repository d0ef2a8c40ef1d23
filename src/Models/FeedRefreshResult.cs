/*
 * Immutable result of a feed refresh: the merged posts, a feed count, and the names of feeds that
 * failed or were served from cache.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.VisualStudio.Shell;

namespace StartScreen.Models
{
    public sealed class FeedRefreshResult
    {
        internal FeedRefreshResult(List<NewsPost> posts, int feedCount, IReadOnlyList<string> failedFeeds,
            IReadOnlyList<string> cachedFeeds)
        {
            Posts = posts;
            FeedCount = feedCount;
            FailedFeeds = failedFeeds;
            CachedFeeds = cachedFeeds;
        }

        public List<NewsPost> Posts { get; }
        public int FeedCount { get; }
        public IReadOnlyList<string> FailedFeeds { get; }
        public IReadOnlyList<string> CachedFeeds { get; }
        /// <summary>
        /// Depends only on FailedFeeds being empty; feeds served from cache still count as success.
        /// </summary>
        public bool Success => FailedFeeds.Count == 0;
    }
}
