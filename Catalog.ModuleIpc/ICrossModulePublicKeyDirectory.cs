namespace Catalog.ModuleIpc;

/// <summary>
/// Indirection for signed-envelope verification: the
/// <see cref="ModuleHubClient"/> reads from whatever
/// <see cref="ICrossModulePublicKeyDirectory"/> it was constructed with, so
/// tests can inject an isolated directory instead of sharing process-global state.
/// Entries are keyed by connectionId rather than serviceId.
/// </summary>
public interface ICrossModulePublicKeyDirectory
{
    /// <summary>Get the pubkey bound to a given sender connectionId. Returns
    /// null if no binding has been
    /// established — caller should refuse the envelope.</summary>
    byte[]? Get(string connectionId, string serviceId);

    /// <summary>Set / overwrite a (connectionId → (serviceId, pubkey))
    /// binding. The register-module signed-request
    /// handshake is the writer (binds the connectionId to the
    /// peer's pubkey for the wire lifetime).</summary>
    void Set(string connectionId, string serviceId, byte[] publicKey);
}
