namespace StartScreen.ToolWindows
{
    /// <summary>
    /// Scope of a clear; only All also removes pinned projects.
    /// </summary>
    internal enum MruClearMode
    {
        /// <summary>Clear everything, including pinned projects.</summary>
        All,

        /// <summary>Clear everything except pinned projects.</summary>
        AllButPinned,

        /// <summary>Clear projects whose path no longer exists on disk.</summary>
        Missing
    }
}
