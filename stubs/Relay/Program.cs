// Stand-in for the support relay (support-relay.example): it opens sessions, lets a technician join
// one, carries each side's messages to the other over the session WebSocket, answers judge, watch,
// and stores and counts reports, stats, bench and units. Settings: AITECH_PASSCODE (the technicians'
// passcode, default "technician") and AITECH_GRACE_SECONDS (how long a side may stay away, default 120).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var passcode = Environment.GetEnvironmentVariable("AITECH_PASSCODE") ?? "technician";
var grace = TimeSpan.FromSeconds(int.Parse(Environment.GetEnvironmentVariable("AITECH_GRACE_SECONDS") ?? "120"));
var sessions = new ConcurrentDictionary<string, Session>();
var stored = new ConcurrentDictionary<string, ConcurrentQueue<string>>();

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.Zero });

bool Technician(HttpRequest r) => r.Headers["X-Tech-Passcode"] == passcode;
IResult Json(object value) => Results.Text(JsonSerializer.Serialize(value), "application/json");

app.MapPost("/session", async (HttpRequest r) =>
{
    var body = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync());
    var s = new Session
    {
        Code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6),
        ClientToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
        Host = (string?)body?["host"] ?? "",
        Record = (string?)body?["consent"] == "2",
    };
    sessions[s.Code] = s;
    return Json(new { code = s.Code, clientToken = s.ClientToken });
});

app.MapPost("/session/{code}/join", (string code, HttpRequest r) =>
{
    if (!Technician(r)) return Results.Text("wrong passcode", statusCode: 401);
    if (!sessions.TryGetValue(code, out var s)) return Results.Text("no such session", statusCode: 404);
    lock (s)
    {
        // A technician who has left may join again with a new token; one who is on the call holds the code.
        if (s.Tech.Peer != null) return Results.Text("already joined", statusCode: 404);
        s.TechToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    }
    return Json(new { techToken = s.TechToken, bundleId = Guid.NewGuid().ToString("N"), record = s.Record,
        serverNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
});

app.MapPost("/session/{code}/watch", (string code, HttpRequest r) =>
{
    if (!Technician(r)) return Results.Text("wrong passcode", statusCode: 401);
    if (!sessions.TryGetValue(code, out var s)) return Results.Text("no such session", statusCode: 404);
    if (s.Rd == null) return Results.Text("no screen shared yet", statusCode: 409);
    return Json(new { rd = s.Rd, host = s.Host });
});

foreach (var path in new[] { "report", "bench", "units" })
    app.MapPost("/" + path, async (HttpRequest r) =>
    {
        if (!Technician(r)) return Results.Text("wrong passcode", statusCode: 401);
        var list = stored.GetOrAdd(path, _ => new());
        list.Enqueue(await new StreamReader(r.Body).ReadToEndAsync());
        return Json(new { stored = list.Count });
    });

app.MapPost("/stats", (HttpRequest r) => !Technician(r) ? Results.Text("wrong passcode", statusCode: 401)
    : Json(new { sessions = sessions.Count, reports = Count("report"), bench = Count("bench"), units = Count("units") }));
int Count(string path) => stored.TryGetValue(path, out var list) ? list.Count : 0;

app.Map("/session/{code}/ws", async (string code, HttpContext c) =>
{
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    if (!sessions.TryGetValue(code, out var s)) { c.Response.StatusCode = 404; return; }
    string role = c.Request.Headers["X-Session-Role"].ToString();
    string? token = role == "client" ? s.ClientToken : role == "tech" ? s.TechToken : null;
    if (token == null || c.Request.Headers["X-Session-Token"] != token) { c.Response.StatusCode = 401; return; }
    var me = new Peer(await c.WebSockets.AcceptWebSocketAsync());
    var side = role == "client" ? s.Client : s.Tech;
    Peer? old;
    string[] held;
    lock (s) { old = side.Peer; side.Peer = me; side.Joined = true; held = side.Held.ToArray(); side.Held.Clear(); }
    if (old != null) { await old.Send("{\"type\":\"replaced\"}"); await old.Close(); }
    foreach (var m in held) { await me.Send(m); if (role == "client") Delivered(s, m); }
    var buf = new byte[65536];
    var text = new StringBuilder();
    try
    {
        while (me.Socket.State == WebSocketState.Open)
        {
            var r = await me.Socket.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) break;
            text.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
            if (!r.EndOfMessage) continue;
            string message = text.ToString(); text.Clear();
            if (message == "ping") { await me.Send("pong"); continue; }
            await Pass(s, role, message, me);
        }
    }
    catch (Exception) { }
    lock (s) if (side.Peer == me) { side.Peer = null; side.AwaySince = DateTime.UtcNow; }
});

// One message from a side: judge is answered here, every other message goes on to the other side,
// held until it connects when it is away.
async Task Pass(Session s, string role, string message, Peer me)
{
    JsonNode? m = null;
    try { m = JsonNode.Parse(message); } catch (JsonException) { }
    string? type = (string?)m?["type"], id = m?["id"]?.ToString();
    if (role == "tech" && type == "judge")
    {
        await me.Send(JsonSerializer.Serialize(new { type = "judged", id, outcome = s.LastCommand == null ? "no command" : s.Outcome }));
        return;
    }
    if (role == "client" && (type == "result" || type == "error") && id != null)
    {
        if (id == s.LastCommand) s.Outcome = "answered";
        if (type == "result" && s.Ops.TryGetValue(id, out var op) && op == "open_screen") s.Rd = (string?)m!["output"];
    }
    var other = role == "client" ? s.Tech : s.Client;
    Peer? to;
    lock (s)
    {
        if (role == "tech" && type == "command" && id != null)
        {
            s.LastCommand = id; s.Outcome = "not delivered"; s.Ops[id] = (string?)m!["op"] ?? "";
        }
        to = other.Peer;
        if (to == null) other.Held.Enqueue(message);
    }
    if (to != null && await to.Send(message) && role == "tech") Delivered(s, message);
}

void Delivered(Session s, string message)
{
    try { if (JsonNode.Parse(message)?["id"]?.ToString() is { } id && id == s.LastCommand && s.Outcome == "not delivered") s.Outcome = "delivered"; }
    catch (JsonException) { }
}

// A side that has been away past the grace period ends the call for the other.
_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(500);
        foreach (var s in sessions.Values)
            foreach (var (away, other, who) in new[] { (s.Client, s.Tech, "the customer"), (s.Tech, s.Client, "the technician") })
            {
                Peer? to;
                lock (s)
                {
                    if (!away.Joined || away.Peer != null || DateTime.UtcNow - away.AwaySince < grace) continue;
                    sessions.TryRemove(s.Code, out _);
                    to = other.Peer;
                }
                if (to != null) { await to.Send(JsonSerializer.Serialize(new { type = "ended", reason = who + " left the call" })); await to.Close(); }
            }
    }
});

app.Run();

class Session
{
    public string Code = "", ClientToken = "", Host = "";
    public string? TechToken, LastCommand, Rd;
    public bool Record;
    public string Outcome = "not delivered";
    public readonly Side Client = new(), Tech = new();
    public readonly ConcurrentDictionary<string, string> Ops = new();
}

class Side
{
    public Peer? Peer;
    public bool Joined;
    public DateTime AwaySince;
    public readonly Queue<string> Held = new();
}

class Peer(WebSocket socket)
{
    public readonly WebSocket Socket = socket;
    readonly SemaphoreSlim gate = new(1, 1);

    public async Task<bool> Send(string text)
    {
        await gate.WaitAsync();
        try { await Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); return true; }
        catch (Exception) { return false; }
        finally { gate.Release(); }
    }

    // Closes after what was sent has gone out, so the last message is not lost.
    public async Task Close()
    {
        await gate.WaitAsync();
        try { await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", new CancellationTokenSource(5000).Token); }
        catch (Exception) { Socket.Abort(); }
        finally { gate.Release(); }
    }
}
