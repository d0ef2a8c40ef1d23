using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace StartScreen.Services
{
    /// <summary>
    /// One JSON value per file. A write goes to a temporary file first and then replaces the cache,
    /// so a reader never sees a half-written file.
    /// </summary>
    internal static class AtomicJsonCache
    {
        /// <summary>Returns the default value when the file does not exist; unreadable JSON throws.</summary>
        internal static async Task<T> ReadAsync<T>(string path, CancellationToken cancellationToken, JsonSerializerOptions options = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(path))
            {
                return default;
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            return await JsonSerializer.DeserializeAsync<T>(stream, options, cancellationToken);
        }

        internal static async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken, JsonSerializerOptions options = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true))
                {
                    await JsonSerializer.SerializeAsync(stream, value, options, cancellationToken);
                }

                cancellationToken.ThrowIfCancellationRequested();
                if (File.Exists(path))
                {
                    File.Replace(temporary, path, null);
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
            finally
            {
                // Left only when the write failed or was cancelled.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
    }
}
