using System.Text.Json;
using System.Threading.Tasks;

namespace Catalog.ModuleIpc;

/// <summary>
/// Contract a module implements to handle inbound IPC requests.
/// </summary>
public interface IInboundRequestHandler
{
    /// <summary>
    /// Mode this handler serves.
    /// </summary>
    string Mode { get; }

    Task<InboundResult> HandleAsync(JsonElement request);
}
