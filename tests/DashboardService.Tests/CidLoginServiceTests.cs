/*
 * Drives CidLoginService through its failure paths using in-process fakes. FakeHandler answers
 * every HTTP call, records each request path and keeps the state query value of the authorize
 * call. FakeBroker returns a chosen consent, and FakeLocator either yields a server URL or throws.
 * Each test builds a fresh service through NewService and reads the ErrorCode of the result. The
 * last test wraps the same handler in AuthService to check the messages of the password sign-in.
 * The API URL reaches the settings through a process environment variable, which is set before
 * each sign-in call.
 */
using System.Net;
using System.Text;
using Catalog.DatabaseSetup;
using DashboardService.CidAuth;
using DashboardService.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace DashboardService.Tests;

/// <summary>The failure branches of the Catalog ID sign-in and of the password sign-in's answers.</summary>
public class CidLoginServiceTests
{
    /// <summary>
    /// Base URL written into the ApiSettings environment variable. No real server answers it,
    /// because every request goes to FakeHandler.
    /// </summary>
    private const string Api = "http://api.test";

    /// <summary>
    /// Known refusal reasons map to fixed codes, an unrecognised reason passes through unchanged,
    /// and a missing reason becomes unknown. For example, timeout gives consent-timeout.
    /// </summary>
    [Theory]
    [InlineData("user-declined", "consent-denied")]
    [InlineData("timeout", "consent-timeout")]
    [InlineData("dashboard-not-connected", "cid-module-unavailable")]
    [InlineData("something-new", "something-new")]
    [InlineData(null, "unknown")]
    public async Task RefusedConsent_MapsToAStableCode(string? reason, string code)
    {
        // A refused consent carries no code or state, so only the reason decides the result.
        var result = await LoginAsync(new CidConsentResult(false, null, null, reason));
        Assert.Equal((false, code), (result.Success, result.ErrorCode));
    }

    [Fact]
    public async Task ApprovedConsent_WithAnotherState_IsNotRedeemed()
    {
        var handler = new FakeHandler();
        // Giving the broker a non-null state stops FakeBroker from echoing the real one, so the
        // state that comes back differs from the one sent to authorize.
        var result = await LoginAsync(new CidConsentResult(true, "code", "forged-state", null), handler);
        Assert.Equal("state-mismatch", result.ErrorCode);
        // The code must not be redeemed, so the handler must never have seen a request to the
        // token endpoint.
        Assert.DoesNotContain(handler.Paths, p => p.EndsWith("/oidc/token"));
    }

    [Fact]
    public async Task UnreachableModule_FailsBeforeAuthorize()
    {
        // FakeLocator throws here, so the service cannot learn the Catalog ID server address. The
        // expected code is the same one a dashboard-not-connected refusal maps to.
        var result = await LoginAsync(Approved, locatorFails: true);
        Assert.Equal("cid-module-unavailable", result.ErrorCode);
    }

    /// <summary>
    /// An error status and a success without an id token both fail the exchange. The default Token
    /// answer carries id_token and refresh_token, and the second row leaves both out.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}""", "token-exchange-failed")]
    [InlineData(HttpStatusCode.OK, """{"access_token":"a"}""", "token-exchange-failed")]
    public async Task FailedTokenGrant_IsReported(HttpStatusCode status, string body, string code)
    {
        // Only the token answer is replaced; authorize still redirects and the later call keeps
        // its default answer.
        var handler = new FakeHandler { Token = (status, body) };
        Assert.Equal(code, (await LoginAsync(Approved, handler)).ErrorCode);
    }

    /// <summary>
    /// The token step succeeds with the default answer, so these rows vary only the answer at every
    /// other path. The flags inside error choose the code: cidAlreadyLinked is expected to win even
    /// with wrongEmail set, an empty error gives unknown, and a body with neither error nor the
    /// expected fields gives bad-response.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadGateway, "{}", "backend-error")]
    [InlineData(HttpStatusCode.OK, """{"error":{"invalidCidToken":true}}""", "invalid-cid-token")]
    [InlineData(HttpStatusCode.OK, """{"error":{"cidAlreadyLinked":true,"wrongEmail":true}}""", "cid-already-linked")]
    [InlineData(HttpStatusCode.OK, """{"error":{"goTo":2}}""", "goto-datacenter")]
    [InlineData(HttpStatusCode.OK, """{"error":{}}""", "unknown")]
    [InlineData(HttpStatusCode.OK, """{"token":"t"}""", "bad-response")]
    public async Task FailedExchange_IsReported(HttpStatusCode status, string body, string code)
    {
        var handler = new FakeHandler { Legacy = (status, body) };
        Assert.Equal(code, (await LoginAsync(Approved, handler)).ErrorCode);
    }

    [Fact]
    public async Task Link_WithoutAPendingNotLinkedLogin_HasExpired()
    {
        // Nothing has called LoginWithCidAsync on this fresh service, so its new link token cache
        // holds no pending login and linking reports an expired token.
        var service = NewService(new FakeHandler(), Approved, locatorFails: false, out _);
        Assert.Equal("link-token-expired", (await service.LinkAsync("alice", "secret1", CancellationToken.None)).ErrorCode);
    }

    /// <summary>
    /// Password sign-in turns the server's error flags into readable messages. For example,
    /// lockedForMinutes 5 becomes Account locked for 5 minutes. The user-only answer of the last
    /// row is expected to give Invalid server response.
    /// </summary>
    [Theory]
    [InlineData("""{"error":{"lockedForMinutes":5}}""", "Account locked for 5 minutes")]
    [InlineData("""{"error":{"notActivated":true}}""", "Account not activated")]
    [InlineData("""{"error":{"goTo":3}}""", "Please login to datacenter 3")]
    [InlineData("""{"user":{"personID":"Big::7","name":"x","datacenterID":1}}""", "Invalid server response")]
    public async Task PasswordSignIn_ReportsTheServersErrorFlags(string body, string error)
    {
        var handler = new FakeHandler { Legacy = (HttpStatusCode.OK, body) };
        var service = NewService(handler, Approved, false, out var db);
        // AuthService gets the same handler, so each of its requests to a path other than the two
        // OIDC ones receives the Legacy answer set above.
        var auth = new AuthService(db, new HttpClient(handler), new ApiSettings(true), service, NullLogger<AuthService>.Instance);
        Environment.SetEnvironmentVariable(ApiSettings.ApiUrlEnvVar, Api);
        var result = await auth.LoginAsync("alice", "secret1");
        Assert.Equal((false, error), (result.Success, result.Error));
    }

    /// <summary>
    /// Approved with a null state, so FakeBroker copies in the state that the authorize call
    /// carried. The state check then passes and the flow reaches the token call and the calls after
    /// it.
    /// </summary>
    private static readonly CidConsentResult Approved = new(true, "code", null, null);

    /// <summary>
    /// Sets the API URL first, then runs one Catalog ID sign-in on a fresh service. Without a
    /// handler it uses the FakeHandler defaults, whose Legacy answer reports cidNotLinked.
    /// </summary>
    private static Task<CidLoginResult> LoginAsync(CidConsentResult consent, FakeHandler? handler = null, bool locatorFails = false)
    {
        Environment.SetEnvironmentVariable(ApiSettings.ApiUrlEnvVar, Api);
        return NewService(handler ?? new FakeHandler(), consent, locatorFails, out _).LoginWithCidAsync(CancellationToken.None);
    }

    private static CidLoginService NewService(FakeHandler handler, CidConsentResult consent, bool locatorFails, out DashboardDbContext db)
    {
        // The context is configured for the local catalog_dashboard_dev PostgreSQL database
        // through the shared connection-string builder.
        db = new DashboardDbContext(new DbContextOptionsBuilder<DashboardDbContext>()
            .UseNpgsql(DatabaseInitializer.BuildConnectionString("catalog_dashboard_dev")).Options);
        // The broker shares the handler so that it can read the state recorded from the authorize
        // request.
        var broker = new FakeBroker(consent, handler);
        return new CidLoginService(db, new HttpClient(handler), new FakeLocator(locatorFails), broker,
            new ApiSettings(true), new CidOidcOptions(true), new CidLinkTokenCache(TimeProvider.System), NullLogger<CidLoginService>.Instance);
    }

    /// <summary>
    /// Stands in for the lookup of the Catalog ID server. It throws when fails is set and otherwise
    /// returns a fixed base URL.
    /// </summary>
    private sealed class FakeLocator(bool fails) : ICidServerLocator
    {
        public Task<string> GetCidServerBaseUrlAsync(CancellationToken ct) =>
            fails ? throw new InvalidOperationException("not installed") : Task.FromResult("http://cid.test");
    }

    /// <summary>Answers with the consent given, echoing the state that the authorize call carried when none is given.</summary>
    private sealed class FakeBroker(CidConsentResult consent, FakeHandler handler) : ICidConsentBroker
    {
        /// <summary>
        /// The with expression makes a copy of the record, so the shared Approved instance is never
        /// changed.
        /// </summary>
        public Task<CidConsentResult> RequestConsentAsync(string oidcRequestId, CancellationToken ct) =>
            Task.FromResult(consent.Approved && consent.State is null ? consent with { State = handler.State } : consent);
    }

    /// <summary>
    /// Fake transport for every HTTP call. Authorize answers 302 with a relative Location carrying
    /// request_id=req-1, the token path returns Token, and every other path returns Legacy.
    /// </summary>
    private sealed class FakeHandler : HttpMessageHandler
    {
        public (HttpStatusCode, string) Token { get; init; } = (HttpStatusCode.OK, """{"id_token":"eyJzdWIiOiJ4In0","refresh_token":"r"}""");
        public (HttpStatusCode, string) Legacy { get; init; } = (HttpStatusCode.OK, """{"error":{"cidNotLinked":true}}""");
        /// <summary>
        /// Path of each request in the order sent, so a test can check which endpoints were
        /// reached.
        /// </summary>
        public List<string> Paths { get; } = [];
        /// <summary>
        /// State query value of the most recent authorize request. It stays null until one is seen.
        /// </summary>
        public string? State { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var uri = request.RequestUri!;
            Paths.Add(uri.AbsolutePath);
            if (uri.AbsolutePath == "/oidc/authorize")
            {
                // Records the state so that FakeBroker can echo it back.
                State = System.Web.HttpUtility.ParseQueryString(uri.Query)["state"];
                var redirect = new HttpResponseMessage(HttpStatusCode.Found);
                redirect.Headers.Location = new Uri("/consent?request_id=req-1", UriKind.Relative);
                return Task.FromResult(redirect);
            }
            var (status, body) = uri.AbsolutePath == "/oidc/token" ? Token : Legacy;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }
}
