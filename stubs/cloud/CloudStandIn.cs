// Stands in for the HTTP APIs of the four cloud providers Setup rents servers from: Hetzner,
// DigitalOcean, Vultr and Akamai (Linode). One in-process HttpMessageHandler answers all four hosts;
// it goes in where Setup's CloudServers.For takes its handler, and it answers on the request it was
// given. Each provider keeps servers, SSH keys and firewalls per API token, as it was sent them, and
// refuses a token it never issued with its own 401. A server it starts runs its start-up script
// through Starts, as the machine's first boot would. Only the routes Setup's provider classes call.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace Valberix.Stubs.Cloud;

public sealed class CloudStandIn : HttpMessageHandler
{
    private readonly Dictionary<string, ProviderStandIn> hosts;

    public CloudStandIn()
    {
        hosts = new(StringComparer.OrdinalIgnoreCase)
        {
            ["api.hetzner.cloud"] = new HetznerStandIn(this),
            ["api.digitalocean.com"] = new DigitalOceanStandIn(this),
            ["api.vultr.com"] = new VultrStandIn(this),
            ["api.linode.com"] = new AkamaiStandIn(this),
        };
    }

    /// <summary>What a server runs at its first boot: the start-up script it was made with.</summary>
    public Action<string>? Starts { get; set; }

    /// <summary>A provider by the word Setup keeps it under: hetzner, digitalocean, vultr or akamai.</summary>
    public ProviderStandIn this[string provider] => hosts.Values.Single(p => p.Word == provider);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Uri url = request.RequestUri!;
        // A host this does not stand in for is not reached at all.
        if (!hosts.TryGetValue(url.Host, out ProviderStandIn? provider)) throw new HttpRequestException("no such host: " + url.Host);
        string? text = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancel);
        string? bearer = request.Headers.Authorization is { Scheme: "Bearer" } auth ? auth.Parameter : null;
        var (status, body) = provider.Answer(request.Method.Method, url, bearer, text);
        var response = new HttpResponseMessage((HttpStatusCode)status) { RequestMessage = request };
        if (body is not null) response.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return response;
    }
}

/// <summary>The servers, SSH keys and firewalls one API token holds, each as the provider shows it.</summary>
public sealed class Account
{
    public List<JsonObject> Servers { get; } = [];
    public List<JsonObject> Keys { get; } = [];
    public List<JsonObject> Firewalls { get; } = [];
    internal List<JsonObject> Actions { get; } = [];
}

/// <summary>One call as a provider's routes read it: the path after the API version, the query and the JSON body.</summary>
public sealed record Call(string Method, string[] Path, System.Collections.Specialized.NameValueCollection Query, JsonObject? Body)
{
    public string? this[string name] => Query[name];
}

public abstract class ProviderStandIn
{
    private readonly CloudStandIn cloud;
    private readonly string version;
    private readonly Dictionary<string, Account> accounts = new(StringComparer.Ordinal);
    private long ids = 1000;
    private int addresses;

    private protected ProviderStandIn(CloudStandIn cloud, string word, string version)
    {
        this.cloud = cloud;
        this.version = version;
        Word = word;
    }

    public string Word { get; }

    /// <summary>A read/write token of a new account, as the provider's console makes one.</summary>
    public string NewToken()
    {
        string token = RandomNumberGenerator.GetString("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 64);
        lock (accounts) accounts[token] = new Account();
        return token;
    }

    public Account AccountOf(string token)
    {
        lock (accounts) return accounts[token];
    }

    internal (int Status, JsonNode? Body) Answer(string method, Uri url, string? bearer, string? text)
    {
        lock (accounts)
        {
            if (bearer is null || !accounts.TryGetValue(bearer, out Account? account)) return Unauthorized();
            string path = url.AbsolutePath;
            if (!path.StartsWith(version + "/", StringComparison.Ordinal)) return NotFound();
            string[] parts = path[(version.Length + 1)..].Split('/', StringSplitOptions.RemoveEmptyEntries);
            JsonObject? body;
            try { body = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject; }
            catch (System.Text.Json.JsonException) { return Invalid("the body is not JSON"); }
            return Route(new Call(method, parts, HttpUtility.ParseQueryString(url.Query), body), account);
        }
    }

    private protected abstract (int, JsonNode?) Route(Call call, Account account);

    private protected abstract (int, JsonNode?) Unauthorized();

    private protected abstract (int, JsonNode?) NotFound();

    /// <summary>A body the provider cannot take, in its own words.</summary>
    private protected abstract (int, JsonNode?) Invalid(string why);

    private protected long NextId() => ++ids;

    /// <summary>A public IPv4 address from the documentation range, one a server.</summary>
    private protected string NextAddress() => "203.0.113." + (++addresses % 250 + 1);

    /// <summary>The server is up: it runs its start-up script.</summary>
    private protected void Start(string? script)
    {
        if (!string.IsNullOrEmpty(script)) cloud.Starts?.Invoke(script);
    }

    private protected static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    private protected static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    private protected static JsonObject? Find(IEnumerable<JsonObject> list, string id) =>
        list.FirstOrDefault(o => o["id"]?.ToString() == id);

    /// <summary>An OpenSSH public line's MD5 fingerprint (hex pairs joined by colons), or null when it is no such line.</summary>
    private protected static string? Fingerprint(string? line)
    {
        string[] parts = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !parts[0].StartsWith("ssh-", StringComparison.Ordinal) && !parts[0].StartsWith("ecdsa-", StringComparison.Ordinal)) return null;
        try { return string.Join(":", MD5.HashData(Convert.FromBase64String(parts[1])).Select(b => b.ToString("x2", CultureInfo.InvariantCulture))); }
        catch (FormatException) { return null; }
    }

    private protected static JsonArray Array(IEnumerable<JsonNode?> items) => new([.. items.Select(i => i?.DeepClone())]);

    private protected static string Unbase64(string? text)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(text ?? "")); }
        catch (FormatException) { return ""; }
    }
}
