/*
 * Backs the work-item context menu entries: each command class passes its own PackageIds value to
 * DevHubWorkItemMenu.Update when Visual Studio queries its status, and to
 * DevHubWorkItemMenu.ExecuteAsync when it is invoked. Both methods read the static Current
 * context. Visibility, enabled state and captions are therefore worked out from the item held
 * there at query time, and execution is handed to the ExecuteActionAsync delegate stored there.
 * Current must have Item set before any entry is queried, and ExecuteActionAsync set before any
 * entry is run.
 */
using System;
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;
using StartScreen.Models;
using StartScreen.Models.DevHub;
using StartScreen.Services;

namespace StartScreen.Commands;

/// <summary>
/// Holds the state that every entry reads, since the command classes keep none of their own;
/// assigning a different Current changes what all entries show and do.
/// </summary>
internal sealed class DevHubWorkItemMenu
{
    /// <summary>
    /// One shared instance; while it is null every entry is hidden and running one throws.
    /// </summary>
    internal static DevHubWorkItemMenu? Current { get; set; }
    internal DevHubWorkItem? Item { get; set; }
    /// <summary>
    /// Decides which of the two scope entries is visible: Scope to repo when false, Show all repos
    /// when true.
    /// </summary>
    internal bool IsScoped { get; set; }
    /// <summary>
    /// A non-null id makes Continue in Copilot visible and retitles the Fix with Copilot entry to
    /// Continue in Copilot.
    /// </summary>
    internal string? CopilotSessionId { get; set; }
    /// <summary>
    /// Receives the invoked command's PackageIds value; one delegate serves every entry, so it has
    /// to branch on the id.
    /// </summary>
    internal Func<int, Task>? ExecuteActionAsync { get; set; }

    /// <summary>
    /// Runs from each command's BeforeQueryStatus, so visibility, enabled state and caption are
    /// recomputed from Current each time the menu is queried.
    /// </summary>
    internal static void Update(OleMenuCommand command, int id)
    {
        var menu = Current;
        // Hidden whenever no menu is current. The arms use Item with !, so Item must be set
        // whenever Current is. Continue in Copilot (DevHubNewCopilotChat) also needs a session id.
        command.Visible = menu != null && id switch
        {
            PackageIds.DevHubFixWithCopilot => CopilotWorkItemPrompt.CanStartChat(menu.Item),
            PackageIds.DevHubNewCopilotChat => CopilotWorkItemPrompt.CanStartChat(menu.Item) && menu.CopilotSessionId != null,
            PackageIds.DevHubReviewInVisualStudio => menu.Item!.IsPullRequest &&
                   Uri.TryCreate(menu.Item.WebUrl, UriKind.Absolute, out var pullRequestUrl) &&
                   PullRequestNavigationService.IsNativePullRequestUrl(pullRequestUrl),
            PackageIds.DevHubRequestCopilotReview => menu.Item!.IsPullRequest && !menu.Item.IsCompleted &&
                   CopilotReviewService.Supports(menu.Item.WebUrl),
            PackageIds.DevHubScopeToRepo => !menu.IsScoped,
            PackageIds.DevHubShowAllRepos => menu.IsScoped,
            PackageIds.DevHubSnoozeItemDay => !menu.Item!.IsSnoozed,
            _ => true
        };
        // Show all repos needs nothing more and scope needs a repository identifier.
        // Every other command needs a non-blank web URL, so an item with an empty URL shows those
        // entries disabled.
        command.Enabled = command.Visible && (id == PackageIds.DevHubShowAllRepos ||
                                              (id == PackageIds.DevHubScopeToRepo
                                                  ? menu!.Item!.RepoIdentifier != null
                                                  : !string.IsNullOrWhiteSpace(menu!.Item!.WebUrl)));

        // Captions are set even when the entry is hidden; with no menu the null-conditional chain
        // yields just "Scope to ", and a repo named api gives "Scope to api".
        if (id == PackageIds.DevHubScopeToRepo)
        {
            command.Text = "Scope to " + menu?.Item!.RepoIdentifier?.Repo;
        }

        // Pull requests read Review on the web, every other item Open in Browser.
        if (id == PackageIds.DevHubOpenInBrowser)
        {
            command.Text = menu?.Item!.IsPullRequest == true ? "Review on the web" : "Open in Browser";
        }

        // With no session, a failed build reads Investigate with Copilot and any other item Fix
        // with Copilot; once a session id is set the caption is Continue in Copilot whatever the
        // item.
        if (id == PackageIds.DevHubFixWithCopilot)
        {
            command.Text = menu?.CopilotSessionId == null
                ? (menu?.Item!.IsFailedBuild == true ? "Investigate with Copilot" : "Fix with Copilot")
                : "Continue in Copilot";
        }

        if (id == PackageIds.DevHubPinItem)
        {
            // The caption follows the item's current pin state, so the one entry serves as both
            // pin and unpin.
            command.Text = menu?.Item!.IsPinned == true ? "Unpin from Attention" : "Pin to Attention";
        }

        // DevHubSnoozeItem toggles snooze; DevHubSnoozeItemDay shows only while the item is not
        // snoozed.
        if (id == PackageIds.DevHubSnoozeItem)
        {
            command.Text = menu?.Item!.IsSnoozed == true ? "Unsnooze item" : "Snooze for 1 hour";
        }
    }

    /// <summary>
    /// Throws InvalidOperationException when Current is null; otherwise returns the delegate's task
    /// without awaiting it, so its failures reach the caller.
    /// </summary>
    internal static Task ExecuteAsync(int id)
    {
        return (Current ?? throw new InvalidOperationException("The activity context menu is no longer available.")).ExecuteActionAsync!(id);
    }

    /// <summary>
    /// Nested inside the menu class, so these two review commands call Update unqualified; they
    /// behave like the top-level commands below.
    /// </summary>
    [Command(PackageIds.DevHubReviewInVisualStudio)]
    internal sealed class DevHubReviewInVisualStudio : BaseCommand<DevHubReviewInVisualStudio>
    {
        protected override void BeforeQueryStatus(EventArgs e)
        {
            Update(Command, PackageIds.DevHubReviewInVisualStudio);
        }

        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            return DevHubWorkItemMenu.ExecuteAsync(PackageIds.DevHubReviewInVisualStudio);
        }
    }

    [Command(PackageIds.DevHubRequestCopilotReview)]
    internal sealed class DevHubRequestCopilotReview : BaseCommand<DevHubRequestCopilotReview>
    {
        protected override void BeforeQueryStatus(EventArgs e)
        {
            Update(Command, PackageIds.DevHubRequestCopilotReview);
        }

        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            return DevHubWorkItemMenu.ExecuteAsync(PackageIds.DevHubRequestCopilotReview);
        }
    }
}

/// <summary>
/// Each top-level command pairs BeforeQueryStatus with Update and ExecuteAsync with the shared
/// dispatcher; the only difference between them is the id passed.
/// </summary>
[Command(PackageIds.DevHubOpenInBrowser)]
internal sealed class DevHubOpenInBrowser : BaseCommand<DevHubOpenInBrowser>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, PackageIds.DevHubOpenInBrowser);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(PackageIds.DevHubOpenInBrowser);
    }
}

[Command(PackageIds.DevHubFixWithCopilot)]
internal sealed class DevHubFixWithCopilot : BaseCommand<DevHubFixWithCopilot>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, PackageIds.DevHubFixWithCopilot);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(PackageIds.DevHubFixWithCopilot);
    }
}

[Command(PackageIds.DevHubCopyUrl)]
internal sealed class DevHubCopyUrl : BaseCommand<DevHubCopyUrl>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, PackageIds.DevHubCopyUrl);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(PackageIds.DevHubCopyUrl);
    }
}

[Command(PackageIds.DevHubScopeToRepo)]
internal sealed class DevHubScopeToRepo : BaseCommand<DevHubScopeToRepo>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, PackageIds.DevHubScopeToRepo);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(PackageIds.DevHubScopeToRepo);
    }
}

[Command(PackageIds.DevHubShowAllRepos)]
internal sealed class DevHubShowAllRepos : BaseCommand<DevHubShowAllRepos>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, PackageIds.DevHubShowAllRepos);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(PackageIds.DevHubShowAllRepos);
    }
}

[Command(PackageIds.DevHubPinItem)]
internal sealed class DevHubPinItem : BaseCommand<DevHubPinItem>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, PackageIds.DevHubPinItem);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(PackageIds.DevHubPinItem);
    }
}

[Command(PackageIds.DevHubSnoozeItem)]
internal sealed class DevHubSnoozeItem : BaseCommand<DevHubSnoozeItem>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, PackageIds.DevHubSnoozeItem);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(PackageIds.DevHubSnoozeItem);
    }
}

[Command(PackageIds.DevHubSnoozeItemDay)]
internal sealed class DevHubSnoozeItemDay : BaseCommand<DevHubSnoozeItemDay>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, PackageIds.DevHubSnoozeItemDay);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(PackageIds.DevHubSnoozeItemDay);
    }
}

[Command(PackageIds.DevHubNewCopilotChat)]
internal sealed class DevHubNewCopilotChat : BaseCommand<DevHubNewCopilotChat>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, PackageIds.DevHubNewCopilotChat);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(PackageIds.DevHubNewCopilotChat);
    }
}
