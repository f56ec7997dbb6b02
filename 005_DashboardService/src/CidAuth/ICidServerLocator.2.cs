using System.Threading;
using System.Threading.Tasks;

namespace DashboardService.CidAuth;

public interface ICidServerLocator
{
    Task<string> GetCidServerBaseUrlAsync(CancellationToken ct);
}
