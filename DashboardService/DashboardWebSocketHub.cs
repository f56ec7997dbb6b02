/*
 * Runs the server side of the dashboard WebSocket hub: each socket gets a WsConnection with a
 * random id and its own send semaphore, and its receive loop parses JSON objects for
 * HandleFrameAsync. Frames with to and requestId are routed: a type ending in -request goes to the
 * module registered under to and is recorded in _pending. The matching response goes back only to
 * the requesting connection. Other frames register the connection, update GuiState under its lock,
 * feed the LogStore, or start and stop a log stream. When a connection ends, its log stream stops
 * and requests waiting on it are answered unavailable.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Catalog.Dashboard;

namespace DashboardService;

/// <summary>
/// The dashboard's /ws hub. Every connection is a web client until it registers as a module
/// (by serviceId) or as the desktop shell (role gui). Frames with <c>to</c> and <c>requestId</c>
/// are routed between modules with the sender stamped on them; the gui reports its window state;
/// modules send log lines into the <see cref="LogStore"/>, and any client may stream them.
/// </summary>
public class DashboardWebSocketHub
{
    /// <summary>
    /// Pending requests older than 15 minutes are swept on the next routed request, and a late
    /// response to one is ignored.
    /// </summary>
    private static readonly TimeSpan RequestLifetime = TimeSpan.FromMinutes(15);

    private readonly ConcurrentDictionary<string, WsConnection> _connections = new();
    /// <summary>
    /// One semaphore per connection id, removed last when a connection ends, so WithSocketAsync on
    /// a departed connection finds no gate and does nothing.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _sendLocks = new();
    /// <summary>
    /// Keyed by requestId alone; a second request with the same id replaces the first entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingRequest> _pending = new();
    private readonly GuiState _guiState = new();
    private LogStore? _logStore;

    public void SetLogStore(LogStore logStore) => _logStore = logStore;

    public GuiState GetGuiState()
    {
        // The lock gives a copy from one consistent update; Available is computed live from
        // whether any connection currently has role gui.
        lock (_guiState)
        {
            return new GuiState
            {
                Available = _connections.Values.Any(c => c.Role == "gui"),
                Visible = _guiState.Visible,
                Minimized = _guiState.Minimized,
                Snap = _guiState.Snap,
                Pinned = _guiState.Pinned
            };
        }
    }

    public Task SendGuiCommandAsync(object command) =>
        SendToAsync(_connections.Values.Where(c => c.Role == "gui"), command);

    public Task BroadcastServicesUpdatedAsync() =>
        SendToAsync(_connections.Values, new { type = "services-updated" });

    public Task BroadcastNavigateAsync(string service) =>
        SendToAsync(_connections.Values, new { type = "navigate", service });

    public Task BroadcastServiceStatusAsync(string serviceId, string status, string? message = null) =>
        SendToAsync(_connections.Values, new { type = "service-status", serviceId, status, message });

    public Task CloseAllAsync() =>
        Task.WhenAll(_connections.Values.Select(c => WithSocketAsync(c, socket =>
            socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "shutdown", CancellationToken.None))));

    public async Task HandleConnectionAsync(WebSocket socket, CancellationToken ct)
    {
        var conn = new WsConnection(Guid.NewGuid().ToString("N"), socket);
        // The gate exists before the connection appears in _connections, so any broadcast that
        // sees the connection also finds its gate.
        _sendLocks[conn.Id] = new SemaphoreSlim(1, 1);
        _connections[conn.Id] = conn;
        try
        {
            while (await HubConnection.ReceiveTextAsync(socket, ct) is { } text)
            {
                JsonObject? frame;
                // Unparsable text and JSON that is not an object are skipped without closing the
                // connection.
                try { frame = JsonNode.Parse(text) as JsonObject; }
                catch (JsonException) { continue; }
                if (frame is not null)
                    await HandleFrameAsync(conn, frame);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // The client went away; cleaned up below.
        }
        finally
        {
            // Removed first so no new request is routed here; the gate is removed last so the
            // close handshake above can still use it.
            _connections.TryRemove(conn.Id, out _);
            StopLogStream(conn);
            await FailPendingOnAsync(conn);
            if (socket.State == WebSocketState.CloseReceived)
                await WithSocketAsync(conn, s => s.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None));
            _sendLocks.TryRemove(conn.Id, out _);
        }
    }

    private async Task HandleFrameAsync(WsConnection conn, JsonObject frame)
    {
        var type = Str(frame, "type");
        if (Str(frame, "to") is { } to && Str(frame, "requestId") is { } requestId)
        {
            // The hub stamps the sender's identity and overwrites any values the client put in
            // these two fields.
            frame["_senderConnectionId"] = conn.Id;
            frame["_senderServiceId"] = conn.ServiceId;
            // For example register-module-request is routed as a request; any other type,
            // including none, is treated as a response.
            if (type is not null && type.EndsWith("-request", StringComparison.Ordinal))
                await RouteRequestAsync(conn, frame, type, to, requestId);
            else
                await RouteResponseAsync(conn, frame, type, requestId);
            return;
        }

        switch (type)
        {
            case "register":
                // A non-empty serviceId makes the connection a module; otherwise role gui makes it
                // the desktop shell; a later register overwrites the earlier role.
                if (Str(frame, "serviceId") is { Length: > 0 } serviceId)
                {
                    conn.ServiceId = serviceId;
                    conn.Role = "module";
                }
                else if (Str(frame, "role") == "gui")
                {
                    conn.Role = "gui";
                }
                break;
            // Only gui connections may change window state; a field that is missing or has the
            // wrong JSON type keeps its previous value.
            case "gui-state" when conn.Role == "gui":
                lock (_guiState)
                {
                    _guiState.Visible = Bool(frame, "visible") ?? _guiState.Visible;
                    _guiState.Minimized = Bool(frame, "minimized") ?? _guiState.Minimized;
                    _guiState.Pinned = Bool(frame, "pinned") ?? _guiState.Pinned;
                    _guiState.Snap = Str(frame, "snap") ?? _guiState.Snap;
                }
                break;
            case "log" when conn.ServiceId is not null:
                // Accepted only from registered modules, stamped with the hub's UTC time and the
                // module's serviceId; source, level and message default to module, info and an
                // empty string.
                _logStore?.Add(new LogEntry(DateTimeOffset.UtcNow, conn.ServiceId, Str(frame, "source") ?? "module",
                    Str(frame, "level") ?? "info", Str(frame, "message") ?? ""));
                break;
            case "subscribe-logs":
                StartLogStream(conn, Str(frame, "service"), Str(frame, "level"));
                break;
            case "unsubscribe-logs":
                StopLogStream(conn);
                break;
        }
    }

    private async Task RouteRequestAsync(WsConnection sender, JsonObject frame, string type, string to, string requestId)
    {
        // Expired entries are swept here, once per routed request, not by a timer.
        foreach (var (id, expired) in _pending)
            if (expired.ExpiresAt <= DateTime.UtcNow)
                _pending.TryRemove(id, out _);

        // For example oidc-consent-request gives oidc-consent-response, the type the answer must
        // carry.
        var responseType = type[..^"-request".Length] + "-response";
        // Picks the first module registered under exactly that serviceId (ordinal,
        // case-sensitive); with none, the sender gets an unavailable answer at once.
        var target = _connections.Values.FirstOrDefault(c => c.Role == "module" && c.ServiceId == to);
        if (target is null)
        {
            await SendAsync(sender, Unavailable(responseType, requestId, "target-not-registered"));
            return;
        }

        // Only a JSON true counts; then the gui is told to show and all clients to navigate to the
        // target, and the response later navigates back to the requester.
        var interactive = Bool(frame, "requiresUserInteraction") == true;
        _pending[requestId] = new PendingRequest(sender.Id, to, responseType, DateTime.UtcNow + RequestLifetime, interactive);
        await SendAsync(target, frame);
        if (interactive)
        {
            await SendGuiCommandAsync(new { type = "show" });
            await BroadcastNavigateAsync(to);
        }
    }

    private async Task RouteResponseAsync(WsConnection responder, JsonObject frame, string? type, string requestId)
    {
        // Forwarded only if type, responding module and lifetime all match; TryRemove comes last
        // so only one response can win.
        if (!_pending.TryGetValue(requestId, out var pending)
            || pending.ResponseType != type
            || pending.TargetServiceId != responder.ServiceId
            || pending.ExpiresAt <= DateTime.UtcNow
            || !_pending.TryRemove(requestId, out _))
            return;

        // If the requester has left meanwhile, the response is dropped.
        if (!_connections.TryGetValue(pending.SenderConnId, out var requester))
            return;
        await SendAsync(requester, frame);
        if (pending.AutoFocusOnResponse && requester.ServiceId is { } requesterServiceId)
            await BroadcastNavigateAsync(requesterServiceId);
    }

    /// <summary>The requests still waiting on a closed module are answered target-disconnected.</summary>
    private async Task FailPendingOnAsync(WsConnection conn)
    {
        if (conn.ServiceId is null)
            return;
        foreach (var (requestId, pending) in _pending)
        {
            // Each request aimed at this module's serviceId is removed and answered
            // target-disconnected to its sender, if that sender is still connected.
            if (pending.TargetServiceId != conn.ServiceId || !_pending.TryRemove(requestId, out _))
                continue;
            if (_connections.TryGetValue(pending.SenderConnId, out var requester))
                await SendAsync(requester, Unavailable(pending.ResponseType, requestId, "target-disconnected"));
        }
    }

    private static object Unavailable(string responseType, string requestId, string reason) =>
        new { type = responseType, requestId, status = "unavailable", reason };

    private void StartLogStream(WsConnection conn, string? service, string? level)
    {
        if (_logStore is null)
            return;
        // Any earlier subscription is stopped first, so a connection has at most one stream.
        StopLogStream(conn);
        var reader = _logStore.Subscribe(service, level);
        var cts = new CancellationTokenSource();
        conn.LogStreamReader = reader;
        conn.LogStreamCts = cts;
        _ = Task.Run(async () =>
        {
            try
            {
                // Each entry goes out as a log-entry frame until StopLogStream cancels cts.
                await foreach (var entry in reader.ReadAllAsync(cts.Token))
                    await SendAsync(conn, new { type = "log-entry", entry });
            }
            catch (OperationCanceledException)
            {
                // Unsubscribed or closed.
            }
        });
    }

    private void StopLogStream(WsConnection conn)
    {
        // Does nothing when no stream is active; otherwise cancels the sending task and
        // unsubscribes its reader from the LogStore.
        conn.LogStreamCts?.Cancel();
        if (conn.LogStreamReader is { } reader)
            _logStore?.Unsubscribe(reader);
        conn.LogStreamReader = null;
        conn.LogStreamCts = null;
    }

    private Task SendToAsync(IEnumerable<WsConnection> targets, object frame) =>
        Task.WhenAll(targets.ToList().Select(c => SendAsync(c, frame)));

    private Task SendAsync(WsConnection conn, object frame)
    {
        // Serialized once, before waiting on the gate; a socket that is no longer open is skipped
        // silently.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame);
        return WithSocketAsync(conn, socket => socket.State == WebSocketState.Open
            ? socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None)
            : Task.CompletedTask);
    }

    /// <summary>Runs one send or close on the connection's socket; sends to a socket never overlap.</summary>
    private async Task WithSocketAsync(WsConnection conn, Func<WebSocket, Task> action)
    {
        // No gate means the connection has already been torn down, so the action is skipped.
        if (!_sendLocks.TryGetValue(conn.Id, out var gate))
            return;
        await gate.WaitAsync();
        try
        {
            // Exceptions other than WebSocketException and InvalidOperationException still reach
            // the caller.
            await action(conn.Socket);
        }
        catch (Exception ex) when (ex is WebSocketException or InvalidOperationException)
        {
            // The socket closed under us; its receive loop cleans up.
        }
        finally
        {
            gate.Release();
        }
    }

    private static string? Str(JsonObject frame, string name) =>
        frame[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static bool? Bool(JsonObject frame, string name) =>
        frame[name] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}
