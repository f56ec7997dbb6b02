using System.Threading;
using System.Threading.Tasks;

namespace DashboardService.CidAuth;

public interface ICidConsentBroker
{
    Task<CidConsentResult> RequestConsentAsync(string oidcRequestId, CancellationToken ct);
}
