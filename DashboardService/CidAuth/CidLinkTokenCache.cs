namespace DashboardService.CidAuth;

/// <summary>
/// In-memory hold of the most recently stored ID token / refresh token pair.
/// Nothing is written to disk; the hold expires after <see cref="MaxAge"/>.
/// </summary>
public sealed class CidLinkTokenCache
{
    /// <summary>How long a stored pair stays available after it was stored.</summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(8);

    private readonly TimeProvider _time;

    // null until the first Store, and again after expiry or Clear.
    private (string IdToken, string RefreshToken, DateTimeOffset StoredAt)? _entry;
    private readonly object _lock = new();

    public CidLinkTokenCache(TimeProvider time) => _time = time;

    /// <summary>
    /// Replace the held pair and restart its lifetime.
    /// </summary>
    public void Store(string idToken, string refreshToken)
    {
        lock (_lock)
        {
            _entry = (idToken, refreshToken, _time.GetUtcNow());
        }
    }

    /// <summary>True while a pair is held and within MaxAge.</summary>
    public bool HasFreshToken => TryGet() is not null;

    /// <summary>
    /// The pair, or null if none is held or the hold has timed out. Expiry is checked on
    /// read and swept on read.
    /// </summary>
    public (string IdToken, string RefreshToken)? TryGet()
    {
        lock (_lock)
        {
            if (_entry is not { } e)
                return null;
            if (_time.GetUtcNow() - e.StoredAt > MaxAge)
            {
                _entry = null;
                return null;
            }
            return (e.IdToken, e.RefreshToken);
        }
    }

    /// <summary>
    /// Drop the held pair.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entry = null;
        }
    }
}
