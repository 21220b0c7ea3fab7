// Stands in for the hub's writes from the app (Core's OwnerStore through HubClient): chat messages, answers to
// needs (and their later and talk), a task's controls and guidance, and files sent up. Each write changes the
// fleet that the reads then serve; the receipts say what was kept.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Valberix.Stubs.Hub;

public sealed partial class HubStandIn
{
    /// <summary>While set, every write but enrolment is answered with this status ("the hub is busy"), as a hub
    /// that is restarting or full does: 500 leaves the sender unsure, 503 refuses it outright.</summary>
    public int? RefuseWrites { get; set; }

    private void MapWrites(HubRoutes routes)
    {
        routes.Post("ui/messages", r =>
        {
            var recipient = r.Text("recipient");
            if (!List("agents").Any(a => (string?)a?["name"] == (recipient ?? "manager"))) return HubReply.Refuse(404, "no such agent");
            if (Files(r) is not { } files) return HubReply.Refuse(422, "a file is not on this hub");
            var id = NextId("message");
            var created = Now;
            Chat(recipient ?? "manager").Add(new JsonObject
            {
                ["kind"] = "message", ["ts"] = created, ["id"] = id, ["text"] = r.Text("text") ?? "", ["client"] = r.Client,
                ["attachments"] = files,
            });
            return Receipt(r, id, created, recipient);
        });
        routes.Post("ui/needs/{id}", r =>
        {
            if (NeedOf(r.Id()) is not { } need) return null;
            if (!Open(need)) return HubReply.Refuse(409, "this need is answered already");
            if (Files(r) is not { } files) return HubReply.Refuse(422, "a file is not on this hub");
            var options = (need["options"] as JsonArray)?.Select(o => (string?)o).ToList() ?? [];
            var body = r.Body!;
            var words = body["choice"] is JsonValue choice ? options.ElementAtOrDefault(choice.GetValue<int>())
                : body["choices"] is JsonArray choices ? string.Join("; ", choices.Select(c => options.ElementAtOrDefault((int)c!)))
                : r.Text("answer");
            if (words is null) return HubReply.Refuse(400, "the answer names no option of this need");
            var created = Now;
            need["answer"] = words;
            need["answered"] = created;
            need["chosen"] = body["choice"]?.DeepClone();
            need["chose"] = body["choices"]?.DeepClone();
            need["steps_chosen"] = body["steps"]?.DeepClone();
            need["answer_attachments"] = files;
            return Receipt(r, NextId("message"), created, null);
        });
        routes.Post("ui/needs/{id}/later", r =>
        {
            if (NeedOf(r.Id()) is not { } need || !Open(need)) return null;
            need["later_until"] = r.Body?["until"]?.DeepClone();
            return new JsonObject { ["replayed"] = false, ["need"] = r.Id() };
        });
        routes.Post("ui/needs/{id}/talk", r =>
        {
            if (NeedOf(r.Id()) is not { } need || !Open(need)) return null;
            List(need, "talk").Add(new JsonObject { ["who"] = "owner", ["text"] = r.Text("text"), ["ts"] = Now });
            return new JsonObject { ["replayed"] = false, ["need"] = r.Id(), ["talk"] = need["talk"]!.DeepClone() };
        });
        // A pause or stop puts a hold on the task; a resume releases the hold it has.
        routes.Post("ui/tasks/{id}/control", r =>
        {
            if (TaskOf(r.Id()) is not { } task) return null;
            var action = r.Text("action");
            var holds = List("holds").OfType<JsonObject>().Where(h => (long?)h["task"] == r.Id());
            JsonObject hold;
            if (action is "resume" or "resume_check")
            {
                if (holds.LastOrDefault(h => (string?)h["state"] is "requested" or "stopped") is not { } held)
                    return HubReply.Refuse(409, "the task holds no pause");
                hold = held;
                hold["state"] = "released";
                hold["released"] = Now;
            }
            else if (action is "pause" or "stop")
            {
                hold = new JsonObject
                {
                    ["id"] = NextId("hold"), ["task"] = r.Id(), ["kind"] = action, ["state"] = action == "stop" ? "stopped" : "requested",
                    ["attempt"] = task["attempt"]!.DeepClone(), ["detail"] = r.Text("note"), ["by"] = "owner",
                };
                List("holds").Add(hold);
            }
            else return HubReply.Refuse(400, "no such control");
            return new JsonObject { ["replayed"] = false, ["changed"] = true, ["hold"] = hold.DeepClone() };
        });
        routes.Post("ui/tasks/{id}/steer", r =>
        {
            if (TaskOf(r.Id()) is not { } task) return null;
            if (r.Body?["expected_attempt"]?.GetValue<long>() != (long)task["attempt"]!)
                return HubReply.Refuse(409, "the task is on another attempt now");
            var steer = new JsonObject
            {
                ["id"] = NextId("steer"), ["task"] = r.Id(), ["attempt"] = task["attempt"]!.DeepClone(), ["text"] = r.Text("text"),
                ["created"] = Now, ["request_id"] = r.RequestId, ["client"] = r.Client,
            };
            ByTask("steers", r.Id()).Add(steer);
            return new JsonObject { ["replayed"] = false, ["steer"] = steer.DeepClone() };
        });
        // A file up: its bytes are kept, and its mark (id, name, type, size, digest) is what messages then carry.
        routes.Post("ui/attachments", r =>
        {
            if (r.Bytes.Length == 0) return HubReply.Refuse(422, "the file is empty");
            var file = new JsonObject
            {
                ["id"] = NextId("file"), ["name"] = r.Headers["X-Fleet-Name"] ?? "file",
                ["mime"] = r.Headers["Content-Type"]?.Split(';')[0].Trim() ?? "application/octet-stream",
                ["size"] = r.Bytes.Length, ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(r.Bytes)), ["created"] = Now,
            };
            var kept = file.DeepClone().AsObject();
            kept["bytes"] = Convert.ToBase64String(r.Bytes);
            List("attachments").Add(kept);
            return file;
        });
    }

    public JsonObject? NeedOf(long id) => List("needs").OfType<JsonObject>().FirstOrDefault(n => (long?)n["id"] == id);

    /// <summary>The marks of the files a write names (its "attachments" ids), or null when one is not on this hub.</summary>
    private JsonArray? Files(HubRequest r)
    {
        var marks = new JsonArray();
        foreach (var id in r.Body?["attachments"] as JsonArray ?? [])
        {
            if (List("attachments").OfType<JsonObject>().FirstOrDefault(f => (long?)f["id"] == (long?)id) is not { } kept) return null;
            var mark = kept.DeepClone().AsObject();
            mark.Remove("bytes");
            marks.Add(mark);
        }
        return marks;
    }

    private static JsonObject Receipt(HubRequest r, long id, double created, string? recipient)
    {
        var receipt = new JsonObject { ["event_id"] = id, ["created"] = created, ["replayed"] = false };
        if (recipient is not null) receipt["recipient"] = recipient;
        if (r.Text("replaces_request_id") is { } replaces) receipt["replaces_request_id"] = replaces;
        if (r.Body?["attachments"] is JsonArray files) receipt["attachments"] = files.DeepClone();
        return receipt;
    }
}
