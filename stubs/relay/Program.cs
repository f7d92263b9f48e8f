// Stand-in for the SolsaVan relay server, which can't be had here: a small working replacement
// written from RelayClient and ReplicationEngine, not the real server. It listens on 127.0.0.1 only,
// on the port given as its first argument (5080 without one).
//   /ws       one WebSocket per machine, named by its X-RK-Id header. On connect it says
//             {"kind":"hello","epoch":E,"seq":N}; a client that was here in this run (X-RK-Epoch = E)
//             then gets the order messages for its ID numbered above X-RK-Since. A frame
//             {"kind","to":[ids],"data"} goes to each listed ID as {"kind","from","data"}; an "order"
//             also gets the next "seq" and is kept (a bounded backlog) for replay. A frame without a
//             non-empty "to" is dropped. {"kind":"presence","ids":[...]} is answered with the listed
//             IDs connected now.
//   /license  the licence server's answer for the X-RK-Id: always refused.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls("http://127.0.0.1:" + port);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var relay = new Relay(app.Lifetime.ApplicationStopping);
app.UseWebSockets();
app.Map("/ws", relay.Accept);
app.MapGet("/license", (HttpRequest request) => Results.Json(new
{
    state = "Expired",
    message = "Licença não ativa para o ID " + request.Headers["X-RK-Id"] + " (servidor relay de teste)"
}));
Console.WriteLine("relay: ouvindo em http://127.0.0.1:" + port + " (época " + relay.Epoch + ")");
app.Run();

sealed class Relay
{
    private const int BacklogSize = 1000;
    private readonly ConcurrentDictionary<string, Peer> peers = new ConcurrentDictionary<string, Peer>();
    private readonly ConcurrentDictionary<string, Queue<KeyValuePair<long, string>>> backlogs = new ConcurrentDictionary<string, Queue<KeyValuePair<long, string>>>();
    private readonly CancellationToken stopping;
    private long seq;

    /// <summary>Stopping ends every open socket, so the clients notice the restart at once.</summary>
    public Relay(CancellationToken stopping) { this.stopping = stopping; }

    public string Epoch { get; } = Guid.NewGuid().ToString("N");

    public async Task Accept(HttpContext context)
    {
        string id = context.Request.Headers["X-RK-Id"];
        if (!context.WebSockets.IsWebSocketRequest || string.IsNullOrEmpty(id)) { context.Response.StatusCode = 400; return; }
        var peer = new Peer(await context.WebSockets.AcceptWebSocketAsync());
        await peer.Gate.WaitAsync();
        try
        {
            // Registered while its gate is held, so live messages wait until the hello and the replay are out.
            if (peers.TryGetValue(id, out Peer old)) old.Socket.Abort();
            peers[id] = peer;
            await peer.SendUnlocked(new JsonObject { ["kind"] = "hello", ["epoch"] = Epoch, ["seq"] = Interlocked.Read(ref seq) }.ToJsonString());
            if (context.Request.Headers["X-RK-Epoch"] == Epoch && long.TryParse(context.Request.Headers["X-RK-Since"], out long since))
                foreach (var kept in Backlog(id, since)) await peer.SendUnlocked(kept);
        }
        finally { peer.Gate.Release(); }
        Console.WriteLine("relay: " + id + " conectado");
        try
        {
            string text;
            while ((text = await peer.Receive(stopping)) != null) await Route(id, JsonNode.Parse(text) as JsonObject);
        }
        catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is System.Text.Json.JsonException) { }
        finally
        {
            peers.TryRemove(new KeyValuePair<string, Peer>(id, peer));
            Console.WriteLine("relay: " + id + " desconectado");
        }
    }

    private async Task Route(string from, JsonObject frame)
    {
        string kind = (string)frame?["kind"];
        if (kind == null) return;
        if (kind == "presence")
        {
            var online = new JsonArray();
            foreach (var asked in frame["ids"] as JsonArray ?? new JsonArray())
                if (peers.ContainsKey((string)asked)) online.Add((string)asked);
            if (peers.TryGetValue(from, out Peer self)) await self.Send(new JsonObject { ["kind"] = "presence", ["online"] = online }.ToJsonString());
            return;
        }
        if (frame["to"] is not JsonArray to || to.Count == 0) return;
        foreach (string target in to.Select(t => (string)t).Distinct())
        {
            var message = new JsonObject { ["kind"] = kind, ["from"] = from, ["data"] = frame["data"]?.DeepClone() };
            if (kind == "order")
            {
                long number = Interlocked.Increment(ref seq);
                message["seq"] = number;
                var backlog = backlogs.GetOrAdd(target, _ => new Queue<KeyValuePair<long, string>>());
                lock (backlog)
                {
                    backlog.Enqueue(new KeyValuePair<long, string>(number, message.ToJsonString()));
                    if (backlog.Count > BacklogSize) backlog.Dequeue();
                }
            }
            if (peers.TryGetValue(target, out Peer peer)) await peer.Send(message.ToJsonString());
        }
    }

    private List<string> Backlog(string id, long since)
    {
        if (!backlogs.TryGetValue(id, out var backlog)) return new List<string>();
        lock (backlog) return backlog.Where(kept => kept.Key > since).Select(kept => kept.Value).ToList();
    }
}

sealed class Peer
{
    public Peer(WebSocket socket) { Socket = socket; }

    public WebSocket Socket { get; }
    public SemaphoreSlim Gate { get; } = new SemaphoreSlim(1, 1);

    public async Task Send(string text)
    {
        await Gate.WaitAsync();
        try { await SendUnlocked(text); }
        catch (WebSocketException) { }
        finally { Gate.Release(); }
    }

    public Task SendUnlocked(string text)
    {
        return Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    /// <summary>The next whole text message, or null once the client closed.</summary>
    public async Task<string> Receive(CancellationToken stopping)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await Socket.ReceiveAsync(buffer, stopping);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }
}
