/*
 * Registers the menu command that opens the start screen window by awaiting
 * StartScreenWindow.ShowAsync.
 */
using System.Threading.Tasks;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;
using StartScreen.ToolWindows;

namespace StartScreen.Commands
{
    [Command(PackageIds.ShowStartScreenCommand)]
    internal sealed class ShowStartScreenCommand : BaseCommand<ShowStartScreenCommand>
    {
        protected override async Task ExecuteAsync(OleMenuCmdEventArgs e)
        {
            await StartScreenWindow.ShowAsync();
        }
    }
}
