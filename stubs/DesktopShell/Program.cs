// Stand-in for the desktop shell window (a desktop GUI, not rebuilt). It joins the dashboard hub
// as the gui, reports its window state, applies show and hide to that state and reports again,
// and prints every command it gets. Usage: DesktopShell [--port=N] (the dashboard's port).
using System.Net.WebSockets;
using System.Text.Json;
using Catalog.Dashboard;

var port = args.FirstOrDefault(a => a.StartsWith("--port="))?["--port=".Length..] ?? "61501";
var visible = true;
var minimized = false;

using var socket = new ClientWebSocket();
await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/ws"), CancellationToken.None);
await SendAsync(new { type = "register", role = "gui" });
await ReportAsync();
Console.WriteLine($"Connected to the dashboard on port {port}");

while (await HubConnection.ReceiveTextAsync(socket, CancellationToken.None) is { } text)
{
    Console.WriteLine($"command: {text}");
    using var frame = JsonDocument.Parse(text);
    var type = frame.RootElement.TryGetProperty("type", out var t) ? t.GetString() : null;
    if (type is "show" or "hide")
    {
        visible = type == "show";
        minimized = false;
        await ReportAsync();
    }
}

Task ReportAsync() => SendAsync(new { type = "gui-state", visible, minimized, snap = "right", pinned = false });

Task SendAsync(object frame) =>
    socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
