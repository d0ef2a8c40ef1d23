using System;

namespace StartScreen.Models.DevHub
{
    /// <summary>A CI run as a repository provider reports it.</summary>
    internal sealed class DevHubCiRun
    {
        public string Name { get; set; }
        public string WebUrl { get; set; }
        public RemoteRepoIdentifier RepoIdentifier { get; set; }
        public string RepoDisplayName => RepoIdentifier?.DisplayName;
        public string Branch { get; set; }

        /// <summary>success, failure, pending, cancelled or skipped.</summary>
        public string Status { get; set; }
        public string DurationText { get; set; }
        public string FailureSummary { get; set; }
        public string FailureUrl { get; set; }
        public bool IsTriggeredByCurrentUser { get; set; }

        /// <summary>UTC instant the run started or finished.</summary>
        public DateTime Timestamp { get; set; }
    }
}
