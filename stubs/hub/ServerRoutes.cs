// Stands in for the hub's routes of the server it was installed on and of the servers that join it: the claim
// (Setup's Claim through OwnerPcKey.ClaimAsync: the one-time code the kit's hub.sh seeded the hub with, which makes
// the sender's owner key, named by its SHA-256, the owner's computer), the first run's calls after it (the
// error-reports answer, the manager's sign-in), and a join (OwnerReads.JoinCodeAsync: a one-time code and the line
// a new server runs; the server's side of it, POST /join, comes from the kit's join.sh).
// A hub the kit's hub.sh installs starts with the fleet Installed makes.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Hub;

public sealed partial class HubStandIn
{
    partial void MapServer(HubRoutes routes)
    {
        // What the app checks before these calls and the team and server reads they go with.
        foreach (var feature in new[] { "error_reports", "servers", "machines" })
            if (!List("ui_features").Any(f => (string?)f == feature)) List("ui_features").Add(feature);

        routes.Post("claim", r =>
        {
            var digest = r.Headers["X-Fleet-Owner-Key-Sha256"];
            if (Fleet["claim"] is not JsonValue claim) return HubReply.Words(409, "This hub is claimed already.");
            // The code as it was typed: grouped with dashes or not, in either case.
            var given = new string(Encoding.UTF8.GetString(r.Bytes).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
            if ((string?)claim != given) return HubReply.Words(403, "That is not this hub's code.");
            if (digest is not { Length: 64 }) return HubReply.Words(400, "The claim names no owner key.");
            Fleet.Remove("claim");
            List("devices").Add(new JsonObject
            {
                ["device"] = "owner-pc", ["label"] = "The owner's computer", ["kind"] = "windows",
                ["key_sha256"] = digest.ToLowerInvariant(), ["role"] = "owner", ["created"] = Now,
            });
            // The hub's own output says so: the kit's installer reads it from the unit's journal.
            Console.WriteLine("claimed by the owner key " + digest[..12]);
            return new HubReply { Json = new JsonObject { ["claimed"] = true }, Headers = { ["X-Fleet-Owner-Key"] = "kept" } };
        }, open: true);

        routes.Post("ui/error-reports", r =>
        {
            var send = r.Body?["send"] is JsonValue v && v.GetValue<bool>();
            Fleet["error_reports"] = send;
            return new JsonObject { ["send"] = send };
        });

        // The agent's machine's daemon opens its runtime's sign-in: a link on that runtime's sign-in host, which gives a
        // code to paste back.
        routes.Post("ui/machines/{agent}/signin", r => MachineWrite(r, machine =>
        {
            if ((string?)machine["login"]?["state"] == "needs_owner" && r.Body?["replace"] is JsonValue replace && !replace.GetValue<bool>())
                return HubReply.Refuse(409, "A sign-in is open already.");
            var runtime = r.Text("runtime");
            machine["login"] = new JsonObject
            {
                ["id"] = NextId("login"), ["runtime"] = runtime, ["state"] = "needs_owner", ["started_at"] = Now, ["updated_at"] = Now,
                ["wants_code"] = true, ["url"] = $"https://{(runtime == "codex" ? "auth.openai.com" : "claude.ai")}/oauth/authorize?state={Random(8)}",
            };
            return new JsonObject();
        }));

        routes.Post("ui/servers/join", r =>
        {
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            var expires = Now + 3600;
            List("join_codes").Add(new JsonObject { ["code"] = code, ["kind"] = r.Text("kind"), ["expires_at"] = expires, ["created"] = Now });
            var line = $"git clone -q https://github.com/valberix/valberix.git /root/fleet-join 2>/dev/null || git -C /root/fleet-join pull -q --ff-only; sh /root/fleet-join/join.sh --hub {Address} --code {code}";
            return new JsonObject { ["name"] = "", ["kind"] = r.Text("kind"), ["expires_at"] = expires, ["code"] = code, ["line"] = line };
        });

        routes.Post("join", r =>
        {
            var code = List("join_codes").OfType<JsonObject>().FirstOrDefault(c => (string?)c["code"] == r.Text("code") && (double)c["expires_at"]! > Now);
            if (code is null) return HubReply.Refuse(403, "That join code is not this hub's, or it ran out.");
            var name = r.Text("name") ?? "";
            List("join_codes").Remove(code);
            List("servers").Add(new JsonObject
            {
                ["name"] = name, ["hub"] = false, ["joined"] = true, ["kind"] = code["kind"]!.DeepClone(), ["address"] = r.Text("address"),
            });
            Fleet["join"] = new JsonObject
            {
                ["name"] = "", ["kind"] = code["kind"]!.DeepClone(), ["created"] = code["created"]!.DeepClone(),
                ["expires_at"] = code["expires_at"]!.DeepClone(), ["state"] = "joined", ["server"] = name,
            };
            return new JsonObject { ["server"] = name };
        }, open: true);
    }

    /// <summary>The fleet of a hub just installed on a server (the kit's hub.sh): a new db, that server as the hub at
    /// its address, the manager of that name with its runtime (when the install gave one, else none yet) on no server,
    /// or on the hub's own server when it is <paramref name="shared"/> (one server), and not on yet, and no other agent,
    /// account, task, device or vault; not claimed yet, the claim code given; the release it wants the revision of the
    /// checkout it runs from. The hub's own facts (its features and its runtimes' models) are the seeds'.</summary>
    public static JsonObject Installed(string server, string address, string manager, string? runtime, string? claim, string? revision = null, bool shared = false)
    {
        JsonNode Seed(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name)))!;
        var (fleet, owner) = (Seed("fleet.json"), Seed("owner.json"));
        var installed = new JsonObject
        {
            ["db"] = "fleet-" + Random(3), ["claim"] = claim, ["desired_revision"] = revision,
            ["ui_features"] = fleet["ui_features"]!.DeepClone(), ["owner_features"] = owner["owner_features"]!.DeepClone(),
            ["settings"] = owner["settings"]!.DeepClone(),
            ["agents"] = new JsonArray(new JsonObject
            {
                ["name"] = manager, ["role"] = "manager", ["runtime"] = runtime ?? "", ["open_tasks"] = 0, ["usage"] = new JsonArray(),
                ["active"] = false, ["direct_chat"] = true,
            }),
            ["team"] = new JsonObject
            {
                ["lines"] = new JsonArray(new JsonObject { ["agent"] = manager, ["role"] = "manager", ["active"] = false }),
                ["accounts"] = new JsonObject(),
            },
            ["servers"] = new JsonArray(new JsonObject { ["name"] = server, ["hub"] = true, ["joined"] = true, ["kind"] = "linux", ["address"] = address }),
            ["profiles"] = new JsonObject(),
            ["usage"] = new JsonObject { ["windows"] = new JsonObject(), ["records"] = new JsonArray() },
            ["vault"] = new JsonObject { ["logins"] = new JsonObject(), ["salts"] = new JsonObject(), ["sealed"] = new JsonObject() },
        };
        // Shared, the manager is placed on the hub's server with its runtime: its team line and its row in the fleet.
        if (shared)
            (installed["team"]!["lines"]![0]!["placement"], installed["agents"]![0]!["machine"]) =
                (new JsonObject { ["machine"] = server, ["runtime"] = runtime }, server);
        return installed;
    }
}
