// Stands in for Vultr's API (https://api.vultr.com/v2) as Setup's Vultr class calls it: ssh-keys, os,
// plans, regions and their availability, firewalls (firewall groups) and instances, per API key.
// A firewall group holding instances cannot be deleted until they are.
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Cloud;

/// <summary>
/// Answers each account's calls from in-memory lists: Route matches the method and path parts, the
/// add and remove helpers check the body against the fixed plans, regions and systems, and a
/// firewall group's instance_count rises and falls with the instances placed in it.
/// </summary>
public sealed class VultrStandIn : ProviderStandIn
{
    // What the account can rent: plan id, cpus, memory (MB), disk (GB), monthly price in USD, regions.
    private static readonly (string Id, int Cpus, int Ram, int Disk, decimal Price, string[] Regions)[] Plans =
    [
        ("vc2-1c-1gb", 1, 1024, 25, 5m, ["fra", "ewr", "sgp"]),
        ("vc2-1c-2gb", 1, 2048, 55, 10m, ["fra", "ewr", "sgp"]),
        ("vc2-2c-4gb", 2, 4096, 80, 20m, ["fra", "ams", "ewr"]),
    ];

    private static readonly (string Id, string City)[] Regions =
        [("fra", "Frankfurt"), ("ams", "Amsterdam"), ("lhr", "London"), ("ewr", "New Jersey"), ("sjc", "Silicon Valley"), ("sgp", "Singapore")];

    private static readonly (long Id, string Name, string Family)[] Systems =
        [(2284, "Ubuntu 24.04 LTS x64", "ubuntu"), (1743, "Ubuntu 22.04 LTS x64", "ubuntu"), (2136, "Debian 12 x64 (bookworm)", "debian")];

    internal VultrStandIn(CloudStandIn cloud) : base(cloud, "vultr", "/v2") { }

    private protected override (int, JsonNode?) Route(Call call, Account account) => (call.Method, call.Path) switch
    {
        ("GET", ["ssh-keys"]) => List("ssh_keys", account.Keys),
        ("POST", ["ssh-keys"]) => AddKey(call.Body, account),
        ("DELETE", ["ssh-keys", var id]) => Find(account.Keys, id) is { } key && account.Keys.Remove(key) ? (204, null) : NotFound(),
        ("GET", ["os"]) => List("os", Systems.Select(s => new JsonObject { ["id"] = s.Id, ["name"] = s.Name, ["arch"] = "x64", ["family"] = s.Family })),
        ("GET", ["plans"]) => List("plans", Plans.Select(p => new JsonObject
        {
            ["id"] = p.Id, ["vcpu_count"] = p.Cpus, ["ram"] = p.Ram, ["disk"] = p.Disk, ["monthly_cost"] = p.Price, ["type"] = "vc2",
            ["locations"] = Array(p.Regions.Select(r => JsonValue.Create(r))),
        })),
        ("GET", ["regions"]) => List("regions", Regions.Select(r => new JsonObject { ["id"] = r.Id, ["city"] = r.City })),
        ("GET", ["regions", var id, "availability"]) => Regions.Any(r => r.Id == id)
            ? (200, new JsonObject { ["available_plans"] = Array(Plans.Where(p => p.Regions.Contains(id)).Select(p => JsonValue.Create(p.Id))) })
            : NotFound(),
        ("POST", ["firewalls"]) => AddFirewall(call.Body, account),
        ("GET", ["firewalls"]) => List("firewall_groups", account.Firewalls),
        ("DELETE", ["firewalls", var id]) => RemoveFirewall(account, id),
        ("POST", ["instances"]) => AddInstance(call.Body, account),
        ("GET", ["instances"]) => List("instances", account.Servers.Where(i => call["label"] is not { } label || Text(i["label"]) == label)),
        ("GET", ["instances", var id]) => Find(account.Servers, id) is { } instance ? (200, new JsonObject { ["instance"] = instance.DeepClone() }) : NotFound(),
        ("DELETE", ["instances", var id]) => RemoveInstance(account, id),
        _ => NotFound(),
    };

    private protected override (int, JsonNode?) Unauthorized() => Error(401, "Invalid API token.");

    private protected override (int, JsonNode?) NotFound() => Error(404, "Not found");

    private protected override (int, JsonNode?) Invalid(string why) => Error(400, why);

    private static (int, JsonNode?) Error(int status, string message) =>
        (status, new JsonObject { ["error"] = message, ["status"] = status });

    /// <summary>
    /// Every list comes back whole, with empty next and prev links, and any per_page or cursor in
    /// the query is ignored; the Vultr API pages long lists by cursor.
    /// </summary>
    private static (int, JsonNode?) List(string name, IEnumerable<JsonObject> items)
    {
        JsonArray all = Array(items);
        return (200, new JsonObject { [name] = all, ["meta"] = new JsonObject { ["total"] = all.Count, ["links"] = new JsonObject { ["next"] = "", ["prev"] = "" } } });
    }

    private (int, JsonNode?) AddKey(JsonObject? body, Account account)
    {
        if (Text(body?["name"]) is not { Length: > 0 } name) return Invalid("Invalid name");
        if (Fingerprint(Text(body!["ssh_key"])) is null) return Invalid("Invalid ssh_key");
        var key = new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["date_created"] = Now(), ["name"] = name, ["ssh_key"] = Text(body["ssh_key"]) };
        account.Keys.Add(key);
        return (201, new JsonObject { ["ssh_key"] = key.DeepClone() });
    }

    private (int, JsonNode?) AddFirewall(JsonObject? body, Account account)
    {
        var wall = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString()[..8], ["description"] = Text(body?["description"]) ?? "", ["date_created"] = Now(),
            ["instance_count"] = 0, ["rule_count"] = 0, ["max_rule_count"] = 50,
        };
        account.Firewalls.Add(wall);
        return (201, new JsonObject { ["firewall_group"] = wall.DeepClone() });
    }

    private (int, JsonNode?) RemoveFirewall(Account account, string id)
    {
        if (Find(account.Firewalls, id) is not { } wall) return NotFound();
        if ((int)wall["instance_count"]! > 0) return Invalid("Unable to delete firewall group: it is in use by instances");
        account.Firewalls.Remove(wall);
        return (204, null);
    }

    private (int, JsonNode?) AddInstance(JsonObject? body, Account account)
    {
        var plan = Plans.FirstOrDefault(p => p.Id == Text(body?["plan"]));
        if (plan.Id is null) return Invalid("Invalid plan chosen.");
        if (Text(body!["region"]) is not { } region || !plan.Regions.Contains(region)) return Invalid("Plan is not available in the selected region.");
        var system = Systems.FirstOrDefault(s => body["os_id"]?.ToString() == s.Id.ToString());
        if (system.Name is null) return Invalid("Invalid operating system.");
        foreach (JsonNode? key in body["sshkey_id"] as JsonArray ?? [])
            if (Find(account.Keys, key?.ToString() ?? "") is null) return Invalid("Invalid SSH key.");
        JsonObject? wall = null;
        if (Text(body["firewall_group_id"]) is { } group && (wall = Find(account.Firewalls, group)) is null) return Invalid("Invalid firewall group.");
        string label = Text(body["label"]) ?? "";
        var instance = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["os"] = system.Name, ["ram"] = plan.Ram, ["disk"] = plan.Disk, ["vcpu_count"] = plan.Cpus,
            ["main_ip"] = NextAddress(), ["region"] = region, ["plan"] = plan.Id, ["date_created"] = Now(),
            ["status"] = "active", ["power_status"] = "running", ["server_status"] = "ok",
            ["label"] = label, ["hostname"] = Text(body["hostname"]) ?? label, ["tags"] = body["tags"]?.DeepClone() ?? new JsonArray(),
            ["firewall_group_id"] = wall is null ? "" : Text(wall["id"]),
        };
        account.Servers.Add(instance);
        if (wall is not null) wall["instance_count"] = (int)wall["instance_count"]! + 1;
        JsonObject made = (JsonObject)instance.DeepClone();
        made["status"] = "pending";
        made["main_ip"] = "0.0.0.0";
        Start(Unbase64(Text(body["user_data"])));
        return (202, new JsonObject { ["instance"] = made });
    }

    private (int, JsonNode?) RemoveInstance(Account account, string id)
    {
        if (Find(account.Servers, id) is not { } instance) return NotFound();
        account.Servers.Remove(instance);
        if (Find(account.Firewalls, Text(instance["firewall_group_id"]) ?? "") is { } wall) wall["instance_count"] = (int)wall["instance_count"]! - 1;
        return (204, null);
    }
}
