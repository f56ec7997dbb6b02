// Stand-in for the Catalog ID module (a sign-in service, not rebuilt). It serves /config, the
// OIDC authorize endpoint (302 to /consent?request_id=…) and token endpoint (authorization code
// with PKCE S256, or a refresh token), and joins the dashboard hub as "cid" through the project's
// ModuleHubClient, where it approves the desktop's signed oidc-consent requests for its one
// signed-in identity. Started by the module host with --port=N [--dev].
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Catalog.Dashboard;
using Catalog.ModuleIpc;

const string SignedInSubject = "cid-user-1";

var port = args.FirstOrDefault(a => a.StartsWith("--port="))?["--port=".Length..] ?? "61510";
var dashboardPort = int.TryParse(Environment.GetEnvironmentVariable("CATALOG_DASHBOARD_PORT"), out var p) ? p
    : args.Contains("--dev") ? 61501 : 61001;
var baseUrl = $"http://127.0.0.1:{port}";
var authorizations = new ConcurrentDictionary<string, Authorization>();   // request_id → authorize parameters
var codes = new ConcurrentDictionary<string, Authorization>();            // code → its authorization
var refreshTokens = new ConcurrentDictionary<string, string>();           // refresh token → subject

var log = new CatalogLogger("cid");
var peers = new InMemoryCrossModulePublicKeyDirectory();
var hub = new ModuleHubClient(dashboardPort, "cid",
    ModuleIdentity.LoadOrCreate(Path.Combine(AppContext.BaseDirectory, "cid-module-id.bin"), log),
    peers, log, (code, message, _) => new InvalidOperationException($"{code}: {message}"),
    handleInboundRequests: true);
hub.RegisterHandler(new ConsentHandler(peers, authorizations, codes));

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(baseUrl);
var app = builder.Build();

app.MapGet("/config", () => Results.Ok(new { realServerUrl = baseUrl }));

app.MapGet("/oidc/authorize", (HttpRequest request) =>
{
    var q = request.Query;
    if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"])
        || string.IsNullOrEmpty(q["client_id"]) || string.IsNullOrEmpty(q["redirect_uri"]))
        return Results.BadRequest(new { error = "invalid_request" });
    var requestId = NewToken();
    authorizations[requestId] = new Authorization(q["client_id"]!, q["redirect_uri"]!, q["state"].ToString(), q["code_challenge"]!);
    return Results.Redirect($"/consent?request_id={requestId}");
});

app.MapPost("/oidc/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string subject;
    if (form["grant_type"] == "authorization_code")
    {
        if (!codes.TryRemove(form["code"].ToString(), out var auth) || auth.ClientId != form["client_id"]
            || auth.RedirectUri != form["redirect_uri"]
            || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) != auth.Challenge)
            return Results.BadRequest(new { error = "invalid_grant" });
        subject = SignedInSubject;
    }
    else if (form["grant_type"] == "refresh_token")
    {
        if (!refreshTokens.TryRemove(form["refresh_token"].ToString(), out subject!))
            return Results.BadRequest(new { error = "invalid_grant" });
    }
    else
    {
        return Results.BadRequest(new { error = "unsupported_grant_type" });
    }

    var refreshToken = NewToken();
    refreshTokens[refreshToken] = subject;
    // Id token here is the bare base64url payload with no header or signature, unlike OpenID
    // Connect, which specifies a signed JWT of three dot-separated parts.
    var idToken = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { sub = subject, iss = baseUrl }));
    return Results.Json(new { access_token = NewToken(), id_token = idToken, refresh_token = refreshToken, token_type = "Bearer", expires_in = 3600 });
});

Console.WriteLine($"READY:{port}");
app.Run();
await hub.DisposeAsync();

static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(24));

static string Base64Url(byte[] bytes) =>
    Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

record Authorization(string ClientId, string RedirectUri, string State, string Challenge);

/// <summary>Approves an oidc-consent request whose signature verifies against the sender's registered key.</summary>
sealed class ConsentHandler(
    ICrossModulePublicKeyDirectory peers,
    ConcurrentDictionary<string, Authorization> authorizations,
    ConcurrentDictionary<string, Authorization> codes) : IInboundRequestHandler
{
    public string Mode => "oidc-consent";

    public Task<InboundResult> HandleAsync(JsonElement request)
    {
        string S(string name) =>
            request.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

        var key = peers.Get(S("_senderConnectionId"), S("requesterId"));
        if (key is null)
            return Task.FromResult(new InboundResult("unavailable", "sender-not-registered", null));
        byte[] signature;
        try { signature = Convert.FromBase64String(S("signature")); }
        catch (FormatException) { signature = []; }
        var canonical = CrossModuleCanonical.BuildOidcConsent("cid", S("requestId"), S("requesterId"), S("requestedAt"), S("oidcRequestId"));
        if (!Ed25519Verifier.Verify(key, canonical, signature))
            return Task.FromResult(new InboundResult("unavailable", "bad-signature", null));
        if (!authorizations.TryRemove(S("oidcRequestId"), out var auth))
            return Task.FromResult(new InboundResult("unavailable", "unknown-request", null));

        var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        codes[code] = auth;
        return Task.FromResult(new InboundResult("approved", null,
            new Dictionary<string, object?> { ["code"] = code, ["state"] = auth.State }));
    }
}
