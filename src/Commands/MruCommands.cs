/*
 * Backs the recent-projects context menu and its worktree submenu. Most entries derive from
 * MruItemCommand, which routes status queries and invocations through the static
 * MruItemMenu.Current context using the command's registered id, so those classes need no body.
 * Visibility, enabled state and captions come from the item, the selection and its git worktrees
 * held in that context, and execution goes to its ExecuteActionAsync delegate. The worktree
 * submenu is a dynamic command whose entries are built from the same context and opened directly
 * by WorktreeCommands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;
using StartScreen.Models;
using StartScreen.Services;

namespace StartScreen.Commands;

/// <summary>
/// Uses the id the command was registered with, so a subclass needs only its [Command] attribute to
/// be routed.
/// </summary>
internal abstract class MruItemCommand<T> : BaseCommand<T> where T : BaseCommand<T>, new()
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        MruItemMenu.Update(Command, Command.CommandID.ID);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return MruItemMenu.ExecuteAsync(Command.CommandID.ID);
    }
}

internal sealed class MruItemMenu
{
    internal static MruItemMenu? Current { get; set; }
    internal MruItem? Item { get; set; }
    /// <summary>
    /// Must be set whenever Current is, because Update and GetItems dereference it with !; a count
    /// of exactly 1 gates the single-project entries.
    /// </summary>
    internal IReadOnlyList<MruItem>? Selection { get; set; }
    /// <summary>
    /// Starts empty so the worktree checks and the submenu see no entries until a list is assigned.
    /// </summary>
    internal IReadOnlyList<GitWorktreeInfo> Worktrees { get; set; } = Array.Empty<GitWorktreeInfo>();
    /// <summary>
    /// While either flag is true, both Git Pull and Git Fetch are disabled, so the menu cannot
    /// start one while the other is running.
    /// </summary>
    internal bool IsPulling { get; set; }
    internal bool IsFetching { get; set; }
    internal Func<int, Task>? ExecuteActionAsync { get; set; }

    internal static void Update(OleMenuCommand command, int id)
    {
        var menu = Current;
        // The worktrees submenu needs one worktree that is neither current nor bare; prune also
        // needs that worktree to be prunable and unlocked. A list holding only the current
        // worktree hides both.
        command.Visible = menu != null && id switch
        {
            PackageIds.MruOpen or PackageIds.MruOpenNewInstance or PackageIds.MruOpenFolder or
                PackageIds.MruOpenTerminal or PackageIds.MruCopyPath => menu.Selection!.Count == 1,
            PackageIds.MruWorktreesMenu => menu.Selection!.Count == 1 &&
                    menu.Worktrees.Any(worktree => !worktree.IsCurrent && !worktree.IsBare),
            PackageIds.MruPruneWorktrees => menu.Selection!.Count == 1 && menu.Worktrees.Any(worktree =>
                       worktree.IsPrunable && !worktree.IsLocked && !worktree.IsBare &&
                       !worktree.IsCurrent),
            PackageIds.MruNewChat => menu.Selection!.Count == 1,
            PackageIds.MruDeleteChats => menu.Item!.HasCopilotChatSessions,
            _ => true
        };
        // Pull and fetch also need a branch and no current operation; removing tags needs at least
        // one selected item with tags, so three selected with one tagged stays enabled.
        command.Enabled = command.Visible && id switch
        {
            PackageIds.MruGitPull or PackageIds.MruGitFetch =>
                !menu!.IsPulling && !menu.IsFetching && menu.Item!.HasGitBranch && !menu.Item.HasCurrentOperation,
            PackageIds.MruRemoveTags => menu!.Selection!.Any(item => item.HasTags),
            PackageIds.MruNewChat => menu!.Item!.Exists,
            _ => true
        };
        if (id == PackageIds.MruPin)
        {
            command.Text = menu?.Item!.IsPinned == true ? "Unpin" : "Pin";
        }

        if (id == PackageIds.MruGitPull)
        {
            command.Text = menu?.IsPulling == true ? "Pulling..." : "Git Pull";
        }

        if (id == PackageIds.MruGitFetch)
        {
            command.Text = menu?.IsFetching == true ? "Fetching..." : "Git Fetch";
        }

        if (id is PackageIds.MruAddTags or PackageIds.MruRemoveTags)
        {
            // Three selected items give "Add tags (3 projects)..."; one item gives "Add tags...".
            var count = menu?.Selection!.Count ?? 0;
            command.Text = (id == PackageIds.MruAddTags ? "Add tags" : "Remove tags") +
                           (count > 1 ? $" ({count} projects)..." : "...");
        }
    }

    /// <summary>
    /// Throws when Current is null; otherwise returns the delegate's task unawaited.
    /// </summary>
    internal static Task ExecuteAsync(int id)
    {
        return (Current ?? throw new InvalidOperationException("The project context menu is no longer available.")).ExecuteActionAsync!(id);
    }
}

[Command(PackageIds.MruOpen)]
internal sealed class MruOpen : MruItemCommand<MruOpen>
{
}

[Command(PackageIds.MruOpenNewInstance)]
internal sealed class MruOpenNewInstance : MruItemCommand<MruOpenNewInstance>
{
}

[Command(PackageIds.MruOpenFolder)]
internal sealed class MruOpenFolder : MruItemCommand<MruOpenFolder>
{
}

[Command(PackageIds.MruOpenTerminal)]
internal sealed class MruOpenTerminal : MruItemCommand<MruOpenTerminal>
{
}

[Command(PackageIds.MruGitPull)]
internal sealed class MruGitPull : MruItemCommand<MruGitPull>
{
}

[Command(PackageIds.MruGitFetch)]
internal sealed class MruGitFetch : MruItemCommand<MruGitFetch>
{
}

[Command(PackageIds.MruDeleteChats)]
internal sealed class MruDeleteChats : MruItemCommand<MruDeleteChats>
{
}

[Command(PackageIds.MruCopyPath)]
internal sealed class MruCopyPath : MruItemCommand<MruCopyPath>
{
}

[Command(PackageIds.MruPin)]
internal sealed class MruPin : MruItemCommand<MruPin>
{
}

[Command(PackageIds.MruRemove)]
internal sealed class MruRemove : MruItemCommand<MruRemove>
{
}

[Command(PackageIds.MruAddTags)]
internal sealed class MruAddTags : MruItemCommand<MruAddTags>
{
}

[Command(PackageIds.MruRemoveTags)]
internal sealed class MruRemoveTags : MruItemCommand<MruRemoveTags>
{
}

[Command(PackageIds.MruPruneWorktrees)]
internal sealed class MruPruneWorktrees : MruItemCommand<MruPruneWorktrees>
{
}

[Command(PackageIds.MruNewChat)]
internal sealed class MruNewChat : MruItemCommand<MruNewChat>
{
}

/// <summary>
/// Submenu anchor: it only sets its visibility through MruItemMenu.Update and defines no execution.
/// </summary>
[Command(PackageIds.MruWorktreesMenu)]
internal sealed class MruWorktrees : BaseCommand<MruWorktrees>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        MruItemMenu.Update(Command, PackageIds.MruWorktreesMenu);
    }
}

[Command(PackageIds.MruOpenWorktree)]
internal sealed class MruOpenWorktree : BaseDynamicCommand<MruOpenWorktree, GitWorktreeInfo>
{
    protected override IReadOnlyList<GitWorktreeInfo> GetItems() => WorktreeCommands.GetItems();

    protected override void BeforeQueryStatus(OleMenuCommand command, EventArgs e, GitWorktreeInfo item)
    {
        WorktreeCommands.Update(command, item);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e, GitWorktreeInfo item)
    {
        // Holding Shift while choosing a worktree opens it in a new instance.
        return WorktreeCommands.OpenAsync(item, WorktreeCommands.IsNewInstanceRequested(System.Windows.Input.Keyboard.Modifiers));
    }
}

internal static class WorktreeCommands
{
    internal static IReadOnlyList<GitWorktreeInfo> GetItems()
    {
        // A null Current compares as not equal to 1, so no context and a multi-item selection both
        // give an empty list.
        return MruItemMenu.Current?.Selection!.Count == 1 ? MruItemMenu.Current.Worktrees : Array.Empty<GitWorktreeInfo>();
    }

    internal static bool IsNewInstanceRequested(System.Windows.Input.ModifierKeys modifiers)
    {
        return (modifiers & System.Windows.Input.ModifierKeys.Shift) != 0;
    }

    /// <summary>
    /// Every held worktree is listed, with the current one checked; entries whose CanOpen is false
    /// appear disabled.
    /// </summary>
    internal static void Update(OleMenuCommand command, GitWorktreeInfo item)
    {
        command.Text = item.MenuText;
        command.Checked = item.IsCurrent;
        command.Visible = true;
        command.Enabled = item.CanOpen;
    }

    internal static async Task OpenAsync(GitWorktreeInfo item, bool newInstance)
    {
        try
        {
            // Checked again at execution because the folder can vanish after the menu is built;
            // the exception thrown here is caught below, so the user sees the same error box as
            // for a failed open.
            if (!item.CanOpen || !System.IO.Directory.Exists(item.Path))
            {
                throw new System.IO.DirectoryNotFoundException("This worktree is not an available working folder.");
            }

            if (newInstance)
            {
                VsCommandService.OpenInNewInstance(item.Path);
            }
            else
            {
                await VsCommandService.OpenPathAsync(item.Path);
            }
        }
        catch (Exception ex)
        {
            await ex.LogAsync();
            await VS.MessageBox.ShowErrorAsync("Start Screen", "Could not open worktree. " + ex.Message);
        }
    }
}
