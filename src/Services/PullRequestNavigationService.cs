/*
 * Validates a pull-request URL and then either hands it to a Visual Studio command or opens it
 * with the shell's default handler. GitHub owner/repo/pull/N links and paths with a _git segment
 * followed by repo/pullrequest/N go to the command, which runs only after the git package is
 * loaded; every other valid URL goes to the browser. If the command reports it could not run, the
 * call fails instead of falling back to the browser, and OpenAsync logs the exception and shows it
 * in a message box.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace StartScreen.Services
{
    /// <summary>Opens pull-request URLs using Visual Studio's native review command for supported links, otherwise in the browser.</summary>
    internal static class PullRequestNavigationService
    {
        private const int _openPullRequestCommandId = 4170;
        private static readonly Guid _gitPackage = new("7FE30A77-37F9-4CF2-83DD-96B207028E1B");
        private static readonly Guid _gitCommandGroup = new("57735D06-C920-4415-A2E0-7D6E6FBDFA99");

        /// <summary>Opens a validated pull-request URL.</summary>
        public static async Task OpenAsync(string webUrl)
        {
            try
            {
                // The switch covers both branches, so the browser launch also runs on the main
                // thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                await OpenCoreAsync(webUrl, ExecuteNativeAsync, uri => {
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                    return Task.CompletedTask;
                });
            }
            catch (Exception ex) { await ex.LogAsync(); await Community.VisualStudio.Toolkit.VS.MessageBox.ShowErrorAsync("Start Screen", "Could not open the pull request. " + ex.Message); }
        }

        private static async Task<bool> ExecuteNativeAsync(Guid commandGroup, int commandId, string arguments)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            var shell = await Community.VisualStudio.Toolkit.VS.Services.GetShellAsync();
            var package = _gitPackage;
            // ThrowOnFailure turns a failed load into an exception, so the command is not executed
            // when loading the package fails.
            ErrorHandler.ThrowOnFailure(shell.LoadPackage(ref package, out _));
            return await Community.VisualStudio.Toolkit.VS.Commands.ExecuteAsync(commandGroup, commandId, arguments);
        }

        internal static async Task OpenCoreAsync(string webUrl, Func<Guid, int, string, Task<bool>> executeNativeAsync, Func<Uri, Task> openBrowserAsync)
        {
            var uri = GetValidatedUri(webUrl);
            if (IsNativePullRequestUrl(uri))
            {
                if (!await executeNativeAsync(_gitCommandGroup, _openPullRequestCommandId, GetCommandArguments(uri))) throw new InvalidOperationException("Visual Studio's native PR review command is unavailable. Use Open in Browser explicitly if needed.");
            }
            else await openBrowserAsync(uri);
        }

        internal static Uri GetValidatedUri(string webUrl)
        {
            if (string.IsNullOrWhiteSpace(webUrl) || webUrl.Any(c => char.IsControl(c) || c == '"' || c == '\\') || !Uri.TryCreate(webUrl, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo)) throw new ArgumentException("A valid HTTP or HTTPS pull request URL without credentials is required.", nameof(webUrl));
            return uri;
        }

        internal static string GetCommandArguments(Uri uri) => uri.AbsoluteUri;

        internal static bool IsNativePullRequestUrl(Uri uri)
        {
            var segments = uri.AbsolutePath.Trim('/').Split('/');
            if (uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase)) return segments.Length >= 4 && segments[2].Equals("pull", StringComparison.OrdinalIgnoreCase) && IsPullRequestId(segments[3]);
            // For /org/project/_git/repo/pullrequest/7, gitIndex is 2 and six segments are needed;
            // gitIndex >= 1 requires at least one segment before the first _git.
            var gitIndex = Array.FindIndex(segments, s => s.Equals("_git", StringComparison.OrdinalIgnoreCase));
            return gitIndex >= 1 && segments.Length >= gitIndex + 4 && segments[gitIndex + 2].Equals("pullrequest", StringComparison.OrdinalIgnoreCase) && IsPullRequestId(segments[gitIndex + 3]);
        }

        /// <summary>
        /// NumberStyles.None rejects signs and whitespace, values past int.MaxValue fail to parse,
        /// and 0 is refused.
        /// </summary>
        private static bool IsPullRequestId(string value) => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0;
    }
}
