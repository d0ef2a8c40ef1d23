using System;
using System.Collections.Concurrent;
using StartScreen.Services;

namespace StartScreen.Models
{
    internal sealed class GitStatus
    {
        /// <summary>The current local branch name, or null when detached.</summary>
        public string BranchName { get; set; }
        /// <summary>
        /// Present for detached heads, where BranchName is null.
        /// </summary>
        public string HeadCommitId { get; set; }
        public bool IsDetachedHead { get; set; }
        /// <summary>May be null when no upstream is configured or the upstream is missing.</summary>
        public int? CommitsAhead { get; set; }
        /// <summary>May be null when no upstream is configured or the upstream is missing.</summary>
        public int? CommitsBehind { get; set; }
        public bool HasUncommittedChanges { get; set; }
        public DateTime? LastCommitTime { get; set; }
        public int StashCount { get; set; }
        /// <summary>
        /// Describes an in-progress repository operation, if any.
        /// </summary>
        public string CurrentOperation { get; set; }
        public string RemoteUrl { get; set; }
        /// <summary>
        /// Remote portion of the branch's configured upstream (remote.*.merge), or null when none
        /// is configured (or the config can't be read). Unlike <see cref="UpstreamBranchRef"/>, this
        /// does NOT require the tracking ref to currently exist, so a configured-but-missing upstream
        /// is still reported as a fact rather than as an absent upstream.
        /// </summary>
        public string UpstreamRemoteName { get; set; }
        /// <summary>
        /// Full ref of the branch's upstream (e.g. refs/remotes/origin/main), or null when no
        /// upstream is configured or the tracking ref is missing.
        /// </summary>
        public string UpstreamBranchRef { get; set; }

        /// <summary>False when the folder is not a Git repository.</summary>
        public bool IsGitRepository => !string.IsNullOrEmpty(BranchName) || IsDetachedHead;

        public GitStatus() { }
    }
}
