using System.Text;

namespace Catalog.ModuleIpc;

/// <summary>
/// The canonical bytes that cross-module envelopes are signed over: UTF-8 of a tag naming the
/// message kind, then each field, one per line.
/// </summary>
public static class CrossModuleCanonical
{
    public static byte[] BuildRegisterModuleRequest(string to, string requestId, string requesterId,
        string requestedAt, string signerPubkey) =>
        Build("register-module-request", to, requestId, requesterId, requestedAt, signerPubkey);

    public static byte[] BuildRegisterModuleResponse(string requesterId, string requestId, string responderId,
        string respondedAt, string responderPubkey) =>
        Build("register-module-response", requesterId, requestId, responderId, respondedAt, responderPubkey);

    public static byte[] BuildOidcConsent(string to, string requestId, string requesterId,
        string requestedAt, string oidcRequestId) =>
        Build("oidc-consent-request", to, requestId, requesterId, requestedAt, oidcRequestId);

    private static byte[] Build(string tag, params string[] fields) =>
        Encoding.UTF8.GetBytes(tag + "\n" + string.Join("\n", fields));
}
