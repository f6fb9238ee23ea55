// Stand-in for the orders web server, which can't be had here. Listens on 127.0.0.1 only:
// GET /api_be/?ws answers the address of its own WebSocket endpoint, wss://127.0.0.1:<port+1>/ws
// (TLS 1.2, certificate made at start); each connection there gets "conectado", and after
// {"suscription":"NAME"} "suscrito"; POST /api_be/?canal=NAME sends its body to every connection
// subscribed to NAME, and DELETE /api_be/?canal=NAME closes them.
// Usage: dotnet WebServer.dll [port], 8089 when none.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 8089;
var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, port);
    kestrel.Listen(IPAddress.Loopback, port + 1, listen => listen.UseHttps(selfSigned(), https => https.SslProtocols = SslProtocols.Tls12));
});
var app = builder.Build();
app.UseWebSockets();

var channels = new ConcurrentDictionary<WebSocket, string>();
var sending = new SemaphoreSlim(1);

app.MapGet("/api_be/", (HttpRequest request) =>
    request.Query.ContainsKey("ws") ? Results.Text($"wss://127.0.0.1:{port + 1}/ws") : Results.NotFound());

app.MapPost("/api_be/", async (HttpRequest request, string canal) =>
{
    string message = await new StreamReader(request.Body).ReadToEndAsync();
    foreach (var (socket, channel) in channels)
    {
        if (channel == canal) await send(socket, message);
    }
    return Results.Ok();
});

app.MapDelete("/api_be/", async (string canal) =>
{
    foreach (var (socket, channel) in channels)
    {
        if (channel == canal) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
    }
    return Results.Ok();
});

app.Map("/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await send(socket, "conectado");
    var buffer = new byte[4096];
    try
    {
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
            if (received.MessageType == WebSocketMessageType.Close) break;
            using var json = JsonDocument.Parse(buffer.AsMemory(0, received.Count));
            if (json.RootElement.TryGetProperty("suscription", out var name))
            {
                await send(socket, "suscrito");
                channels[socket] = name.GetString() ?? "";
            }
        }
    }
    catch (WebSocketException) { }
    catch (OperationCanceledException) { }
    finally { channels.TryRemove(socket, out _); }
});

app.Run();

async Task send(WebSocket socket, string text)
{
    await sending.WaitAsync();
    try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
    finally { sending.Release(); }
}

static X509Certificate2 selfSigned()
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
}
