// Stands in for Akamai's Linode API (https://api.linode.com/v4) as Setup's Akamai class calls it:
// profile, linode/types, regions and their availability, networking/firewalls with their devices and
// linode/instances, per personal access token. Linode keeps no SSH key resource for these calls: a
// key goes onto the machine (authorized_keys), and here it is held with the machine, in Keys, until
// the machine is deleted.
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Cloud;

/// <summary>
/// Matches each call's method and path segments against one route table. Catalogue reads are
/// answered from the fixed Types and Regions arrays. Firewalls and linodes are created, listed and
/// deleted in the token's Account, and are handed back only as deep copies.
/// </summary>
public sealed class AkamaiStandIn : ProviderStandIn
{
    // What the account can rent: type id, class, cpus, memory (MB), disk (MB), monthly price in USD, regions.
    private static readonly (string Id, string Class, int Cpus, int Memory, int Disk, decimal Price, string[] Regions)[] Types =
    [
        ("g6-nanode-1", "nanode", 1, 1024, 25600, 5m, ["eu-central", "us-east", "ap-south"]),
        ("g6-standard-1", "standard", 1, 2048, 51200, 12m, ["eu-central", "us-east", "ap-south"]),
        ("g6-standard-2", "standard", 2, 4096, 81920, 24m, ["eu-central", "nl-ams", "us-east"]),
    ];

    private static readonly (string Id, string Label)[] Regions =
    [
        ("eu-central", "Frankfurt, DE"), ("nl-ams", "Amsterdam, NL"), ("eu-west", "London, UK"),
        ("us-east", "Newark, NJ"), ("us-west", "Fremont, CA"), ("ap-south", "Singapore, SG"),
    ];

    internal AkamaiStandIn(CloudStandIn cloud) : base(cloud, "akamai", "/v4") { }

    private protected override (int, JsonNode?) Route(Call call, Account account) => (call.Method, call.Path) switch
    {
        ("GET", ["profile"]) => (200, new JsonObject { ["username"] = "owner", ["restricted"] = false }),
        ("GET", ["linode", "types"]) => Page(call, Types.Select(t => new JsonObject
        {
            ["id"] = t.Id, ["class"] = t.Class, ["vcpus"] = t.Cpus, ["memory"] = t.Memory, ["disk"] = t.Disk,
            ["price"] = new JsonObject { ["monthly"] = t.Price }, ["region_prices"] = new JsonArray(),
        })),
        ("GET", ["regions"]) => Page(call, Regions.Select(r => new JsonObject { ["id"] = r.Id, ["label"] = r.Label, ["status"] = "ok" })),
        ("GET", ["regions", var id, "availability"]) => Regions.Any(r => r.Id == id)
            ? (200, Array(Types.Select(t => new JsonObject { ["region"] = id, ["plan"] = t.Id, ["available"] = t.Regions.Contains(id) })))
            : NotFound(),
        ("POST", ["networking", "firewalls"]) => AddFirewall(call.Body, account),
        ("GET", ["networking", "firewalls"]) => Page(call, account.Firewalls),
        ("GET", ["networking", "firewalls", var id, "devices"]) => Find(account.Firewalls, id) is { } wall ? Page(call, Devices(account, wall)) : NotFound(),
        ("DELETE", ["networking", "firewalls", var id]) => Find(account.Firewalls, id) is { } wall && account.Firewalls.Remove(wall) ? (200, new JsonObject()) : NotFound(),
        ("POST", ["linode", "instances"]) => AddInstance(call.Body, account),
        ("GET", ["linode", "instances"]) => Page(call, account.Servers),
        ("GET", ["linode", "instances", var id]) => Find(account.Servers, id) is { } linode ? (200, linode.DeepClone()) : NotFound(),
        ("DELETE", ["linode", "instances", var id]) => RemoveInstance(account, id),
        _ => NotFound(),
    };

    private protected override (int, JsonNode?) Unauthorized() => Errors(401, ("Invalid Token", null));

    private protected override (int, JsonNode?) NotFound() => Errors(404, ("Not found", null));

    private protected override (int, JsonNode?) Invalid(string why) => Errors(400, (why, null));

    private static (int, JsonNode?) Errors(int status, params (string Reason, string? Field)[] errors) =>
        (status, new JsonObject { ["errors"] = Array(errors.Select(e => e.Field is null
            ? new JsonObject { ["reason"] = e.Reason }
            : new JsonObject { ["reason"] = e.Reason, ["field"] = e.Field })) });

    /// <summary>One page of a list, as page_size and page ask, with how many pages there are.</summary>
    private static (int, JsonNode?) Page(Call call, IEnumerable<JsonObject> all)
    {
        List<JsonObject> items = [.. all];
        int size = int.TryParse(call["page_size"], out int s) && s > 0 ? s : 100;
        int page = int.TryParse(call["page"], out int n) && n > 0 ? n : 1;
        return (200, new JsonObject
        {
            ["data"] = Array(items.Skip((page - 1) * size).Take(size)), ["page"] = page,
            ["pages"] = Math.Max(1, (items.Count + size - 1) / size), ["results"] = items.Count,
        });
    }

    // The linodes a firewall is assigned to.
    private static IEnumerable<JsonObject> Devices(Account account, JsonObject wall) =>
        account.Servers.Where(l => l["firewall_id"]?.ToString() == wall["id"]!.ToString()).Select(l => new JsonObject
        {
            ["id"] = l["id"]!.DeepClone(),
            ["entity"] = new JsonObject { ["id"] = l["id"]!.DeepClone(), ["type"] = "linode", ["label"] = l["label"]!.DeepClone() },
        });

    private (int, JsonNode?) AddFirewall(JsonObject? body, Account account)
    {
        // Only the lower bound of the stated 3 to 32 characters is checked, so this stub keeps a
        // longer label, which Linode refuses.
        if (Text(body?["label"]) is not { Length: >= 3 } label) return Errors(400, ("Label must be between 3 and 32 characters", "label"));
        if (body!["rules"] is not JsonObject rules) return Errors(400, ("rules is required", "rules"));
        if (account.Firewalls.Any(f => Text(f["label"]) == label)) return Errors(400, ("Label must be unique", "label"));
        var wall = new JsonObject
        {
            ["id"] = NextId(), ["label"] = label, ["status"] = "enabled", ["created"] = Now(),
            ["rules"] = rules.DeepClone(), ["tags"] = body["tags"]?.DeepClone() ?? new JsonArray(),
        };
        account.Firewalls.Add(wall);
        return (200, wall.DeepClone());
    }

    private (int, JsonNode?) AddInstance(JsonObject? body, Account account)
    {
        var type = Types.FirstOrDefault(t => t.Id == Text(body?["type"]));
        if (type.Id is null) return Errors(400, ("A valid plan type by that ID was not found", "type"));
        if (Text(body!["region"]) is not { } region || !Regions.Any(r => r.Id == region)) return Errors(400, ("region is not valid", "region"));
        if (!type.Regions.Contains(region)) return Errors(400, ("The requested plan is not available in this region", "type"));
        // Only this one image is taken, unlike Linode, which offers many.
        if (Text(body["image"]) != "linode/ubuntu24.04") return Errors(400, ("image is not valid", "image"));
        if (Text(body["root_pass"]) is not { Length: >= 11 }) return Errors(400, ("root_pass is required", "root_pass"));
        string label = Text(body["label"]) ?? "linode" + NextId();
        if (account.Servers.Any(l => Text(l["label"]) == label)) return Errors(400, ("Label must be unique among your linodes", "label"));
        List<string> keys = [];
        foreach (JsonNode? key in body["authorized_keys"] as JsonArray ?? [])
            if (Fingerprint(Text(key)) is null) return Errors(400, ("SSH Key is not valid", "authorized_keys")); else keys.Add(Text(key)!);
        if (body["firewall_id"] is { } firewall && Find(account.Firewalls, firewall.ToString()) is null) return Errors(400, ("Firewall not found", "firewall_id"));
        long id = NextId();
        var linode = new JsonObject
        {
            ["id"] = id, ["label"] = label, ["status"] = "running", ["type"] = type.Id, ["region"] = region, ["image"] = "linode/ubuntu24.04",
            ["ipv4"] = new JsonArray(NextAddress()), ["specs"] = new JsonObject { ["memory"] = type.Memory, ["disk"] = type.Disk, ["vcpus"] = type.Cpus },
            ["tags"] = body["tags"]?.DeepClone() ?? new JsonArray(), ["created"] = Now(), ["firewall_id"] = body["firewall_id"]?.DeepClone(),
        };
        account.Servers.Add(linode);
        foreach (string key in keys) account.Keys.Add(new JsonObject { ["linode"] = id, ["ssh_key"] = key });
        // The answer says provisioning, but the stored linode is already running. So the next read
        // of it shows running at once, while a real linode takes time to get there.
        JsonObject made = (JsonObject)linode.DeepClone();
        made["status"] = "provisioning";
        Start(Unbase64(Text(body["metadata"]?["user_data"])));
        return (200, made);
    }

    private (int, JsonNode?) RemoveInstance(Account account, string id)
    {
        if (Find(account.Servers, id) is not { } linode) return NotFound();
        account.Servers.Remove(linode);
        account.Keys.RemoveAll(k => k["linode"]!.ToString() == id);
        return (200, new JsonObject());
    }
}
