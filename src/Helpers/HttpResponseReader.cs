using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace StartScreen.Helpers
{
    // Why: Reading response bodies with an uncancellable stream call lets a stalled peer hang the caller beyond
    // the caller's configured network deadline.
    internal static class HttpResponseReader
    {
        internal static async Task<byte[]> ReadBytesAsync(HttpResponseMessage response,
            CancellationToken cancellationToken,
            int maxBytes = 8 * 1024 * 1024,
            TimeSpan? timeout = null)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            // Zero is allowed; then any non-empty body fails the size check.
            if (maxBytes < 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
            TimeSpan responseTimeout = timeout ?? TimeSpan.FromSeconds(30);
            // CancellationTokenSource rejects a delay above int.MaxValue milliseconds, hence the
            // upper bound.
            if (responseTimeout <= TimeSpan.Zero || responseTimeout.TotalMilliseconds > int.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(timeout));

            using CancellationTokenSource timeoutSource = new CancellationTokenSource(responseTimeout);
            using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, timeoutSource.Token);

            // Why: A peer can keep an ordinary .NET Framework blocking read alive after the calling task is
            // cancelled. Disposing the response on cancellation releases the same HttpContent in that case.
            var interrupted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using CancellationTokenRegistration cancellationRegistration = linked.Token.Register(() =>
            {
                try { response.Dispose(); }
                catch (Exception ex) { ex.LogAsync(); }
                finally { interrupted.TrySetResult(true); }
            });

            Task<byte[]> read = null;
            try
            {
                linked.Token.ThrowIfCancellationRequested();
                // Why: A malicious peer can declare a large Content-Length but keep the connection open; rejecting the
                // advertised size before ReadAsStreamAsync stops needlessly buffering data that would still be
                // discarded.
                if (response.Content?.Headers.ContentLength > maxBytes)
                    throw new HttpRequestException("The response body exceeded the configured size limit.");

                read = ReadCoreAsync(response, linked.Token, maxBytes);
                // WhenAny lets the method return once cancellation has disposed the response, even
                // if the read itself never completes.
                await Task.WhenAny(read, interrupted.Task);
                // Caller cancellation is checked before the timeout so it surfaces as
                // OperationCanceledException, not TimeoutException.
                cancellationToken.ThrowIfCancellationRequested();
                if (timeoutSource.IsCancellationRequested)
                    throw new TimeoutException("The response body read timed out.");
                return await read;
            }
            catch (Exception ex)
            {
                await ex.LogAsync();
                // Any failure disposes the response so its content is released before rethrowing.
                response.Dispose();
                // The abandoned read is observed so a later fault gets logged instead of going
                // unobserved.
                if (read != null) ObserveAsync(read);
                cancellationToken.ThrowIfCancellationRequested();
                if (timeoutSource.IsCancellationRequested)
                    throw new TimeoutException("The response body read timed out.", ex);
                throw;
            }
        }

        internal static async Task<string> ReadStringAsync(HttpResponseMessage response,
            CancellationToken cancellationToken,
            int maxBytes = 8 * 1024 * 1024,
            TimeSpan? timeout = null)
        {
            // Null-conditional so a null response still reaches ReadBytesAsync and throws
            // ArgumentNullException there.
            string charset = response?.Content?.Headers.ContentType?.CharSet;
            byte[] bytes = await ReadBytesAsync(response, cancellationToken, maxBytes, timeout);

            // Quotes around a declared charset are stripped; an unknown name makes GetEncoding
            // throw.
            Encoding encoding = string.IsNullOrWhiteSpace(charset)
                ? Encoding.UTF8
                : Encoding.GetEncoding(charset.Trim('"'));
            using MemoryStream stream = new MemoryStream(bytes, false);
            // Why: Byte order mark detection is only used when the response declares no charset.
            using StreamReader reader = new StreamReader(stream, encoding, string.IsNullOrWhiteSpace(charset));
            cancellationToken.ThrowIfCancellationRequested();
            return await reader.ReadToEndAsync();
        }

        private static async Task<byte[]> ReadCoreAsync(HttpResponseMessage response,
            CancellationToken cancellationToken,
            int maxBytes)
        {
            // No content yields an empty body rather than an error.
            if (response.Content == null) return Array.Empty<byte>();

            // Why: Reading the content stream in bounded chunks keeps cancellation, the enclosing timeout in
            // ReadBytesAsync, and the size cap active.
            using Stream stream = await response.Content.ReadAsStreamAsync();
            cancellationToken.ThrowIfCancellationRequested();
            using MemoryStream output = new MemoryStream();
            byte[] buffer = new byte[8192];
            while (true)
            {
                // One byte past the cap is requested so an oversized body is detected rather than
                // silently cut off; with maxBytes 10 and 5 bytes held, 6 are asked for.
                int requested = (int)Math.Min(buffer.Length, maxBytes - output.Length + 1L);
                int read = await stream.ReadAsync(buffer, 0, requested, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                // A zero-byte read marks end of stream, so the collected bytes are the whole body.
                if (read == 0) return output.ToArray();
                if (output.Length + read > maxBytes)
                    throw new HttpRequestException("The response body exceeded the configured size limit.");
                await output.WriteAsync(buffer, 0, read, cancellationToken);
            }
        }

        private static Task ObserveAsync(Task<byte[]> read)
        {
            // Why: The HTTP connection still owns an unobserved read task after its response content is disposed.
            return read.ContinueWith(completed =>
                completed.IsFaulted ? completed.Exception.LogAsync() : Task.CompletedTask,
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).Unwrap();
        }
    }
}
