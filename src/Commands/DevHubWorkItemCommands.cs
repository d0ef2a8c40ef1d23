using System;
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;
using StartScreen.Models;
using StartScreen.Models.DevHub;
using StartScreen.Services;

namespace StartScreen.Commands;

/// <summary>
/// Context for the work item context menu. Current must be set before the menu shows; while it is
/// null, every command is hidden and ExecuteAsync throws.
/// </summary>
internal sealed class DevHubWorkItemMenu
{
    internal static DevHubWorkItemMenu? Current { get; set; }
    internal DevHubWorkItem? Item { get; set; }
    internal bool IsScoped { get; set; }
    internal string? CopilotSessionId { get; set; }
    internal Func<int, Task>? ExecuteActionAsync { get; set; }

    internal static void Update(OleMenuCommand command, int id)
    {
        var menu = Current;
        // Hidden whenever no menu is current. The arms use Item with !, so Item must be set
        // whenever Current is. Continue in Copilot (295) also needs a session id.
        command.Visible = menu != null && id switch
        {
            289 => CopilotWorkItemPrompt.CanStartChat(menu.Item),
            295 => CopilotWorkItemPrompt.CanStartChat(menu.Item) && menu.CopilotSessionId != null,
            293 => menu.Item!.IsPullRequest &&
                   Uri.TryCreate(menu.Item.WebUrl, UriKind.Absolute, out var pullRequestUrl) &&
                   PullRequestNavigationService.IsNativePullRequestUrl(pullRequestUrl),
            294 => menu.Item!.IsPullRequest && !menu.Item.IsCompleted &&
                   CopilotReviewService.Supports(menu.Item.WebUrl),
            291 => !menu.IsScoped,
            292 => menu.IsScoped,
            298 => !menu.Item!.IsSnoozed,
            _ => true
        };
        // Show all repos (292) needs nothing more and scope (291) needs a repository identifier.
        // Every other command needs a non-blank web URL, so an item with an empty URL shows those
        // entries disabled.
        command.Enabled = command.Visible && (id == 292 ||
                                              (id == 291
                                                  ? menu!.Item!.RepoIdentifier != null
                                                  : !string.IsNullOrWhiteSpace(menu!.Item!.WebUrl)));

        // Text is set even when the command is hidden. A null identifier gives "Scope to " with no
        // name.
        if (id == 291)
        {
            command.Text = "Scope to " + menu?.Item!.RepoIdentifier?.Repo;
        }

        if (id == 288)
        {
            command.Text = menu?.Item!.IsPullRequest == true ? "Review on the web" : "Open in Browser";
        }

        if (id == 289)
        {
            // Without a session, the label depends on the item: failed builds say Investigate and
            // the rest say Fix.
            command.Text = menu?.CopilotSessionId == null
                ? (menu?.Item!.IsFailedBuild == true ? "Investigate with Copilot" : "Fix with Copilot")
                : "Continue in Copilot";
        }

        if (id == 296)
        {
            command.Text = menu?.Item!.IsPinned == true ? "Unpin from Attention" : "Pin to Attention";
        }

        // 297 toggles snooze; 298 shows only while the item is not snoozed.
        if (id == 297)
        {
            command.Text = menu?.Item!.IsSnoozed == true ? "Unsnooze item" : "Snooze for 1 hour";
        }
    }

    internal static Task ExecuteAsync(int id)
    {
        // Forwards the id to ExecuteActionAsync, which must not be null while Current is set.
        return (Current ?? throw new InvalidOperationException("The activity context menu is no longer available.")).ExecuteActionAsync!(id);
    }

    [Command(293)]
    internal sealed class DevHubReviewInVisualStudio : BaseCommand<DevHubReviewInVisualStudio>
    {
        protected override void BeforeQueryStatus(EventArgs e)
        {
            Update(Command, 293);
        }

        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            return DevHubWorkItemMenu.ExecuteAsync(293);
        }
    }

    [Command(294)]
    internal sealed class DevHubRequestCopilotReview : BaseCommand<DevHubRequestCopilotReview>
    {
        protected override void BeforeQueryStatus(EventArgs e)
        {
            Update(Command, 294);
        }

        protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            return DevHubWorkItemMenu.ExecuteAsync(294);
        }
    }
}

[Command(288)]
internal sealed class DevHubOpenInBrowser : BaseCommand<DevHubOpenInBrowser>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, 288);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(288);
    }
}

[Command(289)]
internal sealed class DevHubFixWithCopilot : BaseCommand<DevHubFixWithCopilot>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, 289);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(289);
    }
}

[Command(290)]
internal sealed class DevHubCopyUrl : BaseCommand<DevHubCopyUrl>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, 290);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(290);
    }
}

[Command(291)]
internal sealed class DevHubScopeToRepo : BaseCommand<DevHubScopeToRepo>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, 291);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(291);
    }
}

[Command(292)]
internal sealed class DevHubShowAllRepos : BaseCommand<DevHubShowAllRepos>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, 292);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(292);
    }
}

[Command(296)]
internal sealed class DevHubPinItem : BaseCommand<DevHubPinItem>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, 296);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(296);
    }
}

[Command(297)]
internal sealed class DevHubSnoozeItem : BaseCommand<DevHubSnoozeItem>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, 297);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(297);
    }
}

[Command(298)]
internal sealed class DevHubSnoozeItemDay : BaseCommand<DevHubSnoozeItemDay>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, 298);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(298);
    }
}

[Command(295)]
internal sealed class DevHubNewCopilotChat : BaseCommand<DevHubNewCopilotChat>
{
    protected override void BeforeQueryStatus(EventArgs e)
    {
        DevHubWorkItemMenu.Update(Command, 295);
    }

    protected override Task ExecuteAsync(OleMenuCmdEventArgs e)
    {
        return DevHubWorkItemMenu.ExecuteAsync(295);
    }
}
