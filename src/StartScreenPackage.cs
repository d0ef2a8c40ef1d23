/*
 * Registers a package that loads in the background once the shell is initialized. InitializeAsync
 * publishes the package's JoinableTaskFactory, registers the commands and the tool window, and
 * prepares the output log. Only after that does it switch to the main thread to subscribe to the
 * solution, project and folder open events. Each handler works out a path and passes it to Record,
 * which puts the path first in the live options and saves them without blocking the event.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Events;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using StartScreen.Services;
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
            // Assigned before the registrations that follow, so code they start can already read
            // the factory.
            BackgroundTaskFactory = JoinableTaskFactory;
            await this.RegisterCommandsAsync();
            RegisterToolWindows();
            await OutputLog.InitializeAsync();
            // Subscribing after this switch keeps it on the main thread, which is where the
            // handlers' ThrowIfNotOnUIThread checks expect to run.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            SolutionEvents.OnAfterOpenSolution += OnAfterOpenSolution;
            SolutionEvents.OnAfterOpenProject += OnAfterOpenProject;
            SolutionEvents.OnAfterOpenFolder += OnAfterOpenFolder;
        }

        private void OnAfterOpenSolution(object sender, OpenSolutionEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Only a solution whose file exists on disk is recorded. A null from SolutionFile
            // fails the pattern, so nothing is recorded.
            if (SolutionFile() is string file && File.Exists(file)) Record(file);
        }

        /// <summary>A project opened on its own sits in a solution that has no file.</summary>
        private void OnAfterOpenProject(object sender, OpenProjectEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // File.Exists is false for null, so a failed solution lookup counts as having no
            // solution file. The project's root canonical name is then used as its path, and it is
            // recorded only if that path is an existing file.
            if (!File.Exists(SolutionFile()) && ErrorHandler.Succeeded(e.Hierarchy.GetCanonicalName(VSConstants.VSITEMID_ROOT, out var path)) && File.Exists(path))
                Record(path);
        }

        // Folders are recorded as given, with no existence check.
        private void OnAfterOpenFolder(object sender, FolderEventArgs e) => Record(e.FolderPath);

        private string SolutionFile()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Returns null when the solution service is absent or GetSolutionInfo fails; otherwise
            // it returns the solution's file path.
            return GetService(typeof(SVsSolution)) is IVsSolution solution && ErrorHandler.Succeeded(solution.GetSolutionInfo(out _, out var file, out _)) ? file : null;
        }

        /// <summary>Puts what Visual Studio opened at the top of the recent projects.</summary>
        private void Record(string path) => JoinableTaskFactory.RunAsync(async () =>
        {
            // The task is not awaited. FileAndForget reports a failure under the package's name
            // instead of throwing back into the event that raised it.
            var options = await Options.GetLiveInstanceAsync();
            // Add changes the live options instance in place and stamps the entry in UTC; the
            // following SaveAsync persists it.
            RecentProjectsStore.Add(options, path, DateTime.UtcNow);
            await options.SaveAsync();
        }).FileAndForget(nameof(StartScreenPackage));
    }
}
