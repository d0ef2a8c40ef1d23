/*
 * Maps where a Copilot session runs to its icon: CLI sessions get the console icon, GitHub
 * sessions the GitHub icon, and every other origin the Visual Studio icon.
 */
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;

namespace StartScreen.Models.DevHub
{
    internal static class CopilotMonikers
    {
        /// <summary>The icon of the place a Copilot session runs.</summary>
        internal static ImageMoniker ForOrigin(CopilotSessionOrigin origin) => origin switch
        {
            CopilotSessionOrigin.Cli => KnownMonikers.Console,
            CopilotSessionOrigin.GitHub => KnownMonikers.GitHub,
            _ => KnownMonikers.VisualStudio
        };
    }
}
