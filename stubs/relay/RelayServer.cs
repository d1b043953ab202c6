// A stand-in for ZalnoNo's relay and telemetry server, for development and tests. It is not the real
// relay: it serves what ZalnoNo's RelayClient sends and the app-health endpoints on 127.0.0.1, keeps its
// state in memory only, and answers only from what its clients sent it.
using System.Buffers.Text;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalnoNo.RelayStub;

public sealed class RelayServer : IAsyncDisposable
{
    /// <summary>One WebSocket connection: a computer or an agent once it has said hello.</summary>
    private sealed class Client(WebSocket socket)
    {
        public readonly WebSocket Socket = socket;
        public readonly SemaphoreSlim Sending = new(1, 1);
        public string? MachineId;
        public bool IsAgent;
    }

    private sealed record Computer(string Name, string Platform);

    private sealed class Link
    {
        public required string Id, Owner, CodeMode;
        public string? Code, AutoCode;
        public bool Permanent, Revoked;
        public long? ExpiresAt, LastUsedAt;
        public int Uses;
        public JsonObject Permissions = new();
    }

    /// <summary>A request the relay turns down with an error code.</summary>
    private sealed class Refusal(string code) : Exception(code);

    private readonly WebApplication _app;
    private readonly object _lock = new();
    private readonly Dictionary<string, Computer> _computers = new();  // every computer that said hello
    private readonly Dictionary<string, Client> _online = new();       // connected clients by machineId, agents too
    private readonly Dictionary<string, Link> _links = new();
    private readonly Dictionary<(Client, string), TaskCompletionSource<JsonObject>> _asked = new();
    private readonly List<JsonObject> _events = new(), _diagnostics = new();
    private int _references;

    public Uri WebSocketUri { get; private set; } = null!;
    public string HttpBase { get; private set; } = "";
    public string TelemetryEndpoint => HttpBase + "/app-health/v1";
    public IReadOnlyList<JsonObject> TelemetryEvents { get { lock (_lock) return _events.ToList(); } }
    public IReadOnlyList<JsonObject> Diagnostics { get { lock (_lock) return _diagnostics.ToList(); } }

    /// <summary>Starts serving on 127.0.0.1 at the URL's port; port 0 takes any free port.</summary>
    public static async Task<RelayServer> StartAsync(string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, new Uri(url).Port));
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
        var server = new RelayServer(builder.Build());
        await server._app.StartAsync();
        var port = new Uri(server._app.Urls.First()).Port;
        server.HttpBase = $"http://127.0.0.1:{port}";
        server.WebSocketUri = new Uri($"ws://127.0.0.1:{port}/ws");
        return server;
    }

    private RelayServer(WebApplication app)
    {
        _app = app;
        app.UseWebSockets();
        app.Map("/ws", (HttpContext http) => Serve(http));
        app.MapGet("/api/v2/links/{id}/public", (HttpContext http) => PublicPage(http));
        app.MapPost("/app-health/v1/event", async (HttpContext http) =>
        {
            if (await Body(http) is not { } body) return;
            lock (_lock) _events.Add(body);
            await Json(http, new JsonObject());
        });
        app.MapPost("/app-health/v1/diagnostics", async (HttpContext http) =>
        {
            if (await Body(http) is not { } body) return;
            string reference;
            lock (_lock) { _diagnostics.Add(body); reference = "D-" + ++_references; }
            await Json(http, new JsonObject { ["reference"] = reference });
        });
    }

    public Task WaitAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    // ---- WebSocket ----

    private async Task Serve(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
        var client = new Client(await http.WebSockets.AcceptWebSocketAsync());
        try
        {
            while (await Receive(client, _app.Lifetime.ApplicationStopping) is { } text)
            {
                JsonObject? message = null;
                try { message = JsonNode.Parse(text) as JsonObject; } catch (JsonException) { }
                if (message == null) await Send(client, new JsonObject { ["type"] = "answer", ["error"] = "bad_request" });
                else await Handle(client, message);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally { Gone(client); }
    }

    private static async Task<string?> Receive(Client client, CancellationToken stopping)
    {
        var socket = client.Socket;
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, stopping);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await client.Sending.WaitAsync();
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None); }
                finally { client.Sending.Release(); }
                return null;
            }
            text.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
        }
    }

    private static async Task Send(Client client, JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await client.Sending.WaitAsync();
        try { await client.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { } // gone: its reader cleans up
        finally { client.Sending.Release(); }
    }

    private async Task Handle(Client client, JsonObject m)
    {
        var type = Str(m, "type");
        if (type == "send") { await Pass(client, m); return; }
        if (type == "session-answer") { Answered(client, m); return; }
        var requestId = m["requestId"];
        Task<JsonObject> work;
        try
        {
            work = type switch
            {
                "hello" => Task.FromResult(Hello(client, m)),
                "machines" => Task.FromResult(Machines()),
                "link-create" => Task.FromResult(CreateLink(client, m)),
                "link-list" => Task.FromResult(ListLinks(client)),
                "link-permanent" => Task.FromResult(SetPermanent(client, m)),
                "link-revoke" => Task.FromResult(Revoke(client, m)),
                "link-info" => Task.FromResult(Info(m)),
                "link-join" => Join(client, m),
                "connect" => ConnectTo(client, m, requestId?.ToString() ?? throw new Refusal("bad_request")),
                _ => throw new Refusal("bad_request"),
            };
        }
        catch (Refusal r) { work = Task.FromResult(new JsonObject { ["error"] = r.Message }); }
        // A request that waits for another computer must not hold up this client's other messages.
        if (work.IsCompleted) await Reply(client, requestId, work);
        else _ = Reply(client, requestId, work);
    }

    private static async Task Reply(Client client, JsonNode? requestId, Task<JsonObject> work)
    {
        JsonObject result;
        try { result = await work; }
        catch (Refusal r) { result = new JsonObject { ["error"] = r.Message }; }
        var answer = new JsonObject { ["type"] = "answer", ["requestId"] = requestId?.DeepClone() };
        foreach (var (key, value) in result.ToArray()) { result.Remove(key); answer[key] = value; }
        await Send(client, answer);
    }

    private void Gone(Client client)
    {
        List<TaskCompletionSource<JsonObject>> waiting;
        lock (_lock)
        {
            if (client.MachineId is { } id && _online.GetValueOrDefault(id) == client) _online.Remove(id);
            var keys = _asked.Keys.Where(k => k.Item1 == client).ToList();
            waiting = keys.Select(k => _asked[k]).ToList();
            foreach (var k in keys) _asked.Remove(k);
        }
        foreach (var w in waiting) w.TrySetResult(new JsonObject { ["ok"] = false, ["reason"] = "offline" });
    }

    // ---- Requests ----

    private JsonObject Hello(Client client, JsonObject m)
    {
        var id = Str(m, "machineId");
        if (string.IsNullOrEmpty(id)) throw new Refusal("bad_request");
        lock (_lock)
        {
            if (client.MachineId is { } old && _online.GetValueOrDefault(old) == client) _online.Remove(old);
            client.MachineId = id;
            client.IsAgent = Str(m, "kind") == "agent";
            if (!client.IsAgent) _computers[id] = new Computer(Str(m, "name") ?? "", Str(m, "platform") ?? "");
            _online[id] = client;
        }
        return Machines();
    }

    private JsonObject Machines()
    {
        lock (_lock)
            return new JsonObject
            {
                ["machines"] = new JsonArray(_computers.Select(c => (JsonNode)new JsonObject
                {
                    ["machineId"] = c.Key, ["name"] = c.Value.Name, ["platform"] = c.Value.Platform,
                    ["online"] = _online.TryGetValue(c.Key, out var on) && !on.IsAgent,
                }).ToArray()),
            };
    }

    private JsonObject CreateLink(Client client, JsonObject m)
    {
        var owner = Me(client);
        var permanent = Flag(m, "permanent");
        long? expires = permanent ? null : Str(m, "duration") switch
        {
            "1h" => Later(1), "24h" => Later(24), "7d" => Later(24 * 7), _ => throw new Refusal("bad_request"),
        };
        var mode = Str(m, "codeMode") ?? "none";
        var code = Str(m, "code");
        if (mode is not ("none" or "owner" or "auto") || (mode == "owner" && string.IsNullOrEmpty(code)))
            throw new Refusal("bad_request");
        var link = new Link
        {
            Id = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16)), Owner = owner, CodeMode = mode,
            Code = mode == "owner" ? code : null, Permanent = permanent, ExpiresAt = expires,
            Permissions = m["permissions"]?.DeepClone() as JsonObject ?? new JsonObject(),
        };
        lock (_lock) { _links[link.Id] = link; return new JsonObject { ["link"] = Describe(link) }; }
    }

    private JsonObject ListLinks(Client client)
    {
        var me = Me(client);
        lock (_lock)
            return new JsonObject
            {
                ["links"] = new JsonArray(_links.Values.Where(l => l.Owner == me && !l.Revoked)
                    .Select(l => (JsonNode)Describe(l)).ToArray()),
            };
    }

    private JsonObject SetPermanent(Client client, JsonObject m)
    {
        lock (_lock)
        {
            var link = Own(client, m);
            link.Permanent = Flag(m, "permanent");
            link.ExpiresAt = link.Permanent ? null : Later(24);
            return new JsonObject { ["link"] = Describe(link) };
        }
    }

    private JsonObject Revoke(Client client, JsonObject m)
    {
        lock (_lock) Own(client, m).Revoked = true;
        return new JsonObject();
    }

    private JsonObject Info(JsonObject m)
    {
        lock (_lock)
        {
            var link = Find(Str(m, "id")) ?? throw new Refusal("not_found");
            if (Expired(link)) throw new Refusal("expired");
            return About(link);
        }
    }

    private async Task<JsonObject> Join(Client client, JsonObject m)
    {
        var from = Me(client);
        Link? link;
        JsonObject about;
        Client? owner = null;
        string? reason = null, announce = null;
        lock (_lock)
        {
            link = Find(Str(m, "id"));
            if (link == null) return new JsonObject { ["ok"] = false, ["reason"] = "not_found" };
            about = About(link);
            var code = Str(m, "code");
            if (Expired(link)) reason = "expired";
            else if (!_online.TryGetValue(link.Owner, out owner)) reason = "offline";
            else if (link.CodeMode == "owner")
                reason = string.IsNullOrEmpty(code) ? "code_required" : code != link.Code ? "wrong_code" : null;
            else if (link.CodeMode == "auto")
            {
                if (string.IsNullOrEmpty(code) || code != link.AutoCode)
                {
                    announce = link.AutoCode ??= RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                    reason = "code_required";
                }
                else link.AutoCode = null; // each code lets one visitor in
            }
        }
        if (reason != null)
        {
            if (announce != null)
                await Send(owner!, new JsonObject { ["type"] = "link-code", ["linkId"] = link.Id, ["code"] = announce });
            about["ok"] = false;
            about["reason"] = reason;
            return about;
        }
        var requestId = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(12));
        var answer = await Ask(owner!, requestId, new JsonObject
        {
            ["type"] = "session-request", ["requestId"] = requestId, ["from"] = from,
            ["linkId"] = link.Id, ["permissions"] = about["permissions"]!.DeepClone(),
        });
        var ok = Flag(answer, "ok");
        about["ok"] = ok;
        if (ok) lock (_lock) { link.Uses++; link.LastUsedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        else about["reason"] = Str(answer, "reason") ?? "refused";
        return about;
    }

    private async Task<JsonObject> ConnectTo(Client client, JsonObject m, string requestId)
    {
        var from = Me(client);
        Client? target;
        lock (_lock) _online.TryGetValue(Str(m, "targetMachineId") ?? "", out target);
        if (target == null) return new JsonObject { ["ok"] = false, ["reason"] = "offline" };
        // Forwarded with the asker's requestId: the owner proof is made over it.
        var request = new JsonObject { ["type"] = "session-request", ["requestId"] = m["requestId"]!.DeepClone(), ["from"] = from };
        foreach (var field in new[] { "targetMachineId", "sourceMachineId", "ownerProof", "ownerProofTimestamp" })
            if (m[field] is { } value) request[field] = value.DeepClone();
        var answer = await Ask(target, requestId, request);
        var ok = Flag(answer, "ok");
        var result = new JsonObject { ["ok"] = ok };
        if (!ok) result["reason"] = Str(answer, "reason") ?? "refused";
        return result;
    }

    /// <summary>Sends a session-request to a computer and waits for its session-answer.</summary>
    private async Task<JsonObject> Ask(Client target, string requestId, JsonObject request)
    {
        var answer = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_lock)
        {
            if (_online.GetValueOrDefault(target.MachineId ?? "") != target)
                return new JsonObject { ["ok"] = false, ["reason"] = "offline" };
            if (!_asked.TryAdd((target, requestId), answer)) throw new Refusal("bad_request");
        }
        await Send(target, request);
        return await answer.Task;
    }

    private void Answered(Client client, JsonObject m)
    {
        TaskCompletionSource<JsonObject>? waiting;
        lock (_lock) _asked.Remove((client, m["requestId"]?.ToString() ?? ""), out waiting);
        waiting?.TrySetResult(m);
    }

    /// <summary>send: hands the message to its computer with "from" added; no answer.</summary>
    private async Task Pass(Client client, JsonObject m)
    {
        Client? target = null;
        lock (_lock)
            if (client.MachineId != null) _online.TryGetValue(Str(m, "to") ?? "", out target);
        if (target == null || m["message"] is not JsonObject message) return;
        m.Remove("message");
        message["from"] = client.MachineId;
        await Send(target, message);
    }

    // ---- Links ----

    private Link? Find(string? id) =>
        id != null && _links.TryGetValue(id, out var link) && !link.Revoked ? link : null;

    private Link Own(Client client, JsonObject m) =>
        Find(Str(m, "id")) is { } link && link.Owner == client.MachineId ? link : throw new Refusal("not_found");

    private static bool Expired(Link link) =>
        link.ExpiresAt is { } at && at <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // No `url`: this stand-in has no https address, so the program uses SupportServer.PublicLinkUrl(id),
    // which is the public page served here.
    private JsonObject Describe(Link link)
    {
        var o = new JsonObject
        {
            ["id"] = link.Id,
            ["permanent"] = link.Permanent, ["codeMode"] = link.CodeMode,
            ["permissions"] = link.Permissions.DeepClone(), ["uses"] = link.Uses,
        };
        if (link.ExpiresAt is { } expires) o["expiresAt"] = expires;
        if (link.LastUsedAt is { } used) o["lastUsedAt"] = used;
        return o;
    }

    /// <summary>What a visitor learns about a link: its computer and what it allows. No client tells it an owner's name.</summary>
    private JsonObject About(Link link)
    {
        var name = _computers.GetValueOrDefault(link.Owner)?.Name ?? "";
        return new JsonObject
        {
            ["codeMode"] = link.CodeMode, ["machineId"] = link.Owner,
            ["machineName"] = name, ["permissions"] = link.Permissions.DeepClone(),
        };
    }

    private async Task PublicPage(HttpContext http)
    {
        var id = http.Request.RouteValues["id"] as string;
        JsonObject about;
        lock (_lock)
        {
            if (Find(id) is not { } link) { http.Response.StatusCode = 404; return; }
            about = About(link);
        }
        var name = WebUtility.HtmlEncode((string?)about["machineName"] ?? "");
        var permissions = about["permissions"] as JsonObject;
        var allows = new[] { ("control", "control it"), ("dropIn", "drop in to listen"), ("chat", "chat"), ("files", "send files") }
            .Where(p => Flag(permissions, p.Item1)).Select(p => p.Item2).ToList();
        var code = (string?)about["codeMode"] == "none" ? "" : "<p>You will need a code from its owner.</p>";
        http.Response.ContentType = "text/html; charset=utf-8";
        await http.Response.WriteAsync(
            $"<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>Connect to {name}</title></head><body>" +
            $"<h1>Connect to {name}</h1><p>This ZalnoNo link lets you {(allows.Count == 0 ? "do nothing yet" : string.Join(", ", allows))}.</p>" +
            $"{code}<p><a href=\"zalnono://link/{id}\">Connect</a></p></body></html>");
    }

    // ---- Helpers ----

    private static string Me(Client client) => client.MachineId ?? throw new Refusal("bad_request");

    private static long Later(int hours) => DateTimeOffset.UtcNow.AddHours(hours).ToUnixTimeMilliseconds();

    private static string? Str(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static bool Flag(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue(out bool b) && b;

    private static async Task<JsonObject?> Body(HttpContext http)
    {
        try { if (await JsonNode.ParseAsync(http.Request.Body) is JsonObject body) return body; }
        catch (JsonException) { }
        http.Response.StatusCode = 400;
        return null;
    }

    private static Task Json(HttpContext http, JsonObject body)
    {
        http.Response.ContentType = "application/json";
        return http.Response.WriteAsync(body.ToJsonString());
    }
}
