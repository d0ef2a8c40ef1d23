using System;
using System.Runtime.InteropServices;
using System.Threading;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using StartScreen.ToolWindows;
using Task = System.Threading.Tasks.Task;

namespace StartScreen
{
    /// <summary>
    /// Loads in the background once the shell is up, registers the commands and the start screen
    /// tool window, and opens the output pane.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration(Vsix.Name, Vsix.Description, Vsix.Version)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(StartScreenWindow.Pane), Style = VsDockStyle.Tabbed, Window = VSConstants.WellKnownWindowReferences.DocumentWell)]
    [ProvideAutoLoad(PackageGuids.autoloadString, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideUIContextRule(PackageGuids.autoloadString, "Start Screen", "ShellInitialized",
        new[] { "ShellInitialized" }, new[] { VSConstants.UICONTEXT.ShellInitialized_string })]
    [Guid(PackageGuids.StartScreenString)]
    public sealed class StartScreenPackage : ToolkitPackage
    {
        /// <summary>The package's task factory, which the section view models use by default.</summary>
        internal static JoinableTaskFactory BackgroundTaskFactory { get; private set; }

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            BackgroundTaskFactory = JoinableTaskFactory;
            await this.RegisterCommandsAsync();
            RegisterToolWindows();
            await OutputLog.InitializeAsync();
        }
    }
}
