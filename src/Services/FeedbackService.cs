/*
 * Fetches the Developer Community tickets the signed-in Visual Studio user posted or voted on, and
 * returns them as a snapshot of at most twenty, most recently updated first. A Visual Studio
 * access token is hashed into a key that ties the in-memory snapshot to one credential. A gated
 * core method tries that snapshot, then confirms the account's principal id, then tries the disk
 * cache, and only then pages the activity feed and fetches each referenced ticket with a small
 * pool of workers. A cache-only call that finds nothing records the verified principal, so the
 * next normal fetch can skip the metadata request and the disk read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Identity;
using Microsoft.VisualStudio.Threading;
using StartScreen.Models;

namespace StartScreen.Services
{
    internal sealed class FeedbackService
    {
        /// <summary>
        /// Applied after sorting by UpdatedUtc, then Id, both descending, so the newest twenty
        /// survive.
        /// </summary>
        internal const int MaximumTicketCount = 20;
        private const string _baseUrl = "https://sendvsfeedback2.azurewebsites.net/api/";
        private const int _pageSize = 500;
        /// <summary>
        /// Upper bound on parallel ticket requests; fewer workers start when there are fewer
        /// candidates.
        /// </summary>
        private const int _concurrency = 4;
        /// <summary>
        /// With redirects off, a 3xx response comes back to SendAsync unchanged and then fails
        /// EnsureSuccessStatusCode.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        }) { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Used only for titles; the one-second match timeout makes a pathological title throw
        /// RegexMatchTimeoutException instead of running on.
        /// </summary>
        private static readonly Regex _htmlTags = new Regex("<[^>]+>", RegexOptions.None, TimeSpan.FromSeconds(1));

        private readonly HttpClient _client;
        /// <summary>
        /// Process-wide instance whose disk cache lives under local application data in
        /// StartScreen\FeedbackCache.
        /// </summary>
        internal static FeedbackService Instance { get; } = new FeedbackService(
            diskCache: new FeedbackCache(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "StartScreen",
                "FeedbackCache")));

        /// <summary>
        /// Injectable seams for tests; the constructor fills in network, token and clock defaults
        /// when they are null.
        /// </summary>
        private readonly Func<CancellationToken, Task<AccessToken>> _getTokenAsync;
        private readonly Func<DateTime> _utcNow;
        private readonly FeedbackCache _diskCache;
        /// <summary>
        /// Serializes GetTicketsCoreAsync so the cache fields below are read and written by one
        /// call at a time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
        private readonly SharedRefresh<FeedbackSnapshot> _refresh = new SharedRefresh<FeedbackSnapshot>();
        private FeedbackSnapshot _cached;
        /// <summary>
        /// Hash of the credential last matched to _cached; an in-memory hit needs the current hash
        /// to equal it.
        /// </summary>
        private string _cachedCredentialHash;
        /// <summary>
        /// Set only by a cache-only call that found no fresh snapshot, and cleared at the start of
        /// every core call, so it can affect only the call right after it.
        /// </summary>
        private (string CredentialHash, long PrincipalId)? _verifiedCacheProbe;

        internal FeedbackService(HttpClient client = null, Func<CancellationToken, Task<AccessToken>> getTokenAsync = null, Func<DateTime> utcNow = null, FeedbackCache diskCache = null)
        {
            _client = client ?? _httpClient;
            _getTokenAsync = getTokenAsync ?? GetVisualStudioTokenAsync;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _diskCache = diskCache;
        }

        /// <summary>
        /// The token is fetched once here to build the refresh key and then passed down, so the
        /// core call does not request another token.
        /// </summary>
        internal async Task<FeedbackSnapshot> GetTicketsAsync(bool forceRefresh, CancellationToken cancellationToken)
        {
            await TaskScheduler.Default;
            cancellationToken.ThrowIfCancellationRequested();
            var token = await _getTokenAsync(cancellationToken);
            var key = GetCredentialHash(token);
            return await _refresh.RunAsync(
                key,
                forceRefresh,
                sharedToken => GetTicketsCoreAsync(forceRefresh, false, sharedToken, token, key),
                snapshot => snapshot != null,
                cancellationToken);
        }

        /// <summary>
        /// Still calls the metadata endpoint to learn the account, but returns null rather than
        /// paging activity when no fresh snapshot exists.
        /// </summary>
        internal Task<FeedbackSnapshot> GetCachedTicketsAsync(CancellationToken cancellationToken) =>
            GetTicketsCoreAsync(false, true, cancellationToken);

        private async Task<FeedbackSnapshot> GetTicketsCoreAsync(bool forceRefresh, bool cacheOnly, CancellationToken cancellationToken, AccessToken? credential = null, string credentialHash = null)
        {
            await TaskScheduler.Default;
            cancellationToken.ThrowIfCancellationRequested();
            await _gate.WaitAsync(cancellationToken);
            try
            {
                // Taking and clearing the probe first keeps it from leaking past the next call,
                // even if this call throws.
                var verifiedProbe = _verifiedCacheProbe;
                _verifiedCacheProbe = null;
                if (forceRefresh) _cached = null;
                var token = credential ?? await _getTokenAsync(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // An empty or expired token is rejected before any request; expiry is checked
                // against the injected clock.
                if (string.IsNullOrEmpty(token.Token) || token.ExpiresOn <= new DateTimeOffset(_utcNow()))
                {
                    throw new UnauthorizedAccessException("Visual Studio did not return a valid Developer Community credential.");
                }
                credentialHash ??= GetCredentialHash(token);
                // A same-credential hit costs no network traffic; a new token with a different
                // hash falls through to verify which account it belongs to.
                if (HasFreshCache() && _cachedCredentialHash == credentialHash)
                {
                    OutputLog.Info("Feedback", $"Using {_cached.Tickets.Count} tickets from the in-memory cache (updated {_cached.UpdatedUtc:u}).");
                    return _cached;
                }

                // The retry delay blocks only automatic fetches; forced refreshes and cache-only
                // lookups go ahead.
                if (!forceRefresh && !cacheOnly && HttpRetryBackoff.IsDeferred(_baseUrl))
                {
                    throw new HttpRequestException("Developer Community requested a retry delay. Use Refresh to retry manually.");
                }

                // The principal is reused only right after a cache-only probe with the same
                // credential, which has already looked it up and found no usable disk snapshot.
                var cachedPrincipal = !forceRefresh && !cacheOnly && verifiedProbe?.CredentialHash == credentialHash;
                long principalId;
                if (cachedPrincipal)
                {
                    principalId = verifiedProbe.Value.PrincipalId;
                }
                else
                {
                    using var principal = await SendAsync("userProperties/metadata", token.Token, null, cancellationToken);
                    principalId = ReadId(principal.RootElement.GetProperty("Id"));
                }

                // Drops a snapshot that belongs to another account; a null cache also compares
                // unequal, which changes nothing.
                if (_cached?.PrincipalId != principalId)
                {
                    _cached = null;
                }
                // The disk is read only when nothing is held in memory, the refresh is not forced,
                // and the principal was just fetched rather than taken from the probe.
                if (!forceRefresh && !cachedPrincipal && _diskCache != null && _cached == null)
                {
                    _cached = await _diskCache.ReadAsync(principalId, cancellationToken);
                }
                // Covers both a memory snapshot that survived the account check under a new token
                // and one just read from disk; recording the hash lets the next call hit the fast
                // path.
                if (HasFreshCache())
                {
                    _cachedCredentialHash = credentialHash;
                    OutputLog.Info("Feedback", $"Using {_cached.Tickets.Count} cached tickets after verifying the current account (updated {_cached.UpdatedUtc:u}).");
                    return _cached;
                }
                if (cacheOnly)
                {
                    _verifiedCacheProbe = (credentialHash, principalId);
                    OutputLog.Info("Feedback", "No usable cache for the current account. The startup refresh will request the latest tickets.");
                    return null;
                }
                OutputLog.Info("Feedback", forceRefresh
                    ? "Refreshing from Developer Community; bypassing the cache."
                    : "No fresh cache for the current account. Refreshing from Developer Community.");

                var idSet = new HashSet<long>();
                long total = 0;
                var page = 1;
                long pageTotal;
                // totalCount is reread on every page. With 1203 activities and 500 per page, pages
                // deliver 500, 500 and 203, and the loop ends when total reaches 1203; an empty
                // page before that throws instead of looping forever.
                do
                {
                    using var response = await SendAsync(
                        "userProperties/getActivity",
                        token.Token,
                        new { page, pageSize = _pageSize },
                        cancellationToken);
                    var data = response.RootElement;
                    pageTotal = data.GetProperty("totalCount").GetInt64();
                    var activities = data.GetProperty("activities");
                    if (pageTotal < 0 || (activities.GetArrayLength() == 0 && total < pageTotal))
                    {
                        throw new InvalidDataException("Developer Community returned incomplete activity paging data.");
                    }
                    foreach (var activity in activities.EnumerateArray())
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var type = activity.GetProperty("activity").GetString();
                        // Only these two activity kinds count, and the HashSet collapses repeated
                        // activity on the same root post into one candidate.
                        if (type == "posted" || type == "voted")
                        {
                            idSet.Add(ReadId(activity.GetProperty("rootPostId")));
                        }
                    }
                    total += activities.GetArrayLength();
                    page++;
                } while (total < pageTotal);

                var candidates = idSet.ToArray();
                var candidateTickets = new FeedbackTicket[candidates.Length];
                // Starting at -1 makes the first Interlocked.Increment return 0, so each index is
                // claimed by exactly one worker.
                var next = -1;
                using var hydration = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The parameter only absorbs the value from Enumerable.Range.
                async Task WorkerAsync(int _)
                {
                    try
                    {
                        while (true)
                        {
                            hydration.Token.ThrowIfCancellationRequested();
                            var index = Interlocked.Increment(ref next);
                            if (index >= candidates.Length) return;
                            candidateTickets[index] = await GetTicketAsync(candidates[index], principalId, token.Token, hydration.Token);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The first failure cancels the linked source so the other workers stop at
                        // their next check; their cancellation exceptions pass through here too
                        // before WhenAll faults.
                        hydration.Cancel();
                        await ex.LogAsync();
                        throw;
                    }
                }
                // With no candidates the range is empty, WhenAll completes at once, and an empty
                // snapshot is stored.
                await Task.WhenAll(Enumerable.Range(0, Math.Min(_concurrency, candidates.Length)).Select(WorkerAsync));
                cancellationToken.ThrowIfCancellationRequested();
                // Null entries are tickets that were not found or that the user neither created
                // nor voted on.
                var snapshot = new FeedbackSnapshot(
                    principalId,
                    candidateTickets.Where(ticket => ticket != null).OrderByDescending(ticket => ticket.UpdatedUtc).ThenByDescending(ticket => ticket.Id).Take(MaximumTicketCount).ToArray(),
                    _utcNow());
                // The disk write comes before the in-memory assignment, so a failed write or a
                // late cancellation leaves memory unchanged.
                if (_diskCache != null)
                {
                    await _diskCache.WriteAsync(snapshot, cancellationToken);
                }
                cancellationToken.ThrowIfCancellationRequested();
                _cached = snapshot;
                _cachedCredentialHash = credentialHash;
                OutputLog.Info("Feedback", $"Refreshed {_cached.Tickets.Count} tickets from Developer Community.");
                return _cached;
            }
            finally
            {
                _gate.Release();
            }
        }

        private bool HasFreshCache() => IsCacheFresh(_cached, _utcNow());

        /// <summary>
        /// Fresh means updated under 24 hours ago and not in the future. A snapshot from 10:00 is
        /// fresh until 09:59 the next day; one stamped ahead of the clock counts as stale.
        /// </summary>
        internal static bool IsCacheFresh(FeedbackSnapshot snapshot, DateTime utcNow) =>
            snapshot != null
            && utcNow >= snapshot.UpdatedUtc
            && utcNow - snapshot.UpdatedUtc < TimeSpan.FromHours(24);

        /// <summary>
        /// Keys the cache to the token without keeping the token text; a null token is hashed as
        /// the empty string.
        /// </summary>
        private static string GetCredentialHash(AccessToken credential)
        {
            using var sha = SHA256.Create();
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(credential.Token ?? string.Empty)));
        }

        /// <summary>
        /// Returns null when the search finds nothing or the user neither created nor voted on the
        /// ticket, and throws when the reply is ambiguous or malformed.
        /// </summary>
        private async Task<FeedbackTicket> GetTicketAsync(long id, long principalId, string token, CancellationToken cancellationToken)
        {
            using var response = await SendAsync("searchquery/item", token, new
            {
                visibility = 3,
                search = new { type = 20220110, question = id.ToString(CultureInfo.InvariantCulture), filters = Array.Empty<object>() },
                page = 0,
                pageSize = 1,
                sortColumn = "_item",
                sortOrder = 3,
                clientVersion = "1.0.121",
                searchRequestFlags = new { returnStates = true, isAnswerHubItem = true }
            }, cancellationToken);
            var results = response.RootElement.GetProperty("results");
            if (results.GetArrayLength() == 0) return null;
            if (results.GetArrayLength() != 1)
            {
                throw new InvalidDataException("Developer Community returned multiple results for one ticket.");
            }
            var item = results[0];
            if (ReadId(item.GetProperty("answerHubId")) != id)
            {
                throw new InvalidDataException("Developer Community returned a different ticket than requested.");
            }
            var createdByUser = ReadId(item.GetProperty("createdByPrincipalId")) == principalId;
            bool upvotedByUser = item.GetProperty("hasVoted").GetBoolean();
            if (!createdByUser && !upvotedByUser) return null;
            var rawUrl = item.GetProperty("communityUrl").GetString();
            // The link must be absolute HTTPS on the default port, carry no user info, and point
            // at one of the two Developer Community hosts.
            if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var url) ||
                url.Scheme != Uri.UriSchemeHttps || !url.IsDefaultPort || !string.IsNullOrEmpty(url.UserInfo) ||
                (!url.Host.Equals("developercommunity.visualstudio.com", StringComparison.OrdinalIgnoreCase) &&
                 !url.Host.Equals("developercommunity.microsoft.com", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("Developer Community returned an invalid ticket link.");
            }
            // Tags are stripped before entities are decoded, so "<b>Crash &amp; hang</b>" becomes
            // "Crash & hang", while an encoded &lt;b&gt; stays as literal text.
            var title = WebUtility.HtmlDecode(_htmlTags.Replace(item.GetProperty("title").GetString() ?? string.Empty, string.Empty)).Trim();
            if (string.IsNullOrEmpty(title)) throw new InvalidDataException("Developer Community returned an empty ticket title.");
            var state = item.GetProperty("state").GetString();
            return new FeedbackTicket
            {
                Id = id,
                Title = title,
                Url = url.AbsoluteUri,
                State = state == null ? "No status" : state.Replace('_', ' '),
                Type = item.GetProperty("type").GetInt32() switch
                {
                    0 => FeedbackTicketType.Problem,
                    3 => FeedbackTicketType.Suggestion,
                    _ => throw new InvalidDataException("Developer Community returned an unsupported ticket type.")
                },
                Votes = item.GetProperty("totalVotes").GetInt32(),
                IsCreatedByUser = createdByUser,
                IsUpvotedByUser = upvotedByUser,
                UpdatedUtc = item.GetProperty("lastModifiedUtc").GetDateTime().ToUniversalTime()
            };
        }

        /// <summary>
        /// Sends GET when body is null and POST with a JSON body otherwise; the caller owns and
        /// disposes the returned JsonDocument.
        /// </summary>
        private async Task<JsonDocument> SendAsync(string path, string token, object body, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, _baseUrl + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            request.Headers.UserAgent.ParseAdd("StartScreen/1.0");
            if (body != null)
            {
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            }
            using var response = await _client.SendAsync(request, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // Auth failures are turned into UnauthorizedAccessException before the backoff tracker
            // sees the response.
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException("Developer Community needs a signed-in Visual Studio account.");
            }
            HttpRetryBackoff.Observe(_baseUrl, response);
            response.EnsureSuccessStatusCode();
            using var stream = await response.Content.ReadAsStreamAsync();
            return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Accepts a JSON number or a numeric string, so 42 and "42" both yield 42, while zero or a
        /// negative value throws.
        /// </summary>
        private static long ReadId(JsonElement value)
        {
            long id = value.ValueKind == JsonValueKind.Number
                ? value.GetInt64()
                : long.Parse(value.GetString(), CultureInfo.InvariantCulture);
            if (id <= 0) throw new InvalidDataException("Developer Community returned an invalid ID.");
            return id;
        }

        /// <summary>
        /// Asks Visual Studio for a token for the fixed scope and allows its helper process 15
        /// seconds.
        /// </summary>
        private static async Task<AccessToken> GetVisualStudioTokenAsync(CancellationToken cancellationToken)
        {
            var credential = new VisualStudioCredential(new VisualStudioCredentialOptions { ProcessTimeout = TimeSpan.FromSeconds(15) });
            return await credential.GetTokenAsync(
                new TokenRequestContext(new[] { "499b84ac-1321-427f-aa17-267ca6975798/.default" }),
                cancellationToken);
        }
    }
}
