using System.Threading;
using System.Threading.Tasks;

namespace DashboardService.ModuleHosting;

public interface IModuleHost
{
    Task<StartServiceResult> StartAsync(string serviceId, CancellationToken ct = default);
    Task<StopResult> StopAsync(string serviceId);
    Task StartAllAsync(CancellationToken ct = default);
    Task StopAllAsync();
    ModuleState GetState(string serviceId);
}

/// <summary>
/// Outcome of stopping a module: whether it was stopped and a status message.
/// </summary>
public readonly record struct StopResult(bool Stopped, string Status);
