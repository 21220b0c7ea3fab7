// Stands in for the hub's owner routes (Owner's AgentsClient, ProfilesClient, ModelAccountsClient, UsageClient,
// OwnerReads, ServersClient and the vault's VaultRoutes): the team, its profiles, memory, notes, triggers and default
// models, the servers, their shape and machines (what each machine's daemon reported: sign-in, check, update, the
// manager's session), the costs, and the central vault's catalog. Seeded from owner.json beside the program (the parts
// fleet.json has not got); each write changes what the reads then serve. The vault keeps a sealed copy as it was sent
// and never opens it; an owner statement is kept only when it verifies against the owner's key the fleet names.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Valberix.Stubs.Hub;

public sealed partial class HubStandIn
{
    /// <summary>The line fields an agent write may set; the body's keys tell which write it is.</summary>
    private static readonly string[] Settable = ["model", "effort", "can", "screen", "title", "expertise", "account", "active", "vault", "vault_create", "runtime"];

    partial void MapOwner(HubRoutes routes)
    {
        var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "owner.json")))!.AsObject();
        foreach (var (name, value) in seed) Fleet.TryAdd(name, value?.DeepClone());
        foreach (var feature in List("owner_features").Select(f => (string?)f))
            if (!List("ui_features").Any(f => (string?)f == feature)) List("ui_features").Add(feature);

        // The team: its lines, open counts, accounts and the vault's catalog of logins.
        routes.Get("ui/team", _ => TeamReading());
        routes.Post("ui/team/agents/{agent}", r => TeamWrite(r, r.Param("agent"), line =>
        {
            var changed = new JsonArray();
            foreach (var (name, value) in r.Body!.Where(p => Settable.Contains(p.Key)).ToList())
            {
                var before = line[name];
                if (JsonNode.DeepEquals(before, value)) continue;
                changed.Add(new JsonObject { ["field"] = name, ["before"] = before?.DeepClone(), ["after"] = value?.DeepClone() });
                line[name] = value?.DeepClone();
            }
            // A change waits on the agent's machine to take it: the hub asks that machine for an update.
            if (changed.Count > 0) line["settings_pending"] = true;
            var receipt = new JsonObject
            {
                ["agent"] = line["agent"]!.DeepClone(), ["changed"] = changed, ["settings_pending"] = changed.Count > 0,
                ["updates_requested"] = changed.Count > 0 ? new JsonArray(line["agent"]!.DeepClone()) : new JsonArray(),
            };
            if (changed.Any(c => (string?)c!["field"] == "active" && (bool?)c["after"] == true))
                receipt["activation"] = new JsonObject { ["check"] = NextId("check"), ["checked_at"] = Now };
            return receipt;
        }));
        routes.Post("ui/team/agents/{agent}/rename", r => TeamWrite(r, r.Param("agent"), line =>
        {
            var (was, name) = ((string)line["agent"]!, r.Text("name")!);
            if (name != was && Line(name) is not null) return HubReply.Refuse(409, "another agent has that name");
            foreach (var other in Lines().Where(l => (string?)l!["reports_to"] == was)) other!["reports_to"] = name;
            foreach (var agent in List("agents").Where(a => (string?)a!["name"] == was)) agent!["name"] = name;
            // What the hub keeps by the agent's name goes with it: its profile, memory, notes, machine and triggers.
            if (name != was)
                foreach (var kept in new[] { Profiles(), Kept("lessons"), Kept("agent_notes"), Kept("machines") })
                    if (kept[was] is { } value) { kept.Remove(was); kept[name] = value; }
            foreach (var trigger in List("triggers").Where(t => (string?)t!["agent"] == was)) trigger!["agent"] = name;
            line["agent"] = name;
            if (r.Text("spelling") is { } spelling) line["spelling"] = spelling;
            return new JsonObject { ["agent"] = name, ["was"] = was, ["spelling"] = r.Text("spelling") };
        }));
        // The whole reporting lines, each agent's role and lead; the lines name the team's agents, no more, no fewer.
        routes.Post("ui/team/lines", r => TeamWrite(r, null, _ =>
        {
            var sent = r.Body!["lines"]!.AsArray();
            if (sent.Count != Lines().Count || !sent.All(s => Line((string)s!["agent"]!) is not null))
                return HubReply.Refuse(409, "the lines are not the team's agents");
            var changed = new JsonArray();
            foreach (var given in sent)
            {
                var line = Line((string)given!["agent"]!)!;
                JsonObject Position(JsonNode n) => new() { ["role"] = n["role"]?.DeepClone(), ["reports_to"] = n["reports_to"]?.DeepClone() };
                var (before, after) = (Position(line), Position(given));
                if (JsonNode.DeepEquals(before, after)) continue;
                changed.Add(new JsonObject { ["agent"] = line["agent"]!.DeepClone(), ["before"] = before, ["after"] = after.DeepClone() });
                (line["role"], line["reports_to"]) = (after["role"]?.DeepClone(), after["reports_to"]?.DeepClone());
            }
            return new JsonObject { ["changed"] = changed, ["updates_requested"] = new JsonArray(changed.Select(c => c!["agent"]!.DeepClone()).ToArray()) };
        }));
        // Where an agent could move (a server of no other agent's, not the hub), and the move itself, which starts a job.
        routes.Get("ui/team/agents/{agent}/move", r => Line(r.Param("agent")) is not { } line ? HubReply.Refuse(404, "no such agent") : new JsonObject
        {
            ["db"] = Db, ["agent"] = line["agent"]!.DeepClone(), ["server"] = line["placement"]?["machine"]?.DeepClone(),
            ["servers"] = new JsonArray(List("servers").Select(s =>
            {
                var (name, agents, hub) = ((string)s!["name"]!, PlacedOn((string)s["name"]!).Count(), (bool?)s["hub"] == true);
                var here = name == (string?)line["placement"]?["machine"];
                var to = !here && agents == 0 && !hub;
                return (JsonNode)new JsonObject
                {
                    ["name"] = name, ["hub"] = hub, ["agents"] = agents, ["to"] = to, ["kind"] = s["kind"]?.DeepClone(), ["waits"] = new JsonArray(),
                    ["why"] = to ? new JsonArray() : new JsonArray(here ? "here" : hub ? "hub" : "taken"),
                };
            }).ToArray()),
        });
        routes.Post("ui/team/agents/{agent}/move", r => TeamWrite(r, r.Param("agent"), line =>
        {
            var (server, was) = (r.Text("server")!, (string?)line["placement"]?["machine"]);
            if (!List("servers").Any(s => (string?)s!["name"] == server)) return HubReply.Refuse(404, "no such server");
            if (server != was && PlacedOn(server).Any()) return HubReply.Refuse(409, "another agent runs on that server");
            var runtime = r.Text("runtime") ?? (string?)line["placement"]?["runtime"];
            line["placement"] = new JsonObject { ["machine"] = server, ["runtime"] = runtime };
            if (Row((string)line["agent"]!) is { } row) (row["machine"], row["runtime"]) = (server, runtime);
            return new JsonObject { ["agent"] = line["agent"]!.DeepClone(), ["server"] = server, ["runtime"] = runtime, ["job"] = NextId("job"), ["was"] = was };
        }));
        // An agent leaves the team (never the manager, nor a lead others report to); a placed one's server removes it in a job.
        routes.Post("ui/team/agents/{agent}/remove", r => TeamWrite(r, r.Param("agent"), line =>
        {
            var agent = (string)line["agent"]!;
            if ((string?)line["role"] == "manager" || Lines().Any(l => (string?)l!["reports_to"] == agent))
                return HubReply.Refuse(409, "agents report to it");
            Lines().Remove(line);
            foreach (var row in List("agents").Where(a => (string?)a!["name"] == agent).ToList()) List("agents").Remove(row);
            var server = (string?)line["placement"]?["machine"];
            return new JsonObject { ["agent"] = agent, ["server"] = server, ["job"] = server is null ? null : (JsonNode)NextId("job") };
        }));
        routes.Post("ui/team/accounts", r => TeamWrite(r, null, _ =>
        {
            var accounts = (JsonObject)Team()["accounts"]!;
            var id = r.Text("account")!;
            var was = accounts[id]?.DeepClone();
            if (r.Body!["delete"] is JsonValue d && d.GetValue<bool>()) accounts.Remove(id);
            else accounts[id] = new JsonObject(r.Body.Where(p => p.Key is "provider" or "title" or "kind" or "secret" or "address" or "model")
                .Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
            return new JsonObject { ["account"] = id, ["changed"] = !JsonNode.DeepEquals(was, accounts[id]), ["deleted"] = !accounts.ContainsKey(id) };
        }));

        // The servers and what their agents report; an agent placed on a server joins the team under its lead.
        routes.Post("ui/servers/{server}/agents", r => TeamWrite(r, null, _ =>
        {
            var (server, agent) = (r.Param("server"), r.Text("agent")!);
            if (List("servers").FirstOrDefault(s => (string?)s!["name"] == server) is not { } row) return HubReply.Refuse(404, "no such server");
            // As ui/servers has it: a server another agent runs on, or the hub's own, is not one to place on.
            if (PlacedOn(server).Any()) return HubReply.Refuse(409, "another agent runs on that server");
            if ((bool?)row["hub"] == true) return HubReply.Refuse(409, "that server is the hub's");
            // On one of the team's accounts the agent runs that account's program: grok for xAI, opencode for the rest.
            var account = r.Text("account");
            if (account is not null && Team()["accounts"]![account] is null) return HubReply.Refuse(404, "no such account");
            var runtime = account is null ? r.Text("runtime") : (string?)Team()["accounts"]![account]!["provider"] == "xai" ? "grok" : "opencode";
            // An agent of the team with no place yet (the manager before its setup) is placed; a placed one is refused.
            if (Line(agent) is { } placing)
            {
                if (placing["placement"] is not null) return HubReply.Refuse(409, "the team has that agent already");
                placing["placement"] = new JsonObject { ["machine"] = server, ["runtime"] = runtime };
                if (account is not null) placing["account"] = account;
                if (Row(agent) is { } placed) (placed["machine"], placed["runtime"]) = (server, runtime);
                return new JsonObject { ["agent"] = agent, ["server"] = server, ["runtime"] = runtime, ["job"] = NextId("job") };
            }
            var lead = r.Text("reports_to") ?? (string?)Lines().FirstOrDefault(l => (string?)l!["role"] == "manager")?["agent"];
            if (lead is null) return HubReply.Refuse(409, "the team has no manager to report to");
            Lines().Add(new JsonObject
            {
                ["agent"] = agent, ["role"] = r.Text("role"), ["reports_to"] = lead, ["active"] = true, ["account"] = account,
                ["placement"] = new JsonObject { ["machine"] = server, ["runtime"] = runtime },
            });
            List("agents").Add(new JsonObject
            {
                ["name"] = agent, ["role"] = r.Text("role"), ["runtime"] = runtime, ["machine"] = server, ["open_tasks"] = 0, ["usage"] = new JsonArray(), ["active"] = true,
            });
            return new JsonObject { ["agent"] = agent, ["server"] = server, ["runtime"] = runtime, ["job"] = NextId("job") };
        }));
        routes.Post("ui/servers/{server}/remove", r => TeamWrite(r, null, _ =>
        {
            var server = r.Param("server");
            var row = List("servers").FirstOrDefault(s => (string?)s!["name"] == server);
            if (row is null) return HubReply.Refuse(404, "no such server");
            if (Lines().Any(l => (string?)l!["placement"]?["machine"] == server)) return HubReply.Refuse(409, "agents still run on this server");
            List("servers").Remove(row);
            return new JsonObject { ["server"] = server, ["removed"] = true };
        }));
        // A server made ready for an agent's program: a prepare job the server's row then shows.
        routes.Post("ui/servers/{server}/prepare", r =>
        {
            var (server, agent, runtime) = (List("servers").OfType<JsonObject>().FirstOrDefault(s => (string?)s["name"] == r.Param("server")), r.Text("agent"), r.Text("runtime"));
            if (server is null) return HubReply.Refuse(404, "no such server");
            if (agent is null || Line(agent) is null) return HubReply.Refuse(404, "no such agent");
            server["job"] = new JsonObject { ["id"] = NextId("job"), ["kind"] = "prepare", ["state"] = "queued", ["created"] = Now, ["updated"] = Now, ["agent"] = agent, ["runtime"] = runtime };
            return new JsonObject { ["agent"] = agent, ["server"] = server["name"]!.DeepClone(), ["runtime"] = runtime, ["job"] = server["job"]!["id"]!.DeepClone() };
        });
        // The fleet's shape: on one server the agents share the hub's machine.
        routes.Post("ui/servers/shape", r => TeamWrite(r, null, _ =>
            (Fleet["shape"] = new JsonObject { ["step"] = r.Text("step"), ["hub_shared"] = r.Text("step") == "one" }).DeepClone()));
        routes.Get("ui/health", _ =>
        {
            // A manager whose session its machine reported down.
            var down = Lines().Where(l => (string?)l!["role"] == "manager" && (string?)Kept("machines")[(string)l["agent"]!]?["session"]?["state"] == "down")
                .Select(l => (JsonNode)new JsonObject { ["kind"] = "manager_down", ["detail"] = "The manager session is not running.", ["agent"] = l!["agent"]!.DeepClone() }).ToArray();
            return new JsonObject
            {
                ["db"] = Db, ["ok"] = down.Length == 0, ["time"] = Now, ["hub"] = new JsonObject { ["integrity"] = new JsonObject { ["result"] = "ok" } },
                ["helpers"] = new JsonArray(Lines().Select(l => (JsonNode)new JsonObject { ["agent"] = l!["agent"]!.DeepClone(), ["offline"] = (bool?)l["active"] == false }).ToArray()),
                ["warnings"] = new JsonArray(down),
            };
        });
        routes.Get("ui/capacity", _ => new JsonObject
        {
            ["db"] = Db, ["time"] = Now, ["stale_after"] = 600, ["accounts"] = new JsonArray(),
            ["agents"] = new JsonArray(Lines().Select(l => (JsonNode)new JsonObject
            {
                ["agent"] = l!["agent"]!.DeepClone(), ["routes"] = new JsonArray(), ["title"] = l["title"]?.DeepClone(),
                ["role"] = l["role"]!.DeepClone(), ["active"] = l["active"]?.DeepClone(), ["reports_to"] = l["reports_to"]?.DeepClone(),
            }).ToArray()),
        });

        // Profiles: each agent's sections, its text and that text's SHA-256, which a save names as its base.
        routes.Get("ui/profiles", _ => new JsonObject
        {
            ["db"] = Db, ["revision"] = Hash(SHA1.HashData, Profiles().ToJsonString()),
            ["profiles"] = new JsonArray(Profiles().Select(p => (JsonNode)Profile(p.Key)).ToArray()),
        });
        routes.Post("ui/profiles/{agent}", r =>
        {
            var agent = r.Param("agent");
            if (Line(agent) is null) return HubReply.Refuse(404, "no such agent");
            var was = Profiles().ContainsKey(agent) ? (string)Profile(agent)["sha256"]! : Hash(SHA256.HashData, "");
            if (r.Text("base_sha256") != was) return HubReply.Refuse(409, "the profile changed meanwhile", code: "profile_changed");
            Profiles()[agent] = r.Body!["sections"]!.DeepClone();
            var now = Profile(agent);
            var unchanged = (string)now["sha256"]! == was;
            return new JsonObject
            {
                ["agent"] = agent, ["sha256"] = now["sha256"]!.DeepClone(), ["revision"] = Hash(SHA1.HashData, Profiles().ToJsonString()),
                ["unchanged"] = unchanged, ["commit"] = unchanged ? null : Hash(SHA1.HashData, (string)now["text"]!),
            };
        });
        // What each agent keeps: its lessons, its note's versions (newest first; none is revision 0) and the triggers.
        routes.Get("ui/memory/{agent}", r =>
        {
            if (Line(r.Param("agent")) is null) return HubReply.Refuse(404, "no such agent");
            var lessons = Kept("lessons")[r.Param("agent")]?.DeepClone().AsArray() ?? new JsonArray();
            return new JsonObject { ["db"] = Db, ["agent"] = r.Param("agent"), ["total"] = lessons.Count, ["lessons"] = lessons };
        });
        routes.Get("ui/notes/{agent}", r =>
        {
            if (Line(r.Param("agent")) is null) return HubReply.Refuse(404, "no such agent");
            var versions = Kept("agent_notes")[r.Param("agent")]?.DeepClone().AsArray() ?? new JsonArray();
            return new JsonObject
            {
                ["db"] = Db, ["agent"] = r.Param("agent"), ["revision"] = versions.FirstOrDefault()?["revision"]?.DeepClone() ?? 0,
                ["text"] = versions.FirstOrDefault()?["text"]?.DeepClone(), ["versions"] = versions,
            };
        });
        routes.Get("ui/triggers", _ => new JsonObject { ["db"] = Db, ["triggers"] = List("triggers").DeepClone() });
        routes.Get("ui/settings", _ => new JsonObject
        {
            ["db"] = Db, ["runtime_facts"] = Settings()["runtime_facts"]!.DeepClone(), ["models"] = Settings()["models"]!.DeepClone(),
        });
        routes.Post("ui/settings", r =>
        {
            var facts = (JsonObject)Settings()["runtime_facts"]!;
            var changed = new JsonArray();
            foreach (var (runtime, fact) in (JsonObject)r.Body!["runtime_facts"]!)
            {
                JsonNode? now = fact?["default_model"] is JsonObject value ? new JsonObject { ["default_model"] = new JsonObject { ["value"] = value.DeepClone() } } : null;
                if (JsonNode.DeepEquals(facts[runtime], now)) continue;
                changed.Add(runtime);
                if (now is null) facts.Remove(runtime); else facts[runtime] = now;
            }
            return new JsonObject { ["changed"] = changed };
        });

        // Costs: each account's share of the usage held between from and to, by agent.
        routes.Get("ui/costs", r =>
        {
            var (from, to) = (DateTimeOffset.Parse(r.Query["from"]!).ToUnixTimeSeconds(), DateTimeOffset.Parse(r.Query["to"]!).ToUnixTimeSeconds());
            var held = ((JsonArray)Fleet["usage"]!["records"]!).Where(u => (double)u!["at"]! >= from && (double)u["at"]! <= to);
            return new JsonObject
            {
                ["db"] = Db,
                ["accounts"] = new JsonArray(held.GroupBy(u => (string)u!["account"]!).Select(account => (JsonNode)new JsonObject
                {
                    ["account"] = account.Key,
                    ["shares"] = new JsonObject(account.GroupBy(u => (string)u!["agent"]!).Select(agent => KeyValuePair.Create(agent.Key,
                        (JsonNode?)(agent.Sum(u => (double)u!["cost"]!) / account.Sum(u => (double)u!["cost"]!))))),
                    ["windows"] = Fleet["usage"]!["windows"]![account.Key]?.DeepClone() ?? new JsonArray(),
                }).ToArray()),
            };
        });

        // An agent's machine, as the hub holds what its daemon reported, and the daemon's part, which the hub does when the
        // owner asks: the sign-in's code (kept, never served back) signs the runtime in, a check passes on a signed-in
        // machine, an update brings it to the release the hub wants, and the manager's session runs.
        routes.Post("ui/machines/{agent}/signin/code", r => MachineWrite(r, machine =>
        {
            if (machine["login"] is not JsonObject login || (string?)login["state"] != "needs_owner" || (bool?)login["wants_code"] != true)
                return HubReply.Refuse(409, "No sign-in waits for a code.");
            if (!Regex.IsMatch(r.Text("code") ?? "", @"\A[A-Za-z0-9][A-Za-z0-9._#-]{3,200}\z"))
                return HubReply.Refuse(400, "That is not a sign-in code.");
            (login["state"], login["updated_at"], machine["code"]) = ("signing_in", Now, r.Text("code"));
            return new JsonObject();
        }));
        routes.Post("ui/machines/{agent}/check", r => MachineWrite(r, machine =>
        {
            var check = new JsonObject { ["id"] = NextId("check"), ["state"] = "requested", ["requested_at"] = Now };
            var receipt = new JsonObject { ["check"] = check.DeepClone() };
            // The daemon runs it at once: it passes where the runtime is signed in, and fails with words where it is not.
            var (runtime, passed) = ((string?)Line(r.Param("agent"))!["placement"]!["runtime"], (bool?)machine["signed_in"] == true);
            (machine["check"], check["state"], check["completed_at"]) = (check, passed ? "completed" : "failed", Now);
            if (!passed) check["detail"] = $"{runtime} is not signed in on this server.";
            else machine["verify"] = new JsonObject
            {
                ["check"] = check["id"]!.DeepClone(), ["checked_at"] = Now, ["holds"] = true,
                ["revision"] = (string?)machine["revision"] ?? (string?)Fleet["desired_revision"] ?? "",
                ["items"] = new JsonArray(new JsonObject { ["kind"] = "runtime", ["ref"] = runtime, ["state"] = "ok", ["detail"] = "", ["required"] = true }),
            };
            return receipt;
        }));
        routes.Post("ui/machines/{agent}/update", r => MachineWrite(r, machine =>
        {
            var desired = (string?)Fleet["desired_revision"];
            var current = (string?)machine["revision"] == desired;
            (machine["revision"], machine["update"]) = (desired, new JsonObject { ["state"] = "current", ["requested_at"] = Now, ["finished_at"] = Now });
            return new JsonObject { ["state"] = current ? "current" : "requested", ["desired_revision"] = desired };
        }));
        routes.Post("ui/machines/{agent}/manager", r => MachineWrite(r, machine =>
        {
            if ((string?)Line(r.Param("agent"))!["role"] != "manager") return HubReply.Refuse(409, "That agent is not the manager.");
            machine["session"] = new JsonObject { ["state"] = "running", ["requested_at"] = Now };
            return new JsonObject { ["state"] = "requested" };
        }));

        // The central vault: its reading, the logins' salts, the catalog, the sealed copies and the owner's statements.
        routes.Get("ui/secrets/salts", r =>
        {
            var login = r.Query["login"]!;
            var salts = (JsonObject)Vault()["salts"]!;
            salts[login] ??= new JsonObject { ["password"] = Random(16), ["totp"] = Random(16) };
            return new JsonObject { ["login"] = login, ["password"] = salts[login]!["password"]!.DeepClone(), ["totp"] = salts[login]!["totp"]!.DeepClone() };
        });
        routes.Post("ui/secrets/add", r =>
        {
            var login = r.Text("login")!;
            var entry = (JsonObject)(Logins()[login] ??= new JsonObject { ["grants"] = new JsonObject(), ["fingerprints"] = new JsonArray() });
            var kept = List(entry, "fingerprints");
            var sent = r.Body!["fingerprints"]!.AsArray();
            var known = sent.Count(f => kept.Any(k => (string?)k!["hash"] == (string?)f!["hash"]));
            foreach (var f in sent.Where(f => !kept.Any(k => (string?)k!["hash"] == (string?)f!["hash"]))) kept.Add(f!.DeepClone());
            var was = entry.DeepClone();
            foreach (var name in new[] { "title", "kind", "env", "address" }) entry[name] = r.Body[name]?.DeepClone();
            return new JsonObject { ["login"] = login, ["stored"] = sent.Count - known, ["known"] = known, ["changed"] = !JsonNode.DeepEquals(was, entry) };
        });
        routes.Post("ui/vault/intake", r =>
        {
            var login = r.Text("login")!;
            if (Logins()[login] is not JsonObject entry) return HubReply.Refuse(404, "no such login");
            if (r.Text("statement") is { } statement && Refused(statement, r.Text("signature")) is { } refusal) return refusal;
            Vault()["sealed"]![login] = r.Text("ciphertext");
            entry["store"] = true;
            return new JsonObject { ["login"] = login };
        });
        routes.Post("ui/vault/grant", r =>
        {
            var statement = r.Text("statement")!;
            if (Refused(statement, r.Text("signature")) is { } refusal) return refusal;
            List(Vault(), "statements").Add(new JsonObject { ["statement"] = statement, ["signature"] = r.Text("signature") });
            var said = JsonNode.Parse(statement)!;
            var grants = List(Vault()["central"]!.AsObject(), "grants");
            foreach (var gone in grants.Where(g => (string?)g!["login"] == (string?)said["login"] && (string?)g["agent"] == (string?)said["agent"]).ToList()) grants.Remove(gone);
            if ((string?)said["kind"] is "grant" or "model_grant")
                grants.Add(new JsonObject { ["login"] = said["login"]!.DeepClone(), ["agent"] = said["agent"]!.DeepClone(), ["machine"] = said["machine"]!.DeepClone() });
            return new JsonObject();
        });
        routes.Post("ui/secrets/grant", r =>
        {
            var (login, agent, grant) = (r.Text("login")!, r.Text("agent")!, r.Text("grant"));
            if (Logins()[login] is not JsonObject entry) return HubReply.Refuse(404, "no such login");
            if (agent != "door" && Line(agent) is null) return HubReply.Refuse(404, "no such agent");
            var grants = (JsonObject)(entry["grants"] ??= new JsonObject());
            var changed = (string?)grants[agent] != grant;
            if (grant is null) grants.Remove(agent); else grants[agent] = grant;
            return new JsonObject { ["login"] = login, ["agent"] = agent, ["grant"] = grant, ["changed"] = changed };
        });
    }

    private JsonObject Team() => Fleet["team"]!.AsObject();
    private JsonArray Lines() => List(Team(), "lines");
    private JsonObject Profiles() => Fleet["profiles"]!.AsObject();
    private JsonObject Settings() => Fleet["settings"]!.AsObject();
    private JsonObject Vault() => Fleet["vault"]!.AsObject();
    private JsonObject Logins() => Vault()["logins"]!.AsObject();
    private JsonObject? Line(string agent) => Lines().OfType<JsonObject>().FirstOrDefault(l => (string?)l["agent"] == agent);
    /// <summary>The agent's row in the fleet (what the snapshot serves of it).</summary>
    private JsonObject? Row(string agent) => List("agents").OfType<JsonObject>().FirstOrDefault(a => (string?)a["name"] == agent);
    /// <summary>The fleet's object of that name (what the hub keeps by agent), made when it is missing.</summary>
    private JsonObject Kept(string name) => Fleet[name] as JsonObject ?? (JsonObject)(Fleet[name] = new JsonObject());

    /// <summary>A write on a placed agent's machine; the receipt names the agent.</summary>
    private object? MachineWrite(HubRequest r, Func<JsonObject, object?> write)
    {
        var agent = r.Param("agent");
        if (Line(agent)?["placement"] is null) return HubReply.Refuse(404, "There is no such machine.");
        var answer = write((JsonObject)(Kept("machines")[agent] ??= new JsonObject()));
        if (answer is JsonObject receipt) receipt["agent"] = agent;
        return answer;
    }

    /// <summary>The daemons' part in what the snapshot shows: a manager's machine runs its session once the manager is on
    /// and its runtime signed in, and an agent's row names a running session alive ("manager") while the agent is on;
    /// a stopped agent's row names none.</summary>
    private void RunSessions()
    {
        foreach (var line in Lines().OfType<JsonObject>())
        {
            var (agent, on) = ((string)line["agent"]!, (bool?)line["active"] == true);
            var machine = Kept("machines")[agent] as JsonObject;
            if (on && (string?)line["role"] == "manager" && (bool?)machine?["signed_in"] == true)
                machine!["session"] ??= new JsonObject { ["state"] = "running", ["requested_at"] = Now };
            if (Row(agent) is not { } row) continue;
            if (on && (string?)machine?["session"]?["state"] == "running") row["alive"] = "manager";
            else row.Remove("alive");
        }
    }

    /// <summary>The team's digest (a write names it as its base) and revision, both of its lines and accounts.</summary>
    private string TeamSha256 => Hash(SHA256.HashData, new JsonArray(Lines().DeepClone(), Team()["accounts"]!.DeepClone()).ToJsonString());

    private JsonObject TeamReading() => new()
    {
        ["db"] = Db, ["revision"] = Hash(SHA1.HashData, TeamSha256), ["sha256"] = TeamSha256,
        ["lines"] = Lines().DeepClone(),
        ["open_tasks"] = new JsonObject(Lines().Select(l => (string)l!["agent"]!).Select(a =>
            KeyValuePair.Create(a, (JsonNode?)List("tasks").Count(t => (string?)t!["owner"] == a && !Ended(t))))),
        ["accounts"] = Team()["accounts"]!.DeepClone(),
        ["logins"] = Logins().DeepClone(),
    };

    /// <summary>GET ui/state: each agent of the team as its line, its machine, its row in the fleet and its usage
    /// records have it.</summary>
    private JsonObject StateReading() => new()
    {
        ["schema_version"] = 1, ["db"] = Db, ["time"] = Now, ["ui_features"] = List("ui_features").DeepClone(),
        ["agents"] = new JsonArray(Lines().OfType<JsonObject>().Select(l =>
        {
            var row = Row((string)l["agent"]!);
            var held = ((JsonArray)Fleet["usage"]!["records"]!).Where(u => (string?)u!["agent"] == (string?)l["agent"]).ToList();
            return (JsonNode)new JsonObject
            {
                ["name"] = l["agent"]!.DeepClone(), ["role"] = l["role"]!.DeepClone(), ["can"] = l["can"]?.DeepClone() ?? new JsonArray(),
                ["runtime"] = l["placement"]?["runtime"]?.DeepClone() ?? row?["runtime"]?.DeepClone() ?? "",
                ["title"] = l["title"]?.DeepClone(), ["active"] = l["active"]?.DeepClone(), ["reports_to"] = l["reports_to"]?.DeepClone(),
                ["placed"] = l["placement"] is not null, ["signed_in"] = Kept("machines")[(string)l["agent"]!]?["signed_in"]?.DeepClone(),
                ["last_seen"] = row?["last_seen"]?.DeepClone(), ["usage"] = held.Count == 0 ? null : Usage(held),
            };
        }).ToArray()),
    };

    /// <summary>An agent's usage as its records add up: the tokens of its turns, from the first record to the last.</summary>
    private static JsonObject Usage(List<JsonNode?> held)
    {
        var (input, output, at) = (held.Sum(u => (long)u!["input"]!), held.Sum(u => (long)u!["output"]!), held.Select(u => (double)u!["at"]!).ToList());
        return new JsonObject
        {
            ["tokens"] = new JsonObject
            {
                ["input"] = input, ["output"] = output, ["cache_read"] = 0, ["cache_write"] = 0, ["total"] = input + output, ["sessions"] = held.Count,
                ["collected_at"] = at.Max(), ["since"] = at.Min(), ["last_activity"] = at.Max(),
                ["source"] = (string?)held[0]!["account"], ["scope"] = "Work recorded by Valberix",
            },
        };
    }

    /// <summary>A write on the team at the digest the owner read (409 team_changed past it), on one agent's line when
    /// <paramref name="agent"/> is given; the receipt carries the team's revision and digest after it.</summary>
    private object? TeamWrite(HubRequest r, string? agent, Func<JsonObject, object?> write)
    {
        if (r.Text("base_sha256") != TeamSha256) return HubReply.Refuse(409, "the team changed meanwhile", code: "team_changed");
        var line = Lines().FirstOrDefault(l => agent is null || (string?)l!["agent"] == agent);
        if (line is null) return HubReply.Refuse(404, "no such agent");
        // A refusal of the write itself is answered as it is.
        var answer = write(line.AsObject());
        if (answer is not JsonObject receipt) return answer;
        receipt["revision"] = Hash(SHA1.HashData, TeamSha256);
        receipt["sha256"] = TeamSha256;
        return receipt;
    }

    /// <summary>One profile as the hub serves it: its sections, and the text they make with its SHA-256.</summary>
    private JsonObject Profile(string agent)
    {
        var sections = Profiles()[agent]!.AsArray();
        var text = string.Concat(sections.Select(s => $"## {s!["title"]}\n\n{s["text"]}\n\n"));
        return new JsonObject
        {
            ["agent"] = agent, ["path"] = $"agents/{agent}/profile.md", ["sha256"] = Hash(SHA256.HashData, text),
            ["sections"] = sections.DeepClone(), ["text"] = text,
        };
    }

    /// <summary>The refusal of an owner statement that is not signed by the owner's key the fleet names
    /// (vault.owner_key: a P-256 point, Base64 of 65 bytes), or of another fleet; null when it is kept.</summary>
    private HubReply? Refused(string statement, string? signature)
    {
        if ((string?)Vault()["owner_key"] is not { } owner) return HubReply.Refuse(403, "this hub holds no owner key");
        var point = Convert.FromBase64String(owner);
        using var key = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = point[1..33], Y = point[33..] } });
        var signed = signature is not null && key.VerifyData(Encoding.UTF8.GetBytes(statement), Convert.FromBase64String(signature),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return signed && (string?)JsonNode.Parse(statement)!["fleet"] == (string?)Vault()["fleet"] ? null
            : HubReply.Refuse(403, "the statement is not the owner's", code: "bad_signature");
    }

    private static string Hash(Func<byte[], byte[]> hash, string text) => Convert.ToHexStringLower(hash(Encoding.UTF8.GetBytes(text)));

    private static string Random(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
}
