using Microsoft.Extensions.Hosting;

namespace DashboardService.ModuleHosting;

/// <summary>
/// Fires the module host's start-all sweep on every app launch, and stops
/// all modules on shutdown.
///
/// BackgroundService.ExecuteAsync runs concurrently with host startup, not
/// after it, so this waits for ApplicationStarted: the sweep runs only once
/// the host is live.
/// </summary>
public sealed class AutoStartService : BackgroundService, IHostedLifecycleService
{
    private readonly IModuleHost _moduleHost;
    private readonly IHostApplicationLifetime _lifetime;
    private int _stopAllRan;

    public AutoStartService(IModuleHost moduleHost, IHostApplicationLifetime lifetime)
    {
        _moduleHost = moduleHost;
        _lifetime = lifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var reg = _lifetime.ApplicationStarted.Register(() => started.TrySetResult());
        using var stopReg = stoppingToken.Register(() => started.TrySetCanceled());
        try
        {
            await started.Task;
            await _moduleHost.StartAllAsync(stoppingToken);
        }
        catch (OperationCanceledException)
        {
            // Shutdown raced startup.
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ModuleHost] auto-start sweep failed: {ex.Message}");
        }
    }

    public Task StartingAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StartedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task StoppingAsync(CancellationToken cancellationToken)
    {
        await StopAllOnceAsync();
    }

    // Both StoppingAsync and StopAsync request the stop; only the first one runs it.
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await StopAllOnceAsync();
        await base.StopAsync(cancellationToken);
    }

    private async Task StopAllOnceAsync()
    {
        if (Interlocked.Exchange(ref _stopAllRan, 1) != 0) return;
        try
        {
            await _moduleHost.StopAllAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ModuleHost] stop-all on shutdown failed: {ex.Message}");
        }
    }
}
