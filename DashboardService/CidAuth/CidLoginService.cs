/*
 * Runs the CID sign-in and refresh flows and turns every outcome into a CidLoginResult with a
 * stable code. LoginWithCidAsync locates the module, starts an authorization with PKCE, waits for
 * the consent broker to return a code, redeems it at the OIDC token endpoint and hands the
 * id_token to ExchangeAtLegacyAsync. That exchange is shared with LinkAsync and TryRefreshAsync.
 * It upserts the single stored credential on success and, on a not-linked answer from the initial
 * login, parks the tokens in the link cache for LinkAsync. Helper steps throw CidFlowException;
 * the public methods convert it into a failed result.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Catalog.Api;
using DashboardService.Data;
using Microsoft.EntityFrameworkCore;

namespace DashboardService.CidAuth;

/// <summary>
/// Headless OIDC login through a local Catalog ID: locate the module, build an authorization URL,
/// park it in the pending-login slot, and ask the browser tab to run its own authorize → consent →
/// token handshake (all cookie-authenticated, so it can never hang on an interactive navigation);
/// the resulting code comes back over the dashboard connection. Exchange the id_token at the legacy
/// CID endpoints, read the outcome, and persist the credential exactly like the password login does.
/// </summary>
public class CidLoginService
{
    private readonly DashboardDbContext _db;
    private readonly HttpClient _http;
    private readonly ICidServerLocator _locator;
    private readonly ICidConsentBroker _consent;
    private readonly ApiSettings _apiSettings;
    private readonly CidOidcOptions _options;
    /// <summary>
    /// Holds the id_token and OIDC refresh token of a login the backend reported as not linked, so
    /// that LinkAsync can submit them; it is emptied after any successful exchange.
    /// </summary>
    private readonly CidLinkTokenCache _linkCache;
    private readonly ILogger<CidLoginService> _logger;

    public CidLoginService(
        DashboardDbContext db,
        HttpClient http,
        ICidServerLocator locator,
        ICidConsentBroker consent,
        ApiSettings apiSettings,
        CidOidcOptions options,
        CidLinkTokenCache linkCache,
        ILogger<CidLoginService> logger)
    {
        _db = db;
        _http = http;
        _locator = locator;
        _consent = consent;
        _apiSettings = apiSettings;
        _options = options;
        _linkCache = linkCache;
        _logger = logger;
    }

    /// <summary>Full cold or warm-start login. The caller serialises concurrent attempts.</summary>
    public async Task<CidLoginResult> LoginWithCidAsync(CancellationToken ct)
    {
        // A missing secret fails with code "config" before any module lookup or network call.
        var clientSecret = _options.GetClientSecret();
        if (clientSecret is null)
            return Fail("OIDC client secret is not configured — set " + CidOidcOptions.ClientSecretEnvVar,
                code: "config");

        string cidBase;
        try
        {
            // Any locator failure other than the caller's own cancellation becomes
            // "cid-module-unavailable"; cancellation by ct propagates to the caller.
            cidBase = await _locator.GetCidServerBaseUrlAsync(ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning("CID login: module locate failed — {Message}", ex.Message);
            return Fail("Catalog ID module unavailable: " + ex.Message, code: "cid-module-unavailable");
        }

        // PKCE (S256 only on the local server) + unguessable state/nonce.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The verifier is 32 random bytes in base64url, 43 characters with the padding stripped,
        // and the challenge is the base64url SHA-256 of its ASCII bytes, matching the S256 method
        // sent at authorize.
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // Each of state and nonce is 16 random bytes rendered as 32 lowercase hex characters;
        // state is compared against the consent reply below, while nonce is only sent.
        var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        string oidcRequestId;
        try
        {
            // Yields the request_id taken from the authorize redirect, which is what the broker
            // forwards to the tab.
            oidcRequestId = await StartAuthorizationAsync(cidBase, challenge, state, nonce, ct);
        }
        catch (CidFlowException ex)
        {
            return Fail(ex.Message, code: ex.Code);
        }

        // Blocks until the tab answers or the broker gives up; a non-approval carries a reason
        // code that MapConsentFailure translates.
        var consent = await _consent.RequestConsentAsync(oidcRequestId, ct);
        if (!consent.Approved)
            return MapConsentFailure(consent.Reason);
        // The returned state must equal the value generated above exactly, or the code is never
        // redeemed.
        if (consent.State != state)
            return Fail("Authorization state mismatch — aborting login", code: "state-mismatch");
        if (String.IsNullOrEmpty(consent.Code))
            return Fail("Consent approved but no authorization code returned", code: "no-code");

        OidcTokenResponse tokens;
        try
        {
            // The authorization code is redeemed with the same redirect_uri used at authorize plus
            // the PKCE verifier generated above, so a code issued for another challenge is refused
            // by the server.
            tokens = await TokenGrantAsync(cidBase, new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = consent.Code,
                ["redirect_uri"] = CidOidcOptions.RedirectUri,
                ["client_id"] = CidOidcOptions.ClientId,
                ["client_secret"] = clientSecret,
                ["code_verifier"] = verifier
            }, ct);
        }
        catch (CidFlowException ex)
        {
            return Fail(ex.Message, code: ex.Code);
        }

        // Only this initial login passes stashOnNotLinked true, so a not-linked answer keeps these
        // tokens for a following LinkAsync.
        return await ExchangeAtLegacyAsync(
            _apiSettings.GetCidLoginUrl(),
            body: new { cidToken = tokens.IdToken },
            idToken: tokens.IdToken,
            oidcRefreshToken: tokens.RefreshToken,
            stashOnNotLinked: true,
            ct);
    }

    /// <summary>Submit the user's email/username + password to link the pending Catalog ID.</summary>
    public async Task<CidLoginResult> LinkAsync(string emailOrUsername, string password, CancellationToken ct)
    {
        // Null means nothing is pending, which is reported as an expired link session.
        var pending = _linkCache.TryGet();
        if (pending is null)
            return Fail("Link session expired — sign in with Catalog ID again", code: "link-token-expired");

        // Sends the stashed id_token together with the user's account credentials;
        // stashOnNotLinked is false, so a repeated not-linked answer leaves the cache as it is.
        return await ExchangeAtLegacyAsync(
            _apiSettings.GetCidLinkUrl(),
            body: new { cidToken = pending.Value.IdToken, emailOrUsername, password },
            idToken: pending.Value.IdToken,
            oidcRefreshToken: pending.Value.RefreshToken,
            stashOnNotLinked: false,
            ct);
    }

    /// <summary>
    /// Background refresh for a CID-typed credential: a fresh OIDC token (cached for the module's
    /// 180s grace, silent otherwise) re-exchanged at the legacy endpoint. Both steps must succeed.
    /// Never refreshes a link-pending credential — that record carries no OIDC refresh token.
    /// </summary>
    public async Task<bool> TryRefreshAsync(Credential credential, CancellationToken ct = default)
    {
        // A credential without an OIDC refresh token cannot be refreshed, for instance one saved
        // when the token response carried none.
        if (String.IsNullOrEmpty(credential.RefreshToken))
            return false;

        var clientSecret = _options.GetClientSecret();
        if (clientSecret is null)
            return false;

        try
        {
            var cidBase = await _locator.GetCidServerBaseUrlAsync(ct);
            // A refresh grant needs no PKCE verifier or redirect_uri, only the client credentials
            // and the stored refresh token.
            var tokens = await TokenGrantAsync(cidBase, new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = credential.RefreshToken,
                ["client_id"] = CidOidcOptions.ClientId,
                ["client_secret"] = clientSecret
            }, ct);

            // The new id_token is exchanged again at the login endpoint; on success
            // ExchangeAtLegacyAsync rewrites the stored credential, including the rotated refresh
            // token.
            var result = await ExchangeAtLegacyAsync(
                _apiSettings.GetCidLoginUrl(),
                body: new { cidToken = tokens.IdToken },
                idToken: tokens.IdToken,
                oidcRefreshToken: tokens.RefreshToken,
                stashOnNotLinked: false,
                ct);
            if (!result.Success)
                _logger.LogWarning("CID refresh: legacy re-exchange failed — {Error}", result.Error);
            // True only when the token grant and the backend exchange both succeeded and the
            // credential was saved.
            return result.Success;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // CidFlowException, locator errors and all others become false; only cancellation
            // requested through ct escapes.
            _logger.LogWarning("CID refresh failed — {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>GET /oidc/authorize with redirect-following off; the request id lives in the Location.</summary>
    private async Task<string> StartAuthorizationAsync(
        string cidBase, string challenge, string state, string nonce, CancellationToken ct)
    {
        // Standard code-flow parameters; the PKCE challenge and state are the values generated by
        // LoginWithCidAsync.
        var query = new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = CidOidcOptions.ClientId,
            ["redirect_uri"] = CidOidcOptions.RedirectUri,
            ["scope"] = CidOidcOptions.Scope,
            ["state"] = state,
            ["nonce"] = nonce,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256"
        };
        // Each value is percent-escaped with EscapeDataString; the keys are plain literals and
        // need no escaping.
        var url = cidBase + "/oidc/authorize?" +
                  String.Join("&", query.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));

        HttpResponseMessage response;
        try
        {
            // A timeout raised by HttpClient arrives as an OperationCanceledException while ct is
            // still live, which the second catch separates from a real cancellation.
            response = await _http.GetAsync(url, ct);
        }
        catch (HttpRequestException ex)
        {
            throw new CidFlowException("cid-server-unreachable",
                "Could not reach the Catalog ID server: " + ex.Message);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new CidFlowException("cid-server-unreachable",
                "The Catalog ID server did not respond (timeout)");
        }

        var statusCode = (int)response.StatusCode;
        // Only a 3xx status passes: a 302 continues, while a 200 (for example a redirect already
        // followed by the handler) or a 400 fails as "authorize-failed".
        if (statusCode < 300 || statusCode >= 400)
        {
            throw new CidFlowException("authorize-failed",
                $"Authorization request failed ({statusCode})");
        }

        var location = response.Headers.Location ??
            throw new CidFlowException("authorize-failed", "Authorization redirect carried no Location");
        // For an absolute Location, Query already starts with '?'; a relative Location is scanned
        // whole.
        var loc = location.IsAbsoluteUri ? location.Query : location.OriginalString;
        var qIndex = loc.IndexOf('?');
        // "/consent?request_id=ab&x=1" yields "request_id=ab&x=1"; a string without '?' is treated
        // entirely as the query.
        var queryString = qIndex < 0 ? loc.TrimStart('?') : loc[(qIndex + 1)..];
        // Each pair is split on its first '=' only, so an escaped value that itself contains '='
        // stays intact; the first request_id pair wins.
        var requestId = queryString.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2 && p[0] == "request_id")
            .Select(p => Uri.UnescapeDataString(p[1]))
            .FirstOrDefault();
        return requestId ?? throw new CidFlowException("authorize-failed",
            "Authorization redirect carried no request_id");
    }

    private async Task<OidcTokenResponse> TokenGrantAsync(
        string cidBase, Dictionary<string, string> form, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // The grant is sent form-encoded, which the OIDC token endpoint expects, not as JSON.
            response = await _http.PostAsync(cidBase + "/oidc/token", new FormUrlEncodedContent(form), ct);
        }
        catch (HttpRequestException ex)
        {
            throw new CidFlowException("cid-server-unreachable",
                "Could not reach the Catalog ID server: " + ex.Message);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new CidFlowException("cid-server-unreachable",
                "The Catalog ID server did not respond (timeout)");
        }

        // The body is read before the status check so that a failed grant can be logged with its
        // content.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            // Only the first 300 characters of the error body reach the log.
            _logger.LogWarning("CID token grant failed: {Status} {Body}", (int)response.StatusCode, Truncate(body));
            throw new CidFlowException("token-exchange-failed",
                $"Token exchange failed ({(int)response.StatusCode})");
        }

        // Names come from the JsonPropertyName attributes; a null document or an empty id_token
        // both fail as "token-exchange-failed".
        var tokens = JsonSerializer.Deserialize<OidcTokenResponse>(body);
        if (String.IsNullOrEmpty(tokens?.IdToken))
            throw new CidFlowException("token-exchange-failed", "Token response carried no id_token");
        return tokens;
    }

    /// <summary>POST to a legacy CID endpoint; on success persist the credential (idempotent upsert —
    /// both callers upsert blindly today, codified here).</summary>
    private async Task<CidLoginResult> ExchangeAtLegacyAsync(
        string url, object body, string idToken, string? oidcRefreshToken,
        bool stashOnNotLinked, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // Legacy endpoints take JSON, so the anonymous body is serialised with property names
            // as written.
            response = await _http.PostAsJsonAsync(url, body, ct);
        }
        catch (HttpRequestException ex)
        {
            // A network failure here returns a result instead of throwing, so TryRefreshAsync sees
            // it as a false Success.
            return Fail($"Could not connect to server: {ex.Message}", code: "network");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Fail("The server did not respond (timeout)", code: "network");
        }

        var responseBody = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("CID legacy exchange failed: {Status} {Body}", (int)response.StatusCode, Truncate(responseBody));
            // Any non-2xx status is reported as "backend-error"; the body goes only to the log.
            return Fail($"Login failed: {response.StatusCode}", code: "backend-error");
        }

        var login = JsonSerializer.Deserialize<TerminalLoginResponse>(responseBody, CatalogJsonOptions.Default);
        if (login is null)
            return Fail("Invalid server response", code: "bad-response");

        // An error object overrides everything else, and its flags are tested in this order with
        // the first match winning; if WrongEmail and WrongPassword are both set, "wrong-email" is
        // returned.
        if (login.Error is { } error)
        {
            if (error.CidNotLinked == true)
            {
                // Only the initial login stashes; link attempts and refreshes never overwrite a
                // pending link.
                if (stashOnNotLinked)
                    _linkCache.Store(idToken, oidcRefreshToken);
                return Fail("This Catalog ID is not linked to an account yet", code: "cid-not-linked");
            }
            if (error.InvalidCidToken == true)
                return Fail("The Catalog ID token was rejected", code: "invalid-cid-token");
            if (error.CidAlreadyLinked == true)
                return Fail("This Catalog ID is already linked to a different account", code: "cid-already-linked");
            if (error.PersonAlreadyLinked == true)
                return Fail("This account is already linked to another Catalog ID", code: "person-already-linked");
            if (error.CidNotHuman == true)
                return Fail("Organization Catalog IDs cannot be linked to a personal account", code: "cid-not-human");
            if (error.WrongEmail == true)
                return Fail("User not found", code: "wrong-email");
            if (error.WrongPassword == true)
                return Fail("Wrong password", code: "wrong-password");
            if (error.LockedForMinutes != null)
                return Fail($"Account locked for {error.LockedForMinutes} minutes", code: "locked");
            if (error.NotActivated == true)
                return Fail("Account not activated", code: "not-activated");
            if (error.GoTo != null)
                return Fail($"Please login to datacenter {error.GoTo}", code: "goto-datacenter");
            // An error object with none of the known flags set still fails, with code "unknown".
            return Fail("Login failed", code: "unknown");
        }

        // A success response must carry both a user and a non-empty token before anything is
        // persisted.
        if (login.User is null || String.IsNullOrEmpty(login.Token))
            return Fail("Invalid server response", code: "bad-response");

        // A TokenTtl of 3600 gives an expiry one hour after this moment, in UTC.
        var tokenExpiresAt = DateTime.UtcNow.AddSeconds(login.TokenTtl);
        // Only id 1 is known and maps to "nl"; any other id throws ArgumentException out of this
        // method.
        var datacenterCode = GetDatacenterCode(login.User.DatacenterID);
        // Username falls back to Name when the backend sends none.
        var username = login.User.Username ?? login.User.Name;

        // The table is treated as a single row with no filter: the first row is overwritten by
        // whichever user signs in, and a row is added only when the table is empty.
        var credential = await _db.Credentials.FirstOrDefaultAsync(ct);
        if (credential is null)
        {
            credential = new Credential();
            _db.Credentials.Add(credential);
        }
        credential.DatacenterCode = datacenterCode;
        credential.AccessToken = login.Token;
        credential.TokenExpiresAt = tokenExpiresAt;
        credential.UserID = (int)login.User.PersonID;
        // UserID gets PersonID cast to int, while PersonID keeps the value as received.
        credential.PersonID = login.User.PersonID;
        credential.Username = username;
        credential.MailNodeID = login.User.MailNodeID;
        // The stored refresh token is the OIDC one from the CID server; when it is null, later
        // TryRefreshAsync calls return false at once.
        credential.RefreshToken = oidcRefreshToken;
        credential.UpdatedAt = DateTime.UtcNow;

        // The link cache is cleared only after the save completes, so a failed save keeps the
        // pending link tokens.
        await _db.SaveChangesAsync(ct);
        _linkCache.Clear();
        _logger.LogInformation("CID login: {UserName} (person {PersonId}, mailnode {MailNode}, datacenter {Datacenter})",
            username, login.User.PersonID, login.User.MailNodeID, datacenterCode);

        return new CidLoginResult(true, username, datacenterCode);
    }

    /// <summary>
    /// Known reasons map to user-facing codes; timeouts are merged into one code and
    /// transport-level reasons into "cid-module-unavailable"; any other reason is passed through as
    /// its own code, with null becoming "unknown".
    /// </summary>
    private CidLoginResult MapConsentFailure(string? reason) => reason switch
    {
        "user-declined" => Fail("Authorization was declined in the Catalog ID tab", "consent-denied"),
        "cid-locked" => Fail("Unlock your Catalog ID and try again", "cid-locked"),
        "no-active-identity" => Fail("Sign in to your Catalog ID first", "cid-not-signed-in"),
        "consent-timeout" or "timeout" => Fail("Sign-in timed out — try again", "consent-timeout"),
        "browser-not-ready" or "target-not-registered" or "dashboard-not-connected"
            => Fail("The Catalog ID tab is not available", "cid-module-unavailable"),
        _ => Fail("Authorization failed (" + (reason ?? "unknown") + ")", reason ?? "unknown")
    };

    /// <summary>
    /// A failed result never carries a username or datacenter.
    /// </summary>
    private CidLoginResult Fail(string error, string code) =>
        new(false, null, null, error, code);

    private static string GetDatacenterCode(byte datacenterId) => datacenterId switch
    {
        1 => "nl",
        _ => throw new ArgumentException($"Unknown datacenter id: {datacenterId}")
    };

    /// <summary>
    /// Standard base64 made URL-safe: '+' becomes '-', '/' becomes '_', and the trailing '='
    /// padding is removed.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Keeps logged response bodies to at most 300 characters.
    /// </summary>
    private static string Truncate(string s) => s.Length > 300 ? s[..300] : s;

    /// <summary>
    /// Maps the snake_case fields of the token endpoint's JSON reply.
    /// </summary>
    private sealed class OidcTokenResponse
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("id_token")] public string? IdToken { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
    }

    /// <summary>Internal flow failure carrying a stable machine code for the caller.</summary>
    private sealed class CidFlowException : Exception
    {
        /// <summary>
        /// Copied unchanged into the failed CidLoginResult's code by LoginWithCidAsync.
        /// </summary>
        public string Code { get; }
        public CidFlowException(string code, string message) : base(message) => Code = code;
    }
}
