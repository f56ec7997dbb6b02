/*
 * A fixture starts the central API executable with two user:password accounts, writes a cid module
 * manifest, and starts the dashboard with the API address in its environment. Each test class gets
 * its own fixture instance, shared by that class's tests. SignInTests exercises password sign-in,
 * the status endpoint, error replies and sign-out. It also covers the Catalog ID flow, where an
 * unlinked ID is refused until it is linked with account credentials. TokenRefreshTests links an
 * ID, shortens the stored token's expiry through DashboardCredentialReader, then builds
 * AuthService in-process against the dev database and checks that GetAccessTokenAsync writes a
 * fresh token back.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Catalog.Api;
using Catalog.Dashboard;
using Catalog.DatabaseSetup;
using DashboardService.CidAuth;
using DashboardService.Data;
using DashboardService.ModuleHosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

namespace DashboardService.Tests;

/// <summary>A fresh central API stand-in, a services.d with the cid module, and the program joined to both.</summary>
public sealed class SignInFixture : IAsyncLifetime
{
    public string ServicesPath { get; } = Repo.TempDir();
    internal RunningProcess CentralApi { get; private set; } = null!;
    internal RunningProcess Dashboard { get; private set; } = null!;
    public string ApiUrl => $"http://127.0.0.1:{CentralApi.Port}";

    public async Task InitializeAsync()
    {
        // Each --user argument adds one name:password account; StartAsync puts --port ahead of
        // them.
        CentralApi = await RunningProcess.StartAsync(Repo.CentralApiExe, Repo.FreePort(), ["--user=alice:secret1", "--user=bob:secret2"]);
        Repo.WriteManifest(ServicesPath, "cid", Repo.FreePort(), Repo.CidModuleExe);
        // The dashboard learns the central API address only through the variable named by
        // ApiSettings.ApiUrlEnvVar.
        Dashboard = await RunningProcess.StartDashboardAsync(ServicesPath,
            new Dictionary<string, string> { [ApiSettings.ApiUrlEnvVar] = ApiUrl });
    }

    public async Task DisposeAsync()
    {
        // Each disposal kills its process tree if it is still running.
        await Dashboard.DisposeAsync();
        await CentralApi.DisposeAsync();
    }

    /// <summary>
    /// Without a body this sends an empty POST; otherwise the object is serialized as JSON. The
    /// reply is parsed as JSON for any status, so a non-JSON reply throws here.
    /// </summary>
    internal async Task<(HttpStatusCode Status, JsonNode Body)> PostAsync(string path, object? body = null)
    {
        var response = body is null ? await Dashboard.Http.PostAsync(path, null) : await Dashboard.Http.PostAsJsonAsync(path, body);
        return (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync())!);
    }
}

/// <summary>Password and Catalog ID sign-in through the running program and the stand-ins.</summary>
public class SignInTests(SignInFixture fixture) : IClassFixture<SignInFixture>
{
    [Fact]
    public async Task PasswordSignIn_StoresTheCredential_RefusesBadInput_AndSignsOut()
    {
        var ok = await fixture.PostAsync("/api/auth/login", new { username = "alice", password = "secret1" });
        // This is an exact string comparison, so property order and the nl datacenter are part of
        // the contract.
        Assert.Equal("""{"success":true,"userName":"alice","datacenter":"nl"}""", ok.Body.ToJsonString());
        Assert.Equal("""{"authenticated":true,"userName":"alice","datacenter":"nl"}""",
            (await fixture.Dashboard.GetJsonAsync("/api/auth/status")).ToJsonString());

        var wrongPassword = await fixture.PostAsync("/api/auth/login", new { username = "alice", password = "nope" });
        var unknownUser = await fixture.PostAsync("/api/auth/login", new { username = "carol", password = "secret1" });
        var empty = await fixture.PostAsync("/api/auth/login", new { username = "", password = "" });
        Assert.Equal((HttpStatusCode.Unauthorized, "Wrong password"), (wrongPassword.Status, (string?)wrongPassword.Body["error"]));
        Assert.Equal((HttpStatusCode.Unauthorized, "User not found"), (unknownUser.Status, (string?)unknownUser.Body["error"]));
        // Empty fields are rejected as a bad request before any account check, unlike the two 401
        // cases above.
        Assert.Equal(HttpStatusCode.BadRequest, empty.Status);

        // The logout reply is not checked; the status endpoint is what must change.
        await fixture.PostAsync("/api/auth/logout");
        Assert.False((bool)(await fixture.Dashboard.GetJsonAsync("/api/auth/status"))["authenticated"]!);
    }

    [Fact]
    public async Task CatalogIdSignIn_AsksToLinkANewId_ThenSignsInAtOnce()
    {
        var first = await fixture.PostAsync("/api/auth/cid-login");
        // An ID with no linked account is refused with the machine-readable errorCode rather than
        // signed in.
        Assert.Equal((HttpStatusCode.Unauthorized, "cid-not-linked"), (first.Status, (string?)first.Body["errorCode"]));

        // Linking takes central API account credentials, and a wrong password comes back as an
        // errorCode.
        var wrongLink = await fixture.PostAsync("/api/auth/cid-link", new { username = "bob", password = "nope" });
        Assert.Equal("wrong-password", (string?)wrongLink.Body["errorCode"]);
        var link = await fixture.PostAsync("/api/auth/cid-link", new { username = "bob", password = "secret2" });
        Assert.Equal("""{"success":true,"userName":"bob","datacenter":"nl"}""", link.Body.ToJsonString());

        // Once linked, cid-login succeeds with no body and signs in as the linked account.
        var again = await fixture.PostAsync("/api/auth/cid-login");
        Assert.Equal((HttpStatusCode.OK, "bob"), (again.Status, (string?)again.Body["userName"]));
        Assert.Equal("bob", (string?)(await fixture.Dashboard.GetJsonAsync("/api/auth/status"))["userName"]);
    }
}

/// <summary>Token refresh and the library's credential reader: the stored Catalog ID credential is refreshed.</summary>
public class TokenRefreshTests(SignInFixture fixture) : IClassFixture<SignInFixture>
{
    [Fact]
    public async Task GetAccessToken_RefreshesAnExpiringCatalogIdCredential()
    {
        // The same unlinked-login-then-link sequence is used only to leave a stored Catalog ID
        // credential; the replies are not checked.
        await fixture.PostAsync("/api/auth/cid-login");
        await fixture.PostAsync("/api/auth/cid-link", new { username = "alice", password = "secret1" });
        var reader = new DashboardCredentialReader(devMode: true);
        var before = (await reader.GetCredentialAsync())!;
        Assert.Equal("alice", before.UserName);
        // This moves the stored expiry to 20 seconds from now, and the assertions below expect
        // GetAccessTokenAsync to refresh a credential this close to expiring.
        await reader.UpdateFieldAsync("tokenexpiresat", DateTime.UtcNow.AddSeconds(20));
        // A field name that is not a plain column name is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => reader.UpdateFieldAsync("tokenexpiresat = null; --", null));

        // This sets the same variable in this test process that the fixture gave the dashboard,
        // pointing at the fixture's central API.
        Environment.SetEnvironmentVariable(ApiSettings.ApiUrlEnvVar, fixture.ApiUrl);
        // The context targets the catalog_dashboard_dev database, and the reader sees the
        // refreshed token afterwards through the same store.
        await using var db = new DashboardDbContext(new DbContextOptionsBuilder<DashboardDbContext>()
            .UseNpgsql(DatabaseInitializer.BuildConnectionString("catalog_dashboard_dev")).Options);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var settings = new ApiSettings(devMode: true);
        var moduleHost = new ModuleHost(new ModuleHostOptions { ServicesPath = fixture.ServicesPath, DevMode = true }, new DashboardWebSocketHub());
        // The Catalog ID services are wired by hand here. The locator reads the fixture's services
        // directory, and the consent broker points at the running dashboard's port with an
        // identity file in a fresh temporary directory.
        var cidLogin = new CidLoginService(db, http, new CidServerLocator(fixture.ServicesPath, moduleHost, http),
            new HubCidConsentBroker(fixture.Dashboard.Port, Path.Combine(Repo.TempDir(), "id.bin"), new CatalogLogger("test")),
            settings, new CidOidcOptions(devMode: true), new CidLinkTokenCache(TimeProvider.System), NullLogger<CidLoginService>.Instance);
        var auth = new AuthService(db, http, settings, cidLogin, NullLogger<AuthService>.Instance);

        var token = await auth.GetAccessTokenAsync();

        var after = (await reader.GetCredentialAsync())!;
        Assert.NotNull(token);
        Assert.NotEqual(before.AccessToken, token);
        Assert.Equal(token, after.AccessToken);
        // The new token must be stored and must expire more than 50 minutes ahead, far beyond the
        // 20 seconds set before.
        Assert.True(after.TokenExpiresAt > DateTime.UtcNow.AddMinutes(50));
    }
}
