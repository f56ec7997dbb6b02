/*
 * Holds the fixed OIDC client identity used by the CID login and resolves its client secret. The
 * secret comes from the environment variable, and the built-in development value is used only when
 * DevMode is set.
 */
namespace DashboardService.CidAuth;

/// <summary>
/// Settings for driving the Catalog ID's OIDC authorization-code flow from a headless terminal.
/// The client secret never belongs in source or settings JSON: it is read from an environment
/// variable, with a dev-mode fallback (Development environment only — the fallback value exists
/// precisely because it is not a secret in that configuration).
/// </summary>
public sealed class CidOidcOptions
{
    public const string ClientId = "catalog-desktop-client";

    /// <summary>Must byte-for-byte match a redirect URI configured on the client in identitydb.</summary>
    public const string RedirectUri = "http://127.0.0.1:53682/oidc/callback";

    public const string Scope = "openid profile";

    /// <summary>
    /// Read on every GetClientSecret call, so changing the variable takes effect on the next login
    /// or refresh.
    /// </summary>
    public const string ClientSecretEnvVar = "CATALOG_DESKTOP_OIDC_CLIENT_SECRET";

    private const string DevClientSecret = "<dev-client-secret>";

    public bool DevMode { get; }

    public CidOidcOptions(bool devMode) => DevMode = devMode;

    public string? GetClientSecret()
    {
        var envSecret = Environment.GetEnvironmentVariable(ClientSecretEnvVar);
        if (!String.IsNullOrEmpty(envSecret))
            return envSecret;
        // An empty variable counts as unset; outside DevMode the result is null, which fails a
        // login with "config" and makes a refresh return false.
        return DevMode ? DevClientSecret : null;
    }
}
