// Stands in for the hub's app routes (Core's HubClient): health, the snapshot (ui/mobile), the live wait,
// and adding a device with a one-time code. What they serve is read from the fleet as it stands.
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Hub;

public sealed partial class HubStandIn
{
    private static readonly string[] Terminal = ["completed", "failed", "rejected", "canceled"];

    public static bool Ended(JsonNode? task) => Terminal.Contains((string?)task?["state"]);

    public static bool Open(JsonNode? need) => need?["answered"] is null && need?["answer"] is null;

    /// <summary>A new one-time code for adding a device (the owner's "New code"), XXXX-XXXX in the pairing alphabet.</summary>
    public string NewCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var letters = System.Security.Cryptography.RandomNumberGenerator.GetItems<char>(alphabet, 8);
        var code = new string(letters, 0, 4) + "-" + new string(letters, 4, 4);
        lock (Gate) List("codes").Add(code);
        return code;
    }

    private void MapHub(HubRoutes routes)
    {
        routes.Get("health", _ => new JsonObject { ["ok"] = true }, open: true);
        routes.Get("ui/mobile", _ => Snapshot());
        routes.GetAsync("ui/wait", async r =>
        {
            var wait = double.TryParse(r.Query["wait"], out var s) ? Math.Clamp(s, 0, 25) : 20;
            await WaitMovedAsync(r.Query["since"], TimeSpan.FromSeconds(wait));
            return new JsonObject { ["db"] = Db, ["token"] = Token };
        });
        // A one-time code the hub was given (the fleet's "codes") adds a device and gives its key, once.
        routes.Post("ui/owner/enroll", r =>
        {
            var codes = List("codes");
            var code = codes.FirstOrDefault(c => ((string?)c)?.Replace("-", "") == r.Text("code"));
            if (code is null) return HubReply.Refuse(403, "this code did not work");
            codes.Remove(code);
            var device = new JsonObject
            {
                ["device"] = "d" + NextId("device"),
                ["label"] = (r.Text("kind") ?? "device") + " " + (List("devices").Count + 1),
                ["kind"] = r.Text("kind"),
                ["key"] = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
                ["since"] = Now,
            };
            List("devices").Add(device);
            return new JsonObject { ["device"] = device["device"]!.DeepClone(), ["label"] = device["label"]!.DeepClone(), ["key"] = device["key"]!.DeepClone(), ["since"] = device["since"]!.DeepClone() };
        }, open: true);
        routes.Get("ui/owner/devices", r => new JsonObject
        {
            ["db"] = Db,
            ["devices"] = new JsonArray(List("devices").OfType<JsonObject>().Select(d => (JsonNode)new JsonObject
            {
                ["device"] = d["device"]?.DeepClone(), ["label"] = d["label"]?.DeepClone(), ["address"] = null,
                ["key"] = true, ["since"] = d["since"]?.DeepClone(), ["last_seen"] = d["last_seen"]?.DeepClone(),
                ["this_device"] = ReferenceEquals(d, r.Device), ["kind"] = d["kind"]?.DeepClone(),
            }).ToArray()),
        });
    }

    /// <summary>GET /ui/mobile: the fleet as the app's snapshot (MobileSnapshot), open needs and open tasks apart
    /// from the answered and the ended.</summary>
    public JsonObject Snapshot()
    {
        JsonArray Copy(IEnumerable<JsonNode?> items) => new(items.Select(i => i?.DeepClone()).ToArray());
        var needs = List("needs");
        var tasks = List("tasks");
        RunSessions();
        return new JsonObject
        {
            ["schema_version"] = 1,
            ["db"] = Db,
            ["time"] = Now,
            ["agents"] = Copy(List("agents")),
            ["needs"] = Copy(needs.Where(Open)),
            ["answered_needs"] = Copy(needs.Where(n => !Open(n))),
            ["tasks"] = Copy(tasks.Where(t => !Ended(t))),
            ["recent"] = Copy(tasks.Where(Ended).TakeLast(20)),
            ["holds"] = Copy(List("holds")),
            ["outcomes"] = Copy(List("outcomes")),
            ["ui_features"] = Copy(List("ui_features")),
            ["token"] = $"{boot}.{seq}.{seq}",
            ["ended_mark"] = EndedMark(),
        };
    }
}
