/*
 * Writes timestamped log lines to a "Start Screen" Output window pane through a static OutputLog
 * facade and an OutputLogBuffer. Writes made before InitializeAsync are queued and are then
 * flushed in order once the pane's WriteLineAsync is supplied. Info and Refresh do not wait for
 * the write to finish. Refresh also drops a status line when it repeats the last one recorded for
 * the same source. Any failure while creating the pane or writing a line is passed to the
 * toolkit's LogAsync and never thrown to the caller.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using StartScreen.Models;

namespace StartScreen
{
    internal static class OutputLog
    {
        private static readonly OutputLogBuffer _buffer = new OutputLogBuffer();

        internal static async Task InitializeAsync()
        {
            try
            {
                Community.VisualStudio.Toolkit.OutputWindowPane pane = await Community.VisualStudio.Toolkit.VS.Windows.CreateOutputWindowPaneAsync("Start Screen");

                await _buffer.InitializeAsync(pane.WriteLineAsync);

                // Because the buffer is already attached at this point, this line is written right
                // away, after any lines that were queued earlier.
                await WriteAsync("Startup", $"Start Screen {Vsix.Version} initialized.");
            }
            catch (Exception ex)
            {
                await ex.LogAsync();
            }
        }

        /// <summary>
        /// The returned task is discarded, so callers never wait on the Output window.
        /// </summary>
        internal static void Info(string source, string message, bool suppressRepeated = false)
        {
            _ = WriteAsync(source, message, suppressRepeated);
        }

        internal static void Refresh(string source, string message, SectionRefreshState state)
        {
            _ = WriteAsync(source, FormatRefreshMessage(message, state), suppressRepeated: true);
        }

        /// <summary>
        /// Appends the flags that are set, in a fixed order, inside brackets. For example, cached
        /// and stale give "msg (cached content, may be out of date)". With no flags set, the
        /// message is returned unchanged.
        /// </summary>
        internal static string FormatRefreshMessage(string message, SectionRefreshState state)
        {
            var qualifiers = new System.Collections.Generic.List<string>();

            if (state.IsCached)
            {
                qualifiers.Add("cached content");
            }

            if (state.IsStale)
            {
                qualifiers.Add("may be out of date");
            }

            if (state.IsPartial)
            {
                qualifiers.Add("some sources unavailable");
            }

            if (state.IsUnavailable)
            {
                qualifiers.Add("unavailable");
            }

            return qualifiers.Count == 0 ? message : $"{message} ({string.Join(", ", qualifiers)})";
        }

        private static async Task WriteAsync(string source, string message, bool suppressRepeated = false)
        {
            try
            {
                await _buffer.WriteAsync(source, message, suppressRepeated);
            }
            catch (Exception ex)
            {
                await ex.LogAsync($"Start Screen output: {source}: {message}");
            }
        }
    }

    /// <summary>
    /// A plain lock guards the queue and the last-message dictionary. A one-slot semaphore lets
    /// only one flush write at a time, so lines come out in the order they were queued.
    /// </summary>
    internal sealed class OutputLogBuffer
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _messages =
            new System.Collections.Concurrent.ConcurrentQueue<string>();
        private readonly System.Collections.Generic.Dictionary<string, string> _lastStatusMessages =
            new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
        private readonly System.Threading.SemaphoreSlim _gate = new System.Threading.SemaphoreSlim(1, 1);
        private Func<string, Task> _writeLineAsync;

        internal async Task InitializeAsync(Func<string, Task> writeLineAsync)
        {
            if (writeLineAsync == null)
            {
                throw new ArgumentNullException(nameof(writeLineAsync));
            }

            // The writer is swapped under the same gate that flushes take, so it never changes
            // while a flush is running. The flush afterwards sends any lines queued before
            // initialization.
            await _gate.WaitAsync();
            try
            {
                _writeLineAsync = writeLineAsync;
            }
            finally
            {
                _gate.Release();
            }
            await FlushAsync();
        }

        internal Task WriteAsync(string source, string message, bool suppressRepeated = false)
        {
            lock (_messages)
            {
                // When suppression is on, a message identical to the last one recorded for its
                // source is skipped. For example, two Refresh calls for "News" with "Loaded" write
                // only one line.
                if (!suppressRepeated || !_lastStatusMessages.TryGetValue(source, out var lastMessage) || lastMessage != message)
                {
                    _messages.Enqueue(string.Format("[{0:HH:mm:ss}] [{1}] {2}", DateTimeOffset.Now, source, message));
                }

                // Only suppressed writes update the record, so an ordinary Info call for the same
                // source does not reset it.
                if (suppressRepeated)
                {
                    _lastStatusMessages[source] = message;
                }
            }

            return FlushAsync();
        }

        private async Task FlushAsync()
        {
            // Before initialization there is no writer, so messages stay queued until
            // InitializeAsync flushes them.
            if (_writeLineAsync == null)
            {
                return;
            }

            await _gate.WaitAsync();
            try
            {
                // Each line is peeked first and dequeued only after the write completes, so a
                // write that throws leaves that line at the head to be retried on the next flush.
                while (_messages.TryPeek(out var message))
                {
                    await _writeLineAsync(message);
                    _messages.TryDequeue(out _);
                }
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
