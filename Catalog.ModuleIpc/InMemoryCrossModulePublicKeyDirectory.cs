/*
 * Maps each connection id to the service id and public key last stored for it, behind a single
 * lock. Get returns the key only when the stored service id also matches; Set replaces any earlier
 * entry for that connection.
 */
namespace Catalog.ModuleIpc;

/// <summary>
/// Process-local <see cref="ICrossModulePublicKeyDirectory"/>: connectionId → (serviceId, pubkey).
/// </summary>
public sealed class InMemoryCrossModulePublicKeyDirectory : ICrossModulePublicKeyDirectory
{
    private readonly Dictionary<string, (string ServiceId, byte[] PublicKey)> _entries = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public byte[]? Get(string connectionId, string serviceId)
    {
        lock (_lock)
        {
            return _entries.TryGetValue(connectionId, out var entry) && entry.ServiceId == serviceId
                ? entry.PublicKey
                : null;
        }
    }

    public void Set(string connectionId, string serviceId, byte[] publicKey)
    {
        lock (_lock)
        {
            _entries[connectionId] = (serviceId, publicKey);
        }
    }
}
