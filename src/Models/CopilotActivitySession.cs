/*
 * Holds one Copilot conversation from Visual Studio, the CLI or GitHub and derives status text
 * from its fields. NeedsAttention and IsRunning are false for cached and saved transcript
 * sessions. StatusBadge and Status choose their text by a fixed order of checks. AsCached makes a
 * copy with live state removed, and MatchesWorkspace tests whether the working folder lies in a
 * given root.
 */
using System;
using System.IO;

namespace StartScreen.Models
{
    /// <summary>A neutral Copilot conversation discovered by one of the supported integrations.</summary>
    internal sealed class CopilotActivitySession
    {
        public string Id { get; set; }
        public CopilotSessionOrigin Origin { get; set; }
        public string SessionHome { get; set; }
        public string WebUrl { get; set; }
        public string Repository { get; set; }
        public string RemoteState { get; set; }
        public string Title { get; set; }
        public string WorkingDirectory { get; set; }
        public DateTimeOffset LastActivity { get; set; }
        public bool? IsResponding { get; set; }
        public bool IsTranscript { get; set; }
        public bool IsCached { get; set; }
        public int PendingPermissions { get; set; }
        public int PendingQuestions { get; set; }

        /// <summary>
        /// Joins the origin name and Id, so equal Ids from different origins stay distinct.
        /// </summary>
        public string Key => Origin + ":" + Id;
        /// <summary>
        /// Origin values other than the three named throw.
        /// </summary>
        public string OriginName => Origin switch
        {
            CopilotSessionOrigin.VisualStudio => "Visual Studio",
            CopilotSessionOrigin.Cli => "CLI",
            CopilotSessionOrigin.GitHub => "GitHub",
            _ => throw new InvalidOperationException("Unknown Copilot session origin.")
        };
        /// <summary>
        /// The remote state comparison is exact and case-sensitive.
        /// </summary>
        public bool NeedsAttention =>
            !IsCached && !IsTranscript &&
            (PendingPermissions > 0 || PendingQuestions > 0 || RemoteState == "waiting_for_user");
        public bool IsRunning =>
            !IsCached && !IsTranscript &&
            (IsResponding == true || RemoteState == "in_progress" || RemoteState == "queued");
        /// <summary>
        /// Checks run in order: cached gives an empty badge, then Waiting, Running and Saved. Next
        /// comes the remote state with underscores turned into spaces, then Idle when IsResponding
        /// is false, else empty.
        /// </summary>
        public string StatusBadge => IsCached
            ? ""
            : NeedsAttention
                ? "Waiting"
                : IsRunning
                    ? "Running"
                    : IsTranscript
                        ? "Saved"
                        : RemoteState?.Replace('_', ' ') ?? (IsResponding == false ? "Idle" : "");
        /// <summary>
        /// A non-null remote state is checked before the pending counts, so GitHub sessions always
        /// show their remote state.
        /// </summary>
        public string Status => IsCached
            ? "Cached conversation. Reconnecting to check live activity."
            : IsTranscript ? "Saved conversation"
                : RemoteState != null ? "GitHub: " + RemoteState.Replace('_', ' ')
                : PendingPermissions > 0 && PendingQuestions > 0
                    ? "Waiting for permission and an answer"
                : PendingPermissions > 0 ? "Waiting for permission"
                : PendingQuestions > 0 ? "Waiting for your answer"
                : IsRunning ? "Running"
                : IsResponding == false ? "Idle" : "Live activity is not available for this conversation.";

        /// <summary>
        /// Shallow copy of every property value.
        /// </summary>
        internal CopilotActivitySession Clone() => (CopilotActivitySession)MemberwiseClone();

        /// <summary>
        /// RemoteState, IsResponding and the pending counts are left at their defaults. With
        /// IsCached true, the copy never needs attention or runs, and its badge is empty.
        /// </summary>
        internal CopilotActivitySession AsCached() => new CopilotActivitySession
        {
            Id = Id,
            Origin = Origin,
            SessionHome = SessionHome,
            WebUrl = WebUrl,
            Repository = Repository,
            Title = Title,
            WorkingDirectory = WorkingDirectory,
            LastActivity = LastActivity,
            IsTranscript = IsTranscript,
            IsCached = true
        };

        internal bool MatchesWorkspace(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(WorkingDirectory))
            {
                return false;
            }
            // Trailing separators are trimmed so a root ending in a separator equals the same root
            // without one. The separator added to the prefix keeps a sibling folder such as repo2
            // from matching repo. Only Path.DirectorySeparatorChar is trimmed or matched.
            var candidate = WorkingDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var expected = root.TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(candidate, expected, StringComparison.OrdinalIgnoreCase)
                || candidate.StartsWith(expected + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
