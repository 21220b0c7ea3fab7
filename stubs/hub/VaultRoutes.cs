// Stands in for the hub's side of the central vault and of the root rounds (Setup's VaultRound, AccessLine and
// RootRound, read through 007's RoundReads): GET ui/vault with the hub's own machine and login, the vault's machines
// and the central vault as it stands on the hub's machine (hubsetup.py central-vault's /etc/fleet-vault/vault.json and
// the age key file it names); the owner's signed recovery and pin statements, kept only when they verify against the
// owner's key that vault holds; the servers and the machines with each one's address and SSH login and what its
// daemon reported; the state. The hub keeps its fleet for the kit on its machine in $VALBERIX_SERVER/hubs/<address>.json,
// where central-vault reads it. Mapped before the owner's routes, so these answer where another part maps the same route.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Hub;

public sealed partial class HubStandIn
{
    /// <summary>The central vault's config on the hub's machine, as the kit's central-vault writes it.</summary>
    public const string VaultConfig = "/etc/fleet-vault/vault.json";

    partial void MapVault(HubRoutes routes)
    {
        routes.Get("ui/vault", _ => VaultReading());
        routes.Post("ui/vault/recovery", r => OwnerSays(r, "recovery") is not { } said ? RefusedStatement()
            : Set(CentralKept(), "recovery", said["recipient"]));
        routes.Post("ui/vault/pin", r => OwnerSays(r, "pin") is not { } said ? RefusedStatement()
            : Set(CentralKept()["pins"] as JsonObject ?? (JsonObject)(CentralKept()["pins"] = new JsonObject()),
                (string)said["machine"]!, new JsonObject { ["recipient"] = said["recipient"]!.DeepClone(), ["at"] = said["at"]!.DeepClone() }));
        routes.Get("ui/state", r => r.Query["head"] == "1" ? new JsonObject { ["db"] = Db, ["time"] = Now } : StateReading());
        routes.Get("ui/servers", _ => new JsonObject
        {
            ["db"] = Db, ["time"] = Now, ["shape"] = Fleet["shape"]?.DeepClone(), ["hub_shared"] = Fleet["shape"]?["hub_shared"]?.DeepClone(),
            ["servers"] = new JsonArray(List("servers").Select(s =>
            {
                var row = s!.DeepClone().AsObject();
                var agents = PlacedOn((string)s["name"]!).Select(l => l["agent"]!.DeepClone()).ToArray();
                row.Remove("os");
                row["agents"] = new JsonArray(agents);
                row["available"] = agents.Length == 0 && (bool?)s["hub"] != true;
                row["why"] = new JsonArray();
                return (JsonNode)row;
            }).ToArray()),
        });
        routes.Get("ui/machines", _ => SignsIn(new JsonObject
        {
            ["db"] = Db, ["desired_revision"] = Fleet["desired_revision"]?.DeepClone(),
            // What each machine's daemon reported (the fleet's "machines", by agent), and the settings the hub holds for it.
            ["machines"] = new JsonArray(List("servers").SelectMany(s => PlacedOn((string)s!["name"]!).Select(l =>
            {
                var m = Kept("machines")[(string)l["agent"]!];
                return (JsonNode)new JsonObject
                {
                    ["agent"] = l["agent"]!.DeepClone(), ["machine"] = s["name"]!.DeepClone(), ["role"] = l["role"]?.DeepClone(),
                    ["update"] = m?["update"]?.DeepClone() ?? new JsonObject { ["state"] = "current" }, ["security"] = new JsonObject(),
                    ["runtime"] = new JsonObject { ["name"] = l["placement"]!["runtime"]?.DeepClone(), ["signed_in"] = m?["signed_in"]?.DeepClone() },
                    ["os"] = s["os"]?.DeepClone() ?? new JsonObject(), ["reported_at"] = Now, ["stale"] = false,
                    ["address"] = s["address"]?.DeepClone(), ["access"] = s["access"]?.DeepClone(), ["settings_pending"] = (bool?)l["settings_pending"] ?? false,
                    ["revision"] = m?["revision"]?.DeepClone(), ["login"] = m?["login"]?.DeepClone(), ["check"] = m?["check"]?.DeepClone(), ["verify"] = m?["verify"]?.DeepClone(),
                };
            })).ToArray()),
        }));
    }

    /// <summary>A machines reading as it is served; then each daemon that showed a sent code on its way (signing_in)
    /// has signed it in, done on the next read.</summary>
    private JsonObject SignsIn(JsonObject reading)
    {
        foreach (var (_, machine) in Kept("machines"))
            if (machine?["login"] is JsonObject login && (string?)login["state"] == "signing_in")
                (login["state"], login["updated_at"], machine["signed_in"]) = ("done", Now, true);
        return reading;
    }

    /// <summary>The fleet's vault: its fleet id (made when the fleet has none), the central vault's state as the hub
    /// keeps it, and each machine's broker key as the machine reported it.</summary>
    private JsonObject VaultKept()
    {
        var vault = Fleet["vault"] as JsonObject ?? (JsonObject)(Fleet["vault"] = new JsonObject());
        vault["fleet"] ??= Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
        return vault;
    }

    private JsonObject CentralKept() =>
        VaultKept()["central"] as JsonObject ?? (JsonObject)(VaultKept()["central"] = new JsonObject());

    /// <summary>The team's lines placed on a server (the team's "lines", each with its placement's machine).</summary>
    private IEnumerable<JsonObject> PlacedOn(string server) =>
        ((Fleet["team"] as JsonObject)?["lines"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(l => (string?)l["placement"]?["machine"] == server);

    /// <summary>GET ui/vault: the hub first learns what the central vault on its machine holds, then answers.</summary>
    private JsonObject VaultReading()
    {
        var vault = VaultKept();
        var fleet = (string)vault["fleet"]!;
        var hub = List("servers").OfType<JsonObject>().FirstOrDefault(s => (bool?)s["hub"] == true);
        if (Environment.GetEnvironmentVariable("VALBERIX_SERVER") is { Length: > 0 } server)
        {
            Directory.CreateDirectory(Path.Combine(server, "hubs"));
            File.WriteAllText(Path.Combine(server, "hubs", Address.Host + ".json"), new JsonObject { ["fleet"] = fleet }.ToJsonString());
        }
        var machines = List(vault, "machines");
        if (InstalledVault(fleet) is var (recipient, owner))
        {
            var central = CentralKept();
            central["ok"] = true;
            central["recipient"] = recipient;
            central["fleet"] = fleet;
            vault["owner_key"] = owner;
            // The hub's own machine carries the central vault, its broker key the vault's.
            if (hub is not null)
            {
                var own = machines.OfType<JsonObject>().FirstOrDefault(m => (string?)m["machine"] == (string?)hub["name"]);
                if (own is null) machines.Add(own = new JsonObject { ["machine"] = hub["name"]!.DeepClone(), ["carrier"] = "central" });
                own["broker_recipient"] = recipient;
            }
        }
        var pins = vault["central"]?["pins"] as JsonObject;
        return new JsonObject
        {
            ["db"] = Db, ["fleet"] = fleet, ["central"] = vault["central"]?.DeepClone(), ["read_at"] = Now, ["held"] = new JsonObject(),
            ["machines"] = new JsonArray(machines.OfType<JsonObject>().Select(m =>
            {
                var row = m.DeepClone().AsObject();
                row["pinned"] = pins?[(string)m["machine"]!]?["recipient"]?.DeepClone();
                row["matches"] = row["pinned"] is not null && (string?)row["pinned"] == (string?)m["broker_recipient"];
                return (JsonNode)row;
            }).ToArray()),
            ["hub"] = hub is null ? null : new JsonObject
            {
                ["machine"] = hub["name"]!.DeepClone(), ["address"] = hub["address"]?.DeepClone(), ["ssh"] = hub["access"]?["ssh"]?.DeepClone(),
            },
        };
    }

    /// <summary>The central vault installed on this machine for the fleet: its age recipient (the key file's public
    /// key line) and the owner's key it holds; null when there is none, or it is another fleet's.</summary>
    private static (string Recipient, string Owner)? InstalledVault(string fleet)
    {
        try
        {
            var config = JsonNode.Parse(File.ReadAllText(VaultConfig))!;
            if ((string?)config["fleet"] != fleet) return null;
            var line = File.ReadLines((string)config["age_key"]!).FirstOrDefault(l => l.StartsWith("# public key: ", StringComparison.Ordinal));
            return line is null ? null : (line["# public key: ".Length..].Trim(), (string)config["owner_key"]!);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NullReferenceException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The owner's statement of that kind for this fleet, when its signature verifies against the owner's key
    /// the central vault holds (DER ECDSA P-256 over SHA-256 of the statement's UTF-8); null otherwise.</summary>
    private JsonObject? OwnerSays(HubRequest r, string kind)
    {
        VaultKept();
        // Signed by the owner's key the vault holds, for the vault's fleet (OwnerRoutes' Refused), and of this kind.
        if (r.Text("statement") is not { } statement || Refused(statement, r.Text("signature")) is not null) return null;
        var said = JsonNode.Parse(statement) as JsonObject;
        return (string?)said?["kind"] == kind ? said : null;
    }

    private static HubReply RefusedStatement() => HubReply.Refuse(403, "the statement is not the owner's", code: "bad_signature");

    private static JsonObject Set(JsonObject owner, string name, JsonNode? value)
    {
        owner[name] = value?.DeepClone();
        return new JsonObject();
    }
}
