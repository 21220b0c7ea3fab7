// Stands in for Hetzner Cloud's API (https://api.hetzner.cloud/v1) as Setup's Hetzner class calls
// it: locations, pricing, server_types, ssh_keys, firewalls, servers and actions, per project token.
// A firewall applied to a server is still in use until the server is deleted.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Cloud;

/// <summary>
/// Routes each call by method and path, keeping keys, firewalls, servers and actions in the token's
/// Account. Firewalls record the servers they are applied to, so deleting a server frees them for
/// deletion. Every list answer goes through Page.
/// </summary>
public sealed class HetznerStandIn : ProviderStandIn
{
    // What the project can rent: name, cores, memory (GB), disk (GB), cpu type, monthly gross price.
    private static readonly (string Name, int Cores, double Memory, int Disk, string Cpu, decimal Price)[] Types =
    [
        ("cx11", 1, 1, 20, "shared", 3.29m),
        ("cx22", 2, 4, 40, "shared", 4.51m),
        ("ccx13", 2, 8, 80, "dedicated", 14.86m),
    ];

    private static readonly (string Name, string City)[] Places = [("fsn1", "Falkenstein"), ("hel1", "Helsinki"), ("ash", "Ashburn, VA")];

    private const decimal Ipv4 = 0.60m;

    internal HetznerStandIn(CloudStandIn cloud) : base(cloud, "hetzner", "/v1") { }

    private protected override (int, JsonNode?) Route(Call call, Account account) => (call.Method, call.Path) switch
    {
        ("GET", ["locations"]) => (200, new JsonObject { ["locations"] = Array(Places.Select(p => Place(p.Name))) }),
        ("GET", ["pricing"]) => (200, Pricing()),
        ("GET", ["server_types"]) => Page(call, "server_types", Types.Select(t => TypeOf(t.Name)!)),
        ("GET", ["ssh_keys"]) => Page(call, "ssh_keys", account.Keys.Where(k => call["fingerprint"] is not { } f || Text(k["fingerprint"]) == f)),
        ("POST", ["ssh_keys"]) => AddKey(call.Body, account),
        ("DELETE", ["ssh_keys", var id]) => Find(account.Keys, id) is { } key && account.Keys.Remove(key) ? (204, null) : NotFound(),
        ("POST", ["firewalls"]) => AddFirewall(call.Body, account),
        ("GET", ["firewalls"]) => Page(call, "firewalls", account.Firewalls.Where(f => call["label_selector"] is not { } l || f["labels"] is JsonObject labels && labels.ContainsKey(l))),
        ("GET", ["firewalls", var id]) => Find(account.Firewalls, id) is { } wall ? (200, new JsonObject { ["firewall"] = wall.DeepClone() }) : NotFound(),
        ("DELETE", ["firewalls", var id]) => RemoveFirewall(account, id),
        ("POST", ["servers"]) => AddServer(call.Body, account),
        ("GET", ["servers"]) => Page(call, "servers", account.Servers.Where(s => call["name"] is not { } n || Text(s["name"]) == n)),
        ("GET", ["servers", var id]) => Find(account.Servers, id) is { } server ? (200, new JsonObject { ["server"] = server.DeepClone() }) : NotFound(),
        ("DELETE", ["servers", var id]) => RemoveServer(account, id),
        ("GET", ["actions", var id]) => Find(account.Actions, id) is { } action ? (200, new JsonObject { ["action"] = Finished(action) }) : NotFound(),
        _ => NotFound(),
    };

    private protected override (int, JsonNode?) Unauthorized() => Error(401, "unauthorized", "unable to authenticate");

    private protected override (int, JsonNode?) NotFound() => Error(404, "not_found", "resource not found");

    private protected override (int, JsonNode?) Invalid(string why) => Error(422, "invalid_input", why);

    private static (int, JsonNode?) Error(int status, string code, string message) =>
        (status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["details"] = new JsonObject() } });

    private static JsonObject Place(string name) =>
        new() { ["name"] = name, ["city"] = Places.First(p => p.Name == name).City };

    private static JsonObject? TypeOf(string? name) => Types.Where(t => t.Name == name).Select(t => new JsonObject
    {
        ["name"] = t.Name, ["cores"] = t.Cores, ["memory"] = t.Memory, ["disk"] = t.Disk, ["cpu_type"] = t.Cpu,
        ["architecture"] = "x86", ["deprecation"] = null,
        ["locations"] = Array(Places.Select(p => new JsonObject { ["name"] = p.Name, ["available"] = true, ["deprecation"] = null })),
        ["prices"] = Array(Places.Select(p => Price(p.Name, t.Price))),
    }).FirstOrDefault();

    private static JsonObject Price(string location, decimal gross) => new()
    {
        ["location"] = location,
        ["price_monthly"] = new JsonObject { ["net"] = (gross / 1.19m).ToString("0.0000000000", CultureInfo.InvariantCulture), ["gross"] = gross.ToString("0.0000000000", CultureInfo.InvariantCulture) },
    };

    private static JsonObject Pricing() => new()
    {
        ["pricing"] = new JsonObject
        {
            ["currency"] = "EUR",
            ["vat_rate"] = "19.00",
            ["primary_ips"] = new JsonArray(
                new JsonObject { ["type"] = "ipv4", ["prices"] = Array(Places.Select(p => Price(p.Name, Ipv4))) },
                new JsonObject { ["type"] = "ipv6", ["prices"] = Array(Places.Select(p => Price(p.Name, 0m))) }),
        },
    };

    /// <summary>One page of a list, as per_page and page ask, with where the next one is.</summary>
    private static (int, JsonNode?) Page(Call call, string name, IEnumerable<JsonObject> all)
    {
        List<JsonObject> items = [.. all];
        int size = int.TryParse(call["per_page"], out int p) && p > 0 ? p : 25;
        int page = int.TryParse(call["page"], out int n) && n > 0 ? n : 1;
        int last = Math.Max(1, (items.Count + size - 1) / size);
        return (200, new JsonObject
        {
            [name] = Array(items.Skip((page - 1) * size).Take(size)),
            ["meta"] = new JsonObject { ["pagination"] = new JsonObject
            {
                ["page"] = page, ["per_page"] = size, ["last_page"] = last, ["total_entries"] = items.Count,
                ["next_page"] = page < last ? page + 1 : null,
            } },
        });
    }

    private (int, JsonNode?) AddKey(JsonObject? body, Account account)
    {
        if (Text(body?["name"]) is not { Length: > 0 } name) return Invalid("invalid input in field 'name'");
        if (Fingerprint(Text(body!["public_key"])) is not { } fingerprint) return Invalid("invalid input in field 'public_key'");
        if (account.Keys.Any(k => Text(k["fingerprint"]) == fingerprint)) return Error(409, "uniqueness_error", "SSH key with the same fingerprint already exists");
        if (account.Keys.Any(k => Text(k["name"]) == name)) return Error(409, "uniqueness_error", "SSH key with the same name already exists");
        var key = new JsonObject
        {
            ["id"] = NextId(), ["name"] = name, ["fingerprint"] = fingerprint, ["public_key"] = Text(body["public_key"]),
            ["labels"] = body["labels"]?.DeepClone() ?? new JsonObject(), ["created"] = Now(),
        };
        account.Keys.Add(key);
        return (201, new JsonObject { ["ssh_key"] = key.DeepClone() });
    }

    private (int, JsonNode?) AddFirewall(JsonObject? body, Account account)
    {
        if (Text(body?["name"]) is not { Length: > 0 } name) return Invalid("invalid input in field 'name'");
        if (account.Firewalls.Any(f => Text(f["name"]) == name)) return Error(409, "uniqueness_error", "firewall with the same name already exists");
        var wall = new JsonObject
        {
            ["id"] = NextId(), ["name"] = name, ["labels"] = body!["labels"]?.DeepClone() ?? new JsonObject(),
            ["rules"] = body["rules"]?.DeepClone() ?? new JsonArray(), ["applied_to"] = new JsonArray(), ["created"] = Now(),
        };
        account.Firewalls.Add(wall);
        return (201, new JsonObject { ["firewall"] = wall.DeepClone(), ["actions"] = new JsonArray() });
    }

    private (int, JsonNode?) RemoveFirewall(Account account, string id)
    {
        if (Find(account.Firewalls, id) is not { } wall) return NotFound();
        if (wall["applied_to"] is JsonArray { Count: > 0 }) return Error(422, "resource_in_use", "firewall is still applied to a resource");
        account.Firewalls.Remove(wall);
        return (204, null);
    }

    private (int, JsonNode?) AddServer(JsonObject? body, Account account)
    {
        if (Text(body?["name"]) is not { Length: > 0 } name) return Invalid("invalid input in field 'name'");
        if (account.Servers.Any(s => Text(s["name"]) == name)) return Error(409, "uniqueness_error", "server name is already used");
        // The server type is looked up by name only, and the location in the next step likewise,
        // where Hetzner also takes their ids.
        if (TypeOf(Text(body!["server_type"])) is not { } type) return Invalid("server type not found");
        if (Text(body["location"]) is not { } location || !Places.Any(p => p.Name == location)) return Invalid("location not found");
        if (Text(body["image"]) != "ubuntu-24.04") return Invalid("image not found");
        List<JsonObject> keys = [];
        // Keys are found by id only, where Hetzner also takes key names here.
        foreach (JsonNode? id in body["ssh_keys"] as JsonArray ?? [])
            if (Find(account.Keys, id?.ToString() ?? "") is { } key) keys.Add(key); else return Invalid("ssh key not found");
        List<JsonObject> walls = [];
        foreach (JsonNode? wall in body["firewalls"] as JsonArray ?? [])
            if (Find(account.Firewalls, wall?["firewall"]?.ToString() ?? "") is { } found) walls.Add(found); else return Invalid("firewall not found");
        long serverId = NextId();
        // IPv6 is on only when enable_ipv6 is sent as true, where Hetzner turns it on unless told
        // otherwise.
        bool ipv6 = body["public_net"]?["enable_ipv6"] is JsonValue v && v.GetValue<bool>();
        var server = new JsonObject
        {
            ["id"] = serverId, ["name"] = name, ["status"] = "running", ["created"] = Now(),
            ["public_net"] = new JsonObject
            {
                ["ipv4"] = new JsonObject { ["ip"] = NextAddress() },
                ["ipv6"] = ipv6 ? new JsonObject { ["ip"] = "2001:db8:" + serverId.ToString("x", CultureInfo.InvariantCulture) + "::/64" } : null,
                ["firewalls"] = Array(walls.Select(w => new JsonObject { ["id"] = w["id"]!.DeepClone(), ["status"] = "applied" })),
            },
            ["server_type"] = type,
            ["image"] = new JsonObject { ["name"] = "ubuntu-24.04", ["os_flavor"] = "ubuntu", ["os_version"] = "24.04" },
            ["datacenter"] = new JsonObject { ["location"] = Place(location) },
            ["labels"] = body["labels"]?.DeepClone() ?? new JsonObject(),
        };
        account.Servers.Add(server);
        foreach (JsonObject wall in walls)
            ((JsonArray)wall["applied_to"]!).Add(new JsonObject { ["type"] = "server", ["server"] = new JsonObject { ["id"] = serverId } });
        JsonObject action = Act(account, "create_server");
        // The answer says initializing while the stored server is already running, so the next
        // read shows it running at once.
        JsonObject made = (JsonObject)server.DeepClone();
        made["status"] = "initializing";
        Start(Text(body["user_data"]));
        // The root password is null even when no SSH keys were given, where Hetzner then sends
        // one.
        return (201, new JsonObject { ["server"] = made, ["action"] = action.DeepClone(), ["next_actions"] = new JsonArray(), ["root_password"] = null });
    }

    private (int, JsonNode?) RemoveServer(Account account, string id)
    {
        if (Find(account.Servers, id) is not { } server) return NotFound();
        account.Servers.Remove(server);
        foreach (JsonObject wall in account.Firewalls)
        {
            var applied = (JsonArray)wall["applied_to"]!;
            foreach (JsonNode? use in applied.Where(u => u?["server"]?["id"]?.ToString() == id).ToList()) applied.Remove(use);
        }
        return (200, new JsonObject { ["action"] = Act(account, "delete_server").DeepClone() });
    }

    /// <summary>An action the project runs: under way when started, and done by the time it is read.</summary>
    private JsonObject Act(Account account, string command)
    {
        var action = new JsonObject { ["id"] = NextId(), ["command"] = command, ["status"] = "running", ["progress"] = 0, ["started"] = Now() };
        account.Actions.Add(action);
        return action;
    }

    /// <summary>
    /// Any action that is read is finished there and then, at 100 percent, however soon after it
    /// started, where Hetzner reports progress as the work goes on.
    /// </summary>
    private static JsonNode Finished(JsonObject action)
    {
        action["status"] = "success";
        action["progress"] = 100;
        action["finished"] ??= Now();
        return action.DeepClone();
    }
}
