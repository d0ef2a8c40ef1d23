using Microsoft.VisualStudio.Threading;
using StartScreen.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace StartScreen.Services
{
    /// <summary>
    /// Shares worktree discovery between workspaces of the same repository. A generation
    /// counter tracks invalidations, and at most two reads run at the same time.
    /// </summary>
    internal sealed class GitWorktreeCache
    {
        private readonly Func<string, CancellationToken, Task<IReadOnlyList<GitWorktreeInfo>>> _read;
        private readonly object _gate = new object();
        private readonly Dictionary<string, Task<IReadOnlyList<GitWorktreeInfo>>> _requests =
            new Dictionary<string, Task<IReadOnlyList<GitWorktreeInfo>>>(StringComparer.OrdinalIgnoreCase);
        private readonly SemaphoreSlim _concurrency = new SemaphoreSlim(2, 2);
        private int _generation;

        internal GitWorktreeCache(Func<string, CancellationToken, Task<IReadOnlyList<GitWorktreeInfo>>> read = null)
        {
            _read = read ?? GitWorktreeService.ReadAsync;
        }

        internal int Generation { get { lock (_gate) return _generation; } }

        internal void Invalidate()
        {
            lock (_gate)
            {
                // Later GetAsync calls start new reads. Callers can compare Generation to spot a
                // result obtained before this point.
                _generation++;
                _requests.Clear();
            }
        }

        internal async Task<IReadOnlyList<GitWorktreeInfo>> GetAsync(string workspacePath, CancellationToken token)
        {
            // Yields even when already on a background thread, so the filesystem probing below
            // never runs on the caller's thread.
            await TaskScheduler.Default.SwitchTo(true);
            token.ThrowIfCancellationRequested();
            string directory = System.IO.Directory.Exists(workspacePath) ? workspacePath :
                System.IO.File.Exists(workspacePath) ? System.IO.Path.GetDirectoryName(workspacePath) :
                throw new System.IO.DirectoryNotFoundException("The workspace path could not be found: " + workspacePath);
            string gitDirectory = LibGit2Sharp.Repository.Discover(directory);
            if (gitDirectory == null)
                return Array.Empty<GitWorktreeInfo>();

            // A linked worktree's git directory holds a commondir file that points to the shared
            // one, so every worktree of a repository gets the same key. For example,
            // .git/worktrees/feature with commondir ../.. keys on .git.
            string commonFile = System.IO.Path.Combine(gitDirectory, "commondir");
            string sharedKey = System.IO.Path.GetFullPath(System.IO.File.Exists(commonFile)
                ? System.IO.Path.Combine(gitDirectory, System.IO.File.ReadAllText(commonFile).Trim())
                : gitDirectory).TrimEnd(System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar);

            Task<IReadOnlyList<GitWorktreeInfo>> request;
            // Only one read runs per repository. A canceled or failed read is replaced, so a later
            // caller is not handed that cancellation or error. Caller tokens are not passed in, so
            // one caller cancelling cannot stop a read that others share; Git's own five-second
            // limit bounds it instead.
            lock (_gate)
                if (!_requests.TryGetValue(sharedKey, out request) || request.IsCanceled || request.IsFaulted)
                    _requests[sharedKey] = request = ReadAsync(directory, CancellationToken.None);
            // ForWorkspace returns copies, so marking the current worktree never alters the shared
            // result. This caller can stop waiting without cancelling the shared read.
            return GitWorktreeService.ForWorkspace(await request.WithCancellation(token), directory);
        }

        private async Task<IReadOnlyList<GitWorktreeInfo>> ReadAsync(string directory, CancellationToken token)
        {
            // Limits Git processes to two across all repositories.
            await _concurrency.WaitAsync(token);
            try { return await _read(directory, token); }
            finally { _concurrency.Release(); }
        }
    }
}
