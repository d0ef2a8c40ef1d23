/*
 * Tests worktree discovery with real git processes in temporary folders. It covers listing
 * worktrees, marking the one containing a path as current, flagging and pruning missing ones, and
 * parsing NUL-separated porcelain output and process failures. It also checks the worktree cache.
 * The cache shares one read across a repository and its linked worktrees and bumps a generation on
 * invalidation. It keeps no failed read and isolates each caller's cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using StartScreen.Models;
using StartScreen.Services;
using Xunit;

namespace StartScreen.Tests
{
    public class GitWorktreeTests
    {
        /// <summary>
        /// Runs git with an inline identity and default branch, so commits work without global
        /// configuration. A nonzero exit throws with stderr in the message; otherwise stdout is
        /// returned.
        /// </summary>
        internal static string Git(string directory, string arguments)
        {
            var start = new ProcessStartInfo("git", "-c user.name=Test -c user.email=test@example.test -c init.defaultBranch=main " + arguments)
            {
                WorkingDirectory = directory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0) throw new InvalidOperationException("git " + arguments + " failed: " + error);
            return output;
        }

        internal static string CreateRepository(string parent, string name = "repo")
        {
            var repository = Path.Combine(parent, name);
            Directory.CreateDirectory(repository);
            Git(repository, "init");
            File.WriteAllText(Path.Combine(repository, "readme.txt"), "hello");
            Git(repository, "add .");
            // The commit gives the repository a HEAD, which creating a worktree with a new branch
            // needs.
            Git(repository, "commit -m first");
            return repository;
        }

        /// <summary>A repository with a linked worktree on a branch named feature.</summary>
        private static (string Repository, string Worktree) CreateRepositoryWithWorktree(string parent)
        {
            var repository = CreateRepository(parent);
            var worktree = Path.Combine(parent, "feature");
            // The worktree path is quoted so folders with spaces still pass as one argument.
            Git(repository, "worktree add -b feature \"" + worktree + "\"");
            return (repository, worktree);
        }

        [Fact]
        public async Task ReadAndPrune_ListWorktreesMarkTheCurrentOneAndRemoveMissingOnes()
        {
            using var folder = new TempFolder();
            var (repository, feature) = CreateRepositoryWithWorktree(folder.Path);

            // A file path inside the linked worktree is enough to find the repository and mark
            // that worktree current; the main worktree is listed first.
            var fromFeature = await GitWorktreeService.ReadAsync(Path.Combine(feature, "readme.txt"), CancellationToken.None);
            Assert.Equal(new[] { "main", "feature" }, fromFeature.Select(worktree => worktree.Branch));
            Assert.Equal(feature, fromFeature.Single(worktree => worktree.IsCurrent).Path);
            // MenuText joins branch and folder name and adds (current).
            Assert.Equal("feature - feature (current)", fromFeature[1].MenuText);

            // With its folder gone the worktree is reported prunable and can't be opened; pruning
            // leaves only the main one.
            Directory.Delete(feature, true);
            var missing = await GitWorktreeService.ReadAsync(repository, CancellationToken.None);
            Assert.True(missing[1].IsPrunable);
            Assert.False(missing[1].CanOpen);

            await GitWorktreeService.PruneAsync(repository, CancellationToken.None);
            Assert.Single(await GitWorktreeService.ReadAsync(repository, CancellationToken.None));
        }

        [Fact]
        public async Task Cache_SharesOneReadPerRepositoryUntilInvalidated()
        {
            using var folder = new TempFolder();
            var (repository, feature) = CreateRepositoryWithWorktree(folder.Path);
            var reads = 0;
            // Counts underlying reads so the test can see the cache share them.
            var cache = new GitWorktreeCache((path, token) => { reads++; return GitWorktreeService.ReadAsync(path, token); });

            var main = await cache.GetAsync(repository, CancellationToken.None);
            // The linked worktree reuses the main repository's read, so there is still one read,
            // yet IsCurrent follows each caller's own path.
            var linked = await cache.GetAsync(feature, CancellationToken.None);
            Assert.Equal(1, reads);
            Assert.True(main[0].IsCurrent);
            Assert.True(linked[1].IsCurrent && !linked[0].IsCurrent);
            // A folder outside any repository gives an empty list.
            Assert.Empty(await cache.GetAsync(folder.Path, CancellationToken.None));

            var generation = cache.Generation;
            // Invalidate raises Generation by one and forces the next get to read again.
            cache.Invalidate();
            await cache.GetAsync(repository, CancellationToken.None);
            Assert.Equal(2, reads);
            Assert.Equal(generation + 1, cache.Generation);

            // A failed read is not kept, and one caller's cancellation does not reach another caller.
            var attempts = 0;
            var reading = new TaskCompletionSource<bool>();
            var gate = new TaskCompletionSource<bool>();
            var shared = new GitWorktreeCache(async (path, token) =>
            {
                // Attempt 1 fails. Attempt 3 signals, then waits on the gate under the token the
                // cache passes to the read.
                if (Interlocked.Increment(ref attempts) == 1) throw new IOException("busy");
                if (attempts == 3) { reading.SetResult(true); await gate.Task.WithCancellation(token); }
                return await GitWorktreeService.ReadAsync(path, token);
            });
            await Assert.ThrowsAsync<IOException>(() => shared.GetAsync(repository, CancellationToken.None));
            // The failed read was not kept, so this call reads again and gets both worktrees.
            Assert.Equal(2, (await shared.GetAsync(repository, CancellationToken.None)).Count);
            shared.Invalidate();
            using var canceled = new CancellationTokenSource();
            var first = shared.GetAsync(repository, canceled.Token);
            await reading.Task;
            // The second caller, for the linked worktree, joins the read already waiting at the
            // gate; the delay gives it time to attach before the first caller cancels.
            var second = shared.GetAsync(feature, CancellationToken.None);
            await Task.Delay(100);
            canceled.Cancel();
            // Only the first caller sees cancellation. The shared read goes on, and once the gate
            // opens the second caller gets a list with the feature worktree current.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
            gate.SetResult(true);
            Assert.True((await second)[1].IsCurrent);
        }

        [Fact]
        public void Parse_RefusesIncompleteOutputAndReportsGitFailures()
        {
            // Output that ends before its record is closed is rejected.
            Assert.Throws<InvalidDataException>(() => GitWorktreeService.Parse("worktree /r\0branch refs/heads/main\0", "/r"));
            // A bare main entry is labelled Bare repository; a detached, locked worktree shows
            // detached HEAD with both flags in MenuText.
            var bare = GitWorktreeService.Parse("worktree /r\0bare\0\0worktree /w\0detached\0locked\0\0", "/w");
            Assert.Equal("Bare repository", bare[0].BranchLabel);
            Assert.Equal("detached HEAD - w (current, locked)", bare[1].MenuText);
            // Exit code 128 becomes InvalidOperationException carrying stderr and a truncation
            // note; a timed-out result becomes TimeoutException.
            var failure = Assert.Throws<InvalidOperationException>(() => GitWorktreeService.ReadResult(
                new StartScreen.Helpers.OwnedProcessResult { ExitCode = 128, Error = "fatal: not a git repository", ErrorTruncated = true }, "/r"));
            Assert.Equal("Git worktree discovery failed. fatal: not a git repository [output truncated]", failure.Message);
            Assert.Throws<TimeoutException>(() => GitWorktreeService.ReadResult(new StartScreen.Helpers.OwnedProcessResult { TimedOut = true }, "/r"));
        }
    }
}
