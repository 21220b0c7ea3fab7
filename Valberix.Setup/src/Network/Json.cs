using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valberix.Setup.Network;

// A mutable JSON tree over System.Text.Json.Nodes, so documents can be edited
// in place rather than rebuilt. Parse keeps the source order of members.
internal static class Json
{
    public static JsonNode? Parse(byte[] data)
    {
        // Empty data, unparseable text and a document that is only null all give null, and callers
        // cannot tell them apart.
        if (data.Length == 0) return null;
        try
        {
            // Trailing commas are accepted.
            using var doc = JsonDocument.Parse(data,
                new JsonDocumentOptions { AllowTrailingCommas = true });
            // The tree is built before the document is disposed, because its elements are invalid
            // after that.
            return Node(doc.RootElement);
        }
        catch (JsonException) // the base of every Parse failure: bad text, depth over the cap, an enormous value
        {
            return null;
        }
    }

    public static JsonNode? Parse(string text) => Parse(Encoding.UTF8.GetBytes(text));

    private static JsonNode? Node(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var obj = new JsonObject();
                foreach (var p in element.EnumerateObject())
                    obj[p.Name] = Node(p.Value);
                return obj;
            case JsonValueKind.Array:
                var arr = new JsonArray();
                foreach (var e in element.EnumerateArray())
                    arr.Add(Node(e));
                return arr;
            // JSON null becomes no node at all, so it reads as "no value"
            // rather than as a wrong-typed one.
            case JsonValueKind.Null:
                return null;
            default:
                // Clone lets the value outlive the disposed document.
                return JsonValue.Create(element.Clone());
        }
    }

    public static JsonObject? Object(JsonNode? node) => node as JsonObject;
    public static JsonArray? Array(JsonNode? node) => node as JsonArray;

    public static JsonNode? At(this JsonNode? node, string name) =>
        node is JsonObject o && o.TryGetPropertyValue(name, out var v) ? v : null;

    /// <summary>
    /// True for a member that is JSON null, unlike IsSet.
    /// </summary>
    public static bool Has(JsonNode? node, string name) =>
        node is JsonObject o && o.ContainsKey(name);

    // Present and not JSON null.
    public static bool IsSet(JsonNode? node, string name) => At(node, name) is not null;

    // A value of the wrong type reads as missing, the same as a null or an
    // absent member.
    public static string? String(this JsonNode? node) =>
        node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string?>() : null;

    public static bool? Bool(this JsonNode? node) => node is JsonValue v ? v.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    } : null;

    // Integral, in range, and a number.
    public static int? Int(this JsonNode? node)
    {
        var d = Decimal(node);
        // 3.0 gives 3, 3.5 gives null, and 3e9 gives null because it is out of range.
        return d is { } v && v == Math.Truncate(v) && v >= int.MinValue && v <= int.MaxValue
            ? (int)v
            : null;
    }

    public static long? Long(this JsonNode? node)
    {
        var d = Decimal(node);
        return d is { } v && v == Math.Truncate(v) && v >= long.MinValue && v <= long.MaxValue
            ? (long)v
            : null;
    }

    public static double? Double(this JsonNode? node) =>
        node is JsonValue { } v && v.GetValueKind() == JsonValueKind.Number &&
        v.TryGetValue<double>(out var d) ? d : null;

    // Decimal only covers numbers under ±2^96, so one that does not read as a
    // decimal but is still within that range takes its Double.
    public static decimal? Decimal(JsonNode? node)
    {
        if (node is not JsonValue { } v || v.GetValueKind() != JsonValueKind.Number)
            return null;
        if (v.TryGetValue<decimal>(out var exact)) return exact;
        // 7.9e28 sits just under decimal's maximum, so the cast cannot overflow. 1e30 reads as
        // missing.
        return v.TryGetValue<double>(out var big) && !double.IsInfinity(big) && Math.Abs(big) < 7.9e28
            ? (decimal)big
            : null;
    }

    // The elements that are objects; everything else is skipped.
    public static IEnumerable<JsonObject> Objects(JsonNode? node)
    {
        if (node is not JsonArray a)
            yield break;
        foreach (var e in a)
            if (e is JsonObject o)
                yield return o;
    }

    // The string elements of an array; anything else is skipped.
    public static List<string> Strings(JsonNode? node)
    {
        var result = new List<string>();
        if (node is JsonArray a)
            foreach (var e in a)
                if (String(e) is { } s)
                    result.Add(s);
        return result;
    }

    public static List<string>? AllStrings(this JsonNode? node)
    {
        if (node is not JsonArray a)
            return null;
        var result = new List<string>();
        foreach (var e in a)
        {
            // One non-string element makes the whole result null, unlike Strings. An empty array
            // gives an empty list.
            if (String(e) is not { } s) return null;
            result.Add(s);
        }
        return result;
    }

    // Compact UTF-8 text of the tree.
    public static byte[] Write(JsonNode node)
    {
        using var stream = new MemoryStream();
        // The writer is disposed, and so flushed, before ToArray. Otherwise buffered bytes would
        // be missing.
        using (var writer = new Utf8JsonWriter(stream))
            node.WriteTo(writer);
        return stream.ToArray();
    }

    // A whole number below 1e16 prints with a trailing ".0"; anything else
    // as round-trip text.
    public static string SwiftDouble(double value) =>
        value == Math.Truncate(value) && Math.Abs(value) < 1e16
            ? ((long)value).ToString(CultureInfo.InvariantCulture) + ".0"
            : value.ToString("R", CultureInfo.InvariantCulture);
}
