/*
 * These tests run the real dashboard executable against a temporary services directory of JSON
 * manifests and drive it only through its HTTP API. After each action, WaitForStatesAsync polls
 * /api/services until every listed module code reports the expected state. The first test stops
 * and restarts a module, checking the exact JSON replies and that the module's own port goes
 * quiet. The second test starts a module before the dashboard so that it finds it already running.
 * It also includes a manifest whose executable is absent and one that exits at once, then checks
 * which modules survive a shutdown request.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace DashboardService.Tests;

/// <summary>The module host inside the running program, and its shutdown.</summary>
public class ModuleHostTests
{
    [Fact]
    public async Task Modules_StartAtLaunch_StopAndStartAgain_AndUnknownIsNotFound()
    {
        // Each test gets a fresh directory, so the dashboard only sees the manifests written here.
        var services = Repo.TempDir();
        var cidPort = Repo.FreePort();
        Repo.WriteManifest(services, "cid", cidPort, Repo.CidModuleExe);
        await using var dashboard = await RunningProcess.StartDashboardAsync(services);
        // StartDashboardAsync returns once the dashboard answers HTTP, but its modules may still
        // be starting, so states are polled rather than read once.
        await WaitForStatesAsync(dashboard, ("cid", "Running"));

        var stop = await PostAsync(dashboard, "/api/stop-service?service=cid");
        Assert.Equal("""{"stopped":true,"status":"stopped"}""", stop.ToJsonString());
        // The stop reply already says stopped, so the module's port is expected to refuse or time
        // out by now.
        Assert.False(await AnswersAsync(cidPort));
        await WaitForStatesAsync(dashboard, ("cid", "Stopped"));

        var start = await PostAsync(dashboard, "/api/start-service?service=cid");
        Assert.Equal("""{"success":true,"running":true,"status":"started"}""", start.ToJsonString());
        await WaitForStatesAsync(dashboard, ("cid", "Running"));

        // A code with no manifest gives not-found on start but not-running on stop.
        var unknown = await PostAsync(dashboard, "/api/start-service?service=nope");
        Assert.Equal("not-found", (string?)unknown["status"]);
        Assert.Equal("not-running", (string?)(await PostAsync(dashboard, "/api/stop-service?service=nope"))["status"]);
    }

    [Fact]
    public async Task Launch_AdoptsRunningModules_MarksMissingAndCrashingOnes_AndShutdownStopsOnlyItsOwn()
    {
        var services = Repo.TempDir();
        var adoptedPort = Repo.FreePort();
        var startedPort = Repo.FreePort();
        // This module is launched on the port that the adoptee manifest names before the dashboard
        // exists. It gets its own fresh CATALOG_DASHBOARD_PORT, separate from the one the
        // dashboard under test receives.
        await using var adopted = await RunningProcess.StartAsync(Repo.CidModuleExe, adoptedPort, [],
            new Dictionary<string, string> { ["CATALOG_DASHBOARD_PORT"] = Repo.FreePort().ToString() });
        Repo.WriteManifest(services, "adoptee", adoptedPort, Repo.CidModuleExe);
        Repo.WriteManifest(services, "cid", startedPort, Repo.CidModuleExe);
        // A relative executable path that does not exist is expected to yield NotInstalled, while
        // /bin/false, which starts and exits at once, yields Failed.
        Repo.WriteManifest(services, "ghost", Repo.FreePort(), "missing/module");
        Repo.WriteManifest(services, "crasher", Repo.FreePort(), "/bin/false");
        // Kept in a named variable so it can be awaited on exit below; disposal only kills the
        // process if it is still running.
        var dashboard = await RunningProcess.StartDashboardAsync(services);
        await using var _ = dashboard;

        await WaitForStatesAsync(dashboard, ("adoptee", "Adopted"), ("cid", "Running"), ("ghost", "NotInstalled"), ("crasher", "Failed"));
        // Stopping an adopted module answers adopted, and the final assertion shows the module is
        // left running.
        Assert.Equal("adopted", (string?)(await PostAsync(dashboard, "/api/stop-service?service=adoptee"))["status"]);

        // The same shutdown request is refused when it carries an Origin header, as a browser
        // request would, and accepted without one.
        var fromBrowser = new HttpRequestMessage(HttpMethod.Post, "/api/shutdown") { Headers = { { "Origin", "http://example.test" } } };
        Assert.Equal(HttpStatusCode.Forbidden, (await dashboard.Http.SendAsync(fromBrowser)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await dashboard.Http.PostAsync("/api/shutdown", null)).StatusCode);

        // This throws a TimeoutException if the dashboard has not exited within 30 seconds of
        // accepting the shutdown.
        await dashboard.WaitForExitAsync(TimeSpan.FromSeconds(30));
        Assert.False(await AnswersAsync(startedPort));
        Assert.True(await AnswersAsync(adoptedPort));
    }

    /// <summary>
    /// The reply body is parsed as JSON whatever the status code, so error replies can be inspected
    /// too.
    /// </summary>
    private static async Task<JsonNode> PostAsync(RunningProcess dashboard, string path) =>
        JsonNode.Parse(await (await dashboard.Http.PostAsync(path, null)).Content.ReadAsStringAsync())!;

    /// <summary>
    /// This issues a GET to /config, the default status endpoint that WriteManifest puts in every
    /// manifest. A refused connection or the 2-second timeout both count as not answering.
    /// </summary>
    private static async Task<bool> AnswersAsync(int port)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        try { return (await http.GetAsync($"http://127.0.0.1:{port}/config")).IsSuccessStatusCode; }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The poll runs up to 120 times, 250 ms apart, which is about 30 seconds plus request time.
    /// Seen uses Single, so a code that is missing or listed twice throws, and a missing state
    /// reads as an empty string.
    /// </summary>
    private static async Task WaitForStatesAsync(RunningProcess dashboard, params (string Code, string State)[] expected)
    {
        string Seen(JsonNode services, string code) =>
            (string?)services.AsArray().Single(s => (string?)s!["code"] == code)!["state"] ?? "";
        JsonNode services = null!;
        for (var i = 0; i < 120; i++)
        {
            services = await dashboard.GetJsonAsync("/api/services");
            if (expected.All(e => Seen(services, e.Code) == e.State))
                return;
            await Task.Delay(250);
        }
        // After the last poll, this compares comma-joined expected and seen states so a failure
        // message shows every module at once.
        Assert.Equal(string.Join(",", expected.Select(e => e.State)), string.Join(",", expected.Select(e => Seen(services, e.Code))));
    }
}
