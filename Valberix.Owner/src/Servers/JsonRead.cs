using System.Text.Json;

namespace Valberix.Owner.Servers;

/// Shared lenient reads over JSON elements — the agent's report may be missing or wrong-typed.
internal static class JsonRead
{
    /// <summary>
    /// TryGetProperty throws on a non-object, so any other kind reads as absent.
    /// </summary>
    public static JsonElement? Property(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var value) ? value : null;

    public static string? String(JsonElement obj, string name) =>
        Property(obj, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    /// <summary>
    /// A string such as "true" is not a bool here.
    /// </summary>
    public static bool? Bool(JsonElement obj, string name) =>
        Property(obj, name) is { ValueKind: JsonValueKind.True or JsonValueKind.False } v ? v.GetBoolean() : null;

    /// <summary>
    /// A fraction or an out-of-range number reads as absent, not as an exception.
    /// </summary>
    public static int? Int32(JsonElement obj, string name) =>
        Property(obj, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) ? n : null;

    public static long? Int64(JsonElement obj, string name) =>
        Property(obj, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n) ? n : null;

    /// <summary>
    /// Only finite values pass; NaN or infinity reads as absent.
    /// </summary>
    public static double? FiniteDouble(JsonElement obj, string name) =>
        Property(obj, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetDouble(out var n) && double.IsFinite(n) ? n : null;

    /// A duration or an uptime: a report that claims it is negative is one not to believe.
    public static double? NonNegativeDouble(JsonElement obj, string name) =>
        FiniteDouble(obj, name) is { } n && n >= 0 ? n : null;
}
