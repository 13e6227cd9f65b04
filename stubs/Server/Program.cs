// Stand-in for the cloud server the agent announces printers to: the announcement and
// work-item API, a small test API to queue server-to-agent hub calls and read back what the
// agent answered, and just enough of a classic ASP.NET SignalR 2 endpoint (hub "MainHub",
// server-sent events and long polling) for Microsoft.AspNet.SignalR.Client 2.4.2.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var state = new State();

app.MapPost("/api/announcement", async (HttpContext ctx) =>
{
    var body = await ReadJson(ctx) as JsonObject ?? new JsonObject();
    string Key(string n) => body[n]?.ToJsonString() ?? "null";
    string Text(string n) => body[n]?.ToString() ?? "";
    var key = Key("model") + "|" + Key("serialNumber") + "|" + Key("serialNumberSnmpPdu");
    string id; bool connect;
    lock (state)
    {
        if (!state.Ids.TryGetValue(key, out id!)) state.Ids[key] = id = "dev-" + (state.Ids.Count + 1);
        connect = state.HasWork(id);
    }
    Console.WriteLine($"announcement: {Text("manufacturer")} {Text("model")} serial {Text("serialNumber")} -> {id} (connect={connect.ToString().ToLowerInvariant()})");
    await WriteJson(ctx, new JsonObject { ["deviceId"] = id, ["connect"] = connect });
});

app.MapGet("/api/workitems/{deviceId}", (string deviceId) =>
{
    lock (state) return Results.Text(state.HasWork(deviceId) ? "true" : "false", "application/json");
});

app.MapPost("/test/work/{deviceId}/{method}", async (HttpContext ctx, string deviceId, string method) =>
{
    var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    var hubArgs = new JsonArray();
    if (!string.IsNullOrWhiteSpace(text)) hubArgs.Add(JsonNode.Parse(text));
    var msg = new JsonObject { ["H"] = "MainHub", ["M"] = method, ["A"] = hubArgs }.ToJsonString();
    lock (state)
    {
        state.Queue(deviceId).Add(msg);
        if (state.Current.TryGetValue(deviceId, out var c)) c.Signal.Release();
    }
});

app.MapGet("/test/results", (HttpContext ctx) =>
{
    JsonArray all;
    lock (state) all = new JsonArray(state.Results.Select(r => r.DeepClone()).ToArray());
    return WriteJson(ctx, all);
});

app.Map("/signalr/{action}", async (HttpContext ctx) =>
{
    var action = (ctx.Request.RouteValues["action"]?.ToString() ?? "").ToLowerInvariant();
    var q = ctx.Request.Query;
    var ct = ctx.RequestAborted;
    if (action == "negotiate")
    {
        var token = Guid.NewGuid().ToString();
        lock (state) state.Conns[token] = new Conn(q["deviceId"].ToString());
        // TryWebSockets false and KeepAliveTimeout null tell the client to skip WebSockets and
        // expect no keep-alive messages, where a SignalR 2 server with default settings sends
        // keep-alives.
        await WriteJson(ctx, new JsonObject
        {
            ["Url"] = "/signalr", ["ConnectionToken"] = token, ["ConnectionId"] = token,
            ["KeepAliveTimeout"] = null, ["DisconnectTimeout"] = 30.0, ["ConnectionTimeout"] = 110.0,
            ["TryWebSockets"] = false, ["ProtocolVersion"] = q["clientProtocol"].ToString(),
            ["TransportConnectTimeout"] = 5.0, ["LongPollDelay"] = 0.0,
        });
        return;
    }
    if (action == "ping") { await WriteJson(ctx, new JsonObject { ["Response"] = "pong" }); return; }

    Conn? conn;
    lock (state) state.Conns.TryGetValue(q["connectionToken"].ToString(), out conn);
    if (conn == null) { ctx.Response.StatusCode = 400; await ctx.Response.WriteAsync("Unknown connection token"); return; }
    var sse = q["transport"] == "serverSentEvents";

    switch (action)
    {
        case "connect":
        case "reconnect":
            lock (state)
            {
                state.Current[conn.DeviceId] = conn; // a later connect of the same device replaces the old one
                if (action == "reconnect") conn.Started = true;
            }
            if (sse)
            {
                ctx.Response.ContentType = "text/event-stream";
                ctx.Response.Headers.CacheControl = "no-cache";
                await ctx.Response.WriteAsync("data: initialized\n\n", ct);
                if (action == "connect") await ctx.Response.WriteAsync($"data: {{\"C\":\"{conn.Cursor}\",\"S\":1,\"M\":[]}}\n\n", ct);
                await ctx.Response.Body.FlushAsync(ct);
                try
                {
                    while (true)
                    {
                        string? frame;
                        lock (state) { if (conn.Aborted) break; frame = state.TakeFrame(conn); }
                        if (frame != null)
                        {
                            await ctx.Response.WriteAsync("data: " + frame + "\n\n", ct);
                            await ctx.Response.Body.FlushAsync(ct);
                        }
                        else await conn.Signal.WaitAsync(TimeSpan.FromSeconds(30), ct);
                    }
                }
                catch (OperationCanceledException) { }
            }
            else if (action == "connect")
                await WriteText(ctx, $"{{\"C\":\"{conn.Cursor}\",\"S\":1,\"M\":[]}}");
            else
                await Poll(ctx, conn, TimeSpan.Zero);
            return;
        case "poll":
            // A poll is held at most 5 seconds, where a SignalR server holds it up to the
            // 110-second ConnectionTimeout this negotiate reply announces.
            await Poll(ctx, conn, TimeSpan.FromSeconds(5));
            return;
        case "start":
            await WriteJson(ctx, new JsonObject { ["Response"] = "started" });
            await ctx.Response.CompleteAsync();
            lock (state) conn.Started = true;
            conn.Signal.Release();
            return;
        case "send":
            // The client posts "data=<json>" form-encoded, not always with a form Content-Type.
            var form = QueryHelpers.ParseQuery(await new StreamReader(ctx.Request.Body).ReadToEndAsync(ct));
            var data = JsonNode.Parse(form["data"].ToString()) as JsonObject;
            var method = data?["M"]?.ToString() ?? "";
            var arg = (data?["A"] as JsonArray)?.FirstOrDefault()?.DeepClone();
            lock (state)
                state.Results.Add(new JsonObject { ["deviceId"] = conn.DeviceId, ["method"] = method, ["argument"] = arg });
            Console.WriteLine($"{method} from {conn.DeviceId}: {arg?.ToJsonString() ?? "null"}");
            // The call is only recorded, not run on a hub method, and the reply carries only the
            // invocation id with no "R" result, so the agent's Invoke gets no return value.
            await WriteJson(ctx, new JsonObject { ["I"] = data?["I"]?.ToString() ?? "" });
            return;
        case "abort":
            lock (state)
            {
                conn.Aborted = true;
                state.Conns.Remove(q["connectionToken"].ToString());
                if (state.Current.TryGetValue(conn.DeviceId, out var cur) && cur == conn) state.Current.Remove(conn.DeviceId);
            }
            conn.Signal.Release();
            return;
        default:
            ctx.Response.StatusCode = 404;
            return;
    }
});

app.Run();

// Long polling: answer at once when calls are queued, else wait up to `wait` for one to arrive.
async Task Poll(HttpContext ctx, Conn conn, TimeSpan wait)
{
    var deadline = DateTime.UtcNow + wait;
    string? frame = null;
    try
    {
        while (true)
        {
            lock (state) { if (conn.Aborted) break; frame = state.TakeFrame(conn); }
            var left = deadline - DateTime.UtcNow;
            if (frame != null || left <= TimeSpan.Zero) break;
            await conn.Signal.WaitAsync(left, ctx.RequestAborted);
        }
    }
    catch (OperationCanceledException) { return; }
    await WriteText(ctx, frame ?? $"{{\"C\":\"{conn.Cursor}\",\"M\":[]}}");
}

static async Task<JsonNode?> ReadJson(HttpContext ctx)
{
    var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    return string.IsNullOrWhiteSpace(text) ? null
        : JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
}

static Task WriteText(HttpContext ctx, string json)
{
    ctx.Response.ContentType = "application/json; charset=UTF-8";
    return ctx.Response.WriteAsync(json);
}

static Task WriteJson(HttpContext ctx, JsonNode node) => WriteText(ctx, node.ToJsonString());

class Conn(string deviceId)
{
    public string DeviceId { get; } = deviceId;
    public int Cursor;
    public bool Started, Aborted;
    public SemaphoreSlim Signal { get; } = new(0);
}

class State
{
    public Dictionary<string, string> Ids { get; } = new();               // printer key -> device id
    public Dictionary<string, List<string>> Pending { get; } = new();     // device id -> queued hub calls
    public Dictionary<string, Conn> Conns { get; } = new();               // connection token -> connection
    public Dictionary<string, Conn> Current { get; } = new();             // device id -> its latest connection
    public List<JsonObject> Results { get; } = new();

    public List<string> Queue(string deviceId) =>
        Pending.TryGetValue(deviceId, out var q) ? q : Pending[deviceId] = new List<string>();

    public bool HasWork(string deviceId) => Pending.TryGetValue(deviceId, out var q) && q.Count > 0;

    // Takes every queued call of the connection's device as one message frame, if it may be pushed now.
    public string? TakeFrame(Conn c)
    {
        if (!c.Started || c.Aborted || !Current.TryGetValue(c.DeviceId, out var cur) || cur != c || !HasWork(c.DeviceId))
            return null;
        var q = Pending[c.DeviceId];
        var frame = $"{{\"C\":\"{++c.Cursor}\",\"M\":[{string.Join(",", q)}]}}";
        q.Clear();
        return frame;
    }
}
