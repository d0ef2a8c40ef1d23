/*
 * Caches per-resource values derived from DevHub credentials and expires each one at the earlier
 * of the credential's own expiry or a fixed lifetime. Lookups and stores prune first, under one
 * lock. Any change in the credential generation clears everything. Callers read Generation before
 * producing a value and pass that snapshot to Store, so a value produced across a generation
 * change is refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StartScreen.Services.DevHub
{
    internal sealed class DevHubCredentialCache<T> where T : class
    {
        internal const int Capacity = 256;
        /// <summary>
        /// The key holds the token itself, so a rotated token never matches an entry stored under
        /// the old one.
        /// </summary>
        private readonly Dictionary<(string Resource, string Username, string Token, bool IsBearer), Entry> _entries = new();
        private readonly object _gate = new();
        private readonly TimeSpan _lifetime;
        private readonly Func<DateTimeOffset> _utcNow;
        private readonly Func<int> _getGeneration;
        /// <summary>
        /// Generation the stored entries belong to; only Prune advances it.
        /// </summary>
        private int _generation;
        internal DevHubCredentialCache(TimeSpan lifetime, Func<DateTimeOffset> utcNow = null, Func<int> getGeneration = null)
        {
            _lifetime = lifetime;
            _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
            _getGeneration = getGeneration ?? (() => DevHubCredentialHelper.CredentialGeneration);
        }
        internal int Generation => _getGeneration();
        /// <summary>
        /// Basic credentials keep a MaxValue expiry, so only a generation change makes them stale.
        /// </summary>
        internal bool IsCurrent(DevHubCredential credential, int generation) => credential != null && generation == Generation && credential.ExpiresOn > _utcNow();
        internal bool TryGetValue(DevHubCredential credential, string resource, out T value)
        {
            lock (_gate)
            {
                Prune();
                value = null;
                if (!IsCurrent(credential, _generation)) return false;
                if (!_entries.TryGetValue((resource, credential.Username, credential.Token, credential.IsBearer), out Entry entry)) return false;
                value = entry.Value;
                return true;
            }
        }
        internal bool Store(DevHubCredential credential, string resource, T value, int generation)
        {
            lock (_gate)
            {
                Prune();
                if (value is null || !IsCurrent(credential, generation)) return false;
                // Example: with a 10-minute lifetime, a bearer token expiring in 3 minutes gives a
                // 3-minute entry, while a Basic credential gives 10 minutes.
                var now = _utcNow(); var fixedExpiry = now.Add(_lifetime);
                _entries[(resource, credential.Username, credential.Token, credential.IsBearer)] = new Entry { Value = value, StoredAt = now, ExpiresAt = credential.ExpiresOn < fixedExpiry ? credential.ExpiresOn : fixedExpiry };
                while (_entries.Count > Capacity) _entries.Remove(_entries.OrderBy(pair => pair.Value.StoredAt).First().Key);
                return true;
            }
        }
        /// <summary>
        /// Does not prune, and does nothing if the key is absent.
        /// </summary>
        internal void Remove(DevHubCredential credential, string resource) { lock (_gate) _entries.Remove((resource, credential.Username, credential.Token, credential.IsBearer)); }
        private void Prune()
        {
            var generation = Generation;
            if (generation != _generation) { _entries.Clear(); _generation = generation; }
            var now = _utcNow();
            // An entry stamped later than now means the clock moved backwards, so it is dropped
            // like an expired one.
            foreach (var key in _entries.Where(pair => now < pair.Value.StoredAt || now >= pair.Value.ExpiresAt).Select(pair => pair.Key).ToArray()) _entries.Remove(key);
        }
        private sealed class Entry { internal T Value { get; set; } internal DateTimeOffset StoredAt { get; set; } internal DateTimeOffset ExpiresAt { get; set; } }
    }

    internal sealed class DevHubCredential
    {
        public string Username { get; }
        public string Token { get; }
        public bool IsBearer { get; }
        /// <summary>
        /// Exact security expiry. Basic remains MaxValue until explicit invalidation.
        /// </summary>
        public DateTimeOffset ExpiresOn { get; } = DateTimeOffset.MaxValue;
        public DevHubCredential(string username, string token) { Username = username; Token = token ?? throw new ArgumentNullException(nameof(token)); }
        /// <summary>
        /// Bearer credentials carry no username.
        /// </summary>
        public DevHubCredential(string token, DateTimeOffset expiresOn) : this(null, token) { IsBearer = true; ExpiresOn = expiresOn; }
    }
}
