using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace StartScreen.Services
{
    /// <summary>Opens workspaces in Visual Studio and terminals in their folders.</summary>
    internal static class VsCommandService
    {
        /// <summary>Opens a solution or project as one, and a folder as a folder.</summary>
        internal static async Task OpenPathAsync(string path)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (Directory.Exists(path))
            {
                var folders = await AsyncServiceProvider.GlobalProvider.GetServiceAsync(typeof(SVsSolution)) as IVsSolution7
                    ?? throw new InvalidOperationException("Visual Studio cannot open folders.");
                folders.OpenFolder(path);
            }
            else
            {
                var solution = await AsyncServiceProvider.GlobalProvider.GetServiceAsync(typeof(SVsSolution)) as IVsSolution
                    ?? throw new InvalidOperationException("The solution service is not available.");
                ErrorHandler.ThrowOnFailure(solution.OpenSolutionFile(0, path));
            }
        }

        /// <summary>Starts another Visual Studio with the path.</summary>
        internal static void OpenInNewInstance(string path)
        {
            using var current = Process.GetCurrentProcess();
            Process.Start(new ProcessStartInfo(current.MainModule.FileName, Quote(path)) { UseShellExecute = false });
        }

        /// <summary>Shows the file selected in its folder, or the folder itself.</summary>
        internal static void OpenContainingFolder(string path) =>
            Process.Start(new ProcessStartInfo("explorer.exe", Directory.Exists(path) ? Quote(path) : "/select," + Quote(path)) { UseShellExecute = true });

        internal static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

        /// <summary>Opens a command prompt in the folder, running the command when one is given.</summary>
        internal static void OpenTerminal(string folder, string command = null)
        {
            Process.Start(new ProcessStartInfo("cmd.exe", command == null ? "/k" : "/k " + command)
            {
                WorkingDirectory = folder,
                UseShellExecute = true
            });
        }

        /// <summary>Starts the Copilot CLI in a terminal, in the folder, with a first prompt when one is given.</summary>
        internal static void StartCopilotChat(string folder, string prompt = null) =>
            OpenTerminal(folder, prompt == null ? "copilot" : "copilot -i " + Quote(prompt.Replace('"', '\'').Replace('\r', ' ').Replace('\n', ' ')));

        private static string Quote(string value) => "\"" + value + "\"";
    }
}
