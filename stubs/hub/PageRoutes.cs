// Stands in for the hub's page reads (Core's HubClient): an agent's chat, a task's page, events and outputs,
// the ended tasks, and the files sent up. Each is read from the fleet as the writes left it.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Hub;

public sealed partial class HubStandIn
{
    private void MapPages(HubRoutes routes)
    {
        routes.Get("ui/mobile/chat/{agent}", r =>
        {
            var agent = r.Param("agent");
            if (!List("agents").Any(a => (string?)a?["name"] == agent)) return null;
            var since = double.TryParse(r.Query["since"], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : (double?)null;
            var items = Chat(agent);
            return new JsonObject
            {
                ["db"] = Db,
                ["agent"] = agent,
                ["items"] = new JsonArray(items.Where(i => since is null || (double)i!["ts"]! > since).Select(i => i!.DeepClone()).ToArray()),
                ["cursor"] = items.Select(i => (double)i!["ts"]!).Append(since ?? 0).Max(),
            };
        });
        routes.Get("ui/mobile/task/{id}", r =>
        {
            var id = r.Id();
            if (TaskOf(id) is not { } task) return null;
            var since = long.TryParse(r.Query["since"], out var s) ? s : 0;
            var notes = ByTask("notes", id);
            var page = new JsonObject
            {
                ["details"] = "", ["done_when"] = "", ["needs"] = "", ["goal"] = "",
                ["restarts"] = 0, ["nudge_level"] = 0, ["stop_sent"] = 0,
            };
            foreach (var (name, value) in task) page[name] = value?.DeepClone();
            return new JsonObject
            {
                ["db"] = Db,
                ["task"] = page,
                ["notes"] = new JsonArray(notes.Where(n => (long)n!["id"]! > since).Select(n => n!.DeepClone()).ToArray()),
                ["holds"] = new JsonArray(List("holds").Where(h => (long?)h?["task"] == id).Select(h => h!.DeepClone()).ToArray()),
                ["outcomes"] = new JsonArray(List("outcomes").Where(o => (long?)o?["task"] == id).Select(o => o!.DeepClone()).ToArray()),
                ["steers"] = new JsonArray(ByTask("steers", id).Select(o => o!.DeepClone()).ToArray()),
                ["cursor"] = notes.Select(n => (long)n!["id"]!).Append(since).Max(),
            };
        });
        routes.Get("ui/tasks/{id}/events", r =>
        {
            var id = r.Id();
            if (TaskOf(id) is null) return null;
            var after = long.TryParse(r.Query["after"], out var a) ? a : 0;
            var limit = int.TryParse(r.Query["limit"], out var l) ? Math.Clamp(l, 1, 500) : 100;
            var later = ByTask("events", id).Where(e => (long)e!["id"]! > after).ToList();
            var page = later.Take(limit).ToList();
            return new JsonObject
            {
                ["db"] = Db, ["task"] = id,
                ["events"] = new JsonArray(page.Select(e => e!.DeepClone()).ToArray()),
                ["next"] = page.Count == 0 ? after : (long)page[^1]!["id"]!,
                ["more"] = later.Count > page.Count,
            };
        });
        // Outputs are kept as text with their path and commit; their size, type and digest are the bytes' own.
        routes.Get("ui/tasks/{id}/artifacts", r =>
        {
            var id = r.Id();
            if (TaskOf(id) is null) return null;
            return new JsonObject
            {
                ["db"] = Db, ["task"] = id,
                ["artifacts"] = new JsonArray(ByTask("artifacts", id).Select(f =>
                {
                    var bytes = Encoding.UTF8.GetBytes((string)f!["text"]!);
                    return (JsonNode)new JsonObject
                    {
                        ["path"] = f["path"]!.DeepClone(), ["commit"] = f["commit"]!.DeepClone(),
                        ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)), ["bytes"] = bytes.Length, ["mime"] = "text/plain",
                    };
                }).ToArray()),
            };
        });
        routes.Get("ui/tasks/{id}/artifact", r =>
        {
            var id = r.Id();
            var file = ByTask("artifacts", id).FirstOrDefault(f => (string?)f?["path"] == r.Query["path"]);
            if (file is null) return null;
            if (!string.Equals((string?)file["commit"], r.Query["commit"], StringComparison.OrdinalIgnoreCase))
                return HubReply.Refuse(409, "the outputs moved to another commit");
            return HubReply.Raw(Encoding.UTF8.GetBytes((string)file["text"]!), "text/plain",
                ("X-Fleet-DB", Db), ("X-Fleet-Task", id.ToString(CultureInfo.InvariantCulture)), ("X-Fleet-Commit", (string)file["commit"]!));
        });
        routes.Get("ui/mobile/ended", _ => new JsonObject
        {
            ["db"] = Db,
            ["mark"] = EndedMark(),
            ["tasks"] = new JsonArray(List("tasks").Where(Ended).OrderBy(t => (long)t!["id"]!).Select(t => t!.DeepClone()).ToArray()),
        });
        routes.Get("ui/attachments/{id}", r =>
        {
            var file = List("attachments").FirstOrDefault(f => (long?)f?["id"] == r.Id());
            return file is null ? null : HubReply.Raw(Convert.FromBase64String((string)file["bytes"]!), (string)file["mime"]!);
        });
    }

    /// <summary>One agent's chat items, oldest first (the fleet's "chats" by agent).</summary>
    public JsonArray Chat(string agent)
    {
        var chats = Fleet["chats"] as JsonObject ?? (JsonObject)(Fleet["chats"] = new JsonObject());
        return List(chats, agent);
    }

    public JsonObject? TaskOf(long id) => List("tasks").OfType<JsonObject>().FirstOrDefault(t => (long?)t["id"] == id);

    /// <summary>A list kept by task id under one of the fleet's objects ("notes", "events", "artifacts", "steers").</summary>
    public JsonArray ByTask(string kind, long task)
    {
        var all = Fleet[kind] as JsonObject ?? (JsonObject)(Fleet[kind] = new JsonObject());
        return List(all, task.ToString(CultureInfo.InvariantCulture));
    }

    private string EndedMark()
    {
        var ended = List("tasks").Where(Ended).ToList();
        return $"ended.{ended.Count}.{ended.Select(t => (long)t!["id"]!).DefaultIfEmpty(0).Max()}";
    }
}
