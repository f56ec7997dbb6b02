/*
 * Helpers shared by every test for running the repo's own built programs as separate processes.
 * Repo finds the repository root by walking up from the test binaries and builds executable paths
 * for the current build configuration. It also hands out loopback ports and temporary directories
 * and writes service manifests. RunningProcess starts an executable with --port, collects its
 * stdout and stderr lines, and waits for a READY:port line before polling until HTTP answers.
 * Disposal kills the whole process tree. WsClient is a minimal WebSocket client for the /ws
 * endpoint that sends JSON objects and waits for frames of a chosen type.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DashboardService.Tests;

internal static class Repo
{
    /// <summary>
    /// This is computed once when Repo is first used. If no ancestor contains a DashboardService
    /// directory, the walk reaches a null parent and throws.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Only a path containing /Release/ selects Release; every other path, including one with
    /// backslashes, falls back to Debug.
    /// </summary>
    public static readonly string Configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";

    /// <summary>
    /// For example, Bin("stubs/CidModule", "CidModule") gives
    /// Root/stubs/CidModule/bin/Debug/net10.0/CidModule under a Debug build.
    /// </summary>
    public static string Bin(string project, string exe) =>
        Path.Combine(Root, project, "bin", Configuration, "net10.0", exe);

    public static string DashboardExe => Bin("DashboardService", "DashboardService");
    public static string CidModuleExe => Bin("stubs/CidModule", "CidModule");
    public static string CentralApiExe => Bin("stubs/CentralApi", "CentralApi");

    /// <summary>
    /// A module initializer runs before other code in this assembly, so the Npgsql switch is set
    /// before TokenRefreshTests opens a DbContext.
    /// </summary>
    [ModuleInitializer]
    internal static void SetUpLikeTheProgram() =>
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port; stopping the listener frees it for the
        // process that will bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string TempDir()
    {
        // The N format gives 32 hex digits without hyphens, so each call yields a new directory
        // name.
        var dir = Path.Combine(Path.GetTempPath(), "dashboard-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes a services.d manifest; the executable may be absolute.</summary>
    public static void WriteManifest(string dir, string code, int port, string? executable, string status = "/config") =>
        File.WriteAllText(Path.Combine(dir, code + ".json"), new JsonObject
        {
            ["code"] = code, ["fullName"] = code, ["version"] = "2.5.0", ["port"] = port,
            ["executable"] = executable, ["endpoints"] = new JsonObject { ["status"] = status }
        }.ToJsonString());

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "DashboardService")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}

/// <summary>A program of this repo run as a user runs it: started, waited for READY, killed at the end.</summary>
internal sealed class RunningProcess : IAsyncDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Output lines arrive on reader threads, so every access locks this list.
    /// </summary>
    private readonly List<string> _output = [];
    public int Port { get; }
    public HttpClient Http { get; }

    private RunningProcess(Process process, int port)
    {
        _process = process;
        Port = port;
        // The base address lets callers pass relative paths such as /api/services.
        Http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/") };
    }

    public string Output { get { lock (_output) return string.Join("\n", _output); } }
    public bool HasExited => _process.HasExited;

    public static async Task<RunningProcess> StartAsync(string exe, int port, IEnumerable<string> args,
        IDictionary<string, string>? env = null)
    {
        // Both streams are redirected and share one handler, so READY counts on either.
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add($"--port={port}");
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        // These entries are added to or override the inherited environment.
        foreach (var (k, v) in env ?? new Dictionary<string, string>())
            psi.Environment[k] = v;
        var running = new RunningProcess(Process.Start(psi)!, port);
        // Continuations run asynchronously so the awaiting test code does not run on the output
        // reader's thread.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        DataReceivedEventHandler onLine = (_, e) =>
        {
            // A null line marks the end of that stream.
            if (e.Data is null) return;
            lock (running._output) running._output.Add(e.Data);
            // Only an exact READY:port line with the port passed in completes the wait.
            if (e.Data == $"READY:{port}") ready.TrySetResult();
        };
        running._process.OutputDataReceived += onLine;
        running._process.ErrorDataReceived += onLine;
        running._process.BeginOutputReadLine();
        running._process.BeginErrorReadLine();
        // This throws a TimeoutException after 90 seconds without a READY line; the process is
        // left for disposal to kill.
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(90));
        // READY is printed just before the server binds: wait until it answers.
        for (var i = 0; ; i++)
        {
            // Any HTTP status counts as answering. Connection failures are retried 100 times, 100
            // ms apart, and the 101st failure propagates.
            try { await running.Http.GetAsync("/"); return running; }
            catch (HttpRequestException) when (i < 100) { await Task.Delay(100); }
        }
    }

    /// <summary>
    /// The dashboard's port is passed both as --port and as CATALOG_DASHBOARD_PORT, overriding any
    /// value the caller supplies in env.
    /// </summary>
    public static Task<RunningProcess> StartDashboardAsync(string servicesPath, IDictionary<string, string>? env = null)
    {
        var port = Repo.FreePort();
        var all = new Dictionary<string, string>(env ?? new Dictionary<string, string>()) { ["CATALOG_DASHBOARD_PORT"] = port.ToString() };
        return StartAsync(Repo.DashboardExe, port, ["--dev", $"--services-path={servicesPath}"], all);
    }

    /// <summary>
    /// GetStringAsync throws on a non-success status.
    /// </summary>
    public async Task<JsonNode> GetJsonAsync(string path) =>
        JsonNode.Parse(await Http.GetStringAsync(path))!;

    /// <summary>
    /// This throws a TimeoutException when the timeout passes and does not kill the process.
    /// </summary>
    public Task WaitForExitAsync(TimeSpan timeout) => _process.WaitForExitAsync().WaitAsync(timeout);

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            // Killing the whole tree also ends modules that the dashboard itself launched.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        Http.Dispose();
    }
}

/// <summary>A raw /ws client: sends JSON frames and reads them with a timeout.</summary>
internal sealed class WsClient : IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();

    /// <summary>
    /// The Origin header is set only when given; a registration object, if any, is sent as the
    /// first frame.
    /// </summary>
    public static async Task<WsClient> ConnectAsync(int port, object? register = null, string? origin = null)
    {
        var client = new WsClient();
        if (origin is not null)
            client._socket.Options.SetRequestHeader("Origin", origin);
        await client._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws"), CancellationToken.None);
        if (register is not null)
            await client.SendAsync(register);
        return client;
    }

    /// <summary>
    /// Each object is serialized to UTF-8 and sent as one complete text message.
    /// </summary>
    public Task SendAsync(object frame) =>
        _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next frame of the given type (others are skipped); null when none comes in time.</summary>
    public async Task<JsonNode?> ReceiveAsync(string? type = null, int timeoutMs = 5000)
    {
        // One timeout covers the whole wait, including frames of other types that are skipped.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            while (true)
            {
                var buffer = new byte[65536];
                var result = await _socket.ReceiveAsync(buffer, cts.Token);
                // Only the first result.Count bytes of the 64 KiB buffer are parsed as JSON.
                var frame = JsonNode.Parse(buffer.AsSpan(0, result.Count))!;
                if (type is null || (string?)frame["type"] == type)
                    return frame;
            }
        }
        catch (OperationCanceledException)
        {
            // A timeout yields null instead of an exception.
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The close handshake is attempted only while the socket is still open.
        if (_socket.State == WebSocketState.Open)
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        _socket.Dispose();
    }
}
