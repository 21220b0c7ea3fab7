// Stands in for DigitalOcean's API (https://api.digitalocean.com/v2) as Setup's DigitalOcean class
// calls it: account, account/keys, sizes, droplets, firewalls and projects, per personal access token.
// Every droplet goes into the account's one default project.
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Cloud;

/// <summary>
/// Routes each call by method and path through one switch, keeping droplets, keys and firewalls in
/// the token's Account. Each answer is wrapped under the resource's name, and lists carry a meta
/// total.
/// </summary>
public sealed class DigitalOceanStandIn : ProviderStandIn
{
    // What the account can rent: slug, cpus, memory (MB), disk (GB), monthly price in USD, regions.
    private static readonly (string Slug, int Cpus, int Memory, int Disk, decimal Price, string[] Regions)[] Sizes =
    [
        ("s-1vcpu-1gb", 1, 1024, 25, 6m, ["fra1", "nyc3", "sgp1"]),
        ("s-1vcpu-2gb", 1, 2048, 50, 12m, ["fra1", "nyc3", "sgp1"]),
        ("s-2vcpu-4gb", 2, 4096, 80, 24m, ["fra1", "ams3", "nyc3"]),
    ];

    private const string Image = "ubuntu-24-04-x64";

    private readonly string project = Guid.NewGuid().ToString();

    internal DigitalOceanStandIn(CloudStandIn cloud) : base(cloud, "digitalocean", "/v2") { }

    private protected override (int, JsonNode?) Route(Call call, Account account) => (call.Method, call.Path) switch
    {
        ("GET", ["account"]) => (200, new JsonObject { ["account"] = new JsonObject { ["droplet_limit"] = 25, ["status"] = "active", ["status_message"] = "" } }),
        ("GET", ["account", "keys", var id]) => KeyOf(account, id) is { } key ? (200, new JsonObject { ["ssh_key"] = key.DeepClone() }) : NotFound(),
        ("POST", ["account", "keys"]) => AddKey(call.Body, account),
        ("DELETE", ["account", "keys", var id]) => KeyOf(account, id) is { } key && account.Keys.Remove(key) ? (204, null) : NotFound(),
        ("GET", ["sizes"]) => List("sizes", Sizes.Select(s => new JsonObject
        {
            ["slug"] = s.Slug, ["vcpus"] = s.Cpus, ["memory"] = s.Memory, ["disk"] = s.Disk, ["price_monthly"] = s.Price,
            ["regions"] = Array(s.Regions.Select(r => JsonValue.Create(r))), ["available"] = true,
        })),
        ("POST", ["droplets"]) => AddDroplet(call.Body, account),
        ("GET", ["droplets"]) => List("droplets", account.Servers.Where(d => call["tag_name"] is not { } tag || d["tags"]!.AsArray().Any(t => Text(t) == tag))),
        ("GET", ["droplets", var id]) => Find(account.Servers, id) is { } droplet ? (200, new JsonObject { ["droplet"] = droplet.DeepClone() }) : NotFound(),
        ("DELETE", ["droplets", var id]) => RemoveDroplet(account, id),
        ("POST", ["firewalls"]) => AddFirewall(call.Body, account),
        ("GET", ["firewalls"]) => List("firewalls", account.Firewalls),
        ("DELETE", ["firewalls", var id]) => Find(account.Firewalls, id) is { } wall && account.Firewalls.Remove(wall) ? (204, null) : NotFound(),
        ("GET", ["projects"]) => List("projects", [new JsonObject { ["id"] = project, ["name"] = "first-project", ["is_default"] = true }]),
        ("GET", ["projects", var id, "resources"]) when id == project =>
            List("resources", account.Servers.Select(d => new JsonObject { ["urn"] = "do:droplet:" + d["id"], ["status"] = "ok" })),
        _ => NotFound(),
    };

    private protected override (int, JsonNode?) Unauthorized() => Error(401, "Unauthorized", "Unable to authenticate you");

    private protected override (int, JsonNode?) NotFound() => Error(404, "not_found", "The resource you were accessing could not be found.");

    private protected override (int, JsonNode?) Invalid(string why) => Error(422, "unprocessable_entity", why);

    private static (int, JsonNode?) Error(int status, string id, string message) =>
        (status, new JsonObject { ["id"] = id, ["message"] = message });

    /// <summary>
    /// Every list comes back whole with empty links, whatever page or per_page ask. DigitalOcean
    /// pages lists instead, 20 items at a time by default.
    /// </summary>
    private static (int, JsonNode?) List(string name, IEnumerable<JsonObject> items)
    {
        JsonArray all = Array(items);
        return (200, new JsonObject { [name] = all, ["links"] = new JsonObject(), ["meta"] = new JsonObject { ["total"] = all.Count } });
    }

    // A key is named by its id or by its fingerprint.
    private static JsonObject? KeyOf(Account account, string id) =>
        Find(account.Keys, id) ?? account.Keys.FirstOrDefault(k => Text(k["fingerprint"]) == id);

    private (int, JsonNode?) AddKey(JsonObject? body, Account account)
    {
        if (Text(body?["name"]) is not { Length: > 0 } name) return Invalid("Name is required");
        if (Fingerprint(Text(body!["public_key"])) is not { } fingerprint) return Invalid("Key invalid, key should be of the format `type key [comment]`");
        if (account.Keys.Any(k => Text(k["fingerprint"]) == fingerprint)) return Invalid("SSH Key is already in use on your account");
        var key = new JsonObject { ["id"] = NextId(), ["fingerprint"] = fingerprint, ["public_key"] = Text(body["public_key"]), ["name"] = name };
        account.Keys.Add(key);
        return (201, new JsonObject { ["ssh_key"] = key.DeepClone() });
    }

    private (int, JsonNode?) AddDroplet(JsonObject? body, Account account)
    {
        if (Text(body?["name"]) is not { Length: > 0 } name) return Invalid("You must provide a name for your Droplet.");
        var size = Sizes.FirstOrDefault(s => s.Slug == Text(body!["size"]));
        if (size.Slug is null) return Invalid("You specified an invalid size for Droplet creation.");
        if (Text(body!["region"]) is not { } region || !size.Regions.Contains(region)) return Invalid("Size is not available in this region.");
        // Only this one image is taken, unlike DigitalOcean, which offers many.
        if (Text(body["image"]) != Image) return Invalid("You specified an invalid image for Droplet creation.");
        foreach (JsonNode? key in body["ssh_keys"] as JsonArray ?? [])
            if (KeyOf(account, key?.ToString() ?? "") is null) return Invalid("You specified an invalid SSH key for Droplet creation.");
        var droplet = new JsonObject
        {
            ["id"] = NextId(), ["name"] = name, ["memory"] = size.Memory, ["vcpus"] = size.Cpus, ["disk"] = size.Disk,
            ["status"] = "active", ["created_at"] = Now(), ["size_slug"] = size.Slug,
            ["image"] = new JsonObject { ["name"] = "24.04 (LTS) x64", ["distribution"] = "Ubuntu", ["slug"] = Image },
            ["region"] = new JsonObject { ["name"] = region, ["slug"] = region },
            ["networks"] = new JsonObject { ["v4"] = new JsonArray(new JsonObject { ["ip_address"] = NextAddress(), ["type"] = "public" }) },
            ["tags"] = body["tags"]?.DeepClone() ?? new JsonArray(),
        };
        account.Servers.Add(droplet);
        // The answer shows new with no address, but the stored droplet is already active with its
        // address. So the first read shows it ready, where a real droplet takes time.
        JsonObject made = (JsonObject)droplet.DeepClone();
        made["status"] = "new";
        made["networks"] = new JsonObject { ["v4"] = new JsonArray() };
        Start(Text(body["user_data"]));
        return (202, new JsonObject { ["droplet"] = made });
    }

    private (int, JsonNode?) RemoveDroplet(Account account, string id)
    {
        if (Find(account.Servers, id) is not { } droplet) return NotFound();
        account.Servers.Remove(droplet);
        foreach (JsonObject wall in account.Firewalls)
        {
            var ids = (JsonArray)wall["droplet_ids"]!;
            foreach (JsonNode? one in ids.Where(d => d?.ToString() == id).ToList()) ids.Remove(one);
        }
        return (204, null);
    }

    private (int, JsonNode?) AddFirewall(JsonObject? body, Account account)
    {
        if (Text(body?["name"]) is not { Length: > 0 } name) return Invalid("name is required");
        foreach (JsonNode? id in body!["droplet_ids"] as JsonArray ?? [])
            if (Find(account.Servers, id?.ToString() ?? "") is null) return Invalid("droplet " + id + " not found");
        // A new firewall is succeeded at once, where DigitalOcean's starts as waiting.
        var wall = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["name"] = name, ["status"] = "succeeded", ["created_at"] = Now(),
            ["droplet_ids"] = body["droplet_ids"]?.DeepClone() ?? new JsonArray(), ["tags"] = body["tags"]?.DeepClone() ?? new JsonArray(),
            ["inbound_rules"] = body["inbound_rules"]?.DeepClone() ?? new JsonArray(), ["outbound_rules"] = body["outbound_rules"]?.DeepClone() ?? new JsonArray(),
        };
        account.Firewalls.Add(wall);
        return (202, new JsonObject { ["firewall"] = wall.DeepClone() });
    }
}
