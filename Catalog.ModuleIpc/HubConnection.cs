/*
 * Keeps one WebSocket client connection to the local dashboard hub alive and adds request/response
 * matching on top of it. A background loop started in the constructor dials, optionally sends a
 * register frame, publishes the socket in _socket and reads messages until the peer closes or the
 * connection drops. It then clears the socket, fails every pending waiter and retries after one
 * second. SendAndAwaitAsync parks a TaskCompletionSource under the requestId in _awaiting until
 * Dispatch sees a frame of the response type carrying that id. Every write, including the close
 * handshake, goes through one semaphore so frames never interleave on the socket.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Catalog.Dashboard;

/// <summary>
/// Raw transport of a module on the dashboard's WS hub (<c>ws://127.0.0.1:{port}/ws</c>): registers
/// on every connection, correlates response frames with awaited requests by requestId, hands
/// inbound request frames to the handler and reconnects after a drop until disposed.
/// </summary>
public sealed class HubConnection : IAsyncDisposable
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);

    private readonly Uri _uri;
    private readonly string _localServiceId;
    private readonly string _requestType;
    private readonly string _responseType;
    private readonly bool _registerOnConnect;
    private readonly CatalogLogger _log;
    /// <summary>
    /// Builds the caller's exception from a code, a message and a flag; the codes used here are
    /// timeout and dashboard-not-connected, and every call passes false for the flag.
    /// </summary>
    private readonly Func<string, string, bool, Exception> _exceptionFactory;
    private readonly Func<JsonElement, CancellationToken, Task>? _inboundHandler;
    private readonly TimeProvider _time;
    /// <summary>
    /// A requestId leaves this map in one of three ways: Dispatch removes it on an answer,
    /// SendAndAwaitAsync removes it when it returns, and RunAsync removes it when a connection
    /// ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _awaiting = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _loop;
    /// <summary>
    /// Set only once the connection is open and registered, and cleared in RunAsync's finally;
    /// volatile so senders on other threads see the latest value.
    /// </summary>
    private volatile ClientWebSocket? _socket;

    public event Action? Connected;
    public event Action? Disconnected;

    public HubConnection(int dashboardPort,
                         string localServiceId,
                         string requestType,
                         string responseType,
                         bool registerOnConnect,
                         CatalogLogger log,
                         Func<string, string, bool, Exception> exceptionFactory,
                         Func<JsonElement, CancellationToken, Task>? inboundHandler,
                         TimeProvider? time = null,
                         bool disableLoop = false)
    {
        _uri = new Uri($"ws://127.0.0.1:{dashboardPort}/ws");
        _localServiceId = localServiceId;
        _requestType = requestType;
        _responseType = responseType;
        _registerOnConnect = registerOnConnect;
        _log = log;
        _exceptionFactory = exceptionFactory;
        _inboundHandler = inboundHandler;
        _time = time ?? TimeProvider.System;
        // The loop starts at once; with disableLoop it makes a single connection attempt and
        // returns when that ends instead of reconnecting.
        _loop = Task.Run(() => RunAsync(disableLoop));
    }

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    /// <summary>
    /// Gives a fresh 32-hex-digit id (format N) and the current time from the injected TimeProvider
    /// in round-trip ISO 8601 form.
    /// </summary>
    public (string RequestId, string RequestedAt) NewRequestEnvelope() =>
        (Guid.NewGuid().ToString("N"), _time.GetUtcNow().ToString("o"));

    /// <summary>Sends a request frame and waits for the response frame with the same requestId.</summary>
    public async Task<JsonElement> SendAndAwaitAsync(string requestId, string peer, object envelope,
                                                     CancellationToken ct, TimeSpan? timeout = null)
    {
        // Reads the socket once, so a reconnect during this call does not swap it; no socket means
        // dashboard-not-connected at once.
        var socket = _socket ?? throw NotConnected(peer);
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before sending, so a fast response cannot arrive before its
        // entry exists; RunContinuationsAsynchronously keeps the caller's continuation off the
        // read loop that completes it.
        _awaiting[requestId] = waiter;
        var wait = timeout ?? DefaultTimeout;
        try
        {
            await SendAsync(socket, envelope, ct);
            // WaitAsync throws TimeoutException after wait (30 seconds by default) measured on
            // _time, and the catch below turns it into a timeout error; cancelling ct passes
            // through as OperationCanceledException.
            return await waiter.Task.WaitAsync(wait, _time, ct);
        }
        catch (TimeoutException)
        {
            // The :0 format rounds, so a 2.6-second timeout prints as 3s.
            throw _exceptionFactory("timeout", $"No answer from '{peer}' within {wait.TotalSeconds:0}s", false);
        }
        catch (WebSocketException)
        {
            throw NotConnected(peer);
        }
        finally
        {
            // Runs on every exit, so a response arriving after a timeout finds no entry and
            // Dispatch drops it.
            _awaiting.TryRemove(requestId, out _);
        }
    }

    public Task SendRawAsync(object envelope, CancellationToken ct) =>
        SendAsync(_socket ?? throw NotConnected("dashboard"), envelope, ct);

    private Exception NotConnected(string peer) =>
        _exceptionFactory("dashboard-not-connected", $"Dashboard hub is not connected (peer '{peer}')", false);

    private async Task SendAsync(WebSocket socket, object frame, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame);
        // ClientWebSocket allows one outstanding send at a time; this semaphore orders the
        // register frame, SendAndAwaitAsync, SendRawAsync and SendCloseAsync.
        await _sendLock.WaitAsync(ct);
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task RunAsync(bool disableLoop)
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            // Each attempt gets a new ClientWebSocket, because one that has failed or closed
            // cannot connect again; using disposes it at the end of the iteration.
            using var socket = new ClientWebSocket();
            var connected = false;
            try
            {
                await socket.ConnectAsync(_uri, ct);
                // The register frame goes out before _socket is set, so no caller frame can come
                // before it on a new connection.
                if (_registerOnConnect)
                    await SendAsync(socket, new Dictionary<string, object?> { ["type"] = "register", ["serviceId"] = _localServiceId }, ct);
                _socket = socket;
                connected = true;
                _log.Info($"Dashboard hub: connected as '{_localServiceId}'");
                Connected?.Invoke();
                // Each message is dispatched synchronously on this loop; ReceiveTextAsync returns
                // null on a Close message, which ends reading.
                while (await ReceiveTextAsync(socket, ct) is { } text)
                    Dispatch(text, ct);
                // Answers the close handshake when the hub started it.
                if (socket.State == WebSocketState.CloseReceived)
                    await SendCloseAsync(socket);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                // Refused dial or dropped connection: retried below.
            }
            finally
            {
                // Cleared even when connecting failed, so senders fail fast with
                // dashboard-not-connected.
                _socket = null;
                if (connected)
                {
                    // Waiters are failed only after a connection had opened; TryRemove competes
                    // with Dispatch and SendAndAwaitAsync, and only the one that removes an entry
                    // completes it.
                    foreach (var id in _awaiting.Keys)
                        if (_awaiting.TryRemove(id, out var waiter))
                            waiter.TrySetException(_exceptionFactory("dashboard-not-connected", "Dashboard hub connection lost", false));
                    _log.Info("Dashboard hub: disconnected");
                    Disconnected?.Invoke();
                }
            }
            if (disableLoop)
                break;
            // The delay is measured on _time; cancellation from DisposeAsync ends the loop here.
            try { await Task.Delay(ReconnectDelay, _time, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Dispatch(string text, CancellationToken ct)
    {
        JsonElement frame;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Clone copies the root out of the JsonDocument, so the element stays valid after doc
            // is disposed and can be handed to another thread.
            frame = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return;
        }
        // Frames that are not objects or have no type property are ignored, like unparsable text
        // above.
        if (frame.ValueKind != JsonValueKind.Object || !frame.TryGetProperty("type", out var typeProp))
            return;
        var type = typeProp.ValueKind == JsonValueKind.String ? typeProp.GetString() : null;
        // A response whose requestId is not awaited, for instance one that already timed out, is
        // dropped silently.
        if (type == _responseType)
        {
            if (frame.TryGetProperty("requestId", out var id) && id.ValueKind == JsonValueKind.String
                && _awaiting.TryRemove(id.GetString()!, out var waiter))
                waiter.TrySetResult(frame);
        }
        else if (type == _requestType && _inboundHandler is { } handler)
        {
            // Off the read loop: a handler may wait on the user, and its answer goes out on this socket.
            _ = Task.Run(async () =>
            {
                // A handler's failure is only logged; it does not touch the connection.
                try { await handler(frame, ct); }
                catch (Exception ex) { _log.Warn($"Dashboard hub: inbound request failed — {ex.Message}"); }
            });
        }
    }

    private async Task SendCloseAsync(WebSocket socket)
    {
        // Waits without a token so the close frame is not abandoned halfway; a WebSocketException
        // here means the socket is already unusable.
        await _sendLock.WaitAsync();
        try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { _sendLock.Release(); }
    }

    /// <summary>Reads one whole text message; null once the peer closes.</summary>
    internal static async Task<string?> ReceiveTextAsync(WebSocket socket, CancellationToken ct)
    {
        // Fragments of one message pile up in the MemoryStream; GetBuffer avoids a copy, but its
        // array can be longer than the data, so the length is passed explicitly.
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct);
            // A Close message ends reading even if fragments of a text message were already
            // buffered.
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Closes the output side first so the hub sees a normal closure, then cancellation stops a
        // pending receive or the reconnect delay.
        if (_socket is { State: WebSocketState.Open } socket)
            await SendCloseAsync(socket);
        _cts.Cancel();
        // Any fault from the loop is swallowed so disposal always completes.
        try { await _loop; } catch (Exception) { }
        _cts.Dispose();
    }
}
