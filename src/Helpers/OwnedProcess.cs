using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StartScreen.Helpers
{
    /// <summary>
    /// Runs an external process with a deadline, captures a bounded amount of its output, and kills
    /// the process when the deadline passes or the caller cancels.
    /// </summary>
    internal static class OwnedProcess
    {
        /// <summary>Characters kept from each of standard output and standard error.</summary>
        internal const int MaximumCapturedCharacters = 1024 * 1024;

        internal static async Task<OwnedProcessResult> RunAsync(ProcessStartInfo startInfo, TimeSpan timeout, CancellationToken cancellationToken,
            string standardInput = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardInput = standardInput != null;
            using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            process.Exited += (sender, e) => exited.TrySetResult(true);
            process.Start();
            var output = CaptureAsync(process.StandardOutput);
            var error = CaptureAsync(process.StandardError);
            if (standardInput != null)
            {
                await process.StandardInput.WriteAsync(standardInput);
                process.StandardInput.Close();
            }

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(timeout);
            bool finished = await Task.WhenAny(exited.Task, Task.Delay(Timeout.Infinite, deadline.Token)) == exited.Task;
            if (!finished)
            {
                Kill(process);
                // A child the process started may still hold the pipes open, so the capture is
                // not waited for long.
                await Task.WhenAny(Task.WhenAll(output, error), Task.Delay(TimeSpan.FromSeconds(2)));
                cancellationToken.ThrowIfCancellationRequested();
                return new OwnedProcessResult { ExitCode = -1, TimedOut = true, Output = await CompletedAsync(output), Error = await CompletedAsync(error) };
            }

            var (outputText, outputTruncated) = await output;
            var (errorText, errorTruncated) = await error;
            return new OwnedProcessResult
            {
                ExitCode = process.ExitCode,
                Output = outputText,
                Error = errorText,
                OutputTruncated = outputTruncated,
                ErrorTruncated = errorTruncated
            };
        }

        private static async Task<string> CompletedAsync(Task<(string Text, bool Truncated)> capture) =>
            capture.Status == TaskStatus.RanToCompletion ? (await capture).Text : string.Empty;

        private static void Kill(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is Win32Exception)
            {
                // The process ended on its own in the meantime.
            }
        }

        private static async Task<(string Text, bool Truncated)> CaptureAsync(StreamReader reader)
        {
            var text = new StringBuilder();
            var buffer = new char[4096];
            var truncated = false;
            int read;
            // Reading goes on past the bound, so a process with a large output never blocks on a
            // full pipe.
            while ((read = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                var kept = Math.Min(read, MaximumCapturedCharacters - text.Length);
                text.Append(buffer, 0, kept);
                truncated |= kept < read;
            }

            return (text.ToString(), truncated);
        }
    }
}
