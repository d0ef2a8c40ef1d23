/*
 * Fetches the status feed JSON and turns it into a ServiceHealthStatus of Healthy, Incident or
 * Unknown. Parsing is strict: a malformed root, an empty services array, a missing or far-future
 * timestamp, or an unrecognized state or severity throws FormatException. GetStatusAsync converts
 * that exception, like network and HTTP errors, into an Unknown status, and lets only cancellation
 * requested through the caller's token propagate. A service counts as affected when its own entry
 * or any of its geographies signals an incident.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Text.Json;
using System.Threading.Tasks;
using System.Globalization;
using StartScreen.Models;

namespace StartScreen.Services
{
    /// <summary>Reads official Visual Studio service status from the public status feed.</summary>
    internal static class ServiceHealthService
    {
        internal const string StatusApiUrl = "https://status.visualstudio.microsoft.com/api/status";
        /// <summary>
        /// Shared across calls; the 15-second timeout surfaces as an OperationCanceledException
        /// that GetStatusAsync treats as a failed refresh, not a cancellation.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

        public static Task<ServiceHealthStatus> GetStatusAsync(CancellationToken cancellationToken = default)
            => GetStatusAsync(_httpClient, cancellationToken);

        internal static async Task<ServiceHealthStatus> GetStatusAsync(HttpClient client, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var response = await client.GetAsync(StatusApiUrl, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // ReadAsStringAsync takes no token here, so cancellation during the read is only
                // noticed by this check.
                cancellationToken.ThrowIfCancellationRequested();
                return ParseStatus(json, DateTimeOffset.UtcNow);
            }
            catch (Exception ex)
            {
                await ex.LogAsync();
                // A timeout also raises OperationCanceledException but leaves the caller's token
                // unsignalled, so it falls through to Unknown; every failure is logged first,
                // cancellation included.
                if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested) throw;
                return new ServiceHealthStatus(ServiceHealthState.Unknown, "Unable to refresh Visual Studio service status. Any previously displayed status is stale. Open the status page for current information.", DateTimeOffset.UtcNow, null);
            }
        }

        internal static ServiceHealthStatus ParseStatus(string json, DateTimeOffset checkedAtUtc)
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // AssumeUniversal reads an offset-less timestamp as UTC; a timestamp more than five
            // minutes after checkedAtUtc is rejected, so one six minutes ahead throws while one
            // four minutes ahead passes.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("services", out var services) || services.ValueKind != JsonValueKind.Array || services.GetArrayLength() == 0 || !root.TryGetProperty("queriedTimestamp", out var timestamp) || timestamp.ValueKind != JsonValueKind.String || !DateTimeOffset.TryParse(timestamp.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var queriedAtUtc) || queriedAtUtc > checkedAtUtc.AddMinutes(5)) throw new FormatException("The Visual Studio status feed is missing valid services or a timestamp.");

            var affected = new List<string>();
            foreach (var item in services.EnumerateArray())
            {
                // The name is read before any state, so a service without a name fails the whole
                // feed even when its state is healthy.
                var name = GetRequiredString(item, "name");
                var hasIncident = HasIncident(item);
                if (item.TryGetProperty("geographies", out var geographies))
                {
                    if (geographies.ValueKind != JsonValueKind.Array) throw new FormatException("The Visual Studio status feed has invalid geographies.");
                    // Each geography must be an object with its own state; an incident in any one
                    // of them marks the service affected.
                    foreach (var geography in geographies.EnumerateArray()) hasIncident |= HasIncident(geography);
                }
                if (hasIncident) affected.Add(name);
            }

            var state = affected.Count > 0 ? ServiceHealthState.Incident : ServiceHealthState.Healthy;
            var detail = affected.Count > 0
                ? "Affected Visual Studio services: " + string.Join(", ", affected) + "."
                : "No incidents reported for Visual Studio services. This does not report GitHub public API health.";
            // The comparison is strict: a status queried 20 minutes before the check gets the
            // stale prefix, while one exactly 15 minutes old does not.
            if (checkedAtUtc - queriedAtUtc > TimeSpan.FromMinutes(15)) detail = "Stale status - " + detail;
            return new ServiceHealthStatus(state, detail, checkedAtUtc, queriedAtUtc.ToUniversalTime());
        }

        private static bool HasIncident(JsonElement item)
        {
            // Lowercasing makes the match case-insensitive; a state outside both lists throws
            // rather than being guessed.
            var state = GetRequiredString(item, "state").ToLowerInvariant();
            var incident = state switch
            {
                "resolved" or "healthy" or "operational" or "available" => false,
                "degraded" or "unhealthy" or "active" or "outage" or "investigating" or "identified" or "monitoring" => true,
                _ => throw new FormatException("The Visual Studio status feed contains an unrecognized service state.")
            };
            if (item.TryGetProperty("severity", out var severity) && severity.ValueKind != JsonValueKind.Null)
            {
                // Severity can only add an incident, never clear one set by state; a negative or
                // non-integer number skips both branches and reaches the invalid-severity throw.
                if (severity.ValueKind == JsonValueKind.Number && severity.TryGetInt32(out var number) && number >= 0) incident |= number > 0;
                else if (severity.ValueKind == JsonValueKind.String) incident |= severity.GetString()!.ToLowerInvariant() switch
                {
                    "none" or "healthy" or "0" => false,
                    "warning" or "error" or "critical" or "advisory" or "1" or "2" or "3" or "4" => true,
                    _ => throw new FormatException("The Visual Studio status feed contains an unrecognized severity.")
                };
                else throw new FormatException("The Visual Studio status feed contains an invalid severity.");
            }
            return incident;
        }

        private static string GetRequiredString(JsonElement item, string propertyName)
        {
            if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.GetString())) throw new FormatException("The Visual Studio status feed is missing " + propertyName + ".");
            return property.GetString()!;
        }
    }
}
