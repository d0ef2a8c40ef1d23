/*
 * Unit tests for small infrastructure pieces: the output log buffer, weighted background progress,
 * the capped and timed HTTP response reader, per-URL retry backoff, keyed shared refresh, and the
 * migration of the dev hub default tab. Each test builds its subject directly from in-memory
 * inputs or a fake stream, drives it through a short sequence of calls and asserts on the
 * resulting state. No test depends on another. The backoff test uses a fresh GUID URL because
 * HttpRetryBackoff keeps its records across static calls, and a unique key keeps other tests from
 * sharing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StartScreen.Helpers;
using StartScreen.Models;
using StartScreen.Models.DevHub;
using StartScreen.Services;
using Xunit;

namespace StartScreen.Tests
{
    public class InfrastructureTests
    {
        /// <summary>
        /// Lines written before InitializeAsync are held in the buffer. The first writer throws, so
        /// the queue has to survive that failure and be flushed by the next write once the writer
        /// works. The second identical "Loaded" status is dropped by suppressRepeated, which is why
        /// three lines arrive and not four.
        /// </summary>
        [Fact]
        public async Task OutputLogBuffer_QueuesUntilAWriterWorksAndSuppressesRepeatedStatus()
        {
            var buffer = new OutputLogBuffer();
            await buffer.WriteAsync("Startup", "one");
            await buffer.WriteAsync("News", "Loaded", suppressRepeated: true);
            await buffer.WriteAsync("News", "Loaded", suppressRepeated: true);
            var lines = new List<string>();
            var fail = true;
            Task Write(string line)
            {
                if (fail) throw new IOException("pane gone");
                lines.Add(line);
                return Task.CompletedTask;
            }

            // The writer's exception reaches the caller of InitializeAsync, but the queued lines
            // are kept, as the assertions below show.
            await Assert.ThrowsAsync<IOException>(() => buffer.InitializeAsync(Write));
            fail = false;
            // This write reaches the now-working writer. It delivers the still-queued lines first
            // and then the new one, in their original order, and a different status text is not
            // suppressed.
            await buffer.WriteAsync("News", "Refresh failed", suppressRepeated: true);

            Assert.Equal(3, lines.Count);
            // Only the tail is compared, so any prefix the buffer puts before the bracketed source
            // is ignored.
            Assert.EndsWith("[Startup] one", lines[0]);
            Assert.EndsWith("[News] Loaded", lines[1]);
            Assert.EndsWith("[News] Refresh failed", lines[2]);
            // Every set flag is appended inside one parenthesised, comma-separated suffix, in the
            // order cached, stale, unavailable.
            Assert.Equal("Loaded (cached content, may be out of date, unavailable)", OutputLog.FormatRefreshMessage("Loaded",
                new SectionRefreshState { IsCached = true, IsStale = true, IsUnavailable = true }));
        }

        /// <summary>
        /// Progress is weighted by work items across all operations since the tracker was last
        /// idle. A finished operation counts all of its items, and a report that would lower an
        /// operation's count is ignored.
        /// </summary>
        [Fact]
        public void BackgroundProgress_AddsUpOperationsAndNeverGoesBackwards()
        {
            var progress = new BackgroundProgress();
            var changes = 0;
            progress.Changed += (sender, e) => changes++;
            // Start(2, text) opens an operation worth two items with an initial step text. By the
            // percentages below, Start() opens one worth a single item.
            var download = progress.Start(2, "Downloading...");
            var read = progress.Start();
            download.Report((1, 2));
            // Going from 1 of 2 back to 0 of 2 is ignored, so the download stays at one finished
            // item.
            download.Report((0, 2));
            read.Report("Reading cache...");
            // One finished download item plus zero read items, over three items in all, gives 33.3
            // percent. The most recent step text wins CurrentStep.
            Assert.Equal(100d / 3, progress.PercentComplete, 6);
            Assert.Equal("Reading cache...", progress.CurrentStep);

            read.Dispose();
            // Disposing counts the read's single item as finished: (1 + 1) / 3 = 66.7 percent.
            // CurrentStep falls back to the download's text.
            Assert.Equal(200d / 3, progress.PercentComplete, 6);
            Assert.Equal("Downloading...", progress.CurrentStep);
            download.Dispose();
            Assert.False(progress.IsBusy);
            Assert.Equal("2 of 2 work items finished.", progress.Details);
            // A report of 3 of 2 is out of range and throws, even after the operation has been
            // disposed.
            Assert.Throws<ArgumentOutOfRangeException>(() => download.Report((3, 2)));

            // Once the tracker is idle, a new Start begins a fresh count and does not add to the
            // finished operations.
            progress.Start(4);
            Assert.Equal("0 of 4 work items finished.", progress.Details);
            Assert.Equal(8, changes);
        }

        /// <summary>
        /// An endless stream. Without stall, each read reports the full requested count at once, so
        /// only the reader's size cap can stop it. With stall, each read waits until its token is
        /// cancelled, so only a timeout owned by the reader can end it.
        /// </summary>
        private sealed class EndlessStream : Stream
        {
            private readonly bool _stall;
            internal EndlessStream(bool stall) { _stall = stall; }
            public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                if (_stall) await Task.Delay(Timeout.Infinite, cancellationToken);
                return count;
            }
            public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).Result;
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => 0; set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        }

        /// <summary>
        /// A 20-byte body fails against a 10-byte cap. An unbounded stream fails once it passes the
        /// cap while reading. A stalled stream fails with TimeoutException instead of hanging.
        /// </summary>
        [Fact]
        public async Task HttpResponseReader_EnforcesTheSizeCapTheTimeoutAndTheCharset()
        {
            var declared = new HttpResponseMessage { Content = new ByteArrayContent(new byte[20]) };
            await Assert.ThrowsAsync<HttpRequestException>(() => HttpResponseReader.ReadBytesAsync(declared, CancellationToken.None, maxBytes: 10));
            var streamed = new HttpResponseMessage { Content = new StreamContent(new EndlessStream(stall: false)) };
            await Assert.ThrowsAsync<HttpRequestException>(() => HttpResponseReader.ReadBytesAsync(streamed, CancellationToken.None, maxBytes: 10000));
            var stalled = new HttpResponseMessage { Content = new StreamContent(new EndlessStream(stall: true)) };
            // The caller's token never fires here, so the reader must cancel the stalled read
            // itself after 200 ms.
            await Assert.ThrowsAsync<TimeoutException>(() => HttpResponseReader.ReadBytesAsync(stalled, CancellationToken.None, timeout: TimeSpan.FromMilliseconds(200)));

            var latin = new HttpResponseMessage { Content = new ByteArrayContent(Encoding.GetEncoding("iso-8859-1").GetBytes("Café")) };
            // The charset arrives quoted, so the reader has to strip the quotes before looking up
            // the encoding. Decoding the bytes as UTF-8 would mangle the accented character.
            latin.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain") { CharSet = "\"iso-8859-1\"" };
            Assert.Equal("Café", await HttpResponseReader.ReadStringAsync(latin, CancellationToken.None));
        }

        /// <summary>
        /// Only a Retry-After that still lies in the future defers later calls to the same URL.
        /// </summary>
        [Fact]
        public void HttpRetryBackoff_DefersOnlyWhileTheServerAsked()
        {
            var url = "https://example.test/" + Guid.NewGuid();
            var unavailable = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            // A 503 without a Retry-After header records no deferral.
            HttpRetryBackoff.Observe(url, unavailable);
            Assert.False(HttpRetryBackoff.IsDeferred(url));

            var past = new HttpResponseMessage((HttpStatusCode)429);
            // An absolute Retry-After that is already in the past counts as expired.
            past.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(DateTimeOffset.UtcNow.AddMinutes(-5));
            HttpRetryBackoff.Observe(url, past);
            Assert.False(HttpRetryBackoff.IsDeferred(url));

            var throttled = new HttpResponseMessage((HttpStatusCode)429);
            throttled.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(120));
            HttpRetryBackoff.Observe(url, throttled);
            Assert.True(HttpRetryBackoff.IsDeferred(url));
            // The deferral is tied to the exact URL string, so a longer URL sharing the prefix is
            // not deferred.
            Assert.False(HttpRetryBackoff.IsDeferred(url + "/other"));
        }

        /// <summary>
        /// SharedRefresh runs one task per key, and concurrent callers join it. A result the
        /// predicate accepts is reused, here within the ten-minute span given to the constructor. A
        /// failure is remembered for a minute, and callers in that minute get the same error
        /// without a new run.
        /// </summary>
        [Fact]
        public async Task SharedRefresh_SharesRunsKeepsSuccessesAndRetriesFailuresAfterAMinute()
        {
            var now = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The clock reads the captured now variable, so the test advances time by reassigning
            // it.
            var refresh = new SharedRefresh<string>(() => now, TimeSpan.FromMinutes(10));
            var runs = 0;
            var gate = new TaskCompletionSource<string>();
            Task<string> Run(CancellationToken _) { runs++; return gate.Task; }

            var first = refresh.RunAsync("a", false, Run, value => value != null, CancellationToken.None);
            // This call asks for force = true but still joins the run already in flight for key
            // "a", so Run is called only once.
            var second = refresh.RunAsync("a", true, Run, value => value != null, CancellationToken.None);
            gate.SetResult("done");
            Assert.Equal("done", await first);
            Assert.Equal("done", await second);
            Assert.Equal("done", await refresh.RunAsync("a", false, Run, value => value != null, CancellationToken.None));
            Assert.Equal(1, runs);

            gate = new TaskCompletionSource<string>();
            gate.SetException(new IOException("offline"));
            await Assert.ThrowsAsync<IOException>(() => refresh.RunAsync("b", false, Run, value => value != null, CancellationToken.None));
            // Within a minute of the failure, the stored exception is rethrown without calling
            // Run, so runs stays at 2.
            await Assert.ThrowsAsync<IOException>(() => refresh.RunAsync("b", false, Run, value => value != null, CancellationToken.None));
            Assert.Equal(2, runs);
            // Exactly one minute later, the remembered failure no longer blocks a new run.
            now = now.AddMinutes(1);
            gate = new TaskCompletionSource<string>();
            gate.SetResult("back");
            Assert.Equal("back", await refresh.RunAsync("b", false, Run, value => value != null, CancellationToken.None));
            Assert.Equal(3, runs);

            using var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            // An already cancelled token ends the call with cancellation, even though the gate
            // already holds a result.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => refresh.RunAsync("c", false, Run, value => true, cancelled.Token));
        }

        /// <summary>
        /// MyWork and Incoming are kept as they are and return false. Overview and Builds become
        /// Issues, while Issues and NeedsYou become PullRequests, and those four return true
        /// because the setting changed.
        /// </summary>
        [Theory]
        [InlineData(DevHubDefaultTab.MyWork, DevHubDefaultTab.MyWork, false)]
        [InlineData(DevHubDefaultTab.Incoming, DevHubDefaultTab.Incoming, false)]
        [InlineData(DevHubDefaultTab.Overview, DevHubDefaultTab.Issues, true)]
        [InlineData(DevHubDefaultTab.Builds, DevHubDefaultTab.Issues, true)]
        [InlineData(DevHubDefaultTab.Issues, DevHubDefaultTab.PullRequests, true)]
        [InlineData(DevHubDefaultTab.NeedsYou, DevHubDefaultTab.PullRequests, true)]
        internal void ApplyWorkViewsDefault_MovesOldTabsToTheWorkViews(DevHubDefaultTab before, DevHubDefaultTab after, bool changed)
        {
            var options = new Options { DevHubDefaultTab = before };
            Assert.Equal(changed, options.ApplyWorkViewsDefault());
            Assert.Equal(after, options.DevHubDefaultTab);
        }
    }
}
