/*
 * Remembers, per URL, a time before which requests should be held back after a server answered 429
 * or 503 with a Retry-After header. Observe records that time, and IsDeferred checks it and drops
 * expired entries as it goes; one lock guards the shared dictionary.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace StartScreen.Services
{
    internal static class HttpRetryBackoff
    {
        private const HttpStatusCode TooManyRequests = (HttpStatusCode)429;
        private static readonly object _gate = new();
        private static readonly Dictionary<string, DateTimeOffset> _retryUtc = new();

        internal static bool IsDeferred(string url)
        {
            lock (_gate)
            {
                if (!_retryUtc.TryGetValue(url, out var retryUtc)) return false;
                if (retryUtc > DateTimeOffset.UtcNow) return true;
                _retryUtc.Remove(url);
                return false;
            }
        }

        internal static void Observe(string url, HttpResponseMessage response)
        {
            // && binds tighter than ||, so this returns unless the status is 429 or 503 and a
            // Retry-After header is present.
            if (response.StatusCode != TooManyRequests && response.StatusCode != HttpStatusCode.ServiceUnavailable || response.Headers.RetryAfter == null) return;
            var now = DateTimeOffset.UtcNow;
            var retryUtc = response.Headers.RetryAfter?.Date ?? now.Add(response.Headers.RetryAfter?.Delta ?? TimeSpan.FromMinutes(1));
            lock (_gate) _retryUtc[url] = retryUtc > now ? retryUtc : now;
        }
    }
}
