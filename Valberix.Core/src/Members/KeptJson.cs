using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json;

namespace Valberix.Core.Members;

/// <summary>
/// The JSON helpers the kept documents are written and read with: enum words in camelCase,
/// times as epoch milliseconds, byte strings as base64. A reader gives null for a word that is
/// absent or of the wrong kind.
/// </summary>
internal static class KeptJson
{
    /// <summary>
    /// The written JSON bytes; with <paramref name="wipe"/> the writer's buffer starts larger and
    /// is cleared after the copy, for documents that carry secrets.
    /// </summary>
    public static byte[] Write(Action<Utf8JsonWriter> body, bool wipe = false)
    {
        // Starting at 64 KiB keeps a secrets document in one array; growing would copy the bytes
        // into a new array and leave the old one uncleared.
        var buffer = new ArrayBufferWriter<byte>(wipe ? 65536 : 256);
        // The writer is disposed before WrittenSpan is read, since disposing flushes what it still
        // holds into the buffer.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            body(writer);
        }
        // The copy must be taken before Clear, which zeroes the written bytes.
        var copy = buffer.WrittenSpan.ToArray();
        if (wipe) buffer.Clear();
        return copy;
    }

    /// <summary>The latest milliseconds word a time may hold: the start of year 9000.</summary>
    private static readonly long TimeMost = new DateTimeOffset(9000, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    /// <summary>A wire word: the enum member's name with its first letter lowered.</summary>
    public static string Word<T>(T value) where T : struct, Enum =>
        char.ToLowerInvariant(value.ToString()[0]) + value.ToString()[1..];

    /// <summary>A word reader matching the same camelCase word; null for one this build has none of (an unknown word).</summary>
    public static T? Enum<T>(JsonElement element, string key) where T : struct, Enum =>
        Text(element, key) is not { } text ? null
            : System.Enum.GetValues<T>().Cast<T?>().FirstOrDefault(value => Word(value!.Value) == text);

    /// <summary>
    /// Null when the element is not an object, the key is absent or the value is not a string.
    /// </summary>
    public static string? Text(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(key, out var value)
        && TextOf(value) is { } text ? text : null;

    /// <summary>A value as its written text, or null when it is not a readable string.</summary>
    public static string? TextOf(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.String) return null;
        try
        {
            // A failing GetString gives null rather than throwing out of a reader.
            return value.GetString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    public static long? Long(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(key, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out var number) ? number : null;

    /// <summary>
    /// A number outside the int range reads as null rather than being truncated, so 3000000000
    /// gives null.
    /// </summary>
    public static int? Int(JsonElement element, string key) =>
        Long(element, key) is { } number and >= int.MinValue and <= int.MaxValue ? (int)number : null;

    public static bool? Flag(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(key, out var value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;

    /// <summary>
    /// Text that is not valid base64 gives null.
    /// </summary>
    public static byte[]? Bytes(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(key, out var value)
        && value.ValueKind == JsonValueKind.String
        && value.TryGetBytesFromBase64(out var bytes) ? bytes : null;

    /// <summary>
    /// Guid.TryParse accepts any of its formats, not only the "D" form the writers use; a missing
    /// key gives null.
    /// </summary>
    public static Guid? Id(JsonElement element, string key) =>
        Guid.TryParse(Text(element, key), out var value) ? value : null;

    /// <summary>Each element of the named array; an absent or not-an-array word gives nothing.</summary>
    public static IEnumerable<JsonElement> Items(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(key, out var value)
        && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : [];

    /// <summary>A time from its whole milliseconds word; null for a word out of range.</summary>
    public static DateTimeOffset? Time(JsonElement element, string key) =>
        Long(element, key) is { } millis
        && millis >= new DateTimeOffset(1, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds()
        && millis <= TimeMost ? DateTimeOffset.FromUnixTimeMilliseconds(millis) : null;

    /// <summary>
    /// A null time leaves the key out, which Time reads back as null.
    /// </summary>
    public static void WriteTime(Utf8JsonWriter w, string key, DateTimeOffset? time)
    {
        if (time is { } time1) w.WriteNumber(key, time1.ToUnixTimeMilliseconds());
    }

    public static void WriteText(Utf8JsonWriter w, string key, string? text)
    {
        if (text is not null) w.WriteString(key, text);
    }

    /// <summary>The JSON array of the texts.</summary>
    public static byte[] Strings(IEnumerable<string> texts) => Write(w =>
    {
        w.WriteStartArray();
        foreach (var text in texts) w.WriteStringValue(text);
        w.WriteEndArray();
    });

    /// <summary>The texts a JSON array holds; null for anything else (not an array, malformed).</summary>
    public static IReadOnlyList<string>? ReadStrings(byte[] bytes)
    {
        // A parse failure or a non-array root gives null. Items that are not strings are dropped,
        // so ["a", 1] reads as ["a"].
        try
        {
            using var document = JsonDocument.Parse(bytes);
            return document.RootElement.ValueKind != JsonValueKind.Array
                ? null
                : [.. document.RootElement.EnumerateArray().Select(TextOf).OfType<string>()];
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
