/*
 * Converts one agent-memory lesson to and from JSON through a custom converter attached to the
 * record, and checks a whole memory answer from the hub before it is used. Read buffers the object
 * into a JsonDocument and requires an integer id and a string text. Every other field is read
 * leniently: a missing or mistyped value becomes null, zero, false or an empty About. Write always
 * emits the fixed fields and emits an optional field only when it holds a value.
 * AgentMemory.Problem reports the first check a response fails, and Validate turns that report
 * into a HubException naming the memory endpoint.
 */
using Valberix.Core;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valberix.Owner.Agents;

/// <summary>One entry in an agent's memory — a lesson it chose to keep across generations.</summary>
/// <remarks>
/// A field the hub omits is absent, not zero. An omitted or <c>null</c> <c>kind</c>
/// reads as <c>lesson</c>; a <c>kind</c> that is present and is not a string reads
/// as an unnamed kind rather than failing the parse.
///
/// The optional numbers read as absent when they are missing or are not numbers;
/// the counters <paramref name="Contradicted"/> and <paramref name="Held"/> then
/// read as zero, and <paramref name="Stale"/> as <c>false</c>.
/// </remarks>
[JsonConverter(typeof(MemoryLessonJsonConverter))]
public sealed record MemoryLesson(
    long Id,
    string Text,
    MemoryKind Kind = default,
    string About = "",
    string? Prevents = null,
    double? At = null,
    long? Task = null,
    int Contradicted = 0,
    double? ContradictedAt = null,
    bool Stale = false,
    int Held = 0,
    double? HeldUntil = null,
    int? CostMinutes = null,
    string? Recheck = null)
{
    /// <summary>
    /// What still applies to this lesson. Empty for one that has no news.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<LessonNews> News
    {
        get
        {
            // The capacity of three matches the three possible entries, added in this order: dead
            // end, stale, contradicted. For example, a stale dead-end lesson with Contradicted 2
            // yields DeadEnd, Stale, Contradicted(2). A new list is built on every get.
            var news = new List<LessonNews>(3);
            if (Kind == MemoryKind.DeadEnd) news.Add(LessonNews.DeadEnd);
            if (Stale) news.Add(LessonNews.Stale);
            if (Contradicted > 0) news.Add(LessonNews.Contradicted(Contradicted));
            return news;
        }
    }
}

internal sealed class MemoryLessonJsonConverter : JsonConverter<MemoryLesson>
{
    /// <summary>
    /// With HandleNull set, the serializer passes JSON null and null values to this converter. Read
    /// then throws, because null is not StartObject, and Write writes a JSON null.
    /// </summary>
    public override bool HandleNull => true;

    public override MemoryLesson Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("a memory lesson must be a JSON object");

        // ParseValue consumes the whole object and leaves the reader on its closing token, as a
        // converter's Read must. The document is disposed when the method returns, so root and its
        // elements are used only inside this method.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;

        // A missing id, a string id, a fractional id such as 3.5, or one beyond the long range all
        // fail here and throw.
        if (!root.TryGetProperty("id", out var idElement)
            || idElement.ValueKind != JsonValueKind.Number
            || !idElement.TryGetInt64(out var id))
        {
            throw new JsonException("a memory lesson requires an integer id");
        }

        if (!root.TryGetProperty("text", out var textElement)
            || textElement.ValueKind != JsonValueKind.String
            || textElement.GetString() is not { } text)
        {
            throw new JsonException("a memory lesson requires a text string");
        }

        // A missing or null kind stays Lesson. Any other non-string token, such as 5 or an object,
        // becomes Other("") instead of failing the parse.
        var kind = MemoryKind.Lesson;
        if (root.TryGetProperty("kind", out var kindElement)
            && kindElement.ValueKind != JsonValueKind.Null)
        {
            kind = kindElement.ValueKind == JsonValueKind.String
                ? MemoryKind.Parse(kindElement.GetString())
                : MemoryKind.Other("");
        }

        return new MemoryLesson(
            Id: id,
            Text: text,
            Kind: kind,
            About: TryString(root, "about") ?? "",
            Prevents: TryString(root, "prevents"),
            At: TryFiniteDouble(root, "at"),
            Task: TryInt64(root, "task"),
            Contradicted: TryInt32(root, "contradicted") ?? 0,
            ContradictedAt: TryFiniteDouble(root, "contradicted_at"),
            Stale: TryBool(root, "stale") ?? false,
            Held: TryInt32(root, "held") ?? 0,
            HeldUntil: TryFiniteDouble(root, "held_until"),
            CostMinutes: TryInt32(root, "cost_minutes"),
            Recheck: TryString(root, "recheck"));
    }

    public override void Write(
        Utf8JsonWriter writer,
        MemoryLesson? value,
        JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber("id", value.Id);
        writer.WriteString("kind", value.Kind.Raw);
        writer.WriteString("about", value.About);
        writer.WriteString("text", value.Text);
        // Optional fields are left out when they are null rather than written as JSON null. Read
        // treats a missing field as absent, so it reads them back the same way.
        if (value.Prevents is not null) writer.WriteString("prevents", value.Prevents);
        if (value.At is { } at) writer.WriteNumber("at", at);
        if (value.Task is { } task) writer.WriteNumber("task", task);
        // The counters and stale are written even at 0 or false.
        writer.WriteNumber("contradicted", value.Contradicted);
        if (value.ContradictedAt is { } contradictedAt)
            writer.WriteNumber("contradicted_at", contradictedAt);
        writer.WriteBoolean("stale", value.Stale);
        writer.WriteNumber("held", value.Held);
        if (value.HeldUntil is { } heldUntil) writer.WriteNumber("held_until", heldUntil);
        if (value.CostMinutes is { } costMinutes) writer.WriteNumber("cost_minutes", costMinutes);
        if (value.Recheck is not null) writer.WriteString("recheck", value.Recheck);
        writer.WriteEndObject();
    }

    private static string? TryString(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }

    private static int? TryInt32(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var number)
                ? number
                : null;
    }

    private static long? TryInt64(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var number)
                ? number
                : null;
    }

    private static double? TryFiniteDouble(JsonElement root, string name)
    {
        // The finiteness test means At, ContradictedAt and HeldUntil are absent rather than
        // holding a non-finite double.
        return root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var number)
            && double.IsFinite(number)
                ? number
                : null;
    }

    private static bool? TryBool(JsonElement root, string name)
    {
        // Only the literal tokens true or false count. A string "true" or the number 1 reads as
        // absent, so Stale falls back to false.
        return root.TryGetProperty(name, out var value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;
    }
}

/// <summary>
/// An agent's memory: the lessons the hub returned for it.
/// </summary>
/// <param name="Total">The lessons the hub has for the agent in total.</param>
/// <param name="Lessons">The lessons returned with this answer.</param>
public sealed record AgentMemory(
    string Db,
    string Agent,
    int Total,
    IReadOnlyList<MemoryLesson> Lessons)
{
    /// <summary>The hub's feature flag for agent memory.</summary>
    public const string Feature = "agent_memory";

    /// <summary>
    /// Returns the message of the first failed check, or null when every check passes. The
    /// null-entry test must run before the id checks, which dereference each lesson. For example,
    /// Total 2 with three returned lessons fails the count check, and the later checks never run.
    /// </summary>
    public string? Problem(string database, string agent)
    {
        if (Db != database) return "the memory is of another generation";
        if (Agent != agent) return "the memory is of another agent";
        if (Total < Lessons.Count) return "the total lesson count is smaller than the returned list";
        if (Lessons.Count > 4_096) return "more than 4096 lessons";
        if (Lessons.Any(l => l is null)) return "a lesson entry is null";
        if (!Lessons.All(l => l.Id > 0)) return "a lesson has a non-positive id";
        // Duplicate ids make the distinct count smaller than the list: ids 7, 7, 9 give 2 distinct
        // ids against 3 entries.
        if (Lessons.Select(l => l.Id).Distinct().Count() != Lessons.Count)
            return "two lessons have one id";
        return null;
    }

    public void Validate(string database, string agent)
    {
        // The thrown message names the memory endpoint for this agent along with the problem text.
        if (Problem(database, agent) is { } problem)
            throw HubException.InvalidResponse($"GET /ui/memory/{agent}", problem, null);
    }
}
