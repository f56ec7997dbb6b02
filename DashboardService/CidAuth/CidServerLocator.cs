/*
 * Starts or reuses the "cid" module through the module host and reads the owning-server URL from
 * its /config document, which becomes the base for the /oidc/authorize and /oidc/token calls. Any
 * failure surfaces as an exception, which LoginWithCidAsync reports as "cid-module-unavailable"
 * and TryRefreshAsync as false.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Catalog.Desktop.Discovery;
using DashboardService.ModuleHosting;

namespace DashboardService.CidAuth;

/// <summary>
/// Production locator: start the <c>cid</c> module through the shared registry host (or reuse the
/// already-running instance), then read its <c>/config</c> endpoint for the OIDC base URL. The
/// config's <c>realServerUrl</c> field is used on purpose — that URL identifies the owning
/// (Real) server, which is exactly the server this flow must talk to even from shadow mode.
/// </summary>
public sealed class CidServerLocator : ICidServerLocator
{
    private const string CidServiceId = "cid";

    private readonly string _servicesPath;
    private readonly IModuleHost _moduleHost;
    private readonly HttpClient _http;

    public CidServerLocator(string servicesPath, IModuleHost moduleHost, HttpClient http)
    {
        _servicesPath = servicesPath;
        _moduleHost = moduleHost;
        _http = http;
    }

    public async Task<string> GetCidServerBaseUrlAsync(CancellationToken ct)
    {
        // Resolve runs on the thread pool; the token only stops it from being scheduled
        // and does not interrupt it once it has started.
        var resolved = await Task.Run(
            () => ModuleManifestResolver.Resolve(_servicesPath, CidServiceId),
            ct) ?? throw new InvalidOperationException("Catalog ID module is not installed");
        // The base URL is read only after StartAsync has finished, so it refers to the running
        // instance.
        await _moduleHost.StartAsync(CidServiceId, ct);

        // A non-success status throws HttpRequestException through EnsureSuccessStatusCode.
        var response = await _http.GetAsync($"http://127.0.0.1:{resolved.Manifest.Port}/config", ct);
        response.EnsureSuccessStatusCode();
        var config = await response.Content.ReadFromJsonAsync<RuntimeConfig>(ct)
            ?? throw new InvalidOperationException("Catalog ID module returned an empty config document");
        // A missing or empty realServerUrl is rejected here, so callers always receive a non-empty
        // base URL.
        if (String.IsNullOrEmpty(config.RealServerUrl))
            throw new InvalidOperationException("Catalog ID module reported no owning-server URL");
        return config.RealServerUrl;
    }

    /// <summary>Only the field the desktop needs; the rest of the config document is ignored.</summary>
    private sealed record RuntimeConfig([property: JsonPropertyName("realServerUrl")] string? RealServerUrl);
}
