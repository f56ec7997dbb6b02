namespace Catalog.ModuleIpc;

/// <summary>
/// Bounded nonce-dedup window. Rejects previously-seen nonces. TTL'd eviction.
/// Thread-safe — the underlying BCL docs warn Dictionary is not thread-safe, so a
/// lock guards all entry points.
/// </summary>
public sealed class NonceWindow
{
    private readonly TimeSpan _ttl;
    private readonly int _maxEntries;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public NonceWindow(TimeSpan ttl, int maxEntries, TimeProvider time)
    {
        if (ttl <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(ttl));
        if (maxEntries <= 0) throw new ArgumentOutOfRangeException(nameof(maxEntries));
        _ttl = ttl;
        _maxEntries = maxEntries;
        _time = time;
    }

    /// <summary>
    /// Returns true if <paramref name="nonce"/> was previously unseen (and now records it).
    /// Returns false on duplicate.
    /// </summary>
    public bool TryAccept(string nonce)
    {
        if (string.IsNullOrEmpty(nonce)) return false;
        lock (_lock)
        {
            var now = _time.GetUtcNow();
            EvictExpiredLocked(now);
            if (_seen.ContainsKey(nonce)) return false;
            if (_seen.Count >= _maxEntries)
            {
                // Simple FIFO-ish eviction: drop the oldest entry. O(n) scan is acceptable for
                // dashboard throughput (orders of magnitude below 1000 entries).
                string oldestKey = "";
                var oldestTime = DateTimeOffset.MaxValue;
                foreach (var kv in _seen)
                {
                    if (kv.Value < oldestTime)
                    {
                        oldestTime = kv.Value;
                        oldestKey = kv.Key;
                    }
                }
                if (oldestKey.Length > 0) _seen.Remove(oldestKey);
            }
            _seen[nonce] = now;
            return true;
        }
    }

    private void EvictExpiredLocked(DateTimeOffset now)
    {
        if (_seen.Count == 0) return;
        List<string>? toRemove = null;
        foreach (var kv in _seen)
        {
            if (now - kv.Value > _ttl)
            {
                toRemove ??= new List<string>();
                toRemove.Add(kv.Key);
            }
        }
        if (toRemove is not null)
            foreach (var k in toRemove) _seen.Remove(k);
    }
}
