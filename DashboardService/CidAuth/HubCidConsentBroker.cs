/*
 * Delivers the login's oidc-consent request to the "cid" peer over the module hub and turns the
 * reply into a CidConsentResult. A successful reply yields approval with the code and state it
 * carries. A HubConsentException yields a refusal carrying the exception's code. The hub client is
 * created once, on first request, and it is disposed only if it was ever created. While the
 * dashboard is not connected yet, the request is retried on a fixed delay before the failure is
 * returned.
 */
using Catalog.Dashboard;
using Catalog.ModuleIpc;

namespace DashboardService.CidAuth;

/// <summary>
/// Production consent broker: installs a dedicated <see cref="ModuleHubClient"/> and round-trips an
/// oidc-consent request with the local Catalog ID module through the dashboard connection. The
/// client is built lazily on first use — the identity key and the connection are both runtime
/// concerns, but nothing should touch either until a CID login is actually attempted.
/// Requests retry briefly while the dashboard connection is not yet established, up to the client's
/// own connect wait: during a cold start the tab may need its self-launch to finish first.
/// </summary>
public sealed class HubCidConsentBroker : ICidConsentBroker, IAsyncDisposable
{
    /// <summary>
    /// This service's peer id in the module hub. Identitydb lists OIDC clients by redirect URIs,
    /// not service ids, so the terminal needs no new database entry — only hub participation.
    /// </summary>
    public const string LocalServiceId = "desktop";

    private const string CidPeer = "cid";

    /// <summary>How long to wait for the user to answer the consent request.</summary>
    private static readonly TimeSpan ConsentTimeout = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan ConnectRetryDelay = TimeSpan.FromMilliseconds(500);

    /// <summary>Retry attempts on dashboard-not-connected — spans the client's 10s connect wait.</summary>
    private const int ConnectRetries = 20;

    /// <summary>
    /// Lazy's default thread-safe mode ensures that concurrent first calls still build just one
    /// client.
    /// </summary>
    private readonly Lazy<ModuleHubClient> _client;

    public HubCidConsentBroker(int dashboardPort, string identityPath, CatalogLogger log)
    {
        // Loading or creating the module identity at identityPath happens inside this factory, so
        // it first runs on the first consent request.
        _client = new Lazy<ModuleHubClient>(() => new ModuleHubClient(
            dashboardPort,
            LocalServiceId,
            ModuleIdentity.LoadOrCreate(identityPath, log),
            new InMemoryCrossModulePublicKeyDirectory(),
            log,
            // A lost consenter connection mid-request must surface as a broker failure
            // carrying its reason code, not as the client's generic exception.
            exceptionFactory: (code, message, _) => new HubConsentException(code, message),
            handleInboundRequests: false));
    }

    public async Task<CidConsentResult> RequestConsentAsync(string oidcRequestId, CancellationToken ct)
    {
        // Attempts 0 to 19 each wait 500 ms on dashboard-not-connected, 20 waits or about 10 s in
        // all; the 21st failure falls through to the general catch and is returned as that reason.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var result = await _client.Value.SendRequestAsync(
                    CidPeer,
                    "oidc-consent",
                    (requestId, requestedAt) => CrossModuleCanonical.BuildOidcConsent(
                        CidPeer, requestId, LocalServiceId, requestedAt, oidcRequestId),
                    new Dictionary<string, object?>
                    {
                        ["oidcRequestId"] = oidcRequestId,
                        ["requiresUserInteraction"] = true
                    },
                    ct,
                    timeout: ConsentTimeout);
                // Any reply that does not throw counts as approval; code or state may still be
                // null, and LoginWithCidAsync checks both.
                return new CidConsentResult(
                    Approved: true,
                    Code: TryGetString(result, "code"),
                    State: TryGetString(result, "state"),
                    Reason: null);
            }
            catch (HubConsentException ex) when (ex.Code == "dashboard-not-connected"
                                                 && attempt < ConnectRetries)
            {
                // Passing ct to the delay means a cancellation during the wait throws instead of
                // being reported as a reason.
                await Task.Delay(ConnectRetryDelay, ct);
            }
            catch (HubConsentException ex)
            {
                // The exception's code becomes Reason, which the login service maps to its own
                // failure codes.
                return new CidConsentResult(Approved: false, Code: null, State: null, Reason: ex.Code);
            }
        }
    }

    /// <summary>
    /// Returns null when the field is absent or is not a JSON string, for example a number.
    /// </summary>
    private static string? TryGetString(System.Text.Json.JsonElement obj, string field) =>
        obj.TryGetProperty(field, out var prop) && prop.ValueKind == System.Text.Json.JsonValueKind.String
            ? prop.GetString()
            : null;

    /// <summary>Deregisters the desktop peer from the dashboard connection (no-op if never used).</summary>
    public ValueTask DisposeAsync() =>
        _client.IsValueCreated ? _client.Value.DisposeAsync() : ValueTask.CompletedTask;
}

/// <summary>Module-IPC failure encoded as the local module's stable reason code.</summary>
public sealed class HubConsentException : Exception
{
    /// <summary>
    /// The module's stable reason code, such as dashboard-not-connected, on which the broker's
    /// retry rule depends.
    /// </summary>
    public string Code { get; }
    public HubConsentException(string code, string message) : base(message) => Code = code;
}
