/*
 * Saves and restores one Feedback snapshot per account id. Each snapshot is serialized to JSON,
 * encrypted with Windows data protection for the current user, and stored through AtomicJsonCache
 * as a byte array. A read treats any unreadable, undecryptable, malformed or foreign snapshot as a
 * miss and returns null, and a write logs and swallows the same failures. Only cancellation and
 * unlisted exception types reach the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using StartScreen.Models;

namespace StartScreen.Services
{
    /// <summary>Persists the exact Feedback snapshot under LocalAppData, encrypted for the current Windows account.</summary>
    sealed class FeedbackCache
    {
        /// <summary>
        /// Passed to both Protect and Unprotect. Changing it makes every existing file fail to
        /// decrypt, and each such file is then read as a miss.
        /// </summary>
        private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("StartScreen.FeedbackCache.v1");
        private readonly string _folder;

        internal FeedbackCache(string folder)
        {
            // Each account's file sits in this folder, named by its numeric id.
            _folder = folder ?? throw new ArgumentNullException(nameof(folder));
        }

        internal async Task<FeedbackSnapshot> ReadAsync(long principalId, CancellationToken cancellationToken)
        {
            try
            {
                // A null read is returned as a miss without logging.
                var cached = await AtomicJsonCache.ReadAsync<byte[]>(GetPath(principalId), cancellationToken);
                if (cached == null)
                {
                    return null;
                }

                var payload = ProtectedData.Unprotect(cached, _entropy, DataProtectionScope.CurrentUser);
                var snapshot = JsonSerializer.Deserialize<FeedbackSnapshot>(payload);
                cancellationToken.ThrowIfCancellationRequested();
                // Rejects a snapshot whose id differs from the requested account, that has no
                // ticket list or update time, or that holds a null ticket, a non-positive id or a
                // type other than Problem or Suggestion. The catch below handles this throw like
                // any other cache failure.
                if (snapshot == null || snapshot.PrincipalId != principalId || snapshot.Tickets == null || snapshot.UpdatedUtc == default || snapshot.Tickets.Any(ticket =>
                    ticket == null || ticket.Id <= 0 || (ticket.Type != FeedbackTicketType.Problem && ticket.Type != FeedbackTicketType.Suggestion)))
                {
                    throw new InvalidDataException("The Feedback cache snapshot is invalid or belongs to a different account.");
                }
                return snapshot;
            }
            catch (Exception ex) when (IsCacheFailure(ex))
            {
                await ex.LogAsync();
                OutputLog.Info("Feedback", "Disk cache could not be read. Requesting a fresh snapshot from Developer Community.");
                return null;
            }
        }

        internal async Task WriteAsync(FeedbackSnapshot snapshot, CancellationToken cancellationToken)
        {
            // Moves serialization and encryption off the caller's thread.
            await TaskScheduler.Default.SwitchTo(alwaysYield: true);
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var payload = JsonSerializer.SerializeToUtf8Bytes(snapshot);
                var protectedBytes = ProtectedData.Protect(payload, _entropy, DataProtectionScope.CurrentUser);
                await AtomicJsonCache.WriteAsync(GetPath(snapshot.PrincipalId), protectedBytes, cancellationToken);
                OutputLog.Info("Feedback", string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "Saved {0} tickets to the encrypted disk cache.", snapshot.Tickets.Count));
            }
            catch (Exception ex) when (IsCacheFailure(ex))
            {
                await ex.LogAsync();
                OutputLog.Info("Feedback", "Disk cache could not be saved. The downloaded tickets are still available in this session.");
            }
        }

        private string GetPath(long principalId)
        {
            return Path.Combine(_folder, principalId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".json");
        }

        /// <summary>
        /// OperationCanceledException is not listed, so cancellation escapes ReadAsync and
        /// WriteAsync instead of being logged as a cache failure.
        /// </summary>
        private static bool IsCacheFailure(Exception exception)
        {
            return exception is IOException || exception is InvalidDataException || exception is UnauthorizedAccessException ||
                exception is CryptographicException || exception is JsonException;
        }
    }
}
