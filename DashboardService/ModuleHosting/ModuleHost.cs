/*
 * Manages module processes described by the JSON manifests in the services folder. StartAsync
 * resolves a manifest, then under one gate checks the executable, reuses a live process it
 * started, or adopts a module whose status endpoint already answers. Otherwise it launches the
 * executable with port and option arguments and polls the endpoint every 250 ms for up to 30
 * seconds. State and process per module sit in _modules, keyed case-insensitively by manifest
 * Code, or by file name when Code is empty, and every change is broadcast on the hub. Stopping
 * kills only processes this host started.
 */
using System.Diagnostics;
using Catalog.Desktop.Discovery;

namespace DashboardService.ModuleHosting;

/// <summary>
/// Starts, adopts and stops the modules of the services.d manifests. A module is up when
/// <c>http://127.0.0.1:{port}{endpoints.status}</c> answers with a success status; one that is
/// already up is adopted and never killed. Every state change is broadcast on the hub.
/// </summary>
public sealed class ModuleHost : IModuleHost
{
    /// <summary>
    /// Together these bound the startup poll: 30 s / 250 ms allows at most 120 probe cycles, fewer
    /// when probes run into their 2-second HTTP timeout.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ProbeInterval = TimeSpan.FromMilliseconds(250);

    private sealed class Tracked
    {
        public ModuleState State;
        public Process? Process;
    }

    private readonly ModuleHostOptions _options;
    private readonly DashboardWebSocketHub _hub;
    /// <summary>
    /// A short timeout, so a hung status endpoint costs a probe at most two seconds.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };
    private readonly Dictionary<string, Tracked> _modules = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serializes StartAsync and StopAsync, so one module's startup poll of up to 30 seconds delays
    /// every other start and stop.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ModuleHost(ModuleHostOptions options, DashboardWebSocketHub hub)
    {
        _options = options;
        _hub = hub;
    }

    public async Task<StartServiceResult> StartAsync(string serviceId, CancellationToken ct = default)
    {
        // Resolution runs outside the gate; an unknown id returns not-found without touching
        // state.
        var resolved = ModuleManifestResolver.Resolve(_options.ServicesPath, serviceId);
        if (resolved is null)
            return new StartServiceResult(false, "not-found");

        var code = CodeOf(resolved);
        await _gate.WaitAsync(ct);
        try
        {
            var executable = ExecutablePath(resolved);
            if (executable is null)
            {
                await SetStateAsync(code, ModuleState.NotInstalled, null);
                return new StartServiceResult(false, "not-installed");
            }

            // A process this host started that is still alive counts as already running, without a
            // probe.
            if (Track(code).Process is { HasExited: false })
                return new StartServiceResult(true, "already-running");

            // If something already answers on the manifest's port, it is marked Adopted and
            // nothing is launched.
            if (await IsUpAsync(resolved.Manifest, ct))
            {
                await SetStateAsync(code, ModuleState.Adopted, null);
                return new StartServiceResult(true, "adopted");
            }

            var psi = new ProcessStartInfo(executable)
            {
                WorkingDirectory = Path.GetDirectoryName(executable)!,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // For example manifest port 5123 gives --port=5123; ArgumentList quotes each argument
            // separately.
            psi.ArgumentList.Add($"--port={resolved.Manifest.Port}");
            if (_options.DevMode)
                psi.ArgumentList.Add("--dev");
            if (_options.DbPort is { } dbPort)
                psi.ArgumentList.Add($"--db-port={dbPort}");

            Process process;
            try
            {
                process = Process.Start(psi)!;
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Console.WriteLine($"[ModuleHost] {code}: cannot start {executable} — {ex.Message}");
                await SetStateAsync(code, ModuleState.Failed, null);
                return new StartServiceResult(false, "failed");
            }
            // Both streams are copied line by line to the console, prefixed by the code; without
            // the Begin calls the redirected pipes are never read and can fill up and block the
            // child.
            DataReceivedEventHandler forward = (_, e) => { if (e.Data is not null) Console.WriteLine($"[{code}] {e.Data}"); };
            process.OutputDataReceived += forward;
            process.ErrorDataReceived += forward;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Starting is recorded with the process attached, so GetState, which does not take the
            // gate, reports starting during the poll.
            await SetStateAsync(code, ModuleState.Starting, process);

            var deadline = DateTime.UtcNow + StartTimeout;
            // Polls until the status endpoint answers, the process exits, or 30 seconds pass.
            while (DateTime.UtcNow < deadline && !process.HasExited)
            {
                if (await IsUpAsync(resolved.Manifest, ct))
                {
                    await SetStateAsync(code, ModuleState.Running, process);
                    return new StartServiceResult(true, "started");
                }
                await Task.Delay(ProbeInterval, ct);
            }

            // On exit or timeout the whole process tree is killed and the state becomes Failed
            // with no process.
            Kill(process);
            await SetStateAsync(code, ModuleState.Failed, null);
            return new StartServiceResult(false, "failed");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<StopResult> StopAsync(string serviceId)
    {
        // When no manifest resolves, the raw id is used as the tracking key.
        var code = ModuleManifestResolver.Resolve(_options.ServicesPath, serviceId) is { } resolved
            ? CodeOf(resolved)
            : serviceId;
        await _gate.WaitAsync();
        try
        {
            var tracked = Track(code);
            // With no live process there is nothing to kill; an adopted module is reported as
            // adopted rather than not-running.
            if (tracked.Process is not { HasExited: false } process)
                return new StopResult(false, tracked.State == ModuleState.Adopted ? "adopted" : "not-running");

            Kill(process);
            await SetStateAsync(code, ModuleState.Stopped, null);
            return new StopResult(true, "stopped");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StartAllAsync(CancellationToken ct = default)
    {
        if (!Directory.Exists(_options.ServicesPath))
            return;
        foreach (var file in Directory.GetFiles(_options.ServicesPath, "*.json"))
        {
            var moduleKey = Path.GetFileNameWithoutExtension(file);
            // A manifest named desktop is skipped; the others start one after another, each able
            // to wait the full start timeout.
            if (moduleKey.Equals("desktop", StringComparison.OrdinalIgnoreCase))
                continue;
            var result = await StartAsync(moduleKey, ct);
            Console.WriteLine($"[ModuleHost] {moduleKey}: {result.Status}");
        }
    }

    public async Task StopAllAsync()
    {
        List<string> started;
        // Takes a snapshot under the lock, because StopAsync changes _modules while the loop runs.
        lock (_modules)
            started = _modules.Where(m => m.Value.Process is { HasExited: false }).Select(m => m.Key).ToList();
        foreach (var code in started)
            await StopAsync(code);
    }

    public ModuleState GetState(string serviceId)
    {
        lock (_modules)
        {
            // Tracked state wins; otherwise a module with a manifest and existing executable
            // counts as Stopped, and anything else as NotInstalled.
            if (_modules.TryGetValue(serviceId, out var tracked))
                return tracked.State;
        }
        var resolved = ModuleManifestResolver.Resolve(_options.ServicesPath, serviceId);
        return resolved is not null && ExecutablePath(resolved) is not null ? ModuleState.Stopped : ModuleState.NotInstalled;
    }

    /// <summary>
    /// For example a manifest with Code EX is tracked as EX; one with an empty Code uses its file
    /// name.
    /// </summary>
    private static string CodeOf(ModuleManifestResolver.Resolved resolved) =>
        string.IsNullOrEmpty(resolved.Manifest.Code) ? resolved.ModuleKey : resolved.Manifest.Code;

    /// <summary>The manifest's executable, relative to the manifest's folder; null when missing.</summary>
    private static string? ExecutablePath(ModuleManifestResolver.Resolved resolved)
    {
        if (string.IsNullOrEmpty(resolved.Manifest.Executable))
            return null;
        // A relative Executable resolves against the manifest's folder; an absolute one replaces
        // that folder in Path.Combine.
        var path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(resolved.ManifestPath)!, resolved.Manifest.Executable));
        return File.Exists(path) ? path : null;
    }

    private async Task<bool> IsUpAsync(ServiceManifest manifest, CancellationToken ct)
    {
        try
        {
            // Without Endpoints.Status the root path is probed; any 2xx status counts as up.
            using var response = await _http.GetAsync($"http://127.0.0.1:{manifest.Port}{manifest.Endpoints?.Status ?? "/"}", ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is OperationCanceledException && !ct.IsCancellationRequested))
        {
            // Connection errors and the client's own timeout count as not up; cancellation from ct
            // is rethrown.
            return false;
        }
    }

    private Tracked Track(string code)
    {
        lock (_modules)
        {
            if (!_modules.TryGetValue(code, out var tracked))
                _modules[code] = tracked = new Tracked { State = ModuleState.Stopped };
            return tracked;
        }
    }

    private Task SetStateAsync(string code, ModuleState state, Process? process)
    {
        var tracked = Track(code);
        // State and Process are set together under the lock that StopAllAsync and GetState read
        // with; the broadcast uses the lower-case enum name, so NotInstalled becomes notinstalled.
        lock (_modules)
        {
            tracked.State = state;
            tracked.Process = process;
        }
        return _hub.BroadcastServiceStatusAsync(code, state.ToString().ToLowerInvariant());
    }

    private static void Kill(Process process)
    {
        try
        {
            // Kills child processes too and waits at most 5 seconds; InvalidOperationException
            // means the process had already exited.
            process.Kill(entireProcessTree: true);
            process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
            // Already exited.
        }
    }
}
