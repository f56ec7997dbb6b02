namespace DashboardService;

/// <summary>
/// Configuration for API endpoints based on build mode.
/// In dev mode: uses the local dev domain
/// In prod mode: uses the datacenter-specific domain
/// </summary>
public class ApiSettings
{
    private const string DevDomain = "localhost.dashboard-api.example";
    private const string ProdDomain = "dashboard-api.example";
    private const string DefaultDatacenter = "nl";

    /// <summary>When set, replaces https://{domain} in the URLs below (a central API on this machine).</summary>
    public const string ApiUrlEnvVar = "CATALOG_DASHBOARD_API_URL";

    public bool DevMode { get; }

    public ApiSettings(bool devMode)
    {
        DevMode = devMode;
    }

    /// <summary>
    /// Gets the appropriate API domain based on build mode.
    /// </summary>
    public string GetDomain(string? datacenterCode = null)
    {
        if (DevMode)
            return DevDomain;

        // Use datacenter code if provided, otherwise default
        if (!string.IsNullOrEmpty(datacenterCode))
            return $"{datacenterCode}.dashboard-api.example";

        return "nl.dashboard-api.example";
    }

    private string GetBaseUrl() =>
        Environment.GetEnvironmentVariable(ApiUrlEnvVar)?.TrimEnd('/') is { Length: > 0 } url ? url : $"https://{GetDomain()}";

    /// <summary>
    /// Gets the full login URL for the desktop login flow.
    /// </summary>
    public string GetLoginUrl()
    {
        return $"{GetBaseUrl()}/auth/desktop/login";
    }

    /// <summary>
    /// Gets the CID login URL for the desktop login flow.
    /// </summary>
    public string GetCidLoginUrl()
    {
        return $"{GetBaseUrl()}/auth/desktop/cid-login";
    }

    /// <summary>
    /// Gets the URL used to resolve a CID link.
    /// </summary>
    public string GetCidLinkUrl()
    {
        return $"{GetBaseUrl()}/auth/desktop/cid-link";
    }
}
