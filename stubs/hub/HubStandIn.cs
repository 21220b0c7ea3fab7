// Stands in for the hub: the HTTP server on the owner's machine that runs the agents and answers the app
// (Core's HubClient) on port 8765. One fleet held in memory as JSON, seeded from fleet.json; each write
// changes what the reads then serve. Device keys, the database generation (db), request ids and the live
// token are the hub's own rules, kept here as plainly as the app reads them.
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Hub;

public sealed partial class HubStandIn : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly HubRoutes routes = new();
    private readonly Dictionary<string, JsonNode> receipts = new();
    private readonly string boot = "hub-" + Guid.NewGuid().ToString("N")[..12];
    private long seq = 1;
    private TaskCompletionSource moved = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The fleet: db, agents, needs, tasks, chats, devices, codes... as fleet.json has them.</summary>
    public JsonObject Fleet { get; }
    /// <summary>Taken by every handler while it reads or changes the fleet.</summary>
    public object Gate { get; } = new();
    public Uri Address { get; }

    private static readonly JsonSerializerOptions Snake = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private HubStandIn(Uri address, JsonObject fleet)
    {
        Address = address;
        Fleet = fleet;
        MapHub(routes);
        MapPages(routes);
        MapWrites(routes);
        MapVault(routes);
        MapOwner(routes);
        MapServer(routes);
        MapPeople(routes);
        listener.Prefixes.Add(address.ToString());
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Where the hub keeps its fleet after each change (the program's --state), as the hub keeps its
    /// database; null: in memory only.</summary>
    public string? StateFile { get; set; }

    /// <summary>Starts a hub at host:port (port 0: a free one), its fleet the one given or read from the seed
    /// (fleet.json beside the program).</summary>
    public static HubStandIn Start(string host = "127.0.0.1", int port = 0, string? seedPath = null, JsonObject? fleet = null)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Parse(host), 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        fleet ??= JsonNode.Parse(File.ReadAllText(seedPath ?? Path.Combine(AppContext.BaseDirectory, "fleet.json")))!.AsObject();
        return new HubStandIn(new Uri($"http://{host}:{port}/"), fleet);
    }

    partial void MapOwner(HubRoutes routes);
    partial void MapServer(HubRoutes routes);
    partial void MapPeople(HubRoutes routes);
    partial void MapVault(HubRoutes routes);

    public string Db => (string)Fleet["db"]!;
    /// <summary>The live token: the boot, then the state counter twice (state and activity).</summary>
    public string Token { get { lock (Gate) return $"{boot}.{seq}.{seq}"; } }

    /// <summary>A change made on the hub's side (an agent's work, the manager raising a need): live readers wake.</summary>
    public void Change(Action<JsonObject> change)
    {
        lock (Gate) change(Fleet);
        Moved();
    }

    private void Moved()
    {
        TaskCompletionSource was;
        lock (Gate)
        {
            seq++;
            was = moved;
            moved = new(TaskCreationOptions.RunContinuationsAsynchronously);
            if (StateFile is { } file)
            {
                File.WriteAllText(file + ".new", Fleet.ToJsonString());
                File.Move(file + ".new", file, overwrite: true);
            }
        }
        was.TrySetResult();
    }

    /// <summary>Waits until the token is no longer <paramref name="since"/>, or the time is up.</summary>
    public async Task WaitMovedAsync(string? since, TimeSpan wait)
    {
        Task next;
        lock (Gate)
        {
            if (since != Token) return;
            next = moved.Task;
        }
        await Task.WhenAny(next, Task.Delay(wait));
    }

    /// <summary>The next id of a kind ("need", "task", "message", "file"...), kept in the fleet's "next" object.</summary>
    public long NextId(string kind)
    {
        lock (Gate)
        {
            var next = Fleet["next"] as JsonObject ?? (JsonObject)(Fleet["next"] = new JsonObject());
            var id = next[kind] is JsonValue v ? v.GetValue<long>() : 1000;
            next[kind] = id + 1;
            return id;
        }
    }

    public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>The fleet's list of that name, made when it is missing.</summary>
    public JsonArray List(string name) => List(Fleet, name);

    public static JsonArray List(JsonObject owner, string name) =>
        owner[name] as JsonArray ?? (JsonArray)(owner[name] = new JsonArray());

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        try
        {
            HubReply reply;
            // A handler that fails is answered as the hub's fault, so the caller is not left waiting.
            try { reply = await ReplyAsync(context.Request); }
            catch (Exception e) when (e is not (HttpListenerException or IOException or ObjectDisposedException))
            {
                reply = HubReply.Refuse(500, "the hub hit an error: " + e.Message, code: "hub_fault");
            }
            var response = context.Response;
            response.StatusCode = reply.Status;
            response.ContentType = reply.ContentType;
            foreach (var (name, value) in reply.Headers) response.Headers[name] = value;
            var bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(reply.Json?.ToJsonString() ?? "{}");
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
    }

    private async Task<HubReply> ReplyAsync(HttpListenerRequest request)
    {
        var path = request.Url!.AbsolutePath.Trim('/');
        var found = routes.Find(request.HttpMethod, path);
        if (found is not { } route) return HubReply.Refuse(404, "no such route");
        using var body = new MemoryStream();
        await request.InputStream.CopyToAsync(body);
        var bytes = body.ToArray();
        JsonObject? json = null;
        if (request.ContentType?.StartsWith("application/json", StringComparison.Ordinal) == true && bytes.Length > 0)
        {
            // A file sent up may be JSON that is no object; only an object is a write's body.
            try { json = JsonNode.Parse(bytes) as JsonObject; }
            catch (JsonException) { }
        }
        var query = request.QueryString;
        var authorization = request.Headers["Authorization"];
        var key = authorization?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? authorization[7..].Trim() : null;
        JsonObject? device = null;
        lock (Gate)
        {
            if (key is not null)
                // The owner's computer is known by its key's SHA-256 alone (the claim sends only that).
                device = List("devices").OfType<JsonObject>().FirstOrDefault(d => (string?)d["key"] == key
                    || (string?)d["key_sha256"] == Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(key))));
            if (!route.Open && key is null) return HubReply.Refuse(401, "this hub wants a device key", "device_key_required");
            if (!route.Open && device is null) return HubReply.Refuse(401, "no device holds this key", "device_not_enrolled");
            if (device is not null) device["last_seen"] = Now;
            if (RefuseWrites is { } busy && request.HttpMethod == "POST" && !route.Open) return HubReply.Refuse(busy, "the hub is busy");
            var db = json?["db"]?.GetValue<string>() ?? query["db"];
            if (db is not null && db != Db) return HubReply.Refuse(409, "the hub's database is another generation", code: "hub_changed");
        }
        var hubRequest = new HubRequest
        {
            Hub = this, Method = request.HttpMethod, Path = path, Params = route.Params, Query = query,
            Headers = new NameValueCollection(request.Headers), Bytes = bytes, Body = json, Key = key, Device = device,
        };
        var write = request.HttpMethod == "POST";
        var replayKey = write && hubRequest.RequestId is { } id ? path + " " + id : null;
        object? answer;
        if (route.Locked)
        {
            lock (Gate)
            {
                // A request id already answered is answered again from what it was given, and changes nothing.
                if (replayKey is not null && receipts.TryGetValue(replayKey, out var kept))
                {
                    var again = kept.DeepClone();
                    if (again is JsonObject o && o.ContainsKey("replayed")) o["replayed"] = true;
                    return new HubReply { Json = again };
                }
                answer = route.Handler(hubRequest).GetAwaiter().GetResult();
            }
        }
        else answer = await route.Handler(hubRequest);
        var reply = answer switch
        {
            null => HubReply.Refuse(404, "there is no such thing on this hub"),
            HubReply given => given,
            JsonNode node => new HubReply { Json = node },
            _ => new HubReply { Json = JsonSerializer.SerializeToNode(answer, answer.GetType(), Snake) },
        };
        if (write && reply.Status == 200)
        {
            if (reply.Json is JsonObject receipt && hubRequest.RequestId is { } requestId)
            {
                receipt.TryAdd("ok", true);
                receipt.TryAdd("request_id", requestId);
                if (hubRequest.Client is { } client) receipt.TryAdd("client", client);
                lock (Gate) if (replayKey is not null) receipts[replayKey] = receipt.DeepClone();
            }
            Moved();
        }
        return reply;
    }

    public void Dispose() => listener.Close();
}
