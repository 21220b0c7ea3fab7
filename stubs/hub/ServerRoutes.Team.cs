// Stands in, where no other file of the hub stand-in maps them (the owner routes, OwnerRoutes.cs, map them in full),
// for the owner routes the install's jobs call after the claim: the team (GET ui/team, a rename), the servers and their
// agents (GET ui/servers, ui/machines) and an agent placed on a server (POST ui/servers/{server}/agents), over the same
// shapes (team.lines with their placement, servers). The team is made from the fleet's agents when it has none.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Hub;

public sealed partial class HubStandIn
{
    private JsonArray TeamLines => List(Fleet["team"]!.AsObject(), "lines");

    private string TeamDigest => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(TeamLines.ToJsonString())));

    private JsonObject? TeamLine(string agent) => TeamLines.OfType<JsonObject>().FirstOrDefault(l => (string?)l["agent"] == agent);

    private void MapServerTeam(HubRoutes routes)
    {
        if (routes.Find("GET", "ui/team") is not null) return;
        var manager = (string?)List("agents").OfType<JsonObject>().FirstOrDefault(a => (string?)a["role"] == "manager")?["name"];
        Fleet.TryAdd("team", new JsonObject
        {
            ["lines"] = new JsonArray(List("agents").OfType<JsonObject>().Select(a => (JsonNode)new JsonObject
            {
                ["agent"] = a["name"]!.DeepClone(), ["role"] = a["role"]!.DeepClone(), ["active"] = a["active"]?.DeepClone(),
                ["reports_to"] = (string?)a["role"] == "manager" ? null : manager,
            }).ToArray()),
        });
        object? Receipt(HubRequest r, Func<object?> write)
        {
            if (r.Text("base_sha256") != TeamDigest) return HubReply.Refuse(409, "the team changed meanwhile", code: "team_changed");
            var answer = write();
            if (answer is not JsonObject receipt) return answer;
            (receipt["revision"], receipt["sha256"]) = (TeamDigest[..40], TeamDigest);
            return receipt;
        }

        routes.Get("ui/team", _ => new JsonObject
        {
            ["db"] = Db, ["revision"] = TeamDigest[..40], ["sha256"] = TeamDigest, ["lines"] = TeamLines.DeepClone(),
            ["open_tasks"] = new JsonObject(TeamLines.Select(l => KeyValuePair.Create((string)l!["agent"]!, (JsonNode?)0))),
        });
        routes.Post("ui/team/agents/{agent}/rename", r => Receipt(r, () =>
        {
            var (was, name) = (r.Param("agent"), r.Text("name")!);
            if (TeamLine(was) is not { } line) return HubReply.Refuse(404, "no such agent");
            if (name != was && TeamLine(name) is not null) return HubReply.Refuse(409, "another agent has that name");
            line["agent"] = name;
            foreach (var other in TeamLines.OfType<JsonObject>().Where(l => (string?)l["reports_to"] == was)) other["reports_to"] = name;
            foreach (var agent in List("agents").OfType<JsonObject>().Where(a => (string?)a["name"] == was)) agent["name"] = name;
            return new JsonObject { ["agent"] = name, ["was"] = was };
        }));
        routes.Get("ui/servers", _ => new JsonObject
        {
            ["db"] = Db, ["time"] = Now, ["join"] = Fleet["join"]?.DeepClone(),
            ["servers"] = new JsonArray(List("servers").OfType<JsonObject>().Select(s =>
            {
                var row = (JsonObject)s.DeepClone();
                var agents = TeamLines.Where(l => (string?)l!["placement"]?["machine"] == (string?)s["name"]).Select(l => l!["agent"]!.DeepClone()).ToArray();
                row["agents"] = new JsonArray(agents);
                row["available"] = agents.Length == 0 && (bool?)s["hub"] != true;
                row["why"] = new JsonArray();
                return (JsonNode)row;
            }).ToArray()),
        });
        routes.Get("ui/machines", _ => new JsonObject { ["db"] = Db, ["machines"] = new JsonArray() });
        routes.Post("ui/servers/{server}/agents", r => Receipt(r, () =>
        {
            var (server, agent) = (r.Param("server"), r.Text("agent")!);
            if (!List("servers").Any(s => (string?)s!["name"] == server)) return HubReply.Refuse(404, "no such server");
            var line = TeamLine(agent);
            if (line?["placement"] is not null) return HubReply.Refuse(409, "that agent runs on a server already");
            if (line is null)
            {
                TeamLines.Add(line = new JsonObject { ["agent"] = agent, ["role"] = r.Text("role"),
                    ["reports_to"] = r.Text("reports_to") ?? (string?)TeamLines.First(l => (string?)l!["role"] == "manager")!["agent"], ["active"] = true });
                List("agents").Add(new JsonObject { ["name"] = agent, ["role"] = r.Text("role"), ["runtime"] = r.Text("runtime"), ["open_tasks"] = 0, ["usage"] = new JsonArray(), ["active"] = true });
            }
            line["placement"] = new JsonObject { ["machine"] = server, ["runtime"] = r.Text("runtime") };
            return new JsonObject { ["agent"] = agent, ["server"] = server, ["runtime"] = r.Text("runtime"), ["job"] = NextId("job") };
        }));
    }
}
