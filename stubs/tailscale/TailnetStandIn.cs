// Stands in for Tailscale's API (https://api.tailscale.com/api/v2) as Setup's TailscaleApi calls it,
// and for `tailscale status --json` on this PC. One tailnet: its policy file (HuJSON, with its ETag),
// its keys (the owner's API access tokens, OAuth clients and the auth keys they make), and its
// devices, this PC first. This PC's status is written to StatusFile (what VALBERIX_TAILSCALE_STATUS
// names) whenever the devices change. Run joins a machine as the `tailscale up --auth-key=…
// --hostname=…` line of its start-up script does. It goes in where TailscaleApi takes its handler,
// and answers on the request it was given. Only the routes TailscaleApi calls.
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Web;

namespace Valberix.Stubs.Tailscale;

public sealed partial class TailnetStandIn : HttpMessageHandler
{
    private const string Suffix = "tail5a1e.ts.net";
    private const string Owner = "owner@example.com";

    // A new tailnet's policy: everyone reaches everything.
    private const string FirstPolicy = """
        // Example/default ACLs for unrestricted connections.
        {
        	// Allow all connections.
        	"acls": [
        		{"action": "accept", "src": ["*"], "dst": ["*:*"]},
        	],
        }
        """;

    private readonly object gate = new();
    private readonly List<Key> keys = [];
    private readonly Dictionary<string, Key> accessTokens = new(StringComparer.Ordinal);
    private readonly List<JsonObject> devices = [];
    private string policy = FirstPolicy;

    public TailnetStandIn(string statusFile)
    {
        StatusFile = statusFile;
        lock (gate)
        {
            devices.Add(Device("my-pc", "windows", []));
            WriteStatus();
        }
    }

    /// <summary>This PC's `tailscale status --json`, kept up to date.</summary>
    public string StatusFile { get; }

    /// <summary>The tailnet's devices, as the API lists them.</summary>
    public IReadOnlyList<JsonObject> Devices { get { lock (gate) return [.. devices.Select(d => (JsonObject)d.DeepClone())]; } }

    /// <summary>An API access token of the tailnet's owner, as the admin console's Keys page makes one.</summary>
    public string NewAccessToken()
    {
        lock (gate) return Make("api", [], []).Secret;
    }

    /// <summary>What running a start-up script does to the tailnet: its `tailscale up` line joins the machine.</summary>
    public void Run(string script)
    {
        Match up = UpLine().Match(script);
        if (up.Success) Up(up.Groups["key"].Value, up.Groups["host"].Value);
    }

    /// <summary>A machine joins with an auth key under a host name; null when the key does not let it.</summary>
    public string? Up(string authKey, string hostname)
    {
        lock (gate)
        {
            Key? key = keys.FirstOrDefault(k => k.Type == "auth" && k.Secret == authKey);
            if (key is null || key.Expires < DateTimeOffset.UtcNow || key.Used && !key.Reusable) return null;
            key.Used = true;
            JsonObject device = Device(hostname, "linux", key.Tags);
            devices.Add(device);
            WriteStatus();
            return device["addresses"]![0]!.ToString();
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Uri url = request.RequestUri!;
        if (url.Host != "api.tailscale.com") throw new HttpRequestException("no such host: " + url.Host);
        string text = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancel);
        string? bearer = request.Headers.Authorization is { Scheme: "Bearer" } auth ? auth.Parameter : null;
        string? ifMatch = request.Headers.TryGetValues("If-Match", out var match) ? string.Join(",", match) : null;
        string[] path = url.AbsolutePath.StartsWith("/api/v2/", StringComparison.Ordinal)
            ? url.AbsolutePath["/api/v2/".Length..].Split('/', StringSplitOptions.RemoveEmptyEntries) : [];
        Answer answer;
        lock (gate) answer = Route(request.Method.Method, path, bearer, text, ifMatch);
        var response = new HttpResponseMessage((HttpStatusCode)answer.Status) { RequestMessage = request };
        if (answer.Body is not null) response.Content = new StringContent(answer.Body, Encoding.UTF8, answer.Type);
        if (answer.ETag is not null) response.Headers.ETag = new EntityTagHeaderValue(answer.ETag);
        return response;
    }

    private Answer Route(string method, string[] path, string? bearer, string text, string? ifMatch)
    {
        if ((method, path) is ("POST", ["oauth", "token"])) return Token(HttpUtility.ParseQueryString(text));
        Key? caller = bearer is null ? null : keys.FirstOrDefault(k => k.Type == "api" && k.Secret == bearer)
            ?? (accessTokens.TryGetValue(bearer, out Key? client) && keys.Contains(client) ? client : null);
        if (caller is null) return Message(401, "API token invalid");
        // Only the tailnet written as - is routed here, while Tailscale also takes the tailnet's
        // own name in the path. May knows no scope that covers all the others, so an OAuth client
        // holding Tailscale's all or all:read scope is refused here where Tailscale would let it
        // through.
        return (method, path) switch
        {
            ("GET", ["tailnet", "-", "settings"]) when caller.May("feature_settings:read") => Json(200, new JsonObject
            {
                ["aclsExternallyManagedOn"] = false, ["aclsExternalLink"] = "", ["devicesApprovalOn"] = false,
                ["devicesAutoUpdatesOn"] = false, ["devicesKeyDurationDays"] = 180, ["usersApprovalOn"] = false,
            }),
            ("GET", ["tailnet", "-", "acl"]) when caller.May("policy_file:read") => new(200, policy, "application/hujson", ETag()),
            ("POST", ["tailnet", "-", "acl", "validate"]) when caller.May("policy_file:read") =>
                Check(text) is { } why ? Message(200, why) : Json(200, new JsonObject()),
            ("POST", ["tailnet", "-", "acl"]) when caller.May("policy_file") => SetPolicy(text, ifMatch),
            ("POST", ["tailnet", "-", "keys"]) => MakeKey(caller, text),
            ("DELETE", ["tailnet", "-", "keys", var id]) when caller.May("oauth_keys") => EndKey(id),
            ("GET", ["tailnet", "-", "devices"]) when caller.May("devices:core:read") =>
                Json(200, new JsonObject { ["devices"] = new JsonArray([.. devices.Select(d => d.DeepClone())]) }),
            ("DELETE", ["device", var id]) when caller.May("devices:core") => RemoveDevice(id),
            (_, ["tailnet", ..] or ["device", ..]) => Message(403, "calling actor does not have enough permissions to perform this function"),
            _ => Message(404, "not found"),
        };
    }

    // The client credentials grant: a short-lived access token for an OAuth client.
    private Answer Token(System.Collections.Specialized.NameValueCollection form)
    {
        Key? client = keys.FirstOrDefault(k => k.Type == "client" && k.Id == form["client_id"] && k.Secret == form["client_secret"]);
        if (form["grant_type"] != "client_credentials" || client is null)
            return Json(401, new JsonObject { ["error"] = "invalid_client", ["error_description"] = "the client is not known" });
        string token = "tskey-api-" + Random(10) + "-" + Random(30);
        // Tokens kept here never run out, though the answer says they last 3600 seconds; Tailscale
        // stops taking its OAuth access tokens after an hour.
        accessTokens[token] = client;
        return Json(200, new JsonObject
        {
            ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 3600, ["scope"] = string.Join(' ', client.Scopes),
        });
    }

    private Answer SetPolicy(string text, string? ifMatch)
    {
        // An If-Match of ts-default gets no special handling here and brings 412 unless it equals
        // the hash, whereas Tailscale takes it to mean the policy may be overwritten only while it
        // is still the default.
        if (ifMatch is not null && ifMatch != ETag()) return Message(412, "precondition failed, invalid old hash");
        if (Check(text) is { } why) return Message(400, why);
        policy = text;
        return new(200, policy, "application/hujson", ETag());
    }

    private Answer MakeKey(Key caller, string text)
    {
        JsonObject? body;
        try { body = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { body = null; }
        if (body is null) return Message(400, "invalid request body");
        string[] tags;
        if (Value<string>(body["keyType"]) == "client")
        {
            if (!caller.May("oauth_keys")) return Message(403, "calling actor does not have enough permissions to perform this function");
            string[] scopes = Strings(body["scopes"]);
            tags = Strings(body["tags"]);
            if (scopes.Length == 0) return Message(400, "scopes are required");
            if (tags.FirstOrDefault(t => !Owned(t)) is { } stray) return Message(400, $"requested tags [{stray}] are invalid or not permitted");
            Key made = Make("client", scopes, tags);
            return Json(200, new JsonObject
            {
                ["id"] = made.Id, ["key"] = made.Secret, ["keyType"] = "client", ["created"] = Stamp(made.Created),
                ["description"] = body["description"]?.DeepClone(), ["scopes"] = new JsonArray([.. scopes.Select(s => JsonValue.Create(s))]),
                ["tags"] = new JsonArray([.. tags.Select(t => JsonValue.Create(t))]),
            });
        }
        if (!caller.May("auth_keys")) return Message(403, "calling actor does not have enough permissions to perform this function");
        JsonNode? create = body["capabilities"]?["devices"]?["create"];
        tags = Strings(create?["tags"]);
        // A client makes keys only for the tags it carries (or tags they own); every key it makes is tagged.
        if (caller.Type == "client" && tags.Length == 0) return Message(400, "tags are required for keys made by an OAuth client");
        if (tags.FirstOrDefault(t => !Owned(t) || caller.Type == "client" && !caller.Tags.Contains(t) && !OwnedBy(t, caller.Tags)) is { } denied)
            return Message(400, $"requested tags [{denied}] are invalid or not permitted");
        Key key = Make("auth", [], tags);
        key.Reusable = Value<bool>(create?["reusable"]);
        int life = Value<int>(body["expirySeconds"]) is int seconds and > 0 ? seconds : 90 * 24 * 3600;
        key.Expires = key.Created.AddSeconds(life);
        return Json(200, new JsonObject
        {
            ["id"] = key.Id, ["key"] = key.Secret, ["created"] = Stamp(key.Created), ["expires"] = Stamp(key.Expires),
            ["description"] = body["description"]?.DeepClone(), ["capabilities"] = body["capabilities"]?.DeepClone(),
        });
    }

    private Answer EndKey(string id)
    {
        if (keys.FirstOrDefault(k => k.Id == id) is not { } key) return Message(404, "key not found");
        keys.Remove(key);
        return new(200, null, "application/json", null);
    }

    private Answer RemoveDevice(string id)
    {
        if (devices.FirstOrDefault(d => d["id"]!.ToString() == id || d["nodeId"]!.ToString() == id) is not { } device) return Message(404, "device not found");
        devices.Remove(device);
        WriteStatus();
        return new(200, null, "application/json", null);
    }

    /// <summary>Why Tailscale would refuse a policy, or null: it must read as HuJSON, be an object, and every tag its rules name must have owners.</summary>
    private static string? Check(string text)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(text, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }); }
        catch (JsonException error) { return "parsing policy: " + error.Message; }
        if (root is not JsonObject file) return "the policy file is not an object";
        var owners = file["tagOwners"] as JsonObject;
        // Only the tags named in the src and dst of acls and grants are checked here; Tailscale's
        // validator checks much more, such as the groups and hosts that rules name.
        IEnumerable<string> named = new[] { "acls", "grants" }
            .SelectMany(rules => (file[rules] as JsonArray ?? []).OfType<JsonObject>())
            .SelectMany(rule => Strings(rule["src"]).Concat(Strings(rule["dst"])));
        foreach (string tag in named.Select(n => n.Split(':', 3) is ["tag", var name, ..] ? "tag:" + name : null).OfType<string>())
            if (owners?.Any(o => string.Equals(o.Key, tag, StringComparison.OrdinalIgnoreCase)) != true) return $"tag not found: \"{tag}\"";
        return null;
    }

    private bool Owned(string tag) => OwnerList(tag) is not null;

    private bool OwnedBy(string tag, string[] by) => OwnerList(tag)?.Any(by.Contains) == true;

    private string[]? OwnerList(string tag)
    {
        var owners = JsonNode.Parse(policy, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })?["tagOwners"] as JsonObject;
        return owners?.FirstOrDefault(o => string.Equals(o.Key, tag, StringComparison.OrdinalIgnoreCase)) is { Key: not null } found ? Strings(found.Value) : null;
    }

    private string ETag() => "\"" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(policy))) + "\"";

    private Key Make(string type, string[] scopes, string[] tags)
    {
        string id = "k" + Random(12) + (type == "client" ? "CNTRL" : "");
        var key = new Key(id, $"tskey-{type}-{id}-{Random(30)}", type, scopes, tags);
        keys.Add(key);
        return key;
    }

    private JsonObject Device(string hostname, string os, string[] tags)
    {
        string label = hostname.ToLowerInvariant();
        for (int n = 1; devices.Any(d => d["name"]!.ToString() == label + "." + Suffix); n++) label = hostname.ToLowerInvariant() + "-" + n;
        string address;
        do address = $"100.{RandomNumberGenerator.GetInt32(64, 128)}.{RandomNumberGenerator.GetInt32(0, 256)}.{RandomNumberGenerator.GetInt32(1, 255)}";
        while (devices.Any(d => d["addresses"]![0]!.ToString() == address));
        string id = RandomNumberGenerator.GetInt32(100_000, int.MaxValue).ToString(CultureInfo.InvariantCulture);
        return new JsonObject
        {
            ["id"] = id, ["nodeId"] = "n" + Random(10) + "CNTRL", ["hostname"] = hostname, ["name"] = label + "." + Suffix,
            ["addresses"] = new JsonArray(address, "fd7a:115c:a1e0::" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(2))),
            ["user"] = tags.Length > 0 ? "tagged-devices" : Owner, ["os"] = os, ["created"] = Stamp(DateTimeOffset.UtcNow),
            ["authorized"] = true, ["isExternal"] = false, ["connectedToControl"] = true,
            ["tags"] = new JsonArray([.. tags.Select(t => JsonValue.Create(t))]),
        };
    }

    /// <summary>This PC's status: itself, the tailnet, and every other device as a peer, online.</summary>
    private void WriteStatus()
    {
        JsonObject Node(JsonObject d) => new()
        {
            ["ID"] = d["nodeId"]!.DeepClone(), ["HostName"] = d["hostname"]!.DeepClone(), ["DNSName"] = d["name"] + ".",
            ["OS"] = d["os"]!.DeepClone(), ["TailscaleIPs"] = d["addresses"]!.DeepClone(), ["Tags"] = d["tags"]!.DeepClone(), ["Online"] = true,
        };
        JsonObject self = devices[0];
        var peers = new JsonObject();
        // Every peer is written as online, a fixed value, whereas the real command reports each
        // peer's own state.
        foreach (JsonObject peer in devices.Skip(1)) peers["nodekey:" + peer["nodeId"]] = Node(peer);
        var status = new JsonObject
        {
            ["Version"] = "1.84.0", ["BackendState"] = "Running", ["TailscaleIPs"] = self["addresses"]!.DeepClone(), ["Self"] = Node(self),
            ["MagicDNSSuffix"] = Suffix,
            ["CurrentTailnet"] = new JsonObject { ["Name"] = Owner, ["MagicDNSSuffix"] = Suffix, ["MagicDNSEnabled"] = true },
            ["Peer"] = peers,
        };
        // Written whole and then moved into place, so a reader never sees half of it.
        File.WriteAllText(StatusFile + ".new", status.ToJsonString());
        File.Move(StatusFile + ".new", StatusFile, overwrite: true);
    }

    private static Answer Json(int status, JsonNode body) => new(status, body.ToJsonString(), "application/json", null);

    private static Answer Message(int status, string message) => Json(status, new JsonObject { ["message"] = message });

    private static T? Value<T>(JsonNode? node) => node is JsonValue value && value.TryGetValue(out T? got) ? got : default;

    private static string[] Strings(JsonNode? node) =>
        node is JsonArray array ? [.. array.Select(Value<string>).OfType<string>()] : [];

    private static string Stamp(DateTimeOffset at) => at.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    private static string Random(int length) =>
        RandomNumberGenerator.GetString("abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", length);

    [GeneratedRegex(@"tailscale up .*?--auth-key=(?<key>\S+).*?--hostname=(?<host>\S+)")]
    private static partial Regex UpLine();

    private sealed record Answer(int Status, string? Body, string Type, string? ETag);

    /// <summary>An API access token (all of the owner's scopes), an OAuth client (its scopes and tags), or an auth key.</summary>
    private sealed class Key(string id, string secret, string type, string[] scopes, string[] tags)
    {
        public string Id { get; } = id;
        public string Secret { get; } = secret;
        public string Type { get; } = type;
        public string[] Scopes { get; } = scopes;
        public string[] Tags { get; } = tags;
        public DateTimeOffset Created { get; } = DateTimeOffset.UtcNow;
        public DateTimeOffset Expires { get; set; } = DateTimeOffset.MaxValue;
        public bool Reusable { get; set; }
        public bool Used { get; set; }

        /// <summary>Whether this key may do what a scope allows: a scope grants its read part too.</summary>
        public bool May(string scope) => Type == "api" || Scopes.Any(s => s == scope || s + ":read" == scope);
    }
}
