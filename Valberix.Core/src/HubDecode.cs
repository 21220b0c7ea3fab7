using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace Valberix.Core;

/// The phone's reading of the hub's answers (DESIGN §11.10).
///
/// A reading that does not fit is a mistake about the hub: one message, never a raw stack, and
/// the error names the read that failed (§11.10.1). A limit is a maximum that keeps a hostile
/// hub from filling the memory.
public static class HubDecode
{
    public const int SnapshotLimit = 2_000_000;
    public const int ChatLimit = 1_000_000;
    public const int TaskLimit = 2_000_000;
    public const int DevicesLimit = 262_144;
    public const int WaitLimit = 4096;
    public const int KnowledgeLimit = 8 * 1024 * 1024;
    public const int ReceiptLimit = 262_144;

    public static MobileSnapshot Snapshot(ReadOnlySpan<byte> data)
    {
        // The size is checked before any parsing, so an answer over the limit is never read into
        // memory as a tree.
        Require(data.Length <= SnapshotLimit, "GET /ui/mobile", $"the answer is larger than {SnapshotLimit} bytes");
        List<OwnerNeed>? needs = null, answered = null;
        List<string> needsOut = [], answeredOut = [];
        MobileSnapshot? parsed;
        try
        {
            // The answer is read as a node tree first so the two need lists can be softened before
            // the typed read sees them.
            var node = JsonNode.Parse(data);
            if (node is JsonObject top)
            {
                (needs, needsOut) = SoftNeeds(top, "needs");
                (answered, answeredOut) = SoftNeeds(top, "answered_needs");
            }
            // This typed read sees the tree after SoftNeeds has emptied the lists, so a bad need
            // row cannot fail the whole snapshot here.
            parsed = JsonSerializer.Deserialize(node, CoreJson.Default.MobileSnapshot);
        }
        catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException)
        {
            // Only these three exception types become the read's own error. Any other type leaves
            // the method unchanged.
            throw HubException.InvalidResponse("GET /ui/mobile", e.Message, e);
        }
        // A literal JSON null deserializes to null and is refused here.
        var snapshot = parsed ?? throw HubException.InvalidResponse("GET /ui/mobile", "the answer is null");
        // The overlay only happens when at least one list was softened. A top that is not an
        // object, or has neither list, keeps what the typed read gave.
        if (needs is not null || answered is not null)
        {
            snapshot = snapshot with
            {
                Needs = needs ?? snapshot.Needs,
                AnsweredNeeds = answered ?? snapshot.AnsweredNeeds,
                NeedsLeftOut = needsOut.Count + answeredOut.Count,
                LeftOutLines = [.. needsOut, .. answeredOut],
            };
        }
        // These checks run after the overlay, so two kept rows with one id still refuse the whole
        // snapshot.
        Require(snapshot.SchemaVersion == 1, "GET /ui/mobile", "schema_version is not 1");
        Require(snapshot.Db.Length > 0, "GET /ui/mobile", "db is empty");
        Require(double.IsFinite(snapshot.Time), "GET /ui/mobile", "time is not finite");
        Require(Unique(snapshot.Agents, a => a.Name), "GET /ui/mobile", "two agents have one name");
        Require(Unique(snapshot.Needs, n => n.Id), "GET /ui/mobile", "two needs have one id");
        // AnsweredNeeds may be null, which is checked as an empty list.
        Require(Unique(snapshot.AnsweredNeeds ?? Array.Empty<OwnerNeed>(), n => n.Id), "GET /ui/mobile", "two answered needs have one id");
        Require(Unique(snapshot.Tasks, t => t.Id), "GET /ui/mobile", "two tasks have one id");
        Require(Unique(snapshot.Recent, t => t.Id), "GET /ui/mobile", "two recent tasks have one id");
        return snapshot;
    }

    /// One list the snapshot softens. `null` when the top has no such list, or it is not a
    /// list. A row that does not decode is left out on its own — the rest of the list, and the
    /// snapshot around it, are kept.
    private static (List<OwnerNeed>? Needs, List<string> LeftOut) SoftNeeds(JsonObject top, string list)
    {
        // A missing or non-array property is left in place for the typed read to judge.
        if (!top.TryGetPropertyValue(list, out var array) || array is not JsonArray rows)
            return (null, new List<string>());
        var needs = new List<OwnerNeed>(rows.Count);
        var out_ = new List<string>();
        for (var i = 0; i < rows.Count; i++)
        {
            var node = rows[i];
            string? cause = null;
            OwnerNeed? parsed = null;
            try
            {
                // A JSON null row leaves parsed null with no cause, so it is left out as "the
                // row".
                parsed = node is null ? null
                    : JsonSerializer.Deserialize(node, CoreJson.Default.OwnerNeed);
                // A secret that is neither an object nor null is one row left out, not a
                // snapshot that will not open.
                if (parsed is not null && !SecretIsObject(parsed))
                {
                    parsed = null;
                    cause = "secret";
                }
            }
            catch (JsonException jsonError)
            {
                // The field comes from the error's JSON path, relative to the row. It stays null
                // when the path names no field.
                cause = FieldOf(jsonError.Path);
            }
            catch (Exception e) when (e is ArgumentException or InvalidOperationException)
            {
            }
            // Example line: "Left out row 2 of needs (id 7): its field secret does not decode. The
            // hub keeps the row."
            if (parsed is not null) needs.Add(parsed);
            else out_.Add($"Left out row {i} of {list} ({(IdOf(node) is { } id ? "id " + id.ToString(CultureInfo.InvariantCulture) : "no id that decodes")}): {(cause is null ? "the row" : "its field " + cause)} does not decode. The hub keeps the row.");
        }
        // The snapshot itself is read with the list emptied; what was kept and what was left
        // out are laid over it in NeedsLeftOut and LeftOutLines (DESIGN §11.10).
        top[list] = new JsonArray();
        return (needs, out_);
    }

    private static long? IdOf(JsonNode? row)
    {
        // An id that is missing, or not readable as a long, gives null and the line says "no id
        // that decodes".
        try { return row is JsonObject o && o["id"] is JsonValue v && v.TryGetValue<long>(out var id) ? id : null; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return null; }
    }

    private static string? FieldOf(string? path)
    {
        // "$" alone and paths not starting with "$" name no field.
        if (path is null || !path.StartsWith('$') || path.Length < 2) return null;
        var rest = path[1..];
        if (rest[0] == '.')
        {
            rest = rest[1..];
            var cut = rest.IndexOfAny(['.', '[']);
            // "$.secret" and "$.secret.kind" both give "secret". "$.." or "$.[" give null.
            return cut < 0 ? rest : cut == 0 ? null : rest[..cut];
        }
        if (rest.StartsWith("['", StringComparison.Ordinal))
        {
            var cut = rest.IndexOf("']", StringComparison.Ordinal);
            // "$['odd name']" gives "odd name". "$['']" has nothing between the quotes and gives
            // null.
            if (cut > 2) return rest[2..cut];
        }
        return null;
    }

    /// DESIGN Section 17. The check of a reply's secret field, on its own so a test calls the
    /// real line the loop runs, not its own predicate: one secret that is neither an object
    /// nor null is one unusable owner need, which the loop leaves out of the snapshot.
    internal static bool SecretIsObject(OwnerNeed need) =>
        need.RawSecret is not { } element ||
        element.ValueKind is JsonValueKind.Object or JsonValueKind.Null;

    public static MobileChatPage ChatPage(ReadOnlySpan<byte> data, string database, string agent)
    {
        var page = Parse(data, ChatLimit, CoreJson.Default.MobileChatPage, "GET /ui/mobile/chat");
        Require(page.Db == database, "GET /ui/mobile/chat", "the page is of another generation");
        Require(page.Agent == agent, "GET /ui/mobile/chat", "the page is of another agent");
        var items = new List<MobileChatItem>(page.Items.Count);
        foreach (var item in page.Items)
        {
            // Unlike a need row, one item of an unknown kind refuses the whole page.
            Require(item.Kind is "message" or "report", "GET /ui/mobile/chat", "an item is neither a message nor a report");
            // Every item leaves this read with a key set.
            items.Add(item with { Key = ItemKey(item.RawId, "GET /ui/mobile/chat") });
        }
        return page with { Items = items };
    }

    /// The stable key of an item whose id is a JSON number or, as the wire format allows, a
    /// string. A message id is an integer (DESIGN §10.4); a key that is not one is its text,
    /// so a number out of range stringifies identically everywhere.
    internal static MobileChatItem Keyed(MobileChatItem item) =>
        item with { Key = ItemKey(item.RawId, "a kept chat") };

    private static string ItemKey(JsonElement id, string read)
    {
        if (id.ValueKind == JsonValueKind.Number)
        {
            // A JSON number 42 gives the key "42".
            if (id.TryGetInt64(out var integer)) return integer.ToString(CultureInfo.InvariantCulture);
            // 42.0 fails TryGetInt64 but is whole, so it shares the key "42". The bound keeps the
            // cast to long within range.
            if (id.TryGetDouble(out var real) && real == Math.Floor(real) && Math.Abs(real) < 9.2e18)
                return ((long)real).ToString(CultureInfo.InvariantCulture);
        }
        // The string "42" also gives the key "42", the same as the number 42.
        if (id.ValueKind == JsonValueKind.String) return id.GetString()!;
        throw HubException.InvalidResponse(read, "an item's id is neither a number nor a text");
    }

    public static MobileTaskPage TaskPage(ReadOnlySpan<byte> data, string database, long id)
    {
        var page = Parse(data, TaskLimit, CoreJson.Default.MobileTaskPage, "GET /ui/mobile/task");
        Require(page.Db == database, "GET /ui/mobile/task", "the page is of another generation");
        Require(page.Task.Id == id, "GET /ui/mobile/task", "the page is of another task");
        return page;
    }

    public static MobileDeviceList Devices(ReadOnlySpan<byte> data) =>
        Parse(data, DevicesLimit, CoreJson.Default.MobileDeviceList, "GET /ui/owner/devices");

    public static MobileEnrollment Enrollment(ReadOnlySpan<byte> data)
    {
        var enrollment = Parse(data, DevicesLimit, CoreJson.Default.MobileEnrollment, "POST /ui/owner/enroll");
        Require(enrollment.Key.Length > 0 && enrollment.Device.Length > 0, "POST /ui/owner/enroll", "no key or no device");
        return enrollment;
    }

    public static KnowledgeFile Knowledge(ReadOnlySpan<byte> data, string database, string path)
    {
        var file = Parse(data, KnowledgeLimit, CoreJson.Default.KnowledgeFile, "GET /ui/knowledge");
        Require(file.Db == database && file.Path == path, "GET /ui/knowledge", "the file is of another generation or path");
        return file;
    }

    /// A hub that has to say more than a yes or a changed generation is a hub whose build
    /// does not match the phone; the read names itself.
    public static LiveAnswer Wait(ReadOnlySpan<byte> data, string database)
    {
        var wait = Parse(data, WaitLimit, CoreJson.Default.WaitAnswer, "GET /ui/wait");
        // Another db is an answer here, not an error.
        if (wait.Db != database) return LiveAnswer.GenerationChanged;
        return LiveAnswer.Of(LiveToken.Parse(wait.Token)
            ?? throw HubException.InvalidResponse("GET /ui/wait", "the token is not a token"));
    }

    /// A committed send per DESIGN §11.15, checked against the request that sent it: a
    /// receipt the phone cannot tie to what it sent is not a receipt at all (DESIGN §23).
    public static SendReceipt Receipt(ReadOnlySpan<byte> data, PendingRequest request)
    {
        // The route is prefixed so the error names the read, for example "POST /" followed by the
        // request's route.
        var route = "POST /" + request.Route;
        var receipt = Parse(data, ReceiptLimit, CoreJson.Default.SendReceipt, route);
        Require(request.IsConfirmedBy(receipt), route, "the receipt is not of this request");
        return receipt;
    }

    /// A committed command per DESIGN §11.16, checked against the request that sent it: a
    /// receipt for another route or another payload is not a receipt at all.
    public static ControlReceipt CommandReceipt(ReadOnlySpan<byte> data, PendingRequest request)
    {
        var route = "POST /" + request.Route;
        var receipt = Parse(data, ReceiptLimit, CoreJson.Default.ControlReceipt, route);
        Require(request.IsConfirmedBy(receipt), route, "the receipt is not of this request");
        return receipt;
    }

    /// Decodes a mark an upload sent, defending the names against a hostile hub.
    /// `textFiles` is whether the hub offers `attachment_file_text`, which unlocks the
    /// text types (DESIGN §11.16.2); one in a reply from a hub without the offer is a
    /// hostile reply the gate turns away.
    public static MessageAttachment Attachment(ReadOnlySpan<byte> data, bool textFiles = false)
    {
        var attachment = Parse(data, ReceiptLimit, CoreJson.Default.MessageAttachment, "POST /ui/attachments");
        // The error is an AttachmentException, not a HubException, so the owner sees that the
        // message is still in the draft.
        if (!attachment.IsValidOn(textFiles)) throw new AttachmentException(AttachmentException.Problem.Metadata);
        return attachment;
    }

    /// The hub's words of a refusal reply, or nothing for a reply that is too large or not a
    /// refusal at all (DESIGN §12.10).
    internal static (string? Error, string? Auth, string? Code) Refusal(ReadOnlySpan<byte> data)
    {
        // Anything over 64 KiB gives nothing instead of being parsed. Only a JsonException is
        // turned into nothing, and other exceptions still propagate.
        if (data.Length > 64 * 1024) return (null, null, null);
        try
        {
            var refusal = JsonSerializer.Deserialize(data, CoreJson.Default.RefusalBody);
            return (refusal?.Error, refusal?.Auth, refusal?.Code);
        }
        catch (JsonException) { return (null, null, null); }
    }

    private static T Parse<T>(ReadOnlySpan<byte> data, int limit, JsonTypeInfo<T> type, string read)
        where T : class
    {
        // The size is checked before deserializing, like the snapshot read.
        Require(data.Length <= limit, read, $"the answer is larger than {limit} bytes");
        // A literal JSON null is refused with its own reason.
        try { return JsonSerializer.Deserialize(data, type) ?? throw HubException.InvalidResponse(read, "the answer is null"); }
        catch (JsonException e) { throw HubException.InvalidResponse(read, e.Message, e); }
    }

    private static bool Unique<T, TKey>(IReadOnlyList<T> items, Func<T, TKey> key)
    {
        var seen = new HashSet<TKey>();
        // The loop stops at the first repeat. An empty list counts as unique. Keys compare with
        // default equality.
        foreach (var item in items) if (!seen.Add(key(item))) return false;
        return true;
    }

    private static void Require(bool holds, string read, string why)
    {
        if (!holds) throw HubException.InvalidResponse(read, why);
    }
}

/// An upload that did not happen, in the phone's own voice (DESIGN §11.16): nothing was sent
/// and the draft still holds the message, so the owner retries without losing it.
public sealed class AttachmentException(AttachmentException.Problem kind) : Exception(kind switch
{
    Problem.Metadata => "The reply the hub sent back for that file makes no sense. Nothing was sent and your message is still here.",
    Problem.Bytes => "Part of the file could not be read (it may have been deleted or changed while it was uploading). Nothing was sent and your message is still here.",
    Problem.TooLarge => "This file is larger than one your hub accepts. Send it some other way. Nothing was sent and your message is still here.",
    Problem.Type => "Your hub does not accept files of this type. Nothing was sent and your message is still here.",
    _ => throw new ArgumentOutOfRangeException(nameof(kind)),
})
{
    // Each value needs an arm in the base switch, or constructing the exception throws
    // ArgumentOutOfRangeException.
    public enum Problem { Metadata, Bytes, TooLarge, Type }
    public Problem Kind => kind;
}
