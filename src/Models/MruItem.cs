/*
 * Represents one recent solution, project or folder for binding. Pin state, tags and the chat flag
 * notify one at a time as they are set. Git status, existence and activity summary live together
 * in one Metadata record, which only ApplyMetadata replaces. ApplyMetadata keeps any field it is
 * not told to apply, then announces that all properties changed, because every Git-derived
 * property reads from that record.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace StartScreen.Models
{
    /// <summary>
    /// A recent solution, project or folder with its local details: the Git status, whether it
    /// still exists, its tags and its Copilot chats.
    /// </summary>
    public sealed class MruItem : INotifyPropertyChanged
    {
        private bool _isPinned;
        private string[] _tags = Array.Empty<string>();
        private bool _hasCopilotChatSessions;
        /// <summary>
        /// Starts out as existing with no Git status, so GitText is null and the item is not shown
        /// as missing until local details arrive.
        /// </summary>
        private Metadata _metadata = new Metadata { Exists = true };

        /// <summary>The details that the metadata cache keeps between sessions.</summary>
        internal sealed class Metadata
        {
            public GitStatus Git { get; set; }
            public bool Exists { get; set; }
            public string ActivitySummary { get; set; }
        }

        public string Path { get; set; }
        public MruItemType Type { get; set; }
        public DateTime LastOpenedUtc { get; set; }

        /// <summary>
        /// A folder path keeps its last segment after trailing separators are trimmed, so
        /// "C:\src\app\" gives "app" rather than an empty name; a file drops its extension, so
        /// "App.sln" gives "App".
        /// </summary>
        public string Name => Type == MruItemType.Folder
            ? System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'))
            : System.IO.Path.GetFileNameWithoutExtension(Path);

        /// <summary>The folder a terminal, a Copilot chat or Git works in.</summary>
        public string Folder => Type == MruItemType.Folder ? Path : System.IO.Path.GetDirectoryName(Path);

        public bool IsPinned { get => _isPinned; set => Set(ref _isPinned, value, nameof(IsPinned)); }

        /// <summary>
        /// Null is stored as an empty array, so HasTags is false and TagsText is empty. The two
        /// derived properties read _tags and are raised after every set.
        /// </summary>
        public string[] Tags { get => _tags; set { Set(ref _tags, value ?? Array.Empty<string>(), nameof(Tags)); Changed(nameof(HasTags), nameof(TagsText)); } }
        public bool HasTags => _tags.Length > 0;
        public string TagsText => string.Join(", ", _tags);

        public bool HasCopilotChatSessions { get => _hasCopilotChatSessions; set => Set(ref _hasCopilotChatSessions, value, nameof(HasCopilotChatSessions)); }

        /// <summary>
        /// These read whatever _metadata holds now; they change only when ApplyMetadata swaps the
        /// record and raises the all-properties change.
        /// </summary>
        internal GitStatus Git => _metadata.Git;
        public bool Exists => _metadata.Exists;
        public string ActivitySummary => _metadata.ActivitySummary;
        public string RemoteUrl => Git?.RemoteUrl;
        public string GitBranch => Git?.BranchName;
        public string HeadCommitId => Git?.HeadCommitId;
        public bool HasGitBranch => !string.IsNullOrEmpty(GitBranch);
        public bool IsDetachedHead => Git?.IsDetachedHead == true;
        public bool HasCurrentOperation => !string.IsNullOrEmpty(Git?.CurrentOperation);

        /// <summary>For example "main ↑1 ↓2, uncommitted changes, 1 stash, rebase in progress".</summary>
        public string GitText
        {
            get
            {
                var git = Git;
                // Null when there is no status, or when the folder is neither a repository nor on
                // a detached head.
                if (git == null || (!git.IsGitRepository && !git.IsDetachedHead)) return null;
                // A detached head shows the first 7 characters of its commit id. A null id
                // short-circuits the whole call, leaving "detached at " alone.
                var branch = git.IsDetachedHead ? "detached at " + git.HeadCommitId?.Substring(0, Math.Min(7, git.HeadCommitId.Length)) : git.BranchName;
                if (git.CommitsAhead > 0) branch += " \u2191" + git.CommitsAhead;
                if (git.CommitsBehind > 0) branch += " \u2193" + git.CommitsBehind;
                // Null parts are dropped before joining, so commas appear only between present
                // parts. For example, a stash count of 3 reads "3 stashes".
                return string.Join(", ", new[]
                {
                    branch,
                    git.HasUncommittedChanges ? "uncommitted changes" : null,
                    git.StashCount == 0 ? null : git.StashCount == 1 ? "1 stash" : git.StashCount + " stashes",
                    git.CurrentOperation == null ? null : git.CurrentOperation + " in progress"
                }.Where(part => part != null));
            }
        }

        /// <summary>
        /// Shows cached details. Local details (Git status, existence) apply only with
        /// <paramref name="includeLocal"/>, and the activity summary only while it belongs to the
        /// activity that is loaded now.
        /// </summary>
        internal void ApplyMetadata(Metadata metadata, bool activityIsCurrent, bool includeLocal)
        {
            // A new record is built from the given values and the current ones. SetLocalDetails
            // leaves the activity summary as it was, and SetActivitySummary leaves Git and Exists
            // as they were.
            _metadata = new Metadata
            {
                Git = includeLocal ? metadata.Git : _metadata.Git,
                Exists = includeLocal ? metadata.Exists : _metadata.Exists,
                ActivitySummary = activityIsCurrent ? metadata.ActivitySummary : _metadata.ActivitySummary
            };
            // A null property name tells listeners that every property may have changed.
            Changed(new string[] { null });
        }

        /// <summary>
        /// Returns a copy, so changing it never alters what the item shows.
        /// </summary>
        internal Metadata CaptureMetadata() => new Metadata { Git = _metadata.Git, Exists = _metadata.Exists, ActivitySummary = _metadata.ActivitySummary };

        internal void SetLocalDetails(GitStatus git, bool exists) => ApplyMetadata(new Metadata { Git = git, Exists = exists }, false, true);

        internal void SetActivitySummary(string summary) => ApplyMetadata(new Metadata { ActivitySummary = summary }, true, false);

        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, string propertyName)
        {
            // object.Equals compares arrays by reference, so assigning a new tags array with the
            // same contents still notifies.
            if (Equals(field, value)) return;
            field = value;
            Changed(propertyName);
        }

        private void Changed(params string[] propertyNames)
        {
            foreach (var name in propertyNames) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
