/*
 * Stand-in for the relay server, which can't be had here. It does the relay's work on what it is
 * given: it lists the files of its --dir folder to a client holding its --token, serves their
 * bytes, and records each sync report in reports.jsonl in that folder. On /ws it pairs a P2P
 * sender and receiver that register with the same code and passes their messages between them.
 * Start: dotnet run --project stubs/relay -- --urls http://127.0.0.1:PORT --dir FOLDER --token TOKEN
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var dir = Path.GetFullPath(app.Configuration["dir"] ?? ".");
var token = app.Configuration["token"] ?? "";
var reports = Path.Combine(dir, "reports.jsonl");
var refused = Results.Json(new { error = "invalid token" }, statusCode: 401);

app.MapGet("/api/backup/cloud-list", (HttpRequest req) =>
{
    if (req.Headers.Authorization != $"Bearer {token}") return refused;
    var files = Directory.GetFiles(dir).Where(f => f != reports).Select(f => new FileInfo(f)).Select(f => new
    {
        name = f.Name,
        size = f.Length,
        url = $"{req.Scheme}://{req.Host}/files/{Uri.EscapeDataString(f.Name)}",
    });
    return Results.Json(new { files });
});

app.MapGet("/files/{name}", (string name) =>
{
    var path = Path.Combine(dir, Path.GetFileName(name));
    return File.Exists(path) && path != reports ? Results.File(path) : Results.NotFound();
});

app.MapPost("/api/backup-sync-report", async (HttpRequest req) =>
{
    if (req.Headers["X-Agent-Token"] != token) return refused;
    var report = JsonSerializer.Serialize(await JsonSerializer.DeserializeAsync<JsonElement>(req.Body));
    Console.WriteLine("sync report: " + report);
    await File.AppendAllTextAsync(reports, report + "\n");
    return Results.Ok();
});

// Registered P2P clients; a client's peer is the one with its code and the other role.
var peers = new List<Peer>();
app.UseWebSockets();
app.Map("/ws", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
    var me = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
    Peer? Other() { lock (peers) return peers.FirstOrDefault(p => p != me && p.Code == me.Code && p.Role != me.Role); }
    var buffer = new byte[64 * 1024];
    try
    {
        while (true)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult part;
            do
            {
                part = await me.Socket.ReceiveAsync(buffer, default);
                if (part.MessageType == WebSocketMessageType.Close) return;
                message.Write(buffer, 0, part.Count);
            } while (!part.EndOfMessage);
            var data = message.ToArray();

            // File chunks pass whole, but only with the header "P2P:" and this pair's code.
            if (part.MessageType == WebSocketMessageType.Binary)
            {
                if (me.Code != "" && data.AsSpan().StartsWith(Encoding.ASCII.GetBytes("P2P:" + me.Code)))
                    await (Other()?.Send(data, WebSocketMessageType.Binary) ?? Task.CompletedTask);
                continue;
            }
            var msg = JsonSerializer.Deserialize<JsonElement>(data);
            if (msg.GetProperty("type").GetString() != "p2p_register")
            {
                await (Other()?.Send(data, WebSocketMessageType.Text) ?? Task.CompletedTask);
                continue;
            }
            me.Role = msg.GetProperty("role").GetString() ?? "";
            me.Code = msg.GetProperty("pairCode").GetString() ?? "";
            Peer? other;
            // Joining and looking for the peer in one step pairs the two once, by the later one.
            lock (peers) { peers.Add(me); other = Other(); }
            await me.Send(new { type = "p2p_registered", role = me.Role, pairCode = me.Code });
            if (other != null)
            {
                await me.Send(new { type = "p2p_paired" });
                await other.Send(new { type = "p2p_paired" });
            }
        }
    }
    catch (WebSocketException) { } // a client that went without a close handshake
    finally
    {
        lock (peers) peers.Remove(me);
        await (Other()?.Send(new { type = "p2p_peer_disconnected" }) ?? Task.CompletedTask);
    }
});

app.Run();

/// <summary>
/// One WebSocket client; its sends wait on each other so that none overlap.
/// </summary>
class Peer(WebSocket socket)
{
    private readonly SemaphoreSlim sending = new(1, 1);
    public WebSocket Socket => socket;
    public string Role = "", Code = "";

    public Task Send(object message) => Send(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text);

    public async Task Send(byte[] data, WebSocketMessageType type)
    {
        await sending.WaitAsync();
        try { await socket.SendAsync(data, type, true, default); }
        catch (WebSocketException) { } // the peer's own loop ends on a dropped socket
        finally { sending.Release(); }
    }
}
