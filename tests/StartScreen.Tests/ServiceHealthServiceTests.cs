/*
 * Checks how ServiceHealthService turns the status feed into a ServiceHealthStatus, both through
 * GetStatusAsync with a stubbed HTTP answer and through ParseStatus with a fixed check time. Feed
 * wraps the given service entries in a feed stamped with the current time, so the results built
 * from it are fresh rather than stale.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using StartScreen.Models;
using StartScreen.Services;
using Xunit;

namespace StartScreen.Tests
{
    public class ServiceHealthServiceTests
    {
        private static string Feed(string services) =>
            "{\"queriedTimestamp\":\"" + DateTimeOffset.UtcNow.ToString("o") + "\",\"services\":[" + services + "]}";

        [Fact]
        public async Task GetStatusAsync_ReportsHealthyIncidentAndUnknown()
        {
            // Each call builds its own client over a StubHandler that returns the given body, so
            // no request leaves the process.
            async Task<ServiceHealthStatus> Get(string body) =>
                await ServiceHealthService.GetStatusAsync(new HttpClient(new StubHandler(_ => StubHandler.Json(body))), CancellationToken.None);

            var healthy = await Get(Feed("{\"name\":\"Boards\",\"state\":\"Healthy\"}"));
            Assert.Equal(ServiceHealthState.Healthy, healthy.State);
            Assert.Equal("Service operational", healthy.StatusText);

            // Pipelines reports healthy at the top level, but one geography carries a warning
            // severity, and the test expects that alone to make an incident that names only
            // Pipelines in the details.
            var incident = await Get(Feed("{\"name\":\"Boards\",\"state\":\"healthy\"},{\"name\":\"Pipelines\",\"state\":\"healthy\",\"geographies\":[{\"state\":\"healthy\",\"severity\":\"warning\"}]}"));
            Assert.Equal(ServiceHealthState.Incident, incident.State);
            Assert.Equal("Affected Visual Studio services: Pipelines.", incident.Details);

            // A state the parser does not know gives Unknown with no last-updated time, not an
            // error.
            var unknown = await Get(Feed("{\"name\":\"Boards\",\"state\":\"sleepy\"}"));
            Assert.Equal(ServiceHealthState.Unknown, unknown.State);
            Assert.Null(unknown.LastUpdatedUtc);
            Assert.Equal("Visual Studio service status unknown", unknown.StatusText);
        }

        [Fact]
        public void ParseStatus_MarksOldFeedsStaleAndRejectsEmptyOrFutureFeeds()
        {
            var checkedAt = DateTimeOffset.UtcNow;
            // A feed stamped 16 minutes before the check time is still read, but it is marked
            // stale in both the details and the status text.
            var old = ServiceHealthService.ParseStatus("{\"queriedTimestamp\":\"" + checkedAt.AddMinutes(-16).ToString("o") + "\",\"services\":[{\"name\":\"A\",\"state\":\"healthy\"}]}", checkedAt);
            Assert.StartsWith("Stale status - ", old.Details);
            Assert.Equal("Stale - Service operational", old.StatusText);
            // An empty services list, and a timestamp 6 minutes after the check time, are both
            // rejected with FormatException.
            Assert.Throws<FormatException>(() => ServiceHealthService.ParseStatus("{\"queriedTimestamp\":\"" + checkedAt.ToString("o") + "\",\"services\":[]}", checkedAt));
            Assert.Throws<FormatException>(() => ServiceHealthService.ParseStatus("{\"queriedTimestamp\":\"" + checkedAt.AddMinutes(6).ToString("o") + "\",\"services\":[{\"name\":\"A\",\"state\":\"healthy\"}]}", checkedAt));
        }
    }
}
