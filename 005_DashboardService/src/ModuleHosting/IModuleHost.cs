using System.Threading;
using System.Threading.Tasks;

namespace DashboardService.ModuleHosting;

public interface IModuleHost
{
    Task<StartResult> StartAsync(string serviceId, CancellationToken ct = default);
    Task<StopResult> StopAsync(string serviceId);
    Task StartAllAsync(CancellationToken ct = default);
    Task StopAllAsync();
    ModuleState GetState(string serviceId);
}
