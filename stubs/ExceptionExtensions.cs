// Replacement for the exception logging of Community.VisualStudio.Toolkit, written for StartScreen's calls.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace System
{
    /// <summary>Writes exceptions to the Visual Studio activity log.</summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Logs the exception, with an optional message before it. Logging never throws: outside
        /// Visual Studio, where the activity log cannot be reached, the entry goes to the trace
        /// listeners instead.
        /// </summary>
        public static Task LogAsync(this Exception exception, string message = null)
        {
            var text = message == null ? exception?.ToString() : message + Environment.NewLine + exception;
            try
            {
                WriteToActivityLog(text);
            }
            catch (Exception failure)
            {
                Trace.WriteLine(text + Environment.NewLine + "(activity log unavailable: " + failure.Message + ")");
            }

            return Task.CompletedTask;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteToActivityLog(string text) => ActivityLog.LogError("Start Screen", text);
    }
}
