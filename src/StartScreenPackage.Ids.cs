/*
 * Holds the integer identifiers for the package's menus, command groups and commands as
 * compile-time constants, sorted by the context menu or toolbar each belongs to.
 */
namespace StartScreen
{
  internal sealed class PackageIds
  {
    /// <summary>
    /// Group identifiers use the low range 0x0001 to 0x0010. Menus start at 0x1000 and commands at
    /// 0x0100, so each value in the class appears only once.
    /// </summary>
    public const int StartScreenGroup = 0x0001;
    public const int ClearRecentGroup = 0x0002;
    /// <summary>
    /// Menu identifiers run from 0x1000 to 0x1005 but are not declared in numeric order;
    /// DevHubViewMenu at 0x1005 is declared ahead of the MRU menus at 0x1003 and 0x1004.
    /// </summary>
    public const int ClearRecentMenu = 0x1000;
    /// <summary>
    /// Recent-list commands take 0x0100 to 0x0104. Each later block starts on a new 0x10 step, such
    /// as 0x0110 for Copilot sessions, 0x0120 for DevHub items and 0x0130 for MRU items.
    /// </summary>
    public const int ShowStartScreenCommand = 0x0100;
    public const int ClearAllRecentCommand = 0x0101;
    public const int ClearAllButPinnedCommand = 0x0102;
    public const int ClearMissingRecentCommand = 0x0103;
    public const int SolutionsOnlyCommand = 0x0104;
    /// <summary>
    /// Takes 0x000D, the group number after the worktree groups at 0x000B and 0x000C, even though
    /// it is declared here.
    /// </summary>
    public const int RecentFiltersGroup = 0x000D;

    // Copilot session context menu.
    public const int CopilotSessionMenu = 0x1001;
    public const int CopilotSessionGroup = 0x0003;
    public const int OpenCopilotInVisualStudio = 0x0110;
    public const int OpenCopilotInCli = 0x0112;
    public const int OpenCopilotOnGitHub = 0x0113;

    // DevHub item context menu.
    public const int DevHubWorkItemMenu = 0x1002;
    public const int DevHubWorkItemActions = 0x0004;
    public const int DevHubWorkItemCopy = 0x0005;
    public const int DevHubWorkItemScope = 0x0006;
    public const int DevHubOpenInBrowser = 0x0120;
    public const int DevHubFixWithCopilot = 0x0121;
    public const int DevHubCopyUrl = 0x0122;
    public const int DevHubScopeToRepo = 0x0123;
    public const int DevHubShowAllRepos = 0x0124;
    public const int DevHubReviewInVisualStudio = 0x0125;
    public const int DevHubRequestCopilotReview = 0x0126;
    public const int DevHubNewCopilotChat = 0x0127;
    public const int DevHubWorkItemPreferences = 0x0007;
    public const int DevHubPinItem = 0x0128;
    public const int DevHubSnoozeItem = 0x0129;
    /// <summary>
    /// Continues the DevHub item commands in hex, right after DevHubSnoozeItem at 0x0129.
    /// </summary>
    public const int DevHubSnoozeItemDay = 0x012A;

    // DevHub toolbar menus.
    public const int DevHubViewMenu = 0x1005;
    public const int DevHubViewFilters = 0x0010;
    public const int DevHubShowSnoozedItems = 0x0140;

    // MRU item context menu.
    public const int MruItemMenu = 0x1003;
    public const int MruOpenActions = 0x0008;
    public const int MruCopilotActions = 0x000E;
    public const int MruGitActions = 0x000F;
    public const int MruTagActions = 0x0009;
    public const int MruItemActions = 0x000A;
    public const int MruOpen = 0x0130;
    public const int MruOpenNewInstance = 0x0131;
    public const int MruOpenFolder = 0x0132;
    public const int MruOpenTerminal = 0x0133;
    public const int MruGitPull = 0x0134;
    public const int MruDeleteChats = 0x0135;
    public const int MruCopyPath = 0x0136;
    public const int MruPin = 0x0137;
    public const int MruRemove = 0x0138;
    public const int MruAddTags = 0x0139;
    public const int MruRemoveTags = 0x013A;

    // Worktree context menu.
    public const int MruWorktreesMenu = 0x1004;
    public const int MruWorktreeActions = 0x000B;
    public const int MruWorktreeMaintenance = 0x000C;
    public const int MruPruneWorktrees = 0x013B;
    public const int MruNewChat = 0x013C;
    public const int MruGitFetch = 0x013D;
    /// <summary>
    /// Sits at 0x2000, outside both the 0x01xx command blocks and the 0x1000 menu range.
    /// </summary>
    public const int MruOpenWorktree = 0x2000;
  }
}
