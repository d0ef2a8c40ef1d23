/*
 * Describes one Git worktree and builds its labels for display. CanOpen excludes bare and prunable
 * entries. MenuText combines the branch label, the folder name and any set status flags.
 */
using System;
using System.IO;
using System.Linq;

namespace StartScreen.Models
{
    internal sealed class GitWorktreeInfo
    {
        public string Path { get; set; }
        public string Branch { get; set; }
        public bool IsCurrent { get; set; }
        public bool IsBare { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPrunable { get; set; }

        public bool CanOpen => !IsBare && !IsPrunable;
        public string BranchLabel => IsBare ? "Bare repository"
            : string.IsNullOrWhiteSpace(Branch) ? "Detached HEAD" : Branch;
        /// <summary>
        /// Lists only the set flags: current and locked give "current, locked", and none gives an
        /// empty string.
        /// </summary>
        public string Status => string.Join(", ", new[]
            { IsCurrent ? "current" : null, IsBare ? "bare" : null, IsLocked ? "locked" : null,
              IsPrunable ? "prunable" : null }.Where(value => value != null));
        /// <summary>
        /// Example: branch main at C:\src\app\ marked current gives "main - app (current)". With no
        /// flags, the parentheses are left out.
        /// </summary>
        public string MenuText => Clean(BranchLabel) + " - " +
            Clean(System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'))) +
            (Status.Length == 0 ? "" : " (" + Status + ")");

        /// <summary>
        /// Doubled ampersands show as a literal ampersand in a menu instead of marking an access
        /// key; line breaks and tabs become spaces so the text stays on one line.
        /// </summary>
        private static string Clean(string text) =>
            text.Replace("&", "&&").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
    }
}
