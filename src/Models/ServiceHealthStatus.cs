/*
 * Captures one immutable service health check result and derives display text from its state and
 * the age of its last update.
 */
using System;

namespace StartScreen.Models
{
    internal sealed class ServiceHealthStatus
    {
        internal ServiceHealthStatus(ServiceHealthState state, string details, DateTimeOffset checkedAtUtc, DateTimeOffset? lastUpdatedUtc)
        {
            State = state;
            Details = details;
            CheckedAtUtc = checkedAtUtc;
            LastUpdatedUtc = lastUpdatedUtc;
        }

        public ServiceHealthState State { get; }
        public string StatusText
        {
            get
            {
                var text = State == ServiceHealthState.Healthy
                    ? "Service operational"
                    : State == ServiceHealthState.Incident
                        ? "Visual Studio service incident"
                        : "Visual Studio service status unknown";

                // Unknown state never gets the prefix, so a missing update time marks only healthy
                // or incident text as stale.
                return State == ServiceHealthState.Unknown || !IsStale ? text : "Stale - " + text;
            }
        }
        public string Details { get; }
        public DateTimeOffset CheckedAtUtc { get; }
        public DateTimeOffset? LastUpdatedUtc { get; }
        /// <summary>
        /// True when the last update is absent or over fifteen minutes old, e.g. twenty minutes ago
        /// gives true; recomputed against the current clock on every read.
        /// </summary>
        public bool IsStale => LastUpdatedUtc.HasValue ? DateTimeOffset.UtcNow - LastUpdatedUtc.Value > TimeSpan.FromMinutes(15) : true;
        public string StatusPageUrl => "https://vsstatus.visualstudio.com/";
    }
}
