/*
 * Tests the Developer Community ticket service against a stub that answers account metadata, paged
 * activity and per-ticket search. It checks that activity pages are walked and that only tickets
 * the account created or still votes on are kept, with markup removed from titles. Results are
 * cached on disk under the account id without readable title text. A new service then reuses them
 * after only verifying the account. Further tests cover expired tokens, 401 answers and the
 * one-day cache window.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using StartScreen.Models;
using StartScreen.Services;
using Xunit;

namespace StartScreen.Tests
{
    public class FeedbackServiceTests
    {
        internal static readonly DateTime Now = new DateTime(2030, 3, 1, 9, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each call returns a distinct token, valid one day past Now.
        /// </summary>
        internal static Task<AccessToken> Token(CancellationToken _) =>
            Task.FromResult(new AccessToken("token-" + Guid.NewGuid(), new DateTimeOffset(Now).AddDays(1)));

        /// <summary>
        /// Serializes a one-result search answer. The title carries markup and an entity so
        /// decoding can be checked, and lastModifiedUtc is id days before Now.
        /// </summary>
        private static string Ticket(long id, long createdBy, bool voted, int type = 0) => JsonSerializer.Serialize(new
        {
            results = new[]
            {
                new
                {
                    answerHubId = id, createdByPrincipalId = createdBy, hasVoted = voted,
                    communityUrl = "https://developercommunity.visualstudio.com/t/" + id, title = "<b>Ticket</b> &amp; " + id,
                    state = "under_review", type, totalVotes = 3, lastModifiedUtc = Now.AddDays(-id)
                }
            }
        });

        /// <summary>Developer Community as the service sees it: account 42, activity over two pages.</summary>
        internal static HttpResponseMessage Serve(HttpRequestMessage request)
        {
            var path = request.RequestUri.AbsolutePath;
            // The metadata call needs no body and answers principal 42.
            if (path.EndsWith("userProperties/metadata")) return StubHandler.Json("{\"Id\":42}");
            var body = JsonDocument.Parse(request.Content.ReadAsStringAsync().Result).RootElement;
            if (path.EndsWith("userProperties/getActivity"))
            {
                // totalCount 4 with three activities on page 1 forces a second page, whose
                // rootPostId arrives as a string.
                return body.GetProperty("page").GetInt32() == 1
                    ? StubHandler.Json("{\"totalCount\":4,\"activities\":[{\"activity\":\"posted\",\"rootPostId\":1},{\"activity\":\"commented\",\"rootPostId\":3},{\"activity\":\"voted\",\"rootPostId\":2}]}")
                    : StubHandler.Json("{\"totalCount\":4,\"activities\":[{\"activity\":\"voted\",\"rootPostId\":\"4\"}]}");
            }

            // Ticket 1 was created by 42 and ticket 2 is voted by an account of another author.
            // Any other id gets ticket 4's answer.
            var id = long.Parse(body.GetProperty("search").GetProperty("question").GetString());
            // Ticket 4 is neither the user's nor voted any more, so it must be dropped.
            return StubHandler.Json(id == 1 ? Ticket(1, 42, false, 3) : id == 2 ? Ticket(2, 7, true) : Ticket(4, 7, false));
        }

        [Fact]
        public async Task GetTicketsAsync_PagesActivityKeepsOwnTicketsAndCachesThemEncrypted()
        {
            using var folder = new TempFolder();
            var service = new FeedbackService(new HttpClient(new StubHandler(Serve)), Token, () => Now, new FeedbackCache(folder.Path));

            var snapshot = await service.GetTicketsAsync(false, CancellationToken.None);

            Assert.Equal(42, snapshot.PrincipalId);
            // Tickets 1 and 2 survive: one created by the account, one voted.
            Assert.Equal(new long[] { 1, 2 }, snapshot.Tickets.Select(ticket => ticket.Id));
            Assert.Equal("Ticket & 1", snapshot.Tickets[0].Title);
            Assert.Equal("Created by you", snapshot.Tickets[0].Relationship);
            Assert.Equal("Under Review", snapshot.Tickets[1].StateText);
            // The cache file is named after the principal id and does not hold the title text in
            // readable form.
            Assert.DoesNotContain("Ticket", System.IO.File.ReadAllText(System.IO.Path.Combine(folder.Path, "42.json")));

            // A new session verifies the account and reads the tickets from disk without paging.
            var offline = new StubHandler(request => request.RequestUri.AbsolutePath.EndsWith("metadata")
                ? StubHandler.Json("{\"Id\":42}") : new HttpResponseMessage(HttpStatusCode.InternalServerError));
            // Everything except metadata now fails, so the tickets an hour later must come from
            // disk after a single request.
            var restarted = new FeedbackService(new HttpClient(offline), Token, () => Now.AddHours(1), new FeedbackCache(folder.Path));
            var cached = await restarted.GetTicketsAsync(false, CancellationToken.None);
            Assert.Equal(new long[] { 1, 2 }, cached.Tickets.Select(ticket => ticket.Id));
            Assert.Equal(1, offline.Requests);
        }

        [Fact]
        public async Task GetTicketsAsync_RejectsMissingSignInAndUnauthorizedAnswers()
        {
            // A token that expired a minute before Now, and a 401 from the service, both surface
            // as UnauthorizedAccessException.
            var expired = new FeedbackService(new HttpClient(new StubHandler(Serve)),
                _ => Task.FromResult(new AccessToken("t", new DateTimeOffset(Now).AddMinutes(-1))), () => Now);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => expired.GetTicketsAsync(false, CancellationToken.None));

            var refused = new FeedbackService(new HttpClient(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized))), Token, () => Now);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => refused.GetTicketsAsync(false, CancellationToken.None));
        }

        [Fact]
        public void IsCacheFresh_EndsAtADayAndRejectsFutureSnapshots()
        {
            // The cache is fresh under 24 hours, stale at exactly 24, and stale when the clock
            // reads earlier than the snapshot.
            var snapshot = new FeedbackSnapshot(1, Array.Empty<FeedbackTicket>(), Now);
            Assert.True(FeedbackService.IsCacheFresh(snapshot, Now.AddHours(23)));
            Assert.False(FeedbackService.IsCacheFresh(snapshot, Now.AddHours(24)));
            Assert.False(FeedbackService.IsCacheFresh(snapshot, Now.AddMinutes(-1)));
        }
    }
}
