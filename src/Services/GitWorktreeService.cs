/*
 * Runs `git worktree` as a child process for a workspace path and turns its output into
 * GitWorktreeInfo records. ReadAsync and PruneAsync both go through RunGitAsync, which resolves
 * the path to a directory, picks a working directory (a bare repository found by walking upward,
 * or the directory itself) and runs git with a five-second limit. ReadResult checks the run's
 * status, Parse splits the NUL-separated porcelain output into records, and ForWorkspace copies
 * them and marks the worktree that most deeply contains the workspace directory. Problems are
 * reported as exceptions, not as shorter lists.
 */
using StartScreen.Helpers;
using StartScreen.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

namespace StartScreen.Services
{
    internal static class GitWorktreeService
    {
        /// <summary>
        /// The directory returned by RunGitAsync, not the raw path, is what ForWorkspace matches
        /// against, so a solution file path is matched by its containing folder.
        /// </summary>
        internal static async Task<IReadOnlyList<GitWorktreeInfo>> ReadAsync(string workspacePath, CancellationToken token)
        {
            var (result, directory) = await RunGitAsync(workspacePath, "list --porcelain -z", token);
            return ReadResult(result, directory);
        }

        /// <summary>
        /// With --expire=now, records for missing worktrees are pruned whatever their age. Git's
        /// output is ignored unless EnsureSuccess needs it for an error message.
        /// </summary>
        internal static async Task PruneAsync(string workspacePath, CancellationToken token)
        {
            var (result, _) = await RunGitAsync(workspacePath, "prune --expire=now", token);
            EnsureSuccess(result, "cleanup");
        }

        private static async Task<(OwnedProcessResult Result, string Directory)> RunGitAsync(
            string workspacePath, string arguments, CancellationToken token)
        {
            // The argument true makes the switch yield even when already on the thread pool, so
            // the file-system checks and the process start never run on the caller's thread.
            await TaskScheduler.Default.SwitchTo(true);
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(workspacePath))
                throw new ArgumentException("A workspace path is required.", nameof(workspacePath));

            string candidate = Path.GetFullPath(workspacePath);
            // A file path resolves to its folder, so C:\src\app\App.sln runs git in C:\src\app. A
            // path that is neither a folder nor a file throws before git starts.
            string directory = Directory.Exists(candidate) ? candidate :
                File.Exists(candidate) ? Path.GetDirectoryName(candidate) :
                throw new DirectoryNotFoundException("The workspace path could not be found: " + workspacePath);
            string bareRepository = FindBareRepository(directory);
            // core.quotepath=false keeps non-ASCII paths unescaped in the output, and
            // --no-optional-locks keeps a read from taking locks it does not need.
            var startInfo = new ProcessStartInfo("git")
            {
                // Running inside the bare repository with --git-dir=. avoids putting a path
                // into the command-line arguments.
                Arguments = (bareRepository == null ? string.Empty : "--git-dir=. ") +
                    "--no-optional-locks -c core.quotepath=false worktree " + arguments,
                WorkingDirectory = bareRepository ?? directory,
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            GitHelper.SuppressCredentialPrompts(startInfo);
            // The directory travels with the result because ReadAsync needs it after the process
            // has finished.
            return (await OwnedProcess.RunAsync(startInfo, TimeSpan.FromSeconds(5), token), directory);
        }

        internal static IReadOnlyList<GitWorktreeInfo> ReadResult(OwnedProcessResult result, string directory)
        {
            // The exit status is checked first so a failed run reports git's own error. Truncated
            // output then gets a specific message before Parse sees the partial text.
            EnsureSuccess(result, "discovery");
            if (result.OutputTruncated)
                throw new InvalidDataException(
                    "Git worktree discovery output exceeded the supported size. The list is incomplete.");
            return Parse(result.Output, directory);
        }

        private static void EnsureSuccess(OwnedProcessResult result, string operation)
        {
            // A timeout is checked before the exit code, so a stopped process reports the timeout
            // and not whatever code it ended with.
            if (result.TimedOut)
                throw new TimeoutException("Git worktree " + operation + " timed out.");
            if (result.ExitCode != 0)
            {
                // Standard error is preferred and standard output is used when it is blank, and
                // the truncation flag follows whichever stream was chosen, e.g. "Git worktree
                // cleanup failed. fatal: ... [output truncated]".
                bool hasError = !string.IsNullOrWhiteSpace(result.Error);
                string message = hasError ? result.Error : result.Output;
                bool truncated = hasError ? result.ErrorTruncated : result.OutputTruncated;
                throw new InvalidOperationException("Git worktree " + operation + " failed." +
                    (string.IsNullOrWhiteSpace(message) ? string.Empty : " " + message.Trim()) +
                    (truncated ? " [output truncated]" : string.Empty));
            }
        }

        internal static IReadOnlyList<GitWorktreeInfo> Parse(string output, string directory)
        {
            // With -z each field ends in NUL and each record ends in one more NUL, so complete
            // output must end in "\0\0". This rejects output that was cut off mid-record.
            if (string.IsNullOrEmpty(output) || !output.EndsWith("\0\0", StringComparison.Ordinal))
                throw new InvalidDataException("Git returned an incomplete worktree list.");

            var worktrees = new List<GitWorktreeInfo>();
            GitWorktreeInfo current = null;
            // "worktree /r\0branch refs/heads/main\0\0" splits into "worktree /r", "branch
            // refs/heads/main", "" and "". The first empty field closes the record, and the last
            // one finds nothing open and is skipped.
            foreach (string field in output.Split('\0'))
            {
                if (field.Length == 0)
                {
                    if (current != null)
                    {
                        // Branch starts as an empty string, so a non-bare record that had neither
                        // a branch nor a detached line is caught here.
                        if (!current.IsBare && string.IsNullOrEmpty(current.Branch))
                            throw new InvalidDataException("Git returned a worktree without a branch or detached HEAD marker.");
                        worktrees.Add(current);
                        current = null;
                    }
                    continue;
                }
                if (field.StartsWith("worktree ", StringComparison.Ordinal))
                {
                    // A second worktree line while a record is still open means a separator was
                    // lost. A line with no path after the prefix is rejected too.
                    if (current != null || field.Length == "worktree ".Length)
                        throw new InvalidDataException("Git returned an invalid worktree record.");
                    current = new GitWorktreeInfo { Path = field.Substring("worktree ".Length), Branch = string.Empty };
                    continue;
                }
                if (current == null)
                    throw new InvalidDataException("Git returned a worktree field without a path.");

                // Fields not matched below, such as the HEAD line, are ignored.
                if (field.StartsWith("branch ", StringComparison.Ordinal))
                {
                    string reference = field.Substring("branch ".Length);
                    // "refs/heads/feature/x" becomes "feature/x", while refs outside refs/heads
                    // are kept in full.
                    current.Branch = reference.StartsWith("refs/heads/", StringComparison.Ordinal)
                        ? reference.Substring("refs/heads/".Length) : reference;
                }
                else if (field == "detached")
                {
                    current.Branch = "detached HEAD";
                }
                else if (field == "bare")
                {
                    current.IsBare = true;
                }
                else if (field == "locked" || field.StartsWith("locked ", StringComparison.Ordinal))
                {
                    // The reason text after "locked " or "prunable " is dropped, and only the flag
                    // is kept.
                    current.IsLocked = true;
                }
                else if (field == "prunable" || field.StartsWith("prunable ", StringComparison.Ordinal))
                {
                    current.IsPrunable = true;
                }
            }

            // Output of only separators passes the terminator check but yields no records, so it
            // is rejected here.
            if (worktrees.Count == 0)
                throw new InvalidDataException("Git returned an empty worktree list.");
            // GitWorktreeCache runs ForWorkspace again on this shared result for each caller's own
            // directory.
            return ForWorkspace(worktrees, directory);
        }

        internal static IReadOnlyList<GitWorktreeInfo> ForWorkspace(
            IEnumerable<GitWorktreeInfo> source, string directory)
        {
            // The copies leave IsCurrent at its initial value, so a mark set for an earlier
            // directory does not carry over. Callers can mark their copy without changing the
            // source.
            var worktrees = source.Select(worktree => new GitWorktreeInfo
            {
                Path = worktree.Path, Branch = worktree.Branch,
                IsBare = worktree.IsBare, IsLocked = worktree.IsLocked, IsPrunable = worktree.IsPrunable
            }).ToList();
            string normalized = NormalizePath(directory);
            GitWorktreeInfo longest = null;
            int longestLength = -1;
            foreach (var worktree in worktrees)
            {
                // Separators are unified and trailing ones trimmed before comparing. The separator
                // added in the prefix test stops C:\src\repo from matching C:\src\repo-other.
                string path = worktree.Path.Replace(Path.AltDirectorySeparatorChar,
                    Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
                if (!normalized.Equals(path, StringComparison.OrdinalIgnoreCase) &&
                    !normalized.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    continue;

                // For C:\src\repo\wt\lib, both C:\src\repo and C:\src\repo\wt match, and the
                // longer, nested worktree wins. On equal lengths the first one listed is kept.
                if (path.Length > longestLength)
                {
                    longest = worktree;
                    longestLength = path.Length;
                }
            }
            if (longest != null)
                longest.IsCurrent = true;

            return worktrees.AsReadOnly();
        }

        private static string NormalizePath(string path)
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static string FindBareRepository(string directory)
        {
            // The walk goes up to the root. A .git folder or file (the file form marks a linked
            // worktree) found first means an ordinary checkout, and finding neither marker gives
            // null so git runs in the directory itself.
            for (var current = directory; current != null; current = Path.GetDirectoryName(current))
            {
                if (Directory.Exists(Path.Combine(current, ".git")) || File.Exists(Path.Combine(current, ".git")))
                    return null; // A normal worktree owns this checkout.
                if (File.Exists(Path.Combine(current, "HEAD")) && Directory.Exists(Path.Combine(current, "objects")) &&
                    Directory.Exists(Path.Combine(current, "refs")))
                    return current;
            }
            return null;
        }
    }
}
