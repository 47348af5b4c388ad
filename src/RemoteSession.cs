using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace PelreRio;

/// One support call. Both sides live here:
///   the customer PC runs StartCustomer and keeps the socket open
///   the technician runs JoinTechnician with the customer's code
///   Command sends one command to the customer and waits for the answer
///
/// Judge() tells us whether a lost command died BEFORE the customer PC
/// ever saw it (resending is safe, nothing ran) or AFTER (it might have
/// run — resending risks double execution). Send also reopens the socket
/// by itself if it died, so a network hiccup no longer ends the call —
/// both sides reconnect with the same token.

internal sealed class RemoteSession : IDisposable
{
    public static readonly string BaseUrl = Environment.GetEnvironmentVariable("AITECH_RELAY") ?? "https://support-relay.example";
    /// <summary>
    /// The 30 s limit applies to every Post, including the join that is timed below.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public string? Code { get; private set; }
    public string? ClientToken { get; private set; }
    public string? TechToken { get; private set; }
    public string? BundleId { get; private set; }
    public bool Record { get; private set; }   // customer consented: save a support bundle
    // Milliseconds to ADD to this PC's UTC clock to get the server's clock.
    // Zero when the server does not send its clock.
    public long ClockOffsetMs { get; private set; }
    public long RoundTripMs { get; private set; }      // round trip of the join request
    public event Action<bool>? OnlineChanged;          // true = socket open, false = trying to get one back

    string? role, token;
    ClientWebSocket? socket;
    TaskCompletionSource<bool> online = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly object gate = new();
    readonly Dictionary<string, TaskCompletionSource<JsonElement>> pending = new();
    readonly CancellationTokenSource cancel = new();
    readonly SemaphoreSlim sending = new(1, 1);  // one writer at a time on a WebSocket
    long lastHeard;                              // Environment.TickCount64 of the last byte received
    bool reconnecting;
    Action<JsonElement>? onMessage;
    readonly List<JsonElement> early = new();    // messages that arrived before anyone was listening
    bool ended;                                  // the other side has gone

    // The other PC's messages (screenshot, clipboard result, aiSay...). Also used while waiting for a reply.
    // Anything that arrived before a handler was attached is replayed now, not lost.
    public event Action<JsonElement>? OnMessage
    {
        add
        {
            JsonElement[]? leftover = null;
            // The backlog is taken under the lock but replayed outside it. Only the newly added
            // handler receives the replay.
            lock (gate) { onMessage += value; if (early.Count > 0) { leftover = early.ToArray(); early.Clear(); } }
            if (leftover != null) foreach (var m in leftover) value(m);
        }
        remove { lock (gate) onMessage -= value; }
    }

    // ------------------------------------------------------------------ public

    public static async Task<RemoteSession> StartCustomer()
    {
        var s = new RemoteSession();
        // Name and machine go in the session up front, so the server knows
        // who a code belongs to.
        var body = JsonSerializer.Serialize(new Dictionary<string, string> {
            ["consent"] = "2",
            ["user"]    = Environment.UserDomainName + "\\" + Environment.UserName,
            ["host"]    = Environment.MachineName,
        });
        using var doc = JsonDocument.Parse(await Post("/session", null, body));
        s.Code = doc.RootElement.GetProperty("code").GetString();
        s.ClientToken = doc.RootElement.GetProperty("clientToken").GetString();
        await s.Connect("client", s.ClientToken!);
        return s;
    }

    public static async Task<RemoteSession> JoinTechnician(string? code, string? email, string? passcode, string? version)
    {
        // The code is trimmed and upper-cased before it goes into the URL. Watch does the same.
        var s = new RemoteSession { Code = (code ?? "").Trim().ToUpperInvariant() };
        var headers = new Dictionary<string, string> {
            ["X-Tech-Email"] = email ?? "",
            ["X-Tech-Passcode"] = passcode ?? "",
            ["X-Tech-Version"] = version ?? ""
        };
        // Time the round trip on this side's clock only. The worker's clock
        // is a different clock, so its reading is turned into an offset
        // against the midpoint of this one. It is an estimate: the two legs
        // of the trip are rarely equal. Workers that do not send the field
        // leave the offset at zero.
        var sent  = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var reply = await Post("/session/" + s.Code + "/join", headers, "");
        var back  = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using (var doc = JsonDocument.Parse(reply))
        {
            s.TechToken = doc.RootElement.GetProperty("techToken").GetString();
            // Absent on a server that predates the field - only then is there
            // no bundle, and only then is there nothing to record.
            s.BundleId = doc.RootElement.TryGetProperty("bundleId", out var b) && b.ValueKind == JsonValueKind.String
                       ? b.GetString() : null;
            // Recording needs both a bundle id and an explicit true. A missing or non-boolean
            // "record" means no recording.
            s.Record = s.BundleId != null
                    && doc.RootElement.TryGetProperty("record", out var rec)
                    && rec.ValueKind == JsonValueKind.True;
            if (doc.RootElement.TryGetProperty("serverNow", out var sn) && sn.ValueKind == JsonValueKind.Number)
            {
                // Worked example: sent = 1000 and back = 1200 give a midpoint of 1100, so a
                // serverNow of 5150 gives an offset of 4050 ms and a round trip of 200 ms. The
                // estimate assumes both legs took half the trip.
                s.ClockOffsetMs = sn.GetInt64() - (sent + back) / 2;
                s.RoundTripMs = back - sent;
            }
        }
        await s.Connect("tech", s.TechToken!);
        return s;
    }

    // Posts one case report as JSON.
    public static Task<string> Report(string? email, string? passcode, string json)
        => Post("/report", new() {
            ["X-Tech-Email"] = email ?? "", ["X-Tech-Passcode"] = passcode ?? ""
        }, json);

    public static Task<string> Stats(string? email, string? passcode)
        => Post("/stats", new() {
            ["X-Tech-Email"] = email ?? "", ["X-Tech-Passcode"] = passcode ?? ""
        }, "");

    public static async Task<string> Bench(string? passcode, string json)
    {
        var headers = new Dictionary<string, string> { ["X-Tech-Passcode"] = passcode ?? "" };
        // Any HttpRequestException gets exactly one retry. A second failure without an inner
        // exception propagates unchanged.
        try { return await Post("/bench", headers, json); }
        catch (HttpRequestException)
        {
            // One retry; a second failure carries its underlying cause in the message.
            try { return await Post("/bench", headers, json); }
            catch (HttpRequestException ex) when (ex.InnerException != null)
            { throw new HttpRequestException(ex.Message + " " + ex.InnerException.Message, ex); }
        }
    }

    public static Task<string> Units(string? passcode, string json)
        => Post("/units", new() { ["X-Tech-Passcode"] = passcode ?? "" }, json);

    // Joins someone ELSE's call to watch their screen, read-only. The code
    // comes from the person on that call. Returns the room id the frames
    // must arrive on, and who the customer is for the window title.
    public static async Task<(string Room, string Host)> Watch(string code, string? email, string? passcode, string? version)
    {
        var headers = new Dictionary<string, string> {
            ["X-Tech-Email"] = email ?? "",
            ["X-Tech-Passcode"] = passcode ?? "",
            ["X-Tech-Version"] = version ?? ""
        };
        using var doc = JsonDocument.Parse(
            await Post("/session/" + (code ?? "").Trim().ToUpperInvariant() + "/watch", headers, ""));
        var room = doc.RootElement.TryGetProperty("rd", out var r) && r.ValueKind == JsonValueKind.String
                 ? r.GetString() : null;
        if (room == null) throw new InvalidOperationException("The call has no screen to join.");
        var host = doc.RootElement.TryGetProperty("host", out var h) && h.ValueKind == JsonValueKind.String
                 ? h.GetString()! : "";
        return (room, host);
    }

    static async Task<string> Post(string path, Dictionary<string, string>? headers, string body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (headers != null) foreach (var kv in headers)
            req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        // The 404 and 409 handling is path-specific. On other paths those statuses fall through to
        // the generic error below.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound && path.EndsWith("/join"))
            throw new InvalidOperationException("That code is not active (expired, already joined, or mistyped). "
                + "Ask the customer for the code on their screen now.");
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound && path.EndsWith("/watch"))
            throw new InvalidOperationException("No live call with that code. "
                + "Ask the technician on the call for the customer code.");
        if (res.StatusCode == System.Net.HttpStatusCode.Conflict && path.EndsWith("/watch"))
            throw new InvalidOperationException("The customer is not sharing the screen yet. "
                + "Ask the technician on the call to press Open screen, then press Join screen again.");
        // An empty error body is reported as the status name.
        if (!res.IsSuccessStatusCode) throw new InvalidOperationException(text.Length == 0 ? res.StatusCode.ToString() : text);
        return text;
    }

    // ------------------------------------------------------------------ socket

    async Task Connect(string role, string token)
    {
        this.role = role; this.token = token;
        await Open();
        _ = KeepAlive();
    }

    async Task Open()
    {
        var ws = new ClientWebSocket();
        ws.Options.SetRequestHeader("X-Session-Role", role!);
        ws.Options.SetRequestHeader("X-Session-Token", token!);
        // Lets a failed connect report the real HTTP status.
        ws.Options.CollectHttpResponseDetails = true;
        var url = new Uri(BaseUrl.Replace("https://", "wss://").Replace("http://", "ws://") + "/session/" + Code + "/ws");
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token))
        {
            // The token is linked to `cancel`, so Dispose also aborts a connect in progress.
            limit.CancelAfter(15000);
            try { await ws.ConnectAsync(url, limit.Token); }
            // 404 = no active session; 401 = wrong role token. Both are final.
            catch when (ws.HttpStatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.Unauthorized)
            { ws.Dispose(); throw new SessionOverException(); }
            catch { ws.Dispose(); throw; }
        }
        // A new socket counts as just heard, so KeepAlive does not flag it as silent before any
        // traffic arrives.
        Interlocked.Exchange(ref lastHeard, Environment.TickCount64);
        // The socket is stored before `online` completes, so any sender released by the completion
        // reads the new socket, never the dead one.
        lock (gate) socket = ws;
        online.TrySetResult(true);
        _ = Receive(ws);
    }

    // Exactly one reconnect runs at a time and the dead socket is aborted
    // instead of disposed: a worker can cut the line while its own Send is
    // still writing, and Abort turns that into an exception in that Send.
    async Task Reconnect(ClientWebSocket dead, string why)
    {
        lock (gate)
        {
            // Only the death of the current socket starts a reconnect. A Receive loop that ends on
            // an already-replaced socket, or a second caller while one reconnect runs, returns
            // here without doing anything.
            if (reconnecting || dead != socket || cancel.IsCancellationRequested) return;
            reconnecting = true;
            SendLog.Line("remote " + role + " reconnect: " + why);
            // This is a fresh, unfinished task, so senders and Judge block until Open succeeds
            // again. The old task stays completed for anyone already past it.
            online = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        try { dead.Abort(); } catch { }
        OnlineChanged?.Invoke(false);
        var delay = 1000;
        var giveUp = Environment.TickCount64 + 10 * 60 * 1000;   // ten minutes, then the call is over
        var over = false;
        while (!cancel.IsCancellationRequested && Environment.TickCount64 < giveUp)
        {
            try
            {
                await Open();
                lock (gate) reconnecting = false;
                OnlineChanged?.Invoke(true);
                return;
            }
            catch (SessionOverException)
            {
                // The other side has gone, not just the route between us.
                // Retrying just keeps producing the same refusal.
                over = true;
                break;
            }
            catch { }
            try { await Task.Delay(delay, cancel.Token); } catch { return; }
            // Waits run 1, 2, 4, 8 s, then 10 s each until the ten minutes are up.
            delay = Math.Min(delay * 2, 10000);
        }
        lock (gate) reconnecting = false;
        if (cancel.IsCancellationRequested) return;
        // The local notice goes through Deliver like a server message, so it sets `ended` and
        // reaches the same handlers.
        Deliver(JsonDocument.Parse("{\"type\":\"ended\",\"reason\":\""
            + (over ? "the session is over" : "the connection could not be restored") + "\"}").RootElement.Clone());
    }

    async Task Receive(ClientWebSocket ws)
    {
        var buf = new byte[65536];
        var builder = new MemoryStream();   // one WebSocket message can arrive in several reads, decoded whole
        var why = "socket state " + ws.State;   // carried into the reconnect notice below
        try
        {
            while (ws.State == WebSocketState.Open && !cancel.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(buf, cancel.Token);
                if (r.MessageType == WebSocketMessageType.Close) { why = "closed by the worker " + r.CloseStatus + " " + r.CloseStatusDescription; break; }
                Interlocked.Exchange(ref lastHeard, Environment.TickCount64);
                builder.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(builder.ToArray()); builder.SetLength(0);
                // The keep-alive answer is plain text, not JSON, and never reaches Deliver.
                if (text == "pong") continue;   // keep-alive answer
                JsonElement msg;
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    // Clone is required because `doc` is disposed at the end of this block.
                    msg = doc.RootElement.Clone();
                }
                catch { continue; }
                Deliver(msg);
            }
        }
        catch (Exception ex) { why = "receive failed: " + ex.Message; }
        // After "ended" or Dispose, a closed socket is final and no reconnect starts.
        if (!ended && !cancel.IsCancellationRequested) _ = Reconnect(ws, why);
    }

    void Deliver(JsonElement msg)
    {
        if (msg.TryGetProperty("type", out var tElem))
        {
            if (tElem.GetString() == "replaced") return;   // never shown: the newer socket will carry the call
            // A second "ended", whether from the server or from Reconnect, is dropped, so
            // listeners see the call end once.
            if (tElem.GetString() == "ended") { if (ended) return; ended = true; }
        }
        Action<JsonElement>? handler;
        lock (gate)
        {
            // A reply carries the id of the command it answers; route it to that caller.
            if (msg.TryGetProperty("id", out var idElem) && msg.TryGetProperty("type", out var tEl))
            {
                var t = tEl.GetString();
                var id = idElem.GetString();
                if ((t == "result" || t == "error"
                  || t == "feedbackOk" || t == "judged")
                  && id != null && pending.TryGetValue(id, out var wait))
                {
                    pending.Remove(id);
                    wait.TrySetResult(msg);
                }
            }
            else if (msg.TryGetProperty("type", out var tEl2) && tEl2.GetString() == "error"
                     && pending.Count == 1)
            {
                // An error without an id: with exactly one call waiting there
                // is no ambiguity, so answer it.
                string? sole = null;
                // This takes the single key of a one-entry dictionary.
                foreach (var k in pending.Keys) { sole = k; break; }
                var w = pending[sole!];
                pending.Remove(sole!);
                w.TrySetResult(msg);
            }
            handler = onMessage;
            // With no handler attached, the message is kept and replayed when one subscribes.
            if (handler == null) early.Add(msg);
        }
        // The handler is called outside the lock, so it can call back into the session.
        handler?.Invoke(msg);
    }

    public Task Send(object message) => SendBytes(JsonSerializer.SerializeToUtf8Bytes(message));

    async Task SendBytes(byte[] data)
    {
        for (int attempt = 0; ; attempt++)
        {
            // Wait for the road ourselves instead of having WebSocket.SendAsync
            // throw: a send caught by a reconnect would otherwise disappear
            // without trace or error.
            Task up;
            lock (gate) up = online.Task;
            if (await Task.WhenAny(up, Task.Delay(60000, cancel.Token)) != up)
                throw new System.IO.IOException("the connection to the session is down");
            ClientWebSocket ws;
            lock (gate) ws = socket!;
            await sending.WaitAsync(cancel.Token);
            // Only the first failure is retried. Reconnect replaces `online` under the lock before
            // its first await, so after `continue` this loop waits for the new socket. If another
            // reconnect already swapped the socket, the retry goes straight to that one. A second
            // failure propagates to the caller.
            try { await ws.SendAsync(data, WebSocketMessageType.Text, true, cancel.Token); return; }
            catch (Exception ex) when (attempt == 0 && !cancel.IsCancellationRequested)
            { _ = Reconnect(ws, "send failed: " + ex.Message); continue; }
            finally { sending.Release(); }
        }
    }

    // Without this the worker's idle timeout closes a quiet line, and
    // a customer who stops to think about what they are seeing is hung up on.
    // A line that stays silent is the stronger signal: a TCP connection can
    // hide behind a NAT or a sleeping laptop while SendAsync still returns
    // without error, so receipt is measured from ANY traffic, not only our
    // own pings.
    async Task KeepAlive()
    {
        var ping = Encoding.UTF8.GetBytes("ping");   // not wrapped: the worker never shows it as a command
        while (!cancel.IsCancellationRequested && !ended)
        {
            try { await Task.Delay(15000, cancel.Token); } catch { break; }
            ClientWebSocket ws; bool busy;
            // During a reconnect the stored socket is the dead one, so neither the silence check
            // nor a ping is attempted.
            lock (gate) { ws = socket!; busy = reconnecting; }
            if (busy) continue;
            // Pings go every 15 s, so 40 s of silence means more than two ping intervals passed
            // with no pong or any other message.
            if (Environment.TickCount64 - Interlocked.Read(ref lastHeard) > 40000)
            { _ = Reconnect(ws, "nothing heard for 40 s"); continue; }
            try
            {
                // This shares the semaphore with SendBytes, so a ping is never written in the
                // middle of a command frame.
                await sending.WaitAsync(cancel.Token);
                try
                {
                    using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel.Token);
                    limit.CancelAfter(5000);
                    await ws.SendAsync(ping, WebSocketMessageType.Text, true, limit.Token);
                }
                finally { sending.Release(); }
            }
            catch (Exception ex) { if (!cancel.IsCancellationRequested) _ = Reconnect(ws, "ping failed: " + ex.Message); }
        }
    }

    public CancellationToken StopToken { get; set; }

    public async Task<string> Command(string op, Dictionary<string, string> args, int waitMs = 150000)
    {
        // A random id, not a counter: "0","1","2" would collide after an app
        // restart inside the call.
        var id = Guid.NewGuid().ToString("N")[..12];
        var wait = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply that arrives immediately still finds its waiter in
        // Deliver.
        lock (gate) pending[id] = wait;
        try { await Send(new Dictionary<string, object?> { ["type"] = "command", ["id"] = id, ["op"] = op, ["args"] = args }); }
        catch { lock (gate) pending.Remove(id); throw; }
        try
        {
            var stop = StopToken;
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // waitMs allows for long jobs but stays FINITE: nothing hangs forever.
            limit.CancelAfter(waitMs);
            // This delay never finishes by itself. It completes only when waitMs elapses or
            // StopToken fires.
            if (await Task.WhenAny(wait.Task, Task.Delay(Timeout.Infinite, limit.Token)) != wait.Task)
            {
                lock (gate) pending.Remove(id);
                // A user stop is reported as a cancellation, and only a plain timeout as
                // TimeoutException.
                if (stop.IsCancellationRequested) throw new OperationCanceledException(stop);
                throw new TimeoutException("the customer PC did not answer");
            }
        }
        catch (ObjectDisposedException)
        {
            lock (gate) pending.Remove(id);
            throw new OperationCanceledException();
        }
        var r = wait.Task.Result;
        // A reply with "output" yields that string, one with "error" throws, and anything else
        // comes back as raw JSON text.
        if (r.TryGetProperty("output", out var text)) return text.GetString()!;
        if (r.TryGetProperty("error", out var err)) throw new InvalidOperationException(err.GetString());
        return r.ToString();
    }

    // What to do when the judge's wait is over. An answer is a real reply
    // to read. A timeout ends it. A DROP (the road went down) is worth a
    // resend on the fresh road; a second drop means there is no usable road.
    internal static int JudgeWait(bool answered, bool dropped, bool timedOut, int sent)
    {
        if (answered) return 0;
        // A timeout always ends it, and so does a drop on the second or later send. Only the first
        // drop earns a resend.
        if (timedOut || (dropped && sent >= 2)) return 2;
        if (dropped) return 1;
        return 2;   // definitive ending with nothing to read: stop, do not resend
    }

    // The delivery verdict for a command whose answer never came: asks the
    // server whether the command was seen. Returns the verdict when it
    // carries an outcome, otherwise null.
    public async Task<JsonElement?> Judge(int timeoutMs)
    {
        var id = Guid.NewGuid().ToString("N")[..12];
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // `road` completes when the socket goes down while this judge waits. It is replaced after
        // each recovery so that a later drop can be seen too.
        var road = new TaskCompletionSource<bool>[] { new(TaskCreationOptions.RunContinuationsAsynchronously) };

        void Restore(bool up)
        {
            // Only the down edge is signalled here. The return of the road is awaited through
            // `online`.
            if (!up) road[0].TrySetResult(true);
        }

        OnlineChanged += Restore;
        try
        {
            lock (gate) pending[id] = answer;
            var judge = new Dictionary<string, object?> { ["type"] = "judge", ["id"] = id };
            // One deadline for the whole verdict, across every resend. It is not restarted per
            // attempt.
            var ceiling = Task.Delay(timeoutMs);
            var sends = 0;
            while (true)
            {
                // Send itself can wait up to 60 s for the road before throwing.
                try { await Send(judge); }
                catch
                {
                    // This road is already gone: no answer is coming on it.
                    lock (gate) pending.Remove(id);
                    return null;
                }
                if (++sends > 1) SendLog.Line("remote judge resent");
                var first = await Task.WhenAny(answer.Task, ceiling, road[0].Task);
                // JudgeWait returns 0 to read the answer, 1 to resend after the road returns, and
                // 2 to give up.
                var next = JudgeWait(ReferenceEquals(first, answer.Task), ReferenceEquals(first, road[0].Task), ReferenceEquals(first, ceiling), sends);
                if (next == 0)
                {
                    var result = answer.Task.Result;
                    // A verdict without "outcome" is treated as no verdict.
                    return result.TryGetProperty("outcome", out _) ? result : null;
                }
                if (next == 2) { lock (gate) pending.Remove(id); return null; }
                // The road dropped. Wait for it to come BACK, but no longer
                // than the ceiling, then send once more.
                Task back;
                lock (gate) back = online.Task;
                if (await Task.WhenAny(back, ceiling) != back) { lock (gate) pending.Remove(id); return null; }
                road[0] = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
        finally
        {
            // Unsubscribed on every exit path so the session no longer calls this judge's Restore.
            OnlineChanged -= Restore;
        }
    }

    class SessionOverException : Exception { }

    public void Dispose()
    {
        // Cancel comes first: the Receive failure caused by the Abort below then sees cancellation
        // and does not start a reconnect.
        cancel.Cancel();
        ClientWebSocket? ws; lock (gate) ws = socket;
        try { ws?.Abort(); } catch { }
        ws?.Dispose();
        cancel.Dispose();
    }
}
