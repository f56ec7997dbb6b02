/*
 * Declares the consent broker contract and its result record, so that the login service can
 * request browser consent without depending on a hub connection. Approved, Code and State describe
 * success, and Reason is set only on refusal.
 */
namespace DashboardService.CidAuth;

/// <summary>
/// Result of one oidc-consent exchange with the local Catalog ID module. On success the browser
/// has already authenticated and approved the request, and the authorization <c>code</c> and
/// <c>state</c> are returned; <c>Reason</c> carries a stable machine code otherwise
/// (<c>user-declined</c>, <c>cid-locked</c>, <c>no-active-identity</c>, <c>consent-timeout</c>,
/// <c>timeout</c>, <c>dashboard-not-connected</c>, <c>target-not-registered</c>,
/// <c>browser-not-ready</c>).
/// </summary>
public sealed record CidConsentResult(bool Approved, string? Code, string? State, string? Reason);

/// <summary>
/// Seam for the desktop service's module-hub side: deliver an oidc-consent request to the local
/// Catalog ID peer and receive the outcome. The seam keeps the login orchestration testable
/// without a live dashboard connection.
/// </summary>
public interface ICidConsentBroker
{
    /// <summary>
    /// Should report failures through a result with a Reason and not throw; the login service
    /// catches no exception around this call.
    /// </summary>
    Task<CidConsentResult> RequestConsentAsync(string oidcRequestId, CancellationToken ct);
}
