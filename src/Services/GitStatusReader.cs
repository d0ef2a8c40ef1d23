/*
 * Collects a snapshot of a folder's Git state: branch, head commit, ahead and behind counts,
 * uncommitted changes, stash count, any operation in progress and the remote URL. It opens the
 * repository that contains the folder and disposes it before returning.
 */
using System.IO;
using System.Linq;
using LibGit2Sharp;
using StartScreen.Models;

namespace StartScreen.Services
{
    /// <summary>Reads the Git status of a workspace with LibGit2Sharp.</summary>
    internal static class GitStatusReader
    {
        /// <summary>An empty status for a folder outside any Git repository.</summary>
        internal static GitStatus Read(string folder)
        {
            // Discover searches from the folder upward and returns null when no repository
            // contains it; a folder that does not exist skips the search.
            var gitDirectory = Directory.Exists(folder) ? Repository.Discover(folder) : null;
            if (gitDirectory == null) return new GitStatus();
            using var repository = new Repository(gitDirectory);
            var head = repository.Head;
            var detached = repository.Info.IsHeadDetached;
            // Not through repository.Config: in a linked worktree, loading it hides the shared configuration.
            var upstreamRemote = detached ? null : head.TrackedBranch?.RemoteName;
            // Ahead and behind counts need both a tracked branch and a local copy of its tip;
            // without either, they stay null rather than zero.
            var tracked = head.IsTracking && head.TrackedBranch?.Tip != null;
            // A non-None operation is reported by its enum name, for example "Merge" or "Rebase".
            // The remote URL comes from the upstream remote, or else from origin, and is null when
            // that remote is missing.
            var operation = repository.Info.CurrentOperation;
            return new GitStatus
            {
                BranchName = detached ? null : head.FriendlyName,
                HeadCommitId = head.Tip?.Sha,
                IsDetachedHead = detached,
                CommitsAhead = tracked ? head.TrackingDetails.AheadBy : null,
                CommitsBehind = tracked ? head.TrackingDetails.BehindBy : null,
                HasUncommittedChanges = repository.RetrieveStatus(new StatusOptions()).IsDirty,
                LastCommitTime = head.Tip?.Committer.When.UtcDateTime,
                StashCount = repository.Stashes.Count(),
                CurrentOperation = operation == CurrentOperation.None ? null : operation.ToString(),
                RemoteUrl = repository.Network.Remotes[upstreamRemote ?? "origin"]?.Url,
                UpstreamRemoteName = upstreamRemote,
                UpstreamBranchRef = tracked ? head.TrackedBranch.CanonicalName : null
            };
        }
    }
}
