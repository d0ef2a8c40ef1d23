/*
 * Holds one issue or work item for display. Every member is a settable property except two
 * read-only ones derived from the others: the repository's display name and the attention flag.
 */
using System;
using System.Collections.Generic;

namespace StartScreen.Models.DevHub
{
    /// <summary>An issue or work item as a repository provider reports it.</summary>
    internal sealed class DevHubIssue
    {
        public string Number { get; set; }
        public string Title { get; set; }
        public string WebUrl { get; set; }
        public RemoteRepoIdentifier RepoIdentifier { get; set; }
        /// <summary>
        /// Null when RepoIdentifier is null.
        /// </summary>
        public string RepoDisplayName => RepoIdentifier?.DisplayName;
        public string StatusText { get; set; }
        public string StatusDetails { get; set; }
        public string AssignedTo { get; set; }
        public string AttentionReason { get; set; }
        /// <summary>
        /// True for any non-empty AttentionReason, so setting or clearing the reason is the only
        /// way to change the flag.
        /// </summary>
        public bool NeedsAttention => !string.IsNullOrEmpty(AttentionReason);
        public bool IsBlocked { get; set; }
        public bool IsClosed { get; set; }
        public bool IsAuthoredByCurrentUser { get; set; }
        public bool IsAssignedToCurrentUser { get; set; }
        public List<DevHubLabel> Labels { get; set; }

        /// <summary>UTC instant of the latest activity.</summary>
        public DateTime UpdatedAt { get; set; }
    }
}
