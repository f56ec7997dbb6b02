/*
 * Exercises the dashboard program through its HTTP routes and /ws WebSocket hub. HubFixture starts
 * one dashboard process for the whole class, with a services folder holding manifests for notes
 * and desktop plus a truncated JSON file. Every test shares that process, so tests use their own
 * service ids where state could clash. Most tests connect raw WsClient sockets, often registering
 * as the gui role or as a module serviceId, and pause briefly so that the hub has handled the
 * registration before they act. The module messaging test instead uses ModuleHubClient with
 * Ed25519 identities and a public key directory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Catalog.Dashboard;
using Catalog.ModuleIpc;

namespace DashboardService.Tests;

/// <summary>
/// Class fixture for HubTests. xUnit calls InitializeAsync before the first test and DisposeAsync
/// after the last.
/// </summary>
public sealed class HubFixture : IAsyncLifetime
{
    public string ServicesPath { get; } = Repo.TempDir();
    internal RunningProcess Dashboard { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Both manifests are written without an executable. The rescan test expects notes to
        // report NotInstalled.
        Repo.WriteManifest(ServicesPath, "notes", Repo.FreePort(), executable: null);
        Repo.WriteManifest(ServicesPath, "desktop", Repo.FreePort(), executable: null);
        // A truncated manifest that must not stop the dashboard from starting or from listing the
        // other services.
        File.WriteAllText(Path.Combine(ServicesPath, "half-written.json"), "{\"code\":\"half");
        Dashboard = await RunningProcess.StartDashboardAsync(ServicesPath);
    }

    public async Task DisposeAsync() => await Dashboard.DisposeAsync();
}

/// <summary>The GUI, services, deep link, version, status, log and module messaging routes through the running program and its /ws hub.</summary>
public class HubTests(HubFixture fixture) : IClassFixture<HubFixture>
{
    private RunningProcess Dashboard => fixture.Dashboard;

    [Fact]
    public async Task Gui_ReportsItsStateAndGetsShowAndHide()
    {
        // Registering with the gui role makes this socket the shell that receives show and hide.
        await using var gui = await WsClient.ConnectAsync(Dashboard.Port, new { type = "register", role = "gui" });
        await gui.SendAsync(new { type = "gui-state", visible = false, minimized = true, snap = "left", pinned = true });
        // The state message gets no reply, so the test waits before reading the state back. Snap
        // and pinned are sent, but the status route exposes only available, visible and minimized.
        await Task.Delay(300);

        var status = await Dashboard.GetJsonAsync("/api/status");
        Assert.Equal("""{"available":true,"visible":false,"minimized":true}""", status.ToJsonString());

        // A page of another site may neither drive the shell nor join the hub; the dashboard's own page may.
        var foreign = new HttpRequestMessage(HttpMethod.Get, "/api/hide") { Headers = { { "Origin", "https://example.com" } } };
        Assert.Equal(HttpStatusCode.Forbidden, (await Dashboard.Http.SendAsync(foreign)).StatusCode);
        await Assert.ThrowsAsync<WebSocketException>(() => WsClient.ConnectAsync(Dashboard.Port, origin: "https://example.com"));
        // A connection whose Origin is the dashboard's own localhost address must be accepted.
        await using var page = await WsClient.ConnectAsync(Dashboard.Port, origin: $"http://localhost:{Dashboard.Port}");

        // Each route pushes a message of the matching type to the gui socket.
        await Dashboard.Http.GetAsync("/api/show");
        Assert.Equal("show", (string?)(await gui.ReceiveAsync())!["type"]);
        await Dashboard.Http.GetAsync("/api/hide");
        Assert.Equal("hide", (string?)(await gui.ReceiveAsync())!["type"]);
    }

    [Fact]
    public async Task Rescan_ListsServicesWithStatesAndTellsEveryClient()
    {
        await using var web = await WsClient.ConnectAsync(Dashboard.Port);
        // Only notes is expected in the list, so neither the desktop manifest nor the truncated
        // file appears as a service.
        var services = (await Dashboard.GetJsonAsync("/api/services")).AsArray();
        // The rescan answer must carry the same list as /api/services, and every connected client
        // must also get services-updated.
        var rescan = JsonNode.Parse(await (await Dashboard.Http.PostAsync("/api/rescan", null)).Content.ReadAsStringAsync())!;

        var notes = Assert.Single(services)!;
        Assert.Equal("notes", (string?)notes["code"]);
        Assert.Equal("NotInstalled", (string?)notes["state"]);
        Assert.Equal(services.ToJsonString(), rescan["services"]!.ToJsonString());
        Assert.NotNull(await web.ReceiveAsync("services-updated"));
    }

    [Fact]
    public async Task Open_ShowsTheShellAndNavigates_AndNeedsAService()
    {
        await using var gui = await WsClient.ConnectAsync(Dashboard.Port, new { type = "register", role = "gui" });
        await using var web = await WsClient.ConnectAsync(Dashboard.Port);
        // Gives the hub time to register both sockets before the open request.
        await Task.Delay(200);

        // Without the service query the route answers 400. With it, the shell is shown and web
        // clients are told to navigate to that service.
        Assert.Equal(HttpStatusCode.BadRequest, (await Dashboard.Http.GetAsync("/api/open")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Dashboard.Http.GetAsync("/api/open?service=notes")).StatusCode);
        Assert.Equal("show", (string?)(await gui.ReceiveAsync())!["type"]);
        Assert.Equal("notes", (string?)(await web.ReceiveAsync("navigate"))!["service"]);
    }

    [Fact]
    public async Task Version_ComesFromDesktopManifest()
    {
        // The expected version and code come from the desktop manifest that the fixture wrote
        // through Repo.WriteManifest.
        var version = await Dashboard.GetJsonAsync("/api/version");
        Assert.Equal("""{"version":"2.5.0","code":"desktop"}""", version.ToJsonString());
    }

    [Fact]
    public async Task NotifyStatus_BroadcastsAndSendsCriticalAlertsToTheShell()
    {
        await using var gui = await WsClient.ConnectAsync(Dashboard.Port, new { type = "register", role = "gui" });
        await using var web = await WsClient.ConnectAsync(Dashboard.Port);
        await Task.Delay(200);

        // A critical-alert is expected to reach the gui as an alert. Other clients get a
        // service-status broadcast with serviceId, status and message.
        var alert = await Dashboard.Http.PostAsJsonAsync("/api/notify-status",
            new { type = "critical-alert", serviceId = "notes", status = "degraded", message = "disk full" });
        Assert.Equal(HttpStatusCode.OK, alert.StatusCode);
        var shown = (await gui.ReceiveAsync("alert"))!;
        Assert.Equal("disk full", (string?)shown["message"]);
        var status = (await web.ReceiveAsync("service-status"))!;
        Assert.Equal("""{"type":"service-status","serviceId":"notes","status":"degraded","message":"disk full"}""", status.ToJsonString());

        // Malformed JSON and a body without serviceId are both refused with 400.
        var badJson = await Dashboard.Http.PostAsync("/api/notify-status", new StringContent("{", System.Text.Encoding.UTF8, "application/json"));
        var noService = await Dashboard.Http.PostAsJsonAsync("/api/notify-status", new { status = "online" });
        Assert.Equal(HttpStatusCode.BadRequest, badJson.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, noService.StatusCode);
    }

    [Fact]
    public async Task ModuleLogs_LandInTheStore_AreFiltered_AndStreamLive()
    {
        // A unique service name keeps entries from other tests and earlier runs out of this
        // service's log store and log file.
        var service = "logger-" + Guid.NewGuid().ToString("N")[..6];
        // The reader subscribes at warn level, so only the error entry should reach it live.
        await using var reader = await WsClient.ConnectAsync(Dashboard.Port, new { type = "subscribe-logs", service, level = "warn" });
        await using var module = await WsClient.ConnectAsync(Dashboard.Port, new { type = "register", serviceId = service });
        await Task.Delay(200);
        // The info entry names no source, and the store is expected to record module as its
        // source.
        await module.SendAsync(new { type = "log", level = "info", message = "starting" });
        await module.SendAsync(new { type = "log", level = "error", message = "it broke", source = "worker" });

        var live = (await reader.ReceiveAsync("log-entry"))!["entry"]!;
        Assert.Equal("it broke", (string?)live["message"]);
        Assert.Equal("worker", (string?)live["source"]);

        // Three reads of the same store: all entries, the warn filter keeping only the error, and
        // tail=1 keeping only the newest.
        var all = await Dashboard.GetJsonAsync($"/api/logs?service={service}");
        var errors = await Dashboard.GetJsonAsync($"/api/logs?service={service}&level=warn");
        var last = await Dashboard.GetJsonAsync($"/api/logs?service={service}&tail=1");
        Assert.Equal(2, (int)all["count"]!);
        Assert.Equal("module", (string?)all["entries"]![0]!["source"]);
        Assert.Equal("it broke", (string?)Assert.Single(errors["entries"]!.AsArray())!["message"]);
        Assert.Equal("it broke", (string?)Assert.Single(last["entries"]!.AsArray())!["message"]);

        // The log file sits in a logs folder beside the dashboard executable. The test polls up to
        // 50 times at 100 ms (about five seconds) until the file holds the error.
        var file = Path.Combine(Path.GetDirectoryName(Repo.DashboardExe)!, "logs", service, service + ".log");
        for (var i = 0; i < 50 && !(File.Exists(file) && File.ReadAllText(file).Contains("it broke")); i++)
            await Task.Delay(100);
        Assert.Contains("it broke", File.ReadAllText(file));
    }

    [Fact]
    public async Task ModuleHubClients_HandshakeAndExchangeSignedRequests()
    {
        // beta and EchoHandler share this directory, so the handler verifies against the keys that
        // beta's client records. desktop gets an empty directory of its own.
        var directory = new InMemoryCrossModulePublicKeyDirectory();
        await using var desktop = NewClient("desktop", new InMemoryCrossModulePublicKeyDirectory());
        await using var beta = NewClient("beta", directory);
        beta.RegisterHandler(new EchoHandler(directory));
        // Waits up to about five seconds for both clients to connect, then waits a little longer
        // before sending.
        for (var i = 0; i < 50 && !(desktop.IsConnected && beta.IsConnected); i++)
            await Task.Delay(100);
        await Task.Delay(200);

        // The builder receives the request id and timestamp and returns the bytes to sign.
        // EchoHandler rebuilds the same canonical bytes from the request fields, so both sides
        // must pass beta, the requester, the timestamp and the oidcRequestId in the same places.
        var answer = await desktop.SendRequestAsync("beta", "echo",
            (id, at) => CrossModuleCanonical.BuildOidcConsent("beta", id, "desktop", at, "hello"),
            new Dictionary<string, object?> { ["oidcRequestId"] = "hello" });
        Assert.Equal("hello", answer.GetProperty("echo").GetString());

        // A request to an id that nobody registered is expected to fail with
        // target-not-registered, raised through the exception factory given to the client.
        var missing = await Assert.ThrowsAsync<IpcException>(() => desktop.SendRequestAsync("nobody", "echo",
            (id, at) => [], null));
        Assert.Equal("target-not-registered", missing.Code);
    }

    [Fact]
    public async Task Hub_StampsSenders_ForwardsOnlyTheTargetsMatchingResponse_AndReportsDisconnects()
    {
        await using var a = await WsClient.ConnectAsync(Dashboard.Port, new { type = "register", serviceId = "rule-a" });
        await using var c = await WsClient.ConnectAsync(Dashboard.Port, new { type = "register", serviceId = "rule-c" });
        // b is not in a using block, because the test disposes it itself to trigger the disconnect
        // report.
        var b = await WsClient.ConnectAsync(Dashboard.Port, new { type = "register", serviceId = "rule-b" });
        await Task.Delay(200);

        // The sender fields are forged by the client. The hub must overwrite them with the real
        // sender's id and connection.
        await a.SendAsync(new { type = "x-request", to = "rule-b", requestId = "r1", _senderServiceId = "forged", _senderConnectionId = "forged" });
        var request = (await b.ReceiveAsync())!;
        Assert.Equal("rule-a", (string?)request["_senderServiceId"]);
        Assert.NotEqual("forged", (string?)request["_senderConnectionId"]);

        // Only b, the target of r1, may answer it, and only with the matching x-response type. c's
        // reply and b's y-response must be dropped, so the next message a receives is b's approved
        // answer.
        await c.SendAsync(new { type = "x-response", to = "rule-a", requestId = "r1", status = "from-c" });
        await b.SendAsync(new { type = "y-response", to = "rule-a", requestId = "r1", status = "wrong-type" });
        await Task.Delay(200);
        await b.SendAsync(new { type = "x-response", to = "rule-a", requestId = "r1", status = "approved" });
        var response = (await a.ReceiveAsync())!;
        Assert.Equal("approved", (string?)response["status"]);
        Assert.Equal("rule-b", (string?)response["_senderServiceId"]);

        // r2 is left open. When b drops, a expects an unavailable x-response for r2 that gives
        // target-disconnected as the reason.
        await a.SendAsync(new { type = "x-request", to = "rule-b", requestId = "r2" });
        Assert.NotNull(await b.ReceiveAsync());
        await b.DisposeAsync();
        var gone = (await a.ReceiveAsync())!;
        Assert.Equal("""{"type":"x-response","requestId":"r2","status":"unavailable","reason":"target-disconnected"}""", gone.ToJsonString());
    }

    private ModuleHubClient NewClient(string serviceId, ICrossModulePublicKeyDirectory directory)
    {
        // Each client gets a fresh identity file in its own temp folder, and raises IpcException
        // through the factory passed in.
        var log = new CatalogLogger(serviceId);
        var identity = ModuleIdentity.LoadOrCreate(Path.Combine(Repo.TempDir(), "id.bin"), log);
        return new ModuleHubClient(Dashboard.Port, serviceId, identity, directory, log,
            (code, message, _) => new IpcException(code, message), handleInboundRequests: true);
    }

    private sealed class IpcException(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }

    /// <summary>Answers with the request's oidcRequestId once its signature checks out.</summary>
    private sealed class EchoHandler(ICrossModulePublicKeyDirectory directory) : IInboundRequestHandler
    {
        /// <summary>
        /// Mode string that this handler is registered for; the test's request names the same echo
        /// mode.
        /// </summary>
        public string Mode => "echo";

        public Task<InboundResult> HandleAsync(JsonElement request)
        {
            // Reads a string field. GetProperty throws if the field is missing.
            string S(string name) => request.GetProperty(name).GetString()!;
            // The key is looked up by the sender's connection id and the claimed requester id.
            // With no stored key, the request is answered as bad-signature.
            var key = directory.Get(S("_senderConnectionId"), S("requesterId"));
            var signed = key is not null && Ed25519Verifier.Verify(key,
                CrossModuleCanonical.BuildOidcConsent("beta", S("requestId"), S("requesterId"), S("requestedAt"), S("oidcRequestId")),
                Convert.FromBase64String(S("signature")));
            return Task.FromResult(signed
                ? new InboundResult("approved", null, new Dictionary<string, object?> { ["echo"] = S("oidcRequestId") })
                : new InboundResult("unavailable", "bad-signature", null));
        }
    }
}
