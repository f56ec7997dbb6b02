namespace DashboardService.CidAuth;

/// <summary>
/// Seam for finding the local Catalog ID module and reading its OIDC base URL. Starting the
/// module (or self-launching the app) when it is not registered belongs to the implementation;
/// the login orchestration is agnostic. Tests replace this with a fake.
/// </summary>
public interface ICidServerLocator
{
    /// <summary>
    /// The OIDC base URL reported by the local module (<c>http://127.0.0.1:&lt;port&gt;</c>).
    /// Always the Real server — even from a shadow deployment, since the desktop authenticates
    /// to production.
    /// </summary>
    Task<string> GetCidServerBaseUrlAsync(CancellationToken ct);
}
