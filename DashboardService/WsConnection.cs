/*
 * Per-socket state for one WebSocket client: fixed id and socket, settable service id and role
 * defaulting to "web", plus an optional log-stream reader with its cancellation source.
 */
using System.Net.WebSockets;
using System.Threading.Channels;

namespace DashboardService;

public class WsConnection
{
    public string Id { get; }
    public WebSocket Socket { get; }
    public string? ServiceId { get; set; }
    public string Role { get; set; } = "web";

    public ChannelReader<LogEntry>? LogStreamReader { get; set; }
    public CancellationTokenSource? LogStreamCts { get; set; }

    public WsConnection(string id, WebSocket socket)
    {
        Id = id;
        Socket = socket;
    }
}
